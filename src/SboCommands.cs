/*
 * Builds SQL text for priority picking and returns it as strings; none of these methods opens a
 * connection or runs a query. Two methods filter and sort open sales order lines and open
 * warehouse transfer lines. Two more find the open proposals whose base documents are not yet
 * fully locked or delivered. Another pair returns the open item lines of given documents with the
 * quantity not yet locked, and one returns the highest advance-locking sequence for an item. The
 * methods share no state: each one starts its own builder and formats its literals with the
 * culture it is given or the one taken from the DbTool.
 */
using System;
using System.Globalization;
using System.Text;
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.SqlClient;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.DataObjects;

namespace Fensanix.Sbo.Logex.Fenrobex
{
    /// <summary>
    /// Fenrobex SBO commandos.
    /// </summary>
    public static class SboCommands
    {
        #region priority picking

        /// <summary>
        /// Gets the open sales order lines.
        /// </summary>
        /// <param name="cardCode">The card code.</param>
        /// <param name="docEntry">The document entry.</param>
        /// <param name="dueDate">The due date.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <param name="truckOrder">truck_Order</param>
        /// <returns></returns>
        public static string GetOpenSalesOrderLines(string cardCode, int? docEntry, DateTime? dueDate, DbTool dbTool, bool? truckOrder)
        {
            // Each call gets a fresh builder from the DbTool, so the filters below always go into
            // a new query.
            DbQueryBuilder queryBuilder = dbTool.GetQueryBuilder();
            queryBuilder.Append("SELECT * FROM ");
            SqlCommandHelper.AddTableName(queryBuilder, "PMX_G_OPEN_SALES_ORDER_LINES");

            // whereKeyword starts as " WHERE " and each filter that is applied switches it to "
            // AND ". Whatever subset of filters is given, only the first one gets WHERE, and with
            // no filters the query has no WHERE clause at all.
            string whereKeyword = " WHERE ";
            // Null and an empty string both skip the filter, so an empty card code returns every
            // customer's lines rather than those with a blank card code.
            if (!string.IsNullOrEmpty(cardCode))
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("CardCode"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType(cardCode));

                whereKeyword = " AND ";
            }

            // A null docEntry leaves the query open to all documents; a value limits it to that
            // one document.
            if (docEntry != null)
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("DocEntry"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType(docEntry));

                whereKeyword = " AND ";
            }

            // Truck orders pass the due-date filter whatever their date, and other lines pass only
            // when due on or before dueDate. Example: with dueDate the 10th, a line due on the
            // 12th is dropped when IsTruckOrder is 'N' and kept when it is 'Y'; a line due on the
            // 10th is kept either way.
            if (dueDate != null)
            {
                queryBuilder.Append(whereKeyword);

                // The parentheses keep the OR inside this one condition. Because AND binds tighter
                // than OR, dropping them would let every truck order through whatever the card
                // code or document filters say.
                queryBuilder.Append("  (");
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("IsTruckOrder"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType("Y"));
                queryBuilder.Append(" OR ");
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("DocDueDate"));
                queryBuilder.Append(" <= ");
                queryBuilder.Append(queryBuilder.AsOwnType(dueDate.Value));
                queryBuilder.Append(")");

                whereKeyword = " AND ";
            }

            // Null means no filter, true keeps 'Y' rows and false keeps 'N' rows. Combined with a
            // due date, false gives IsTruckOrder = 'N' AND (IsTruckOrder = 'Y' OR DocDueDate <=
            // d), which reduces to the date test alone.
            if (truckOrder.HasValue)
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("IsTruckOrder"));
                queryBuilder.Append(" = ");
                // This literal is formatted through SqlCommandHelper with the tool's culture,
                // while the other filter values go through the builder's AsOwnType.
                queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(truckOrder.Value ? "Y" : "N", dbTool.CultureInfo));

                whereKeyword = " AND ";
            }

            // Sort keys: Imperatief ascending, then IsTruckOrder descending so 'Y' rows come
            // before 'N' rows, then due date, document and line, which are ascending by default.
            // DocEntry and LineNum make the order repeatable among lines due on the same date.
            queryBuilder.Append(" ORDER BY ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_SALES_ORDER_LINES", "Imperatief");
            queryBuilder.Append(" ASC, ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_SALES_ORDER_LINES", "IsTruckOrder");
            queryBuilder.Append(" DESC, ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_SALES_ORDER_LINES", "DocDueDate");
            queryBuilder.Append(", ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_SALES_ORDER_LINES", "DocEntry");
            queryBuilder.Append(", ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_SALES_ORDER_LINES", "LineNum");

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Gets the open whs transfer order lines.
        /// </summary>
        /// <param name="cardCode">The card code.</param>
        /// <param name="docEntry">The document entry.</param>
        /// <param name="dueDate">The due date.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <param name="truckOrder">truck_Order</param>
        /// <returns></returns>
        public static string GetOpenWhsTransferOrderLines(string cardCode, int? docEntry, DateTime? dueDate, DbTool dbTool, bool? truckOrder)
        {
            // Same query shape as GetOpenSalesOrderLines, read from PMX_G_OPEN_WHS_TRANSFER_LINES.
            // The filters and sort keys match column for column, so callers get both lists in the
            // same order; keep the two methods in step.
            DbQueryBuilder queryBuilder = dbTool.GetQueryBuilder();
            queryBuilder.Append("SELECT * FROM ");
            SqlCommandHelper.AddTableName(queryBuilder, "PMX_G_OPEN_WHS_TRANSFER_LINES");

            string whereKeyword = " WHERE ";
            // Null or empty skips the CardCode filter here as well.
            if (!string.IsNullOrEmpty(cardCode))
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("CardCode"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType(cardCode));

                whereKeyword = " AND ";
            }

            if (docEntry != null)
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("DocEntry"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType(docEntry));

                whereKeyword = " AND ";
            }

            // The same truck-order exception applies: 'Y' lines pass whatever their due date.
            if (dueDate != null)
            {
                queryBuilder.Append(whereKeyword);

                queryBuilder.Append("  (");
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("IsTruckOrder"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType("Y"));
                queryBuilder.Append(" OR ");
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("DocDueDate"));
                queryBuilder.Append(" <= ");
                queryBuilder.Append(queryBuilder.AsOwnType(dueDate.Value));
                queryBuilder.Append(")");

                whereKeyword = " AND ";
            }

            // Null means no filter; true and false map to the literals 'Y' and 'N'.
            if (truckOrder.HasValue)
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("IsTruckOrder"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(truckOrder.Value ? "Y" : "N", dbTool.CultureInfo));

                whereKeyword = " AND ";
            }

            // Same five sort keys and directions as the sales order query.
            queryBuilder.Append(" ORDER BY ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_WHS_TRANSFER_LINES", "Imperatief");
            queryBuilder.Append(" ASC, ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_WHS_TRANSFER_LINES", "IsTruckOrder");
            queryBuilder.Append(" DESC, ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_WHS_TRANSFER_LINES", "DocDueDate");
            queryBuilder.Append(", ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_WHS_TRANSFER_LINES", "DocEntry");
            queryBuilder.Append(", ");

            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_OPEN_WHS_TRANSFER_LINES", "LineNum");

            return queryBuilder.ToString();
        }

        /// <summary>
        ///  Gets the all sales documents partially proposals made.
        /// </summary>
        /// <param name="salesDocEntries">The sales document entries.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <returns></returns>
        internal static string GetAllSalesDocumentsPartiallyProposalsMade(Collection<DocumentRef> salesDocEntries, DbTool dbTool)
        {
            // This culture formats every literal below: the document entries, the 'O' status and
            // the object type codes.
            var cultureInfo = dbTool.CultureInfo;

            List<int> orderDocEntries = new List<int>();
            List<int> invoiceDocEntries = new List<int>();
            StringBuilder orderDocEntriesBuilder = new StringBuilder();
            StringBuilder invoiceDocEntriesBuilder = new StringBuilder();
            bool hasOrder = false;
            bool hasInv = false;

            // Only DocType "17" references feed the ORDR/RDR1 branch and only "13" feeds the
            // OINV/INV1 branch; references of any other type are ignored. A duplicate entry
            // appears twice in the IN list, which does not change the result.
            foreach (var input in salesDocEntries)
            {
                if (input.DocType == "17")
                {
                    // orders
                    orderDocEntries.Add(input.DocEntry);
                    hasOrder = true;
                }
                else if (input.DocType == "13")
                {
                    invoiceDocEntries.Add(input.DocEntry);
                    hasInv = true;
                }
            }

            // Joins the entries as "a, b, c", with a comma before every entry except the first.
            // Example: entries 5 and 8 give "5, 8" in the form FormatAndEscapeColumnValue writes
            // them.
            for (var i = 0; i < orderDocEntries.Count; i++)
            {
                if (i == 0)
                {
                    orderDocEntriesBuilder.AppendFormat("{0}", SqlCommandHelper.FormatAndEscapeColumnValue(orderDocEntries[i], cultureInfo));
                }
                else
                {
                    orderDocEntriesBuilder.AppendFormat(", {0}", SqlCommandHelper.FormatAndEscapeColumnValue(orderDocEntries[i], cultureInfo));
                }
            }

            // Same comma-joined list for the invoice entries.
            for (var i = 0; i < invoiceDocEntries.Count; i++)
            {
                if (i == 0)
                {
                    invoiceDocEntriesBuilder.AppendFormat("{0}", SqlCommandHelper.FormatAndEscapeColumnValue(invoiceDocEntries[i], cultureInfo));
                }
                else
                {
                    invoiceDocEntriesBuilder.AppendFormat(", {0}", SqlCommandHelper.FormatAndEscapeColumnValue(invoiceDocEntries[i], cultureInfo));
                }
            }
            // When neither list has entries, both branches are skipped and no SELECT is appended
            // to the builder before its text is returned.
            var queryBuilder = dbTool.GetQueryBuilder();
            // Order branch: selects the distinct entries of open proposals (PMX_PLPL with
            // LineStatus 'O', aliased Proposal) based on the given order lines that are still not
            // fully locked, or whose open plus delivered quantity differs from the ordered
            // quantity.
            if (hasOrder)
            {
                queryBuilder.Flags(QBF.noTabs);
                queryBuilder.AppendFormat("SELECT DISTINCT {0} ", SqlCommandHelper.EscapeTableColumnName("Proposal", "DocEntry"));
                queryBuilder.Flags(QBF.noLF);
                queryBuilder.AppendFormat("\r\n FROM {0}", SqlCommandHelper.EscapeTableName("RDR1"));
                // The inner join to the header drops any line that has no ORDR row.
                queryBuilder.AppendFormat("\r\n INNER JOIN {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName("ORDR"), SqlCommandHelper.EscapeTableColumnName("ORDR", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"));
                // The INNER JOIN keeps only order lines that have an open proposal pointing at
                // their document through BaseEntry and BaseType = ObjType. The match is on the
                // document, not the line, so each line pairs with every open proposal on its
                // order, and the subquery's DISTINCT gives one row per proposal and base document.
                queryBuilder.AppendFormat("\r\n INNER JOIN ( SELECT DISTINCT {0}, {1}, {2} FROM {3} WHERE {4} = {5} ) AS {6} ON {7} = {8} AND {9} = {10} ",
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "BaseEntry"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "BaseType"),
                    SqlCommandHelper.EscapeTableName("PMX_PLPL"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "LineStatus"),
                    SqlCommandHelper.FormatAndEscapeColumnValue("O", cultureInfo),
                    SqlCommandHelper.EscapeTableName("Proposal"),
                    SqlCommandHelper.EscapeTableColumnName("Proposal", "BaseEntry"),
                    SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("Proposal", "BaseType"),
                    SqlCommandHelper.EscapeTableColumnName("RDR1", "ObjType"));
                // DLN1 holds the delivery lines copied from this order line, matched on base
                // entry, line and type. When there is none, DLN1.Quantity is NULL, so the later
                // OpenQty + Quantity comparison is unknown and that branch does not match. An
                // order line copied into several delivery lines repeats once per delivery line.
                queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} ON {1} = {2} AND {3} = {4} AND {5} = {6}",
                    SqlCommandHelper.EscapeTableName("DLN1"), SqlCommandHelper.EscapeTableColumnName("DLN1", "BaseEntry"), SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("DLN1", "BaseLine"), SqlCommandHelper.EscapeTableColumnName("RDR1", "LineNum"),
                    SqlCommandHelper.EscapeTableColumnName("DLN1", "BaseType"), SqlCommandHelper.EscapeTableColumnName("RDR1", "ObjType"));
                queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} AS {1} ON {2} = {3} AND {4} = {5} AND {6} = {7}",
                    string.Format(
" \r\n( SELECT {0},{1}, {2}, SUM({3}) AS {4} FROM {5} GROUP BY {0}, {1}, {2} ) \r\n",
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LineNum"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LockedQuantity"),
                    SqlCommandHelper.EscapeColumnName("LockedQuantity"),
                    SqlCommandHelper.EscapeTableName("PMX_DOLL"))
                    , SqlCommandHelper.EscapeColumnName("T0"),
                    SqlCommandHelper.EscapeTableColumnName("T0", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("T0", "ObjType"), SqlCommandHelper.EscapeTableColumnName("RDR1", "ObjType"),
                    SqlCommandHelper.EscapeTableColumnName("T0", "LineNum"), SqlCommandHelper.EscapeTableColumnName("RDR1", "LineNum"));
                // Restricts to the given order entries; orderDocEntriesBuilder holds at least one
                // entry whenever hasOrder is true.
                queryBuilder.AppendFormat("\r\n WHERE {0}  IN  ( {1} )", SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"), orderDocEntriesBuilder);
                queryBuilder.AppendFormat("\r\n  AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("RDR1", "ObjType"), SqlCommandHelper.FormatAndEscapeColumnValue("17", cultureInfo));
                queryBuilder.Flags(QBF.noTabs);
                // Together with the next append this forms AND ( (IFNULL(T0.LockedQuantity, 0) <
                // OpenQty AND the order has PMX_DOLL rows of type '17') OR (OpenQty +
                // DLN1.Quantity) <> Quantity ). Example: OpenQty 10 with 4 locked matches the
                // first branch. With Quantity 10 and OpenQty 6, a delivered 4 gives 10 and no
                // match, while a delivered 3 gives 9 and a match. The parenthesis opened here
                // closes only in the next append.
                queryBuilder.AppendFormat("\r\n  AND ( ( IFNULL( {0}, 0) < {1} AND {2} IN ( {3} ) )",
                    SqlCommandHelper.EscapeTableColumnName("T0", "LockedQuantity"), SqlCommandHelper.EscapeTableColumnName("RDR1", "OpenQty"), SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"),
                    string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"), SqlCommandHelper.EscapeTableName("PMX_DOLL"), SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"), SqlCommandHelper.FormatAndEscapeColumnValue("17", cultureInfo)));
                queryBuilder.Flags(QBF.noLF);
                queryBuilder.AppendFormat("\r\n  OR (  {0} + {1} ) <> {2} )", SqlCommandHelper.EscapeTableColumnName("RDR1", "OpenQty"), SqlCommandHelper.EscapeTableColumnName("DLN1", "Quantity"),
                    SqlCommandHelper.EscapeTableColumnName("RDR1", "Quantity"));
                // Leaves out proposals that are already the BaseEntry of an open PMX_PLLI line.
                queryBuilder.AppendFormat("\r\n  AND {0} NOT IN ( {1} ) ", SqlCommandHelper.EscapeTableColumnName("Proposal", "DocEntry"),
                    string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", SqlCommandHelper.EscapeTableColumnName("PMX_PLLI", "BaseEntry"), SqlCommandHelper.EscapeTableName("PMX_PLLI"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLLI", "LineStatus"), SqlCommandHelper.FormatAndEscapeColumnValue("O", cultureInfo)));
            }
            // UNION joins the two single-column results and also removes a proposal entry that
            // both branches return.
            if (hasOrder && hasInv)
            {
                queryBuilder.Append("\r\n  UNION \r\n");
            }
            // Invoice branch: same shape as the order branch, but it uses a LEFT JOIN to the
            // proposals, the alias T1, an extra line condition, and compares locks against
            // Quantity instead of OpenQty.
            if (hasInv)
            {
                queryBuilder.Flags(QBF.noTabs);
                queryBuilder.AppendFormat("SELECT DISTINCT {0} ", SqlCommandHelper.EscapeTableColumnName("Proposal", "DocEntry"));
                queryBuilder.Flags(QBF.noLF);
                queryBuilder.AppendFormat("\r\n FROM {0}", SqlCommandHelper.EscapeTableName("INV1"));
                queryBuilder.AppendFormat("\r\n INNER JOIN {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName("OINV"), SqlCommandHelper.EscapeTableColumnName("OINV", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("INV1", "DocEntry"));
                // LEFT JOIN, unlike the INNER JOIN in the order branch, so invoice lines with no
                // open proposal still reach the WHERE clause, with Proposal columns NULL.
                queryBuilder.AppendFormat("\r\n LEFT JOIN ( SELECT DISTINCT {0}, {1}, {2} FROM {3} WHERE {4} = {5} ) AS {6} ON {7} = {8} AND {9} = {10} ",
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "BaseEntry"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "BaseType"),
                    SqlCommandHelper.EscapeTableName("PMX_PLPL"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "LineStatus"),
                    SqlCommandHelper.FormatAndEscapeColumnValue("O", cultureInfo),
                    SqlCommandHelper.EscapeTableName("Proposal"),
                    SqlCommandHelper.EscapeTableColumnName("Proposal", "BaseEntry"),
                    SqlCommandHelper.EscapeTableColumnName("INV1", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("Proposal", "BaseType"),
                    SqlCommandHelper.EscapeTableColumnName("INV1", "ObjType"));
                // Delivery lines are matched to the invoice line with BaseType equal to
                // INV1.ObjType, using the same three-column key as the order branch.
                queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} ON {1} = {2} AND {3} = {4} AND {5} = {6}",
                    SqlCommandHelper.EscapeTableName("DLN1"), SqlCommandHelper.EscapeTableColumnName("DLN1", "BaseEntry"), SqlCommandHelper.EscapeTableColumnName("INV1", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("DLN1", "BaseLine"), SqlCommandHelper.EscapeTableColumnName("INV1", "LineNum"),
                    SqlCommandHelper.EscapeTableColumnName("DLN1", "BaseType"), SqlCommandHelper.EscapeTableColumnName("INV1", "ObjType"));
                // T1 is the same per-line sum of PMX_DOLL.LockedQuantity as T0, keyed to the
                // invoice lines.
                queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} AS {1} ON {2} = {3} AND {4} = {5} AND {6} = {7}",
                    string.Format(
" \r\n( SELECT {0},{1}, {2}, SUM({3}) AS {4} FROM {5} GROUP BY {0}, {1}, {2} ) \r\n",
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LineNum"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LockedQuantity"),
                    SqlCommandHelper.EscapeColumnName("LockedQuantity"),
                    SqlCommandHelper.EscapeTableName("PMX_DOLL"))
                    , SqlCommandHelper.EscapeColumnName("T1"),
                    SqlCommandHelper.EscapeTableColumnName("T1", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("INV1", "DocEntry"),
                    SqlCommandHelper.EscapeTableColumnName("T1", "ObjType"), SqlCommandHelper.EscapeTableColumnName("INV1", "ObjType"),
                    SqlCommandHelper.EscapeTableColumnName("T1", "LineNum"), SqlCommandHelper.EscapeTableColumnName("INV1", "LineNum"));
                // Limits the lines to the given invoice entries, joined by commas.
                queryBuilder.AppendFormat("\r\n WHERE {0}  IN  ( {1} )", SqlCommandHelper.EscapeTableColumnName("INV1", "DocEntry"), invoiceDocEntriesBuilder);
                queryBuilder.AppendFormat("\r\n  AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("INV1", "ObjType"), SqlCommandHelper.FormatAndEscapeColumnValue("13", cultureInfo));
                // This append and the next two build AND ( ( (locked < OpenQty OR locked = 0 OR
                // locked IS NULL) AND (OpenQty + delivered) <> Quantity ) OR (INV1.LineNum <>
                // T1.LineNum) ). The parentheses span all three calls, so they can only change
                // together.
                queryBuilder.AppendFormat("\r\n  AND ( ( ( {0} < {1} OR {0} = 0 OR {0} IS NULL )",
                    SqlCommandHelper.EscapeTableColumnName("T1", "LockedQuantity"), SqlCommandHelper.EscapeTableColumnName("INV1", "OpenQty"));
                queryBuilder.AppendFormat("\r\n  AND (  {0} + {1} ) <> {2} )",
                    SqlCommandHelper.EscapeTableColumnName("INV1", "OpenQty"), SqlCommandHelper.EscapeTableColumnName("DLN1", "Quantity"),
                    SqlCommandHelper.EscapeTableColumnName("INV1", "Quantity"));
                queryBuilder.AppendFormat("\r\n OR ( {0} <> {1} ) )",
                    SqlCommandHelper.EscapeTableColumnName("INV1", "LineNum"), SqlCommandHelper.EscapeTableColumnName("T1", "LineNum"));
                queryBuilder.Flags(QBF.noTabs);
                // This second group is ANDed with the one above. Its lock test compares
                // IFNULL(T1.LockedQuantity, 0) with the line's full Quantity. Example: Quantity 10
                // with 10 locked fails this branch, and the row then needs open plus delivered to
                // differ from 10.
                queryBuilder.AppendFormat("\r\n  AND ( ( IFNULL( {0}, 0) < {1} AND {2} IN ( {3} ) )",
                    SqlCommandHelper.EscapeTableColumnName("T1", "LockedQuantity"), SqlCommandHelper.EscapeTableColumnName("INV1", "Quantity"), SqlCommandHelper.EscapeTableColumnName("INV1", "DocEntry"),
                    string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"), SqlCommandHelper.EscapeTableName("PMX_DOLL"), SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"), SqlCommandHelper.FormatAndEscapeColumnValue("13", cultureInfo)));
                queryBuilder.Flags(QBF.noLF);
                queryBuilder.AppendFormat("\r\n  OR (  {0} + {1} ) <> {2} )", SqlCommandHelper.EscapeTableColumnName("INV1", "OpenQty"), SqlCommandHelper.EscapeTableColumnName("DLN1", "Quantity"),
                    SqlCommandHelper.EscapeTableColumnName("INV1", "Quantity"));
                // Same exclusion as the order branch: proposals referenced by an open PMX_PLLI
                // line are left out.
                queryBuilder.AppendFormat("\r\n  AND {0} NOT IN ( {1} ) ", SqlCommandHelper.EscapeTableColumnName("Proposal", "DocEntry"),
                    string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", SqlCommandHelper.EscapeTableColumnName("PMX_PLLI", "BaseEntry"), SqlCommandHelper.EscapeTableName("PMX_PLLI"),
                    SqlCommandHelper.EscapeTableColumnName("PMX_PLLI", "LineStatus"), SqlCommandHelper.FormatAndEscapeColumnValue("O", cultureInfo)));
            }
            return queryBuilder.ToString();
        }

        /// <summary>
        ///  Gets the all warehouse documents partially proposals made.
        /// </summary>
        /// <param name="whsTransferDocRefs">List of warehouse document references.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <returns></returns>
        internal static string GetAllWhsDocumentsPartiallyProposalsMade(Collection<DocumentRef> whsTransferDocRefs, DbTool dbTool)
        {
            // The culture formats the entries, the 'O' status and the object type literal.
            var cultureInfo = dbTool.CultureInfo;

            StringBuilder docEntriesBuilder = new StringBuilder();
            string separator = "";

            // Every reference contributes its DocEntry; DocType is not checked here, unlike the
            // sales variant.
            foreach (var input in whsTransferDocRefs)
            {
                docEntriesBuilder.AppendFormat("{0}{1}", separator, SqlCommandHelper.FormatAndEscapeColumnValue(input.DocEntry, cultureInfo));
                separator = ", ";
            }

            // Same shape as the sales order branch, on WTQ1/OWTQ lines, with WTR1 as the lines
            // copied from a request line.
            var queryBuilder = dbTool.GetQueryBuilder();
            queryBuilder.Flags(QBF.noTabs);
            queryBuilder.AppendFormat("SELECT DISTINCT {0} ", SqlCommandHelper.EscapeTableColumnName("Proposal", "DocEntry"));
            queryBuilder.Flags(QBF.noLF);
            queryBuilder.AppendFormat("\r\n FROM {0}", SqlCommandHelper.EscapeTableName("WTQ1"));
            queryBuilder.AppendFormat("\r\n INNER JOIN {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName("OWTQ"), SqlCommandHelper.EscapeTableColumnName("OWTQ", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "DocEntry"));
            // The INNER JOIN keeps only request lines whose document has an open proposal with a
            // matching BaseType.
            queryBuilder.AppendFormat("\r\n INNER JOIN ( SELECT DISTINCT {0}, {1}, {2} FROM {3} WHERE {4} = {5} ) AS {6} ON {7} = {8} AND {9} = {10} ",
                                         SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "DocEntry"),
                                         SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "BaseEntry"),
                                         SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "BaseType"),
                                         SqlCommandHelper.EscapeTableName("PMX_PLPL"),
                                         SqlCommandHelper.EscapeTableColumnName("PMX_PLPL", "LineStatus"),
                                         SqlCommandHelper.FormatAndEscapeColumnValue("O", cultureInfo),
                                         SqlCommandHelper.EscapeTableName("Proposal"),
                                         SqlCommandHelper.EscapeTableColumnName("Proposal", "BaseEntry"),
                                         SqlCommandHelper.EscapeTableColumnName("WTQ1", "DocEntry"),
                                         SqlCommandHelper.EscapeTableColumnName("Proposal", "BaseType"),
                                         SqlCommandHelper.EscapeTableColumnName("WTQ1", "ObjType"));
            // A request line with no WTR1 line leaves WTR1.Quantity NULL, so the
            // quantity-difference branch below cannot match for it.
            queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} ON {1} = {2} AND {3} = {4} AND {5} = {6}",
                                        SqlCommandHelper.EscapeTableName("WTR1"), SqlCommandHelper.EscapeTableColumnName("WTR1", "BaseEntry"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "DocEntry"),
                                        SqlCommandHelper.EscapeTableColumnName("WTR1", "BaseLine"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "LineNum"),
                                        SqlCommandHelper.EscapeTableColumnName("WTR1", "BaseType"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "ObjType"));
            // T0 sums the locked quantity per request line, so several lock rows still give one
            // row.
            queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} AS {1} ON {2} = {3} AND {4} = {5} AND {6} = {7}",
                                        string.Format(" \r\n( SELECT {0},{1}, {2}, SUM({3}) AS {4} FROM {5} GROUP BY {0}, {1}, {2} ) \r\n",
                                                  SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"),
                                                  SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LineNum"),
                                                  SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"),
                                                  SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LockedQuantity"),
                                                  SqlCommandHelper.EscapeColumnName("LockedQuantity"),
                                                  SqlCommandHelper.EscapeTableName("PMX_DOLL")
                                     ),
                                        SqlCommandHelper.EscapeColumnName("T0"),
                                        SqlCommandHelper.EscapeTableColumnName("T0", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "DocEntry"),
                                        SqlCommandHelper.EscapeTableColumnName("T0", "ObjType"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "ObjType"),
                                        SqlCommandHelper.EscapeTableColumnName("T0", "LineNum"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "LineNum"));
            queryBuilder.AppendFormat("\r\n WHERE {0}  IN  ( {1} )", SqlCommandHelper.EscapeTableColumnName("WTQ1", "DocEntry"), docEntriesBuilder.ToString());
            // The same object type literal is used on the lines here and in the PMX_DOLL subquery
            // below, so both must change together.
            queryBuilder.AppendFormat("\r\n  AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("WTQ1", "ObjType"), SqlCommandHelper.FormatAndEscapeColumnValue("1250000001", cultureInfo));
            queryBuilder.Flags(QBF.noTabs);
            // Same AND ( (not fully locked AND has lock rows) OR (open + transferred) <> quantity
            // ) pattern as the sales orders. This method adds no PMX_PLLI exclusion after it.
            queryBuilder.AppendFormat("\r\n  AND ( ( IFNULL( {0}, 0) < {1} AND {2} IN ( {3} ) )",
                SqlCommandHelper.EscapeTableColumnName("T0", "LockedQuantity"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "OpenQty"), SqlCommandHelper.EscapeTableColumnName("WTQ1", "DocEntry"),
                string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"), SqlCommandHelper.EscapeTableName("PMX_DOLL"), SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"), SqlCommandHelper.FormatAndEscapeColumnValue("1250000001", cultureInfo)));
            queryBuilder.Flags(QBF.noLF);
            queryBuilder.AppendFormat("\r\n  OR (  {0} + {1} ) <> {2} )", SqlCommandHelper.EscapeTableColumnName("WTQ1", "OpenQty"), SqlCommandHelper.EscapeTableColumnName("WTR1", "Quantity"),
                SqlCommandHelper.EscapeTableColumnName("WTQ1", "Quantity"));

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Gets all proposals to picklist.
        /// </summary>
        /// <param name="cardCode">The card code.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <returns></returns>
        public static string GetAllProposalsNotLinkedToPickList(string cardCode, DbTool dbTool)
        {
            // Reads every column of PMX_G_PROPOSALS_TO_PICK_LIST.
            DbQueryBuilder queryBuilder = dbTool.GetQueryBuilder();
            queryBuilder.Append("SELECT * FROM ");
            SqlCommandHelper.AddTableName(queryBuilder, "PMX_G_PROPOSALS_TO_PICK_LIST");

            string whereKeyword = " WHERE ";
            // Null or empty card code returns the proposals of all card codes.
            if (!string.IsNullOrEmpty(cardCode))
            {
                queryBuilder.Append(whereKeyword);
                queryBuilder.Append(SqlCommandHelper.EscapeColumnName("CardCode"));
                queryBuilder.Append(" = ");
                queryBuilder.Append(queryBuilder.AsOwnType(cardCode));

                whereKeyword = " AND ";
            }

            // Sorted on DocEntry only, so the rows of one proposal come together but their order
            // within it is left to the database.
            queryBuilder.Append(" ORDER BY ");
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_G_PROPOSALS_TO_PICK_LIST", "DocEntry");

            return queryBuilder.ToString();
        }


        /// <summary>
        /// Gets the open lines of the given sales orders with their quantity that is not locked yet.
        /// </summary>
        /// <param name="salesDocRefs">The sales document references; only orders ("17") are read.</param>
        /// <param name="orderBy">The sort order.</param>
        /// <param name="itemCode">When given, only the lines of this item.</param>
        /// <param name="onlyNotFullyLocked">When true, only the lines with a quantity that is not locked yet.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <returns></returns>
        public static string GetQueryGetAllSalesDocLinesForSalesDocEntries(Collection<DocumentRef> salesDocRefs, BaseDocumentOrderBy orderBy, string itemCode, bool onlyNotFullyLocked, DbTool dbTool)
        {
            // Only order references ("17") are kept; invoices ("13") and other types are dropped
            // here, even though the proposal query handles invoices.
            List<int> docEntries = new List<int>();
            foreach (var input in salesDocRefs)
            {
                if (input.DocType == "17")
                {
                    docEntries.Add(input.DocEntry);
                }
            }

            // RDR1 is not "WTQ1", so the shared builder uses the sales layout: header CardCode and
            // CardName, with the line WhsCode as stock warehouse.
            return GetQueryGetAllOpenLinesForDocEntries("RDR1", "ORDR", docEntries, orderBy, itemCode, onlyNotFullyLocked, dbTool);
        }

        /// <summary>
        /// Gets the open lines of the given warehouse transfer requests with their quantity that is
        /// not locked yet. The card code of a line is its destination warehouse.
        /// </summary>
        /// <param name="whsTransferDocEntries">The warehouse transfer request entries.</param>
        /// <param name="orderBy">The sort order.</param>
        /// <param name="itemCode">When given, only the lines of this item.</param>
        /// <param name="dbTool">The database tool.</param>
        /// <returns></returns>
        public static string GetQueryGetAllWhsTransferLinesForWhsTransferDocEntries(Collection<int> whsTransferDocEntries, BaseDocumentOrderBy orderBy, string itemCode, DbTool dbTool)
        {
            // onlyNotFullyLocked is always false here, so fully locked transfer lines are returned
            // too.
            return GetQueryGetAllOpenLinesForDocEntries("WTQ1", "OWTQ", whsTransferDocEntries, orderBy, itemCode, false, dbTool);
        }

        /// <summary>
        /// Selects the open item lines of the given documents, with the quantity per unit of measure
        /// and the open quantity less what is locked on the line, in the line's unit of measure.
        /// </summary>
        private static string GetQueryGetAllOpenLinesForDocEntries(string lineTable, string headerTable, IList<int> docEntries, BaseDocumentOrderBy orderBy, string itemCode, bool onlyNotFullyLocked, DbTool dbTool)
        {
            // The culture formats the entries, the 'O' status and the optional item code.
            var cultureInfo = dbTool.CultureInfo;
            // The table name alone selects the transfer layout; any other line table gets the
            // sales layout.
            bool isWhsTransfer = lineTable == "WTQ1";

            // Joins the entries as "a, b, c", with no separator before the first one.
            StringBuilder docEntriesBuilder = new StringBuilder();
            string separator = "";
            foreach (var docEntry in docEntries)
            {
                docEntriesBuilder.AppendFormat("{0}{1}", separator, SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo));
                separator = ", ";
            }

            // Division binds before subtraction, so this is OpenQty - (LockedQuantity /
            // NumPerMsr). Example: OpenQty 5, NumPerMsr 12 and 24 locked give 5 - 2 = 3; with no
            // lock row IFNULL gives 0 and the result is the full OpenQty. The same text is used in
            // the SELECT and in the > 0 filter, so the two always match.
            string notLockedQuantity = string.Format("{0} - IFNULL( {1}, 0) / {2}", SqlCommandHelper.EscapeTableColumnName(lineTable, "OpenQty"),
                SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LockedQuantity"), SqlCommandHelper.EscapeTableColumnName(lineTable, "NumPerMsr"));
            // For transfers the card code is the destination warehouse, and stock comes from the
            // source warehouse.
            string cardCode = isWhsTransfer ? SqlCommandHelper.EscapeTableColumnName(lineTable, "WhsCode") : SqlCommandHelper.EscapeTableColumnName(headerTable, "CardCode");
            // For transfers the name comes from the left-joined OWHS row of the line's WhsCode and
            // is NULL when that warehouse has no OWHS row.
            string cardName = isWhsTransfer ? SqlCommandHelper.EscapeTableColumnName("OWHS", "WhsName") : SqlCommandHelper.EscapeTableColumnName(headerTable, "CardName");
            // The stock warehouse is used only as the last sort key below.
            string stockWarehouse = SqlCommandHelper.EscapeTableColumnName(lineTable, isWhsTransfer ? "FromWhsCod" : "WhsCode");

            // Both layouts return the same column names, FromWhsCod being a NULL column for sales,
            // so a single reader can handle either result.
            var queryBuilder = dbTool.GetQueryBuilder();
            queryBuilder.AppendFormat("SELECT {0}, {1} AS {2}, {3} AS {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12} AS {13}",
                SqlCommandHelper.EscapeTableColumnName(lineTable, "ItemCode"), cardCode, SqlCommandHelper.EscapeColumnName("CardCode"), cardName, SqlCommandHelper.EscapeColumnName("CardName"),
                SqlCommandHelper.EscapeTableColumnName(headerTable, "DocDueDate"), SqlCommandHelper.EscapeTableColumnName(lineTable, "DocEntry"), SqlCommandHelper.EscapeTableColumnName(lineTable, "LineNum"),
                SqlCommandHelper.EscapeTableColumnName(lineTable, "ObjType"), SqlCommandHelper.EscapeTableColumnName(lineTable, "WhsCode"),
                isWhsTransfer ? SqlCommandHelper.EscapeTableColumnName(lineTable, "FromWhsCod") : "NULL AS " + SqlCommandHelper.EscapeColumnName("FromWhsCod"),
                SqlCommandHelper.EscapeTableColumnName(lineTable, "NumPerMsr"), notLockedQuantity, SqlCommandHelper.EscapeColumnName("NotLockedQuantity"));
            queryBuilder.AppendFormat("\r\n FROM {0}", SqlCommandHelper.EscapeTableName(lineTable));
            queryBuilder.AppendFormat("\r\n INNER JOIN {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName(headerTable), SqlCommandHelper.EscapeTableColumnName(headerTable, "DocEntry"), SqlCommandHelper.EscapeTableColumnName(lineTable, "DocEntry"));
            // OWHS is joined for both layouts but only read for transfers, through cardName.
            queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName("OWHS"), SqlCommandHelper.EscapeTableColumnName("OWHS", "WhsCode"), SqlCommandHelper.EscapeTableColumnName(lineTable, "WhsCode"));
            // PMX_DOLL is joined row by row, not summed as in the proposal queries. A line with
            // several lock rows therefore appears once per lock row, and each row subtracts only
            // that lock row's quantity.
            queryBuilder.AppendFormat("\r\n LEFT OUTER JOIN {0} ON {1} = {2} AND {3} = {4} AND {5} = {6}", SqlCommandHelper.EscapeTableName("PMX_DOLL"),
                SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "DocEntry"), SqlCommandHelper.EscapeTableColumnName(lineTable, "DocEntry"),
                SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "LineNum"), SqlCommandHelper.EscapeTableColumnName(lineTable, "LineNum"),
                SqlCommandHelper.EscapeTableColumnName("PMX_DOLL", "ObjType"), SqlCommandHelper.EscapeTableColumnName(lineTable, "ObjType"));
            // docEntriesBuilder holds the comma-joined entries built above.
            queryBuilder.AppendFormat("\r\n WHERE {0}  IN  ( {1} )", SqlCommandHelper.EscapeTableColumnName(lineTable, "DocEntry"), docEntriesBuilder);
            // Only lines with status 'O' are returned, and lines with no item code are dropped on
            // the next line.
            queryBuilder.AppendFormat("\r\n  AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName(lineTable, "LineStatus"), SqlCommandHelper.FormatAndEscapeColumnValue("O", cultureInfo));
            queryBuilder.AppendFormat("\r\n  AND {0} IS NOT NULL", SqlCommandHelper.EscapeTableColumnName(lineTable, "ItemCode"));
            // Null or empty itemCode leaves all items in.
            if (!string.IsNullOrEmpty(itemCode))
            {
                queryBuilder.AppendFormat("\r\n  AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName(lineTable, "ItemCode"), SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, cultureInfo));
            }
            // Uses the same not-locked expression, so a line whose locked share equals or exceeds
            // its open quantity is dropped.
            if (onlyNotFullyLocked)
            {
                queryBuilder.AppendFormat("\r\n  AND {0} > 0", notLockedQuantity);
            }

            // ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode: item, card code, line,
            // document, card code and the warehouse the stock comes from.
            if (orderBy == BaseDocumentOrderBy.ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode)
            {
                // Placeholder {1} is used twice, which puts the card code expression at both
                // positions that the comment above lists.
                queryBuilder.AppendFormat("\r\n ORDER BY {0}, {1}, {2}, {3}, {1}, {4}", SqlCommandHelper.EscapeTableColumnName(lineTable, "ItemCode"), cardCode,
                    SqlCommandHelper.EscapeTableColumnName(lineTable, "LineNum"), SqlCommandHelper.EscapeTableColumnName(lineTable, "DocEntry"), stockWarehouse);
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Gets the max sequence advance locking for item.
        /// </summary>
        /// <param name="itemCode">The item code.</param>
        /// <param name="sboWarehouse">The SBO warehouse.</param>
        /// <param name="cultureInfo">The culture information.</param>
        /// <returns></returns>
        internal static string GetMaxSequenceAdvanceLockingForItem(string itemCode, string sboWarehouse, CultureInfo cultureInfo)
        {
            // Builds with a plain StringBuilder and the caller's culture instead of a DbTool query
            // builder.
            var sb = new StringBuilder();
            // MAX over no matching rows gives one row with a NULL Sequence, so a caller sees NULL
            // rather than an empty result when the item has no PMX_AINL lines.
            sb.AppendFormat("SELECT MAX ( {0} ) AS {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_AINL", "Sequence"), SqlCommandHelper.EscapeColumnName("Sequence"));
            sb.Append(" FROM ");
            sb.Append(SqlCommandHelper.EscapeTableName("PMX_AINL"));

            // The item code is always compared, even when it is null or empty; only the warehouse
            // filter can be skipped.
            sb.AppendFormat(" WHERE {0} = {1}",
                SqlCommandHelper.EscapeTableColumnName("PMX_AINL", "ItemCode"), SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, cultureInfo));

            // Null or empty warehouse gives the highest sequence for the item across all
            // warehouses.
            if (!string.IsNullOrEmpty(sboWarehouse))
            {
                sb.AppendFormat("\r\n AND {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_AINL", "SboWhsCode"), SqlCommandHelper.FormatAndEscapeColumnValue(sboWarehouse, cultureInfo));
            }

            return sb.ToString();
        }
        #endregion
    }
}
