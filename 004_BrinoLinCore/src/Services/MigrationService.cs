using System.Text.RegularExpressions;
using BrinoLin.Model.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Localization;
using Microsoft.Data.Sqlite;

namespace BrinoLin.Core.Services
{
    internal class MigrationService : IMigrationService
    {
        /// <summary>
        /// Oldest database version that can be migrated; a database at exactly this version takes
        /// the full rebuild path in MigrateAsync.
        /// </summary>
        readonly Version MinVersion = new("2.2.3.53");

        public MigrationService(ILogger<MigrationService> logger, IMvxIoCProvider iocProvider, IMvxTextProvider textProvider)
        {
            Logger = logger;
            IoCProvider = iocProvider;
            TextProvider = textProvider;
        }

        private ILogger Logger { get; }
        private IMvxIoCProvider IoCProvider { get; }
        private IMvxTextProvider TextProvider { get; }

        /// <summary>
        /// Liefert den übersetzten Text für einen Message-Key des MigrationService.
        /// </summary>
        private string Translate(string name, params object[] formatArgs) =>
            TextProvider.GetText(null, nameof(MigrationService), name, formatArgs);

        /// <summary>
        /// Returns whether migrations are pending, together with the database and model versions.
        /// Version errors are thrown as exceptions with translated messages rather than returned.
        /// </summary>
        public async Task<(bool, Version, Version)> MigrationNeededAsync(string databasePath)
        {
            using EcContext context = new(databasePath);
            Version? modelVersion;
            Version? databaseVersion;
            try
            {
                modelVersion = context.ModelVersion;
                databaseVersion = context.DatabaseVersion;
            }
            catch (Exception ex)
            {
                // Any failure while reading either version is rethrown with the database path in
                // the translated message and the original exception as the inner exception.
                throw new Exception(Translate(Messages.ErrorDetectingDatabaseVersion, databasePath), ex);
            }

            if (databaseVersion < MinVersion)
            {
                throw new Exception(Translate(Messages.BelowMinVersion, MinVersion, databaseVersion));
            }

            if (databaseVersion > modelVersion)
            {
                throw new Exception(Translate(Messages.AboveModelVersion,
                    databaseVersion.ToString(3), modelVersion.ToString(3)));
            }

            bool neededMigrations = (await context.Database.GetPendingMigrationsAsync()).Any();
            return (neededMigrations, databaseVersion, modelVersion);
        }

        /// <summary>
        /// Returns the path of the database to use: the input path when nothing was pending,
        /// otherwise the newest migrated file.
        /// </summary>
        public async Task<string> MigrateAsync(string databasePath)
        {
            Version databaseVersion;
            Version modelVersion;
            using (EcContext context = new(databasePath))
            {
                databaseVersion = context.DatabaseVersion;
                modelVersion = context.ModelVersion;
            }

            Version startVersion = databaseVersion;
            string resultPath = databasePath;

            // 2.x -> 3.0 ist ein Bruch im Schema: Hier ist eine vollstaendige Migration vonnoeten.
            if (databaseVersion == MinVersion)
            {
                resultPath = await MigrateFromMinVersionAsync(databasePath);
                databaseVersion = new Version("3.0.0.0");
            }

            // Ausstehende Standard-Migrationen werden auf die (ggf. bereits migrierte) Datenbank angewendet.
            bool standardMigrationNeeded;
            using (EcContext context = new(resultPath))
            {
                standardMigrationNeeded = (await context.Database.GetPendingMigrationsAsync()).Any();
            }

            if (standardMigrationNeeded)
            {
                string intermediatePath = resultPath;
                try
                {
                    resultPath = await StandardMigrationAsync(intermediatePath, databaseVersion, modelVersion);
                }
                catch
                {
                    // Zwischenstufe entfernen, damit sie nicht als halbfertige Datenbank im Verzeichnis verbleibt.
                    if (intermediatePath != databasePath)
                    {
                        TryDeleteDatabase(intermediatePath);
                    }
                    throw;
                }
                // Zwischenstufe der Migration nicht aufheben, um nicht viele Datenbanken anzusammeln
                if (intermediatePath != databasePath)
                {
                    TryDeleteDatabase(intermediatePath);
                }
            }

            // VACUUM schrumpft die migrierte Datenbankdatei.
            if (resultPath != databasePath)
            {
                // A changed path means a new file was written, so only then is the file vacuumed
                // and completion logged.
                Vacuum(resultPath);
                Logger.LogInformation(Translate(Messages.MigrationCompleted,
                    Path.GetFileName(databasePath), startVersion, Path.GetFileName(resultPath), modelVersion));
            }

            return resultPath;
        }

        private void Vacuum(string databasePath)
        {
            try
            {
                // The sizes before and after are read from the file only for the log. Any failure
                // is logged as a warning and not thrown.
                long sizeBefore = new FileInfo(databasePath).Length;
                using (EcContext context = new(databasePath))
                {
                    context.Database.ExecuteSqlRaw("VACUUM");
                }
                long sizeAfter = new FileInfo(databasePath).Length;
                Logger.LogInformation("VACUUM nach Migration: {Before:N0} -> {After:N0} Bytes.", sizeBefore, sizeAfter);
            }
            catch (Exception ex)
            {
                // VACUUM ist rein kosmetisch: Die migrierte Datenbank ist auch bei fehlgeschlagenem VACUUM benutzbar.
                Logger.LogWarning(ex, "VACUUM der migrierten Datenbank {Path} ist fehlgeschlagen.", databasePath);
            }
        }

        /// <summary>
        /// Legt eine neue Datenbank an und wendet die gesamte Migrations-Historie bis zur aktuellen
        /// Modellversion an.
        /// </summary>
        public async Task CreateNewDatabaseAsync(string databasePath)
        {
            Logger.LogInformation(Translate(Messages.CreatingNewDatabase, databasePath));
            using (EcContext? context = new(databasePath))
            {
                // Without a target, the migrator applies every migration in the history, building
                // the full current schema in the empty file.
                await context.GetInfrastructure().GetService<IMigrator>().MigrateAsync();

                // This Prefs instance comes from the global MvvmCross container, rather than being
                // built on this context as it is in the migration methods.
                Prefs prefs = Mvx.IoCProvider!.Resolve<Prefs>();
                prefs.DatabaseVersion = context.ModelVersion.ToString();
                prefs.SaveChanges();
            }

            Logger.LogInformation(Translate(Messages.DatabaseSuccessfullyCreated));
        }

        private async Task<string> StandardMigrationAsync(string databasePath, Version databaseVersion, Version modelVersion)
        {
            // Works on a copy: the source file is first copied to the new versioned name, and only
            // the copy is migrated and stamped with the model version. On any failure the copy is
            // deleted and the error is wrapped as ErrorMigrating.
            FileInfo fileInfo = new(databasePath);
            string filename = StripVersionSuffix(Path.GetFileNameWithoutExtension(databasePath));
            string newDatabasePath = GetUniqueFilename(fileInfo.Directory!.FullName, filename, modelVersion);
            Logger.LogInformation(Translate(Messages.ExecutingMigration, databaseVersion, modelVersion, newDatabasePath));

            File.Copy(databasePath, newDatabasePath);
            try
            {
                using (EcContext? context = new(newDatabasePath))
                {
                    await context.GetInfrastructure().GetService<IMigrator>().MigrateAsync();
                }

                EcContext debContext = new(newDatabasePath);
                Prefs prefs = new(debContext) { DatabaseVersion = modelVersion.ToString() };
                prefs.SaveChanges();
            }
            catch (Exception ex)
            {
                File.Delete(newDatabasePath);
                throw new Exception(Translate(Messages.ErrorMigrating), ex);
            }

            Logger.LogInformation(Translate(Messages.MigrationSuccesful));
            return newDatabasePath;
        }

        private async Task<string> MigrateFromMinVersionAsync(string databasePath)
        {
            Version? databaseVersion = null;
            try
            {
                using (EcContext context = new(databasePath))
                {
                    databaseVersion = context.DatabaseVersion;
                }
                // Rechecks the version read from the file, so only a database at exactly
                // MinVersion gets rebuilt; the outer catch wraps this error as well.
                if (databaseVersion != MinVersion)
                {
                    throw new Exception(Translate(Messages.NotExpectedVersion, databaseVersion, MinVersion));
                }

                FileInfo fileInfo = new(databasePath);
                Version initialVersion = new("3.0.0.0");
                string filename = StripVersionSuffix(Path.GetFileNameWithoutExtension(databasePath));
                string newDatabasePath = GetUniqueFilename(fileInfo.Directory!.FullName, filename, initialVersion);
                Logger.LogInformation(Translate(Messages.ExecutingMigration, MinVersion, initialVersion, newDatabasePath));

                try
                {
                    using (EcContext context = new(newDatabasePath))
                    {
                        // Leeres Schema bis zur Migration Version3000 anlegen.
                        await context.GetInfrastructure().GetService<IMigrator>().MigrateAsync("Version3000");
                    }

                    MigrateFromMinVersion migrateFromMinVersion = new(TextProvider, IoCProvider.Resolve<ILogger<MigrateFromMinVersion>>());
                    await migrateFromMinVersion.ExecuteAsync(databasePath, newDatabasePath);

                    EcContext debContext = new(newDatabasePath);
                    Prefs prefs = new(debContext) { DatabaseVersion = initialVersion.ToString() };
                    prefs.SaveChanges();
                    Logger.LogInformation(Translate(Messages.MigrationSuccesful));
                    return newDatabasePath;
                }
                catch (Exception ex)
                {
                    // The half-built file is removed before the error is wrapped. The outer catch
                    // then wraps this exception once more with the source path and version.
                    File.Delete(newDatabasePath);
                    throw new Exception(Translate(Messages.ErrorMigrating), ex);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Fehler bei der Migration der Datenbank {databasePath}, Version {databaseVersion}", ex);
            }
        }

        public async Task CopyTableAsync(EcContext newContext, string tableName)
        {
            string? sql = null;
            try
            {
                string quotedTableName = "\"" + tableName.Replace("\"", "\"\"") + "\"";
                sql = "INSERT INTO " + quotedTableName + " SELECT * FROM OLD." + quotedTableName;
                await newContext.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(Translate(Messages.ErrorCopyingTable, tableName, sql!), ex);
            }
        }

        internal static string StripVersionSuffix(string fileNameWithoutExtension)
        {
            Match match = Regex.Match(fileNameWithoutExtension,
                @"^(?<base>.+)[._]\d+\.\d+\.\d+\.\d+(?:_\d+)?$");
            return match.Success ? match.Groups["base"].Value : fileNameWithoutExtension;
        }

        // Loescht eine Datenbankdatei samt ihrer SQLite-Nebendateien (-journal, -wal, -shm).
        // Restliche Verbindungen sind via ClearAllPools freigegeben; ein Fehlschlag wird nur protokolliert.
        public void TryDeleteDatabase(string databasePath)
        {
            // Clearing the connection pools releases pooled handles that would otherwise keep the
            // files open and make deletion fail.
            SqliteConnection.ClearAllPools();
            string[] files = new[]
            {
                databasePath,
                databasePath + "-journal",
                databasePath + "-wal",
                databasePath + "-shm"
            };
            // Each file is tried on its own, so one failure does not stop the others. File.Delete
            // does not throw for a side file that does not exist.
            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Datenbank {Path} konnte nach fehlgeschlagener Migration nicht gelöscht werden.", file);
                }
            }
        }

        private static string GetUniqueFilename(string directoryPath, string baseFilename, Version version)
        {
            string path = Path.Combine(directoryPath, $"{baseFilename}.{version}.db");
            int counter = 0;
            // Example: if data.3.1.0.0.db exists, the next names tried are data.3.1.0.0_1.db,
            // data.3.1.0.0_2.db and so on, until a free name is found.
            while (File.Exists(path))
            {
                counter++;
                path = Path.Combine(directoryPath, $"{baseFilename}.{version}_{counter}.db");
            }
            return path;
        }
    }
}
