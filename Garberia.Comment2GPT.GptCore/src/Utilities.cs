using System;

namespace Garberia.Comment2GPT.GptCore
{
    public static class Utilities
    {
        /// <summary>
        /// Finds the longest prefix of answer that stands somewhere in original; returns it with
        /// the index in original just after where it stands. Example: "int Add" in "  int Add(a)"
        /// gives ("int Add", 9).
        /// </summary>
        public static (string, int) GetIntersectionOfTexts(string original, string answer)
        {
            // A prefix that stands in original means every shorter one does too, so the length
            // can be searched by halves.
            int low = 0, high = answer.Length;
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                if (original.IndexOf(answer.Substring(0, mid), StringComparison.Ordinal) >= 0)
                    low = mid;
                else
                    high = mid - 1;
            }

            var prefix = answer.Substring(0, low);
            return (prefix, original.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length);
        }
    }

    public static class GptCoreEvents
    {
        /// <summary>
        /// Lets the host name where the API key is set in its options.
        /// </summary>
        public static event Func<string>? OnOptionsPathOfApiKeyRequested;

        public static string? GetOptionsPathOfApiKey()
        {
            return OnOptionsPathOfApiKeyRequested?.Invoke();
        }
    }
}
