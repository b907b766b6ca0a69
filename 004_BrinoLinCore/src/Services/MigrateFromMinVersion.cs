/*
 * Copies the data of an old SQLite database into a new database file whose schema already exists,
 * one table at a time. ExecuteAsync attaches the old file to the new connection under the alias
 * OLD. CopyTableAsync then compares the lowercased column lists read from both sides and issues
 * one INSERT ... SELECT per table over the columns both share. If the new schema of a table has a
 * column the old one lacks, the copy stops with a translated TableDifference error; surplus old
 * columns are only logged.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;

namespace BrinoLin.Core.Services
{
    internal class MigrateFromMinVersion
    {
        internal MigrateFromMinVersion(IMvxTextProvider textProvider, ILogger<MigrateFromMinVersion> logger)
        {
            TextProvider = textProvider;
            Logger = logger;
        }

        private IMvxTextProvider TextProvider { get; }
        private ILogger Logger { get; }

        private string Translate(string name, params object[] formatArgs) =>
            TextProvider.GetText(null, nameof(MigrateFromMinVersion), name, formatArgs);

        internal async Task ExecuteAsync(string oldDatabasePath, string newDatabasePath)
        {
            // Pooling is off so that disposing the connections closes the files at once, which
            // leaves them free for the caller to delete or copy.
            string oldDatabasePathConnection = $"Data source={oldDatabasePath};Pooling=false";
            string newDatabasePathConnection = $"Data source={newDatabasePath};Pooling=false";
            using SqliteConnection conOld = new(oldDatabasePathConnection);
            using (SqliteConnection conNew = new(newDatabasePathConnection))
            {
                await conOld.OpenAsync();
                await conNew.OpenAsync();
                using SqliteCommand attachCmd = conNew.CreateCommand();
                // The copies run on conNew and read the old rows through this alias; conOld is
                // used only to read the old column lists.
                attachCmd.CommandText = "ATTACH DATABASE @oldDatabasePath AS OLD";
                attachCmd.Parameters.AddWithValue("@oldDatabasePath", oldDatabasePath);
                await attachCmd.ExecuteNonQueryAsync();
                // Order matters here: the Preferences filter reads the new User table, so User
                // must be filled before Preferences is copied.
                await CopyTableAsync("User", conOld, conNew);
                await CopyTableAsync("Gearshifter", conOld, conNew);
                await CopyTableAsync("Gear", conOld, conNew);
                await CopyTableAsync("Preferences", conOld, conNew);
                await CopyTableAsync("ProfileFolder", conOld, conNew);
                await CopyTableAsync("Profile", conOld, conNew);
                await CopyTableAsync("ProfilePoint", conOld, conNew);
                await CopyTableAsync("ProfileTraining", conOld, conNew);
                await CopyTableAsync("Training", conOld, conNew);
                await CopyTableAsync("TrainingPoint", conOld, conNew);
                await CopyTableAsync("RecoveryPulse", conOld, conNew);
            }
        }

        private async Task CopyTableAsync(string tableName, SqliteConnection conOld, SqliteConnection conNew)
        {
            // Prüfen, ob alle Spalten der neuen Tabelle auch in der alten Tabelle existieren.
            List<string> colNamesOld = await ReadColNamesAsync(tableName, conOld);
            List<string> colNamesNew = await ReadColNamesAsync(tableName, conNew);
            // Example: old columns id, legacy and name with new columns id and name give no
            // differences, ignore legacy and copy id,name. New columns id, mail and name would
            // throw here, because mail has no source.
            IEnumerable<string> differences = colNamesNew.Except(colNamesOld);
            if (differences.Any())
            {
                throw new Exception(Translate(Messages.TableDifference, tableName));
            }

            // Die Alt-DB kann Spalten haben, die das neue Modell nicht mehr kennt.
            // Diese überzähligen Alt-Spalten bleiben beim Kopieren außen vor.
            List<string> ignoredOldColumns = colNamesOld.Except(colNamesNew).ToList();
            if (ignoredOldColumns.Count > 0)
            {
                Logger.LogInformation("Tabelle {Table}: überzählige Alt-Spalten werden nicht übernommen: {Columns}",
                    tableName, string.Join(", ", ignoredOldColumns));
            }

            // Kopiert werden nur die Spalten, die auf beiden Seiten existieren.
            List<string> copyColumns = colNamesOld.Intersect(colNamesNew).ToList();
            string strCols = string.Join(',', copyColumns);
            string s2Where = AdditionalWhere(tableName);
            // For tables without an extra filter, AdditionalWhere returns null, and the
            // interpolation turns that into an empty string.
            string sql = $"INSERT INTO {tableName} ({strCols}) SELECT {strCols} FROM OLD.{tableName}\r\n{s2Where}";
            using SqliteCommand copyCmd = conNew.CreateCommand();
            copyCmd.CommandText = sql;
            int result = await copyCmd.ExecuteNonQueryAsync();
            Logger.LogInformation("Tabelle {Table}: {RowsCopied} Zeile(n) kopiert", tableName, result);
        }

        /// <summary>
        /// Only Preferences rows whose User_id matches a user id are copied. The unqualified user
        /// table resolves to the main, new database, which the User copy has already filled.
        /// </summary>
        private string AdditionalWhere(string tableName) => tableName switch
        {
            "Preferences" => "WHERE User_id in (select id from user)",
            _ => null
        };

        private async Task<List<string>> ReadColNamesAsync(string tableName, SqliteConnection con)
        {
            List<string> colNames = [];
            string info = "PRAGMA TABLE_INFO(" + tableName + ")";

            using SqliteCommand command = con.CreateCommand();
            command.CommandText = info;
            using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                colNames.Add(reader.GetString(1).ToLower());
            }
            return colNames.OrderBy(x => x).ToList();
        }
    }
}
