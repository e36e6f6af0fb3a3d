/*
 * Streams Gemini text generation from Google AI or Vertex AI behind the IAiService interface.
 * GetInstance picks the platform and, if enabled, replaces an unsupported model with the action's
 * default. It then reuses one static cached service until the platform, model or any credential
 * changes. ProcessRequestAsync sends insert and complete actions to a single comment-formatted
 * prompt, chat to a supplied message list, and edit or custom-prompt actions to an input plus
 * instruction pair. Chat and edit turn OpenAI-style messages into role-tagged entries that
 * ChatSession_SendMessageStream sends as one request. Each stream yields (text, null) for a normal
 * chunk and (null, message) when the chunk carries prompt feedback.
 */
using Garberia.UnityCodeAssist.ProjectData;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.ObjectModels;
using OpenAI.ObjectModels.RequestModels;
using ChatMessage = OpenAI.ObjectModels.RequestModels.ChatMessage;
using System.Diagnostics.CodeAnalysis;
using Mscc.GenerativeAI;
using CustomTool = Mscc.GenerativeAI.Tool;

namespace Garberia.Comment2GPT.GptCore
{
    public class GeminiAiService : IAiService
    {
        /// <summary>
        /// Private mirror of the outer Platform type; GetInstance translates the request's value
        /// into it, and the constructor chooses the client from it.
        /// </summary>
        enum Platform
        {
            VertexAi,
            GoogleAi,
        }

        readonly Platform _platform;
        readonly string _model;

        readonly string _apiKey;
        readonly string _accessToken;
        readonly string _projectId;
        readonly string _region;

        readonly GenerativeModel _generativeModel;

        /// <summary>
        /// Process-wide cached service returned by GetInstance; a new one replaces it whenever the
        /// Equals check below reports any difference.
        /// </summary>
        static GeminiAiService _instance;

        /// <summary>
        /// Throws ApiKeyNullException when no default authentication exists. This may also rewrite
        /// requestParams.Model, so the caller's object carries the corrected model afterwards.
        /// </summary>
        public static GeminiAiService GetInstance(RequestParams requestParams)
        {
            var authentication = GeminiAuthentication.Default ?? throw new ApiKeyNullException();

            Platform platform;
            // Only GoogleAi and VertexAi are accepted; any other value of the outer enum throws
            // before any credentials are checked.
            if (requestParams.Platform == global::Garberia.Comment2GPT.GptCore.Platform.GoogleAi)
                platform = Platform.GoogleAi;
            else if (requestParams.Platform == global::Garberia.Comment2GPT.GptCore.Platform.VertexAi)
                platform = Platform.VertexAi;
            else
                throw new Exception("Invalid Platform type");

            // A Vertex request falls back to Google AI when only an API key is present, e.g. key
            // set and token null or empty. With neither key nor token, the platform stays Vertex
            // AI.
            if (!string.IsNullOrEmpty(authentication.ApiKey) && string.IsNullOrEmpty(authentication.AccessToken) && platform == Platform.VertexAi)
            {
                Log.Information("Auto switching to Google AI since access token is not specified");
                platform = Platform.GoogleAi;
            }

            if (VSSettings.Instance.GptAutoCorrectModel)
            {
                // When the requested model is not in the predefined list for this action, the
                // action's default model replaces it; with auto-correct off, any model string
                // passes through unchanged.
                var supportedPredefinedModels = GeminiPredefinedModels.GetModelList(requestParams.Action);

                if (!supportedPredefinedModels.Contains(requestParams.Model))
                {
                    var defaultModel = GeminiPredefinedModels.GetDefaultModel(requestParams.Action);
                    Log.Information("Request model has been corrected to {NewModel} from {OldModel}", defaultModel, requestParams.Model);

                    requestParams.Model = defaultModel;
                }
            }

            // The comparison uses the possibly corrected model. A later request whose model is
            // corrected to the same default therefore reuses the cached instance instead of
            // building a new client.
            if (_instance == null || !_instance.Equals(platform, requestParams.Model, authentication))
                _instance = new GeminiAiService(platform, requestParams.Model, authentication);

            return _instance;
        }

        /// <summary>
        /// A private overload, not an override of object.Equals, comparing all six stored values
        /// with ordinal string equality; a change in any one forces a rebuild.
        /// </summary>
        bool Equals(Platform platform, string model, GeminiAuthentication authentication)
        {
            return _platform == platform
                && _model == model
                && _apiKey == authentication.ApiKey
                && _accessToken == authentication.AccessToken
                && _projectId == authentication.ProjectId
                && _region == authentication.Region;
        }

        private GeminiAiService(Platform platform, string model, GeminiAuthentication authentication)
        {
            _platform = platform;
            _model = model;

            _apiKey = authentication.ApiKey;
            _accessToken = authentication.AccessToken;
            _projectId = authentication.ProjectId;
            _region = authentication.Region;

            // Google AI is built from the API key and access token. Vertex AI is built from
            // project and region, with the access token assigned to the model afterwards.
            if (platform == Platform.GoogleAi)
            {
                var googleAi = new GoogleAI(_apiKey, _accessToken);
                _generativeModel = googleAi.GenerativeModel(model: model);
            }
            else if (platform == Platform.VertexAi)
            {
                var vertexAi = new VertexAI(_projectId, _region);
                _generativeModel = vertexAi.GenerativeModel(model: model);
                _generativeModel.AccessToken = _accessToken;
            }
            else
                throw new Exception("Invalid Platform type");
        }

        /// <summary>
        /// Insert and Complete share one path, and CustomPrompt and Edit share another;
        /// formattingParams and customPrompt are used only by the insert/complete path. An unknown
        /// action is logged and yields nothing.
        /// </summary>
        public async IAsyncEnumerable<(string? result, string? error)> ProcessRequestAsync(RequestParams request, FormattingParams formattingParams, string[]? customPrompt, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            switch (request.Action)
            {
                case RequestAction.Insert:
                    {
                        Log.Information("Requesting insertion");

                        await foreach (var output in CompleteStreamAsync(request, formattingParams, customPrompt, cancellationToken))
                            yield return output;

                        Log.Information("Performed insertion");
                    }
                    break;
                case RequestAction.Complete:
                    {
                        Log.Information("Requesting completion");

                        await foreach (var output in CompleteStreamAsync(request, formattingParams, customPrompt, cancellationToken))
                            yield return output;

                        Log.Information("Performed completion");
                    }
                    break;
                case RequestAction.Chat:
                    {
                        Log.Information("Requesting chat");
                        await foreach (var output in ChatStreamAsync(request, cancellationToken))
                            yield return output;

                        Log.Information("Performed chat");
                    }
                    break;
                case RequestAction.CustomPrompt:
                case RequestAction.Edit:
                    {
                        Log.Information("Requesting editing");
                        await foreach (var output in EditStreamAsync(request, cancellationToken))
                            yield return output;

                        Log.Information("Performed editing");
                    }
                    break;
                default:
                    {
                        Log.Error("Invalid action type {Action} at {Location}", request.Action, nameof(ProcessRequestAsync));
                        yield break;
                    }
            }
        }

        #region GoogleAI/VertexAI API

        /// <summary>
        /// Builds one plain-text prompt with each instruction line wrapped as a comment. For
        /// example, whitespace "    ", LeadingComment "// ", TrailingComment "", LineBreak "\n",
        /// prefix "P", LeadingText "code" and Prompt "Q" give "    // P\ncode\n    // Q\n".
        /// </summary>
        public async IAsyncEnumerable<(string? result, string? error)> CompleteStreamAsync(RequestParams requestParams, FormattingParams formattingParams, string[]? customPrompt, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var leadingWhitespace = formattingParams.LeadingWhitespace;

            var prompt = string.Empty;
            // A non-null customPrompt replaces PromptPrefix entirely, one wrapped line per
            // element; an empty array contributes nothing, and the prefix is still skipped.
            if (customPrompt == null)
            {
                if (!string.IsNullOrEmpty(requestParams.PromptPrefix))
                    prompt += leadingWhitespace + formattingParams.LeadingComment + requestParams.PromptPrefix + formattingParams.TrailingComment + formattingParams.LineBreak;
            }
            else
            {
                foreach (var cp in customPrompt)
                {
                    prompt += leadingWhitespace + formattingParams.LeadingComment + cp + formattingParams.TrailingComment + formattingParams.LineBreak;
                }
            }

            // LeadingText is added as-is, without indentation or comment markers, so existing code
            // stays verbatim between the instruction lines.
            if (!string.IsNullOrEmpty(requestParams.LeadingText))
                prompt += requestParams.LeadingText + formattingParams.LineBreak;

            if (!string.IsNullOrEmpty(requestParams.Prompt))
                prompt += leadingWhitespace + formattingParams.LeadingComment + requestParams.Prompt + formattingParams.TrailingComment + formattingParams.LineBreak;

            if (!string.IsNullOrEmpty(requestParams.PromptSuffix))
                prompt += leadingWhitespace + formattingParams.LeadingComment + requestParams.PromptSuffix + formattingParams.TrailingComment + formattingParams.LineBreak;

            var generationConfig = new GenerationConfig
            {
                MaxOutputTokens = requestParams.MaxTokens,
                Temperature = requestParams.Temperature,
                TopP = requestParams.TopP,
            };

            // Stop sequences are set only when at least one is given; null or empty leaves the
            // generation default.
            if (requestParams.StopSequence?.Any() == true)
                generationConfig.StopSequences = requestParams.StopSequence.ToList();

            var requestBody = new GenerateContentRequest(prompt, generationConfig);

            Log.Debug("CompletionCreateRequest: {@CompletionCreateRequest}", requestBody);

            // Cancellation here throws TaskCanceledException after a chunk arrives, whereas
            // ChatSession_SendMessageStream ends its stream quietly on cancellation.
            await foreach (var gcr in _generativeModel.GenerateContentStream(requestBody, cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();

                // A chunk with no prompt feedback is treated as generated text; any feedback turns
                // that chunk into an error tuple, and later chunks are still read.
                if (gcr.PromptFeedback == null)
                {
                    yield return (gcr.Text, null);
                }
                else
                {
                    if (gcr.PromptFeedback != null)
                        Log.Error("CompletionError {@Error} at {Location}", gcr.PromptFeedback, nameof(CompleteStreamAsync));
                    else
                        Log.Error("Unknown CompletionError at {Location}", nameof(CompleteStreamAsync));

                    // Uses the feedback's block reason message when present, otherwise a fixed
                    // fallback text, so the error slot is never null here.
                    var error = gcr.PromptFeedback?.BlockReasonMessage ?? "Unknown completion error";
                    yield return (null, error);
                }
            }

            Log.Debug("Finished complete stream");
        }

        /// <summary>
        /// Requires ChatMessages to be non-null and sends leading, main and trailing messages in
        /// that order. For example, leading [s], messages [u1, a1] and trailing [u2] give [s, u1,
        /// a1, u2].
        /// </summary>
        private async IAsyncEnumerable<(string? result, string? error)> ChatStreamAsync(RequestParams requestParams, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            if (requestParams.ChatMessages == null)
                throw new ArgumentNullException(nameof(requestParams.ChatMessages));

            IList<ChatMessage> chatMessages = requestParams.ChatMessages;

            // Concat with ToList builds a new list, so the caller's ChatMessages list is not
            // modified by adding the extra messages.
            if (requestParams.LeadingChatMessages != null)
                chatMessages = requestParams.LeadingChatMessages.Concat(chatMessages).ToList();

            if (requestParams.TrailingChatMessages != null)
                chatMessages = chatMessages.Concat(requestParams.TrailingChatMessages).ToList();

            var generationConfig = new GenerationConfig
            {
                MaxOutputTokens = requestParams.MaxTokens,
                Temperature = requestParams.Temperature,
                TopP = requestParams.TopP,
            };

            if (requestParams.StopSequence?.Any() == true)
                generationConfig.StopSequences = requestParams.StopSequence.ToList();

            List<ContentResponse>? history = null;
            // An empty combined list ends the stream without any request or output.
            if (chatMessages != null && chatMessages.Count > 0)
            {
                history = ConvertChatMessages(chatMessages);
            }
            else {
                yield break; // no request
            }
            // The combined conversation goes out as one stateless request; system-role messages
            // become the system instruction rather than turns.
            await foreach (var gcr in ChatSession_SendMessageStream(history, generationConfig, cancellationToken: cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();

                if (gcr.PromptFeedback == null)
                {
                    yield return (gcr.Text, null);
                }
                else
                {
                    if (gcr.PromptFeedback != null)
                        Log.Error("ChatCompletionError {@Error} at {Location}", gcr.PromptFeedback, nameof(ChatStreamAsync));
                    else
                        Log.Error("Unknown ChatCompletionError at {Location}", nameof(ChatStreamAsync));

                    var error = gcr.PromptFeedback?.BlockReasonMessage ?? "Unknown chat completion error";
                    yield return (null, error);
                }
            }

            Log.Debug("Finished chat complete stream");
        }

        /// <summary>
        /// Requires ChatMessages to be null and Input to be non-empty, throwing ArgumentException
        /// otherwise, because the conversation is built here from Input and the instruction.
        /// </summary>
        private async IAsyncEnumerable<(string? result, string? error)> EditStreamAsync(RequestParams requestParams, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            if (requestParams.ChatMessages != null)
                throw new ArgumentException("requestParams.ChatMessages");

            if (requestParams.Input == null || string.IsNullOrEmpty(requestParams.Input))
                throw new ArgumentException("requestParams.Input");

            // Parts are joined by single spaces even when missing. A null prefix and suffix with
            // prompt "Fix" give " Fix ", since interpolating null yields an empty string.
            var instructionText = $"{requestParams.InstructionPrefix} {requestParams.Prompt} {requestParams.InstructionSuffix}";
            List<ChatMessage> chatMessages;
            var instructionMessage = requestParams.InstructionMessage;
            // The optional instruction message goes first as a system message and is later sent as
            // the system instruction. Input and the instruction follow as two separate user turns.
            if (instructionMessage != null)
                chatMessages = [
                    ChatMessage.FromSystem(instructionMessage),
                    ChatMessage.FromUser(requestParams.Input),
                    ChatMessage.FromUser(instructionText)
                ];
            else
                chatMessages = [
                    ChatMessage.FromUser(requestParams.Input),
                    ChatMessage.FromUser(instructionText)
                ];

            var generationConfig = new GenerationConfig
            {
                MaxOutputTokens = requestParams.MaxTokens,
                Temperature = requestParams.Temperature,
                TopP = requestParams.TopP,
            };

            if (requestParams.StopSequence?.Any() == true)
                generationConfig.StopSequences = requestParams.StopSequence.ToList();

            List<ContentResponse>? history = null;
            if (chatMessages != null && chatMessages.Count > 0)
            {
                history = ConvertChatMessages(chatMessages);
            }
            else {
                yield break; // no request
            }

            // Streams the same way as ChatStreamAsync: text chunks are passed through, and chunks
            // with prompt feedback become error tuples.
            await foreach (var gcr in ChatSession_SendMessageStream(history, generationConfig, cancellationToken: cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();

                if (gcr.PromptFeedback == null)
                {
                    yield return (gcr.Text, null);
                }
                else
                {
                    if (gcr.PromptFeedback != null)
                        Log.Error("Edit-ChatCompletionError {@Error} at {Location}", gcr.PromptFeedback, nameof(ChatStreamAsync));
                    else
                        Log.Error("Unknown Edit-ChatCompletionError at {Location}", nameof(ChatStreamAsync));

                    var error = gcr.PromptFeedback?.BlockReasonMessage ?? "Unknown edit-chat completion error";
                    yield return (null, error);
                }
            }

            Log.Debug("Finished edit-chat complete stream");
        }

        /// <summary>
        /// Each streamed response is passed to CheckResponse before the cancellation check.
        /// Cancellation stops enumeration without throwing, leaving callers' own checks to decide
        /// whether to throw.
        /// </summary>
        public async IAsyncEnumerable<GenerateContentResponse> ChatSession_SendMessageStream(
            List<ContentResponse> history,
            GenerationConfig? generationConfig = null,
            List<SafetySetting>? safetySettings = null,
            List<CustomTool>? tools = null,
            ToolConfig? toolConfig = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The whole conversation is sent as one stateless request. Each entry keeps only its
            // text and mapped role; system entries go together as the system instruction.
            var systemTexts = history.Where(x => x.Role == "system").Select(x => x.Text).ToList();
            // The role filter is case-sensitive and relies on the converter emitting lowercase
            // "system". For example, [system "A", system "B", user "C"] becomes SystemInstruction
            // "A\nB" and Contents [user "C"]; with no system entries, SystemInstruction stays
            // null.
            var request = new GenerateContentRequest
            {
                Contents = history.Where(x => x.Role != "system").Select(x => new Content(x.Text) { Role = x.Role }).ToList(),
                SystemInstruction = systemTexts.Count > 0 ? new Content(string.Join("\n", systemTexts)) : null,
                GenerationConfig = generationConfig,
                SafetySettings = safetySettings,
                Tools = tools,
                ToolConfig = toolConfig
            };

            await foreach (var response in _generativeModel.GenerateContentStream(request, cancellationToken))
            {
                response.CheckResponse(true);

                if (cancellationToken.IsCancellationRequested)
                    yield break;

                yield return response;
            }
        }

        #endregion GoogleAI/VertexAI API

        #region Conversion from OpenAI ChatMessage;

        /// <summary>
        /// Produces one entry per message in the same order, so turn order in the request matches
        /// the input list.
        /// </summary>
        static List<ContentResponse> ConvertChatMessages(IList<ChatMessage> messages)
        {
            return [.. messages.Select(m => MapMessageToContentResponse(m)) ];
        }

        /// <summary>
        /// Role names are matched case-insensitively against the OpenAI role constants. User maps
        /// to "user", System to "system", and both Assistant and Tool map to "model". Any other
        /// role string is passed through unchanged.
        /// </summary>
        internal static ContentResponse MapMessageToContentResponse(ChatMessage message)
        {
            // Map OpenAI roles to Google AI roles:
            var role = message.Role;
            if (string.Compare(message.Role, StaticValues.ChatMessageRoles.User, ignoreCase: true) == 0)
            {
                role = "user";
            }
            else if (string.Compare(message.Role, StaticValues.ChatMessageRoles.System, ignoreCase: true) == 0)
            {
                role = "system";  // Sent as the system instruction, not as a turn
            }
            else if (string.Compare(message.Role, StaticValues.ChatMessageRoles.Assistant, ignoreCase: true) == 0)
            {
                role = "model";
            }
            else if (string.Compare(message.Role, StaticValues.ChatMessageRoles.Tool, ignoreCase: true) == 0)
            {
                // Tool messages typically come from the model.
                role = "model";
            }

            // A null message content becomes an empty string, so every entry has non-null text for
            // the request's content parts and the system-instruction join.
            return new ContentResponse(message.Content ?? "", role: role);
        }

        #endregion Conversion from OpenAI ChatMessage;
    }
}
