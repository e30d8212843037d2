/*
 * Tracks Outlook explorer and inspector windows and re-raises their open, close, folder-switch and
 * selection-change events, plus Reply, ReplyAll and Forward on tracked mail items, to subscribers.
 * The public events only add and remove handlers on internal delegate fields, which the nested
 * wrappers invoke directly through their Owner. Each collection keeps one wrapper per window. The
 * inspector collection is also driven by a timer tick that matches window handles to find
 * unwrapped inspectors and drop wrappers whose window is gone. Explorer selection changes wrap
 * selected mail items, and those wrappers call back into DoOnReply, DoOnReplyAll and DoOnForward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using NLog;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using DataObject = System.Windows.Forms.DataObject;
using Timer = System.Windows.Forms.Timer;
using Formatting = Newtonsoft.Json.Formatting;

namespace Skipper.Agent.AddIn.Outlook;

internal sealed partial class OutlookEventTracker : IDisposable
{
  /// <summary>
  /// When false, the three DoOn* item methods raise nothing and SelectionChange wraps no mail
  /// items, but window events still fire.
  /// </summary>
  private readonly bool trackItemEvents;
  private readonly Application application;
  private readonly Logger logger;
  private readonly ExplorersCollection explorers;
  private readonly InspectorsCollection inspectors;
  private bool disposed;
  /// <summary>
  /// These fields are internal so the nested wrapper classes can invoke them directly; the public
  /// events below only change their invocation lists.
  /// </summary>
  internal ReplyEvent onReply;
  internal ReplyEvent onReplyAll;
  internal ReplyEvent onForward;
  internal ExplorerEvent newExplorer;
  internal InspectorEvent newInspector;
  internal ExplorerEvent explorerClose;
  internal InspectorEvent inspectorClose;
  internal ExplorerEvent explorerFolderSwitch;
  internal ExplorerEvent explorerSelectionChange;

  /// <summary>
  /// A null application throws before either collection is built. The logger may be null, because
  /// every log call in this class goes through ?.
  /// </summary>
  public OutlookEventTracker(Application outlookApplication, Logger logger, bool trackItemEvents = true)
  {
    this.trackItemEvents = trackItemEvents;
    application = outlookApplication ?? throw new ArgumentNullException(nameof(outlookApplication));
    this.logger = logger;
    // Each collection gets this tracker as its Owner, and it reaches the delegates, logger and
    // trackItemEvents flag through that Owner.
    explorers = new ExplorersCollection(this);
    inspectors = new InspectorsCollection(this);
  }

  public event ReplyEvent OnReply
  {
    add => onReply += value;
    remove => onReply -= value;
  }

  public event ReplyEvent OnReplyAll
  {
    add => onReplyAll += value;
    remove => onReplyAll -= value;
  }

  public event ReplyEvent OnForward
  {
    add => onForward += value;
    remove => onForward -= value;
  }

  public event ExplorerEvent NewExplorer
  {
    add => newExplorer += value;
    remove => newExplorer -= value;
  }

  public event ExplorerEvent ExplorerClose
  {
    add => explorerClose += value;
    remove => explorerClose -= value;
  }

  public event ExplorerEvent FolderSwitch
  {
    add => explorerFolderSwitch += value;
    remove => explorerFolderSwitch -= value;
  }

  public event ExplorerEvent SelectionChange
  {
    add => explorerSelectionChange += value;
    remove => explorerSelectionChange -= value;
  }

  public event InspectorEvent NewInspector
  {
    add => newInspector += value;
    remove => newInspector -= value;
  }

  public event InspectorEvent InspectorClose
  {
    add => inspectorClose += value;
    remove => inspectorClose -= value;
  }

  /// <summary>
  /// This reads Outlook's live Explorers and Inspectors counts, not the number of wrappers held in
  /// the lists.
  /// </summary>
  public bool HasNoOpenWindows => explorers.OutlookCount == 0 && inspectors.OutlookCount == 0;

  /// <summary>
  /// Raises NewExplorer and NewInspector again for windows that are already wrapped. This lets a
  /// subscriber that attached after those windows appeared still receive them. Explorers are
  /// replayed before inspectors.
  /// </summary>
  public void ReplayExistingWindowEvents()
  {
    explorers.ReplayExistingEvents();
    inspectors.ReplayExistingEvents();
  }

  public void Dispose()
  {
    // The disposed flag is checked under the lock, so a second Dispose returns without disposing
    // the collections again.
    lock (this)
    {
      if (disposed)
      {
        return;
      }
      disposed = true;

      explorers.Dispose();
      inspectors.Dispose();
    }
  }

  /// <summary>
  /// A subscriber exception is not caught here; it propagates to the caller, and
  /// MailItemWrapper.OnReply catches and logs it.
  /// </summary>
  internal void DoOnReply(object originalItem, object newItem)
  {
    if (trackItemEvents)
    {
      onReply?.Invoke(originalItem, newItem);
    }
  }

  internal void DoOnReplyAll(object originalItem, object newItem)
  {
    if (trackItemEvents)
    {
      onReplyAll?.Invoke(originalItem, newItem);
    }
  }

  internal void DoOnForward(object originalItem, object newItem)
  {
    if (trackItemEvents)
    {
      onForward?.Invoke(originalItem, newItem);
    }
  }

  /// <summary>
  /// Skips null and non-COM values. Release failures are logged as warnings instead of thrown, so a
  /// dispose sequence continues past a disconnected or failing object.
  /// </summary>
  private static void SafeReleaseComObject(object value, Logger logger, string operationName)
  {
    if (value == null || !Marshal.IsComObject(value))
    {
      return;
    }

    try
    {
      Marshal.ReleaseComObject(value);
    }
    catch (InvalidComObjectException ex)
    {
      logger?.Warn(ex, "COM release skipped because the RCW was already disconnected. Operation={0}.", operationName);
    }
    catch (COMException ex)
    {
      logger?.Warn(ex, "COM release failed. Operation={0}.", operationName);
    }
  }

  private sealed partial class ExplorersCollection : List<ExplorerWrapper>, IDisposable
  {
    internal readonly OutlookEventTracker Owner;
    private readonly Explorers explorers;
    private bool disposed;

    public int OutlookCount => explorers.Count;

    public void ReplayExistingEvents()
    {
      // Iterating a ToArray copy keeps handlers that add or remove wrappers from breaking the
      // loop. An explorer is replayed only if its window handle resolves to a non-zero value.
      foreach (ExplorerWrapper wrapper in ToArray())
      {
        if (TryGetWindowHandle(wrapper?.Explorer, out _))
        {
          Owner.newExplorer?.Invoke(wrapper.Explorer);
        }
      }
    }

    private void DoOnNewExplorer(Explorer explorer)
    {
      // The wrapper is added before NewExplorer is raised, so subscribers already find it in the
      // list.
      Add(new ExplorerWrapper(this, explorer));
      Owner.newExplorer?.Invoke(explorer);
    }

    /// <summary>
    /// Returns false for a null explorer, a zero handle, or an InvalidComObjectException or
    /// COMException during lookup; any other exception propagates.
    /// </summary>
    private static bool TryGetWindowHandle(Explorer explorer, out IntPtr windowHandle)
    {
      windowHandle = IntPtr.Zero;
      if (explorer == null)
      {
        return false;
      }

      try
      {
        windowHandle = OutlookWindowInterop.GetWindowHandle(explorer);
        return windowHandle != IntPtr.Zero;
      }
      catch (InvalidComObjectException)
      {
        return false;
      }
      catch (COMException)
      {
        return false;
      }
    }
  }

  private sealed partial class ExplorerWrapper : IDisposable
  {
    private readonly ExplorersCollection parent;
    private readonly Explorer explorer;
    private readonly List<MailItemWrapper> items;
    private bool disposed;
    private bool eventHandlersReleased;

    public Explorer Explorer => explorer;

    public void Dispose()
    {
      lock (this)
      {
        if (disposed)
        {
          return;
        }
        disposed = true;

        // Mail item wrappers and event handlers are released before the Explorer object itself,
        // which is released last.
        ReleaseAllItems();
        ReleaseEventHandlers();
        SafeReleaseComObject(explorer, parent.Owner.logger, nameof(ExplorerWrapper) + "." + nameof(Dispose));
      }
    }

    /// <summary>
    /// A subscriber exception is logged, and the finally block still unregisters the wrapper and
    /// releases its items and handlers. Disposed is not set here, so a later Dispose still releases
    /// the Explorer object.
    /// </summary>
    private void ExplorerClose()
    {
      try
      {
        parent.Owner.explorerClose?.Invoke(explorer);
      }
      catch (Exception ex)
      {
        parent.Owner.logger?.Error(ex, "Explorer close callback failed.");
      }
      finally
      {
        _ = parent.Remove(this);
        ReleaseAllItems();
        ReleaseEventHandlers();
      }
    }

    private void FolderSwitch()
    {
      try
      {
        parent.Owner.explorerFolderSwitch?.Invoke(explorer);
      }
      catch (Exception ex)
      {
        parent.Owner.logger?.Error(ex, "Explorer folder-switch callback failed.");
      }
    }

    private void SelectionChange()
    {
      // Earlier item wrappers are released first, so only the current selection is tracked.
      ReleaseAllItems();
      if (parent.Owner.trackItemEvents)
      {
        foreach (var item in explorer.Selection)
        {
          if (item is MailItem mailItem)
          {
            items.Add(new MailItemWrapper(parent.Owner, mailItem));
            // Caps tracking at ten mail items; in a selection of 25 mails only the first ten are
            // wrapped. Non-mail items do not count toward the cap.
            if (items.Count >= 10)
            {
              break;
            }
          }
        }
      }

      try
      {
        // The selection-change callback still fires when trackItemEvents is false.
        parent.Owner.explorerSelectionChange?.Invoke(explorer);
      }
      catch (Exception ex)
      {
        parent.Owner.logger?.Error(ex, "Explorer selection-change callback failed.");
      }
    }

    private void ReleaseAllItems()
    {
      foreach (var itemWrapper in items)
      {
        // Each wrapper is disposed before the list is cleared, so calling this on an empty list
        // does nothing.
        itemWrapper.Dispose();
      }
      items.Clear();
    }
  }

  private sealed partial class InspectorsCollection : List<InspectorWrapper>, IDisposable
  {
    internal readonly OutlookEventTracker Owner;
    private readonly Inspectors inspectors;
    private readonly Timer timer;
    private DateTime lastTimerCollectionFailureLoggedAtUtc;
    private int suppressedTimerCollectionFailures;
    private bool disposed;

    public int OutlookCount => inspectors.Count;

    public void ReplayExistingEvents()
    {
      foreach (InspectorWrapper wrapper in ToArray())
      {
        Owner.newInspector?.Invoke(wrapper.Inspector);
      }
    }

    /// <summary>
    /// On each tick, stale wrappers are pruned and Outlook's inspectors are snapshotted. Any
    /// inspector whose handle matches no existing wrapper gets a new wrapper. For example, with
    /// wrappers for windows A and B and Outlook listing A, B and C, only C is wrapped. Any
    /// exception is logged rather than thrown.
    /// </summary>
    private void OnTimer(object sender, EventArgs e)
    {
      try
      {
        RemoveInvalidWrappers();
        if (!TryGetInspectorsSnapshot(out List<Inspector> inspectorsSnapshot))
        {
          return;
        }

        foreach (Inspector inspector in inspectorsSnapshot)
        {
          if (!TryGetWindowHandle(inspector, out IntPtr handle))
          {
            continue;
          }

          // Each wrapper's handle is looked up again on every comparison, and wrappers whose
          // lookup fails never match.
          if (!this.Any(wrapper => TryGetWindowHandle(wrapper.Inspector, out IntPtr currentHandle) && currentHandle == handle))
          {
            DoOnNewInspector(inspector);
          }
        }
      }
      catch (Exception ex)
      {
        Owner.logger?.Error(ex, "Error in OutlookEventTracker.OnTimer.");
      }
    }

    private bool TryGetInspectorsSnapshot(out List<Inspector> inspectorsSnapshot)
    {
      // Null entries are skipped. If enumeration fails partway through, the partial list is
      // cleared and false is returned, so the tick does nothing further.
      inspectorsSnapshot = new List<Inspector>();

      try
      {
        foreach (Inspector inspector in inspectors)
        {
          if (inspector != null)
          {
            inspectorsSnapshot.Add(inspector);
          }
        }

        return true;
      }
      catch (InvalidComObjectException ex)
      {
        LogTimerCollectionFailure(ex);
        inspectorsSnapshot.Clear();
        return false;
      }
      catch (COMException ex)
      {
        LogTimerCollectionFailure(ex);
        inspectorsSnapshot.Clear();
        return false;
      }
    }

    /// <summary>
    /// Logs at most one warning per 30 seconds and counts the failures in between. Example: a
    /// failure at 0s is logged, failures at 10s and 20s are suppressed (count 2), and one at 35s
    /// first reports "Suppressed 2" and then logs. The first failure always logs because the
    /// timestamp is still default.
    /// </summary>
    private void LogTimerCollectionFailure(Exception exception)
    {
      DateTime nowUtc = DateTime.UtcNow;
      if (lastTimerCollectionFailureLoggedAtUtc != default &&
          nowUtc - lastTimerCollectionFailureLoggedAtUtc < TimeSpan.FromSeconds(30))
      {
        suppressedTimerCollectionFailures++;
        return;
      }

      if (suppressedTimerCollectionFailures > 0)
      {
        Owner.logger?.Warn("Suppressed {0} duplicate inspector-collection timer failures.", suppressedTimerCollectionFailures);
        suppressedTimerCollectionFailures = 0;
      }

      lastTimerCollectionFailureLoggedAtUtc = nowUtc;
      Owner.logger?.Warn(exception, "Skipping inspector timer tick because the Outlook inspectors collection was unavailable.");
    }

    private void RemoveInvalidWrappers()
    {
      foreach (InspectorWrapper wrapper in ToArray())
      {
        // Null entries are left in place. A wrapper whose window handle can no longer be read is
        // removed first and then disposed, which releases its Inspector object.
        if (wrapper != null && !TryGetWindowHandle(wrapper.Inspector, out _))
        {
          _ = Remove(wrapper);
          wrapper.Dispose();
        }
      }
    }

    private static bool TryGetWindowHandle(Inspector inspector, out IntPtr windowHandle)
    {
      windowHandle = IntPtr.Zero;
      if (inspector == null)
      {
        return false;
      }

      try
      {
        windowHandle = OutlookWindowInterop.GetWindowHandle(inspector);
        return windowHandle != IntPtr.Zero;
      }
      catch (InvalidComObjectException)
      {
        return false;
      }
      catch (COMException)
      {
        return false;
      }
    }

    private void DoOnNewInspector(Inspector inspector)
    {
      // The wrapper is added before the callback runs, and a subscriber exception is logged so the
      // timer loop keeps going.
      Add(new InspectorWrapper(this, inspector));
      try
      {
        Owner.newInspector?.Invoke(inspector);
      }
      catch (Exception ex)
      {
        Owner.logger?.Error(ex, "New inspector callback failed.");
      }
    }
  }

  private sealed partial class InspectorWrapper : IDisposable
  {
    private readonly InspectorsCollection parent;
    private readonly Inspector inspector;
    /// <summary>
    /// An inspector tracks at most one mail item wrapper.
    /// </summary>
    private MailItemWrapper item;
    private bool disposed;
    private bool eventsReleased;

    public Inspector Inspector => inspector;

    public void Dispose()
    {
      lock (this)
      {
        if (disposed)
        {
          return;
        }
        disposed = true;

        // The item and the event subscriptions are released before the Inspector object itself.
        ReleaseItem();
        ReleaseEvents();
        SafeReleaseComObject(inspector, parent.Owner.logger, nameof(InspectorWrapper) + "." + nameof(Dispose));
      }
    }

    /// <summary>
    /// The finally block unregisters and releases the item and events even if the callback throws;
    /// the Inspector object is left for Dispose.
    /// </summary>
    private void InspectorClose()
    {
      try
      {
        parent.Owner.inspectorClose?.Invoke(inspector);
      }
      catch (Exception ex)
      {
        parent.Owner.logger?.Error(ex, "Inspector close callback failed.");
      }
      finally
      {
        _ = parent.Remove(this);
        ReleaseItem();
        ReleaseEvents();
      }
    }

    private void ReleaseItem()
    {
      if (item == null)
      {
        return;
      }

      item.Dispose();
      // Clearing the field makes repeated calls do nothing.
      item = null;
    }
  }

  private sealed partial class MailItemWrapper : IDisposable
  {
    private readonly OutlookEventTracker tracker;
    private MailItem item;
    private bool disposed;

    /// <summary>
    /// Passes the tracked item as the original and Outlook's response as the new item. The cancel
    /// flag is never set, so Outlook carries on. Exceptions are logged so they do not flow back
    /// into Outlook's event raise.
    /// </summary>
    private void OnReply(object response, ref bool cancel)
    {
      try
      {
        tracker.DoOnReply(item, response);
      }
      catch (Exception ex)
      {
        tracker.logger?.Error(ex, "Mail item Reply callback failed.");
      }
    }

    private void OnReplyAll(object response, ref bool cancel)
    {
      try
      {
        tracker.DoOnReplyAll(item, response);
      }
      catch (Exception ex)
      {
        tracker.logger?.Error(ex, "Mail item ReplyAll callback failed.");
      }
    }

    private void OnForward(object forward, ref bool cancel)
    {
      try
      {
        // The forward item plays the role of the new item in the Forward callback.
        tracker.DoOnForward(item, forward);
      }
      catch (Exception ex)
      {
        tracker.logger?.Error(ex, "Mail item Forward callback failed.");
      }
    }
  }
}
