// Stand-in for the framework's SBO layer: definitions, attributes, recordsets and the providers
// that write user fields, user tables, user-defined objects and extensions to the company database.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.Diagnostics;

namespace Fensanix.Foundation.Data.Sbo
{
    public interface ISboRecordset : IDisposable
    {
        bool EoF { get; }
        void MoveNext();
        void MoveFirst();
        T GetTypedValue<T>(string columnName);
    }

    /// <summary>
    /// The rows of a query, loaded when it is run; NULL reads as the type's default.
    /// </summary>
    public class SboRecordset : ISboRecordset
    {
        private DataTable m_rows = new DataTable();
        private int m_position;

        internal void Load(PmxDbConnection connection, string query, params object[] values)
        {
            m_rows = connection.Query(query, values);
            m_position = 0;
        }

        public bool EoF => m_position >= m_rows.Rows.Count;

        public void MoveNext() => m_position++;

        public void MoveFirst() => m_position = 0;

        public T GetTypedValue<T>(string columnName)
        {
            object value = m_rows.Rows[m_position][columnName];
            if (value == DBNull.Value)
            {
                return default;
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public void Dispose() => m_rows.Dispose();
    }
}

namespace Fensanix.Foundation.Data.Sbo.Utilities
{
    public static class SboRecordsetHelper
    {
        public static ISboRecordset RunQuery(ILog log, string query, PmxDbConnection connection)
        {
            return RunQuery<SboRecordset>(log, query, connection);
        }

        public static T RunQuery<T>(ILog log, string query, PmxDbConnection connection) where T : SboRecordset, new()
        {
            var recordset = new T();
            recordset.Load(connection, query);
            return recordset;
        }

        public static void RunSqlScript(ILog log, string script, PmxDbConnection connection)
        {
            connection.Execute(script);
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions
{
    /// <summary>
    /// Field types, by the code the user-field metadata stores.
    /// </summary>
    public enum SboFieldType
    {
        ALPHANUMERIC = 'A',
        INTEGER = 'N',
        FLOAT = 'B',
    }

    public enum SboFieldSubType
    {
        NONE = ' ',
        MEASUREMENT = 'M',
    }

    public enum SboUserTableType
    {
        MasterData,
    }

    /// <summary>
    /// Object types by their SBO number.
    /// </summary>
    public enum SboObjectType
    {
        ORDER = 17,
        SalesOrder = ORDER,
        WAREHOUSE_TRANSFER_REQUEST = 1250000001,
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// The Code and Name columns of a master-data user table.
    /// </summary>
    public class SboUserTableMasterDataColumns
    {
    }

    public class SboStockTransferRequestTable
    {
        public class Columns
        {
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors
{
    /// <summary>
    /// Stores a bool as "Y" or "N".
    /// </summary>
    public class SboBooleanConvertor
    {
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public class PmxParameterValue
    {
    }
}

namespace Fensanix.Foundation.Data.Sbo.DataObjects
{
    /// <summary>
    /// A document by its object type number as text ("17", "13", "1250000001") and its entry;
    /// two references to the same document are equal.
    /// </summary>
    public sealed record DocumentRef
    {
        public DocumentRef(SboObjectType docType, int docEntry)
        {
            DocType = ((int)docType).ToString(CultureInfo.InvariantCulture);
            DocEntry = docEntry;
        }

        public string DocType { get; }

        public int DocEntry { get; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SboTableDefinitionAttribute : Attribute
    {
        public SboTableDefinitionAttribute(string tableName, string description, SboUserTableType tableType)
        {
            TableName = tableName;
            Description = description;
            TableType = tableType;
        }

        public string TableName { get; }
        public string Description { get; }
        public SboUserTableType TableType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboUserDefinedObjectAttribute : Attribute
    {
        public SboUserDefinedObjectAttribute(string tableName, string name)
        {
            TableName = tableName;
            Name = name;
        }

        public string TableName { get; }
        public string Name { get; }
        public bool CanCreateDefaultForm { get; set; }
        public bool CanFind { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SboUserDefinedObjectFieldAttribute : Attribute
    {
        public SboUserDefinedObjectFieldAttribute(bool isFormColumn)
        {
            IsFormColumn = isFormColumn;
        }

        public bool IsFormColumn { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SboColumnDefinitionAttribute : Attribute
    {
        public SboColumnDefinitionAttribute(string name, string description, SboFieldType fieldType, int size, SboFieldSubType subType)
        {
            Name = name;
            Description = description;
            FieldType = fieldType;
            Size = size;
            SubType = subType;
        }

        public string Name { get; }
        public string Description { get; }
        public SboFieldType FieldType { get; }
        public int Size { get; }
        public SboFieldSubType SubType { get; }
        public Type SboBOColumnConverterType { get; set; }
    }

    /// <summary>
    /// Names the class whose columns a table's documentation describes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SboCertificationDocGenColumnDescrAttribute : Attribute
    {
        public SboCertificationDocGenColumnDescrAttribute(Type columnsType)
        {
            ColumnsType = columnsType;
        }

        public Type ColumnsType { get; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    public class SboProvider
    {
        public PmxDbConnection Connection { get; set; }
    }

    /// <summary>
    /// Adds user fields to tables and records them in the user-field metadata (CUFD).
    /// </summary>
    public class SboUserFieldMDProvider : SboProvider
    {
        public SboUserFieldMDProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public void AddUpdateUserfield(string tableName, SboColumnDefinitionAttribute field)
        {
            if (Convert.ToInt32(Connection.Scalar("SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @p0 AND COLUMN_NAME = @p1", tableName, field.Name)) == 0)
            {
                string sqlType = field.FieldType == SboFieldType.ALPHANUMERIC ? "VARCHAR(" + field.Size + ")" : field.FieldType == SboFieldType.INTEGER ? "INT" : "DOUBLE";
                Connection.Execute("ALTER TABLE " + SqlCommandHelper.EscapeTableName(tableName) + " ADD COLUMN " + SqlCommandHelper.EscapeColumnName(field.Name) + " " + sqlType);
            }
            Connection.Execute("INSERT INTO CUFD (TableID, AliasID, Descr, TypeID, EditType, EditSize) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) ON DUPLICATE KEY UPDATE Descr = VALUES(Descr)",
                tableName, field.Name.Substring(2), field.Description, ((char)field.FieldType).ToString(), ((char)field.SubType).ToString(), field.Size);
        }

        /// <summary>
        /// Adds the fields of each type's properties to the table its SboTableDefinition names.
        /// </summary>
        public void AddUpdateUserFields(params Type[] types)
        {
            foreach (Type type in types)
            {
                string tableName = type.GetCustomAttribute<SboTableDefinitionAttribute>().TableName;
                foreach (SboColumnDefinitionAttribute field in type.GetProperties().Select(p => p.GetCustomAttribute<SboColumnDefinitionAttribute>()).Where(f => f != null))
                {
                    AddUpdateUserfield(tableName, field);
                }
            }
        }
    }
}

namespace Fensanix.Foundation.DataAccess.Providers
{
    using Fensanix.Foundation.Data.Sbo;

    /// <summary>
    /// Registers user tables, user-defined objects, extensions and extension parameters.
    /// </summary>
    public class PmxDbVersionUpdaterProvider : SboProvider
    {
        public PmxDbVersionUpdaterProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public void AddUpdateUserDefinedTable(Type type)
        {
            SboTableDefinitionAttribute table = type.GetCustomAttribute<SboTableDefinitionAttribute>();
            Connection.Execute("CREATE TABLE IF NOT EXISTS " + SqlCommandHelper.EscapeTableName(table.TableName) + " (Code VARCHAR(50) NOT NULL PRIMARY KEY, Name VARCHAR(100))");
            Connection.Execute("INSERT INTO OUTB (TableName, Descr, ObjectType) VALUES (@p0, @p1, @p2) ON DUPLICATE KEY UPDATE Descr = VALUES(Descr), ObjectType = VALUES(ObjectType)",
                table.TableName.TrimStart('@'), table.Description, table.TableType.ToString());
            new SboUserFieldMDProvider(Connection).AddUpdateUserFields(type);
        }

        public void AddUpdateUserDefinedObject(Type type)
        {
            SboUserDefinedObjectAttribute udo = type.GetCustomAttribute<SboUserDefinedObjectAttribute>();
            string code = udo.TableName.TrimStart('@');
            Connection.Execute("INSERT INTO OUDO (Code, Name, TableName, CanDefForm, CanFind) VALUES (@p0, @p1, @p2, @p3, @p4) ON DUPLICATE KEY UPDATE Name = VALUES(Name), TableName = VALUES(TableName), CanDefForm = VALUES(CanDefForm), CanFind = VALUES(CanFind)",
                code, udo.Name, code, udo.CanCreateDefaultForm ? "Y" : "N", udo.CanFind ? "Y" : "N");
            foreach (PropertyInfo property in type.GetProperties().Where(p => p.GetCustomAttribute<SboUserDefinedObjectFieldAttribute>() != null))
            {
                Connection.Execute("INSERT INTO UDO1 (Code, ColAlias, FormColumn) VALUES (@p0, @p1, @p2) ON DUPLICATE KEY UPDATE FormColumn = VALUES(FormColumn)",
                    code, property.GetCustomAttribute<SboColumnDefinitionAttribute>().Name, property.GetCustomAttribute<SboUserDefinedObjectFieldAttribute>().IsFormColumn ? "Y" : "N");
            }
        }

        /// <summary>
        /// Stores the extension's type by name, so that the host can create it.
        /// </summary>
        public void AddUpdateExtension(string code, string name, Type type, string shortCode)
        {
            Connection.Execute("INSERT INTO PMX_EXTE (Code, Name, TypeName, ShortCode) VALUES (@p0, @p1, @p2, @p3) ON DUPLICATE KEY UPDATE Name = VALUES(Name), TypeName = VALUES(TypeName), ShortCode = VALUES(ShortCode)",
                code, name, type.FullName + ", " + type.Assembly.GetName().Name, shortCode);
        }

        public void AddUpdateExtensionParameter(string code, string name, string groupCode, string convertorCode, string defaultValue, string shortCode)
        {
            Connection.Execute("INSERT INTO PMX_EXPA (Code, Name, GroupCode, ConvertorCode, DefaultValue, ShortCode) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) ON DUPLICATE KEY UPDATE Name = VALUES(Name), GroupCode = VALUES(GroupCode), ConvertorCode = VALUES(ConvertorCode), DefaultValue = VALUES(DefaultValue), ShortCode = VALUES(ShortCode)",
                code, name, groupCode, convertorCode, defaultValue, shortCode);
        }
    }
}
