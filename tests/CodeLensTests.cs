using System;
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
using Xunit;

namespace Garberia.Tests
{
    public class CodeLensTests
    {
        [Fact]
        public void PromptsRoundTripThroughTheSettings()
        {
            var rows = new[]
            {
                new PromptListViewData("Explain, briefly", "Tell", "Say \"why\"\r\nthen how"),
                new PromptListViewData("Fix", "Edit", "Line one\nline two, \"quoted\""),
            };
            var csv = new PromptData().Save(rows);
            Assert.Equal(csv, VSSettings.Instance.CodeLens2GptPrompts);

            var back = new PromptData().GetRows().ToList();
            Assert.Equal(rows.Select(r => (r.Col1, r.Col2, r.Col3)), back.Select(r => (r.Col1, r.Col2, r.Col3)));

            new PromptData().Save(new PromptListViewData[0]);
            Assert.Empty(new PromptData().GetRows());
        }

        [Fact]
        public void DetailsDataHasOneInstructionPerPromptOnTheDataPointsSpan()
        {
            new PromptData().Save(new[] { new PromptListViewData("Explain", "Tell", "Explain it"), new PromptListViewData("Fix", "Edit", "Fix it") });
            var id = Guid.NewGuid();
            new CodeLensConnectionHandler().RegisterDataPoint(id, "/src/Player.cs", 120, 45);

            var data = CodeLensConnectionHandler.GetDetailsData(id);

            Assert.Equal("/src/Player.cs", data.FilePath);
            Assert.Equal(
                new[] { ("Explain", InstructionData.InstructionKind.Tell, "Explain it"), ("Fix", InstructionData.InstructionKind.Edit, "Fix it") },
                data.MethodInstructions.Select(i => (i.Value.Label, i.Value.Kind, i.Value.Prompt)));
            Assert.All(data.MethodInstructions, i => Assert.Equal(("/src/Player.cs", 120, 45), (i.Value.FilePath, i.Value.TextStart, i.Value.TextLength)));
        }

        [Fact]
        public async Task ProviderDetailsCarryTheDataPointIdAndTheFiveCommands()
        {
            var provider = new CodeLensDataPointProvider();
            var context = new CodeLensDescriptorContext(null, new System.Collections.Generic.Dictionary<object, object>());
            Assert.True(await provider.CanCreateDataPointAsync(new CodeLensDescriptor { Kind = CodeElementKinds.Method }, context, default));
            Assert.False(await provider.CanCreateDataPointAsync(new CodeLensDescriptor { Kind = CodeElementKinds.Field }, context, default));

            var dataPoint = new CodeLensDataPoint(new CodeLensDescriptor { FilePath = "/src/Player.cs", Kind = CodeElementKinds.Method });
            var details = await dataPoint.GetDetailsAsync(context, CancellationToken.None);

            Assert.Equal(dataPoint.DataPointId, Assert.IsType<CodeLensDetails>(Assert.Single(details.CustomData)).DataPointId);
            Assert.Equal(new int?[] { 0x100, 0x1021, 0x1022, 0x1023, 0x1024 }, details.PaneNavigationCommands.Select(c => c.CommandId.CommandId));
            Assert.All(details.PaneNavigationCommands, c =>
            {
                Assert.Equal(new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde"), c.CommandId.CommandSet);
                Assert.Equal(new object[] { dataPoint.DataPointId.ToString() }, c.CommandArgs);
            });
        }
    }
}
