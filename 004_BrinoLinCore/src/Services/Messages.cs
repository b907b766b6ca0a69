/*
 * Holds the message keys for translated migration texts, and each value equals its field name.
 * Callers pass a key to the text provider together with their class name, so BelowMinVersion in
 * the migration service is looked up under the resource key MigrationService.BelowMinVersion.
 */
namespace BrinoLin.Core.Services
{
    public static class Messages
    {
        public static readonly string ErrorDetectingDatabaseVersion = "ErrorDetectingDatabaseVersion";
        public static readonly string BelowMinVersion = "BelowMinVersion";
        public static readonly string AboveModelVersion = "AboveModelVersion";
        public static readonly string CreatingNewDatabase = "CreatingNewDatabase";
        public static readonly string DatabaseSuccessfullyCreated = "DatabaseSuccessfullyCreated";
        public static readonly string ExecutingMigration = "ExecutingMigration";
        public static readonly string MigrationSuccesful = "MigrationSuccesful";
        public static readonly string MigrationCompleted = "MigrationCompleted";
        public static readonly string NotExpectedVersion = "NotExpectedVersion";
        public static readonly string ErrorMigrating = "ErrorMigrating";
        public static readonly string ErrorCopyingTable = "ErrorCopyingTable";
        public static readonly string TableDifference = "TableDifference";
    }
}
