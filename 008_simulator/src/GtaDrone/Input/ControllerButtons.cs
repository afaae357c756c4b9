namespace GtaDrone.Input;

using System;

/// <summary>The four face buttons the pilot uses: Cross / A, Circle / B, Square / X, Triangle / Y.</summary>
[Flags]
public enum ControllerButtons {
    /// <summary>
    /// Each value is a separate bit, so several buttons can be held in one frame.
    /// </summary>
    None = 0,
    Takeoff = 1,
    Land = 2,
    Hover = 4,
    Camera = 8
}
