/*
 * Reshapes the TrainingPoint table in both directions. Up renames six columns and adds five. Raw
 * SQL then fills Elevation, Distance, TargetPulse and Speed from existing data, rounds them and
 * drops four columns. Down re-adds the dropped columns, refills them from what survived, drops the
 * added ones and renames everything back. Each direction depends on statement order, because every
 * data-copying UPDATE reads columns that a later step drops or renames, and the ProfileType text
 * of the owning Training row decides which conversion a point gets.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrinoLin.Model.Migrations
{
    /// <summary>
    /// Binds the migration to EcContext; EF Core records the id string in the Migration attribute
    /// once the migration is applied and sorts migrations by it.
    /// </summary>
    [DbContext(typeof(BrinoLin.Model.Services.EcContext))]
    [Migration("20260916143051_Version_3_0_3_0")]
    public class Version3030 : Migration
    {

        /// <summary>
        /// The renames come first so that every later statement can use the new names. The new
        /// columns must exist before the UPDATEs fill them. The drops come last because the UPDATEs
        /// still read ProfileHeight and ProfileMinutes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renames keep the stored values unchanged, so old Position and ProfilePosition values
            // reach the SQL below as Distance and ProfileMinutes.
            migrationBuilder.RenameColumn(
                name: "Frequency",
                table: "TrainingPoint",
                newName: "Cadence");

            migrationBuilder.RenameColumn(
                name: "Pulse",
                table: "TrainingPoint",
                newName: "ActualPulse");

            migrationBuilder.RenameColumn(
                name: "Power",
                table: "TrainingPoint",
                newName: "TargetPower");

            migrationBuilder.RenameColumn(
                name: "PowerActual",
                table: "TrainingPoint",
                newName: "ActualPower");

            migrationBuilder.RenameColumn(
                name: "Position",
                table: "TrainingPoint",
                newName: "Distance");

            migrationBuilder.RenameColumn(
                name: "ProfilePosition",
                table: "TrainingPoint",
                newName: "ProfileMinutes");

            // Elevation and Speed are non-nullable with default 0. Rows not matched by the first
            // UPDATE keep Elevation 0, while Speed is overwritten for every row by the window
            // query.
            migrationBuilder.AddColumn<decimal>(
                name: "Elevation",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: false,
                defaultValue: 0m);

            // TargetPulse, Latitude and Longitude are nullable and start as NULL; only TargetPulse
            // is filled below, and only for 'ProfileType|PUC' trainings.
            migrationBuilder.AddColumn<int>(
                name: "TargetPulse",
                table: "TrainingPoint",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "Speed",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Latitude",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "Longitude",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: true);

            // Every right-hand side reads the row as it was before the update, so COALESCE still
            // sees the old ProfileMinutes even though the same statement sets it to 0. Example:
            // Distance NULL, ProfileMinutes 3.5 and ProfileHeight 120 give Distance 3.5, Elevation
            // 120 and ProfileMinutes 0. A Distance that already has a value is kept.
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint
                SET Elevation = ProfileHeight,
                    Distance = COALESCE(Distance, ProfileMinutes),
                    ProfileMinutes = 0
                WHERE Training_id IN (SELECT Id FROM Training WHERE ProfileType = 'ProfileType|T');
            ");

            // ROUND before the cast rounds to the nearest whole number instead of truncating, so a
            // ProfileHeight of 142.6 gives TargetPulse 143 rather than 142.
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint
                SET TargetPulse = CAST(ROUND(ProfileHeight) AS INTEGER)
                WHERE Training_id IN (SELECT Id FROM Training WHERE ProfileType = 'ProfileType|PUC');
            ");

            // Runs for every point of every training, after the first UPDATE, so Distance values
            // copied from ProfileMinutes are included. Speed is the change in Distance divided by
            // the change in Time since the previous point of the same training, ordered by Time.
            // The first point has no predecessor and gets 0, as does a zero time gap. NULL
            // Distance counts as 0, and multiplying by 1.0 avoids integer division. Example:
            // previous point 1.20 at Time 10, this point 1.50 at Time 15, giving 0.30 / 5 = 0.06.
            migrationBuilder.Sql(@"
                WITH Lagged AS (
                    SELECT Id,
                           COALESCE(Distance, 0) AS Distance,
                           Time,
                           LAG(COALESCE(Distance, 0)) OVER (PARTITION BY Training_id ORDER BY Time) AS PrevDistance,
                           LAG(Time) OVER (PARTITION BY Training_id ORDER BY Time) AS PrevTime
                    FROM TrainingPoint
                )
                UPDATE TrainingPoint
                SET Speed = CASE
                    WHEN Lagged.PrevTime IS NULL THEN 0
                    WHEN (Lagged.Time - Lagged.PrevTime) = 0 THEN 0
                    ELSE (Lagged.Distance - Lagged.PrevDistance) * 1.0 / (Lagged.Time - Lagged.PrevTime)
                END
                FROM Lagged
                WHERE Lagged.Id = TrainingPoint.Id;
            ");

            // Rounding comes after the Speed query, so speeds are computed from unrounded
            // distances. A Speed of 0.06666 becomes 0.067, and a NULL Distance stays NULL.
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint
                SET Distance = ROUND(Distance, 2),
                    Elevation = ROUND(Elevation, 2),
                    Speed = ROUND(Speed, 3);
            ");

            // Each column is dropped by its own ALTER TABLE statement, and this block must stay
            // after the UPDATEs that read ProfileHeight and ProfileMinutes. ProfileFinished and
            // TargetPower are dropped without their values being copied anywhere.
            migrationBuilder.Sql("ALTER TABLE \"TrainingPoint\" DROP COLUMN \"ProfileHeight\";");
            migrationBuilder.Sql("ALTER TABLE \"TrainingPoint\" DROP COLUMN \"ProfileFinished\";");
            migrationBuilder.Sql("ALTER TABLE \"TrainingPoint\" DROP COLUMN \"ProfileMinutes\";");
            migrationBuilder.Sql("ALTER TABLE \"TrainingPoint\" DROP COLUMN \"TargetPower\";");
        }

        /// <summary>
        /// Mirrors Up in reverse. Columns are re-added under new-schema names and filled, then the
        /// added columns are dropped once they have been read. The renames run last, turning the
        /// re-added ProfileMinutes and TargetPower into ProfilePosition and Power. Speed, Latitude
        /// and Longitude are discarded.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No column holds this value any more, so every row gets false.
            migrationBuilder.AddColumn<bool>(
                name: "ProfileFinished",
                table: "TrainingPoint",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<decimal>(
                name: "ProfileMinutes",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: false,
                defaultValue: 0m);

            // Dividing by 60.0 keeps the fraction, so a Time of 90 gives 1.5 rather than 1.
            migrationBuilder.Sql("UPDATE TrainingPoint SET ProfileMinutes = Time / 60.0;");

            migrationBuilder.AddColumn<int>(
                name: "TargetPower",
                table: "TrainingPoint",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The target values were dropped in Up, so ActualPower is the only source; the column
            // has to exist with its default before this UPDATE runs.
            migrationBuilder.Sql("UPDATE TrainingPoint SET TargetPower = ActualPower;");

            migrationBuilder.AddColumn<decimal>(
                name: "ProfileHeight",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: false,
                defaultValue: 0m);

            // Only 'ProfileType|T' trainings get Elevation back. Every other row keeps the default
            // 0 unless the next statement sets it.
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint SET ProfileHeight = Elevation
                WHERE Training_id IN (SELECT Id FROM Training WHERE ProfileType = 'ProfileType|T');
            ");

            // The IS NOT NULL check keeps NULL out of the non-nullable ProfileHeight, so
            // 'ProfileType|PUC' points without a TargetPulse stay at 0.
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint SET ProfileHeight = TargetPulse
                WHERE Training_id IN (SELECT Id FROM Training WHERE ProfileType = 'ProfileType|PUC') AND TargetPulse IS NOT NULL;
            ");

            // Elevation and TargetPulse can be dropped only here, after the two UPDATEs above have
            // read them.
            migrationBuilder.DropColumn(
                name: "Elevation",
                table: "TrainingPoint");

            migrationBuilder.DropColumn(
                name: "TargetPulse",
                table: "TrainingPoint");

            migrationBuilder.DropColumn(
                name: "Speed",
                table: "TrainingPoint");

            migrationBuilder.DropColumn(
                name: "Latitude",
                table: "TrainingPoint");

            migrationBuilder.DropColumn(
                name: "Longitude",
                table: "TrainingPoint");

            migrationBuilder.RenameColumn(
                name: "ProfileMinutes",
                table: "TrainingPoint",
                newName: "ProfilePosition");

            // Distance becomes Position with its current values, including those copied from
            // ProfileMinutes in Up for 'ProfileType|T' trainings.
            migrationBuilder.RenameColumn(
                name: "Distance",
                table: "TrainingPoint",
                newName: "Position");

            migrationBuilder.RenameColumn(
                name: "ActualPower",
                table: "TrainingPoint",
                newName: "PowerActual");

            migrationBuilder.RenameColumn(
                name: "TargetPower",
                table: "TrainingPoint",
                newName: "Power");

            migrationBuilder.RenameColumn(
                name: "ActualPulse",
                table: "TrainingPoint",
                newName: "Pulse");

            migrationBuilder.RenameColumn(
                name: "Cadence",
                table: "TrainingPoint",
                newName: "Frequency");
        }

        /// <summary>
        /// Describes the entity model as it stands after this migration. Entities are named by
        /// string, and configuration comes in three passes: properties with keys and indexes, then
        /// foreign keys with delete behaviour, then principal-side collection navigations.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records lazy-loading proxies as on and change-tracking proxies as off for this
            // context.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11").HasAnnotation("Proxies:ChangeTracking", false).HasAnnotation("Proxies:CheckEquality", false).HasAnnotation("Proxies:LazyLoading", true);

            modelBuilder.Entity("BrinoLin.Model.Device", b =>
            {
                // bool properties use INTEGER as their store type here and in every other entity;
                // User_id is int?, so a device need not belong to a user.
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<int?>("AntFecDeviceNumber").HasColumnType("INTEGER");
                b.Property<bool>("AntFecUseSpecificDevice").HasColumnType("INTEGER");
                b.Property<int?>("AntHrmDeviceNumber").HasColumnType("INTEGER");
                b.Property<bool>("AntHrmUseSpecificDevice").HasColumnType("INTEGER");
                b.Property<string>("BleDeviceAddress").HasColumnType("TEXT");
                b.Property<string>("BleDeviceName").HasColumnType("TEXT");
                b.Property<bool>("BleUseSpecificDevice").HasColumnType("INTEGER");
                b.Property<string>("ConnectionType").HasColumnType("TEXT");
                b.Property<string>("Name").HasColumnType("TEXT");
                b.Property<string>("Rolle").HasColumnType("TEXT");
                b.Property<string>("SerialPort").HasColumnType("TEXT");
                b.Property<int?>("User_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("User_id");
                b.ToTable("Device");
            });

            modelBuilder.Entity("BrinoLin.Model.Gear", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<decimal>("Entfaltung").HasColumnType("NUMERIC");
                b.Property<int>("Gearshifter_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("Gearshifter_id");
                b.ToTable("Gear");
            });

            modelBuilder.Entity("BrinoLin.Model.Gearshifter", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Name").HasColumnType("TEXT");
                b.HasKey("Id");
                b.ToTable("Gearshifter");
            });

            modelBuilder.Entity("BrinoLin.Model.Preferences", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Key").HasColumnType("TEXT");
                b.Property<string>("Type").HasColumnType("TEXT");
                b.Property<int?>("User_id").HasColumnType("INTEGER");
                b.Property<string>("Value").HasColumnType("TEXT");
                b.HasKey("Id");
                b.HasIndex("User_id");
                b.ToTable("Preferences");
            });

            modelBuilder.Entity("BrinoLin.Model.Profile", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Name").HasColumnType("TEXT");
                b.Property<int?>("ProfileFolder_id").HasColumnType("INTEGER");
                b.Property<string>("ProfileType").HasColumnType("TEXT");
                b.HasKey("Id");
                b.HasIndex("ProfileFolder_id");
                b.ToTable("Profile");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfileFolder", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Name").HasColumnType("TEXT");
                // Parent_id points into the same table, forming a folder tree; a NULL Parent_id
                // marks a folder that has no parent.
                b.Property<int?>("Parent_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("Parent_id");
                b.ToTable("ProfileFolder");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfilePoint", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Description").HasColumnType("TEXT");
                b.Property<decimal>("Height").HasColumnType("NUMERIC");
                b.Property<decimal?>("Latitude").HasColumnType("NUMERIC");
                b.Property<decimal?>("Longitude").HasColumnType("NUMERIC");
                b.Property<decimal>("Position").HasColumnType("NUMERIC");
                b.Property<int>("Profile_id").HasColumnType("INTEGER");
                b.Property<bool>("ShowHeight").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("Profile_id");
                b.ToTable("ProfilePoint");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfileTraining", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<int>("Profile_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("Profile_id");
                b.ToTable("ProfileTraining");
            });

            modelBuilder.Entity("BrinoLin.Model.RecoveryPulse", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<int>("Pulse").HasColumnType("INTEGER");
                b.Property<int>("Time").HasColumnType("INTEGER");
                b.Property<int>("Training_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("Training_id");
                b.ToTable("RecoveryPulse");
            });

            modelBuilder.Entity("BrinoLin.Model.Training", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<decimal>("AverageFrequency").HasColumnType("NUMERIC");
                b.Property<decimal>("AveragePower").HasColumnType("NUMERIC");
                b.Property<decimal>("AveragePulse").HasColumnType("NUMERIC");
                b.Property<decimal>("AverageSpeed").HasColumnType("NUMERIC");
                b.Property<string>("Description").HasColumnType("TEXT");
                b.Property<decimal>("DistanceFrom").HasColumnType("NUMERIC");
                b.Property<decimal>("DistanceTo").HasColumnType("NUMERIC");
                b.Property<int>("Duration").HasColumnType("INTEGER");
                b.Property<decimal>("EfficiencyFactor").HasColumnType("NUMERIC");
                b.Property<DateTime?>("End").HasColumnType("TEXT");
                b.Property<decimal>("Energy").HasColumnType("NUMERIC");
                b.Property<string>("ErgometerType").HasColumnType("TEXT");
                b.Property<decimal?>("HeightDrivenAscending").HasColumnType("NUMERIC");
                b.Property<decimal?>("HeightDrivenDescending").HasColumnType("NUMERIC");
                b.Property<decimal?>("HeightDrivenTotal").HasColumnType("NUMERIC");
                b.Property<decimal>("MaxFrequency").HasColumnType("NUMERIC");
                b.Property<decimal>("MaxPower").HasColumnType("NUMERIC");
                b.Property<decimal>("MaxPulse").HasColumnType("NUMERIC");
                b.Property<string>("Notiz").HasColumnType("TEXT");
                b.Property<int?>("ProfileTraining_id").HasColumnType("INTEGER");
                // Holds the text that Up and Down compare with 'ProfileType|T' and
                // 'ProfileType|PUC' to choose which TrainingPoint rows to convert.
                b.Property<string>("ProfileType").HasColumnType("TEXT");
                b.Property<int?>("StageNo").HasColumnType("INTEGER");
                b.Property<DateTime>("Start").HasColumnType("TEXT");
                b.Property<int>("User_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("ProfileTraining_id");
                b.HasIndex("User_id");
                b.ToTable("Training");
            });

            // Distance and TargetPulse are nullable, Elevation and Speed are not, and Latitude and
            // Longitude are nullable, matching the columns added and filled in Up.
            modelBuilder.Entity("BrinoLin.Model.TrainingPoint", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<int>("ActualPower").HasColumnType("INTEGER");
                b.Property<int>("ActualPulse").HasColumnType("INTEGER");
                b.Property<int>("Cadence").HasColumnType("INTEGER");
                b.Property<decimal?>("Distance").HasColumnType("NUMERIC");
                b.Property<decimal>("Elevation").HasColumnType("NUMERIC");
                b.Property<decimal?>("Latitude").HasColumnType("NUMERIC");
                b.Property<decimal?>("Longitude").HasColumnType("NUMERIC");
                b.Property<bool>("ProfileFinished").HasColumnType("INTEGER");
                b.Property<decimal>("ProfileMinutes").HasColumnType("NUMERIC");
                b.Property<decimal>("Speed").HasColumnType("NUMERIC");
                b.Property<int>("TargetPower").HasColumnType("INTEGER");
                b.Property<int?>("TargetPulse").HasColumnType("INTEGER");
                // Integer column; the Speed query orders each training's points by it, and Down
                // divides it by 60.0 to keep fractions.
                b.Property<int>("Time").HasColumnType("INTEGER");
                b.Property<int>("Training_id").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.HasIndex("Training_id");
                b.ToTable("TrainingPoint");
            });

            modelBuilder.Entity("BrinoLin.Model.User", b =>
            {
                b.Property<int>("Id").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Authorization").HasColumnType("TEXT");
                b.Property<DateTime?>("DateOfBirth").HasColumnType("TEXT");
                b.Property<string>("FirstName").HasColumnType("TEXT");
                b.Property<string>("LastName").HasColumnType("TEXT");
                b.Property<int?>("MaxPulse").HasColumnType("INTEGER");
                b.Property<int?>("Salt").HasColumnType("INTEGER");
                b.Property<string>("Sex").HasColumnType("TEXT");
                b.Property<int?>("StartingPower").HasColumnType("INTEGER");
                b.Property<string>("UserID").HasColumnType("TEXT");
                b.Property<int?>("Weight").HasColumnType("INTEGER");
                b.HasKey("Id");
                b.ToTable("User");
            });

            // Foreign-key pass. Device.User_id is optional, yet deleting a user cascades to the
            // devices that reference it.
            modelBuilder.Entity("BrinoLin.Model.Device", b =>
            {
                b.HasOne("BrinoLin.Model.User", "User").WithMany("Devices").HasForeignKey("User_id").OnDelete(DeleteBehavior.Cascade);
                b.Navigation("User");
            });

            modelBuilder.Entity("BrinoLin.Model.Gear", b =>
            {
                // Relationships marked IsRequired pair with non-nullable int keys, as in Gear,
                // ProfilePoint, ProfileTraining, RecoveryPulse, Training.User and TrainingPoint.
                b.HasOne("BrinoLin.Model.Gearshifter", "Gearshifter").WithMany("Gears").HasForeignKey("Gearshifter_id").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Gearshifter");
            });

            modelBuilder.Entity("BrinoLin.Model.Preferences", b =>
            {
                b.HasOne("BrinoLin.Model.User", "User").WithMany("Preferences").HasForeignKey("User_id").OnDelete(DeleteBehavior.Cascade);
                b.Navigation("User");
            });

            modelBuilder.Entity("BrinoLin.Model.Profile", b =>
            {
                b.HasOne("BrinoLin.Model.ProfileFolder", "ProfileFolder").WithMany("Profiles").HasForeignKey("ProfileFolder_id").OnDelete(DeleteBehavior.Cascade);
                b.Navigation("ProfileFolder");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfileFolder", b =>
            {
                // Deleting a folder cascades to its child folders, to their profiles through
                // Profile's ProfileFolder key, and then to those profiles' points.
                b.HasOne("BrinoLin.Model.ProfileFolder", "Parent").WithMany("ChildrenFolders").HasForeignKey("Parent_id").OnDelete(DeleteBehavior.Cascade);
                b.Navigation("Parent");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfilePoint", b =>
            {
                b.HasOne("BrinoLin.Model.Profile", "Profile").WithMany("ProfilePoints").HasForeignKey("Profile_id").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Profile");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfileTraining", b =>
            {
                b.HasOne("BrinoLin.Model.Profile", "Profile").WithMany("ProfileTrainings").HasForeignKey("Profile_id").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Profile");
            });

            modelBuilder.Entity("BrinoLin.Model.RecoveryPulse", b =>
            {
                b.HasOne("BrinoLin.Model.Training", "Training").WithMany("RecoveryPulses").HasForeignKey("Training_id").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Training");
            });

            modelBuilder.Entity("BrinoLin.Model.Training", b =>
            {
                // Deleting a ProfileTraining only sets ProfileTraining_id to NULL, so its
                // trainings remain. Deleting a User cascades to its trainings, and from each one
                // to its TrainingPoints and RecoveryPulses.
                b.HasOne("BrinoLin.Model.ProfileTraining", "ProfileTraining").WithMany("Trainings").HasForeignKey("ProfileTraining_id").OnDelete(DeleteBehavior.SetNull);
                b.HasOne("BrinoLin.Model.User", "User").WithMany("Trainings").HasForeignKey("User_id").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("ProfileTraining");
                b.Navigation("User");
            });

            modelBuilder.Entity("BrinoLin.Model.TrainingPoint", b =>
            {
                b.HasOne("BrinoLin.Model.Training", "Training").WithMany("TrainingPoints").HasForeignKey("Training_id").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Training");
            });

            // Navigation pass: each collection named here pairs with the WithMany name given in
            // the foreign-key pass.
            modelBuilder.Entity("BrinoLin.Model.Gearshifter", b =>
            {
                b.Navigation("Gears");
            });

            modelBuilder.Entity("BrinoLin.Model.Profile", b =>
            {
                b.Navigation("ProfilePoints");
                b.Navigation("ProfileTrainings");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfileFolder", b =>
            {
                b.Navigation("ChildrenFolders");
                b.Navigation("Profiles");
            });

            modelBuilder.Entity("BrinoLin.Model.ProfileTraining", b =>
            {
                b.Navigation("Trainings");
            });

            modelBuilder.Entity("BrinoLin.Model.Training", b =>
            {
                b.Navigation("RecoveryPulses");
                b.Navigation("TrainingPoints");
            });

            modelBuilder.Entity("BrinoLin.Model.User", b =>
            {
                b.Navigation("Devices");
                b.Navigation("Preferences");
                b.Navigation("Trainings");
            });
#pragma warning restore 612, 618
        }
    }
}
