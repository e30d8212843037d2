// Stand-in for the LLM provider servers, which are not reachable here: one HTTP server on 127.0.0.1
// serving the routes and payload shapes the app's provider clients send and read.
//   POST /v1/responses                    OpenAI Responses API (JSON, or SSE when "stream": true)
//   POST /v1/messages                     Anthropic Messages API
//   POST /v1beta/models/{model}:generateContent   Gemini (text, or a transcript for audio parts)
//   POST /upload/v1beta/files             Gemini Files API, resumable upload (start, then upload+finalize)
//   POST .../compatible-mode/v1/responses Qwen (DashScope) Responses API
//   POST .../compatible-mode/v1/chat/completions  Qwen chat completions (a transcript for input_audio)
//   POST /v1/audio/transcriptions         OpenAI speech-to-text (multipart)
// Answers come from RuleModel; speech is transcribed by Debian's pocketsphinx. Token usage is
// reported from the sizes of the request and the answer (4 characters a token).
// Usage: mono ProviderServer.exe [--port N] [--refuse-key KEY]... [--ignore-stdin]
//   PROVIDER_SERVER_PORT: port when --port is not given (0 or unset: a free port).
//   PROVIDER_SERVER_REFUSED_KEYS: comma-separated API keys answered with the provider's 401 error.
// Prints "Listening on http://127.0.0.1:<port>/"; exits when stdin closes (unless --ignore-stdin)
// or on SIGINT/SIGTERM.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProviderServer
{
    internal static class Program
    {
        private static readonly HashSet<string> RefusedKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, UploadedFile> Files = new ConcurrentDictionary<string, UploadedFile>();
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private static readonly JsonSerializerSettings NoDates = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private static volatile bool stopping;

        private static int Main(string[] args)
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("PROVIDER_SERVER_PORT"), out int envPort) ? envPort : 0;
            bool ignoreStdin = false;
            foreach (string key in (Environment.GetEnvironmentVariable("PROVIDER_SERVER_REFUSED_KEYS") ?? string.Empty).Split(','))
            {
                AddRefusedKey(key);
            }

            for (int index = 0; index < args.Length; index++)
            {
                if (args[index] == "--port" && index + 1 < args.Length)
                {
                    port = int.Parse(args[++index]);
                }
                else if (args[index] == "--refuse-key" && index + 1 < args.Length)
                {
                    AddRefusedKey(args[++index]);
                }
                else if (args[index] == "--ignore-stdin")
                {
                    ignoreStdin = true;
                }
                else
                {
                    Console.Error.WriteLine("Usage: ProviderServer.exe [--port N] [--refuse-key KEY]... [--ignore-stdin]");
                    return 2;
                }
            }

            port = port > 0 ? port : FindFreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
            Console.Out.Flush();

            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopping = true;
                listener.Close();
            };
            if (!ignoreStdin)
            {
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }

                    stopping = true;
                    listener.Close();
                }) { IsBackground = true }.Start();
            }

            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (stopping)
                {
                    return 0;
                }

                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        private static void AddRefusedKey(string key)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                RefusedKeys.Add(key.Trim());
            }
        }

        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string provider = path.Contains("compatible-mode") ? "qwen"
                : path.StartsWith("/v1beta/", StringComparison.Ordinal) || path.StartsWith("/upload/", StringComparison.Ordinal) ? "gemini"
                : path.EndsWith("/v1/messages", StringComparison.Ordinal) ? "anthropic"
                : "openai";
            try
            {
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }

                // Only POST is served. The real services also answer GET requests, such as listing
                // models or reading a file's metadata, and those come back 404 here.
                if (request.HttpMethod != "POST")
                {
                    SendJson(context, 404, ErrorBody(provider, 404, "Unknown route " + request.HttpMethod + " " + path + "."));
                }
                else if (path.StartsWith("/upload/", StringComparison.Ordinal) && request.QueryString["upload_id"] != null)
                {
                    // The upload step is chosen only by whether upload_id is present. The
                    // X-Goog-Upload-Command header that the Files API reads ("start", "upload",
                    // "upload, finalize") is not looked at, so bytes cannot be sent in several
                    // chunks.
                    FinishUpload(context, request.QueryString["upload_id"], body);
                }
                else if (!IsAcceptedKey(request))
                {
                    SendJson(context, 401, ErrorBody(provider, 401, null, ReadApiKey(request)));
                }
                else if (path.StartsWith("/upload/", StringComparison.Ordinal))
                {
                    StartUpload(context, body);
                }
                else if (path.EndsWith("/v1/audio/transcriptions", StringComparison.Ordinal))
                {
                    TranscribeMultipart(context, body);
                }
                else
                {
                    JObject root = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(body), NoDates) ?? new JObject();
                    if (path.EndsWith("/v1/responses", StringComparison.Ordinal))
                    {
                        AnswerResponses(context, root, body.Length);
                    }
                    else if (path.EndsWith("/v1/messages", StringComparison.Ordinal))
                    {
                        AnswerMessages(context, root, body.Length);
                    }
                    else if (path.EndsWith(":generateContent", StringComparison.Ordinal))
                    {
                        // Only :generateContent is served; a :streamGenerateContent request falls
                        // through to the 404 below.
                        AnswerGenerateContent(context, root, body.Length, path);
                    }
                    else if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
                    {
                        AnswerChatCompletions(context, root, body.Length);
                    }
                    else
                    {
                        SendJson(context, 404, ErrorBody(provider, 404, "Unknown route POST " + path + "."));
                    }
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                try
                {
                    int status = exception is JsonException ? 400 : 500;
                    SendJson(context, status, ErrorBody(provider, status, exception.Message));
                }
                catch (Exception)
                {
                    // The response may already be partly sent.
                }
            }

            Console.Error.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + context.Response.StatusCode);
        }

        private static string ReadApiKey(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return authorization.Substring(7).Trim();
            }

            return request.Headers["x-api-key"] ?? request.Headers["x-goog-api-key"] ?? request.QueryString["key"];
        }

        private static bool IsAcceptedKey(HttpListenerRequest request)
        {
            string key = ReadApiKey(request);
            // Any non-blank key is accepted unless it was refused on the command line or in
            // PROVIDER_SERVER_REFUSED_KEYS, whereas the real services accept only keys they
            // issued.
            return !string.IsNullOrWhiteSpace(key) && !RefusedKeys.Contains(key.Trim());
        }

        /// <summary>The error body each provider sends; for 401, its invalid-key error.</summary>
        private static JObject ErrorBody(string provider, int status, string message, string apiKey = null)
        {
            if (status == 401)
            {
                string shown = string.IsNullOrEmpty(apiKey) ? string.Empty : apiKey.Length <= 8 ? "****" : apiKey.Substring(0, 3) + "****" + apiKey.Substring(apiKey.Length - 4);
                switch (provider)
                {
                    case "anthropic":
                        return JObject.FromObject(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } });
                    case "gemini":
                        // Gemini itself answers an invalid key with HTTP 400 and status
                        // INVALID_ARGUMENT, not with 401 and UNAUTHENTICATED as this stub does.
                        return JObject.FromObject(new { error = new { code = 401, message = "API key not valid. Please pass a valid API key.", status = "UNAUTHENTICATED" } });
                    case "qwen":
                        return JObject.FromObject(new { error = new { message = "Incorrect API key provided. ", type = "invalid_request_error", param = (string)null, code = "invalid_api_key" }, request_id = Guid.NewGuid().ToString() });
                    default:
                        return JObject.FromObject(new { error = new { message = "Incorrect API key provided: " + shown + ".", type = "invalid_request_error", param = (string)null, code = "invalid_api_key" } });
                }
            }

            // Every status other than 404 gets a server-side error type here, so a 400 from
            // unreadable JSON comes out as api_error, INTERNAL or server_error. The services label
            // a bad request invalid_request_error (Anthropic, OpenAI) or INVALID_ARGUMENT
            // (Gemini).
            switch (provider)
            {
                case "anthropic":
                    return JObject.FromObject(new { type = "error", error = new { type = status == 404 ? "not_found_error" : "api_error", message } });
                case "gemini":
                    return JObject.FromObject(new { error = new { code = status, message, status = status == 404 ? "NOT_FOUND" : "INTERNAL" } });
                default:
                    return JObject.FromObject(new { error = new { message, type = status == 404 ? "invalid_request_error" : "server_error", param = (string)null, code = (string)null } });
            }
        }

        /// <summary>OpenAI and Qwen Responses API: "instructions" and an "input" string or message list.</summary>
        private static void AnswerResponses(HttpListenerContext context, JObject root, int requestSize)
        {
            var turns = new List<Turn>();
            // Tools, tool_choice, previous_response_id and sampling settings are not read. The
            // output is therefore always a single text message built only from this request's
            // turns, and never a function_call item or a continuation of a stored response.
            AddTurn(turns, "system", root["instructions"]);
            if (root["input"] is JArray items)
            {
                foreach (JToken item in items)
                {
                    if ((string)item["type"] == "function_call_output")
                    {
                        AddTurn(turns, "developer", item["output"]);
                    }
                    else
                    {
                        AddTurn(turns, (string)item["role"] ?? "user", item["content"]);
                    }
                }
            }
            else
            {
                AddTurn(turns, "user", root["input"]);
            }

            string model = (string)root["model"];
            string text = RuleModel.Answer(RuleModel.Normalize(turns));
            string responseId = "resp_" + Guid.NewGuid().ToString("N");
            string messageId = "msg_" + Guid.NewGuid().ToString("N");
            JObject message = ResponsesMessage(messageId, "completed", text);
            JObject completed = ResponsesObject(responseId, model, "completed", new JArray(message), requestSize, text);
            if ((bool?)root["stream"] != true)
            {
                SendJson(context, 200, completed);
                return;
            }

            // The event sequence of the streaming API; the text goes out word by word.
            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            int sequence = 0;
            Action<string, JObject> send = (type, data) =>
            {
                data.AddFirst(new JProperty("sequence_number", sequence++));
                data.AddFirst(new JProperty("type", type));
                byte[] bytes = Encoding.UTF8.GetBytes("event: " + type + "\ndata: " + data.ToString(Formatting.None) + "\n\n");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Flush();
            };
            var part = new JObject { ["type"] = "output_text", ["text"] = string.Empty, ["annotations"] = new JArray() };
            send("response.created", new JObject { ["response"] = ResponsesObject(responseId, model, "in_progress", new JArray(), 0, null) });
            send("response.in_progress", new JObject { ["response"] = ResponsesObject(responseId, model, "in_progress", new JArray(), 0, null) });
            send("response.output_item.added", new JObject { ["output_index"] = 0, ["item"] = ResponsesMessage(messageId, "in_progress", null) });
            send("response.content_part.added", new JObject { ["item_id"] = messageId, ["output_index"] = 0, ["content_index"] = 0, ["part"] = part });
            foreach (Match word in Regex.Matches(text, @"\s*\S+\s*"))
            {
                send("response.output_text.delta", new JObject { ["item_id"] = messageId, ["output_index"] = 0, ["content_index"] = 0, ["delta"] = word.Value });
            }

            send("response.output_text.done", new JObject { ["item_id"] = messageId, ["output_index"] = 0, ["content_index"] = 0, ["text"] = text });
            send("response.content_part.done", new JObject { ["item_id"] = messageId, ["output_index"] = 0, ["content_index"] = 0, ["part"] = message["content"][0] });
            send("response.output_item.done", new JObject { ["output_index"] = 0, ["item"] = message });
            send("response.completed", new JObject { ["response"] = completed });
            context.Response.Close();
        }

        private static JObject ResponsesMessage(string id, string status, string text)
        {
            return new JObject
            {
                ["id"] = id,
                ["type"] = "message",
                ["status"] = status,
                ["role"] = "assistant",
                ["content"] = text == null
                    ? new JArray()
                    : new JArray(new JObject { ["type"] = "output_text", ["text"] = text, ["annotations"] = new JArray() })
            };
        }

        private static JObject ResponsesObject(string id, string model, string status, JArray output, int requestSize, string text)
        {
            return new JObject
            {
                ["id"] = id,
                ["object"] = "response",
                ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["status"] = status,
                ["model"] = model,
                ["output"] = output,
                ["usage"] = text == null ? null : JObject.FromObject(new { input_tokens = Tokens(requestSize), output_tokens = Tokens(text.Length), total_tokens = Tokens(requestSize) + Tokens(text.Length) })
            };
        }

        /// <summary>Anthropic Messages API: "system" and "messages" with string or block content.</summary>
        private static void AnswerMessages(HttpListenerContext context, JObject root, int requestSize)
        {
            var turns = new List<Turn>();
            // max_tokens, which the Messages API requires, is not checked. A request with
            // "stream": true still gets one JSON body here instead of the API's server-sent
            // events. Tools are not read either, so content is always a single text block.
            AddTurn(turns, "system", root["system"]);
            foreach (JToken message in root["messages"] as JArray ?? new JArray())
            {
                AddTurn(turns, (string)message["role"], message["content"]);
            }

            string text = RuleModel.Answer(RuleModel.Normalize(turns));
            SendJson(context, 200, JObject.FromObject(new
            {
                id = "msg_" + Guid.NewGuid().ToString("N"),
                type = "message",
                role = "assistant",
                model = (string)root["model"],
                content = new[] { new { type = "text", text } },
                stop_reason = "end_turn",
                stop_sequence = (string)null,
                usage = new { input_tokens = Tokens(requestSize), output_tokens = Tokens(text.Length) }
            }));
        }

        /// <summary>Gemini generateContent: a transcript when a part holds audio, else the rule model's answer.</summary>
        private static void AnswerGenerateContent(HttpListenerContext context, JObject root, int requestSize, string path)
        {
            int modelStart = path.IndexOf("/models/", StringComparison.Ordinal) + "/models/".Length;
            string model = Uri.UnescapeDataString(path.Substring(modelStart, path.LastIndexOf(':') - modelStart));
            // Any inline_data or file_data is taken as audio whatever its MIME type, and the reply
            // is its transcript alone, with the prompt text unread. Gemini reads the whole request
            // and takes images and documents as well.
            byte[] audio = FindAudio(root);
            string text;
            if (audio != null)
            {
                text = Transcribe(audio);
            }
            else
            {
                var turns = new List<Turn>();
                AddTurn(turns, "system", (root["systemInstruction"] ?? root["system_instruction"])?["parts"]);
                foreach (JToken content in root["contents"] as JArray ?? new JArray())
                {
                    AddTurn(turns, (string)content["role"] == "model" ? "assistant" : "user", content["parts"]);
                }

                text = RuleModel.Answer(RuleModel.Normalize(turns));
            }

            SendJson(context, 200, JObject.FromObject(new
            {
                candidates = new[] { new { content = new { parts = new[] { new { text } }, role = "model" }, finishReason = "STOP", index = 0 } },
                usageMetadata = new { promptTokenCount = Tokens(requestSize), candidatesTokenCount = Tokens(text.Length), totalTokenCount = Tokens(requestSize) + Tokens(text.Length) },
                modelVersion = model,
                responseId = Guid.NewGuid().ToString("N")
            }));
        }

        /// <summary>Qwen chat completions: a transcript for input_audio content (ASR models), else text.</summary>
        private static void AnswerChatCompletions(HttpListenerContext context, JObject root, int requestSize)
        {
            // "stream": true is not honoured here: the chat completions API would answer with
            // server-sent chunks, while this stub always sends one JSON body. Tools are not read,
            // so the reply is always plain assistant text.
            byte[] audio = FindAudio(root);
            string text;
            if (audio != null)
            {
                text = Transcribe(audio);
            }
            else
            {
                var turns = new List<Turn>();
                foreach (JToken message in root["messages"] as JArray ?? new JArray())
                {
                    AddTurn(turns, (string)message["role"], message["content"]);
                }

                text = RuleModel.Answer(RuleModel.Normalize(turns));
            }

            SendJson(context, 200, JObject.FromObject(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string)root["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } },
                usage = new { prompt_tokens = Tokens(requestSize), completion_tokens = Tokens(text.Length), total_tokens = Tokens(requestSize) + Tokens(text.Length) }
            }));
        }

        /// <summary>OpenAI /v1/audio/transcriptions: multipart with a "file" part and a "model" field.</summary>
        private static void TranscribeMultipart(HttpListenerContext context, byte[] body)
        {
            string boundary = Regex.Match(context.Request.ContentType ?? string.Empty, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
            var fields = new Dictionary<string, string>();
            byte[] audio = null;
            string[] parts = Latin1.GetString(body).Split(new[] { "--" + boundary }, StringSplitOptions.None);
            foreach (string part in parts.Skip(1))
            {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                {
                    continue;
                }

                string headers = part.Substring(0, headerEnd);
                string content = part.Substring(headerEnd + 4);
                content = content.EndsWith("\r\n", StringComparison.Ordinal) ? content.Substring(0, content.Length - 2) : content;
                string name = Regex.Match(headers, "\\bname=\"?([^\";\r\n]*)").Groups[1].Value;
                if (name == "file")
                {
                    audio = Latin1.GetBytes(content);
                }
                else
                {
                    fields[name] = Encoding.UTF8.GetString(Latin1.GetBytes(content));
                }
            }

            if (audio == null)
            {
                SendJson(context, 400, ErrorBody("openai", 400, "No file part in the request."));
                return;
            }

            string text = Transcribe(audio);
            // Only response_format "text" is told apart. json, verbose_json, srt and vtt all get
            // the JSON body, although the API returns subtitle text for srt and vtt and segments
            // for verbose_json. The model, language and prompt fields are not read.
            if (fields.TryGetValue("response_format", out string format) && format == "text")
            {
                Send(context, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
                return;
            }

            SendJson(context, 200, JObject.FromObject(new
            {
                text,
                usage = new { type = "tokens", input_tokens = Tokens(body.Length), output_tokens = Tokens(text.Length), total_tokens = Tokens(body.Length) + Tokens(text.Length) }
            }));
        }

        /// <summary>Gemini resumable upload, step 1: answers with the URL that takes the bytes.</summary>
        private static void StartUpload(HttpListenerContext context, byte[] body)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            JObject metadata = body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
            Files[id] = new UploadedFile
            {
                DisplayName = (string)(metadata["file"]?["display_name"] ?? metadata["file"]?["displayName"]),
                MimeType = context.Request.Headers["X-Goog-Upload-Header-Content-Type"] ?? "application/octet-stream"
            };
            context.Response.AddHeader("X-Goog-Upload-URL", "http://" + context.Request.Url.Authority + "/upload/v1beta/files?upload_id=" + id + "&upload_protocol=resumable");
            context.Response.AddHeader("X-Goog-Upload-Status", "active");
            Send(context, 200, "text/plain; charset=utf-8", new byte[0]);
        }

        /// <summary>Gemini resumable upload, step 2 ("upload, finalize"): stores the bytes and describes the file.</summary>
        private static void FinishUpload(HttpListenerContext context, string id, byte[] body)
        {
            if (!Files.TryGetValue(id, out UploadedFile file))
            {
                SendJson(context, 404, ErrorBody("gemini", 404, "Unknown upload id."));
                return;
            }

            // Uploaded bytes stay in memory until the process ends, and the file is reported
            // ACTIVE at once. The Files API deletes uploaded files after 48 hours.
            file.Bytes = body;
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            context.Response.AddHeader("X-Goog-Upload-Status", "final");
            SendJson(context, 200, JObject.FromObject(new
            {
                file = new
                {
                    name = "files/" + id,
                    displayName = file.DisplayName,
                    mimeType = file.MimeType,
                    sizeBytes = body.Length.ToString(),
                    createTime = now,
                    updateTime = now,
                    uri = "http://" + context.Request.Url.Authority + "/v1beta/files/" + id,
                    state = "ACTIVE",
                    source = "UPLOADED"
                }
            }));
        }

        /// <summary>Audio in a request: Qwen input_audio or Gemini inline_data (data URI or base64), or a Gemini file_data URI.</summary>
        private static byte[] FindAudio(JObject root)
        {
            string data = (string)(root.SelectToken("$..input_audio.data") ?? root.SelectToken("$..inline_data.data") ?? root.SelectToken("$..inlineData.data"));
            if (data != null)
            {
                return Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1));
            }

            string uri = (string)(root.SelectToken("$..file_data.file_uri") ?? root.SelectToken("$..fileData.fileUri"));
            if (uri == null)
            {
                return null;
            }

            return Files.TryGetValue(uri.Substring(uri.LastIndexOf('/') + 1), out UploadedFile file) && file.Bytes != null
                ? file.Bytes
                : throw new InvalidOperationException("Unknown file " + uri + ".");
        }

        /// <summary>
        /// Runs pocketsphinx on the audio. 16-bit PCM WAV is first made 16 kHz mono, the format its
        /// en-us model reads; other data is handed on as it is.
        /// </summary>
        private static string Transcribe(byte[] audio)
        {
            string folder = Path.Combine(Path.GetTempPath(), "provider-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string wavPath = Path.Combine(folder, "speech.wav");
                File.WriteAllBytes(wavPath, ToSpeechWav(audio) ?? audio);
                if (IsOnPath("pocketsphinx_batch"))
                {
                    // The clip is one utterance, its cepstral mean taken over the whole clip
                    // (pocketsphinx_continuous starts from a preset mean and mishears short clips);
                    // -dither adds the half-bit noise that keeps digital silence from skewing it.
                    string hypPath = Path.Combine(folder, "speech.hyp");
                    File.WriteAllText(Path.Combine(folder, "speech.ctl"), "speech\n");
                    Run("pocketsphinx_batch", "-adcin yes -cepdir \"" + folder + "\" -cepext .wav -ctl \"" + Path.Combine(folder, "speech.ctl")
                        + "\" -hyp \"" + hypPath + "\" -dither yes -seed 1 -logfn /dev/null");
                    // The hypothesis line is the words, then "(speech <score>)".
                    return Regex.Replace(File.ReadAllText(hypPath), @"\(speech -?\d+\)\s*$", string.Empty).Trim();
                }

                if (IsOnPath("pocketsphinx"))
                {
                    // pocketsphinx 5 prints one JSON object per utterance, the text in "t".
                    return string.Join(" ", Run("pocketsphinx", "single \"" + wavPath + "\"")
                        .Select(line => (string)JObject.Parse(line)["t"])).Trim();
                }

                throw new InvalidOperationException("pocketsphinx is not installed (apt-get install pocketsphinx pocketsphinx-en-us).");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static byte[] ToSpeechWav(byte[] data)
        {
            if (data.Length < 44 || Latin1.GetString(data, 0, 4) != "RIFF" || Latin1.GetString(data, 8, 4) != "WAVE")
            {
                return null;
            }

            int channels = 0, rate = 0, bits = 0, dataOffset = -1, frames = 0;
            for (int position = 12; position + 8 <= data.Length;)
            {
                string chunk = Latin1.GetString(data, position, 4);
                int size = BitConverter.ToInt32(data, position + 4);
                if (chunk == "fmt ")
                {
                    channels = BitConverter.ToInt16(data, position + 10);
                    rate = BitConverter.ToInt32(data, position + 12);
                    bits = BitConverter.ToInt16(data, position + 22);
                }
                else if (chunk == "data")
                {
                    dataOffset = position + 8;
                    frames = channels > 0 ? Math.Min(size, data.Length - dataOffset) / (2 * channels) : 0;
                    break;
                }

                position += 8 + size + (size & 1);
            }

            if (dataOffset < 0 || bits != 16 || channels < 1 || rate <= 0 || frames == 0)
            {
                return null;
            }

            Func<int, double> sample = frame => Enumerable.Range(0, channels).Average(c => (double)BitConverter.ToInt16(data, dataOffset + ((frame * channels) + c) * 2));
            int outFrames = (int)((long)frames * 16000 / rate);
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(Latin1.GetBytes("RIFF"));
                writer.Write(36 + outFrames * 2);
                writer.Write(Latin1.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(16000);
                writer.Write(32000);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Latin1.GetBytes("data"));
                writer.Write(outFrames * 2);
                for (int index = 0; index < outFrames; index++)
                {
                    double source = (double)index * rate / 16000;
                    int first = Math.Min((int)source, frames - 1);
                    int second = Math.Min(first + 1, frames - 1);
                    double fraction = source - first;
                    writer.Write((short)Math.Round(sample(first) * (1 - fraction) + sample(second) * fraction));
                }

                writer.Flush();
                return output.ToArray();
            }
        }

        private static bool IsOnPath(string program)
        {
            return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':')
                .Any(folder => folder.Length > 0 && File.Exists(Path.Combine(folder, program)));
        }

        private static List<string> Run(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var lines = new List<string>();
            using (Process process = Process.Start(startInfo))
            {
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        lines.Add(line.Trim());
                    }
                }

                process.WaitForExit();
            }

            return lines;
        }

        /// <summary>Adds a turn from a content value: a string, a list of parts, or a part with "text".</summary>
        private static void AddTurn(List<Turn> turns, string role, JToken content)
        {
            string text = TextOf(content);
            if (!string.IsNullOrWhiteSpace(text))
            {
                turns.Add(new Turn(role == "model" ? "assistant" : role ?? "user", text));
            }
        }

        private static string TextOf(JToken content)
        {
            switch (content?.Type)
            {
                case JTokenType.String:
                    return (string)content;
                case JTokenType.Array:
                    return string.Join("\n", content.Select(TextOf).Where(text => text.Length > 0));
                case JTokenType.Object:
                    return content["text"]?.Type == JTokenType.String ? (string)content["text"] : string.Empty;
                default:
                    return string.Empty;
            }
        }

        private static int Tokens(int characters)
        {
            return (characters + 3) / 4;
        }

        private static void SendJson(HttpListenerContext context, int status, JObject body)
        {
            Send(context, status, "application/json", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] bytes)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private sealed class UploadedFile
        {
            public string DisplayName { get; set; }

            public string MimeType { get; set; }

            public byte[] Bytes { get; set; }
        }
    }
}
