// Stand-in for ScriptHookVDotNet's GTA.Native: answers the natives whose results the scripts read and records the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>
    /// These members are numbered in order from 1, not set to the native hashes that
    /// ScriptHookVDotNet's enum holds, so their numeric values mean nothing to the game.
    /// </summary>
    public enum Hash : ulong
    {
        CLEAR_FOCUS = 1, CLEAR_OVERRIDE_WEATHER, CLEAR_WEATHER_TYPE_PERSIST, DECOR_REGISTER, DECOR_SET_BOOL, DISABLE_ALL_CONTROL_ACTIONS,
        DISABLE_CONTROL_ACTION, DOES_ENTITY_EXIST, GET_ENTITY_CAN_BE_DAMAGED, GET_ENTITY_HEALTH, GET_GROUND_Z_FOR_3D_COORD, GET_MODEL_DIMENSIONS,
        GET_NUM_VEHICLE_MODS, GET_PED_DESIRED_MOVE_BLEND_RATIO, GET_PREV_WEATHER_TYPE_HASH_NAME, GET_RAIN_LEVEL, GET_SHAPE_TEST_RESULT,
        GET_VEHICLE_CLASS, GET_VEHICLE_CLASS_FROM_NAME, GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, GET_WIND_DIRECTION, GET_WIND_SPEED,
        HAS_COLLISION_LOADED_AROUND_ENTITY, HIDE_HUD_AND_RADAR_THIS_FRAME, HIDE_HUD_COMPONENT_THIS_FRAME, IS_ENTITY_WAITING_FOR_WORLD_COLLISION,
        IS_NEW_LOAD_SCENE_LOADED, IS_THIS_MODEL_A_BOAT, IS_THIS_MODEL_A_HELI, IS_THIS_MODEL_A_PLANE, IS_THIS_MODEL_A_TRAIN, IS_VEHICLE_SEAT_FREE,
        NEW_LOAD_SCENE_START_SPHERE, NEW_LOAD_SCENE_STOP, PAUSE_CLOCK, REQUEST_ADDITIONAL_COLLISION_AT_COORD, REQUEST_ANIM_DICT,
        REQUEST_COLLISION_AT_COORD, RESET_ENTITY_ALPHA, SET_CAM_FAR_CLIP, SET_CAM_NEAR_CLIP, SET_CLOCK_TIME, SET_DRIVER_ABILITY,
        SET_ENTITY_COORDS_NO_OFFSET, SET_ENTITY_HAS_GRAVITY, SET_ENTITY_HEALTH, SET_ENTITY_VELOCITY, SET_FOCUS_POS_AND_VEL, SET_GARBAGE_TRUCKS,
        SET_HELI_BLADES_SPEED, SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, SET_PED_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_PED_DESIRED_MOVE_BLEND_RATIO, SET_PED_HELMET, SET_PED_MOVE_RATE_OVERRIDE, SET_RAIN, SET_RANDOM_BOATS, SET_RANDOM_TRAINS,
        SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, SET_VEHICLE_COLOURS,
        SET_VEHICLE_DEFORMATION_FIXED, SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, SET_VEHICLE_ENGINE_ON, SET_VEHICLE_EXTRA_COLOURS,
        SET_VEHICLE_KEEP_ENGINE_ON_WHEN_ABANDONED, SET_VEHICLE_MOD, SET_VEHICLE_MOD_KIT, SET_VEHICLE_NEON_COLOUR, SET_VEHICLE_NEON_ENABLED,
        SET_VEHICLE_NUMBER_PLATE_TEXT, SET_VEHICLE_WINDOW_TINT, SET_WEATHER_TYPE_NOW, SET_WEATHER_TYPE_NOW_PERSIST, SET_WIND_DIRECTION,
        SET_WIND_SPEED, START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, TASK_GO_TO_ENTITY, TASK_VEHICLE_DRIVE_WANDER, TOGGLE_VEHICLE_MOD,
    }

    public class InputArgument
    {
        internal readonly object Value;
        internal InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(unchecked((int)value));
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(double value) => new InputArgument((float)value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value?.Handle ?? 0);
        public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
        public static implicit operator InputArgument(Vector3 value) => new InputArgument(value);

        public override string ToString() => Value is OutputArgument ? "out" : Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class OutputArgument : InputArgument
    {
        internal object Result;
        public OutputArgument() : base(null) { }

        public T GetResult<T>() => Function.As<T>(Result);
    }

    public static class Function
    {
        /// <summary>
        /// No call reaches a game: every call is logged to GameWorld.Calls. Any hash without a case
        /// in Invoke returns null, which Call&lt;T&gt; turns into default(T).
        /// </summary>
        public static void Call(Hash hash, params InputArgument[] arguments) => Invoke(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments) => As<T>(Invoke(hash, arguments));

        internal static T As<T>(object value)
        {
            if (value == null) return default(T);
            if (value is T t) return t;
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        static int I(InputArgument[] a, int i) => Convert.ToInt32(a[i].Value);
        static float F(InputArgument[] a, int i) => Convert.ToSingle(a[i].Value);
        static bool B(InputArgument[] a, int i) => Convert.ToBoolean(a[i].Value);
        static EntityData E(InputArgument[] a, int i) => GameWorld.Get(I(a, i));
        static ModelInfo M(InputArgument[] a, int i) => GameWorld.Models.TryGetValue(I(a, i), out var m) ? m : null;
        static void Out(InputArgument[] a, int i, object value) => ((OutputArgument)a[i]).Result = value;

        static (Vector3 From, Vector3 To) probe;

        static object Invoke(Hash hash, InputArgument[] a)
        {
            lock (GameWorld.Calls)
            {
                GameWorld.Calls.Add(hash + "(" + string.Join(", ", a.Select(x => x.ToString())) + ")");
                // Once the log passes 4096 entries, its oldest 2048 are dropped.
                if (GameWorld.Calls.Count > 4096) GameWorld.Calls.RemoveRange(0, 2048);
            }
            switch (hash)
            {
                case Hash.DOES_ENTITY_EXIST: return E(a, 0) != null;
                case Hash.GET_ENTITY_HEALTH: return E(a, 0)?.Health ?? 0;
                case Hash.SET_ENTITY_HEALTH: if (E(a, 0) is EntityData h) h.Health = I(a, 1); return null;
                case Hash.GET_ENTITY_CAN_BE_DAMAGED: return E(a, 0) is EntityData d && !d.Invincible;
                case Hash.SET_ENTITY_COORDS_NO_OFFSET: if (E(a, 0) is EntityData c) c.Position = new Vector3(F(a, 1), F(a, 2), F(a, 3)); return null;
                case Hash.SET_ENTITY_VELOCITY: if (E(a, 0) is EntityData v) v.Velocity = new Vector3(F(a, 1), F(a, 2), F(a, 3)); return null;
                case Hash.SET_ENTITY_HAS_GRAVITY: if (E(a, 0) is EntityData g) g.Gravity = B(a, 1); return null;
                case Hash.SET_VEHICLE_ENGINE_ON: if (E(a, 0) is EntityData en) en.Engine = B(a, 1); return null;
                case Hash.SET_VEHICLE_NUMBER_PLATE_TEXT: if (E(a, 0) is EntityData p) p.Plate = (string)a[1].Value; return null;
                case Hash.GET_PED_DESIRED_MOVE_BLEND_RATIO: return E(a, 0)?.MoveBlend ?? 0f;
                case Hash.SET_PED_DESIRED_MOVE_BLEND_RATIO: if (E(a, 0) is EntityData mb) mb.MoveBlend = F(a, 1); return null;
                case Hash.TASK_GO_TO_ENTITY:
                    if (E(a, 0) is EntityData follower) { follower.FollowHandle = I(a, 1); follower.FollowDistance = F(a, 3); follower.Speed = F(a, 4); }
                    return null;
                case Hash.TASK_VEHICLE_DRIVE_WANDER:
                    if (E(a, 1) is EntityData car) { car.Speed = F(a, 2); car.Engine = true; car.Velocity = GameWorld.Forward(car.Rotation.Z) * car.Speed; }
                    return null;
                case Hash.IS_VEHICLE_SEAT_FREE: return E(a, 0) is EntityData seats && !seats.Seats.ContainsKey(I(a, 1));
                // Gives three for any known model that is not a bike, and one for bikes and for
                // missing entities or models, rather than the model's real seat count.
                case Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS: return E(a, 0) is EntityData mp && GameWorld.Models.TryGetValue(mp.ModelHash, out var pm) && pm.Kind != "bike" ? 3 : 1;
                case Hash.GET_VEHICLE_CLASS: return E(a, 0) is EntityData vc && GameWorld.Models.TryGetValue(vc.ModelHash, out var cm) ? cm.VehicleClass : 0;
                case Hash.GET_VEHICLE_CLASS_FROM_NAME: return M(a, 0)?.VehicleClass ?? 0;
                case Hash.IS_THIS_MODEL_A_BOAT: return M(a, 0)?.Kind == "boat";
                case Hash.IS_THIS_MODEL_A_HELI: return M(a, 0)?.Kind == "heli";
                case Hash.IS_THIS_MODEL_A_PLANE: return M(a, 0)?.Kind == "plane";
                case Hash.IS_THIS_MODEL_A_TRAIN: return M(a, 0)?.Kind == "train";
                // Always 0 here, so no vehicle has any mods, whatever its model.
                case Hash.GET_NUM_VEHICLE_MODS: return 0;
                case Hash.GET_MODEL_DIMENSIONS:
                {
                    float s = (M(a, 0)?.Size ?? 1f) / 2f;
                    Out(a, 1, new Vector3(-s, -s, -s)); Out(a, 2, new Vector3(s, s, s));
                    return null;
                }
                // Always reports ground at height 0 and success. The game instead looks up the
                // real ground height at that point.
                case Hash.GET_GROUND_Z_FOR_3D_COORD: Out(a, 3, 0f); return true;
                case Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE:
                    probe = (new Vector3(F(a, 0), F(a, 1), F(a, 2)), new Vector3(F(a, 3), F(a, 4), F(a, 5)));
                    return 1;
                case Hash.GET_SHAPE_TEST_RESULT:
                {
                    // The last probe hits the flat ground at height 0 where it crosses it.
                    var (from, to) = probe;
                    // The probe hits only when it starts at or above height 0 and ends at or below
                    // it. For example, from Z 10 to Z -30 the hit point lies 10 / 40 = 0.25 of the
                    // way along.
                    bool hit = from.Z >= 0f && to.Z <= 0f && from.Z != to.Z;
                    var point = hit ? from + (to - from) * (from.Z / (from.Z - to.Z)) : Vector3.Zero;
                    Out(a, 1, hit); Out(a, 2, new Vector3(point.X, point.Y, 0f)); Out(a, 3, hit ? Vector3.WorldUp : Vector3.Zero); Out(a, 4, 0);
                    return 2;
                }
                // Scene loading and collision report ready at once here, with none of the waiting
                // the game can need.
                case Hash.NEW_LOAD_SCENE_START_SPHERE: return true;
                case Hash.IS_NEW_LOAD_SCENE_LOADED: return true;
                case Hash.HAS_COLLISION_LOADED_AROUND_ENTITY: return E(a, 0) != null;
                case Hash.IS_ENTITY_WAITING_FOR_WORLD_COLLISION: return false;
                case Hash.GET_WIND_SPEED: return GameWorld.WindSpeed;
                case Hash.SET_WIND_SPEED: GameWorld.WindSpeed = F(a, 0); return null;
                case Hash.GET_WIND_DIRECTION: return new Vector3((float)System.Math.Cos(GameWorld.WindDirection), (float)System.Math.Sin(GameWorld.WindDirection), 0f);
                case Hash.SET_WIND_DIRECTION: GameWorld.WindDirection = F(a, 0); return null;
                case Hash.GET_RAIN_LEVEL: return GameWorld.Rain < 0f ? (GameWorld.Weather == "RAIN" || GameWorld.Weather == "THUNDER" ? 0.5f : 0f) : GameWorld.Rain;
                case Hash.SET_RAIN: GameWorld.Rain = F(a, 0); return null;
                case Hash.GET_PREV_WEATHER_TYPE_HASH_NAME: return Game.GenerateHash(GameWorld.Weather);
                case Hash.SET_WEATHER_TYPE_NOW:
                case Hash.SET_WEATHER_TYPE_NOW_PERSIST: GameWorld.Weather = ((string)a[0].Value).ToUpperInvariant(); return null;
                case Hash.PAUSE_CLOCK: GameWorld.ClockPaused = B(a, 0); return null;
                case Hash.SET_CLOCK_TIME: GameWorld.TimeOfDay = new TimeSpan(I(a, 0), I(a, 1), I(a, 2)); return null;
                default: return null;
            }
        }
    }
}
