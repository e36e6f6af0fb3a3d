/*
 * Pairs an event kind with an optional synchronizer message, which stays null unless a caller
 * assigns one.
 */
namespace Garberia.UnityCodeAssist.ProjectData
{
    using Garberia.UnityCodeAssist.Synchronizer.Model;

    public class CodeAssistEvent
    {
        public enum Type
        {
            UpdateUnitySide = 0,
            UpdateIDESide = 1,
            RequestVerboseType = 2,
        }

        public Type type;

        public IMessage Message = null;
    }
}
