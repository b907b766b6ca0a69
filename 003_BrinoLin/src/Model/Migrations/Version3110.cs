/*
 * Upgrades the SQLite schema in place and rewrites stored data to match; Down reverses the schema
 * steps. Up adds recording-time pulse columns and fills them from the owning user. It converts
 * stored energy to whole calories and turns the absolute start and end distances into a driven
 * distance plus a start offset applied to training points. It replaces the ProfileTraining link
 * table with a direct nullable Profile_id on Training and rounds coordinates, averages and route
 * positions. Each data UPDATE runs after the column it writes exists and before any column it
 * reads is dropped, so the steps cannot be reordered freely.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BrinoLin.Model.Services;

#nullable disable

namespace BrinoLin.Model.Migrations
{
    public partial class Version3110 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            #region Refactoring
            #region Benutzer
            // Nullable, so existing users need no value. The Training backfill further down reads
            // this column, so it has to be added first.
            migrationBuilder.AddColumn<int>(
                name: "RestingPulse",
                table: "User",
                type: "INTEGER",
                nullable: true);
            #endregion

            #region Training
            // Both per-training columns start as NULL in every row and only get values through the
            // two UPDATE statements that follow.
            migrationBuilder.AddColumn<int>(
                name: "MaxPulseAtRecording",
                table: "Training",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "RestingPulseAtRecording",
                table: "Training",
                type: "INTEGER",
                nullable: true);

            // Bestehende Trainings mit den am Stammdaten-User vorhandenen Werten vorbelegen,
            // da sie an diesem User gemacht wurden und die Historie sonst verfälscht wäre.
            migrationBuilder.Sql(@"
                UPDATE Training
                SET MaxPulseAtRecording = (SELECT u.MaxPulse FROM User u WHERE u.Id = Training.User_id)
                WHERE EXISTS (SELECT 1 FROM User u WHERE u.Id = Training.User_id AND u.MaxPulse IS NOT NULL);
            ");
            // Same pattern as the MaxPulse backfill: a training whose user has no RestingPulse is
            // skipped by the WHERE clause and keeps NULL.
            migrationBuilder.Sql(@"
                UPDATE Training
                SET RestingPulseAtRecording = (SELECT u.RestingPulse FROM User u WHERE u.Id = Training.User_id)
                WHERE EXISTS (SELECT 1 FROM User u WHERE u.Id = Training.User_id AND u.RestingPulse IS NOT NULL);
            ");

            // Energie: bisher [kJ], ab jetzt [kCal]. Umrechnung 1 kCal = 4.184 kJ, gerundet auf ganze Zahlen.
            migrationBuilder.RenameColumn(
                name: "Energy",
                table: "Training",
                newName: "Calories");
            // Runs after the rename, so it addresses the column by its new name. Example: 4184 kJ
            // becomes ROUND(4184 / 4.184) = 1000.
            migrationBuilder.Sql("UPDATE Training SET Calories = CAST(ROUND(Calories / 4.184) AS INTEGER);");

            // DistanceTo wird zu DistanceDriven (relativ zum Start).
            migrationBuilder.RenameColumn(
                name: "DistanceTo",
                table: "Training",
                newName: "DistanceDriven");
            // Must run before DistanceFrom is dropped further down. Example: DistanceTo 5000 with
            // DistanceFrom 1200 leaves DistanceDriven 3800.
            migrationBuilder.Sql("UPDATE Training SET DistanceDriven = DistanceDriven - DistanceFrom;");

            // DistanceFrom wird verworfen - stattdessen der ermittelte Start-Offset, der auf die Trainingspunkte angewendet wird.
            migrationBuilder.AddColumn<decimal>(
                name: "StartOffsetMeters",
                table: "Training",
                type: "NUMERIC",
                nullable: true);
            // Bei Trainings aus Strecken mit DistanceFrom > 0 ist der Start-Offset die kleinste Distanz
            // der Trainingspunkte. Ohne Trainingspunkte wird DistanceFrom selbst verwendet.
            migrationBuilder.Sql(@"
                UPDATE Training
                SET StartOffsetMeters = COALESCE(
                    (SELECT MIN(p.Distance) FROM TrainingPoint p WHERE p.Training_id = Training.Id),
                    DistanceFrom)
                WHERE ProfileType = 'ProfileType|T' AND DistanceFrom > 0;
            ");
            // Trainingspunkte um den Start-Offset verschieben, gerundet auf 2 Nachkommastellen.
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint
                SET Distance = ROUND(Distance - (SELECT t.StartOffsetMeters FROM Training t WHERE t.Id = TrainingPoint.Training_id), 2)
                WHERE Distance IS NOT NULL
                  AND Training_id IN (SELECT Id FROM Training WHERE StartOffsetMeters IS NOT NULL);
            ");
            // Dropped only after both the driven distance and the start offset have been derived
            // from it. Example of the shift just above: with an offset of 1200.5, a point at
            // 1350.257 becomes ROUND(149.757, 2) = 149.76, and the point at the minimum distance
            // becomes 0.
            migrationBuilder.DropColumn(
                name: "DistanceFrom",
                table: "Training");

            // Die ProfileTraining-Tabelle fällt weg. Jedes Training behält seinen Profil-Eintrag als Fremdschlüssel.
            migrationBuilder.AddColumn<int>(
                name: "Profile_id",
                table: "Training",
                type: "INTEGER",
                nullable: true);
            // Copies the profile reference while ProfileTraining and ProfileTraining_id still
            // exist. Trainings without a link keep Profile_id as NULL.
            migrationBuilder.Sql(@"
                UPDATE Training
                SET Profile_id = (SELECT pt.Profile_id FROM ProfileTraining pt WHERE pt.Id = Training.ProfileTraining_id)
                WHERE ProfileTraining_id IS NOT NULL;
            ");

            // The foreign key is removed first, then its index, then the column, and the table is
            // dropped only once nothing references it.
            migrationBuilder.DropForeignKey(
                name: "FK_Training_ProfileTraining_ProfileTraining_id",
                table: "Training");

            migrationBuilder.DropIndex(
                name: "IX_Training_ProfileTraining_id",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "ProfileTraining_id",
                table: "Training");

            // After this point the link rows survive only as the Profile_id values copied into
            // Training above.
            migrationBuilder.DropTable(
                name: "ProfileTraining");

            migrationBuilder.CreateIndex(
                name: "IX_Training_Profile_id",
                table: "Training",
                column: "Profile_id");

            // With SetNull, deleting a profile leaves its trainings in place with Profile_id
            // cleared, whereas the User relation in the model cascades.
            migrationBuilder.AddForeignKey(
                name: "FK_Training_Profile_Profile_id",
                table: "Training",
                column: "Profile_id",
                principalTable: "Profile",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
            #endregion

            #region RuleTraining
            // Geographische Koordinaten: Rundung auf Genauigkeit eines Smartphone-GPS, ca. 0,1 m
            migrationBuilder.Sql(@"
                UPDATE TrainingPoint
                SET Latitude = ROUND(Latitude, 6),
                    Longitude = ROUND(Longitude, 6);
            ");

            // Durchschnittswerte und Distanzen eines Trainings
            migrationBuilder.Sql(@"
                UPDATE Training
                SET AveragePulse = ROUND(AveragePulse, 2),
                    AverageFrequency = ROUND(AverageFrequency, 2),
                    AveragePower = ROUND(AveragePower, 2),
                    AverageSpeed = ROUND(AverageSpeed, 3),
                    DistanceDriven = ROUND(DistanceDriven, 2),
                    StartOffsetMeters = ROUND(StartOffsetMeters, 2);
            ");
            #endregion

            #region RuleProfile
            // ProfilePoints eines Routenprofils (ProfileType 'Strecke'), Position ist Streckenmeter in Metern
            migrationBuilder.Sql(@"
                UPDATE ProfilePoint
                SET Position = ROUND(Position, 2)
                WHERE Profile_id IN (SELECT Id FROM Profile WHERE ProfileType = 'ProfileType|T');
            ");
            #endregion
            #endregion
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            #region RuleTraining
            #region Training
            // Down rebuilds the link table first so Training data can be copied back into it
            // before Profile_id is removed.
            migrationBuilder.CreateTable(
                name: "ProfileTraining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Profile_id = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is declared autoincrement, yet the insert below supplies every Id
                    // explicitly from Training.
                    table.PrimaryKey("PK_ProfileTraining", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProfileTraining_Profile_Profile_id",
                        column: x => x.Profile_id,
                        principalTable: "Profile",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ProfileTraining_Profile_id",
                table: "ProfileTraining",
                column: "Profile_id");

            // Nullable, because trainings without a profile get no link row.
            migrationBuilder.AddColumn<int>(
                name: "ProfileTraining_id",
                table: "Training",
                type: "INTEGER",
                nullable: true);

            // Each link row reuses its training's Id as its own Id, giving the one-to-one mapping
            // that the next statement relies on. Example: training 42 with profile 7 yields
            // ProfileTraining row (42, 7).
            migrationBuilder.Sql(@"
                INSERT INTO ProfileTraining (Id, Profile_id)
                SELECT Id, Profile_id FROM Training WHERE Profile_id IS NOT NULL;
            ");
            // Points each linked training at the row created for it, using the shared Id.
            migrationBuilder.Sql("UPDATE Training SET ProfileTraining_id = Id WHERE Profile_id IS NOT NULL;");

            // Mirrors Up in reverse: key, index, then column. Profile_id is read by the two
            // statements above, so it must outlive them.
            migrationBuilder.DropForeignKey(
                name: "FK_Training_Profile_Profile_id",
                table: "Training");

            migrationBuilder.DropIndex(
                name: "IX_Training_Profile_id",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "Profile_id",
                table: "Training");

            migrationBuilder.CreateIndex(
                name: "IX_Training_ProfileTraining_id",
                table: "Training",
                column: "ProfileTraining_id");

            migrationBuilder.AddForeignKey(
                name: "FK_Training_ProfileTraining_ProfileTraining_id",
                table: "Training",
                column: "ProfileTraining_id",
                principalTable: "ProfileTraining",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.DropColumn(
                name: "StartOffsetMeters",
                table: "Training");

            // The restored column is non-null with a default of 0 for every row. The renamed
            // DistanceTo therefore holds the driven distance measured from a zero start.
            migrationBuilder.AddColumn<decimal>(
                name: "DistanceFrom",
                table: "Training",
                type: "NUMERIC",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.RenameColumn(
                name: "DistanceDriven",
                table: "Training",
                newName: "DistanceTo");

            // Runs before the rename, while the column is still called Calories. Example: 1000
            // becomes ROUND(1000 * 4.184, 3) = 4184.
            migrationBuilder.Sql("UPDATE Training SET Calories = ROUND(Calories * 4.184, 3);");
            migrationBuilder.RenameColumn(
                name: "Calories",
                table: "Training",
                newName: "Energy");
            #endregion

            #region Benutzer
            // Removes the user-level resting pulse. The two Training columns dropped next held
            // per-training copies that Up backfilled from this column and from MaxPulse.
            migrationBuilder.DropColumn(
                name: "RestingPulse",
                table: "User");

            migrationBuilder.DropColumn(
                name: "MaxPulseAtRecording",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "RestingPulseAtRecording",
                table: "Training");
            #endregion
            #endregion
        }
    }
}
