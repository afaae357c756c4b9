/*
 * Moves the player, the player's vehicle or a piloted drone to a map X/Y point over several
 * frames, and drives global world settings such as weather, clock, wind, rain, traffic density and
 * entity freezing. PlayerTeleport is a per-frame state machine: its constructor records and
 * freezes the actor and starts a scene load through ITeleportScene; each Tick first searches for
 * ground and then waits for collision; Complete restores the actor and always ends the scene.
 * GtaPlayerTeleport chooses the actor, works out the landing clearance and keeps a bounded list of
 * jobs. GtaWorldController records the original wind and clock values, applies patches through
 * WorldSettings and native calls, reapplies the per-frame settings on each Tick, and on Reset or
 * Dispose undoes only the keys it has touched.
 */
using System;
using System.Collections.Generic;

using GTA;
using GTA.Math;
using GTA.Native;

namespace GtaDrone.WorldControl {
    public sealed class PlayerTeleport {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Status { get; private set; } = "running";
        public string Message { get; private set; } = "Loading destination terrain";
        public Vector3? Position { get; private set; }
        public bool Active { get { return Status == "running"; } }
        /// <summary>
        /// Probe heights are used in turn, one new height every 750 ms while no ground has been
        /// found, wrapping back to the first after the last.
        /// </summary>
        private static readonly float[] TerrainProbeHeights = { 50f, 150f, 300f, 500f, 800f, 1100f };
        private readonly IWorldEntity actor;
        private readonly ITeleportScene scene;
        /// <summary>
        /// Memory address at start. A different value later means the handle now refers to another
        /// entity, so the teleport fails and the actor is left untouched.
        /// </summary>
        private readonly long identity;
        /// <summary>
        /// The teleport fails 30 seconds after it starts if it has not finished.
        /// </summary>
        private readonly long deadline;
        private readonly long startedAt;
        private readonly Vector3 origin;
        private readonly Vector3 velocity;
        private readonly Vector3 angularVelocity;
        private readonly Vector3 target;
        private readonly bool frozen;
        private readonly bool persistent;
        private readonly float clearance;
        /// <summary>
        /// Null while searching for ground. Once set, the job is in the collision-loading stage,
        /// and Summary reports that stage.
        /// </summary>
        private Vector3? landing;
        /// <summary>
        /// Counts consecutive frames on which CollisionReady was true. Any false frame resets it to
        /// zero.
        /// </summary>
        private int collisionFrames;
        /// <summary>
        /// Starts at 0, so the first re-probe happens at step 1, after 750 ms.
        /// </summary>
        private int terrainProbeStep;
        private Vector3 probePosition;

        /// <summary>
        /// All actor state is recorded before anything is changed. If any setup step throws, the
        /// actor is restored, the scene is ended and the exception is rethrown, so no half-started
        /// job exists.
        /// </summary>
        public PlayerTeleport(IWorldEntity actor, ITeleportScene scene, Vector3 target, float clearance, long now) {
            this.actor = actor; this.scene = scene; this.target = target; this.clearance = clearance;
            identity = actor.Identity; origin = actor.Position; velocity = actor.Velocity;
            angularVelocity = actor.AngularVelocity; frozen = actor.Frozen; persistent = actor.Persistent;
            startedAt = now; deadline = now + 30000;
            try {
                actor.Persistent = true; actor.Frozen = true;
                actor.Velocity = actor.AngularVelocity = Vector3.Zero;
                scene.Begin(target);
                // The first probe height is the origin Z clamped to 50..1100. For example, Z 20
                // gives 50 and Z 1500 gives 1100. This matches the focus height used in
                // GtaTeleportScene.Begin.
                probePosition = new Vector3(target.X, target.Y, Math.Max(50f, Math.Min(1100f, origin.Z)));
                actor.Position = probePosition;
            } catch {
                try { Restore(false); } finally { scene.End(); }
                throw;
            }
        }

        public object Summary() { return new { task_id = Id, contract = "teleportPlayerAsync", status = Status, message = Message, stage = landing == null ? "loading_terrain" : "loading_collision", probe_z = probePosition.Z, position = Position == null ? null : new { x = Position.Value.X, y = Position.Value.Y, z = Position.Value.Z } }; }
        public void Tick(long now) {
            if (!Active) return;
            // This repeats the check in Restore, so a replaced entity is never moved back or
            // unfrozen.
            if (!actor.Exists || actor.Identity != identity) { Complete("failed", "Player or vehicle changed during teleport", false); return; }
            if (now >= deadline) { Complete("failed", (landing == null ? "Destination terrain" : "Destination collision") + " did not load; returned to original location", false); return; }
            try {
                // Freezing and zeroing motion again on every frame keeps the actor still while the
                // world streams in.
                actor.Frozen = true; actor.Velocity = actor.AngularVelocity = Vector3.Zero;
                if (landing == null) {
                    // Elapsed time is divided into 750 ms steps. For example, 2300 ms gives step
                    // 3, which uses height index 2 (300), and step 7 wraps back to index 0 (50).
                    // Max(0, …) stops a clock that runs backwards from producing a negative step.
                    int step = (int)(Math.Max(0, now - startedAt) / 750);
                    if (step > 0 && step != terrainProbeStep) {
                        terrainProbeStep = step;
                        probePosition = new Vector3(target.X, target.Y, TerrainProbeHeights[(step - 1) % TerrainProbeHeights.Length]);
                        actor.Position = probePosition;
                    }
                    // A missing, NaN or infinite ground height means waiting for the next frame.
                    // It does not count as a failure until the deadline passes.
                    float ground; if (!scene.TryGround(out ground) || float.IsNaN(ground) || float.IsInfinity(ground)) return;
                    // The landing point is the ground height plus the clearance, so the model's
                    // lowest point sits just above the surface.
                    landing = new Vector3(target.X, target.Y, ground + clearance); actor.Position = landing.Value; scene.PrepareLanding(landing.Value);
                    Message = "Loading destination collision";
                    return;
                }
                // Collision is requested again on every frame. The job succeeds only after two
                // ready frames in a row, so a single ready frame that is then lost does not count.
                scene.PrepareLanding(landing.Value); collisionFrames = scene.CollisionReady ? collisionFrames + 1 : 0;
                if (collisionFrames < 2) return;
                // The actor is placed at the landing point once more before Complete runs. Because
                // success is passed, Restore keeps this position.
                actor.Position = landing.Value; Position = landing; Complete("succeeded", "Player teleported", true);
            } catch (Exception ex) { if (Active) Complete("failed", ex.Message, false); }
        }
        /// <summary>
        /// Setting Status first makes Active false, so later Tick and Cancel calls do nothing. The
        /// scene is ended even if Restore throws.
        /// </summary>
        private void Complete(string status, string message, bool success) {
            Status = status; Message = message;
            try { Restore(success); } finally { scene.End(); }
        }
        /// <summary>
        /// Only a failed or cancelled job returns the actor to its origin and gives back its
        /// velocities. The frozen and persistent flags are restored in every case, and the nested
        /// finally blocks restore persistence even if unfreezing throws.
        /// </summary>
        private void Restore(bool success) {
            if (!actor.Exists || actor.Identity != identity) return;
            try { if (!success) { actor.Position = origin; actor.Velocity = velocity; actor.AngularVelocity = angularVelocity; } }
            finally { try { actor.Frozen = frozen; } finally { actor.Persistent = persistent; } }
        }
        /// <summary>
        /// Has no effect once the job has finished, so Dispose can call it at any time.
        /// </summary>
        public void Cancel() { if (Active) Complete("cancelled", "Player teleport cancelled", false); }
    }

    sealed class GtaTeleportScene : ITeleportScene {
        private readonly Entity actor; private Vector3 target; private bool started;
        public GtaTeleportScene(Entity actor) { this.actor = actor; }
        public void Begin(Vector3 point) {
            target = point;
            Function.Call(Hash.SET_FOCUS_POS_AND_VEL, target.X, target.Y, Math.Max(50f, Math.Min(1100f, actor.Position.Z)), 0f, 0f, 0f);
            // A false return is turned into an exception, which the PlayerTeleport constructor
            // catches and cleans up after.
            started = Function.Call<bool>(Hash.NEW_LOAD_SCENE_START_SPHERE, target.X, target.Y, 250f, 1200f, 0);
            if (!started) throw new InvalidOperationException("Another scene load is active; retry teleport after it finishes");
        }
        public bool TryGround(out float height) {
            // The actor's current Z is the probe height that PlayerTeleport last set, so the focus
            // and collision requests follow each probe.
            float expected = actor.Position.Z;
            Function.Call(Hash.SET_FOCUS_POS_AND_VEL, target.X, target.Y, expected, 0f, 0f, 0f);
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, target.X, target.Y, expected);
            Function.Call(Hash.REQUEST_ADDITIONAL_COLLISION_AT_COORD, target.X, target.Y, expected);
            // When the load scene reports it has finished, it is stopped here and the started flag
            // is cleared, so End does not stop it a second time.
            if (started && Function.Call<bool>(Hash.IS_NEW_LOAD_SCENE_LOADED)) { Function.Call(Hash.NEW_LOAD_SCENE_STOP); started = false; }
            foreach (float additionalZ in new[] { 0f, 50f, 200f, 400f, 600f, 800f }) { Function.Call(Hash.REQUEST_COLLISION_AT_COORD, target.X, target.Y, additionalZ); Function.Call(Hash.REQUEST_ADDITIONAL_COLLISION_AT_COORD, target.X, target.Y, additionalZ); }
            var native = new OutputArgument();
            // Ground is looked up first from 100 above the probe height and then from 1200, before
            // falling back to a ray test.
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, target.X, target.Y, expected + 100f, native, true) || Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, target.X, target.Y, 1200f, native, true)) { height = native.GetResult<float>(); return true; }
            // Casts a vertical ray from above the probe height down to -200, ignoring the actor's
            // own handle.
            int shapeTest = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, target.X, target.Y, expected + 100f, target.X, target.Y, -200f, 1, actor.Handle, 4);
            var hit = new OutputArgument(); var hitPosition = new OutputArgument(); var surfaceNormal = new OutputArgument(); var entityHit = new OutputArgument();
            // A hit is accepted only when the surface normal's Z is above 0.3, which rejects walls
            // and very steep faces. Otherwise the method reports no ground.
            if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, shapeTest, hit, hitPosition, surfaceNormal, entityHit) == 2 && hit.GetResult<bool>() && surfaceNormal.GetResult<Vector3>().Z > 0.3f) { height = hitPosition.GetResult<Vector3>().Z; return true; }
            height = 0f; return false;
        }
        public void PrepareLanding(Vector3 landing) { Function.Call(Hash.SET_FOCUS_POS_AND_VEL, landing.X, landing.Y, landing.Z, 0f, 0f, 0f); Function.Call(Hash.REQUEST_COLLISION_AT_COORD, landing.X, landing.Y, landing.Z); Function.Call(Hash.REQUEST_ADDITIONAL_COLLISION_AT_COORD, landing.X, landing.Y, landing.Z); }
        /// <summary>
        /// Both conditions must hold: collision has loaded around the actor, and the actor is no
        /// longer waiting for world collision.
        /// </summary>
        public bool CollisionReady { get { return actor.Exists() && Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, actor.Handle) && !Function.Call<bool>(Hash.IS_ENTITY_WAITING_FOR_WORLD_COLLISION, actor.Handle); } }
        /// <summary>
        /// The focus is cleared and the started flag is reset even if stopping the scene throws.
        /// </summary>
        public void End() { try { if (started) Function.Call(Hash.NEW_LOAD_SCENE_STOP); } finally { started = false; Function.Call(Hash.CLEAR_FOCUS); } }
    }

    sealed class GtaPlayerTeleport : IDisposable {
        /// <summary>
        /// Keeps the most recent job after it finishes, so Last can still report it.
        /// </summary>
        private PlayerTeleport active;
        private readonly Dictionary<string, PlayerTeleport> jobs = new Dictionary<string, PlayerTeleport>();
        /// <summary>
        /// Job ids in start order. Beyond 32, the oldest ids are dropped from the lookup. The
        /// newest job is never dropped because it is enqueued last.
        /// </summary>
        private readonly Queue<string> order = new Queue<string>();
        public bool Active { get { return active != null && active.Active; } }
        public object Last { get { return active == null ? null : active.Summary(); } }
        public object Start(float x, float y, Entity pilotedDrone = null, float? droneClearance = null) {
            if (Active) throw new InvalidOperationException("Player teleport already in progress");
            var player = Game.Player.Character;
            // A piloted drone takes priority; otherwise the player's current vehicle is used, or
            // the player on foot.
            Entity actor = pilotedDrone ?? (player.IsInVehicle() ? player.CurrentVehicle : (Entity)player);
            var minimum = new OutputArgument();
            var maximum = new OutputArgument();
            Function.Call(Hash.GET_MODEL_DIMENSIONS, actor.Model.Hash, minimum, maximum);
            // The clearance is the depth of the model below its origin plus 0.15, with a minimum
            // of 0.5. For example, a minimum Z of -1.0 gives 1.15, and a minimum Z of -0.2 gives
            // 0.35, which is raised to 0.5. An explicit drone clearance replaces this value.
            float clearance = droneClearance ?? Math.Max(0.5f, -minimum.GetResult<Vector3>().Z + 0.15f);
            // The target Z of 0 is never used, because PlayerTeleport and the scene read only X
            // and Y from it.
            active = new PlayerTeleport(new GtaWorldEntity(actor), new GtaTeleportScene(actor), new Vector3(x, y, 0f), clearance, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            jobs[active.Id] = active;
            order.Enqueue(active.Id);
            while (order.Count > 32) jobs.Remove(order.Dequeue());
            return active.Summary();
        }
        public bool TryTask(string id, out object task) { PlayerTeleport job; if (jobs.TryGetValue(id, out job)) { task = job.Summary(); return true; } task = null; return false; }
        public void Tick() { if (active != null) active.Tick(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }
        public void Dispose() { if (active != null) active.Cancel(); }
    }

    sealed class GtaWorldEntity : IWorldEntity {
        private readonly Entity entity;
        public GtaWorldEntity(Entity entity) { this.entity = entity; }
        public int Handle { get { return entity.Handle; } }
        public long Identity { get { return entity.MemoryAddress.ToInt64(); } }
        public bool Exists { get { return entity.Exists(); } }
        public bool Frozen { get { return entity.IsPositionFrozen; } set { entity.IsPositionFrozen = value; } }
        /// <summary>
        /// Writes only when the value actually changes.
        /// </summary>
        public bool Persistent { get { return entity.IsPersistent; } set { if (entity.IsPersistent != value) entity.IsPersistent = value; } }
        /// <summary>
        /// Gives the handle of the vehicle the ped is sitting in, or 0 for non-peds and peds on
        /// foot.
        /// </summary>
        public int ParentHandle { get { var ped = entity as Ped; return ped != null && ped.IsInVehicle() ? (ped.CurrentVehicle == null ? 0 : ped.CurrentVehicle.Handle) : 0; } }
        public float MovementBlend { get { var ped = entity as Ped; return ped == null ? 0f : Function.Call<float>(Hash.GET_PED_DESIRED_MOVE_BLEND_RATIO, ped.Handle); } set { var ped = entity as Ped; if (ped != null) Function.Call(Hash.SET_PED_DESIRED_MOVE_BLEND_RATIO, ped.Handle, value); } }
        /// <summary>
        /// Pausing sets the move-rate override to 0 and clears the desired blend. Resuming sets the
        /// rate back to 1 but leaves the blend as it is.
        /// </summary>
        public void HoldMotion(bool paused) { var ped = entity as Ped; if (ped != null) { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ped.Handle, paused ? 0f : 1f); if (paused) MovementBlend = 0f; } }
        /// <summary>
        /// Sets coordinates through a native without offset, rather than through the Position
        /// property.
        /// </summary>
        public Vector3 Position { get { return entity.Position; } set { Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, entity.Handle, value.X, value.Y, value.Z, true, true, false); } }
        public Vector3 Rotation { get { return entity.Rotation; } set { entity.Rotation = value; } }
        public Vector3 Velocity { get { return entity.Velocity; } set { entity.Velocity = value; } }
        public Vector3 AngularVelocity { get { return entity.RotationVelocity; } set { entity.RotationVelocity = value; } }
    }

    sealed class GtaWorldController : IDisposable {
        private WorldSettings settings;
        private readonly float originalWindSpeed;
        private readonly float originalWindDirection;
        private readonly int originalClockRate;
        private readonly SceneFreeze freeze = new SceneFreeze();
        /// <summary>
        /// Holds every settings key patched since the last reset. It decides which per-frame
        /// multipliers are reapplied and which overrides are undone.
        /// </summary>
        private readonly HashSet<string> controlled = new HashSet<string>();
        /// <summary>
        /// Starting at -1000 means the first paused Tick always performs a full scan.
        /// </summary>
        private int lastScan = -1000;
        public GtaWorldController() { originalWindSpeed = Function.Call<float>(Hash.GET_WIND_SPEED); originalWindDirection = WindAngle(); originalClockRate = World.MillisecondsPerGameMinute; settings = Defaults(); }
        /// <summary>
        /// Converts the wind vector to compass degrees in [0, 360). For example, (0, -1) gives -90,
        /// which becomes 270.
        /// </summary>
        private static float WindAngle() { Vector3 wind = Function.Call<Vector3>(Hash.GET_WIND_DIRECTION); float degrees = (float)(Math.Atan2(wind.Y, wind.X) * 180.0 / Math.PI); return degrees < 0f ? degrees + 360f : degrees; }
        /// <summary>
        /// Matches the current weather hash against the known names and returns "UNKNOWN" when none
        /// of them matches.
        /// </summary>
        private static string WeatherName() { int hash = Function.Call<int>(Hash.GET_PREV_WEATHER_TYPE_HASH_NAME); foreach (string name in WorldSettings.WeatherNames) if (Game.GenerateHash(name) == hash) return name; return "UNKNOWN"; }
        /// <summary>
        /// Captured values are clamped into the ranges the settings accept. The clock rate is
        /// converted from ms to seconds, so 2000 ms becomes 2.
        /// </summary>
        private WorldSettings Defaults() { var values = new Dictionary<string, object> { { "wind_speed", Math.Max(0f, Math.Min(12f, originalWindSpeed)) }, { "wind_direction", originalWindDirection }, { "clock_seconds_per_minute", Math.Max(0.25f, Math.Min(60f, originalClockRate / 1000f)) }, { "rain_intensity", Math.Max(0f, Math.Min(1f, Function.Call<float>(Hash.GET_RAIN_LEVEL))) } }; WorldSettings value = new WorldSettings(values); value.Observe(WeatherName(), World.CurrentTimeOfDay); return value; }
        /// <summary>
        /// Reports the stored settings together with live values read back from the game, so the
        /// two can be compared.
        /// </summary>
        public object Snapshot() { string weather = WeatherName(); settings.Observe(weather, World.CurrentTimeOfDay); Vector3 wind = Function.Call<Vector3>(Hash.GET_WIND_DIRECTION); return new { settings = settings.Snapshot(), frozen = settings.ClockFrozen, frozen_entities = freeze.Count, authoritative_weather = weather, authoritative_rain_intensity = Function.Call<float>(Hash.GET_RAIN_LEVEL), authoritative_wind_speed = Function.Call<float>(Hash.GET_WIND_SPEED), authoritative_wind_normal = new { x = wind.X, y = wind.Y, z = wind.Z }, observed_at_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }; }
        public object Patch(Dictionary<string, object> patch, ISet<int> exempt) {
            // Observing first means keys the patch leaves out, such as hour or weather, reflect
            // the game's current state.
            settings.Observe(WeatherName(), World.CurrentTimeOfDay); settings.Patch(patch);
            controlled.UnionWith(patch.Keys);
            // Existing overrides are cleared first. A locked weather is then made persistent; if
            // unlocked, the weather is set once only when it was itself patched.
            if (patch.ContainsKey("weather") || patch.ContainsKey("weather_locked")) {
                Function.Call(Hash.CLEAR_OVERRIDE_WEATHER);
                Function.Call(Hash.CLEAR_WEATHER_TYPE_PERSIST);
                if (settings.Flag("weather_locked")) Function.Call(Hash.SET_WEATHER_TYPE_NOW_PERSIST, (string)settings["weather"]);
                else if (patch.ContainsKey("weather")) Function.Call(Hash.SET_WEATHER_TYPE_NOW, (string)settings["weather"]);
            }
            if (patch.ContainsKey("hour") || patch.ContainsKey("minute") || patch.ContainsKey("second")) SetClock();
            // Seconds per game minute become milliseconds; for example, 2.5 becomes 2500.
            if (patch.ContainsKey("clock_seconds_per_minute")) World.MillisecondsPerGameMinute = (int)Math.Round(settings.Number("clock_seconds_per_minute") * 1000f);
            if (patch.ContainsKey("clock_paused") || patch.ContainsKey("time_paused")) Function.Call(Hash.PAUSE_CLOCK, settings.ClockFrozen);
            if (patch.ContainsKey("wind_speed")) Function.Call(Hash.SET_WIND_SPEED, settings.Number("wind_speed"));
            // Settings store wind direction in degrees, while the native takes radians.
            if (patch.ContainsKey("wind_direction")) Function.Call(Hash.SET_WIND_DIRECTION, settings.Number("wind_direction") * (float)Math.PI / 180f);
            // When the rain override is off, -1 is passed instead of the stored intensity.
            if (patch.ContainsKey("rain_override") || patch.ContainsKey("rain_intensity")) Function.Call(Hash.SET_RAIN, settings.Flag("rain_override") ? settings.Number("rain_intensity") : -1f);
            if (patch.ContainsKey("blackout")) World.Blackout = settings.Flag("blackout");
            if (patch.ContainsKey("random_boats")) Function.Call(Hash.SET_RANDOM_BOATS, settings.Flag("random_boats"));
            if (patch.ContainsKey("random_trains")) Function.Call(Hash.SET_RANDOM_TRAINS, settings.Flag("random_trains"));
            if (patch.ContainsKey("garbage_trucks")) Function.Call(Hash.SET_GARBAGE_TRUCKS, settings.Flag("garbage_trucks"));
            // Forces an immediate scan, so a newly set time pause freezes entities at once.
            Tick(exempt, true); return Snapshot();
        }
        private void SetClock() { Function.Call(Hash.SET_CLOCK_TIME, (int)settings["hour"], (int)settings["minute"], (int)settings["second"]); }
        public void Tick(ISet<int> exempt, bool scanNow = false) {
            // While the clock is frozen, it is paused and set back to the stored time on every
            // tick.
            if (settings.ClockFrozen) { Function.Call(Hash.PAUSE_CLOCK, true); SetClock(); }
            // These THIS_FRAME multipliers apply to one frame only, so they must be sent on every
            // tick.
            if (controlled.Contains("ped_density")) { Function.Call(Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, settings.Number("ped_density")); Function.Call(Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, settings.Number("ped_density"), settings.Number("ped_density")); }
            if (controlled.Contains("vehicle_density")) { Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, settings.Number("vehicle_density")); Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, settings.Number("vehicle_density")); }
            if (controlled.Contains("parked_vehicle_density")) Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, settings.Number("parked_vehicle_density"));
            // Turning the time pause off releases any frozen entities and skips scanning.
            if (!settings.Flag("time_paused")) { if (freeze.Count > 0) freeze.Release(); return; }
            // Between full scans, which happen at most every 200 ms of game time, the existing
            // freeze set is only maintained.
            if (!scanNow && Game.GameTime - lastScan < 200) { freeze.Maintain(exempt); return; }
            lastScan = Game.GameTime; var entities = new List<IWorldEntity>(); foreach (var v in World.GetAllVehicles()) entities.Add(new GtaWorldEntity(v)); foreach (var p in World.GetAllPeds()) entities.Add(new GtaWorldEntity(p)); freeze.Update(entities, exempt);
        }
        public object Reset() { ReleaseOverrides(); settings = Defaults(); return Snapshot(); }
        /// <summary>
        /// Environment overrides are released even if releasing the entity freeze throws.
        /// </summary>
        private void ReleaseOverrides() { try { freeze.Release(); } finally { ReleaseEnvironmentOverrides(); } }
        private void ReleaseEnvironmentOverrides() {
            if (controlled.Contains("clock_paused") || controlled.Contains("time_paused")) Function.Call(Hash.PAUSE_CLOCK, false);
            if (controlled.Contains("weather") || controlled.Contains("weather_locked")) { Function.Call(Hash.CLEAR_OVERRIDE_WEATHER); Function.Call(Hash.CLEAR_WEATHER_TYPE_PERSIST); }
            // Puts back the clock rate captured when the controller was created.
            if (controlled.Contains("clock_seconds_per_minute")) World.MillisecondsPerGameMinute = originalClockRate;
            if (controlled.Contains("wind_speed")) Function.Call(Hash.SET_WIND_SPEED, originalWindSpeed);
            if (controlled.Contains("wind_direction")) Function.Call(Hash.SET_WIND_DIRECTION, originalWindDirection * (float)Math.PI / 180f);
            if (controlled.Contains("rain_override") || controlled.Contains("rain_intensity")) Function.Call(Hash.SET_RAIN, -1f);
            // Blackout is switched off and random boats, trains and garbage trucks are switched
            // on, rather than restored to captured values.
            if (controlled.Contains("blackout")) World.Blackout = false; if (controlled.Contains("random_boats")) Function.Call(Hash.SET_RANDOM_BOATS, true); if (controlled.Contains("random_trains")) Function.Call(Hash.SET_RANDOM_TRAINS, true); if (controlled.Contains("garbage_trucks")) Function.Call(Hash.SET_GARBAGE_TRUCKS, true);
            // After clearing, Tick stops reapplying the density multipliers until they are patched
            // again.
            controlled.Clear();
        }
        public void Dispose() { ReleaseOverrides(); }
    }
}
