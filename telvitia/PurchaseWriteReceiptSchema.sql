-- Purchase write receipts: one durable row per purchase save attempt (RequestId), so a retry after
-- an unknown outcome replays the stored result instead of writing the purchase twice, and a closed
-- attempt stays closed (PurchaseWriteReceiptStore.cs).
-- Install/upgrade part: safe to run again. The program itself runs only the validation section
-- (PurchaseWriteReceiptSchema in PurchaseAsyncWriteServices.cs executes the text from its marker on, as one
-- batch inside the save transaction), so the marker section must stay last and hold no GO.
IF OBJECT_ID(N'dbo.PurchaseWriteReceiptsTb',N'U') IS NULL
CREATE TABLE dbo.PurchaseWriteReceiptsTb
(
    RequestId uniqueidentifier NOT NULL CONSTRAINT PK_PurchaseWriteReceiptsTb PRIMARY KEY,
    RequestFingerprint binary(32) NOT NULL,
    SourceFingerprint char(64) NOT NULL,
    OwnerEmployeeId nvarchar(50) NOT NULL,
    OwnerUser nvarchar(200) NOT NULL,
    OwnerRole nvarchar(50) NOT NULL,
    -- The saved purchase, or "ABANDONED:" + the request id for an attempt closed without one.
    PurchaseId nvarchar(50) NOT NULL CONSTRAINT UQ_PurchaseWriteReceiptsTb_PurchaseId UNIQUE,
    ResultXml nvarchar(max) NOT NULL,
    CreatedAtUtc datetime2(7) NOT NULL CONSTRAINT DF_PurchaseWriteReceiptsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME()
);
GO

-- Receipt compatibility validation v1
-- Fails (51080 missing, 51082 incompatible) before any receipt is read or written when the table
-- or a column the receipt store reads or writes is missing or of another type, or when the
-- primary key is not RequestId alone. Lengths match the store's parameters; a longer nvarchar is
-- accepted, while the fingerprints must be exact because they are compared byte for byte.
IF OBJECT_ID(N'dbo.PurchaseWriteReceiptsTb',N'U') IS NULL THROW 51080,N'مخطط استعادة المشتريات غير مثبت.',1;
IF EXISTS(SELECT 1 FROM (VALUES
        (N'dbo.PurchaseWriteReceiptsTb',N'RequestId',N'uniqueidentifier',16),
        (N'dbo.PurchaseWriteReceiptsTb',N'RequestFingerprint',N'binary',32),
        (N'dbo.PurchaseWriteReceiptsTb',N'SourceFingerprint',N'char',64),
        (N'dbo.PurchaseWriteReceiptsTb',N'OwnerEmployeeId',N'nvarchar',100),
        (N'dbo.PurchaseWriteReceiptsTb',N'OwnerUser',N'nvarchar',400),
        (N'dbo.PurchaseWriteReceiptsTb',N'OwnerRole',N'nvarchar',100),
        (N'dbo.PurchaseWriteReceiptsTb',N'PurchaseId',N'nvarchar',100),
        (N'dbo.PurchaseWriteReceiptsTb',N'ResultXml',N'nvarchar',-1),
        (N'dbo.PurchasesTb',N'PurchaseId',NULL,NULL),
        (N'dbo.PurchasesTb',N'TotalAmount',NULL,NULL),
        (N'dbo.JournalEntriesTb',N'SourceType',NULL,NULL),
        (N'dbo.JournalEntriesTb',N'SourceId',NULL,NULL)) AS expected(TableName,ColumnName,TypeName,MaxLength)
    WHERE NOT EXISTS(SELECT 1 FROM sys.columns c WHERE c.object_id=OBJECT_ID(expected.TableName,N'U') AND c.name=expected.ColumnName
        AND (expected.TypeName IS NULL OR (TYPE_NAME(c.user_type_id)=expected.TypeName AND c.is_nullable=0
            AND (c.max_length=expected.MaxLength OR (expected.TypeName=N'nvarchar' AND expected.MaxLength>0 AND (c.max_length=-1 OR c.max_length>expected.MaxLength)))))))
OR NOT EXISTS(SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE i.object_id=OBJECT_ID(N'dbo.PurchaseWriteReceiptsTb') AND i.is_primary_key=1 AND c.name=N'RequestId' AND ic.key_ordinal=1)
OR (SELECT COUNT(*) FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id WHERE i.object_id=OBJECT_ID(N'dbo.PurchaseWriteReceiptsTb') AND i.is_primary_key=1 AND ic.key_ordinal>0)<>1
    THROW 51082,N'مخطط استعادة المشتريات غير متوافق.',1;
