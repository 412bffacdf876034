using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvoLio.Core.Tests
{
    /// <summary>
    /// The SQL Server stand-in for the test run, on the port of the "DigitalRM" connection string.
    /// </summary>
    public static class StandIn
    {
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["DigitalRM"].ConnectionString;
        private static readonly TdsServer server = Start();

        private static TdsServer Start()
        {
            // The credentials that the NTLM mechanism signs in with to the stand-in (Trusted_Connection).
            if (Environment.GetEnvironmentVariable("NTLM_USER_FILE") == null)
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ntlm-user"));
            string dataSource = new SqlConnectionStringBuilder(ConnectionString).DataSource;
            var started = new TdsServer(Convert.ToInt32(dataSource.Split(',')[1]), Path.Combine(Path.GetTempPath(), "fenvolio-tests", "data"));
            started.Start();
            return started;
        }

        /// <summary>
        /// Makes the database afresh from a schema in Sql/ (DigitalRM.sql or OnAir.sql).
        /// </summary>
        public static void Create(string database, string schema)
        {
            SqlConnection.ClearAllPools();
            server.CreateDatabase(database, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sql", schema));
        }

        /// <summary>
        /// Runs SQL on a database of the stand-in, the values bound as @p0, @p1...; gives the first
        /// value of the first row.
        /// </summary>
        public static object Sql(string database, string sql, params object[] values)
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = database };
            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
