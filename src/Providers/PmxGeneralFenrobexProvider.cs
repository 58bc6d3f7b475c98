/*
 * Reserves free stock against the lines of one sales order or warehouse transfer, and exposes the
 * free-stock lookup that this reservation relies on. AllocateStockToOrderForTruck reads the
 * document's lines with their not-yet-locked quantity and asks GetFreeStock for matching stock for
 * each line. From that stock it writes base-level inventory locking details with status RESERVED,
 * creating or topping up one detail per stock key. Every helper provider shares the provider's
 * Connection, which is enlisted in one transaction scope, so the reservations are completed only
 * when the whole run ends without an exception. GetFreeStock only turns its arguments into a
 * GetFreeStockParams object and hands it to an inventory provider on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Transactions;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;

using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data.Providers.LocalizedProviders;
using Fensanix.Sbo.Logex.Data.ViewObjects;
using Fensanix.Sbo.Logex.Data.SearchParams;
using Fensanix.Sbo.Logex.Data.SearchObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.BusinessObjects;

namespace Fensanix.Sbo.Logex.Fenrobex.Providers
{
    /// <summary>
    /// Provider whose work goes through the inherited Connection property; each helper provider
    /// created in the methods below is built on that same connection.
    /// </summary>
    public class PmxGeneralFenrobexProvider : SboProvider
    {
        #region Constructor(s)

        /// <summary>
        /// Sets no connection itself; both public methods read Connection directly, so it has to be
        /// assigned before either is called.
        /// </summary>
        public PmxGeneralFenrobexProvider()
            : base()
        {
        }

        /// <summary>
        /// Binds the provider to an existing connection, which the helper providers created in the
        /// methods then share.
        /// </summary>
        public PmxGeneralFenrobexProvider(PmxDbConnection conn)
        {
            Connection = conn;
        }
        #endregion
        #region Public Interface

        /// <summary>
        /// Reserves free stock for the lines of a sales order or warehouse transfer
        /// </summary>
        /// <param name="docEntry">Entry of the sales order or warehouse transfer</param>
        /// <param name="isForWhsTransfer">True when the document is a warehouse transfer</param>
        [Obsolete]
        public void AllocateStockToOrderForTruck(int docEntry, bool isForWhsTransfer)
        {
            // If an exception leaves this block before ts.Complete, disposing the scope rolls back
            // every locking detail added or updated so far.
            using (TransactionScope ts = PmxDbConnection.GetNewTransactionScope())
            {
                // Enlisting the connection ties the writes of the helper providers, which all use
                // this connection, to the scope above; without it they would not be governed by
                // ts.
                Connection.EnlistTransaction(Transaction.Current);


                string query = null;
                // Both branches pass a one-element collection holding docEntry and the same
                // ordering, so the view below holds only this document's lines.
                if (!isForWhsTransfer)
                {
                    query = SboCommands.GetQueryGetAllSalesDocLinesForSalesDocEntries(new Collection<DocumentRef>()
                                                                                      {
                                                                                          new DocumentRef(SboObjectType.SalesOrder,
                                                                                                          docEntry)
                                                                                      },
                                                                                      BaseDocumentOrderBy.ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode,
                                                                                      null, true,Connection.DbTool);
                }
                else
                {
                    query = SboCommands.GetQueryGetAllWhsTransferLinesForWhsTransferDocEntries(new Collection<int>()
                                                                                               {
                                                                                                   docEntry
                                                                                               },
                                                                                               BaseDocumentOrderBy.ItemCodeCardCodeLinesBaseDocEntryCardCodeWarehouseCode,
                                                                                               null,Connection.DbTool);
                }

                // Distinct item codes of the document, gathered in a first pass so item data can
                // be cached in one call before the per-line work.
                List<string> itemCodes = new List<string>();
                PmxItemAllConnectionsProvider itemProvider = new PmxItemAllConnectionsProvider(Connection);
                PmxQualityStatusProvider qualityStatusProvider= new PmxQualityStatusProvider(Connection);
                PmxOseWarehouseProvider whsCodeProvider= new PmxOseWarehouseProvider(Connection);
                PmxInventoryLockingDetailProvider lockingDetailProvider= new PmxInventoryLockingDetailProvider(Connection);
                // The view is a cursor that is read twice: once to collect item codes and once to
                // allocate, with MoveFirst in between.
                using (PmxSalesOrderLinesWithNotLockedQuantityView openOrderLinesView = SboRecordsetHelper.RunQuery<PmxSalesOrderLinesWithNotLockedQuantityView>(s_log,
                                                                                                                                         query, 
                                                                                                                                         Connection))
                {
                    // A document with no returned lines skips all work, and the scope still
                    // completes with nothing written.
                    if (!openOrderLinesView.EoF)
                    {
                        //create item list;
                        while (!openOrderLinesView.EoF)
                        {
                            // The Contains check keeps each item code once when several lines
                            // share an item.
                            if (!itemCodes.Contains(openOrderLinesView.ItemCode))
                            {
                                itemCodes.Add(openOrderLinesView.ItemCode);
                            }   
                            openOrderLinesView.MoveNext();
                        }
                        // Rewinding is required, otherwise the allocation loop below would start
                        // at EoF and reserve nothing.
                        openOrderLinesView.MoveFirst();
                        //caching info for shelflifes
                       itemProvider.GetCachedItemInfoInDictionary(itemCodes);
                        
                        //allocate order
                       ReadOnlyCollection<string> qualityStatusesThatCanBeShipped = qualityStatusProvider.GetQualityStatusesCanBeShippedAsCollection();
                        while(!openOrderLinesView.EoF)
                        {
                            // Fetched per line because it depends on the line's CardCode;
                            // GetFreeStock uses it to judge expiry of the stock offered.
                            PmxDictionary<string, int?> shelfLifes = itemProvider.GetShelfLifesInDictionary(itemCodes, openOrderLinesView.CardCode,null);
                            // Converts the unlocked quantity into inventory units, e.g. 5 not
                            // locked at 12 per unit of measure gives 60 to reserve.
                            double quantityToAllocate = openOrderLinesView.NotLockedQuantity*openOrderLinesView.QuantityPerUom;
                                                       
                            // Amounts reserved per stock key during this line only; it is
                            // recreated for every line, so nothing carries over between lines.
                            var takenQuantities= new Dictionary<string,double>();
                            string pmxWarehouseCode=null;
                            // A transfer reserves in the warehouse it ships from (the FromWhsCod
                            // column); a sales order uses the line's own warehouse.
                            if (isForWhsTransfer)
                            {
                                 pmxWarehouseCode=whsCodeProvider.GetPmxWarehouseCodeForSboWarehouse(openOrderLinesView.GetTypedValue<string>("FromWhsCod"));
                                
                            }else
                            {
                                pmxWarehouseCode = whsCodeProvider.GetPmxWarehouseCodeForSboWarehouse(openOrderLinesView.SboWhsCode);          
                            }
                            // Only unexpired stock of shippable quality is asked for, judged
                            // against the line's due date. No document line is ignored, so this
                            // line's own reservations count as taken, and rows come ordered by
                            // batch number.
                            using (PmxGetFreeStockBatchNumberBestBeforeDateView validStockView = GetFreeStock(qualityStatusesThatCanBeShipped,                
                                                                                                             pmxWarehouseCode,                
                                                                                                             openOrderLinesView.ItemCode,    
                                                                                                             openOrderLinesView.CardCode,      
                                                                                                             openOrderLinesView.DocDueDate,  
                                                                                                             null,
                                                                                                             null,
                                                                                                             true,
                                                                                                             shelfLifes,
                                                                                                             FreeStockOrderBy.BatchNumber,
                                                                                                             null, 
                                                                                                             null,
                                                                                                             null,
                                                                                                             null))
                            {
                                while (!validStockView.EoF)
                                {
                                    // Stops reading stock once the line is covered: with 60 to
                                    // reserve and rows of 40 and 35, the second row adds 20 and
                                    // the third row hits this break.
                                    if (quantityToAllocate<=0)
                                    {
                                        break;
                                    }
                                    double quantity = validStockView.Quantity;
                                    
                                    // Stock key of item code and transactional info key, with -1
                                    // when there is no key, e.g. "ITEM|7" or "ITEM|-1".
                                    string key = String.Format("{0}|{1}",validStockView.ItemCode, validStockView.ItemTransactionalInfoKey ?? -1);
                                    // If an earlier row of this view had the same key, what this
                                    // line already took from it is subtracted, so the same stock
                                    // is not reserved twice.
                                    if (takenQuantities.ContainsKey(key))
                                    {
                                        quantity = quantity - takenQuantities[key];
                                    }
                                    // Rows with nothing left are skipped, but the cursor still
                                    // advances at MoveNext below.
                                    if (quantity >0)
                                    {
                                        // Looks up the base-level detail for this document line
                                        // and this stock (item, transactional info, quality
                                        // status, warehouse), so an existing reservation is
                                        // increased instead of a second one being added.
                                        using (CollectionWithDispose<PmxInventoryLockingDetail> lockingDetails=lockingDetailProvider.GetInventoryLockingDetailsByProductAndBase(validStockView.ItemCode,
                                                   validStockView.ItemTransactionalInfoKey,null,validStockView.QualityStatusCode,null
                                                   ,PmxInventoryLockingLevel.Base,openOrderLinesView.ObjectType,openOrderLinesView.DocEntry,
                                                   openOrderLinesView.LineNum,pmxWarehouseCode,true)
                                               )
                                        {
                                            PmxInventoryLockingDetail ild = null;
                                            try
                                            {
                                                bool isNew = false;
                                                // Only the first returned detail is used.
                                                if (lockingDetails != null && lockingDetails.Count > 0)
                                                {
                                                    ild = lockingDetails[0];
                                                }
                                                if (ild==null)
                                                {
                                                    
                                                        // A new detail is filled from the order line and the
                                                        // stock row and marked RESERVED at base level.
                                                        ild=lockingDetailProvider.GetNewBO();
                                                        isNew = true;
                                                        ild.BaseEntry = docEntry;
                                                        ild.BaseLine = openOrderLinesView.LineNum;
                                                        ild.BaseType = openOrderLinesView.ObjectType;
                                                        ild.InventoryLockingLevel = PmxInventoryLockingLevel.Base;
                                                        ild.InventoryLockStatusCode = "RESERVED";
                                                        ild.ItemCode = openOrderLinesView.ItemCode;
                                                        ild.ItemTransactionalInfoKey = validStockView.ItemTransactionalInfoKey;
                                                        ild.PmxWhsCode = pmxWarehouseCode;
                                                        ild.QualityStatusCode = validStockView.QualityStatusCode;
                                                        ild.CardCode = openOrderLinesView.CardCode;
                                                        ild.CardName = openOrderLinesView.CardName;
                                                    
                                                       
                                                }
                                                
                                                // Reserves the smaller of what the line still needs
                                                // and what the row still offers; with 20 needed and
                                                // 35 offered, q is 20.
                                                double q = Math.Min(quantityToAllocate,
                                                                    quantity);
                                                // Adds to the stored Quantity, so an existing detail
                                                // keeps its earlier amount and grows by q.
                                                ild.Quantity += q;
                                                // isNew decides between inserting the detail and
                                                // updating the one that was found.
                                                if (isNew)
                                                {
                                                    lockingDetailProvider.AddBO(ild);
                                                }
                                                else
                                                {
                                                    lockingDetailProvider.UpdateBO(ild,true,false);
                                                }
                                                
                                                // The remaining need drops by q; at zero or below,
                                                // the next stock row ends the loop.
                                                quantityToAllocate = quantityToAllocate - q;

                                                // Records q under the stock key so later rows with
                                                // the same key offer only what is left.
                                                if (!takenQuantities.ContainsKey(key))
                                                {
                                                    takenQuantities.Add(key, 0);
                                                }
                                                takenQuantities[key] += q;
                                            }
                                            finally
                                            {
                                                // Runs whether or not AddBO or UpdateBO throws, so
                                                // the detail is disposed in every case; the
                                                // collection it came from is disposed by the
                                                // enclosing using.
                                                if (ild != null)
                                                {
                                                    ild.Dispose();
                                                }
                                            }

                                        }
                                      
                                    }
                                    
                                    // Advances in every case, including rows skipped for having no
                                    // quantity left.
                                    validStockView.MoveNext();
                                }
                                

                            }
                            
                            // Moves to the next order line, which starts with a fresh need and an
                            // empty takenQuantities.
                            openOrderLinesView.MoveNext();
                        }
                    }

                }
                
                
               
                // Reached only when no exception was thrown, so only then are all reservations of
                // the run kept.
                ts.Complete();
            }
        }
       
        /// <summary>
        /// Builds the free-stock search from the arguments and returns the resulting view;
        /// AllocateStockToOrderForTruck disposes it through a using block.
        /// </summary>
        public PmxGetFreeStockBatchNumberBestBeforeDateView GetFreeStock(IList<string> qualityStatusesThatCanBeShipped,
                                                                         string pmxWarehouseCode,
                                                                         string itemCode,
                                                                         string cardCode,
                                                                         DateTime dueDate,
                                                                         string batchNumber,
                                                                         Nullable<Int32> luid,
                                                                         bool notExpiredStock,
                                                                         PmxDictionary<string, int?> listOfShelfLifes,
                                                                         FreeStockOrderBy orderBy,
                                                                         Nullable<Int32> ignoreDocEntry,
                                                                         Nullable<Int32> ignoreDocLine,
                                                                         string ignoreDocType,PmxDictionary<string, Collection<BatchAttributeSelectionInfo>> listOfBatchAttributes)
        {
            // lot level transactions
            var provider = new PmxInventoryProvider(Connection);
            GetFreeStockParams parameters = new GetFreeStockParams();
            // Default grouping is by batch and attributes; the check further down can replace it
            // with logistic-unit grouping.
            parameters.GroupingLevel = InventoryGroupingLevel.BatchNumberAndAttributes;
            parameters.ItemCode = itemCode;
            parameters.CardCode = cardCode;
            // The due date is the reference date for expiry, and shelf life is added to it because
            // AddShelfLifeToDateToGetExpiredStock is set to true below.
            parameters.DateToGetExpiredStock = dueDate;
            parameters.QualityStatusCodes = qualityStatusesThatCanBeShipped;
            parameters.PmxWarehouseCode = pmxWarehouseCode;
            // The flag is inverted: notExpiredStock true means expired stock is not requested.
            parameters.GetExpiredStock = !notExpiredStock;
            parameters.AddShelfLifeToDateToGetExpiredStock = true;
            // With all three left null, as AllocateStockToOrderForTruck passes them, no document's
            // reservations are set aside.
            parameters.IgnoreDocEntry = ignoreDocEntry;
            parameters.IgnoreDocLine = ignoreDocLine;
            parameters.IgnoreDocType = ignoreDocType;
            parameters.OrderBy = orderBy;
            // The same batch filter is applied to both the batch number and the total-table batch
            // number.
            parameters.BatchNumber = batchNumber;
            parameters.BatchNumberForTotalTable = batchNumber;
            parameters.ListOfShelfLifes = listOfShelfLifes;
            // A given luid, or an ordering by logistic unit key, needs stock listed per logistic
            // unit, so grouping switches to that level and the luid filter is set.
            if (luid!=null ||orderBy==FreeStockOrderBy.LogisticUnitIdentificationKey ||orderBy==FreeStockOrderBy.LogisticUnitIdentificationKeyDesc || orderBy==FreeStockOrderBy.ExpirationDateAndBatchAndLuid)
            {
                parameters.LogisticUnitIdentificationKey = luid;
                parameters.GroupingLevel = InventoryGroupingLevel.LogisticUnits;
            }
            // Lost-and-found stock and disallowed locations are always excluded, whatever the
            // caller passes.
            parameters.ExcludeLostAndFound = true;
            parameters.ExcludeDisallowedLocations = true;
            parameters.ListOfBatchAttributes = listOfBatchAttributes;
            return provider.GetFreeStock<PmxGetFreeStockBatchNumberBestBeforeDateView>(parameters);

        }
        #endregion
        #region private members
        /// <summary>
        /// Logger for this class, passed to SboRecordsetHelper.RunQuery when the document lines are
        /// read.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
