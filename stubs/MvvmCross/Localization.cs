// Stands in for MvvmCross: localized texts through the registered IMvxTextProvider.
namespace MvvmCross.Localization;

public interface IMvxTextProvider
{
    string GetText(string? namespaceKey, string? typeKey, string name);
    string? GetText(string? namespaceKey, string? typeKey, string name, params object[] formatArgs);
    bool TryGetText(out string textValue, string? namespaceKey, string? typeKey, string name);
    bool TryGetText(out string textValue, string? namespaceKey, string? typeKey, string name, params object[] formatArgs);
}

public interface IMvxLanguageBinder
{
    string GetText(string entryKey);
    string GetText(string entryKey, params object[] args);
}

/// <summary>Looks texts up under its namespace and type key in the registered IMvxTextProvider.</summary>
public class MvxLanguageBinder(string namespaceKey, string typeKey) : IMvxLanguageBinder
{
    private static IMvxTextProvider TextProvider => Mvx.IoCProvider!.Resolve<IMvxTextProvider>();

    public string GetText(string entryKey) => TextProvider.GetText(namespaceKey, typeKey, entryKey);

    public string GetText(string entryKey, params object[] args)
        => TextProvider.GetText(namespaceKey, typeKey, entryKey, args) ?? string.Empty;
}
