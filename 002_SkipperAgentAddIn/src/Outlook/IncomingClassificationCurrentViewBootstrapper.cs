/*
 * Adds a Categories column to the current view of the default mailbox's Inbox when incoming
 * message classification is enabled, and stores a flag per folder and view so later runs skip the
 * work. EnsureCategoriesColumnIfNeeded checks the database path and workflow policy, then passes
 * TryEnsureCategoriesColumnOnUiThread to API.InvokeOnUiThread. That method locates the default
 * store and Inbox and releases them afterwards. TryEnsureFolderCurrentView acts only on table
 * views, checks the PropertyStore flag, rewrites the view XML through OutlookViewXmlEditor, then
 * saves and applies the view. Failures are logged and become a false result rather than an
 * exception.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Workflows;
using NLog;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal sealed class IncomingClassificationCurrentViewBootstrapper
    {
        /// <summary>
        /// Schema property of the Categories field, passed to ContainsColumn to decide whether the
        /// view already has the column; it is the same property named in CategoriesColumnXml.
        /// </summary>
        private const string CategoriesFieldSchemaName = "urn:schemas-microsoft-com:office:office#Keywords";

        /// <summary>
        /// Column fragment handed to AddOrReplaceColumnXml: a 120-wide, left-aligned Categories
        /// column that is neither sortable nor editable.
        /// </summary>
        private const string CategoriesColumnXml =
            "<column>" +
            "<heading>Categories</heading>" +
            "<prop>urn:schemas-microsoft-com:office:office#Keywords</prop>" +
            "<width>120</width>" +
            "<sortable>0</sortable>" +
            "<style>padding-left:3px;;text-align:left</style>" +
            "<editable>0</editable>" +
            "<userheading>Categories</userheading>" +
            "</column>";

        private readonly Logger logger;

        public IncomingClassificationCurrentViewBootstrapper(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns silently when there is no database path or classification is disabled, because
        /// both the workflow definitions and the completion flag are read from that database.
        /// </summary>
        public void EnsureCategoriesColumnIfNeeded()
        {
            if (string.IsNullOrWhiteSpace(API.DatabasePath))
            {
                return;
            }

            var workflows = WorkflowDefinitionStore.Load(API.DatabasePath);
            if (!IncomingMessageClassificationPolicy.IsEnabled(workflows))
            {
                return;
            }

            try
            {
                // The bool from the UI-thread work is discarded; whether the column was added or
                // skipped shows up only in the log.
                API.InvokeOnUiThread(
                    () => TryEnsureCategoriesColumnOnUiThread(),
                    "EnsureIncomingClassificationCategoriesColumn");
            }
            catch (Exception ex)
            {
                // Catches failures raised by the dispatch itself, since the inner method already
                // turns its own exceptions into false.
                this.logger?.Warn(ex, "Incoming classification view bootstrap failed unexpectedly.");
            }
        }

        private bool TryEnsureCategoriesColumnOnUiThread()
        {
            Outlook.Store defaultStore = null;
            Outlook.MAPIFolder inbox = null;

            try
            {
                var application = API.Application;
                var session = application?.Session;
                defaultStore = session?.DefaultStore;
                // A missing application, session or store all end here as a quiet false with no
                // log entry.
                if (defaultStore == null)
                {
                    return false;
                }

                // Stores that OutlookStoreSubscriptionPolicy does not accept as a user mailbox are
                // skipped; the display name is read through SafeGet so a failing property cannot
                // turn the skip into an error.
                if (!OutlookStoreSubscriptionPolicy.ShouldSubscribeToUserMailbox(defaultStore))
                {
                    logger?.Info(
                        "Skipping Inbox Categories column bootstrap because the default store '{0}' is not an eligible user mailbox.",
                        SafeGet(() => defaultStore.DisplayName) ?? "<unknown>");
                    return false;
                }

                inbox = defaultStore.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                if (inbox == null)
                {
                    return false;
                }

                return TryEnsureFolderCurrentView(inbox);
            }
            catch (Exception ex) when (OutlookStoreSubscriptionPolicy.IsMissingDefaultFolder(ex))
            {
                // Reached when the policy classifies the exception as a missing default Inbox;
                // this is logged at Info, while any other exception goes to the Warn handler
                // below.
                logger?.Info(
                    "Skipping Inbox Categories column bootstrap because the default store '{0}' has no default Inbox.",
                    SafeGet(() => defaultStore?.DisplayName) ?? "<unknown>");
                return false;
            }
            catch (Exception ex)
            {
                this.logger?.Warn(ex, "Failed to ensure the Categories column in the default store Inbox view.");
                return false;
            }
            finally
            {
                SafeReleaseComObject(inbox);
                SafeReleaseComObject(defaultStore);
            }
        }

        private bool TryEnsureFolderCurrentView(Outlook.MAPIFolder folder)
        {
            if (folder == null)
            {
                return false;
            }

            // Each Outlook property read goes through SafeGet, so a throwing COM property yields
            // null and the method returns false instead of failing.
            var currentView = SafeGet(() => folder.CurrentView);
            if (currentView == null)
            {
                return false;
            }

            // Boxing to object makes a failed read return null rather than the enum's default
            // value, which could not be told apart from a real view type.
            var rawViewType = SafeGet(() => (object)currentView.ViewType);
            Outlook.OlViewType? viewType = null;
            if (rawViewType != null)
            {
                try
                {
                    // If the value cannot be converted, the empty catch leaves viewType null and
                    // processing continues; only a known non-table type stops here.
                    viewType = (Outlook.OlViewType)Convert.ToInt32(rawViewType, CultureInfo.InvariantCulture);
                    if (viewType != Outlook.OlViewType.olTableView)
                    {
                        logger?.Info(
                            "Skipping Inbox Categories column bootstrap because the current Inbox view type is {0}.",
                            viewType);
                        return false;
                    }
                }
                catch
                {
                }
            }

            // When no key can be built the flag check is skipped, and the XML check below is what
            // prevents a second insertion.
            var completionPropertyName = TryBuildCompletionPropertyName(folder, currentView, viewType);
            if (!string.IsNullOrWhiteSpace(completionPropertyName) &&
                PropertyStore.GetBoolean(API.DatabasePath, completionPropertyName) == true)
            {
                logger?.Info("Skipping Inbox Categories column bootstrap because the Inbox view was already processed.");
                return false;
            }

            var viewXml = SafeGet(() => Convert.ToString(currentView.XML, CultureInfo.InvariantCulture));
            if (string.IsNullOrWhiteSpace(viewXml))
            {
                return false;
            }

            // A column that is already present still counts as done, so the flag is written and
            // later runs stop before reading the XML.
            if (OutlookViewXmlEditor.ContainsColumn(viewXml, CategoriesFieldSchemaName))
            {
                RecordCompletion(completionPropertyName);
                logger?.Info("Inbox current view already exposes Categories.");
                return true;
            }

            var updatedViewXml = OutlookViewXmlEditor.AddOrReplaceColumnXml(viewXml, CategoriesColumnXml);
            // Assigning XML changes the view object; the Save below persists it and Apply
            // refreshes what is shown.
            currentView.XML = updatedViewXml;

            // Apply is attempted even when Save failed, so the column can still appear for the
            // current session.
            var saved = TrySave(currentView);
            var applied = TryApply(currentView);
            // Without a successful Save no flag is written, so the next call retries the whole
            // bootstrap.
            if (!saved)
            {
                if (applied)
                {
                    logger?.Warn(
                        "Inbox Categories column bootstrap applied the current view UI, but Save failed so the change was not recorded as complete.");
                }
                else
                {
                    logger?.Warn(
                        "Inbox Categories column bootstrap changed the view XML, but Save failed and Apply also failed.");
                }

                return false;
            }

            // A failed Apply after a successful Save is only a warning; the saved view is treated
            // as done.
            if (!applied)
            {
                logger?.Warn(
                    "Inbox Categories column bootstrap saved the Inbox view, but Apply failed to refresh the current UI.");
            }

            RecordCompletion(completionPropertyName);
            logger?.Info("Added Categories to the Inbox current view via view XML for incoming classification.");

            return true;
        }

        /// <summary>
        /// With a blank key nothing is stored, so that folder and view are checked again on every
        /// call.
        /// </summary>
        private void RecordCompletion(string completionPropertyName)
        {
            if (string.IsNullOrWhiteSpace(completionPropertyName))
            {
                logger?.Info("Categories column bootstrap completed, but no stable folder/view completion key was available.");
                return;
            }

            PropertyStore.SetBoolean(API.DatabasePath, completionPropertyName, true);
            logger?.Info("Recorded one-time Categories column bootstrap for the Inbox view.");
        }

        private string TryBuildCompletionPropertyName(
            Outlook.MAPIFolder folder,
            Outlook.View currentView,
            Outlook.OlViewType? viewType)
        {
            // Any of these reads may yield null when the property throws;
            // IncomingClassificationViewStateKey receives them as they are.
            var entryId = SafeGet(() => Convert.ToString(folder?.EntryID, CultureInfo.InvariantCulture));
            var folderPath = SafeGet(() => Convert.ToString(folder?.FolderPath, CultureInfo.InvariantCulture));
            var viewName = SafeGet(() => Convert.ToString(currentView?.Name, CultureInfo.InvariantCulture));
            // The view token falls back from the view name to the view type's enum name, then to
            // the literal current_view when neither is known.
            var viewToken = !string.IsNullOrWhiteSpace(viewName)
                ? viewName
                : (viewType?.ToString() ?? "current_view");

            return IncomingClassificationViewStateKey.BuildCompletionPropertyName(entryId, folderPath, viewToken);
        }

        /// <summary>
        /// Save errors are logged and reported as false, which keeps the completion flag from being
        /// written.
        /// </summary>
        private bool TrySave(Outlook.View currentView)
        {
            if (currentView == null)
            {
                return false;
            }

            try
            {
                currentView.Save();
                return true;
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "Incoming classification view bootstrap could not save the current view.");
                return false;
            }
        }

        private bool TryApply(Outlook.View currentView)
        {
            if (currentView == null)
            {
                return false;
            }

            try
            {
                currentView.Apply();
                return true;
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "Incoming classification view bootstrap could not apply the current view.");
                return false;
            }
        }

        /// <summary>
        /// Swallows any exception from the read and returns default(T), null for reference types.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default(T) : getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Releases only COM wrappers and ignores release errors, so finally blocks can pass null
        /// or objects that were never obtained.
        /// </summary>
        private static void SafeReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                try
                {
                    Marshal.ReleaseComObject(value);
                }
                catch
                {
                }
            }
        }
    }
}
