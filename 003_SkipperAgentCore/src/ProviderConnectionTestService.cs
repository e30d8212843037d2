/*
 * Checks that a language-model provider answers correctly by asking it to add two integers and
 * comparing the first integer in its reply with the true sum. When audio is given, it then checks
 * that a speech-to-text client transcribes that audio and that the transcript holds every expected
 * term. Each public Test overload picks a stored client or takes one from the caller, fills
 * missing operands with random digits, defaults the MIME type and hands everything to RunAsync.
 * RunAsync fills one result object step by step and returns at the first failure. The speech step
 * runs only after the text step passes.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public sealed class ProviderConnectionTestService
    {
        /// <summary>
        /// Finds the first run of digits, with an optional leading minus sign. "The sum is 12."
        /// yields 12 and "-3" yields -3. Only the first match is used, so a reply of "4 + 5 = 9" is
        /// read as 4.
        /// </summary>
        private static readonly Regex IntegerPattern = new Regex("-?\\d+", RegexOptions.Compiled);
        /// <summary>
        /// System.Random is not safe for concurrent calls, so every call to the shared instance
        /// goes through a lock on this object in GetNextDigit.
        /// </summary>
        private static readonly object RandomSync = new object();
        private static readonly Random Random = new Random();
        private readonly OpenAiResponsesClient openAiClient;
        private readonly AnthropicMessagesClient anthropicClient;
        private readonly GeminiGenerateContentClient geminiClient;
        private readonly QwenResponsesClient qwenClient;
        private readonly OpenAiAudioTranscriptionsClient openAiSpeechClient;
        private readonly GeminiSpeechToTextClient geminiSpeechClient;
        private readonly QwenSpeechToTextClient qwenSpeechClient;

        /// <summary>
        /// All seven clients are required. A null argument throws ArgumentNullException, so the
        /// other methods never need to check the stored fields.
        /// </summary>
        public ProviderConnectionTestService(
            OpenAiResponsesClient openAiClient,
            AnthropicMessagesClient anthropicClient,
            GeminiGenerateContentClient geminiClient,
            QwenResponsesClient qwenClient,
            OpenAiAudioTranscriptionsClient openAiSpeechClient,
            GeminiSpeechToTextClient geminiSpeechClient,
            QwenSpeechToTextClient qwenSpeechClient)
        {
            this.openAiClient = openAiClient ?? throw new ArgumentNullException("openAiClient");
            this.anthropicClient = anthropicClient ?? throw new ArgumentNullException("anthropicClient");
            this.geminiClient = geminiClient ?? throw new ArgumentNullException("geminiClient");
            this.qwenClient = qwenClient ?? throw new ArgumentNullException("qwenClient");
            this.openAiSpeechClient = openAiSpeechClient ?? throw new ArgumentNullException("openAiSpeechClient");
            this.geminiSpeechClient = geminiSpeechClient ?? throw new ArgumentNullException("geminiSpeechClient");
            this.qwenSpeechClient = qwenSpeechClient ?? throw new ArgumentNullException("qwenSpeechClient");
        }

        /// <summary>
        /// One JSON transport is shared by the four text clients and by the Gemini and Qwen speech
        /// clients. The OpenAI speech client uses a multipart transport instead, and the Gemini
        /// speech client also gets a file-upload transport.
        /// </summary>
        public static ProviderConnectionTestService CreateDefault()
        {
            IJsonApiTransport transport = new HttpJsonApiTransport();
            return new ProviderConnectionTestService(
                new OpenAiResponsesClient(transport),
                new AnthropicMessagesClient(transport),
                new GeminiGenerateContentClient(transport),
                new QwenResponsesClient(transport),
                new OpenAiAudioTranscriptionsClient(new HttpMultipartApiTransport()),
                new GeminiSpeechToTextClient(transport, new HttpGeminiFileUploadTransport()),
                new QwenSpeechToTextClient(transport));
        }

        public Task<ProviderConnectionTestResult> TestOpenAiAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            // Each GetNextDigit call returns 0 to 9, so the expected sum falls between 0 and 18.
            // The arguments are evaluated left to right, which makes the first call the left
            // operand.
            return this.RunAsync(this.openAiClient, null, apiKey, null, model, null, null, null, null, GetNextDigit(), GetNextDigit(), cancellationToken);
        }

        /// <summary>
        /// Caller-chosen operands make the check repeatable. The sum is computed with plain int
        /// addition in RunAsync.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestOpenAiAsync(string apiKey, string model, int leftOperand, int rightOperand, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.openAiClient, null, apiKey, null, model, null, null, null, null, leftOperand, rightOperand, cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestOpenAiAsync(
            string apiKey,
            string model,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            CancellationToken cancellationToken)
        {
            // The same API key is passed for both text and speech. The MIME type falls back to
            // audio/wav when it is blank.
            return this.RunAsync(
                this.openAiClient,
                this.openAiSpeechClient,
                apiKey,
                apiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                GetNextDigit(),
                GetNextDigit(),
                cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestOpenAiAsync(
            string apiKey,
            string model,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            int leftOperand,
            int rightOperand,
            CancellationToken cancellationToken)
        {
            return this.RunAsync(
                this.openAiClient,
                this.openAiSpeechClient,
                apiKey,
                apiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                leftOperand,
                rightOperand,
                cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestAnthropicAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.anthropicClient, null, apiKey, null, model, null, null, null, null, GetNextDigit(), GetNextDigit(), cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestAnthropicAsync(string apiKey, string model, int leftOperand, int rightOperand, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.anthropicClient, null, apiKey, null, model, null, null, null, null, leftOperand, rightOperand, cancellationToken);
        }

        /// <summary>
        /// There is no Anthropic speech client in this class, so the caller supplies both the
        /// speech client and its key. A null speech client skips the speech step, and a null
        /// speechApiKey falls back to apiKey in RunAsync.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestAnthropicAsync(
            string apiKey,
            string model,
            string speechApiKey,
            ISpeechToTextClient speechClient,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            CancellationToken cancellationToken)
        {
            return this.RunAsync(
                this.anthropicClient,
                speechClient,
                apiKey,
                speechApiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                GetNextDigit(),
                GetNextDigit(),
                cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestGeminiAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.geminiClient, null, apiKey, null, model, null, null, null, null, GetNextDigit(), GetNextDigit(), cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestGeminiAsync(string apiKey, string model, int leftOperand, int rightOperand, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.geminiClient, null, apiKey, null, model, null, null, null, null, leftOperand, rightOperand, cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestGeminiAsync(
            string apiKey,
            string model,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            CancellationToken cancellationToken)
        {
            return this.RunAsync(
                this.geminiClient,
                this.geminiSpeechClient,
                apiKey,
                apiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                GetNextDigit(),
                GetNextDigit(),
                cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestGeminiAsync(
            string apiKey,
            string model,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            int leftOperand,
            int rightOperand,
            CancellationToken cancellationToken)
        {
            return this.RunAsync(
                this.geminiClient,
                this.geminiSpeechClient,
                apiKey,
                apiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                leftOperand,
                rightOperand,
                cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestQwenAsync(string apiKey, string model, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.qwenClient, null, apiKey, null, model, null, null, null, null, GetNextDigit(), GetNextDigit(), cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestQwenAsync(string apiKey, string model, int leftOperand, int rightOperand, CancellationToken cancellationToken)
        {
            return this.RunAsync(this.qwenClient, null, apiKey, null, model, null, null, null, null, leftOperand, rightOperand, cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestQwenAsync(
            string apiKey,
            string model,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            CancellationToken cancellationToken)
        {
            return this.RunAsync(
                this.qwenClient,
                this.qwenSpeechClient,
                apiKey,
                apiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                GetNextDigit(),
                GetNextDigit(),
                cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestQwenAsync(
            string apiKey,
            string model,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            int leftOperand,
            int rightOperand,
            CancellationToken cancellationToken)
        {
            return this.RunAsync(
                this.qwenClient,
                this.qwenSpeechClient,
                apiKey,
                apiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                leftOperand,
                rightOperand,
                cancellationToken);
        }

        /// <summary>
        /// Checks client for null before any Task is created, so the ArgumentNullException is
        /// thrown straight to the caller.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestTextProviderAsync(IProviderTextClient client, string apiKey, string model, CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            return this.RunAsync(client, null, apiKey, null, model, null, null, null, null, GetNextDigit(), GetNextDigit(), cancellationToken);
        }

        public Task<ProviderConnectionTestResult> TestTextProviderAsync(IProviderTextClient client, string apiKey, string model, int leftOperand, int rightOperand, CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            return this.RunAsync(client, null, apiKey, null, model, null, null, null, null, leftOperand, rightOperand, cancellationToken);
        }

        /// <summary>
        /// Works like the Anthropic speech overload but takes any text client. speechClient may be
        /// null, which skips the speech step.
        /// </summary>
        public Task<ProviderConnectionTestResult> TestTextProviderAsync(
            IProviderTextClient client,
            string apiKey,
            string model,
            string speechApiKey,
            ISpeechToTextClient speechClient,
            string speechModel,
            byte[] audioBytes,
            string mimeType,
            string[] expectedTerms,
            CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            return this.RunAsync(
                client,
                speechClient,
                apiKey,
                speechApiKey,
                model,
                speechModel,
                audioBytes,
                CreateSpeechMimeType(mimeType),
                expectedTerms,
                GetNextDigit(),
                GetNextDigit(),
                cancellationToken);
        }

        /// <summary>
        /// The order is fixed: build the prompt, call the text client, map provider failures, parse
        /// and compare the sum, then optionally transcribe and match terms. Each failure sets
        /// FailureKind and returns at once. FailureKind is set to None only at the end.
        /// </summary>
        private async Task<ProviderConnectionTestResult> RunAsync(
            IProviderTextClient client,
            ISpeechToTextClient speechClient,
            string apiKey,
            string speechApiKey,
            string model,
            string speechModel,
            byte[] speechAudioBytes,
            string speechMimeType,
            string[] expectedSpeechTerms,
            int leftOperand,
            int rightOperand,
            CancellationToken cancellationToken)
        {
            // A blank model becomes "unknown-model". request.Model, not the raw argument, is
            // copied into the result.
            ProviderTextRequest request = CreateCalculatorRequest(model, leftOperand, rightOperand);
            ProviderTextResult textResult = await client.GenerateTextAsync(apiKey, request, cancellationToken).ConfigureAwait(false);

            // The operands, expected sum and reply are filled in before any check. This way every
            // early return still reports what was sent and what came back. ProviderReply falls
            // back to ErrorMessage when Text is null.
            var result = new ProviderConnectionTestResult
            {
                Model = request.Model,
                LeftOperand = leftOperand,
                RightOperand = rightOperand,
                ExpectedSum = leftOperand + rightOperand,
                ProviderReply = textResult.Text ?? textResult.ErrorMessage,
                ProviderError = textResult.ProviderError,
            };

            // Only these three provider failures are mapped. Any other value, including None, goes
            // on to parsing.
            switch (textResult.FailureKind)
            {
                case ProviderFailureKind.Unauthorized:
                    result.FailureKind = ProviderConnectionFailureKind.Unauthorized;
                    return result;
                case ProviderFailureKind.RequestFailed:
                    result.FailureKind = ProviderConnectionFailureKind.RequestFailed;
                    return result;
                case ProviderFailureKind.InvalidResponse:
                    result.FailureKind = ProviderConnectionFailureKind.InvalidResponse;
                    return result;
            }

            int actualSum;
            // A reply with no digits, such as "nine", or a number too large for int is reported as
            // InvalidResponse.
            if (!TryExtractInteger(textResult.Text, out actualSum))
            {
                result.FailureKind = ProviderConnectionFailureKind.InvalidResponse;
                return result;
            }

            // ActualSum is stored before the comparison, so an IncorrectSum result shows the
            // number the model gave. For 3 and 4, a reply of "8" sets ActualSum to 8 and
            // FailureKind to IncorrectSum.
            result.ActualSum = actualSum;
            if (actualSum != result.ExpectedSum)
            {
                result.FailureKind = ProviderConnectionFailureKind.IncorrectSum;
                return result;
            }

            // This is set before the speech step, so a later SpeechTestFailed result still shows
            // that the text check passed.
            result.TextValidationSucceeded = true;

            // The speech step runs only when a client and non-empty audio are both present.
            // Otherwise SpeechTestAttempted keeps its default and the run ends as None.
            if (speechClient != null
                && speechAudioBytes != null
                && speechAudioBytes.Length > 0)
            {
                result.SpeechTestAttempted = true;
                SpeechToTextResult speechResult = await speechClient.TranscribeAsync(
                    speechApiKey ?? apiKey,
                    new SpeechToTextRequest
                    {
                        Model = speechModel,
                        FileName = "connection-test.wav",
                        MimeType = speechMimeType,
                        AudioBytes = speechAudioBytes,
                    },
                    cancellationToken).ConfigureAwait(false);

                result.SpeechModel = speechResult.Model;
                result.SpeechProviderReply = speechResult.Text ?? speechResult.ErrorMessage;
                // A speech provider error replaces the text provider's error only when one exists.
                // Otherwise the text error, if any, stays.
                if (speechResult.ProviderError != null)
                {
                    result.ProviderError = speechResult.ProviderError;
                }

                // Both conditions must hold: the call succeeded and every expected term appears in
                // the transcript.
                if (!speechResult.IsSuccess || !ContainsAllExpectedTerms(speechResult.Text, expectedSpeechTerms))
                {
                    result.FailureKind = ProviderConnectionFailureKind.SpeechTestFailed;
                    return result;
                }
            }

            result.FailureKind = ProviderConnectionFailureKind.None;
            return result;
        }

        /// <summary>
        /// These expose the built-in speech clients, which can be passed as speechClient to
        /// TestAnthropicAsync or TestTextProviderAsync.
        /// </summary>
        public ISpeechToTextClient OpenAiSpeechClient
        {
            get { return this.openAiSpeechClient; }
        }

        public ISpeechToTextClient GeminiSpeechClient
        {
            get { return this.geminiSpeechClient; }
        }

        public ISpeechToTextClient QwenSpeechClient
        {
            get { return this.qwenSpeechClient; }
        }

        /// <summary>
        /// Operands 3 and 4 give the user prompt "Add 3 + 4.". InvariantCulture keeps negative
        /// operands in a fixed format. MaxTokens of 32 leaves room for a short numeric answer, and
        /// web search is turned off.
        /// </summary>
        private static ProviderTextRequest CreateCalculatorRequest(string model, int leftOperand, int rightOperand)
        {
            return new ProviderTextRequest
            {
                Model = string.IsNullOrWhiteSpace(model) ? "unknown-model" : model.Trim(),
                SystemPrompt = "You are a calculator. Return only the sum of the provided integers as plain text with no explanation.",
                UserPrompt = string.Format(CultureInfo.InvariantCulture, "Add {0} + {1}.", leftOperand, rightOperand),
                EnableWebSearch = false,
                ReasoningProfile = ReasoningProfilePolicy.GetConnectionTestProfile(),
                MaxTokens = 32,
            };
        }

        private static int GetNextDigit()
        {
            lock (RandomSync)
            {
                // The upper bound is exclusive, so the results are 0 through 9.
                return Random.Next(0, 10);
            }
        }

        private static bool TryExtractInteger(string text, out int value)
        {
            // The out parameter must be assigned on every path, so failures return false with
            // value 0.
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            Match match = IntegerPattern.Match(text);
            if (!match.Success)
            {
                return false;
            }

            // int.TryParse fails on overflow. "99999999999" matches the pattern but returns false
            // here.
            return int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A null or empty term list always passes. Otherwise the transcript must contain each
        /// normalized term as a plain substring. "Hello, World!" becomes "hello world", so the term
        /// "WORLD" matches. Substring matching also lets "cat" match "concatenate".
        /// </summary>
        private static bool ContainsAllExpectedTerms(string transcript, string[] expectedTerms)
        {
            if (expectedTerms == null || expectedTerms.Length == 0)
            {
                return true;
            }

            string normalizedTranscript = NormalizeSpeechText(transcript);
            if (string.IsNullOrWhiteSpace(normalizedTranscript))
            {
                return false;
            }

            foreach (string expectedTerm in expectedTerms)
            {
                string normalizedTerm = NormalizeSpeechText(expectedTerm);
                // A term that normalizes to nothing, such as "?!", is skipped instead of failing
                // the check.
                if (string.IsNullOrWhiteSpace(normalizedTerm))
                {
                    continue;
                }

                if (normalizedTranscript.IndexOf(normalizedTerm, StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lowercases the text and turns each run of characters outside a-z and 0-9 into one space.
        /// "It's 5 o'clock." becomes "it s 5 o clock". Letters outside a-z, such as accented ones,
        /// also become spaces. Blank input returns null.
        /// </summary>
        private static string NormalizeSpeechText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string lower = value.Trim().ToLowerInvariant();
            string punctuationCollapsed = Regex.Replace(lower, "[^a-z0-9]+", " ");
            string spaceCollapsed = Regex.Replace(punctuationCollapsed, "\\s+", " ");
            return spaceCollapsed.Trim();
        }

        private static string CreateSpeechMimeType(string mimeType)
        {
            // A blank MIME type defaults to audio/wav. Any other value is only trimmed.
            return string.IsNullOrWhiteSpace(mimeType) ? "audio/wav" : mimeType.Trim();
        }
    }
}
