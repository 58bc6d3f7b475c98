/*
 * Checks the SQL strings that SboCommands builds by running them against a freshly built database
 * and reading back one column at a time. xUnit makes a new instance for each test, so the
 * constructor rebuilds the database from the schema and Dispose drops it, and no rows carry over
 * from one test to the next. Each test seeds documents, proposal lines and lock rows with Insert.
 * It then compares the returned proposal DocEntry, line or quantity values, with decimals read
 * back as doubles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Fenrobex;
using Xunit;

namespace Fenrobex.Tests
{
    /// <summary>
    /// The queries of SboCommands that read the company tables, run on the stand-in database.
    /// </summary>
    public sealed class SboCommandsTests : IDisposable
    {
        /// <summary>
        /// Object type 13 is cast directly, matching the "13" type string given to the INV1 line
        /// and its locks in the first test.
        /// </summary>
        private static readonly DocumentRef s_invoice = new DocumentRef((SboObjectType)13, 7);
        /// <summary>
        /// nameof gives this class a database of its own, so test classes that xUnit runs in
        /// parallel do not share rows.
        /// </summary>
        private readonly TestDatabase m_db = new TestDatabase(nameof(SboCommandsTests));
        private readonly PmxDbConnection m_conn;

        public SboCommandsTests()
        {
            m_conn = m_db.Open();
        }

        public void Dispose()
        {
            m_conn.Dispose();
            m_db.Dispose();
        }

        /// <summary>
        /// A document line of 10 with an open proposal line and locks of the given size, in two
        /// PMX_DOLL rows of different quantities: here each lock is a row of its own, as the
        /// queries' sum per line allows for.
        /// </summary>
        private void ProposedLine(string lines, string objType, int docEntry, double locked)
        {
            // The view turns every PMX_INLD row that has a base entry into one PMX_DOLL row, so a
            // line can have several locks and the queries must sum LockedQuantity per line. With
            // locked = 10 the rows are 9 and 1: neither alone reaches the line's 10, only their
            // sum does. CREATE OR REPLACE lets the helper run once per document.
            m_db.Rows("CREATE OR REPLACE VIEW PMX_DOLL AS SELECT BaseEntry AS DocEntry, BaseLine AS LineNum, BaseType AS ObjType, Quantity AS LockedQuantity FROM PMX_INLD WHERE BaseEntry IS NOT NULL");
            m_db.Insert(lines, new { DocEntry = docEntry, LineNum = 0, ObjType = objType, Quantity = 10, OpenQty = 10 });
            // The proposal's DocEntry is 100 plus the document's, which is why the assertions
            // expect 102, 107 and 120.
            m_db.Insert("PMX_PLPL", new { DocEntry = 100 + docEntry, LineNum = 0, BaseType = objType, BaseEntry = docEntry, BaseLine = 0, Quantity = 10, OpenQty = 10 });
            // The two locks are locked − 1 and 1, so they sum to exactly locked; with locked = 4
            // the line has 4 of 10 locked and is only partly covered.
            m_db.Insert("PMX_INLD", new { ItemCode = "A", Quantity = locked - 1, BaseType = objType, BaseEntry = docEntry, BaseLine = 0 });
            m_db.Insert("PMX_INLD", new { ItemCode = "A", Quantity = 1, BaseType = objType, BaseEntry = docEntry, BaseLine = 0 });
        }

        private List<object> Column(string query, string column) => TestDatabase.Column(m_conn, query, column);

        [Fact]
        public void PartialSalesProposalsAreFoundForOrdersAndInvoices()
        {
            // Order 1 is fully locked (10 of 10), while orders 2 and 3 have 4 of 10 locked.
            foreach (var (docEntry, locked) in new[] { (1, 10.0), (2, 4.0), (3, 4.0) })
            {
                m_db.Insert("ORDR", new { DocEntry = docEntry });
                ProposedLine("RDR1", "17", docEntry, locked);
            }
            // The proposal of order 3 is already on an open pick list.
            m_db.Insert("PMX_PLLI", new { DocEntry = 1, LineNum = 0, BaseEntry = 103, Quantity = 10, OpenQty = 10 });
            // Invoice 7 has 4 of 10 locked, plus a DLN1 row of 3 based on its line; the query is
            // still expected to return its proposal 107.
            m_db.Insert("OINV", new { DocEntry = 7 });
            ProposedLine("INV1", "13", 7, 4);
            m_db.Insert("DLN1", new { DocEntry = 50, LineNum = 0, BaseType = "13", BaseEntry = 7, BaseLine = 0, Quantity = 3 });
            var orders = new Collection<DocumentRef> { new DocumentRef(SboObjectType.ORDER, 1), new DocumentRef(SboObjectType.ORDER, 2), new DocumentRef(SboObjectType.ORDER, 3) };

            // Only 102 comes back: order 1's locks cover its whole line, and proposal 103 of order
            // 3 is on an open pick list.
            Assert.Equal(new object[] { 102 }, Column(SboCommands.GetAllSalesDocumentsPartiallyProposalsMade(orders, m_conn.DbTool), "DocEntry"));
            Assert.Equal(new object[] { 107 }, Column(SboCommands.GetAllSalesDocumentsPartiallyProposalsMade(new Collection<DocumentRef> { s_invoice }, m_conn.DbTool), "DocEntry"));
            orders.Add(s_invoice);
            // ORDER BY 1 is appended to the returned SQL to fix the order of the mixed result, so
            // the string must accept a trailing ORDER BY.
            Assert.Equal(new object[] { 102, 107 }, Column(SboCommands.GetAllSalesDocumentsPartiallyProposalsMade(orders, m_conn.DbTool) + " ORDER BY 1", "DocEntry"));
        }

        [Fact]
        public void PartialTransferProposalsAreFound()
        {
            // Transfer 20 has 4 of 10 locked and transfer 21 is fully locked, so only proposal 120
            // is expected.
            foreach (var (docEntry, locked) in new[] { (20, 4.0), (21, 10.0) })
            {
                m_db.Insert("OWTQ", new { DocEntry = docEntry });
                ProposedLine("WTQ1", "1250000001", docEntry, locked);
            }
            var transfers = new Collection<DocumentRef> { new DocumentRef(SboObjectType.WAREHOUSE_TRANSFER_REQUEST, 20), new DocumentRef(SboObjectType.WAREHOUSE_TRANSFER_REQUEST, 21) };

            Assert.Equal(new object[] { 120 }, Column(SboCommands.GetAllWhsDocumentsPartiallyProposalsMade(transfers, m_conn.DbTool), "DocEntry"));
        }

        [Fact]
        public void SalesOrderLinesComeWithTheirNotLockedQuantity()
        {
            m_db.Insert("ORDR", new { DocEntry = 30, CardCode = "C1", CardName = "Customer 1", DocDueDate = new DateTime(2026, 12, 20) });
            m_db.Insert("ORDR", new { DocEntry = 31, CardCode = "C1" });
            m_db.Insert("RDR1", new { DocEntry = 30, LineNum = 0, ItemCode = "B", Quantity = 10, OpenQty = 10, WhsCode = "W1" });
            m_db.Insert("RDR1", new { DocEntry = 30, LineNum = 1, ItemCode = "A", Quantity = 5, OpenQty = 5, WhsCode = "W1" });
            m_db.Insert("RDR1", new { DocEntry = 30, LineNum = 2, ItemCode = "A", Quantity = 5, OpenQty = 0, WhsCode = "W1", LineStatus = "C" });
            m_db.Insert("RDR1", new { DocEntry = 31, LineNum = 0, ItemCode = "A", Quantity = 5, OpenQty = 5, WhsCode = "W1" });
            m_db.Insert("PMX_INLD", new { ItemCode = "B", Quantity = 4, BaseType = "17", BaseEntry = 30, BaseLine = 0 });
            m_db.Insert("PMX_INLD", new { ItemCode = "A", Quantity = 5, BaseType = "17", BaseEntry = 30, BaseLine = 1 });
            var order = new Collection<DocumentRef> { new DocumentRef(SboObjectType.ORDER, 30) };
            const BaseDocumentOrderBy orderBy = BaseDocumentOrderBy.ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode;

            string notLocked = SboCommands.GetQueryGetAllSalesDocLinesForSalesDocEntries(order, orderBy, null, true, m_conn.DbTool);
            Assert.Equal(new object[] { 0 }, Column(notLocked, "LineNum"));
            Assert.Equal(new object[] { 6.0 }, Column(notLocked, "NotLockedQuantity"));
            Assert.Equal(new object[] { "C1" }, Column(notLocked, "CardCode"));
            Assert.Equal(new object[] { 1, 0 }, Column(SboCommands.GetQueryGetAllSalesDocLinesForSalesDocEntries(order, orderBy, null, false, m_conn.DbTool), "LineNum"));
            Assert.Equal(new object[] { 1 }, Column(SboCommands.GetQueryGetAllSalesDocLinesForSalesDocEntries(order, orderBy, "A", false, m_conn.DbTool), "LineNum"));
        }

        [Fact]
        public void TransferLinesComeWithTheirDestinationAsCardCode()
        {
            m_db.Insert("OWHS", new { WhsCode = "KLA", WhsName = "Customer warehouse" });
            m_db.Insert("OWTQ", new { DocEntry = 40 });
            // The expected NotLockedQuantity of 6 equals the open 8 less the lock of 4 divided by
            // NumPerMsr 2.
            m_db.Insert("WTQ1", new { DocEntry = 40, LineNum = 0, ItemCode = "A", Quantity = 8, OpenQty = 8, NumPerMsr = 2, FromWhsCod = "W1", WhsCode = "KLA" });
            m_db.Insert("PMX_INLD", new { ItemCode = "A", Quantity = 4, BaseType = "1250000001", BaseEntry = 40, BaseLine = 0 });

            string query = SboCommands.GetQueryGetAllWhsTransferLinesForWhsTransferDocEntries(new Collection<int> { 40 }, BaseDocumentOrderBy.ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode, null, m_conn.DbTool);
            // CardCode and CardName come from the destination warehouse KLA and its OWHS name,
            // while FromWhsCod keeps the source warehouse.
            Assert.Equal(new object[] { "KLA" }, Column(query, "CardCode"));
            Assert.Equal(new object[] { "Customer warehouse" }, Column(query, "CardName"));
            Assert.Equal(new object[] { "W1" }, Column(query, "FromWhsCod"));
            Assert.Equal(new object[] { 6.0 }, Column(query, "NotLockedQuantity"));
        }
    }
}
