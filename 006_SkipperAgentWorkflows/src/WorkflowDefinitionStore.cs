/*
 * Stores workflow definitions through WorkflowDefinitionRowStore and reconciles them with built-in
 * templates read from embedded JSON resources. Each definition is split into row columns (id, sort
 * order, trigger, display name, enabled flag), a JSON body holding the built-in key and compiled
 * editor text, and a separate conversation JSON. On every load, rows are deserialized, normalized,
 * checked against the templates, and written back when anything changed. All public entry points
 * except CreateDefaultDefinitions take one shared lock, and the private *Unlocked helpers expect
 * that lock to be held already. The built-in templates are shared, so each one is cloned before it
 * is handed out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.Workflows
{
    /// <summary>
    /// Workflow record used by the store and its callers; only part of it survives a save, because
    /// the body JSON keeps just the built-in key and the current compilation's text fields.
    /// </summary>
    public sealed class WorkflowDefinition
    {
        public int WorkflowId { get; set; }

        public int SortOrder { get; set; }

        public WorkflowTriggerKind TriggerKind { get; set; }

        public string BuiltInDefinitionKey { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsBuiltIn { get; set; }

        public IncomingMessageWorkflowOptions IncomingMessageOptions { get; set; }

        public WorkflowAuthoringState AuthoringState { get; set; }

        /// <summary>
        /// Copies the scalar fields and clones the nested options and authoring state through their
        /// own Clone methods, so a null nested object stays null.
        /// </summary>
        public WorkflowDefinition Clone()
        {
            return new WorkflowDefinition
            {
                WorkflowId = WorkflowId,
                SortOrder = SortOrder,
                TriggerKind = TriggerKind,
                BuiltInDefinitionKey = BuiltInDefinitionKey,
                DisplayName = DisplayName,
                IsEnabled = IsEnabled,
                IsBuiltIn = IsBuiltIn,
                IncomingMessageOptions = IncomingMessageOptions?.Clone(),
                AuthoringState = AuthoringState?.Clone()
            };
        }

    }

    /// <summary>
    /// Every option defaults to true except CreateNewCategoryIfNeeded.
    /// </summary>
    public sealed class IncomingMessageWorkflowOptions
    {
        public bool ApplyCategory { get; set; } = true;

        public bool CreateNewCategoryIfNeeded { get; set; }

        public bool SetFollowUpFlag { get; set; } = true;

        public bool InferDueDateWhenPossible { get; set; } = true;

        public bool PrepareReplyDraftWhenLikelyExpectedResponder { get; set; } = true;

        public IncomingMessageWorkflowOptions Clone()
        {
            return new IncomingMessageWorkflowOptions
            {
                ApplyCategory = ApplyCategory,
                CreateNewCategoryIfNeeded = CreateNewCategoryIfNeeded,
                SetFollowUpFlag = SetFollowUpFlag,
                InferDueDateWhenPossible = InferDueDateWhenPossible,
                PrepareReplyDraftWhenLikelyExpectedResponder = PrepareReplyDraftWhenLikelyExpectedResponder
            };
        }
    }

    /// <summary>
    /// Static store with no instance state apart from the lock and the lazily loaded template list.
    /// </summary>
    public static class WorkflowDefinitionStore
    {
        /// <summary>
        /// The built-in keys are matched case-insensitively everywhere, and only the first one is
        /// enabled by default.
        /// </summary>
        public const string BuiltInIncomingCategorizeMessagesKey = "incoming_categorize_messages";
        public const string BuiltInIncomingInlineReplyDraftsKey = "incoming_inline_reply_drafts";
        /// <summary>
        /// Serializes every load, save, ensure and restore, because loading can write rows back and
        /// two overlapping reconcile-and-save passes could interleave.
        /// </summary>
        private static readonly object WorkflowStoreSyncRoot = new object();
        /// <summary>
        /// The factory runs once on first access, and the Lazy default mode is thread-safe; a
        /// resource or parse failure therefore surfaces from the first use of Value.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<WorkflowDefinition>> BuiltInWorkflowTemplates =
            new Lazy<IReadOnlyList<WorkflowDefinition>>(LoadBuiltInWorkflowTemplatesFromResources);

        /// <summary>
        /// Loading is not read-only: it may seed, reconcile and rewrite the stored rows before
        /// returning them.
        /// </summary>
        public static List<WorkflowDefinition> Load(string databasePath)
        {
            lock (WorkflowStoreSyncRoot)
            {
                return LoadUnlocked(databasePath);
            }
        }

        /// <summary>
        /// Saving renumbers SortOrder from list position and replaces an empty list with the
        /// default built-ins.
        /// </summary>
        public static void Save(string databasePath, List<WorkflowDefinition> definitions)
        {
            lock (WorkflowStoreSyncRoot)
            {
                SaveUnlocked(databasePath, definitions);
            }
        }

        /// <summary>
        /// Runs a full load only for its side effects (seeding, reconciling, saving) and discards
        /// the result.
        /// </summary>
        public static void EnsureBuiltInDefinitions(string databasePath)
        {
            lock (WorkflowStoreSyncRoot)
            {
                LoadUnlocked(databasePath);
            }
        }

        /// <summary>
        /// Rebuilds a built-in definition from its template without saving it; callers persist the
        /// result themselves if they need it stored.
        /// </summary>
        public static bool TryRestoreBuiltInDefinition(WorkflowDefinition definition, out WorkflowDefinition restoredDefinition)
        {
            lock (WorkflowStoreSyncRoot)
            {
                return TryRestoreBuiltInDefinitionUnlocked(definition, out restoredDefinition);
            }
        }

        /// <summary>
        /// Needs no lock because it only reads the immutable template list and returns fresh
        /// clones.
        /// </summary>
        public static List<WorkflowDefinition> CreateDefaultDefinitions()
        {
            var definitions = new List<WorkflowDefinition>();
            var templates = BuiltInWorkflowTemplates.Value;
            for (var index = 0; index < templates.Count; index++)
            {
                var definition = templates[index];
                if (definition != null)
                {
                    definitions.Add(definition.Clone());
                }
            }

            return definitions;
        }


        /// <summary>
        /// Must be called with WorkflowStoreSyncRoot held, since it can call SaveUnlocked.
        /// </summary>
        private static List<WorkflowDefinition> LoadUnlocked(string databasePath)
        {
            var rows = WorkflowDefinitionRowStore.Load(databasePath);
            // An empty table is seeded with the built-ins and then reread, so the seeded rows go
            // through the same deserialize path as stored ones.
            if (rows.Count == 0)
            {
                SaveUnlocked(databasePath, CreateDefaultDefinitions());
                rows = WorkflowDefinitionRowStore.Load(databasePath);
            }

            // Here `changed` only reports that legacy tool names were rewritten during
            // normalization.
            var definitions = DeserializeRows(rows, out var changed);
            var reconciledDefinitions = ReconcileBuiltInDefinitions(definitions, out var reseededBuiltIns);
            // Skips the write when nothing changed, so a steady-state load does no database write.
            if (!changed && !reseededBuiltIns)
            {
                return reconciledDefinitions;
            }

            // After a write, rereading the stored rows makes the returned list match what was
            // persisted, including the renumbered SortOrder values.
            SaveUnlocked(databasePath, reconciledDefinitions);
            return DeserializeRows(WorkflowDefinitionRowStore.Load(databasePath), out _);
        }

        /// <summary>
        /// Must be called with WorkflowStoreSyncRoot held.
        /// </summary>
        private static void SaveUnlocked(string databasePath, List<WorkflowDefinition> definitions)
        {
            if (definitions == null)
            {
                throw new ArgumentNullException(nameof(definitions));
            }

            // Normalization works on clones, so the caller's objects are not renumbered or
            // altered.
            var normalizedDefinitions = NormalizeDefinitions(definitions);
            var rows = new List<WorkflowDefinitionRow>(normalizedDefinitions.Count);
            for (var index = 0; index < normalizedDefinitions.Count; index++)
            {
                var definition = normalizedDefinitions[index];
                // SortOrder always equals list position; for example, three definitions are stored
                // with orders 0, 1 and 2 whatever values they carried.
                definition.SortOrder = index;
                rows.Add(new WorkflowDefinitionRow
                {
                    WorkflowId = definition.WorkflowId,
                    SortOrder = definition.SortOrder,
                    TriggerKind = ToStorageValue(definition.TriggerKind),
                    DisplayName = NormalizeText(definition.DisplayName),
                    IsEnabled = definition.IsEnabled,
                    DefinitionJson = SerializeDefinitionBody(definition),
                    ConversationJson = SerializeConversationBody(definition?.AuthoringState?.ConversationEntries)
                });
            }

            WorkflowDefinitionRowStore.Save(databasePath, rows);
        }

        /// <summary>
        /// Builds definitions from rows: the body JSON supplies the built-in key and compilation,
        /// and the row columns then overwrite the identity fields.
        /// </summary>
        private static List<WorkflowDefinition> DeserializeRows(List<WorkflowDefinitionRow> rows, out bool changed)
        {
            var deserializedDefinitions = new List<WorkflowDefinition>();
            changed = false;
            if (rows == null)
            {
                return deserializedDefinitions;
            }

            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                if (row == null)
                {
                    continue;
                }

                // A blank or unparsable body yields an empty definition instead of failing, so one
                // bad row does not block the others.
                var definition = DeserializeDefinition(row.DefinitionJson);
                definition.WorkflowId = row.WorkflowId;
                definition.SortOrder = row.SortOrder;
                definition.TriggerKind = ParseTriggerKind(row.TriggerKind);
                // The row's display name wins; the fallback only applies when the column is blank.
                definition.DisplayName = NormalizeText(row.DisplayName) ?? NormalizeText(definition.DisplayName);
                definition.IsEnabled = row.IsEnabled;
                // Conversation entries live in their own column and replace any entries the body
                // produced.
                definition.AuthoringState = definition.AuthoringState ?? new WorkflowAuthoringState();
                definition.AuthoringState.ConversationEntries = DeserializeConversationEntries(row.ConversationJson);
                deserializedDefinitions.Add(definition);
            }

            if (deserializedDefinitions.Count == 0)
            {
                return deserializedDefinitions;
            }

            // Skipping normalization for an empty list keeps the default seeding in
            // NormalizeDefinitions from adding built-ins here; ReconcileBuiltInDefinitions adds
            // them afterwards.
            return NormalizeDefinitions(deserializedDefinitions, out changed);
        }

        private static List<WorkflowDefinition> NormalizeDefinitions(List<WorkflowDefinition> definitions)
        {
            return NormalizeDefinitions(definitions, out _);
        }

        /// <summary>
        /// Returns cloned, cleaned definitions in input order and reports whether any legacy tool
        /// name was rewritten; null entries are dropped, and an empty result is replaced by the
        /// defaults.
        /// </summary>
        private static List<WorkflowDefinition> NormalizeDefinitions(List<WorkflowDefinition> definitions, out bool changed)
        {
            var normalized = new List<WorkflowDefinition>();
            var seenWorkflowIds = new HashSet<int>();
            changed = false;
            if (definitions != null)
            {
                for (var index = 0; index < definitions.Count; index++)
                {
                    var source = definitions[index];
                    if (source == null)
                    {
                        continue;
                    }

                    var definition = source.Clone() ?? new WorkflowDefinition();
                    // A positive id that was already seen earlier in the list becomes 0, so only
                    // its first occurrence keeps it.
                    definition.WorkflowId = NormalizeWorkflowId(definition.WorkflowId, seenWorkflowIds);
                    definition.SortOrder = normalized.Count;
                    definition.BuiltInDefinitionKey = NormalizeText(definition.BuiltInDefinitionKey);
                    // A non-blank built-in key marks the definition as built-in even if the flag
                    // was false.
                    definition.IsBuiltIn = definition.IsBuiltIn || !string.IsNullOrWhiteSpace(definition.BuiltInDefinitionKey);
                    definition.DisplayName = NormalizeText(definition.DisplayName);
                    definition.AuthoringState = definition.AuthoringState?.Clone() ?? new WorkflowAuthoringState();
                    // The options are cleared because the body JSON does not store them, so
                    // in-memory and stored forms stay the same.
                    definition.IncomingMessageOptions = null;
                    // Runs before the tool-name pass, so a freshly compiled received-message
                    // definition also gets its names updated.
                    EnsurePersistedCompilation(definition);
                    changed |= NormalizeLegacyToolNames(definition.AuthoringState?.CurrentCompilation);
                    normalized.Add(definition);
                }
            }

            // An empty list (all null or no input) is never kept; the default built-ins take its
            // place.
            if (normalized.Count == 0)
            {
                return CreateDefaultDefinitions();
            }

            return normalized;
        }

        /// <summary>
        /// Needs a non-blank key that matches a known template; otherwise it returns false and
        /// restoredDefinition stays null.
        /// </summary>
        private static bool TryRestoreBuiltInDefinitionUnlocked(WorkflowDefinition definition, out WorkflowDefinition restoredDefinition)
        {
            restoredDefinition = null;
            var builtInDefinitionKey = NormalizeText(definition?.BuiltInDefinitionKey);
            if (string.IsNullOrWhiteSpace(builtInDefinitionKey))
            {
                return false;
            }

            var template = FindBuiltInWorkflowTemplate(builtInDefinitionKey);
            if (template == null)
            {
                return false;
            }

            // Starts from the template's body and compilation, then copies identity, enabled state
            // and conversation entries from the given definition, so only the compiled content is
            // reset.
            restoredDefinition = template.Clone();
            restoredDefinition.WorkflowId = definition.WorkflowId;
            restoredDefinition.SortOrder = definition.SortOrder;
            restoredDefinition.TriggerKind = definition.TriggerKind;
            restoredDefinition.DisplayName = NormalizeText(definition.DisplayName);
            restoredDefinition.IsEnabled = definition.IsEnabled;
            restoredDefinition.IsBuiltIn = true;
            restoredDefinition.BuiltInDefinitionKey = builtInDefinitionKey;
            restoredDefinition.AuthoringState = restoredDefinition.AuthoringState ?? new WorkflowAuthoringState();
            restoredDefinition.AuthoringState.ConversationEntries = CloneConversationEntries(definition?.AuthoringState?.ConversationEntries);
            return true;
        }

        /// <summary>
        /// Zero and negative ids pass through unchanged and are not tracked; for example, ids 5, 5,
        /// 7 come out as 5, 0, 7.
        /// </summary>
        private static int NormalizeWorkflowId(int workflowId, HashSet<int> seenWorkflowIds)
        {
            var normalizedWorkflowId = workflowId;
            if (normalizedWorkflowId > 0 && seenWorkflowIds.Contains(normalizedWorkflowId))
            {
                normalizedWorkflowId = 0;
            }

            if (normalizedWorkflowId > 0)
            {
                seenWorkflowIds.Add(normalizedWorkflowId);
            }

            return normalizedWorkflowId;
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Any value other than SentMessage or Timer is written as received_message.
        /// </summary>
        private static string ToStorageValue(WorkflowTriggerKind triggerKind)
        {
            switch (triggerKind)
            {
                case WorkflowTriggerKind.SentMessage:
                    return "sent_message";
                case WorkflowTriggerKind.Timer:
                    return "timer";
                case WorkflowTriggerKind.ReceivedMessage:
                default:
                    return "received_message";
            }
        }

        /// <summary>
        /// Accepts the older incoming/outgoing spellings as well, and any unknown or blank value
        /// reads as ReceivedMessage.
        /// </summary>
        private static WorkflowTriggerKind ParseTriggerKind(string value)
        {
            switch (NormalizeText(value))
            {
                case "sent_message":
                case "outgoing_message":
                    return WorkflowTriggerKind.SentMessage;
                case "timer":
                    return WorkflowTriggerKind.Timer;
                case "received_message":
                case "incoming_message":
                default:
                    return WorkflowTriggerKind.ReceivedMessage;
            }
        }

        /// <summary>
        /// Never throws: a blank body or a parse failure gives an empty definition, and a parse
        /// failure also logs a trace warning.
        /// </summary>
        private static WorkflowDefinition DeserializeDefinition(string definitionJson)
        {
            if (string.IsNullOrWhiteSpace(definitionJson))
            {
                return new WorkflowDefinition();
            }

            try
            {
                return DeserializeDefinition(JObject.Parse(definitionJson));
            }
            catch (Exception exception)
            {
                try
                {
                    return DeserializeDefinition(JObject.Parse(definitionJson));
                }
                catch (Exception legacyException)
                {
                    Trace.TraceWarning("WorkflowDefinitionStore ignored invalid DefinitionJson: " + exception.Message + " / " + legacyException.Message);
                    return new WorkflowDefinition();
                }
            }
        }

        /// <summary>
        /// A null object yields an empty definition; otherwise the body is mapped through
        /// PersistedWorkflowDefinitionBody.
        /// </summary>
        private static WorkflowDefinition DeserializeDefinition(JObject definitionObject)
        {
            if (definitionObject != null)
            {
                return DeserializePersistedDefinitionBody(definitionObject);
            }

            return new WorkflowDefinition();
        }

        /// <summary>
        /// Makes sure the authoring state exists, then compiles only received-message definitions
        /// that have no current compilation; other trigger kinds are left without one.
        /// </summary>
        private static void EnsurePersistedCompilation(WorkflowDefinition definition)
        {
            if (definition == null)
            {
                return;
            }

            var authoringState = definition.AuthoringState ?? (definition.AuthoringState = new WorkflowAuthoringState());
            if (definition.TriggerKind != WorkflowTriggerKind.ReceivedMessage)
            {
                return;
            }

            if (authoringState.CurrentCompilation != null)
            {
                return;
            }

            // Compiles from a clone, so the compiler cannot change the definition being filled in.
            var compiledFromRules = WorkflowEditorCompiler.Compile(definition.Clone());
            if (authoringState.CurrentCompilation == null)
            {
                authoringState.CurrentCompilation = compiledFromRules;
            }
        }

        /// <summary>
        /// Serializes only the built-in key and the compilation's text fields, with blank text
        /// stored as null and an empty question list as null, so two definitions with the same
        /// content give identical JSON for the string comparison in ShouldRefreshBuiltInDefinition.
        /// </summary>
        private static string SerializeDefinitionBody(WorkflowDefinition definition)
        {
            var persisted = new PersistedWorkflowDefinitionBody
            {
                BuiltInDefinitionKey = NormalizeText(definition?.BuiltInDefinitionKey),
                Readiness = definition?.AuthoringState?.CurrentCompilation?.Readiness ?? default(WorkflowEditorReadiness),
                SummaryText = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.SummaryText),
                StatusMessage = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.StatusMessage),
                ScopeText = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.ScopeText),
                DecisionRulesText = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.DecisionRulesText),
                AllowedActionsText = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.AllowedActionsText),
                FallbacksText = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.FallbacksText),
                OpenQuestionTexts = definition?.AuthoringState?.CurrentCompilation?.OpenQuestionTexts != null &&
                                    definition.AuthoringState.CurrentCompilation.OpenQuestionTexts.Count > 0
                    ? new List<string>(definition.AuthoringState.CurrentCompilation.OpenQuestionTexts)
                    : null,
                MachineInstructions = NormalizeText(definition?.AuthoringState?.CurrentCompilation?.MachineInstructions)
            };

            return Skipper.Agent.Core.JsonSerialization.Serialize(persisted);
        }

        /// <summary>
        /// Null entries are dropped, and an empty or missing list is stored as a null column, not
        /// as an empty JSON array.
        /// </summary>
        private static string SerializeConversationBody(List<WorkflowAuthoringConversationEntry> entries)
        {
            var normalizedEntries = CloneConversationEntries(entries);
            return normalizedEntries.Count == 0
                ? null
                : Skipper.Agent.Core.JsonSerialization.Serialize(normalizedEntries);
        }

        /// <summary>
        /// Bad JSON is logged and treated as no conversation, and nulls in the stored list are
        /// removed by the clone pass.
        /// </summary>
        private static List<WorkflowAuthoringConversationEntry> DeserializeConversationEntries(string conversationJson)
        {
            if (string.IsNullOrWhiteSpace(conversationJson))
            {
                return new List<WorkflowAuthoringConversationEntry>();
            }

            try
            {
                return CloneConversationEntries(
                    Skipper.Agent.Core.JsonSerialization.Deserialize<List<WorkflowAuthoringConversationEntry>>(conversationJson));
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("WorkflowDefinitionStore ignored invalid ConversationJson: " + exception.Message);
                return new List<WorkflowAuthoringConversationEntry>();
            }
        }

        /// <summary>
        /// Only the fields of the body type are read; compilation members that the body lacks, such
        /// as OpenQuestions and AllowMultipleCategories, come back at their defaults.
        /// </summary>
        private static WorkflowDefinition DeserializePersistedDefinitionBody(JObject definitionObject)
        {
            var persisted = definitionObject.ToObject<PersistedWorkflowDefinitionBody>() ?? new PersistedWorkflowDefinitionBody();
            var authoringState = new WorkflowAuthoringState
            {
                CurrentCompilation = CreateWorkflowEditorCompilation(persisted)
            };

            return new WorkflowDefinition
            {
                BuiltInDefinitionKey = NormalizeText(persisted.BuiltInDefinitionKey),
                IsBuiltIn = !string.IsNullOrWhiteSpace(persisted.BuiltInDefinitionKey),
                AuthoringState = authoringState
            };
        }

        /// <summary>
        /// A null question list becomes an empty list, so readers never need to check
        /// OpenQuestionTexts for null.
        /// </summary>
        private static WorkflowEditorCompilation CreateWorkflowEditorCompilation(PersistedWorkflowDefinitionBody compilation)
        {
            if (compilation == null)
            {
                return null;
            }

            return new WorkflowEditorCompilation
            {
                Readiness = compilation.Readiness,
                SummaryText = NormalizeText(compilation.SummaryText),
                StatusMessage = NormalizeText(compilation.StatusMessage),
                ScopeText = NormalizeText(compilation.ScopeText),
                DecisionRulesText = NormalizeText(compilation.DecisionRulesText),
                AllowedActionsText = NormalizeText(compilation.AllowedActionsText),
                FallbacksText = NormalizeText(compilation.FallbacksText),
                OpenQuestionTexts = compilation.OpenQuestionTexts == null
                    ? new List<string>()
                    : new List<string>(compilation.OpenQuestionTexts),
                MachineInstructions = NormalizeText(compilation.MachineInstructions)
            };
        }

        /// <summary>
        /// Rewrites renamed tool identifiers in every compilation text field in place and returns
        /// true if any field changed.
        /// </summary>
        private static bool NormalizeLegacyToolNames(WorkflowEditorCompilation compilation)
        {
            if (compilation == null)
            {
                return false;
            }

            var changed = false;
            compilation.SummaryText = ReplaceLegacyToolNames(compilation.SummaryText, ref changed);
            compilation.StatusMessage = ReplaceLegacyToolNames(compilation.StatusMessage, ref changed);
            compilation.ScopeText = ReplaceLegacyToolNames(compilation.ScopeText, ref changed);
            compilation.DecisionRulesText = ReplaceLegacyToolNames(compilation.DecisionRulesText, ref changed);
            compilation.AllowedActionsText = ReplaceLegacyToolNames(compilation.AllowedActionsText, ref changed);
            compilation.FallbacksText = ReplaceLegacyToolNames(compilation.FallbacksText, ref changed);
            compilation.MachineInstructions = ReplaceLegacyToolNames(compilation.MachineInstructions, ref changed);
            if (compilation.OpenQuestionTexts == null || compilation.OpenQuestionTexts.Count == 0)
            {
                return changed;
            }

            for (var index = 0; index < compilation.OpenQuestionTexts.Count; index++)
            {
                compilation.OpenQuestionTexts[index] = ReplaceLegacyToolNames(compilation.OpenQuestionTexts[index], ref changed);
            }

            return changed;
        }

        /// <summary>
        /// Blank values are returned as they are and never set the flag.
        /// </summary>
        private static string ReplaceLegacyToolNames(string value, ref bool changed)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // The new names do not contain the old ones, so a second pass leaves text unchanged;
            // for example, "add_category" becomes "add_item_category", which no later replacement
            // matches.
            var updated = value
                .Replace("list_profile_categories", "list_global_categories")
                .Replace("add_profile_category", "add_global_category")
                .Replace("add_category", "add_item_category")
                .Replace("remove_category", "remove_item_category")
                .Replace("clear_categories", "clear_item_categories");
            // Uses an ordinal comparison of the before and after text, so the flag is set only
            // when a replacement actually happened.
            changed |= !string.Equals(value, updated, StringComparison.Ordinal);
            return updated;
        }

        /// <summary>
        /// Always returns a new list, never null; nulls are skipped and each remaining entry is
        /// cloned.
        /// </summary>
        private static List<WorkflowAuthoringConversationEntry> CloneConversationEntries(List<WorkflowAuthoringConversationEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return new List<WorkflowAuthoringConversationEntry>();
            }

            var cloned = new List<WorkflowAuthoringConversationEntry>(entries.Count);
            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                if (entry != null)
                {
                    cloned.Add(entry.Clone());
                }
            }

            return cloned;
        }

        /// <summary>
        /// Keeps stored built-ins in line with the templates: it drops unknown built-in keys, adds
        /// missing templates, and refreshes unedited built-ins whose body differs from the
        /// template.
        /// </summary>
        private static List<WorkflowDefinition> ReconcileBuiltInDefinitions(List<WorkflowDefinition> definitions, out bool changed)
        {
            // Normalizing first gives clones with unique ids and clean keys, so the removals and
            // replacements below never touch the caller's list.
            var normalizedDefinitions = NormalizeDefinitions(definitions, out var normalizationChanged);
            changed = normalizationChanged;

            var templates = BuiltInWorkflowTemplates.Value;
            var builtInKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < templates.Count; index++)
            {
                var builtInKey = NormalizeText(templates[index]?.BuiltInDefinitionKey);
                if (!string.IsNullOrWhiteSpace(builtInKey))
                {
                    builtInKeys.Add(builtInKey);
                }
            }

            // Iterates backwards so RemoveAt does not shift entries that are still to be checked.
            for (var index = normalizedDefinitions.Count - 1; index >= 0; index--)
            {
                var builtInKey = NormalizeText(normalizedDefinitions[index]?.BuiltInDefinitionKey);
                if (!string.IsNullOrWhiteSpace(builtInKey) && !builtInKeys.Contains(builtInKey))
                {
                    normalizedDefinitions.RemoveAt(index);
                    changed = true;
                }
            }

            // Only the first definition per key is recorded, so a duplicate built-in key neither
            // stops nor adds seeding.
            var existingByKey = new Dictionary<string, WorkflowDefinition>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < normalizedDefinitions.Count; index++)
            {
                var definition = normalizedDefinitions[index];
                var builtInKey = NormalizeText(definition?.BuiltInDefinitionKey);
                if (!string.IsNullOrWhiteSpace(builtInKey) && !existingByKey.ContainsKey(builtInKey))
                {
                    existingByKey.Add(builtInKey, definition);
                }
            }

            var reseededBuiltIns = false;
            // Missing templates are appended at the end with WorkflowId 0 and the template's
            // default enabled state.
            for (var index = 0; index < templates.Count; index++)
            {
                var template = templates[index];
                var builtInKey = NormalizeText(template?.BuiltInDefinitionKey);
                if (string.IsNullOrWhiteSpace(builtInKey) || existingByKey.ContainsKey(builtInKey))
                {
                    continue;
                }

                // The key is recorded so the template is not added again; the value stored is only
                // used for ContainsKey.
                normalizedDefinitions.Add(template.Clone());
                existingByKey.Add(builtInKey, template);
                reseededBuiltIns = true;
            }

            var refreshedBuiltIns = false;
            // Also visits the templates appended above, but those match their template body and
            // are not replaced.
            for (var index = 0; index < normalizedDefinitions.Count; index++)
            {
                var definition = normalizedDefinitions[index];
                var builtInKey = NormalizeText(definition?.BuiltInDefinitionKey);
                if (string.IsNullOrWhiteSpace(builtInKey))
                {
                    continue;
                }

                var template = FindBuiltInWorkflowTemplate(builtInKey);
                // Definitions that have conversation entries, or that already serialize the same
                // as their template, keep their stored body.
                if (!ShouldRefreshBuiltInDefinition(definition, template))
                {
                    continue;
                }

                // Same merge as TryRestoreBuiltInDefinitionUnlocked: template body with the stored
                // identity, enabled state and conversation entries.
                var refreshed = template.Clone();
                refreshed.WorkflowId = definition.WorkflowId;
                refreshed.SortOrder = definition.SortOrder;
                refreshed.TriggerKind = definition.TriggerKind;
                refreshed.DisplayName = NormalizeText(definition.DisplayName);
                refreshed.IsEnabled = definition.IsEnabled;
                refreshed.IsBuiltIn = true;
                refreshed.BuiltInDefinitionKey = builtInKey;
                refreshed.AuthoringState = refreshed.AuthoringState ?? new WorkflowAuthoringState();
                refreshed.AuthoringState.ConversationEntries = CloneConversationEntries(definition.AuthoringState?.ConversationEntries);
                normalizedDefinitions[index] = refreshed;
                refreshedBuiltIns = true;
            }

            // The reseed and refresh flags are folded into `changed`, which LoadUnlocked uses to
            // decide whether to save.
            changed |= reseededBuiltIns || refreshedBuiltIns;
            if (!changed)
            {
                return normalizedDefinitions;
            }

            // Normalizes again so the appended templates get SortOrder values and their
            // compilations are checked the same way as the rest.
            return NormalizeDefinitions(normalizedDefinitions, out _);
        }

        /// <summary>
        /// Compares only the serialized body JSON; names, ids and the enabled flag never trigger a
        /// refresh.
        /// </summary>
        private static bool ShouldRefreshBuiltInDefinition(WorkflowDefinition definition, WorkflowDefinition template)
        {
            if (definition == null || template == null)
            {
                return false;
            }

            var conversationEntries = definition.AuthoringState?.ConversationEntries;
            // Any conversation entry excludes the definition from refresh.
            if (conversationEntries != null && conversationEntries.Count > 0)
            {
                return false;
            }

            var definitionJson = SerializeDefinitionBody(definition);
            var templateJson = SerializeDefinitionBody(template);
            return !string.Equals(definitionJson, templateJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// Linear, case-insensitive search of the template list; a blank or unknown key returns
        /// null.
        /// </summary>
        private static WorkflowDefinition FindBuiltInWorkflowTemplate(string builtInDefinitionKey)
        {
            if (string.IsNullOrWhiteSpace(builtInDefinitionKey))
            {
                return null;
            }

            var templates = BuiltInWorkflowTemplates.Value;
            for (var index = 0; index < templates.Count; index++)
            {
                var template = templates[index];
                if (template != null && string.Equals(template.BuiltInDefinitionKey, builtInDefinitionKey, StringComparison.OrdinalIgnoreCase))
                {
                    return template;
                }
            }

            return null;
        }

        /// <summary>
        /// The list order sets the order in which missing built-ins are appended.
        /// </summary>
        private static IReadOnlyList<WorkflowDefinition> LoadBuiltInWorkflowTemplatesFromResources()
        {
            return new List<WorkflowDefinition>
            {
                LoadBuiltInWorkflowTemplate(
                    BuiltInIncomingCategorizeMessagesKey,
                    WorkflowTriggerKind.ReceivedMessage,
                    "Skipper.Agent.Workflows.Workflows.BuiltInReceivedCategorizeMessages.json"),
                LoadBuiltInWorkflowTemplate(
                    BuiltInIncomingInlineReplyDraftsKey,
                    WorkflowTriggerKind.ReceivedMessage,
                    "Skipper.Agent.Workflows.Workflows.BuiltInReceivedInlineReplyDrafts.json")
            };
        }

        /// <summary>
        /// Parses the embedded JSON body, then fixes the identity fields, so the resource only
        /// supplies the built-in key and compiled text.
        /// </summary>
        private static WorkflowDefinition LoadBuiltInWorkflowTemplate(
            string builtInDefinitionKey,
            WorkflowTriggerKind triggerKind,
            string resourceName)
        {
            var persistedDefinition = DeserializePersistedDefinitionBody(
                JObject.Parse(Skipper.Agent.Core.EmbeddedResourceTextLoader.LoadRequiredText(
                    typeof(WorkflowDefinitionStore).Assembly,
                    resourceName)));
            // Id 0 and a null display name let the stored row assign the real values.
            persistedDefinition.WorkflowId = 0;
            persistedDefinition.TriggerKind = triggerKind;
            persistedDefinition.BuiltInDefinitionKey = NormalizeText(builtInDefinitionKey);
            persistedDefinition.DisplayName = null;
            // Only the categorize-messages built-in starts enabled, so the inline reply drafts
            // workflow has to be turned on.
            persistedDefinition.IsEnabled = IsBuiltInWorkflowEnabledByDefault(builtInDefinitionKey);
            persistedDefinition.IsBuiltIn = true;
            EnsurePersistedCompilation(persistedDefinition);
            return persistedDefinition;
        }

        /// <summary>
        /// Returns true only for the categorize key, compared case-insensitively after trimming.
        /// </summary>
        private static bool IsBuiltInWorkflowEnabledByDefault(string builtInDefinitionKey)
        {
            return string.Equals(
                NormalizeText(builtInDefinitionKey),
                BuiltInIncomingCategorizeMessagesKey,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shape of the DefinitionJson column and of the embedded template resources.
        /// </summary>
        private sealed class PersistedWorkflowDefinitionBody
        {
            public string BuiltInDefinitionKey { get; set; }

            public WorkflowEditorReadiness Readiness { get; set; }

            public string SummaryText { get; set; }

            public string StatusMessage { get; set; }

            public string ScopeText { get; set; }

            public string DecisionRulesText { get; set; }

            public string AllowedActionsText { get; set; }

            public string FallbacksText { get; set; }

            public List<string> OpenQuestionTexts { get; set; }

            public string MachineInstructions { get; set; }
        }
    }

    /// <summary>
    /// Compiled editor output held in a definition's authoring state; the store persists only its
    /// readiness, text fields and OpenQuestionTexts.
    /// </summary>
    public sealed class WorkflowEditorCompilation
    {
        public WorkflowEditorReadiness Readiness { get; set; }

        /// <summary>
        /// Starts as a new options object with its defaults, so it is non-null unless a caller sets
        /// it to null.
        /// </summary>
        public IncomingMessageWorkflowOptions IncomingMessageOptions { get; set; } = new IncomingMessageWorkflowOptions();

        public bool? AllowMultipleCategories { get; set; }

        public IReadOnlyList<WorkflowEditorOpenQuestionKind> OpenQuestions { get; set; } =
            new List<WorkflowEditorOpenQuestionKind>();

        public List<string> OpenQuestionTexts { get; set; } = new List<string>();

        public string SummaryText { get; set; }

        public string StatusMessage { get; set; }

        public string ScopeText { get; set; }

        public string DecisionRulesText { get; set; }

        public string AllowedActionsText { get; set; }

        public string FallbacksText { get; set; }

        public string MachineInstructions { get; set; }

        /// <summary>
        /// Copies lists and options into new objects, and a null list or options value becomes an
        /// empty or default instance.
        /// </summary>
        public WorkflowEditorCompilation Clone()
        {
            return new WorkflowEditorCompilation
            {
                Readiness = Readiness,
                IncomingMessageOptions = IncomingMessageOptions?.Clone() ?? new IncomingMessageWorkflowOptions(),
                AllowMultipleCategories = AllowMultipleCategories,
                OpenQuestions = OpenQuestions == null
                    ? new List<WorkflowEditorOpenQuestionKind>()
                    : new List<WorkflowEditorOpenQuestionKind>(OpenQuestions),
                OpenQuestionTexts = OpenQuestionTexts == null
                    ? new List<string>()
                    : new List<string>(OpenQuestionTexts),
                SummaryText = SummaryText,
                StatusMessage = StatusMessage,
                ScopeText = ScopeText,
                DecisionRulesText = DecisionRulesText,
                AllowedActionsText = AllowedActionsText,
                FallbacksText = FallbacksText,
                MachineInstructions = MachineInstructions
            };
        }
    }
}
