// Stand-in for the language model behind the LLM provider APIs (OpenAI, Anthropic, Gemini, Qwen),
// which are not reachable here: a plain rule-based model that answers from the request alone.
// A user message laid out as a whole conversation (the one prompt the Codex CLI is given:
// "# Instructions", "# Conversation so far" with a "## <role>" section per message, "# Request") is
// read as the system, role and user messages it stands for.
// - The agent-turn contract (instructions naming "tool_calls" and "final_answer"): a user line
//   "call <tool> {json arguments}" gives kind=tool_calls; a tool result gives kind=final_answer
//   quoting each result summary, unless the user text has "then call <tool> {json}" lines: the
//   n-th of them is called after the n-th round of tool results of that turn; anything else
//   gives a final_answer built like a plain answer. A workflow run's fixed user text has no call
//   lines; there the "call" and "then call" lines of the triggering mail's body (in the
//   current_outlook_context block) and of the saved machine instructions are taken.
// - Instructions that ask for JSON with an example object (the reply format: the first after their
//   last "Reply with", else the last): its fields are filled from "field: value" lines of the
//   conversation (a value that is a JSON string read as one); a field with none keeps its
//   example's string (of alternatives "a|b", the first), an empty example string gets a short text
//   derived from the latest user text (its field lines left out), and other types get defaults
//   (0, false, [], null).
// - An arithmetic expression in the latest user text ("Add 3 + 4."): its value.
// - Otherwise: a short text derived from the latest user text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProviderServer
{
    /// <summary>One message of the conversation: role is system, developer, user or assistant.</summary>
    internal sealed class Turn
    {
        public Turn(string role, string text)
        {
            this.Role = role;
            this.Text = text;
        }

        public string Role { get; }

        public string Text { get; }
    }

    internal static class RuleModel
    {
        private static readonly Regex HiddenBlock = new Regex(@"<hidden_host_instruction>\s*(.*?)\s*</hidden_host_instruction>", RegexOptions.Singleline);
        private static readonly Regex CallLine = new Regex(@"^[ \t]*call[ \t]+([A-Za-z_][\w.\-]*)[ \t]*(?=\{)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex ThenCallLine = new Regex(@"^[ \t]*then[ \t]+(?=call[ \t]+[A-Za-z_][\w.\-]*[ \t]*\{)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex MachineInstructions = new Regex(@"^Saved machine instructions[ \t]*\r?\n", RegexOptions.Multiline);
        private static readonly Regex TriggerBody = new Regex(@"<current_outlook_context>.*?^body:[ \t]*(.*?)\s*</current_outlook_context>", RegexOptions.Singleline | RegexOptions.Multiline);
        private static readonly Regex FieldLine = new Regex(@"^[ \t]*[-*]?[ \t]*""?([A-Za-z][\w .\-]{0,60}?)""?[ \t]*:[ \t]*(.+?)[ \t]*,?[ \t]*$", RegexOptions.Multiline);
        private static readonly Regex PromptHeading = new Regex(@"^(?:# (Instructions|Conversation so far|Request)|## (user|assistant|developer))[ \t]*\r?\n", RegexOptions.Multiline);
        private static readonly Regex Expression = new Regex(@"-?\d+(?:\.\d+)?(?:\s+[-+*/×]\s+-?\d+(?:\.\d+)?)+");
        private static readonly JsonSerializerSettings NoDates = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// Splits hidden host instructions out of every message into developer turns of their own,
        /// so all providers' message layouts read the same (Anthropic and Gemini carry them inside
        /// user messages), after reading a user message laid out as a whole conversation (the one
        /// prompt the Codex CLI is given) as the messages it stands for.
        /// </summary>
        public static List<Turn> Normalize(IEnumerable<Turn> turns)
        {
            var result = new List<Turn>();
            foreach (Turn turn in turns.SelectMany(ReadPrompt))
            {
                int position = 0;
                foreach (Match match in HiddenBlock.Matches(turn.Text ?? string.Empty))
                {
                    AddIfText(result, turn.Role, turn.Text.Substring(position, match.Index - position));
                    AddIfText(result, "developer", match.Groups[1].Value);
                    position = match.Index + match.Length;
                }

                AddIfText(result, turn.Role, (turn.Text ?? string.Empty).Substring(position));
            }

            return result;
        }

        /// <summary>
        /// A user message that starts with a "# Instructions", "# Conversation so far" or "# Request"
        /// heading: the instructions as a system turn, each "## role" section of the conversation
        /// as that role's turn and the request as a user turn; any other message as it is.
        /// </summary>
        private static IEnumerable<Turn> ReadPrompt(Turn turn)
        {
            MatchCollection headings = PromptHeading.Matches(turn.Text ?? string.Empty);
            if (turn.Role != "user" || headings.Count == 0 || headings[0].Index != 0)
            {
                return new[] { turn };
            }

            return headings.Cast<Match>().Select((heading, index) =>
            {
                int start = heading.Index + heading.Length;
                int end = index + 1 < headings.Count ? headings[index + 1].Index : turn.Text.Length;
                string role = heading.Groups[2].Success ? heading.Groups[2].Value : heading.Groups[1].Value == "Instructions" ? "system" : "user";
                return new Turn(role, turn.Text.Substring(start, end - start));
            });
        }

        public static string Answer(IReadOnlyList<Turn> turns)
        {
            string instructions = string.Join("\n", turns.Where(t => t.Role == "system").Select(t => t.Text));
            string allText = string.Join("\n", turns.Select(t => t.Text));
            Turn latest = FindLatestEvent(turns);
            JArray toolResults = latest == null ? null : ReadToolResults(latest.Text);
            string userText = latest != null && latest.Role == "user" ? StripVisiblePrefix(latest.Text) : string.Empty;

            if (allText.Contains("\"tool_calls\"") && allText.Contains("\"final_answer\""))
            {
                string step = toolResults == null ? FindWorkflowCalls(turns, userText) : FindThenCallStep(turns);
                return step == null ? AnswerAgentTurn(userText, toolResults) : AnswerAgentTurn(step, null);
            }

            if (toolResults != null)
            {
                return DescribeToolResults(toolResults);
            }

            JObject template = FindJsonTemplate(instructions)
                ?? FindJsonTemplate(string.Join("\n", turns.Where(t => t.Role == "developer").Select(t => t.Text)));
            if (template != null)
            {
                return Fill(template, ReadFields(turns), DeriveText(FieldLine.Replace(userText, string.Empty))).ToString(Formatting.None);
            }

            return Calculate(userText) ?? DeriveText(userText);
        }

        /// <summary>
        /// The newest user message or tool result; hidden instructions, repair notes and assistant
        /// turns after it are skipped.
        /// </summary>
        private static Turn FindLatestEvent(IReadOnlyList<Turn> turns)
        {
            for (int index = turns.Count - 1; index >= 0; index--)
            {
                Turn turn = turns[index];
                if (turn.Role == "user" || (turn.Role == "developer" && ReadToolResults(turn.Text) != null))
                {
                    return turn;
                }
            }

            return null;
        }

        private static string AnswerAgentTurn(string userText, JArray toolResults)
        {
            string summary = Summarize(userText, 120);
            var calls = new JArray();
            if (toolResults == null)
            {
                foreach (Match match in CallLine.Matches(userText))
                {
                    JObject arguments = ReadJsonObjectAt(userText, match.Index + match.Length, out _) ?? new JObject();
                    string tool = match.Groups[1].Value;
                    calls.Add(new JObject
                    {
                        ["call_id"] = "call_" + (calls.Count + 1),
                        ["tool"] = tool,
                        ["arguments"] = arguments,
                        ["display_text"] = "Running " + tool,
                        ["purpose"] = "The user asked to run " + tool + "."
                    });
                }
            }

            if (calls.Count > 0)
            {
                return new JObject
                {
                    ["kind"] = "tool_calls",
                    ["user_turn_summary"] = "Asked: " + summary,
                    ["assistant_turn_summary"] = "Called " + string.Join(", ", calls.Select(c => (string)c["tool"])) + ".",
                    ["turn_scope"] = "global",
                    ["host_action_intent"] = "answer_only",
                    ["tool_calls"] = calls
                }.ToString(Formatting.None);
            }

            string visibleText = toolResults != null
                ? DescribeToolResults(toolResults)
                : Calculate(userText) ?? DeriveText(userText);
            return new JObject
            {
                ["kind"] = "final_answer",
                ["visible_text"] = visibleText,
                ["compact_summary"] = Summarize(visibleText, 160),
                ["user_turn_summary"] = toolResults != null ? "Tool results arrived." : "Asked: " + summary,
                ["assistant_turn_summary"] = "Answered: " + Summarize(visibleText, 120),
                ["turn_scope"] = "global",
                ["host_action_intent"] = "answer_only",
                ["suggested_actions"] = new JArray()
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// After the n-th round of tool results since the latest user message, that message's (or,
        /// when it has none, the workflow run's trigger body and machine instructions') n-th "then
        /// call" line (without "then"), or null when there is none.
        /// </summary>
        private static string FindThenCallStep(IReadOnlyList<Turn> turns)
        {
            int rounds = 0;
            for (int index = turns.Count - 1; index >= 0; index--)
            {
                if (ReadToolResults(turns[index].Text) != null)
                {
                    rounds++;
                }
                else if (turns[index].Role == "user")
                {
                    string text = ThenCallLine.IsMatch(turns[index].Text) ? turns[index].Text : FindMachineInstructions(turns) ?? string.Empty;
                    MatchCollection steps = ThenCallLine.Matches(text);
                    return rounds >= 1 && rounds <= steps.Count ? text.Substring(steps[rounds - 1].Index + steps[rounds - 1].Length) : null;
                }
            }

            return null;
        }

        /// <summary>
        /// When the user text has no call lines, a workflow run's trigger body and saved machine
        /// instructions if they have any; else null.
        /// </summary>
        private static string FindWorkflowCalls(IReadOnlyList<Turn> turns, string userText)
        {
            string instructions = CallLine.IsMatch(userText) ? null : FindMachineInstructions(turns);
            return instructions != null && CallLine.IsMatch(instructions) ? instructions : null;
        }

        /// <summary>
        /// In a workflow run's host instructions, the triggering mail's body (the body of their
        /// current_outlook_context block) and then the text after the "Saved machine instructions"
        /// heading; null when there is no such heading.
        /// </summary>
        private static string FindMachineInstructions(IReadOnlyList<Turn> turns)
        {
            foreach (Turn turn in turns.Where(t => t.Role != "user"))
            {
                Match heading = MachineInstructions.Match(turn.Text);
                if (heading.Success)
                {
                    return TriggerBody.Match(turn.Text).Groups[1].Value + "\n" + turn.Text.Substring(heading.Index + heading.Length);
                }
            }

            return null;
        }

        /// <summary>The tool results message the app sends: {"results":[{call_id, tool, success, result_summary, output}]}.</summary>
        private static JArray ReadToolResults(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<JObject>(trimmed, NoDates)?["results"] as JArray;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string DescribeToolResults(JArray results)
        {
            var lines = new List<string>();
            foreach (JToken result in results)
            {
                string summary = (string)result["result_summary"];
                if (string.IsNullOrWhiteSpace(summary))
                {
                    summary = Summarize(result["output"]?.Type == JTokenType.String ? (string)result["output"] : result["output"]?.ToString(Formatting.None), 300);
                }

                bool failed = result["success"]?.Type == JTokenType.Boolean && !(bool)result["success"];
                lines.Add((string)result["tool"] + (failed ? " failed: " : " returned: ") + summary);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// The reply format: the first {...} block after the instructions' last "Reply with" (else
        /// their last block) that parses as a JSON object with fields, when the instructions
        /// mention JSON at all.
        /// </summary>
        private static JObject FindJsonTemplate(string instructions)
        {
            if (instructions.IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            JObject template = null;
            int replyWith = instructions.LastIndexOf("Reply with", StringComparison.Ordinal);
            for (int index = instructions.IndexOf('{', Math.Max(0, replyWith)); index >= 0; index = instructions.IndexOf('{', index + 1))
            {
                JObject candidate = ReadJsonObjectAt(instructions, index, out int end);
                if (candidate != null && candidate.Count > 0)
                {
                    // Blocks nested in a found template are not templates of their own.
                    template = candidate;
                    if (replyWith >= 0)
                    {
                        break;
                    }

                    index = end;
                }
            }

            return template;
        }

        /// <summary>Reads the balanced {...} block starting at index as a JSON object, or null.</summary>
        private static JObject ReadJsonObjectAt(string text, int index, out int end)
        {
            end = index;
            if (index >= text.Length || text[index] != '{')
            {
                return null;
            }

            int depth = 0;
            bool inString = false;
            for (; end < text.Length; end++)
            {
                char c = text[end];
                if (inString)
                {
                    if (c == '\\')
                    {
                        end++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && --depth == 0)
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<JObject>(text.Substring(index, end - index + 1), NoDates);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// "field: value" lines of the non-system messages; a later line wins. A value that is a
        /// JSON string (a line of JSON the app sent) is read as one, so it comes back as it went in.
        /// </summary>
        private static Dictionary<string, string> ReadFields(IReadOnlyList<Turn> turns)
        {
            var fields = new Dictionary<string, string>();
            foreach (Turn turn in turns.Where(t => t.Role != "system"))
            {
                foreach (Match match in FieldLine.Matches(turn.Text))
                {
                    string value = match.Groups[2].Value.Trim();
                    JToken json = value.StartsWith("\"", StringComparison.Ordinal) ? ParseJson(value) : null;
                    fields[NormalizeName(match.Groups[1].Value)] = json?.Type == JTokenType.String ? (string)json : value.Trim('"');
                }
            }

            return fields;
        }

        private static JObject Fill(JObject template, Dictionary<string, string> fields, string derived)
        {
            var result = new JObject();
            foreach (JProperty property in template.Properties())
            {
                result[property.Name] = fields.TryGetValue(NormalizeName(property.Name), out string value)
                    ? Convert(value, property.Value)
                    : Default(property.Value, fields, derived);
            }

            return result;
        }

        private static JToken Default(JToken example, Dictionary<string, string> fields, string derived)
        {
            switch (example.Type)
            {
                case JTokenType.String:
                    string text = (string)example;
                    return text.Length == 0 ? derived : Regex.IsMatch(text, @"^\w+(\|\w+)+$") ? text.Split('|')[0] : text;
                case JTokenType.Integer:
                    return 0;
                case JTokenType.Float:
                    return 0.0;
                case JTokenType.Boolean:
                    return false;
                case JTokenType.Array:
                    return new JArray();
                case JTokenType.Object:
                    return Fill((JObject)example, fields, derived);
                default:
                    return JValue.CreateNull();
            }
        }

        private static JToken Convert(string value, JToken example)
        {
            switch (example.Type)
            {
                case JTokenType.String:
                    return value;
                case JTokenType.Integer:
                    return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer) ? integer : 0;
                case JTokenType.Float:
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : 0.0;
                case JTokenType.Boolean:
                    return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
                case JTokenType.Array:
                    return ParseJson(value) as JArray
                        ?? new JArray(value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray());
                default:
                    // Null or object examples: a JSON literal is taken as it is, other text as a string.
                    JToken literal = ParseJson(value);
                    return literal != null && (example.Type != JTokenType.Object || literal.Type == JTokenType.Object)
                        ? literal
                        : (JToken)value;
            }
        }

        private static JToken ParseJson(string value)
        {
            try
            {
                return JsonConvert.DeserializeObject<JToken>(value, NoDates);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Works out the first arithmetic expression (+ - * / with spaces around) in the text.</summary>
        private static string Calculate(string text)
        {
            Match match = Expression.Match(text ?? string.Empty);
            if (!match.Success)
            {
                return null;
            }

            string[] tokens = Regex.Split(match.Value.Trim(), @"\s+");
            var terms = new List<decimal> { decimal.Parse(tokens[0], CultureInfo.InvariantCulture) };
            for (int index = 1; index + 1 < tokens.Length; index += 2)
            {
                decimal operand = decimal.Parse(tokens[index + 1], CultureInfo.InvariantCulture);
                switch (tokens[index])
                {
                    case "+":
                        terms.Add(operand);
                        break;
                    case "-":
                        terms.Add(-operand);
                        break;
                    case "/":
                        if (operand == 0)
                        {
                            return null;
                        }

                        terms[terms.Count - 1] /= operand;
                        break;
                    default:
                        terms[terms.Count - 1] *= operand;
                        break;
                }
            }

            return terms.Sum().ToString("0.############", CultureInfo.InvariantCulture);
        }

        private static string DeriveText(string userText)
        {
            string summary = Summarize(userText, 200);
            if (summary.Length == 0)
            {
                return "No question was given.";
            }

            int words = userText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            return "You wrote " + words + (words == 1 ? " word" : " words") + ": \"" + summary + "\"";
        }

        private static string Summarize(string text, int maxLength)
        {
            string collapsed = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
            return collapsed.Length <= maxLength ? collapsed : collapsed.Substring(0, maxLength - 3) + "...";
        }

        private static string StripVisiblePrefix(string text)
        {
            const string Prefix = "Visible user message:";
            string trimmed = (text ?? string.Empty).Trim();
            return trimmed.StartsWith(Prefix, StringComparison.Ordinal) ? trimmed.Substring(Prefix.Length).Trim() : trimmed;
        }

        private static string NormalizeName(string name)
        {
            return new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        private static void AddIfText(List<Turn> turns, string role, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                turns.Add(new Turn(role, text.Trim()));
            }
        }
    }
}
