using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MELSARIX.ExamApp.Mobile.Context;

namespace MELSARIX.ExamApp.Mobile.Context.Migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20200807074547_InitialCreate")]
    partial class InitialCreate
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "3.1.4");

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.Attendee", b =>
                {
                    b.Property<Guid>("AttendeeID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AttendeeNumber")
                        .HasMaxLength(11)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DateOfBirth")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExamID")
                        .IsRequired()
                        .HasMaxLength(6)
                        .HasColumnType("char(6)");

                    b.Property<string>("GivenName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsConfirmed")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false)
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<string>("Nationality")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OralExamFileID")
                        .HasColumnType("TEXT");

                    b.Property<int>("PresenceStateID")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0)
                        .HasColumnType("INTEGER");

                    b.Property<string>("SocialSecurityNumber")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.HasKey("AttendeeID");

                    b.HasIndex("ExamID");

                    b.HasIndex("OralExamFileID");

                    b.ToTable("Attendees");
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.Exam", b =>
                {
                    b.Property<string>("ExamID")
                        .HasMaxLength(6)
                        .HasColumnType("char(6)");

                    b.Property<DateTime>("AccessDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Date")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmergencyPhoneNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("ExamStateID")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0)
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ExamSynchronized")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExamType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner1Email")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner1Name")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner1Number")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner1PhoneNumber")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner2Email")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Examiner2External")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Examiner2Name")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner2Number")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("Examiner2PhoneNumber")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("LanguageExamKit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("LanguageLevel")
                        .IsRequired()
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("ListeningComprehensionFile")
                        .HasColumnType("BLOB");

                    b.Property<string>("Location")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationShort")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Seal")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserPrincipalName")
                        .HasColumnType("TEXT");

                    b.Property<string>("ValueExamKit")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("ExamID");

                    b.ToTable("Exams");
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.OralExamFile", b =>
                {
                    b.Property<Guid>("ID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Duration")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExamID")
                        .IsRequired()
                        .HasMaxLength(6)
                        .HasColumnType("char(6)");

                    b.Property<string>("FileHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("FragmentsByteSize")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Payload")
                        .HasColumnType("BLOB");

                    b.HasKey("ID");

                    b.HasIndex("ExamID");

                    b.ToTable("OralExamFiles");
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.Protocol", b =>
                {
                    b.Property<Guid>("ProtocolID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExamID")
                        .IsRequired()
                        .HasMaxLength(6)
                        .HasColumnType("char(6)");

                    b.Property<string>("FileName")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ProtocolDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("ProtocolStateID")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("ProtocolID");

                    b.HasIndex("ExamID");

                    b.ToTable("Protocols");
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.SynchronizationLog", b =>
                {
                    b.Property<Guid>("SynchronizationLogId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("SynchronizationLogDateTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserPrincipalName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("SynchronizationLogId");

                    b.ToTable("SynchronizationLogs");
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.Attendee", b =>
                {
                    b.HasOne("MELSARIX.ExamApp.Mobile.Context.Models.Exam", null)
                        .WithMany("Attendees")
                        .HasForeignKey("ExamID")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MELSARIX.ExamApp.Mobile.Context.Models.OralExamFile", null)
                        .WithMany("Attendees")
                        .HasForeignKey("OralExamFileID");
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.OralExamFile", b =>
                {
                    b.HasOne("MELSARIX.ExamApp.Mobile.Context.Models.Exam", null)
                        .WithMany("OralExamFiles")
                        .HasForeignKey("ExamID")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("MELSARIX.ExamApp.Mobile.Context.Models.Protocol", b =>
                {
                    b.HasOne("MELSARIX.ExamApp.Mobile.Context.Models.Exam", null)
                        .WithMany("ProtocolEntries")
                        .HasForeignKey("ExamID")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
