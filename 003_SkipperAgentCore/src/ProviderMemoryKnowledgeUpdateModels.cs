/*
 * Internal enums for building mail memory knowledge: how mail is processed, and what an update or
 * plan step returns; only an update can finalize.
 */
namespace Skipper.Agent.Core
{
    internal enum MailMemoryKnowledgeProcessingMode
    {
        ManualFullRebuildNewestToOldest = 0,
        AutomaticIncrementalNewMail = 1,
        ResumeHistoricalRebuild = 2
    }

    internal enum MailMemoryKnowledgeUpdateAction
    {
        NoChange = 0,
        Continue = 1,
        Finalize = 2
    }

    internal enum MailMemoryKnowledgePlanAction
    {
        NoChange = 0,
        Continue = 1
    }
}
