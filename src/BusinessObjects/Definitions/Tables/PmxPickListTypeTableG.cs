/*
 * Extends the pick list type table definition with one extra column. The nested Columns class
 * hides the base Columns with new but derives from it, so base column constants stay reachable
 * through PmxPickListTypeTableG.Columns. PmxPickListTypeG reads IsTruckOrder's constants in its
 * column attribute.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions.Tables;
using SboTables = Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions.Tables
{
    [SboCertificationDocGenColumnDescr(typeof(Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables.SboUserTableMasterDataColumns))]
    public class PmxPickListTypeTableG : Data.BusinessObjects.Definitions.Tables.PmxPickListTypeTable
    {
        /// <summary>
        /// Defines the user defined fields of the 'PmxPickListTypeTable' table.
        /// </summary>
        public new class Columns : Data.BusinessObjects.Definitions.Tables.PmxPickListTypeTable.Columns
        {
          public static class IsTruckOrder
          {
            public const string NAME = "U_PMX_G_TRUCK";
            public const string DESCR = "Is vrachtwagen order?";
            public const SboFieldType TYPE = SboFieldType.ALPHANUMERIC;
            /// <summary>
            /// One alphanumeric character; PmxPickListTypeG maps it to a bool through
            /// SboBooleanConvertor.
            /// </summary>
            public const int SIZE = 1;
            public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
          }
        }
    }
}
