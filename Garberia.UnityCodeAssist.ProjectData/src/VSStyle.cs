/*
 * Keeps one lazily created set of code-sense display settings and raises a change event for
 * subscribers. StyleChanged only fires the event, so whoever edits the fields must call it
 * afterwards.
 */
using System;

using Newtonsoft.Json;


namespace Garberia.UnityCodeAssist.ProjectData
{
    public class VSStyle
    {
        public event Action OnStyleChanged;

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so every caller shares this one
        /// instance.
        /// </summary>
        public static VSStyle Instance => _instance.Value;
        public void StyleChanged() { OnStyleChanged?.Invoke(); }

        public CodeSense ColorsCodeSense = new CodeSense();
        public CodeSenseControls ColorsCodeSenseControls = new CodeSenseControls();

        private static readonly Lazy<VSStyle> _instance = new Lazy<VSStyle>(() => new VSStyle());
        public class CodeSense
        {
            /// <summary>
            /// The cast truncates: the default size of 8 gives 11.2, which becomes 11.
            /// </summary>
            public int FontSizeAdjusted => (int)(FontSize * 1.4);

            public uint IndicatorText = 0xFF808080;
            public uint IndicatorTextHovered = 0xFFFF901E;
            public uint IndicatorTextSelected = 0xFFFFFFFF;

            public string FontFamily = "Segoe UI";
            public int FontSize = 8;
        }

        public class CodeSenseControls
        {
            /// <summary>
            /// The underscores are digit separators and do not change the value.
            /// </summary>
            public uint BodyText = 0xFF_F1F1F1;
            public uint PopupSelected = 0xFF_CC7A00;
            public uint PopupHover = 0xFF_717171;
            public uint Popup = 0xFF_454242;
            public uint PopupBorder = 0xFF_F4CA92;
        }
	}
}
