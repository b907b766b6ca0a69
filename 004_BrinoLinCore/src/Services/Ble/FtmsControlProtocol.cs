using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoLin.Core.Services.Ble
{
    /// <summary>
    /// Reine, geräteunabhängige Deutung der FTMS-Control-Point-Antwort (Indikation) und der
    /// Abstufung des Verbindungs-Taks (Sitzung 01). Repo-sicher — keine
    /// Device-Methode, keine Peripherie im Namen, kein Typ unter
    /// <c>Helpers/Bluetooth</c>. Studie, Zieleinsatz §4.13 („zu nah am Device"), §8.4.3.
    /// </summary>
    internal static class FtmsControlProtocol
    {
        /// <summary>Control-Point-Opcodes (Bluetooth Assigned Numbers, FTMS 1.0).</summary>
        public const byte OpRequestControl = 0x00;
        public const byte OpSetTargetPower = 0x05;
        public const byte OpStartOrResume = 0x07;
        public const byte OpStopOrPause = 0x08;

        /// <summary>StopOrPause-Parameter: Training anhalten (der andere Wert ist Pause).</summary>
        public const byte StopParam = 0x01;

        /// <summary>Response Code der Indikation (kein Opcode, stets 0x80).</summary>
        public const byte ResponseCode = 0x80;

        /// <summary>Result-Codes der Indikation.</summary>
        public const byte ResultSuccess = 0x01;
        public const byte ResultOpCodeNotSupported = 0x02;
        public const byte ResultInvalidParameter = 0x03;
        public const byte ResultOperationFailed = 0x04;
        public const byte ResultControlNotPermitted = 0x05;

        /// <summary>
        /// Deutet eine Indikation. <c>null</c> bei einer Fremdantwort (falscher Response Code oder zu
        /// kurz) — EC-34.
        /// </summary>
        public static FtmsResponse? ParseResponse(byte[] raw)
        {
            // Anything shorter than three bytes or not starting with the response code is treated
            // as an answer to something else, so callers get null rather than an exception.
            if (raw == null || raw.Length < 3 || raw[0] != ResponseCode)
            {
                return null;
            }

            // Byte 1 echoes the opcode of the request and byte 2 carries the result; any further
            // bytes are ignored here.
            return new FtmsResponse(raw[1], raw[2]);
        }

        /// <summary>
        /// Deutet die Fitness Machine Feature-Characteristic: ersten 4 Byte Machine Features, zweite 4
        /// Target Setting Features, beide Little Endian. <c>null</c> bei zu kurzer Antwort
        /// (§8.4.3, Entscheid).
        /// </summary>
        public static FtmsFeatures? ParseFeatures(byte[] raw)
        {
            // Both 32-bit fields are required, so an answer shorter than eight bytes yields null
            // and ApplyFeatures leaves the write permission unchanged.
            if (raw == null || raw.Length < 8)
            {
                return null;
            }

            return new FtmsFeatures(
                BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(0, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4, 4)));
        }

        /// <summary>
        /// Stufe 1 des Taks. <c>null</c> (keine Antwort in der Frist, EC-16) gilt als tolerierbar — das
        /// Gerät wird manchmal passiv gestartet (EC-41).
        /// </summary>
        public static RequestControlOutcome ClassifyRequestControl(byte? result)
        {
            // A null result (no answer in time) falls through both checks and ends as Assume, so a
            // silent device is still driven.
            if (result == ResultSuccess)
            {
                return RequestControlOutcome.Granted;
            }

            // Only "control not permitted" and "operation failed" count as refusal; unsupported
            // opcode or invalid parameter end as Assume.
            if (result == ResultControlNotPermitted || result == ResultOperationFailed)
            {
                return RequestControlOutcome.Refused;
            }

            // Also reached for null and for every other result code.
            return RequestControlOutcome.Assume;
        }

        /// <summary>
        /// Deutung einer SetTargetPower-Antwort — während einer Session, nachdem der Task feststeht
        /// (EC-32).
        /// </summary>
        public static TargetPowerOutcome ClassifyTargetPower(byte result) =>
            result switch
            {
                ResultSuccess => TargetPowerOutcome.Ok,
                ResultControlNotPermitted => TargetPowerOutcome.ControlLost,
                ResultOpCodeNotSupported => TargetPowerOutcome.Unsupported,
                _ => TargetPowerOutcome.Ignored,
            };

        /// <summary>
        /// Stufe 2 des Taks: nach einer Ablehnung die Start-/StopOrPause-Probe bis zur Frist
        /// (EC-19, §8.4.3).
        /// </summary>
        public static ConnectStep NextConnectStep(
            RequestControlOutcome outcome,
            TimeSpan elapsed,
            TimeSpan timeout) =>
            outcome switch
            {
                RequestControlOutcome.Granted => ConnectStep.Connected,
                RequestControlOutcome.Assume => ConnectStep.ConnectedAssumed,
                _ => elapsed < timeout ? ConnectStep.Retry: ConnectStep.Fail,
            };
    }

    /// <summary>Gedeutete Indikation: Opcode und Result.</summary>
    /// <param name="Opcode">Opcode der Anfrage.</param>
    /// <param name="Result">Result-Code, siehe <see cref="FtmsControlProtocol"/>.</param>
    internal readonly record struct FtmsResponse(byte Opcode, byte Result);

    /// <summary>Gelesene Fitness Machine Features.</summary>
    /// <param name="MachineFeatures">Maschinen-Features (Controllability an Bit 10).</param>
    /// <param name="TargetSettingFeatures">Zielsetz-Features (Power-Target-Fähigkeit an Bit 3).</param>
    internal readonly record struct FtmsFeatures(uint MachineFeatures, uint TargetSettingFeatures)
    {
        /// <summary>Power-Target-Setting-Fähigkeit der Maschine (Feature Bit 3).</summary>
        public bool CanSetPower => (TargetSettingFeatures & (1u << 3)) != 0;
    }

    /// <summary>
    /// Hält fest, ob die Steuerung besteht und ob Sollleistung geschrieben werden darf. Nach einem
    /// Steuerungsverlust wird die Rückgewinnung versucht; nach <see cref="MaxRecoveryAttempts"/>
    /// Fehlschlägen ruht sie für <see cref="RecoveryPause"/>.
    /// </summary>
    internal sealed class ControlGate(TimeProvider timeProvider)
    {
        /// <summary>Fehlgeschlagene Rückgewinnungen, nach denen die Pause beginnt.</summary>
        public const int MaxRecoveryAttempts = 3;

        /// <summary>Ruhezeit nach zu vielen fehlgeschlagenen Rückgewinnungen.</summary>
        public static readonly TimeSpan RecoveryPause = TimeSpan.FromSeconds(30);

        private readonly object sync = new();
        private readonly HashSet<byte> loggedIgnoredResults = new();
        private ControlState state;
        /// <summary>
        /// Starts true so that missing or unreadable features never block writing; only an explicit
        /// negative answer clears it.
        /// </summary>
        private bool canSetPower = true;
        private bool recoveryRunning;
        private int failedRecoveries;
        private DateTimeOffset? pausedUntil;

        /// <summary>Aktueller Steuerungszustand.</summary>
        public ControlState State
        {
            get
            {
                lock (sync)
                {
                    return state;
                }
            }
        }

        /// <summary>Ob die Maschine Sollleistung annimmt.</summary>
        public bool CanSetPower
        {
            get
            {
                lock (sync)
                {
                    return canSetPower;
                }
            }
        }

        /// <summary>Übernimmt die gelesenen Features; fehlende Power-Target-Fähigkeit sperrt das Schreiben.</summary>
        public void ApplyFeatures(FtmsFeatures? features)
        {
            // A null or too-short feature read is ignored, and nothing here ever sets the flag
            // back to true except Reset.
            if (features is { CanSetPower: false })
            {
                lock (sync)
                {
                    canSetPower = false;
                }
            }
        }

        /// <summary>Ob eine Sollleistung geschrieben werden soll.</summary>
        public bool ShouldWrite()
        {
            lock (sync)
            {
                // Assumed and Granted both allow writing; only Lost blocks it.
                return canSetPower && state != ControlState.Lost;
            }
        }

        /// <summary>Übernimmt das Ergebnis des Verbindungs-Taks.</summary>
        public void ApplyConnectOutcome(RequestControlOutcome outcome)
        {
            lock (sync)
            {
                // Refused leaves the state unchanged, so a refusal after Reset keeps the Assumed
                // state.
                if (outcome == RequestControlOutcome.Granted)
                {
                    state = ControlState.Granted;
                    return;
                }

                if (outcome == RequestControlOutcome.Assume)
                {
                    state = ControlState.Assumed;
                }
            }
        }

        /// <summary>Deutet eine SetTargetPower-Antwort und passt den Zustand an.</summary>
        public TargetPowerOutcome OnTargetPowerResult(byte result)
        {
            var outcome = FtmsControlProtocol.ClassifyTargetPower(result);
            lock (sync)
            {
                // Only a control-lost answer moves to Lost; Ok does not restore Granted, which
                // only the connect outcome or a successful recovery does.
                if (outcome == TargetPowerOutcome.ControlLost)
                {
                    state = ControlState.Lost;
                }
                else if (outcome == TargetPowerOutcome.Unsupported)
                {
                    // Unsupported disables writing for the rest of the connection and also
                    // prevents any recovery attempt.
                    canSetPower = false;
                }
            }

            return outcome;
        }

        /// <summary><c>true</c> beim ersten Auftreten eines ignorierten Result-Codes.</summary>
        public bool FirstTimeIgnored(byte result)
        {
            lock (sync)
            {
                // HashSet.Add returns false for a code already seen, so each ignored result is
                // reported once per connection until Reset.
                return loggedIgnoredResults.Add(result);
            }
        }

        /// <summary>Beginnt eine Rückgewinnung, wenn die Steuerung verloren ist, keine läuft und keine Pause besteht.</summary>
        public bool TryBeginRecovery()
        {
            lock (sync)
            {
                // recoveryRunning keeps to one attempt at a time; a second caller gets false until
                // EndRecovery.
                if (state != ControlState.Lost || !canSetPower || recoveryRunning)
                {
                    return false;
                }

                if (pausedUntil is { } until)
                {
                    if (timeProvider.GetUtcNow() < until)
                    {
                        return false;
                    }

                    // Once the pause has elapsed, the failure count starts over, giving another
                    // MaxRecoveryAttempts tries before the next pause.
                    pausedUntil = null;
                    failedRecoveries = 0;
                }

                recoveryRunning = true;
                return true;
            }
        }

        /// <summary>Beendet eine Rückgewinnung. <c>true</c>, wenn damit die Pause beginnt.</summary>
        public bool EndRecovery(RequestControlOutcome outcome)
        {
            lock (sync)
            {
                recoveryRunning = false;
                // Any outcome other than Granted, including Assume, counts as a failed recovery
                // and leaves the state at Lost.
                if (outcome == RequestControlOutcome.Granted)
                {
                    state = ControlState.Granted;
                    failedRecoveries = 0;
                    return false;
                }

                failedRecoveries++;
                // With the limit at 3, the first two failures return false and the third sets a
                // 30-second pause, e.g. now plus 30 s.
                if (failedRecoveries < MaxRecoveryAttempts)
                {
                    return false;
                }

                pausedUntil = timeProvider.GetUtcNow() + RecoveryPause;
                return true;
            }
        }

        /// <summary>Setzt den Zustand für eine neue Verbindung zurück.</summary>
        public void Reset()
        {
            lock (sync)
            {
                // A new connection starts as Assumed rather than Granted, so writing is allowed
                // before the connect outcome arrives.
                state = ControlState.Assumed;
                canSetPower = true;
                recoveryRunning = false;
                failedRecoveries = 0;
                pausedUntil = null;
                loggedIgnoredResults.Clear();
            }
        }
    }

    /// <summary>
    /// Quittungsgesteuertes Schreiben: Antwort auf den Opcode der Anfrage, Zeitüberschreitung als
    /// <c>null</c>. Je Opcode ist höchstens ein Auftrag offen — eine eintreffende Antwort hat den
    /// Opcode und ist deshalb dem Auftrag eindeutig zuzuordnen.
    /// Nach einer Frist ohne Antwort ist der Auftrag zurückgezogen (EC-50).
    /// </summary>
    internal sealed class PendingResponses
    {
        private readonly object sync = new();
        private readonly Dictionary<byte, TaskCompletionSource<byte?>> pending = new();

        /// <summary>Meldet einen auslaufenden Auftrag an und liefert seine offene Antwort.</summary>
        public Task<byte?> Expect(byte opcode)
        {
            // Asynchronous continuations keep awaiting code from running inside TrySetResult on
            // the thread that delivers the answer.
            var source = new TaskCompletionSource<byte?>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<byte?>? displaced = null;
            lock (sync)
            {
                // A second Expect for the same opcode replaces the first; the earlier waiter gets
                // null, as on a timeout.
                if (pending.TryGetValue(opcode, out var open))
                {
                    displaced = open;
                }

                pending[opcode] = source;
            }

            // Completed outside the lock so that continuations never run while the lock is held.
            displaced?.TrySetResult(null);
            return source.Task;
        }

        /// <summary>
        /// Stellt die Zuordnung einer eintreffenden Antwort her. <c>false</c>, wenn der Eintrag in der
        /// Zwischenzeit gezogen ist (EC-50).
        /// </summary>
        public bool Complete(byte opcode, byte result)
        {
            TaskCompletionSource<byte?>? source;
            lock (sync)
            {
                // Removing the entry under the lock ensures that an answer and a Cancel for the
                // same opcode complete the source only once.
                if (!pending.Remove(opcode, out source))
                {
                    return false;
                }
            }

            source.TrySetResult(result);
            return true;
        }

        /// <summary>Zieht den Auftrag zurück (EC-16); später eintreffende Ergebnisse werden nicht mehr zugeordnet (EC-50).</summary>
        public void Cancel(byte opcode)
        {
            TaskCompletionSource<byte?>? source;
            lock (sync)
            {
                if (!pending.Remove(opcode, out source))
                {
                    return;
                }
            }

            source.TrySetResult(null);
        }

        /// <summary>Zieht alle auslaufenden Aufträge zurück (Trennung).</summary>
        public void CancelAll()
        {
            List<TaskCompletionSource<byte?>> opened;
            lock (sync)
            {
                // Copied and cleared under the lock, then completed outside it, so waiters never
                // resume while the lock is held.
                opened = [.. pending.Values];
                pending.Clear();
            }

            foreach (var open in opened)
            {
                open.TrySetResult(null);
            }
        }

        /// <summary>Wartet auf die Antwort, bis zur Frist — danach <c>null</c> (EC-16).</summary>
        public async Task<byte?> WaitAsync(
            byte opcode,
            Task<byte?> response,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            try
            {
                return await response.WaitAsync(timeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                // Timeout and cancellation both withdraw the entry, so a late answer makes
                // Complete return false instead of resolving a later request.
                Cancel(opcode);
                return null;
            }
            catch (OperationCanceledException)
            {
                Cancel(opcode);
                return null;
            }
        }
    }
}
