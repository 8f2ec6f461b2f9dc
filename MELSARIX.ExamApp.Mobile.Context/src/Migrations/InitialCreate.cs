/*
 * Builds the local schema for exams and the data that hangs off them: an exam table, a standalone
 * sync log table, oral exam files, protocol entries and attendees. Up creates parent tables before
 * the tables that reference them, so each foreign key points at a table that already exists, and
 * then indexes every foreign key column. Down drops them in the opposite dependency order. Rows in
 * the three child tables each belong to one exam through a six-character ExamID and are removed
 * with it by cascade.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace MELSARIX.ExamApp.Mobile.Context.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Only the order matters here: Exams and SynchronizationLogs have no foreign keys and go
        /// first, OralExamFiles and Protocols need Exams, and Attendees needs both Exams and
        /// OralExamFiles, so it comes last.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ExamID is the natural key and is declared as char(6) with length 6. The ExamID
            // column in each child table repeats that exact type, so key and reference values
            // compare alike. Under SQLite the declared length is not enforced by the database
            // itself, so the 6 is kept only by the model.
            migrationBuilder.CreateTable(
                name: "Exams",
                columns: table => new
                {
                    ExamID = table.Column<string>(type: "char(6)", maxLength: 6, nullable: false),
                    Number = table.Column<string>(maxLength: 20, nullable: false),
                    ExamType = table.Column<string>(maxLength: 100, nullable: false),
                    LanguageLevel = table.Column<string>(maxLength: 5, nullable: false),
                    LanguageExamKit = table.Column<string>(maxLength: 20, nullable: false),
                    ValueExamKit = table.Column<string>(maxLength: 20, nullable: true),
                    Date = table.Column<DateTime>(nullable: false),
                    AccessDate = table.Column<DateTime>(nullable: false),
                    LocationShort = table.Column<string>(maxLength: 200, nullable: false),
                    Location = table.Column<string>(maxLength: 2000, nullable: false),
                    EmergencyPhoneNumber = table.Column<string>(maxLength: 20, nullable: false),
                    Examiner1Name = table.Column<string>(maxLength: 200, nullable: true),
                    Examiner1Number = table.Column<string>(maxLength: 10, nullable: true),
                    Examiner1Email = table.Column<string>(maxLength: 20, nullable: true),
                    Examiner1PhoneNumber = table.Column<string>(maxLength: 20, nullable: true),
                    Examiner2Name = table.Column<string>(maxLength: 200, nullable: true),
                    Examiner2Number = table.Column<string>(maxLength: 10, nullable: true),
                    Examiner2Email = table.Column<string>(maxLength: 20, nullable: true),
                    Examiner2PhoneNumber = table.Column<string>(maxLength: 20, nullable: true),
                    Examiner2External = table.Column<bool>(nullable: false),
                    ListeningComprehensionFile = table.Column<byte[]>(nullable: true),
                    Seal = table.Column<string>(nullable: true),
                    UserPrincipalName = table.Column<string>(nullable: true),
                    ExamStateID = table.Column<int>(nullable: false, defaultValue: 0),
                    ExamSynchronized = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // No other index is created on ExamID, because the primary key already gives
                    // one.
                    table.PrimaryKey("PK_Exams", x => x.ExamID);
                });

            // This table has no relation to any exam and is written on its own. Its Guid key has
            // no database default, so every insert must supply the value.
            migrationBuilder.CreateTable(
                name: "SynchronizationLogs",
                columns: table => new
                {
                    SynchronizationLogId = table.Column<Guid>(nullable: false),
                    UserPrincipalName = table.Column<string>(nullable: false),
                    SynchronizationLogDateTime = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SynchronizationLogs", x => x.SynchronizationLogId);
                });

            // Payload, FileHash, FragmentsByteSize and Duration are all nullable, so a row can be
            // stored with only its name and exam before any content or metadata is known.
            migrationBuilder.CreateTable(
                name: "OralExamFiles",
                columns: table => new
                {
                    ID = table.Column<Guid>(nullable: false),
                    ExamID = table.Column<string>(type: "char(6)", maxLength: 6, nullable: false),
                    Filename = table.Column<string>(maxLength: 200, nullable: false),
                    Payload = table.Column<byte[]>(nullable: true),
                    FileHash = table.Column<string>(maxLength: 128, nullable: true),
                    FragmentsByteSize = table.Column<long>(nullable: true),
                    Duration = table.Column<int>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OralExamFiles", x => x.ID);
                    // With cascade, deleting an exam also deletes all of its oral exam files.
                    table.ForeignKey(
                        name: "FK_OralExamFiles_Exams_ExamID",
                        column: x => x.ExamID,
                        principalTable: "Exams",
                        principalColumn: "ExamID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Message allows up to 8000 characters and may be null. Username and ProtocolDate must
            // always be set.
            migrationBuilder.CreateTable(
                name: "Protocols",
                columns: table => new
                {
                    ProtocolID = table.Column<Guid>(nullable: false),
                    ExamID = table.Column<string>(type: "char(6)", maxLength: 6, nullable: false),
                    ProtocolDate = table.Column<DateTime>(nullable: false),
                    Message = table.Column<string>(maxLength: 8000, nullable: true),
                    ProtocolStateID = table.Column<int>(nullable: false),
                    FileName = table.Column<string>(maxLength: 255, nullable: true),
                    Username = table.Column<string>(maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Protocols", x => x.ProtocolID);
                    table.ForeignKey(
                        name: "FK_Protocols_Exams_ExamID",
                        column: x => x.ExamID,
                        principalTable: "Exams",
                        principalColumn: "ExamID",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsConfirmed and PresenceStateID get database defaults of false and 0, so an insert
            // that leaves those columns out still produces a valid row.
            migrationBuilder.CreateTable(
                name: "Attendees",
                columns: table => new
                {
                    AttendeeID = table.Column<Guid>(nullable: false),
                    ExamID = table.Column<string>(type: "char(6)", maxLength: 6, nullable: false),
                    AttendeeNumber = table.Column<string>(maxLength: 11, nullable: true),
                    IsConfirmed = table.Column<bool>(nullable: false, defaultValue: false),
                    GivenName = table.Column<string>(maxLength: 50, nullable: false),
                    Name = table.Column<string>(maxLength: 150, nullable: false),
                    DateOfBirth = table.Column<DateTime>(nullable: false),
                    Nationality = table.Column<string>(maxLength: 100, nullable: true),
                    SocialSecurityNumber = table.Column<string>(maxLength: 10, nullable: true),
                    PresenceStateID = table.Column<int>(nullable: false, defaultValue: 0),
                    OralExamFileID = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Attendees", x => x.AttendeeID);
                    // Deleting an exam cascades to its attendees, just as it does to files and
                    // protocols.
                    table.ForeignKey(
                        name: "FK_Attendees_Exams_ExamID",
                        column: x => x.ExamID,
                        principalTable: "Exams",
                        principalColumn: "ExamID",
                        onDelete: ReferentialAction.Cascade);
                    // OralExamFileID is nullable, so an attendee without a recording is allowed.
                    // Restrict means a file still referenced by any attendee cannot be deleted
                    // directly until those attendees are unlinked or removed, for example an
                    // attendee pointing at file F blocks deleting F.
                    table.ForeignKey(
                        name: "FK_Attendees_OralExamFiles_OralExamFileID",
                        column: x => x.OralExamFileID,
                        principalTable: "OralExamFiles",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each foreign key column gets its own index, because SQLite does not create one
            // automatically. Without these indexes, lookups by exam or by file and the cascade and
            // restrict checks would scan the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_Attendees_ExamID",
                table: "Attendees",
                column: "ExamID");

            migrationBuilder.CreateIndex(
                name: "IX_Attendees_OralExamFileID",
                table: "Attendees",
                column: "OralExamFileID");

            migrationBuilder.CreateIndex(
                name: "IX_OralExamFiles_ExamID",
                table: "OralExamFiles",
                column: "ExamID");

            migrationBuilder.CreateIndex(
                name: "IX_Protocols_ExamID",
                table: "Protocols",
                column: "ExamID");
        }

        /// <summary>
        /// Tables are dropped children first, because a referenced table cannot go while rows or
        /// constraints still point at it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Attendees references both OralExamFiles and Exams, so it must be dropped before
            // either of them.
            migrationBuilder.DropTable(
                name: "Attendees");

            migrationBuilder.DropTable(
                name: "Protocols");

            // SynchronizationLogs has no foreign keys, so its position among the drops is free.
            migrationBuilder.DropTable(
                name: "SynchronizationLogs");

            // OralExamFiles can go only once Attendees is gone, since that table held the
            // restricting reference to it.
            migrationBuilder.DropTable(
                name: "OralExamFiles");

            // Exams goes last because every other table except SynchronizationLogs references it.
            migrationBuilder.DropTable(
                name: "Exams");
        }
    }
}
