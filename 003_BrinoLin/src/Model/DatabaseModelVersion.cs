using Microsoft.EntityFrameworkCore.Migrations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BrinoLin.Model
{
  /// <summary>
  /// Leitet die Versionsnummer des Datenbank-Schemas ab — aus dem **Namen** der Klasse der neuesten
  /// EF-Core-Migration (Konvention: <c>Version_a_b_c_d</c>, z.B. <c>Version_3_1_4_0</c> → 3.1.4.0).
  /// </summary>
  public static class DatabaseModelVersion
  {
    /// <summary>
    /// The pattern is anchored, so extra suffixes such as "Version_1_2_3_4b" are rejected.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^Version_(?<a>\d+)_(?<b>\d+)_(?<c>\d+)_(?<d>\d+)$");

    /// <summary>Die Schemaversion der App = Version aus der Klasse der neuesten Migration.</summary>
    public static Version Current { get; } = FromMigrations(typeof(DatabaseModelVersion).Assembly.GetTypes());

    /// <summary>
    /// Die Schemaversion zu einer Menge von Typen — **rein typbasiert, ohne Datenbank-Zugriff**.
    /// Es zählt die neueste Migration (letzte ID in ordinaler Sortierung, Schema <c>yyyyMMddHHmmss_Name</c>).
    /// Wirft, wenn keine Migration vorhanden ist.
    /// </summary>
    public static Version FromMigrations(IEnumerable<Type> types)
    {
      // Migration IDs start with a 14-digit timestamp, so ordinal order equals time order. For
      // example, "20240102000000_…" sorts after "20231231235959_…".
      var latest = types
        .Select(type => type.GetCustomAttribute<MigrationAttribute>()?.Id)
        .Where(id => id != null)
        .OrderBy(id => id, StringComparer.Ordinal)
        .LastOrDefault();

      if (latest == null)
      {
        throw new InvalidOperationException("Keine EF-Migration gefunden, aus der sich die Datenbankversion ableiten ließe.");
      }

      return FromMigrationId(latest);
    }

    /// <summary>Die Schemaversion aus einer Migrations-ID (<c>yyyyMMddHHmmss_Name</c> oder reiner Name <c>Version_a_b_c_d</c>).</summary>
    public static Version FromMigrationId(string migrationId)
    {
      // Only the first underscore separates the timestamp, so "20240101120000_Version_3_1_4_0"
      // yields "Version_3_1_4_0".
      var separator = migrationId.IndexOf('_');
      var name = separator < 0 ? migrationId : migrationId[(separator + 1)..];

      var match = NamePattern.Match(name);

      if (!match.Success)
      {
        throw new InvalidOperationException(
          $"Die neueste Migration '{migrationId}' heißt nicht Version_a_b_c_d (z.B. Version_3_1_4_0), daraus lässt sich keine Datenbankversion ableiten.");
      }

      // The digits are matched by \d+, but int.Parse still throws on a group larger than
      // int.MaxValue.
      return new Version(
        int.Parse(match.Groups["a"].Value),
        int.Parse(match.Groups["b"].Value),
        int.Parse(match.Groups["c"].Value),
        int.Parse(match.Groups["d"].Value));
    }
  }
}
