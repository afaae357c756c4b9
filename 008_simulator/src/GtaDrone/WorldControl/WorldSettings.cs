/*
 * Keeps the world settings a client asks for and holds the rest of the scene still while time is
 * paused. WorldSettings starts from built-in values overlaid by an initial map. Observe takes the
 * game's weather and clock unless a lock or pause is set, and a client patch is applied only after
 * every entry in it has been checked. SceneFreeze records an entity's frozen flag and motion the
 * first time it sees it, re-freezes held entities on every Maintain, and writes the record back
 * when the entity turns exempt or Release is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GTA.Math;

namespace GtaDrone.WorldControl {
    public interface IWorldEntity {
        int Handle { get; }
        long Identity { get; }
        bool Exists { get; }
        bool Frozen { get; set; }
        bool Persistent { get; set; }
        int ParentHandle { get; }
        float MovementBlend { get; set; }
        void HoldMotion(bool paused);
        Vector3 Position { get; set; }
        Vector3 Rotation { get; set; }
        Vector3 Velocity { get; set; }
        Vector3 AngularVelocity { get; set; }
    }

    public interface ITeleportScene {
        void Begin(Vector3 point);
        bool TryGround(out float height);
        void PrepareLanding(Vector3 landing);
        bool CollisionReady { get; }
        void End();
    }

    /// <summary>The world settings a client asked for, each checked before any is applied.</summary>
    public sealed class WorldSettings {
        /// <summary>
        /// Public so callers share the one list that both Observe and Patch accept; names are upper
        /// case.
        /// </summary>
        public static readonly string[] WeatherNames = { "EXTRASUNNY", "CLEAR", "CLOUDS", "SMOG", "FOGGY", "OVERCAST", "RAIN", "THUNDER", "CLEARING", "NEUTRAL", "SNOW", "BLIZZARD", "SNOWLIGHT", "XMAS", "HALLOWEEN" };
        private static readonly string[] Flags = { "weather_locked", "clock_paused", "time_paused", "rain_override", "blackout", "random_boats", "random_trains", "garbage_trucks" };
        // name: minimum, maximum
        private static readonly Dictionary<string, float[]> Numbers = new Dictionary<string, float[]> {
            { "hour", new[] { 0f, 23f } }, { "minute", new[] { 0f, 59f } }, { "second", new[] { 0f, 59f } },
            { "clock_seconds_per_minute", new[] { 0.25f, 60f } }, { "wind_speed", new[] { 0f, 12f } }, { "wind_direction", new[] { 0f, 360f } },
            { "rain_intensity", new[] { 0f, 1f } }, { "ped_density", new[] { 0f, 1f } }, { "vehicle_density", new[] { 0f, 1f } }, { "parked_vehicle_density", new[] { 0f, 1f } }
        };
        private static readonly string[] Clock = { "hour", "minute", "second" };
        /// <summary>
        /// Clock fields are held as int and densities as float; Number converts either. wind_speed,
        /// wind_direction, rain_intensity and clock_seconds_per_minute have no entry, so Number or
        /// the indexer throws KeyNotFoundException for them until the initial map or a patch
        /// supplies one.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object> {
            { "weather", "CLEAR" }, { "weather_locked", false }, { "hour", 12 }, { "minute", 0 }, { "second", 0 }, { "clock_paused", false }, { "time_paused", false },
            { "rain_override", false }, { "blackout", false }, { "random_boats", true }, { "random_trains", true }, { "garbage_trucks", true },
            { "ped_density", 1f }, { "vehicle_density", 1f }, { "parked_vehicle_density", 1f }
        };

        /// <summary>
        /// Initial entries go in without the checks Patch makes, so their types must suit the
        /// readers: Flag casts to bool and throws InvalidCastException on anything else.
        /// </summary>
        public WorldSettings(Dictionary<string, object> initial) { foreach (var item in initial) values[item.Key] = item.Value; }

        public object this[string key] { get { return values[key]; } }
        public bool Flag(string key) { return (bool)values[key]; }
        public float Number(string key) { return Convert.ToSingle(values[key]); }
        public bool ClockFrozen { get { return Flag("clock_paused") || Flag("time_paused"); } }

        /// <summary>Takes the game's own weather and clock, where no lock or pause holds them.</summary>
        public void Observe(string weather, TimeSpan time) {
            // The match is case-sensitive here, so a name such as "clear" is ignored, whereas
            // Patch upper-cases what it gets.
            if (!Flag("weather_locked") && Array.IndexOf(WeatherNames, weather) >= 0) values["weather"] = weather;
            if (!ClockFrozen) { values["hour"] = time.Hours; values["minute"] = time.Minutes; values["second"] = time.Seconds; }
        }

        public Dictionary<string, object> Snapshot() { return new Dictionary<string, object>(values); }

        public void Patch(Dictionary<string, object> patch) {
            // Checked entries collect here first, so an entry that throws leaves every setting as
            // it was.
            var next = new Dictionary<string, object>();
            foreach (var item in patch) {
                object value = item.Value;
                if (item.Key == "weather") {
                    // A non-string value becomes an empty name and fails, with the original value
                    // in the message; "rain" is stored as "RAIN".
                    string name = (value as string ?? "").ToUpperInvariant();
                    if (Array.IndexOf(WeatherNames, name) < 0) throw new ArgumentException("Unknown weather: " + value);
                    next[item.Key] = name;
                } else if (Flags.Contains(item.Key)) {
                    // Only a real bool passes; 1 or "true" is refused.
                    if (!(value is bool)) throw new ArgumentException("Boolean required: " + item.Key);
                    next[item.Key] = value;
                } else if (Numbers.ContainsKey(item.Key)) {
                    if (value == null || value is bool || value is string) throw new ArgumentException("Number required: " + item.Key);
                    float number = Convert.ToSingle(value);
                    float[] limit = Numbers[item.Key];
                    if (float.IsNaN(number) || number < limit[0] || number > limit[1]) throw new ArgumentException(string.Format("{0} must be within {1} to {2}", item.Key, limit[0], limit[1]));
                    // A clock field must be whole: 12.0 is accepted and stored as the int 12, 12.5
                    // is refused, and minute 60 already failed the range check.
                    if (Clock.Contains(item.Key) && number != Math.Floor(number)) throw new ArgumentException("Whole number required: " + item.Key);
                    // Other numbers are stored as float, so an int wind_speed of 5 becomes 5f.
                    next[item.Key] = Clock.Contains(item.Key) ? (object)(int)number : number;
                } else {
                    throw new ArgumentException("Unknown world setting: " + item.Key);
                }
            }
            foreach (var item in next) values[item.Key] = item.Value;
        }
    }

    /// <summary>Holds the world's other entities still while time is paused, and gives each its own motion back after.</summary>
    public sealed class SceneFreeze {
        private sealed class Held {
            public IWorldEntity Entity;
            public long Identity;
            public bool Frozen;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;
            public float MovementBlend;
        }

        /// <summary>
        /// Keyed by handle; the stored Identity tells whether a handle now belongs to a different
        /// entity.
        /// </summary>
        private readonly Dictionary<int, Held> held = new Dictionary<int, Held>();

        public int Count { get { return held.Count; } }

        private static bool Exempt(IWorldEntity entity, ISet<int> exempt) {
            return exempt.Contains(entity.Handle) || exempt.Contains(entity.ParentHandle);
        }

        public void Update(IEnumerable<IWorldEntity> entities, ISet<int> exempt) {
            foreach (var entity in entities) {
                // Only the first sighting is recorded, so a held entity keeps the state it had
                // before the freeze, not the frozen state later calls see.
                if (!entity.Exists || held.ContainsKey(entity.Handle) || Exempt(entity, exempt)) continue;
                held[entity.Handle] = new Held { Entity = entity, Identity = entity.Identity, Frozen = entity.Frozen, Velocity = entity.Velocity, AngularVelocity = entity.AngularVelocity, MovementBlend = entity.MovementBlend };
            }
            Maintain(exempt);
        }

        public void Maintain(ISet<int> exempt) {
            // Copied to a list because Restore and Remove change held during the loop.
            foreach (var item in held.Values.ToList()) {
                var entity = item.Entity;
                // An entity that is gone, or whose handle now names something else, is dropped
                // without restoring anything.
                if (!entity.Exists || entity.Identity != item.Identity) { held.Remove(entity.Handle); continue; }
                // An entity that has become exempt, directly or through its parent handle, gets
                // its recorded state back and stops being held.
                if (Exempt(entity, exempt)) { Restore(item); continue; }
                // Reapplied on every call, so motion the game gives the entity between calls is
                // cancelled again.
                entity.Frozen = true;
                entity.Velocity = entity.AngularVelocity = Vector3.Zero;
                entity.HoldMotion(true);
            }
        }

        public void Release() {
            foreach (var item in held.Values.ToList()) {
                // Only entities that are still the same one get their state back; the rest are
                // just forgotten by the Clear below.
                if (item.Entity.Exists && item.Entity.Identity == item.Identity) Restore(item);
            }
            held.Clear();
        }

        /// <summary>
        /// Removing first lets Maintain call this while walking a copied list of the records.
        /// </summary>
        private void Restore(Held item) {
            held.Remove(item.Entity.Handle);
            item.Entity.HoldMotion(false);
            item.Entity.MovementBlend = item.MovementBlend;
            item.Entity.Frozen = item.Frozen;
            item.Entity.Velocity = item.Velocity;
            item.Entity.AngularVelocity = item.AngularVelocity;
        }
    }
}
