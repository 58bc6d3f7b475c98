// Stand-in for the warehouse framework's pick list proposals and pick lists, working on the
// stand-in company database (stubs/schema.sql).
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.SearchParams;
using Fensanix.Sbo.Logex.Data.ViewObjects;

namespace Fensanix.Sbo.Logex.Data.Providers
{
    public class PmxPickListProposalProvider : SboProvider
    {
        // Open lines of one document in one framework warehouse: {0} header, {1} lines, {2} card
        // code, {3} card name, {4} the lines' source warehouse.
        private const string OpenLinesQuery = "SELECT L.LineNum, L.ObjType, L.ItemCode, L.OpenQty * L.NumPerMsr AS OpenQty, {2} AS CardCode, {3} AS CardName, H.DocDueDate, "
            + "IFNULL((SELECT SUM(P.OpenQty) FROM PMX_PLPL P WHERE P.BaseType = L.ObjType AND P.BaseEntry = L.DocEntry AND P.BaseLine = L.LineNum AND P.LineStatus = 'O'), 0) AS Proposed, "
            + "IFNULL((SELECT D.LockedQuantity FROM PMX_DOLL D WHERE D.DocEntry = L.DocEntry AND D.LineNum = L.LineNum AND D.ObjType = L.ObjType), 0) AS Locked "
            + "FROM {1} L JOIN {0} H ON H.DocEntry = L.DocEntry JOIN PMX_OSWH W ON W.SboWhsCode = L.{4} "
            + "WHERE L.DocEntry = @p0 AND L.LineStatus = 'O' AND L.ItemCode IS NOT NULL AND W.Code = @p1 ORDER BY L.LineNum";

        public PmxPickListProposalProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        public Collection<int> GeneratePickListProposalsForSalesOrders(Collection<DocumentRef> docRefs, string pmxWhsCode)
        {
            return Generate(docRefs, pmxWhsCode, string.Format(OpenLinesQuery, "ORDR", "RDR1", "H.CardCode", "H.CardName", "WhsCode"));
        }

        /// <summary>
        /// Proposals for transfer requests; their card code is the destination warehouse.
        /// </summary>
        public Collection<int> GeneratePickListProposalsForWarehouseTransferRequests(Collection<DocumentRef> docRefs, string pmxWhsCode)
        {
            return Generate(docRefs, pmxWhsCode, string.Format(OpenLinesQuery, "OWTQ", "WTQ1", "L.WhsCode", "(SELECT WhsName FROM OWHS WHERE WhsCode = L.WhsCode)", "FromWhsCod"));
        }

        /// <summary>
        /// One proposal per document: each open line for its quantity not yet on an open proposal,
        /// as far as its locks and free stock cover it. What it takes from free stock it locks on
        /// the document line.
        /// </summary>
        private Collection<int> Generate(Collection<DocumentRef> docRefs, string pmxWhsCode, string openLinesQuery)
        {
            var created = new Collection<int>();
            var inventory = new PmxInventoryProvider(Connection);
            ReadOnlyCollection<string> statuses = new PmxQualityStatusProvider(Connection).GetQualityStatusesCanBeShippedAsCollection();
            var items = new PmxItemAllConnectionsProvider(Connection);
            foreach (DocumentRef docRef in docRefs)
            {
                DataTable lines = Connection.Query(openLinesQuery, docRef.DocEntry, pmxWhsCode);
                if (lines.Rows.Count == 0)
                {
                    continue;
                }
                Connection.Execute("INSERT INTO PMX_PLPH (CardCode, CardName, PmxWhsCode) VALUES (@p0, @p1, @p2)", lines.Rows[0]["CardCode"], lines.Rows[0]["CardName"], pmxWhsCode);
                int proposalEntry = (int)Connection.LastInsertId();
                int proposalLine = 0;
                foreach (DataRow line in lines.Rows)
                {
                    string itemCode = line.Field<string>("ItemCode");
                    double proposed = Convert.ToDouble(line["Proposed"]);
                    double need = Convert.ToDouble(line["OpenQty"]) - proposed;
                    double quantity = Math.Max(0, Math.Min(need, Convert.ToDouble(line["Locked"]) - proposed));
                    var parameters = new GetFreeStockParams
                    {
                        ItemCode = itemCode,
                        PmxWarehouseCode = pmxWhsCode,
                        QualityStatusCodes = statuses,
                        DateToGetExpiredStock = line.Field<DateTime?>("DocDueDate") ?? DateTime.Today,
                        AddShelfLifeToDateToGetExpiredStock = true,
                        ListOfShelfLifes = items.GetShelfLifesInDictionary(new[] { itemCode }, line.Field<string>("CardCode")),
                        OrderBy = FreeStockOrderBy.BatchNumber,
                    };
                    using (var freeStock = inventory.GetFreeStock<PmxGetFreeStockBatchNumberBestBeforeDateView>(parameters))
                    {
                        for (; quantity < need && !freeStock.EoF; freeStock.MoveNext())
                        {
                            double take = Math.Min(need - quantity, freeStock.Quantity);
                            Connection.Execute("INSERT INTO PMX_INLD (ItemCode, ItemTransactionalInfoKey, QualityStatusCode, PmxWhsCode, Quantity, InvLockLevel, InvLockStatusCode, BaseType, BaseEntry, BaseLine, CardCode, CardName, ProposalEntry) "
                                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 'RESERVED', @p6, @p7, @p8, @p9, @p10, @p11)",
                                itemCode, freeStock.ItemTransactionalInfoKey, freeStock.QualityStatusCode, pmxWhsCode, take, ((char)PmxInventoryLockingLevel.DOCUMENT_LINE).ToString(),
                                line["ObjType"], docRef.DocEntry, line["LineNum"], line["CardCode"], line["CardName"], proposalEntry);
                            quantity += take;
                        }
                    }
                    if (quantity > 0)
                    {
                        Connection.Execute("INSERT INTO PMX_PLPL (DocEntry, LineNum, BaseType, BaseEntry, BaseLine, ItemCode, Quantity, OpenQty) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p6)",
                            proposalEntry, proposalLine++, line["ObjType"], docRef.DocEntry, line["LineNum"], itemCode, quantity);
                    }
                }
                if (proposalLine == 0)
                {
                    Connection.Execute("DELETE FROM PMX_PLPH WHERE DocEntry = @p0", proposalEntry);
                    continue;
                }
                created.Add(proposalEntry);
            }
            return created;
        }

        /// <summary>
        /// The proposal with that entry, or null.
        /// </summary>
        public PmxPickListProposal GetBO(int docEntry)
        {
            DataRow row = Connection.Query("SELECT DocEntry, CardCode FROM PMX_PLPH WHERE DocEntry = @p0", docEntry).AsEnumerable().FirstOrDefault();
            return row == null ? null : new PmxPickListProposal { DocEntry = docEntry, CardCode = row.Field<string>("CardCode") };
        }

        /// <summary>
        /// Removes the proposal and the locks it took; the reservations it found stay.
        /// </summary>
        public void DeleteBO(PmxPickListProposal proposal)
        {
            Connection.Execute("DELETE FROM PMX_INLD WHERE ProposalEntry = @p0", proposal.DocEntry);
            Connection.Execute("DELETE FROM PMX_PLPL WHERE DocEntry = @p0", proposal.DocEntry);
            Connection.Execute("DELETE FROM PMX_PLPH WHERE DocEntry = @p0", proposal.DocEntry);
        }
    }

    public class PmxPickListProvider : SboProvider
    {
        public PmxPickListProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }

        /// <summary>
        /// One pick list with an open line for every open line of the proposals.
        /// </summary>
        public void GeneratePickListWave(Collection<int> proposalEntries)
        {
            string entries = string.Join(",", proposalEntries);
            Connection.Execute("INSERT INTO PMX_PLHE (PmxWhsCode) SELECT MIN(PmxWhsCode) FROM PMX_PLPH WHERE FIND_IN_SET(DocEntry, @p0)", entries);
            Connection.Execute("INSERT INTO PMX_PLLI (DocEntry, LineNum, BaseType, BaseEntry, BaseLine, ItemCode, Quantity, OpenQty) "
                + "SELECT @p0, ROW_NUMBER() OVER (ORDER BY DocEntry, LineNum) - 1, 'PMX_PLPH', DocEntry, LineNum, ItemCode, OpenQty, OpenQty FROM PMX_PLPL "
                + "WHERE FIND_IN_SET(DocEntry, @p1) AND LineStatus = 'O'", Connection.LastInsertId(), entries);
        }

        /// <summary>
        /// Blocks the export interface while pick lists are made: each Inc counts one block, which
        /// ends when its result is disposed.
        /// </summary>
        public static class BlockExportInterface
        {
            private static int s_blocks;

            public static IDisposable Inc()
            {
                Interlocked.Increment(ref s_blocks);
                return new Block();
            }

            private sealed class Block : IDisposable
            {
                public void Dispose()
                {
                    Interlocked.Decrement(ref s_blocks);
                }
            }
        }
    }
}
