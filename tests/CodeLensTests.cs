/*
 * Checks the CodeLens side of the extension. PromptData saves prompt rows into one settings string
 * and reads them back. Data points registered with CodeLensConnectionHandler expand into one
 * instruction per prompt for the details panel. It also checks the commands the provider's details
 * carry, and the span updates and invalidation that pass over the handler's connection. State is
 * shared through VSSettings.Instance and the handler's static members, so each test that reads
 * instructions saves its own prompts first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garberia.CodeLens2Gpt.CodeLensProvider;
using Garberia.CodeLens2Gpt.CodeLensVS;
using Garberia.CodeLens2Gpt.CodeLensVS.UI;
using Garberia.CodeLens2Gpt.CodeLensVS.UI.Model;
using Garberia.CodeLens2Gpt.Common;
using Garberia.UnityCodeAssist.ProjectData;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace Garberia.Tests
{
    public class CodeLensTests
    {
        [Fact]
        public void PromptsRoundTripThroughTheSettings()
        {
            // The fields hold commas, quotes, CRLF and LF, so the round trip shows that saving
            // escapes them and GetRows gives each field back unchanged.
            var rows = new[]
            {
                new PromptListViewData("Explain, briefly", "Tell", "Say \"why\"\r\nthen how"),
                new PromptListViewData("Fix", "Edit", "Line one\nline two, \"quoted\""),
            };
            // Save returns the text it wrote, which must be exactly the value stored in
            // CodeLens2GptPrompts.
            var csv = new PromptData().Save(rows);
            Assert.Equal(csv, VSSettings.Instance.CodeLens2GptPrompts);

            // A new PromptData reads the rows from the setting, not from the instance that saved
            // them.
            var back = new PromptData().GetRows().ToList();
            // Rows are compared as (Col1, Col2, Col3) tuples, so the check does not depend on how
            // PromptListViewData defines equality.
            Assert.Equal(rows.Select(r => (r.Col1, r.Col2, r.Col3)), back.Select(r => (r.Col1, r.Col2, r.Col3)));

            // An empty save must read back as no rows at all, not as one blank row.
            new PromptData().Save(new PromptListViewData[0]);
            Assert.Empty(new PromptData().GetRows());
        }

        [Fact]
        public void DetailsDataHasOneInstructionPerPromptOnTheDataPointsSpan()
        {
            // Col2 values "Tell" and "Edit" become InstructionKind.Tell and Edit, Col1 becomes the
            // label and Col3 the prompt text.
            new PromptData().Save(new[] { new PromptListViewData("Explain", "Tell", "Explain it"), new PromptListViewData("Fix", "Edit", "Fix it") });
            var id = Guid.NewGuid();
            // Registration ties the id to a file and a span starting at 120 with length 45, which
            // the static GetDetailsData then finds by id.
            new CodeLensConnectionHandler().RegisterDataPoint(id, "/src/Player.cs", 120, 45);

            var data = CodeLensConnectionHandler.GetDetailsData(id);

            Assert.Equal("/src/Player.cs", data.FilePath);
            // There is one instruction per saved prompt, in the order they were saved.
            Assert.Equal(
                new[] { ("Explain", InstructionData.InstructionKind.Tell, "Explain it"), ("Fix", InstructionData.InstructionKind.Edit, "Fix it") },
                data.MethodInstructions.Select(i => (i.Value.Label, i.Value.Kind, i.Value.Prompt)));
            Assert.All(data.MethodInstructions, i => Assert.Equal(("/src/Player.cs", 120, 45), (i.Value.FilePath, i.Value.TextStart, i.Value.TextLength)));
        }

        [Fact]
        public async Task ProviderDetailsCarryTheDataPointIdAndTheFiveCommands()
        {
            var provider = new CodeLensDataPointProvider();
            var context = new CodeLensDescriptorContext(null, new Dictionary<object, object>());
            // Data points are offered for methods, and a field descriptor is refused.
            Assert.True(await provider.CanCreateDataPointAsync(new CodeLensDescriptor { Kind = CodeElementKinds.Method }, context, default));
            Assert.False(await provider.CanCreateDataPointAsync(new CodeLensDescriptor { Kind = CodeElementKinds.Field }, context, default));

            var dataPoint = new CodeLensDataPoint(new CodeLensDescriptor { FilePath = "/src/Player.cs", Kind = CodeElementKinds.Method });
            var details = await dataPoint.GetDetailsAsync(context, CancellationToken.None);

            // The single CodeLensDetails in CustomData carries the data point's id, which links
            // the panel back to its registered span.
            Assert.Equal(dataPoint.DataPointId, Assert.IsType<CodeLensDetails>(Assert.Single(details.CustomData)).DataPointId);
            // Five commands are expected, compared in order by command id alone.
            Assert.Equal(new int?[] { 0x100, 0x1021, 0x1022, 0x1023, 0x1024 }, details.PaneNavigationCommands.Select(c => c.CommandId.CommandId));
            Assert.All(details.PaneNavigationCommands, c =>
            {
                Assert.Equal(new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde"), c.CommandId.CommandSet);
                // Each command passes the data point id as its only argument, as a string.
                Assert.Equal(new object[] { dataPoint.DataPointId.ToString() }, c.CommandArgs);
            });
        }

        [Fact]
        public async Task DataPointsTellTheirSpanOverTheConnectionAndAreRefreshedThroughIt()
        {
            new PromptData().Save(new[] { new PromptListViewData("Explain", "Tell", "Explain it") });
            // The task is discarded, so the test goes on while connections are accepted.
            _ = CodeLensConnectionHandler.AcceptCodeLensConnectionsAsync();
            // This dictionary carries the current process id and is reused in every context below.
            var properties = new Dictionary<object, object> { [PredefinedCodeLensDescriptorContextPropertyNames.VisualStudioProcessId] = Process.GetCurrentProcess().Id };
            var descriptor = new CodeLensDescriptor { FilePath = "/src/Enemy.cs", Kind = CodeElementKinds.Method };
            // The cast to the concrete type gives access to DataPointId and InvalidatedAsync.
            var dataPoint = (CodeLensDataPoint)await new CodeLensDataPointProvider().CreateDataPointAsync(descriptor, new CodeLensDescriptorContext(null, properties), default);
            (string, int, int) SpanOnThePanel() => CodeLensConnectionHandler.GetDetailsData(dataPoint.DataPointId).MethodInstructions.Select(i => (i.Value.FilePath, i.Value.TextStart, i.Value.TextLength)).Single();

            // The span (200, 30) reaches the panel asynchronously, so the next line polls for up
            // to 5000 ms. SpinUntil returns false on timeout, and the assert then fails.
            await dataPoint.GetDataAsync(new CodeLensDescriptorContext(new Span(200, 30), properties), default);
            Assert.True(SpinWait.SpinUntil(() => SpanOnThePanel() == ("/src/Enemy.cs", 200, 30), 5000));

            // The details wait until the panel has the moved span.
            await dataPoint.GetDetailsAsync(new CodeLensDescriptorContext(new Span(240, 35), properties), default);
            // The span is read once without polling, so any lag after GetDetailsAsync fails here.
            Assert.Equal(("/src/Enemy.cs", 240, 35), SpanOnThePanel());

            var invalidated = new TaskCompletionSource<bool>();
            // TrySetResult keeps a second raise of the event from throwing.
            dataPoint.InvalidatedAsync += (sender, e) => { invalidated.TrySetResult(true); return Task.CompletedTask; };
            await CodeLensConnectionHandler.RefreshAllCodeLensDataPointsAsync();
            // WhenAny yields the invalidation task only if the event fired within 5000 ms.
            // Otherwise the delay wins and Assert.Same fails.
            Assert.Same(invalidated.Task, await Task.WhenAny(invalidated.Task, Task.Delay(5000)));
        }
    }
}
