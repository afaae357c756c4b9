/*
 * Loads GtaDrone.json from the scripts folder beside the game executable into SimulatorConfig, and
 * rejects out-of-range settings before any of them are used. Property names are lower case because
 * JavaScriptSerializer binds them to the JSON keys. The initializers supply defaults when a key is
 * absent.
 */
namespace GtaDrone.Protocol;

using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public sealed class SimulatorConfig {
    public string model { get; set; }
    public string game_host { get; set; }
    public int game_port { get; set; }
    public float keyboard_speed { get; set; }
    public float keyboard_vertical_speed { get; set; }
    public float keyboard_yaw_rate { get; set; }
    public Dictionary<string, string> keys { get; set; }
    public Dictionary<string, float> parameters { get; set; } = new Dictionary<string, float>();
    public SensorSettings sensors { get; set; } = new SensorSettings();
    public bool run_when_unfocused { get; set; } = true;
    public ControllerSettings controller { get; set; } = new ControllerSettings();

    /// <summary>
    /// Configured names go through Enum.Parse, which throws on an unknown name. Only the four speed
    /// actions have built-in defaults; any other action that is not configured throws.
    /// </summary>
    public Keys Key(string action) {
        string value;
        if (keys != null && keys.TryGetValue(action, out value)) {
            return (Keys)System.Enum.Parse(typeof(Keys), value);
        }
        if (action == "speed_increase") return Keys.D8;
        if (action == "speed_decrease") return Keys.D2;
        if (action == "vertical_speed_increase") return Keys.D6;
        if (action == "vertical_speed_decrease") return Keys.D4;
        throw new InvalidDataException("Missing keyboard action: " + action);
    }

    public static SimulatorConfig Load() {
        string path = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "scripts", "GtaDrone.json");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        SimulatorConfig config = serializer.Deserialize<SimulatorConfig>(File.ReadAllText(path));
        // The listener must use the literal loopback address and a port from 1024 to 65535.
        if (config.model != "rcmavic" || config.game_host != "127.0.0.1" || config.game_port < 1024 || config.game_port > 65535) {
            throw new InvalidDataException("Invalid drone model or listener settings");
        }
        // Resolving every configured key here makes a bad key name fail at load time instead of on
        // the first key press.
        foreach (var item in config.keys) {
            config.Key(item.Key);
        }
        // Sensors are limited to 32-1280 by 32-720 pixels at 1 to 15 frames per second.
        if (config.sensors == null || config.sensors.width < 32 || config.sensors.width > 1280 || config.sensors.height < 32 || config.sensors.height > 720 || config.sensors.fps < 1 || config.sensors.fps > 15) {
            throw new InvalidDataException("Invalid sensor resolution or frame rate");
        }
        if (config.controller == null || float.IsNaN(config.controller.deadzone) || config.controller.deadzone < 0f || config.controller.deadzone > 0.4f) {
            throw new InvalidDataException("Controller deadzone must be in [0, 0.4]");
        }
        return config;
    }
}

public sealed class ControllerSettings {
    public bool enabled { get; set; } = true;
    public float deadzone { get; set; } = 0.12f;
}

public sealed class SensorSettings {
    public bool enabled { get; set; } = true;
    public int width { get; set; } = 640;
    public int height { get; set; } = 360;
    public int fps { get; set; } = 5;
}
