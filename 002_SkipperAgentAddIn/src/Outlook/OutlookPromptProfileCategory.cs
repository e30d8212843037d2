namespace Skipper.Agent.Core
{
    /// <summary>
    /// One Outlook profile category as shown to the model; Color and ShortcutKey hold display names.
    /// </summary>
    public sealed class OutlookPromptProfileCategory
    {
        public string Name { get; set; }

        public string Color { get; set; }

        public string ShortcutKey { get; set; }
    }
}
