using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Skipper.Agent.Core
{
    public static class CreateContactExtractionPromptComposer
    {
        /// <summary>
        /// Names the target participant before the actual message, so the extractor fills the
        /// contact for that person only.
        /// </summary>
        public static string ComposeUserPrompt(CreateContactMessageContext messageContext, CreateContactParticipant targetParticipant)
        {
            StringBuilder prompt = new StringBuilder();
            prompt.AppendLine("Create a contact draft for the target participant of this message.");
            prompt.Append("Target participant: ").AppendLine(targetParticipant == null ? "(unknown)" : OutlookMessagePromptFormatter.BuildParticipantLabel(targetParticipant));
            prompt.AppendLine();
            prompt.AppendLine("Actual message:");
            prompt.AppendLine(OutlookMessagePromptFormatter.BuildActualMessageText(messageContext));
            return prompt.ToString().Trim();
        }
    }

    public static class CreateAppointmentFromMessagePromptComposer
    {
        /// <summary>
        /// The timestamp with offset lets the model resolve relative dates such as "next Tuesday"
        /// against the user's local clock.
        /// </summary>
        public static string ComposeUserPrompt(CreateContactMessageContext messageContext, DateTimeOffset currentLocalTime)
        {
            StringBuilder prompt = new StringBuilder();
            prompt.AppendLine("Create an appointment draft from this message.");
            prompt.Append("Current local timestamp: ").AppendLine(currentLocalTime.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            prompt.AppendLine();
            prompt.AppendLine("Actual message:");
            prompt.AppendLine(OutlookMessagePromptFormatter.BuildActualMessageText(messageContext));
            return prompt.ToString().Trim();
        }
    }

    public static class CreateContactExtractionParser
    {
        /// <summary>
        /// Reads the PascalCase contact fields from one JSON object; a reply that is not a JSON
        /// object comes back as a failed result.
        /// </summary>
        public static StructuredResponseParseResult<OutlookContactDraftData> Parse(string rawResponse)
        {
            try
            {
                return StructuredResponseParseResult<OutlookContactDraftData>.Succeeded(
                    JObject.Parse(rawResponse ?? string.Empty).ToObject<OutlookContactDraftData>());
            }
            catch (Exception ex)
            {
                return StructuredResponseParseResult<OutlookContactDraftData>.Failed(ex.Message);
            }
        }
    }
}
