/*
 * Converts pulse and power profiles to and from FIT workout files with the Dynastream FIT SDK.
 * Export sorts the profile points by position and turns each span between neighbouring points into
 * one timed step. Each step's target is the first point's height, encoded by ToRawTarget. It then
 * writes a file id, a workout and the steps. Import checks and decodes the file through Read,
 * orders the steps, turns timed steps into segments through ReadTarget, and unrolls repeat steps
 * through Repeat. The first usable target fixes the profile type and relativity that
 * WorkoutImporter.Build receives. Both directions share the offsets, so a raw value above an
 * offset reads back as absolute.
 */
using Dynastream.Fit;
using BrinoLin.Selections;
using DEK = Dynastream.Fit;

namespace BrinoLin.Model.Services;

/// <summary>
/// Exports and imports profiles as a structured workout (FIT).
/// </summary>
/// <remarks>
/// A profile is a step graph - a new level is a new point - so it can be
/// described segment by segment.
/// </remarks>
public static class FitWorkout
{
    // Absolute values are offset to clearly separate them from percentages.
    private const uint PowerWattOffset = 1000;
    /// <summary>
    /// 100 is also the ceiling for pulse targets: export clamps to it, and import rejects any pulse
    /// value above it as bpm.
    /// </summary>
    private const uint PulseBpmOffset = 100;

    public static void Export(string filename, Profile profile)
    {
        var isPulse = profile.ProfileType == ProfileType.PulseControlled;
        if (!isPulse && profile.ProfileType != ProfileType.PowbrinoLinled)
        {
            throw new InvalidOperationException("Nur Puls- und Leistungsprofile können als FIT-Workout exportiert werden.");
        }

        var points = profile.ProfilePoints.OrderBy(x => x.Position).ToList();

        var steps = new List<WorkoutStepMesg>();
        // The loop stops one short because the last point only closes the final span. Example:
        // positions 0, 5, 5, 12 give a 5-minute step at the first height and a 7-minute step at
        // the third height.
        for (var i = 0; i < points.Count - 1; i++)
        {
            var duration = points[i + 1].Position - points[i].Position;
            // Equal or out-of-order positions give no positive span and produce no step.
            if (duration <= 0)
            {
                continue;
            }

            var target = ToRawTarget(points[i].Height, isPulse, profile.IsRelative);
            var step = new WorkoutStepMesg();
            // The index is taken from steps.Count, so it stays gapless when spans are skipped.
            // Import sorts by this index and resolves repeat targets through it.
            step.SetMessageIndex((ushort)steps.Count);
            step.SetDurationType(WktStepDuration.Time);
            // Positions are minutes, and FIT durations are seconds, so 5 minutes becomes 300.
            step.SetDurationTime((float)(duration * 60));
            step.SetTargetType(isPulse ? WktStepTarget.HeartRate : WktStepTarget.Power);
            // A target value of 0 marks a custom range rather than a zone; ReadTarget skips any
            // step whose value is above 0.
            step.SetTargetValue(0);
            step.SetCustomTargetValueLow(target);
            step.SetCustomTargetValueHigh(target);
            step.SetIntensity(Intensity.Active);
            steps.Add(step);
        }

        if (steps.Count == 0)
        {
            throw new InvalidOperationException("Das Profil enthält keine Abschnitte.");
        }

        // The file id message is added first, then the workout, then the steps in index order.
        var mesgs = new List<Mesg>();
        var fileId = new FileIdMesg();
        fileId.SetType(DEK.File.Workout);
        fileId.SetManufacturer((ushort)255);
        fileId.SetProduct(0);
        fileId.SetSerialNumber((uint)System.DateTime.UtcNow.Ticks);
        fileId.SetTimeCreated(new DEK.DateTime(System.DateTime.UtcNow));
        mesgs.Add(fileId);
        var workout = new WorkoutMesg();
        workout.SetSport(Sport.Cycling);
        workout.SetNumValidSteps((ushort)steps.Count);
        workout.SetWktName(profile.Name);
        mesgs.Add(workout);
        mesgs.AddRange(steps);

        // FileMode.Create overwrites an existing file; the using declaration disposes the stream
        // after Close.
        using var fitDest = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
        var encode = new Encode(ProtocolVersion.V20);
        encode.Open(fitDest);
        encode.Write(mesgs);
        encode.Close();
    }

    // A value under 1000 is a percentage, otherwise a watt value plus the offset.
    private static uint ToRawTarget(decimal height, bool isPulse, bool isRelative)
    {
        // Decimal Math.Round rounds halves to even by default, so 2.5 becomes 2.
        var rounded = Math.Round(height);
        if (isPulse)
        {
            return (uint)Math.Clamp(rounded, 0m, PulseBpmOffset);
        }

        if (!isRelative)
        {
            // Example: 250.4 W rounds to 250 and is written as 1250. The upper clamp limits raw
            // values to 31000.
            return (uint)(PowerWattOffset + Math.Clamp(rounded, 0m, 30000m));
        }

        // The cap of 1000 keeps relative values at or below the offset, and ReadTarget reads
        // values at or below the offset as percentages.
        return (uint)Math.Clamp(rounded, 0m, 1000m);
    }

    public static WorkoutImportResult Import(string filename)
    {
        var messages = Read(filename);

        var fileId = messages.FileIdMesgs.FirstOrDefault();
        // Activity and other non-workout FIT files are rejected here, before any step is read.
        if (fileId == null || fileId.GetType() != DEK.File.Workout)
        {
            throw new InvalidOperationException("Die FIT-Datei ist kein Workout (z. B. eine Aktivitätsdatei).");
        }

        var segments = new List<WorkoutImporter.Segment>();
        var warnings = new List<string>();
        // Maps each step's message index to the number of segments that existed before it, so a
        // repeat can find where its first step's segments begin.
        var segmentStart = new Dictionary<int, int>();
        ProfileType? detectedType = null;
        var isRelative = false;

        // Steps without an index fall back to their position in the file, and the stable OrderBy
        // keeps file order on ties.
        var steps = messages.WorkoutStepMesgs
            .Select((step, position) => (step, position))
            .OrderBy(x => x.step.GetMessageIndex() ?? x.position)
            .Select(x => x.step)
            .ToList();
        for (var position = 0; position < steps.Count; position++)
        {
            var step = steps[position];
            var messageIndex = step.GetMessageIndex() ?? position;
            // This is recorded before the switch, so skipped and repeat steps can still be named
            // as the start of a repeat.
            segmentStart[messageIndex] = segments.Count;

            switch (step.GetDurationType())
            {
                case WktStepDuration.RepeatUntilStepsCmplt:
                    // DurationValue is the first step, TargetValue the number of repeats.
                    // DurationValue is the step (message) index - look it up so gaps and out of order steps work.
                    Repeat(step, segments, segmentStart);
                    break;

                case WktStepDuration.Time:
                    {
                        // A missing duration becomes a zero-minute segment.
                        var minutes = (decimal)(step.GetDurationTime() ?? 0) / 60m;
                        var target = ReadTarget(step, warnings);
                        if (target != null && detectedType == null)
                        {
                            detectedType = target.ProfileType;
                            isRelative = target.IsRelative;
                        }

                        if (target == null)
                        {
                            segments.Add(new WorkoutImporter.Segment(minutes, 0, 0, true));
                        }
                        else if (target.ProfileType == detectedType && target.IsRelative == isRelative)
                        {
                            // A profile is relative or absolute for good, so a mixed step holds the previous target.
                            var value = isRelative ? target.Value / 100m : target.Value;
                            // Relative values are divided by 100, so 85 % becomes 0.85.
                            segments.Add(new WorkoutImporter.Segment(minutes, value, value, false));
                        }
                        else if (target.ProfileType == detectedType)
                        {
                            warnings.Add("Gemischte Vorgaben (Puls, Leistung in Watt, Leistung in % FTP) werden nicht unterstützt - es gilt die erste Art, abweichende Schritte halten die vorherige Vorgabe.");
                            segments.Add(new WorkoutImporter.Segment(minutes, 0, 0, true));
                        }
                        else
                        {
                            // HeartRate and Power are different methods and cannot
                            // be decided at the end with a majority vote.
                            warnings.Add("Gemischte Vorgaben (Puls, Leistung in Watt, Leistung in % FTP) werden nicht unterstützt - es gilt die erste Art, abweichende Schritte halten die vorherige Vorgabe.");
                            segments.Add(new WorkoutImporter.Segment(minutes, 0, 0, true));
                        }

                        break;
                    }

                default:
                    warnings.Add("Schritte mit anderer Dauer als einer Zeit werden nicht unterstützt und wurden übersprungen.");
                    break;
            }
        }

        // Segments alone are not enough; at least one step must have carried a usable target.
        if (detectedType == null)
        {
            throw new InvalidOperationException("Die Datei enthält keine Schritte mit einer Leistungs- oder Pulsvorgabe (Wertebereich in Watt, % FTP oder % Maximalpuls).");
        }

        // The name is the trimmed workout name, or null when there is no workout message or name.
        var name = messages.WorkoutMesgs.FirstOrDefault()?.GetWktNameAsString()?.Trim();
        return WorkoutImporter.Build(name, segments, isRelative, warnings, detectedType);
    }

    private static FitMessages Read(string filename)
    {
        using var fitSource = new FileStream(filename, FileMode.Open, FileAccess.Read);
        var decode = new Decode();
        // The file is checked as FIT and for integrity before decoding, so corrupt files fail with
        // one message.
        if (!decode.IsFIT(fitSource) || !decode.CheckIntegrity(fitSource))
        {
            throw new InvalidOperationException("Die Datei ist keine gültige FIT-Datei.");
        }

        var listener = new FitListener();
        // The listener collects every decoded message into the FitMessages returned below.
        decode.MesgEvent += listener.OnMesg;
        try
        {
            decode.Read(fitSource);
        }
        catch (FitException ex)
        {
            // SDK decode errors are rethrown as InvalidOperationException, like every other
            // failure here.
            throw new InvalidOperationException("Die FIT-Datei kann nicht gelesen werden: " + ex.Message, ex);
        }

        return listener.FitMessages;
    }

    /// <summary>
    /// Caps the repeat count, and its square (1,000,000) caps the total segment count.
    /// </summary>
    private const uint MaxRepeat = 1000u;

    // DurationValue is the step (message) index, not the position in the list.
    private static void Repeat(WorkoutStepMesg step, List<WorkoutImporter.Segment> segments, Dictionary<int, int> segmentStart)
    {
        // Appends repeats − 1 copies of every segment from the repeat's first step to the end.
        // Example: 3 segments, start at segment 1, repeats 4: two segments are copied three times,
        // giving 9 segments.
        var first = step.GetDurationValue();
        var repeats = step.GetTargetValue();
        // A missing value, or an index not seen yet such as a later step, leaves the segments
        // unchanged.
        if (first == null || repeats == null || !segmentStart.TryGetValue((int)first.Value, out var startSegment))
        {
            return;
        }

        if (repeats > MaxRepeat)
        {
            throw new InvalidOperationException($"Wiederholungen über {MaxRepeat}-mal werden nicht unterstützt.");
        }

        // The copy includes segments added by earlier, nested repeats. It is taken as a list so
        // the appends below don't alter it.
        var repeated = segments.Skip(startSegment).ToList();
        // The long arithmetic keeps the size check from overflowing before the limit is compared.
        if (repeats.Value > 1u
            && segments.Count + (long)repeated.Count * (repeats.Value - 1u) > (long)MaxRepeat * MaxRepeat)
        {
            throw new InvalidOperationException("Verschachtelte Wiederholungen ergeben zu viele Abschnitte und werden nicht unterstützt.");
        }

        // Starting at 1 counts the segments already present, so 0 or 1 repeats add nothing.
        for (var i = 1u; i < repeats; i++)
        {
            segments.AddRange(repeated);
        }
    }

    // Null when the step names no absolute or relative power or pulse range.
    private static Target? ReadTarget(WorkoutStepMesg step, List<string> warnings)
    {
        if (step.GetTargetType() is not (WktStepTarget.Power or WktStepTarget.HeartRate))
        {
            warnings.Add("Schritte ohne Leistungs- oder Pulsvorgabe halten die vorherige Vorgabe.");
            return null;
        }

        // A null target value passes, because only a positive value denotes a zone.
        if (step.GetTargetValue() is > 0)
        {
            warnings.Add("Zonen-Vorgaben werden nicht unterstützt (nur Wertebereiche) - die vorherige Vorgabe wird gehalten.");
            return null;
        }

        // Low and high are used if present, so a one-sided range still gives a target.
        var values = new[]
        {
            step.GetCustomTargetValueLow(), step.GetCustomTargetValueHigh()
        }.Where(x => x != null).Select(x => x!.Value).ToArray();
        if (values.Length == 0)
        {
            warnings.Add("Schritte ohne Leistungs- oder Pulsvorgabe halten die vorherige Vorgabe.");
            return null;
        }

        if (step.GetTargetType() == WktStepTarget.HeartRate)
        {
            // Any value above 100 is taken as bpm instead of a percentage of maximum pulse.
            if (values.Any(t => t > PulseBpmOffset))
            {
                warnings.Add("Pulsvorgaben in bpm werden nicht unterstützt (nur % Maximalpuls) - die vorherige Vorgabe wird gehalten.");
                return null;
            }

            // A pulse range is averaged to a single target.
            return new Target(ProfileType.PulseControlled, true, values.Average(x => (decimal)x));
        }

        // A watt value is above 1000, a percentage of FTP below.
        var watts = values[0] > PowerWattOffset;
        // The first value decides watts or percentage, and values on the other side are dropped.
        // Example: 1200 and 1300 average to 1250, minus 1000 gives 250 W absolute; 80 and 90 give
        // 85 % relative.
        var power = values.Where(x => (x > PowerWattOffset) == watts).Average(x => (decimal)x) - (watts ? PowerWattOffset : 0);
        return new Target(ProfileType.PowbrinoLinled, !watts, power);
    }

    // ProfileType distinguishes heart rate from power - the two methods differ.
    private sealed record Target(ProfileType ProfileType, bool IsRelative, decimal Value);
}
