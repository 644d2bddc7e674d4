namespace MelveLia.Crypto;


/// <summary>Which leg of the hand-off the script is standing in.</summary>
public enum UpdateSplashPhase
{
    /// <summary>Phase 1 - the old app is alive and winding down.</summary>
    Closing,
    /// <summary>The old app is gone and the new tree is being put in place.</summary>
    Installing,
    /// <summary>The new tree is in place (or there was none) and the app is coming up.</summary>
    Starting,
    /// <summary>A verified finish - the done event fired and the new tree is gone.</summary>
    Updated,
    /// <summary>The done event fired but the new tree is still there: nothing was
    /// installed.</summary>
    NotUpdated
}

/// <summary>
/// The splash's half of the one decision its window gets to make: how full the bar is
/// supposed to look, from where the script says it is and how long it has been there.
///
/// Pure on purpose, so it can be tested without a display.
/// </summary>
public static class UpdateSplashProgress
{
    /// <summary>The band a phase is allowed to fill, ending asymptotically at the band's
    /// top, plus the time constant that shapes the climb.
    ///
    /// Closing fills up to 18%, Installing a sliver up to 23%, and Starting the rest up
    /// to 95%. The tau are what keep every band asymptotic: a leg that outlives its
    /// expected time parks near its top rather than lying about having arrived.</summary>
    public static (double Start, double Top, double TauSeconds) Band(UpdateSplashPhase phase) => phase switch
    {
        UpdateSplashPhase.Closing => (0.00, 0.18, 0.45),
        UpdateSplashPhase.Installing => (0.18, 0.23, 0.12),
        UpdateSplashPhase.Starting => (0.23, 0.95, 1.6),
        // Parked bars after a finish - both outcomes fill the band completely.
        _ => (1.00, 1.00, 0.1)
    };

    /// <summary>Where the bar should be after <paramref name="inPhase"/> seconds in
    /// <paramref name="phase"/> - exponential approach, asymptotic to the band's top so
    /// no phase can ever imply it has finished.</summary>
    public static double Target(UpdateSplashPhase phase, TimeSpan inPhase)
    {
        (double start, double top, double tau) = Band(phase);
        // Negative spans clamp to zero, so a phase never starts below its band's bottom.
        double elapsed = Math.Max(0, inPhase.TotalSeconds);
        // Example: 1.6 s into Starting (one tau) gives 0.23 + 0.72 × (1 − e⁻¹) ≈ 0.685. After
        // three tau the bar is still about 4% short of the top.
        return start + ((top - start) * (1 - Math.Exp(-elapsed / tau)));
    }

    /// <summary>One repaint's worth of chase toward the target: 20% of the remaining gap
    /// per tick, with anything under a twentieth of a percent snapping home so the bar's
    /// last pixel is never a geological event.</summary>
    public static double Step(double shown, double target)
    {
        // The bar never moves backward. A target at or below what is shown holds the bar where it
        // is.
        if (target <= shown) return shown;

        double next = shown + ((target - shown) * 0.2);
        // Example: shown 0.50 and target 0.60 gives 0.52. Each tick keeps 80% of the gap until it
        // drops under 0.0005, then the bar lands exactly on the target.
        return target - next < 0.0005 ? target : next;
    }
}
