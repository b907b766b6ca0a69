using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AntInterface;

// Ohne explizite PipeSecurity erhält ein nicht erhöht laufender Client
// (BrinoLin) keinen Zugriff, sobald AntInterface erhöht läuft. Deshalb
// wird dem aktuellen Benutzer ausdrücklich Lese-/Schreibzugriff gewährt.
internal static class PipeServerFactory
{
    /// <summary>
    /// Max one server instance, so a second process with the same pipe name cannot create it while
    /// this one exists.
    /// </summary>
    public static NamedPipeServerStream Create(string pipeName)
    {
        // Pipe ACLs exist only on Windows; elsewhere the plain server (a Unix socket) is created.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);

        var security = new PipeSecurity();
        // Only the current user gets an allow rule; other accounts get no access to the pipe.
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.None,
            0,
            0,
            security);
    }
}
