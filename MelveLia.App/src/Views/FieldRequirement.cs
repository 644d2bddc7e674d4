namespace MelveLia.App.Views;

/// <summary>
/// When a field's unmet rule shows as an error: only once the user has acted on it, by leaving it
/// with something typed or by trying to go on.
/// </summary>
public sealed class FieldRequirement
{
    public bool Acted { get; private set; }

    /// <summary>The field lost focus; leaving it empty is not acting on it.</summary>
    public void Left(bool hasText)
    {
        // Acted only ever turns true. Nothing resets it.
        if (hasText) Acted = true;
    }

    public void TriedToGoOn() => Acted = true;

    /// <summary>
    /// An unmet rule stays hidden until the user acts.
    /// </summary>
    public bool ShowsError(bool met) => Acted && !met;
}
