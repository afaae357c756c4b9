// Stand-in for the game world under ScriptHookVDotNet: entities, models, clock and weather, moved by the host each tick.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GTA.Math;

namespace GTA
{
    internal sealed class ModelInfo
    {
        public string Name;
        public string Kind;
        public int VehicleClass;
        public float Size;
    }

    internal sealed class EntityData
    {
        public int Handle;
        public bool IsPed;
        public int ModelHash;
        public Vector3 Position, Velocity, Rotation, RotationVelocity;
        public int Health = 200, MaxHealth = 200;
        public bool Persistent, Invincible, Visible = true, Collision = true, Frozen, FireProof, Gravity = true, Engine, HasCollided;
        public float Rpm, Dirt;
        public bool BlockPermanentEvents, CanWearHelmet;
        public int Vehicle, Seat = -3;
        public readonly Dictionary<int, int> Seats = new Dictionary<int, int>();
        public int FollowHandle;
        public float FollowDistance, Speed;
        public float MoveBlend = 1f;
        public string Plate = "";
        public readonly List<string> Tasks = new List<string>();
    }

    /// <summary>The state of the plain world: everything the natives and the wrappers read and write.</summary>
    internal static class GameWorld
    {
        internal static readonly Dictionary<int, EntityData> Entities = new Dictionary<int, EntityData>();
        internal static readonly Dictionary<int, ModelInfo> Models = new Dictionary<int, ModelInfo>();
        internal static readonly List<string> Calls = new List<string>();
        static int next = 1;
        internal static int PlayerHandle;
        internal static int GameTime;
        internal static bool Paused;
        internal static TimeSpan TimeOfDay = new TimeSpan(12, 0, 0);
        internal static bool ClockPaused;
        internal static int MillisecondsPerGameMinute = 2000;
        internal static float WindSpeed = 2f, WindDirection, Rain = -1f;
        internal static string Weather = "CLEAR";
        internal static bool Blackout;
        internal static int WantedLevel;
        internal static Camera RenderingCamera;
        static readonly HashSet<System.Windows.Forms.Keys> pressed = new HashSet<System.Windows.Forms.Keys>();

        static readonly HashSet<System.Windows.Forms.Keys> held = new HashSet<System.Windows.Forms.Keys>();

        /// <summary>Held movement keys walk the player: W and S along the heading, A and D sideways.</summary>
        internal static void Hold(System.Windows.Forms.Keys key, bool down) { if (down) held.Add(key); else held.Remove(key); }

        static Vector3 Walk(EntityData player)
        {
            var f = Forward(player.Rotation.Z);
            var r = new Vector3(f.Y, -f.X, 0f);
            var v = f * ((held.Contains(System.Windows.Forms.Keys.W) ? 1 : 0) - (held.Contains(System.Windows.Forms.Keys.S) ? 1 : 0))
                  + r * ((held.Contains(System.Windows.Forms.Keys.D) ? 1 : 0) - (held.Contains(System.Windows.Forms.Keys.A) ? 1 : 0));
            return v * 1.4f;
        }

        /// <summary>A key the host passed on counts as just pressed until the frame ends.</summary>
        internal static void Press(System.Windows.Forms.Keys key) => pressed.Add(key);
        internal static bool JustPressed(System.Windows.Forms.Keys key) => pressed.Contains(key);
        internal static void EndFrame() { pressed.Clear(); disabled.Clear(); }

        static readonly HashSet<Control> disabled = new HashSet<Control>();
        internal static void Disable(Control control) => disabled.Add(control);
        internal static bool Disabled(Control control) => disabled.Contains(control);

        /// <summary>Reads the model list (models.txt: name kind class size) and places the player at the origin.</summary>
        internal static void Start(string gameFolder)
        {
            string list = Path.Combine(gameFolder, "models.txt");
            if (File.Exists(list))
                foreach (var line in File.ReadAllLines(list))
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 4 || p[0].StartsWith("#")) continue;
                    Models[Game.GenerateHash(p[0])] = new ModelInfo { Name = p[0], Kind = p[1].ToLowerInvariant(), VehicleClass = int.Parse(p[2], CultureInfo.InvariantCulture), Size = float.Parse(p[3], CultureInfo.InvariantCulture) };
                }
            PlayerHandle = Create(true, Game.GenerateHash("player_zero"), Vector3.Zero, 0f).Handle;
        }

        internal static EntityData Create(bool ped, int model, Vector3 position, float heading)
        {
            var e = new EntityData { Handle = next++, IsPed = ped, ModelHash = model, Position = position, Rotation = new Vector3(0f, 0f, heading) };
            if (!ped) e.Health = e.MaxHealth = 1000;
            Entities[e.Handle] = e;
            return e;
        }

        internal static EntityData Get(int handle) => Entities.TryGetValue(handle, out var e) ? e : null;

        internal static void Delete(int handle)
        {
            var e = Get(handle);
            if (e == null) return;
            if (e.Vehicle != 0 && Get(e.Vehicle) is EntityData v) v.Seats.Remove(e.Seat);
            foreach (var seated in e.Seats.Values.ToList()) if (Get(seated) is EntityData p) { p.Vehicle = 0; p.Seat = -3; }
            Entities.Remove(handle);
        }

        /// <summary>One line an entity: handle, model, position, speed, plate and seat.</summary>
        internal static string Describe()
            => string.Join(Environment.NewLine, Entities.Values.Select(e => string.Format(CultureInfo.InvariantCulture, "[world] {0} {1} {2} at {3:0.0} {4:0.0} {5:0.0} speed {6:0.0}{7}{8}",
                e.Handle, new Model(e.ModelHash), e.IsPed ? "ped" : "vehicle", e.Position.X, e.Position.Y, e.Position.Z, e.Velocity.Length(),
                e.Plate.Length > 0 ? " plate " + e.Plate : "", e.Vehicle != 0 ? " in " + e.Vehicle + " seat " + e.Seat : "")).Concat(new[] { "[world] end" }));

        internal static Vector3 Forward(float heading)
        {
            double r = heading * System.Math.PI / 180.0;
            return new Vector3((float)-System.Math.Sin(r), (float)System.Math.Cos(r), 0f);
        }

        /// <summary>Moves the world on by ms: the clock, followers, drivers and every unfrozen entity.</summary>
        internal static void Step(int ms)
        {
            if (Paused) return;
            GameTime += ms;
            float dt = ms / 1000f;
            if (!ClockPaused)
            {
                TimeOfDay = TimeSpan.FromMilliseconds((TimeOfDay.TotalMilliseconds + ms * 60000.0 / MillisecondsPerGameMinute) % 86400000.0);
            }
            foreach (var e in Entities.Values.ToList())
            {
                if (e.FollowHandle != 0 && Get(e.FollowHandle) is EntityData target)
                {
                    var offset = target.Position - e.Position;
                    offset.Z = 0f;
                    if (offset.Length() <= e.FollowDistance) { e.Velocity = Vector3.Zero; e.FollowHandle = 0; }
                    else
                    {
                        e.Rotation = new Vector3(0f, 0f, (float)(System.Math.Atan2(-offset.X, offset.Y) * 180 / System.Math.PI));
                        e.Velocity = offset * (e.Speed * e.MoveBlend / offset.Length());
                    }
                }
                if (e.Vehicle != 0)
                {
                    // A seated ped simply takes its vehicle's exact position with no seat offset.
                    // In the game, each seat sits at its own place in the vehicle.
                    if (Get(e.Vehicle) is EntityData car) e.Position = car.Position;
                    continue;
                }
                if (e.Frozen) continue;
                // Of all peds, only the player moves from held keys, at 1.4 units per second along
                // its heading or sideways. This is added to any velocity the player already has.
                e.Position += (e.Handle == PlayerHandle ? Walk(e) + e.Velocity : e.Velocity) * dt;
                e.Rotation = new Vector3(e.Rotation.X, e.Rotation.Y, e.Rotation.Z + e.RotationVelocity.Z * dt);
                // Gravity here only stops an entity from sinking below height zero. There is no
                // terrain and nothing falls, unlike the game, where an entity with gravity drops
                // onto the ground under it.
                if (e.Gravity && e.Position.Z < 0f) e.Position = new Vector3(e.Position.X, e.Position.Y, 0f);
            }
        }
    }
}
