/*
 * Lists the reasons an incoming-message sync may back off, including None.
 */
namespace Skipper.Agent.Workflows
{
    public enum IncomingMessageSyncBackoffReason
    {
        None,
        EventBurst,
        OlderReceivedTime,
        AlreadyPaused
    }
}
