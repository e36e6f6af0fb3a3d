using System;
using System.Collections.Generic;
using System.Threading;

namespace Garberia.Comment2GPT.GptCore
{
    public interface IAiService
    {
        /// <summary>
        /// Streams the answer as chunks; each tuple holds either a result or an error.
        /// </summary>
        IAsyncEnumerable<(string? result, string? error)> ProcessRequestAsync(RequestParams request, FormattingParams formattingParams, string[]? customPrompt, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The order is the options page's label order, since MyEnumConverter casts between them.
    /// </summary>
    public enum Platform
    {
        OpenAI,
        AzureOpenAI,
        GoogleAi,
        VertexAi,
    }

    public enum RequestAction
    {
        Insert,
        Complete,
        Chat,
        Edit,
        CustomPrompt,
        EditorCustomPrompt,
        Code,
    }

    public class ApiKeyNullException : Exception
    {
        public ApiKeyNullException() : base("The API key of the AI service is not set") { }
    }

    /// <summary>
    /// How generated lines are laid out in the source: indentation, comment markers and line break.
    /// </summary>
    public class FormattingParams
    {
        public string LeadingWhitespace { get; }
        public string LeadingWhitespaceAndComment { get; }
        public string LineBreak { get; }
        public string LeadingComment { get; }
        public string TrailingComment { get; set; } = string.Empty;

        public FormattingParams(string leadingWhitespace, string leadingWhitespaceAndComment, string lineBreak, string leadingComment)
        {
            LeadingWhitespace = leadingWhitespace;
            LeadingWhitespaceAndComment = leadingWhitespaceAndComment;
            LineBreak = lineBreak;
            LeadingComment = leadingComment;
        }
    }
}
