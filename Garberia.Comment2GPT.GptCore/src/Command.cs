using System;
using System.Text.RegularExpressions;

namespace Garberia.Comment2GPT.GptCore
{
    /// <summary>
    /// Reads a comment's text as a command: an action name and a colon, then the query, as in
    /// "chat: why is this slow". Any other text is a free prompt.
    /// </summary>
    public class Command
    {
        public static Command Instance => _instance.Value;
        private static readonly Lazy<Command> _instance = new Lazy<Command>(() => new Command());

        static readonly Regex CommandPattern = new Regex(@"^\s*(\w+)\s*:\s*(.*?)\s*$", RegexOptions.Singleline);

        /// <summary>
        /// Gives the command's options with null prompt, or null options with the free prompt.
        /// </summary>
        public (RequestOptions?, string?) Parse(string text)
        {
            var match = CommandPattern.Match(text);
            if (match.Success && Enum.TryParse(match.Groups[1].Value, true, out RequestAction action) && !int.TryParse(match.Groups[1].Value, out _))
            {
                var query = match.Groups[2].Value;
                var options = new RequestOptions
                {
                    Action = action,
                    PromptSequence = query.Length == 0 ? null : query.Split(' '),
                };
                return (options, null);
            }

            return (null, text.Trim());
        }
    }
}
