/*
 * Migration that builds the schema in SQLite with explicit column types. Up creates every table
 * and then the indexes. Down removes them, dropping tables that hold foreign keys before the
 * Identity tables they reference.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelsaLia.Migrations
{
    /// <summary>
    /// Creates the whole database: the Identity tables, the tables SensorHost reads and writes with
    /// raw SQL (Sensors0, Policies0, Events0) and the console's own tables. It has no model
    /// snapshot.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261214151041_Initial")]
    public class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Roles are keyed by a string Id. NormalizedName gets a unique index further down, so
            // two roles cannot share a normalized name.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is text, so the application supplies the Id value rather than SQLite
                    // generating it.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Users are keyed by a string Id. Booleans are stored as INTEGER 0 or 1, and
            // LockoutEnd is stored as TEXT, the SQLite provider's mapping for DateTimeOffset.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    SecurityStamp = table.Column<string>(type: "TEXT", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // As with roles, the Id is supplied by the application; NormalizedUserName
                    // gets a unique index below and NormalizedEmail a non-unique one.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // FilterId is a plain int column with no foreign key to Filters, whose Id is uint; the
            // tests store (int)filter.Id here. The tests use MinEventsCount and DuringMinutes as a
            // threshold count within a window of minutes, and fill Emails with a comma-separated
            // address list.
            migrationBuilder.CreateTable(
                name: "AutoActions",
                columns: table => new
                {
                    Id = table.Column<uint>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TimeCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FilterId = table.Column<int>(type: "INTEGER", nullable: false),
                    MinEventsCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DuringMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Emails = table.Column<string>(type: "TEXT", nullable: true),
                    Command = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Autoincrement annotation makes the key INTEGER PRIMARY KEY
                    // AUTOINCREMENT, so SQLite never reuses the id of a deleted row; the same
                    // holds for every table below with that annotation.
                    table.PrimaryKey("PK_AutoActions", x => x.Id);
                });

            // Events0 keeps each event's endpoints, signature ids, text, priority and geo data.
            // IsIncoming is declared int, not bool, so any integer fits. GeoLatitude and
            // GeoLongitude are integer columns and hold whole numbers only.
            migrationBuilder.CreateTable(
                name: "Events0",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SensorId = table.Column<uint>(type: "INTEGER", nullable: false),
                    Timestamp = table.Column<ulong>(type: "INTEGER", nullable: false),
                    MacSrc = table.Column<string>(type: "TEXT", nullable: true),
                    IpSrc = table.Column<string>(type: "TEXT", nullable: true),
                    PortSrc = table.Column<int>(type: "INTEGER", nullable: false),
                    MacDst = table.Column<string>(type: "TEXT", nullable: true),
                    IpDst = table.Column<string>(type: "TEXT", nullable: true),
                    PortDst = table.Column<int>(type: "INTEGER", nullable: false),
                    Protocols = table.Column<string>(type: "TEXT", nullable: true),
                    IsIncoming = table.Column<int>(type: "INTEGER", nullable: false),
                    GeneratorId = table.Column<int>(type: "INTEGER", nullable: false),
                    SignatureId = table.Column<int>(type: "INTEGER", nullable: false),
                    SignatureRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    Class = table.Column<string>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    GeoId = table.Column<long>(type: "INTEGER", nullable: false),
                    GeoContinent = table.Column<string>(type: "TEXT", nullable: true),
                    GeoCountry = table.Column<string>(type: "TEXT", nullable: true),
                    GeoSub1 = table.Column<string>(type: "TEXT", nullable: true),
                    GeoSub2 = table.Column<string>(type: "TEXT", nullable: true),
                    GeoCity = table.Column<string>(type: "TEXT", nullable: true),
                    GeoLatitude = table.Column<int>(type: "INTEGER", nullable: false),
                    GeoLongitude = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is int here, while Sensors0 and Policies0 use uint keys. SensorId is uint
                    // like Sensors0.Id, but no foreign key links the two, so deleting a sensor
                    // leaves its rows in place.
                    table.PrimaryKey("PK_Events0", x => x.Id);
                });

            // In the tests, Value holds the rule list as JSON: an array of objects where type 0 is
            // a condition such as group=X and type 1 is the word and or or. SerializedObject is a
            // separate text column.
            migrationBuilder.CreateTable(
                name: "Filters",
                columns: table => new
                {
                    Id = table.Column<uint>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Timestamp = table.Column<ulong>(type: "INTEGER", nullable: false),
                    SerializedObject = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Ids are never reused after a delete, so an AutoActions.FilterId that points
                    // at a removed filter cannot silently match a new one.
                    table.PrimaryKey("PK_Filters", x => x.Id);
                });

            // GeoSettings stores a country, a city and integer coordinates per row; nothing in the
            // schema limits it to a single row.
            migrationBuilder.CreateTable(
                name: "GeoSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    GeoCountry = table.Column<string>(type: "TEXT", nullable: true),
                    GeoCity = table.Column<string>(type: "TEXT", nullable: true),
                    GeoLatitude = table.Column<int>(type: "INTEGER", nullable: false),
                    GeoLongitude = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Plain autoincrement key with no indexes or constraints beyond it.
                    table.PrimaryKey("PK_GeoSettings", x => x.Id);
                });

            // Level and Logger hold enum values as unsigned integers; the tests compare Level with
            // (uint)LogLevel.Error. Time is a DateTime stored as TEXT. Message, Exception and
            // Username may be null, matching the optional arguments of ILogProvider.Log.
            migrationBuilder.CreateTable(
                name: "Log",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Time = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Level = table.Column<uint>(type: "INTEGER", nullable: false),
                    Logger = table.Column<uint>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    Exception = table.Column<string>(type: "TEXT", nullable: true),
                    Username = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // No index on Time, Level or Username, so filtered reads of the log scan the
                    // table.
                    table.PrimaryKey("PK_Log", x => x.Id);
                });

            // Origin is an unsigned integer, and the three timestamps are ulong values stored as
            // INTEGER. Name may be null or repeated.
            migrationBuilder.CreateTable(
                name: "Policies0",
                columns: table => new
                {
                    Id = table.Column<uint>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Origin = table.Column<uint>(type: "INTEGER", nullable: false),
                    TimestampCreated = table.Column<ulong>(type: "INTEGER", nullable: false),
                    TimestampUpdated = table.Column<ulong>(type: "INTEGER", nullable: false),
                    TimestampOriginModified = table.Column<ulong>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is uint, matching the uint Policy column in Sensors0.
                    table.PrimaryKey("PK_Policies0", x => x.Id);
                });

            // Sensors0 keeps connection data (IP, Port, Interface), configuration text and maps, a
            // log reading position, and sync timestamps. Port is ushort, so the model's range is 0
            // to 65535, although SQLite itself would store any integer.
            migrationBuilder.CreateTable(
                name: "Sensors0",
                columns: table => new
                {
                    Id = table.Column<uint>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    IP = table.Column<string>(type: "TEXT", nullable: true),
                    Port = table.Column<ushort>(type: "INTEGER", nullable: false),
                    Interface = table.Column<string>(type: "TEXT", nullable: true),
                    HomeNetwork = table.Column<string>(type: "TEXT", nullable: true),
                    Config = table.Column<string>(type: "TEXT", nullable: true),
                    SidMap = table.Column<string>(type: "TEXT", nullable: true),
                    GenMap = table.Column<string>(type: "TEXT", nullable: true),
                    Options = table.Column<int>(type: "INTEGER", nullable: false),
                    LogDir = table.Column<string>(type: "TEXT", nullable: true),
                    LogPattern = table.Column<string>(type: "TEXT", nullable: true),
                    LogPos = table.Column<uint>(type: "INTEGER", nullable: false),
                    LogTimestamp = table.Column<uint>(type: "INTEGER", nullable: false),
                    Policy = table.Column<uint>(type: "INTEGER", nullable: false),
                    TimestampCreated = table.Column<ulong>(type: "INTEGER", nullable: false),
                    TimestampModified = table.Column<ulong>(type: "INTEGER", nullable: false),
                    TimestampConfigModified = table.Column<ulong>(type: "INTEGER", nullable: false),
                    TimestampConfigSynced = table.Column<ulong>(type: "INTEGER", nullable: false),
                    TimestampPolicySynced = table.Column<ulong>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Policy refers to a policy by number only. No foreign key to Policies0 is
                    // declared, so the database does not check that the policy exists.
                    table.PrimaryKey("PK_Sensors0", x => x.Id);
                });

            // The tables from here on reference AspNetRoles or AspNetUsers, so they are created
            // after both of those tables.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Claims are keyed by their own autoincrement Id, so one role can hold
                    // duplicate claim pairs.
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // RoleId is required and cascades, so deleting a role deletes its claims.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape as role claims, but owned by a user.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Deleting a user deletes that user's claims.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External logins for a user.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderKey = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is provider plus provider key, so one external account maps to at
                    // most one user.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    // UserId is required and cascades on delete, and it is indexed below for
                    // lookups by user.
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table for the many-to-many link between users and roles.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same role from being assigned to a user twice.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Deleting a role removes its assignments.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes that user's assignments as well.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tokens stored per user.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by user, provider and name, so each user holds at most one value per
                    // provider and name.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    // A user's tokens are deleted along with the user.
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The foreign-key columns get their own indexes because they are not the leading
            // column of any primary key; this speeds lookups from the principal side and cascading
            // deletes.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName. SQLite still lets several NULLs through a unique index, so
            // roles without a name are not blocked.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            // Supports loading all claims of a user.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            // UserId is not part of this table's key, so it needs its own index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            // UserId leads the composite key, so only RoleId needs an index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // EmailIndex is not unique, so the schema itself allows two users with the same
            // normalized email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique on NormalizedUserName: inserting a second user whose normalized name matches
            // an existing one fails with a constraint error.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables holding foreign keys are dropped first; the tables they point at come last.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            // The console tables declare no foreign keys, so their order among themselves does not
            // matter.
            migrationBuilder.DropTable(
                name: "AutoActions");

            migrationBuilder.DropTable(
                name: "Events0");

            migrationBuilder.DropTable(
                name: "Filters");

            migrationBuilder.DropTable(
                name: "GeoSettings");

            migrationBuilder.DropTable(
                name: "Log");

            migrationBuilder.DropTable(
                name: "Policies0");

            migrationBuilder.DropTable(
                name: "Sensors0");

            // Roles and users are dropped last, once nothing references them.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "AspNetUsers");
        }
    }
}
