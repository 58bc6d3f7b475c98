/*
 * Builds a database with one warehouse, a shippable quality status and batches of items A, B and
 * C, then adds sales orders and transfer requests and runs the pick-list robot. One test runs it
 * through the host program twice; the other calls CreateProposals directly. Afterwards the tests
 * read back proposal lines (PMX_PLPL), their open pick-list lines (PMX_PLLI), pick-list headers
 * (PMX_PLHE) and reservations (PMX_INLD). xUnit creates a new instance for each test, so each test
 * starts from the rows the constructor inserts.
 */
using System;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Fenrobex.Generators.PickListRobot;
using Xunit;

namespace Fenrobex.Tests
{
    /// <summary>
    /// The whole robot, started by the host example on an installed stand-in database, and the
    /// proposal rules for truck transfers.
    /// </summary>
    public sealed class PickListRobotTests : IDisposable
    {
        private readonly TestDatabase m_db = new TestDatabase(nameof(PickListRobotTests), install: true);

        public PickListRobotTests()
        {
            // The pallet type whose truck field is 'Y'. Orders and transfers that set U_PMX_PLTY
            // to "TRUCK" are the truck documents in the expectations below.
            m_db.Insert("@PMX_PLTY", new { Code = "TRUCK", U_PMX_G_TRUCK = "Y" });
            // Links logistic warehouse PW1 to W1, the warehouse that order lines and transfer
            // source lines use.
            m_db.Insert("PMX_OSWH", new { Code = "PW1", SboWhsCode = "W1" });
            m_db.Insert("PMX_QYST", new { Code = "OK", CanBeShipped = "Y" });
            // A: 24, B: 5, C: 2 and 10 that have expired.
            foreach (var (key, item, quantity, bestBefore) in new[] { (1, "A", 24, 2028), (2, "B", 5, 2028), (3, "C", 2, 2028), (4, "C", 10, 2026) })
            {
                // ItemTransactionalInfoKey in the stock row points back to InternalKey here. The
                // batch number is the item plus the key, for example "C4". Batch 4's best-before
                // date of 2026-01-01 falls before the documents' due date of 2026-12-01.
                m_db.Insert("PMX_ITRI", new { InternalKey = key, ItemCode = item, BatchNumber = item + key, BestBeforeDate = new DateTime(bestBefore, 1, 1) });
                m_db.Insert("PMX_INVT", new { ItemCode = item, ItemTransactionalInfoKey = key, QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = quantity });
            }
            foreach (string item in new[] { "A", "B", "C" })
            {
                m_db.Insert("OITM", new { ItemCode = item });
            }
        }

        public void Dispose() => m_db.Dispose();

        /// <summary>
        /// Each order line is open for its full quantity in W1. The customer code is "C" plus the
        /// entry number.
        /// </summary>
        private void Order(int docEntry, string type, params (string Item, int Quantity)[] lines)
        {
            m_db.Insert("ORDR", new { DocEntry = docEntry, CardCode = "C" + docEntry, DocDueDate = new DateTime(2026, 12, 1), U_PMX_PLTY = type });
            for (int i = 0; i < lines.Length; i++)
            {
                m_db.Insert("RDR1", new { DocEntry = docEntry, LineNum = i, ItemCode = lines[i].Item, Quantity = lines[i].Quantity, OpenQty = lines[i].Quantity, WhsCode = "W1" });
            }
        }

        /// <summary>
        /// Each transfer line moves stock from W1 to toWhs and is open for its full quantity.
        /// </summary>
        private void Transfer(int docEntry, string type, string toWhs, params (string Item, int Quantity)[] lines)
        {
            m_db.Insert("OWTQ", new { DocEntry = docEntry, DocDueDate = new DateTime(2026, 12, 1), U_PMX_PLTY = type });
            for (int i = 0; i < lines.Length; i++)
            {
                m_db.Insert("WTQ1", new { DocEntry = docEntry, LineNum = i, ItemCode = lines[i].Item, Quantity = lines[i].Quantity, OpenQty = lines[i].Quantity, FromWhsCod = "W1", WhsCode = toWhs });
            }
        }

        /// <summary>
        /// Proposal lines, each with its count of open pick-list lines. BaseType is ordered as
        /// text, so "17" sorts above "1250000001" and order lines come before transfer lines.
        /// </summary>
        private object[][] ProposedAndPicked() => m_db.Rows(
            "SELECT P.BaseEntry, P.ItemCode, P.Quantity, (SELECT COUNT(*) FROM PMX_PLLI L WHERE L.BaseEntry = P.DocEntry AND L.BaseLine = P.LineNum AND L.LineStatus = 'O') FROM PMX_PLPL P ORDER BY P.BaseType DESC, P.BaseEntry, P.LineNum");

        [Fact]
        public void TheHostRunsTheRobotFromReservationsToPickLists()
        {
            Order(1, "TRUCK", ("A", 10));
            Order(2, null, ("A", 5), ("B", 3));
            Order(3, null, ("A", 5), ("B", 10));
            Order(4, null, ("B", 2), ("A", 5));
            Order(7, null, ("C", 5));
            Transfer(5, "TRUCK", "KLA", ("A", 4));
            Transfer(6, null, "W2", ("C", 5));

            // Trace for A (24 in stock): truck reservations take 10 and 4, order 2 takes 5 and
            // order 4 takes 5, which leaves 0. Trace for B (5 in stock): order 2 takes 3, which
            // leaves 2 for order 4.
            string log = TestDatabase.Run("PickListRobotHost", m_db.ConnectionString);

            Assert.Contains("INFO PickListRobot - * PerformPickListRobot - Done.", log);
            Assert.Contains("Closing proposal", log);
            // The truck order and the truck transfer are reserved before any proposal.
            Assert.Equal(new[] { new object[] { "17", 1, 10.0 }, new object[] { "1250000001", 5, 4.0 } }, m_db.Rows("SELECT BaseType, BaseEntry, Quantity FROM PMX_INLD WHERE ProposalEntry IS NULL ORDER BY 2"));
            // Order 3 is short of B and gets nothing, so order 4 still gets its A and B. Order 7's
            // proposal would be partial (C's stock has mostly expired) and is deleted; transfer
            // 6's is kept. Every proposal is on a pick list of its own.
            object[][] expected = { new object[] { 1, "A", 10.0, 1L }, new object[] { 2, "A", 5.0, 1L }, new object[] { 2, "B", 3.0, 1L }, new object[] { 4, "B", 2.0, 1L }, new object[] { 4, "A", 5.0, 1L },
                new object[] { 5, "A", 4.0, 1L }, new object[] { 6, "C", 2.0, 1L } };
            Assert.Equal(expected, ProposedAndPicked());
            // Five pick lists, one each for proposals 1, 2, 4, 5 and 6.
            Assert.Equal(5L, m_db.Rows("SELECT COUNT(*) FROM PMX_PLHE")[0][0]);
            // Reservations per proposal: order 2 is 5 + 3 = 8, order 4 is 2 + 5 = 7, and transfer
            // 6 is 2, the unexpired C. The truck reservations have no ProposalEntry and are not
            // counted here.
            Assert.Equal(new[] { new object[] { 2, 8.0 }, new object[] { 4, 7.0 }, new object[] { 6, 2.0 } }, m_db.Rows("SELECT BaseEntry, SUM(Quantity) FROM PMX_INLD WHERE ProposalEntry IS NOT NULL GROUP BY 1 ORDER BY 1"));

            // A second run must change nothing. The seven reservations are the two truck ones plus
            // one for each of the five proposal lines of orders 2 and 4 and transfer 6.
            TestDatabase.Run("PickListRobotHost", m_db.ConnectionString);

            Assert.Equal(expected, ProposedAndPicked());
            Assert.Equal(5L, m_db.Rows("SELECT COUNT(*) FROM PMX_PLHE")[0][0]);
            Assert.Equal(7L, m_db.Rows("SELECT COUNT(*) FROM PMX_INLD")[0][0]);
        }

        [Fact]
        public void TransfersAreProposedOnlyWhenServedAndToKlaFromLockedStockOnly()
        {
            Transfer(5, "TRUCK", "KLA", ("A", 4));
            Transfer(6, "TRUCK", "W2", ("A", 4));
            Transfer(8, "TRUCK", "KLA", ("B", 2));
            // Short of B: no proposal, although other transfers keep partial ones.
            Transfer(9, null, "W2", ("A", 1), ("B", 10));
            // Locks 2 of B for transfer 8 going to KLA. That leaves 3 free B, which is short of
            // transfer 9's 10.
            m_db.Insert("PMX_INLD", new { ItemCode = "B", ItemTransactionalInfoKey = 2, QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = 2, InvLockLevel = "L", BaseType = "1250000001", BaseEntry = 8, BaseLine = 0, CardCode = "KLA" });

            using (PmxDbConnection conn = m_db.Open())
            {
                // Runs only the proposal step, in this process, on a date one day after the
                // documents' due date.
                new PickListRobot(conn).CreateProposals(null, null, new DateTime(2026, 12, 2), true);
            }

            // Only transfers 6 and 8 get proposals: transfer 5 goes to KLA without locked stock,
            // and transfer 9 is short of B. The zero counts show that this step creates no
            // pick-list lines.
            Assert.Equal(new[] { new object[] { 6, "A", 4.0, 0L }, new object[] { 8, "B", 2.0, 0L } }, ProposedAndPicked());
        }
    }
}
