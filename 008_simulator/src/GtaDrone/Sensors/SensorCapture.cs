/*
 * Loads the native sensor plugin from beside the game executable. On each Update call it passes
 * the plugin the camera pose and the configured capture size and rate through one exported
 * function. Load failures are stored in Error rather than thrown, which leaves the object unloaded
 * so that Update does nothing. Summary reports the settings, the load state, the error and the
 * plugin's status value.
 */
namespace GtaDrone.Sensors;

using GtaDrone.Protocol;
using GTA;
using GTA.Math;
using System;
using System.IO;
using System.Runtime.InteropServices;

public sealed class SensorCapture {
    /// <summary>
    /// Packed sequential layout: the plugin receives these fields byte for byte in this order and
    /// size, so none can be reordered or resized on this side alone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Scene {
        public int active;
        public int width;
        public int height;
        public int fps;
        public uint gameTime;
        public float px; public float py; public float pz;
        public float dx; public float dy; public float dz;
        public float fov;
        public float nearClip;
        public float farClip;
        public ulong poseTimestamp;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetScene(ref Scene value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Status();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    public string Error { get; private set; } = "";
    public bool Loaded { get { return setScene != null; } }

    private SetScene setScene;
    private Status status;
    private readonly SensorSettings settings;

    public SensorCapture(SensorSettings settings) {
        this.settings = settings;
        try {
            IntPtr module = LoadLibrary(Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "GtaDroneSensors.asi"));
            if (module == IntPtr.Zero) {
                throw new InvalidOperationException("Sensor plugin could not load: " + Marshal.GetLastWin32Error());
            }
            setScene = (SetScene)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "gd_set_scene"), typeof(SetScene));
            status = (Status)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "gd_status"), typeof(Status));
        } catch (Exception error) {
            setScene = null;
            Error = error.Message;
        }
    }

    public void Update(Camera camera, bool active) {
        if (!Loaded) {
            return;
        }
        // While inactive, the pose, field-of-view and clip fields stay zero. poseTimestamp is
        // wall-clock Unix milliseconds, separate from game time.
        Scene scene = new Scene {
            active = active && camera != null && camera.Exists() ? 1 : 0,
            width = settings.width,
            height = settings.height,
            fps = settings.fps,
            gameTime = (uint)Game.GameTime,
            poseTimestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        if (scene.active != 0) {
            Vector3 position = camera.Position;
            Vector3 direction = camera.Direction;
            scene.px = position.X; scene.py = position.Y; scene.pz = position.Z;
            scene.dx = direction.X; scene.dy = direction.Y; scene.dz = direction.Z;
            scene.fov = camera.FieldOfView;
            scene.nearClip = 0.05f;
            scene.farClip = 1000.0f;
        }
        if (setScene(ref scene) != 0) {
            // A later accepted call does not clear Error, so it keeps the last rejection.
            Error = "Sensor plugin rejected configuration";
        }
    }

    /// <summary>
    /// Builds an anonymous object for serialization. frame is -1 when the status export is not
    /// bound.
    /// </summary>
    public object Summary(bool enabled, bool active) {
        return new {
            enabled, active, loaded = Loaded,
            width = settings.width, height = settings.height, fps = settings.fps,
            frame = status == null ? -1 : status(), error = Error
        };
    }
}
