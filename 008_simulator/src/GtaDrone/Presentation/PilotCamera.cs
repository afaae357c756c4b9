/*
 * Computes the pilot camera pose from the drone's position and heading and pushes it into the game
 * through IPilotCamera. CameraGimbal keeps a clamped first-person pitch. PilotView.Update builds
 * either a first-person pose just ahead of the drone or a chase pose behind it, and LevelRotation
 * turns the view direction into a rotation with no roll. The remaining helpers place an exit point
 * beside the drone and test a key-state bit.
 */
namespace GtaDrone.Presentation;

using System;
using GTA;
using GTA.Math;

public sealed class CameraGimbal {
    public const float MinimumPitch = -90f;
    public const float MaximumPitch = 30f;
    public const float PitchRate = 45f;

    public float Pitch { get; private set; }

    public void Update(float dt, bool up, bool down) {
        float direction = (up ? 1f : 0f) - (down ? 1f : 0f);
        // Holding both keys cancels out. At 45 degrees per second, a dt of 0.5 with up held adds
        // 22.5 degrees, and the result stays within [-90, 30].
        Pitch = Math.Max(MinimumPitch, Math.Min(MaximumPitch, Pitch + direction * PitchRate * dt));
    }

    public void Reset() {
        Pitch = 0f;
    }

    public void SetPitch(float pitch) {
        if (float.IsNaN(pitch) || float.IsInfinity(pitch) || pitch < MinimumPitch || pitch > MaximumPitch) {
            throw new ArgumentException("Camera pitch must be within -90 to +30 degrees");
        }
        Pitch = pitch;
    }

    public void AdjustPitch(float delta) {
        if (float.IsNaN(delta) || float.IsInfinity(delta) || Math.Abs(delta) > 120f) {
            throw new ArgumentException("Camera pitch delta must be within -120 to +120 degrees");
        }
        Pitch = Math.Max(MinimumPitch, Math.Min(MaximumPitch, Pitch + delta));
    }

    /// <summary>
    /// Pitch tilts the flattened heading toward world up: 0 looks level and -90 looks straight
    /// down. A near-vertical forward falls back to the +Y axis, so Normalize always gets a non-zero
    /// vector.
    /// </summary>
    public static Vector3 Direction(Vector3 forward, float pitch) {
        forward.Z = 0f;
        if (forward.Length() < 0.0001f) {
            forward = new Vector3(0f, 1f, 0f);
        }
        forward.Normalize();
        double radians = Math.Max(MinimumPitch, Math.Min(MaximumPitch, pitch)) * Math.PI / 180.0;
        return forward * (float)Math.Cos(radians) + Vector3.WorldUp * (float)Math.Sin(radians);
    }
}

public sealed class GtaPilotCamera : IPilotCamera {
    private readonly Camera camera;

    public GtaPilotCamera(Camera camera) {
        this.camera = camera;
    }

    public void ClearTargetTracking() {
        camera.StopPointing();
    }

    public void Apply(CameraPose pose) {
        camera.Position = pose.Position;
        camera.Rotation = pose.Rotation;
        camera.FieldOfView = pose.FieldOfView;
        camera.IsActive = true;
        World.RenderingCamera = camera;
    }
}

public static class KeyboardState {
    public static bool IsDown(short state) {
        return (state & 0x8000) != 0;
    }
}

public static class PilotView {
    public static void Update(IPilotCamera camera, Vector3 position, Vector3 forward, bool firstPerson, float frontOffset, float firstFov = 85f, float thirdFov = 65f, float pitch = 0f) {
        forward.Normalize();
        CameraPose pose = new CameraPose();
        if (firstPerson) {
            pose.Position = position + forward * frontOffset + Vector3.WorldUp * 0.12f;
            pose.Direction = CameraGimbal.Direction(forward, pitch);
            pose.FieldOfView = firstFov;
        } else {
            // The chase camera sits 3 units behind and 1.5 above the drone, aimed at a point 1
            // unit ahead of it. Pitch has no effect in this mode.
            pose.Position = position - forward * 3.0f + Vector3.WorldUp * 1.5f;
            pose.Direction = position + forward - pose.Position;
            pose.Direction.Normalize();
            pose.FieldOfView = thirdFov;
        }
        pose.Rotation = LevelRotation(pose.Direction, forward);
        camera.ClearTargetTracking();
        camera.Apply(pose);
    }

    /// <summary>
    /// Returns (pitch, 0, yaw) in degrees, so roll is always 0. Yaw is 0 along +Y and positive
    /// toward -X, so a direction of (1, 0, 0) gives -90. When the direction is almost vertical, yaw
    /// comes from heading instead, and from +Y if heading is vertical too.
    /// </summary>
    public static Vector3 LevelRotation(Vector3 direction, Vector3 heading) {
        double horizontal = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        Vector3 ahead = horizontal > 0.0001 ? direction : heading;
        if ((Math.Abs(ahead.X) + Math.Abs(ahead.Y)) < 0.0001f) {
            ahead = new Vector3(0f, 1f, 0f);
        }
        return new Vector3(
            (float)(Math.Atan2(direction.Z, horizontal) * 180.0 / Math.PI),
            0f,
            (float)(Math.Atan2(-ahead.X, ahead.Y) * 180.0 / Math.PI));
    }

    public static Vector3 ExitProbe(Vector3 dronePosition, Vector3 forward) {
        // (Y, -X) is the heading turned 90 degrees clockwise. Forward (0, 1, 0) gives right (1, 0,
        // 0), so the probe lands 2 units to the drone's right.
        Vector3 right = new Vector3(forward.Y, -forward.X, 0f);
        right.Normalize();
        return dronePosition + right * 2.0f;
    }

    public static Vector3 GroundExit(Vector3 probe, float groundHeight, float standingOffset) {
        return new Vector3(probe.X, probe.Y, groundHeight + standingOffset);
    }
}
