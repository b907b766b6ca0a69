using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrinoLin.Model.Migrations
{
    /// <summary>
    /// The 3.0.0.0 schema: the tables of a 2.2.3.53 database with their columns, so that
    /// MigrateFromMinVersion can copy them over, and the Device table. TrainingPoint still has
    /// its old layout, which Version3030 converts.
    /// </summary>
    [DbContext(typeof(BrinoLin.Model.Services.EcContext))]
    [Migration("20260901000000_Version3000")]
    public class Version3000 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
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
                name: "ProfileFolder",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Parent_id = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProfileFolder", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProfileFolder_ProfileFolder_Parent_id",
                        column: x => x.Parent_id,
                        principalTable: "ProfileFolder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "User",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Authorization = table.Column<string>(type: "TEXT", nullable: true),
                    DateOfBirth = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FirstName = table.Column<string>(type: "TEXT", nullable: true),
                    LastName = table.Column<string>(type: "TEXT", nullable: true),
                    MaxPulse = table.Column<int>(type: "INTEGER", nullable: true),
                    Salt = table.Column<int>(type: "INTEGER", nullable: true),
                    Sex = table.Column<string>(type: "TEXT", nullable: true),
                    StartingPower = table.Column<int>(type: "INTEGER", nullable: true),
                    UserID = table.Column<string>(type: "TEXT", nullable: true),
                    Weight = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_User", x => x.Id);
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

            migrationBuilder.CreateTable(
                name: "Profile",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileFolder_id = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ProfileType = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Profile", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Profile_ProfileFolder_ProfileFolder_id",
                        column: x => x.ProfileFolder_id,
                        principalTable: "ProfileFolder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Device",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    User_id = table.Column<int>(type: "INTEGER", nullable: true),
                    AntFecDeviceNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    AntFecUseSpecificDevice = table.Column<bool>(type: "INTEGER", nullable: false),
                    AntHrmDeviceNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    AntHrmUseSpecificDevice = table.Column<bool>(type: "INTEGER", nullable: false),
                    BleDeviceAddress = table.Column<string>(type: "TEXT", nullable: true),
                    BleDeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    BleUseSpecificDevice = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConnectionType = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Rolle = table.Column<string>(type: "TEXT", nullable: true),
                    SerialPort = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Device", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Device_User_User_id",
                        column: x => x.User_id,
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Preferences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    User_id = table.Column<int>(type: "INTEGER", nullable: true),
                    Key = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Preferences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Preferences_User_User_id",
                        column: x => x.User_id,
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProfilePoint",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Profile_id = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Height = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    Latitude = table.Column<decimal>(type: "NUMERIC", nullable: true),
                    Longitude = table.Column<decimal>(type: "NUMERIC", nullable: true),
                    Position = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    ShowHeight = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProfilePoint", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProfilePoint_Profile_Profile_id",
                        column: x => x.Profile_id,
                        principalTable: "Profile",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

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
                    table.PrimaryKey("PK_ProfileTraining", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProfileTraining_Profile_Profile_id",
                        column: x => x.Profile_id,
                        principalTable: "Profile",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Training",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileTraining_id = table.Column<int>(type: "INTEGER", nullable: true),
                    User_id = table.Column<int>(type: "INTEGER", nullable: false),
                    AverageFrequency = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    AveragePower = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    AveragePulse = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    AverageSpeed = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    DistanceFrom = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    DistanceTo = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    Duration = table.Column<int>(type: "INTEGER", nullable: false),
                    EfficiencyFactor = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    End = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Energy = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    ErgometerType = table.Column<string>(type: "TEXT", nullable: true),
                    HeightDrivenAscending = table.Column<decimal>(type: "NUMERIC", nullable: true),
                    HeightDrivenDescending = table.Column<decimal>(type: "NUMERIC", nullable: true),
                    HeightDrivenTotal = table.Column<decimal>(type: "NUMERIC", nullable: true),
                    MaxFrequency = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    MaxPower = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    MaxPulse = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    ProfileType = table.Column<string>(type: "TEXT", nullable: true),
                    StageNo = table.Column<int>(type: "INTEGER", nullable: true),
                    Start = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Training", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Training_ProfileTraining_ProfileTraining_id",
                        column: x => x.ProfileTraining_id,
                        principalTable: "ProfileTraining",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Training_User_User_id",
                        column: x => x.User_id,
                        principalTable: "User",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RecoveryPulse",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Training_id = table.Column<int>(type: "INTEGER", nullable: false),
                    Pulse = table.Column<int>(type: "INTEGER", nullable: false),
                    Time = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecoveryPulse", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecoveryPulse_Training_Training_id",
                        column: x => x.Training_id,
                        principalTable: "Training",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TrainingPoint",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Training_id = table.Column<int>(type: "INTEGER", nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    Pulse = table.Column<int>(type: "INTEGER", nullable: false),
                    Power = table.Column<int>(type: "INTEGER", nullable: false),
                    PowerActual = table.Column<int>(type: "INTEGER", nullable: false),
                    Position = table.Column<decimal>(type: "NUMERIC", nullable: true),
                    ProfilePosition = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    ProfileHeight = table.Column<decimal>(type: "NUMERIC", nullable: false),
                    ProfileFinished = table.Column<bool>(type: "INTEGER", nullable: false),
                    Time = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TrainingPoint", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TrainingPoint_Training_Training_id",
                        column: x => x.Training_id,
                        principalTable: "Training",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Device_User_id",
                table: "Device",
                column: "User_id");

            migrationBuilder.CreateIndex(
                name: "IX_Gear_Gearshifter_id",
                table: "Gear",
                column: "Gearshifter_id");

            migrationBuilder.CreateIndex(
                name: "IX_Preferences_User_id",
                table: "Preferences",
                column: "User_id");

            migrationBuilder.CreateIndex(
                name: "IX_Profile_ProfileFolder_id",
                table: "Profile",
                column: "ProfileFolder_id");

            migrationBuilder.CreateIndex(
                name: "IX_ProfileFolder_Parent_id",
                table: "ProfileFolder",
                column: "Parent_id");

            migrationBuilder.CreateIndex(
                name: "IX_ProfilePoint_Profile_id",
                table: "ProfilePoint",
                column: "Profile_id");

            migrationBuilder.CreateIndex(
                name: "IX_ProfileTraining_Profile_id",
                table: "ProfileTraining",
                column: "Profile_id");

            migrationBuilder.CreateIndex(
                name: "IX_RecoveryPulse_Training_id",
                table: "RecoveryPulse",
                column: "Training_id");

            migrationBuilder.CreateIndex(
                name: "IX_Training_ProfileTraining_id",
                table: "Training",
                column: "ProfileTraining_id");

            migrationBuilder.CreateIndex(
                name: "IX_Training_User_id",
                table: "Training",
                column: "User_id");

            migrationBuilder.CreateIndex(
                name: "IX_TrainingPoint_Training_id",
                table: "TrainingPoint",
                column: "Training_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Device");

            migrationBuilder.DropTable(
                name: "Gear");

            migrationBuilder.DropTable(
                name: "Preferences");

            migrationBuilder.DropTable(
                name: "ProfilePoint");

            migrationBuilder.DropTable(
                name: "RecoveryPulse");

            migrationBuilder.DropTable(
                name: "TrainingPoint");

            migrationBuilder.DropTable(
                name: "Gearshifter");

            migrationBuilder.DropTable(
                name: "Training");

            migrationBuilder.DropTable(
                name: "ProfileTraining");

            migrationBuilder.DropTable(
                name: "User");

            migrationBuilder.DropTable(
                name: "Profile");

            migrationBuilder.DropTable(
                name: "ProfileFolder");
        }
    }
}
