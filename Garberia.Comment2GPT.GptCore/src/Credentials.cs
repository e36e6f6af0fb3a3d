using System;
using System.IO;
using System.Linq;

namespace Garberia.Comment2GPT.GptCore
{
    /// <summary>
    /// A credential comes from the settings, else the environment, else a file under the user
    /// profile that holds NAME=value lines.
    /// </summary>
    static class Credentials
    {
        public static string? Get(string? setting, string name, string fileName)
        {
            if (!string.IsNullOrEmpty(setting))
                return setting;

            var fromEnvironment = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(fromEnvironment))
                return fromEnvironment;

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fileName);
            if (!File.Exists(path))
                return null;

            var prefix = name + "=";
            var line = File.ReadAllLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix));
            var value = line?.Substring(prefix.Length);
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public class GeminiAuthentication
    {
        public string? ApiKey { get; private set; }
        public string? AccessToken { get; private set; }
        public string? ProjectId { get; private set; }
        public string? Region { get; private set; }

        /// <summary>
        /// Read anew on each access, so changed settings apply to the next request; null when there
        /// is neither an API key nor an access token.
        /// </summary>
        public static GeminiAuthentication? Default
        {
            get
            {
                var s = UnityCodeAssist.ProjectData.VSSettings.Instance;
                var authentication = new GeminiAuthentication
                {
                    ApiKey = Credentials.Get(s.GptGoogleApiKey, "GOOGLE_API_KEY", ".gemini"),
                    AccessToken = Credentials.Get(s.GptGoogleAccessToken, "GOOGLE_ACCESS_TOKEN", ".gemini"),
                    ProjectId = Credentials.Get(s.GptGoogleProjectId, "GOOGLE_PROJECT_ID", ".gemini"),
                    Region = Credentials.Get(s.GptGoogleRegion, "GOOGLE_REGION", ".gemini"),
                };
                if (string.IsNullOrEmpty(authentication.ApiKey) && string.IsNullOrEmpty(authentication.AccessToken))
                    return null;
                return authentication;
            }
        }
    }

    public static class GeminiPredefinedModels
    {
        static readonly string[] Models = { "gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.5-flash-lite", "gemini-2.0-flash" };

        public static string[] GetModelList(RequestAction action)
        {
            return Models;
        }

        /// <summary>
        /// Completions want a fast answer; the other actions a stronger model.
        /// </summary>
        public static string GetDefaultModel(RequestAction action)
        {
            return action == RequestAction.Insert || action == RequestAction.Complete ? "gemini-2.5-flash-lite" : "gemini-2.5-flash";
        }
    }
}
