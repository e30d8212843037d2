/*
 * Collects the Inbox of each store the subscription policy accepts, as descriptors holding only
 * ids and names. Resolve walks the session's top-level folders, reads each one's store, and asks
 * OutlookStoreSubscriptionPolicy whether to include it. For included stores it looks up the
 * default Inbox and Deleted Items folders and copies their ids into a descriptor. Every COM object
 * is released in a finally, per iteration and for the folder collection. A missing-default-folder
 * error skips one store, while any other error ends the walk and returns what was gathered.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using NLog;
using Skipper.Agent.AddIn.Outlook;
using Exception = System.Exception;

namespace Skipper.Agent.AddIn.Workflows
{
    /// <summary>
    /// One watched received-mail folder and the ids needed to open it from any session.
    /// </summary>
    internal sealed class ReceivedMessageFolderDescriptor
    {
        public string StoreId { get; set; }

        public string StoreDisplayName { get; set; }

        public string FolderEntryId { get; set; }

        public string FolderPath { get; set; }

        /// <summary>
        /// Null when the Deleted Items lookup returned null.
        /// </summary>
        public string DeletedItemsEntryId { get; set; }

        /// <summary>
        /// Where the folder came from; "inbox" for a store's default Inbox.
        /// </summary>
        public string SourceKind { get; set; }
    }

    /// <summary>
    /// Finds the Inbox of every store (one per top-level folder) the subscription policy accepts (the primary mailbox and
    /// non-Exchange stores). Stores whose Inbox cannot be read are skipped.
    /// </summary>
    internal sealed class ReceivedMessageFolderResolver
    {
        private readonly Application application;
        private readonly Logger logger;

        public ReceivedMessageFolderResolver(Application application, Logger logger)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            // The logger may be null; every log call below uses ?.
            this.logger = logger;
        }

        public IReadOnlyList<ReceivedMessageFolderDescriptor> Resolve()
        {
            var folders = new List<ReceivedMessageFolderDescriptor>();
            Folders storeRoots = null;
            try
            {
                storeRoots = application.Session?.Folders;
                // A null session or folder list enumerates nothing and yields an empty result.
                foreach (MAPIFolder storeRoot in storeRoots ?? (System.Collections.IEnumerable)Array.Empty<MAPIFolder>())
                {
                    Store store = null;
                    MAPIFolder inbox = null;
                    MAPIFolder deletedItems = null;
                    try
                    {
                        store = storeRoot.Store;
                        if (!OutlookStoreSubscriptionPolicy.ShouldSubscribeToUserMailbox(store))
                        {
                            // continue still runs the finally, so skipped stores are released too.
                            continue;
                        }

                        inbox = store.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                        // Both lookups come before Add, so a Deleted Items lookup that throws the
                        // missing-folder error skips the store even when its Inbox exists.
                        deletedItems = store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                        // Only strings are copied, so the COM objects can be released as soon as
                        // this iteration ends.
                        folders.Add(new ReceivedMessageFolderDescriptor
                        {
                            StoreId = store.StoreID,
                            StoreDisplayName = store.DisplayName,
                            FolderEntryId = inbox?.EntryID,
                            FolderPath = inbox?.FolderPath,
                            DeletedItemsEntryId = deletedItems?.EntryID,
                            SourceKind = "inbox"
                        });
                    }
                    catch (Exception exception) when (OutlookStoreSubscriptionPolicy.IsMissingDefaultFolder(exception))
                    {
                        logger?.Info("Skipping a store without a default Inbox while resolving received-message folders.");
                    }
                    finally
                    {
                        // Released in reverse order of acquisition, including the loop's own
                        // folder reference.
                        ReleaseComObject(deletedItems);
                        ReleaseComObject(inbox);
                        ReleaseComObject(store);
                        ReleaseComObject(storeRoot);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any other exception ends the whole walk; descriptors gathered before it are
                // still returned.
                logger?.Warn(exception, "Failed to resolve received-message folders.");
            }
            finally
            {
                ReleaseComObject(storeRoots);
            }

            return folders;
        }

        private static void ReleaseComObject(object value)
        {
            // Marshal.ReleaseComObject throws ArgumentException for objects that are not COM
            // objects, so this check lets null and plain objects pass through untouched.
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
