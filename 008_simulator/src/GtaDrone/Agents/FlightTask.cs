/*
 * Holds one drone flight command's settings and progress, each with a fresh 32-hex-digit id.
 */
namespace GtaDrone.Agents;

using System;
using GTA.Math;

/// <summary>One flight command of the drone, from its start to its end state.</summary>
public sealed class FlightTask {
    public readonly string task_id = Guid.NewGuid().ToString("N");
    public string method;
    public string status = "running";
    public string message = "";
    public int gameStarted;
    public float timeout;
    public float duration;
    public float speed;
    public Vector3 target;
    public Vector3 velocity;
    public bool body;
    public float yawRate;
    public float yawTarget;

    public object Summary() {
        // Splits the target into x, y and z, and leaves out velocity, yaw, body and gameStarted.
        return new { task_id, method, status, message, target = new { x = target.X, y = target.Y, z = target.Z }, speed, timeout, duration };
    }
}
