/*
 * Supplies translated texts from the Strings resources and sets the application's culture. The
 * constructor captures the system UI culture and applies the stored language; SetLanguage
 * reapplies a language and raises LanguageChanged. Lookups build the key namespace.type.name from
 * the non-empty parts and read it in CurrentLanguage.
 */
using System.Globalization;
using System.Resources;
using BrinoLin.Core.Globalization;
using MvvmCross.Localization;

namespace BrinoLin.Core.Services
{
    public class ResxTextProvider : IMvxTextProvider
    {
        public ResxTextProvider(ISettings settings)
        {
            ResourceManager = Strings.ResourceManager;
            SystemCulture = CultureInfo.CurrentUICulture;
            ApplyCulture(settings.Language);
        }

        /// <summary>
        /// Static, and captured in each constructor before ApplyCulture replaces CurrentUICulture,
        /// so it holds the culture in effect when that provider was created.
        /// </summary>
        private static CultureInfo SystemCulture { get; set; }

        /// <summary>
        /// Only "de" (also as "de-DE") and "en" are recognised; any other value, including null,
        /// uses the system culture.
        /// </summary>
        private static CultureInfo ResolveCurrentLanguage(string storedLanguage) =>
            storedLanguage switch
            {
                "de" or "de-DE" => CultureInfo.GetCultureInfo("de-DE"),
                "en" => CultureInfo.GetCultureInfo("en"),
                _ => SystemCulture // Sonstiger Wert => Standard, nach dem System
            };

        private ResourceManager ResourceManager { get; }
        public CultureInfo CurrentLanguage { get; set; }

        public event EventHandler? LanguageChanged;

        public void SetLanguage(string storedLanguage)
        {
            ApplyCulture(storedLanguage);
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyCulture(string storedLanguage)
        {
            CultureInfo culture = ResolveCurrentLanguage(storedLanguage);
            CurrentLanguage = culture;
            // Sets the culture for the current thread and as the default for new threads, so
            // formatting and resource lookups elsewhere follow the chosen language.
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        public string GetText(string? namespaceKey, string? typeKey, string name)
        {
            // Example: a null namespaceKey, typeKey MigrationService and name BelowMinVersion give
            // the key MigrationService.BelowMinVersion.
            string key = name;
            if (!string.IsNullOrEmpty(typeKey))
            {
                key = typeKey + "." + key;
            }
            if (!string.IsNullOrEmpty(namespaceKey))
            {
                key = namespaceKey + "." + key;
            }
            // A missing key yields a visible placeholder such as << BelowMinVersion >> instead of
            // null.
            return ResourceManager.GetString(key, CurrentLanguage) ?? "<< " + name + " >>";
        }

        public string? GetText(string? namespaceKey, string? typeKey, string name, params object[] formatArgs)
        {
            string? unFormatted = GetText(namespaceKey, typeKey, name);
            if (string.IsNullOrEmpty(unFormatted))
            {
                return unFormatted;
            }

            // Format arguments fill placeholders like {0}. The placeholder text from a missing key
            // has no braces, so it passes through unchanged.
            return string.Format(unFormatted, formatArgs);
        }

        public bool TryGetText(out string textValue, string? namespaceKey, string? typeKey, string name)
        {
            string key = name;
            if (!string.IsNullOrEmpty(typeKey))
            {
                key = typeKey + "." + key;
            }
            if (!string.IsNullOrEmpty(namespaceKey))
            {
                key = namespaceKey + "." + key;
            }
            string? value = ResourceManager.GetString(key, CurrentLanguage);
            textValue = value ?? string.Empty;
            // Unlike GetText, a missing key reports false and sets an empty string instead of a
            // placeholder.
            return value != null;
        }

        public bool TryGetText(out string textValue, string? namespaceKey, string? typeKey, string name, params object[] formatArgs)
        {
            if (!TryGetText(out textValue, namespaceKey, typeKey, name))
            {
                return false;
            }

            textValue = string.Format(textValue, formatArgs);
            return true;
        }
    }
}
