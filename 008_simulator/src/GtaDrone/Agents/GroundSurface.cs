namespace GtaDrone.Agents;

using System;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>What lies below the drone: the ground height, when one was found, and the drone's height above it.</summary>
public sealed class GroundSurface {
    private readonly float bottom;
    private readonly float clearance;

    public GroundSurface(float position, float clearance, float? height) {
        bottom = position - clearance;
        this.clearance = clearance;
        Height = height;
    }

    public float? Height { get; private set; }

    /// <summary>Height of the drone's underside above the ground.</summary>
    public float? Altitude { get { return Height.HasValue ? bottom - Height.Value : (float?)null; } }

    public bool IsNear(float tolerance) {
        return Altitude.HasValue && Altitude.Value <= tolerance;
    }

    /// <summary>The height the drone's centre reaches when it climbs the given height above the ground.</summary>
    public float TakeoffTarget(float height) {
        return (Height ?? bottom) + clearance + height;
    }

    /// <summary>A vertical speed that cannot take the drone below the ground within dt.</summary>
    public float LimitDescent(float verticalSpeed, float dt) {
        if (verticalSpeed >= 0f || !Altitude.HasValue) return verticalSpeed;
        return Math.Max(verticalSpeed, -Math.Max(0f, Altitude.Value) / dt);
    }
}

public static class GtaGroundProbe {
    /// <summary>Probes straight down from the position, past the given entity, for the first surface.</summary>
    public static GroundSurface Below(Vector3 position, float clearance, Entity ignore) {
        float? height = null;
        int test = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, position.X, position.Y, position.Z + 0.5f, position.X, position.Y, position.Z - 1000f, 1 | 16, ignore == null ? 0 : ignore.Handle, 7);
        var hit = new OutputArgument(); var point = new OutputArgument(); var normal = new OutputArgument(); var entity = new OutputArgument();
        if (Function.Call<int>(Hash.GET_SHAPE_TEST_RESULT, test, hit, point, normal, entity) == 2 && hit.GetResult<bool>()) {
            height = point.GetResult<Vector3>().Z;
        } else {
            var ground = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, position.X, position.Y, position.Z + 0.5f, ground, false)) height = ground.GetResult<float>();
        }
        return new GroundSurface(position.Z, clearance, height);
    }
}
