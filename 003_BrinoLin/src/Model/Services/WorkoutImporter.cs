using System.Xml.Linq;
using BrinoLin.Selections;

namespace BrinoLin.Model.Services;

/// <summary>
/// Imports structured workout files (ZWO, MRC/ERG, FIT) into the app's profile format: a ProfileType
/// plus a list of ProfilePoints (position = minute, height = percent of FTP for relative files,
/// absolute watts otherwise).
/// </summary>
public static class WorkoutImporter
{
	private static readonly decimal RampStepMinutes = 0.5M;

	/// <summary>Dispatches on the file extension.</summary>
	public static WorkoutImportResult ImportFile(string filename)
	{
		// The match ignores case, so ".ZWO" is accepted as well.
		var extension = Path.GetExtension(filename).ToLowerInvariant();

		return extension switch
		{
			".zwo" => ImportZwo(XDocument.Load(filename)),
			".mrc" or ".erg" => ImportMrcErg(File.ReadAllLines(filename)),
			".fit" => FitWorkout.Import(filename),
			_ => throw new InvalidOperationException("Dateityp " + extension + " wird nicht unterstützt (unterstützt: ZWO, MRC, ERG, FIT).")
		};
	}

	/// <summary>Reads the &lt;workout&gt; element's child segments in document order.</summary>
	public static WorkoutImportResult ImportZwo(XDocument doc)
	{
		var warnings = new List<string>();
		var segments = new List<Segment>();
		var workout = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "workout");

		if (workout is null)
		{
			throw new InvalidOperationException("Datei enthält keinen Workout-Abschnitt.");
		}

		foreach (var element in workout.Elements())
		{
			switch (element.Name.LocalName)
			{
				case "Warmup":
				case "Cooldown":
				case "Ramp":
					segments.Add(new Segment(Seconds(element, "Duration"), Number(element, "PowerLow"), Number(element, "PowerHigh")));
					break;
				case "SteadyState":
					segments.Add(new Segment(Seconds(element, "Duration"), Number(element, "Power"), Number(element, "Power")));
					break;
				case "IntervalsT":
					{
						// A missing Repeat attribute counts as 0, which adds no intervals.
						// Fractional values are truncated.
						var repeat = (int) Number(element, "Repeat");

						for (var i = 0; i < repeat; i++)
						{
							segments.Add(new Segment(Seconds(element, "OnDuration"), Number(element, "OnPower"), Number(element, "OnPower")));
							segments.Add(new Segment(Seconds(element, "OffDuration"), Number(element, "OffPower"), Number(element, "OffPower")));
						}
						break;
					}
				case "FreeRide":
				case "MaxEffort":
					// no target power at all: hold the previous power for the given duration
					segments.Add(new Segment(Seconds(element, "Duration"), 0, 0, true));
					warnings.Add(element.Name.LocalName + " hat keine Zielleistung - die vorherige Leistung wird für " + FormatMinutes(Seconds(element, "Duration")) + " gehalten.");
					break;
				case "textevent":
					// cue markers, not workout points
					break;
				default:
					warnings.Add("Element " + element.Name.LocalName + " wird nicht unterstützt und wurde übersprungen.");
					break;
			}
		}

		return Build(doc.Root!.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim(), segments, relative: true, warnings);
	}

	private static decimal Number(XElement e, string attribute)
	{
		var value = (string?) e.Attribute(attribute);

		// Missing or blank attributes read as 0. Other values must use invariant-culture
		// formatting, or the parse throws.
		return string.IsNullOrWhiteSpace(value) ? 0 : decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// This attribute value is in seconds. It is divided by 60 so that the returned value is in
	/// minutes, the unit every Segment uses.
	/// </summary>
	private static decimal Seconds(XElement e, string attribute) => Number(e, attribute) / 60M;

	/// <summary>
	/// Format: an optional "[COURSE HEADER]" ... "[END COURSE HEADER]" block, a "[COURSE DATA]"
	/// header, then sorted "minutes&lt;whitespace&gt;power" points (PERCENT mode) or "minutes&lt;
	/// whitespace&gt;watts" (WATTS mode; watts are kept as absolute values).
	/// </summary>
	public static WorkoutImportResult ImportMrcErg(IEnumerable<string> lines)
	{
		var units = (bool?) null;
		var inData = false;
		var points = new List<(decimal Minute, decimal Value)>();

		foreach (var raw in lines)
		{
			var line = raw.Trim();

			if (line.Length == 0)
			{
				continue;
			}

			// Any bracketed header switches the data mode. Only "[COURSE DATA]" enables point
			// parsing, and every other header, including its closing tag, turns it off.
			if (line.StartsWith('['))
			{
				inData = line.Equals("[COURSE DATA]", StringComparison.OrdinalIgnoreCase);

				continue;
			}

			if (!inData)
			{
				// The units line is only recognised outside the data section. If it appears more
				// than once, the last occurrence wins.
				var unitsMatch = UnitsHeader.Match(line);

				if (unitsMatch.Success)
				{
					units = unitsMatch.Groups[1].Value.Equals("PERCENT", StringComparison.OrdinalIgnoreCase);
				}

				continue;
			}

			var parts = line.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries);

			// A comma is accepted as the decimal separator. Extra columns after the second are
			// ignored.
			if (parts.Length < 2 || !decimal.TryParse(parts[0].Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var minute) || !decimal.TryParse(parts[1].Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value))
			{
				throw new InvalidOperationException("Zeile \"" + line + "\" ist keine gültige Zeit/Leistungs-Angabe.");
			}

			points.Add((minute, value));
		}

		if (units is null)
		{
			throw new InvalidOperationException("Datei enthält keine Angabe \"MINUTES PERCENT\" bzw. \"MINUTES WATTS\".");
		}

		// Consecutive points form a linear segment from one point's power to the next's.
		// A zero-length interval contributes no segment (Build's own guard drops it too).
		var segments = new List<Segment>();

		// Each point spans to the next one. The last point only closes the final segment, so a
		// file with a single point yields no segments.
		for (var i = 0; i < points.Count - 1; i++)
		{
			var minutes = points[i + 1].Minute - points[i].Minute;

			if (minutes <= 0)
			{
				continue;
			}

			// In PERCENT mode the values are turned into fractions so that Build's scale of 100
			// restores them. For example, 75 becomes 0.75 and then 75 %. WATTS values pass through
			// unchanged.
			var unitScale = units.Value ? 100M : 1M;

			segments.Add(new Segment(minutes, points[i].Value / unitScale, points[i + 1].Value / unitScale));
		}

		return Build(null, segments, relative: units.Value, [], null);
	}

	/// <summary>
	/// Shared by the importers: turns segments into the app's step list. Linear segments
	/// (where From != To) are split into RampStepMinutes steps, each taking the interpolated
	/// power at its midpoint, rounded to the grid (1 % relative, 5 W absolute). Adjacent steps
	/// with the same power collapse into one point. Constant and hold segments emit exactly one
	/// step; a hold segment keeps the previous power.
	/// </summary>
	internal static WorkoutImportResult Build(string? name, List<Segment> segments, bool relative, List<string> warnings, ProfileType? profileType = null)
	{
		// Segments with zero or negative length are dropped first. That way a file with only such
		// segments still ends in the empty-workout error.
		segments = segments.Where(s => s.Minutes > 0).ToList();

		if (segments.Count == 0)
		{
			throw new InvalidOperationException("Datei enthält keine Workout-Abschnitte.");
		}

		var scale = relative ? 100M : 1M;
		var grid = relative ? 1M : 5M;
		var points = new List<ProfilePoint>();
		var position = 0M;
		var lastHeight = 0M;

		foreach (var segment in segments)
		{
			// A ramp is cut into RampStepMinutes pieces, rounded up, so no piece is longer than
			// half a minute. For example, 1.2 minutes gives 3 steps of 0.4 minutes each. Constant
			// and hold segments always give a single step.
			var steps = segment.Hold || segment.From == segment.To ? 1 : (int) Math.Ceiling(segment.Minutes / RampStepMinutes);
			var stepLength = segment.Minutes / steps;

			for (var i = 0; i < steps; i++)
			{
				// A hold copies the last emitted power. A hold at the very start therefore gets 0.
				var height = segment.Hold
					? lastHeight
					: Math.Round((segment.From + (segment.To - segment.From) * (i + 0.5M) / steps) * scale / grid) * grid;

				// A point is only added when the power changes, so the position marks the start of
				// each level. The first point is always added, even at zero power.
				if (points.Count == 0 || height != lastHeight)
				{
					points.Add(new ProfilePoint { Position = Math.Round(position, 4), Height = height });
				}

				lastHeight = height;
				position += stepLength;
			}
		}

		// The closing point marks the total duration and repeats the last power, so the final
		// level has an end time.
		points.Add(new ProfilePoint { Position = Math.Round(position, 4), Height = lastHeight });

		return new WorkoutImportResult
		{
			Name = name,
			IsRelative = relative,
			ProfileType = profileType ?? ProfileType.PowbrinoLinled,
			Points = points,
			Warnings = warnings,
		};
	}

	public static readonly string[] SupportedExtensions = [".zwo", ".mrc", ".erg", ".fit"];
	private static string FormatMinutes(decimal minutes) => minutes.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " min";
	private static readonly System.Text.RegularExpressions.Regex UnitsHeader = new(@"^\s*MINUTES\s+(PERCENT|WATTS)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
	internal sealed record Segment(decimal Minutes, decimal From, decimal To, bool Hold = false);
}
