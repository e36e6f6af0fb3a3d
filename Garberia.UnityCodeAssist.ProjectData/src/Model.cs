namespace Garberia.UnityCodeAssist.Synchronizer.Model
{
    /// <summary>
    /// What travels between the Unity side and the IDE side with a CodeAssistEvent.
    /// </summary>
    public interface IMessage
    {
    }

    public class GameObject : IMessage
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Null or empty for an object at the scene root.
        /// </summary>
        public string ParentId;
        public string[] ChildrenIds = new string[0];
        public string[] Components = new string[0];
        public int Priority;
    }

    public class ComponentData : IMessage
    {
        public string Component;
        /// <summary>
        /// Field name and value pairs of the component.
        /// </summary>
        public (string, string)[] Data = new (string, string)[0];
    }
}
