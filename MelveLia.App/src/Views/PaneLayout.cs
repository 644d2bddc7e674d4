namespace MelveLia.App.Views;

/// <summary>Pane widths in device-independent pixels.</summary>
public readonly record struct PaneWidths(double Sidebar, double List, double Detail, bool SidebarIsRail = false, bool RecordIsPage = false);

/// <summary>MelveLia's main-window layout policy.</summary>
public static class PaneLayout
{
    public const double SidebarFull = 232;
    public const double SidebarRail = 56;
    public const double ListWant = 330;
    public const double ListFloor = 240;
    public const double DetailFloor = 360;
    public const double FullyPayable = SidebarRail + ListFloor + DetailFloor;

    /// <summary>
    /// Uses the full sidebar while the detail pane stays readable, otherwise a rail;
    /// below the minimum width the record is shown as its own page.
    /// A non-finite or non-positive text scale counts as one.
    /// </summary>
    public static PaneWidths For(double width, double textScale = 1)
    {
        // Invalid scales fall back to 1 so every scaled threshold stays positive.
        var scale = double.IsFinite(textScale) && textScale > 0 ? textScale : 1;
        if (width <= 0)
            return new PaneWidths(SidebarFull * scale, ListWant * scale, 0);
        var full = Budget(width, SidebarFull * scale, scale, rail: false);
        if (full.Detail >= DetailFloor * scale)
            return full;
        // FullyPayable is 56+240+360 = 656 at scale 1. Narrower windows cannot fit rail, list and
        // readable detail side by side.
        if (width < FullyPayable * scale)
        {
            var sidebar = Math.Min(SidebarRail * scale, width);
            var pane = width - sidebar;
            // In page mode, list and record each get the whole remainder, one shown at a time.
            return new PaneWidths(sidebar, pane, pane) { SidebarIsRail = true, RecordIsPage = true };
        }
        var rail = Budget(width, SidebarRail * scale, scale, rail: true);
        return rail.Detail > full.Detail ? rail : full;
    }

    /// <summary>List gets only what keeps detail readable; leftover width goes to detail.</summary>
    private static PaneWidths Budget(double width, double sidebar, double scale, bool rail)
    {
        sidebar = Math.Min(sidebar, width);
        var content = Math.Max(0, width - sidebar);
        // The outer Min keeps the list inside content when content is below ListFloor. For
        // example, a 1000 width gives content 768 and list 330.
        var list = Math.Min(Math.Clamp(content - DetailFloor * scale, ListFloor * scale, ListWant * scale), content);
        return new PaneWidths(sidebar, list, Math.Max(0, content - list)) { SidebarIsRail = rail };
    }
}
