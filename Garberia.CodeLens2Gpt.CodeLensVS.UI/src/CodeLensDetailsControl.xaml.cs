/*
 * Provides the details panel shown under a method's CodeLens entry, which lists prompts and runs
 * the one chosen against an AI service. Static dictionaries map a data point id or a text view to
 * the live panel by weak reference, so that static command and cancel handlers can reach the right
 * instance. Choosing a prompt sets the state, shows the response area or returns focus to the
 * editor, then queues GenerateCode on the UI thread. GenerateCode calls GenerateCodeAuxAsync,
 * which builds the request from the buffer text around the method and streams the reply into the
 * panel or the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

using OpenAI.ObjectModels;
using OpenAI.ObjectModels.RequestModels;

using Garberia.UnityCodeAssist.ProjectData;
using Garberia.UnityCodeAssist.CommonVS;

using Garberia.Comment2GPT.GptCore;
using Garberia.Comment2GPT.GptVS;

using Garberia.CodeLens2Gpt.Common;
using Garberia.CodeLens2Gpt.CodeLensVS.UI.Model;
using System.Threading;
using Serilog;
using System.Threading.Tasks;
using System.IO;
using Microsoft.VisualStudio.Threading;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI
{
    public partial class CodeLensDetailsControl : UserControl, IDisposable
    {
        private readonly ITextView _textView;
        private readonly Guid _dataPointId;
        /// <summary>
        /// Keyed by editor view so OnCancelRequest can find the panel whose request is writing into
        /// that view; an entry exists only while GenerateCode runs.
        /// </summary>
        private static readonly Dictionary<ITextView, WeakReference<CodeLensDetailsControl>> _panelsByTextView = new Dictionary<ITextView, WeakReference<CodeLensDetailsControl>>();

        /// <summary>
        /// Starts as List, the enum's first value, so a new panel shows the prompt list.
        /// </summary>
        private State CurState;

        /// <summary>
        /// Token source of the request in flight, or null; GenerateCode replaces it and
        /// CancelPreviousRequest cancels and clears it.
        /// </summary>
        private CancellationTokenSource _lastCancellation;
        private readonly object _lastCancellationLock = new object();

        /// <summary>
        /// The panel's data comes from the connection handler, looked up by the details' data point
        /// id.
        /// </summary>
        public CodeLensDetailsControl(ITextView textView, CodeLens2Gpt.Common.CodeLensDetails details)
        {
            InitializeComponent();

            _textView = textView;
            _dataPointId = details.DataPointId;
            DataContext = CodeLensConnectionHandler.GetDetailsData(_dataPointId);

            // Overwrites any earlier panel for the same data point, so commands for that id go to
            // the newest panel.
            _panelsByDataPoint[_dataPointId] = new WeakReference<CodeLensDetailsControl>(this);

            // Passing false skips UpdateLayout, since the control has not been laid out yet while
            // it is being built.
            DisplayPromptList(false);

            Serilog.Log.Information("Displaying CodeLens");
            AnalyticsCodeLens2Gpt.AddDesignEvent("Display");

            // Removing first keeps this instance subscribed at most once.
            _textView.LayoutChanged -= _textView_LayoutChanged;
            _textView.LayoutChanged += _textView_LayoutChanged;
        }

        /// <summary>
        /// When the editor re-lays out changed lines, all CodeLens data points are refreshed.
        /// </summary>
        private void _textView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Scrolling alone moves lines without changing them, so it causes no refresh.
            if (e.VerticalTranslation || e.HorizontalTranslation)
                return;

            if (!e.NewOrReformattedLines.Any())
                return;

            // Run blocks the calling UI thread until the refresh finishes; failures are logged and
            // not passed on to the editor's event.
            ThreadHelper.JoinableTaskFactory.Run(async () =>
            {
                try
                {
                    await CodeLensConnectionHandler.RefreshAllCodeLensDataPointsAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensDetailsControl), nameof(_textView_LayoutChanged));
                }
            });
        }

        public void Dispose()
        {
            try
            {
                // Only the data point entry is removed; the _panelsByTextView entry is cleared by
                // GenerateCode's finally block.
                _panelsByDataPoint.Remove(_dataPointId);
                _textView.LayoutChanged -= _textView_LayoutChanged;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensDetailsControl), nameof(Dispose));
            }
        }

        /// <summary>
        /// Cancels the stored request, if any, and clears the field; a running GenerateCode sees
        /// the token and stops writing further chunks.
        /// </summary>
        private void CancelPreviousRequest()
        {
            var lastCancellation = _lastCancellation;
            if (lastCancellation != null)
            {
                lastCancellation.Cancel();
                lock (_lastCancellationLock)
                {
                    _lastCancellation = null;
                }
                Log.Information("Cancelled last operation");
            }

            // Raised even when nothing was pending, so every new GenerateCode call first signals
            // an end.
            VSCommonEvents.CodeGenerationEnd();
        }

        /// <summary>
        /// Called with the view the cancel came from; it does nothing if no request from a live
        /// panel is registered for that view.
        /// </summary>
        public static void OnCancelRequest(ITextView textView)
        {
            if (_panelsByTextView.TryGetValue(textView, out var weakRef))
            {
                if (weakRef.TryGetTarget(out var target))
                {
                    target.CancelPreviousRequest();
                }
            }
        }

        /// <summary>
        /// Routes a command to the panel registered for the data point; the command is dropped if
        /// the panel is gone or was collected.
        /// </summary>
        public static void OnCommandExecute(Guid dataPointId, CodeLensCommandTypes commandType)
        {
            if (_panelsByDataPoint.TryGetValue(dataPointId, out var weakRef))
            {
                if (weakRef.TryGetTarget(out var target))
                {
                    switch (commandType)
                    {
                        // This command needs no work in the panel.
                        case CodeLensCommandTypes.TryUnityCodeAssist:
                            break;
                        case CodeLensCommandTypes.GoBack:
                            target.CommandGoBack();
                            break;
                        case CodeLensCommandTypes.CopyMessageToClipboard:
                            target.CommandCopyMessage();
                            break;
                        case CodeLensCommandTypes.EditPrompts:
                            Log.Error("{Enum} shouldn't be called at {Location}",
                                nameof(CodeLensCommandTypes.EditPrompts), nameof(OnCommandExecute));
                            break;
                        case CodeLensCommandTypes.EditOptions:
                            Log.Error("{Enum} shouldn't be called at {Location}",
                                nameof(CodeLensCommandTypes.EditOptions), nameof(OnCommandExecute));
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Any running request is cancelled first; from the list, going back leaves the panel and
        /// focuses the editor, and from a response it goes back to the list.
        /// </summary>
        private void CommandGoBack()
        {
            CancelPreviousRequest();

            if (CurState == State.List)
            {
                Close();
                return;
            }

            CurState = State.List;
            DisplayPromptList(true);
        }

        /// <summary>
        /// In Tell state copies the shown response; otherwise copies the source text of the first
        /// method instruction from the current buffer.
        /// </summary>
        private void CommandCopyMessage()
        {
            string text = null;

            if (CurState == State.Tell)
            {
                // May hold a partial answer if the stream is still running.
                text = TextBlockResponse.Text;
            }
            else
            {
                if (CurState == State.Edit)
                {
                    Log.Error("Invalid state {State} at {Location}", CurState, nameof(CommandCopyMessage));
                }

                if (DataContext is DetailsData detailsData)
                {
                    // Only the first instruction's span is used; a null list or empty list gives
                    // null and is logged below.
                    var instruction = detailsData.MethodInstructions?.FirstOrDefault();
                    // Copies only when the span lies within the snapshot; a method that ends
                    // exactly at the end of the file is copied too.
                    if (instruction != null && instruction.Value.TextLength > 0 &&
                        instruction.Value.TextStart + instruction.Value.TextLength <= _textView.TextBuffer.CurrentSnapshot.Length)
                    {
                        text = _textView.TextBuffer.CurrentSnapshot.GetText(instruction.Value.TextStart, instruction.Value.TextLength);
                    }
                    else
                    {
                        Log.Error("Invalid instruction {@Instruction}", instruction);
                    }
                }
                else
                {
                    Log.Error("Invalid dataContext type {Type}", DataContext.GetType());
                }
            }

            if (!string.IsNullOrEmpty(text))
            {
                Clipboard.SetText(text);
            }
        }

        /// <summary>
        /// Runs the prompt bound to the double-clicked item and marks the event handled so the list
        /// does not handle it again.
        /// </summary>
        private void OnInstructionDoubleClick(object sender, MouseButtonEventArgs args)
        {
            try
            {
                if (sender is Control control && control.DataContext is InstructionData instr)
                {
                    RunInstruction(instr);
                    args.Handled = true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Unhandled exception at {Location}", nameof(OnInstructionDoubleClick));
            }
        }

        /// <summary>
        /// Order matters: the state is set before GenerateCode so PrintMessageAsync and the stream
        /// code know whether to write to the panel or to the buffer.
        /// </summary>
        private void RunInstruction(InstructionData instr)
        {
            Log.Information("Prompt {Prompt} is chosen", instr.Label);
            AnalyticsCodeLens2Gpt.AddDesignEvent("PromptTitle:" + instr.Label);
            AnalyticsCodeLens2Gpt.AddDesignEvent("PromptKind:" + instr.Kind.ToString());

            // A kind other than Tell or Edit throws here, before any display change or request.
            CurState = instr.Kind switch
            {
                InstructionData.InstructionKind.Tell => State.Tell,
                InstructionData.InstructionKind.Edit => State.Edit,
                _ => throw new InvalidOperationException(),
            };

            // Tell answers appear in the panel, while Edit answers are written into the editor, so
            // focus is moved there.
            if (CurState == State.Tell)
            {
                DisplayResponse();
            }
            else
            {
                if (CurState == State.Edit)
                {
                    Close();
                }
                else
                {
                    Log.Error("Invalid state {State} at {Location}", CurState, nameof(RunInstruction));
                }
            }

            // Queued and not awaited; this method returns before any response arrives.
            GenerateCode(instr);
        }

        /// <summary>
        /// Clears the previous answer and shows the progress line; UpdateLayout resizes the panel
        /// at once.
        /// </summary>
        private void DisplayResponse()
        {
            TextBlockResponse.Text = "";
            TextBlockResponse.Visibility = Visibility.Visible;
            TextBlockProgress.Visibility = Visibility.Visible;
            ListViewPrompts.Visibility = Visibility.Collapsed;

            this.UpdateLayout();
        }

        private void DisplayPromptList(bool updateLayout = true)
        {
            TextBlockResponse.Visibility = Visibility.Collapsed;
            TextBlockProgress.Visibility = Visibility.Collapsed;
            ListViewPrompts.Visibility = Visibility.Visible;

            if (updateLayout)
            {
                this.UpdateLayout();
            }
        }

        /// <summary>
        /// Moves keyboard focus to the editor's active view, leaving the panel; if the text manager
        /// or the view cannot be had, nothing happens.
        /// </summary>
        private void Close()
        {
            var textManager = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
            IVsTextView pView = null;

            if (textManager == null)
                return;

            // The first argument asks for the view that must have focus.
            textManager.GetActiveView(1, null, out pView);

            if (pView == null)
                return;

            pView.SendExplicitFocus();
        }

        /// <summary>
        /// Only the progress line is hidden; the response text stays visible.
        /// </summary>
        private void OnCodeGenerationEnd()
        {
            TextBlockProgress.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes a message on the UI thread. In Tell state it replaces the panel text and returns
        /// 0; otherwise each non-empty line is inserted as a comment at the caret position,
        /// selected, and spaced 100 ms apart. The return value is the number of characters
        /// inserted. Example with marker "//", indentation of four spaces and "\r\n": "a\n\nb"
        /// inserts "//a\r\n" (5) then "    //b\r\n" (9), skips the empty line, and returns 14.
        /// </summary>
        private async Task<int> PrintMessageAsync(SnapshotPoint caretPosition, string message, FormattingParams formattingParams, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(message))
                return 0;

            Log.Debug("Printing message {Message}", message);

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // The panel shows one message at a time, so the whole text is set in one step.
            if (CurState == State.Tell)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TextBlockResponse.Text = message;
                return 0;
            }

            // StringReader splits on \r, \n or \r\n, so the message's own line breaks are replaced
            // by the buffer's.
            using var sr = new StringReader(message);

            var startPosition = caretPosition.Position;
            var totalLength = 0;

            bool isFirstLine = true;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var line = await sr.ReadLineAsync();
                if (line == null)
                    break;

                // Blank lines are skipped so no empty comment lines are written.
                if (string.IsNullOrEmpty(line))
                    continue;

                // The first line is inserted where the caret sits, after the existing indentation,
                // so it gets only the marker; later lines start a fresh line and need the
                // indentation too.
                if (isFirstLine)
                {
                    isFirstLine = false;
                    line = formattingParams.LeadingComment + line + formattingParams.LineBreak;
                }
                else
                {
                    line = formattingParams.LeadingWhitespaceAndComment + line + formattingParams.LineBreak;
                }

                // Each line goes right after the text already inserted, so lines stay in order.
                Span span = new Span(startPosition + totalLength, 0);
                var snapshot = _textView.TextBuffer.Replace(span, line);
                totalLength += line.Length;

                _textView.Selection.Select(new SnapshotSpan(snapshot, startPosition, totalLength), false);

                // Spaces the lines out so they appear one by one.
                await Task.Delay(100);
            }

            // Callers add this to their running offset so later output goes after the message.
            return totalLength;
        }

        /// <summary>
        /// Cancels any earlier request, stores a new token source, and queues the request on the UI
        /// thread at background priority. Cancellation ends quietly; a missing API key or any other
        /// failure is written where the answer would go. The finally block always runs the end
        /// steps.
        /// </summary>
        private void GenerateCode(InstructionData instr)
        {
            // The cancel also raises the end event before the new request begins.
            CancelPreviousRequest(); //Otherwise, other method's output may come and mess it up

            var cancellation = new CancellationTokenSource();
            lock (_lastCancellationLock)
            {
                _lastCancellation = cancellation;
            }

            // FileAndForget reports unobserved failures under the given name instead of letting
            // them pass silently.
            ThreadHelper.JoinableTaskFactory.StartOnIdle(async () =>
            {
                await Task.Yield();

                try
                {
                    try
                    {
                        cancellation.Token.ThrowIfCancellationRequested();

                        // Only editor edits raise the begin event; the end event in finally is
                        // raised for every kind.
                        if (instr.Kind != InstructionData.InstructionKind.Tell)
                        {
                            VSCommonEvents.CodeGenerationBegin();
                        }

                        // A leftover key means another panel's request on the same view is still
                        // registered; this panel takes the entry over.
                        if (_panelsByTextView.ContainsKey(_textView))
                        {
                            Serilog.Log.Warning("{Dict} already has key for {Key} at {Location}",
                                nameof(_panelsByTextView), _textView.ToString(), nameof(GenerateCode));
                        }
                        _panelsByTextView[_textView] = new WeakReference<CodeLensDetailsControl>(this);

                        await GenerateCodeAuxAsync(instr, cancellation.Token);
                    }
                    catch (OperationCanceledException e)
                    {
                        Serilog.Log.Debug("Exception {@Exception} caught at {Location}", e, nameof(GenerateCode));
                    }
                    catch (ApiKeyNullException e)
                    {
                        // The message below gives the setup steps, naming the options path from
                        // GptCore when it has one.
                        Serilog.Log.Debug("Exception {@Exception} caught at {Location}", e, nameof(GenerateCode));

                        var optionsPath = "Tools->Options->CodeLens2GPT->General->Authentication";
                        var pathFromGptCore = GptCoreEvents.GetOptionsPathOfApiKey();
                        if (!string.IsNullOrEmpty(pathFromGptCore))
                            optionsPath = pathFromGptCore;

                        var apiKeyNullMessage = $"To use this extension, you need an OpenAI account and provide it's API key to this extension" +
                                $"\r\nhttps://platform.openai.com/account/api-keys" +
                                $"\r\n\r\nProvide key by one of the below" +
                                $"\r\n\r\n* Create an environment variable called OPENAI_API_KEY with the API key" +
                                $"\r\n* Create a file with name .openai under user profile directory with the API key" +
                                $"\r\n* Set API key in options, {optionsPath}";

                        // Printed only when the file's language is known; otherwise only the log
                        // entry remains.
                        if (GetPrintLineArgs(_textView, instr, out SnapshotPoint caretPosition, out FormattingParams formattingParams))
                        {
                            await PrintMessageAsync(caretPosition, apiKeyNullMessage, formattingParams, cancellation.Token);
                        }
                    }
                    catch (Exception e)
                    {
                        // The full exception text, stack included, is shown as comment lines or in
                        // the panel.
                        Serilog.Log.Error(e, "Exception at {Location}", nameof(GenerateCode));

                        if (GetPrintLineArgs(_textView, instr, out SnapshotPoint caretPosition, out FormattingParams formattingParams))
                        {
                            await PrintMessageAsync(caretPosition, e.ToString(), formattingParams, cancellation.Token);
                        }
                    }
                }
                finally
                {
                    // Always hides progress, raises the end event and drops this view's cancel
                    // route if it still leads to this panel, whether the request finished, failed
                    // or was cancelled.
                    OnCodeGenerationEnd();
                    VSCommonEvents.CodeGenerationEnd();
                    if (_panelsByTextView.TryGetValue(_textView, out var weakRef) && weakRef.TryGetTarget(out var target) && target == this)
                        _panelsByTextView.Remove(_textView);
                }
            }, VsTaskRunContext.UIThreadBackgroundPriority)
           .FileAndForget("vs/CodeLens2GPT/GetResponse");
        }

        /// <summary>
        /// Works out the caret position and comment formatting for error output, as
        /// GenerateCodeAuxAsync does; returns false, with null formatting, when the file has no
        /// extension or its language is unknown.
        /// </summary>
        private static bool GetPrintLineArgs(ITextView textView, InstructionData instr, out SnapshotPoint caretPosition, out FormattingParams formattingParams)
        {
            // GetExtension keeps the leading dot, so the lookup key has the form ".cs".
            var extension = Path.GetExtension(instr.FilePath);
            if (extension == null || string.IsNullOrEmpty(extension))
            {
                caretPosition = default;
                formattingParams = null;
                return false;
            }

            if (!LanguageData.Extension2Language.TryGetValue(extension, out Language language))
            {
                caretPosition = default;
                formattingParams = null;
                return false;
            }

            // Set print line args
            caretPosition = new SnapshotPoint(textView.TextSnapshot, instr.TextStart);

            // Formatting comes from the line where the method starts.
            var lineNumber = textView.TextSnapshot.GetLineNumberFromPosition(instr.TextStart);
            var cursorLine = textView.TextSnapshot.GetLineFromLineNumber(lineNumber);

            // The last line of a buffer has no break, so the system newline is used instead.
            var lineBreak = cursorLine.GetLineBreakText();
            if (lineBreak.Length == 0)
                lineBreak = Environment.NewLine;

            var commentString = LanguageData.Language2CommentType[(int)language].GetDisplayName();
            // Example: for "    void M()" the indentation is four spaces, so later lines begin
            // with four spaces and the comment marker.
            var leadingWs = GetLeadingWhitespace(cursorLine.GetText());

            var leadingWsWithComment = leadingWs + commentString;

            // The last argument is the leading comment, the marker the first printed line gets.
            formattingParams = new FormattingParams(leadingWs, leadingWsWithComment, lineBreak, commentString);
            return true;
        }

        /// <summary>
        /// Builds the request from the method text and settings, picks the service by platform, and
        /// applies each streamed chunk on the UI thread. Tell chunks go to the panel; Edit chunks
        /// rebuild a replacement of the method span; other chunks are inserted at the method start.
        /// Unknown extensions, unknown languages or a span past the end of the snapshot end the
        /// method without a request.
        /// </summary>
        private async Task GenerateCodeAuxAsync(InstructionData instr, CancellationToken cancellationToken)
        {
            // Cancellation can happen between queueing and running, so it is checked before any
            // work.
            cancellationToken.ThrowIfCancellationRequested();

            await Task.Yield();

            var extension = Path.GetExtension(instr.FilePath);
            if (extension == null || string.IsNullOrEmpty(extension))
                return;
            AnalyticsCodeLens2Gpt.AddDesignEvent("FileExtension:" + extension);

            if (!LanguageData.Extension2Language.TryGetValue(extension, out Language language))
                return;

            var displayLanguage = LanguageData.Language2DisplayName[(int)language];
            AnalyticsCodeLens2Gpt.AddDesignEvent("FileLanguage:" + displayLanguage);

            // The span was recorded on an earlier snapshot; if the buffer has since shrunk below
            // its end, the request is dropped.
            if (_textView.TextSnapshot.Length < instr.TextStart + instr.TextLength)
            {
                Log.Warning("Invalid text snapshot with args snapshotLength:{SL}, textStart:{TS}, textLength:{TL} at {Location}",
                    _textView.TextSnapshot.Length, instr.TextStart, instr.TextLength, nameof(GenerateCodeAuxAsync));
                return;
            }

            // Output and context are measured from the method's start offset.
            var caretPosition = new SnapshotPoint(_textView.TextSnapshot, instr.TextStart);

            var beginningLineNumber = _textView.TextSnapshot.GetLineNumberFromPosition(instr.TextStart);
            // Line of the end offset, used to read trailing text.
            var endingLineNumber = _textView.TextSnapshot.GetLineNumberFromPosition(instr.TextStart + instr.TextLength);

            var cursorLine = _textView.TextSnapshot.GetLineFromLineNumber(beginningLineNumber);
            var lineBreak = cursorLine.GetLineBreakText();
            if (lineBreak.Length == 0)
                lineBreak = Environment.NewLine;
            var commentString = LanguageData.Language2CommentType[(int)language].GetDisplayName();
            var leadingWs = GetLeadingWhitespace(cursorLine.GetText());
            var leadingWsWithComment = leadingWs + commentString; // same with editor custom prompt
            var formattingParams = new FormattingParams(leadingWs, leadingWsWithComment, lineBreak, commentString);

            string[] promptSequence = null;
            // Tell becomes a chat request and Edit a custom prompt that rewrites the method.
            var action = instr.Kind switch
            {
                InstructionData.InstructionKind.Tell => RequestAction.Chat,
                InstructionData.InstructionKind.Edit => RequestAction.CustomPrompt,
                _ => throw new Exception("Invalid InstructionKind " + instr.Kind.ToString())
            };

            // The second options object is built from the action the first ends up with, then the
            // first is laid over it, so its values win where both have them.
            var baseOptions = new RequestOptions(VSSettings.Instance, action, displayLanguage);
            var hardcodedAction = baseOptions.Action.GetValueOrDefault();
            var options = new RequestOptions(VSSettings.Instance, hardcodedAction, displayLanguage);

            options.OverrideWith(baseOptions); // baseOptions should have first priority

            var leadingText = GetLeadingText(options, caretPosition, beginningLineNumber);
            var trailingText = GetTrailingText(options, caretPosition, endingLineNumber);

            var inputText = GetInputText(options, formattingParams, instr);

            var leadingConversation = GetLeadingConversation(language, options, caretPosition, beginningLineNumber, formattingParams);
            // For a custom prompt the prompt text is split on single spaces into the prompt
            // sequence.
            if (baseOptions.Action == RequestAction.CustomPrompt)
            {
                var promptSeq = new RequestOptions
                {
                    PromptSequence = instr.Prompt.Split(' ')
                };
                options.OverrideWith(promptSeq);
            }
            else if (baseOptions.Action == RequestAction.Chat)
            {
                // GetLeadingConversation and GetInputTextForChat return null when the action of
                // the options passed is not Chat, so these throws end the request in that case.
                if (leadingConversation == null)
                    throw new ArgumentNullException(nameof(leadingConversation));

                var inputForChat = GetInputTextForChat(baseOptions, instr);
                if (inputForChat == null)
                    throw new ArgumentNullException(nameof(inputForChat));

                // The method text goes first, then the prompt, after any conversation read from
                // the comments above.
                leadingConversation.Add(ChatMessage.FromUser(inputForChat));
                leadingConversation.Add(ChatMessage.FromUser(instr.Prompt));
            }

            var requestParams = new RequestParams(options, leadingText, trailingText, inputText, leadingConversation);

            Log.Debug("Request params: {@RequestParams}", requestParams);

            IAiService aiService;
            // OpenAI and Azure OpenAI share one service, and the two Gemini platforms share the
            // other; any other platform throws.
            if (requestParams.Platform == Platform.OpenAI || requestParams.Platform == Platform.AzureOpenAI)
            {
                aiService = AIService.GetInstance(requestParams);
            }
            else if (requestParams.Platform == Platform.GoogleAi || requestParams.Platform == Platform.VertexAi)
            {
                aiService = GeminiAiService.GetInstance(requestParams);
            }
            else
            {
                throw new Exception("Invalid Platform type");
            }
            // The stream is lazy; nothing is sent until the loop below starts reading it.
            var lines = aiService.ProcessRequestAsync(requestParams, formattingParams, promptSequence, cancellationToken);

            // Set false only after a result chunk, so error chunks do not count as the first
            // chunk.
            bool isFirstChunk = true;
            var initialPosition = instr.TextStart;
            var totalLength = 0;

            StringBuilder totalResponse = null;
            StringBuilder totalResponseWithLeadingWhitespace = null;
            string initialText = null;

            // In this mode every chunk rebuilds the whole replacement for the method span, rather
            // than adding text.
            bool replaceWholeTextOfFile = requestParams.Action == RequestAction.CustomPrompt;
            if (replaceWholeTextOfFile)
            {
                totalResponse = new StringBuilder();
                totalResponseWithLeadingWhitespace = new StringBuilder();
                // The text being rewritten: the request input, or else the whole buffer text.
                initialText = requestParams.Input ?? _textView.TextBuffer.CurrentSnapshot.GetText();
            }

            // Length of the text now in the buffer at the method start; each replace removes
            // exactly what the previous one wrote.
            var lastReplaceLength = instr.TextLength;

            await foreach (var (chunkResult, chunkResultWithError) in lines)
            {
                // Display error text, exclusive to result text
                if (chunkResultWithError != null && !string.IsNullOrEmpty(chunkResultWithError))
                {
                    // Errors go after whatever has been inserted so far, and the offset grows by
                    // what was printed.
                    var snapshotPoint = new SnapshotPoint(caretPosition.Snapshot, initialPosition + totalLength);
                    var preResultLength = await PrintMessageAsync(snapshotPoint, chunkResultWithError, formattingParams, cancellationToken);
                    totalLength += preResultLength;
                }
                else if (chunkResult != null && !string.IsNullOrEmpty(chunkResult))
                {
                    // Checked before applying so no chunk lands after a cancel.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    Log.Debug("Stream chunk recieved: {Chunk}", chunkResult);

                    // The raw reply is kept alongside the indented copy.
                    totalResponse?.Append(chunkResult);
                    // Each line break in the chunk becomes the buffer's break plus the method's
                    // indentation. Example with "\r\n" and four spaces: "a\nb" becomes "a\r\n
                    // b".
                    var chunkWithLeadingWhitespace = Regex.Replace(chunkResult, @"(\r\n|\r|\n)", formattingParams.LineBreak + formattingParams.LeadingWhitespace);
                    totalResponseWithLeadingWhitespace?.Append(chunkWithLeadingWhitespace);

                    // modify text on main thread
                    await ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        try
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                            cancellationToken.ThrowIfCancellationRequested();

                            // Tell chunks grow the panel text; the first chunk replaces the empty
                            // text set by DisplayResponse.
                            if (instr.Kind == InstructionData.InstructionKind.Tell)
                            {
                                if (isFirstChunk)
                                {
                                    TextBlockResponse.Text = chunkResult;
                                }
                                else
                                {
                                    TextBlockResponse.Text += chunkResult;
                                }
                            }
                            else if (replaceWholeTextOfFile)
                            {
                                // All three are set together when this mode starts, so this only
                                // guards an unexpected state.
                                if (initialText is null || totalResponse is null || totalResponseWithLeadingWhitespace is null)
                                {
                                    Log.Error("Variable initialText:{InitialText} or totalResponse:{TotalResponse} is null", initialText, totalResponse);
                                    return;
                                }
                                // Splits the original text at the point the reply has reached: pre
                                // is the reply text so far, cursor the index in the original where
                                // its rest begins. A negative cursor skips this chunk.
                                var (pre, cursor) = Utilities.GetIntersectionOfTexts(initialText, totalResponseWithLeadingWhitespace.ToString());

                                if (cursor < 0)
                                {
                                    Log.Error("CursorIndex is invalid {CursorIndex} for '{InitialText}', '{TotalResponse}'", cursor,
                                        initialText, totalResponseWithLeadingWhitespace.ToString());
                                    return;
                                }

                                // The preview is the reply so far, a line break, then the original
                                // text from that index on, so code not yet rewritten stays
                                // visible.
                                var post = initialText.Substring(cursor);
                                var scheduledReplaceText = pre + formattingParams.LineBreak + post;

                                // Replaces the last preview, starting at the method start, with
                                // the new one and selects the rewritten part.
                                var snapshot = _textView.TextBuffer.Replace(new Span(instr.TextStart, lastReplaceLength), scheduledReplaceText);
                                _textView.Selection.Select(new SnapshotSpan(snapshot, instr.TextStart, pre.Length), false);

                                // The next replace must cover exactly this preview.
                                lastReplaceLength = scheduledReplaceText.Length;
                            }
                            else
                            {
                                // Plain insert mode: each chunk goes after the text inserted so
                                // far, and totalLength grows by its length.
                                var snapshot = _textView.TextBuffer.Insert(initialPosition + totalLength, chunkResult);
                                totalLength += chunkResult.Length;

                                // A line break follows the first chunk, so the inserted text stays
                                // on its own line; the break lies after the selected range and is
                                // not counted in totalLength.
                                if (isFirstChunk)
                                {
                                    snapshot = _textView.TextBuffer.Insert(initialPosition + totalLength, formattingParams.LineBreak);
                                }

                                _textView.Selection.Select(new SnapshotSpan(snapshot, initialPosition, totalLength), false);
                            }

                            await Task.Yield();
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Unhandled exception at {Location} at RunAsync_Chunk", nameof(GenerateCodeAuxAsync));
                        }
                    });

                    // Checked again because the cancel may have come while the chunk was applied.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // Only reached for result chunks, so the next chunk appends in Tell mode.
                    isFirstChunk = false;
                }
            }

            // After a complete stream the preview is swapped for the full indented reply, dropping
            // any leftover original text; on cancel or with no result chunks the buffer keeps the
            // last preview or stays as it was.
            if (replaceWholeTextOfFile && !isFirstChunk && !cancellationToken.IsCancellationRequested)
            {
                if (initialText is null || totalResponse is null || totalResponseWithLeadingWhitespace is null)
                {
                    Log.Error("Variable totalResponse:{TotalResponse} is null", totalResponse);
                    return;
                }

                // Uses the indented copy so every line has the method's indentation.
                var scheduledReplaceText = totalResponseWithLeadingWhitespace.ToString();

                var snapshot = _textView.TextBuffer.Replace(new Span(instr.TextStart, lastReplaceLength), scheduledReplaceText);
                _textView.Selection.Select(new SnapshotSpan(snapshot, instr.TextStart, scheduledReplaceText.Length), false);

                lastReplaceLength = scheduledReplaceText.Length;
            }
        }

        /// <summary>
        /// Counts whitespace characters from the start of the line up to the first other one.
        /// Example: "\t  int x;" gives "\t  "; an all-whitespace or empty line is returned whole.
        /// </summary>
        private static string GetLeadingWhitespace(string line)
        {
            int totalWhitespaceCount = 0;
            foreach (var c in line)
            {
                if (char.IsWhiteSpace(c) == false)
                    break;

                totalWhitespaceCount++;
            }

            var leadingWhitespace = line.Substring(0, totalWhitespaceCount);
            return leadingWhitespace;
        }

        /// <summary>
        /// Walks upward from the line above beginningLineNumber, rebuilding chat history from comment
        /// lines; lines with the extra "\t\t" after the comment marker become System messages,
        /// other command comments become User messages.
        /// </summary>
        private IList<ChatMessage>? GetLeadingConversation(Language language, RequestOptions options, SnapshotPoint caretPosition, int beginningLineNumber, FormattingParams formattingParams)
        {
            // Only chat requests carry a conversation; null tells the caller there is none.
            if (options.Action != RequestAction.Chat)
                return null;

            var result = new List<ChatMessage>();

            var sb = new StringBuilder();
            string lastRole = null;

            // Comment lines with this extra prefix are read as replies already written into the
            // file.
            var userPrefix = "\t\t";
            var withUserComment = formattingParams.LeadingWhitespaceAndComment + userPrefix;

            // The plain comment prefix also matches the "\t\t" lines, so the longer prefix is
            // tested first below.
            var systemComment = formattingParams.LeadingWhitespaceAndComment;

            // Starting from the method's first line, so the scan begins with the line above it.
            var startingLineNumber = beginningLineNumber;

            // Walks up line by line; consecutive lines of one role are merged into one message,
            // and a change of role pushes the finished message to the front, so the result is in
            // top-to-bottom order.
            while (true)
            {
                startingLineNumber--;
                if (startingLineNumber <= 0)
                    return result;

                var span = _textView.TextBuffer.CurrentSnapshot.GetLineFromLineNumber(startingLineNumber).ExtentIncludingLineBreak;
                var lineText = span.GetText();

                // Text after the prefix is kept as is, line break included.
                if (lineText.StartsWith(withUserComment))
                {
                    var sent = lineText.Substring(withUserComment.Length);

                    // A role change pushes the message built so far before a new one starts.
                    if (lastRole != OpenAI.ObjectModels.StaticValues.ChatMessageRoles.System)
                    {
                        if (lastRole != null && sb.Length > 0)
                        {
                            var chatMessage = new ChatMessage(lastRole, sb.ToString());
                            result.Insert(0, chatMessage);
                        }

                        lastRole = OpenAI.ObjectModels.StaticValues.ChatMessageRoles.System;
                        sb.Clear();
                    }

                    // Inserting at the front keeps lines in file order while walking upward.
                    sb.Insert(0, sent);
                }
                else if (lineText.StartsWith(systemComment))
                {
                    // A comment that does not parse for the file's language ends the scan.
                    if (!CommentHelper.IsValidComment(LanguageData.Language2CommentType[(int)language], lineText,
                        out var contents, out var leadingText, out var leadingWhitespaceAndCommentType, out var leadingWhitespace)
                        || contents == null)
                        return result;

                    // Only a command with options and no free prompt text is accepted; otherwise
                    // the scan ends.
                    var (parsedOptions, prompt) = Command.Instance.Parse(contents);
                    if (!string.IsNullOrEmpty(prompt) || parsedOptions == null)
                        return result;

                    var chatQuery = parsedOptions.GetPrompt();
                    if (chatQuery == null)
                        return result;

                    // Same flush rule as above, for the other role.
                    if (lastRole != OpenAI.ObjectModels.StaticValues.ChatMessageRoles.User)
                    {
                        if (lastRole != null && sb.Length > 0)
                        {
                            var chatMessage = new ChatMessage(lastRole, sb.ToString());
                            result.Insert(0, chatMessage);
                        }

                        lastRole = OpenAI.ObjectModels.StaticValues.ChatMessageRoles.User;
                        sb.Clear();
                    }

                    // Prompt text from the parsed options, added at the front like the lines
                    // above.
                    sb.Insert(0, chatQuery);
                }
                else
                {
                    // The first line that is not a comment of either kind closes the block.
                    break;
                }
            }

            // Pushes the last message gathered before the loop ended.
            if (lastRole != null && sb.Length > 0)
            {
                var chatMessage = new ChatMessage(lastRole, sb.ToString());
                result.Insert(0, chatMessage);
            }

            return result;
        }

        /// <summary>
        /// Returns the text of the lines above the given line.
        /// </summary>
        private string? GetLeadingText(RequestOptions options, SnapshotPoint caretPosition, int beginningLineNumber)
        {
            // Context above the method is added only for the EditorCustomPrompt and Code actions,
            // and only when both limits are set and positive.
            if (!(options.Action == RequestAction.EditorCustomPrompt || options.Action == RequestAction.Code))
                return null;

            if (options.LeadingLines == null || options.LeadingChars == null)
                return null;

            if (options.LeadingLines <= 0 || options.LeadingChars <= 0)
                return null;

            var sb = new StringBuilder(options.LeadingChars.Value);
            var lineNumber = beginningLineNumber;

            for (int i = 1; i <= options.LeadingLines; i++)
            {
                lineNumber--;
                if (lineNumber <= 0)
                    break;

                var span = _textView.TextBuffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber).ExtentIncludingLineBreak;
                var text = span.GetText();
                // A line of at most one visible character, such as "}" or a blank line, is still
                // added but not counted toward LeadingLines.
                if (text.Trim().Length <= 1) // Exclude closing brackets
                    i--;


                // Lines are taken whole while the total stays under the character limit.
                if ((sb.Length + text.Length) < options.LeadingChars)
                {
                    sb.Insert(0, text);
                }
                else
                {
                    // The line that would reach the limit is clipped to its last characters.
                    // Example: limit 100, 90 gathered, a line of 20 keeps its last 10, giving
                    // exactly 100.
                    var remainingChars = options.LeadingChars.Value - sb.Length;
                    var textClipped = text.Substring(text.Length - remainingChars);
                    sb.Insert(0, textClipped);
                    break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mirror of GetLeadingText for Code requests: reads lines below the method's last line,
        /// appending each, up to TrailingLines lines or TrailingChars characters, stopping at the
        /// buffer's last line.
        /// </summary>
        private string? GetTrailingText(RequestOptions options, SnapshotPoint caretPosition, int endingLineNumber)
        {
            if (options.Action != RequestAction.Code)
                return null;


            if (options.TrailingLines == null || options.TrailingChars == null)
                return null;

            if (options.TrailingLines <= 0 || options.TrailingChars <= 0)
                return null;

            var sb = new StringBuilder(options.TrailingChars.Value);
            var lineNumber = endingLineNumber;

            // The loop starts at the line after the one holding the method's end offset.
            for (int i = 1; i <= options.TrailingLines; i++)
            {
                lineNumber++;
                if (lineNumber >= _textView.TextBuffer.CurrentSnapshot.LineCount)
                    break;

                var span = _textView.TextBuffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber).ExtentIncludingLineBreak;
                var text = span.GetText();
                // As above, near-empty lines are kept but not counted toward TrailingLines.
                if (text.Trim().Length <= 1) // Exclude closing brackets
                    i--;


                if ((sb.Length + text.Length) < options.TrailingChars)
                {
                    sb.Append(text);
                }
                else
                {
                    // Here the clipped line keeps its first characters. Example: limit 100, 90
                    // gathered, a line of 20 keeps its first 10.
                    var remainingChars = options.TrailingChars.Value - sb.Length;
                    var textClipped = text.Substring(0, remainingChars);
                    sb.Append(textClipped);
                    break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// For custom prompts, returns the method text from the current buffer.
        /// </summary>
        private string? GetInputText(RequestOptions options, FormattingParams formattingParams, InstructionData instructionData)
        {
            if (options.Action != RequestAction.CustomPrompt)
                return null;

            var txt = _textView.TextBuffer.CurrentSnapshot.GetText(instructionData.TextStart, instructionData.TextLength);
            // When the text does not begin with the comment marker, the method's indentation is
            // put in front of it.
            if (!txt.StartsWith(formattingParams.LeadingComment))
                txt = formattingParams.LeadingWhitespace + txt;

            return txt;
        }

        /// <summary>
        /// For chat, returns the method text from the current buffer unchanged; for any other
        /// action, null.
        /// </summary>
        private string? GetInputTextForChat(RequestOptions options, InstructionData instructionData)
        {
            if (options.Action != RequestAction.Chat)
                return null;

            var txt = _textView.TextBuffer.CurrentSnapshot.GetText(instructionData.TextStart, instructionData.TextLength);
            return txt;
        }

        /// <summary>
        /// Tells which view the panel shows: List the prompts, Tell a response in the panel, Edit
        /// output written into the editor.
        /// </summary>
        private enum State
        {
            List,
            Tell,
            Edit,
        }
    }
}
