namespace MelveLia.App;

/// <summary>A page with one input that takes the keyboard when the window is activated.</summary>
public interface IActivationFocus
{
    /// <summary>
    /// MainWindow calls this from a queued callback, and only while it still holds the foreground.
    /// </summary>
    void FocusPrimaryInput();
}
