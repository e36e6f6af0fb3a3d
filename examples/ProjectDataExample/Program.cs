/*
 * Builds a Player object whose child Gun links back through ParentId, stores field values for
 * PlayerController as name and text pairs, and prints what ObjectQuery returns when asked by
 * component name rather than by object id. The event part depends on order: the listener is
 * subscribed before the event is added, and the program waits on a TaskCompletionSource that the
 * listener completes with the event it retrieves.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garberia.UnityCodeAssist.ProjectData;
using Garberia.UnityCodeAssist.Synchronizer.Model;

// Indexes a small scene, asks ObjectQuery about it and passes one event through EventQuery.
var q = ObjectQuery.Instance;
q.Add(new GameObject { Id = "1", Name = "Player", ChildrenIds = new[] { "2" }, Components = new[] { "Rigidbody", "PlayerController" }, Priority = 1000 });
q.Add(new GameObject { Id = "2", Name = "Gun", ParentId = "1", Components = new[] { "Rigidbody", "Light" }, Priority = 1000 });
q.Add(new ComponentData { Component = "PlayerController", Data = new[] { ("speed", "5.5"), ("jumpHeight", "2") } });

Console.WriteLine("Components of PlayerController: " + string.Join("; ", q.GetComponents("PlayerController")));
Console.WriteLine("With children: " + string.Join("; ", q.GetComponentsAndChildren("PlayerController")));
// Light is on Gun alone, while Rigidbody is on both objects.
Console.WriteLine("Parent of Light: " + string.Join(", ", q.GetParent("Light")));
Console.WriteLine("Parent of PlayerController: " + string.Join(", ", q.GetParent("PlayerController")));
Console.WriteLine("Child 0 of PlayerController: " + string.Join(", ", q.GetChildAtIndex("PlayerController", 0)));
var names = new List<string>();
q.TryGetComponentDataNames("PlayerController", names);
Console.WriteLine("PlayerController fields: " + string.Join(", ", names));
q.TryGetComponentDataValue("PlayerController", "speed", out var speed);
Console.WriteLine("PlayerController.speed = " + speed);

// TrySetResult is used so that a second raise of OnEventAdded does not throw once the task is
// already completed.
var picked = new TaskCompletionSource<CodeAssistEvent>();
EventQuery.Instance.OnEventAdded += () => { picked.TrySetResult(EventQuery.Instance.Retrieve()); return Task.CompletedTask; };
EventQuery.Instance.Add(CodeAssistEvent.Type.UpdateIDESide, new GameObject { Id = "1", Name = "Player" });
var e = await picked.Task;
Console.WriteLine($"Listener picked up {e.type} about {((GameObject)e.Message).Name}");
