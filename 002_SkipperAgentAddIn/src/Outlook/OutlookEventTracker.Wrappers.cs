/*
 * Wraps Outlook explorers, inspectors and mail items so that their COM events are hooked when a
 * wrapper is built and unhooked when it is disposed. The two collections wrap every window already
 * open and listen for new ones. An inspector wrapper also wraps its current item, but only for
 * mail items and only when the owner tracks item events. Teardown goes from each collection down
 * to its wrappers, then releases the collection's COM object. Flags make repeated Dispose or
 * unhook calls no-ops.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Timer = System.Windows.Forms.Timer;

namespace Skipper.Agent.AddIn.Outlook;

internal sealed partial class OutlookEventTracker
{
  private sealed partial class ExplorersCollection
  {
    /// <summary>
    /// Wraps every explorer already open and hooks NewExplorer for later ones.
    /// </summary>
    public ExplorersCollection(OutlookEventTracker owner)
    {
      Owner = owner;
      // The COM collection is kept in a field because Dispose needs it twice: once to unhook
      // NewExplorer and once to release it.
      explorers = owner.application.Explorers;
      explorers.NewExplorer += DoOnNewExplorer;
      foreach (Explorer explorer in explorers)
      {
        Add(new ExplorerWrapper(this, explorer));
      }
    }

    public void Dispose()
    {
      // Setting the flag first means a second Dispose returns at once, so the COM collection is
      // never released twice.
      if (disposed)
      {
        return;
      }
      disposed = true;

      // Unhooking before the wrappers are disposed means DoOnNewExplorer cannot add a wrapper
      // while teardown is running.
      explorers.NewExplorer -= DoOnNewExplorer;
      // The loop runs over a snapshot, so it stays valid even if disposing a wrapper changes this
      // collection.
      foreach (ExplorerWrapper wrapper in ToArray())
      {
        wrapper.Dispose();
      }
      Clear();
      SafeReleaseComObject(explorers, Owner.logger, nameof(ExplorersCollection) + "." + nameof(Dispose));
    }
  }

  private sealed partial class ExplorerWrapper
  {
    public ExplorerWrapper(ExplorersCollection parent, Explorer explorer)
    {
      this.parent = parent;
      this.explorer = explorer;
      items = new List<MailItemWrapper>();
      ((ExplorerEvents_10_Event)explorer).Close += ExplorerClose;
      explorer.FolderSwitch += FolderSwitch;
      explorer.SelectionChange += SelectionChange;
    }

    private void ReleaseEventHandlers()
    {
      if (eventHandlersReleased)
      {
        return;
      }
      // The flag is set before the try block, so a failure partway through unhooking is logged
      // once and never retried.
      eventHandlersReleased = true;

      try
      {
        ((ExplorerEvents_10_Event)explorer).Close -= ExplorerClose;
        explorer.FolderSwitch -= FolderSwitch;
        explorer.SelectionChange -= SelectionChange;
      }
      catch (System.Exception ex)
      {
        parent.Owner.logger?.Warn(ex, "Failed to unhook explorer events.");
      }
    }
  }

  private sealed partial class InspectorsCollection
  {
    /// <summary>
    /// Wraps every inspector already open, hooks NewInspector and starts the one-second polling
    /// timer that catches inspectors the event missed.
    /// </summary>
    public InspectorsCollection(OutlookEventTracker owner)
    {
      Owner = owner;
      inspectors = owner.application.Inspectors;
      inspectors.NewInspector += DoOnNewInspector;
      foreach (Inspector inspector in inspectors)
      {
        Add(new InspectorWrapper(this, inspector));
      }

      // The WinForms timer raises Tick on the UI thread's message loop, so OnTimer runs on the
      // same thread as the Outlook events.
      timer = new Timer { Interval = 1000 };
      timer.Tick += OnTimer;
      timer.Start();
    }

    public void Dispose()
    {
      if (disposed)
      {
        return;
      }
      disposed = true;

      // The timer is stopped and detached before the wrappers are disposed, so OnTimer cannot run
      // against a half torn-down collection.
      timer.Stop();
      timer.Tick -= OnTimer;
      timer.Dispose();
      inspectors.NewInspector -= DoOnNewInspector;
      foreach (InspectorWrapper wrapper in ToArray())
      {
        wrapper.Dispose();
      }
      Clear();
      SafeReleaseComObject(inspectors, Owner.logger, nameof(InspectorsCollection) + "." + nameof(Dispose));
    }
  }

  private sealed partial class InspectorWrapper
  {
    public InspectorWrapper(InspectorsCollection parent, Inspector inspector)
    {
      this.parent = parent;
      this.inspector = inspector;
      ((InspectorEvents_10_Event)inspector).Close += InspectorClose;
      // Item stays null for non-mail items, such as appointments, and whenever item tracking is
      // off.
      if (parent.Owner.trackItemEvents && inspector.CurrentItem is MailItem mailItem)
      {
        item = new MailItemWrapper(parent.Owner, mailItem);
      }
    }

    private void ReleaseEvents()
    {
      if (eventsReleased)
      {
        return;
      }
      eventsReleased = true;

      try
      {
        ((InspectorEvents_10_Event)inspector).Close -= InspectorClose;
      }
      catch (System.Exception ex)
      {
        parent.Owner.logger?.Warn(ex, "Failed to unhook inspector events.");
      }
    }
  }

  private sealed partial class MailItemWrapper
  {
    public MailItemWrapper(OutlookEventTracker tracker, MailItem item)
    {
      this.tracker = tracker;
      this.item = item;
      // The implicit conversion to the events interface is needed because Reply, ReplyAll and
      // Forward are also method names on MailItem.
      ItemEvents_10_Event events = item;
      events.Reply += OnReply;
      events.ReplyAll += OnReplyAll;
      events.Forward += OnForward;
    }

    public void Dispose()
    {
      if (disposed)
      {
        return;
      }
      disposed = true;

      try
      {
        ItemEvents_10_Event events = item;
        events.Reply -= OnReply;
        events.ReplyAll -= OnReplyAll;
        events.Forward -= OnForward;
      }
      catch (System.Exception ex)
      {
        tracker.logger?.Warn(ex, "Failed to unhook mail item events.");
      }

      SafeReleaseComObject(item, tracker.logger, nameof(MailItemWrapper) + "." + nameof(Dispose));
      // Clearing the field leaves later code with null instead of a released COM reference.
      item = null;
    }
  }
}
