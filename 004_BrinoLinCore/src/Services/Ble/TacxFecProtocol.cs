using System;
using System.Collections.Generic;

namespace BrinoLin.Core.Services.Ble
{
    /// <summary>
    /// FE-C over USB — reine, repo-sichere Seite. Der Rahmen: Sync <c>0xA4</c>, Länge, Nachricht,
    /// Kanal, 8 Nutzdaten-Byte, Prüfsumme (XOR). Gesendet wird Acknowledged (<c>0x4F</c>), empfangen
    /// Broadcast (<c>0x4E</c>) oder Acknowledged. Die Seiten: 16 (General FE Data), 25 (Specific
    /// Trainer Data), 48 (Basic Resistance), 49 (Target Power), 71 (Command Status).
    /// Studie, Zieleinsatz §8.6.3.
    /// </summary>
    internal static class TacxFecProtocol
    {
        public const byte Sync = 0xA4;
        public const byte BroadcastData = 0x4E;
        public const byte AcknowledgedData = 0x4F;
        public const byte Channel = 5;

        public const byte PageGeneralFeData = 16;
        public const byte PageSpecificTrainerData = 25;
        public const byte PageBasicResistance = 48;
        public const byte PageTargetPower = 49;
        public const byte PageCommandStatus = 71;

        /// <summary>Command-Status-Ergebnis: Pass.</summary>
        public const byte StatusPass = 0;

        /// <summary>Command-Status-Ergebnis: Fail.</summary>
        public const byte StatusFail = 1;

        /// <summary>Command-Status-Ergebnis: Not Supported.</summary>
        public const byte StatusNotSupported = 2;

        /// <summary>Command-Status-Ergebnis: Rejected — verliert das Schreiben die Steuerung, muss der Zug neu greifen (EC-32).</summary>
        public const byte StatusRejected = 3;

        /// <summary>Command-Status-Ergebnis: Pending.</summary>
        public const byte StatusPending = 4;

        /// <summary>Obergrenze der Sollleistung in Watt (FE-C Sekt. 9.8).</summary>
        public const int MaxTargetPower = 4000;

        /// <summary>Länge eines vollständigen Rahmens in Byte.</summary>
        public const int DataFrameLength = 13;

        /// <summary>Prüfsumme: XOR über alle übergebenen Bytes.</summary>
        public static byte Checksum(ReadOnlySpan<byte> bytes)
        {
            byte checksum = 0;
            foreach (var b in bytes)
            {
                checksum ^= b;
            }

            return checksum;
        }

        /// <summary>Baut einen 13-Byte-Rahmen (Synchronisation, Länge, Nachricht, Kanal, 8 Nutzdaten-Byte, Prüfsumme).</summary>
        public static byte[] BuildFrame(byte messageId, ReadOnlySpan<byte> data)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("Eine FE-C-Seite hat genau 8 Datenbytes.", nameof(data));
            }

            var frame = new byte[DataFrameLength];
            frame[0] = Sync;
            // Nine covers the channel and the 8 data bytes; sync, length, message id and checksum
            // are not counted.
            frame[1] = 9; // die Länge zählt Kanal und 8 Datenbytes
            frame[2] = messageId;
            frame[3] = Channel;
            data.CopyTo(frame.AsSpan(4));
            // The checksum is the XOR of bytes 0 to 11, including the sync byte; ParseFrame checks
            // it the same way.
            frame[12] = Checksum(frame.AsSpan(0, 12));
            return frame;
        }

        /// <summary>Sollleistung (Seite 49, 0,25-W-Schritte bis 4.000 W), gesendet als AcknowledgedData.</summary>
        public static byte[] TargetPowerFrame(int watts)
        {
            // Clamped before multiplying by 4, so at most 4000 * 4 = 16000 fits in the two bytes;
            // e.g. 250 W gives 1000 = 0x03E8, sent as 0xE8, 0x03.
            int quarter = Math.Clamp(watts, 0, MaxTargetPower) * 4;
            const int messageIdTargetPower = AcknowledgedData;
            return BuildFrame((byte)messageIdTargetPower,
            [
                PageTargetPower,
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
                (byte)(quarter & 0xFF),
                (byte)(quarter >> 8 & 0xFF),
            ]);
        }

        /// <summary>Widerstand losgeben (Seite 48, reservierte Bytes 0xFF, Gesamtwiderstand 0).</summary>
        public static byte[] ReleaseResistanceFrame() =>
            BuildFrame((byte)AcknowledgedData, [PageBasicResistance, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00]);

        /// <summary>
        /// Deutet einen eingelesenen Rahmen. <c>null</c>, wenn der Streifen kein gültiger FE-C-Rahmen ist
        /// oder die Seite unverstanden bleibt. Ein als nicht verfügbar gemeldetes Feld wird unbekannt.
        /// </summary>
        public static TacxFecPage? ParseFrame(byte[] frame)
        {
            // Only frames with length 9 are accepted, matching what BuildFrame produces;
            // FrameReader hands over frames of any length.
            if (frame == null || frame.Length != DataFrameLength || frame[0] != Sync || frame[1] != 9)
            {
                return null;
            }

            if (frame[2] != BroadcastData && frame[2] != AcknowledgedData)
            {
                return null;
            }

            // A mismatched XOR rejects the frame as a whole instead of returning partial fields.
            if (Checksum(frame.AsSpan(0, 12)) != frame[12])
            {
                return null;
            }

            var data = frame.AsSpan(4, 8);
            switch (data[0])
            {
                case PageGeneralFeData:
                {
                    // General FE Data (Seite 16): Geschwindigkeit in 0,001-m/s-Schritten über Byte 4 und 5.
                    var speedRaw = data[4] | (data[5] << 8);
                    var equipmentType = data[1] & 0x1F;
                    // 0xFFFF marks the speed as unavailable; otherwise mm/s times 0.0036 gives
                    // km/h, e.g. 10000 gives 36 km/h.
                    var speedKmh = speedRaw == 0xFFFF ? (double?)null : speedRaw * 0.0036;

                    var heartRate = data[6] == 0xFF ? (int?)null : data[6];

                    // Bit 4 bis 6 des letzten Byte: der FE-Zustand.
                    var state = data[7] >> 4 & 0x07;

                    return new TacxGeneralFeData(equipmentType, speedKmh, heartRate, state);
                }

                case PageSpecificTrainerData:
                {
                    // Specific Trainer Data (Seite 25): Leistung 12 Bit über Byte 5 und den unteren Nibble von Byte 6.
                    var rawPower = data[5] | ((data[6] & 0x0F) << 8);
                    // The 12-bit all-ones value 0xFFF marks power as unavailable; the maximum real
                    // value is therefore 4094.
                    var power = rawPower == 0xFFF ? (int?)null : rawPower;

                    // FE-C Sekt. 9.8: Kadenz 255 ist „nicht verfügbar" (kein Sensor) — wie HeartRate.
                    var cadenceRpm = data[2] == 0xFF ? (int?)null : data[2];

                    // Bit 4 bis 6 des letzten Byte: der FE-Zustand, wie auf Seite 16.
                    var state = data[7] >> 4 & 0x07;

                    // The upper nibble of byte 6 is passed on as it stands, without decoding.
                    return new TacxTrainerData(power, cadenceRpm, data[6] >> 4 & 0x0F, state);
                }

                case PageCommandStatus:
                    // Command Status (Seite 71): letzter Befehl, Reihenfolge, Ergebnis.
                    return new TacxCommandStatus(data[1], data[3], data[2]);

                // Pages other than 16, 25 and 71 yield null, as do invalid frames.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sammelt empfangene Bytes und liefert die vollständigen Rahmen. Bytes vor einer
        /// Synchronisation werden verworfen.
        /// </summary>
        public sealed class FrameReader
        {
            private readonly List<byte> buffer = [];

            /// <summary>Nimmt empfangene Bytes entgegen und liefert die damit vollständig gewordenen Rahmen (ungeprüft).</summary>
            public IReadOnlyList<byte[]> Add(ReadOnlySpan<byte> bytes)
            {
                buffer.AddRange(bytes.ToArray());
                var frames = new List<byte[]>();
                while (true)
                {
                    // A 0xA4 inside a payload can also be taken as sync after data is lost; such a
                    // frame later fails the checksum in ParseFrame.
                    var start = buffer.IndexOf(Sync);
                    if (start < 0)
                    {
                        // Without a sync byte nothing in the buffer can start a frame, so all of
                        // it is dropped.
                        buffer.Clear();
                        return frames;
                    }

                    if (start > 0)
                    {
                        buffer.RemoveRange(0, start);
                    }

                    if (buffer.Count < 2)
                    {
                        return frames; // die Länge fehlt noch
                    }

                    // The reported length plus four bytes, e.g. 9 + 4 = 13 for a data frame.
                    var length = buffer[1] + 4; // Sync, Länge, Nachricht und Prüfsumme zur gemeldeten Länge
                    if (buffer.Count < length)
                    {
                        return frames; // noch nicht vollständig
                    }

                    frames.Add(buffer.GetRange(0, length).ToArray());
                    // The loop continues, so several frames received in one call are all returned.
                    buffer.RemoveRange(0, length);
                }
            }
        }
    }

    /// <summary>Eine eingelesene FE-C-Seite.</summary>
    internal abstract record TacxFecPage;

    /// <summary>
    /// General FE Data (Seite 16): Geräteart (Byte 1, untere 5 Bit), Geschwindigkeit in km/h aus
    /// 0,001-m/s-Schritten (Byte 4 bis 5), Pulsfrequenz (Byte 6, 0xFF unbekannt) und
    /// FE-Zustand (Byte 7 Bit 4 bis 6).
    /// </summary>
    internal sealed record TacxGeneralFeData(int EquipmentType, double? SpeedKmh, int? HeartRate, int FeState)
        : TacxFecPage;

    /// <summary>
    /// Specific Trainer Data (Seite 25): Leistung aus dem 12-Bit-Feld (Byte 5 und unterer Nibble von Byte 6,
    /// 0xFFF entspricht nicht verfügbar), Kadenz (Byte 2), oberer Nibble von Byte 6 und FE-Zustand
    /// (Bit 4 bis 6 des letzten Bytes).
    /// </summary>
    internal sealed record TacxTrainerData(int? PowerWatts, int? CadenceRpm, int HrSource, int FeState)
        : TacxFecPage;

    /// <summary>
    /// Command Status (Seite 71, FE-C Sekt. 9.9.2): Byte 1 die Seite, die der Befehl ausführte, Byte 2 die
    /// Reihenfolge, Byte 3 das Ergebnis (<c>TacxFecProtocol.StatusPass</c> bis <c>StatusPending</c>).
    /// </summary>
    internal sealed record TacxCommandStatus(byte LastCommand, byte Result, byte Sequence) : TacxFecPage;
}
