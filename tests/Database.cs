using System;
using System.Data.SqlClient;
using System.IO;
using Stubs;

namespace ClmWfMA.Tests
{
    /// <summary>A fresh SQL Server stand-in on a free loopback port, serving clm.sql.</summary>
    class Database
    {
        public const string User = "clm", Password = "secret";
        readonly SqlServer server = new SqlServer(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clm.sql")), User, Password);

        public Database() { server.Start(0); }

        public string DataSource { get { return "127.0.0.1," + server.Port; } }

        /// <summary>A connection string as the synchronization service supplies it, {0} and {1} for the credentials.</summary>
        public string ConnectionString { get { return "Data Source=" + DataSource + ";Initial Catalog=CLM;User ID={0};Password={1}"; } }

        public void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(string.Format(ConnectionString, User, Password)))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
