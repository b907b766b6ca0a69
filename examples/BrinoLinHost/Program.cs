using System.Collections;
using System.Reflection;
using System.Windows.Input;
using BrinoLin.Host;
using MvvmCross.ViewModels;

// Starts the core as 005's WPF host would, then stands in for its windows on the console: it
// shows which view model is open with its texts, lists and commands, and those of the page it
// holds (CurrentPageViewModel). Input: a command's name or dotted path runs it
// (CurrentPageViewModel.NewUserCommand), "Path=Value" sets a property (Path=List[N] takes an
// entry of a list), another path prints its value, an empty line shows the state again, "exit" ends.
string settingsPath = args.Length > 0 ? args[0] : JsonSettings.DefaultPath;
var navigation = CoreHost.Start(new JsonSettings(settingsPath), new ConsoleDialogs());
object? page = null;

while (true)
{
    await Task.Delay(500);
    var shown = navigation.OpenViewModels.LastOrDefault();
    if (shown is null)
    {
        Console.WriteLine("Kein View-Model offen.");
        return;
    }
    // As the WPF page's Loaded and Unloaded do, the Shell's page hears that it is shown or left
    // (DevicesViewModel starts and stops its Bluetooth presence and port watch).
    if (shown.GetType().GetProperty("CurrentPageViewModel") is { } pageProperty && pageProperty.GetValue(shown) is var current && current != page)
    {
        page?.GetType().GetMethod("OnViewDeactivated")?.Invoke(page, null);
        current?.GetType().GetMethod("OnViewActivated")?.Invoke(current, null);
        page = current;
    }
    Show(shown);
    Console.Write("> ");
    string? input = Console.ReadLine()?.Trim();
    if (input is null or "exit") return;
    try
    {
        if (input.Split('=', 2) is [var path, var value])
            SetPath(shown, path.Trim(), value.Trim());
        else if (input.Length > 0 && GetPath(shown, input) is ICommand command)
        {
            if (command.CanExecute(null)) command.Execute(null);
            else Console.WriteLine(input + " ist gerade nicht möglich.");
        }
        else if (input.Length > 0)
            Console.WriteLine($"{input}: {Describe(GetPath(shown, input))}");
    }
    catch (Exception ex)
    {
        Console.WriteLine("Fehler: " + ex.GetBaseException().Message);
    }
}

static void Show(object viewModel, string prefix = "")
{
    var type = viewModel.GetType();
    Console.WriteLine($"== {prefix}{type.Name}");
    var properties = type.GetProperties().Where(p => p.GetIndexParameters().Length == 0 && p.DeclaringType != typeof(MvxViewModel)
        && !p.DeclaringType!.IsGenericType).ToList();
    foreach (var property in properties.Where(p => p.PropertyType == typeof(string) || p.PropertyType.IsEnum
        || (Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType).IsPrimitive || p.Name == "CurrentUser"))
        if (property.GetValue(viewModel) is { } value)
            Console.WriteLine($"   {prefix}{property.Name}: {value}");
    foreach (var property in properties.Where(p => typeof(IList).IsAssignableFrom(p.PropertyType)))
        if (property.GetValue(viewModel) is IList entries)
            for (int i = 0; i < entries.Count; i++)
                Console.WriteLine($"   {prefix}{property.Name}[{i}]: {Describe(entries[i])}");
    var commands = properties.Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType)).Select(p => prefix + p.Name);
    Console.WriteLine("   Befehle: " + string.Join(", ", commands));
    if (type.GetProperty("CurrentPageViewModel")?.GetValue(viewModel) is { } page)
        Show(page, prefix + "CurrentPageViewModel.");
}

// An object without its own ToString shows its texts and numbers.
static string Describe(object? entry) => entry is null || $"{entry}" != entry.GetType().ToString() ? $"{entry}"
    : string.Join(", ", entry.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0
        && (p.PropertyType == typeof(string) || p.PropertyType.IsPrimitive)).Select(p => $"{p.Name}={p.GetValue(entry)}"));

static object? GetPath(object? target, string path)
{
    foreach (var name in path.Split('.'))
        target = target?.GetType().GetProperty(name)?.GetValue(target);
    return target;
}

static void SetPath(object target, string path, string text)
{
    var names = path.Split('.');
    foreach (var name in names[..^1])
        target = target.GetType().GetProperty(name)!.GetValue(target)!;
    var property = target.GetType().GetProperty(names[^1]) ?? throw new ArgumentException("Unbekannt: " + path);
    object? value = text;
    if (text.EndsWith(']') && text.Split('[') is [var list, var index]
        && target.GetType().GetProperty(list)?.GetValue(target) is IList entries)
        value = entries[int.Parse(index.TrimEnd(']'))];
    else if (property.PropertyType != typeof(string))
        value = Convert.ChangeType(text, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
    property.SetValue(target, value);
}
