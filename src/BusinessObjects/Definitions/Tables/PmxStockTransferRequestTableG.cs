using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Extends the standard stock transfer request table with one user field name and no type data.
    /// </summary>
    public class PmxStockTransferRequestTableG : SboStockTransferRequestTable
    {
      /// <summary>
      /// Defines the user defined fields of the 'PmxStockTransferRequestTableG' table.
      /// </summary>
      public new class Columns : SboStockTransferRequestTable.Columns
      {
        public static class SalesOrderDocNum
        {
          /// <summary>
          /// Field that holds the number of the sales order.
          /// </summary>
          public const string NAME = "U_PMX_GYM_ORDER";
        }
      }
    }
}
