namespace BrinoLin.Core.ViewModels;

// Paarung eines IETF-Sprachbezeichners (z. B. "en-US") mit einem Anzeigenamen.
public sealed record LanguageOption(string CultureName, string DisplayName);
