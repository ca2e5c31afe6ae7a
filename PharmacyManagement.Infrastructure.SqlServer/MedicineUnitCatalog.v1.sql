-- Medicine unit catalog v1: a medicine's sale units (SqlMedicineUnitCatalogRepository.cs,
-- MedicineUnitInvoiceBridge.cs). One catalog row per medicine, its unit rows, and one write
-- receipt per save attempt (RequestId) so a retry replays the stored revision.
-- Install: run once by an administrator (safe to run again); it creates the tables, then checks
-- them, and only then sets the version property the program looks for.
-- The program embeds this text and runs it as ONE batch after its own guard on every read and
-- save, where the tables already exist, so only the compatibility check acts. Keep it free of GO.
SET ANSI_NULLS ON;SET QUOTED_IDENTIFIER ON;
IF OBJECT_ID(N'dbo.MedicineUnitCatalogTb',N'U') IS NULL
CREATE TABLE dbo.MedicineUnitCatalogTb
(
    CatalogId uniqueidentifier NOT NULL CONSTRAINT PK_MedicineUnitCatalogTb PRIMARY KEY,
    -- One catalog per medicine: the bridge treats a medicine as defined only with exactly one row.
    MedName nvarchar(200) NOT NULL CONSTRAINT UQ_MedicineUnitCatalogTb_MedName UNIQUE,
    BaseUnitId uniqueidentifier NOT NULL,
    Revision bigint NOT NULL CONSTRAINT CK_MedicineUnitCatalogTb_Revision CHECK (Revision>0),
    CurrencyCode nvarchar(10) NOT NULL,
    -- The stock (in base units) the catalog was first created against.
    ConfirmedBaseStockQuantity int NOT NULL,
    CreatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_MedicineUnitCatalogTb_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
    UpdatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_MedicineUnitCatalogTb_UpdatedAtUtc DEFAULT SYSUTCDATETIME()
);
IF OBJECT_ID(N'dbo.MedicineUnitsTb',N'U') IS NULL
CREATE TABLE dbo.MedicineUnitsTb
(
    UnitId uniqueidentifier NOT NULL CONSTRAINT PK_MedicineUnitsTb PRIMARY KEY,
    CatalogId uniqueidentifier NOT NULL CONSTRAINT FK_MedicineUnitsTb_Catalog REFERENCES dbo.MedicineUnitCatalogTb(CatalogId),
    UnitName nvarchar(50) NOT NULL,
    BaseUnitsPerUnit int NOT NULL CONSTRAINT CK_MedicineUnitsTb_BaseUnitsPerUnit CHECK (BaseUnitsPerUnit>0),
    SellingPrice decimal(18,2) NOT NULL CONSTRAINT CK_MedicineUnitsTb_SellingPrice CHECK (SellingPrice>=0),
    BuyingPrice decimal(18,2) NOT NULL CONSTRAINT CK_MedicineUnitsTb_BuyingPrice CHECK (BuyingPrice>=0),
    -- Units left out of a save stay as inactive rows, so old invoice snapshots keep their unit id.
    IsActive bit NOT NULL,
    DisplayOrder int NOT NULL
);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name=N'IX_MedicineUnitsTb_CatalogId' AND object_id=OBJECT_ID(N'dbo.MedicineUnitsTb'))
CREATE INDEX IX_MedicineUnitsTb_CatalogId ON dbo.MedicineUnitsTb(CatalogId);
-- Name and order are unique among a catalog's active units only (the save deactivates all rows
-- first, then reactivates the listed ones); a violation surfaces as error 2601.
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name=N'UX_MedicineUnitsTb_ActiveName' AND object_id=OBJECT_ID(N'dbo.MedicineUnitsTb'))
CREATE UNIQUE INDEX UX_MedicineUnitsTb_ActiveName ON dbo.MedicineUnitsTb(CatalogId,UnitName) WHERE IsActive=1;
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name=N'UX_MedicineUnitsTb_ActiveOrder' AND object_id=OBJECT_ID(N'dbo.MedicineUnitsTb'))
CREATE UNIQUE INDEX UX_MedicineUnitsTb_ActiveOrder ON dbo.MedicineUnitsTb(CatalogId,DisplayOrder) WHERE IsActive=1;
IF OBJECT_ID(N'dbo.MedicineUnitWriteReceiptsTb',N'U') IS NULL
CREATE TABLE dbo.MedicineUnitWriteReceiptsTb
(
    RequestId uniqueidentifier NOT NULL CONSTRAINT PK_MedicineUnitWriteReceiptsTb PRIMARY KEY,
    CatalogId uniqueidentifier NOT NULL,
    MedicineName nvarchar(200) NOT NULL,
    ExpectedRevision bigint NOT NULL,
    ResultRevision bigint NOT NULL,
    -- SHA-256 of Payload, compared byte for byte on a replay.
    RequestFingerprint binary(32) NOT NULL,
    Payload varbinary(max) NOT NULL,
    OwnerUser nvarchar(200) NOT NULL,
    OwnerRole nvarchar(50) NOT NULL,
    CreatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_MedicineUnitWriteReceiptsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME()
);
-- Compatibility check: every column the program reads or writes must exist, NOT NULL, with the
-- type and byte length it sends (a longer nvarchar is accepted); core tables only need the column.
IF EXISTS(SELECT 1 FROM (VALUES
        (N'dbo.MedicineUnitCatalogTb',N'CatalogId',N'uniqueidentifier',16),(N'dbo.MedicineUnitCatalogTb',N'MedName',N'nvarchar',400),
        (N'dbo.MedicineUnitCatalogTb',N'BaseUnitId',N'uniqueidentifier',16),(N'dbo.MedicineUnitCatalogTb',N'Revision',N'bigint',8),
        (N'dbo.MedicineUnitCatalogTb',N'CurrencyCode',N'nvarchar',20),(N'dbo.MedicineUnitCatalogTb',N'ConfirmedBaseStockQuantity',N'int',4),
        (N'dbo.MedicineUnitCatalogTb',N'UpdatedAtUtc',NULL,NULL),
        (N'dbo.MedicineUnitsTb',N'UnitId',N'uniqueidentifier',16),(N'dbo.MedicineUnitsTb',N'CatalogId',N'uniqueidentifier',16),
        (N'dbo.MedicineUnitsTb',N'UnitName',N'nvarchar',100),(N'dbo.MedicineUnitsTb',N'BaseUnitsPerUnit',N'int',4),
        (N'dbo.MedicineUnitsTb',N'SellingPrice',N'decimal',9),(N'dbo.MedicineUnitsTb',N'BuyingPrice',N'decimal',9),
        (N'dbo.MedicineUnitsTb',N'IsActive',N'bit',1),(N'dbo.MedicineUnitsTb',N'DisplayOrder',N'int',4),
        (N'dbo.MedicineUnitWriteReceiptsTb',N'RequestId',N'uniqueidentifier',16),(N'dbo.MedicineUnitWriteReceiptsTb',N'CatalogId',N'uniqueidentifier',16),
        (N'dbo.MedicineUnitWriteReceiptsTb',N'MedicineName',N'nvarchar',400),(N'dbo.MedicineUnitWriteReceiptsTb',N'ExpectedRevision',N'bigint',8),
        (N'dbo.MedicineUnitWriteReceiptsTb',N'ResultRevision',N'bigint',8),(N'dbo.MedicineUnitWriteReceiptsTb',N'RequestFingerprint',N'binary',32),
        (N'dbo.MedicineUnitWriteReceiptsTb',N'Payload',N'varbinary',-1),(N'dbo.MedicineUnitWriteReceiptsTb',N'OwnerUser',N'nvarchar',400),
        (N'dbo.MedicineUnitWriteReceiptsTb',N'OwnerRole',N'nvarchar',100),
        (N'dbo.MedicineTb1',N'MedName',NULL,NULL),(N'dbo.MedicineTb1',N'MedQty',NULL,NULL),
        (N'dbo.CurrencySettingsTb',N'CurrencyCode',NULL,NULL),(N'dbo.CurrencySettingsTb',N'IsSystemCurrency',NULL,NULL),
        (N'dbo.AuditLogTb',N'Details',NULL,NULL)) AS expected(TableName,ColumnName,TypeName,MaxLength)
    WHERE NOT EXISTS(SELECT 1 FROM sys.columns c WHERE c.object_id=OBJECT_ID(expected.TableName,N'U') AND c.name=expected.ColumnName
        AND (expected.TypeName IS NULL OR (TYPE_NAME(c.user_type_id)=expected.TypeName AND c.is_nullable=0
            AND (c.max_length=expected.MaxLength OR (expected.TypeName=N'nvarchar' AND (c.max_length=-1 OR c.max_length>expected.MaxLength)))))))
    THROW 51103,N'مخطط وحدات الأصناف غير متوافق؛ لم تتغير البيانات.',1;
IF NOT EXISTS(SELECT 1 FROM sys.extended_properties WHERE class=0 AND name=N'PharmacyManagement.MedicineUnitCatalogVersion')
EXEC sys.sp_addextendedproperty @name=N'PharmacyManagement.MedicineUnitCatalogVersion',@value=N'1';
