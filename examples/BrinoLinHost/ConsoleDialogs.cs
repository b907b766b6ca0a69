/*
 * Implements the dialog service on the console. Every question goes through Ask, which prints a
 * prompt and reads one trimmed line; an empty line or end of input means cancel. Progress is
 * printed as one line per report and can never be cancelled.
 */
using BrinoLin.Core.Services;

namespace BrinoLin.Host;

/// <summary>
/// The dialogs on the console: messages are printed, file and folder choices and questions are
/// answered on the next input line (an empty line cancels).
/// </summary>
public class ConsoleDialogs : IDialogService
{
    public void Info(string message) => Console.WriteLine("[Info] " + message);

    public bool OpenFileDialog(out string file, string? filter = null, string? initialDirectory = null) =>
        Ask($"Datei öffnen ({filter}, in {initialDirectory})", out file);

    public bool CreateFileDialog(out string file, string? filter = null, string? defaultExt = null,
        string? initialDirectory = null, string? suggestedFileName = null) =>
        Ask($"Datei speichern ({filter}, in {initialDirectory}, Vorschlag {suggestedFileName})", out file);

    public bool CreateFolderDialog(out string folder, string? title = null, string? initialDirectory = null) =>
        Ask($"{title} Ordner (in {initialDirectory})", out folder);

    public IProgressScope BeginProgress(string title, string progressFormat, int total) => new Progress(progressFormat, total);

    /// <summary>
    /// Only "j" or "y" counts as yes, and the check is case-sensitive, so "J" or "n" returns false.
    /// </summary>
    public bool YesNoDialog(string title, string message) => Ask($"{title}: {message} [j/n]", out var answer) && answer is "j" or "y";

    /// <summary>
    /// An empty answer gives null, meaning cancel. Any other non-empty text that is not "j" or "y"
    /// counts as no.
    /// </summary>
    public bool? YesNoCancelDialog(string title, string message, string yesLabel, string noLabel, string cancelLabel) =>
        Ask($"{title}: {message} [j = {yesLabel}, n = {noLabel}, leer = {cancelLabel}]", out var answer) ? answer is "j" or "y" : null;

    public void About() => Console.WriteLine("[Info] BrinoLin");

    private static bool Ask(string question, out string answer)
    {
        Console.Write("[Frage] " + question + ": ");
        // When input has ended, ReadLine returns null and the answer becomes empty, so the dialog
        // counts as cancelled.
        answer = Console.ReadLine()?.Trim() ?? "";
        return answer.Length > 0;
    }

    private sealed class Progress(string format, int total) : IProgressScope
    {
        /// <summary>
        /// Returning CancellationToken.None means callers never see a cancellation from this scope.
        /// </summary>
        public CancellationToken CancellationToken => CancellationToken.None;

        public Task ReportAsync(int current)
        {
            // The format gets the current count as {0} and the total as {1}: "{0} von {1}" with 3
            // of 10 prints "3 von 10".
            Console.WriteLine("[Fortschritt] " + string.Format(format, current, total));
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }
}
