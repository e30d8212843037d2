/*
 * Declares four shared string constants naming learning sources, so code that stores or compares a
 * source uses one spelling.
 */
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    public static class LearningSources
    {
        public const string Manual = "manual";
        public const string SentItemsProfile = "sent_items_profile";
        public const string MailMemory = "mail_memory";
        public const string Directory = "directory";
    }
}
