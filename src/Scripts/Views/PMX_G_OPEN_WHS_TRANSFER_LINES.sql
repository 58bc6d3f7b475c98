-- One row per open item line of an open warehouse transfer request, with the same columns as
-- PMX_G_OPEN_SALES_ORDER_LINES. The card code is the destination warehouse (ToWhsSAP), and the
-- stock comes from the source warehouse (FromWhsCod).
CREATE OR REPLACE VIEW `PMX_G_OPEN_WHS_TRANSFER_LINES` AS
SELECT L.`WhsCode` AS `CardCode`, O.`WhsName` AS `CardName`, H.`DocDueDate`, L.`DocEntry`, L.`LineNum`, L.`ObjType`, L.`ItemCode`,
    W.`Code` AS `PmxWhsCode`, L.`WhsCode` AS `ToWhsSAP`,
    IF(T.`U_PMX_G_TRUCK` = 'Y', 'Y', 'N') AS `IsTruckOrder`,
    IFNULL(H.`U_PMX_GYM_IMPE`, 'N') AS `Imperatief`,
    L.`OpenQty` * L.`NumPerMsr` - IFNULL((SELECT SUM(P.`OpenQty`) FROM `PMX_PLPL` P
        WHERE P.`BaseType` = L.`ObjType` AND P.`BaseEntry` = L.`DocEntry` AND P.`BaseLine` = L.`LineNum` AND P.`LineStatus` = 'O'), 0) AS `OpenQuantityForProposal`,
    IFNULL(D.`LockedQuantity`, 0) AS `LockedQuantityDocument`,
    IFNULL((SELECT SUM(I.`Quantity`) FROM `PMX_INLD` I WHERE I.`BaseEntry` IS NULL AND I.`CardCode` = L.`WhsCode`
        AND I.`ItemCode` = L.`ItemCode` AND I.`BaseType` = L.`ObjType` AND I.`PmxWhsCode` = W.`Code`), 0) AS `LockedQuantityCardCode`,
    IFNULL((SELECT SUM(S.`Quantity`) FROM `PMX_INVT` S JOIN `PMX_QYST` Q ON Q.`Code` = S.`QualityStatusCode`
        WHERE Q.`CanBeShipped` = 'Y' AND S.`ItemCode` = L.`ItemCode` AND S.`PmxWhsCode` = W.`Code`), 0)
    - IFNULL((SELECT SUM(I.`Quantity`) FROM `PMX_INLD` I WHERE I.`ItemCode` = L.`ItemCode` AND I.`PmxWhsCode` = W.`Code`), 0) AS `FreeQuantity`
FROM `WTQ1` L
JOIN `OWTQ` H ON H.`DocEntry` = L.`DocEntry`
LEFT JOIN `OWHS` O ON O.`WhsCode` = L.`WhsCode`
LEFT JOIN `PMX_OSWH` W ON W.`SboWhsCode` = L.`FromWhsCod`
LEFT JOIN `@PMX_PLTY` T ON T.`Code` = H.`U_PMX_PLTY`
LEFT JOIN `PMX_DOLL` D ON D.`DocEntry` = L.`DocEntry` AND D.`LineNum` = L.`LineNum` AND D.`ObjType` = L.`ObjType`
WHERE H.`DocStatus` = 'O' AND L.`LineStatus` = 'O' AND L.`ItemCode` IS NOT NULL;
