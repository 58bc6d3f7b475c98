// Stand-in for the warehouse framework's business objects, definitions, search parameters and
// view objects. The stand-in's stock has no logistic units, storage locations or batch attributes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.SearchObjects;

namespace Fensanix.Sbo.Logex.Data.BusinessObjects
{
    public class PmxPickListType
    {
    }

    public class PmxConfig : IDisposable
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ConfigValue { get; set; }
        public string ConvertorCode { get; set; }
        public bool IsSystemConfig { get; set; }

        public void Dispose()
        {
        }
    }

    public class PmxWorkflow
    {
        public int InternalKey { get; set; }
        public string ObjType { get; set; }
    }

    public class PmxWorkflowScript
    {
        public int InternalKey { get; set; }
        public string Name { get; set; }
        public string ExecutionType { get; set; }
    }

    /// <summary>
    /// Levels of an inventory lock, by the code stored with it; both names stand for the lock on
    /// a document line.
    /// </summary>
    public enum PmxInventoryLockingLevel
    {
        Base = 'L',
        DOCUMENT_LINE = Base,
    }

    public class PmxInventoryLockingDetail : IDisposable
    {
        public int InternalKey { get; set; }
        public string ItemCode { get; set; }
        public int? ItemTransactionalInfoKey { get; set; }
        public string QualityStatusCode { get; set; }
        public string PmxWhsCode { get; set; }
        public double Quantity { get; set; }
        public PmxInventoryLockingLevel InventoryLockingLevel { get; set; }
        public string InventoryLockStatusCode { get; set; }
        public string BaseType { get; set; }
        public int? BaseEntry { get; set; }
        public int? BaseLine { get; set; }
        public string CardCode { get; set; }
        public string CardName { get; set; }

        public void Dispose()
        {
        }
    }

    public class PmxPickListProposal : IDisposable
    {
        public int DocEntry { get; set; }
        public string CardCode { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions.Tables
{
    public class PmxPickListTypeTable
    {
        public class Columns
        {
        }
    }

    public class PmxSalesDeliveryNoteTable
    {
        public class Columns
        {
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.DataObjects
{
    public class PmxItemInfo
    {
        public bool IsInventoryItem { get; set; }
    }

    public enum FreeStockOrderBy
    {
        BatchNumber,
        LogisticUnitIdentificationKey,
        LogisticUnitIdentificationKeyDesc,
        ExpirationDateAndBatchAndLuid,
    }

    /// <summary>
    /// Sort orders of base document lines: item, card code, line, document, card code, warehouse.
    /// </summary>
    public enum BaseDocumentOrderBy
    {
        ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode,
    }
}

namespace Fensanix.Sbo.Logex.Data.SearchObjects
{
    public class BatchAttributeSelectionInfo
    {
    }
}

namespace Fensanix.Sbo.Logex.Data.SearchParams
{
    public enum InventoryGroupingLevel
    {
        BatchNumberAndAttributes,
        LogisticUnits,
    }

    public class GetFreeStockParams
    {
        public InventoryGroupingLevel GroupingLevel { get; set; }
        public string ItemCode { get; set; }
        public string CardCode { get; set; }
        public DateTime DateToGetExpiredStock { get; set; }
        public IList<string> QualityStatusCodes { get; set; }
        public string PmxWarehouseCode { get; set; }
        public bool GetExpiredStock { get; set; }
        public bool AddShelfLifeToDateToGetExpiredStock { get; set; }
        public int? IgnoreDocEntry { get; set; }
        public int? IgnoreDocLine { get; set; }
        public string IgnoreDocType { get; set; }
        public FreeStockOrderBy OrderBy { get; set; }
        public string BatchNumber { get; set; }
        public string BatchNumberForTotalTable { get; set; }
        public PmxDictionary<string, int?> ListOfShelfLifes { get; set; }
        public int? LogisticUnitIdentificationKey { get; set; }
        public bool ExcludeLostAndFound { get; set; }
        public bool ExcludeDisallowedLocations { get; set; }
        public PmxDictionary<string, Collection<BatchAttributeSelectionInfo>> ListOfBatchAttributes { get; set; }
    }
}

namespace Fensanix.Sbo.Logex.Data.ViewObjects
{
    /// <summary>
    /// Open document lines with the quantity that no lock covers yet.
    /// </summary>
    public class PmxSalesOrderLinesWithNotLockedQuantityView : SboRecordset
    {
        public int DocEntry => GetTypedValue<int>("DocEntry");
        public int LineNum => GetTypedValue<int>("LineNum");
        public string ObjectType => GetTypedValue<string>("ObjType");
        public string ItemCode => GetTypedValue<string>("ItemCode");
        public string CardCode => GetTypedValue<string>("CardCode");
        public string CardName => GetTypedValue<string>("CardName");
        public DateTime DocDueDate => GetTypedValue<DateTime>("DocDueDate");
        public string SboWhsCode => GetTypedValue<string>("WhsCode");
        public double QuantityPerUom => GetTypedValue<double>("NumPerMsr");
        public double NotLockedQuantity => GetTypedValue<double>("NotLockedQuantity");
    }

    /// <summary>
    /// Free stock per batch and quality status.
    /// </summary>
    public class PmxGetFreeStockBatchNumberBestBeforeDateView : SboRecordset
    {
        public string ItemCode => GetTypedValue<string>("ItemCode");
        public int? ItemTransactionalInfoKey => GetTypedValue<int?>("ItemTransactionalInfoKey");
        public string QualityStatusCode => GetTypedValue<string>("QualityStatusCode");
        public double Quantity => GetTypedValue<double>("Quantity");
    }
}

namespace Fensanix.Sbo.Logex.Data.Generators.PickListRobot
{
    /// <summary>
    /// The pick list robot extension, as the warehouse host calls it.
    /// </summary>
    public interface IPickListRobot
    {
        void PerformPickListRobot(string pmxWarehouseCode, string cardCode, PmxDictionary<string, PmxParameterValue> parameters);
    }
}
