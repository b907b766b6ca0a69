using BrinoLin.Model.Services;
using MvvmCross;

namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Strava-Einstellungen als Wrapper um <see cref="Prefs"/>. Jeder Zugriff
/// holt eine aktuelle Instanz aus dem IoC-Container.
/// </summary>
public class PrefsStravaSettings : IStravaSettings
{
    /// <summary>
    /// Prefs are fetched from the container on every access, so each read sees the current stored
    /// values and not a copy held here.
    /// </summary>
    private static Prefs CreatePrefs() => Mvx.IoCProvider.Resolve<Prefs>();

    /// <summary>
    /// Each setter fetches, changes and saves at once, so setting several properties writes the
    /// settings several times.
    /// </summary>
    private static void Save(Action<Prefs> change)
    {
        var prefs = CreatePrefs();
        change(prefs);
        prefs.SaveChanges();
    }

    public bool StravaEnabled
    {
        get => CreatePrefs().StravaEnabled;
        set => Save(prefs => prefs.StravaEnabled = value);
    }

    public bool StravaAutoUpload
    {
        get => CreatePrefs().StravaAutoUpload;
        set => Save(prefs => prefs.StravaAutoUpload = value);
    }

    public string StravaClientId
    {
        get => CreatePrefs().StravaClientId;
        // Null is stored as empty, so the stored client ID is never null.
        set => Save(prefs => prefs.StravaClientId = value ?? "");
    }

    /// <remarks>
    /// Secret wird beim Lesen entschlüsselt und beim Schreiben verschlüsselt.
    /// Prefs selbst speichert es immer nur verpackt.
    /// </remarks>
    public string StravaClientSecret
    {
        // A value that cannot be decrypted, such as one written under another Windows user, reads
        // as null and not as an exception.
        get => SecretProtector.Unprotect(CreatePrefs().StravaClientSecret);
        set => Save(prefs => prefs.StravaClientSecret = SecretProtector.Protect(value));
    }

    public string StravaTokens
    {
        get => SecretProtector.Unprotect(CreatePrefs().StravaTokens);
        set => Save(prefs => prefs.StravaTokens = SecretProtector.Protect(value));
    }

    public string StravaBaseUrl => CreatePrefs().StravaBaseUrl;
}

/// <summary>
/// Statische Hilfsklasse zum Ver- und Entschlüsseln von Strings für den
/// aktuellen Benutzer; das Ergebnis wird Base64-kodiert abgelegt.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Verschlüsselt einen Klartext. Leere oder Null-Eingabe ergibt "" (leer bleibt leer).
    /// </summary>
    public static string Protect(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return "";
        }

        // CurrentUser scope means only the same Windows user can decrypt it; the result is Base64
        // so it fits in a text setting. Other systems have no DPAPI and keep the text as it is.
        var bytes = !OperatingSystem.IsWindows() ? System.Text.Encoding.UTF8.GetBytes(plainText) : System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plainText),
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Entschlüsselt einen geschützten String. Leere oder Null-Eingabe ergibt null,
    /// ebenso ungültiges Base64 oder eine fehlgeschlagene Entschlüsselung.
    /// </summary>
    public static string? Unprotect(string? protectedValue)
    {
        // Empty input stands for "not set", matching Protect, which turns empty into "".
        if (string.IsNullOrEmpty(protectedValue))
        {
            return null;
        }

        try
        {
            var decryptedBytes = !OperatingSystem.IsWindows() ? Convert.FromBase64String(protectedValue) : System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(protectedValue),
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            return System.Text.Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
        catch (System.FormatException)
        {
            return null;
        }
    }
}
