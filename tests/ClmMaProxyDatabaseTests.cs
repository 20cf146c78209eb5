/*
 * Calls the database methods of the shared Server.Proxy directly with the test Database's
 * credentials and connection string, and checks the DataTables and markers they return. Column
 * sorts a column's values so checks do not depend on row order, and Row picks the single row with
 * a given key. The last test gives no connection string and has the proxy find it through a
 * registry key and a web.config file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ExtensibleWfMA;
using Microsoft.Win32;
using Xunit;

namespace ClmWfMA.Tests
{
    public class ClmMaProxyDatabaseTests
    {
        readonly Database database = new Database();
        readonly ClmMaProxy proxy = Server.Proxy;

        static string[] Column(DataTable table, string column)
        {
            // The cast uses as string, so a cell that is not a string becomes null.
            return table.Rows.Cast<DataRow>().Select(r => r[column] as string).OrderBy(v => v).ToArray();
        }

        static DataRow Row(DataTable table, string column, string value)
        {
            // Single throws when no row or more than one row has the value, so it also checks that
            // the key is unique.
            return table.Rows.Cast<DataRow>().Single(r => (string)r[column] == value);
        }

        [Fact]
        public void FullImportJoinsProfilesAndLeavesOutFinishedRequests()
        {
            DataTable profiles = proxy.FullImportProfiles(Database.User, Database.Password, true, database.ConnectionString);
            Assert.Equal(3, profiles.Rows.Count);
            DataRow alice = Row(profiles, "pr_uuid", "bbbbbbbb-0000-0000-0000-000000000001");
            Assert.Equal(@"CONTOSO\alice", alice["pr_assigned_user_name"]);
            Assert.Equal("SC-0001", alice["sc_serial_number"]);
            // sc_status compares equal to 2L only as a long, the type integer columns arrive in.
            Assert.Equal(2L, alice["sc_status"]);
            // Profile 03 keeps its row with a DBNull serial number, so a profile with no card is
            // not dropped.
            Assert.Equal(DBNull.Value, Row(profiles, "pr_uuid", "bbbbbbbb-0000-0000-0000-000000000003")["sc_serial_number"]);

            DataTable requests = proxy.FullImportRequests(Database.User, Database.Password, true, database.ConnectionString);
            Assert.Equal(new[] { "dddddddd-0000-0000-0000-000000000001", "dddddddd-0000-0000-0000-000000000002", "dddddddd-0000-0000-0000-000000000007" }, Column(requests, "req_uuid"));
            Assert.Equal(@"CONTOSO\bob", Row(requests, "req_uuid", "dddddddd-0000-0000-0000-000000000002")["req_target_user_name"]);
        }

        [Fact]
        public void DeltaImportReturnsWhatChangedSinceTheMarker()
        {
            string marker = proxy.GetSqlDatabaseTimeStamp(Database.User, Database.Password, true, database.ConnectionString);
            Assert.Equal("10", marker);
            // Both updates go in one batch; with marker "10" the delta then holds profile 02 and
            // requests 02 and 07.
            database.Execute("UPDATE Profiles SET pr_status = 2 WHERE pr_uuid = 'bbbbbbbb-0000-0000-0000-000000000002'; UPDATE Requests SET req_status = 17 WHERE req_uuid = 'dddddddd-0000-0000-0000-000000000002'");

            DataTable profiles = proxy.DeltaImportProfiles(marker, Database.User, Database.Password, true, database.ConnectionString);
            Assert.Equal(new[] { "bbbbbbbb-0000-0000-0000-000000000002" }, Column(profiles, "pr_uuid"));
            Assert.Equal(@"CONTOSO\bob", profiles.Rows[0]["pr_assigned_user_name"]);
            DataTable requests = proxy.DeltaImportRequests(marker, Database.User, Database.Password, true, database.ConnectionString);
            Assert.Equal(new[] { "dddddddd-0000-0000-0000-000000000002", "dddddddd-0000-0000-0000-000000000007" }, Column(requests, "req_uuid"));

            // A hexadecimal marker is rejected with FormatException, while the decimal "10" is
            // accepted.
            Assert.Throws<FormatException>(() => proxy.DeltaImportRequests("0x0A", Database.User, Database.Password, true, database.ConnectionString));
        }

        [Fact]
        public void ConnectionStringTakesTheCallersCredentials()
        {
            // A wrong password fails the login, which surfaces as SqlException.
            Assert.Throws<SqlException>(() => proxy.FullImportRequests(Database.User, "wrong", true, database.ConnectionString));

            // No string supplied: the server's web.config, found through the registry, names the database.
            string web = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(web);
            File.WriteAllText(Path.Combine(web, "web.config"), "<configuration><connectionStrings><add name=\"Clm\" connectionString=\"Initial Catalog=CLM; Data Source=" + database.DataSource + "; User ID=sa; Password=configured\" /></connectionStrings></configuration>");
            // The proxy finds the web.config through this registry value when no connection string
            // is given.
            using (RegistryKey setup = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Clm\v1.0\Setup")) setup.SetValue("WebFolder", web);

            // The web.config names user sa with its own password, yet the caller's credentials
            // decide: the right password returns "10" and "wrong" fails.
            Assert.Equal("10", proxy.GetSqlDatabaseTimeStamp(Database.User, Database.Password, true, null));
            Assert.Throws<SqlException>(() => proxy.GetSqlDatabaseTimeStamp(Database.User, "wrong", true, null));
        }
    }
}
