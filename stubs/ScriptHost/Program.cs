// Stand-in for ScriptHookVDotNet's script host: loads scripts/*.dll, ticks each script, turns typed lines into key presses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GTA;

static class Program
{
    sealed class Running
    {
        public Script Script;
        public long LastTick = long.MinValue / 2;
    }

    // libuser32.so keeps the held keys that GetAsyncKeyState reports.
    [DllImport("user32.dll")] static extern void SetKeyHeld(int virtualKey, int held);
    // libxinput1_4.so keeps the pad that XInputGetState reports.
    [DllImport("xinput1_4.dll")] static extern void SetPadState(int connected, int buttons, int leftX, int leftY, int rightX, int rightY);

    static readonly List<Running> scripts = new List<Running>();

    static void Main()
    {
        GameWorld.Start(Directory.GetCurrentDirectory());
        foreach (var dll in Directory.GetFiles("scripts", "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (BadImageFormatException) { continue; }
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
            {
                try
                {
                    scripts.Add(new Running { Script = (Script)Activator.CreateInstance(type) });
                    Console.WriteLine("[host] started " + type.FullName);
                }
                catch (Exception e) { Console.WriteLine("[host] " + type.FullName + " failed to start: " + (e.InnerException ?? e)); }
            }
        }

        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line.Trim()); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        long last = 0;
        while (true)
        {
            long now = clock.ElapsedMilliseconds;
            GameWorld.Step((int)(now - last));
            last = now;
            while (lines.TryTake(out var line))
            {
                if (line == "quit") { foreach (var r in scripts.ToList()) Stop(r, null); Console.WriteLine("[host] stopped"); return; }
                Key(line);
            }
            foreach (var r in scripts.ToList())
            {
                if ((long)GameWorld.GameTime - r.LastTick < r.Script.Interval && !Game.IsPaused) continue;
                r.LastTick = GameWorld.GameTime;
                Run(r, () => r.Script.RaiseTick());
            }
            GameWorld.EndFrame();
            Thread.Sleep(10);
        }
    }

    /// <summary>"F6" presses a key, "+W" holds it and "-W" lets it go; "world" prints what a screen would show.</summary>
    static void Key(string line)
    {
        if (line.Length == 0) return;
        if (line == "world") { Console.WriteLine(GameWorld.Describe()); return; }
        if (line.StartsWith("pad ")) { Pad(line.Substring(4).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); return; }
        bool hold = line[0] == '+', release = line[0] == '-';
        if (!Enum.TryParse(hold || release ? line.Substring(1) : line, true, out Keys key)) { Console.WriteLine("[host] unknown key " + line); return; }
        // Letting a key go only clears its held state. No KeyUp event reaches the scripts, unlike
        // ScriptHookVDotNet, which raises KeyUp on release.
        if (hold || release) { SetKeyHeld((int)key, hold ? 1 : 0); GameWorld.Hold(key, hold); if (release) return; }
        GameWorld.Press(key);
        foreach (var r in scripts.ToList()) Run(r, () => r.Script.RaiseKeyDown(new KeyEventArgs(key)));
    }

    /// <summary>"pad A+X 0 0 0 20000" plugs in pad 0 with these buttons (or -) and sticks (XInput shorts, y up); "pad off" unplugs it.</summary>
    static void Pad(string[] words)
    {
        if (words.Length == 1 && words[0] == "off") { SetPadState(0, 0, 0, 0, 0, 0); return; }
        var names = new[] { "A", "B", "X", "Y" };
        var sticks = new short[4];
        var pressed = words[0] != "-" ? words[0].Split('+') : new string[0];
        if (words.Length != 5 || pressed.Any(b => !names.Contains(b)) || !Enumerable.Range(0, 4).All(i => short.TryParse(words[i + 1], out sticks[i])))
        { Console.WriteLine("[host] unknown pad line pad " + string.Join(" ", words)); return; }
        // Only the four face buttons can be set, as the XInput masks 0x1000 for A up to 0x8000 for
        // Y. Shoulders, triggers, the directional pad and the other buttons always stay released.
        SetPadState(1, pressed.Aggregate(0, (bits, b) => bits | 0x1000 << Array.IndexOf(names, b)), sticks[0], sticks[1], sticks[2], sticks[3]);
    }

    static void Run(Running r, Action action)
    {
        try { action(); }
        catch (Exception e) { Stop(r, e); }
    }

    static void Stop(Running r, Exception error)
    {
        scripts.Remove(r);
        if (error != null) Console.WriteLine("[host] " + r.Script.GetType().FullName + " stopped: " + error);
        try { r.Script.RaiseAborted(); } catch (Exception e) { Console.WriteLine("[host] " + r.Script.GetType().FullName + " abort failed: " + e.Message); }
    }
}
