/*
 * Fills one installed database, which xUnit's class fixture shares across all tests of
 * ViewQueriesTests, and runs the order, transfer and proposal queries of SboCommands against it.
 * The fixture is built once and its rows are shared, so the tests only read. Each test instance
 * opens its own PmxDbConnection and closes it in Dispose, and the fixture drops the database after
 * the last test. The orders differ in card code, due date, truck type and imperative flag, so each
 * filter and the sort order leave a distinct list of DocEntry values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Fenrobex;
using Xunit;

namespace Fenrobex.Tests
{
    /// <summary>
    /// An installed stand-in database with orders, a transfer request and proposals for the
    /// queries over the project's views.
    /// </summary>
    public sealed class ViewsDatabase : IDisposable
    {
        public ViewsDatabase()
        {
            // nameof(ViewQueriesTests) names the database after the test class, keeping it apart
            // from the other classes' databases.
            Db = new TestDatabase(nameof(ViewQueriesTests), install: true);
            Db.Insert("@PMX_PLTY", new { Code = "TRUCK", U_PMX_G_TRUCK = "Y" });
            Db.Insert("@PMX_PLTY", new { Code = "NORMAL", U_PMX_G_TRUCK = "N" });
            Db.Insert("PMX_OSWH", new { Code = "PW1", SboWhsCode = "W1" });
            Db.Insert("OWHS", new { WhsCode = "KLA", WhsName = "Customer warehouse" });
            Db.Insert("PMX_QYST", new { Code = "OK", CanBeShipped = "Y" });
            Db.Insert("PMX_QYST", new { Code = "BLOCK", CanBeShipped = "N" });
            // Item A has 30 in the shippable OK status and 10 in BLOCK, so only the 30 count
            // toward free quantity.
            Db.Insert("PMX_INVT", new { ItemCode = "A", QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = 30 });
            Db.Insert("PMX_INVT", new { ItemCode = "A", QualityStatusCode = "BLOCK", PmxWhsCode = "PW1", Quantity = 10 });
            // Orders 1 and 4 are due early and 2 and 3 late; only order 1 is imperative and only
            // order 2 is a truck order, and each has one line of 10.
            foreach (var (docEntry, cardCode, due, type, imperative) in new[] { (1, "C1", 1, "NORMAL", "Y"), (2, "C1", 31, "TRUCK", "N"), (3, "C2", 31, "NORMAL", "N"), (4, "C1", 1, "NORMAL", "N") })
            {
                Db.Insert("ORDR", new { DocEntry = docEntry, CardCode = cardCode, DocDueDate = new DateTime(2026, 12, due), U_PMX_PLTY = type, U_PMX_GYM_IMPE = imperative });
                Db.Insert("RDR1", new { DocEntry = docEntry, LineNum = 0, ItemCode = "A", Quantity = 10, OpenQty = 10, WhsCode = "W1" });
            }
            // Transfer request 5 is a truck request moving 4 of A from W1 to KLA.
            Db.Insert("OWTQ", new { DocEntry = 5, DocDueDate = new DateTime(2026, 12, 31), U_PMX_PLTY = "TRUCK" });
            Db.Insert("WTQ1", new { DocEntry = 5, LineNum = 0, ItemCode = "A", Quantity = 4, OpenQty = 4, FromWhsCod = "W1", WhsCode = "KLA" });
            // Order 2: 3 on an open proposal, 2 locked on the line; customer C1 holds 5 more.
            Db.Insert("PMX_INLD", new { ItemCode = "A", QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = 2, BaseType = "17", BaseEntry = 2, BaseLine = 0, CardCode = "C1" });
            // With no BaseEntry, this lock belongs to customer C1 and not to any order line.
            Db.Insert("PMX_INLD", new { ItemCode = "A", QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = 5, BaseType = "17", CardCode = "C1" });
            // Proposals 10 (order 2), 11 (order 3) and 12 (order 4, already on an open pick list).
            foreach (var (proposal, docEntry, cardCode) in new[] { (10, 2, "C1"), (11, 3, "C2"), (12, 4, "C1") })
            {
                Db.Insert("PMX_PLPH", new { DocEntry = proposal, CardCode = cardCode, PmxWhsCode = "PW1" });
                Db.Insert("PMX_PLPL", new { DocEntry = proposal, LineNum = 0, BaseType = "17", BaseEntry = docEntry, BaseLine = 0, ItemCode = "A", Quantity = 3, OpenQty = 3 });
            }
            // This open pick list line points at proposal 12, so that proposal drops out of the
            // proposal query.
            Db.Insert("PMX_PLLI", new { DocEntry = 1, LineNum = 0, BaseEntry = 12, Quantity = 3, OpenQty = 3 });
        }

        public TestDatabase Db { get; }

        /// <summary>
        /// Runs once, after every test of the class, and drops the shared database.
        /// </summary>
        public void Dispose() => Db.Dispose();
    }

    public sealed class ViewQueriesTests : IClassFixture<ViewsDatabase>, IDisposable
    {
        private readonly PmxDbConnection m_conn;

        public ViewQueriesTests(ViewsDatabase views)
        {
            m_conn = views.Db.Open();
        }

        public void Dispose() => m_conn.Dispose();

        private List<object> Column(string query, string column = "DocEntry") => TestDatabase.Column(m_conn, query, column);

        [Fact]
        public void OpenSalesOrderLinesAreFilteredAndSortedForPicking()
        {
            // Not imperative first, truck orders first, then by due date and document.
            Assert.Equal(new object[] { 2, 4, 3, 1 }, Column(SboCommands.GetOpenSalesOrderLines(null, null, null, m_conn.DbTool, null)));
            // Filtering on C1 drops order 3 and keeps the sort: truck order 2, then order 4 due
            // early, then imperative order 1 last.
            Assert.Equal(new object[] { 2, 4, 1 }, Column(SboCommands.GetOpenSalesOrderLines("C1", null, null, m_conn.DbTool, null)));
            // The second argument filters on a single DocEntry.
            Assert.Equal(new object[] { 3 }, Column(SboCommands.GetOpenSalesOrderLines(null, 3, null, m_conn.DbTool, null)));
            // Truck order 2 passes the due date; order 3 is due later.
            Assert.Equal(new object[] { 2, 4, 1 }, Column(SboCommands.GetOpenSalesOrderLines(null, null, new DateTime(2026, 12, 15), m_conn.DbTool, null)));
            // A last argument of true keeps only truck orders, and false keeps only the others.
            Assert.Equal(new object[] { 2 }, Column(SboCommands.GetOpenSalesOrderLines(null, null, null, m_conn.DbTool, true)));
            Assert.Equal(new object[] { 4, 3, 1 }, Column(SboCommands.GetOpenSalesOrderLines(null, null, null, m_conn.DbTool, false)));
        }

        [Fact]
        public void OpenLineQuantitiesCountProposalsLocksAndShippableStock()
        {
            // Order 2 is the truck order with a proposal of 3, its own lock of 2, and C1's
            // customer lock of 5.
            string order2 = SboCommands.GetOpenSalesOrderLines(null, 2, null, m_conn.DbTool, null);
            // ToWhsSAP is an empty string, not null, on sales order lines, while the transfer
            // query fills it with the destination.
            Assert.Equal(new object[] { "PW1", "", "Y", "N" }, new[] { "PmxWhsCode", "ToWhsSAP", "IsTruckOrder", "Imperatief" }.Select(c => Column(order2, c)[0]));
            // 10 open less 3 proposed; 2 locked on the line; 5 for the customer; 30 shippable less 7 locked.
            Assert.Equal(new object[] { 7.0, 2.0, 5.0, 23.0 }, new[] { "OpenQuantityForProposal", "LockedQuantityDocument", "LockedQuantityCardCode", "FreeQuantity" }.Select(c => Column(order2, c)[0]));

            // For transfer lines the first argument filters on the destination warehouse, which
            // comes back as CardCode with the OWHS name as CardName. PmxWhsCode is the source W1
            // mapped to PW1, and all 4 are open because request 5 has no proposal.
            string transfers = SboCommands.GetOpenWhsTransferOrderLines("KLA", null, null, m_conn.DbTool, true);
            Assert.Equal(new object[] { "KLA", "Customer warehouse", "PW1", "KLA", 4.0 }, new[] { "CardCode", "CardName", "PmxWhsCode", "ToWhsSAP", "OpenQuantityForProposal" }.Select(c => Column(transfers, c)[0]));
        }

        [Fact]
        public void ProposalsNotOnAnOpenPickListAreListed()
        {
            // Proposal 12 is left out because an open pick list line points at it.
            Assert.Equal(new object[] { 10, 11 }, Column(SboCommands.GetAllProposalsNotLinkedToPickList(null, m_conn.DbTool)));
            string customer = SboCommands.GetAllProposalsNotLinkedToPickList("C1", m_conn.DbTool);
            Assert.Equal(new object[] { 10 }, Column(customer));
            // IsTruckOrder follows the base order: proposal 10 is on truck order 2.
            Assert.Equal(new object[] { "Y" }, Column(customer, "IsTruckOrder"));
        }
    }
}
