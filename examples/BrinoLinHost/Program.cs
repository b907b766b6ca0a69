using System.Collections;
using System.Reflection;
using System.Windows.Input;
using BrinoLin.Host;
using MvvmCross.ViewModels;

// Starts the core as 005's WPF host would, then stands in for its windows on the console: it
// shows which view model is open with its status text and commands. Input: a command's name
// runs it, "Path=Value" sets a property (Path=List[N] takes an entry of a list), an empty line
// shows the state again, "exit" ends.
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
        if (input.Split('=', 2) is [var path, var value])
            SetPath(shown, path.Trim(), value.Trim());
        else if (input.Length > 0 && shown.GetType().GetProperty(input)?.GetValue(shown) is ICommand command)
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

static void Show(IMvxViewModel viewModel)
{
    var type = viewModel.GetType();
    Console.WriteLine($"== {type.Name}");
    foreach (var name in new[] { "DisplayStatusText", "StatusText", "DatabasePath", "CurrentUser", "CurrentPageViewModel" })
        if (type.GetProperty(name)?.GetValue(viewModel) is { } value)
            Console.WriteLine($"   {name}: {value}");
    if (type.GetProperty("Users")?.GetValue(viewModel) is IList users)
        for (int i = 0; i < users.Count; i++)
            Console.WriteLine($"   Users[{i}]: {users[i]}");
    var commands = type.GetProperties().Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType)).Select(p => p.Name);
    Console.WriteLine("   Befehle: " + string.Join(", ", commands));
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
