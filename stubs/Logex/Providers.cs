// Stand-in for the warehouse framework's providers, working on the stand-in company database
// (stubs/schema.sql). The stand-in keeps no versions or child rows of business objects, and its
// stock has no logistic units, storage locations or batch attributes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.SearchParams;

namespace Fensanix.Sbo.Logex.Data.Providers
{
    public class PmxConfigProvider : SboProvider
    {
        public PmxConfigProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary>
        /// The config with that code, or null.
        /// </summary>
        public PmxConfig GetBO(string code)
        {
            DataRow row = Connection.Query("SELECT * FROM PMX_CONF WHERE Code = @p0", code).AsEnumerable().FirstOrDefault();
            return row == null ? null : new PmxConfig
            {
                Code = row.Field<string>("Code"),
                Name = row.Field<string>("Name"),
                ConfigValue = row.Field<string>("ConfigValue"),
                ConvertorCode = row.Field<string>("ConvertorCode"),
                IsSystemConfig = row.Field<string>("IsSystemConfig") == "Y",
            };
        }

        public PmxConfig GetNewBO()
        {
            return new PmxConfig();
        }

        public void AddBO(PmxConfig config)
        {
            Connection.Execute("INSERT INTO PMX_CONF (Code, Name, ConfigValue, ConvertorCode, IsSystemConfig) VALUES (@p0, @p1, @p2, @p3, @p4)",
                config.Code, config.Name, config.ConfigValue, config.ConvertorCode, config.IsSystemConfig ? "Y" : "N");
        }

        public void UpdateBO(PmxConfig config, bool checkVersion, bool updateChildren)
        {
            Connection.Execute("UPDATE PMX_CONF SET Name = @p1, ConfigValue = @p2, ConvertorCode = @p3, IsSystemConfig = @p4 WHERE Code = @p0",
                config.Code, config.Name, config.ConfigValue, config.ConvertorCode, config.IsSystemConfig ? "Y" : "N");
        }
    }

    public class PmxWorkflowProvider : SboProvider
    {
        public PmxWorkflowProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public PmxWorkflow GetWorkflowByName(string name)
        {
            DataRow row = Connection.Query("SELECT InternalKey, ObjType FROM PMX_WFLW WHERE Name = @p0", name).AsEnumerable().FirstOrDefault();
            return row == null ? null : new PmxWorkflow { InternalKey = row.Field<int>("InternalKey"), ObjType = row.Field<string>("ObjType") };
        }
    }

    /// <summary>
    /// Workflow scripts; the stand-in stores a script's source and does not compile it.
    /// </summary>
    public class PmxWorkflowScriptProvider : SboProvider
    {
        public PmxWorkflowScriptProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public PmxWorkflowScript GetNewBO()
        {
            return new PmxWorkflowScript();
        }

        public void AddBO(PmxWorkflowScript script)
        {
            Connection.Execute("INSERT INTO PMX_WFSC (Name, ExecutionType) VALUES (@p0, @p1)", script.Name, script.ExecutionType);
            script.InternalKey = (int)Connection.LastInsertId();
        }

        public PmxWorkflowScript GetBO(int internalKey)
        {
            DataRow row = Connection.Query("SELECT * FROM PMX_WFSC WHERE InternalKey = @p0", internalKey).AsEnumerable().FirstOrDefault();
            return row == null ? null : new PmxWorkflowScript { InternalKey = internalKey, Name = row.Field<string>("Name"), ExecutionType = row.Field<string>("ExecutionType") };
        }

        public void UpdateSourceFromFileAndCompile(PmxWorkflowScript script, string sourceFilePath, PmxDbConnection conn)
        {
            conn.Execute("UPDATE PMX_WFSC SET Name = @p1, ExecutionType = @p2, Source = @p3 WHERE InternalKey = @p0",
                script.InternalKey, script.Name, script.ExecutionType, File.ReadAllText(sourceFilePath));
        }
    }

    public class PmxInventoryLockingDetailProvider : SboProvider
    {
        public PmxInventoryLockingDetailProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public PmxInventoryLockingDetail GetNewBO()
        {
            return new PmxInventoryLockingDetail();
        }

        /// <summary>
        /// The locks of a card code, item and object type on a document (line); with
        /// nullKeysMatchNull, no base entry or line means locks that belong to no document (line).
        /// </summary>
        public CollectionWithDispose<PmxInventoryLockingDetail> GetInventoryLockingDetailsByCustomerOrOrder(string itemCode, string cardCode, string baseType, int? baseEntry, int? baseLine, bool nullKeysMatchNull)
        {
            return Find("ItemCode = @p0 AND CardCode <=> @p1 AND BaseType <=> @p2" + Match("BaseEntry", 3, baseEntry, nullKeysMatchNull) + Match("BaseLine", 4, baseLine, nullKeysMatchNull),
                itemCode, cardCode, baseType, baseEntry, baseLine);
        }

        /// <summary>
        /// The locks of an item's batch and quality status on a document line in a warehouse; a
        /// null status or lock status matches any, and with nullKeysMatchNull a null batch key
        /// matches stock without a batch.
        /// </summary>
        public CollectionWithDispose<PmxInventoryLockingDetail> GetInventoryLockingDetailsByProductAndBase(string itemCode, int? itemTransactionalInfoKey, int? logUnitIdentKey, string qualityStatusCode, string inventoryLockStatusCode,
            PmxInventoryLockingLevel level, string baseType, int? baseEntry, int? baseLine, string pmxWhsCode, bool nullKeysMatchNull)
        {
            return Find("ItemCode = @p0 AND InvLockLevel = @p1 AND BaseType <=> @p2 AND PmxWhsCode <=> @p3" + Match("ItemTransactionalInfoKey", 4, itemTransactionalInfoKey, nullKeysMatchNull)
                + Match("QualityStatusCode", 5, qualityStatusCode, false) + Match("InvLockStatusCode", 6, inventoryLockStatusCode, false)
                + Match("BaseEntry", 7, baseEntry, nullKeysMatchNull) + Match("BaseLine", 8, baseLine, nullKeysMatchNull),
                itemCode, ((char)level).ToString(), baseType, pmxWhsCode, itemTransactionalInfoKey, qualityStatusCode, inventoryLockStatusCode, baseEntry, baseLine);
        }

        /// <summary>
        /// Adds the lock as a new row, also when it is a copy of an existing one.
        /// </summary>
        public void AddBO(PmxInventoryLockingDetail detail)
        {
            Connection.Execute("INSERT INTO PMX_INLD (ItemCode, ItemTransactionalInfoKey, QualityStatusCode, PmxWhsCode, Quantity, InvLockLevel, InvLockStatusCode, BaseType, BaseEntry, BaseLine, CardCode, CardName) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)", Values(detail));
            detail.InternalKey = (int)Connection.LastInsertId();
        }

        public void UpdateBO(PmxInventoryLockingDetail detail)
        {
            Connection.Execute("UPDATE PMX_INLD SET ItemCode = @p0, ItemTransactionalInfoKey = @p1, QualityStatusCode = @p2, PmxWhsCode = @p3, Quantity = @p4, InvLockLevel = @p5, "
                + "InvLockStatusCode = @p6, BaseType = @p7, BaseEntry = @p8, BaseLine = @p9, CardCode = @p10, CardName = @p11 WHERE InternalKey = @p12", Values(detail).Append(detail.InternalKey).ToArray());
        }

        public void UpdateBO(PmxInventoryLockingDetail detail, bool checkVersion, bool updateChildren)
        {
            UpdateBO(detail);
        }

        private static object[] Values(PmxInventoryLockingDetail d)
        {
            return new object[] { d.ItemCode, d.ItemTransactionalInfoKey, d.QualityStatusCode, d.PmxWhsCode, d.Quantity, ((char)d.InventoryLockingLevel).ToString(),
                d.InventoryLockStatusCode, d.BaseType, d.BaseEntry, d.BaseLine, d.CardCode, d.CardName };
        }

        private static string Match(string column, int parameter, object value, bool nullMatchesNull)
        {
            return value != null ? " AND " + column + " = @p" + parameter : nullMatchesNull ? " AND " + column + " IS NULL" : "";
        }

        private CollectionWithDispose<PmxInventoryLockingDetail> Find(string where, params object[] values)
        {
            var details = new CollectionWithDispose<PmxInventoryLockingDetail>();
            foreach (DataRow row in Connection.Query("SELECT * FROM PMX_INLD WHERE " + where + " ORDER BY InternalKey", values).Rows)
            {
                details.Add(new PmxInventoryLockingDetail
                {
                    InternalKey = row.Field<int>("InternalKey"),
                    ItemCode = row.Field<string>("ItemCode"),
                    ItemTransactionalInfoKey = row.Field<int?>("ItemTransactionalInfoKey"),
                    QualityStatusCode = row.Field<string>("QualityStatusCode"),
                    PmxWhsCode = row.Field<string>("PmxWhsCode"),
                    Quantity = (double)row.Field<decimal>("Quantity"),
                    InventoryLockingLevel = (PmxInventoryLockingLevel)(row.Field<string>("InvLockLevel") ?? "L")[0],
                    InventoryLockStatusCode = row.Field<string>("InvLockStatusCode"),
                    BaseType = row.Field<string>("BaseType"),
                    BaseEntry = row.Field<int?>("BaseEntry"),
                    BaseLine = row.Field<int?>("BaseLine"),
                    CardCode = row.Field<string>("CardCode"),
                    CardName = row.Field<string>("CardName"),
                });
            }
            return details;
        }
    }

    public class PmxInventoryProvider : SboProvider
    {
        public PmxInventoryProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary>
        /// Free stock of an item in a warehouse per batch and quality status: the stock of the
        /// given statuses less every lock but those of the document line to ignore; rows with
        /// nothing free are left out. Orders on logistic units fall back to the batch.
        /// </summary>
        public T GetFreeStock<T>(GetFreeStockParams parameters) where T : SboRecordset, new()
        {
            DateTime expiryDate = parameters.DateToGetExpiredStock;
            if (parameters.AddShelfLifeToDateToGetExpiredStock && parameters.ListOfShelfLifes != null
                && parameters.ListOfShelfLifes.TryGetValue(parameters.ItemCode, out int? shelfLife) && shelfLife.HasValue)
            {
                expiryDate = expiryDate.AddDays(shelfLife.Value);
            }
            string sql = "SELECT * FROM (SELECT S.ItemCode, S.ItemTransactionalInfoKey, B.BatchNumber, B.BestBeforeDate, S.QualityStatusCode, "
                + "S.Quantity - IFNULL((SELECT SUM(L.Quantity) FROM PMX_INLD L WHERE L.ItemCode = S.ItemCode AND L.PmxWhsCode = S.PmxWhsCode "
                + "AND L.QualityStatusCode = S.QualityStatusCode AND L.ItemTransactionalInfoKey <=> S.ItemTransactionalInfoKey"
                + (parameters.IgnoreDocEntry != null ? " AND NOT (L.BaseEntry <=> @p5 AND L.BaseLine <=> @p6 AND L.BaseType <=> @p7)" : "") + "), 0) AS Quantity "
                + "FROM (SELECT ItemCode, ItemTransactionalInfoKey, QualityStatusCode, PmxWhsCode, SUM(Quantity) AS Quantity FROM PMX_INVT "
                + "WHERE ItemCode = @p0 AND PmxWhsCode = @p1 GROUP BY ItemCode, ItemTransactionalInfoKey, QualityStatusCode, PmxWhsCode) S "
                + "LEFT JOIN PMX_ITRI B ON B.InternalKey = S.ItemTransactionalInfoKey WHERE FIND_IN_SET(S.QualityStatusCode, @p2)"
                + (parameters.GetExpiredStock ? "" : " AND (B.BestBeforeDate IS NULL OR B.BestBeforeDate >= @p3)")
                + (parameters.BatchNumber != null ? " AND B.BatchNumber = @p4" : "") + ") F WHERE F.Quantity > 0 ORDER BY "
                + (parameters.OrderBy == FreeStockOrderBy.ExpirationDateAndBatchAndLuid ? "F.BestBeforeDate, " : "") + "F.BatchNumber"
                + (parameters.OrderBy == FreeStockOrderBy.LogisticUnitIdentificationKeyDesc ? " DESC" : "");
            var view = new T();
            view.Load(Connection, sql, parameters.ItemCode, parameters.PmxWarehouseCode, string.Join(",", parameters.QualityStatusCodes), expiryDate.Date,
                parameters.BatchNumber, parameters.IgnoreDocEntry, parameters.IgnoreDocLine, parameters.IgnoreDocType);
            return view;
        }
    }

    public class PmxItemAllConnectionsProvider : SboProvider
    {
        private readonly Dictionary<string, PmxItemInfo> m_itemInfos = new Dictionary<string, PmxItemInfo>();

        public PmxItemAllConnectionsProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public PmxItemInfo GetCachedItemInfo(string itemCode)
        {
            if (!m_itemInfos.TryGetValue(itemCode, out PmxItemInfo info))
            {
                info = new PmxItemInfo { IsInventoryItem = (string)Connection.Scalar("SELECT InvntItem FROM OITM WHERE ItemCode = @p0", itemCode) == "Y" };
                m_itemInfos.Add(itemCode, info);
            }
            return info;
        }

        public PmxDictionary<string, PmxItemInfo> GetCachedItemInfoInDictionary(IEnumerable<string> itemCodes)
        {
            var infos = new PmxDictionary<string, PmxItemInfo>();
            foreach (string itemCode in itemCodes)
            {
                infos[itemCode] = GetCachedItemInfo(itemCode);
            }
            return infos;
        }

        /// <summary>
        /// The shelf life in days per item: the customer's where one is set, else the item's.
        /// They are added to the given dictionary, or to a new one.
        /// </summary>
        public PmxDictionary<string, int?> GetShelfLifesInDictionary(IEnumerable<string> itemCodes, string cardCode, PmxDictionary<string, int?> shelfLifes = null)
        {
            shelfLifes = shelfLifes ?? new PmxDictionary<string, int?>();
            foreach (string itemCode in itemCodes)
            {
                object days = Connection.Scalar("SELECT IFNULL((SELECT ShelfLife FROM PMX_ICSL WHERE CardCode = @p1 AND ItemCode = @p0), (SELECT ShelfLife FROM OITM WHERE ItemCode = @p0))", itemCode, cardCode);
                shelfLifes[itemCode] = days == null ? (int?)null : Convert.ToInt32(days, CultureInfo.InvariantCulture);
            }
            return shelfLifes;
        }
    }

    public class PmxQualityStatusProvider : SboProvider
    {
        public PmxQualityStatusProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public ReadOnlyCollection<string> GetQualityStatusesCanBeShippedAsCollection()
        {
            return Connection.Query("SELECT Code FROM PMX_QYST WHERE CanBeShipped = 'Y' ORDER BY Code").AsEnumerable().Select(r => r.Field<string>("Code")).ToList().AsReadOnly();
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.Providers.LocalizedProviders
{
    public class PmxOseWarehouseProvider : SboProvider
    {
        public PmxOseWarehouseProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public string GetPmxWarehouseCodeForSboWarehouse(string sboWhsCode)
        {
            return (string)Connection.Scalar("SELECT Code FROM PMX_OSWH WHERE SboWhsCode = @p0", sboWhsCode);
        }
    }
}
