using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveLia.Crypto;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MelveLia.App.Views;

/// <summary>
/// Brings logins from another password manager into the vault: a KeePass .kdbx, Bitwarden or 1Password data, or a
/// browser/CSV export. A .kdbx, and the other formats that may be password-protected, are opened by a separate
/// importer process; plain exports are read here. What is read is kept in memory and not written back out.
/// </summary>
public sealed partial class ImportPage : Page
{
    private CancellationTokenSource? _kdbxImport;
    private TaskCompletionSource<KdbxUnlock?>? _unlockAnswer;
    private string? _keyFile;

    private bool _running;

    private readonly record struct PickedFile(string Path, string Name);

    private sealed record KdbxUnlock(string Password, string? KeyFilePath);

    private static readonly string[] HostExtensions = { ".kdbx", ".1pux", ".json", ".zip" };
    private static readonly string[] ExportExtensions = { ".csv", ".xml", ".tsv", ".txt", ".1pux", ".json", ".zip" };

    private readonly SecretPeek _unlockPasswordPeek;
    private readonly PasswordWriteGuard _unlockPasswordGuard;

    public ImportPage()
    {
        InitializeComponent();
        _unlockPasswordPeek = new SecretPeek(UnlockPasswordBox, UnlockPasswordPeekShield, UnlockPasswordPeekText, null);
        _unlockPasswordPeek.HoldWith(UnlockPasswordPeekButton);
        _unlockPasswordGuard = new PasswordWriteGuard(UnlockPasswordBox);
        _unlockPasswordGuard.Detected += (_, _) =>
        {
            UnlockWrongText.Text = "Another program on this PC changed this box, so it was emptied. Type it again.";
            UnlockWrongText.Visibility = Visibility.Visible;
        };
    }

    private VaultController Vault => App.Current.Vault;

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppThemePalette.ApplyTo(this);
        Vault.StateChanged += OnVaultStateChanged;
        // An export this build cannot read must say so before anyone picks a file, not after.
        ShowSource(KdbxBridge.Problem());
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        Vault.StateChanged -= OnVaultStateChanged;
        // Do not strand a task awaiting an unlock answer, and do not let an import started from here keep going once
        // nobody is allowed to stop it.
        _kdbxImport?.Cancel();
        // A null answer reads as Cancel: the loop clears progress, reports the file as not opened
        // and returns. TrySetResult does nothing if the answer was already given.
        _unlockAnswer?.TrySetResult(null);
        base.OnNavigatedFrom(e);
    }

    private void OnVaultStateChanged(object? sender, EventArgs e)
    {
        // StateChanged may be raised off the UI thread, and the cards may only be touched on it.
        if (DispatcherQueue.HasThreadAccess) BindProgress();
        else DispatcherQueue.TryEnqueue(BindProgress);
    }

    private void ShowSource(string? problem)
    {
        SourceStatusText.Text = problem ?? "";
        SourceStatusText.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        Show(SourceCard);
    }

    private async void PickDatabase_Click(object sender, RoutedEventArgs e)
    {
        var declined = KdbxBridge.Problem();
        if (declined != null) { ShowSource(declined); return; }

        var file = await PickAsync(".kdbx");
        if (file is null) return;
        await RunAsync(() => ImportThroughHostAsync(file.Value.Path, file.Value.Name));
    }

    private async void PickExport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickAsync(ExportExtensions);
        if (file is null) return;
        await RunAsync(() => ImportExportFileAsync(file.Value.Path, file.Value.Name));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Vault.CloseImport();

    private void Again_Click(object sender, RoutedEventArgs e)
    {
        // Leaving Done is the same as dismissing the banner about it: the stats and any "could not delete" warning go
        // with it, so a person who saw the warning and went back to import another file is not shown the same
        // warning attached to the next result.
        Vault.ClearImportProgress();
        // With no message, the status line on the source card is collapsed.
        ShowSource(null);
    }

    private async Task RunAsync(Func<Task> work)
    {
        // Two imports at once must not overlap.
        if (_running) return;
        _running = true;
        try { await work(); }
        finally { _running = false; }
    }

    private async Task<PickedFile?> PickAsync(params string[] extensions)
    {
        try
        {
            // A brand new picker per call, so the extensions of one import cannot leak into the next attempt and the
            // import picker is not reused for choosing a key file.
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
            var handle = App.Current.MainWindowHandle();
            // A desktop app's picker needs an owner window. With no handle it is left
            // uninitialised, and any failure lands in the catch below.
            if (handle != nint.Zero) InitializeWithWindow.Initialize(picker, handle);

            var file = await picker.PickSingleFileAsync();
            // Null when the person closes the picker without choosing.
            return file is null ? null : new PickedFile(file.Path, file.Name);
        }
        catch (Exception ex) { ShowSource($"Could not open that file: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Opens a database or a possibly protected export through the separate importer process, asking for the
    /// password again whenever it turns out to be wrong.
    /// </summary>
    private async Task ImportThroughHostAsync(string path, string name)
    {
        // A .kdbx always asks for its master password first; any other file is tried without one and only asks
        // if the importer says the password is missing or wrong.
        bool database = name.EndsWith(".kdbx", StringComparison.OrdinalIgnoreCase);
        // The first try of a non-database file uses no password. The importer reports bad
        // credentials if one is needed.
        string password = "";
        // Reset per import, so a key file picked for one database is not offered for the next.
        _keyFile = null;
        bool wrong = false, asked = false;

        ImportReport report;
        for (; ; )
        {
            if (database || wrong)
            {
                // Passes asked, not wrong. A non-database file that failed with no password at all
                // is asked for one without being told it was wrong. The warning shows only after a
                // typed password failed.
                var answer = await AskToOpenAsync(name, asked, database);
                if (answer is null) { Vault.ClearImportProgress(); ShowSource($"Import cancelled. {name} was not opened."); return; }
                asked = true;
                password = answer.Password;
                _keyFile = answer.KeyFilePath;
            }

            // Set on every attempt, because AskToOpenAsync clears the import progress before each
            // prompt.
            Vault.BeginImportReading(name);
            try
            {
                report = await KdbxBridge.ImportAsync(new KdbxOpenRequest(path, password, _keyFile), KdbxCancellation().Token);
            }
            // Wrong password or key file: ask again, saying why.
            catch (KdbxHostException ex) when (ex.IsBadCredentials) { wrong = true; continue; }
            catch (KdbxHostException ex) { Fail($"Could not open {name}: {ex.Message}"); return; }
            catch (ImportFormatException ex) { Fail(ex.Message); return; }
            catch (OperationCanceledException) { Fail($"Import cancelled. {name} was not imported."); return; }
            catch (Exception ex) { Fail($"Could not open {name}: {ex.Message}"); return; }
            break;
        }

        // An export read through the importer may be deleted afterwards like any other export; a database is not.
        await FinishAsync(report, name, KdbxHostImport.IsExport(report.SourceFormat) ? path : null, !KdbxHostImport.IsExport(report.SourceFormat));
    }

    /// <summary>
    /// A CSV or other export. Formats that may be password-protected go through the importer process; the rest are
    /// read here, off the UI thread.
    /// </summary>
    private async Task ImportExportFileAsync(string path, string name)
    {
        // .1pux, .json and .zip are in both lists, so those picked as an export go through the
        // importer and may be asked for a password. Only the rest are read here.
        if (Array.Exists(HostExtensions, extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
        {
            await ImportThroughHostAsync(path, name);
            return;
        }

        Vault.BeginImportReading(name);
        ImportReport report;
        // Parsing runs on the thread pool. Its exceptions come back through the await to the
        // catches below.
        try { report = await Task.Run(() => ReadExport(path, name)); }
        catch (ImportFormatException ex) { Fail(ex.Message); return; }
        catch (Exception ex) { Fail($"Could not read {name}: {ex.Message}"); return; }

        await FinishAsync(report, name, path, fromDatabase: false);
    }

    private static ImportReport ReadExport(string path, string name)
    {
        var bytes = File.ReadAllBytes(path);
        // The raw file bytes are zeroed whether decoding and parsing succeed or throw.
        try { return VaultImport.Parse(VaultImport.Decode(bytes), name); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Shows the unlock card and waits for the password (and key file) or Cancel. Leaving the page answers with
    /// nothing, so no import is left waiting on a box nobody is going to fill in.
    /// </summary>
    private async Task<KdbxUnlock?> AskToOpenAsync(string name, bool wrong, bool database)
    {
        // With progress cleared, BindProgress returns early on a state change, so the working card
        // cannot be painted over this unlock card.
        Vault.ClearImportProgress();
        UnlockTitleText.Text = $"Open {name}";
        UnlockPasswordLabel.Text = database ? "MASTER PASSWORD" : "EXPORT PASSWORD";
        var what = database ? "Master password" : "Export password";
        // The shield is the control that changes behaviour, so it carries the name, and a screen reader reads the
        // same sentence a sighted person gets from the button's tooltip.
        AutomationProperties.SetName(UnlockPasswordPeekShield, $"{what}, shown in the clear");
        AutomationProperties.SetName(UnlockPasswordPeekButton, $"Show {what.ToLowerInvariant()} while held");
        ToolTipService.SetToolTip(UnlockPasswordPeekButton, $"Hold to show the {what.ToLowerInvariant()}");
        UnlockWrongText.Text = database
            ? "That did not open it. The master password is the one that unlocks the database in KeePass, not your MelveLia login."
            : "That did not open it. It is the password set when the export was made, not your MelveLia login.";
        UnlockWrongText.Visibility = wrong ? Visibility.Visible : Visibility.Collapsed;
        UnlockBlurbText.Text = $"{name} is opened by a separate importer process that never touches this vault. "
            + "Your password goes to it on a pipe, never on a command line. The file itself is not changed and nothing from it is written to disk.";
        KeyFilePanel.Visibility = database ? Visibility.Visible : Visibility.Collapsed;
        KeyFileText.Text = KeyFileLabel(_keyFile);
        // Emptied first, so a password from the previous attempt is never shown prefilled.
        _unlockPasswordGuard.SetPassword("");
        Show(UnlockCard);
        // Focus can fail before the card has been laid out, so it is tried once more from the
        // dispatcher queue.
        if (!UnlockPasswordBox.Focus(FocusState.Programmatic))
            DispatcherQueue.TryEnqueue(() => UnlockPasswordBox.Focus(FocusState.Programmatic));

        // Continuations run asynchronously, so the awaiting import does not resume inside
        // TrySetResult. Otherwise it would run inside a click handler or OnNavigatedFrom before
        // that method had finished.
        _unlockAnswer = new TaskCompletionSource<KdbxUnlock?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return await _unlockAnswer.Task;
    }

    private void Open_Click(object sender, RoutedEventArgs e) => AnswerUnlock(new KdbxUnlock(UnlockPasswordBox.Password, _keyFile));

    private void CancelUnlock_Click(object sender, RoutedEventArgs e) => AnswerUnlock(null);

    private void UnlockPassword_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        AnswerUnlock(new KdbxUnlock(UnlockPasswordBox.Password, _keyFile));
    }

    private void AnswerUnlock(KdbxUnlock? answer)
    {
        // The field is taken and cleared before the answer is set, so a second click or Enter
        // finds nothing and cannot answer twice. The password already sits in the answer, so the
        // box is emptied before the import resumes.
        var source = _unlockAnswer;
        _unlockAnswer = null;
        _unlockPasswordGuard.SetPassword("");
        source?.TrySetResult(answer);
    }

    private async void PickKeyFile_Click(object sender, RoutedEventArgs e)
    {
        // Any file can be a key file, so the picker does not filter by type.
        var file = await PickAsync("*");
        _keyFile = file?.Path;
        KeyFileText.Text = KeyFileLabel(_keyFile);
    }

    /// <summary>What the key file line on the unlock card says.</summary>
    private static string KeyFileLabel(string? keyFile) =>
        keyFile is { Length: > 0 }
            ? $"Key file: {Path.GetFileName(keyFile)}"
            : "No key file. Most databases do not have one; pick one only if this database needs it.";

    /// <summary>A new one per attempt, so retrying does not find the old one cancelled.</summary>
    private CancellationTokenSource KdbxCancellation()
    {
        // The old source is cancelled before it is disposed, so anything still holding its token
        // sees the cancellation rather than a disposed source.
        _kdbxImport?.Cancel();
        _kdbxImport?.Dispose();
        return _kdbxImport = new CancellationTokenSource();
    }

    /// <summary>Paints the working card from the vault's current import progress.</summary>
    private void BindProgress()
    {
        // With no import in progress the current card is left as it is.
        if (Vault.ImportState is not { } progress) return;

        WorkingHeadlineText.Text = progress.Headline;
        WorkingBar.IsIndeterminate = !progress.IsDeterminate;
        WorkingBar.Value = progress.Fraction;
        WorkingStatusText.Text = progress.Status;
        WorkingStepsText.Text = StepLine(progress.Phase);
        StopSyncButton.Visibility = Vault.CanCancelImport ? Visibility.Visible : Visibility.Collapsed;
        Show(WorkingCard);
    }

    private string StepLine(ImportPhase phase)
    {
        // Without sync there are two steps rather than three.
        int step = phase switch
        {
            ImportPhase.Reading => 1,
            ImportPhase.Saving => 2,
            _ => 3,
        };
        if (!Vault.CanSyncNow)
            return $"Step {Math.Min(step, 2)} of 2: read the file, then seal it into your vault.";
        return $"Step {step} of 3: read the file, seal it into your vault, then sync to your MelveLia account.";
    }

    private void StopSync_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so Stop is sent only once. FinishImportAsync re-enables it for the next import.
        StopSyncButton.IsEnabled = false;
        Vault.CancelImportPush();
    }

    private async Task FinishAsync(ImportReport report, string name, string? exportPath, bool fromDatabase)
    {
        try
        {
            await FinishImportAsync(report, name, exportPath, fromDatabase);
        }
        finally
        {
            // The decoded attachments are plaintext, so they are wiped however the import ends.
            VaultImport.WipeFiles(report.Entries);
        }
    }

    private async Task FinishImportAsync(ImportReport report, string name, string? exportPath, bool fromDatabase)
    {
        // The working card is cleared before the confirm dialog opens, so it does not stay up
        // behind the dialog.
        Vault.ClearImportProgress();
        ShowSource(null);
        if (report.Entries.Count == 0)
        {
            // An empty file never reaches the dialog, and FinishAsync still wipes whatever was
            // decoded.
            Fail($"Read {name} as {report.Format}, but there were no logins in it.");
            return;
        }
        (ContentDialogResult result, bool replace) = await ConfirmAsync(report, name);
        if (result != ContentDialogResult.Primary)
        {
            Fail("Import cancelled. Nothing was added to your vault.");
            return;
        }

        // Re-arm Stop, which an earlier import may have disabled.
        StopSyncButton.IsEnabled = true;
        var outcome = await Vault.ImportLoginsAsync(VaultImport.ToBatch(report.Entries) with
        { MaskedUnknown = report.MaskedUnknown }, replace);
        if (outcome is null)
        {
            // Covers both the cryptography refusing (its own words in VaultController.Error) and a vault that will
            // not save.
            ShowSource(Vault.Error ?? "That import did not happen.");
            return;
        }

        ShowDone(outcome, name, exportPath, fromDatabase, report);
    }

    private void ShowDone(ImportOutcome outcome, string name, string? exportPath, bool fromDatabase, ImportReport report)
    {
        var entries = report.Entries;
        int fileCount = report.FilesInExport;

        // The result explains itself, so an older notice is cleared.
        Vault.ClearNotice();
        DoneTitleText.Text = $"{Count(outcome.Added)} {VaultImport.Noun(entries, outcome.Added)} imported";
        DoneSubtitleText.Text = $"From {name}." + (exportPath == null ? "" : DeleteExportIfAsked(exportPath, fileCount, report.Shortened));

        // Repeats found while reading the file and repeats found while importing are counted
        // together.
        IReadOnlyList<string> repeated = [.. report.Repeated, .. outcome.Repeated];
        var skipped = ImportLimits.SkippedLines(repeated, outcome.AlreadyHere, outcome.CompletedWithFiles)
            .Concat(ImportLimits.FileLines(outcome.Files, report.FilesOnPasskeys, report.FilesOnItems)).ToList();
        if (skipped.Count > 0) DoneSubtitleText.Text += "\n" + string.Join("\n", skipped);

        DoneStats.Children.Clear();
        DoneStats.Children.Add(Stat(Count(outcome.Added), "added"));
        if (outcome.Binned > 0)
            DoneStats.Children.Add(Stat(Count(outcome.Binned), "replaced, now in the recycle bin"));
        if (repeated.Count > 0)
            DoneStats.Children.Add(Stat(Count(repeated.Count), "repeated in the file"));
        if (outcome.AlreadyHere.Count > 0)
            DoneStats.Children.Add(Stat(Count(outcome.AlreadyHere.Count), "already in your vault"));
        if (outcome.Restored > 0)
            DoneStats.Children.Add(Stat(Count(outcome.Restored), "taken back out of the recycle bin"));
        if (outcome.Passkeys > 0)
            DoneStats.Children.Add(Stat(Count(outcome.Passkeys), (outcome.Passkeys == 1 ? "passkey" : "passkeys") + ", kept but not listed on Windows"));
        // These two count the whole vault after the import, not only the new logins.
        DoneStats.Children.Add(Stat(Count(Vault.Health.Weak), "weak in this vault"));
        DoneStats.Children.Add(Stat(Count(Vault.Health.Reused), "reused in this vault"));

        DoneSecurityText.Text = fromDatabase
            ? "Your database was read while it was still encrypted, by a process that never held this vault's key, and it is exactly as it was. No copy of your passwords was written to this disk in the clear (a CSV export would have been exactly that)."
            : "Those logins are now sealed in the encrypted store on this PC. The file you imported is plaintext, and stays that way until it is gone.";
        DoneSecurityMetaText.Text = Vault.CanSyncNow
            ? "The file itself was never uploaded. The logins are now in your MelveLia account as ciphertext the server cannot decrypt."
            : Vault.SyncNotIncluded
            ? "Nothing was uploaded: this MelveLia account does not include sync, so this PC holds the only copy of these logins."
            : "Nothing was uploaded. This vault is not connected to a MelveLia account.";
        Show(DoneCard);
    }

    private static Border Stat(string value, string label) => new()
    {
        MinWidth = 132,
        Padding = new Thickness(14, 12, 14, 12),
        CornerRadius = new CornerRadius(10),
        Background = AppThemePalette.Brush("CardRaisedBrush"),
        BorderBrush = AppThemePalette.Brush("HairlineBrush"),
        BorderThickness = new Thickness(1),
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = AppThemePalette.Brush("FirInkBrush") },
                new TextBlock { Text = label, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = AppThemePalette.Brush("TextTertiaryBrush") },
            },
        },
    };

    /// <summary>What an import asks once it has read the file and before a row of it lands, with the Replace choice
    /// that destroys everything already in the vault kept off by default.</summary>
    private async Task<(ContentDialogResult Result, bool Replace)> ConfirmAsync(ImportReport report, string fileName)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = VaultImport.Describe(report),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(new TextBlock
        {
            Text = $"From {fileName}",
            TextWrapping = TextWrapping.Wrap,
        });
        // Up to five labels: the title, else the website's host, else "(untitled)". With 8 entries
        // this shows five names and ", and 3 more".
        string preview = string.Join(", ", report.Entries.Take(5).Select(entry =>
            entry.Title.Length > 0 ? entry.Title : VaultImport.HostOf(entry.Url) is { Length: > 0 } host ? host : "(untitled)"));
        if (report.Entries.Count > 5) preview += $", and {report.Entries.Count - 5} more";
        body.Children.Add(new TextBlock { Text = preview, TextWrapping = TextWrapping.Wrap });
        foreach (var warning in report.Warnings)
            body.Children.Add(new TextBlock
            {
                Text = warning,
                TextWrapping = TextWrapping.Wrap,
                Foreground = AppThemePalette.Brush(ImportLimits.IsNotice(report, warning) ? "TextSecondaryBrush" : "DangerBrush"),
            });

        var skipNote = new TextBlock
        {
            Text = $"{(report.Entries.All(e => e.IsLogin) ? "Logins" : "Items")} already in this vault are skipped, so importing the same file twice is safe.",
            TextWrapping = TextWrapping.Wrap,
        };
        body.Children.Add(skipNote);

        var dlg = AppThemePalette.Themed(new ContentDialog
        {
            Title = ImportTitle(report),
            Content = body,
            PrimaryButtonText = ImportButtonText(report, replace: false),
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        }, XamlRoot);

        int here = Vault.Items.Count;
        // Hidden when the vault is empty, since there is nothing to replace. The count is taken
        // once, when the dialog opens.
        var replaceBox = new CheckBox
        {
            Content = "Replace everything in this vault with this file",
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = here > 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        var replaceNote = new TextBlock
        {
            Text = ReplaceWarning(here),
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppThemePalette.Brush("DangerBrush"),
            Visibility = Visibility.Collapsed,
        };
        void ReplaceChanged(object sender, RoutedEventArgs e)
        {
            bool replacing = replaceBox.IsChecked == true;
            replaceNote.Visibility = replacing ? Visibility.Visible : Visibility.Collapsed;
            skipNote.Visibility = replacing ? Visibility.Collapsed : Visibility.Visible;
            dlg.Title = replacing ? "Replace your vault with this file?" : ImportTitle(report);
            dlg.PrimaryButtonText = ImportButtonText(report, replacing);
            // While replacing, Enter lands on Cancel rather than on the button that empties the
            // vault.
            dlg.DefaultButton = replacing ? ContentDialogButton.Close : ContentDialogButton.Primary;
        }
        replaceBox.Checked += ReplaceChanged;
        replaceBox.Unchecked += ReplaceChanged;
        body.Children.Add(replaceBox);
        body.Children.Add(replaceNote);

        var result = await dlg.ShowAsync();
        // Replace is true only when the import is confirmed with the box ticked. Ticking it and
        // then cancelling replaces nothing.
        return (result, result == ContentDialogResult.Primary && replaceBox.IsChecked == true);
    }

    private static string ImportTitle(ImportReport report) =>
        $"Import these {VaultImport.Noun(report.Entries, report.Entries.Count)}?";

    // The button says how many logins, whichever box is ticked, and the word changes with it.
    private static string ImportButtonText(ImportReport report, bool replace) =>
        (replace ? "Replace with " : "Import ") + report.Entries.Count;

    private string ReplaceWarning(int here) => ImportLimits.ReplaceWarning(here, Vault.Items.Any(entry => entry.IsLogin && Vault.FileRows(entry).Count > 0));

    /// <summary>
    /// Deletes the export if the box was ticked, and returns the words that say what became of it.
    /// </summary>
    private string? DeleteExportIfAsked(string path, int attachments, int shortened)
    {
        if (DeleteAfterImportBox.IsChecked != true)
            return " That export is still on this PC, holding its own copy of every password in it.";

        // A non-null reason keeps the file, and that reason is the text shown.
        var keptBecause = ExportDeletion.KeptBecause(attachments, shortened);
        if (keptBecause != null) return keptBecause;

        // Starts false, so a failure before or during the overwrite reports the file as not
        // scrambled.
        bool scrambled = false;
        // TryOverwrite returns false on I/O errors rather than throwing, so the delete is still
        // tried after a failed overwrite.
        try { scrambled = TryOverwrite(path); File.Delete(path); return ExportDeletion.Deleted(scrambled); }
        catch (Exception ex) { return ExportDeletion.Failed(scrambled, ex.Message); }
    }

    /// <summary>
    /// One overwrite of the whole file with zeros before it is deleted, keeping its length. Best effort; this is not
    /// secure deletion.
    /// </summary>
    private static bool TryOverwrite(string path)
    {
        try
        {
            long length = new FileInfo(path).Length;
            // No sharing while it is overwritten, so no other handle writes to the file at the
            // same time.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
            byte[] chunk = new byte[65536];
            // Writes up to the old length only, so the file keeps its size. A 150,000-byte file
            // gets 65,536, 65,536 and 18,928 bytes; an empty file gets none.
            for (long written = 0; written < length; written += chunk.Length)
                stream.Write(chunk, 0, (int)Math.Min(chunk.Length, length - written));
            // Flush(true) asks the OS to write its cache through to the disk, not just to empty
            // the stream's buffer.
            stream.Flush(true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { return false; }
    }

    private void Fail(string message)
    {
        Vault.ClearImportProgress();
        ShowSource(message);
    }

    private void Show(UIElement card)
    {
        // Explicit on every card, so coming back from the working card never leaves a finished one behind it.
        SourceCard.Visibility = ReferenceEquals(SourceCard, card) ? Visibility.Visible : Visibility.Collapsed;
        UnlockCard.Visibility = ReferenceEquals(UnlockCard, card) ? Visibility.Visible : Visibility.Collapsed;
        WorkingCard.Visibility = ReferenceEquals(WorkingCard, card) ? Visibility.Visible : Visibility.Collapsed;
        DoneCard.Visibility = ReferenceEquals(DoneCard, card) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Invariant grouping: 1234 shows as "1,234" whatever the PC's locale.
    /// </summary>
    private static string Count(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
