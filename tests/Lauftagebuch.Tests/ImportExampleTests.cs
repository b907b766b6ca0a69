/*
 * Runs the LauftagebuchImport program's entry point in-process with one file argument and captures
 * standard error. It checks exit code 1 and the exact message for an unsupported extension and for
 * a malformed FIT file.
 */
using System.Reflection;

namespace Lauftagebuch.Tests;

/// <summary>The import example reports a refused file with the library's message.</summary>
public class ImportExampleTests
{
    [Theory]
    [InlineData(".pdf", "x", "Fehler: Das Dateiformat '.pdf' wird noch nicht unterstützt.")]
    [InlineData(".fit", "kein fit", "Fehler: Die Datei ist keine gültige FIT-Datei.")]
    public void Refused_file_gives_the_message_and_exit_code_1(string extension, string content, string message)
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(file, content);
        var error = new StringWriter();
        // Standard error and the current culture are saved, and restored in finally, because the
        // program runs inside the test process.
        var (before, culture) = (Console.Error, System.Globalization.CultureInfo.CurrentCulture);
        Console.SetError(error);
        try
        {
            // The entry point takes string[] args, so the array is wrapped as the single invoke
            // argument.
            var code = Assembly.Load("LauftagebuchImport").EntryPoint!.Invoke(null, [new[] { file }]);

            Assert.Equal((1, message), (code, error.ToString().Trim()));
        }
        finally
        {
            Console.SetError(before);
            System.Globalization.CultureInfo.CurrentCulture = culture;
            File.Delete(file);
        }
    }
}
