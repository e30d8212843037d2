/*
 * Holds one message as plain strings and renders it as a labelled text block. Header fields that
 * are blank are dropped one line at a time. The attachment list appears only when AttachmentCount
 * is positive, and the body follows after a blank line. Callers fill AttachmentNames and both
 * counts themselves, and the formatter never checks the counts against the list.
 */
using System.Collections.Generic;
using System.Text;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// A message read from a file or an embedded attachment, as plain strings for the prompt.
    /// </summary>
    public sealed class OutlookPromptMessageData
    {
        public string ItemKind { get; set; }
        public string EntryId { get; set; }
        public string Subject { get; set; }
        public string MessageClass { get; set; }
        public string SenderDisplayName { get; set; }
        public string SenderSmtpAddress { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string SentOn { get; set; }
        public string ReceivedTime { get; set; }
        public string BodyText { get; set; }
        /// <summary>
        /// The list is get-only, so callers add to it. Because AttachmentCount is set separately it
        /// can be larger than the list, and OmittedAttachmentCount says how many were left unnamed.
        /// </summary>
        public List<string> AttachmentNames { get; } = new List<string>();
        public int AttachmentCount { get; set; }
        public int OmittedAttachmentCount { get; set; }
    }

    /// <summary>
    /// Writes the header lines that have a value, the attachment list and then the body.
    /// </summary>
    public sealed class EmbeddedMessageTextFormatter
    {
        public string Format(OutlookPromptMessageData message)
        {
            if (message == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            AppendLine(builder, "Item", message.ItemKind);
            AppendLine(builder, "Subject", message.Subject);
            // When both the name and the address are non-blank they become "Name <address>".
            // Otherwise the display name is used unless it is null, and the address is used after
            // that.
            AppendLine(builder, "From", string.IsNullOrWhiteSpace(message.SenderSmtpAddress) || string.IsNullOrWhiteSpace(message.SenderDisplayName)
                ? message.SenderDisplayName ?? message.SenderSmtpAddress
                : message.SenderDisplayName.Trim() + " <" + message.SenderSmtpAddress.Trim() + ">");
            AppendLine(builder, "To", message.To);
            AppendLine(builder, "Cc", message.Cc);
            AppendLine(builder, "Bcc", message.Bcc);
            AppendLine(builder, "Sent", message.SentOn);
            AppendLine(builder, "Received", message.ReceivedTime);
            AppendLine(builder, "Message class", message.MessageClass);
            if (message.AttachmentCount > 0)
            {
                // For example, a count of 3 with names "a.pdf" and "b.txt" gives "Attachments (3):
                // a.pdf, b.txt".
                builder.Append("Attachments (").Append(message.AttachmentCount).Append("): ").AppendLine(string.Join(", ", message.AttachmentNames));
                if (message.OmittedAttachmentCount > 0)
                {
                    builder.Append("Attachments not listed: ").Append(message.OmittedAttachmentCount).AppendLine();
                }
            }

            // A blank line separates the headers from the body. The final Trim removes that line
            // when there are no headers, or when the body is empty.
            builder.AppendLine();
            builder.Append(message.BodyText?.Trim() ?? string.Empty);
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Null or whitespace values add nothing at all, not even the label; other values are
        /// trimmed.
        /// </summary>
        private static void AppendLine(StringBuilder builder, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                builder.Append(label).Append(": ").AppendLine(value.Trim());
            }
        }
    }
}
