/*
 * Implements the core dialog-service interface with WPF windows and the Win32 file and folder
 * dialogs. Message boxes, the about window and progress scopes are owned by the active or main
 * window. BeginProgress returns a disposable scope that blocks the owner while a long operation
 * runs. The caller reports progress through it and checks its cancellation token. The progress
 * window appears only once the operation has run past a short delay.
 */
using System.Threading;
using System.Windows.Threading;
using BrinoLin.Core.Services;
using BrinoLin.WPF.Windows;
using Microsoft.Win32;

namespace BrinoLin.WPF.Services;

public class DialogService : IDialogService
{
    public void Info(string message)
    {
        MessageBoxWindow.ShowInfo(WindowChromeHelper.GetActiveOrMainWindow(), message);
    }

    public bool OpenFileDialog(out string file, string? filter = null, string? initialDirectory = null)
    {
        var dlg = new OpenFileDialog();
        if (filter != null) dlg.Filter = filter;
        if (initialDirectory != null) dlg.InitialDirectory = initialDirectory;
        bool? ok = dlg.ShowDialog();
        file = dlg.FileName;
        // ShowDialog returns null or false when the dialog is closed without confirming, and both
        // map to false.
        return ok.GetValueOrDefault();
    }

    public bool CreateFileDialog(out string file, string? filter = null, string? defaultExt = null,
                        string? initialDirectory = null, string? suggestedFileName = null)
    {
        var dlg = new SaveFileDialog();
        if (filter != null) dlg.Filter = filter;
        if (defaultExt != null) dlg.DefaultExt = defaultExt;
        if (initialDirectory != null) dlg.InitialDirectory = initialDirectory;
        if (suggestedFileName != null) dlg.FileName = suggestedFileName;
        bool? ok = dlg.ShowDialog();
        file = dlg.FileName;
        return ok.GetValueOrDefault();
    }

    public bool CreateFolderDialog(out string folder, string? title = null, string? initialDirectory = null)
    {
        var dlg = new OpenFolderDialog();
        if (title != null) dlg.Title = title;
        if (initialDirectory != null) dlg.InitialDirectory = initialDirectory;
        var ok = dlg.ShowDialog();
        folder = dlg.FolderName;
        // Only an explicit true counts as success.
        return ok is true;
    }

    public IProgressScope BeginProgress(string? title, string progressFormat, int total)
        => new ProgressScope(WindowChromeHelper.GetActiveOrMainWindow(), title, progressFormat, total);

    private sealed class ProgressScope : IProgressScope
    {
        /// <summary>
        /// Operations that finish within this time show only the wait cursor and never open a
        /// progress window.
        /// </summary>
        private static readonly TimeSpan ShowDelay = TimeSpan.FromSeconds(2);

        private readonly System.Windows.Window owner;
        private readonly string? title;
        private readonly string progressFormat;
        private readonly int total;
        private ProgressWindow? window;
        private readonly CancellationTokenSource cts = new();
        private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Captured at construction, before the wait cursor is set, so that Dispose and the delayed
        /// window can put back whatever cursor was active.
        /// </summary>
        private readonly System.Windows.Input.Cursor? previousCursor = System.Windows.Input.Mouse.OverrideCursor;

        public ProgressScope(System.Windows.Window owner, string? title, string progressFormat, int total)
        {
            this.owner = owner;
            this.title = title;
            this.progressFormat = progressFormat;
            this.total = total;
            // Disabling the owner blocks user input for the whole scope. Dispose re-enables it, so
            // the scope must always be disposed.
            owner.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        }

        public CancellationToken CancellationToken => cts.Token;

        public async Task ReportAsync(int current)
        {
            var message = string.Format(progressFormat, current, total);
            // The window is created lazily on the first report after the delay. If no report
            // arrives, no window ever shows.
            if (window == null && stopwatch.Elapsed >= ShowDelay)
            {
                // Clicking cancel in the window calls cts.Cancel, which the caller sees through
                // CancellationToken.
                window = new ProgressWindow(owner, title, total, cts.Cancel);
                window.Show();
                // Once the progress window is visible, the wait cursor is dropped so the cancel
                // button can be used normally.
                System.Windows.Input.Mouse.OverrideCursor = previousCursor;
            }
            // The bar gets current minus one while the message uses current itself. For example, a
            // report of 3 with a total of 10 passes 2 to SetProgress and formats the message with
            // 3 and 10.
            window?.SetProgress(current - 1, message);
            // Yielding at background priority lets the dispatcher render and handle input, such as
            // the cancel click, between reports on the UI thread.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        /// <summary>
        /// Closes the window first, then re-enables and reactivates the owner so focus returns to
        /// it, and restores the cursor.
        /// </summary>
        public void Dispose()
        {
            window?.CloseFromOwner();
            owner.IsEnabled = true;
            owner.Activate();
            System.Windows.Input.Mouse.OverrideCursor = previousCursor;
            cts.Dispose();
        }
    }

    public bool YesNoDialog(string title, string message)
        => MessageBoxWindow.ShowYesNo(WindowChromeHelper.GetActiveOrMainWindow(), title, message);

    public bool? YesNoCancelDialog(string title, string message,
        string yesLabel, string noLabel, string cancelLabel)
        => MessageBoxWindow.ShowYesNoCancel(WindowChromeHelper.GetActiveOrMainWindow(), title, message, yesLabel, noLabel, cancelLabel);

    public void About()
    {
        AboutWindow.Show(WindowChromeHelper.GetActiveOrMainWindow());
    }
}
