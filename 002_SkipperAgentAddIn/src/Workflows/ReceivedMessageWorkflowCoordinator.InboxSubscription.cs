/*
 * Wraps one watched folder subscription: the constructor hooks ItemAdd on the folder's Items
 * collection, and Dispose unhooks it once, then releases the collection and the folder.
 */
using System;
using NLog;
using Items = Microsoft.Office.Interop.Outlook.Items;
using MAPIFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed partial class ReceivedMessageWorkflowCoordinator
    {
        private sealed partial class InboxSubscription
        {
            /// <summary>
            /// Takes ownership of the folder and its Items collection; the collection is kept so
            /// the ItemAdd hook stays alive.
            /// </summary>
            private InboxSubscription(
                ReceivedMessageFolderDescriptor descriptor,
                Logger logger,
                MAPIFolder watchedFolder,
                Items items,
                Action<ReceivedMessageFolderDescriptor, object> itemAdded)
            {
                Descriptor = descriptor;
                this.logger = logger;
                this.watchedFolder = watchedFolder;
                this.items = items;
                this.itemAdded = itemAdded;
                // Hooked after every field is assigned, so a callback never sees them unset.
                items.ItemAdd += OnItemAdd;
            }

            public void Dispose()
            {
                // Dispose is idempotent: later calls return here and do not release the COM
                // objects twice.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                try
                {
                    items.ItemAdd -= OnItemAdd;
                }
                catch (Exception exception)
                {
                    // A failed unhook is logged rather than thrown, so the releases below still
                    // run.
                    logger?.Warn(exception, "Failed to unhook the received-message folder. Folder='{0}'.", Descriptor?.FolderPath ?? "<unknown>");
                }

                // Items is released before the folder it was taken from.
                SafeReleaseComObject(items);
                SafeReleaseComObject(watchedFolder);
            }
        }
    }
}
