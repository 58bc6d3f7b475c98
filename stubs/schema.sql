-- Stand-in for the company database: the company and warehouse tables that the extension's SQL
-- and the framework stand-in use, with only the columns they use.

-- Sales orders
CREATE TABLE ORDR (DocEntry INT NOT NULL PRIMARY KEY, CardCode VARCHAR(15), CardName VARCHAR(100), DocDueDate DATE,
  DocStatus CHAR(1) NOT NULL DEFAULT 'O', U_PMX_PLTY VARCHAR(50), U_PMX_GYM_IMPE CHAR(1));
CREATE TABLE RDR1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, ObjType VARCHAR(20) NOT NULL DEFAULT '17', ItemCode VARCHAR(50),
  Quantity DECIMAL(19,6) NOT NULL, OpenQty DECIMAL(19,6) NOT NULL, NumPerMsr DECIMAL(19,6) NOT NULL DEFAULT 1,
  LineStatus CHAR(1) NOT NULL DEFAULT 'O', WhsCode VARCHAR(8), PRIMARY KEY (DocEntry, LineNum));

-- Invoices
CREATE TABLE OINV (DocEntry INT NOT NULL PRIMARY KEY);
CREATE TABLE INV1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, ObjType VARCHAR(20) NOT NULL DEFAULT '13',
  Quantity DECIMAL(19,6) NOT NULL, OpenQty DECIMAL(19,6) NOT NULL, PRIMARY KEY (DocEntry, LineNum));

-- Deliveries
CREATE TABLE ODLN (DocEntry INT NOT NULL PRIMARY KEY);
CREATE TABLE DLN1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType VARCHAR(20), BaseEntry INT, BaseLine INT,
  Quantity DECIMAL(19,6) NOT NULL, PRIMARY KEY (DocEntry, LineNum));

-- Warehouse transfer requests (the lines' WhsCode is the destination) and transfers
CREATE TABLE OWTQ (DocEntry INT NOT NULL PRIMARY KEY, DocDueDate DATE, DocStatus CHAR(1) NOT NULL DEFAULT 'O',
  U_PMX_PLTY VARCHAR(50), U_PMX_GYM_IMPE CHAR(1));
CREATE TABLE WTQ1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, ObjType VARCHAR(20) NOT NULL DEFAULT '1250000001', ItemCode VARCHAR(50),
  Quantity DECIMAL(19,6) NOT NULL, OpenQty DECIMAL(19,6) NOT NULL, NumPerMsr DECIMAL(19,6) NOT NULL DEFAULT 1,
  LineStatus CHAR(1) NOT NULL DEFAULT 'O', FromWhsCod VARCHAR(8), WhsCode VARCHAR(8), PRIMARY KEY (DocEntry, LineNum));
CREATE TABLE WTR1 (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType VARCHAR(20), BaseEntry INT, BaseLine INT,
  Quantity DECIMAL(19,6) NOT NULL, PRIMARY KEY (DocEntry, LineNum));

-- Items (shelf life in days), shelf lives per customer, SBO warehouses and the framework's warehouses
CREATE TABLE OITM (ItemCode VARCHAR(50) NOT NULL PRIMARY KEY, InvntItem CHAR(1) NOT NULL DEFAULT 'Y', ShelfLife INT);
CREATE TABLE PMX_ICSL (CardCode VARCHAR(15) NOT NULL, ItemCode VARCHAR(50) NOT NULL, ShelfLife INT NOT NULL, PRIMARY KEY (CardCode, ItemCode));
CREATE TABLE OWHS (WhsCode VARCHAR(8) NOT NULL PRIMARY KEY, WhsName VARCHAR(100));
CREATE TABLE PMX_OSWH (Code VARCHAR(50) NOT NULL PRIMARY KEY, SboWhsCode VARCHAR(8) NOT NULL);

-- Quality statuses, batches, stock and inventory locking details
CREATE TABLE PMX_QYST (Code VARCHAR(8) NOT NULL PRIMARY KEY, CanBeShipped CHAR(1) NOT NULL DEFAULT 'Y');
CREATE TABLE PMX_ITRI (InternalKey INT NOT NULL PRIMARY KEY, ItemCode VARCHAR(50) NOT NULL, BatchNumber VARCHAR(36), BestBeforeDate DATE);
CREATE TABLE PMX_INVT (ItemCode VARCHAR(50) NOT NULL, ItemTransactionalInfoKey INT, QualityStatusCode VARCHAR(8) NOT NULL,
  PmxWhsCode VARCHAR(50) NOT NULL, Quantity DECIMAL(19,6) NOT NULL);
CREATE TABLE PMX_INLD (InternalKey INT NOT NULL AUTO_INCREMENT PRIMARY KEY, ItemCode VARCHAR(50) NOT NULL, ItemTransactionalInfoKey INT,
  QualityStatusCode VARCHAR(8), PmxWhsCode VARCHAR(50), Quantity DECIMAL(19,6) NOT NULL, InvLockLevel CHAR(1), InvLockStatusCode VARCHAR(20),
  BaseType VARCHAR(20), BaseEntry INT, BaseLine INT, CardCode VARCHAR(15), CardName VARCHAR(100), ProposalEntry INT);
-- Locked quantity per document line
CREATE VIEW PMX_DOLL AS SELECT BaseEntry AS DocEntry, BaseLine AS LineNum, BaseType AS ObjType, SUM(Quantity) AS LockedQuantity
  FROM PMX_INLD WHERE BaseEntry IS NOT NULL GROUP BY BaseEntry, BaseLine, BaseType;
CREATE TABLE PMX_AINL (ItemCode VARCHAR(50) NOT NULL, SboWhsCode VARCHAR(8), Sequence INT NOT NULL);

-- Pick list proposals and pick lists (a pick list line's BaseEntry is its proposal)
CREATE TABLE PMX_PLPH (DocEntry INT NOT NULL AUTO_INCREMENT PRIMARY KEY, CardCode VARCHAR(15), CardName VARCHAR(100), PmxWhsCode VARCHAR(50));
CREATE TABLE PMX_PLPL (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType VARCHAR(20), BaseEntry INT, BaseLine INT, ItemCode VARCHAR(50),
  Quantity DECIMAL(19,6) NOT NULL, OpenQty DECIMAL(19,6) NOT NULL, LineStatus CHAR(1) NOT NULL DEFAULT 'O', PRIMARY KEY (DocEntry, LineNum));
CREATE TABLE PMX_PLHE (DocEntry INT NOT NULL AUTO_INCREMENT PRIMARY KEY, PmxWhsCode VARCHAR(50), DocStatus CHAR(1) NOT NULL DEFAULT 'O');
CREATE TABLE PMX_PLLI (DocEntry INT NOT NULL, LineNum INT NOT NULL, BaseType VARCHAR(20), BaseEntry INT, BaseLine INT, ItemCode VARCHAR(50),
  Quantity DECIMAL(19,6) NOT NULL, OpenQty DECIMAL(19,6) NOT NULL, LineStatus CHAR(1) NOT NULL DEFAULT 'O', PRIMARY KEY (DocEntry, LineNum));

-- Configs, extensions and their parameters, workflows
CREATE TABLE PMX_CONF (Code VARCHAR(50) NOT NULL PRIMARY KEY, Name VARCHAR(100), ConfigValue VARCHAR(254), ConvertorCode VARCHAR(20), IsSystemConfig CHAR(1));
CREATE TABLE PMX_EXTE (Code VARCHAR(8) NOT NULL PRIMARY KEY, Name VARCHAR(100), TypeName VARCHAR(254), ShortCode VARCHAR(10));
CREATE TABLE PMX_EXPA (Code VARCHAR(20) NOT NULL PRIMARY KEY, Name VARCHAR(100), GroupCode VARCHAR(20), ConvertorCode VARCHAR(20),
  DefaultValue VARCHAR(254), ShortCode VARCHAR(10));
CREATE TABLE PMX_WFLW (InternalKey INT NOT NULL PRIMARY KEY, Name VARCHAR(100), ObjType VARCHAR(20));
CREATE TABLE PMX_WFSC (InternalKey INT NOT NULL AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100), ExecutionType VARCHAR(20), Source TEXT);

-- User field, user table and user-defined object metadata, and the base pick list type table
CREATE TABLE CUFD (TableID VARCHAR(50) NOT NULL, AliasID VARCHAR(50) NOT NULL, Descr VARCHAR(100), TypeID CHAR(1), EditType CHAR(1),
  EditSize INT, PRIMARY KEY (TableID, AliasID));
CREATE TABLE OUTB (TableName VARCHAR(50) NOT NULL PRIMARY KEY, Descr VARCHAR(100), ObjectType VARCHAR(20));
CREATE TABLE OUDO (Code VARCHAR(50) NOT NULL PRIMARY KEY, Name VARCHAR(100), TableName VARCHAR(50), CanDefForm CHAR(1), CanFind CHAR(1));
CREATE TABLE UDO1 (Code VARCHAR(50) NOT NULL, ColAlias VARCHAR(50) NOT NULL, FormColumn CHAR(1), PRIMARY KEY (Code, ColAlias));
CREATE TABLE `@PMX_PLTY` (Code VARCHAR(50) NOT NULL PRIMARY KEY, Name VARCHAR(100));
