// Stand-in for the framework's SQL text helpers: names and literals are written for MariaDB.
using System;
using System.Globalization;
using System.Text;
using Fensanix.Foundation.Data.SqlClient;

namespace Fensanix.Foundation.Data.DbClient
{
    /// <summary>
    /// Layout flags of the query builder: no tabs, no line feeds of its own.
    /// </summary>
    [Flags]
    public enum QBF
    {
        noTabs = 1,
        noLF = 2,
    }

    /// <summary>
    /// Database dialect of a connection: the culture its literals are written in.
    /// </summary>
    public class DbTool
    {
        public DbTool(CultureInfo cultureInfo)
        {
            CultureInfo = cultureInfo;
        }

        public CultureInfo CultureInfo { get; }

        public DbQueryBuilder GetQueryBuilder()
        {
            return new DbQueryBuilder(CultureInfo);
        }
    }

    /// <summary>
    /// Builds SQL text; values are turned into literals in the tool's culture.
    /// </summary>
    public class DbQueryBuilder
    {
        private readonly StringBuilder m_text = new StringBuilder();
        private readonly CultureInfo m_cultureInfo;

        public DbQueryBuilder(CultureInfo cultureInfo)
        {
            m_cultureInfo = cultureInfo;
        }

        public void Append(string text)
        {
            m_text.Append(text);
        }

        public void AppendFormat(string format, params object[] args)
        {
            m_text.AppendFormat(format, args);
        }

        public string AsOwnType(object value)
        {
            return SqlCommandHelper.FormatAndEscapeColumnValue(value, m_cultureInfo);
        }

        /// <summary>
        /// The stand-in's builder adds no tabs or line feeds of its own, so every layout is kept.
        /// </summary>
        public void Flags(QBF flags)
        {
        }

        public override string ToString()
        {
            return m_text.ToString();
        }
    }
}

namespace Fensanix.Foundation.Data.SqlClient
{
    using Fensanix.Foundation.Data.DbClient;

    /// <summary>
    /// Escapes names with backticks and formats literals for MariaDB.
    /// </summary>
    public static class SqlCommandHelper
    {
        public static string EscapeTableName(string tableName)
        {
            return "`" + tableName.Replace("`", "``") + "`";
        }

        public static string EscapeColumnName(string columnName)
        {
            return EscapeTableName(columnName);
        }

        public static string EscapeTableColumnName(string tableName, string columnName)
        {
            return EscapeTableName(tableName) + "." + EscapeColumnName(columnName);
        }

        public static void AddTableName(DbQueryBuilder queryBuilder, string tableName)
        {
            queryBuilder.Append(EscapeTableName(tableName));
        }

        public static void AddTableColumnName(DbQueryBuilder queryBuilder, string tableName, string columnName)
        {
            queryBuilder.Append(EscapeTableColumnName(tableName, columnName));
        }

        public static string FormatAndEscapeColumnValue(object value, CultureInfo cultureInfo)
        {
            switch (value)
            {
                case null:
                    return "NULL";
                case string text:
                    return "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'";
                case DateTime date:
                    return "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case bool flag:
                    return flag ? "1" : "0";
                case IFormattable number:
                    return number.ToString(null, cultureInfo);
                default:
                    return FormatAndEscapeColumnValue(value.ToString(), cultureInfo);
            }
        }
    }
}
