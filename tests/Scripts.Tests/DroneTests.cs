/*
 * Tests for the drone scripts, in two groups. The first group builds the pure pieces directly:
 * runtime parameters, ground surface, world settings, scene freeze, player teleport, camera gimbal
 * and controller input. These use small fakes whose public fields let the asserts see what was
 * done to them. The second group starts a Host running GtaDrone in a new game folder and drives it
 * over RPC port 41451 on the local machine. Each call there is one JSON line on its own TCP
 * connection, answered by one JSON line. These tests also type console commands into the host and
 * poll its state with Until, and each disposes the host through using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using GTA.Math;
using GtaDrone.Agents;
using GtaDrone.Input;
using GtaDrone.Presentation;
using GtaDrone.Protocol;
using GtaDrone.WorldControl;
using Xunit;

namespace Scripts.Tests
{
    public class DroneTests
    {
        [Fact]
        public void RuntimeParametersAreSeededCheckedAndAdjustedWithinLimits()
        {
            // The config's parameters dictionary seeds named values, so takeoff_height reads back
            // as the configured 4.
            var parameters = new RuntimeParameters(new SimulatorConfig { keyboard_speed = 8f, parameters = new Dictionary<string, float> { { "takeoff_height", 4f } } });
            Assert.Equal(4f, parameters["takeoff_height"]);

            // A patch is checked whole: max_yaw_rate 400 is outside its 1 to 360 range, so the
            // valid hover_gain 2 in the same patch is not kept either, and hover_gain stays at
            // 1.5.
            var error = Assert.Throws<ArgumentException>(() => parameters.Patch(new Dictionary<string, object> { { "hover_gain", 2 }, { "max_yaw_rate", 400 } }, false));
            Assert.Equal("max_yaw_rate must be within 1 to 360", error.Message);
            Assert.Equal(1.5f, parameters["hover_gain"]);
            // Unknown names and non-numeric values are refused the same way.
            Assert.Throws<ArgumentException>(() => parameters.Patch(new Dictionary<string, object> { { "warp_speed", 1 } }, false));
            Assert.Throws<ArgumentException>(() => parameters.Patch(new Dictionary<string, object> { { "hover_gain", "fast" } }, false));

            // After max_horizontal_speed is set to 9, one step takes keyboard_speed from its
            // seeded 8 to 9, and a second step leaves it at 9, so the keyboard speed is held to
            // that maximum.
            parameters.Patch(new Dictionary<string, object> { { "max_horizontal_speed", 9 } }, false);
            Assert.Equal(9f, parameters.AdjustKeyboardSpeed(1));
            Assert.Equal(9f, parameters.AdjustKeyboardSpeed(1));
            Assert.Equal(5f, parameters.AdjustKeyboardVerticalSpeed(5f));
            // With true as the second argument, the returned parameters give takeoff_height 3, not
            // the seeded 4.
            Assert.Equal(3f, parameters.Patch(new Dictionary<string, object>(), true)["takeoff_height"]);
        }

        [Fact]
        public void GroundSurfaceMeasuresAltitudeAndStopsDescentAtTheGround()
        {
            // The expected altitude 1.5 is 2.3 less 0.3 and 0.5, and 1 is not counted as near at
            // that altitude.
            var ground = new GroundSurface(2.3f, 0.3f, 0.5f);
            Assert.Equal(1.5f, ground.Altitude.Value, 4);
            Assert.False(ground.IsNear(1f));
            Assert.Equal(3.8f, ground.TakeoffTarget(3f), 4);
            // A descent of -5 is cut to -1.5, the altitude left above the ground, while a smaller
            // descent of -1 and a climb of 2 pass unchanged.
            Assert.Equal(-1.5f, ground.LimitDescent(-5f, 1f), 4);
            Assert.Equal(-1f, ground.LimitDescent(-1f, 1f));
            Assert.Equal(2f, ground.LimitDescent(2f, 1f));

            // Without a ground value there is no altitude, nothing counts as near and descent is
            // not limited; the takeoff target 5.3 is 2.3 plus 3.
            var none = new GroundSurface(2.3f, 0.3f, null);
            Assert.Null(none.Altitude);
            Assert.False(none.IsNear(100f));
            Assert.Equal(-5f, none.LimitDescent(-5f, 1f));
            Assert.Equal(5.3f, none.TakeoffTarget(3f), 4);
        }

        [Fact]
        public void WorldSettingsRefuseABadPatchWhole()
        {
            var settings = new WorldSettings(new Dictionary<string, object> { { "wind_speed", 2f } });
            // The lowercase weather name is stored upper-cased, and time_paused true sets
            // ClockFrozen.
            settings.Patch(new Dictionary<string, object> { { "weather", "rain" }, { "hour", 6 }, { "time_paused", true } });
            Assert.Equal("RAIN", settings["weather"]);
            Assert.True(settings.ClockFrozen);
            // Observing the game at CLEAR and 18:30 leaves hour at the patched 6 while the clock
            // is frozen.
            settings.Observe("CLEAR", new TimeSpan(18, 30, 0));
            Assert.Equal(6, settings["hour"]);

            // Each patch here is refused: a weather name outside the accepted set, hour 24, a
            // fractional minute, blackout and gravity given as 1, and a valid wind_speed mixed
            // with ped_density 2.
            foreach (var bad in new[] { new Dictionary<string, object> { { "weather", "SUNNY" } }, new Dictionary<string, object> { { "hour", 24 } }, new Dictionary<string, object> { { "minute", 1.5 } },
                new Dictionary<string, object> { { "blackout", 1 } }, new Dictionary<string, object> { { "gravity", 1 } }, new Dictionary<string, object> { { "wind_speed", 5 }, { "ped_density", 2 } } })
                Assert.Throws<ArgumentException>(() => settings.Patch(bad));
            // wind_speed is still the seeded 2, so the 5 in the last patch was dropped along with
            // the bad ped_density.
            Assert.Equal(2f, settings.Number("wind_speed"));
        }

        /// <summary>
        /// A fake world entity that records what the freeze and teleport code set on it; by default
        /// it has handle 7, sits at (1, 2, 30) and moves at 3 along X.
        /// </summary>
        sealed class Actor : IWorldEntity
        {
            public int Handle { get; set; } = 7;
            public long Identity { get; set; } = 70;
            public bool Exists { get; set; } = true;
            public bool Frozen { get; set; }
            public bool Persistent { get; set; }
            public int ParentHandle { get; set; }
            public float MovementBlend { get; set; } = 1f;
            public bool Held;
            public void HoldMotion(bool paused) => Held = paused;
            public Vector3 Position { get; set; } = new Vector3(1f, 2f, 30f);
            public Vector3 Rotation { get; set; }
            public Vector3 Velocity { get; set; } = new Vector3(3f, 0f, 0f);
            public Vector3 AngularVelocity { get; set; }
        }

        [Fact]
        public void SceneFreezeHoldsOthersAndReleasesThemAsTheyWere()
        {
            var freeze = new SceneFreeze();
            var walker = new Actor();
            var exempt = new Actor { Handle = 8, Identity = 80 };
            var passenger = new Actor { Handle = 9, Identity = 90, ParentHandle = 8 };
            // Handle 8 is exempt, and the passenger whose ParentHandle is 8 is left alone too, so
            // only the walker is frozen and Count is 1.
            freeze.Update(new IWorldEntity[] { walker, exempt, passenger }, new HashSet<int> { 8 });
            Assert.Equal(1, freeze.Count);
            Assert.True(walker.Frozen && walker.Held);
            // Freezing zeroes the walker's velocity, while the exempt actor keeps its 3 along X.
            Assert.Equal(Vector3.Zero, walker.Velocity);
            Assert.Equal(new Vector3(3f, 0f, 0f), exempt.Velocity);

            // Release empties the freeze, clears Frozen and Held, and gives the walker back its
            // velocity of 3 along X.
            freeze.Release();
            Assert.Equal(0, freeze.Count);
            Assert.False(walker.Frozen || walker.Held);
            Assert.Equal(new Vector3(3f, 0f, 0f), walker.Velocity);
        }

        /// <summary>
        /// A fake teleport scene: TryGround fails until the test sets Ground, Ready stands for
        /// collision being loaded, and Ended records the call to End.
        /// </summary>
        sealed class Scene : ITeleportScene
        {
            public float? Ground;
            public bool Ready;
            public bool Ended;
            public void Begin(Vector3 point) { }
            public bool TryGround(out float height) { height = Ground ?? 0f; return Ground.HasValue; }
            public void PrepareLanding(Vector3 landing) { }
            public bool CollisionReady => Ready;
            public void End() => Ended = true;
        }

        [Fact]
        public void PlayerTeleportLoadsTerrainThenCollisionAndGivesUpAfterThirtySeconds()
        {
            var actor = new Actor();
            var scene = new Scene();
            // The actor is frozen from construction; the Tick times count up from the last
            // argument 0, and 30000 is where the test expects the teleport to give up.
            var teleport = new PlayerTeleport(actor, scene, new Vector3(500f, 600f, 0f), 1f, 0);
            Assert.True(actor.Frozen);
            teleport.Tick(100);
            Assert.Equal("Loading destination terrain", teleport.Message);
            // Once ground is found at 20, the teleport moves on to waiting for collision.
            scene.Ground = 20f;
            teleport.Tick(200);
            Assert.Equal("Loading destination collision", teleport.Message);
            // With collision ready it takes two more ticks to finish; the landing height 21 is the
            // ground 20 plus the 1f passed to the constructor.
            scene.Ready = true;
            teleport.Tick(300);
            teleport.Tick(400);
            Assert.Equal("succeeded", teleport.Status);
            Assert.Equal(new Vector3(500f, 600f, 21f), actor.Position);
            Assert.False(actor.Frozen);
            Assert.True(scene.Ended);

            var stuck = new Actor();
            var late = new PlayerTeleport(stuck, new Scene(), new Vector3(500f, 600f, 0f), 1f, 0);
            // With no ground ever found, a tick at 30000 fails the teleport, and the actor keeps
            // its old position and velocity.
            late.Tick(30000);
            Assert.Equal("failed", late.Status);
            Assert.Equal(new Vector3(1f, 2f, 30f), stuck.Position);
            Assert.Equal(new Vector3(3f, 0f, 0f), stuck.Velocity);
        }

        [Fact]
        public void CameraGimbalKeepsPitchWithinItsLimits()
        {
            var gimbal = new CameraGimbal();
            // Update(1f, true, false) is expected to leave the pitch at 30; pitch steps of -100
            // then go to -70 and stop at -90.
            gimbal.Update(1f, true, false);
            Assert.Equal(30f, gimbal.Pitch);
            gimbal.AdjustPitch(-100f);
            Assert.Equal(-70f, gimbal.Pitch);
            gimbal.AdjustPitch(-100f);
            Assert.Equal(-90f, gimbal.Pitch);
            // Unlike the low end, which clamps -170 to -90, SetPitch(31) and a step of 121 throw
            // instead of being clamped.
            Assert.Throws<ArgumentException>(() => gimbal.SetPitch(31f));
            Assert.Throws<ArgumentException>(() => gimbal.AdjustPitch(121f));
        }

        [Fact]
        public void ControllerInputScalesAxesPastTheDeadZoneAndParsesDualSenseReports()
        {
            // With dead zone 0.12, 0.1 inside it gives 0, 0.56 gives (0.56 - 0.12) / (1 - 0.12) =
            // 0.5, and -3 is clamped to -1.
            Assert.Equal(0f, ControllerInput.Axis(0.1f, 0.12f));
            Assert.Equal(0.5f, ControllerInput.Axis(0.56f, 0.12f), 4);
            Assert.Equal(-1f, ControllerInput.Axis(-3f, 0.12f));

            // A 64-byte report with id 0x01 is read as USB; the stick bytes 128, 0 and 255 are
            // expected as 0, -1 and 1, and the button byte as Takeoff with Camera.
            var usb = new byte[64];
            usb[0] = 0x01; usb[1] = 128; usb[2] = 0; usb[3] = 255; usb[4] = 128; usb[8] = 0x20 | 0x80;
            Assert.True(ControllerInput.TryDualSense(usb, 64, false, 5, out var frame));
            Assert.Equal("DualSense USB", frame.Source);
            Assert.Equal((0f, -1f, 1f), (frame.LeftX, frame.LeftY, frame.RightX));
            Assert.Equal(ControllerButtons.Takeoff | ControllerButtons.Camera, frame.Buttons);
            var sticks = ControllerInput.Mode2(frame, 0.12f);
            Assert.Equal((1f, -1f), (sticks.Right, sticks.Down));

            // A 78-byte report with id 0x31 is read as Bluetooth, and its button byte here gives
            // Land.
            var bluetooth = new byte[78];
            bluetooth[0] = 0x31; bluetooth[2] = 128; bluetooth[9] = 0x40;
            Assert.True(ControllerInput.TryDualSense(bluetooth, 78, false, 5, out frame));
            Assert.Equal(("DualSense Bluetooth", ControllerButtons.Land), (frame.Source, frame.Buttons));
            // A report with id 0x02 is not taken as a DualSense report.
            Assert.False(ControllerInput.TryDualSense(new byte[] { 0x02, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, 10, false, 5, out frame));
        }

        static Dictionary<string, object> Rpc(string method, object parameters = null)
        {
            var json = new JavaScriptSerializer();
            using (var client = new TcpClient("127.0.0.1", 41451))
            using (var stream = client.GetStream())
            {
                var line = Encoding.UTF8.GetBytes(json.Serialize(new { method, @params = parameters ?? new { } }) + "\n");
                stream.Write(line, 0, line.Length);
                return json.Deserialize<Dictionary<string, object>>(new StreamReader(stream).ReadLine());
            }
        }

        /// <summary>
        /// When ok is false, this fails the test with the server's error text, or with the method
        /// name if there is none; otherwise it returns the result object.
        /// </summary>
        static Dictionary<string, object> Result(string method, object parameters = null)
        {
            var answer = Rpc(method, parameters);
            Assert.True((bool)answer["ok"], answer.ContainsKey("error") ? (string)answer["error"] : method);
            return (Dictionary<string, object>)answer["result"];
        }

        /// <summary>The host with GtaDrone in a new game folder, once its RPC port answers.</summary>
        static Host DroneHost()
        {
            // Until polls ping with a limit of 20; a SocketException counts as not ready yet,
            // since the port may not be listening while the game starts.
            var host = new Host(World.GameFolder("rcmavic heli 15 0.5"), World.Built("008_simulator/src/GtaDrone", "GtaDrone.dll"), World.Built("008_simulator/src/GtaDrone", "GtaDrone.json"));
            try { Assert.True(host.Until(() => { try { return Rpc("ping")["ok"].Equals(true); } catch (SocketException) { return false; } }, 20), host.Output); }
            catch { host.Dispose(); throw; }
            return host;
        }

        static string Wait(Host host, string task)
        {
            string status = "running";
            // Polls getTask until the status is no longer running and returns the last status
            // seen; if Until runs out first, the result is still running.
            host.Until(() => (status = (string)Result("getTask", new { task_id = task })["status"]) != "running", 20);
            return status;
        }

        [Fact]
        public void DroneSpawnsArmsTakesOffAndLandsOverRpc()
        {
            using (var host = DroneHost())
            {
                // A request without its closing newline, followed by a send shutdown, gets no
                // reply: the read returns 0 once the server closes, and the ping after it shows
                // the server still serves new connections.
                using (var client = new TcpClient("127.0.0.1", 41451))
                {
                    var unfinished = Encoding.UTF8.GetBytes("{\"method\":\"ping\"}");
                    client.GetStream().Write(unfinished, 0, unfinished.Length);
                    client.Client.Shutdown(SocketShutdown.Send);
                    Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));
                }
                Assert.Equal(true, Rpc("ping")["ok"]);
                Assert.Equal("landed", Result("spawn")["landed_state"]);
                // The errors show the order the server needs: enableApiControl(true) before arming
                // and arming before takeoff, while an unknown method gets an error naming it.
                Assert.Equal("Call enableApiControl(true) first", Rpc("armDisarm", new { arm = true })["error"]);
                Result("enableApiControl", new { enabled = true });
                Assert.Equal("Arm motors before flight", Rpc("takeoffAsync")["error"]);
                Result("armDisarm", new { arm = true });
                Assert.Equal("Unsupported flight method: barrelRoll", Rpc("barrelRoll")["error"]);

                // Flight calls return a task id at once, and Wait polls it to the end; after
                // takeoff the altitude is expected within 2.7 to 3.3, with the state at hover.
                Assert.Equal("succeeded", Wait(host, (string)Result("takeoffAsync")["task_id"]));
                var flying = Result("getMultirotorState");
                Assert.InRange(Convert.ToDouble(flying["altitude"]), 2.7, 3.3);
                Assert.Equal("hover", flying["landed_state"]);

                // Landing is expected to end with the drone landed and disarmed.
                Assert.Equal("succeeded", Wait(host, (string)Result("landAsync")["task_id"]));
                var landed = Result("getMultirotorState");
                Assert.Equal(("landed", false), ((string)landed["landed_state"], (bool)landed["armed"]));
            }
        }

        static double Number(Dictionary<string, object> state, string key, string axis) => Convert.ToDouble(((Dictionary<string, object>)state[key])[axis]);

        [Fact]
        public void PadSticksFlyThePilotedDrone()
        {
            using (var host = DroneHost())
            {
                Result("spawn");
                // Holding W walks the player to within 2.5 of the drone, and F is sent once it is
                // there.
                host.Type("+W");
                Assert.True(host.Until(() => Convert.ToDouble(Result("getMultirotorState")["player_distance"]) < 2.5, 10));
                host.Type("-W");
                host.Type("F");
                // A pad line with no buttons and centred sticks connects the controller, and
                // pressing A then brings the drone to hover.
                host.Type("pad - 0 0 0 0");
                Assert.True(host.Until(() => (bool)((Dictionary<string, object>)Result("getMultirotorState")["controller"])["connected"], 10), host.Output);
                host.Type("pad A 0 0 0 0");
                Assert.True(host.Until(() => (string)Result("getMultirotorState")["landed_state"] == "hover", 20), host.Output);

                double start = Number(Result("getMultirotorState"), "gta_position", "y");
                // The last axis at 20000 should move the drone more than 2 along GTA y; 20000 /
                // 32767 is about 0.61, the value read back for right.y.
                host.Type("pad - 0 0 0 20000");
                Assert.True(host.Until(() => Number(Result("getMultirotorState"), "gta_position", "y") > start + 2, 10));
                var state = Result("getMultirotorState");
                var controller = (Dictionary<string, object>)state["controller"];
                Assert.Equal(("XInput / Steam Input", true, true), ((string)controller["source"], (bool)controller["active"], (bool)state["piloting"]));
                Assert.Equal(0.61, Number(controller, "right", "y"), 2);
            }
        }

        /// <summary>
        /// Reads the sensor frame counter from the multirotor state.
        /// </summary>
        static int Frame() => Convert.ToInt32(((Dictionary<string, object>)Result("getMultirotorState")["sensors"])["frame"]);

        [Fact]
        public void SensorPluginCountsFramesOnlyWhileSensorsAreEnabled()
        {
            using (var host = DroneHost())
            {
                Result("spawn");
                // Enabling sensors loads and starts the plugin with an empty error and switches
                // the camera to first_person.
                var sensors = Result("enableSensors", new { enabled = true });
                Assert.Equal((true, true, ""), ((bool)sensors["loaded"], (bool)sensors["active"], (string)sensors["error"]));
                Assert.Equal("first_person", Result("getMultirotorState")["camera_mode"]);
                int first = Frame();
                // At least three new frames are expected while sensors are on.
                Assert.True(host.Until(() => Frame() >= first + 3, 10), host.Output);

                // After disabling, the counter must stay the same across a one-second sleep.
                Result("enableSensors", new { enabled = false });
                int stopped = Frame();
                Thread.Sleep(1000);
                Assert.Equal(stopped, Frame());
            }
        }
    }
}
