/*
 * Tests the request pipeline. RequestOptions are built from VSSettings.Instance and overridden
 * with a prompt sequence, then wrapped in RequestParams. They go to AIService for OpenAI and
 * Azure, or to GeminiAiService otherwise, and come back as a stream of (result, error) pairs.
 * GetInstance also settles the effective platform and model and caches the service until the model
 * or credentials change. Expected answers start with the bracketed model name and end with the
 * message texts joined by " | ". Two helpers, text intersection and comment parsing, are checked
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garberia.Comment2GPT.GptCore;
using Garberia.Comment2GPT.GptVS;
using Garberia.UnityCodeAssist.ProjectData;
using OpenAI.ObjectModels.RequestModels;
using Xunit;

namespace Garberia.Tests
{
    public class GptCoreTests
    {
        /// <summary>
        /// In the completion outputs below, the first custom line is prefixed with "// " and later
        /// lines and the prompt with "  // ", all joined by "\n".
        /// </summary>
        static readonly FormattingParams Formatting = new FormattingParams("  ", "  // ", "\n", "// ");
        readonly VSSettings s = VSSettings.Instance;

        public GptCoreTests()
        {
            // Google gets only an API key, with no token, project or region, which the Vertex test
            // builds on. Each test starts from these values.
            s.GptAutoCorrectModel = true;
            s.GptGoogleApiKey = "g-key";
            s.GptGoogleAccessToken = s.GptGoogleProjectId = s.GptGoogleRegion = null;
            s.GptOpenAIApiKey = "o-key";
            s.GptAzureApiKey = "a-key";
            s.GptAzureDeploymentId = "my-deployment";
            s.GptAzureResourceName = "my-resource";
        }

        /// <summary>
        /// Selects the platform through the default-platform setting, builds C# options for the
        /// action, and splits prompt on spaces into the sequence, so "add logging" becomes ["add",
        /// "logging"].
        /// </summary>
        RequestParams Params(Platform platform, RequestAction action, string input = null, IList<ChatMessage> conversation = null, string prompt = null)
        {
            s.GptDefaultPlatform = platform.ToString();
            var options = new RequestOptions(s, action, "C#");
            options.OverrideWith(new RequestOptions { PromptSequence = prompt?.Split(' ') });
            return new RequestParams(options, null, null, input, conversation);
        }

        /// <summary>
        /// OpenAI and AzureOpenAI go to AIService, and every other platform goes to
        /// GeminiAiService.
        /// </summary>
        static IAiService Service(RequestParams p) =>
            p.Platform == Platform.OpenAI || p.Platform == Platform.AzureOpenAI ? AIService.GetInstance(p) : (IAiService)GeminiAiService.GetInstance(p);

        /// <summary>
        /// Joins all results, collects non-null errors and counts chunks. A null result adds
        /// nothing, so a stream with only an error gives "".
        /// </summary>
        static async Task<(string text, List<string> errors, int chunks)> Stream(IAsyncEnumerable<(string result, string error)> lines)
        {
            var text = ""; var errors = new List<string>(); var chunks = 0;
            await foreach (var (result, error) in lines)
            {
                chunks++;
                text += result;
                if (error != null) errors.Add(error);
            }
            return (text, errors, chunks);
        }

        static Task<(string text, List<string> errors, int chunks)> Run(RequestParams p) => Stream(Service(p).ProcessRequestAsync(p, Formatting, null, default));

        /// <summary>
        /// Reads the private _platform field to see which platform the instance settled on.
        /// </summary>
        static string PlatformOf(GeminiAiService service) =>
            typeof(GeminiAiService).GetField("_platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service).ToString();

        [Fact]
        public void VertexWithOnlyAKeySwitchesToGoogleAi()
        {
            // Vertex with only a key falls back to GoogleAi. With a token and project it stays
            // VertexAi, even though region is still null.
            Assert.Equal("GoogleAi", PlatformOf(GeminiAiService.GetInstance(Params(Platform.VertexAi, RequestAction.Chat))));

            s.GptGoogleAccessToken = "token";
            s.GptGoogleProjectId = "project";
            Assert.Equal("VertexAi", PlatformOf(GeminiAiService.GetInstance(Params(Platform.VertexAi, RequestAction.Chat))));
        }

        [Fact]
        public void ModelIsCorrectedOnlyWhenAutoCorrectIsOn()
        {
            var p = Params(Platform.GoogleAi, RequestAction.Chat);
            // gpt-4 is not a Gemini model, so with auto-correct on, GetInstance rewrites p.Model
            // to gemini-2.5-flash. With auto-correct off, a custom name is kept.
            p.Model = "gpt-4";
            GeminiAiService.GetInstance(p);
            Assert.Equal("gemini-2.5-flash", p.Model);

            s.GptAutoCorrectModel = false;
            p.Model = "gemini-custom";
            GeminiAiService.GetInstance(p);
            Assert.Equal("gemini-custom", p.Model);
        }

        [Fact]
        public void InstanceIsRebuiltWhenModelOrCredentialsChange()
        {
            var p = Params(Platform.GoogleAi, RequestAction.Chat);
            var first = GeminiAiService.GetInstance(p);
            // The same parameters reuse the cached instance. A changed key, and then a changed
            // model, each force a new one.
            Assert.Same(first, GeminiAiService.GetInstance(p));
            s.GptGoogleApiKey = "other-key";
            var second = GeminiAiService.GetInstance(p);
            Assert.NotSame(first, second);
            p.Model = "gemini-2.5-pro";
            Assert.NotSame(second, GeminiAiService.GetInstance(p));
        }

        [Fact]
        public void MissingKeyThrowsApiKeyNullException()
        {
            s.GptGoogleApiKey = null;
            s.GptOpenAIApiKey = null;
            // Keys in the machine's environment are out of reach here; tests.runsettings does the same for its user profile.
            var names = new[] { "OPENAI_API_KEY", "GOOGLE_API_KEY", "GOOGLE_ACCESS_TOKEN" };
            // Saves the current values so the finally block restores them even when an assert
            // fails.
            var saved = names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
            try
            {
                foreach (var name in names)
                    Environment.SetEnvironmentVariable(name, null);
                Assert.Throws<ApiKeyNullException>(() => GeminiAiService.GetInstance(Params(Platform.GoogleAi, RequestAction.Chat)));
                // Both services refuse to build when no key is available from settings or the
                // environment.
                Assert.Throws<ApiKeyNullException>(() => AIService.GetInstance(Params(Platform.OpenAI, RequestAction.Chat)));
            }
            finally
            {
                foreach (var pair in saved)
                    Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
        }

        [Theory]
        [InlineData(Platform.GoogleAi)]
        [InlineData(Platform.OpenAI)]
        public async Task ChatStreamsTheConversation(Platform platform)
        {
            var conversation = new List<ChatMessage> { ChatMessage.FromUser("int Add(int a, int b) => a + b;"), ChatMessage.FromUser("Explain this") };
            var (text, errors, chunks) = await Run(Params(platform, RequestAction.Chat, conversation: conversation));

            Assert.Empty(errors);
            // More than one chunk shows the answer is streamed rather than sent whole.
            Assert.True(chunks > 1);
            Assert.EndsWith("int Add(int a, int b) => a + b; | Explain this", text);
            // Each platform's default model opens the text.
            Assert.StartsWith(platform == Platform.OpenAI ? "[gpt-4o-mini]" : "[gemini-2.5-flash]", text);
        }

        [Theory]
        [InlineData(Platform.GoogleAi)]
        [InlineData(Platform.OpenAI)]
        public async Task EditStreamsTheInputWithThePromptAsInstruction(Platform platform)
        {
            // The prompt sequence ["add", "logging"] is joined again with a space after the edit
            // instruction, and the whole follows the input.
            var (text, errors, _) = await Run(Params(platform, RequestAction.CustomPrompt, input: "int Add() => 1;", prompt: "add logging"));

            Assert.Empty(errors);
            Assert.Contains("You edit C#.", text);
            Assert.EndsWith("int Add() => 1; | Edit the C# above: add logging", text);
        }

        [Theory]
        [InlineData(Platform.GoogleAi)]
        [InlineData(Platform.OpenAI)]
        public async Task CancellingAfterTheFirstChunkEndsInTaskCanceledException(Platform platform)
        {
            // The panel tells a cancel from a failure by this exception type.
            var p = Params(platform, RequestAction.Chat, conversation: new List<ChatMessage> { ChatMessage.FromUser("int Add(int a, int b) => a + b;") });
            using var cancellation = new CancellationTokenSource();
            // ThrowsAsync demands this exact type, so a plain OperationCanceledException would
            // fail.
            await Assert.ThrowsAsync<TaskCanceledException>(async () =>
            {
                // Cancels on the first chunk, so the next step of the enumeration must throw.
                await foreach (var _ in Service(p).ProcessRequestAsync(p, Formatting, null, cancellation.Token))
                    cancellation.Cancel();
            });
        }

        [Theory]
        [InlineData(Platform.GoogleAi)]
        [InlineData(Platform.OpenAI)]
        public async Task EditWithoutInputIsRejected(Platform platform)
        {
            var p = Params(platform, RequestAction.CustomPrompt, prompt: "add logging");
            // A custom-prompt edit needs input. ThrowsAsync again needs exactly ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => Run(p));
        }

        [Theory]
        [InlineData(Platform.GoogleAi)]
        [InlineData(Platform.OpenAI)]
        public async Task CompletionAssemblesThePromptInOrder(Platform platform)
        {
            s.GptDefaultPlatform = platform.ToString();
            // Built by hand to pass the code to complete as the second RequestParams argument.
            var options = new RequestOptions(s, RequestAction.Complete, "C#");
            options.OverrideWith(new RequestOptions { PromptSequence = new[] { "sort", "list" } });
            var p = new RequestParams(options, "var list = Load();", null, null, null);

            var (text, _, _) = await Run(p);
            // The expected text is the default header line, then the code, then the sequence
            // joined into "  // sort list".
            Assert.EndsWith("// Complete the following C#.\nvar list = Load();\n  // sort list", text);

            // Custom lines passed as the third argument replace the default header. The first gets
            // "// " and the second "  // ".
            var (custom, _, _) = await Stream(Service(p).ProcessRequestAsync(p, Formatting, new[] { "first", "second" }, default));
            Assert.EndsWith("// first\n  // second\nvar list = Load();\n  // sort list", custom);
        }

        [Theory]
        [InlineData(Platform.GoogleAi, "The request has no text")]
        [InlineData(Platform.OpenAI, "Messages have no content")]
        public async Task ARefusedRequestBecomesAnErrorChunk(Platform platform, string message)
        {
            // A blank message is refused. Each platform reports its own message as one error and
            // no text.
            var (text, errors, _) = await Run(Params(platform, RequestAction.Chat, conversation: new List<ChatMessage> { ChatMessage.FromUser(" ") }));
            Assert.Equal("", text);
            Assert.Equal(new[] { message }, errors);
        }

        [Fact]
        public async Task UnhandledActionStreamsNothing()
        {
            // RequestAction.Code gives a stream with no chunks and no exception.
            var (_, _, chunks) = await Run(Params(Platform.GoogleAi, RequestAction.Code));
            Assert.Equal(0, chunks);
        }

        [Fact]
        public void IntersectionIsTheLongestPrefixOfTheAnswerInTheOriginal()
        {
            // The longest prefix of the answer "int Add2" found in the original is "int Add". The
            // 9 is where it ends in the original: 2 leading spaces plus 7 characters.
            Assert.Equal(("int Add", 9), Utilities.GetIntersectionOfTexts("  int Add(a)", "int Add2"));
            // No shared prefix gives an empty string at 0. Identical texts give the whole text,
            // ending at 3.
            Assert.Equal(("", 0), Utilities.GetIntersectionOfTexts("abc", "xyz"));
            Assert.Equal(("abc", 3), Utilities.GetIntersectionOfTexts("abc", "abc"));
        }

        [Fact]
        public void CommentsParseAsCommandsOrFreePrompts()
        {
            // The four-space indent comes back as both leading text and whitespace, and the marker
            // keeps the indent plus "//". The contents lose the marker and the line break.
            Assert.True(CommentHelper.IsValidComment(CommentType.DoubleSlash, "    // chat: why is it slow\r\n", out var contents, out var leadingText, out var marker, out var ws));
            Assert.Equal(("chat: why is it slow", "    ", "    //", "    "), (contents, leadingText, marker, ws));
            // "chat:" is a known command, so Parse returns Chat options with the rest as their
            // prompt and no free prompt.
            var (options, prompt) = Command.Instance.Parse(contents);
            Assert.Null(prompt);
            Assert.Equal(RequestAction.Chat, options.Action);
            Assert.Equal("why is it slow", options.GetPrompt());

            // Text without a command gives null options and the trimmed text. "3:" is not a
            // command, so the whole of "3: items" stays the prompt.
            Assert.Equal((null, "sort the list"), Command.Instance.Parse(" sort the list "));
            Assert.Equal((null, "3: items"), Command.Instance.Parse("3: items"));
            // Code is not a hash comment, so the contents come back null.
            Assert.False(CommentHelper.IsValidComment(CommentType.Hash, "int x = 1;", out contents, out _, out _, out _));
            Assert.Null(contents);
            // The upper-case ".SQL" key finds its language, whose comment type displays as "--".
            Assert.Equal("--", LanguageData.Language2CommentType[(int)LanguageData.Extension2Language[".SQL"]].GetDisplayName());
        }

    }
}
