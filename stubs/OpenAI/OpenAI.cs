// Stand-in for the OpenAI client library (namespace OpenAI.ObjectModels) and, behind it, the
// model: ChatMessage, the role names, and only the client members AIService calls. The reply is
// computed from the messages' text and streamed in several chunks; messages with no text get an
// error response.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.ObjectModels;
using OpenAI.ObjectModels.RequestModels;
using OpenAI.ObjectModels.ResponseModels;

namespace OpenAI
{
    public enum ProviderType
    {
        OpenAi,
        Azure,
    }

    public class OpenAiOptions
    {
        public ProviderType ProviderType { get; set; }
        public string ApiKey { get; set; }
        public string Organization { get; set; }
        public string ResourceName { get; set; }
        public string DeploymentId { get; set; }
    }
}

namespace OpenAI.Managers
{
    public class OpenAIService
    {
        readonly OpenAiOptions _options;

        public OpenAIService(OpenAiOptions options)
        {
            if (string.IsNullOrEmpty(options.ApiKey))
                throw new ArgumentNullException(nameof(options.ApiKey));
            if (options.ProviderType == ProviderType.Azure && (string.IsNullOrEmpty(options.ResourceName) || string.IsNullOrEmpty(options.DeploymentId)))
                throw new ArgumentException("Azure needs a resource name and a deployment id");
            _options = options;
        }

        public async IAsyncEnumerable<ChatCompletionCreateResponse> CreateCompletionAsStream(ChatCompletionCreateRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var texts = request.Messages.Select(m => m.Content).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            if (texts.Count == 0)
            {
                yield return new ChatCompletionCreateResponse { Error = new Error { Message = "Messages have no content" } };
                yield break;
            }

            var model = _options.ProviderType == ProviderType.Azure ? _options.DeploymentId : request.Model;
            // The library sends the request to the OpenAI or Azure endpoint. This stub builds the
            // reply from the model name, or the deployment id on Azure, and the trimmed message
            // texts. It streams the reply in about three chunks, so a 10-word reply gives chunks
            // of 4, 4 and 2 words.
            var words = ($"[{model}] " + string.Join(" | ", texts.Select(t => t.Trim()))).Split(' ');
            var chunkSize = (int)Math.Ceiling(words.Length / 3.0);
            for (var i = 0; i < words.Length; i += chunkSize)
            {
                await Task.Yield();
                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();
                var end = Math.Min(i + chunkSize, words.Length);
                var text = string.Join(" ", words.Skip(i).Take(end - i)) + (end < words.Length ? " " : "");
                yield return new ChatCompletionCreateResponse { Choices = new List<ChatChoiceResponse> { new ChatChoiceResponse { Delta = new ChatMessage(StaticValues.ChatMessageRoles.Assistant, text) } } };
            }
        }
    }
}

namespace OpenAI.ObjectModels
{
    public static class StaticValues
    {
        public static class ChatMessageRoles
        {
            public const string System = "system";
            public const string User = "user";
            public const string Assistant = "assistant";
            public const string Tool = "tool";
        }
    }
}

namespace OpenAI.ObjectModels.RequestModels
{
    public class ChatMessage
    {
        public string Role { get; }
        public string Content { get; }

        public ChatMessage(string role, string content)
        {
            Role = role;
            Content = content;
        }

        public static ChatMessage FromSystem(string content) => new ChatMessage(StaticValues.ChatMessageRoles.System, content);
        public static ChatMessage FromUser(string content) => new ChatMessage(StaticValues.ChatMessageRoles.User, content);
    }

    public class ChatCompletionCreateRequest
    {
        public IList<ChatMessage> Messages { get; set; }
        public string Model { get; set; }
        public int? MaxTokens { get; set; }
        public float? Temperature { get; set; }
        public float? TopP { get; set; }
        public IList<string> StopAsList { get; set; }
    }
}

namespace OpenAI.ObjectModels.ResponseModels
{
    public class Error
    {
        public string Message { get; set; }
    }

    public class ChatChoiceResponse
    {
        public ChatMessage Delta { get; set; }
    }

    public class ChatCompletionCreateResponse
    {
        public List<ChatChoiceResponse> Choices { get; set; } = new List<ChatChoiceResponse>();
        public Error Error { get; set; }
        public bool Successful => Error == null;
    }
}
