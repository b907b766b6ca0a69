using System.Collections;
using System.Reflection;
using System.Windows.Input;
using BrinoLin.Host;
using MvvmCross.ViewModels;

// Starts the core as 005's WPF host would, then stands in for its windows on the console: it
// shows which view model is open with its texts, lists and commands, and those of the page it
// holds (CurrentPageViewModel). Input: a command's name or dotted path runs it
// (CurrentPageViewModel.NewUserCommand), "Path=Value" sets a property (Path=List[N] takes an
// entry of a list, also by a dotted path from the top view model; enums by name), runs a command
// with the value or calls a method with it (HandleHotkey=ZoomIn), another path prints its value or
// list, an empty line shows the state again, "close" closes the open view model as its window
// would, "exit" ends. An open training window shows its live figures.
string settingsPath = args.Length > 0 ? args[0] : JsonSettings.DefaultPath;
var navigation = CoreHost.Start(new JsonSettings(settingsPath), new ConsoleDialogs());
// The splash screen is built on its own task; with a remembered database that takes a while.
for (int wait = 0; wait < 40 && navigation.OpenViewModels.Count == 0; wait++) await Task.Delay(250);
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
    if (input == "close")
    {
        // As a window's close button: the open view model is closed.
        await navigation.Close(shown);
        continue;
    }
    try
    {
        if (input.Split('=', 2) is [var path, var value])
            SetPath(shown, path.Trim(), value.Trim());
        else if (input.Length > 0 && GetPath(shown, input) is { } found)
        {
            if (found is not ICommand command)
                foreach (var entry in found as IList ?? new[] { found })
                    Console.WriteLine("   " + Describe(entry));
            else if (command.CanExecute(null)) command.Execute(null);
            else Console.WriteLine(input + " ist gerade nicht möglich.");
        }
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
    if (viewModel is BrinoLin.Core.ViewModels.FreiesTrainingWindowViewModel { ErgoData: { } live })
        Console.WriteLine($"   {prefix}Live: Zeit {live.Time:hh\\:mm\\:ss}, Leistung {live.PowerActual} W, Trittfrequenz {live.Cadence}/min, "
            + $"Puls {live.Pulse}/min, {live.Speed:0.0} km/h, {live.Distance:0.000} km, {live.Calories} kcal, Ø {live.AveragePower:0} W");
    var commands = properties.Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType)).Select(p => prefix + p.Name);
    Console.WriteLine("   Befehle: " + string.Join(", ", commands));
    if (type.GetProperty("CurrentPageViewModel")?.GetValue(viewModel) is { } page)
        Show(page, prefix + "CurrentPageViewModel.");
}

// An entry without its own text shows its plain values (a profile point row, a tree node).
static string? Describe(object? entry) => entry?.GetType().GetMethod("ToString", Type.EmptyTypes)!.DeclaringType != typeof(object) ? entry?.ToString()
    : string.Join(", ", entry.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) || p.PropertyType.IsPrimitive || p.PropertyType == typeof(decimal))
        .Select(p => $"{p.Name}={p.GetValue(entry)}"));

static object? GetPath(object? target, string path)
{
    foreach (var name in path.Split('.'))
        target = name.Split('[') is [var list, var index]
            ? (target?.GetType().GetProperty(list)?.GetValue(target) as IList)?[int.Parse(index.TrimEnd(']'))]
            : target?.GetType().GetProperty(name)?.GetValue(target);
    return target;
}

static void SetPath(object target, string path, string text)
{
    var root = target;
    var names = path.Split('.');
    if (names.Length > 1)
        target = GetPath(target, string.Join('.', names[..^1])) ?? throw new ArgumentException("Unbekannt: " + path);
    var property = target.GetType().GetProperty(names[^1]);
    var method = property is null ? target.GetType().GetMethod(names[^1]) : null;
    if (property is null && method is null) throw new ArgumentException("Unbekannt: " + path);
    // The type the text is read as: a property's, a method's enum parameter; a command takes the text.
    var type = property is null ? method!.GetParameters()[0].ParameterType
        : typeof(ICommand).IsAssignableFrom(property.PropertyType) ? typeof(string) : property.PropertyType;
    type = Nullable.GetUnderlyingType(type) ?? type;
    object? value = text;
    if (text.EndsWith(']') && (GetPath(target, text) ?? GetPath(root, text)) is { } entry)
        value = entry;
    else if (type != typeof(string) && (property != null || type.IsEnum))
        value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type);
    // A command runs with the value as its parameter; a method that a view calls (a list's
    // UpdateSelection, HandleHotkey) takes it, or a list of that one entry.
    if (property?.GetValue(target) is ICommand command)
        command.Execute(value);
    else if (method != null)
    {
        var single = Array.CreateInstance(value.GetType(), 1);
        single.SetValue(value, 0);
        method.Invoke(target, [method.GetParameters()[0].ParameterType.IsInstanceOfType(value) ? value : single]);
    }
    else
        property!.SetValue(target, value);
}
