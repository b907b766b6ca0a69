/*
 * Entity Framework Core context over a SQLite file holding users, devices, preferences, profiles
 * in folders, and trainings with their points and recovery pulses. OnConfiguring takes the file
 * from settings or from a path given at construction, turns on lazy-loading proxies and sends
 * migration log messages to Serilog. OnModelCreating sets which deletions cascade and which are
 * refused, and maps several property types to text columns. DatabaseVersion reads the stored
 * version straight from the file, to set beside ModelVersion.
 */
using System;
using System.Data;
using BrinoLin.Core.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Serilog;

namespace BrinoLin.Model.Services
{
    public class EcContext : DbContext
    {
        /// <summary>
        /// Taken once per context instance from DatabaseModelVersion.Current; it is the version
        /// this model expects.
        /// </summary>
        public Version ModelVersion { get; } = DatabaseModelVersion.Current;

        public Version DatabaseVersion
        {
            get
            {
                // Each read runs a raw query outside the entity sets; a connection opened by
                // OpenConnection stays open until it is closed or the context is disposed.
                using (var command = Database.GetDbConnection().CreateCommand())
                {
                    command.CommandText = "select value from Preferences where key = 'Database|Version'";
                    command.CommandType = CommandType.Text;
                    Database.OpenConnection();
                    // The stored value must be text the Version constructor accepts, such as
                    // 1.2.3; a missing row gives null and the constructor throws.
                    return new Version(command.ExecuteScalar() as string);
                }
            }
        }

        /// <summary>
        /// Leaves Settings and DatabasePath null, so OnConfiguring builds "Data
        /// Source=;Pooling=false".
        /// </summary>
        public EcContext()
        {
        }

        public EcContext(string databasePath) => DatabasePath = databasePath;
        public EcContext(ISettings settings) => Settings = settings;

        private ISettings Settings { get; }

        private string DatabasePath { get; }

        // ===========================
        //                 Tables
        // ===========================
        public DbSet<Device> Device { get; set; }
        public DbSet<Preferences> Preferences { get; set; }
        public DbSet<Profile> Profile { get; set; }
        public DbSet<ProfileFolder> ProfileFolder { get; set; }
        public DbSet<ProfilePoint> ProfilePoint { get; set; }
        public DbSet<RecoveryPulse> RecoveryPulse { get; set; }
        public DbSet<Training> Training { get; set; }
        public DbSet<TrainingPoint> TrainingPoint { get; set; }
        public DbSet<User> User { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            // Settings, when given, supplies the file through LoginDatabase; DatabasePath is used
            // when Settings or its LoginDatabase is null.
            var databaseFile = Settings?.LoginDatabase ?? DatabasePath;
            // Pooling=false keeps closed connections out of the SQLite provider's pool, so each
            // connection opens the file afresh.
            var connectionString = "Data Source=" + databaseFile + ";Pooling=false";
            // Lazy-loading proxies load navigation properties such as User.Devices on first
            // access.
            optionsBuilder.UseLazyLoadingProxies().UseSqlite(connectionString);

            // Log migration messages into Serilog logger
            var efLogger =
                Log.ForContext("SourceContext", DbLoggerCategory.Migrations.Name);
            // Only the Migrations category at Information level and above reaches the logger;
            // query and other EF messages are not forwarded.
            optionsBuilder.LogTo(
                message => efLogger.Information(message),
                new[] {DbLoggerCategory.Migrations.Name},
                Microsoft.Extensions.Logging.LogLevel.Information);
        }

        /// <summary>
        /// The schema keeps text columns optional, as the migrations create them,
        /// whatever nullable annotations the entity classes carry.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove<NonNullableReferencePropertyConvention>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            //--------
            // Foreign key on delete
            //--------

            // delete user -> delete device
            modelBuilder.Entity<Device>()
                .HasOne(b => b.User)
                .WithMany(a => a.Devices)
                .OnDelete(DeleteBehavior.Cascade);

            // delete user -> delete preferences
            modelBuilder.Entity<Preferences>()
                .HasOne(b => b.User)
                .WithMany(a => a.Preferences)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Delete user -> delete training
            modelBuilder.Entity<Training>()
                .HasOne(b => b.User)
                .WithMany(a => a.Trainings)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Delete training -> delete its recovery pulses.
            modelBuilder.Entity<RecoveryPulse>()
                .HasOne(b => b.Training)
                .WithMany(a => a.RecoveryPulses)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Delete training -> delete training point
            modelBuilder.Entity<TrainingPoint>()
                .HasOne(b => b.Training)
                .WithMany(a => a.TrainingPoints)
                .OnDelete(DeleteBehavior.Cascade);
            
            //--------
            // Restrict delete dependent records, Parent must do it
            //--------
            
            // Delete profile but not for trainings
            modelBuilder.Entity<Training>()
                .HasOne(b => b.Profile)
                .WithMany(a => a.Trainings)
                .OnDelete(DeleteBehavior.Restrict);

            // Delete profile -> delete its points, but deleting a profile that trainings still
            // reference is refused by the rule above.
            modelBuilder.Entity<ProfilePoint>()
                .HasOne(b => b.Profile)
                .WithMany(a => a.ProfilePoints)
                .OnDelete(DeleteBehavior.Cascade);

            // Delete folder -> delete its profiles, which the training rule can block.
            modelBuilder.Entity<Profile>()
                .HasOne(b => b.ProfileFolder)
                .WithMany(a => a.Profiles)
                .OnDelete(DeleteBehavior.Cascade);

            // Folders form a tree through Parent; deleting one cascades down through every child
            // folder and their profiles.
            modelBuilder.Entity<ProfileFolder>()
                .HasOne(b => b.Parent)
                .WithMany(a => a.ChildrenFolders)
                .OnDelete(DeleteBehavior.Cascade);

            //------------------
            // Entity conversion
            //------------------

            modelBuilder.Entity<Device>().Property(e => e.Rolle)
                .HasConversion(v => (string) v,
                    v => (DeviceRole) v);

            // These types are stored as text through their own explicit conversions to and from
            // string, so the column holds whatever string form they define.
            modelBuilder.Entity<Device>().Property(e => e.ConnectionType)
                .HasConversion(v => (string) v,
                    v => (DeviceConnectionType) v);
            
            modelBuilder.Entity<Profile>().Property(e => e.ProfileType)
                .HasConversion(v => (string) v,
                    v => (ProfileType) v);
            
            modelBuilder.Entity<User>().Property(e => e.Sex)
                .HasConversion(v => (string) v,
                    v => (Sex) v);
            
            modelBuilder.Entity<Training>().Property(e => e.ErgometerType)
                .HasConversion(v => (string) v,
                    v => (ErgometerType) v);

            // HasConversion<string> stores the enum member's name rather than its number.
            modelBuilder.Entity<Training>().Property(e => e.TrainingFocus).HasConversion<string>(); // Enums are ok
        }
    }
}
