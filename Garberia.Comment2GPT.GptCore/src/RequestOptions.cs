using System;
using Garberia.UnityCodeAssist.ProjectData;

namespace Garberia.Comment2GPT.GptCore
{
    /// <summary>
    /// What a request asks for; unset (null) values are filled from another set by OverrideWith.
    /// </summary>
    public class RequestOptions
    {
        public RequestAction? Action { get; set; }
        public Platform? Platform { get; set; }
        public string? DisplayLanguage { get; set; }

        public int? LeadingLines { get; set; }
        public int? LeadingChars { get; set; }
        public int? TrailingLines { get; set; }
        public int? TrailingChars { get; set; }

        public string[]? PromptSequence { get; set; }

        public RequestOptions() { }

        public RequestOptions(VSSettings settings, RequestAction action, string displayLanguage)
        {
            Action = action;
            DisplayLanguage = displayLanguage;
            Platform = Enum.TryParse(settings.GptDefaultPlatform, out GptCore.Platform platform) ? platform : GptCore.Platform.OpenAI;
        }

        /// <summary>
        /// Every value set in other replaces this one's.
        /// </summary>
        public void OverrideWith(RequestOptions other)
        {
            Action = other.Action ?? Action;
            Platform = other.Platform ?? Platform;
            DisplayLanguage = other.DisplayLanguage ?? DisplayLanguage;
            LeadingLines = other.LeadingLines ?? LeadingLines;
            LeadingChars = other.LeadingChars ?? LeadingChars;
            TrailingLines = other.TrailingLines ?? TrailingLines;
            TrailingChars = other.TrailingChars ?? TrailingChars;
            PromptSequence = other.PromptSequence ?? PromptSequence;
        }

        /// <summary>
        /// The user's words, or null when there are none.
        /// </summary>
        public string? GetPrompt()
        {
            return PromptSequence == null ? null : string.Join(" ", PromptSequence);
        }
    }
}
