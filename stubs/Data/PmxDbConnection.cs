// Stand-in for the framework's database connections: the company database is a MariaDB database
// reached through MySqlConnector.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Transactions;
using Fensanix.Foundation.Data.DbClient;
using MySqlConnector;

namespace Fensanix.Foundation.Data.Sbo
{
    /// <summary>
    /// A connection to the company database. Reads the framework's connection-string keys
    /// (Server, Port, CompanyDB, DbUserName, DbPassword, DBCultureInfo) and hands on to MariaDB.
    /// </summary>
    public class PmxDbConnection : DbConnection
    {
        private readonly MySqlConnection m_connection;
        private Transaction m_enlisted;

        public PmxDbConnection(string connectionString)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string Get(string key) => given.TryGetValue(key, out object value) ? Convert.ToString(value) : null;
            var builder = new MySqlConnectionStringBuilder
            {
                Server = Get("Server"),
                Database = Get("CompanyDB"),
                UserID = Get("DbUserName"),
                Password = Get("DbPassword"),
                // MariaDB cannot run DDL inside an XA transaction.
                UseXaTransactions = false,
                IgnoreCommandTransaction = true,
            };
            if (Get("Port") != null)
            {
                builder.Port = uint.Parse(Get("Port"), CultureInfo.InvariantCulture);
            }
            m_connection = new MySqlConnection(builder.ConnectionString);
            DbTool = new DbTool(CultureInfo.GetCultureInfo(Get("DBCultureInfo") ?? "en-US"));
        }

        public DbTool DbTool { get; }

        public static TransactionScope GetNewTransactionScope()
        {
            return new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted });
        }

        /// <summary>
        /// Enlisting again in the transaction the connection already takes part in changes nothing.
        /// </summary>
        public override void EnlistTransaction(Transaction transaction)
        {
            if (transaction == null || transaction.Equals(m_enlisted))
            {
                return;
            }
            m_connection.EnlistTransaction(transaction);
            Enlisted(transaction);
        }

        private void Enlisted(Transaction transaction)
        {
            m_enlisted = transaction;
            transaction.TransactionCompleted += (sender, e) => m_enlisted = null;
        }

        public override void Open()
        {
            m_connection.Open();
            if (Transaction.Current != null)
            {
                Enlisted(Transaction.Current);
            }
        }

        public override string ConnectionString { get => m_connection.ConnectionString; set => throw new NotSupportedException(); }
        public override string Database => m_connection.Database;
        public override string DataSource => m_connection.DataSource;
        public override string ServerVersion => m_connection.ServerVersion;
        public override ConnectionState State => m_connection.State;
        public override void ChangeDatabase(string databaseName) => m_connection.ChangeDatabase(databaseName);
        public override void Close() => m_connection.Close();
        protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel) => m_connection.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => m_connection.CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_connection.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs a command whose values are passed as parameters @p0, @p1, ...
        /// </summary>
        internal int Execute(string sql, params object[] values)
        {
            using (DbCommand command = NewCommand(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal object Scalar(string sql, params object[] values)
        {
            using (DbCommand command = NewCommand(sql, values))
            {
                object result = command.ExecuteScalar();
                return result == DBNull.Value ? null : result;
            }
        }

        internal DataTable Query(string sql, params object[] values)
        {
            using (DbCommand command = NewCommand(sql, values))
            using (DbDataReader reader = command.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        internal long LastInsertId()
        {
            return Convert.ToInt64(Scalar("SELECT LAST_INSERT_ID()"), CultureInfo.InvariantCulture);
        }

        private DbCommand NewCommand(string sql, object[] values)
        {
            DbCommand command = CreateDbCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    /// <summary>
    /// Connection of the SBO company (stand-in: the same MariaDB database).
    /// </summary>
    public class SboConnection : PmxDbConnection
    {
        public SboConnection(string connectionString) : base(connectionString)
        {
        }
    }

    /// <summary>
    /// Plain SQL connection to the company database (stand-in: the same MariaDB database).
    /// </summary>
    public class PmxDbConnectionSql : PmxDbConnection
    {
        public PmxDbConnectionSql(string connectionString) : base(connectionString)
        {
        }
    }
}
