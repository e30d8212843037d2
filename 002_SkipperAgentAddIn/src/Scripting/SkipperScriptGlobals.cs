using System;
using System.Threading;
using Skipper.Agent.AddIn.Utils;
using Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;

namespace Skipper.Agent.AddIn.Scripting;

/// <summary>
/// Global object exposed to Roslyn-compiled C# scripts as the root of the
/// scripting API surface. Outlook-bound members may only be read on the
/// Outlook UI thread; the DisplayProgress delegate lets long-running scripts
/// report status back to the UI.
/// </summary>
public sealed class SkipperScriptGlobals
{
  private MailItem _composeMailItem;
  private Word.Document _wordDocument;
  private Redemption.RDOSession _rdoSession;
  private System.Windows.Forms.IWin32Window _uiOwner;

  /// <summary>
  /// Current Outlook Application COM object.
  /// </summary>
  public Microsoft.Office.Interop.Outlook.Application Application
  {
    // A script running on a background thread gets an InvalidOperationException here rather than
    // reaching the COM object from the wrong thread.
    get { EnsureUiThreadAccess(nameof(Application)); return _application; }
    set => _application = value;
  }
  private Application _application;

  /// <summary>
  /// The Inspector available to the script, if any.
  /// </summary>
  public Microsoft.Office.Interop.Outlook.Inspector Inspector
  {
    get { EnsureUiThreadAccess(nameof(Inspector)); return _inspector; }
    set => _inspector = value;
  }
  private Inspector _inspector;

  /// <summary>
  /// The Outlook item that is the current focus — typically the item
  /// selected in the Inbox reading pane, or the item open in an Inspector
  /// window. Scripts should cast as needed (msg.Categories = ..., etc.).
  /// </summary>
  public object CurrentItem
  {
    get { EnsureUiThreadAccess(nameof(CurrentItem)); return _currentItem; }
    set => _currentItem = value;
  }
  private object _currentItem;

  /// <summary>
  /// The current compose-window MailItem when the trigger is a draft
  /// compose event. This is separate from CurrentItem so compose-only
  /// rules can read and mutate live draft HTML/body content without
  /// treating CurrentItem as a compose document.
  /// </summary>
  public MailItem ComposeMailItem
  {
    get { EnsureUiThreadAccess(nameof(ComposeMailItem)); return _composeMailItem; }
    set => _composeMailItem = value;
  }

  /// <summary>
  /// Word document associated with the current mail item, when the
  /// WordEditor is active. Null for non-Word-backed inspectors.
  /// </summary>
  public Word.Document WordDocument
  {
    get { EnsureUiThreadAccess(nameof(WordDocument)); return _wordDocument; }
    set => _wordDocument = value;
  }

  /// <summary>
  /// The active RDOSession from the add-in's Redemption wrapper, when
  /// Redemption is installed and the session was opened successfully.
  /// Null otherwise — scripts must null-check before use.
  /// </summary>
  public Redemption.RDOSession RdoSession
  {
    get { EnsureUiThreadAccess(nameof(RdoSession)); return _rdoSession; }
    set => _rdoSession = value;
  }

  /// <summary>
  /// Event and delivery metadata for automatic script triggers. Null for
  /// manual script dialogs.
  /// </summary>
  public ScriptTriggerContext Trigger { get; set; }

  /// <summary>
  /// Optional Windows Forms owner for blocking add-in dialogs. Supplying
  /// this keeps script-triggered prompts above Outlook instead of appearing
  /// behind it from a background-safe continuation.
  /// </summary>
  public System.Windows.Forms.IWin32Window UiOwner
  {
    get { EnsureUiThreadAccess(nameof(UiOwner)); return _uiOwner; }
    set => _uiOwner = value;
  }

  /// <summary>
  /// Callback to update the progress UI from a script. Calling
  /// DisplayProgress("message") on every loop iteration lets the user see
  /// live progress during long operations.
  /// </summary>
  public Action<string> DisplayProgress { get; set; }

  /// <summary>
  /// Apply a markdown body to the live compose draft.
  /// </summary>
  public Action<string> UpdateDraftBodyMarkdown { get; set; }

  /// <summary>
  /// Logging sink for script messages.
  /// </summary>
  public Action<string> Log { get; set; }

  /// <summary>
  /// Cancellation token the add-in can request when the user cancels a
  /// long-running script from the dialog.
  /// </summary>
  public CancellationToken CancellationToken { get; set; }

  /// <summary>
  /// Every Outlook-bound getter calls this check; setters do not, so the host may populate globals
  /// from any thread while reads stay confined to the UI thread.
  /// </summary>
  private static void EnsureUiThreadAccess(string memberName)
  {
    if (API.IsOnUiThread)
    {
      return;
    }

    // The message tells script authors which flag to change, and matches the identifiers that
    // ScriptThreadAffinityInspector scans for.
    throw new InvalidOperationException(
        $"The `{memberName}` script global requires Outlook UI-thread access. " +
        "Set `background_thread_safe = false` for scripts that touch Outlook, Redemption, or the current Outlook item.");
  }
}
