namespace MelveLia.App.Views.Controls;

/// <summary>The rule <see cref="FieldRowPanel"/> lays a row out by.</summary>
public static class FieldRowLayout
{
    /// <summary>The note moves under the detail once the status and the note no longer fit side by side.</summary>
    public static bool Wraps(double width, double statusWidth, double spacing, double noteWidth) =>
        noteWidth > 0 && !double.IsInfinity(width) && statusWidth + spacing + noteWidth > width;
}
