using System;
using System.Diagnostics.CodeAnalysis;

namespace BrinoLin.Core.Services
{
    /// <summary>
    /// Zeigt Meldungen, Datei- und Ordnerdialoge, Abfragen und Fortschritt an.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public interface IDialogService
    {
        void Info(string message);
        /// <summary>
        /// Liefert true, wenn eine Datei gewählt wurde; nur dann ist file verwendbar.
        /// </summary>
        bool OpenFileDialog(out string file, string? filter = null, string? initialDirectory = null);
        /// <summary>Fragt einen Zielpfad zum Speichern ab.</summary>
        bool CreateFileDialog(out string file,
                              string? filter = null,
                              string? defaultExt = null,
                              string? initialDirectory = null,
                              string? suggestedFileName = null);
        /// <summary>
        /// Wie die Dateidialoge: nur bei true enthält folder einen gewählten Ordner.
        /// </summary>
        bool CreateFolderDialog(out string folder,
                                string? title = null,
                                string? initialDirectory = null);
        /// <summary>
        /// Zeigt einen Fortschrittsdialog. Der Aufrufer muss den Bereich in
        /// jedem Fall freigeben.
        /// </summary>
        IProgressScope BeginProgress(string title, string progressFormat, int total);
        /// <summary>
        /// Liefert true für Ja, false für Nein; eine dritte Antwort gibt es hier nicht, dafür dient
        /// YesNoCancelDialog.
        /// </summary>
        bool YesNoDialog(string title, string message);
        /// <summary>Fragt mit Ja, Nein oder Abbrechen. Ein <c>null</c> bedeutet Abbrechen.</summary>
        bool? YesNoCancelDialog(string title, string message,
                                string yesLabel, string noLabel, string cancelLabel);
        void About();
    }

    /// <summary>
    /// Ein Fortschrittsbereich. <see cref="ReportAsync"/> meldet den aktuellen Stand.
    /// </summary>
    public interface IProgressScope : IDisposable
    {
        /// <summary>
        /// Über dieses Token kann der Dialog einen Abbruch melden; lange Arbeiten sollten es prüfen
        /// und danach den Bereich trotzdem freigeben.
        /// </summary>
        System.Threading.CancellationToken CancellationToken { get; }
        /// <summary>Setzt den aktuellen Wert.</summary>
        System.Threading.Tasks.Task ReportAsync(int current);
    }
}
