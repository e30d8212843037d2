/*
 * Runs one agent tool that turns the Outlook mail item currently open or selected into a contact:
 * it reads the message and its participants, picks the participant the caller named, has the
 * configured language-model provider extract structured contact fields, and then opens a contact
 * form. ExecuteAsync drives the flow, sending each Outlook object-model step through
 * API.InvokeOnUiThread, while the model request is the one awaited step. Before creating anything,
 * it searches the default Contacts folder by email and asks the user whether to open the match,
 * create a new contact or cancel. Helpers hold COM references in locals and release them in
 * finally blocks. Every outcome, including ambiguity and failure, comes back as an AgentToolResult
 * whose OutputText is serialized JSON with a status or error field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Serves only the tool name below. The public constructor wires the default prompt catalog and
    /// HTTP transport, and the internal constructor lets both be substituted.
    /// </summary>
    internal sealed class CreateContactFromMessageToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Matched case-insensitively in ExecuteAsync, so a call named in any casing is accepted.
        /// </summary>
        private const string ToolName = "create_contact_from_message";
        /// <summary>
        /// DASL property tag read through PropertyAccessor as the third SMTP lookup in
        /// GetSmtpAddress, after the Exchange user and distribution-list lookups come back blank.
        /// </summary>
        private const string DaslSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Source of the system prompt for the extraction request.
        /// </summary>
        private readonly PromptCatalog promptCatalog;
        /// <summary>
        /// Passed to ProviderTextClientFactory.Create on every extraction, so each request's HTTP
        /// traffic goes through this transport.
        /// </summary>
        private readonly IJsonApiTransport jsonTransport;

        public CreateContactFromMessageToolExecutor()
            : this(new PromptCatalog(), new HttpJsonApiTransport())
        {
        }

        /// <summary>
        /// Both dependencies are required, and a null throws at construction rather than partway
        /// through a tool call.
        /// </summary>
        internal CreateContactFromMessageToolExecutor(PromptCatalog promptCatalog, IJsonApiTransport jsonTransport)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
        }

        /// <summary>
        /// The statuses it can report are target_ambiguous, target_not_found,
        /// existing_contact_opened, canceled and draft_displayed, and plain failures carry an error
        /// field. Cancellation propagates as an exception. Any other exception becomes a failure
        /// result, so callers get a result object for anything but cancellation or a null toolCall.
        /// </summary>
        public async Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Checked before any validation or Outlook access, so a call canceled up front does no
            // work.
            cancellationToken.ThrowIfCancellationRequested();
            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }
            // A mismatched tool name produces a failure result instead of an exception, which
            // leaves the caller's dispatch loop running.
            if (!string.Equals(toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                return CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports create_contact_from_message.");
            }
            // A parse failure is reported with the validation message as the error text, before
            // anything in Outlook is touched.
            if (!TryParseRequest(toolCall.Arguments, out CreateContactFromMessageRequest request, out string validationMessage))
            {
                return CreateFailure(toolCall, "Create-contact request was invalid.", validationMessage);
            }

            // Null CallId or Target is logged as an empty string so the format call always gets
            // two arguments.
            API.Logger?.Info("CreateContactFromMessage starting. CallId={0}, Target={1}.", toolCall.CallId ?? string.Empty, request.Target ?? string.Empty);

            try
            {
                // Capture reads the Outlook object model, so it is marshalled to the UI thread.
                // The second argument names the operation for that marshalling call.
                CreateContactMessageContext messageContext = API.InvokeOnUiThread(CaptureMessageContext, "CreateContactFromMessage.CaptureMessageContext");
                CreateContactTargetResolution targetResolution = CreateContactTargetResolver.Resolve(messageContext, request.Target);
                // Ambiguity returns before the model is called, so no tokens are spent, and the
                // result lists the candidates so the caller can retry with a sharper target.
                if (targetResolution.Status == CreateContactTargetResolutionStatus.Ambiguous)
                {
                    return CreateTargetChoiceRequiredResult(toolCall, request, messageContext, targetResolution);
                }
                // Covers every status other than Resolved, as well as a Resolved status that
                // carries no participant. All captured participants are listed so the caller can
                // pick one that exists.
                if (targetResolution.Status != CreateContactTargetResolutionStatus.Resolved || targetResolution.ResolvedParticipant == null)
                {
                    return CreateFailure(
                        toolCall,
                        "No matching sender or recipient was found for the requested contact target.",
                        JsonSerialization.Serialize(new
                        {
                            status = "target_not_found",
                            entryId = messageContext?.SourceEntryId,
                            requestedTarget = request.Target,
                            failureReason = targetResolution?.FailureReason ?? "No matching participant was found.",
                            participants = BuildParticipantSummaries(messageContext?.Participants),
                        }));
                }

                // The only awaited step. Because of ConfigureAwait(false), the code after it may
                // run on a pool thread, which is why each later Outlook step is marshalled again
                // through InvokeOnUiThread.
                ContactDraftExtractionResult extraction = await ExtractContactDraftAsync(messageContext, targetResolution.ResolvedParticipant, executionContext, cancellationToken).ConfigureAwait(false);
                OutlookContactDraftData extractedDraft = extraction.DraftData;
                // Runs before the duplicate search so the participant's own address can drive that
                // search when the model returned no email. It also mutates extractedDraft, and
                // that mutated object is what gets serialized into every result below.
                ApplyParticipantFallback(extractedDraft, targetResolution.ResolvedParticipant);

                // Returns null when the draft has no emails or no contact matches, and in that
                // case the flow goes straight to creating a new draft.
                ExistingContactMatch existingMatch = API.InvokeOnUiThread(() => FindExistingContactMatch(extractedDraft), "CreateContactFromMessage.FindExistingContactMatch");
                if (existingMatch != null)
                {
                    // The prompt is a modal dialog, so this blocks until the user answers. Yes
                    // maps to OpenExisting, No to CreateNew, and anything else to Cancel.
                    ExistingContactDuplicateChoice duplicateChoice = API.InvokeOnUiThread(
                        () => PromptForExistingContactChoice(targetResolution.ResolvedParticipant, existingMatch),
                        "CreateContactFromMessage.PromptForExistingContactChoice");
                    // Opening the existing contact still counts as success. The extracted draft is
                    // included so the caller can see data that was not written anywhere.
                    if (duplicateChoice == ExistingContactDuplicateChoice.OpenExisting)
                    {
                        DraftContactDisplayResult openedExistingResult = API.InvokeOnUiThread(() => OpenExistingContact(existingMatch.EntryId), "CreateContactFromMessage.OpenExistingContact");
                        return new AgentToolResult
                        {
                            CallId = toolCall.CallId,
                            Tool = toolCall.Tool,
                            Success = true,
                            ResultSummary = API.FormatLocalizedString(
                                "CreateContact.ResultSummary.ExistingOpenedFormat",
                                BuildParticipantLabel(targetResolution.ResolvedParticipant)),
                            OutputText = JsonSerialization.Serialize(new
                            {
                                status = "existing_contact_opened",
                                entryId = messageContext.SourceEntryId,
                                resolvedParticipant = BuildParticipantSummary(targetResolution.ResolvedParticipant),
                                usedDefaultSender = targetResolution.UsedDefaultSender,
                                existingContact = BuildExistingContactSummary(existingMatch),
                                openedContact = new
                                {
                                    entryId = openedExistingResult.EntryId,
                                    inspectorHandle = openedExistingResult.InspectorHandle,
                                    fullName = openedExistingResult.FullName,
                                },
                                extractedDraft,
                            }),
                            PromptTokenCount = extraction.PromptTokenCount,
                            CompletionTokenCount = extraction.CompletionTokenCount,
                            TotalTokenCount = extraction.TotalTokenCount,
                        };
                    }

                    // A cancel is reported as success with status canceled, so the agent treats it
                    // as a user decision rather than an error. CreateNew has no branch of its own
                    // and falls through to draft creation.
                    if (duplicateChoice == ExistingContactDuplicateChoice.Cancel)
                    {
                        return new AgentToolResult
                        {
                            CallId = toolCall.CallId,
                            Tool = toolCall.Tool,
                            Success = true,
                            ResultSummary = API.FormatLocalizedString(
                                "CreateContact.ResultSummary.CanceledFormat",
                                BuildParticipantLabel(targetResolution.ResolvedParticipant)),
                            OutputText = JsonSerialization.Serialize(new
                            {
                                status = "canceled",
                                entryId = messageContext.SourceEntryId,
                                resolvedParticipant = BuildParticipantSummary(targetResolution.ResolvedParticipant),
                                usedDefaultSender = targetResolution.UsedDefaultSender,
                                message = API.GetLocalizedString("CreateContact.ResultMessage.Canceled"),
                                existingContact = BuildExistingContactSummary(existingMatch),
                                extractedDraft,
                            }),
                            PromptTokenCount = extraction.PromptTokenCount,
                            CompletionTokenCount = extraction.CompletionTokenCount,
                            TotalTokenCount = extraction.TotalTokenCount,
                        };
                    }
                }

                // Reached either when no match exists or when the user chose to create a new
                // contact anyway.
                DraftContactDisplayResult displayResult = API.InvokeOnUiThread(() => CreateAndDisplayDraftContact(extractedDraft), "CreateContactFromMessage.CreateAndDisplayDraftContact");
                // The inspector handle is logged as an empty string when no window handle could be
                // read.
                API.Logger?.Info(
                    "CreateContactFromMessage displayed contact draft. TargetLabel={0}, InspectorHandle={1}.",
                    BuildParticipantLabel(targetResolution.ResolvedParticipant),
                    displayResult?.InspectorHandle.HasValue == true ? displayResult.InspectorHandle.Value.ToString() : string.Empty);

                // The draftContact block describes the item Outlook created and extractedDraft
                // describes the model output after fallback, so both views are returned.
                return new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = true,
                    ResultSummary = API.FormatLocalizedString(
                        "CreateContact.ResultSummary.DraftOpenedFormat",
                        BuildParticipantLabel(targetResolution.ResolvedParticipant)),
                    OutputText = JsonSerialization.Serialize(new
                    {
                        status = "draft_displayed",
                        entryId = messageContext.SourceEntryId,
                        resolvedParticipant = BuildParticipantSummary(targetResolution.ResolvedParticipant),
                        usedDefaultSender = targetResolution.UsedDefaultSender,
                        draftContact = new
                        {
                            entryId = displayResult.EntryId,
                            inspectorHandle = displayResult.InspectorHandle,
                            fullName = displayResult.FullName,
                        },
                        extractedDraft,
                    }),
                    PromptTokenCount = extraction.PromptTokenCount,
                    CompletionTokenCount = extraction.CompletionTokenCount,
                    TotalTokenCount = extraction.TotalTokenCount,
                };
            }
            catch (OperationCanceledException)
            {
                // Placed before the general catch so cancellation is rethrown to the caller
                // instead of being turned into a failure result.
                throw;
            }
            catch (Exception ex)
            {
                // The exception message appears both in the summary and as the error field of the
                // JSON output.
                API.Logger?.Error(ex, "CreateContactFromMessage failed.");
                return CreateFailure(toolCall, "Create-contact flow failed: " + ex.Message, ex.Message);
            }
        }

        /// <summary>
        /// Loads provider settings, builds the prompts and sends one user message through a
        /// StructuredResponseClient that parses the reply into OutlookContactDraftData. It throws
        /// InvalidOperationException when the provider is not configured or no usable value comes
        /// back, and ExecuteAsync turns that into a failure result. Token counts are copied from
        /// the result's aggregate counters.
        /// </summary>
        private async Task<ContactDraftExtractionResult> ExtractContactDraftAsync(
            CreateContactMessageContext messageContext,
            CreateContactParticipant targetParticipant,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Settings are loaded from the database on each call, so provider, key and model
            // changes apply to the next tool call.
            ConnectionSettings settings = ConnectionSettingsStore.Load(API.DatabasePath);
            ConnectionProvider provider = settings.CurrentProvider;
            string apiKey = settings.GetApiKey(provider);
            string model = settings.GetModel(provider);
            IConnectionProviderMetadata metadata = ConnectionProviderMetadataResolver.Resolve(provider);
            // Fails before any prompt is built or any request is sent.
            if (!metadata.IsConfigured(settings))
            {
                throw new InvalidOperationException("The current provider must be configured to extract contact details from the message.");
            }

            string systemPrompt = promptCatalog.GetCreateContactFromMessageExtractorPrompt();
            // The user prompt is composed from the whole captured message plus the chosen
            // participant, so the model knows whose details to extract.
            string userPrompt = CreateContactExtractionPromptComposer.ComposeUserPrompt(messageContext, targetParticipant);
            // Logs only the prompt length, not its text.
            API.Logger?.Info(
                "CreateContactFromMessage sending extraction request. Provider={0}, Model={1}, PromptLength={2}, TargetLabel={3}.",
                provider,
                model ?? string.Empty,
                userPrompt.Length,
                BuildParticipantLabel(targetParticipant));

            // A new client is built per call for the current provider around the shared transport.
            StructuredResponseClient client = new StructuredResponseClient(ProviderTextClientFactory.Create(provider, jsonTransport));
            StructuredResponseResult<OutlookContactDraftData> result = await client.SendAndParseAsync(
                apiKey,
                new StructuredResponseRequest
                {
                    Model = model,
                    SystemPrompt = systemPrompt,
                    Messages = new[]
                    {
                        new AgentConversationItem
                        {
                            // The conversation is a single user turn, so no earlier chat history
                            // reaches the extractor.
                            Kind = AgentConversationItemKind.UserMessage,
                            VisibleText = userPrompt,
                        },
                    },
                    EnableWebSearch = false,
                    MaxTokens = 900,
                    MaxParseAttempts = 2,
                    OnProviderStreamEventAsync = executionContext?.OnProviderStreamEventAsync,
                },
                CreateContactExtractionParser.Parse,
                cancellationToken).ConfigureAwait(false);

            // A successful call whose Value is null is also treated as failure, and the provider's
            // error message is used when one is present.
            if (!result.IsSuccess || result.Value == null)
            {
                throw new InvalidOperationException(result.ErrorMessage ?? "The contact extractor did not return usable contact data.");
            }

            API.Logger?.Info(
                "CreateContactFromMessage extraction succeeded. Emails={0}, FullName={1}, Company={2}.",
                string.Join(";", result.Value.GetEmailAddresses()),
                result.Value.FullName ?? string.Empty,
                result.Value.CompanyName ?? string.Empty);

            // The token counts are nullable and flow unchanged into every AgentToolResult built in
            // ExecuteAsync.
            return new ContactDraftExtractionResult
            {
                DraftData = result.Value,
                PromptTokenCount = result.AggregatePromptTokenCount,
                CompletionTokenCount = result.AggregateCompletionTokenCount,
                TotalTokenCount = result.AggregateTotalTokenCount,
            };
        }

        /// <summary>
        /// Must run on the UI thread. It collects the subject, the normalized body, the sender, an
        /// optional on-behalf-of participant and every recipient into one context, removing
        /// duplicates through AddUniqueParticipant. It throws when Outlook or a mail item is
        /// unavailable, and those exceptions reach ExecuteAsync's general catch.
        /// </summary>
        private static CreateContactMessageContext CaptureMessageContext()
        {
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.MailItem currentItem = null;
            // Prefers an open inspector window over the explorer selection, and throws when
            // neither yields a mail item.
            currentItem = GetCurrentMailItem(application);
            // Each property read is wrapped in SafeGet, so an unreadable property becomes null
            // instead of aborting the capture.
            CreateContactMessageContext messageContext = new CreateContactMessageContext
            {
                SourceEntryId = SafeGet(() => currentItem.EntryID),
                Subject = SafeGet(() => currentItem.Subject),
                BodyText = SafeGet(() => NormalizeBody(currentItem.Body)),
            };

            CreateContactParticipant sender = new CreateContactParticipant
            {
                Role = "sender",
                DisplayName = SafeGet(() => currentItem.SenderName),
                EmailAddress = GetSenderSmtpAddress(currentItem),
            };
            // The id is built from role, name and email. The label is assigned after the id and is
            // then reused by every later BuildParticipantLabel call on this participant.
            sender.ParticipantId = CreateContactTargetResolver.CreateStableParticipantId(sender.Role, sender.DisplayName, sender.EmailAddress);
            sender.Label = BuildParticipantLabel(sender);
            messageContext.Sender = sender;
            // Added first, so the sender always leads the participant list. If Participants were
            // null, AddUniqueParticipant would quietly add nothing.
            AddUniqueParticipant(messageContext.Participants, sender);

            // When SentOnBehalfOfName is blank, this returns the sender instance itself, and the
            // comparison below then finds it equal.
            CreateContactParticipant fromParticipant = CreateFromParticipant(application.Session, currentItem, sender);
            // The on-behalf-of participant is added only when its email or name differs from the
            // sender's. Because blank values normalize to null and two nulls compare equal, two
            // blank emails fall through to the name comparison.
            if (fromParticipant != null && (!string.Equals(NormalizeEmail(fromParticipant.EmailAddress), NormalizeEmail(sender.EmailAddress), StringComparison.OrdinalIgnoreCase) ||
                                            !string.Equals(NormalizeDisplayValue(fromParticipant.DisplayName), NormalizeDisplayValue(sender.DisplayName), StringComparison.OrdinalIgnoreCase)))
            {
                AddUniqueParticipant(messageContext.Participants, fromParticipant);
            }

            Outlook.Recipients recipients = null;
            try
            {
                recipients = currentItem.Recipients;
                // A failed Count read yields 0, so the loop is skipped and the message is kept
                // with sender data only.
                int recipientCount = SafeGet(() => recipients?.Count ?? 0);
                // Outlook collections are 1-based, so indexing runs from 1 through Count
                // inclusive.
                for (int recipientIndex = 1; recipientIndex <= recipientCount; recipientIndex++)
                {
                    Outlook.Recipient recipient = null;
                    Outlook.AddressEntry addressEntry = null;
                    try
                    {
                        recipient = recipients[recipientIndex];
                        if (recipient == null)
                        {
                            continue;
                        }

                        // The address entry may be null. The reads below tolerate that through the
                        // null-conditional operators inside SafeGet and the null check in
                        // GetSmtpAddress.
                        addressEntry = recipient.AddressEntry;
                        // The name prefers the recipient's own name over the address entry's. The
                        // email tries Exchange and property lookups first and falls back to the
                        // recipient's raw address, then the entry's raw address.
                        CreateContactParticipant participant = new CreateContactParticipant
                        {
                            Role = MapRecipientType(SafeGet(() => recipient.Type)),
                            DisplayName = CoalesceNonBlank(SafeGet(() => recipient.Name), SafeGet(() => addressEntry?.Name)),
                            EmailAddress = GetSmtpAddress(addressEntry, CoalesceNonBlank(SafeGet(() => recipient.Address), SafeGet(() => addressEntry?.Address))),
                        };
                        participant.ParticipantId = CreateContactTargetResolver.CreateStableParticipantId(participant.Role, participant.DisplayName, participant.EmailAddress);
                        participant.Label = BuildParticipantLabel(participant);
                        AddUniqueParticipant(messageContext.Participants, participant);
                    }
                    finally
                    {
                        // Released every iteration, so a message with many recipients does not
                        // keep one live reference per recipient.
                        ReleaseComObject(addressEntry);
                        ReleaseComObject(recipient);
                    }
                }
            }
            finally
            {
                ReleaseComObject(recipients);
            }

            return messageContext;
        }

        /// <summary>
        /// Builds an Items.Find filter over all three email slots for every draft address and
        /// returns a plain-data snapshot of the first contact Outlook finds in the default Contacts
        /// folder. It returns null when there are no emails, no filter, no folder or no match, and
        /// the caller treats null as "create a new contact".
        /// </summary>
        private static ExistingContactMatch FindExistingContactMatch(OutlookContactDraftData draftData)
        {
            IReadOnlyList<string> emails = draftData?.GetEmailAddresses();
            if (emails == null || emails.Count == 0)
            {
                return null;
            }

            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.MAPIFolder contactsFolder = null;
            Outlook.Items items = null;
            object foundItem = null;
            Outlook.ContactItem contact = null;
            try
            {
                // A null Session leaves the folder and items null, so Find is skipped and the
                // method returns null.
                contactsFolder = application.Session?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts) as Outlook.MAPIFolder;
                items = contactsFolder?.Items;
                string filter = BuildExistingContactFindFilter(emails);
                if (string.IsNullOrWhiteSpace(filter))
                {
                    return null;
                }

                // Find returns only the first match, so when several contacts share an address
                // only one is offered to the user.
                foundItem = items?.Find(filter);
                contact = foundItem as Outlook.ContactItem;
                if (contact != null)
                {
                    // contact and foundItem refer to the same runtime wrapper, and clearing
                    // foundItem keeps the finally block from releasing that wrapper twice.
                    foundItem = null;
                    // Every value is copied out as a string, so no COM object outlives this
                    // method.
                    return new ExistingContactMatch
                    {
                        EntryId = SafeGet(() => contact.EntryID),
                        FullName = CoalesceNonBlank(SafeGet(() => contact.FullName), SafeGet(() => contact.FileAs)),
                        CompanyName = SafeGet(() => contact.CompanyName),
                        Email1Address = SafeGet(() => contact.Email1Address),
                        Email2Address = SafeGet(() => contact.Email2Address),
                        Email3Address = SafeGet(() => contact.Email3Address),
                        Label = BuildExistingContactLabel(contact),
                    };
                }

                return null;
            }
            finally
            {
                ReleaseComObject(contact);
                ReleaseComObject(foundItem);
                ReleaseComObject(items);
                ReleaseComObject(contactsFolder);
            }
        }

        /// <summary>
        /// Reopens a contact by entry ID on the UI thread and reports what was shown. It throws
        /// when the ID is blank or the item is not a contact.
        /// </summary>
        private static DraftContactDisplayResult OpenExistingContact(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                throw new InvalidOperationException("The existing contact is missing an Entry ID.");
            }

            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            object item = null;
            Outlook.ContactItem contact = null;
            try
            {
                // The ID is trimmed, and Type.Missing leaves the store argument unspecified.
                item = application.Session?.GetItemFromID(entryId.Trim(), Type.Missing);
                contact = item as Outlook.ContactItem;
                if (contact != null)
                {
                    // Cleared for the same reason as in FindExistingContactMatch: both variables
                    // point at one wrapper, which should be released once.
                    item = null;
                }

                if (contact == null)
                {
                    throw new InvalidOperationException("Outlook did not return a contact item for the existing match.");
                }

                // Passing false opens the form non-modally, so this call returns while the window
                // stays open.
                contact.Display(false);

                return new DraftContactDisplayResult
                {
                    EntryId = SafeGet(() => contact.EntryID),
                    InspectorHandle = SafeGetInspectorHandle(contact),
                    FullName = SafeGet(() => contact.FullName),
                };
            }
            finally
            {
                ReleaseComObject(contact);
                ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Adds a new contact item to the default Contacts folder, copies the draft data into it
        /// and shows it non-modally. Save is not called here, so the entry ID read back may be
        /// empty. It throws when Outlook does not hand back a contact item.
        /// </summary>
        private static DraftContactDisplayResult CreateAndDisplayDraftContact(OutlookContactDraftData draftData)
        {
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.MAPIFolder contactsFolder = null;
            Outlook.Items items = null;
            object creation = null;
            Outlook.ContactItem draft = null;
            try
            {
                contactsFolder = application.Session?.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts) as Outlook.MAPIFolder;
                items = contactsFolder?.Items;
                creation = items?.Add(Outlook.OlItemType.olContactItem);
                draft = creation as Outlook.ContactItem;
                if (draft != null)
                {
                    // Once creation is known to be the contact, it is cleared so the finally block
                    // releases the wrapper only through draft.
                    creation = null;
                }

                if (draft == null)
                {
                    throw new InvalidOperationException("Outlook did not create a contact item.");
                }

                ApplyDraftData(draft, draftData);
                draft.Display(false);

                return new DraftContactDisplayResult
                {
                    EntryId = SafeGet(() => draft.EntryID),
                    InspectorHandle = SafeGetInspectorHandle(draft),
                    FullName = SafeGet(() => draft.FullName),
                };
            }
            finally
            {
                ReleaseComObject(draft);
                // Still set only when Add returned something other than a contact item, so that
                // object is released as well.
                if (creation != null)
                {
                    ReleaseComObject(creation);
                }

                ReleaseComObject(items);
                ReleaseComObject(contactsFolder);
            }
        }

        /// <summary>
        /// Copies each non-blank draft field, trimmed, onto the Outlook contact. Blank fields leave
        /// the new item's existing values alone. FullName is written after the individual name
        /// parts, and Body is written last.
        /// </summary>
        private static void ApplyDraftData(Outlook.ContactItem target, OutlookContactDraftData draftData)
        {
            if (target == null || draftData == null)
            {
                return;
            }

            SetIfPresent(draftData.Title, value => target.Title = value);
            SetIfPresent(draftData.FirstName, value => target.FirstName = value);
            SetIfPresent(draftData.MiddleName, value => target.MiddleName = value);
            SetIfPresent(draftData.LastName, value => target.LastName = value);
            SetIfPresent(draftData.Suffix, value => target.Suffix = value);
            SetIfPresent(draftData.NickName, value => target.NickName = value);
            SetIfPresent(draftData.FullName, value => target.FullName = value);
            SetIfPresent(draftData.CompanyName, value => target.CompanyName = value);
            SetIfPresent(draftData.JobTitle, value => target.JobTitle = value);
            SetIfPresent(draftData.Department, value => target.Department = value);
            SetIfPresent(draftData.OfficeLocation, value => target.OfficeLocation = value);
            SetIfPresent(draftData.Email1Address, value => target.Email1Address = value);
            SetIfPresent(draftData.Email2Address, value => target.Email2Address = value);
            SetIfPresent(draftData.Email3Address, value => target.Email3Address = value);
            SetIfPresent(draftData.WebPage, value => target.WebPage = value);
            SetIfPresent(draftData.BusinessTelephoneNumber, value => target.BusinessTelephoneNumber = value);
            SetIfPresent(draftData.MobileTelephoneNumber, value => target.MobileTelephoneNumber = value);
            SetIfPresent(draftData.HomeTelephoneNumber, value => target.HomeTelephoneNumber = value);
            SetIfPresent(draftData.OtherTelephoneNumber, value => target.OtherTelephoneNumber = value);
            SetIfPresent(draftData.BusinessFaxNumber, value => target.BusinessFaxNumber = value);
            SetIfPresent(draftData.PagerNumber, value => target.PagerNumber = value);
            SetIfPresent(draftData.BusinessAddressStreet, value => target.BusinessAddressStreet = value);
            SetIfPresent(draftData.BusinessAddressCity, value => target.BusinessAddressCity = value);
            SetIfPresent(draftData.BusinessAddressState, value => target.BusinessAddressState = value);
            SetIfPresent(draftData.BusinessAddressPostalCode, value => target.BusinessAddressPostalCode = value);
            SetIfPresent(draftData.BusinessAddressCountry, value => target.BusinessAddressCountry = value);
            SetIfPresent(draftData.HomeAddressStreet, value => target.HomeAddressStreet = value);
            SetIfPresent(draftData.HomeAddressCity, value => target.HomeAddressCity = value);
            SetIfPresent(draftData.HomeAddressState, value => target.HomeAddressState = value);
            SetIfPresent(draftData.HomeAddressPostalCode, value => target.HomeAddressPostalCode = value);
            SetIfPresent(draftData.HomeAddressCountry, value => target.HomeAddressCountry = value);
            SetIfPresent(draftData.OtherAddressStreet, value => target.OtherAddressStreet = value);
            SetIfPresent(draftData.OtherAddressCity, value => target.OtherAddressCity = value);
            SetIfPresent(draftData.OtherAddressState, value => target.OtherAddressState = value);
            SetIfPresent(draftData.OtherAddressPostalCode, value => target.OtherAddressPostalCode = value);
            SetIfPresent(draftData.OtherAddressCountry, value => target.OtherAddressCountry = value);
            SetIfPresent(draftData.Body, value => target.Body = value);
        }

        /// <summary>
        /// Fills gaps the model left from the resolved participant before normalizing the draft.
        /// For example, a participant email with capital letters and a trailing space becomes the
        /// trimmed, lowercased Email1Address when the model returned none.
        /// </summary>
        private static void ApplyParticipantFallback(OutlookContactDraftData draftData, CreateContactParticipant participant)
        {
            if (draftData == null || participant == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(draftData.Email1Address) && !string.IsNullOrWhiteSpace(participant.EmailAddress))
            {
                draftData.Email1Address = participant.EmailAddress.Trim().ToLowerInvariant();
            }

            // The display name is used as a fallback full name only when the participant's role is
            // not requested_target.
            if (!IsExplicitRequestedTarget(participant) && string.IsNullOrWhiteSpace(draftData.FullName) && !string.IsNullOrWhiteSpace(participant.DisplayName))
            {
                draftData.FullName = participant.DisplayName.Trim();
            }

            // Normalize runs even when neither fallback applied, so the draft is always normalized
            // before the duplicate search and before it is serialized.
            draftData.Normalize();
        }

        /// <summary>
        /// The roles assigned in this file are sender, from, to, cc and bcc, so a match here means
        /// the resolved participant carries a role set outside these capture helpers.
        /// </summary>
        private static bool IsExplicitRequestedTarget(CreateContactParticipant participant)
        {
            return participant != null && string.Equals(participant.Role, "requested_target", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a from participant from SentOnBehalfOfName, resolving that name through the
        /// session's address books to find an SMTP address. When the name cannot be resolved, the
        /// participant keeps the name and a null email.
        /// </summary>
        private static CreateContactParticipant CreateFromParticipant(Outlook.NameSpace session, Outlook.MailItem mailItem, CreateContactParticipant senderParticipant)
        {
            string fromDisplayName = SafeGet(() => mailItem?.SentOnBehalfOfName);
            if (string.IsNullOrWhiteSpace(fromDisplayName))
            {
                return senderParticipant;
            }

            string fromEmailAddress = ResolveParticipantSmtpAddressByName(session, fromDisplayName);
            CreateContactParticipant participant = new CreateContactParticipant
            {
                Role = "from",
                DisplayName = fromDisplayName.Trim(),
                EmailAddress = fromEmailAddress,
            };
            participant.ParticipantId = CreateContactTargetResolver.CreateStableParticipantId(participant.Role, participant.DisplayName, participant.EmailAddress);
            participant.Label = BuildParticipantLabel(participant);
            return participant;
        }

        /// <summary>
        /// Blank bodies become null. Otherwise CRLF pairs are replaced before lone CRs so each pair
        /// turns into one newline instead of two, and the result is trimmed. For example,
        /// "Hi\r\nBob\r" becomes "Hi\nBob".
        /// </summary>
        private static string NormalizeBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            return body
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim();
        }

        /// <summary>
        /// Order of preference: the stored Label, then "Name &lt;email&gt;", then whichever of
        /// name, email or role is non-blank, then the literal "participant". For example, a name
        /// with no email returns just the trimmed name.
        /// </summary>
        private static string BuildParticipantLabel(CreateContactParticipant participant)
        {
            if (participant == null)
            {
                return "participant";
            }

            if (!string.IsNullOrWhiteSpace(participant.Label))
            {
                return participant.Label.Trim();
            }

            if (!string.IsNullOrWhiteSpace(participant.DisplayName) && !string.IsNullOrWhiteSpace(participant.EmailAddress))
            {
                return participant.DisplayName.Trim() + " <" + participant.EmailAddress.Trim() + ">";
            }

            return CoalesceNonBlank(participant.DisplayName, participant.EmailAddress, participant.Role) ?? "participant";
        }

        /// <summary>
        /// Joins the non-blank parts with " | " and the emails with "; ". For example, a name, a
        /// company and two addresses give "Name | Company | first; second". FullName falls back to
        /// FileAs, and when every part is blank a localized fallback label is used.
        /// </summary>
        private static string BuildExistingContactLabel(Outlook.ContactItem contact)
        {
            if (contact == null)
            {
                return API.GetLocalizedString("CreateContact.ExistingContactFallbackLabel");
            }

            List<string> descriptors = new List<string>();
            AddIfPresent(
                descriptors,
                CoalesceNonBlank(SafeGet(() => contact.FullName), SafeGet(() => contact.FileAs)));
            AddIfPresent(
                descriptors,
                SafeGet(() => contact.CompanyName));
            List<string> emailAddresses = new List<string>();
            AddIfPresent(emailAddresses, SafeGet(() => contact.Email1Address));
            AddIfPresent(emailAddresses, SafeGet(() => contact.Email2Address));
            AddIfPresent(emailAddresses, SafeGet(() => contact.Email3Address));
            if (emailAddresses.Count > 0)
            {
                descriptors.Add(string.Join("; ", emailAddresses));
            }

            return descriptors.Count == 0
                ? API.GetLocalizedString("CreateContact.ExistingContactFallbackLabel")
                : string.Join(" | ", descriptors);
        }

        /// <summary>
        /// Shows a modal Yes/No/Cancel box with Yes as the default button and must run on the UI
        /// thread. Closing the box any way other than Yes or No maps to Cancel.
        /// </summary>
        private static ExistingContactDuplicateChoice PromptForExistingContactChoice(CreateContactParticipant targetParticipant, ExistingContactMatch existingMatch)
        {
            DialogResult choice = MessageBox.Show(
                API.FormatLocalizedString(
                    "CreateContact.DuplicatePrompt.BodyFormat",
                    BuildParticipantLabel(targetParticipant),
                    existingMatch?.Label ?? API.GetLocalizedString("CreateContact.ExistingContactFallbackLabel")),
                API.GetLocalizedString("App.Name"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);

            switch (choice)
            {
                case DialogResult.Yes:
                    return ExistingContactDuplicateChoice.OpenExisting;
                case DialogResult.No:
                    return ExistingContactDuplicateChoice.CreateNew;
                default:
                    return ExistingContactDuplicateChoice.Cancel;
            }
        }

        /// <summary>
        /// A candidate counts as a duplicate when its trimmed, lowercased email equals an existing
        /// one, or when its display name and role both match an existing entry. For example, two
        /// participants with the same name but roles "to" and "cc" and no emails are both kept,
        /// while the same email under any role is kept only once. A blank email skips the email
        /// test, so null-to-null never counts as a match.
        /// </summary>
        private static void AddUniqueParticipant(List<CreateContactParticipant> participants, CreateContactParticipant candidate)
        {
            if (participants == null || candidate == null)
            {
                return;
            }

            string candidateEmail = NormalizeEmail(candidate.EmailAddress);
            string candidateDisplayName = NormalizeDisplayValue(candidate.DisplayName);
            for (int participantIndex = 0; participantIndex < participants.Count; participantIndex++)
            {
                CreateContactParticipant existing = participants[participantIndex];
                if (existing == null)
                {
                    continue;
                }

                string existingEmail = NormalizeEmail(existing.EmailAddress);
                if (!string.IsNullOrWhiteSpace(candidateEmail) &&
                    string.Equals(existingEmail, candidateEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(candidateDisplayName) &&
                    string.Equals(NormalizeDisplayValue(existing.DisplayName), candidateDisplayName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.Role, candidate.Role, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            participants.Add(candidate);
        }

        /// <summary>
        /// Emits one equality predicate per email slot for each non-blank address, ORs them
        /// together and limits the search to the IPM.Contact message class. Two addresses produce
        /// six predicates, and a list of only blank addresses yields null.
        /// </summary>
        private static string BuildExistingContactFindFilter(IReadOnlyList<string> emails)
        {
            if (emails == null || emails.Count == 0)
            {
                return null;
            }

            List<string> predicates = new List<string>();
            for (int emailIndex = 0; emailIndex < emails.Count; emailIndex++)
            {
                string email = emails[emailIndex];
                if (string.IsNullOrWhiteSpace(email))
                {
                    continue;
                }

                string literal = QuoteFindStringLiteral(email.Trim());
                predicates.Add("[Email1Address] = " + literal);
                predicates.Add("[Email2Address] = " + literal);
                predicates.Add("[Email3Address] = " + literal);
            }

            // Distinct drops repeated predicates when the same address appears twice with
            // different casing.
            return predicates.Count == 0
                ? null
                : "[MessageClass] = 'IPM.Contact' And (" + string.Join(" Or ", predicates.Distinct(StringComparer.OrdinalIgnoreCase)) + ")";
        }

        /// <summary>
        /// Only CC and BCC get their own labels. Every other value maps to "to", including the 0
        /// that SafeGet returns when Type cannot be read.
        /// </summary>
        private static string MapRecipientType(int recipientType)
        {
            switch ((Outlook.OlMailRecipientType)recipientType)
            {
                case Outlook.OlMailRecipientType.olCC:
                    return "cc";
                case Outlook.OlMailRecipientType.olBCC:
                    return "bcc";
                default:
                    return "to";
            }
        }

        /// <summary>
        /// Resolves the sender through its AddressEntry and falls back to SenderEmailAddress when
        /// no SMTP form is found.
        /// </summary>
        private static string GetSenderSmtpAddress(Outlook.MailItem mailItem)
        {
            Outlook.AddressEntry sender = null;
            try
            {
                sender = mailItem?.Sender;
                return GetSmtpAddress(sender, SafeGet(() => mailItem?.SenderEmailAddress));
            }
            finally
            {
                ReleaseComObject(sender);
            }
        }

        /// <summary>
        /// Tries, in order, the Exchange user's primary SMTP address, the distribution list's
        /// primary SMTP address, the DASL property and the entry's own Address, and finally the
        /// caller's fallback. The first non-blank value is returned trimmed, and a value that is
        /// blank everywhere gives null.
        /// </summary>
        private static string GetSmtpAddress(Outlook.AddressEntry addressEntry, string fallbackAddress)
        {
            Outlook.ExchangeUser exchangeUser = null;
            Outlook.ExchangeDistributionList distributionList = null;
            Outlook.PropertyAccessor propertyAccessor = null;

            try
            {
                string resolved = null;
                if (addressEntry != null)
                {
                    // For an entry that is not an Exchange user this yields null, and the SafeGet
                    // below then returns null and moves on to the next lookup.
                    exchangeUser = addressEntry.GetExchangeUser();
                    resolved = SafeGet(() => exchangeUser?.PrimarySmtpAddress);

                    if (string.IsNullOrWhiteSpace(resolved))
                    {
                        distributionList = SafeGet(() => addressEntry.GetExchangeDistributionList());
                        resolved = SafeGet(() => distributionList?.PrimarySmtpAddress);
                    }

                    if (string.IsNullOrWhiteSpace(resolved))
                    {
                        propertyAccessor = SafeGet(() => addressEntry.PropertyAccessor);
                        resolved = SafeGet(() => propertyAccessor?.GetProperty(DaslSmtpAddress) as string);
                    }

                    if (string.IsNullOrWhiteSpace(resolved))
                    {
                        resolved = SafeGet(() => addressEntry.Address);
                    }
                }

                if (string.IsNullOrWhiteSpace(resolved))
                {
                    resolved = fallbackAddress;
                }

                return string.IsNullOrWhiteSpace(resolved) ? null : resolved.Trim();
            }
            finally
            {
                ReleaseComObject(propertyAccessor);
                ReleaseComObject(distributionList);
                ReleaseComObject(exchangeUser);
            }
        }

        /// <summary>
        /// Looks a display name up in the session's address books. It returns null for a null
        /// session, a blank name or a name that does not resolve, and otherwise returns the SMTP
        /// address from GetSmtpAddress.
        /// </summary>
        private static string ResolveParticipantSmtpAddressByName(Outlook.NameSpace session, string displayName)
        {
            Outlook.Recipient recipient = null;
            Outlook.AddressEntry resolvedAddressEntry = null;
            try
            {
                if (session == null || string.IsNullOrWhiteSpace(displayName))
                {
                    return null;
                }

                recipient = session.CreateRecipient(displayName.Trim());
                if (recipient == null || !recipient.Resolve())
                {
                    return null;
                }

                resolvedAddressEntry = recipient.AddressEntry;
                return GetSmtpAddress(resolvedAddressEntry, SafeGet(() => recipient.Address));
            }
            finally
            {
                ReleaseComObject(resolvedAddressEntry);
                ReleaseComObject(recipient);
            }
        }

        /// <summary>
        /// Returns the open inspector's mail item if there is one; otherwise it returns the first
        /// item of the explorer selection. Ownership of the returned item passes to the caller, and
        /// only the selection and any non-mail item are released here.
        /// </summary>
        private static Outlook.MailItem GetCurrentMailItem(Outlook.Application application)
        {
            Outlook.Selection selection = null;
            object selectedItem = null;
            try
            {
                Outlook.MailItem inspectorMailItem = application.ActiveInspector()?.CurrentItem as Outlook.MailItem;
                if (inspectorMailItem != null)
                {
                    return inspectorMailItem;
                }

                selection = application.ActiveExplorer()?.Selection;
                if (selection == null || selection.Count <= 0)
                {
                    throw new InvalidOperationException("No selected mail item is available.");
                }

                // Selection is 1-based, and with several items selected only the first one is
                // used.
                selectedItem = selection[1];
                Outlook.MailItem selectedMailItem = selectedItem as Outlook.MailItem;
                if (selectedMailItem != null)
                {
                    // Cleared so the finally block does not release the object being returned.
                    selectedItem = null;
                    return selectedMailItem;
                }

                throw new InvalidOperationException("The current Outlook item is not a mail item.");
            }
            finally
            {
                ReleaseComObject(selection);
                if (selectedItem != null)
                {
                    ReleaseComObject(selectedItem);
                }
            }
        }

        /// <summary>
        /// Returns the inspector window handle as a long so it serializes as a number, or null when
        /// there is no inspector or the handle is zero.
        /// </summary>
        private static long? SafeGetInspectorHandle(Outlook.ContactItem draft)
        {
            Outlook.Inspector inspector = draft?.GetInspector;
            if (inspector == null)
            {
                return null;
            }

            IntPtr handle = OutlookWindowInterop.GetWindowHandle(inspector);
            return handle == IntPtr.Zero ? (long?)null : handle.ToInt64();
        }

        /// <summary>
        /// As written, this always returns true with a null message and reads only the target
        /// argument. A missing target leaves Target null.
        /// </summary>
        private static bool TryParseRequest(JObject arguments, out CreateContactFromMessageRequest request, out string validationMessage)
        {
            request = new CreateContactFromMessageRequest
            {
                Target = GetString(arguments, "target"),
            };
            validationMessage = null;
            return true;
        }

        /// <summary>
        /// A string token is returned as its value, and any other token type is returned as its
        /// ToString text, so a number argument 5 becomes "5". A missing property, or null
        /// arguments, gives null.
        /// </summary>
        private static string GetString(JObject arguments, string propertyName)
        {
            if (arguments != null && arguments[propertyName]?.Type == JTokenType.String)
            {
                return arguments[propertyName].Value<string>();
            }

            return arguments?[propertyName]?.ToString();
        }

        /// <summary>
        /// Skips blank values so the model's empty fields never overwrite item defaults, and trims
        /// everything it writes.
        /// </summary>
        private static void SetIfPresent(string value, Action<string> setter)
        {
            if (setter == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            setter(value.Trim());
        }

        private static void AddIfPresent(List<string> values, string candidate)
        {
            if (values == null || string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            values.Add(candidate.Trim());
        }

        /// <summary>
        /// Blank input maps to null. Because two nulls compare equal, callers test for blank before
        /// relying on equality.
        /// </summary>
        private static string NormalizeEmail(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any embedded quote, so a"b becomes "a""b",
        /// keeping the address a single literal in the Find filter.
        /// </summary>
        private static string QuoteFindStringLiteral(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        private static string NormalizeDisplayValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed. Null when the array is null or every entry
        /// is blank.
        /// </summary>
        private static string CoalesceNonBlank(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (int index = 0; index < values.Length; index++)
            {
                string value = values[index];
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Any exception from the getter, COM errors included, becomes default(T), and so does a
        /// null getter. Callers therefore cannot tell an unreadable value from an absent one.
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
        /// Decrements the runtime wrapper's reference count once for COM objects only, ignores
        /// non-COM values and swallows errors. The callers clear aliased variables so the same
        /// wrapper is not passed here twice.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target == null)
            {
                return;
            }

            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(target))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(target);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carries the parsed draft together with the nullable token counts that ExecuteAsync
        /// copies into its result.
        /// </summary>
        private sealed class ContactDraftExtractionResult
        {
            public OutlookContactDraftData DraftData { get; set; }

            public int? PromptTokenCount { get; set; }

            public int? CompletionTokenCount { get; set; }

            public int? TotalTokenCount { get; set; }
        }

        /// <summary>
        /// Builds the Success=false result for an ambiguous target. Candidate labels are joined
        /// with " or ", so two candidates give "A or B" inside the retry instruction, and with no
        /// candidates the instruction says "be more specific".
        /// </summary>
        private static AgentToolResult CreateTargetChoiceRequiredResult(
            AgentToolCall toolCall,
            CreateContactFromMessageRequest request,
            CreateContactMessageContext messageContext,
            CreateContactTargetResolution targetResolution)
        {
            List<object> candidateParticipants = BuildParticipantSummaries(targetResolution?.CandidateMatches);
            List<string> candidateChoices = targetResolution?.CandidateMatches == null
                ? new List<string>()
                : targetResolution.CandidateMatches.Select(BuildParticipantLabel).Where(label => !string.IsNullOrWhiteSpace(label)).ToList();

            string candidateChoicesText = candidateChoices.Count > 0
                ? string.Join(" or ", candidateChoices)
                : "be more specific";

            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = "Multiple current message participants matched \"" + (request?.Target ?? string.Empty) + "\".",
                OutputText = JsonSerialization.Serialize(new
                {
                    status = "target_ambiguous",
                    entryId = messageContext?.SourceEntryId,
                    requestedTarget = request?.Target,
                    candidateParticipants,
                    instruction = "The requested target is ambiguous in the current message. Retry with a more specific name or email, for example " + candidateChoicesText + ".",
                }),
            };
        }

        /// <summary>
        /// Exposes only the label, name and email. Role and participant id are left out of the
        /// JSON.
        /// </summary>
        private static object BuildParticipantSummary(CreateContactParticipant participant)
        {
            if (participant == null)
            {
                return null;
            }

            return new
            {
                label = BuildParticipantLabel(participant),
                displayName = participant.DisplayName,
                emailAddress = participant.EmailAddress,
            };
        }

        /// <summary>
        /// Null input yields an empty list rather than null, so the serialized participants field
        /// is always an array, and null entries are skipped.
        /// </summary>
        private static List<object> BuildParticipantSummaries(IEnumerable<CreateContactParticipant> participants)
        {
            List<object> summaries = new List<object>();
            if (participants == null)
            {
                return summaries;
            }

            foreach (CreateContactParticipant participant in participants)
            {
                object summary = BuildParticipantSummary(participant);
                if (summary != null)
                {
                    summaries.Add(summary);
                }
            }

            return summaries;
        }

        /// <summary>
        /// Null when there is no match, which serializes as a null existingContact field.
        /// </summary>
        private static object BuildExistingContactSummary(ExistingContactMatch match)
        {
            if (match == null)
            {
                return null;
            }

            return new
            {
                entryId = match.EntryId,
                label = match.Label,
                fullName = match.FullName,
                companyName = match.CompanyName,
                email1Address = match.Email1Address,
                email2Address = match.Email2Address,
                email3Address = match.Email3Address,
            };
        }

        private sealed class CreateContactFromMessageRequest
        {
            public string Target { get; set; }
        }

        /// <summary>
        /// Plain strings copied from the found contact, so the match can cross the UI-thread
        /// boundary without holding COM references.
        /// </summary>
        private sealed class ExistingContactMatch
        {
            public string EntryId { get; set; }

            public string FullName { get; set; }

            public string CompanyName { get; set; }

            public string Email1Address { get; set; }

            public string Email2Address { get; set; }

            public string Email3Address { get; set; }

            public string Label { get; set; }
        }

        /// <summary>
        /// Shared by the open-existing and create-new paths. The handle is null when no window
        /// handle was available.
        /// </summary>
        private sealed class DraftContactDisplayResult
        {
            public string EntryId { get; set; }

            public long? InspectorHandle { get; set; }

            public string FullName { get; set; }
        }

        /// <summary>
        /// Produced only by PromptForExistingContactChoice, which maps Yes, No and any other dialog
        /// result onto these three values.
        /// </summary>
        private enum ExistingContactDuplicateChoice
        {
            OpenExisting,
            CreateNew,
            Cancel,
        }

        /// <summary>
        /// The detail text goes into a JSON object under an error field. Token counts are left
        /// unset, so extraction usage is not reported on failure results.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    error = outputText,
                }),
            };
        }
    }
}
