using System;

namespace Garberia.UnityCodeAssist.ProjectData
{
    /// <summary>
    /// The settings the options pages write and the rest of the extension reads. Defaults are the
    /// options page's.
    /// </summary>
    public class VSSettings
    {
        public static VSSettings Instance => _instance.Value;
        private static readonly Lazy<VSSettings> _instance = new Lazy<VSSettings>(() => new VSSettings());

        public string GptDefaultPlatform = "OpenAI";
        public bool GptAutoCorrectModel = true;

        public string GptOpenAIApiKey;
        public string GptOpenAIOrganization;

        public string GptAzureApiKey;
        public string GptAzureDeploymentId;
        public string GptAzureResourceName;

        public string GptGoogleApiKey;
        public string GptGoogleAccessToken;
        public string GptGoogleProjectId;
        public string GptGoogleRegion;

        public string GptProxyAddress;
        public string GptProxyUsername;
        public string GptProxyPassword;

        public bool IsLoggingToFile = true;
        public bool IsLoggingToOutputWindow = true;
        public bool IsDisplayingProgressIcon = true;
        public bool IsDisplayingCopyButtonForCode = true;
        public bool IsErrorTrackingEnabled = true;
        public bool IsAnalyticEnabled = true;

        /// <summary>
        /// The CodeLens prompts as CSV rows of title, kind (Tell or Edit) and prompt.
        /// </summary>
        public string CodeLens2GptPrompts = "Explain,Tell,Explain what this method does\r\nDocument,Edit,Add documentation comments to this method";
    }
}
