// Stand-in for the Gemini client library (Mscc.GenerativeAI) and, behind it, the model: only the
// members GeminiAiService calls. The model's reply is computed from the request's text and
// streamed in several chunks; a request with no text gets a PromptFeedback block instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mscc.GenerativeAI
{
    public class GoogleAI
    {
        readonly string _apiKey;
        readonly string _accessToken;

        public GoogleAI(string apiKey = null, string accessToken = null)
        {
            _apiKey = apiKey;
            _accessToken = accessToken;
        }

        public GenerativeModel GenerativeModel(string model) =>
            new GenerativeModel(model) { ApiKey = _apiKey, AccessToken = _accessToken };
    }

    public class VertexAI
    {
        public VertexAI(string projectId, string region = null)
        {
            // A Vertex AI endpoint is addressed by project, so none can be built without one.
            if (string.IsNullOrEmpty(projectId))
                throw new ArgumentNullException(nameof(projectId));
        }

        public GenerativeModel GenerativeModel(string model) => new GenerativeModel(model);
    }

    public class GenerativeModel
    {
        public string Model { get; }
        public string ApiKey { get; set; }
        public string AccessToken { get; set; }

        public GenerativeModel(string model)
        {
            Model = model;
        }

        public async IAsyncEnumerable<GenerateContentResponse> GenerateContentStream(GenerateContentRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(ApiKey) && string.IsNullOrEmpty(AccessToken))
                throw new InvalidOperationException("API key or access token is required");

            var texts = new[] { request.SystemInstruction?.Text }.Concat(request.Contents.Select(c => c.Text)).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            if (texts.Count == 0)
            {
                yield return new GenerateContentResponse { PromptFeedback = new PromptFeedback { BlockReasonMessage = "The request has no text" } };
                yield break;
            }

            // The library sends the request to the Gemini API. This stub builds the reply itself
            // from the model name and the request's trimmed texts, joined by " | ". It then
            // streams the reply in about three chunks, so a 7-word reply gives chunks of 3, 3 and
            // 1 words.
            var reply = $"[{Model}] " + string.Join(" | ", texts.Select(t => t.Trim()));
            var words = reply.Split(' ');
            var chunkSize = (int)Math.Ceiling(words.Length / 3.0);
            for (var i = 0; i < words.Length; i += chunkSize)
            {
                await Task.Yield();
                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();
                var end = Math.Min(i + chunkSize, words.Length);
                yield return new GenerateContentResponse { Text = string.Join(" ", words.Skip(i).Take(end - i)) + (end < words.Length ? " " : "") };
            }
        }
    }

    public class GenerationConfig
    {
        public int? MaxOutputTokens { get; set; }
        public float? Temperature { get; set; }
        public float? TopP { get; set; }
        public List<string> StopSequences { get; set; }
    }

    public class Content
    {
        public string Text { get; }
        public string Role { get; set; }

        public Content(string text)
        {
            Text = text;
        }
    }

    public class ContentResponse
    {
        public string Text { get; }
        public string Role { get; }

        public ContentResponse(string text, string role = "user")
        {
            Text = text;
            Role = role;
        }
    }

    public class SafetySetting { }
    public class Tool { }
    public class ToolConfig { }

    public class GenerateContentRequest
    {
        public List<Content> Contents { get; set; } = new List<Content>();
        public Content SystemInstruction { get; set; }
        public GenerationConfig GenerationConfig { get; set; }
        public List<SafetySetting> SafetySettings { get; set; }
        public List<Tool> Tools { get; set; }
        public ToolConfig ToolConfig { get; set; }

        public GenerateContentRequest() { }

        public GenerateContentRequest(string prompt, GenerationConfig generationConfig = null)
        {
            Contents.Add(new Content(prompt) { Role = "user" });
            GenerationConfig = generationConfig;
        }
    }

    public class PromptFeedback
    {
        public string BlockReasonMessage { get; set; }
    }

    public class GenerateContentResponse
    {
        public string Text { get; set; }
        public PromptFeedback PromptFeedback { get; set; }

        /// <summary>
        /// Throws on a response that carries neither text nor feedback.
        /// </summary>
        public void CheckResponse(bool stream = false)
        {
            if (Text == null && PromptFeedback == null)
                throw new InvalidOperationException("The response is empty");
        }
    }
}
