/*
 * Builds the task pane's HTML page by filling an embedded template with a JSON bootstrap object.
 * GetHtml resolves the locale and loads that locale's strings. It replaces a missing connection
 * snapshot with an unconfigured default, then collects the connection, mode and dictation values
 * into one anonymous object. That object is serialized and substituted for a placeholder in the
 * template. The private mappers turn enums into the string keys the page expects, and each falls
 * back to a default for any unlisted value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;
using Skipper.Agent.Localization;
using Skipper.Agent.AddIn.Utils;

namespace Skipper.Agent.AddIn.TaskPane
{
  internal sealed class MainPaneHtmlProvider
  {
    private readonly LocalizationCatalog localizationCatalog;
    /// <summary>
    /// The resolver is called on every GetHtml call, so each rebuilt page picks up the current
    /// locale.
    /// </summary>
    private readonly Func<string> localeResolver;

    public MainPaneHtmlProvider(LocalizationCatalog localizationCatalog, Func<string> localeResolver)
    {
      this.localizationCatalog = localizationCatalog ?? throw new ArgumentNullException(nameof(localizationCatalog));
      this.localeResolver = localeResolver ?? throw new ArgumentNullException(nameof(localeResolver));
    }

    public string GetHtml(ConnectionStateSnapshot connectionState, PermissionMode permissionMode, ReasoningProfile reasoningProfile, int composerHeight, DictationStateKind dictationState, bool dictationBusyElsewhere, PaneMailMemoryCaptureStatus mailMemoryCaptureStatus)
    {
      // A null locale from the resolver falls back to "en".
      string locale = localeResolver() ?? "en";
      string theme = OfficeThemeSource.CurrentThemeClass;
      // The returned strings must contain the Pane.Empty.Title and Pane.Empty.Body keys, because
      // the indexers below read them without checking.
      IReadOnlyDictionary<string, string> strings = localizationCatalog.GetStrings(locale);
      // The empty-state text is Markdown: a bold title, a blank line, then the body. It is
      // converted to an HTML fragment below.
      string emptyMarkdown = "**" + strings["Pane.Empty.Title"] + "**\r\n\r\n" + strings["Pane.Empty.Body"];
      // With no snapshot, the page shows OpenAI with its default model in the not-configured
      // state, with the microphone enabled.
      ConnectionStateSnapshot effectiveConnectionState = connectionState ?? new ConnectionStateSnapshot
      {
        Provider = ConnectionProvider.OpenAI,
        Model = ConnectionProviderMetadataResolver.Resolve(ConnectionProvider.OpenAI).GetDefaultModel(),
        StateKind = ConnectionStateKind.NotConfigured,
        SupportsMicrophone = true
      };

      // The anonymous property names become the JSON keys the page reads. composerHeight is
      // clamped to the range 68 to 320, so 40 becomes 68, 500 becomes 320 and 200 stays 200. A
      // null capture status is replaced by a new empty status object.
      object bootstrap = new
      {
        locale,
        strings,
        state = ToStateKey(effectiveConnectionState),
        sendEnabled = ConnectionStateEvaluator.CanSend(effectiveConnectionState),
        supportsMicrophone = effectiveConnectionState.SupportsMicrophone,
        provider = ToClientProvider(effectiveConnectionState.Provider),
        model = effectiveConnectionState.Model ?? string.Empty,
        emptyStateHtml = MarkdownHtmlFragmentConverter.Convert(emptyMarkdown),
        theme,
        permissionMode = ToClientPermissionMode(permissionMode),
        reasoningProfile = ToClientReasoningProfile(reasoningProfile),
        composerHeight = Math.Max(68, Math.Min(320, composerHeight)),
        dictationState = ToClientDictationState(dictationState),
        dictationBusyElsewhere,
        mailMemoryCaptureStatus = mailMemoryCaptureStatus ?? new PaneMailMemoryCaptureStatus()
      };
      string bootstrapJson = JsonSerialization.Serialize(bootstrap);
      string template = EmbeddedResourceTextLoader.LoadRequiredText(
        typeof(MainPaneHtmlProvider).Assembly,
        "Skipper.Agent.AddIn.TaskPane.main-pane.html");
      // Every occurrence of the placeholder is replaced with the raw JSON. If the template lacks
      // the placeholder, the page gets no bootstrap data.
      return template.Replace("__SKIPPER_BOOTSTRAP__", bootstrapJson);
    }

    /// <summary>
    /// Only FullAccess maps to full access, and every other value maps to default_permissions.
    /// </summary>
    private string ToClientPermissionMode(PermissionMode permissionMode)
    {
      switch (permissionMode)
      {
        case PermissionMode.FullAccess:
          return "full_access";
        default:
          return "default_permissions";
      }
    }

    /// <summary>
    /// Auto and any unlisted profile both map to "auto".
    /// </summary>
    private string ToClientReasoningProfile(ReasoningProfile reasoningProfile)
    {
      switch (reasoningProfile)
      {
        case ReasoningProfile.Auto:
          return "auto";
        case ReasoningProfile.Fast:
          return "fast";
        case ReasoningProfile.Balanced:
          return "balanced";
        case ReasoningProfile.High:
          return "high";
        default:
          return "auto";
      }
    }

    /// <summary>
    /// Returns a localization key rather than display text. A null snapshot, and any state other
    /// than Ready or Configured, yields the not-configured key.
    /// </summary>
    private string ToStateKey(ConnectionStateSnapshot connectionState)
    {
      switch (connectionState?.StateKind ?? ConnectionStateKind.NotConfigured)
      {
        case ConnectionStateKind.Ready:
          return "Pane.State.Ready";
        case ConnectionStateKind.Configured:
          return "Pane.State.Configured";
        default:
          return "Pane.State.NotConfigured";
      }
    }

    /// <summary>
    /// OpenAI and any provider not listed here both map to "openai".
    /// </summary>
    private string ToClientProvider(ConnectionProvider provider)
    {
      switch (provider)
      {
        case ConnectionProvider.OpenAiCodexLocal:
          return "openai_codex_local";
        case ConnectionProvider.Anthropic:
          return "anthropic";
        case ConnectionProvider.Gemini:
          return "gemini";
        case ConnectionProvider.Qwen:
          return "qwen";
        default:
          return "openai";
      }
    }

    /// <summary>
    /// Every state other than Recording and Transcribing is reported to the page as "idle".
    /// </summary>
    private static string ToClientDictationState(DictationStateKind dictationState)
    {
      switch (dictationState)
      {
        case DictationStateKind.Recording:
          return "recording";
        case DictationStateKind.Transcribing:
          return "transcribing";
        default:
          return "idle";
      }
    }
  }
}
