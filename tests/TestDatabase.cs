/*
 * Builds a throwaway MySQL database per name from the repository's stubs/schema.sql, can run the
 * built install program on it, and drops it on Dispose. Two connection strings point at it.
 * ConnectionString uses the keys PmxDbConnection reads and serves the code under test. Admin uses
 * MySqlConnector's keys and serves Insert and Rows, which seed and inspect rows directly. Column
 * reads results back through the framework's recordset, so tests see values as the production code
 * does, and Run starts other built programs and fails the test on a non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Utilities;
using MySqlConnector;
using Xunit;

namespace Fenrobex.Tests
{
    /// <summary>
    /// A fresh stand-in company database made from stubs/schema.sql. The server and user come from
    /// FENROBEX_DB_SERVER, FENROBEX_DB_USER and FENROBEX_DB_PASSWORD (127.0.0.1, fenrobex, fenrobex).
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        private static readonly string s_server = Environment.GetEnvironmentVariable("FENROBEX_DB_SERVER") ?? "127.0.0.1";
        private static readonly string s_user = Environment.GetEnvironmentVariable("FENROBEX_DB_USER") ?? "fenrobex";
        private static readonly string s_password = Environment.GetEnvironmentVariable("FENROBEX_DB_PASSWORD") ?? "fenrobex";

        public TestDatabase(string name, bool install = false)
        {
            // The prefix and lower-casing turn the given class name into the database name; each
            // test class passes its own name, so databases of classes run in parallel stay apart.
            Name = "fenrobex_test_" + name.ToLowerInvariant();
            ConnectionString = $"Server={s_server};CompanyDB={Name};DbUserName={s_user};DbPassword={s_password};DBCultureInfo=en-US";
            // This connection names no database, as the database may not exist yet. DROP, CREATE
            // and USE go in the same command as the schema script, so the schema lands in the new
            // database and any database of the same name left behind is replaced.
            using (var connection = new MySqlConnection($"Server={s_server};User ID={s_user};Password={s_password}"))
            {
                connection.Open();
                new MySqlCommand($"DROP DATABASE IF EXISTS `{Name}`; CREATE DATABASE `{Name}`; USE `{Name}`; " + File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "schema.sql")), connection).ExecuteNonQuery();
            }
            if (install)
            {
                Install();
            }
        }

        public static string RepositoryRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "stubs", "schema.sql")))
                {
                    directory = directory.Parent;
                }
                return directory.FullName;
            }
        }

        public string Name { get; }

        public string ConnectionString { get; }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose.
        /// </summary>
        public PmxDbConnection Open()
        {
            var connection = new PmxDbConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Runs the built install program on this database and returns what it printed.
        /// </summary>
        public string Install() => Run("AddUpdateScript", ConnectionString);

        /// <summary>
        /// Runs a built program of the solution and returns what it printed.
        /// </summary>
        public static string Run(string program, params string[] arguments)
        {
            // Both streams are redirected so their text can be returned and used as the failure
            // message.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The program is the DLL of that name in the test output directory, run through
            // dotnet. ArgumentList passes each argument as one item, so a connection string with
            // semicolons stays one argument.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code fails the calling test, with everything the program printed
                // as the message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        /// <summary>
        /// One column of a query's rows, read through the framework's recordset; decimals as doubles.
        /// </summary>
        public static List<object> Column(PmxDbConnection connection, string query, string column = "DocEntry")
        {
            var values = new List<object>();
            using (ISboRecordset recordset = SboRecordsetHelper.RunQuery(null, query, connection))
            {
                for (; !recordset.EoF; recordset.MoveNext())
                {
                    object value = recordset.GetTypedValue<object>(column);
                    // Decimal columns become doubles so tests can compare quantities with double
                    // literals such as 6.0.
                    values.Add(value is decimal quantity ? (double)quantity : value);
                }
            }
            return values;
        }

        /// <summary>
        /// Inserts a row whose columns are the properties of the given object.
        /// </summary>
        public void Insert(string table, object row)
        {
            // The object's property names become both column names and parameter names, so a row
            // is given as new { DocEntry = 1, Quantity = 10 }, and columns it leaves out take the
            // schema's defaults.
            var properties = row.GetType().GetProperties();
            using (var connection = new MySqlConnection(Admin))
            using (var command = new MySqlCommand($"INSERT INTO `{table}` ({string.Join(", ", properties.Select(p => "`" + p.Name + "`"))}) VALUES ({string.Join(", ", properties.Select(p => "@" + p.Name))})", connection))
            {
                foreach (var property in properties)
                {
                    command.Parameters.AddWithValue("@" + property.Name, property.GetValue(row));
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public object[][] Rows(string query, params object[] values)
        {
            using (var connection = new MySqlConnection(Admin))
            using (var command = new MySqlCommand(query, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(v => v is decimal d ? (double)d : v == DBNull.Value ? null : v).ToArray());
                    }
                    return rows.ToArray();
                }
            }
        }

        /// <summary>
        /// Same server and credentials as ConnectionString, but in MySqlConnector's own keys and
        /// with the database selected, for work that bypasses the framework.
        /// </summary>
        private string Admin => $"Server={s_server};Database={Name};User ID={s_user};Password={s_password}";

        public void Dispose()
        {
            // The drop runs over a new admin connection; the test classes dispose their
            // PmxDbConnection before calling this.
            using (var connection = new MySqlConnection(Admin))
            {
                connection.Open();
                new MySqlCommand($"DROP DATABASE `{Name}`", connection).ExecuteNonQuery();
            }
        }
    }
}
