using System.Threading.Tasks;

namespace BrinoLin.Core.Services;

/// <summary>
/// Prüft die Programmversion einer Datenbank, aktualisiert sie bei Bedarf und
/// legt eine neue an.
/// </summary>
internal interface IMigrationService
{
    /// <summary>
    /// Prüft, ob die Datenbank aktualisiert werden muss. Gibt auch
    /// die Datenbank-Version und die erwartete Version zurück.
    /// </summary>
    Task<(bool Required, System.Version? Version, System.Version? Expected)>
        MigrationNeededAsync(string databasePath);

    /// <summary>Aktualisiert die Datenbank und gibt das Protokoll zurück.</summary>
    Task<string> MigrateAsync(string databasePath);

    /// <summary>Legt eine neue Datenbank an.</summary>
    Task CreateNewDatabaseAsync(string databasePath);

    /// <summary>
    /// Versucht, eine Datenbank-Datei zu löschen.
    /// </summary>
    void TryDeleteDatabase(string databasePath);
}
