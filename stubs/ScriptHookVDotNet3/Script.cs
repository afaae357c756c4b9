// Stand-in for ScriptHookVDotNet's Script, Game, Player and World: the script side of the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public int Interval { get; set; }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event EventHandler Aborted;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Wanted
    {
        public int WantedLevel { get => GameWorld.WantedLevel; set => GameWorld.WantedLevel = value; }
    }

    public sealed class Player
    {
        public Ped Character => new Ped(GameWorld.PlayerHandle);
        public Wanted Wanted { get; } = new Wanted();
    }

    public enum Control { Enter = 23, VehicleExit = 75, FrontendUp = 188, FrontendDown = 187, FrontendLeft = 189, FrontendRight = 190, FrontendAccept = 201, FrontendCancel = 202 }

    public enum WindowTitle { CELL_EMAIL_BOD }

    public static class Game
    {
        /// <summary>
        /// Only these controls map to keyboard keys, so any other control never reads as just
        /// pressed. ScriptHookVDotNet instead reads the game's own control state.
        /// </summary>
        static readonly Dictionary<Control, Keys[]> controlKeys = new Dictionary<Control, Keys[]>
        {
            { Control.Enter, new[] { Keys.F } }, { Control.VehicleExit, new[] { Keys.F } },
            { Control.FrontendUp, new[] { Keys.Up } }, { Control.FrontendDown, new[] { Keys.Down } }, { Control.FrontendLeft, new[] { Keys.Left } },
            { Control.FrontendRight, new[] { Keys.Right } }, { Control.FrontendAccept, new[] { Keys.Return } }, { Control.FrontendCancel, new[] { Keys.Back, Keys.Escape } },
        };

        /// <summary>Whether a key of the control was passed on by the host this frame and the control is not disabled.</summary>
        public static bool IsControlJustPressed(Control control)
            => !GameWorld.Disabled(control) && controlKeys.TryGetValue(control, out var keys) && keys.Any(GameWorld.JustPressed);

        public static void DisableControlThisFrame(Control control) => GameWorld.Disable(control);

        /// <summary>The on-screen keyboard, not shown here: the player accepts the text offered.</summary>
        public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
            => defaultText == null || defaultText.Length <= maxLength ? defaultText : defaultText.Substring(0, maxLength);

        public static Player Player { get; } = new Player();
        public static int GameTime => GameWorld.GameTime;
        public static bool IsPaused { get => GameWorld.Paused; set => GameWorld.Paused = value; }
        public static void Pause(bool value) => GameWorld.Paused = value;

        /// <summary>Jenkins one-at-a-time over the lower-case name, as the game hashes model names.</summary>
        public static int GenerateHash(string input)
        {
            uint h = 0;
            foreach (char c in (input ?? "").ToLowerInvariant())
            {
                h += (byte)c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return unchecked((int)h);
        }
    }

    public static class World
    {
        public static Camera RenderingCamera { get => GameWorld.RenderingCamera; set => GameWorld.RenderingCamera = value; }
        public static int MillisecondsPerGameMinute { get => GameWorld.MillisecondsPerGameMinute; set => GameWorld.MillisecondsPerGameMinute = value; }
        public static TimeSpan CurrentTimeOfDay { get => GameWorld.TimeOfDay; set => GameWorld.TimeOfDay = value; }
        public static bool Blackout { get => GameWorld.Blackout; set => GameWorld.Blackout = value; }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
            => model.IsVehicle ? new Vehicle(GameWorld.Create(false, model.Hash, position, heading).Handle) : null;

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
            => model.IsPed ? new Ped(GameWorld.Create(true, model.Hash, position, heading).Handle) : null;

        public static Camera CreateCamera(Vector3 position, Vector3 rotation, float fov) => new Camera(position, rotation, fov);

        public static Vehicle[] GetAllVehicles() => GameWorld.Entities.Values.Where(e => !e.IsPed).Select(e => new Vehicle(e.Handle)).ToArray();
        public static Ped[] GetAllPeds() => GameWorld.Entities.Values.Where(e => e.IsPed).Select(e => new Ped(e.Handle)).ToArray();

        /// <summary>The ground is one flat road: the nearest street point is the point itself at height 0.</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position) => new Vector3(position.X, position.Y, 0f);
    }
}
