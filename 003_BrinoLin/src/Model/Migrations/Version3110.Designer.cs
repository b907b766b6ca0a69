using System;
using BrinoLin.Model.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrinoLin.Model.Migrations
{
    [DbContext(typeof(EcContext))]
    [Migration("20260923081855_Version_3_1_1_0")]
    partial class Version3110
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

            modelBuilder.HasAnnotation("Proxies:ChangeTracking", false);
            modelBuilder.HasAnnotation("Proxies:CheckEquality", false);
            modelBuilder.HasAnnotation("Proxies:LazyLoading", true);

            modelBuilder.Entity("BrinoLin.Model.Device", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AntFecDeviceNumber")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AntFecUseSpecificDevice")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AntHrmDeviceNumber")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AntHrmUseSpecificDevice")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BleDeviceAddress")
                        .HasColumnType("TEXT");

                    b.Property<string>("BleDeviceName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("BleUseSpecificDevice")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConnectionType")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<int>("PowerMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PowerMin")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PowerStep")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Rolle")
                        .HasColumnType("TEXT");

                    b.Property<string>("SerialPort")
                        .HasColumnType("TEXT");

                    b.Property<int?>("User_id")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("User_id");

                    b.ToTable("Device", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.Gear", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Entfaltung")
                        .HasColumnType("NUMERIC");

                    b.Property<int>("Gearshifter_id")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Gearshifter_id");

                    b.ToTable("Gear", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.Gearshifter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Gearshifter", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.Preferences", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Key")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .HasColumnType("TEXT");

                    b.Property<int?>("User_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("User_id");

                    b.ToTable("Preferences", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.Profile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ProfileFolder_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProfileType")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProfileFolder_id");

                    b.ToTable("Profile", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.ProfileFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Parent_id")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Parent_id");

                    b.ToTable("ProfileFolder", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.ProfilePoint", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Height")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal?>("Latitude")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal?>("Longitude")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("Position")
                        .HasColumnType("NUMERIC");

                    b.Property<int>("Profile_id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ShowHeight")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Profile_id");

                    b.ToTable("ProfilePoint", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.RecoveryPulse", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Pulse")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Time")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Training_id")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Training_id");

                    b.ToTable("RecoveryPulse", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.Training", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("AverageFrequency")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("AveragePower")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("AveragePulse")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("AverageSpeed")
                        .HasColumnType("NUMERIC");

                    b.Property<int>("Calories")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DistanceDriven")
                        .HasColumnType("NUMERIC");

                    b.Property<int>("Duration")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("EfficiencyFactor")
                        .HasColumnType("NUMERIC");

                    b.Property<DateTime?>("End")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErgometerType")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("HeightDrivenAscending")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal?>("HeightDrivenDescending")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal?>("HeightDrivenTotal")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("MaxFrequency")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("MaxPower")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("MaxPulse")
                        .HasColumnType("NUMERIC");

                    b.Property<int?>("MaxPulseAtRecording")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProfileType")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Profile_id")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("RestingPulseAtRecording")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("Start")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("StartOffsetMeters")
                        .HasColumnType("NUMERIC");

                    b.Property<int>("User_id")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Profile_id");

                    b.HasIndex("User_id");

                    b.ToTable("Training", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.TrainingPoint", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("ActualPower")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ActualPulse")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Cadence")
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("Distance")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("Elevation")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal?>("Latitude")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal?>("Longitude")
                        .HasColumnType("NUMERIC");

                    b.Property<decimal>("Speed")
                        .HasColumnType("NUMERIC");

                    b.Property<int?>("TargetPulse")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Time")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Training_id")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Training_id");

                    b.ToTable("TrainingPoint", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.User", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Authorization")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DateOfBirth")
                        .HasColumnType("TEXT");

                    b.Property<string>("FirstName")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("MaxPulse")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("RestingPulse")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Salt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sex")
                        .HasColumnType("TEXT");

                    b.Property<int?>("StartingPower")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UserID")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Weight")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("User", (string)null);
                });

            modelBuilder.Entity("BrinoLin.Model.Device", b =>
                {
                    b.HasOne("BrinoLin.Model.User", "User")
                        .WithMany("Devices")
                        .HasForeignKey("User_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("User");
                });

            modelBuilder.Entity("BrinoLin.Model.Gear", b =>
                {
                    b.HasOne("BrinoLin.Model.Gearshifter", "Gearshifter")
                        .WithMany("Gears")
                        .HasForeignKey("Gearshifter_id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Gearshifter");
                });

            modelBuilder.Entity("BrinoLin.Model.Preferences", b =>
                {
                    b.HasOne("BrinoLin.Model.User", "User")
                        .WithMany("Preferences")
                        .HasForeignKey("User_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("User");
                });

            modelBuilder.Entity("BrinoLin.Model.Profile", b =>
                {
                    b.HasOne("BrinoLin.Model.ProfileFolder", "ProfileFolder")
                        .WithMany("Profiles")
                        .HasForeignKey("ProfileFolder_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ProfileFolder");
                });

            modelBuilder.Entity("BrinoLin.Model.ProfileFolder", b =>
                {
                    b.HasOne("BrinoLin.Model.ProfileFolder", "Parent")
                        .WithMany("ChildrenFolders")
                        .HasForeignKey("Parent_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Parent");
                });

            modelBuilder.Entity("BrinoLin.Model.ProfilePoint", b =>
                {
                    b.HasOne("BrinoLin.Model.Profile", "Profile")
                        .WithMany("ProfilePoints")
                        .HasForeignKey("Profile_id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Profile");
                });

            modelBuilder.Entity("BrinoLin.Model.RecoveryPulse", b =>
                {
                    b.HasOne("BrinoLin.Model.Training", "Training")
                        .WithMany("RecoveryPulses")
                        .HasForeignKey("Training_id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Training");
                });

            modelBuilder.Entity("BrinoLin.Model.Training", b =>
                {
                    b.HasOne("BrinoLin.Model.Profile", "Profile")
                        .WithMany("Trainings")
                        .HasForeignKey("Profile_id")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("BrinoLin.Model.User", "User")
                        .WithMany("Trainings")
                        .HasForeignKey("User_id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Profile");

                    b.Navigation("User");
                });

            modelBuilder.Entity("BrinoLin.Model.TrainingPoint", b =>
                {
                    b.HasOne("BrinoLin.Model.Training", "Training")
                        .WithMany("TrainingPoints")
                        .HasForeignKey("Training_id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Training");
                });

            modelBuilder.Entity("BrinoLin.Model.Gearshifter", b =>
                {
                    b.Navigation("Gears");
                });

            modelBuilder.Entity("BrinoLin.Model.Profile", b =>
                {
                    b.Navigation("ProfilePoints");

                    b.Navigation("Trainings");
                });

            modelBuilder.Entity("BrinoLin.Model.ProfileFolder", b =>
                {
                    b.Navigation("ChildrenFolders");

                    b.Navigation("Profiles");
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
