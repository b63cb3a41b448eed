/*
 * Covers the database providers for filters, auto actions and the event log; the text forms of
 * policy group names, changed rules and policy groups; and FileUtils' archive handling. Each
 * provider test runs against a freshly migrated database in a temporary folder and walks through
 * create, read, update and delete. The parsing tests round-trip strings and check which inputs are
 * refused, and the file test builds real archives with tar and zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DorleNix;
using Elratra;
using Microsoft.Extensions.Logging;
using PelsaLia;
using Xunit;

namespace Security.Tests
{
    public class RulesTests
    {
        [Fact]
        public void DbFilterProvider_CreatesReadsUpdatesAndDeletes()
        {
            using (var db = TestUtil.MigratedDb(TestUtil.TempDir()))
            {
                var filters = new DbFilterProvider(db);
                uint id = filters.Create(new Filter { Name = "b", Value = "[]", Timestamp = 5 });
                // a is created after b but still comes first, so GetAll orders by name.
                filters.Create(new Filter { Name = "a", Value = "[]" });

                Assert.Equal(new[] { "a", "b" }, filters.GetAll().Select(f => f.Name));
                // Update sets Timestamp to the current Unix seconds, so the stored value must fall
                // between readings taken before and after the call.
                ulong before = (ulong)DateTimeOffset.Now.ToUnixTimeSeconds();
                filters.Update(new Filter { Id = id, Name = "c", Value = "[1]", Description = "d", SerializedObject = "o" });
                // Clearing the tracker makes GetById load the row from the database instead of
                // returning the entity instance Update worked on.
                db.ChangeTracker.Clear();
                Filter updated = filters.GetById((int)id);
                Assert.Equal(("c", "[1]", "d", "o"), (updated.Name, updated.Value, updated.Description, updated.SerializedObject));
                Assert.InRange(updated.Timestamp, before, (ulong)DateTimeOffset.Now.ToUnixTimeSeconds());
                // Updating an id that has no row throws a plain Exception naming that id.
                Assert.Equal("No such filter (ID: 99).", Assert.Throws<Exception>(() => filters.Update(new Filter { Id = 99 })).Message);

                filters.Delete(updated);
                // After Delete the lookup returns null rather than throwing.
                Assert.Null(filters.GetById((int)id));
            }
        }

        [Fact]
        public void DbAutoActionProvider_CreatesReadsUpdatesAndDeletes()
        {
            using (var db = TestUtil.MigratedDb(TestUtil.TempDir()))
            {
                // The auto action provider is built over a threat provider that shares the same
                // context.
                var actions = new DbAutoActionProvider(db, new DbThreatProvider(db));
                uint id = actions.Create(new AutoAction { Name = "b" });
                actions.Create(new AutoAction { Name = "a" });
                DateTime created = actions.GetById((int)id).TimeCreated;

                Assert.Equal(new[] { "a", "b" }, actions.GetAll().Select(a => a.Name));
                Assert.True(DateTime.Now - created < TimeSpan.FromMinutes(1));
                // The MinValue passed for TimeCreated is ignored: Update keeps the creation time
                // set by Create, as the tuple below checks.
                actions.Update(new AutoAction { Id = id, Name = "c", Description = "d", FilterId = 2, MinEventsCount = 3, DuringMinutes = 4, Emails = "e", Command = "f", TimeCreated = DateTime.MinValue });
                AutoAction updated = actions.GetById((int)id);
                Assert.Equal(("c", "d", 2, 3, 4, "e", "f", created), (updated.Name, updated.Description, updated.FilterId, updated.MinEventsCount, updated.DuringMinutes, updated.Emails, updated.Command, updated.TimeCreated));
                Assert.Equal("No such Auto Action (ID: 99).", Assert.Throws<Exception>(() => actions.Update(new AutoAction { Id = 99 })).Message);

                actions.Delete(updated);
                Assert.Null(actions.GetById((int)id));
            }
        }

        [Fact]
        public void DbLogProvider_LogsAndPagesNewestFirst()
        {
            using (var db = TestUtil.MigratedDb(TestUtil.TempDir()))
            {
                var log = new DbLogProvider(db);
                log.Log(LoggerType.AutoAction, LogLevel.Information, "one", "ann");
                // An error entry with no user, whose exception is stored by its message.
                log.Log(LoggerType.AutoAction, LogLevel.Error, "two", null, new Exception("broken"));
                log.Log(LoggerType.AutoAction, LogLevel.Information, "three", "ann");

                // With three entries, GetEvents(2, 1) yields two then one: newest first, with the
                // newest entry passed over.
                Assert.Equal(new[] { "two", "one" }, log.GetEvents(2, 1).Select(e => e.Message));
                Assert.Equal(new[] { "three", "one" }, log.GetEventsByUser("ann").Select(e => e.Message));
                Log error = log.GetEventsByLogLevel(LogLevel.Error).Single();
                // The level is stored as the numeric value of LogLevel.
                Assert.Equal(("two", "broken", (uint)LogLevel.Error), (error.Message, error.Exception, error.Level));
                // An entry logged without an exception reads back with an empty string, not null.
                Assert.Equal("", log.GetEventsByUser("ann").First().Exception);
            }
        }

        [Fact]
        public void PolicyGroupNameAndChangedPolicyRule_FormatAndParse()
        {
            var name = new PolicyGroupName("12", "rules", "web");
            // ToString joins id, path and name with slashes.
            Assert.Equal("12/rules/web", name.ToString());
            // The second argument skips that many leading characters, here the x: prefix; parts
            // after the third are ignored, and == holds for the separately built name.
            Assert.True(PolicyGroupName.FromString("x:12/rules/web/more", 2) == name);
            // With only two parts, the Id comes back null.
            Assert.Null(PolicyGroupName.FromString("12/rules").Id);

            // A disabled rule gets a ;disabled suffix after sid:action, and a rule whose IsEnabled
            // is left unset prints none.
            Assert.Equal("1000:alert;disabled", new ChangedPolicyRule { Sid = 1000, Action = "alert", IsEnabled = false }.ToString());
            Assert.Equal("5:drop", new ChangedPolicyRule { Sid = 5, Action = "drop" }.ToString());
            Assert.True(ChangedPolicyRule.TryParse("1000:alert;disabled", out var disabled));
            Assert.Equal((1000ul, "alert", (bool?)false), (disabled.Sid, disabled.Action, disabled.IsEnabled));
            Assert.True(ChangedPolicyRule.TryParse("5:drop", out var enabled));
            // Without the suffix, TryParse reports the rule as enabled.
            Assert.True(enabled.IsEnabled);
            // A sid beyond the ulong range and text with no colon both make TryParse return false.
            Assert.False(ChangedPolicyRule.TryParse("99999999999999999999:alert", out _));
            Assert.False(ChangedPolicyRule.TryParse("alert", out _));
        }

        [Fact]
        public void PolicyGroup_ParsesItsFormWithTheDescriptionFromGroupsTxt()
        {
            // PolicyGroup takes its descriptions from the prepared start folder, so that folder is
            // made the working directory and updated before parsing.
            Directory.SetCurrentDirectory(TestUtil.StartFolder());
            App.Main(new[] { "--update" });
            var disabled = new[] { new PolicyGroupName("4", "rules", "local") };

            PolicyGroup group = PolicyGroup.FromString("id:3 path:so_rules name:server-mysql type:SNORT_SNAPSHOT timestamp:10 count:5 active:2", disabled);
            // ToString writes back the same space-separated key:value form that was parsed.
            Assert.Equal("id:3 path:so_rules name:server-mysql type:SNORT_SNAPSHOT timestamp:10 count:5 active:2", group.ToString());
            // SNORT_SNAPSHOT makes a group dynamic, and group 3 is enabled because it is not in
            // the disabled list.
            Assert.Equal(("Attacks against MySQL servers", true, true, false), (group.Description, group.IsEnabled, group.IsDynamic, group.IsCustom));

            PolicyGroup custom = PolicyGroup.FromString("id:4 path:rules name:local type:CUSTOM timestamp:1 count:0 active:0", disabled);
            // Group 4 is in the disabled list, and CUSTOM marks it custom rather than dynamic.
            Assert.Equal((false, true, false), (custom.IsEnabled, custom.IsCustom, custom.IsDynamic));
            // A name with no known description leaves Description null.
            Assert.Null(PolicyGroup.FromString("id:5 path:rules name:unknown type:CUSTOM timestamp:1 count:0 active:0", disabled).Description);

            // Too few fields throw the format message, while an unknown type surfaces as
            // ArgumentException.
            Assert.Equal("invalid format in groups", Assert.Throws<Exception>(() => PolicyGroup.FromString("id:3", disabled)).Message);
            Assert.Throws<ArgumentException>(() => PolicyGroup.FromString("id:3 path:p name:n type:OTHER timestamp:1 count:0 active:0", disabled));
        }

        [Fact]
        public void FileUtils_UnpacksArchivesCopiesTextFilesAndRefusesPathsOutside()
        {
            string dir = TestUtil.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "source/sub"));
            File.WriteAllText(Path.Combine(dir, "source/sub/local.rules"), "alert tcp any any -> any any");
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            // tar stores sub with relative paths, so unpacking recreates out/sub/local.rules.
            LinuxUtil.Exec("tar", $"-czf {dir}/rules.tgz -C {dir}/source sub", out _);

            FileUtils.UnpackArchive(Path.Combine(dir, "rules.tgz"), Path.Combine(dir, "out"), null);
            Assert.Equal("alert tcp any any -> any any", File.ReadAllText(Path.Combine(dir, "out/sub/local.rules")));

            // Given a plain text file and a name, UnpackArchive copies the file into the target
            // under that name.
            FileUtils.UnpackArchive(Path.Combine(dir, "source/sub/local.rules"), Path.Combine(dir, "out"), "copy.rules");
            Assert.True(FileUtils.IsTextFile(Path.Combine(dir, "out/copy.rules")));
            // A name that climbs out of the target folder is refused.
            Assert.Equal("Invalid file name, unable unpack it", Assert.Throws<Exception>(() => FileUtils.UnpackArchive(Path.Combine(dir, "source/sub/local.rules"), Path.Combine(dir, "out"), "../escaped")).Message);

            string binary = Path.Combine(dir, "binary");
            // Bytes 128 to 227 are not text, so IsTextFile returns false and UnpackArchive refuses
            // the file.
            File.WriteAllBytes(binary, Enumerable.Range(128, 100).Select(b => (byte)b).ToArray());
            Assert.False(FileUtils.IsTextFile(binary));
            Assert.Equal("Invalid file format, unable unpack it", Assert.Throws<Exception>(() => FileUtils.UnpackArchive(binary, Path.Combine(dir, "out"), "x")).Message);

            // The entry name ../evil.txt would land beside out if it were extracted as named.
            using (var zip = ZipFile.Open(Path.Combine(dir, "evil.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open()))
            {
                writer.Write("evil");
            }
            Assert.Equal("Invalid archive entry path, unable unpack it", Assert.Throws<Exception>(() => FileUtils.UnpackArchive(Path.Combine(dir, "evil.zip"), Path.Combine(dir, "out"), null)).Message);
            // The refused entry leaves nothing behind in the parent folder.
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));

            // CopyFilesRecursively keeps the sub folder structure in the copy.
            FileUtils.CopyFilesRecursively(Path.Combine(dir, "source"), Path.Combine(dir, "copy"));
            Assert.True(File.Exists(Path.Combine(dir, "copy/sub/local.rules")));
        }
    }
}
