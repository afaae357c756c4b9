/*
 * Runs a scripted drone inside the game and lets keyboard, gamepad and a local RPC server fly it.
 * Each tick, OnTick reads the controller and runs up to 16 queued RPC requests on the game thread
 * through Dispatch. It then advances world settings and player teleports and moves the drone in
 * UpdateFlight before updating the camera and sensor capture. Flight commands become FlightTask
 * objects created by Start and closed by Finish, and the single active task steers the drone
 * toward a goal or holds it at the hold point. API coordinates are home-relative with x and y
 * swapped against world X and Y and z pointing down.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using GtaDrone.Agents;
using GtaDrone.Input;
using GtaDrone.Presentation;
using GtaDrone.Protocol;
using GtaDrone.Sensors;
using GtaDrone.Transport;
using GtaDrone.WorldControl;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

public sealed class DroneScript : Script
{
    private const string ModVersion = "0.4.10";
    private readonly GtaWorldController world;
    /// <summary>
    /// True while a player teleport carries the drone; UpdateFlight is skipped until the teleport
    /// ends, and then the hold point is reset.
    /// </summary>
    private bool pilotingTeleport;
    private readonly RuntimeParameters parameters;
    private readonly WindowsController controller;
    private ControllerFrame controllerFrame;
    private FlightStickInput sticks;
    /// <summary>
    /// Last controller button state, compared with the new state to find buttons that have just
    /// been pressed.
    /// </summary>
    private ControllerButtons previousButtons;
    private string previousControllerSource;
    private readonly SensorCapture capture;
    private bool sensorsEnabled;
    private bool sensorView;
    private Vehicle drone;
    private Blip droneBlip;
    private Camera camera;
    private readonly SimulatorConfig config;
    private readonly GameRpcServer server;
    private FlightTask active;
    /// <summary>
    /// World position from the latest spawn; moveToPositionAsync, moveToZAsync, goHomeAsync and the
    /// reported position are all relative to it.
    /// </summary>
    private Vector3 home;
    /// <summary>
    /// World position the drone returns to when armed and no task or manual input is steering it.
    /// </summary>
    private Vector3 hold;
    private bool armed;
    /// <summary>
    /// When true the RPC client owns flight: keyboard and stick flight input is ignored, and flight
    /// RPCs are accepted only while it is set.
    /// </summary>
    private bool apiControl;
    private bool piloting;
    private bool firstPerson;
    private bool savedVisible;
    /// <summary>
    /// Pilot ped flags saved by Enter and restored by Exit.
    /// </summary>
    private bool savedInvincible;
    private bool savedCollision;
    private bool savedFrozen;
    private Ped pilot;
    private int lastTick;
    private GroundSurface ground;
    private Vector3 groundPosition;
    private TextElement speedNotice;
    /// <summary>
    /// Game time in milliseconds until which the speed notice is drawn.
    /// </summary>
    private int speedNoticeUntil;
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    /// <summary>
    /// True only when a drone handle is held and the game entity still exists; most paths check it
    /// before touching the drone.
    /// </summary>
    private bool exists { get { return drone != null && drone.Exists(); } }
    private GtaPlayerTeleport teleport = new GtaPlayerTeleport();
    private readonly CameraGimbal gimbal = new CameraGimbal();
    private readonly Dictionary<string, FlightTask> tasks = new Dictionary<string, FlightTask>();
    private readonly Queue<string> taskOrder = new Queue<string>();
    /// <summary>
    /// Height of the drone's origin above the ground when resting, recomputed from model dimensions
    /// in Spawn.
    /// </summary>
    private float clearance = 0.15f;
    /// <summary>
    /// Forward distance from the drone origin used by the first-person camera, also recomputed in
    /// Spawn.
    /// </summary>
    private float frontOffset = 0.45f;
    private float pilotGroundOffset = 1f;
    /// <summary>
    /// Game time of the cached ground probe; -1 forces GroundBelowDrone to probe again.
    /// </summary>
    private int groundProbeTime = -1;
    private string lastError = "";
    /// <summary>
    /// Loads config once and builds every subsystem from it; Interval 0 asks for a tick every
    /// frame, and lastTick is seeded so the first frame delta is small.
    /// </summary>
    public DroneScript()
    {
        config = SimulatorConfig.Load();
        parameters = new RuntimeParameters(config);
        controller = new WindowsController(config.controller.enabled);
        world = new GtaWorldController();
        sensorsEnabled = config.sensors.enabled;
        capture = new SensorCapture(config.sensors);
        server = new GameRpcServer(config.game_port);
        Tick += OnTick; KeyDown += OnKeyDown; Aborted += OnAborted;
        Interval = 0;
        lastTick = Game.GameTime;
    }
    /// <summary>
    /// Focused requires both the game process owning the foreground window and the game not being
    /// paused; Foreground checks only the window.
    /// </summary>
    private bool Focused() { uint processId; GetWindowThreadProcessId(GetForegroundWindow(), out processId); return processId == Process.GetCurrentProcess().Id && !Game.IsPaused; }
    private bool Foreground() { uint processId; GetWindowThreadProcessId(GetForegroundWindow(), out processId); return processId == Process.GetCurrentProcess().Id; }
    /// <summary>
    /// A configured action counts as held only when the game is focused, so keys typed in other
    /// windows do not fly the drone.
    /// </summary>
    private bool Pressed(string action) { return config.keys.ContainsKey(action) && Focused() && KeyboardState.IsDown(GetAsyncKeyState((int)config.Key(action))); }
    /// <summary>
    /// Records the message for State's last_error, appends a UTC-stamped line to the log file,
    /// ignoring IO errors, and shows it as a subtitle.
    /// </summary>
    private void Log(string text)
    {
        lastError = text;
        try { File.AppendAllText("scripts/GtaDrone.log", DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); } catch (IOException) { }
        GTA.UI.Screen.ShowSubtitle(text, 5000);
    }
    /// <summary>
    /// Creates a fresh drone, deleting any existing one first. With reset it reuses the previous
    /// home; otherwise it places the drone 3 m in front of and 1 m above the player, then drops it
    /// onto the ground.
    /// </summary>
    private void Spawn(bool reset = false)
    {
        Vector3 previousHome = home;
        Model model = new Model(config.model);
        if (!model.IsInCdImage || !model.IsVehicle || !model.Request(1000)) throw new InvalidOperationException("Mavic model missing. Install drone assets, then restart GTA.");
        OutputArgument minimum = new OutputArgument(), maximum = new OutputArgument();
        Function.Call(Hash.GET_MODEL_DIMENSIONS, model.Hash, minimum, maximum);
        // Clearance lifts the model's lowest point 5 cm above the ground; for a model minimum Z of
        // -0.2 this gives 0.25, never below 0.08.
        clearance = Math.Max(0.08f, -minimum.GetResult<Vector3>().Z + 0.05f);
        frontOffset = Math.Max(0.45f, maximum.GetResult<Vector3>().Y + 0.08f);
        // Despawn runs after the model check, so a missing model leaves the current drone in
        // place.
        Despawn("Drone reset");
        Ped player = Game.Player.Character;
        Vector3 position = reset ? previousHome : player.Position + player.ForwardVector * 3f + Vector3.WorldUp;
        Function.Call(Hash.REQUEST_COLLISION_AT_COORD, position.X, position.Y, position.Z);
        // If no ground is found the player's height is used, so the drone starts at the player's Z
        // plus clearance.
        position.Z = GroundAt(position, player.Position.Z) + clearance;
        drone = World.CreateVehicle(model, position, player.Heading);
        model.MarkAsNoLongerNeeded();
        if (!exists) throw new InvalidOperationException("Unable to create Mavic vehicle");
        drone.IsPersistent = true; drone.IsInvincible = true; drone.IsVisible = true;
        Function.Call(Hash.RESET_ENTITY_ALPHA, drone.Handle);
        // The drone starts frozen and disarmed; UpdateFlight unfreezes it only when armed.
        drone.IsCollisionEnabled = true; drone.IsPositionFrozen = true; drone.Position = position;
        UpdateMotors();
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, drone.Handle, false);
        Function.Call(Hash.SET_ENTITY_VELOCITY, drone.Handle, 0f, 0f, 0f);
        // Home and hold both start at the resting position, so a later reset with Spawn(true)
        // returns here.
        home = hold = drone.Position;
        GroundBelowDrone();
        droneBlip = drone.AddBlip();
        droneBlip.Sprite = BlipSprite.Helicopter;
        droneBlip.Color = BlipColor.Green;
        droneBlip.Name = "Mavic Drone";
        lastError = "";
        GTA.UI.Screen.ShowSubtitle("Mavic ready. F: pilot / exit, T: takeoff, V: camera", 5000);
    }
    /// <summary>
    /// Hides and freezes the player, moves control into the drone camera, and saves the ped flags
    /// that Exit restores.
    /// </summary>
    private void Enter()
    {
        if (!exists || piloting) return;
        pilot = Game.Player.Character;
        if (pilot.IsInVehicle()) { pilot = null; throw new InvalidOperationException("Leave your current vehicle before piloting the drone"); }
        savedVisible = pilot.IsVisible; savedInvincible = pilot.IsInvincible; savedCollision = pilot.IsCollisionEnabled; savedFrozen = pilot.IsPositionFrozen;
        Vector3 position = pilot.Position;
        // Records how high the player stands above the ground, at least 0.5 m; with no ground hit
        // the fallback of Z - 1 yields 1 m, and Exit uses this offset to set the pilot down.
        pilotGroundOffset = Math.Max(0.5f, position.Z - GroundAt(position, position.Z - 1f));
        pilot.Task.ClearAllImmediately();
        pilot.IsCollisionEnabled = false; pilot.IsPositionFrozen = true; pilot.IsVisible = false; pilot.IsInvincible = true;
        piloting = true;
        if (camera == null || !camera.Exists()) camera = World.CreateCamera(drone.Position, Vector3.Zero, 80f);
        World.RenderingCamera = camera;
        UpdateCamera();
    }
    /// <summary>
    /// Leaves pilot or sensor view. The pilot is placed on the ground near the drone, using a probe
    /// point from PilotView, or left where they were if the drone is gone.
    /// </summary>
    private void Exit()
    {
        if (piloting && pilot != null && pilot.Exists()) {
            Vector3 exitPosition = pilot.Position;
            if (exists) {
                Vector3 probe = PilotView.ExitProbe(drone.Position, drone.ForwardVector);
                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, probe.X, probe.Y, probe.Z);
                float groundHeight = GroundAt(probe, drone.Position.Z - clearance);
                exitPosition = PilotView.GroundExit(probe, groundHeight, pilotGroundOffset);
            }
            pilot.Detach();
            pilot.Task.ClearAllImmediately();
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, pilot.Handle, exitPosition.X, exitPosition.Y, exitPosition.Z, true, true, true);
            pilot.IsVisible = savedVisible; pilot.IsInvincible = savedInvincible; pilot.IsCollisionEnabled = savedCollision; pilot.IsPositionFrozen = savedFrozen;
        }
        // Sensor view is cleared here as well, so any exit ends both camera modes and stops
        // capture.
        piloting = false; sensorView = false; pilot = null;
        capture?.Update(null, false);
        if (camera != null) { World.RenderingCamera = null; if (camera.Exists()) camera.Delete(); camera = null; }
        Function.Call(Hash.CLEAR_FOCUS);
        // Only a non-API flight is cancelled on exit; an API-controlled task keeps running after
        // the pilot leaves.
        if (exists && !apiControl) { Finish("cancelled", "Pilot exited"); hold = drone.Position; drone.Velocity = Vector3.Zero; }
        if (exists) { drone.IsVisible = true; Function.Call(Hash.RESET_ENTITY_ALPHA, drone.Handle); }
    }
    /// <summary>
    /// Handles discrete key presses: spawn/reset always works, speed keys only in a drone view, and
    /// enter/exit and flight keys only near or inside the drone. Exceptions are logged rather than
    /// allowed to escape the event.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!Focused() || teleport.Active) return;
        try
        {
            if (e.KeyCode == config.Key("spawn_reset")) { Spawn(false); return; }
            if (!exists) return;
            // Speed keys are checked first and return early, so they never reach the flight
            // bindings below; modifier combinations are ignored.
            if ((piloting || sensorView) && e.Modifiers == Keys.None) {
                int speedInput =
                    e.KeyCode == config.Key("speed_increase") || e.KeyCode == Keys.NumPad8 ? 1 :
                    e.KeyCode == config.Key("speed_decrease") || e.KeyCode == Keys.NumPad2 ? -1 : 0;
                int verticalInput =
                    e.KeyCode == config.Key("vertical_speed_increase") || e.KeyCode == Keys.NumPad6 ? 1 :
                    e.KeyCode == config.Key("vertical_speed_decrease") || e.KeyCode == Keys.NumPad4 ? -1 : 0;
                if (speedInput != 0 || verticalInput != 0) {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    bool vertical = speedInput == 0;
                    // Vertical steps are half the size of horizontal ones: each press sends ±0.5
                    // to the vertical adjuster and ±1 to the horizontal one.
                    float adjusted = vertical
                        ? parameters.AdjustKeyboardVerticalSpeed(verticalInput * 0.5f)
                        : parameters.AdjustKeyboardSpeed(speedInput);
                    string label = vertical
                        ? string.Format("Manual vertical speed: {0:0.0} m/s  (6 + / 4 -)", adjusted)
                        : string.Format("Manual max speed: {0:0.0} m/s  (8 + / 2 -)", adjusted);
                    speedNotice = new TextElement(label, new PointF(24f, 40f), 0.4f, Color.White) { Shadow = true, Outline = true };
                    speedNoticeUntil = Game.GameTime + 3000;
                    return;
                }
            }
            if (e.KeyCode == config.Key("enter_exit")) {
                // Pressing enter/exit while piloting deletes the drone through Despawn rather than
                // only leaving the view; entering needs the player within 3 m.
                if (piloting) Despawn("Pilot exited");
                else if (Game.Player.Character.Position.DistanceTo(drone.Position) <= 3f) Enter();
                return;
            }
            if (!piloting) return;
            e.Handled = true; e.SuppressKeyPress = true;
            DisablePilotControls();
            if (e.KeyCode == config.Key("camera")) firstPerson = !firstPerson;
            // The hover key takes control back from the API and cancels the active task before the
            // apiControl check below, so it works in either mode.
            if (e.KeyCode == config.Key("hover")) { apiControl = false; Finish("cancelled", "Keyboard takeover"); hold = drone.Position; }
            if (apiControl) return;
            // Takeoff arms the motors first because Start rejects any task while disarmed; land
            // while disarmed throws and ends up logged.
            if (e.KeyCode == config.Key("takeoff")) { armed = true; Start("takeoffAsync", new Dictionary<string, object>()); }
            if (e.KeyCode == config.Key("land")) Start("landAsync", new Dictionary<string, object>());
        }
        catch (Exception error) { Log(error.Message); }
    }
    /// <summary>
    /// Frame loop: controller, RPC queue, world and teleport upkeep, then drone flight, camera and
    /// sensors. A flight exception fails the task and deletes the drone.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        if (config.run_when_unfocused && !Foreground() && Game.IsPaused) { Game.IsPaused = false; Game.Pause(false); }
        // The step is clamped to 1–50 ms so a long frame or a pause cannot make the drone jump; a
        // 120 ms frame is simulated as 0.05 s.
        float frameDelta = Math.Max(0f, (Game.GameTime - lastTick) / 1000f);
        float dt = Math.Min(0.05f, Math.Max(0.001f, frameDelta));
        lastTick = Game.GameTime;
        UpdateController();
        // At most 16 requests are handled per frame, so a burst of RPCs cannot stall a frame; the
        // rest wait for later ticks.
        for (int processed = 0; processed < 16; ++processed) {
            RpcWork work; if (!server.Pending.TryDequeue(out work)) break;
            // A request is only run by whoever flips Claimed from 0 to 1; requests past their
            // deadline or already claimed get an expired error, and Done is set in every case so
            // the waiting thread wakes.
            if (DateTime.UtcNow > work.Deadline || Interlocked.CompareExchange(ref work.Claimed, 1, 0) != 0) { work.Response = new { ok = false, error = "RPC expired" }; work.Done.Set(); continue; }
            try { work.Response = new { ok = true, result = Dispatch(work.Request) }; }
            catch (Exception error) { work.Response = new { ok = false, error = error.Message }; }
            work.Done.Set();
        }
        try { world.Tick(WorldExemptions(), false); } catch (Exception error) { Log("World settings: " + error.Message); }
        try { teleport.Tick(); } catch (Exception error) { Log("Player teleport: " + error.Message); }
        // When a teleport that carried the drone finishes, the hold point moves to the new
        // position and the ground cache is invalidated so the drone hovers where it arrived.
        if (pilotingTeleport && !teleport.Active) { if (exists) hold = drone.Position; groundProbeTime = -1; pilotingTeleport = false; }
        if (teleport.Active) for (int player = 0; player < 3; ++player) {
            Function.Call(Hash.DISABLE_CONTROL_ACTION, player, 23, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, player, 75, true);
        }
        // If the drone disappeared, views are closed, capture stops and any task is failed before
        // the rest of the tick is skipped.
        if (!exists) { if (piloting || sensorView) Exit(); capture.Update(null, false); Finish("failed", "Drone missing"); return; }
        try {
            // While paused the drone is held still and capture stops.
            if (Game.IsPaused) { drone.Velocity = Vector3.Zero; capture.Update(null, false); return; }
            if (piloting || Game.Player.Character.Position.DistanceTo(drone.Position) <= 4f) {
                for (int player = 0; player < 3; ++player) Function.Call(Hash.DISABLE_CONTROL_ACTION, player, 23, true);
            }
            if (piloting) {
                DisablePilotControls();
                if (pilot == null || !pilot.Exists() || pilot.IsDead) { Despawn("Pilot unavailable"); return; }
                // The hidden pilot is pinned to the drone's position each frame while piloting.
                pilot.IsVisible = false; pilot.IsCollisionEnabled = false; pilot.IsPositionFrozen = true;
                var position = drone.Position;
                Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, pilot.Handle, position.X, position.Y, position.Z, true, true, true);
                Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
                Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 14);
            }
            if (!pilotingTeleport) UpdateFlight(dt);
            if (piloting || sensorView) {
                // The gimbal uses the raw frame delta capped at 0.25 s instead of the flight step.
                if (firstPerson) gimbal.Update(Math.Min(0.25f, frameDelta), Pressed("camera_up"), Pressed("camera_down"));
                UpdateCamera();
                Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
                Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 14);
                if (speedNotice != null && Game.GameTime < speedNoticeUntil) speedNotice.Draw();
            }
            capture.Update(camera, sensorsEnabled && (piloting || sensorView));
            // Keeps the world's focus point on the drone while it is flown or viewed, except
            // during a teleport.
            if (!teleport.Active && (piloting || apiControl || sensorView)) Function.Call(Hash.SET_FOCUS_POS_AND_VEL, drone.Position.X, drone.Position.Y, drone.Position.Z, 0f, 0f, 0f);
        }
        catch (Exception error) { Finish("failed", error.Message); Log(error.Message); Despawn("Flight error"); }
    }
    /// <summary>
    /// Reads the controller, turns sticks into Mode 2 flight input, and acts on buttons that were
    /// just pressed.
    /// </summary>
    private void UpdateController()
    {
        bool wasConnected = controllerFrame != null;
        controllerFrame = controller.Read();
        // Losing the controller mid-flight, under manual control, cancels the task and hovers at
        // the current spot.
        if (wasConnected && controllerFrame == null && exists && piloting && armed && !apiControl && !teleport.Active) { Finish("cancelled", "Controller disconnected; hovering"); hold = drone.Position; }
        // When unfocused or teleporting a null frame is passed, so the sticks produce no input.
        sticks = ControllerInput.Mode2(Focused() && !teleport.Active ? controllerFrame : null, config.controller.deadzone);
        var buttons = controllerFrame?.Buttons ?? ControllerButtons.None;
        string source = controllerFrame?.Source;
        // Buttons count as newly pressed only if they were up last frame on the same source; after
        // a device switch nothing fires until buttons are released and pressed again.
        var newButtons = source == previousControllerSource ? buttons & ~previousButtons : ControllerButtons.None;
        previousButtons = buttons; previousControllerSource = source;
        if (!Focused() || teleport.Active || !piloting || newButtons == ControllerButtons.None) return;
        try {
            // Hover takes control from the API before the apiControl check, mirroring the keyboard
            // hover key.
            if ((newButtons & ControllerButtons.Hover) != 0) { apiControl = false; Finish("cancelled", "Controller takeover"); hold = drone.Position; return; }
            if ((newButtons & ControllerButtons.Camera) != 0) firstPerson = !firstPerson;
            if (apiControl) return;
            // Land takes priority over takeoff when both are pressed in the same frame, and land
            // is ignored while disarmed.
            if ((newButtons & ControllerButtons.Land) != 0) { if (armed) Start("landAsync", new Dictionary<string, object>()); }
            else if ((newButtons & ControllerButtons.Takeoff) != 0) { armed = true; Start("takeoffAsync", new Dictionary<string, object>()); }
        }
        catch (Exception error) { Log("Controller: " + error.Message); }
    }
    private object ControllerSummary()
    {
        // Stick Y values are negated for reporting; active is true only when stick input would
        // actually steer the drone.
        return new { enabled = config.controller.enabled, connected = controllerFrame != null, source = controllerFrame?.Source, mapping = "mode_2", deadzone = config.controller.deadzone, active = controllerFrame != null && Focused() && piloting && armed && !apiControl && !teleport.Active, left = new { x = controllerFrame?.LeftX ?? 0f, y = -(controllerFrame?.LeftY ?? 0f) }, right = new { x = controllerFrame?.RightX ?? 0f, y = -(controllerFrame?.RightY ?? 0f) } };
    }
    /// <summary>
    /// Tears everything down in order: leave the views first so the pilot is restored, then cancel
    /// the task, disarm, and delete the blip and drone.
    /// </summary>
    private void Despawn(string reason)
    {
        Exit();
        gimbal.Reset();
        speedNotice = null;
        Finish("cancelled", reason);
        armed = apiControl = false;
        // The blip and drone references are cleared even when the game objects were already gone.
        if (droneBlip != null && droneBlip.Exists()) droneBlip.Delete(); droneBlip = null;
        if (exists) drone.Delete(); drone = null; groundProbeTime = -1;
        capture.Update(null, false);
    }
    /// <summary>
    /// Ground height under a point with no clearance and no entity ignored, or the fallback when
    /// the probe finds nothing.
    /// </summary>
    private float GroundAt(Vector3 position, float fallback) { return GtaGroundProbe.Below(position, 0f, null).Height.GetValueOrDefault(fallback); }
    /// <summary>
    /// Probes at most once per game frame and position; repeated calls in the same frame at the
    /// same spot reuse the cached surface.
    /// </summary>
    private GroundSurface GroundBelowDrone()
    {
        Vector3 position = drone.Position;
        if (groundProbeTime != Game.GameTime || groundPosition != position) { ground = GtaGroundProbe.Below(position, clearance, drone); groundPosition = position; groundProbeTime = Game.GameTime; }
        return ground;
    }
    /// <summary>
    /// Brings an angle into the range -180 to 180; 270 becomes -90.
    /// </summary>
    private static float Wrap(float angle) { while (angle > 180f) angle -= 360f; while (angle < -180f) angle += 360f; return angle; }
    /// <summary>
    /// Reads a numeric RPC parameter, returning the fallback only when the key is absent. Booleans,
    /// strings, null, NaN, infinities and magnitudes above 10000 are rejected.
    /// </summary>
    private static float N(Dictionary<string, object> p, string key, float fallback = 0f)
    {
        object value; if (!p.TryGetValue(key, out value)) return fallback;
        if (value is bool || value is string || value == null) throw new ArgumentException("Invalid " + key);
        float result = Convert.ToSingle(value);
        if (float.IsNaN(result) || float.IsInfinity(result) || Math.Abs(result) > 10000f) throw new ArgumentException("Invalid " + key);
        return result;
    }
    /// <summary>
    /// Reads a required boolean parameter; a missing key or any non-bool value throws.
    /// </summary>
    private static bool B(Dictionary<string, object> p, string key) { object v; if (!p.TryGetValue(key, out v) || !(v is bool)) throw new ArgumentException("Boolean required: " + key); return (bool)v; }
    /// <summary>
    /// Routes an RPC by method name. Checks are layered: read-only, world and teleport calls come
    /// first, then a teleport-in-progress gate, then spawn calls, a drone-exists gate, camera and
    /// control calls, an apiControl gate, and finally arming and flight tasks.
    /// </summary>
    private object Dispatch(Dictionary<string, object> request)
    {
        string method = request["method"] as string;
        // A missing params entry becomes an empty dictionary; params of any non-object type
        // becomes null and is rejected below.
        Dictionary<string, object> p; object rawParams; p = request.TryGetValue("params", out rawParams) ? rawParams as Dictionary<string, object> : new Dictionary<string, object>();
        if (p == null) throw new ArgumentException("params must be an object");
        if (method == "ping") return new { version = ModVersion };
        if (method == "teleportPlayerAsync") {
            if (!p.ContainsKey("x") || !p.ContainsKey("y")) throw new ArgumentException("GTA world x and y are required");
            float x = N(p, "x"), y = N(p, "y");
            if (teleport.Active) throw new InvalidOperationException("Player teleport already in progress");
            // Teleporting while piloting carries the drone along, raised by at least 1 m, or
            // takeoff_height if larger, when armed; the task is cancelled and API control dropped.
            if (piloting && exists) { Finish("cancelled", "Pilot teleport"); object response = teleport.Start(x, y, drone, clearance + (armed ? Math.Max(1f, parameters["takeoff_height"]) : 0f)); pilotingTeleport = true; apiControl = false; return response; }
            // Otherwise any drone view is closed and only the player is moved.
            Exit(); return teleport.Start(x, y, null, null);
        }
        if (method == "getWorldSettings") return world.Snapshot();
        if (method == "resetWorldSettings") return world.Reset();
        if (method == "setWorldSettings") { object raw; Dictionary<string, object> patch; if (!p.TryGetValue("settings", out raw) || (patch = raw as Dictionary<string, object>) == null) throw new ArgumentException("settings must be an object"); return world.Patch(patch, WorldExemptions()); }
        if (method == "setWorldPaused") { return world.Patch(new Dictionary<string, object> { { "time_paused", B(p, "paused") } }, WorldExemptions()); }
        if (method == "getMultirotorState") return State();
        if (method == "getParameters") return parameters.Snapshot();
        if (method == "setParameters") { object raw; Dictionary<string, object> patch; if (!p.TryGetValue("parameters", out raw) || (patch = raw as Dictionary<string, object>) == null) throw new ArgumentException("parameters must be an object"); return parameters.Patch(patch, false); }
        // Teleport task ids are checked before flight task ids; flight tasks pruned by Start
        // report as unknown.
        if (method == "getTask") { string t = p["task_id"] as string; object playerTask; FlightTask f; if (t != null && teleport.TryTask(t, out playerTask)) return playerTask; if (t != null && tasks.TryGetValue(t, out f)) return f.Summary(); throw new ArgumentException("Unknown or expired task"); }
        if (teleport.Active) throw new InvalidOperationException("Player teleport is in progress; wait before changing drone or camera controls");
        // Reset respawns at the previous home when a drone exists, otherwise in front of the
        // player.
        if (method == "reset") { Spawn(exists); return new { ok = true }; }
        if (method == "spawn") { if (!exists) Spawn(false); return State(); }
        if (method == "despawn") { Despawn("Deleted by API"); return State(); }
        if (!exists) throw new InvalidOperationException("Drone not spawned; press F7 or call reset");
        if (method == "enableApiControl") {
            apiControl = B(p, "enabled");
            // Any change of control owner cancels the current task and holds position.
            Finish("cancelled", "Control owner changed"); hold = drone.Position;
            if (!apiControl && !piloting && !sensorView) Function.Call(Hash.CLEAR_FOCUS);
            return new { enabled = apiControl };
        }
        if (method == "setCamera") {
            object mode;
            if (!p.TryGetValue("mode", out mode) || (string)mode != "first_person" && (string)mode != "third_person") throw new ArgumentException("Unknown camera mode");
            firstPerson = (string)mode == "first_person";
            return new { mode = (string)mode, active = piloting || sensorView };
        }
        if (method == "enableSensors") {
            bool enabled = B(p, "enabled");
            if (enabled && !capture.Loaded) throw new InvalidOperationException(capture.Error);
            sensorsEnabled = enabled;
            // Sensor view turns on only when not piloting, because piloting already supplies the
            // camera; it forces first person.
            sensorView = enabled && !piloting;
            if (sensorView) { firstPerson = true; UpdateCamera(); }
            else if (!piloting && camera != null) {
                World.RenderingCamera = null;
                if (camera.Exists()) camera.Delete();
                camera = null;
                if (!apiControl) Function.Call(Hash.CLEAR_FOCUS);
            }
            capture.Update(camera, enabled && (piloting || sensorView));
            return capture.Summary(enabled, piloting || sensorView);
        }
        if (method == "setCameraPitch" || method == "adjustCameraPitch") {
            // setCameraPitch sets an absolute pitch and adjustCameraPitch adds a delta; both hand
            // the value to the gimbal and refresh the camera only when a view is active.
            string key = method == "setCameraPitch" ? "pitch" : "delta";
            if (!p.ContainsKey(key)) throw new ArgumentException("Missing parameter: " + key);
            if (method == "setCameraPitch") gimbal.SetPitch(N(p, key)); else gimbal.AdjustPitch(N(p, key));
            if (piloting || sensorView) UpdateCamera();
            return new { pitch = gimbal.Pitch, camera = firstPerson ? "first_person" : "third_person", active = piloting || sensorView };
        }
        if (!apiControl) throw new InvalidOperationException("Call enableApiControl(true) first");
        if (method == "armDisarm") {
            bool arm = B(p, "arm");
            // Disarming from armed is refused unless a floor lies within 0.35 m, so the drone
            // cannot be disarmed in mid-air.
            if (!arm && armed && !GroundBelowDrone().IsNear(0.35f)) throw new InvalidOperationException("Land before disarming; a nearby floor must be detected");
            armed = arm;
            if (!arm) Finish("cancelled", "Disarmed");
            hold = drone.Position;
            return new { armed = armed };
        }
        if (method == "cancelLastTask") { Finish("cancelled", "Cancelled by API"); hold = drone.Position; return new { cancelled = true }; }
        // Any other method name is treated as a flight task; Start rejects unknown names.
        return Start(method, p).Summary();
    }
    /// <summary>
    /// Validates and builds a flight task, makes it the active one, and records it for getTask. The
    /// task's speed defaults to the lower of default_speed and the relevant maximum.
    /// </summary>
    private FlightTask Start(string method, Dictionary<string, object> p)
    {
        if (!armed) throw new InvalidOperationException("Arm motors before flight");
        // moveToZAsync is limited by the vertical maximum; every other method is limited by the
        // horizontal maximum.
        float maxSpeed = method == "moveToZAsync" ? parameters["max_vertical_speed"] : parameters["max_horizontal_speed"];
        FlightTask task = new FlightTask { method = method, gameStarted = Game.GameTime, timeout = N(p, "timeout_sec", 30f), duration = N(p, "duration", 1f), speed = N(p, "velocity", Math.Min(parameters["default_speed"], maxSpeed)), target = drone.Position };
        // Timeout must be 1–120 s, duration 0.05–60 s, and speed at least 0.1 and no more than the
        // chosen maximum.
        if (task.timeout < 1f || task.timeout > 120f || task.duration < 0.05 || task.duration > 60f || task.speed < 0.1f || task.speed > maxSpeed) throw new ArgumentException("Invalid flight limits or speed exceeds configured maximum");
        switch (method)
        {
            case "takeoffAsync": task.target.Z = GroundBelowDrone().TakeoffTarget(parameters["takeoff_height"]); break;
            case "moveByVelocityAsync":
            case "moveByVelocityBodyFrameAsync":
                // Velocity is checked as horizontal magnitude and vertical component separately;
                // (3, 4, 0) counts as 5 m/s horizontally.
                task.velocity = new Vector3(N(p, "vx"), N(p, "vy"), N(p, "vz")); if (Math.Sqrt(task.velocity.X * task.velocity.X + task.velocity.Y * task.velocity.Y) > parameters["max_horizontal_speed"] || Math.Abs(task.velocity.Z) > parameters["max_vertical_speed"]) throw new ArgumentException("Velocity exceeds configured limits"); task.body = method.Contains("BodyFrame"); task.yawRate = N(p, "yaw_rate"); break;
            // Directions are unit vectors in the body frame with z pointing down, so up is -Z;
            // vertical directions use the vertical speed limit.
            case "moveAsync": object direction; if (!p.TryGetValue("direction", out direction)) throw new ArgumentException("direction is required"); Dictionary<string, Vector3> vectors = new Dictionary<string, Vector3> { {"forward", new Vector3(1,0,0)}, {"backward", new Vector3(-1,0,0)}, {"left", new Vector3(0,-1,0)}, {"right", new Vector3(0,1,0)}, {"up", new Vector3(0,0,-1)}, {"down", new Vector3(0,0,1)} }; string name = direction as string; Vector3 unit; if (name == null || !vectors.TryGetValue(name, out unit)) throw new ArgumentException("Unknown movement direction"); float limit = unit.Z != 0 ? parameters["max_vertical_speed"] : parameters["max_horizontal_speed"]; float speedValue = N(p, "speed", Math.Min(parameters["default_speed"], limit)); if (speedValue < 0.1f || speedValue > limit) throw new ArgumentException("Speed exceeds configured limits"); task.velocity = unit * speedValue; task.body = true; break;
            // API x maps to world Y, API y to world X and API z is negated, all relative to home.
            case "moveToPositionAsync": task.target = home + new Vector3(N(p, "y"), N(p, "x"), -N(p, "z")); break;
            // Only the height changes; the target keeps the drone's current X and Y.
            case "moveToZAsync": task.target.Z = home.Z - N(p, "z"); break;
            // Returns horizontally to home at the current height.
            case "goHomeAsync": task.target.X = home.X; task.target.Y = home.Y; break;
            case "rotateToYawAsync": task.yawTarget = N(p, "yaw"); break;
            case "rotateByYawRateAsync": task.yawRate = N(p, "yaw_rate"); break;
            case "landAsync":
            case "hoverAsync": break;
            default: throw new ArgumentException("Unsupported flight method: " + method);
        }
        if (Math.Abs(task.yawRate) > parameters["max_yaw_rate"]) throw new ArgumentException("Yaw rate exceeds configured limit");
        // A new task always replaces the previous one, which is marked cancelled.
        Finish("cancelled", "Replaced by new flight command"); hold = drone.Position;
        active = task; tasks[task.task_id] = task; taskOrder.Enqueue(task.task_id);
        while (taskOrder.Count > 128) tasks.Remove(taskOrder.Dequeue());
        return task;
    }
    /// <summary>
    /// Closes the active task, if any, with the given status. Even without a task it resets the
    /// hold point to the current position and stops the drone.
    /// </summary>
    private void Finish(string status, string message = "")
    {
        if (active != null) { active.status = status; active.message = message; active = null; }
        if (exists) { hold = drone.Position; drone.Velocity = Vector3.Zero; }
    }
    /// <summary>
    /// Turns a body-frame velocity (x forward, y right, z down) into world space using the drone's
    /// flattened heading; right is the forward vector turned 90 degrees clockwise.
    /// </summary>
    private Vector3 BodyVelocity(Vector3 v) { Vector3 forward = drone.ForwardVector; forward.Z = 0; forward.Normalize(); Vector3 right = new Vector3(forward.Y, -forward.X, 0); return forward * v.X + right * v.Y - Vector3.WorldUp * v.Z; }
    /// <summary>
    /// Caps total speed first, then the horizontal part at max_horizontal_speed, then clamps the
    /// vertical part at max_vertical_speed.
    /// </summary>
    private Vector3 Limit(Vector3 v, float speed) { if (v.Length() > speed) { v.Normalize(); v *= speed; } float horizontal = (float)Math.Sqrt(v.X*v.X+v.Y*v.Y); if (horizontal > parameters["max_horizontal_speed"]) { v.X *= parameters["max_horizontal_speed"]/horizontal; v.Y *= parameters["max_horizontal_speed"]/horizontal; } v.Z = Math.Max(-parameters["max_vertical_speed"], Math.Min(parameters["max_vertical_speed"], v.Z)); return v; }
    /// <summary>
    /// Works out one frame of motion: manual input if any, otherwise the active task or a hover
    /// toward the hold point, then descent, collision and yaw limits.
    /// </summary>
    private void UpdateFlight(float dt)
    {
        GroundSurface surface = GroundBelowDrone();
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, drone.Handle, false);
        // A disarmed drone stays frozen with zero velocity.
        drone.IsPositionFrozen = !armed; Vector3 velocity = Vector3.Zero; float yawRate = 0f; bool manual = false;
        if (armed && piloting && !apiControl) {
            Vector3 input = new Vector3((Pressed("forward") ? 1 : 0) - (Pressed("backward") ? 1 : 0), (Pressed("right") ? 1 : 0) - (Pressed("left") ? 1 : 0), 0);
            // Keyboard input takes precedence per axis; the stick is used only on axes where no
            // key is held.
            if (input.X == 0) input.X = sticks.Forward; if (input.Y == 0) input.Y = sticks.Right;
            // Diagonal key input is normalised before scaling so it is not faster than a single
            // direction.
            if (input.Length() > 1) input.Normalize(); input *= parameters["keyboard_speed"];
            input.Z = ((Pressed("down") ? 1 : 0) - (Pressed("up") ? 1 : 0)) * parameters["keyboard_vertical_speed"];
            if (input.Z == 0) input.Z = sticks.Down * parameters["keyboard_vertical_speed"];
            yawRate = ((Pressed("yaw_right") ? 1 : 0) - (Pressed("yaw_left") ? 1 : 0)) * parameters["keyboard_yaw_rate"];
            if (yawRate == 0) yawRate = sticks.Yaw * parameters["keyboard_yaw_rate"];
            manual = input.Length() > 0 || yawRate != 0;
            // Any manual input cancels the running task and moves the hold point with the drone,
            // so releasing the sticks hovers in place.
            if (manual) { Finish("cancelled", "Manual flight input"); velocity = BodyVelocity(input); hold = drone.Position; }
        }
        if (armed && !manual) {
            // With no task, the drone is pulled toward the hold point in proportion to distance;
            // with hover_gain 1.5, a 2 m offset requests 3 m/s before Limit caps it at
            // default_speed.
            if (active == null) velocity = Limit((hold - drone.Position) * parameters["hover_gain"], parameters["default_speed"]);
            else {
                float elapsed = (Game.GameTime - active.gameStarted) / 1000f;
                FlightTask task = active;
                switch (task.method)
                {
                    case "hoverAsync": Finish("succeeded"); break;
                    case "moveByVelocityAsync":
                    case "moveByVelocityBodyFrameAsync":
                    case "moveAsync":
                        if (elapsed >= task.duration) { Finish("succeeded"); break; }
                        // World-frame velocity uses the same axis swap and z flip as positions.
                        velocity = task.body ? BodyVelocity(task.velocity) : new Vector3(task.velocity.Y, task.velocity.X, -task.velocity.Z); yawRate = task.yawRate; break;
                    case "rotateByYawRateAsync":
                        velocity = Limit((hold - drone.Position) * parameters["hover_gain"], parameters["default_speed"]);
                        if (elapsed >= task.duration) { Finish("succeeded"); break; }
                        yawRate = task.yawRate; break;
                    case "rotateToYawAsync":
                        velocity = Limit((hold - drone.Position) * parameters["hover_gain"], parameters["default_speed"]);
                        float yawError = Wrap(task.yawTarget - Wrap(-drone.Heading));
                        if (Math.Abs(yawError) < 2f) { Finish("succeeded"); break; }
                        // Turns toward the target at twice the error in degrees per second, capped
                        // at ±60; a 90 degree error turns at 60 until under 30 degrees, and the
                        // task ends within 2 degrees.
                        yawRate = Math.Max(-60f, Math.Min(60f, yawError * 2f)); break;
                    case "landAsync":
                        float? altitude = surface.Altitude;
                        // Descent speed follows altitude but stays between 0.3 m/s and
                        // landing_speed; with landing_speed 1 and altitude 0.5 it descends at 0.5
                        // m/s.
                        velocity = new Vector3(0f, 0f, -Math.Min(parameters["landing_speed"], Math.Max(0.3f, altitude ?? parameters["landing_speed"])));
                        if (!surface.IsNear(0.2f)) break;
                        // On touchdown within 0.2 m the drone is snapped to ground plus clearance
                        // and disarmed.
                        Vector3 landed = drone.Position; landed.Z = surface.Height.Value + clearance; drone.Position = landed;
                        armed = false; Finish("succeeded"); velocity = Vector3.Zero; break;
                    default:
                        Vector3 offset = task.target - drone.Position;
                        // Goal tasks finish within 0.2 m of the target, otherwise they move toward
                        // it at up to the task speed.
                        if (offset.Length() <= 0.2f) Finish("succeeded"); else velocity = Limit(offset * parameters["hover_gain"], task.speed);
                        break;
                }
                // The timeout applies only to goal-seeking tasks; velocity and yaw-rate tasks end
                // by duration instead.
                if (active != null && elapsed > task.timeout && task.method != "moveByVelocityAsync" && task.method != "moveByVelocityBodyFrameAsync" && task.method != "moveAsync" && task.method != "rotateByYawRateAsync") { Finish("failed", "Flight timeout"); velocity = Vector3.Zero; }
            }
        }
        // The surface may reduce downward speed near the ground before the velocity is applied.
        velocity.Z = surface.LimitDescent(velocity.Z, dt);
        if (armed && active != null && drone.HasCollided)
        {
            // A collision fails the task only while moving faster than 0.5 m/s away from the
            // ground, so touching down does not count.
            if (drone.Velocity.Length() > 0.5f && !surface.IsNear(0.4f)) { Finish("failed", "Collision detected"); velocity = Vector3.Zero; }
        }
        yawRate = Math.Max(-parameters["max_yaw_rate"], Math.Min(parameters["max_yaw_rate"], yawRate));
        // The yaw rate is subtracted from heading; with the reported yaw being negated heading, a
        // positive rate increases yaw.
        drone.Rotation = new Vector3(0, 0, drone.Heading - yawRate * dt);
        // The cap of 100 still passes through Limit's horizontal and vertical clamps.
        drone.Velocity = Limit(velocity, 100); drone.IsPositionFrozen = !armed; UpdateMotors();
    }
    /// <summary>
    /// Engine, RPM and blade speed mirror the armed flag, so the rotors spin only while armed.
    /// </summary>
    private void UpdateMotors()
    {
        Function.Call(Hash.SET_VEHICLE_KEEP_ENGINE_ON_WHEN_ABANDONED, drone.Handle, armed);
        if (drone.IsEngineRunning != armed) Function.Call(Hash.SET_VEHICLE_ENGINE_ON, drone.Handle, armed, true, true);
        drone.CurrentRPM = armed ? 1f : 0f;
        Function.Call(Hash.SET_HELI_BLADES_SPEED, drone.Handle, armed ? 1f : 0f);
    }
    /// <summary>
    /// Recreates the camera if it was lost, then positions it through PilotView for the current
    /// mode, FOV and gimbal pitch.
    /// </summary>
    private void UpdateCamera()
    {
        if (camera == null || !camera.Exists()) camera = World.CreateCamera(drone.Position, Vector3.Zero, 80f);
        Function.Call(Hash.SET_CAM_NEAR_CLIP, camera.Handle, 0.05f);
        Function.Call(Hash.SET_CAM_FAR_CLIP, camera.Handle, 1000f);
        PilotView.Update(new GtaPilotCamera(camera), drone.Position, drone.ForwardVector, firstPerson, frontOffset, parameters["first_person_fov"], parameters["third_person_fov"], gimbal.Pitch);
    }
    private void DisablePilotControls() { for (int player = 0; player < 3; ++player) { Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, player); Function.Call(Hash.DISABLE_CONTROL_ACTION, player, 22, true); Function.Call(Hash.DISABLE_CONTROL_ACTION, player, 75, true); Function.Call(Hash.DISABLE_CONTROL_ACTION, player, 0, true); } }
    /// <summary>
    /// Builds the full status snapshot; without a drone only player, controller, parameter, world
    /// and sensor fields are returned.
    /// </summary>
    private object State()
    {
        if (!exists)
        {
            return new { spawned = false, vehicle = "unspawned", model = config.model, version = ModVersion, timestamp_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), game_time_ms = Game.GameTime,
                api_control = apiControl, armed = armed, piloting = piloting, last_error = lastError, foreground = Foreground(), paused = Game.IsPaused, player_position = V(Game.Player.Character.Position), player_heading = Game.Player.Character.Heading,
                player_teleport = teleport.Last, controller = ControllerSummary(), parameters = parameters.Snapshot(), world = world.Snapshot(), sensors = capture.Summary(sensorsEnabled, false) };
        }
        // Position and velocity are reported in API axes: home-relative, x and y swapped, z
        // negated.
        Vector3 local = drone.Position - home; Vector3 velocity = drone.Velocity; GroundSurface surface = GroundBelowDrone();
        bool cameraExists = camera != null && camera.Exists();
        return new { spawned = true, vehicle = "drone", model = config.model, version = ModVersion,
            timestamp_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), game_time_ms = Game.GameTime,
            position = new { x = local.Y, y = local.X, z = -local.Z }, velocity = new { x = velocity.Y, y = velocity.X, z = -velocity.Z }, gta_position = new { x = drone.Position.X, y = drone.Position.Y, z = drone.Position.Z }, yaw = Wrap(-drone.Heading), altitude = surface.Altitude, speed = velocity.Length(), ground_detected = surface.Height.HasValue, ground_height = surface.Height, landed_state = (!armed ? "landed" : velocity.Length() > 0.15f ? "flying" : "hover"),
            armed = armed, api_control = apiControl, piloting = piloting, camera_mode = firstPerson ? "first_person" : "third_person", camera_pitch = gimbal.Pitch,
            engine_on = drone.IsEngineRunning, rpm = drone.CurrentRPM, throttle = armed ? 1f : 0f, collided = drone.HasCollided, task = active == null ? (object)null : active.Summary(), last_error = lastError, visible = drone.IsVisible, player_in_vehicle = Game.Player.Character.IsInVehicle(), player_distance = Game.Player.Character.Position.DistanceTo(drone.Position),
            camera_active = cameraExists && camera.IsActive, camera_position = cameraExists ? V(camera.Position) : null, camera_forward = cameraExists ? V(camera.Direction) : null, camera_rotation = cameraExists ? V(camera.Rotation) : null, camera_right = cameraExists ? V(camera.RightVector) : null, camera_up = cameraExists ? V(camera.UpVector) : null,
            drone_forward = V(drone.ForwardVector), player_position = V(Game.Player.Character.Position), player_heading = Game.Player.Character.Heading, player_teleport = teleport.Last, foreground = Foreground(), paused = Game.IsPaused, run_when_unfocused = config.run_when_unfocused, controller = ControllerSummary(), parameters = parameters.Snapshot(), world = world.Snapshot(), sensors = capture.Summary(sensorsEnabled, sensorsEnabled && (piloting || sensorView)) };
    }
    private static object V(Vector3 v) { return new { x = v.X, y = v.Y, z = v.Z }; }
    /// <summary>
    /// Handles of the player, the drone and the player's current vehicle, passed to the world
    /// controller so its settings leave them alone.
    /// </summary>
    private ISet<int> WorldExemptions()
    {
        HashSet<int> exempt = new HashSet<int>(); exempt.Add(Game.Player.Character.Handle);
        if (exists) { exempt.Add(drone.Handle); }
        Vehicle currentVehicle = Game.Player.Character.CurrentVehicle;
        if (currentVehicle != null && currentVehicle.Exists()) { exempt.Add(currentVehicle.Handle); }
        return exempt;
    }
    private void OnAborted(object sender, EventArgs e)
    {
        // The nested finally blocks make each later disposal and the final Despawn run even if an
        // earlier disposal throws.
        try { controller.Dispose(); } finally { try { teleport.Dispose(); } finally { try { if (world != null) world.Dispose(); } finally { if (server != null) server.Dispose(); Despawn("Script unloaded"); } } }
    }
}
