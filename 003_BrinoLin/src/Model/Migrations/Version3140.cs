using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrinoLin.Model.Migrations
{
    /// <inheritdoc />
    public partial class Version3140 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Training_Profile_Profile_id",
                table: "Training");

            migrationBuilder.DropTable(
                name: "Gear");

            migrationBuilder.DropTable(
                name: "Gearshifter");

            migrationBuilder.AlterColumn<decimal>(
                name: "Weight",
                table: "User",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldNullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Ftp",
                table: "User",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "Time",
                table: "TrainingPoint",
                type: "NUMERIC",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "INTEGER");

            migrationBuilder.AddColumn<int>(
                name: "FtpAtRecording",
                table: "Training",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "StravaActivityId",
                table: "Training",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "StravaUploadedAt",
                table: "Training",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TrainingFocus",
                table: "Training",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "TrainingLoad",
                table: "Training",
                type: "NUMERIC",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsRelative",
                table: "Profile",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "SerialBaudRate",
                table: "Device",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PowerMin",
                table: "Device",
                type: "INTEGER",
                nullable: false,
                defaultValue: 25);

            migrationBuilder.AddColumn<int>(
                name: "PowerMax",
                table: "Device",
                type: "INTEGER",
                nullable: false,
                defaultValue: 400);

            migrationBuilder.AddColumn<int>(
                name: "PowerStep",
                table: "Device",
                type: "INTEGER",
                nullable: false,
                defaultValue: 5);

            migrationBuilder.AddForeignKey(
                name: "FK_Training_Profile_Profile_id",
                table: "Training",
                column: "Profile_id",
                principalTable: "Profile",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Training_Profile_Profile_id",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "Ftp",
                table: "User");

            migrationBuilder.DropColumn(
                name: "FtpAtRecording",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "StravaActivityId",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "StravaUploadedAt",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "TrainingFocus",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "TrainingLoad",
                table: "Training");

            migrationBuilder.DropColumn(
                name: "IsRelative",
                table: "Profile");

            migrationBuilder.DropColumn(
                name: "SerialBaudRate",
                table: "Device");

            migrationBuilder.DropColumn(
                name: "PowerMin",
                table: "Device");

            migrationBuilder.DropColumn(
                name: "PowerMax",
                table: "Device");

            migrationBuilder.DropColumn(
                name: "PowerStep",
                table: "Device");

            migrationBuilder.AlterColumn<int>(
                name: "Weight",
                table: "User",
                type: "INTEGER",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "TEXT",
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "Time",
                table: "TrainingPoint",
                type: "INTEGER",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "NUMERIC");

            migrationBuilder.CreateTable(
                name: "Gearshifter",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Gearshifter", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Gear",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Gearshifter_id = table.Column<int>(type: "INTEGER", nullable: false),
                    Entfaltung = table.Column<decimal>(type: "NUMERIC", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Gear", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Gear_Gearshifter_Gearshifter_id",
                        column: x => x.Gearshifter_id,
                        principalTable: "Gearshifter",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Gear_Gearshifter_id",
                table: "Gear",
                column: "Gearshifter_id");

            migrationBuilder.AddForeignKey(
                name: "FK_Training_Profile_Profile_id",
                table: "Training",
                column: "Profile_id",
                principalTable: "Profile",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
