using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace MelveLia.App.Views.Controls;

/// <summary>What a menu entry does: what it shows, what it does, and how it looks open.</summary>
/// <remarks>
/// <para>
/// Construct with the named initialisers rather than the first two positions alone, so a new
/// property does not put an existing call site's strings in the wrong place.
/// </para>
/// </remarks>
internal sealed record MenuCommand(string Icon, string Label, Action Invoke)
{
    /// <summary>No icon: leaves the column empty but keeps the icon column.</summary>
    public const string NoIcon = "";

    /// <summary>
    /// As a record, two commands are equal only when every property matches, including the same
    /// Invoke delegate instance.
    /// </summary>
    public bool IconOn { get; init; }
    /// <summary>
    /// Enabled defaults to true, so an entry is enabled unless a caller sets it false. The other
    /// flags default to false.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public bool Danger { get; init; }

    /// <summary>Renders the leading slot as a selected state rather than a glyph.</summary>
    /// <remarks>`Icon` still names the glyph, so a caller that replaces the slot can draw its own.</remarks>
    public bool Checked { get; init; }

    /// <summary>Marks the row as one of several exclusive alternatives that together set something.</summary>
    public bool Choice { get; init; }

    /// <summary>Supporting text at the end of the row.</summary>
    public string? Trailing { get; init; }

    public string? AutomationId { get; init; }
}
