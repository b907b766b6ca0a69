using System.Collections;
using System.Reflection;
using System.Windows.Input;
using BrinoLin.Core.ViewModels;
using BrinoLin.Host;
using MvvmCross.ViewModels;

// Starts the core as 005's WPF host would, then stands in for its windows on the console: it
// shows which view model is open with its texts, lists and commands, and those of the page it
// holds (CurrentPageViewModel). Input: a command's name or dotted path runs it
// (CurrentPageViewModel.NewUserCommand), "Path=Value" sets a property (Path=List[N] takes an
// entry of a list), "Method(Value)" calls a method (HandleHotkey(GearUp)), "close" closes the open
// window as its close button would, an empty line shows the state again, "exit" ends.
string settingsPath = args.Length > 0 ? args[0] : JsonSettings.DefaultPath;
var navigation = CoreHost.Start(new JsonSettings(settingsPath), new ConsoleDialogs());

while (true)
{
    await Task.Delay(500);
    var shown = navigation.OpenViewModels.LastOrDefault();
    if (shown is null)
    {
        Console.WriteLine("Kein View-Model offen.");
        return;
    }
    Show(shown);
    Console.Write("> ");
    string? input = Console.ReadLine()?.Trim();
    if (input is null or "exit") return;
    try
    {
        if (input == "close")
            await navigation.Close(shown);
        else if (input.EndsWith(')') && input.Split('(', 2) is [var method, var argument])
            Call(shown, method.Trim(), argument.TrimEnd(')').Trim());
        else if (input.Split('=', 2) is [var path, var value])
            SetPath(shown, path.Trim(), value.Trim());
        else if (input.Length > 0 && GetPath(shown, input) is ICommand command)
        {
            if (command.CanExecute(null)) command.Execute(null);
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
    if (viewModel is FreiesTrainingWindowViewModel { ErgoData: { } live })
        Console.WriteLine($"   {prefix}Live: Zeit {live.Time:hh\\:mm\\:ss}, Leistung {live.PowerActual} W, Trittfrequenz {live.Cadence}/min, "
            + $"Puls {live.Pulse}/min, {live.Speed:0.0} km/h, {live.Distance:0.000} km, {live.Calories} kcal, Ø {live.AveragePower:0} W");
    var commands = properties.Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType)).Select(p => prefix + p.Name);
    Console.WriteLine("   Befehle: " + string.Join(", ", commands));
    if (type.GetProperty("CurrentPageViewModel")?.GetValue(viewModel) is { } page)
        Show(page, prefix + "CurrentPageViewModel.");
}

// Calls a method with one argument, e.g. HandleHotkey(GearUp); a list entry given for a list
// parameter is handed on as a list of that entry (CurrentPageViewModel.UpdateSelection(Trainings[0])).
static void Call(object target, string path, string text)
{
    var names = path.Split('.');
    target = GetPath(target, string.Join('.', names[..^1])) ?? target;
    var method = target.GetType().GetMethods().Single(m => m.Name == names[^1] && m.GetParameters().Length == 1);
    var type = method.GetParameters()[0].ParameterType;
    var value = Value(target, text, type);
    if (value is not null && !type.IsInstanceOfType(value) && type.IsGenericType)
    {
        var list = Array.CreateInstance(type.GetGenericArguments()[0], 1);
        list.SetValue(value, 0);
        value = list;
    }
    method.Invoke(target, [value]);
}

// A list entry (List[N], also by dotted path), an enum name or a value converted to the type.
static object? Value(object target, string text, Type type)
{
    if (text.EndsWith(']') && text.Split('[') is [var list, var index] && GetPath(target, list) is IList entries)
        return entries[int.Parse(index.TrimEnd(']'))];
    type = Nullable.GetUnderlyingType(type) ?? type;
    return type == typeof(string) || type.IsInstanceOfType(text) ? text : type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type);
}

// Trainings print their figures, other entries as they are.
static object? Describe(object? entry) => entry is BrinoLin.Model.Training t
    ? $"#{t.Id} {t.Start:g} {t.Description}, {t.DurationAsTimeSpan}, {t.DistanceDriven:0} m, Ø {t.AveragePower:0} W, Ø Puls {t.AveragePulse:0}, "
        + $"Ø Tritt {t.AverageFrequency:0}, {t.Calories} kcal, {t.TrainingPoints.Count} Punkte, Notiz: {t.Notiz}"
    : entry;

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
    property.SetValue(target, Value(target, text, property.PropertyType));
}
