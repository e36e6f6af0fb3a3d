/*
 * Resolves one request from a RequestOptions and the text around the caret. The constructor fills
 * unset options with defaults, picks a model by platform, then sets the chat messages, the edit
 * instructions or the completion prefix, depending on the action. Each of these groups belongs to
 * certain actions, so the other groups stay null for a given request. Model is the one value that
 * can be replaced after construction.
 */
using System.Collections.Generic;
using OpenAI.ObjectModels.RequestModels;

namespace Garberia.Comment2GPT.GptCore
{
    /// <summary>
    /// Everything one AI request sends, resolved from the options and the text around the caret.
    /// </summary>
    public class RequestParams
    {
        public RequestAction Action { get; }
        public Platform Platform { get; }
        public string Model { get; set; }

        public string? LeadingText { get; }
        public string? TrailingText { get; }
        public string? Input { get; }

        public string? Prompt { get; }
        public string? PromptPrefix { get; }
        public string? PromptSuffix { get; }

        public string? InstructionMessage { get; }
        public string? InstructionPrefix { get; }
        public string? InstructionSuffix { get; }

        public IList<ChatMessage>? ChatMessages { get; }
        public IList<ChatMessage>? LeadingChatMessages { get; }
        public IList<ChatMessage>? TrailingChatMessages { get; }

        public int? MaxTokens { get; }
        public float? Temperature { get; }
        public float? TopP { get; }
        public IList<string>? StopSequence { get; }

        public RequestParams(RequestOptions options, string? leadingText, string? trailingText, string? input, IList<ChatMessage>? leadingConversation)
        {
            // An unset action counts as a completion and so takes the last branch below, getting
            // PromptPrefix.
            Action = options.Action ?? RequestAction.Complete;
            Platform = options.Platform ?? Platform.OpenAI;
            // Both Google platforms take a Gemini model chosen by action, such as
            // gemini-2.5-flash-lite for Insert or Complete; OpenAI and AzureOpenAI take
            // AIService.DefaultModel.
            Model = Platform == Platform.GoogleAi || Platform == Platform.VertexAi
                ? GeminiPredefinedModels.GetDefaultModel(Action)
                : AIService.DefaultModel;

            LeadingText = leadingText;
            TrailingText = trailingText;
            Input = input;
            // Null when the options carry no PromptSequence, as Command.Parse leaves it for a
            // command with an empty query.
            Prompt = options.GetPrompt();

            // Without a display language an Edit reads "You edit code."
            var language = options.DisplayLanguage ?? "code";
            if (Action == RequestAction.Chat)
            {
                // The query of a chat comes as the last messages of the conversation.
                ChatMessages = Prompt == null ? new List<ChatMessage>() : new List<ChatMessage> { ChatMessage.FromUser(Prompt) };
                // Passed through as given, so it may be null.
                LeadingChatMessages = leadingConversation;
            }
            else if (Action == RequestAction.Edit || Action == RequestAction.CustomPrompt)
            {
                // Only Edit and CustomPrompt come here; EditorCustomPrompt and Code fall to the
                // completion branch.
                InstructionMessage = $"You edit {language}. Answer with the whole edited text only, without explanations.";
                InstructionPrefix = $"Edit the {language} above:";
            }
            else
            {
                // Insert, Complete, EditorCustomPrompt, Code and an unset action get this; with
                // DisplayLanguage "C#" it reads "Complete the following C#."
                PromptPrefix = $"Complete the following {language}.";
            }
        }
    }
}
