/*
 * Regenerates a password, PIN or passphrase whenever an option control changes. It picks
 * PasswordGenerator or PassphraseGenerator by the current mode, paints each character as a
 * coloured run, and rates the entropy bits. A _loading flag stops regeneration while the
 * constructor and the mode switch are setting controls, so each batch of changes regenerates once
 * at its end. Copy cancels its button click so the dialog stays open. In the non-standalone case
 * the primary button is left to close the dialog, with Password holding the last generated value.
 */
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.App.Views;

/// <summary>
/// Password generator, reachable from the establish step and standalone. Pick options, see the
/// password (coloured by character class) and its strength, then copy it or use it. The primary
/// button reads "Copy" in the standalone case, where there is no passphrase field to fill.
/// </summary>
public sealed partial class GeneratorDialog : ContentDialog
{
    /// <summary>The generated password, set when the dialog is closed.</summary>
    public string Password { get; private set; } = "";

    /// <summary>
    /// Starts true so control events raised during InitializeComponent and the initial settings
    /// return early from Regenerate; the constructor clears it and then regenerates once.
    /// </summary>
    private bool _loading = true;
    private Mode _mode;

    public GeneratorDialog(bool standalone = false)
    {
        InitializeComponent();
        RandomTab.IsChecked = true;
        SeparatorChooser.SelectedIndex = 0;
        if (standalone)
        {
            PrimaryButtonText = "Copy";
            SecondaryButtonText = "";
            CloseButtonText = "Close";
            // Because Copy cancels the click, the standalone Copy button never closes the dialog;
            // only the Close button does.
            PrimaryButtonClick += (_, args) => Copy(args);
        }
        else
        {
            SecondaryButtonClick += (_, args) => Copy(args);
        }
        _loading = false;
        Regenerate();
    }

    /// <summary>
    /// Puts the generated word on the clipboard through the vault, then keeps the dialog open.
    /// </summary>
    private void Copy(ContentDialogButtonClickEventArgs args)
    {
        args.Cancel = true;
        // Nothing is copied when the last generation failed and left Password empty.
        if (Password.Length > 0) App.Current.Vault.CopyGeneratedPassword(Password);
    }

    private PasswordGenerator.Options CurrentOptions()
    {
        // PIN mode ignores the switches and asks for digits only, taking the length from the
        // slider; the flags follow the same order as the random-mode call below.
        if (_mode == Mode.Pin) return new PasswordGenerator.Options((int)LengthSlider.Value, false, false, true, false, false);
        return new PasswordGenerator.Options((int)LengthSlider.Value,
            UpperSwitch.IsOn, LowerSwitch.IsOn, DigitsSwitch.IsOn, SymbolsSwitch.IsOn, AmbiguousSwitch.IsOn);
    }

    private PassphraseGenerator.Options CurrentPassphraseOptions()
    {
        // Falls back to separator value 0 when nothing is selected, when the item's Tag is not a
        // string, or when the tag does not parse as a PassphraseSeparator name.
        var separator = SeparatorChooser.SelectedItem is ChooserOption option
            && option.Tag is string tag
            && Enum.TryParse(tag, out PassphraseSeparator parsed) ? parsed : 0;
        return new PassphraseGenerator.Options((int)LengthSlider.Value, separator,
            CapitalizeSwitch.IsOn, AddDigitSwitch.IsOn);
    }

    /// <summary>Regenerates the word from the current options and paints it.</summary>
    private void Regenerate()
    {
        if (_loading) return;

        double bits;
        try
        {
            if (_mode == Mode.Passphrase)
            {
                var options = CurrentPassphraseOptions();
                Password = PassphraseGenerator.Generate(options);
                bits = PassphraseGenerator.Bits(options);
            }
            else
            {
                var options = CurrentOptions();
                Password = PasswordGenerator.Generate(options);
                bits = PasswordGenerator.Bits(options);
            }
            ErrorText.Visibility = Visibility.Collapsed;
            IsPrimaryButtonEnabled = IsSecondaryButtonEnabled = true;
        }
        catch (ArgumentException error)
        {
            // Options the generator rejects leave an empty password and zero bits, show the
            // exception message, and disable both buttons so an empty word cannot be copied or
            // used.
            Password = "";
            bits = 0;
            ErrorText.Text = error.Message;
            ErrorText.Visibility = Visibility.Visible;
            IsPrimaryButtonEnabled = IsSecondaryButtonEnabled = false;
        }

        // Paint runs on both paths, so the specimen and the pill always match the current
        // Password.
        Paint(bits);
    }

    /// <summary>
    /// Draws the word coloured by character class: dark letters, pine digits, pine-leaf symbols.
    /// </summary>
    private void Paint(double bits)
    {
        Specimen.Blocks.Clear();
        var paragraph = new Paragraph();
        var letters = AppThemePalette.Brush("FirInkBrush");
        var digits = AppThemePalette.Brush("PineBrush");
        var symbols = AppThemePalette.Brush("PineLeafBrush");
        foreach (var c in Password)
        {
            var run = new Run { Text = c.ToString() };
            // Digits are tested before letters; any character that is neither a digit nor a
            // letter, including whitespace, gets the symbol colour.
            if (char.IsDigit(c))
            {
                run.Foreground = digits;
                run.FontWeight = FontWeights.SemiBold;
            }
            else if (char.IsLetter(c))
            {
                run.Foreground = letters;
            }
            else
            {
                run.Foreground = symbols;
                run.FontWeight = FontWeights.SemiBold;
            }
            paragraph.Inlines.Add(run);
        }
        Specimen.Blocks.Add(paragraph);

        // Rounding happens before the thresholds: 79.6 bits becomes 80 and reads Strong, while
        // 59.4 becomes 59 and reads Weak.
        var entropy = (int)Math.Round(bits);
        var (kind, verdict) = entropy >= 80 ? (PillKind.Ok, "Strong")
            : entropy >= 60 ? (PillKind.Warn, "Fair")
            : (PillKind.Weak, "Weak");
        StrengthPill.Kind = kind;
        // An empty password shows "No characters" but keeps the Weak kind, because bits is 0.
        StrengthPill.Text = Password.Length == 0 ? "No characters" : $"{verdict} · {entropy} bits";
    }

    /// <summary>
    /// Mode selector: one word of random characters, a PIN of digits, or a passphrase of words.
    /// </summary>
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tab || tab.Tag is not string tag) return;
        _mode = tag switch
        {
            "pin" => Mode.Pin,
            "passphrase" => Mode.Passphrase,
            _ => Mode.Random
        };
        // All three tabs are set explicitly, so clicking an already-checked tab cannot leave it
        // unchecked; the tabs act like radio buttons.
        RandomTab.IsChecked = _mode == Mode.Random;
        PinTab.IsChecked = _mode == Mode.Pin;
        PassphraseTab.IsChecked = _mode == Mode.Passphrase;
        ToggleRows.Visibility = _mode == Mode.Random ? Visibility.Visible : Visibility.Collapsed;
        PassphraseRows.Visibility = _mode == Mode.Passphrase ? Visibility.Visible : Visibility.Collapsed;

        var (min, max, value, label) = _mode switch
        {
            Mode.Pin => (4, 12, 6, "Length"),
            Mode.Passphrase => (3, 12, 6, "Words"),
            _ => (8, 64, 20, "Length")
        };
        // Setting Minimum, Maximum and Value can fire Length_Changed, and the flag makes those
        // calls skip regeneration. Changing the range may also coerce the value, for example from
        // 6 up to the random minimum of 8.
        _loading = true;
        LengthSlider.Minimum = min;
        LengthSlider.Maximum = max;
        LengthSlider.Value = value;
        LengthLabel.Text = label;
        AutomationProperties.SetName(LengthSlider, label);
        // Set here because Length_Changed does not fire when the value stays the same, for example
        // when going from PIN 6 to Passphrase 6.
        LengthText.Text = ((int)LengthSlider.Value).ToString();
        _loading = false;
        Regenerate();
    }

    private void Length_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        // ValueChanged can fire during InitializeComponent, before LengthText has been created.
        if (LengthText == null) return;
        LengthText.Text = ((int)LengthSlider.Value).ToString();
        Regenerate();
    }

    private void Option_Changed(object sender, RoutedEventArgs e) => Regenerate();

    private void Separator_Changed(object sender, SelectionChangedEventArgs e) => Regenerate();

    private void Regenerate_Click(object sender, RoutedEventArgs e) => Regenerate();

    private enum Mode
    {
        Random,
        Pin,
        Passphrase
    }
}
