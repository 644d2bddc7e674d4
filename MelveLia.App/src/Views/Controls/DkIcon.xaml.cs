using MelveLia.Brand;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// One glyph, stroked, on the shell's 24px grid.
/// </summary>
public sealed partial class DkIcon : UserControl
{
  /// <summary>Scale for an icon sitting inside an input's left edge.</summary>
  public const double PointerSize = 16;

  /// <summary>The authored grid. Do not change this number - rescale Size instead.</summary>
  private const double Grid = 24;

  /// <summary>Framework name -> raw d-string, read off MelveLiaIcons by reflection so the two cannot drift.</summary>
  private static readonly IReadOnlyDictionary<string, string> Paths = typeof(MelveLiaIcons)
    .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
    .Where(f => f.IsLiteral && f.FieldType == typeof(string))
    .ToDictionary(f => f.Name, f => (string)f.GetRawConstantValue()!, StringComparer.Ordinal);

  /// <summary>The glyph, by its PascalCase framework name.</summary>
  public static readonly DependencyProperty IconProperty =
    DependencyProperty.Register(nameof(Icon), typeof(string), typeof(DkIcon),
      new PropertyMetadata(null, (d, _) => ((DkIcon)d).Draw()));

  /// <summary>Pixel size of the square bounding box.</summary>
  public static readonly DependencyProperty SizeProperty =
    DependencyProperty.Register(nameof(Size), typeof(double), typeof(DkIcon),
      new PropertyMetadata(PointerSize, (d, _) => ((DkIcon)d).Fit()));

  /// <summary>Fills the path instead of stroking it - the held / favourite state.</summary>
  public static readonly DependencyProperty IsOnProperty =
    DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(DkIcon),
      new PropertyMetadata(false, (d, _) => ((DkIcon)d).Fill()));

  private readonly Path _path;

  /// <summary>The glyph, by its PascalCase framework name.</summary>
  public string? Icon { get => (string?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

  /// <summary>Pixel size of the square bounding box.</summary>
  public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

  /// <summary>Filled rather than stroked.</summary>
  public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }

  /// <summary>True when <paramref name="name"/> is one of the registered glyphs.</summary>
  public static bool Knows(string name) => name is not null && Paths.ContainsKey(name);

  /// <summary>The reveal toggle's current glyph. Static so the toggle's words are testable without a window.</summary>
  /// <remarks>
  /// The icon names what the press does, not what the state is: Reveal while the value is
  /// hidden, Hide while it is showing.
  /// </remarks>
  public static string RevealIcon(bool shown) => shown ? "Hide" : "Reveal";

  public DkIcon()
  {
    // Kept at the 24-unit grid with no stretch so the Viewbox does all scaling. At Size 16 the
    // scale is 16/24, so the 2-unit stroke draws about 1.33px.
    _path = new Path
    {
      Width = Grid,
      Height = Grid,
      Stretch = Stretch.None,
      StrokeThickness = 2,
      StrokeStartLineCap = PenLineCap.Round,
      StrokeEndLineCap = PenLineCap.Round,
      StrokeLineJoin = PenLineJoin.Round,
    };

    // The viewbox scales the 24px grid; Fit() only picks its box.
    Content = new Viewbox { Stretch = Stretch.Uniform, Child = _path };

    // An icon is not a tab stop and stays out of the automation tree as its own node.
    IsTabStop = false;
    // Raw keeps the icon out of the control and content views.
    AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

    // The Size callback fires only on change, so the default 16 would never be applied without
    // this call.
    Fit();
    Ink();

    // Re-bind once in the tree and whenever Foreground changes.
    Loaded += (_, _) => Ink();
    // The ancestor chain exists only once loaded; before that the binding falls back to this
    // control.
    RegisterPropertyChangedCallback(ForegroundProperty, (_, _) => Ink());
  }

  /// <summary>Parse and set the glyph.</summary>
  private void Draw()
  {
    var raw = Icon;
    // An empty or unregistered name clears the glyph rather than throwing.
    _path.Data = raw is { Length: > 0 } && Paths.TryGetValue(raw, out var d)
      ? (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), d)
      : null;
  }

  /// <summary>
  /// Match the parent's text colour: a binding to the Foreground of the nearest ancestor
  /// ContentPresenter or Control that has one, or to this control's own Foreground when it is
  /// set locally or no ancestor supplies one.
  /// </summary>
  private Binding InkBinding()
  {
    // Own Foreground unless an ancestor supplies one.
    object source = this;

    // A locally set Foreground wins and the ancestor walk is skipped.
    if (ReadLocalValue(ForegroundProperty) == DependencyProperty.UnsetValue)
    {
      // The first ancestor with a non-null Foreground wins. ContentPresenter is checked separately
      // because it is not a Control.
      for (var p = VisualTreeHelper.GetParent(this); p is not null; p = VisualTreeHelper.GetParent(p))
      {
        if (p is ContentPresenter { Foreground: not null } cp)
        {
          source = cp;
          break;
        }

        if (p is Control { Foreground: not null } c)
        {
          source = c;
          break;
        }
      }
    }

    // A binding, so later Foreground changes on the source reach the stroke without re-running
    // this.
    return new Binding { Source = source, Path = new PropertyPath("Foreground") };
  }

  /// <summary>The stroke, inherited. Re-run whenever the chrome swaps themes.</summary>
  private void Ink()
  {
    _path.SetBinding(Shape.StrokeProperty, InkBinding());
    // Re-run so a filled glyph follows the new source as well.
    Fill();
  }

  /// <summary>Stroked outline, or a solid one when <see cref="IsOn"/>.</summary>
  private void Fill()
  {
    if (IsOn)
    {
      _path.SetBinding(Shape.FillProperty, InkBinding());
    }
    else
    {
      // ClearValue drops the fill binding, leaving only the stroke.
      _path.ClearValue(Shape.FillProperty);
    }
  }

  private void Fit()
  {
    // Sets the outer box; the Viewbox scales the grid to fit it.
    Width = Size;
    Height = Size;
  }
}
