// Stand-in for ScriptHookVDotNet's GTA.UI: subtitles, notifications and text print to the console.
using System;
using System.Drawing;

namespace GTA.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500) => Console.WriteLine("[subtitle] " + message);
    }

    public static class Notification
    {
        public static int PostTicker(string message, bool isImportant, bool cacheMessage = true) { Console.WriteLine("[notification] " + message); return 0; }
    }

    public sealed class TextElement
    {
        string drawn;

        public TextElement(string caption, PointF position, float scale, Color color) { Caption = caption; Position = position; Scale = scale; Color = color; }

        public string Caption { get; set; }
        public PointF Position { get; set; }
        public float Scale { get; set; }
        public Color Color { get; set; }
        public bool Shadow { get; set; }
        public bool Outline { get; set; }

        /// <summary>Prints the text once for as long as it stays the same.</summary>
        public void Draw()
        {
            if (drawn == Caption) return;
            drawn = Caption;
            Console.WriteLine("[text] " + Caption);
        }
    }
}
