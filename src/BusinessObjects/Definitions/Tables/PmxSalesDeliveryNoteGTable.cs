/*
 * Extends the delivery note table definition with three user field definitions, each a nested
 * static class of constants. Columns hides the base Columns with new and derives from it, so
 * inherited constants stay reachable through the derived name. Execute passes NumberOfColli and
 * TotalWeight to SboColumnDefinitionAttribute in the order NAME, DESCR, TYPE, SIZE, SUB_TYPE.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Field definitions for delivery notes. Execute creates the weight and parcel-count fields on
    /// ODLN from these constants.
    /// </summary>
    public class PmxSalesDeliveryNoteGTable : Data.BusinessObjects.Definitions.Tables.PmxSalesDeliveryNoteTable
    {
      /// <summary>
      /// Defines the user defined fields of the 'PmxSalesDeliveryNoteGTable' table.
      /// </summary>
      public new class Columns : Data.BusinessObjects.Definitions.Tables.PmxSalesDeliveryNoteTable.Columns
      {
        /// <summary>
        /// Not created by Execute.
        /// </summary>
        public static class Imperatief
        {
          public const string NAME = "U_PMX_GYM_IMPE";
          /// <summary>
          /// NAME without its leading "U_": "U_PMX_GYM_IMPE" gives "PMX_GYM_IMPE". The other two
          /// classes follow the same rule.
          /// </summary>
          public const string NAME_WITHOUT_U_ = "PMX_GYM_IMPE";
          public const string DESCR = "Is order imperatief";
          public const SboFieldType TYPE = SboFieldType.ALPHANUMERIC;
          public const int SIZE = 1;
          public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
        }

        public static class NumberOfColli
        {
          public const string NAME = "U_PMX_G_COLLI";
          public const string NAME_WITHOUT_U_ = "PMX_G_COLLI";
          public const string DESCR = "Number of colli";
          public const SboFieldType TYPE = SboFieldType.INTEGER;
          /// <summary>
          /// Numeric fields here use size 0, unlike the one-character alphanumeric above.
          /// </summary>
          public const int SIZE = 0;
          public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
        }

        public static class TotalWeight
        {
          public const string NAME = "U_PMX_G_WEIGHT";
          public const string NAME_WITHOUT_U_ = "PMX_G_WEIGHT";
          public const string DESCR = "Store the weight";
          /// <summary>
          /// The weight field pairs FLOAT with the MEASUREMENT subtype, the only field here with a
          /// subtype other than NONE.
          /// </summary>
          public const SboFieldType TYPE = SboFieldType.FLOAT;
          public const int SIZE = 0;
          public const SboFieldSubType SUB_TYPE = SboFieldSubType.MEASUREMENT;
        }
      }
    }
}
