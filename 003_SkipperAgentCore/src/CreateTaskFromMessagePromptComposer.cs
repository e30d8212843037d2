/*
 * Builds the user prompt asking for a task draft, made of an instruction line, the current local
 * timestamp, and the message text rendered by OutlookMessagePromptFormatter.
 */
namespace Skipper.Agent.Core;
using System;
using System.Text;

public static class CreateTaskFromMessagePromptComposer
{
    public static string ComposeUserPrompt(CreateContactMessageContext messageContext, DateTimeOffset currentLocalTime)
    {
        StringBuilder prompt = new StringBuilder();
        prompt.AppendLine("Create a task draft from this message.");
        // The timestamp uses year-month-day order, 24-hour time and the UTC offset, so the prompt
        // is the same under any culture.
        prompt.Append("Current local timestamp: ").AppendLine(currentLocalTime.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        prompt.AppendLine();
        prompt.AppendLine("Actual message:");
        prompt.AppendLine(OutlookMessagePromptFormatter.BuildActualMessageText(messageContext));
        // Trimming removes the line break that AppendLine leaves at the end.
        return prompt.ToString().Trim();
    }
}
