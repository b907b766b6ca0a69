/*
 * Routes an activity file to the importer matching its extension, after checking that a path was
 * given and the file exists. XML is ambiguous, so its first element decides between the Apple
 * Health and TCX importers, and any other XML is rejected. Importers receive the path rather than
 * an open stream, so each one reads the file itself.
 */
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Import;

public sealed class ActivityImportService
{
    private readonly FitActivityImporter _fit = new();

    private readonly TcxActivityImporter _tcx = new();

    private readonly GpxActivityImporter _gpx = new();

    private readonly AppleHealthImporter _appleHealth = new();

    public ActivityImportResult ImportFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException(
                "Es wurde keine Importdatei angegeben.",
                nameof(path));

        if (!File.Exists(path))
            throw new FileNotFoundException(
                "Die Importdatei wurde nicht gefunden.",
                path);

        // Lowercasing lets ".FIT" match ".fit". A file without an extension gives an empty string
        // and reaches the NotSupportedException arm.
        string extension = Path
            .GetExtension(path)
            .ToLowerInvariant();

        return extension switch
        {
            ".fit" => _fit.Import(path),
            ".tcx" => _tcx.Import(path),
            ".gpx" => _gpx.Import(path),
            ".zip" => _appleHealth.ImportZip(path),
            ".xml" => ImportXml(path),
            _ => throw new NotSupportedException(
                $"Das Dateiformat '{extension}' wird noch nicht unterstützt.")
        };
    }

    private ActivityImportResult ImportXml(string path)
    {
        using var stream = File.OpenRead(path);

        // Ignoring the DTD lets files that carry a DOCTYPE be read, where the reader's default
        // setting would throw on it.
        var settings = new System.Xml.XmlReaderSettings
        {
            IgnoreComments = true,
            IgnoreWhitespace = true,
            DtdProcessing = System.Xml.DtdProcessing.Ignore
        };

        using var reader = System.Xml.XmlReader.Create(stream, settings);

        while (reader.Read())
        {
            if (reader.NodeType != System.Xml.XmlNodeType.Element)
                continue;

            if (reader.LocalName.Equals(
                    "HealthData",
                    StringComparison.OrdinalIgnoreCase))
            {
                return _appleHealth.ImportXml(path);
            }

            if (reader.LocalName.Equals(
                    "TrainingCenterDatabase",
                    StringComparison.OrdinalIgnoreCase))
            {
                return _tcx.Import(path);
            }

            // Only the first element is checked. An unknown root element, or a file with no
            // element at all, ends at the exception below.
            break;
        }

        throw new InvalidDataException(
            "Die XML-Datei ist weder ein Apple-Health-Export noch eine TCX-Datei.");
    }
}
