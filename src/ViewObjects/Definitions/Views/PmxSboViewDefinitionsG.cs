/*
 * Names the three views whose scripts Execute installs, with their column names. Each view name
 * matches its script file without ".sql", so "PMX_G_OPEN_SALES_ORDER_LINES" comes from
 * "PMX_G_OPEN_SALES_ORDER_LINES.sql". The first class names two views that share one Columns set.
 * The second class names the proposals view. All four of its column names also appear in the first
 * set with identical strings.
 */
using Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.Fenrobex.ViewObjects.Definitions.Views
{
    /// <summary>
    /// Covers both the open sales order lines view and the open warehouse transfer lines view; the
    /// single Columns class below serves both.
    /// </summary>
    public static class PmxOpenOrderLinesFenrobexViewDefinition
    {
        public const string NAME_SALES_ORDER = "PMX_G_OPEN_SALES_ORDER_LINES";
        public const string NAME_WHS_TRANSFER = "PMX_G_OPEN_WHS_TRANSFER_LINES";

        #region COLUMN DEFINITIONS

        /// <summary>
        /// Each nested class holds the column name exactly as it appears in the view, so callers
        /// can refer to columns without literal strings.
        /// </summary>
        public static class Columns
        {
            public static class CardCode
            {
                public const string NAME = "CardCode";
            }

            public static class CardName
            {
                public const string NAME = "CardName";
            }

            public static class DocDueDate
            {
                public const string NAME = "DocDueDate";
            }

            public static class DocEntry
            {
                public const string NAME = "DocEntry";
            }

            public static class FreeQuantity
            {
                public const string NAME = "FreeQuantity";
            }

            public static class Imperatief
            {
                public const string NAME = "Imperatief";
            }

            public static class IsTruckOrder
            {
                public const string NAME = "IsTruckOrder";
            }

            public static class ItemCode
            {
                public const string NAME = "ItemCode";
            }

            public static class LineNum
            {
                public const string NAME = "LineNum";
            }

            public static class LockedQuantityCardCode
            {
                public const string NAME = "LockedQuantityCardCode";
            }

            public static class LockedQuantityDocument
            {
                public const string NAME = "LockedQuantityDocument";
            }

            /// <summary>
            /// Here the constant's value, "ObjType", differs from the class name ObjectType.
            /// </summary>
            public static class ObjectType
            {
                public const string NAME = "ObjType";
            }

            public static class OpenQuantityForProposal
            {
                public const string NAME = "OpenQuantityForProposal";
            }

            public static class PmxWhsCode
            {
                public const string NAME = "PmxWhsCode";
            }

            public static class ToWhsSAP
            {
                public const string NAME = "ToWhsSAP";
            }
        }

        #endregion
    }
}

namespace Fensanix.Sbo.Logex.Fenrobex.ViewObjects.Definitions.Views
{
    /// <summary>
    /// Names the proposals-to-pick-list view, whose script Execute runs last.
    /// </summary>
    public static class PmxProposalToPickListFenrobexViewDefinition
    {
        public const string NAME = "PMX_G_PROPOSALS_TO_PICK_LIST";

        #region COLUMN DEFINITIONS

        /// <summary>
        /// A smaller set of four columns: CardCode, DocEntry, IsTruckOrder and PmxWhsCode. Their
        /// strings match the same-named columns of the open lines views.
        /// </summary>
        public static class Columns
        {
            public static class CardCode
            {
                public const string NAME = "CardCode";
            }

            public static class DocEntry
            {
                public const string NAME = "DocEntry";
            }

            public static class IsTruckOrder
            {
                public const string NAME = "IsTruckOrder";
            }

            public static class PmxWhsCode
            {
                public const string NAME = "PmxWhsCode";
            }
        }

        #endregion
    }
}
