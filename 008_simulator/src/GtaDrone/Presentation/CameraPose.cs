/*
 * Carries a mutable camera pose (position, direction, rotation, field of view) for an
 * IPilotCamera.
 */
namespace GtaDrone.Presentation;

using GTA.Math;

public sealed class CameraPose {
    public Vector3 Position;
    public Vector3 Direction;
    public Vector3 Rotation;
    public float FieldOfView;
}

public interface IPilotCamera {
    void ClearTargetTracking();
    void Apply(CameraPose pose);
}
