/*
 * Gathers the sender, any on-behalf-of author, the recipients, the subject and the body of the
 * Outlook mail item the user is looking at into a CreateContactMessageContext. It also looks up
 * the current user's address and the current item's Entry ID. CaptureCurrentMessageContext takes
 * the item from the open inspector, or else from the first explorer selection. It then gives each
 * participant a role, an SMTP address, a stable id and a label, and passes it through
 * AddUniqueParticipant so that no email or same-role name is repeated. GetSmtpAddress finds each
 * address by trying several sources in turn. Property reads go through SafeGet so that a failing
 * read becomes a default value, and intermediate COM objects are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.AddIn.Workflows;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal static class CurrentMessageContextReader
    {
        /// <summary>
        /// Property tag that GetSmtpAddress reads as a string through PropertyAccessor.GetProperty,
        /// as its third source after the Exchange user and the distribution list.
        /// </summary>
        private const string DaslSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Throws InvalidOperationException when Outlook is unavailable or the current item cannot
        /// be found; reads wrapped in SafeGet leave the matching field null instead of throwing.
        /// </summary>
        public static CreateContactMessageContext CaptureCurrentMessageContext()
        {
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.MailItem mailItem = null;
            mailItem = GetCurrentMailItem(application);
            // NormalizeBody runs inside SafeGet, so a missing, empty or whitespace-only body
            // leaves BodyText null.
            var context = new CreateContactMessageContext
            {
                SourceEntryId = SafeGet(() => mailItem.EntryID),
                Subject = SafeGet(() => mailItem.Subject),
                BodyText = SafeGet(() => NormalizeBody(mailItem.Body))
            };

            var senderParticipant = new CreateContactParticipant
            {
                Role = "sender",
                DisplayName = SafeGet(() => mailItem.SenderName),
                EmailAddress = GetSenderSmtpAddress(mailItem)
            };
            // The id and label are computed only after Role, DisplayName and EmailAddress are set,
            // because both are derived from those values.
            senderParticipant.ParticipantId = CreateContactTargetResolver.CreateStableParticipantId(
                senderParticipant.Role,
                senderParticipant.DisplayName,
                senderParticipant.EmailAddress);
            senderParticipant.Label = OutlookMessagePromptFormatter.BuildParticipantLabel(senderParticipant);
            context.Sender = senderParticipant;
            // The sender is added first, so when a later participant shares its email, the sender
            // entry is the one kept.
            AddUniqueParticipant(context.Participants, senderParticipant);

            // When SentOnBehalfOfName is blank this returns the sender object itself; the
            // comparison below then finds both values equal and adds nothing.
            var fromParticipant = CreateFromParticipant(application.Session, mailItem, senderParticipant);
            if (fromParticipant != null)
            {
                if (!string.Equals(NormalizeEmail(fromParticipant.EmailAddress), NormalizeEmail(senderParticipant.EmailAddress), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(NormalizeDisplayValue(fromParticipant.DisplayName), NormalizeDisplayValue(senderParticipant.DisplayName), StringComparison.OrdinalIgnoreCase))
                {
                    AddUniqueParticipant(context.Participants, fromParticipant);
                }
            }

            Outlook.Recipients recipients = null;
            try
            {
                recipients = mailItem.Recipients;
                // A null collection or a failing Count gives zero, so the loop does not run.
                var recipientCount = SafeGet(() => recipients == null ? 0 : recipients.Count);
                // Outlook collections are 1-based, so the index runs from 1 through Count
                // inclusive.
                for (var index = 1; index <= recipientCount; index++)
                {
                    Outlook.Recipient recipient = null;
                    Outlook.AddressEntry addressEntry = null;
                    try
                    {
                        recipient = recipients[index];
                        if (recipient == null)
                        {
                            continue;
                        }

                        addressEntry = recipient.AddressEntry;
                        var participant = new CreateContactParticipant
                        {
                            Role = MapRecipientType(SafeGet(() => recipient.Type)),
                            DisplayName = CoalesceNonBlank(
                                SafeGet(() => recipient.Name),
                                SafeGet(() => addressEntry?.Name)),
                            EmailAddress = GetSmtpAddress(
                                addressEntry,
                                CoalesceNonBlank(
                                    SafeGet(() => recipient.Address),
                                    SafeGet(() => addressEntry?.Address)))
                        };
                        participant.ParticipantId = CreateContactTargetResolver.CreateStableParticipantId(
                            participant.Role,
                            participant.DisplayName,
                            participant.EmailAddress);
                        participant.Label = OutlookMessagePromptFormatter.BuildParticipantLabel(participant);
                        AddUniqueParticipant(context.Participants, participant);
                    }
                    finally
                    {
                        // Releasing in finally frees this iteration's objects even after continue
                        // or an exception; the entry goes before the recipient it came from.
                        ReleaseComObject(addressEntry);
                        ReleaseComObject(recipient);
                    }
                }
            }
            finally
            {
                ReleaseComObject(recipients);
            }

            return context;
        }

        /// <summary>
        /// Returns the current user's address trimmed and lower-cased, in the same form
        /// NormalizeEmail produces, or null when no source gives one.
        /// </summary>
        public static string GetCurrentUserPrimarySmtpAddress()
        {
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.NameSpace session = null;
            Outlook.Recipient currentUser = null;
            Outlook.AddressEntry addressEntry = null;
            try
            {
                session = application.Session;
                currentUser = session?.CurrentUser;
                addressEntry = currentUser?.AddressEntry;
                var address = GetSmtpAddress(addressEntry, SafeGet(() => currentUser?.Address));
                return string.IsNullOrWhiteSpace(address) ? null : address.Trim().ToLowerInvariant();
            }
            finally
            {
                ReleaseComObject(addressEntry);
                ReleaseComObject(currentUser);
            }
        }

        public static string CaptureCurrentMailEntryId()
        {
            // An active workflow scope's SourceEntryId is returned without reading the Outlook UI,
            // so a workflow keeps the message it was started on.
            var context = WorkflowExecutionScope.Current;
            if (context != null && !string.IsNullOrWhiteSpace(context.SourceEntryId))
            {
                return context.SourceEntryId;
            }

            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.MailItem mailItem = null;
            mailItem = GetCurrentMailItem(application);

            var entryId = SafeGet(() => mailItem.EntryID);
            // A blank Entry ID is treated as a failure, because callers need a non-empty id.
            if (string.IsNullOrWhiteSpace(entryId))
            {
                throw new InvalidOperationException("The current Outlook message does not expose an Entry ID.");
            }

            return entryId;
        }

        /// <summary>
        /// Builds a "from" participant for a message sent on behalf of someone else. Its address
        /// comes from resolving that name in the session's address book, and is null when the name
        /// does not resolve.
        /// </summary>
        private static CreateContactParticipant CreateFromParticipant(
            Outlook.NameSpace session,
            Outlook.MailItem mailItem,
            CreateContactParticipant senderParticipant)
        {
            var sentOnBehalfOfName = SafeGet(() => mailItem?.SentOnBehalfOfName);
            if (string.IsNullOrWhiteSpace(sentOnBehalfOfName))
            {
                return senderParticipant;
            }

            var emailAddress = ResolveParticipantSmtpAddressByName(session, sentOnBehalfOfName);
            var participant = new CreateContactParticipant
            {
                Role = "from",
                DisplayName = sentOnBehalfOfName.Trim(),
                EmailAddress = emailAddress
            };
            participant.ParticipantId = CreateContactTargetResolver.CreateStableParticipantId(
                participant.Role,
                participant.DisplayName,
                participant.EmailAddress);
            participant.Label = OutlookMessagePromptFormatter.BuildParticipantLabel(participant);
            return participant;
        }

        /// <summary>
        /// An item open in an inspector window wins over the explorer selection; from a selection,
        /// only the first item is used.
        /// </summary>
        private static Outlook.MailItem GetCurrentMailItem(Outlook.Application application)
        {
            Outlook.Selection selection = null;
            object current = null;
            try
            {
                var inspector = application.ActiveInspector();
                var inspectedMail = inspector?.CurrentItem as Outlook.MailItem;
                if (inspectedMail != null)
                {
                    return inspectedMail;
                }

                selection = application.ActiveExplorer()?.Selection;
                // An empty or missing selection throws rather than returning null, so callers
                // never receive a null item.
                if (selection == null || selection.Count <= 0)
                {
                    throw new InvalidOperationException("No selected mail item is available.");
                }

                current = selection[1];
                if (current is Outlook.MailItem mailItem)
                {
                    // Clearing current stops the finally block from releasing the item being
                    // returned; an item that is not mail is still released there.
                    current = null;
                    return mailItem;
                }

                throw new InvalidOperationException("The current Outlook item is not a mail item.");
            }
            finally
            {
                ReleaseComObject(selection);
                if (current != null)
                {
                    ReleaseComObject(current);
                }
            }
        }

        /// <summary>
        /// The Sender address entry is tried first, with SenderEmailAddress as the fallback when
        /// the entry yields nothing.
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

        private static string GetSmtpAddress(Outlook.AddressEntry addressEntry, string fallbackAddress)
        {
            Outlook.ExchangeUser exchangeUser = null;
            Outlook.ExchangeDistributionList distributionList = null;
            Outlook.PropertyAccessor propertyAccessor = null;
            try
            {
                string address = null;
                if (addressEntry != null)
                {
                    // This call is not wrapped in SafeGet, so an exception from it reaches the
                    // caller.
                    exchangeUser = addressEntry.GetExchangeUser();
                    address = SafeGet(() => exchangeUser?.PrimarySmtpAddress);

                    if (string.IsNullOrWhiteSpace(address))
                    {
                        distributionList = SafeGet(() => addressEntry.GetExchangeDistributionList());
                        address = SafeGet(() => distributionList?.PrimarySmtpAddress);
                    }

                    if (string.IsNullOrWhiteSpace(address))
                    {
                        propertyAccessor = SafeGet(() => addressEntry.PropertyAccessor);
                        address = SafeGet(() => propertyAccessor?.GetProperty(DaslSmtpAddress) as string);
                    }

                    if (string.IsNullOrWhiteSpace(address))
                    {
                        address = SafeGet(() => addressEntry.Address);
                    }
                }

                if (string.IsNullOrWhiteSpace(address))
                {
                    address = fallbackAddress;
                }

                return string.IsNullOrWhiteSpace(address) ? null : address.Trim();
            }
            finally
            {
                // The wrappers are released in the reverse order of their creation, and only the
                // ones actually obtained, since ReleaseComObject skips null.
                ReleaseComObject(propertyAccessor);
                ReleaseComObject(distributionList);
                ReleaseComObject(exchangeUser);
            }
        }

        private static string ResolveParticipantSmtpAddressByName(Outlook.NameSpace session, string displayName)
        {
            Outlook.Recipient recipient = null;
            Outlook.AddressEntry addressEntry = null;
            try
            {
                // A null session or a blank name returns null without creating a recipient.
                if (session == null || string.IsNullOrWhiteSpace(displayName))
                {
                    return null;
                }

                // Resolve must succeed before AddressEntry is read; an unresolved name gives null
                // rather than a guessed address.
                recipient = session.CreateRecipient(displayName.Trim());
                if (recipient == null || !recipient.Resolve())
                {
                    return null;
                }

                addressEntry = recipient.AddressEntry;
                return GetSmtpAddress(addressEntry, SafeGet(() => recipient.Address));
            }
            finally
            {
                ReleaseComObject(addressEntry);
                ReleaseComObject(recipient);
            }
        }

        /// <summary>
        /// Does nothing when the list or the candidate is null. A candidate is a duplicate when its
        /// non-blank email equals an existing entry's email ignoring case, or when its non-blank
        /// name matches an existing name and the roles also match. For example, two emailless "Bob"
        /// entries as "to" and "cc" are both kept, but one email seen as both "to" and "cc" is kept
        /// only once.
        /// </summary>
        private static void AddUniqueParticipant(
            List<CreateContactParticipant> participants,
            CreateContactParticipant candidate)
        {
            if (participants == null || candidate == null)
            {
                return;
            }

            var candidateEmail = NormalizeEmail(candidate.EmailAddress);
            var candidateDisplayName = NormalizeDisplayValue(candidate.DisplayName);

            for (var index = 0; index < participants.Count; index++)
            {
                var existing = participants[index];
                // Null slots are skipped so that a stray null entry cannot cause a
                // NullReferenceException.
                if (existing == null)
                {
                    continue;
                }

                var existingEmail = NormalizeEmail(existing.EmailAddress);
                if (!string.IsNullOrWhiteSpace(candidateEmail)
                    && string.Equals(existingEmail, candidateEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(candidateDisplayName)
                    && string.Equals(
                        NormalizeDisplayValue(existing.DisplayName),
                        candidateDisplayName,
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.Role, candidate.Role, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            participants.Add(candidate);
        }

        /// <summary>
        /// Only CC and BCC get their own roles; every other value, including an unreadable type
        /// that became 0, becomes "to".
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

        private static string NormalizeBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            // CRLF pairs are converted first, so they are not doubled; for example,
            // "Hi\r\nThere\r" becomes "Hi\nThere".
            return body.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private static string NormalizeEmail(string value)
        {
            // Blank values become null, so two missing emails can never match once the caller has
            // checked for non-blank.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        private static string NormalizeDisplayValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or null when the array is null or every
        /// value is blank.
        /// </summary>
        private static string CoalesceNonBlank(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (var index = 0; index < values.Length; index++)
            {
                var value = values[index];
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Every exception is swallowed and default is returned, which is null for strings and COM
        /// objects and 0 for integers; callers must treat those values as "unknown".
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default : getter();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Only real COM objects are released, so null and ordinary .NET objects pass through
        /// untouched.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target != null && Marshal.IsComObject(target))
            {
                try
                {
                    Marshal.ReleaseComObject(target);
                }
                catch
                {
                    // Ignore cleanup failures.
                }
            }
        }
    }
}
