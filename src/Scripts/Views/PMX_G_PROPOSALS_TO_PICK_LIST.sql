-- One row per pick list proposal with open lines that no open pick list line references, with the
-- truck flag of its document's pick list type.
CREATE OR REPLACE VIEW `PMX_G_PROPOSALS_TO_PICK_LIST` AS
SELECT H.`DocEntry`, H.`CardCode`, H.`PmxWhsCode`, IF(MAX(T.`U_PMX_G_TRUCK`) = 'Y', 'Y', 'N') AS `IsTruckOrder`
FROM `PMX_PLPH` H
JOIN `PMX_PLPL` L ON L.`DocEntry` = H.`DocEntry` AND L.`LineStatus` = 'O'
LEFT JOIN `ORDR` O ON L.`BaseType` = '17' AND O.`DocEntry` = L.`BaseEntry`
LEFT JOIN `OWTQ` R ON L.`BaseType` = '1250000001' AND R.`DocEntry` = L.`BaseEntry`
LEFT JOIN `@PMX_PLTY` T ON T.`Code` = IFNULL(O.`U_PMX_PLTY`, R.`U_PMX_PLTY`)
WHERE NOT EXISTS (SELECT 1 FROM `PMX_PLLI` P WHERE P.`BaseEntry` = H.`DocEntry` AND P.`LineStatus` = 'O')
GROUP BY H.`DocEntry`, H.`CardCode`, H.`PmxWhsCode`;
