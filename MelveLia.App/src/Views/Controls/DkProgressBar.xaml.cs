using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace MelveLia.App.Views.Controls;

/// <summary>
/// A track-and-fill progress bar drawn in the shell's own colours rather than the platform
/// accent.
/// <para>
/// Determinate draws its own fill so it lands flush with the track. Indeterminate keeps the
/// native bar - its shimmer is what conveys "working".
/// </para>
/// </summary>
public sealed partial class DkProgressBar : UserControl
{
  public static readonly DependencyProperty ValueProperty =
    DependencyProperty.Register(nameof(Value), typeof(double), typeof(DkProgressBar),
      new PropertyMetadata(0d, OnChanged));

  public static readonly DependencyProperty MaximumProperty =
    DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(DkProgressBar),
      new PropertyMetadata(100d, OnChanged));

  public static readonly DependencyProperty IsIndeterminateProperty =
    DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(DkProgressBar),
      new PropertyMetadata(false, OnChanged));

  public DkProgressBar()
  {
    InitializeComponent();
    // The fill width depends on the track's ActualWidth, which is zero before layout, so it is
    // recomputed on every resize.
    Determinate.SizeChanged += (_, _) => Apply();
    Apply();
  }

  /// <summary>Progress, in the same units as <see cref="Maximum"/>.</summary>
  public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

  /// <summary>Full scale.</summary>
  public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

  /// <summary>When true, shows the native shimmer instead of a determinate fill.</summary>
  public bool IsIndeterminate { get => (bool)GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }

  private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
    ((DkProgressBar)d).Apply();

  /// <summary>Fill width as a 0..1 fraction of <paramref name="maximum"/>, clamped; zero when max is not positive.</summary>
  public static double Fraction(double value, double maximum) =>
    maximum > 0 && !double.IsNaN(value) ? Math.Clamp(value / maximum, 0, 1) : 0;

  private void Apply()
  {
    // Named parts are null until InitializeComponent has run; the constructor calls Apply again
    // afterwards.
    if (Bar is null)
    {
      return;
    }
    Bar.Maximum = Maximum;
    Bar.Value = Value;
    Bar.IsIndeterminate = IsIndeterminate;
    // The native bar stays in layout but invisible while determinate; only its shimmer is shown.
    Bar.Opacity = IsIndeterminate ? 1 : 0;
    Determinate.Visibility = IsIndeterminate ? Visibility.Collapsed : Visibility.Visible;
    // A 200px track at Value 30 of Maximum 100 gives a 60px fill. Value 150 clamps to 200px, and
    // NaN or Maximum 0 gives 0.
    Fill.Width = Determinate.ActualWidth * Fraction(Value, Maximum);
  }
}
