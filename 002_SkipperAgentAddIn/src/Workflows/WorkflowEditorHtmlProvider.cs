/*
 * Builds the workflow editor page by loading an HTML template embedded in this assembly and
 * swapping in JSON that holds the locale, the current Office theme class and the localized
 * strings. The resolver is called on each GetHtml, so every result uses the locale and theme in
 * effect at that moment.
 */
using System;
using Skipper.Agent.Core;
using Skipper.Agent.Localization;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed class WorkflowEditorHtmlProvider
    {
        private readonly LocalizationCatalog localizationCatalog;
        private readonly Func<string> localeResolver;

        public WorkflowEditorHtmlProvider(LocalizationCatalog localizationCatalog, Func<string> localeResolver)
        {
            this.localizationCatalog = localizationCatalog ?? throw new ArgumentNullException(nameof(localizationCatalog));
            this.localeResolver = localeResolver ?? throw new ArgumentNullException(nameof(localeResolver));
        }

        public string GetHtml()
        {
            // Only null falls back to "en"; an empty locale reaches the catalog as is.
            var locale = localeResolver.Invoke() ?? "en";
            var strings = this.localizationCatalog.GetStrings(locale);
            var bootstrap = JsonSerialization.Serialize(new
            {
                locale,
                themeClass = OfficeThemeSource.CurrentThemeClass,
                strings
            });

            var html = EmbeddedResourceTextLoader.LoadRequiredText(
                typeof(WorkflowEditorHtmlProvider).Assembly,
                "Skipper.Agent.AddIn.Workflows.workflow-editor.html");

            // Every occurrence of the placeholder is replaced; if the template has none, it comes
            // back unchanged.
            return html.Replace("__WORKFLOW_EDITOR_BOOTSTRAP__", bootstrap);
        }
    }
}
