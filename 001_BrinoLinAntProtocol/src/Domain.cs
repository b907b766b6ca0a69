/*
 * Positional records for scan-finished, status and error messages, each deriving from AntMessage.
 */
namespace BrinoLin.AntProtocol;

// ───────── Events ─────────
public record FecScanFinishedMessage( int DeviceCount) : AntMessage;

public record StatusMessage(string Role, string State) : AntMessage;
public record ErrorMessage (string Role, string Text, bool Fatal) : AntMessage;
