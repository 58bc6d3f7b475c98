/*
 * Exercises the truck reservation code of PickListRobot and PmxGeneralFenrobexProvider, and the
 * free stock query, against an installed database, then checks the lock rows left in PMX_INLD. The
 * constructor seeds the truck pick list type, the warehouse mapping, the two quality statuses and
 * four batches of item A. Each test adds orders, transfer requests or locks through the Order and
 * Lock helpers. Locks sums lock quantity per batch key for a filter, so most checks hold however
 * many rows a reservation is split into.
 */
using System;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Fenrobex.Generators.PickListRobot;
using Fensanix.Sbo.Logex.Fenrobex.Providers;
using Xunit;

namespace Fenrobex.Tests
{
    /// <summary>
    /// Stock reservations for truck orders and free stock on an installed stand-in
    /// database with item A in warehouse PW1 (SBO W1): batch 1 (3, best before 2027-01-10),
    /// batch 2 (20, 2027-02-01), batch 3 (50, expired) and batch 4 (50, of a status that can't be
    /// shipped).
    /// </summary>
    public sealed class TruckReservationTests : IDisposable
    {
        private readonly TestDatabase m_db;
        private readonly PmxDbConnection m_conn;

        public TruckReservationTests()
        {
            m_db = new TestDatabase(nameof(TruckReservationTests), install: true);
            m_conn = m_db.Open();
            // Only TRUCK has U_PMX_G_TRUCK = Y, and the tests treat orders whose U_PMX_PLTY is
            // TRUCK as truck orders.
            m_db.Insert("@PMX_PLTY", new { Code = "TRUCK", U_PMX_G_TRUCK = "Y" });
            m_db.Insert("OITM", new { ItemCode = "A" });
            m_db.Insert("PMX_OSWH", new { Code = "PW1", SboWhsCode = "W1" });
            m_db.Insert("PMX_QYST", new { Code = "OK", CanBeShipped = "Y" });
            m_db.Insert("PMX_QYST", new { Code = "BLOCK", CanBeShipped = "N" });
            // Each batch is a PMX_ITRI row keyed by InternalKey plus a PMX_INVT stock row pointing
            // back at it, so a key from 1 to 4 both names the batch and is the value Locks groups
            // by.
            foreach (var (key, quantity, bestBefore, status) in new[] { (1, 3, "2027-01-10", "OK"), (2, 20, "2027-02-01", "OK"), (3, 50, "2026-01-01", "OK"), (4, 50, "2028-01-01", "BLOCK") })
            {
                m_db.Insert("PMX_ITRI", new { InternalKey = key, ItemCode = "A", BatchNumber = "B" + key, BestBeforeDate = DateTime.Parse(bestBefore) });
                m_db.Insert("PMX_INVT", new { ItemCode = "A", ItemTransactionalInfoKey = key, QualityStatusCode = status, PmxWhsCode = "PW1", Quantity = quantity });
            }
        }

        public void Dispose()
        {
            m_conn.Dispose();
            m_db.Dispose();
        }

        private void Order(int docEntry, string cardCode, string type, double quantity)
        {
            m_db.Insert("ORDR", new { DocEntry = docEntry, CardCode = cardCode, CardName = "Name " + cardCode, DocDueDate = new DateTime(2026, 12, 20), U_PMX_PLTY = type });
            m_db.Insert("RDR1", new { DocEntry = docEntry, LineNum = 0, ItemCode = "A", Quantity = quantity, OpenQty = quantity, WhsCode = "W1" });
        }

        /// <summary>
        /// Writes a RESERVED lock of level L on a batch in PW1; a null docEntry also leaves
        /// BaseLine null, so the lock is tied only to the card code.
        /// </summary>
        private void Lock(string cardCode, int? docEntry, int batch, double quantity, string baseType = "17")
        {
            m_db.Insert("PMX_INLD", new { ItemCode = "A", ItemTransactionalInfoKey = batch, QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = quantity, InvLockLevel = "L",
                InvLockStatusCode = "RESERVED", BaseType = baseType, BaseEntry = docEntry, BaseLine = docEntry == null ? null : (int?)0, CardCode = cardCode });
        }

        private object[][] Locks(string where) => m_db.Rows("SELECT ItemTransactionalInfoKey, SUM(Quantity) FROM PMX_INLD WHERE " + where + " GROUP BY 1 ORDER BY 1");

        [Fact]
        public void TruckOrdersTakeCustomerLocksThenFreeShippableUnexpiredBatches()
        {
            // Orders 1, 2, 5 and 6 are truck orders. Order 4 is not, order 5's line is already
            // covered by its own lock of 2, and order 6 has no card code.
            Order(1, "C1", "TRUCK", 10);
            Lock("C1", null, 2, 4);
            Order(2, "C2", "TRUCK", 5);
            Lock("C2", null, 2, 8);
            Order(4, "C1", null, 5);
            Order(5, "C3", "TRUCK", 2);
            Lock("C3", 5, 2, 2);
            Order(6, null, "TRUCK", 1);

            // Before the run, batch 2's 20 carry locks of 4 (C1), 8 (C2) and 2 (order 5), so 6 are
            // free, and all 3 of batch 1 are free. Batch 3 is expired and batch 4 is not
            // shippable.
            new PickListRobot(m_conn).AllocateStockForTruckOrders(null, null, false);

            // Order 1: the customer's 4 of batch 2, then 3 of batch 1 and 3 more of batch 2.
            Assert.Equal(new[] { new object[] { 1, 3.0 }, new object[] { 2, 7.0 } }, Locks("BaseEntry = 1"));
            // Once order 1 has taken C1's 4, no lock of C1 without a base entry remains.
            Assert.Empty(Locks("CardCode = 'C1' AND BaseEntry IS NULL"));
            // The new lock on batch 1 carries RESERVED plus the card code and name of the order
            // header.
            Assert.Equal(new object[] { "RESERVED", "C1", "Name C1" }, m_db.Rows("SELECT InvLockStatusCode, CardCode, CardName FROM PMX_INLD WHERE BaseEntry = 1 AND ItemTransactionalInfoKey = 1")[0]);
            // Order 2: the customer's lock of 8 is split, 3 stay with the customer.
            Assert.Equal(new[] { new object[] { 2, 5.0 } }, Locks("BaseEntry = 2"));
            Assert.Equal(new[] { new object[] { 2, 3.0 } }, Locks("CardCode = 'C2' AND BaseEntry IS NULL"));
            // A non-truck order and an already covered line are left alone.
            Assert.Empty(Locks("BaseEntry = 4"));
            // Order 5 keeps its own 2 and gets nothing added. Order 6, checked below, takes 1 of
            // batch 2, the only batch still free once order 1 has used up batch 1.
            Assert.Equal(new[] { new object[] { 2, 2.0 } }, Locks("BaseEntry = 5"));
            Assert.Empty(Locks("ItemTransactionalInfoKey IN (3, 4)"));
            // A truck order with no card code is reserved too.
            Assert.Equal(new[] { new object[] { 2, 1.0 } }, Locks("BaseEntry = 6"));
        }

        [Fact]
        public void TruckTransferRequestsAreReservedFromTheirSourceWarehouse()
        {
            m_db.Insert("OWTQ", new { DocEntry = 3, DocDueDate = new DateTime(2026, 12, 20), U_PMX_PLTY = "TRUCK" });
            m_db.Insert("WTQ1", new { DocEntry = 3, LineNum = 0, ItemCode = "A", Quantity = 4, OpenQty = 4, FromWhsCod = "W1", WhsCode = "KLA" });

            // With the last argument true, the transfer request is reserved from FromWhsCod W1
            // (PW1), with destination KLA written as the lock's card code. As with orders, batch
            // 1's 3 go first and batch 2 supplies the last 1.
            new PickListRobot(m_conn).AllocateStockForTruckOrders(null, null, true);

            Assert.Equal(new[] { new object[] { 1, 3.0 }, new object[] { 2, 1.0 } }, Locks("BaseEntry = 3 AND BaseType = '1250000001' AND CardCode = 'KLA'"));
        }

        [Fact]
        public void FreeStockIgnoresTheLinesOwnLocksAndAddsTheCustomersShelfLife()
        {
            Lock("C1", 1, 2, 15);
            Lock("C2", 2, 2, 1);
            // C1 needs 30 days of shelf life on item A; GetShelfLifesInDictionary loads it for the
            // first GetFreeStock call.
            m_db.Insert("PMX_ICSL", new { CardCode = "C1", ItemCode = "A", ShelfLife = 30 });
            var shelfLifes = new PmxItemAllConnectionsProvider(m_conn).GetShelfLifesInDictionary(new[] { "A" }, "C1");
            var provider = new PmxGeneralFenrobexProvider(m_conn);

            // Due 2026-12-20 plus 30 days: batch 1 has expired; order 2's lock still counts.
            using (var stock = provider.GetFreeStock(new[] { "OK" }, "PW1", "A", "C1", new DateTime(2026, 12, 20), null, null, true, shelfLifes, FreeStockOrderBy.BatchNumber, 1, 0, "17", null))
            {
                Assert.False(stock.EoF);
                Assert.Equal(((int?)2, 19.0), (stock.ItemTransactionalInfoKey, stock.Quantity));
                stock.MoveNext();
                Assert.True(stock.EoF);
            }
            // Without ignoring a line, and with expired stock, batch 2 has 4 free.
            using (var stock = provider.GetFreeStock(new[] { "OK" }, "PW1", "A", "C1", new DateTime(2026, 12, 20), null, null, false, new PmxDictionary<string, int?>(), FreeStockOrderBy.BatchNumber, null, null, null, null))
            {
                // This call passes false, no line and no shelf lives, so batch 2 shows 20 − 15 − 1
                // = 4 and expired batch 3 appears with its 50; batch 4 stays out because of its
                // status.
                var rows = new System.Collections.Generic.List<(int?, double)>();
                for (; !stock.EoF; stock.MoveNext())
                {
                    rows.Add((stock.ItemTransactionalInfoKey, stock.Quantity));
                }
                Assert.Equal(new (int?, double)[] { (1, 3.0), (2, 4.0), (3, 50.0) }, rows);
            }
        }

        [Fact]
        public void AllocateStockToOrderForTruckReservesEveryOpenLineAndGrowsItsLocks()
        {
            Order(1, "C1", null, 10);
            m_db.Insert("RDR1", new { DocEntry = 1, LineNum = 1, ItemCode = "A", Quantity = 2, OpenQty = 2, WhsCode = "W1" });
            // Reads single lock rows rather than sums, so the later check also shows whether a run
            // grew existing rows or added new ones.
            string baseLocks = "SELECT BaseLine, ItemTransactionalInfoKey, Quantity, InvLockLevel, InvLockStatusCode, CardCode FROM PMX_INLD WHERE BaseEntry = 1 ORDER BY 1, 2";

            new PmxGeneralFenrobexProvider(m_conn).AllocateStockToOrderForTruck(1, false);

            // Line 0: batch 1 is too small, so batch 2 gives the rest; line 1 finds batch 1 taken.
            Assert.Equal(new[] { new object[] { 0, 1, 3.0, "L", "RESERVED", "C1" }, new object[] { 0, 2, 7.0, "L", "RESERVED", "C1" }, new object[] { 1, 2, 2.0, "L", "RESERVED", "C1" } }, m_db.Rows(baseLocks));

            // Batch 1 gets 1 more and line 0 wants 2 more: its lock on batch 1 grows to the
            // batch's stock of 4, as the line's own lock counts as taken, and batch 2 gives the rest.
            m_db.Insert("PMX_INVT", new { ItemCode = "A", ItemTransactionalInfoKey = 1, QualityStatusCode = "OK", PmxWhsCode = "PW1", Quantity = 1 });
            // Rows runs the UPDATE; the empty array it returns is dropped.
            m_db.Rows("UPDATE RDR1 SET Quantity = 12, OpenQty = 12 WHERE DocEntry = 1 AND LineNum = 0");
            new PmxGeneralFenrobexProvider(m_conn).AllocateStockToOrderForTruck(1, false);

            Assert.Equal(new[] { new object[] { 0, 1, 4.0, "L", "RESERVED", "C1" }, new object[] { 0, 2, 8.0, "L", "RESERVED", "C1" }, new object[] { 1, 2, 2.0, "L", "RESERVED", "C1" } }, m_db.Rows(baseLocks));
        }

        [Fact]
        public void AllocateStockForWhsTruckOrdersReservesTruckTransfersShortOfLocks()
        {
            // Request 3 is a truck request with no lock yet; request 4 has no pick list type.
            m_db.Insert("OWTQ", new { DocEntry = 3, DocDueDate = new DateTime(2026, 12, 20), U_PMX_PLTY = "TRUCK" });
            m_db.Insert("WTQ1", new { DocEntry = 3, LineNum = 0, ItemCode = "A", Quantity = 4, OpenQty = 4, FromWhsCod = "W1", WhsCode = "KLA" });
            m_db.Insert("OWTQ", new { DocEntry = 4, DocDueDate = new DateTime(2026, 12, 20) });
            m_db.Insert("WTQ1", new { DocEntry = 4, LineNum = 0, ItemCode = "A", Quantity = 2, OpenQty = 2, FromWhsCod = "W1", WhsCode = "KLA" });

            // Batch 1's 3 and then 1 of batch 2 cover request 3's 4, with KLA as the card code;
            // request 4 gets no lock.
            new PickListRobot(m_conn).AllocateStockForWhsTruckOrders(null, null);

            Assert.Equal(new[] { new object[] { 1, 3.0 }, new object[] { 2, 1.0 } }, Locks("BaseEntry = 3 AND BaseType = '1250000001' AND CardCode = 'KLA'"));
            Assert.Empty(Locks("BaseEntry = 4"));
        }
    }
}
