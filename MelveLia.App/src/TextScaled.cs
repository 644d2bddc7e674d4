/*
 * Scales authored heights, widths, vertical paddings and icon sizes by the factor
 * TextScaleWatch.Scale reports, so layout grows along with the text. ScaleStyles records the
 * original styles under given keys, and on each scale change UpdateDictionaries installs copies
 * with scaled size setters and remaps every style BasedOn them so derived styles follow their new
 * parent. Rescale and CatchUp walk visual trees, move elements onto the remapped styles and
 * re-derive the attached sizes, while s_walkedAt remembers which views already match the current
 * scale. The attached properties hold authored values and write the scaled result into the
 * element's real property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MelveLia.App.Views;
using MelveLia.App.Views.Controls;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App;

public static class TextScaled
{
    /// <summary>
    /// A stale, loaded view whose BackAt stamp is younger than this many milliseconds when Rescale
    /// runs also gets its text boxes re-measured through RefreshTextBoxes.
    /// </summary>
    private const long MissedReflowWindowMs = 3000;

    /// <summary>
    /// Rounds to whole units: 32 at scale 1.25 gives 40, and 15 at 1.5 gives 22.5, which
    /// Math.Round's default to-even rule turns into 22.
    /// </summary>
    public static double Scale(double authored)
        => Math.Round(authored * TextScaleWatch.Scale);

    /// <summary>
    /// Keys that are missing or don't hold a Style are skipped, and a style already recorded under
    /// an earlier key of this call is not recorded again.
    /// </summary>
    public static void ScaleStyles(ResourceDictionary resources,
        params string[] keys)
    {
        ArgumentNullException.ThrowIfNull(resources);

        var set = new ScaledSet(resources, keys);
        foreach (var key in keys)
        {
            if (!resources.TryGetValue(key, out var entry)) continue;
            if (entry is not Style style || set.Original.ContainsValue(style))
                continue;
            set.Original[key] = style;
            set.Current[key] = style;
            // The Slot lets Remap tell that a style found later belongs to this set and key.
            s_slots.AddOrUpdate(style, new Slot(set, key));
        }
        // Sets hold their dictionary only weakly, so sets whose dictionary was collected are
        // dropped here.
        s_sets.RemoveAll(s => !s.Resources.TryGetTarget(out _));
        s_sets.Add(set);
        // Marks dictionaries as matching the current scale, so UpdateDictionaries does no
        // dictionary pass until the scale moves again.
        s_dictionariesAt = TextScaleWatch.Scale;

        // At scale 1 the originals are already right, so only other scales need copies now.
        if (TextScaleWatch.Scale != 1.0)
            Apply(set, resources, new Dictionary<Style, Style>());
    }

    public static void Rescale(UIElement root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // The map is empty when dictionaries already match; Walk still re-derives the attached
        // sizes in that case.
        var remapped = UpdateDictionaries();
        Walk(root, remapped);

        // Open popups sit outside the root's visual tree, so each popup child is walked
        // separately.
        if (root.XamlRoot is { } xamlRoot)
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
                if (popup.Child is { } child)
                    Walk(child, remapped);

        // Everything still loaded now matches the current scale — stamp it so
        // a later CatchUp does not walk it again.
        var scale = TextScaleWatch.Scale;
        // Views that are unloaded or belong to another XamlRoot were not walked here, so they keep
        // their stale stamp and CatchUp walks them later.
        foreach (var (stale, walked) in s_walkedAt)
        {
            if (walked.Scale == scale
                || stale is not FrameworkElement element || !element.IsLoaded
                || element.XamlRoot != root.XamlRoot) continue;
            walked.Scale = scale;
            if (Environment.TickCount64 - walked.BackAt < MissedReflowWindowMs)
                RefreshTextBoxes(element);
        }
    }

    /// <summary>
    /// Walks a view only when its stamp differs from the current scale; for an unloaded view that
    /// already matches, it just records the time in BackAt, which Rescale's window check reads.
    /// </summary>
    public static void CatchUp(UIElement view)
    {
        ArgumentNullException.ThrowIfNull(view);

        var scale = TextScaleWatch.Scale;
        var offScreen = view is FrameworkElement { IsLoaded: false };
        if (s_walkedAt.TryGetValue(view, out var walked) && walked.Scale == scale)
        {
            if (offScreen)
                walked.BackAt = Environment.TickCount64;
            return;
        }

        Walk(view, UpdateDictionaries());
        s_walkedAt.AddOrUpdate(view, new Walked(scale, Environment.TickCount64));
        // Before Loaded the view's tree can be incomplete, so a view walked for the first time
        // gets a full walk once loaded, while one seen before at another scale only gets its text
        // boxes refreshed.
        if (offScreen)
            ((FrameworkElement)view).Loaded += walked is null
                ? WalkOnceLoaded : RefreshTextBoxesOnce;
    }

    /// <summary>
    /// Unsubscribes first, so a later Loaded on the same element does not walk it again.
    /// </summary>
    private static void WalkOnceLoaded(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.Loaded -= WalkOnceLoaded;
        Walk(element, UpdateDictionaries());
    }

    private static void RefreshTextBoxesOnce(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.Loaded -= RefreshTextBoxesOnce;
        RefreshTextBoxes(element);
    }

    /// <summary>
    /// Turns text scaling off now and back on in a later dispatcher turn, changing the property
    /// twice so each box re-measures its text. Only boxes that had scaling enabled are collected,
    /// so boxes that had it off stay off.
    /// </summary>
    private static void RefreshTextBoxes(FrameworkElement view)
    {
        var boxes = new List<Control>();
        CollectTextBoxes(view, boxes);
        foreach (var box in boxes)
            box.IsTextScaleFactorEnabled = false;
        view.DispatcherQueue.TryEnqueue(
            () =>
            {
                foreach (var box in boxes)
                    box.IsTextScaleFactorEnabled = true;
            });
    }

    /// <summary>
    /// Recurses depth-first and also descends into each box's own template children.
    /// </summary>
    private static void CollectTextBoxes(DependencyObject parent, List<Control> into)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is TextBox or PasswordBox && child is Control control
                && control.IsTextScaleFactorEnabled)
                into.Add(control);
            CollectTextBoxes(child, into);
        }
    }

    /// <summary>
    /// Builds one remap map per pass, shared by all sets, so a style in one dictionary based on
    /// another set's style is rebased too.
    /// </summary>
    private static Dictionary<Style, Style> UpdateDictionaries()
    {
        var remapped = new Dictionary<Style, Style>();
        if (s_dictionariesAt == TextScaleWatch.Scale) return remapped;
        s_dictionariesAt = TextScaleWatch.Scale;

        // Iterates over a copy because dead sets are removed during the loop.
        foreach (var set in s_sets.ToList())
        {
            if (set.Resources.TryGetTarget(out var resources))
                Apply(set, resources, remapped);
            else
                s_sets.Remove(set);
        }
        return remapped;
    }

    private static void Apply(ScaledSet set, ResourceDictionary resources,
        Dictionary<Style, Style> remapped)
    {
        foreach (var key in set.Keys)
        {
            if (set.Original.TryGetValue(key, out var original))
            {
                var installed = set.Current[key];
                // At scale 1 the original goes back; otherwise a scaled copy whose BasedOn also
                // follows the remap, e.g. an original Height of 32 at 1.25 becomes 40.
                var style = TextScaleWatch.Scale == 1 ? original
                    : Copy(original, Remap(original.BasedOn, remapped), scale: true);
                set.Current[key] = style;
                // Made keeps a strong reference to every copy made for this set.
                if (!ReferenceEquals(style, original)) set.Made.Add(style);
                // Maps both the previously installed copy and the original to the new style, so
                // elements still carrying the 1.25 copy move to the 1.5 copy.
                s_slots.AddOrUpdate(style, new Slot(set, key));
                // Remap both the style behind the resource and the one already
                // installed to the current copy, and let the rebase below
                // straighten the rest.
                remapped[installed] = style;
                remapped[original] = style;
                resources[key] = style;
            }
        }
        // Styles elsewhere in the same dictionary that derive from the swapped ones get rebased
        // copies.
        RebaseDictionary(resources, remapped);
    }

    /// <summary>
    /// Resolution order is memo, then registered slot (mapped to its current style), then recursion
    /// on BasedOn. A style whose chain has no registered style comes back unchanged; otherwise it
    /// becomes an unscaled copy over the remapped parent, e.g. C based on B based on registered A
    /// becomes a copy of C over a copy of B over A's current copy.
    /// </summary>
    private static Style Remap(Style? style, Dictionary<Style, Style> remapped)
    {
        // Returns null for a missing base; callers check for null.
        if (style is null) return null!;
        if (remapped.TryGetValue(style, out var recorded)) return recorded;
        if (s_slots.TryGetValue(style, out var slot))
            return remapped[style] = slot.Set.Current[slot.Key];
        var basedOn = style.BasedOn;
        var parent = Remap(basedOn, remapped);
        // The copy is not scaled, since only registered styles' own setters are scaled.
        var copy = ReferenceEquals(parent, basedOn) ? style : Copy(style, parent, scale: false);
        remapped[style] = copy;
        return copy;
    }

    /// <summary>
    /// Iterates over a snapshot because entries are replaced during the loop.
    /// </summary>
    private static void RebaseDictionary(ResourceDictionary resources,
        Dictionary<Style, Style> remapped)
    {
        foreach (var (key, value) in resources.ToList())
        {
            if (value is not Style style) continue;
            var replacement = Remap(style, remapped);
            if (replacement is not null && !ReferenceEquals(replacement, style))
                resources[key] = replacement;
        }
    }

    /// <summary>
    /// Uses an explicit stack instead of recursion; children are pushed in index order, so siblings
    /// are visited last-first.
    /// </summary>
    private static void Walk(DependencyObject root,
        Dictionary<Style, Style> remapped)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is FrameworkElement element)
                Reapply(element, remapped);

            var childCount = VisualTreeHelper.GetChildrenCount(node);
            for (var index = 0; index < childCount; index++)
                stack.Push(VisualTreeHelper.GetChild(node, index));
        }
    }

    private static void Reapply(FrameworkElement element,
        Dictionary<Style, Style> remapped)
    {
        var style = element.Style;
        if (style is not null)
        {
            var next = Remap(style, remapped);
            if (next is not null && !ReferenceEquals(next, style))
                element.Style = next;
        }

        if (element.Resources.Count > 0)
            RebaseDictionary(element.Resources, remapped);

        // Re-derives from the authored attached value, so scaling never compounds: Height 32 gives
        // 40 at 1.25 and 32 again at 1.
        var height = GetHeight(element);
        if (double.IsFinite(height))
            element.Height = Scale(height);

        var minHeight = GetMinHeight(element);
        if (double.IsFinite(minHeight))
            element.MinHeight = Scale(minHeight);

        var width = GetWidth(element);
        if (double.IsFinite(width))
            element.Width = Scale(width);

        if (element is Grid grid)
            foreach (var column in grid.ColumnDefinitions)
            {
                var maxWidth = GetMaxWidth(column);
                if (double.IsFinite(maxWidth))
                    column.MaxWidth = Scale(maxWidth);
            }

        if (element is DkIcon icon)
        {
            var size = GetIconSize(icon);
            if (double.IsFinite(size))
                FitMark(icon, size);
        }

        // FitDot does nothing unless both dot properties are set.
        FitDot(element);
    }

    /// <summary>
    /// Builds a new style of the same TargetType on the given base; entries that aren't a Setter
    /// are not carried over.
    /// </summary>
    private static Style Copy(Style style, Style basedOn, bool scale)
    {
        var copy = new Style(style.TargetType) { BasedOn = basedOn };
        foreach (var entry in style.Setters)
        {
            if (entry is not Setter setter) continue;
            var property = setter.Property;
            var value = setter.Value;
            if (scale && IsSizeProperty(property))
            {
                if (AsDouble(value) is { } size && double.IsFinite(size))
                    value = Scale(size);
            }
            else if (scale && property == Control.PaddingProperty)
            {
                // Only top and bottom scale, e.g. padding "12,4" at 1.5 becomes 12,6,12,6.
                if (AsThickness(value) is { } thickness)
                    value = new Thickness(thickness.Left, Scale(thickness.Top),
                        thickness.Right, Scale(thickness.Bottom));
            }
            // A setter with no Property addresses its target through Target, so that form is kept.
            copy.Setters.Add(
                property is null
                    ? new Setter { Target = setter.Target, Value = value }
                    : new Setter(property, value));
        }
        return copy;
    }

    private static bool IsSizeProperty(DependencyProperty? property)
        => property == FrameworkElement.HeightProperty
        || property == FrameworkElement.MinHeightProperty
        || property == FrameworkElement.MaxHeightProperty
        || property == FrameworkElement.WidthProperty
        || property == FrameworkElement.MinWidthProperty;

    /// <summary>
    /// Returns null for three values or any unparseable part, which leaves the padding setter
    /// unscaled.
    /// </summary>
    private static Thickness? AsThickness(object value)
    {
        if (value is Thickness authored) return authored;
        if (value is not string text) return null;

        // Style setters store Thickness as a string the XAML parser converts
        // later (left,top,right,bottom, or one or two values).
        var parts = new List<double>();
        // Splits on commas and spaces and skips empty parts, so "8, 4" parses as two values.
        foreach (var part in text.Split((char[])[',', ' ']))
        {
            if (part.Length == 0) continue;
            if (!double.TryParse(part, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var number)) return null;
            parts.Add(number);
        }
        return parts.Count switch
        {
            1 => new Thickness(parts[0]),
            2 => new Thickness(parts[0], parts[1], parts[0], parts[1]),
            4 => new Thickness(parts[0], parts[1], parts[2], parts[3]),
            _ => null,
        };
    }

    /// <summary>
    /// Non-numeric text such as "Auto" gives null, so that setter keeps its value.
    /// </summary>
    private static double? AsDouble(object value) => value switch
    {
        double number => number,
        string text when double.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var number) => number,
        _ => null,
    };

    public static double GetHeight(FrameworkElement element)
        => (double)element.GetValue(HeightProperty);

    public static void SetHeight(FrameworkElement element, double value)
        => element.SetValue(HeightProperty, value);

    /// <summary>
    /// Writes the scaled value as soon as the attached value changes; NaN or infinite values leave
    /// the element's Height untouched.
    /// </summary>
    private static void OnHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement element && e.NewValue is double height
            && double.IsFinite(height))
            element.Height = Scale(height);
    }

    public static double GetMinHeight(FrameworkElement element)
        => (double)element.GetValue(MinHeightProperty);

    public static void SetMinHeight(FrameworkElement element, double value)
        => element.SetValue(MinHeightProperty, value);

    private static void OnMinHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement element && e.NewValue is double minimum
            && double.IsFinite(minimum))
            element.MinHeight = Scale(minimum);
    }

    public static double GetWidth(FrameworkElement element)
        => (double)element.GetValue(WidthProperty);

    public static void SetWidth(FrameworkElement element, double value)
        => element.SetValue(WidthProperty, value);

    private static void OnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement element && e.NewValue is double width
            && double.IsFinite(width))
            element.Width = Scale(width);
    }

    public static double GetMaxWidth(ColumnDefinition column)
        => (double)column.GetValue(MaxWidthProperty);

    public static void SetMaxWidth(ColumnDefinition column, double value)
        => column.SetValue(MaxWidthProperty, value);

    private static void OnMaxWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColumnDefinition column && e.NewValue is double width
            && double.IsFinite(width))
            column.MaxWidth = Scale(width);
    }

    public static double GetIconSize(DkIcon element)
        => (double)element.GetValue(IconSizeProperty);

    public static void SetIconSize(DkIcon element, double value)
        => element.SetValue(IconSizeProperty, value);

    /// <summary>
    /// Unsubscribing first keeps at most one ResizeIcon handler; setting the size back to NaN
    /// leaves the icon unsubscribed and its Size unchanged.
    /// </summary>
    private static void OnIconSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DkIcon icon) return;
        icon.Loaded -= ResizeIcon;
        if (e.NewValue is double size && double.IsFinite(size))
        {
            FitMark(icon, size);
            // Fits the icon again each time it loads.
            icon.Loaded += ResizeIcon;
        }
    }

    /// <summary>
    /// Registered sets, style-to-slot lookup, per-view walk stamps, and the scale of the last
    /// dictionary pass; that last one starts at 1 because unmodified dictionaries already match
    /// scale 1.
    /// </summary>
    private static readonly List<ScaledSet> s_sets = [];
    private static readonly ConditionalWeakTable<Style, Slot> s_slots = new();
    private static readonly ConditionalWeakTable<UIElement, Walked> s_walkedAt = new();
    private static double s_dictionariesAt = 1;

    /// <summary>
    /// NaN is the default and means unset; each change handler and Reapply skip non-finite values.
    /// </summary>
    public static readonly DependencyProperty HeightProperty =
        DependencyProperty.RegisterAttached("Height", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnHeightChanged));

    public static readonly DependencyProperty MinHeightProperty =
        DependencyProperty.RegisterAttached("MinHeight", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnMinHeightChanged));

    public static readonly DependencyProperty WidthProperty =
        DependencyProperty.RegisterAttached("Width", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnWidthChanged));

    public static readonly DependencyProperty MaxWidthProperty =
        DependencyProperty.RegisterAttached("MaxWidth", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnMaxWidthChanged));

    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.RegisterAttached("IconSize", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnIconSizeChanged));

    public static readonly DependencyProperty LeadsTextProperty =
        DependencyProperty.RegisterAttached("LeadsText", typeof(bool), typeof(TextScaled),
            new PropertyMetadata(false, OnLeadsTextChanged));

    public static readonly DependencyProperty DotSizeProperty =
        DependencyProperty.RegisterAttached("DotSize", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnDotChanged));

    public static readonly DependencyProperty DotBesideProperty =
        DependencyProperty.RegisterAttached("DotBeside", typeof(double), typeof(TextScaled),
            new PropertyMetadata(double.NaN, OnDotChanged));

    /// <summary>
    /// Original holds the authored style per key, Current the one installed now, which is either
    /// the original or a scaled copy.
    /// </summary>
    private sealed class ScaledSet(ResourceDictionary resources, IReadOnlyList<string> keys)
    {
        public readonly WeakReference<ResourceDictionary> Resources = new(resources);
        public readonly IReadOnlyList<string> Keys = keys;
        public readonly Dictionary<string, Style> Original = new(StringComparer.Ordinal);
        public readonly Dictionary<string, Style> Current = new(StringComparer.Ordinal);
        public readonly List<Style> Made = [];
    }

    private sealed record Slot(ScaledSet Set, string Key);

    // When a view was last walked, and at what scale.
    private sealed class Walked(double scale, long backAt)
    {
        public double Scale = scale;

        /// <summary>
        /// Environment.TickCount64 milliseconds from CatchUp, compared against MissedReflowWindowMs
        /// in Rescale.
        /// </summary>
        public long BackAt = backAt;
    }

    private static void ResizeIcon(object sender, RoutedEventArgs e)
    {
        if (sender is DkIcon icon && GetIconSize(icon) is { } size && double.IsFinite(size))
            FitMark(icon, size);
    }

    public static bool GetLeadsText(DkIcon element)
        => (bool)element.GetValue(LeadsTextProperty);

    public static void SetLeadsText(DkIcon element, bool value)
        => element.SetValue(LeadsTextProperty, value);

    /// <summary>
    /// Re-fits the icon so its right margin follows the new LeadsText value.
    /// </summary>
    private static void OnLeadsTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DkIcon icon && GetIconSize(icon) is { } size && double.IsFinite(size))
            FitMark(icon, size);
    }

    /// <summary>
    /// Sizes the icon from DrawnEm; when it leads text, only the right margin is replaced by
    /// TitleMarkLayout.Gap of the new size, and the other sides are kept.
    /// </summary>
    private static void FitMark(DkIcon icon, double em)
    {
        icon.Size = DrawnEm(em);
        if (GetLeadsText(icon))
        {
            var margin = icon.Margin;
            icon.Margin = new Thickness(margin.Left, margin.Top,
                TitleMarkLayout.Gap(icon.Size), margin.Bottom);
        }
    }

    public static double DrawnEm(double em) => DrawnBeside(em, em);

    /// <summary>
    /// Measures a capital M at size em twice, once with text scaling enabled and once with it
    /// disabled, and passes both heights with side to TitleMarkLayout.MarkSide. The TextBlocks are
    /// never added to a tree.
    /// </summary>
    public static double DrawnBeside(double side, double em)
    {
        var natural = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var gated = new TextBlock { FontSize = em, Text = "M" };
        var exempt = new TextBlock
        {
            FontSize = em, Text = "M", IsTextScaleFactorEnabled = false
        };
        gated.Measure(natural);
        exempt.Measure(natural);
        return TitleMarkLayout.MarkSide(side, gated.DesiredSize.Height,
            exempt.DesiredSize.Height);
    }

    public static double GetDotSize(FrameworkElement element)
        => (double)element.GetValue(DotSizeProperty);

    public static void SetDotSize(FrameworkElement element, double value)
        => element.SetValue(DotSizeProperty, value);

    public static double GetDotBeside(FrameworkElement element)
        => (double)element.GetValue(DotBesideProperty);

    public static void SetDotBeside(FrameworkElement element, double value)
        => element.SetValue(DotBesideProperty, value);

    /// <summary>
    /// Shared by both dot properties; the Loaded handler is attached only when FitDot succeeds, so
    /// one valid pair yields one handler.
    /// </summary>
    private static void OnDotChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        element.Loaded -= ResizeDot;
        if (FitDot(element))
            element.Loaded += ResizeDot;
    }

    private static void ResizeDot(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
            FitDot(element);
    }

    /// <summary>
    /// Needs both values finite and beside positive, then makes the element square at the measured
    /// side.
    /// </summary>
    private static bool FitDot(FrameworkElement element)
    {
        var dot = GetDotSize(element);
        var beside = GetDotBeside(element);
        if (!double.IsFinite(dot) || !double.IsFinite(beside) || beside <= 0)
            return false;
        element.Width = element.Height = DrawnBeside(dot, beside);
        return true;
    }
}
