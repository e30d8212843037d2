/*
 * Mutable record of an Outlook context: which surface kind is shown, the profile, window handle
 * and item details, with properties set freely by callers.
 */
namespace Skipper.Agent.Interop;

public enum OutlookSurfaceKind
{
    Explorer,
    Inspector
}

public sealed class OutlookContextSnapshot
{
    public OutlookSurfaceKind SurfaceKind { get; set; }
    
    public string ProfileName { get; set; }
    
    public long WindowHandle { get; set; }
    
    public string ItemIdentityKey { get; set; }
    
    /// <summary>
    /// This and the following item fields are nullable, unlike the identity key above.
    /// </summary>
    public string? ItemEntryId { get; set; }
    
    public string? Subject { get; set; }
    
    public string? Categories { get; set; }
    
    public string? ConversationId { get; set; }
}
