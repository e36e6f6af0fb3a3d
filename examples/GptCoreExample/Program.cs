/*
 * Runs two sample requests on each AI platform and prints what comes back. Each pass of the loop
 * writes the platform into the shared VSSettings singleton, builds request options from it and
 * hands the RequestParams to Print, which picks the service from the params' platform and streams
 * its output.
 */
using System;
using System.Collections.Generic;
using Garberia.Comment2GPT.GptCore;
using Garberia.UnityCodeAssist.ProjectData;
using OpenAI.ObjectModels.RequestModels;

// Sends what the CodeLens panel sends for a Tell prompt (a chat) and an Edit prompt (a custom
// prompt with the method as input) through both AI services. Keys come from the environment.
const string method = "public int Add(int a, int b)\n{\n    return a + b;\n}";
var formatting = new FormattingParams("", "// ", "\n", "");

foreach (var platform in new[] { Platform.OpenAI, Platform.GoogleAi })
{
    // This is set before the options below are built from the same settings instance.
    VSSettings.Instance.GptDefaultPlatform = platform.ToString();

    var chatOptions = new RequestOptions(VSSettings.Instance, RequestAction.Chat, "C#");
    var conversation = new List<ChatMessage> { ChatMessage.FromUser(method), ChatMessage.FromUser("Explain this method") };
    await Print(platform + " chat", new RequestParams(chatOptions, null, null, null, conversation));

    var editOptions = new RequestOptions(VSSettings.Instance, RequestAction.CustomPrompt, "C#");
    // The prompt is passed as separate words, so "Add argument checks" becomes three entries.
    editOptions.OverrideWith(new RequestOptions { PromptSequence = "Add argument checks".Split(' ') });
    await Print(platform + " edit", new RequestParams(editOptions, null, null, method, null));
}

async System.Threading.Tasks.Task Print(string title, RequestParams requestParams)
{
    Console.WriteLine($"== {title} ({requestParams.Model})");
    try
    {
        IAiService service = requestParams.Platform == Platform.OpenAI ? AIService.GetInstance(requestParams) : GeminiAiService.GetInstance(requestParams);
        // Each streamed pair holds either a chunk or, when the result is null, an error.
        await foreach (var (result, error) in service.ProcessRequestAsync(requestParams, formatting, null, default))
            Console.WriteLine(result != null ? "chunk: " + result : "error: " + error);
    }
    catch (ApiKeyNullException e)
    {
        Console.WriteLine(e.Message);
    }
}
