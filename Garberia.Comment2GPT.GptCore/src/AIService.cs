/*
 * Sends the extension's requests to OpenAI or Azure OpenAI and streams the answer back piece by
 * piece. GetInstance builds provider options from credentials read through Credentials.Get and
 * keeps one cached service, which it replaces whenever the platform, the model or any credential
 * changes. ProcessRequestAsync turns the request's action into chat messages, sends one streamed
 * chat completion and yields each piece either as result text or as error text.
 * GetCompletionPrompt assembles the single message that insert and complete actions send.
 */
using Garberia.UnityCodeAssist.ProjectData;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenAI;
using OpenAI.Managers;
using OpenAI.ObjectModels.RequestModels;

namespace Garberia.Comment2GPT.GptCore
{
    /// <summary>
    /// The service for OpenAI and Azure OpenAI; it sits beside GeminiAiService and answers the same
    /// actions, every one through a streamed chat completion.
    /// </summary>
    public class AIService : IAiService
    {
        public const string DefaultModel = "gpt-4o-mini";

        readonly Platform _platform;
        readonly string _model;
        readonly OpenAiOptions _options;
        readonly OpenAIService _openAiService;

        /// <summary>
        /// Shared by all callers; GetInstance replaces it rather than changing it.
        /// </summary>
        static AIService _instance;

        public static AIService GetInstance(RequestParams requestParams)
        {
            var s = VSSettings.Instance;
            OpenAiOptions options;
            // Only these two platforms are handled; any other throws before a service is built.
            if (requestParams.Platform == Platform.OpenAI)
                options = new OpenAiOptions
                {
                    ProviderType = ProviderType.OpenAi,
                    ApiKey = Credentials.Get(s.GptOpenAIApiKey, "OPENAI_API_KEY", ".openai"),
                    Organization = Credentials.Get(s.GptOpenAIOrganization, "OPENAI_ORGANIZATION", ".openai"),
                };
            else if (requestParams.Platform == Platform.AzureOpenAI)
                options = new OpenAiOptions
                {
                    ProviderType = ProviderType.Azure,
                    ApiKey = Credentials.Get(s.GptAzureApiKey, "AZURE_APIKEY", ".azure"),
                    DeploymentId = Credentials.Get(s.GptAzureDeploymentId, "AZURE_DEPLOYMENT_ID", ".azure"),
                    ResourceName = Credentials.Get(s.GptAzureResourceName, "AZURE_RESOURCE_NAME", ".azure"),
                };
            else
                throw new Exception("Invalid Platform type");

            // A missing key fails here, before any client is created or cached.
            if (string.IsNullOrEmpty(options.ApiKey))
                throw new ApiKeyNullException();

            // As with Gemini, a new instance is made whenever the platform, model or a credential
            // differs from the cached one.
            if (_instance == null || !_instance.Equals(requestParams.Platform, requestParams.Model, options))
                _instance = new AIService(requestParams.Platform, requestParams.Model, options);

            return _instance;
        }

        bool Equals(Platform platform, string model, OpenAiOptions options)
        {
            // The options are compared field by field because each call builds a new options
            // object, so comparing the references would never match.
            return _platform == platform
                && _model == model
                && _options.ApiKey == options.ApiKey
                && _options.Organization == options.Organization
                && _options.DeploymentId == options.DeploymentId
                && _options.ResourceName == options.ResourceName;
        }

        private AIService(Platform platform, string model, OpenAiOptions options)
        {
            _platform = platform;
            _model = model;
            _options = options;
            // The client is built once per instance, from these options.
            _openAiService = new OpenAIService(options);
        }

        public async IAsyncEnumerable<(string? result, string? error)> ProcessRequestAsync(RequestParams request, FormattingParams formattingParams, string[]? customPrompt, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            IList<ChatMessage> messages;
            switch (request.Action)
            {
                case RequestAction.Insert:
                case RequestAction.Complete:
                    Log.Information("Requesting completion");
                    // Insert and complete send one user message that holds the whole built prompt.
                    messages = [ChatMessage.FromUser(GetCompletionPrompt(request, formattingParams, customPrompt))];
                    break;
                case RequestAction.Chat:
                    Log.Information("Requesting chat");
                    if (request.ChatMessages == null)
                        throw new ArgumentNullException(nameof(request.ChatMessages));
                    // The leading and trailing lists are optional and wrap the conversation in
                    // that order; for example, one leading message, three chat messages and no
                    // trailing list give four messages.
                    messages = (request.LeadingChatMessages ?? []).Concat(request.ChatMessages).Concat(request.TrailingChatMessages ?? []).ToList();
                    break;
                case RequestAction.CustomPrompt:
                case RequestAction.Edit:
                    Log.Information("Requesting editing");
                    if (request.ChatMessages != null)
                        throw new ArgumentException("requestParams.ChatMessages");
                    if (string.IsNullOrEmpty(request.Input))
                        throw new ArgumentException("requestParams.Input");
                    // The input goes first and the instruction second, as two user messages; a set
                    // InstructionMessage is placed before both as a system message.
                    messages = [ChatMessage.FromUser(request.Input), ChatMessage.FromUser($"{request.InstructionPrefix} {request.Prompt} {request.InstructionSuffix}")];
                    if (request.InstructionMessage != null)
                        messages.Insert(0, ChatMessage.FromSystem(request.InstructionMessage));
                    break;
                default:
                    Log.Error("Invalid action type {Action} at {Location}", request.Action, nameof(ProcessRequestAsync));
                    // An unknown action ends the stream without yielding anything.
                    yield break;
            }

            // Only a chat request whose three message lists are all empty reaches this point with
            // no messages.
            if (messages.Count == 0)
                yield break; // no request

            // A stop list is sent only when it has at least one entry; a null or empty list sends
            // none.
            var requestBody = new ChatCompletionCreateRequest
            {
                Messages = messages,
                Model = _model,
                MaxTokens = request.MaxTokens,
                Temperature = request.Temperature,
                TopP = request.TopP,
                StopAsList = request.StopSequence?.Any() == true ? request.StopSequence : null,
            };
            Log.Debug("ChatCompletionCreateRequest: {@ChatCompletionCreateRequest}", requestBody);

            await foreach (var response in _openAiService.CreateCompletionAsStream(requestBody, cancellationToken))
            {
                // Cancellation between pieces surfaces as TaskCanceledException rather than as a
                // quiet end of the stream.
                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();

                if (response.Successful)
                {
                    // Each successful piece yields the new text of the first choice, which can be
                    // null.
                    yield return (response.Choices.FirstOrDefault()?.Delta?.Content, null);
                }
                else
                {
                    Log.Error("ChatCompletionError {@Error} at {Location}", response.Error, nameof(ProcessRequestAsync));
                    // An error piece is yielded as text instead of thrown, and the stream goes on
                    // with any later pieces.
                    yield return (null, response.Error?.Message ?? "Unknown chat completion error");
                }
            }

            // Logged only when the stream has run to its end.
            Log.Information("Performed {Action}", request.Action);
        }

        /// <summary>
        /// The same order as GeminiAiService's completion: custom prompt lines or PromptPrefix,
        /// LeadingText, Prompt, then PromptSuffix, each prompt line as a comment.
        /// </summary>
        static string GetCompletionPrompt(RequestParams request, FormattingParams f, string[]? customPrompt)
        {
            // Wraps text as one comment line; for example, with four spaces of leading whitespace,
            // "// " as the leading comment, no trailing comment and a newline as the break, sort
            // list becomes four spaces, "// sort list" and a newline.
            string Commented(string text) => f.LeadingWhitespace + f.LeadingComment + text + f.TrailingComment + f.LineBreak;

            var prompt = string.Empty;
            // Custom prompt lines take the place of PromptPrefix, which is used only when no
            // custom prompt is given.
            if (customPrompt != null)
                prompt = string.Concat(customPrompt.Select(Commented));
            else if (!string.IsNullOrEmpty(request.PromptPrefix))
                prompt = Commented(request.PromptPrefix);
            // LeadingText is added as it stands, not as a comment, followed by the line break.
            if (!string.IsNullOrEmpty(request.LeadingText))
                prompt += request.LeadingText + f.LineBreak;
            if (!string.IsNullOrEmpty(request.Prompt))
                prompt += Commented(request.Prompt);
            if (!string.IsNullOrEmpty(request.PromptSuffix))
                prompt += Commented(request.PromptSuffix);
            return prompt;
        }
    }
}
