/*
 * Defines the extension's Tools options page and a converter that shows Platform values under
 * readable labels. Visual Studio displays the page properties in a property grid grouped by
 * category and persists them through DialogPage. SaveSettingsToStorage persists first and then
 * calls Sync, which copies each value into VSSettings.Instance, starts or ends analytics to match
 * the new setting and notifies ELogger. MyEnumConverter maps labels to enum values purely by
 * position, so its label array and the Platform enum must stay in step.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Garberia.UnityCodeAssist.ProjectData;
using Garberia.UnityCodeAssist.Common;
using Serilog;
using Microsoft.VisualStudio.Shell.Interop;
using Garberia.Comment2GPT.GptCore;

namespace Garberia.Comment2GPT.VSIX
{
    /// <summary>
    /// Deal with converting display names to code enum
    /// </summary>
    public class MyEnumConverter : EnumConverter
    {
        /// <summary>
        /// A label's position in this array must equal its Platform value: index i holds the label
        /// for (Platform)i, so the order must follow the enum.
        /// </summary>
        private static readonly string[] _values = new string[] { "OpenAI (ChatGPT)", "Azure OpenAI (ChatGPT)", "Google AI (Gemini)", "Vertex AI (Gemini)" };

        public MyEnumConverter(Type type) : base(type)
        {

        }

        /// <summary>
        /// Turns a display label into the enum name before the base converter parses it. For
        /// example, "Google AI (Gemini)" at index 2 becomes ((Platform)2).ToString(). Strings that
        /// match no label pass through unchanged, so plain enum names still parse.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string v)
            {
                for (int i = 0; i < _values.Length; i++)
                {
                    // The labels are distinct, so at most one iteration rewrites value even though
                    // the loop does not stop early.
                    if (v == _values[i])
                        value = ((Platform)i).ToString();
                }
            }

            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// For string output, a Platform value is cast to an index into _values, so it must lie
        /// between 0 and 3. Any other request falls through to the base converter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null && value is Platform p)
                {
                    return _values[(int)p];
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }


    }


    /// <summary>
    /// Handles the Tools options page, consider it a DataModel. 
    /// </summary>
    [ComVisible(true)]
    [DesignerCategory("code")]
    public class GeneralOptionsPage : DialogPage
    {
        /// <summary>
        /// DefaultValue matches the initializer, so the property grid treats OpenAI as the
        /// unchanged default and Reset returns to it.
        /// </summary>
        [Category("General")]
        [DisplayName("Platform")]
        [Description("Default platform. Type of the service provider.")]
        [TypeConverter(typeof(MyEnumConverter))]
        [DefaultValue(Platform.OpenAI)]
        public Platform Platform { get; set; } = Platform.OpenAI;



        /// <summary>
        /// PasswordPropertyText makes the property grid mask this value where it is typed and
        /// shown; the other key, token and Azure fields use the same attribute.
        /// </summary>
        [Category("Authentication - OpenAI (ChatGPT)")]
        [DisplayName("OpenAI API Key")]
        [Description("Your private OpenAI API key. Store it either here or in environment variables or in file \".openai\" under your user profile directory as \"OPENAI_API_KEY\"")]
        [PasswordPropertyText(true)]
        public string OpenAIApiKey { get; set; }

        [Category("Authentication - OpenAI (ChatGPT)")]
        [DisplayName("OpenAI Organization")]
        [Description("Your OpenAI organization. Leave empty if there is no organization. Store it either here or in environment variables or in file \".openai\" under your user profile directory as \"OPENAI_ORGANIZATION\"")]
        public string OpenAIOrganization { get; set; }



        [Category("Authentication - Azure OpenAI (ChatGPT)")]
        [DisplayName("Azure OpenAI API Key")]
        [Description("Your private Azure OpenAI API key. Store it either here or in environment variables or in file \".azure\" under your user profile directory as \"AZURE_APIKEY\"")]
        [PasswordPropertyText(true)]
        public string AzureOpenAIApiKey { get; set; }

        [Category("Authentication - Azure OpenAI (ChatGPT)")]
        [DisplayName("Azure Deployment ID")]
        [Description("The deployment name you chose when you deployed the model. Store it either here or in environment variables or in file \".azure\" under your user profile directory as \"AZURE_DEPLOYMENT_ID\"")]
        [PasswordPropertyText(true)]
        public string AzureDeploymentId { get; set; }

        [Category("Authentication - Azure OpenAI (ChatGPT)")]
        [DisplayName("Azure Resource Name")]
        [Description("The name of your Azure OpenAI resource. Store it either here or in environment variables or in file \".azure\" under your user profile directory as \"AZURE_RESOURCE_NAME\"")]
        [PasswordPropertyText(true)]
        public string AzureResourceName { get; set; }



        [Category("Authentication - Google AI (Gemini)")]
        [DisplayName("Google AI API Key")]
        [Description("Your private Google AI API key. Either api key or access token is required. Store it either here or in environment variables or in file \".gemini\" under your user profile directory as \"GOOGLE_API_KEY\"")]
        [PasswordPropertyText(true)]
        public string GoogleAiApiKey { get; set; }

        [Category("Authentication - Google AI (Gemini)")]
        [DisplayName("Google AI Access Token")]
        [Description("Your private Google AI access token. Either api key or access token is required. Store it either here or in environment variables or in file \".gemini\" under your user profile directory as \"GOOGLE_ACCESS_TOKEN\"")]
        [PasswordPropertyText(true)]
        public string GoogleAiAccessToken { get; set; }



        [Category("Authentication - Vertex AI (Gemini)")]
        [DisplayName("Vertex AI Access Token")]
        [Description("Your private Vertex AI access token. Store it either here or in environment variables or in file \".gemini\" under your user profile directory as \"GOOGLE_ACCESS_TOKEN\"")]
        [PasswordPropertyText(true)]
        public string VertexAiAccessToken { get; set; }

        [Category("Authentication - Vertex AI (Gemini)")]
        [DisplayName("Vertex AI Project ID")]
        [Description("Google Cloud project ID. Store it either here or in environment variables or in file \".gemini\" under your user profile directory as \"GOOGLE_PROJECT_ID\"")]
        public string VertexAiProjectId { get; set; }

        [Category("Authentication - Vertex AI (Gemini)")]
        [DisplayName("Vertex AI Region")]
        [Description("Geographic location of physical computing resources. Store it either here or in environment variables or in file \".gemini\" under your user profile directory as \"GOOGLE_REGION\"")]
        public string VertexAiRegion { get; set; }



        [Category("Proxy")]
        [DisplayName("Proxy server address")]
        [Description("Access OpenAI through a web proxy. Leave here empty if you don't use a proxy. Format is 1.1.1.1:1010 or example.com")]
        public string ProxyAddress { get; set; }

        [Category("Proxy")]
        [DisplayName("Proxy username")]
        [Description("Access OpenAI through a web proxy. Leave here empty if there is no credentials")]
        public string ProxyUsername { get; set; }

        [Category("Proxy")]
        [DisplayName("Proxy password")]
        [Description("Access OpenAI through a web proxy. Leave here empty if there is no credentials")]
        public string ProxyPassword { get; set; }


        /// <summary>
        /// Copies every page property into the shared VSSettings instance, which the analytics and
        /// error tracking code read. save is true only when Sync is called from
        /// SaveSettingsToStorage.
        /// </summary>
        public void Sync(bool save = false)
        {
            var s = VSSettings.Instance;

            // Stored as the enum name, such as "OpenAI", not as the display label.
            s.GptDefaultPlatform = Platform.ToString();
            s.GptOpenAIApiKey = OpenAIApiKey;
            s.GptOpenAIOrganization = OpenAIOrganization;

            s.GptAzureApiKey = AzureOpenAIApiKey;
            s.GptAzureDeploymentId = AzureDeploymentId;
            s.GptAzureResourceName = AzureResourceName;

            s.GptGoogleApiKey = GoogleAiApiKey;
            s.GptGoogleAccessToken = GoogleAiAccessToken;

            // The Google AI and Vertex AI tokens share one setting. The Vertex AI token is used
            // only when the Google AI token is null or empty; for example, "" and "abc" yield
            // "abc".
            if (string.IsNullOrEmpty(s.GptGoogleAccessToken))
                s.GptGoogleAccessToken = VertexAiAccessToken;

            s.GptGoogleProjectId = VertexAiProjectId;
            s.GptGoogleRegion = VertexAiRegion;

            s.GptProxyAddress = ProxyAddress;
            s.GptProxyUsername = ProxyUsername;
            s.GptProxyPassword = ProxyPassword;

            s.IsLoggingToFile = IsLoggingToFile;
            s.IsLoggingToOutputWindow = IsLoggingToOutputWindow;
            s.IsDisplayingProgressIcon = IsDisplayingProgressIcon;
            s.IsDisplayingCopyButtonForCode = IsDisplayingCopyButtonForCode;
            s.IsErrorTrackingEnabled = IsErrorTrackingEnabled;
            s.IsAnalyticEnabled = IsAnalyticsEnabled;
            // The prompts start from VSSettings when the page is created and are written back here
            // unchanged unless they were edited.
            s.CodeLens2GptPrompts = CodeLens2GptPrompts;

            // Analytics is started or ended only on a save. With the default keepAlive, disabling
            // analytics closes the session but leaves the SDK initialized.
            if (save)
            {
                if (IsAnalyticsEnabled)
                    AnalyticsManager.Start();
                else
                    AnalyticsManager.End(true);
            }

            // Runs after all values are copied, whether or not save is set.
            ELogger.OnOptionsChanged();
        }

        /// <summary>
        /// The base class persists the page first. If that call or Sync throws, the exception is
        /// logged and swallowed, and a failure in the base call skips Sync.
        /// </summary>
        public override void SaveSettingsToStorage()
        {
            try
            {
                base.SaveSettingsToStorage();

                Sync(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(GeneralOptionsPage), nameof(SaveSettingsToStorage));
            }

        }


        /// <summary>
        /// Every bool option defaults to true and is copied to VSSettings by Sync under the same
        /// name, except IsAnalyticsEnabled, which maps to IsAnalyticEnabled.
        /// </summary>
        [Category("Logging")]
        [DisplayName("Log to file")]
        [Description("Log extension messages to a temp file for error tracking")]
        public bool IsLoggingToFile { get; set; } = true;

        [Category("Logging")]
        [DisplayName("Log to output")]
        [Description("Log important extension messages to output window")]
        public bool IsLoggingToOutputWindow { get; set; } = true;


        [Category("Visuals")]
        [DisplayName("Progress icon")]
        [Description("Display progress icon when waiting for response")]
        public bool IsDisplayingProgressIcon { get; set; } = true;

        [Category("Visuals")]
        [DisplayName("Copy button for code")]
        [Description("Display copy button for code blocks in chat")]
        public bool IsDisplayingCopyButtonForCode { get; set; } = true;


        /// <summary>
        /// Read back from VSSettings by SentryBeforeSend, which drops every event while this is
        /// false.
        /// </summary>
        [Category("Other")]
        [DisplayName("Online error tracking")]
        [Description("Report errors and exceptions online automatically and anonymously")]
        public bool IsErrorTrackingEnabled { get; set; } = true;

        /// <summary>
        /// Turning this off and saving ends the analytics session, and OnGuiEvent and Flush then
        /// send nothing.
        /// </summary>
        [Category("Other")]
        [DisplayName("Analytics")]
        [Description("Gather usage statistics anonymously for a better user experience")]
        public bool IsAnalyticsEnabled { get; set; } = true;

        /// <summary>
        /// Written by the Edit Prompts window, as CSV rows of title, kind and prompt.
        /// </summary>
        [Category("CodeLens")]
        [DisplayName("Prompts")]
        [Description("The prompts listed in CodeLens. Edit them in the Edit Prompts window")]
        public string CodeLens2GptPrompts { get; set; } = VSSettings.Instance.CodeLens2GptPrompts;

    }


}
