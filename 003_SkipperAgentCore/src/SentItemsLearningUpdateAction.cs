/*
 * Internal outcome of a sent-items learning step: no change or update.
 */
namespace Skipper.Agent.Core
{
    internal enum SentItemsLearningUpdateAction
    {
        NoChange = 0,
        Update = 1
    }
}
