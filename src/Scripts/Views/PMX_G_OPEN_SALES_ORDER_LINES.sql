-- One row per open item line of an open sales order, with the quantities the pick list robot
-- weighs: what is still to propose, what is locked on the line and for the customer, and what is
-- free in the line's warehouse (stock of a status that can be shipped, less all locks). Quantities
-- are in inventory units.
CREATE OR REPLACE VIEW `PMX_G_OPEN_SALES_ORDER_LINES` AS
SELECT H.`CardCode`, H.`CardName`, H.`DocDueDate`, L.`DocEntry`, L.`LineNum`, L.`ObjType`, L.`ItemCode`,
    W.`Code` AS `PmxWhsCode`, '' AS `ToWhsSAP`,
    IF(T.`U_PMX_G_TRUCK` = 'Y', 'Y', 'N') AS `IsTruckOrder`,
    IFNULL(H.`U_PMX_GYM_IMPE`, 'N') AS `Imperatief`,
    L.`OpenQty` * L.`NumPerMsr` - IFNULL((SELECT SUM(P.`OpenQty`) FROM `PMX_PLPL` P
        WHERE P.`BaseType` = L.`ObjType` AND P.`BaseEntry` = L.`DocEntry` AND P.`BaseLine` = L.`LineNum` AND P.`LineStatus` = 'O'), 0) AS `OpenQuantityForProposal`,
    IFNULL(D.`LockedQuantity`, 0) AS `LockedQuantityDocument`,
    IFNULL((SELECT SUM(I.`Quantity`) FROM `PMX_INLD` I WHERE I.`BaseEntry` IS NULL AND I.`CardCode` = H.`CardCode`
        AND I.`ItemCode` = L.`ItemCode` AND I.`BaseType` = L.`ObjType` AND I.`PmxWhsCode` = W.`Code`), 0) AS `LockedQuantityCardCode`,
    IFNULL((SELECT SUM(S.`Quantity`) FROM `PMX_INVT` S JOIN `PMX_QYST` Q ON Q.`Code` = S.`QualityStatusCode`
        WHERE Q.`CanBeShipped` = 'Y' AND S.`ItemCode` = L.`ItemCode` AND S.`PmxWhsCode` = W.`Code`), 0)
    - IFNULL((SELECT SUM(I.`Quantity`) FROM `PMX_INLD` I WHERE I.`ItemCode` = L.`ItemCode` AND I.`PmxWhsCode` = W.`Code`), 0) AS `FreeQuantity`
FROM `RDR1` L
JOIN `ORDR` H ON H.`DocEntry` = L.`DocEntry`
LEFT JOIN `PMX_OSWH` W ON W.`SboWhsCode` = L.`WhsCode`
LEFT JOIN `@PMX_PLTY` T ON T.`Code` = H.`U_PMX_PLTY`
LEFT JOIN `PMX_DOLL` D ON D.`DocEntry` = L.`DocEntry` AND D.`LineNum` = L.`LineNum` AND D.`ObjType` = L.`ObjType`
WHERE H.`DocStatus` = 'O' AND L.`LineStatus` = 'O' AND L.`ItemCode` IS NOT NULL;
