using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions.Tables;
using SboUserTableMasterDataColumns = Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables.SboUserTableMasterDataColumns;

namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects
{
    /// <summary>
    /// This class represents the business object for the '@PMX_PLTY' user table.
    /// </summary>
    [SboTableDefinition("@PMX_PLTY", "Fensanix PickList types.", SboUserTableType.MasterData)]
    [SboUserDefinedObject("@PMX_PLTY", "Fensanix PickList types.", CanCreateDefaultForm = true, CanFind = true)]
    public class PmxPickListTypeG : Data.BusinessObjects.PmxPickListType
    {
        /// <summary>
        /// Gets or sets the 'U_PMX_G_TRUCK' property.
        /// </summary>
        [SboColumnDefinition(PmxPickListTypeTableG.Columns.IsTruckOrder.NAME, PmxPickListTypeTableG.Columns.IsTruckOrder.DESCR, PmxPickListTypeTableG.Columns.IsTruckOrder.TYPE, PmxPickListTypeTableG.Columns.IsTruckOrder.SIZE, PmxPickListTypeTableG.Columns.IsTruckOrder.SUB_TYPE, SboBOColumnConverterType = typeof(SboBooleanConvertor))]
        [SboUserDefinedObjectField(true)]
        public bool IsTruckOrder { get; set; }
    }
}
