/*
 * Tests ObjectQuery, which indexes game objects by component and answers questions about holders,
 * children, parents and component data. It also tests EventQuery's queue and listener, the
 * analytics counters and VSStyle change notices. The assembly attribute turns off parallel running
 * for every test in the assembly, because these classes and the other test files share singletons
 * and static state. ObjectQueryTests clears and refills the ObjectQuery singleton before each test
 * with a small tree: World over Player over two Guns, plus one object whose parent is unknown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garberia.UnityCodeAssist.ProjectData;
using Garberia.UnityCodeAssist.Synchronizer.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garberia.Tests
{
    public class ObjectQueryTests
    {
        /// <summary>
        /// The singleton is shared, so each test sees the same fixture only because the constructor
        /// clears it first.
        /// </summary>
        readonly ObjectQuery q = ObjectQuery.Instance;

        public ObjectQueryTests()
        {
            q.ClearData();
            // Player lists children 2, 9 and 3. Id 9 is never added, and the child tests below
            // rely on that.
            q.Add(new GameObject { Id = "1", Name = "Player", ParentId = "0", ChildrenIds = new[] { "2", "9", "3" }, Components = new[] { "Rigidbody", "PlayerController" }, Priority = 1000 });
            q.Add(new GameObject { Id = "2", Name = "Gun", ParentId = "1", Components = new[] { "Rigidbody" } });
            q.Add(new GameObject { Id = "3", Name = "Gun", ParentId = "1", Components = new[] { "Light" } });
            q.Add(new GameObject { Id = "0", Name = "World", Components = new[] { "Terrain" }, Priority = 2000 });
            // Lost points at a parent id that is never added.
            q.Add(new GameObject { Id = "4", Name = "Lost", ParentId = "missing", Components = new[] { "Camera" }, Priority = 1000 });
            // The component data for PlayerController keeps its two name-value pairs in order.
            q.Add(new ComponentData { Component = "PlayerController", Data = new[] { ("speed", "5"), ("jump", "2") } });
        }

        [Fact]
        public void ComponentsAreListedWithTheObjectsHoldingThem()
        {
            // Each holder of PlayerController is listed by all its components, paired with the
            // holder's name, so Player gives Rigidbody and PlayerController.
            Assert.Equal(new[] { ("Rigidbody", "Player", ""), ("PlayerController", "Player", "") }, q.GetComponents("PlayerController"));
            // Gun has Priority 0, so its component is not indexed.
            Assert.Null(q.GetComponents("Light"));
        }

        [Fact]
        public void ChildrenAreMergedSkippingUnknownIds()
        {
            // Player's children are merged in. Gun 2 also has Rigidbody, so that row names "Player
            // Gun", Gun 3 adds Light, and id 9 is skipped.
            Assert.Equal(new[] { ("Rigidbody", "Player Gun", ""), ("PlayerController", "Player", ""), ("Light", "Gun", "") }, q.GetComponentsAndChildren("Rigidbody"));
            // The first values are positions in ChildrenIds, not ids. "2" is at 0, the unknown "9"
            // at 1 is skipped, and "3" is at 2.
            Assert.Equal(new[] { ("0", "Gun", ""), ("2", "Gun", "") }, q.GetChildrenIndices("Rigidbody"));
            // Both children are named Gun, so only one name is listed.
            Assert.Equal(new[] { ("Gun", "", "") }, q.GetChildrenNames("Rigidbody"));
        }

        [Fact]
        public void ParentIsNamedOrMarkedAsRoot()
        {
            // The parent's components are added under the parent's name, here Terrain from World.
            Assert.Equal(new[] { ("Rigidbody", "Player", ""), ("PlayerController", "Player", ""), ("Terrain", "World", "") }, q.GetComponentsAndParent("Rigidbody"));
            Assert.Equal(new[] { "World" }, q.GetParent("Rigidbody"));
            // World has no parent id and is marked "null/$Root". Lost's parent is unknown, which
            // gives an empty list rather than null.
            Assert.Equal(new[] { "null/$Root" }, q.GetParent("Terrain"));
            Assert.Empty(q.GetParent("Camera"));
        }

        [Fact]
        public void ChildAtIndexHandlesTheEndAndUnknownIds()
        {
            // Position 2 is id 3, a Gun. Position 1 is the unknown id 9, which gives an empty
            // result. Position 3 is past the end and gives null.
            Assert.Equal(new[] { "Gun" }, q.GetChildAtIndex("Rigidbody", 2));
            Assert.Empty(q.GetChildAtIndex("Rigidbody", 1));
            Assert.Null(q.GetChildAtIndex("Rigidbody", 3));
        }

        [Fact]
        public void ComponentDataIsReadByName()
        {
            // The list starts with "kept" to show that names are appended rather than replacing
            // its contents.
            var names = new List<string> { "kept" };
            Assert.True(q.TryGetComponentDataNames("PlayerController", names));
            Assert.Equal(new[] { "kept", "speed", "jump" }, names);
            Assert.True(q.TryGetComponentDataValue("PlayerController", "jump", out var value));
            Assert.Equal("2", value);
            // A missing field returns false with a null value, and a component with no data
            // returns false.
            Assert.False(q.TryGetComponentDataValue("PlayerController", "fly", out value));
            Assert.Null(value);
            Assert.False(q.TryGetComponentDataNames("Rigidbody", names));
        }

        [Fact]
        public void EmptyKeyThrowsAndUnknownComponentGivesNull()
        {
            // An empty key throws ArgumentNullException just like a null one, while an unknown
            // component gives null instead.
            Assert.Throws<ArgumentNullException>(() => q.GetComponents(""));
            Assert.Throws<ArgumentNullException>(() => q.GetChildAtIndex(null, 0));
            Assert.Throws<ArgumentNullException>(() => q.TryGetComponentDataValue("PlayerController", "", out _));
            Assert.Null(q.GetComponentsAndChildren("Unknown"));
            Assert.Null(q.GetParent("Unknown"));
        }

        [Fact]
        public void RemoveDropsOnlyTheLookup()
        {
            // Remove reports true and drops both the component lookup and its data.
            Assert.True(q.Remove("PlayerController"));
            Assert.Null(q.GetComponents("PlayerController"));
            Assert.False(q.TryGetComponentDataNames("PlayerController", new List<string>()));
            // The object itself stays, so its other components still list it.
            Assert.Equal(new[] { ("Rigidbody", "Player", ""), ("PlayerController", "Player", "") }, q.GetComponents("Rigidbody"));
        }
    }

    public class ProjectDataTests
    {
        [Fact]
        public async Task EventQueryQueuesAndWakesTheListener()
        {
            var eq = EventQuery.Instance;
            var picked = new TaskCompletionSource<CodeAssistEvent>();
            // The listener takes the event off the queue itself when it is woken.
            Func<Task> listener = () => { picked.TrySetResult(eq.Retrieve()); return Task.CompletedTask; };
            eq.OnEventAdded += listener;
            Assert.True(eq.DoesEventHasListeners());

            var message = new GameObject { Id = "7" };
            // Adding the event raises OnEventAdded, which completes picked with the queued event
            // and its message.
            eq.Add(CodeAssistEvent.Type.UpdateIDESide, message);
            var e = await picked.Task;
            Assert.Equal(CodeAssistEvent.Type.UpdateIDESide, e.type);
            Assert.Same(message, e.Message);

            // Clear also drops the listeners. The next event waits in the queue with a null
            // message, and the queue is empty after it.
            eq.Clear();
            Assert.False(eq.DoesEventHasListeners());
            eq.Add(CodeAssistEvent.Type.RequestVerboseType);
            Assert.Null(eq.Retrieve().Message);
            Assert.Null(eq.Retrieve());
        }

        [Fact]
        public void AnalyticsCountersCountEachKey()
        {
            // The counters are static dictionaries, cleared so the counts start at zero.
            AnalyticsCodeLens2Gpt._designEvents.Clear();
            AnalyticsCodeLens2Gpt.AddDesignEvent("Display");
            AnalyticsCodeLens2Gpt.AddDesignEvent("Display");
            Assert.Equal(2, AnalyticsCodeLens2Gpt._designEvents["Display"]);

            AnalyticsComment2GPT._actions.Clear();
            AnalyticsComment2GPT._scopes.Clear();
            AnalyticsComment2GPT.AddAction("Chat");
            // AddDesignEvent on the Comment2GPT counters counts under actions, so Chat reaches 2.
            AnalyticsComment2GPT.AddDesignEvent("Chat");
            AnalyticsComment2GPT.AddScope("Method");
            Assert.Equal(2, AnalyticsComment2GPT._actions["Chat"]);
            Assert.Equal(1, AnalyticsComment2GPT._scopes["Method"]);
            // A null name throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => AnalyticsComment2GPT.AddAction(null));
        }

        [Fact]
        public void StyleChangeNotifiesListeners()
        {
            var calls = 0;
            Action onChanged = () => calls++;
            VSStyle.Instance.OnStyleChanged += onChanged;
            // Setting the size alone sends no notice, while StyleChanged sends one.
            VSStyle.Instance.ColorsCodeSense.FontSize = 10;
            Assert.Equal(0, calls);
            VSStyle.Instance.StyleChanged();
            // The handler is unsubscribed before the asserts, so the singleton keeps no handler
            // whatever they show.
            VSStyle.Instance.OnStyleChanged -= onChanged;
            Assert.Equal(1, calls);
            // A FontSize of 10 reads back as a FontSizeAdjusted of 14.
            Assert.Equal(14, VSStyle.Instance.ColorsCodeSense.FontSizeAdjusted);
        }
    }
}
