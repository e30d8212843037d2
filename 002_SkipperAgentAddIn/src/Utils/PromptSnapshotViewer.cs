/*
 * Shows one of three stored prompt snapshot texts from API in a read-only large text window, with
 * a localized title and label. All three public entry points differ only in which snapshot they
 * pass to the shared private method.
 */
using System;
using System.Globalization;
using Skipper.Agent.AddIn.Forms;
using Skipper.Agent.Localization;

namespace Skipper.Agent.AddIn.Utils
{
    internal static class PromptSnapshotViewer
    {
        public static void ShowLastPromptSnapshot(System.Windows.Forms.IWin32Window owner, LocalizationCatalog localizationCatalog)
        {
            PromptSnapshotViewer.ShowPromptSnapshot(
                owner,
                localizationCatalog,
                API.CurrentLastPromptSnapshot);
        }

        public static void ShowLastPaneChatPromptSnapshot(System.Windows.Forms.IWin32Window owner, LocalizationCatalog localizationCatalog)
        {
            PromptSnapshotViewer.ShowPromptSnapshot(
                owner,
                localizationCatalog,
                API.CurrentLastPaneChatPromptSnapshot);
        }

        public static void ShowLastWorkflowPromptSnapshot(System.Windows.Forms.IWin32Window owner, LocalizationCatalog localizationCatalog)
        {
            PromptSnapshotViewer.ShowPromptSnapshot(
                owner,
                localizationCatalog,
                API.CurrentLastWorkflowPromptSnapshot);
        }

        private static void ShowPromptSnapshot(
            System.Windows.Forms.IWin32Window owner,
            LocalizationCatalog localizationCatalog,
            String snapshotText)
        {
            // A null catalog falls back to the default one, so callers may pass null.
            LocalizationCatalog resolvedLocalizationCatalog = localizationCatalog ?? LocalizationCatalog.CreateDefault();
            // Every string is looked up for the current UI culture, for example "de-DE".
            String cultureName = CultureInfo.CurrentUICulture.Name;
            // Null, empty or whitespace-only text is swapped for a localized placeholder, so the
            // window never opens blank.
            if (String.IsNullOrWhiteSpace(snapshotText))
            {
                snapshotText = resolvedLocalizationCatalog.GetString(cultureName, "PromptSnapshotViewer.Empty");
            }

            LargeTextEditorForm.ShowReadOnly(
                owner,
                resolvedLocalizationCatalog.GetString(cultureName, "PromptSnapshotViewer.Title"),
                resolvedLocalizationCatalog.GetString(cultureName, "PromptSnapshotViewer.Label"),
                snapshotText,
                false);
        }
    }
}
