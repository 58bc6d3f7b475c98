/*
 * Locks stock for truck order lines, turns open sales order and warehouse transfer request lines
 * into pick list proposals, and builds pick lists from proposals that no pick list links to yet.
 * PerformPickListRobot drives these as five steps in a fixed order: allocation for sales orders,
 * then for transfers, then proposals for each kind, then pick lists. Every step reads an
 * open-lines query through the inherited Connection and writes business objects through providers
 * built on that same connection. Each unit of write work runs in its own TransactionScope, and the
 * connection is enlisted into the ambient transaction before anything is written. A failing step
 * is logged, and the robot moves on to the next step.
 */
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.Generators.PickListRobot;
using Fensanix.Sbo.Logex.Fenrobex.Providers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Transactions;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Utilities;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data.ViewObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.Fenrobex.Generators.PickListRobot
{
    /// <summary>
    /// Every method reads and writes through the inherited Connection, so it must be set before any
    /// call, either by the second constructor or afterwards. The parameterless constructor sets
    /// nothing itself.
    /// </summary>
    public class PickListRobot : Fensanix.Foundation.Data.Sbo.Providers.SboProvider, IPickListRobot
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection. Every step and failure in
        /// this class is reported through it.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static class IDs
        {
            /// <summary>
            /// A six-character code, which stays within the eight-character limit noted beside it.
            /// </summary>
            public const string ExtCode = "G_PLRB"; //max 8 chars...
        }

        public static class Definitions
        {
            /// <summary>
            /// Destination warehouse code with stricter rules in CreateProposals. Truck lines going
            /// there must be fully covered by existing locks. After proposals are generated for
            /// transfers going there, proposals for documents left only partially proposed are
            /// deleted.
            /// </summary>
            public const string KLA_WHS = "KLA";
        }


        public PickListRobot()
        {

        }

        public PickListRobot(PmxDbConnection conn)
        {
            // Keeps the given connection for all later queries, providers and transaction
            // enlistments.
            Connection = conn;
        }

        /// <summary>
        /// pmxWarehouseCode and parameters are not read here, and only cardCode narrows the
        /// queries. The proposal steps pass a due date of one day from now to their open-line
        /// queries, while the allocation steps pass null. Proposal steps run after allocation, and
        /// pick list creation runs after both, so each step sees what the earlier ones committed.
        /// </summary>
        public void PerformPickListRobot(string pmxWarehouseCode, string cardCode, PmxDictionary<string, Foundation.Data.Sbo.BusinessObjects.PmxParameterValue> parameters)
        {
            s_log.Info("* PerformPickListRobot");

            // Each step has its own try/catch, so an exception is logged with an empty message and
            // the remaining steps still run. Work that a failed step already committed in its
            // per-line transactions is kept.
            try
            {
                s_log.Info("* Allocate stock for sales orders that are truck orders");
                AllocateStockForTruckOrders(cardCode, null, false);
            }
            catch (Exception ex)
            {
                s_log.Error("", ex);
            }

            try
            {
                s_log.Info("* Allocate stock for whs transfer that are truck orders");
                AllocateStockForTruckOrders(cardCode, null, true);
            }
            catch (Exception ex)
            {
                s_log.Error("", ex);
            }

            try
            {
                s_log.Info("* Create proposals for sales orders (not WS Transfers)");
                CreateProposals(cardCode, null, DateTime.Now.AddDays(+1), false);
            }
            catch (Exception ex)
            {
                s_log.Error("", ex);
            }

            try
            {
                s_log.Info("* Create proposals for sales orders (WS Transfers)");
                CreateProposals(cardCode, null, DateTime.Now.AddDays(+1), true);
            }
            catch (Exception ex)
            {
                s_log.Error("", ex);
            }

            // Holds the disposable returned by BlockExportInterface.Inc() for the whole pick list
            // step and disposes it when the block ends. The catch inside keeps an exception from
            // leaving the block, so the block is still closed normally.
            using (Data.Providers.PmxPickListProvider.BlockExportInterface.Inc())
            {
                try
                {
                    s_log.Info("* CreatePickListsFromProposals");
                    CreatePickListsFromProposals(cardCode);
                }
                catch (Exception ex)
                {
                    s_log.Error("", ex);
                }
            }

            s_log.Info("* PerformPickListRobot - Done.");
        }

        /// <summary>
        /// Makes two passes over one open-lines recordset. The first pass collects, per customer,
        /// the items ordered and the customer-level locked quantity per customer, object type, item
        /// and warehouse. The second pass handles only truck lines. It first rebinds existing
        /// customer-level locks to the line, then reserves free stock batch by batch until the
        /// line's open quantity, minus what the document already holds, is covered.
        /// isForWhsTransfer selects the transfer request query instead of the sales order query.
        /// </summary>
        public void AllocateStockForTruckOrders(string cardCode, DateTime? dueDate, bool isForWhsTransfer)
        {
            PmxGeneralFenrobexProvider fenrobexGeneralProvider = new PmxGeneralFenrobexProvider(Connection);

            string getOpenLines = null;
            if (isForWhsTransfer == false)
            {
                // The last argument is true here, while CreateProposals passes null. Both queries
                // must return the columns read below, such as DocEntry, LineNum, IsTruckOrder and
                // the locked and open quantities.
                getOpenLines = SboCommands.GetOpenSalesOrderLines(cardCode, null, dueDate, Connection.DbTool, true);
            }
            else
            {
                getOpenLines = SboCommands.GetOpenWhsTransferOrderLines(cardCode, null, dueDate, Connection.DbTool, true);
            }

            using (ISboRecordset openSOIT = SboRecordsetHelper.RunQuery(s_log, getOpenLines, Connection))
            {
                // With no open lines there is nothing to allocate, so the method returns before
                // building any caches.
                if (openSOIT.EoF)
                    return;

                // Item codes per customer key, with no duplicates. This list lets shelf lives be
                // loaded once per customer for all of that customer's items, not once per line.
                PmxDictionary<string, List<string>> dictOfItemForCustomer = new PmxDictionary<string, List<string>>();
                // Shelf lives per customer key, filled on first use in the second pass and reused
                // for every later truck line of the same customer.
                PmxDictionary<string, PmxDictionary<string, int?>> dictShelfLifesPerCustomerCached = new PmxDictionary<string, PmxDictionary<string, int?>>();
                // Customer-level locked quantity still free to rebind, keyed by
                // customer|objType|item|warehouse. Only the first row's value for a key is stored.
                // The second pass lowers it as locks are moved onto specific lines.
                PmxDictionary<string, double> dictLockedQuantityCardCode = new PmxDictionary<string, double>();
                while (openSOIT.EoF == false)
                {
                    string cardCodeVar = openSOIT.GetTypedValue<string>("CardCode");
                    if (string.IsNullOrEmpty(cardCodeVar))
                    {
                        // Lines without a customer are grouped under this placeholder, so they
                        // share one set of dictionary entries.
                        cardCodeVar = "NO_CARD_CODE";
                    }
                    string itemCodeVar = openSOIT.GetTypedValue<string>("ItemCode");
                    double lockedQuantityCardCode = openSOIT.GetTypedValue<double>("LockedQuantityCardCode");
                    string objType = openSOIT.GetTypedValue<string>("ObjType");
                    string pmxWhsCode = openSOIT.GetTypedValue<string>("PmxWhsCode");

                    if (dictOfItemForCustomer.ContainsKey(cardCodeVar) == false)
                    {
                        dictOfItemForCustomer.Add(cardCodeVar, new List<string>());
                    }

                    if (dictOfItemForCustomer[cardCodeVar].Contains(itemCodeVar) == false)
                    {
                        dictOfItemForCustomer[cardCodeVar].Add(itemCodeVar);
                    }

                    string customerLockKey = string.Format("{0}|{1}|{2}|{3}", cardCodeVar, objType, itemCodeVar, pmxWhsCode);
                    if (dictLockedQuantityCardCode.ContainsKey(customerLockKey) == false)
                    {
                        dictLockedQuantityCardCode.Add(customerLockKey, lockedQuantityCardCode);
                    }

                    openSOIT.MoveNext();
                }
                // Rewinds the same recordset for the second pass. This requires a recordset that
                // can move back to its first row.
                openSOIT.MoveFirst();

                PmxItemAllConnectionsProvider itemProvider = new PmxItemAllConnectionsProvider(Connection);
                // Only stock in these quality statuses is offered by GetFreeStock below.
                ReadOnlyCollection<string> statusCodes = new PmxQualityStatusProvider(Connection).GetQualityStatusesCanBeShippedAsCollection();

                while (openSOIT.EoF == false)
                {
                    //Logic to load items for Customer with Truck...
                    if (openSOIT.GetTypedValue<string>("IsTruckOrder") == "Y")
                    {
                        Int32 docEntry = openSOIT.GetTypedValue<Int32>("DocEntry");
                        Int32 lineNum = openSOIT.GetTypedValue<Int32>("LineNum");
                        double lockedDocument = openSOIT.GetTypedValue<double>("LockedQuantityDocument");
                        string pmxWhsCode = openSOIT.GetTypedValue<string>("PmxWhsCode");
                        string cardCodeActivity = openSOIT.GetTypedValue<string>("CardCode");
                        // The dictionaries use the first pass's placeholder for lines with no card code.
                        string cardCodeKey = string.IsNullOrEmpty(cardCodeActivity) ? "NO_CARD_CODE" : cardCodeActivity;
                        string cardNameActivity = openSOIT.GetTypedValue<string>("CardName");
                        string itemCodeActivity = openSOIT.GetTypedValue<string>("ItemCode");
                        DateTime docDueDate = openSOIT.GetTypedValue<DateTime>("DocDueDate");
                        string objType = openSOIT.GetTypedValue<string>("ObjType");
                        double quantity = openSOIT.GetTypedValue<double>("OpenQuantityForProposal");

                        // For example, 10 open with 4 already locked on the document leaves 6 to
                        // lock. Lines already fully covered have a result of zero or less.
                        double quantityToLock = quantity - lockedDocument;
                        // Leave if nothing to lock
                        if (quantityToLock <= 0)
                        {
                            // The row must be advanced before continue, or the loop would read the
                            // same row again without end.
                            openSOIT.MoveNext();
                            continue;
                        }

                        // One transaction per line. If this line throws, its changes are not
                        // completed and the exception leaves the method, so later lines are not
                        // handled in that call. Lines completed earlier stay committed.
                        using (TransactionScope ts = PmxDbConnection.GetNewTransactionScope())
                        {
                            // Enlists the connection so that provider writes for this line join
                            // the scope's transaction.
                            Connection.EnlistTransaction(Transaction.Current);
                            PmxInventoryLockingDetailProvider lockingDetailProvider = new PmxInventoryLockingDetailProvider(this.Connection);

                            // Same key layout as the first pass, using the placeholder for lines
                            // without a customer, so the lookup below finds the first pass's
                            // entry.
                            string customerLockKey = string.Format("{0}|{1}|{2}|{3}", cardCodeKey, objType, itemCodeActivity, pmxWhsCode);

                            //First lookup if we have truck orders which are not fulfilled..
                            //Look for orders that have truck and have the same customer and item.
                            //and still some locks to match out (since same customer will be on the same truck
                            if (dictLockedQuantityCardCode[customerLockKey] > 0)
                            {
                                using CollectionWithDispose<PmxInventoryLockingDetail> icDetails = lockingDetailProvider.GetInventoryLockingDetailsByCustomerOrOrder(itemCodeActivity, cardCodeActivity, objType, null, null, true);
                                //First take what we have for same order, for order items that were not able to get..
                                if (icDetails != null && icDetails.Count > 0)
                                {
                                    for (int iLoop = 0; iLoop < icDetails.Count; iLoop++)
                                    {
                                        PmxInventoryLockingDetail oldLockingDetail = icDetails[iLoop];

                                        // Locks in other warehouses cannot serve this line.
                                        if (oldLockingDetail.PmxWhsCode != pmxWhsCode)
                                            continue;

                                        // A lock no larger than the need is rebound whole to this
                                        // line. For example, a lock of 4 against a need of 6 is
                                        // moved, and 2 is still needed.
                                        if (oldLockingDetail.Quantity <= quantityToLock)
                                        {
                                            oldLockingDetail.BaseEntry = docEntry;
                                            oldLockingDetail.BaseLine = lineNum;
                                            oldLockingDetail.BaseType = objType;
                                            lockingDetailProvider.UpdateBO(oldLockingDetail);
                                            dictLockedQuantityCardCode[customerLockKey] -= oldLockingDetail.Quantity;
                                            quantityToLock -= oldLockingDetail.Quantity;
                                        }
                                        else
                                        {
                                            // A larger lock is split. For example, a lock of 5
                                            // against a need of 2 keeps 3 on the old record, and a
                                            // copy of 2 is bound to this line.
                                            oldLockingDetail.Quantity = oldLockingDetail.Quantity - quantityToLock;

                                            // The deep copy carries over the old detail's other
                                            // fields, such as item, batch key and status. Only the
                                            // base reference and quantity are changed after
                                            // copying.
                                            PmxInventoryLockingDetail newLockingDetail = RuntimeHelper.DeepCopy(oldLockingDetail);
                                            newLockingDetail.BaseEntry = docEntry;
                                            newLockingDetail.BaseLine = lineNum;
                                            newLockingDetail.BaseType = objType;
                                            newLockingDetail.Quantity = quantityToLock;
                                            lockingDetailProvider.UpdateBO(oldLockingDetail);
                                            lockingDetailProvider.AddBO(newLockingDetail);
                                            dictLockedQuantityCardCode[customerLockKey] -= quantityToLock;
                                            quantityToLock = 0;
                                        }

                                        // Stops scanning locks as soon as the line is fully
                                        // covered.
                                        if (quantityToLock <= 0)
                                            break;
                                    }
                                }
                            }

                            // Whatever the rebinding could not cover is now taken from free stock.
                            if (quantityToLock > 0)
                            {
                                // Loads shelf lives for every item the first pass recorded for
                                // this customer, then caches them for later lines of the same
                                // customer.
                                if (dictShelfLifesPerCustomerCached.ContainsKey(cardCodeKey) == false)
                                {
                                    dictShelfLifesPerCustomerCached.Add(cardCodeKey, itemProvider.GetShelfLifesInDictionary(dictOfItemForCustomer[cardCodeKey], cardCodeActivity));
                                }
                                // Free stock in the line's warehouse for this item, judged against
                                // the customer's shelf lives and the document due date, and
                                // ordered by batch number. Earlier batches in that order are
                                // consumed first.
                                PmxGetFreeStockBatchNumberBestBeforeDateView batchesResult = fenrobexGeneralProvider.GetFreeStock(statusCodes, pmxWhsCode, itemCodeActivity, cardCodeActivity, docDueDate, null, null, true, dictShelfLifesPerCustomerCached[cardCodeKey], FreeStockOrderBy.BatchNumber, null, null, null, null);

                                try
                                {
                                    while (!batchesResult.EoF)
                                    {
                                        // Stops reading batches once nothing is left to lock.
                                        if (quantityToLock <= 0)
                                            break;

                                        // Rows with no positive quantity are skipped but still
                                        // advanced.
                                        if (batchesResult.Quantity > 0)
                                        {
                                            CollectionWithDispose<PmxInventoryLockingDetail> pmxInvLockDetailsUnfiltered = null;
                                            PmxInventoryLockingDetail pmxInvLockDetail = null;
                                            try
                                            {
                                                //Creating lock for specific order ONLY if we have allocated them...
                                                pmxInvLockDetailsUnfiltered = lockingDetailProvider.GetInventoryLockingDetailsByProductAndBase(batchesResult.ItemCode, batchesResult.ItemTransactionalInfoKey, null, batchesResult.QualityStatusCode, null, PmxInventoryLockingLevel.DOCUMENT_LINE, objType, docEntry, lineNum, pmxWhsCode, true);

                                                bool isNew = false;
                                                if (pmxInvLockDetailsUnfiltered != null && pmxInvLockDetailsUnfiltered.Count > 0)
                                                {
                                                    pmxInvLockDetail = pmxInvLockDetailsUnfiltered[0]; //take old locking detail, because we found one with same order
                                                }
                                                if (pmxInvLockDetail == null)
                                                {
                                                    // A new lock is reserved at document-line level and
                                                    // is tied to this line, customer, batch and status.
                                                    pmxInvLockDetail = lockingDetailProvider.GetNewBO();
                                                    isNew = true;
                                                    pmxInvLockDetail.BaseEntry = docEntry;
                                                    pmxInvLockDetail.BaseLine = lineNum;
                                                    pmxInvLockDetail.BaseType = objType;
                                                    pmxInvLockDetail.InventoryLockingLevel = PmxInventoryLockingLevel.DOCUMENT_LINE;
                                                    pmxInvLockDetail.InventoryLockStatusCode = "RESERVED";
                                                    pmxInvLockDetail.ItemCode = itemCodeActivity;
                                                    pmxInvLockDetail.ItemTransactionalInfoKey = batchesResult.ItemTransactionalInfoKey;
                                                    pmxInvLockDetail.PmxWhsCode = pmxWhsCode;
                                                    pmxInvLockDetail.QualityStatusCode = batchesResult.QualityStatusCode;

                                                    pmxInvLockDetail.CardCode = cardCodeActivity;
                                                    pmxInvLockDetail.CardName = cardNameActivity;
                                                }

                                                // For example, with 6 needed and 4 in the batch, 4
                                                // is locked and 2 remains for the next batch.
                                                double freeQuantityToLock = Math.Min(quantityToLock, batchesResult.Quantity);
                                                pmxInvLockDetail.Quantity += freeQuantityToLock;

                                                if (isNew)
                                                    lockingDetailProvider.AddBO(pmxInvLockDetail);
                                                else
                                                    lockingDetailProvider.UpdateBO(pmxInvLockDetail);

                                                quantityToLock -= freeQuantityToLock;
                                            }
                                            finally
                                            {
                                                // Disposes the detail and the lookup collection
                                                // after each batch, whether or not the write
                                                // succeeded.
                                                if (pmxInvLockDetail != null)
                                                    pmxInvLockDetail.Dispose();
                                                if (pmxInvLockDetailsUnfiltered != null)
                                                    pmxInvLockDetailsUnfiltered.Dispose();
                                            }
                                        }

                                        batchesResult.MoveNext();
                                    }
                                }
                                finally
                                {
                                    if (batchesResult != null)
                                        batchesResult.Dispose();
                                }
                            }

                            // Commits this line's rebinds and reservations together.
                            ts.Complete();
                        }
                    }

                    openSOIT.MoveNext();
                }
            }

            Console.WriteLine();
        }

        /// <summary>
        /// Treats each document as all or nothing. Every line's demand is first booked tentatively
        /// in the TryCan dictionaries. When the next document starts, the tentative bookings are
        /// moved into the committed totals only if every checked line could be served. Otherwise
        /// they are thrown away, so later documents see the stock as unused. Committed documents
        /// are then grouped by source and destination warehouse, and proposals are generated one
        /// document per transaction.
        /// </summary>
        public void CreateProposals(string cardCode, int? docEntryForCreation, DateTime? dueDate, bool isForWhsTransfer)
        {
            //for whs transfers, the 'cardCode' is the 'to whs'
            Collection<Foundation.Data.Sbo.DataObjects.DocumentRef> createdProposalsRefs = new Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>();

            // Free stock per item and warehouse pair. It starts from the first row's FreeQuantity
            // and is reduced each time a document is committed.
            Dictionary<KeyValuePair<string, string>, double> dictItemCodeAndPmxWhsCodeFreeStock = new Dictionary<KeyValuePair<string, string>, double>();
            // Committed documents, keyed by "sourceWhs|destinationWhs".
            Dictionary<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>> proposalsToCreate = new Dictionary<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>>();
            // Customer-level locked quantity still unused, per customer and item. It starts from
            // the first row's value and is reduced as documents are committed.
            Dictionary<string, Dictionary<string, double>> dictCustomerLockedQuantity = new Dictionary<string, Dictionary<string, double>>();

            // The TryCan dictionaries hold only the current document's tentative bookings. They
            // are cleared at every document boundary.
            Dictionary<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>> proposalsToBeCreatedTryCan = new Dictionary<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>>();
            Dictionary<KeyValuePair<string, string>, double> dictItemCodeAndPmxWhsCodeFreeStockTryCan = new Dictionary<KeyValuePair<string, string>, double>();
            Dictionary<string, Dictionary<string, double>> dictCustomerLockedQuantityTryCan = new Dictionary<string, Dictionary<string, double>>();

            PmxPickListProposalProvider pickListProposalProvider = new PmxPickListProposalProvider(Connection);
            PmxItemAllConnectionsProvider itemProvider = new PmxItemAllConnectionsProvider(Connection);

            string getOpenLines = null;
            if (isForWhsTransfer == false)
            {
                // docEntryForCreation narrows the query to one document when given. Null handles
                // every open document for the customer and due date.
                getOpenLines = SboCommands.GetOpenSalesOrderLines(cardCode, docEntryForCreation, dueDate, Connection.DbTool, null);
            }
            else
            {
                getOpenLines = SboCommands.GetOpenWhsTransferOrderLines(cardCode, docEntryForCreation, dueDate, Connection.DbTool, null);
            }

            s_log.InfoFormat("Query for creating proposals: \r\n {0}", getOpenLines);

            // -1 means no row has been read yet. Lines of one document must arrive next to each
            // other, because a boundary is found only by comparing each row's DocEntry with the
            // previous row's.
            Int32 prevDocEntry = -1;
            bool documentCanBeServed = true;
            using (ISboRecordset openSOIT = SboRecordsetHelper.RunQuery(s_log, getOpenLines, Connection))
            {
                while (openSOIT.EoF == false)
                {
                    Int32 docEntry = openSOIT.GetTypedValue<Int32>("DocEntry");
                    string itemCodeActivity = openSOIT.GetTypedValue<string>("ItemCode");
                    string cardCodeActivity = openSOIT.GetTypedValue<string>("CardCode");
                    double freeQuantity = openSOIT.GetTypedValue<double>("FreeQuantity");
                    double lockedQuantityCardCode = openSOIT.GetTypedValue<double>("LockedQuantityCardCode");
                    string pmxWhsCode = openSOIT.GetTypedValue<string>("PmxWhsCode");

                    KeyValuePair<string, string> itemWhsKey = new KeyValuePair<string, string>(itemCodeActivity, pmxWhsCode);
                    PmxItemInfo pmxItemInfo = itemProvider.GetCachedItemInfo(itemCodeActivity);
                    // Only the first row's FreeQuantity for a pair is kept. Later reductions come
                    // from committed bookings, not from the query.
                    if (dictItemCodeAndPmxWhsCodeFreeStock.ContainsKey(itemWhsKey) == false)
                    {
                        dictItemCodeAndPmxWhsCodeFreeStock.Add(itemWhsKey, freeQuantity);
                    }

                    if (string.IsNullOrEmpty(cardCodeActivity))
                    {
                        // Lines without a customer share this placeholder key.
                        cardCodeActivity = "NO CUSTOMER";
                    }

                    if (dictCustomerLockedQuantity.ContainsKey(cardCodeActivity) == false)
                    {
                        dictCustomerLockedQuantity.Add(cardCodeActivity, new Dictionary<string, double>()); //customer-level locks still unused
                    }

                    if (dictCustomerLockedQuantity[cardCodeActivity].ContainsKey(itemCodeActivity) == false)
                    {
                        dictCustomerLockedQuantity[cardCodeActivity].Add(itemCodeActivity, lockedQuantityCardCode);
                    }

                    if (prevDocEntry == -1)
                    {
                        prevDocEntry = docEntry;
                    }

                    // A new DocEntry closes the previous document. If every checked line of that
                    // document could be served, its warehouse groups, free stock use and customer
                    // lock use are committed.
                    if (prevDocEntry != docEntry)
                    {
                        if (documentCanBeServed == true)
                        {
                            foreach (KeyValuePair<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>> kvpItem in proposalsToBeCreatedTryCan)
                            {
                                if (kvpItem.Value.Count > 0)
                                {
                                    if (proposalsToCreate.ContainsKey(kvpItem.Key) == false)
                                    {
                                        proposalsToCreate.Add(kvpItem.Key, new Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>());
                                    }
                                    foreach (var documentRef in kvpItem.Value)
                                    {
                                        if (proposalsToCreate[kvpItem.Key].Contains(documentRef) == false)
                                        {
                                            proposalsToCreate[kvpItem.Key].Add(documentRef);
                                        }
                                    }
                                }
                            }

                            foreach (KeyValuePair<string, string> usedItemWhsKey in dictItemCodeAndPmxWhsCodeFreeStockTryCan.Keys)
                            {
                                // For example, 20 free with 8 booked by the document leaves 12 for
                                // the documents that follow.
                                dictItemCodeAndPmxWhsCodeFreeStock[usedItemWhsKey] -= dictItemCodeAndPmxWhsCodeFreeStockTryCan[usedItemWhsKey];
                            }

                            foreach (string usedCardCode in dictCustomerLockedQuantityTryCan.Keys)
                            {
                                foreach (string usedItemCode in dictCustomerLockedQuantityTryCan[usedCardCode].Keys)
                                {
                                    dictCustomerLockedQuantity[usedCardCode][usedItemCode] -= dictCustomerLockedQuantityTryCan[usedCardCode][usedItemCode];
                                }
                            }
                        }

                        // Clears the bookings whether or not they were committed, and gives the
                        // new document a fresh chance to be served.
                        proposalsToBeCreatedTryCan.Clear();
                        dictItemCodeAndPmxWhsCodeFreeStockTryCan.Clear();
                        dictCustomerLockedQuantityTryCan.Clear();
                        documentCanBeServed = true;
                        prevDocEntry = docEntry;
                    }

                    // Zero entries are created even for documents that already failed, so the +=
                    // operations and the commit loops always find their keys.
                    if (dictItemCodeAndPmxWhsCodeFreeStockTryCan.ContainsKey(itemWhsKey) == false)
                    {
                        dictItemCodeAndPmxWhsCodeFreeStockTryCan.Add(itemWhsKey, 0);
                    }

                    if (dictCustomerLockedQuantityTryCan.ContainsKey(cardCodeActivity) == false)
                    {
                        dictCustomerLockedQuantityTryCan.Add(cardCodeActivity, new Dictionary<string, double>());
                    }

                    if (dictCustomerLockedQuantityTryCan[cardCodeActivity].ContainsKey(itemCodeActivity) == false)
                    {
                        dictCustomerLockedQuantityTryCan[cardCodeActivity].Add(itemCodeActivity, 0);
                    }

                    // After one line of a document fails, its remaining lines are no longer
                    // checked. The document's bookings are discarded at the next boundary.
                    if (documentCanBeServed)
                    {
                        // Sales orders all use this placeholder destination, so they are grouped
                        // only by source warehouse.
                        string destinationWhsCode = "NODESTINATIONWHS";
                        if (isForWhsTransfer)
                        {
                            destinationWhsCode = openSOIT.GetTypedValue<string>("ToWhsSAP");
                        }

                        double quantity = openSOIT.GetTypedValue<double>("OpenQuantityForProposal");
                        double lockedDocument = openSOIT.GetTypedValue<double>("LockedQuantityDocument");
                        bool isTruckOrder = openSOIT.GetTypedValue<string>("IsTruckOrder") == "Y";

                        // Quantity covered by locks, meaning the customer's remaining
                        // customer-level locks plus the document's own. For example, 3 remaining
                        // plus 2 on the document covers 5.
                        double quantityFromCust = dictCustomerLockedQuantity[cardCodeActivity][itemCodeActivity] + lockedDocument;

                        string whsMapKeyToUse = string.Format("{0}|{1}", pmxWhsCode, destinationWhsCode);
                        if (proposalsToBeCreatedTryCan.ContainsKey(whsMapKeyToUse) == false)
                        {
                            proposalsToBeCreatedTryCan.Add(whsMapKeyToUse, new Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>());
                        }

                        // The document is entered for its warehouse pair before any check, so
                        // non-inventory lines add their document with no stock check at all.
                        var docRef = new Foundation.Data.Sbo.DataObjects.DocumentRef(isForWhsTransfer ? SboObjectType.WAREHOUSE_TRANSFER_REQUEST : SboObjectType.ORDER, docEntry);
                        if (proposalsToBeCreatedTryCan[whsMapKeyToUse].Contains(docRef) == false)
                        {
                            proposalsToBeCreatedTryCan[whsMapKeyToUse].Add(docRef);
                        }

                        //if it's inventory item, then try produce for this customer
                        if (pmxItemInfo.IsInventoryItem)
                        {
                            //Logic do not produce if not-truck or ERROR
                            if (isTruckOrder)
                            {
                                // Truck lines going to the special warehouse must be covered by
                                // locks alone, and free stock is not considered.
                                if (destinationWhsCode == Definitions.KLA_WHS)
                                {
                                    if (quantity > quantityFromCust)
                                    {
                                        //DO NOT even check if this order can be fullfilled. Cuz we produce only from a specific order (no FIFO)
                                        documentCanBeServed = false;
                                    }
                                    else
                                    {
                                        // Books customer-lock use as the smaller of the line's
                                        // unlocked need and the row's customer-level lock. For
                                        // example, 10 open, 4 on the document and 3 at customer
                                        // level books 3.
                                        dictCustomerLockedQuantityTryCan[cardCodeActivity][itemCodeActivity] += Math.Min(quantity - lockedDocument, lockedQuantityCardCode);
                                    }
                                }
                                else
                                {
                                    // Truck lines to any other destination are accepted without a
                                    // coverage check, and only their customer-lock use is booked.
                                    dictCustomerLockedQuantityTryCan[cardCodeActivity][itemCodeActivity] += Math.Min(quantity - lockedDocument, lockedQuantityCardCode);
                                }
                            }
                            else
                            {
                                //only can produced when space is available
                                if (quantity > quantityFromCust + (dictItemCodeAndPmxWhsCodeFreeStock[itemWhsKey] - dictItemCodeAndPmxWhsCodeFreeStockTryCan[itemWhsKey]))
                                {
                                    documentCanBeServed = false;
                                }
                                else
                                {
                                    //seems we can, because free stock will be enough for this order, so produce it and calculate the free stock
                                    dictItemCodeAndPmxWhsCodeFreeStockTryCan[itemWhsKey] += Math.Max(0, quantity - quantityFromCust);
                                    dictCustomerLockedQuantityTryCan[cardCodeActivity][itemCodeActivity] += Math.Min(quantity - lockedDocument, lockedQuantityCardCode);
                                }
                            }
                        }
                    }
                    openSOIT.MoveNext();
                }
            }

            // The last document has no boundary after it, so it is committed here when every
            // checked line could be served.
            if (prevDocEntry != -1) //if we had some records
            {
                if (documentCanBeServed == true)
                {
                    foreach (KeyValuePair<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>> kvpItem in proposalsToBeCreatedTryCan)
                    {
                        if (kvpItem.Value.Count > 0)
                        {
                            if (proposalsToCreate.ContainsKey(kvpItem.Key) == false)
                            {
                                proposalsToCreate.Add(kvpItem.Key, new Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>());
                            }
                            foreach (var documentRef in kvpItem.Value)
                            {
                                if (proposalsToCreate[kvpItem.Key].Contains(documentRef) == false)
                                {
                                    proposalsToCreate[kvpItem.Key].Add(documentRef);
                                }
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>> kvpItem in proposalsToCreate)
            {
                // Each pass removes one document and generates its proposals in a separate
                // transaction, so one failing document does not roll back the others.
                while (kvpItem.Value.Count > 0)
                {
                    // Splits the group key back into source and destination. For sales orders the
                    // destination is the placeholder.
                    string pmxWhsCodeToUse = kvpItem.Key.Split('|')[0];
                    string destinationWhsCodeToUse = kvpItem.Key.Split('|')[1];
                    Collection<Foundation.Data.Sbo.DataObjects.DocumentRef> docEntries = new Collection<Foundation.Data.Sbo.DataObjects.DocumentRef>();
                    if (kvpItem.Value.Count > 0)
                    {
                        docEntries.Add(kvpItem.Value[0]);
                        createdProposalsRefs.Add(kvpItem.Value[0]);
                        kvpItem.Value.Remove(kvpItem.Value[0]);
                    }

                    // A failure is logged, the scope ends without Complete, and the loop goes on
                    // with the next document.
                    try
                    {
                        using (TransactionScope ts = PmxDbConnection.GetNewTransactionScope())
                        {
                            Connection.EnlistTransaction(Transaction.Current);
                            Console.Write("\nWarehouse {0} for '{1}' rows", kvpItem.Key, docEntries.Count);

                            Collection<int> createdDraftIds = null;
                            if (isForWhsTransfer == false)
                            {
                                createdDraftIds = pickListProposalProvider.GeneratePickListProposalsForSalesOrders(docEntries, pmxWhsCodeToUse);
                            }
                            else
                            {
                                createdDraftIds = pickListProposalProvider.GeneratePickListProposalsForWarehouseTransferRequests(docEntries, pmxWhsCodeToUse);
                            }

                            // Cleanup runs only when drafts were created, and only for sales
                            // orders or for transfers going to the special warehouse.
                            if (createdDraftIds.Count > 0)
                            {
                                if (isForWhsTransfer == false || destinationWhsCodeToUse == Definitions.KLA_WHS)
                                {
                                    string getAllDocsPartiallyProposals = null;
                                    if (isForWhsTransfer == false)
                                    {
                                        // Both queries look only at the documents just proposed in
                                        // this transaction.
                                        getAllDocsPartiallyProposals = SboCommands.GetAllSalesDocumentsPartiallyProposalsMade(docEntries, Connection.DbTool);
                                    }
                                    else
                                    {
                                        getAllDocsPartiallyProposals = SboCommands.GetAllWhsDocumentsPartiallyProposalsMade(docEntries, Connection.DbTool);
                                    }

                                    s_log.InfoFormat("Query for partial proposals: \r\n {0}", getAllDocsPartiallyProposals);

                                    using (ISboRecordset allDocsPartiallyProposals = SboRecordsetHelper.RunQuery(s_log, getAllDocsPartiallyProposals, Connection))
                                    {
                                        while (allDocsPartiallyProposals.EoF == false)
                                        {
                                            try
                                            {
                                                // Enlists again before each deletion so that it
                                                // joins the same ambient transaction as the proposal
                                                // generation.
                                                Connection.EnlistTransaction(Transaction.Current);
                                                //It seems that the doc could not be alocated fully...we do not support this, so desolete the proposal
                                                int docEntryPropDraft = allDocsPartiallyProposals.GetTypedValue<int>("DocEntry");

                                                using (PmxPickListProposal propObj = pickListProposalProvider.GetBO(docEntryPropDraft))
                                                {
                                                    if (propObj != null)
                                                    {
                                                        s_log.InfoFormat("Closing proposal {0} for customer '{1}' because order could not get completely delivered", docEntryPropDraft, propObj.CardCode);
                                                        // The proposal is deleted for the reason given in
                                                        // the log message above.
                                                        pickListProposalProvider.DeleteBO(propObj);
                                                    }
                                                }
                                            }
                                            catch (Exception deactivateEx)
                                            {
                                                s_log.Error("Error on closing proposal:", deactivateEx);
                                            }
                                            allDocsPartiallyProposals.MoveNext();
                                        }
                                    }
                                }
                            }

                            // Commits the generated proposals together with any deletions made for
                            // that document.
                            ts.Complete();
                        }
                    }
                    catch (Exception ex)
                    {
                        s_log.Error("", ex);
                    }
                }
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Collects the distinct proposal entries that no pick list links to, and closes the
        /// recordset before any writes begin. It then generates one pick list wave per proposal,
        /// each in its own transaction. A failure is logged with the proposal's entry, and the loop
        /// continues with the next one.
        /// </summary>
        private void CreatePickListsFromProposals(string cardCode)
        {
            string getAllPropsNotLinked = SboCommands.GetAllProposalsNotLinkedToPickList(cardCode, Connection.DbTool);

            Collection<int> allProposals = new Collection<int>();

            using (ISboRecordset allPropsNotLinkedObj = SboRecordsetHelper.RunQuery(s_log, getAllPropsNotLinked, Connection))
            {
                while (allPropsNotLinkedObj.EoF == false)
                {
                    int docEntry = allPropsNotLinkedObj.GetTypedValue<int>("DocEntry");

                    // The query can repeat an entry, and the check keeps each proposal once.
                    if (allProposals.Contains(docEntry) == false)
                    {
                        allProposals.Add(docEntry);
                    }

                    allPropsNotLinkedObj.MoveNext();
                }
            }

            PmxPickListProvider pickListProv = new PmxPickListProvider(Connection);
            foreach (int docEntryProps in allProposals)
            {
                try
                {
                    using (TransactionScope ts = PmxDbConnection.GetNewTransactionScope())
                    {
                        Connection.EnlistTransaction(Transaction.Current);
                        // A one-element collection, so every proposal becomes its own wave.
                        pickListProv.GeneratePickListWave(new Collection<int> { docEntryProps });
                        ts.Complete();
                    }
                }
                catch (Exception ex)
                {
                    s_log.Error(string.Format("Error when creating pick list for proposal with entry {0}", docEntryProps), ex);
                }
            }
        }

        /// <summary>
        /// Marked obsolete, so any call to it raises a compiler warning. For each truck transfer
        /// line whose open quantity exceeds its lock coverage, it asks the general provider to
        /// allocate stock for the whole document. It then records the shortfall against the
        /// customer and item.
        /// </summary>
        [Obsolete]
        public void AllocateStockForWhsTruckOrders(string cardCode, DateTime? dueDate)
        {
            PmxGeneralFenrobexProvider fenrobexGeneralProvider = new PmxGeneralFenrobexProvider(Connection);

            Dictionary<string, Dictionary<string, double>> dictCustomerStillWithLocksToBeAllocated = new Dictionary<string, Dictionary<string, double>>();  //customer-level locks still open per customer and item, as the lines report them
            Dictionary<string, Dictionary<string, double>> dictOfCustomerWithLocked = new Dictionary<string, Dictionary<string, double>>(); //locks this run adds per customer and item

            string getOpenWhsLines = SboCommands.GetOpenWhsTransferOrderLines(cardCode, null, dueDate, Connection.DbTool, null);
            using (ISboRecordset openWhsIT = SboRecordsetHelper.RunQuery(s_log, getOpenWhsLines, Connection))
            {
                while (openWhsIT.EoF == false)
                {
                    Int32 docEntry = openWhsIT.GetTypedValue<Int32>("DocEntry");
                    string itemCodeActivity = openWhsIT.GetTypedValue<string>("ItemCode");
                    string cardCodeActivity = openWhsIT.GetTypedValue<string>("CardCode");
                    double lockedQuantityCardCode = openWhsIT.GetTypedValue<double>("LockedQuantityCardCode");

                    //populate the wholetable potentially affected, to populate the correct amounts left for locking and zero out what we do not lock
                    if (string.IsNullOrEmpty(cardCodeActivity) == false)
                    {
                        if (dictOfCustomerWithLocked.ContainsKey(cardCodeActivity) == false)
                        {
                            dictOfCustomerWithLocked.Add(cardCodeActivity, new Dictionary<string, double>());
                            dictCustomerStillWithLocksToBeAllocated.Add(cardCodeActivity, new Dictionary<string, double>());
                        }

                        if (dictOfCustomerWithLocked[cardCodeActivity].ContainsKey(itemCodeActivity) == false)
                        {
                            dictOfCustomerWithLocked[cardCodeActivity].Add(itemCodeActivity, 0);
                            dictCustomerStillWithLocksToBeAllocated[cardCodeActivity].Add(itemCodeActivity, lockedQuantityCardCode);
                        }

                        foreach (string customerCode in dictOfCustomerWithLocked.Keys)
                        {
                            foreach (string itemCode in dictOfCustomerWithLocked[customerCode].Keys)
                            {
                                dictCustomerStillWithLocksToBeAllocated[customerCode][itemCode] -= dictOfCustomerWithLocked[customerCode][itemCode];
                            }
                        }
                    }

                    double quantity = openWhsIT.GetTypedValue<double>("OpenQuantityForProposal");
                    double lockedDocument = openWhsIT.GetTypedValue<double>("LockedQuantityDocument");
                    bool isTruckOrder = openWhsIT.GetTypedValue<string>("IsTruckOrder") == "Y";
                    // Coverage is the customer's remaining customer-level locks plus the
                    // document's own lock, or just the document lock when there is no customer.
                    double nowIsWithLocksAfterProcessing = (string.IsNullOrEmpty(cardCodeActivity) == false ? dictCustomerStillWithLocksToBeAllocated[cardCodeActivity][itemCodeActivity] : 0) + lockedDocument;

                    //Logic do not produce if not-truck or ERROR
                    if (isTruckOrder && quantity > nowIsWithLocksAfterProcessing)
                    {
                        // Allocation is requested per document, by DocEntry, not per line.
                        fenrobexGeneralProvider.AllocateStockToOrderForTruck(docEntry, true);

                        //Only increate IF we are owerproducing, do not bother to zero out lineq etc, we may use it later on
                        dictOfCustomerWithLocked[cardCodeActivity][itemCodeActivity] += quantity - nowIsWithLocksAfterProcessing;
                    }

                    openWhsIT.MoveNext();
                }
            }

            Console.WriteLine();
        }

    }
}
