/*
 * Runs RunMA's Program helpers against the shared Server proxy, checking the import file and the
 * export results they produce. Each test gets its own Database and temporary file from xUnit's
 * per-test instance, and the schema is loaded from Schema.txt beside the test assembly. Import and
 * export always pass Database.User and Database.Password, and Parameters always appends this
 * database's connection string, so the proxy reads this test's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Clm.BusinessLayer;
using Microsoft.Clm.Common.Requests;
using ExtensibleWfMA;
using Microsoft.MetadirectoryServices;
using RunMA;
using Xunit;

namespace ClmWfMA.Tests
{
    /// <summary>Import and export through MACallExport and the default workflows, as RunMA runs them.</summary>
    public class AgentTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        readonly Database database = new Database();
        readonly TypeDescriptionCollection types = Program.LoadSchema(Path.Combine(Folder, "Schema.txt"));
        readonly string file = Path.GetTempFileName();

        ConfigParameterCollection Parameters(params string[] more)
        {
            // Whatever name=value settings a test passes, the ConnectionString of this instance's
            // database is appended last.
            return Program.Parameters(more.Concat(new[] { "ConnectionString=" + database.ConnectionString }).ToArray(), 0);
        }

        string Import(bool full, string customData, string connectTo, ConfigParameterCollection parameters)
        {
            return Program.Import(full, connectTo, Database.User, Database.Password, file, customData, parameters, types);
        }

        /// <summary>The anchors of the objects in the import file, in order.</summary>
        string[] Anchors()
        {
            // Only the last two characters of each pr_uuid or req_uuid line are kept, so
            // "pr_uuid:bbbbbbbb-0000-0000-0000-000000000002" becomes "02" and the assertions can
            // list short ids.
            return File.ReadAllLines(file).Where(l => l.StartsWith("pr_uuid:") || l.StartsWith("req_uuid:")).Select(l => l.Substring(l.Length - 2)).ToArray();
        }

        [Fact]
        public void FullThenDeltaImport()
        {
            // A full import with empty custom data returns the database timestamp as the new
            // watermark, here "10".
            string watermark = Import(true, "", Server.ProxyUrl, Parameters());
            Assert.Equal("10", watermark);
            // Profiles come first, then requests: only requests 01, 02 and 07 are written.
            Assert.Equal(new[] { "01", "02", "03", "01", "02", "07" }, Anchors());
            string[] lines = File.ReadAllLines(file);
            Assert.Contains(@"pr_assigned_user_name:CONTOSO\alice", lines);
            Assert.Contains("req_priority:5", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("pr_ts:") || l.StartsWith("req_ts:"));
            // Request 07's target user is not in the cache: its NULL name is left out.
            Assert.Equal(2, lines.Count(l => l.StartsWith("req_target_user_name:")));
            // Six objects are written and each ends in one empty line, giving six empty lines.
            Assert.Equal(6, lines.Count(l => l.Length == 0));

            database.Execute("UPDATE Profiles SET pr_status = 2 WHERE pr_uuid = 'bbbbbbbb-0000-0000-0000-000000000002'");
            // The previous watermark goes back in as custom data; the update moves the timestamp
            // to 11, and only profile 02 and request 07 are imported again.
            Assert.Equal("11", Import(false, watermark, Server.ProxyUrl, Parameters()));
            Assert.Equal(new[] { "02", "07" }, Anchors());
            Assert.Contains("pr_status:2", File.ReadAllLines(file));
        }

        [Fact]
        public void ExportInitiatesEachRequestAndSetsItsAnchor()
        {
            // Two entries are put ahead of entries.txt, one with a request type export rejects and
            // one naming an account that is not found, so they give results[0] and results[1] and
            // the file's entries start at index 2.
            File.WriteAllText(file, "dn:CN=unknown-type\nobjectclass:Request\nreq_type:Replace\n\ndn:CN=unknown-account\nobjectclass:Request\nreq_type:Enroll\nreq_target_user_name:CONTOSO\\nobody\n\n" + File.ReadAllText(Path.Combine(Folder, "entries.txt")));
            List<CSEntry> entries = Program.ReadEntries(file, types);

            List<string> results = Program.Export(Server.ProxyUrl, Database.User, Database.Password, entries, Parameters(), types);

            Assert.Equal("CN=unknown-type error: Unknown request type: Replace", results[0]);
            Assert.StartsWith(@"CN=unknown-account error: Unknown account: CONTOSO\nobody", results[1]);
            // Each remaining entry is matched by req_uuid to the request recorded in
            // Submit.Submitted; Single also fails if a request was recorded twice or not at all.
            Request[] submitted = entries.Skip(2).Select(e => Submit.Submitted.Single(s => s.Key.RequestUUID == new Guid(e["req_uuid"].Value)).Key).ToArray();
            Assert.Equal(new[] { RequestType.Enroll, RequestType.Suspend, RequestType.OnlineUpdate }, submitted.Select(r => r.Type).ToArray());
            Assert.Equal(new Guid("33333333-3333-3333-3333-333333333333"), submitted[0].TargetUserUuid);
            Assert.Equal("new employee", Submit.Submitted.Single(s => s.Key == submitted[0]).Value.Data["reason"]);
            Assert.Equal(new Guid("bbbbbbbb-0000-0000-0000-000000000001"), submitted[1].ProfileUuid);
            Assert.Equal(3, submitted[1].Priority);
            Assert.Equal(OnlineUpdateReason.CertificateRenewal, submitted[2].Reason);
            // The fifth result ends with that entry's req_uuid, the anchor set from the submitted
            // request.
            Assert.EndsWith(entries[4]["req_uuid"].Value, results[4]);
        }

        [Fact]
        public void FailedRunsDoNotFailTheNextRun()
        {
            Assert.Equal("10", Import(true, "", Server.ProxyUrl, Parameters()));
            Assert.Throws<ExtensibleExtensionException>(() => Import(true, "", Server.ProxyUrl, Parameters("ImportWorkflowType=ExtensibleWfMA.NoSuchWF")));
            // The failed workflow sets no custom data: the caller's value stays, not the last run's.
            string customData = "5";
            // Port 1 on localhost has nothing listening, so the run fails before any workflow can
            // write custom data.
            Assert.ThrowsAny<Exception>(() => new MACallExport().GenerateImportFile(file, "tcp://localhost:1/ClmMaProxy", Database.User, Database.Password, Parameters(), true, types, ref customData));
            Assert.Equal("5", customData);
            // A third full import still gives "10", so neither failure left state behind.
            Assert.Equal("10", Import(true, "", Server.ProxyUrl, Parameters()));
        }
    }
}
