namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Steuerdatenstruktur für die Navigations-Parameter-Übergabe über den MVVM-Cross-NavigationService.
    /// MVVMCross hat keine allgemeine Lösung für die Weitergabe komplexer Datenstrukturen an ViewModels
    /// geöffneter Fenster/Seiten.
    /// 
    /// Kommentar: MVVMCross legt nahe, hier für komplexere Navigationsbedingungen eine "Router-Komponente"
    /// einzusetzen, um im App-Code die Kopplung von Code der Navigations-Services und der Aufrufe der ViewModels
    /// eher gering zu halten: https://mvx.readthedocs.io/en/latest/navigation/navigation_with_params.html
    /// Ich will dies einmal ausprobieren und sehen, ob eine Implementierung dieser Router-Komponente einfach
    /// genug (nicht kompliziert genug) dafür ist. Alternativ ist es eine grundsätzliche Option, die Abhängigkeit
    /// zwischen ViewModels in den ViewModels auszudrücken, anstatt in der View-Schicht, und da operationale Aufrufe
    /// auszuführen.
    /// </summary>
    public class FreiesTrainingRequest
    {
        /// <summary>
        /// ID von <see cref="BrinoLin.Model.UserProfile"/>, die verwendet werden soll.
        /// </summary>
        public int? ProfileId { get; set; }

        /// <summary>
        /// ID von <see cref="BrinoLin.Model.Training"/>, die fortgesetzt werden soll.
        /// </summary>
        public int? ContinueTrainingId { get; set; }

        /// <summary>
        /// Distanz in Metern.
        /// </summary>
        public decimal? StartDistanceMeters { get; set; }
    }
}
