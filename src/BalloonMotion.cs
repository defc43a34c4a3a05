using System;

/// <summary>
/// Bounded continuous-control math for the balloon. The burner heats a
/// buoyant air column; it does not change the hull's own mass.
/// </summary>
internal static class BalloonMotion
{
    internal const float WindSpeed = 0.18f;
    internal const float Thrust = 4.0f;
    internal const float ThrottleRate = 0.8f;

    internal static float Axis(float value)
    {
        // NaN or infinite input counts as no input; the result is clamped to [-1, 1].
        return !float.IsNaN(value) && !float.IsInfinity(value) ? Math.Max(-1f, Math.Min(1f, value)) : 0f;
    }

    internal static float Approach(float current, float target, float delta)
    {
        if (delta <= 0f) return current;
        // Moves at most delta per call without overshooting. From 0 toward 1 with delta 0.3 it
        // gives 0.3.
        return current + Math.Max(-delta, Math.Min(delta, target - current));
    }

    /// <summary>A proportional altitude correction toward the target height.</summary>
    internal static float HoverVelocity(float altitude, float target)
    {
        // 1.5 per metre of error, saturating at ±3 beyond a 2 m error.
        return Math.Max(-3f, Math.Min(3f, (target - altitude) * 1.5f));
    }

    internal static bool Live(float now, float lastInput)
    {
        // Input older than 0.6 s is treated as released.
        return now - lastInput <= 0.6f;
    }

    /// <summary>
    /// Drag that grows with the square of the relative speed, clamped to a
    /// fixed maximum.
    /// </summary>
    internal static float WindDrag(float relativeSpeed)
    {
        // Speed is clamped to ±100 first. Drag saturates at 7.5 from about 8.84 upward; 5 gives
        // 5*(0.45+0.225)=3.375.
        float wind = Axis(relativeSpeed / 100f) * 100f;
        return Math.Max(-7.5f, Math.Min(7.5f, wind * (0.45f + 0.045f * Math.Abs(wind))));
    }

    /// <summary>
    /// Manual burner takes priority while a direction is held. At rest a
    /// small proportional demand holds the target altitude.
    /// </summary>
    internal static float BurnerTarget(float verticalInput, float altitudeError, float verticalSpeed)
    {
        float vertical = Axis(verticalInput);
        // Holding down still leaves 0.12 heat, not zero, so descent stays gentle.
        if (Math.Abs(vertical) > 0.01f) return vertical > 0f ? 1f : 0.12f;
        // At rest with 2 m of error and no vertical speed: 0.5+0.16=0.66, kept within 0.22..0.8.
        return Math.Max(0.22f, Math.Min(0.8f, 0.5f + altitudeError * 0.08f - verticalSpeed * 0.04f));
    }

    /// <summary>Heated air is lighter than surrounding air; vertical speed
    /// is damped.</summary>
    internal static float VerticalAcceleration(float heat, float verticalSpeed)
    {
        // Heat 0.5 is neutral. Full heat from rest gives +2.7, and damping caps climb speed near
        // 2.7/0.65≈4.15.
        return (Math.Max(0f, Math.Min(1f, heat)) - 0.5f) * 5.4f - verticalSpeed * 0.65f;
    }

    internal static float FlameHeight(float heat)
    {
        // Flame height ranges from 0.2 at no heat to 1.35 at full heat.
        return 0.2f + Math.Max(0f, Math.Min(1f, heat)) * 1.15f;
    }
}
