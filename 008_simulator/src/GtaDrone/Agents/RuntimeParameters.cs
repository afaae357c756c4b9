/*
 * Holds the drone's tunable flight values by name, each bounded by the table of default, minimum
 * and maximum. The constructor builds the defaults, lets the config's positive keyboard values
 * replace three of them, lays the config's parameter map over those and checks the lot in one
 * Patch over the defaults, so an out-of-range config value throws during construction. Later
 * patches build on the current values, or on the defaults with reset, and take effect only when
 * every entry passes. The keyboard adjusters change two values in place, capped by the matching
 * maximum speed.
 */
namespace GtaDrone.Agents;

using System;
using System.Collections.Generic;
using GtaDrone.Protocol;

/// <summary>The flight parameters: seeded from the config file, each kept within its limits.</summary>
public sealed class RuntimeParameters {
    private static readonly Dictionary<string, float[]> Limits = new Dictionary<string, float[]> {
        // name: default, minimum, maximum
        { "takeoff_height", new[] { 3f, 0.5f, 50f } },
        { "max_horizontal_speed", new[] { 15f, 0.5f, 30f } },
        { "max_vertical_speed", new[] { 5f, 0.5f, 10f } },
        { "default_speed", new[] { 5f, 0.1f, 30f } },
        { "hover_gain", new[] { 1.5f, 0.1f, 10f } },
        { "landing_speed", new[] { 1f, 0.1f, 5f } },
        { "max_yaw_rate", new[] { 90f, 1f, 360f } },
        { "keyboard_speed", new[] { 8f, 0.5f, 30f } },
        { "keyboard_vertical_speed", new[] { 3f, 0.5f, 10f } },
        { "keyboard_yaw_rate", new[] { 60f, 1f, 360f } },
        { "first_person_fov", new[] { 85f, 30f, 120f } },
        { "third_person_fov", new[] { 65f, 30f, 120f } }
    };

    private readonly Dictionary<string, float> defaults = new Dictionary<string, float>();
    private Dictionary<string, float> values = new Dictionary<string, float>();

    public RuntimeParameters(SimulatorConfig config) {
        foreach (var limit in Limits) {
            defaults[limit.Key] = limit.Value[0];
        }
        // A config value of zero or below leaves the table default in place.
        if (config.keyboard_speed > 0f) defaults["keyboard_speed"] = config.keyboard_speed;
        if (config.keyboard_vertical_speed > 0f) defaults["keyboard_vertical_speed"] = config.keyboard_vertical_speed;
        if (config.keyboard_yaw_rate > 0f) defaults["keyboard_yaw_rate"] = config.keyboard_yaw_rate;
        var seed = new Dictionary<string, object>();
        foreach (var item in defaults) seed[item.Key] = item.Value;   // the config's keyboard values are checked too
        foreach (var item in config.parameters ?? new Dictionary<string, float>()) {
            seed[item.Key] = item.Value;
        }
        Patch(seed, true);
    }

    /// <summary>
    /// Every name in Limits is always present, because values starts as a copy of the full
    /// defaults; any other name throws KeyNotFoundException.
    /// </summary>
    public float this[string name] { get { return values[name]; } }

    public Dictionary<string, float> Snapshot() {
        return new Dictionary<string, float>(values);
    }

    /// <summary>Checks every value of the patch, then applies them all; with reset, over the defaults instead of the current values.</summary>
    public Dictionary<string, float> Patch(Dictionary<string, object> patch, bool reset) {
        // Working on a copy means a failing entry leaves the current values untouched: patching
        // hover_gain 2 with landing_speed 9 throws on landing_speed, and hover_gain keeps its old
        // value too.
        var next = new Dictionary<string, float>(reset ? defaults : values);
        foreach (var item in patch) {
            float[] limit;
            if (!Limits.TryGetValue(item.Key, out limit)) throw new ArgumentException("Unknown parameter: " + item.Key);
            // Refused up front because Convert.ToSingle would turn true into 1, parse a numeric
            // string and turn null into 0.
            if (item.Value == null || item.Value is bool || item.Value is string) throw new ArgumentException("Number required: " + item.Key);
            float value = Convert.ToSingle(item.Value);
            // NaN fails every comparison, so it needs its own test; the bounds are inclusive, so
            // takeoff_height 0.5 and 50 both pass.
            if (float.IsNaN(value) || value < limit[1] || value > limit[2]) {
                throw new ArgumentException(string.Format("{0} must be within {1} to {2}", item.Key, limit[1], limit[2]));
            }
            next[item.Key] = value;
        }
        values = next;
        return Snapshot();
    }

    public float AdjustKeyboardSpeed(int delta) {
        return Adjust("keyboard_speed", delta, values["max_horizontal_speed"]);
    }

    public float AdjustKeyboardVerticalSpeed(float delta) {
        return Adjust("keyboard_vertical_speed", delta, values["max_vertical_speed"]);
    }

    private float Adjust(string name, float delta, float ceiling) {
        // Clamps to the parameter's own minimum and to the smaller of its maximum and the ceiling.
        // With keyboard_speed 8, a delta of 5 and max_horizontal_speed 10, the result is 10; from
        // 1, a delta of -2 gives the minimum 0.5. The change is written into values directly, so a
        // later Patch without reset keeps it, while earlier Snapshot copies do not see it.
        values[name] = Math.Max(Limits[name][1], Math.Min(Math.Min(Limits[name][2], ceiling), values[name] + delta));
        return values[name];
    }
}
