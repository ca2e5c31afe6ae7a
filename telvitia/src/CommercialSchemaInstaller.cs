/*
 * Installs a set of commercial sales, inventory-lot, e-invoice, prescription and claims tables
 * into an existing SQL Server database, and reports whether the commercial selling mode may run on
 * it. Install checks the request flags and confirms the database name ends in a test suffix. It
 * then has the server verify the backup and runs SchemaSql and ValidateSchema inside one
 * transaction, so a failure at either step rolls every statement back.
 * EnsureTargetIsClearlyNamedTestDatabase, EnsureSchemaInstallPermission and IsInstalled are
 * separate probes that open a closed connection themselves and close only what they opened.
 * IsFullCommercialMode and EnsureRequestedCommercialModeIsReady read the settings rows that
 * SchemaSql seeds, using the caller's open connection and transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
namespace telvitia {
    /// <summary>
    /// Installs the isolated Saudi commercial schema only when every requested fail-closed gate is re-verified after DDL.
    ///
    ///  We keep this boundary explicit because installing new commercial objects into a live POS database is operationally
    ///  irreversible by ordinary rollback procedures.  The legacy POS must remain on its old services when this migration
    ///  is refused or rolled back after a failed schema validation.
    /// </summary>
    internal static class CommercialSchemaInstaller {
        /// <summary>Server-side check used before opening a transaction; object creation alone is not authority to alter an existing schema.</summary>
        internal const string SchemaInstallPermissionSql = "SELECT CASE WHEN\nHAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CREATE TABLE') = 1 AND\nHAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER') = 1 AND\nHAS_PERMS_BY_NAME(N'dbo', 'SCHEMA', 'ALTER') = 1\nTHEN 1 ELSE 0 END;";
        /// <summary>
        /// One batch in which each CREATE, ALTER or INSERT runs only when its object, column,
        /// constraint or row is absent. Rerunning it therefore changes nothing, and a database
        /// holding an older subset gains only the missing pieces; WITH VALUES writes the default
        /// into existing rows. The seeds leave everything switched off: Mode Disabled, all four
        /// features Disabled, LocalSandboxEnabled 0, and the SalesInvoice counter at 1. Triggers go
        /// through EXEC because CREATE TRIGGER must start its own batch. TotalEquation accepts
        /// Inclusive 115 − 15 = 100 or Exclusive 100 − 10 + 13.5 = 103.5. CustomersBillsTb,
        /// MedicineTb1 and PurchaseDetailsTb are referenced but never created here, so they must
        /// already exist.
        /// </summary>
        internal const string SchemaSql = @"
IF OBJECT_ID('dbo.CommercialSchemaVersionsTb', 'U') IS NULL CREATE TABLE dbo.CommercialSchemaVersionsTb (VersionNo INT NOT NULL PRIMARY KEY, AppliedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_CommercialSchemaVersionsTb_AppliedAtUtc DEFAULT SYSUTCDATETIME());
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialSchemaVersionsTb WHERE VersionNo = 1) INSERT INTO dbo.CommercialSchemaVersionsTb (VersionNo) VALUES (1);
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialSchemaVersionsTb WHERE VersionNo = 2) INSERT INTO dbo.CommercialSchemaVersionsTb (VersionNo) VALUES (2);
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialSchemaVersionsTb WHERE VersionNo = 3) INSERT INTO dbo.CommercialSchemaVersionsTb (VersionNo) VALUES (3);
IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL CREATE TABLE dbo.CommercialOperationalSettingsTb (SettingKey NVARCHAR(50) NOT NULL PRIMARY KEY, SettingValue NVARCHAR(100) NOT NULL, UpdatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_CommercialOperationalSettingsTb_UpdatedAtUtc DEFAULT SYSUTCDATETIME());
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WHERE SettingKey = N'Mode') INSERT INTO dbo.CommercialOperationalSettingsTb (SettingKey, SettingValue) VALUES (N'Mode', N'Disabled');
IF OBJECT_ID('dbo.SaudiFeatureSettingsTb', 'U') IS NULL CREATE TABLE dbo.SaudiFeatureSettingsTb (FeatureKey NVARCHAR(80) NOT NULL CONSTRAINT PK_SaudiFeatureSettingsTb PRIMARY KEY, FeatureMode NVARCHAR(20) NOT NULL, UpdatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_SaudiFeatureSettingsTb_UpdatedAtUtc DEFAULT SYSUTCDATETIME(), UpdatedBy NVARCHAR(200) NOT NULL CONSTRAINT DF_SaudiFeatureSettingsTb_UpdatedBy DEFAULT N'System', CONSTRAINT CK_SaudiFeatureSettingsTb_Key CHECK (FeatureKey IN (N'CommercialSales', N'EInvoice', N'Rsd', N'Nphies')), CONSTRAINT CK_SaudiFeatureSettingsTb_Mode CHECK (FeatureMode IN (N'Disabled', N'Simulator', N'Test')));
IF OBJECT_ID('dbo.SaudiFeatureSettingsAuditTb', 'U') IS NULL CREATE TABLE dbo.SaudiFeatureSettingsAuditTb (AuditId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SaudiFeatureSettingsAuditTb PRIMARY KEY, FeatureKey NVARCHAR(80) NOT NULL, PreviousMode NVARCHAR(20) NOT NULL, NewMode NVARCHAR(20) NOT NULL, ChangeReason NVARCHAR(500) NOT NULL, ChangedBy NVARCHAR(200) NOT NULL, ChangedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_SaudiFeatureSettingsAuditTb_ChangedAtUtc DEFAULT SYSUTCDATETIME(), CONSTRAINT FK_SaudiFeatureSettingsAuditTb_Feature FOREIGN KEY (FeatureKey) REFERENCES dbo.SaudiFeatureSettingsTb(FeatureKey));
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=N'CommercialSales') INSERT INTO dbo.SaudiFeatureSettingsTb (FeatureKey, FeatureMode) VALUES (N'CommercialSales', N'Disabled');
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=N'EInvoice') INSERT INTO dbo.SaudiFeatureSettingsTb (FeatureKey, FeatureMode) VALUES (N'EInvoice', N'Disabled');
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=N'Rsd') INSERT INTO dbo.SaudiFeatureSettingsTb (FeatureKey, FeatureMode) VALUES (N'Rsd', N'Disabled');
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=N'Nphies') INSERT INTO dbo.SaudiFeatureSettingsTb (FeatureKey, FeatureMode) VALUES (N'Nphies', N'Disabled');
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_SaudiFeatureSettingsAuditTb_Feature_ChangedAtUtc' AND object_id=OBJECT_ID(N'dbo.SaudiFeatureSettingsAuditTb')) CREATE INDEX IX_SaudiFeatureSettingsAuditTb_Feature_ChangedAtUtc ON dbo.SaudiFeatureSettingsAuditTb(FeatureKey, ChangedAtUtc DESC);
IF OBJECT_ID('dbo.trg_SaudiFeatureSettingsAuditTb_AppendOnly', 'TR') IS NULL EXEC('CREATE TRIGGER dbo.trg_SaudiFeatureSettingsAuditTb_AppendOnly ON dbo.SaudiFeatureSettingsAuditTb AFTER UPDATE, DELETE AS BEGIN SET NOCOUNT ON; RAISERROR(''Saudi feature-setting audit records are append-only.'', 16, 1); ROLLBACK TRANSACTION; RETURN; END');
IF OBJECT_ID('dbo.CommercialEInvoiceSettingsTb', 'U') IS NULL CREATE TABLE dbo.CommercialEInvoiceSettingsTb (SettingsId INT NOT NULL CONSTRAINT PK_CommercialEInvoiceSettingsTb PRIMARY KEY CONSTRAINT CK_CommercialEInvoiceSettingsTb_Singleton CHECK (SettingsId = 1), SellerName NVARCHAR(200) NULL, SellerVatNumber NVARCHAR(50) NULL, LocalSandboxEnabled BIT NOT NULL CONSTRAINT DF_CommercialEInvoiceSettingsTb_LocalSandboxEnabled DEFAULT 0, UpdatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_CommercialEInvoiceSettingsTb_UpdatedAtUtc DEFAULT SYSUTCDATETIME());
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialEInvoiceSettingsTb WHERE SettingsId = 1) INSERT INTO dbo.CommercialEInvoiceSettingsTb (SettingsId, LocalSandboxEnabled) VALUES (1, 0);
IF OBJECT_ID('dbo.CommercialCountersTb', 'U') IS NULL CREATE TABLE dbo.CommercialCountersTb (CounterKey NVARCHAR(50) NOT NULL PRIMARY KEY, NextValue BIGINT NOT NULL CONSTRAINT CK_CommercialCountersTb_NextValue CHECK (NextValue > 0));
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialCountersTb WHERE CounterKey = N'SalesInvoice') INSERT INTO dbo.CommercialCountersTb (CounterKey, NextValue) VALUES (N'SalesInvoice', 1);
IF OBJECT_ID('dbo.SalesInvoicesTb', 'U') IS NULL
CREATE TABLE dbo.SalesInvoicesTb (
 InvoiceId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, InvoiceNumber BIGINT NOT NULL, InvoiceType NVARCHAR(30) NOT NULL,
 Status NVARCHAR(20) NOT NULL, OriginalInvoiceId UNIQUEIDENTIFIER NULL, CustomerId NVARCHAR(50) NULL, CustomerNameSnapshot NVARCHAR(200) NULL, CustomerPhoneSnapshot NVARCHAR(50) NULL, CustomerAddressSnapshot NVARCHAR(300) NULL, PatientId NVARCHAR(50) NULL,
 CurrencyCode NVARCHAR(10) NOT NULL, ExchangeRate DECIMAL(18,6) NOT NULL, PriceTaxMode NVARCHAR(20) NOT NULL CONSTRAINT DF_SalesInvoicesTb_PriceTaxMode DEFAULT N'Exclusive', GrossTotal DECIMAL(18,2) NOT NULL,
 DiscountTotal DECIMAL(18,2) NOT NULL, TaxTotal DECIMAL(18,2) NOT NULL, NetTotal DECIMAL(18,2) NOT NULL,
 IssuedAtUtc DATETIME2 NOT NULL, IssuedBy NVARCHAR(200) NOT NULL, Notes NVARCHAR(1000) NULL,
 CONSTRAINT UX_SalesInvoicesTb_Number UNIQUE (InvoiceNumber), CONSTRAINT FK_SalesInvoicesTb_OriginalInvoice FOREIGN KEY (OriginalInvoiceId) REFERENCES dbo.SalesInvoicesTb(InvoiceId),
 CONSTRAINT CK_SalesInvoicesTb_Totals CHECK (GrossTotal >= 0 AND DiscountTotal >= 0 AND TaxTotal >= 0 AND NetTotal >= 0));
IF COL_LENGTH('dbo.SalesInvoicesTb', 'CustomerNameSnapshot') IS NULL ALTER TABLE dbo.SalesInvoicesTb ADD CustomerNameSnapshot NVARCHAR(200) NULL;
IF COL_LENGTH('dbo.SalesInvoicesTb', 'CustomerPhoneSnapshot') IS NULL ALTER TABLE dbo.SalesInvoicesTb ADD CustomerPhoneSnapshot NVARCHAR(50) NULL;
IF COL_LENGTH('dbo.SalesInvoicesTb', 'CustomerAddressSnapshot') IS NULL ALTER TABLE dbo.SalesInvoicesTb ADD CustomerAddressSnapshot NVARCHAR(300) NULL;
IF COL_LENGTH('dbo.SalesInvoicesTb', 'PriceTaxMode') IS NULL ALTER TABLE dbo.SalesInvoicesTb ADD PriceTaxMode NVARCHAR(20) NOT NULL CONSTRAINT DF_SalesInvoicesTb_PriceTaxMode DEFAULT N'Exclusive' WITH VALUES;
IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_SalesInvoicesTb_PriceTaxMode' AND parent_object_id = OBJECT_ID(N'dbo.SalesInvoicesTb')) ALTER TABLE dbo.SalesInvoicesTb ADD CONSTRAINT CK_SalesInvoicesTb_PriceTaxMode CHECK (PriceTaxMode IN (N'Exclusive', N'Inclusive'));
IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE name = N'CK_SalesInvoicesTb_TotalEquation' AND parent_object_id = OBJECT_ID(N'dbo.SalesInvoicesTb')) ALTER TABLE dbo.SalesInvoicesTb ADD CONSTRAINT CK_SalesInvoicesTb_TotalEquation CHECK ((PriceTaxMode = N'Inclusive' AND GrossTotal - DiscountTotal = NetTotal) OR (PriceTaxMode = N'Exclusive' AND GrossTotal - DiscountTotal + TaxTotal = NetTotal));
IF OBJECT_ID('dbo.SalesInvoiceLinesTb', 'U') IS NULL
CREATE TABLE dbo.SalesInvoiceLinesTb (
 LineId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, InvoiceId UNIQUEIDENTIFIER NOT NULL, LineNumber INT NOT NULL,
 MedName NVARCHAR(200) NOT NULL, Gtin NVARCHAR(20) NULL, Quantity DECIMAL(18,3) NOT NULL,
 UnitPrice DECIMAL(18,2) NOT NULL, DiscountAmount DECIMAL(18,2) NOT NULL, InvoiceDiscountAllocation DECIMAL(18,2) NOT NULL, TaxRate DECIMAL(9,4) NOT NULL,
 TaxAmount DECIMAL(18,2) NOT NULL, LineTotal DECIMAL(18,2) NOT NULL, UnitCost DECIMAL(18,2) NULL, CostTotal DECIMAL(18,2) NOT NULL,
 CONSTRAINT FK_SalesInvoiceLinesTb_Invoice FOREIGN KEY (InvoiceId) REFERENCES dbo.SalesInvoicesTb(InvoiceId),
 CONSTRAINT UX_SalesInvoiceLinesTb_InvoiceLine UNIQUE (InvoiceId, LineNumber),
 CONSTRAINT CK_SalesInvoiceLinesTb_Quantity CHECK (Quantity > 0));
IF COL_LENGTH('dbo.SalesInvoiceLinesTb', 'CostTotal') IS NULL ALTER TABLE dbo.SalesInvoiceLinesTb ADD CostTotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_SalesInvoiceLinesTb_CostTotal DEFAULT 0 WITH VALUES;
IF COL_LENGTH('dbo.SalesInvoiceLinesTb', 'InvoiceDiscountAllocation') IS NULL ALTER TABLE dbo.SalesInvoiceLinesTb ADD InvoiceDiscountAllocation DECIMAL(18,2) NOT NULL CONSTRAINT DF_SalesInvoiceLinesTb_InvoiceDiscountAllocation DEFAULT 0 WITH VALUES;
IF OBJECT_ID('dbo.InventoryLotsTb', 'U') IS NULL
CREATE TABLE dbo.InventoryLotsTb (
 LotId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, MedName NVARCHAR(200) NOT NULL, Gtin NVARCHAR(20) NULL,
 SerialNumber NVARCHAR(100) NULL, BatchNumber NVARCHAR(100) NOT NULL, ProductionDate DATE NULL, ExpiryDate DATE NOT NULL,
 SupplierName NVARCHAR(200) NULL, PurchaseDetailId NVARCHAR(50) NULL, UnitCost DECIMAL(18,2) NOT NULL,
 QuantityReceived DECIMAL(18,3) NOT NULL, QuantityRemaining DECIMAL(18,3) NOT NULL, IsRecalled BIT NOT NULL CONSTRAINT DF_InventoryLotsTb_IsRecalled DEFAULT 0,
 CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_InventoryLotsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
 CONSTRAINT CK_InventoryLotsTb_Quantity CHECK (QuantityReceived >= 0 AND QuantityRemaining >= 0 AND QuantityRemaining <= QuantityReceived),
 CONSTRAINT CK_InventoryLotsTb_Dates CHECK (ProductionDate IS NULL OR ExpiryDate > ProductionDate));
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_InventoryLotsTb_Fefo' AND object_id=OBJECT_ID('dbo.InventoryLotsTb'))
CREATE INDEX IX_InventoryLotsTb_Fefo ON dbo.InventoryLotsTb(MedName, IsRecalled, ExpiryDate, QuantityRemaining);
IF OBJECT_ID('dbo.LotAllocationsTb', 'U') IS NULL
CREATE TABLE dbo.LotAllocationsTb (
 AllocationId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, InvoiceLineId UNIQUEIDENTIFIER NULL, LotId UNIQUEIDENTIFIER NOT NULL,
 MovementType NVARCHAR(30) NOT NULL, Quantity DECIMAL(18,3) NOT NULL, UnitCost DECIMAL(18,2) NOT NULL, CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_LotAllocationsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
 CONSTRAINT FK_LotAllocationsTb_Lot FOREIGN KEY (LotId) REFERENCES dbo.InventoryLotsTb(LotId),
 CONSTRAINT FK_LotAllocationsTb_Line FOREIGN KEY (InvoiceLineId) REFERENCES dbo.SalesInvoiceLinesTb(LineId), CONSTRAINT CK_LotAllocationsTb_Quantity CHECK (Quantity > 0));
IF OBJECT_ID('dbo.EInvoiceOutboxTb', 'U') IS NULL
CREATE TABLE dbo.EInvoiceOutboxTb (
 OutboxId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, InvoiceId UNIQUEIDENTIFIER NOT NULL, Uuid UNIQUEIDENTIFIER NOT NULL,
 CounterValue BIGINT NOT NULL, PreviousHash NVARCHAR(200) NULL, DocumentHash NVARCHAR(200) NOT NULL, XmlPayload NVARCHAR(MAX) NOT NULL,
 QrTlvBase64 NVARCHAR(MAX) NULL, Status NVARCHAR(30) NOT NULL, AttemptCount INT NOT NULL CONSTRAINT DF_EInvoiceOutboxTb_AttemptCount DEFAULT 0,
 LastError NVARCHAR(1000) NULL, CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_EInvoiceOutboxTb_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
 CONSTRAINT UX_EInvoiceOutboxTb_Invoice UNIQUE (InvoiceId), CONSTRAINT UX_EInvoiceOutboxTb_Counter UNIQUE(CounterValue), CONSTRAINT FK_EInvoiceOutboxTb_Invoice FOREIGN KEY (InvoiceId) REFERENCES dbo.SalesInvoicesTb(InvoiceId));
IF OBJECT_ID('dbo.PatientsTb', 'U') IS NULL
CREATE TABLE dbo.PatientsTb (PatientId NVARCHAR(50) NOT NULL PRIMARY KEY, FullName NVARCHAR(200) NOT NULL, Mobile NVARCHAR(50) NULL, Allergies NVARCHAR(MAX) NULL, CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_PatientsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME());
IF OBJECT_ID('dbo.PrescriptionsTb', 'U') IS NULL
CREATE TABLE dbo.PrescriptionsTb (PrescriptionId NVARCHAR(80) NOT NULL PRIMARY KEY, PatientId NVARCHAR(50) NOT NULL, PrescriberName NVARCHAR(200) NOT NULL, IssuedAtUtc DATETIME2 NOT NULL, ExpiresAtUtc DATETIME2 NOT NULL, Status NVARCHAR(30) NOT NULL, RawPayload NVARCHAR(MAX) NULL, CONSTRAINT FK_PrescriptionsTb_Patient FOREIGN KEY (PatientId) REFERENCES dbo.PatientsTb(PatientId));
IF OBJECT_ID('dbo.PrescriptionItemsTb', 'U') IS NULL
CREATE TABLE dbo.PrescriptionItemsTb (PrescriptionItemId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, PrescriptionId NVARCHAR(80) NOT NULL, DrugCode NVARCHAR(100) NOT NULL, DrugName NVARCHAR(200) NULL, PrescribedQuantity DECIMAL(18,3) NOT NULL, DispensedQuantity DECIMAL(18,3) NOT NULL CONSTRAINT DF_PrescriptionItemsTb_DispensedQuantity DEFAULT 0, CONSTRAINT FK_PrescriptionItemsTb_Prescription FOREIGN KEY (PrescriptionId) REFERENCES dbo.PrescriptionsTb(PrescriptionId), CONSTRAINT CK_PrescriptionItemsTb_Quantity CHECK (PrescribedQuantity > 0 AND DispensedQuantity >= 0 AND DispensedQuantity <= PrescribedQuantity));
IF OBJECT_ID('dbo.DispensesTb', 'U') IS NULL
CREATE TABLE dbo.DispensesTb (DispenseId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, PrescriptionId NVARCHAR(80) NOT NULL, InvoiceId UNIQUEIDENTIFIER NULL, DispensedBy NVARCHAR(200) NOT NULL, DispensedAtUtc DATETIME2 NOT NULL, AuditNote NVARCHAR(1000) NULL, CONSTRAINT FK_DispensesTb_Prescription FOREIGN KEY (PrescriptionId) REFERENCES dbo.PrescriptionsTb(PrescriptionId), CONSTRAINT FK_DispensesTb_Invoice FOREIGN KEY (InvoiceId) REFERENCES dbo.SalesInvoicesTb(InvoiceId));
IF OBJECT_ID('dbo.DispenseItemsTb', 'U') IS NULL
CREATE TABLE dbo.DispenseItemsTb (DispenseItemId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, DispenseId UNIQUEIDENTIFIER NOT NULL, PrescriptionItemId UNIQUEIDENTIFIER NOT NULL, Quantity DECIMAL(18,3) NOT NULL, CONSTRAINT FK_DispenseItemsTb_Dispense FOREIGN KEY (DispenseId) REFERENCES dbo.DispensesTb(DispenseId), CONSTRAINT FK_DispenseItemsTb_PrescriptionItem FOREIGN KEY (PrescriptionItemId) REFERENCES dbo.PrescriptionItemsTb(PrescriptionItemId), CONSTRAINT CK_DispenseItemsTb_Quantity CHECK (Quantity > 0));
IF OBJECT_ID('dbo.ClaimsTb', 'U') IS NULL
CREATE TABLE dbo.ClaimsTb (ClaimId NVARCHAR(80) NOT NULL PRIMARY KEY, PatientId NVARCHAR(50) NOT NULL, InvoiceId UNIQUEIDENTIFIER NULL, PayerCode NVARCHAR(80) NOT NULL, Status NVARCHAR(30) NOT NULL, Amount DECIMAL(18,2) NOT NULL, ExternalReference NVARCHAR(200) NULL, LastError NVARCHAR(1000) NULL, CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_ClaimsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME(), CONSTRAINT FK_ClaimsTb_Patient FOREIGN KEY (PatientId) REFERENCES dbo.PatientsTb(PatientId), CONSTRAINT FK_ClaimsTb_Invoice FOREIGN KEY (InvoiceId) REFERENCES dbo.SalesInvoicesTb(InvoiceId));
IF OBJECT_ID('dbo.PriorAuthorizationsTb', 'U') IS NULL
CREATE TABLE dbo.PriorAuthorizationsTb (RequestId NVARCHAR(80) NOT NULL PRIMARY KEY, PatientId NVARCHAR(50) NOT NULL, DrugCode NVARCHAR(100) NOT NULL, Status NVARCHAR(30) NOT NULL, ExternalReference NVARCHAR(200) NULL, LastError NVARCHAR(1000) NULL, CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_PriorAuthorizationsTb_CreatedAtUtc DEFAULT SYSUTCDATETIME(), CONSTRAINT FK_PriorAuthorizationsTb_Patient FOREIGN KEY (PatientId) REFERENCES dbo.PatientsTb(PatientId));
IF OBJECT_ID('dbo.IntegrationOutboxTb', 'U') IS NULL
CREATE TABLE dbo.IntegrationOutboxTb (OutboxId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, MessageType NVARCHAR(80) NOT NULL, AggregateId NVARCHAR(100) NOT NULL, Payload NVARCHAR(MAX) NOT NULL, Status NVARCHAR(30) NOT NULL, AttemptCount INT NOT NULL CONSTRAINT DF_IntegrationOutboxTb_AttemptCount DEFAULT 0, NextAttemptAtUtc DATETIME2 NULL, LastError NVARCHAR(1000) NULL, CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_IntegrationOutboxTb_CreatedAtUtc DEFAULT SYSUTCDATETIME());
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SalesInvoicesTb_Customer') ALTER TABLE dbo.SalesInvoicesTb WITH CHECK ADD CONSTRAINT FK_SalesInvoicesTb_Customer FOREIGN KEY (CustomerId) REFERENCES dbo.CustomersBillsTb(CustomerId);
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SalesInvoicesTb_Patient') ALTER TABLE dbo.SalesInvoicesTb WITH CHECK ADD CONSTRAINT FK_SalesInvoicesTb_Patient FOREIGN KEY (PatientId) REFERENCES dbo.PatientsTb(PatientId);
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SalesInvoiceLinesTb_Medicine') ALTER TABLE dbo.SalesInvoiceLinesTb WITH CHECK ADD CONSTRAINT FK_SalesInvoiceLinesTb_Medicine FOREIGN KEY (MedName) REFERENCES dbo.MedicineTb1(MedName);
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryLotsTb_Medicine') ALTER TABLE dbo.InventoryLotsTb WITH CHECK ADD CONSTRAINT FK_InventoryLotsTb_Medicine FOREIGN KEY (MedName) REFERENCES dbo.MedicineTb1(MedName);
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryLotsTb_PurchaseDetail') ALTER TABLE dbo.InventoryLotsTb WITH CHECK ADD CONSTRAINT FK_InventoryLotsTb_PurchaseDetail FOREIGN KEY (PurchaseDetailId) REFERENCES dbo.PurchaseDetailsTb(DetailId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_SalesInvoicesTb_Customer_IssuedAtUtc' AND object_id=OBJECT_ID(N'dbo.SalesInvoicesTb')) CREATE INDEX IX_SalesInvoicesTb_Customer_IssuedAtUtc ON dbo.SalesInvoicesTb(CustomerId, IssuedAtUtc DESC);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_SalesInvoicesTb_Patient_IssuedAtUtc' AND object_id=OBJECT_ID(N'dbo.SalesInvoicesTb')) CREATE INDEX IX_SalesInvoicesTb_Patient_IssuedAtUtc ON dbo.SalesInvoicesTb(PatientId, IssuedAtUtc DESC) WHERE PatientId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_SalesInvoiceLinesTb_MedName' AND object_id=OBJECT_ID(N'dbo.SalesInvoiceLinesTb')) CREATE INDEX IX_SalesInvoiceLinesTb_MedName ON dbo.SalesInvoiceLinesTb(MedName);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_InventoryLotsTb_PurchaseDetailId' AND object_id=OBJECT_ID(N'dbo.InventoryLotsTb')) CREATE INDEX IX_InventoryLotsTb_PurchaseDetailId ON dbo.InventoryLotsTb(PurchaseDetailId) WHERE PurchaseDetailId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_IntegrationOutboxTb_Status_NextAttemptAtUtc' AND object_id=OBJECT_ID(N'dbo.IntegrationOutboxTb')) CREATE INDEX IX_IntegrationOutboxTb_Status_NextAttemptAtUtc ON dbo.IntegrationOutboxTb(Status, NextAttemptAtUtc) WHERE Status IN (N'Pending', N'Retry');
IF OBJECT_ID('dbo.trg_SalesInvoicesTb_Immutable', 'TR') IS NULL EXEC('CREATE TRIGGER dbo.trg_SalesInvoicesTb_Immutable ON dbo.SalesInvoicesTb AFTER UPDATE, DELETE AS BEGIN SET NOCOUNT ON; IF EXISTS (SELECT 1 FROM deleted WHERE Status = ''Issued'') BEGIN RAISERROR(''Issued invoices are immutable; use a credit or debit note.'', 16, 1); ROLLBACK TRANSACTION; RETURN; END END');
IF OBJECT_ID('dbo.trg_SalesInvoiceLinesTb_Immutable', 'TR') IS NULL EXEC('CREATE TRIGGER dbo.trg_SalesInvoiceLinesTb_Immutable ON dbo.SalesInvoiceLinesTb AFTER INSERT, UPDATE, DELETE AS BEGIN SET NOCOUNT ON; IF EXISTS (SELECT 1 FROM inserted i INNER JOIN dbo.SalesInvoicesTb h ON h.InvoiceId=i.InvoiceId WHERE h.Status=''Issued'') OR EXISTS (SELECT 1 FROM deleted d INNER JOIN dbo.SalesInvoicesTb h ON h.InvoiceId=d.InvoiceId WHERE h.Status=''Issued'') BEGIN RAISERROR(''Issued invoice lines are immutable.'', 16, 1); ROLLBACK TRANSACTION; RETURN; END END');
IF OBJECT_ID('dbo.trg_LotAllocationsTb_Immutable', 'TR') IS NULL EXEC('CREATE TRIGGER dbo.trg_LotAllocationsTb_Immutable ON dbo.LotAllocationsTb AFTER INSERT, UPDATE, DELETE AS BEGIN SET NOCOUNT ON; IF EXISTS (SELECT 1 FROM inserted a INNER JOIN dbo.SalesInvoiceLinesTb l ON l.LineId=a.InvoiceLineId INNER JOIN dbo.SalesInvoicesTb h ON h.InvoiceId=l.InvoiceId WHERE h.Status=''Issued'') OR EXISTS (SELECT 1 FROM deleted a INNER JOIN dbo.SalesInvoiceLinesTb l ON l.LineId=a.InvoiceLineId INNER JOIN dbo.SalesInvoicesTb h ON h.InvoiceId=l.InvoiceId WHERE h.Status=''Issued'') BEGIN RAISERROR(''Issued invoice lot allocations are immutable.'', 16, 1); ROLLBACK TRANSACTION; RETURN; END END');
IF OBJECT_ID('dbo.trg_EInvoiceOutboxTb_Immutable', 'TR') IS NULL EXEC('CREATE TRIGGER dbo.trg_EInvoiceOutboxTb_Immutable ON dbo.EInvoiceOutboxTb AFTER UPDATE, DELETE AS BEGIN SET NOCOUNT ON; RAISERROR(''Electronic invoice artifacts are append-only.'', 16, 1); ROLLBACK TRANSACTION; RETURN; END');
";
        /// <summary>Guards the intentionally narrow first-phase installer against production/unverifiable execution.</summary>
        public static void Validate(CommercialMigrationRequest request) {
            // Four conditions must all hold: the request is non-null, IsTestDatabase is set,
            // AcknowledgeNoHistoricalLotBackfill is set, and VerifiedBackupPath is non-blank with
            // a .bak extension in any letter case. For example, pos.BAK passes, while pos.bak.zip
            // and a path with no extension fail. Only the flags and the path text are examined
            // here; whether the file exists and can be read is left to VerifyBackupForTargetServer
            // on the server.
            if (request == null || !request.IsTestDatabase || !request.AcknowledgeNoHistoricalLotBackfill || string.IsNullOrWhiteSpace(request.VerifiedBackupPath) ||
                !string.Equals(Path.GetExtension(request.VerifiedBackupPath), ".bak", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("لن يتم تثبيت نموذج الدفعات والفواتير التجارية إلا على قاعدة اختبار وبعد اختيار نسخة احتياطية موجودة وتأكيد عدم ترحيل الأرصدة التاريخية تلقائياً.");
        }
        /// <summary>Executes one idempotent transaction and leaves commercial features disabled until explicit activation.</summary>
        public static void Install(SqlConnection connection, CommercialMigrationRequest request) {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // Validate runs before the connection is touched, so a refused request costs no round
            // trip to the server.
            Validate(request);
            // Records whether this call does the opening, so the finally block closes only a
            // connection opened here. A connection that the caller passed in already open is left
            // open afterwards.
            var opened = connection.State != ConnectionState.Open;
            try {
                if (opened) connection.Open();
                // The name check and the backup check both run before the transaction starts, so a
                // refused target never receives a DDL statement.
                AssertClearlyNamedTestDatabase(connection);
                // This takes the same path that Validate accepted. Any SqlException from the
                // server-side verification propagates and stops Install before SchemaSql runs.
                VerifyBackupForTargetServer(connection, request.VerifiedBackupPath);
                // The command is bound to the transaction because SqlCommand requires it while the
                // connection has a pending local transaction. Both objects are disposed when the
                // block ends, whatever the outcome.
                using (var tx = connection.BeginTransaction()) using (var cmd = new SqlCommand(SchemaSql, connection, tx)) {
                    // ValidateSchema runs on the same transaction, so it sees the uncommitted
                    // objects the batch just created. If the batch or the validation throws, the
                    // catch rolls back every table, column and seed row the batch added and
                    // rethrows. Commit is reached only after both succeed.
                    try { cmd.CommandTimeout = 60; cmd.ExecuteNonQuery(); ValidateSchema(connection, tx); tx.Commit(); }
                    catch { tx.Rollback(); throw; }
                }
            } finally { if (opened && connection.State != ConnectionState.Closed) connection.Close(); }
        }
        /// <summary>Checks a SQL-authored backup against the target server without changing database rows.</summary>
        /// <remarks>The backup is server-side evidence, not proof of the operator's identity.  We open a
        /// separate master connection with matching credentials and inspect only backup metadata; this refuses
        /// a backup that cannot currently be read by the target server.</remarks>
        /// <param name="targetConnection">Open connection to the database that will later receive the schema migration.</param>
        /// <param name="backupPath">Backup path visible to the same SQL Server service; never to the Windows client's process.</param>
        public static void VerifyBackupForTargetServer(SqlConnection targetConnection, string backupPath) {
            if (targetConnection == null) throw new ArgumentNullException(nameof(targetConnection));
            // Repeats the extension test from Validate because this public method can be called on
            // its own. Only the path text is judged locally; existence and readability are judged
            // by the SQL Server service.
            if (string.IsNullOrWhiteSpace(backupPath) || !string.Equals(Path.GetExtension(backupPath), ".bak", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("يلزم تمرير نسخة SQL Server بصيغة .bak موجودة قبل تثبيت المخطط التجاري.");

            // Copies every setting from the target's connection string and replaces only the
            // catalog with master. The check therefore runs on the same server under the same
            // login, but outside the database being migrated.
            var masterBuilder = new SqlConnectionStringBuilder(targetConnection.ConnectionString) { InitialCatalog = "master" };
            // A second connection keeps this check outside any transaction on the target
            // connection. The using block disposes it, and so closes it, even when verification
            // throws.
            using (var masterConnection = new SqlConnection(masterBuilder.ConnectionString))
            using (var command = new SqlCommand("RESTORE VERIFYONLY FROM DISK = @BackupPath;", masterConnection)) {
                // Verifying a backup set can take far longer than the schema batch, so this
                // command gets 120 seconds against the installer's 60.
                command.CommandTimeout = 120;
                // The path travels as a parameter capped at 260 characters rather than being
                // spliced into the SQL text. Path.GetFullPath leaves an absolute path unchanged
                // and resolves a relative one against this process's current directory before
                // sending it.
                command.Parameters.Add("@BackupPath", SqlDbType.NVarChar, 260).Value = Path.GetFullPath(backupPath);
                masterConnection.Open();
                // No result is read. Success is simply the absence of an exception, and a backup
                // the server cannot open or verify surfaces to the caller as a SqlException.
                command.ExecuteNonQuery();
            }
        }
        /// <summary>Allows non-schema administrative commands such as rollback only on a database with an unmistakable test name.</summary>
        public static void EnsureTargetIsClearlyNamedTestDatabase(SqlConnection connection) {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // Same ownership rule as Install: only a connection opened by this call is closed in
            // the finally block.
            var opened = connection.State != ConnectionState.Open;
            try {
                if (opened) connection.Open();
                // Throws InvalidOperationException for a name such as PharmacyDb; the finally
                // block still closes a connection that was opened here.
                AssertClearlyNamedTestDatabase(connection);
            } finally { if (opened && connection.State != ConnectionState.Closed) connection.Close(); }
        }
        /// <summary>Rejects installer accounts without DDL rights before any schema statement is attempted.</summary>
        public static void EnsureSchemaInstallPermission(SqlConnection connection) {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // Tracks ownership of the open so a caller's already-open connection is returned in
            // the same state.
            var opened = connection.State != ConnectionState.Open;
            try {
                if (opened) connection.Open();
                using (var command = new SqlCommand(SchemaInstallPermissionSql, connection)) {
                    // The query yields 1 only when all three permissions hold: CREATE TABLE and
                    // ALTER on the current database, and ALTER on the dbo schema. Any missing
                    // right gives 0 and throws UnauthorizedAccessException. Nothing is changed and
                    // no transaction is used, so the probe can run before Install.
                    if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new UnauthorizedAccessException("حساب SQL الحالي لا يملك صلاحيات إنشاء وتعديل مخطط قاعدة QA المطلوبة للتثبيت.");
                }
            } finally { if (opened && connection.State != ConnectionState.Closed) connection.Close(); }
        }
        /// <summary>Detects whether the commercial tables already exist without claiming that they are ready to activate.</summary>
        public static bool IsInstalled(SqlConnection connection) {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            var opened = connection.State != ConnectionState.Open;
            // The open happens before the try, so if Open itself throws there is nothing for the
            // finally block to close.
            if (opened) connection.Open();
            try {
                // The presence of the one user table SalesInvoicesTb is the whole test. The other
                // commercial objects and the settings rows are not consulted here; ValidateSchema
                // and IsFullCommercialMode look at those.
                using (var command = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.SalesInvoicesTb', 'U') IS NULL THEN 0 ELSE 1 END", connection))
                    return Convert.ToInt32(command.ExecuteScalar()) == 1;
            } finally { if (opened) connection.Close(); }
        }

        /// <summary>A saved request alone is not authority to sell once inventory quantities disagree with lot remainders.</summary>
        public static bool IsFullCommercialMode(SqlConnection connection, SqlTransaction transaction) {
            // This method neither opens nor closes the connection, so it must already be open. The
            // caller's transaction is attached so the gate queries read within that same
            // transaction.
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // Every IF ends the batch with RETURN before the final SELECT, so any failed gate
            // leaves no result set. The gates require: the Mode row set to FullCommercial,
            // CommercialSales in Test, EInvoice in Simulator or Test, the SettingsId 1 row with
            // LocalSandboxEnabled 1 and a non-blank SellerName and SellerVatNumber (a NULL fails
            // LEN), and each medicine's MedQty equal to the sum of QuantityRemaining over its
            // lots. For example, MedQty 10 against lots with 4 and 5 remaining gives 9, so the
            // mode is refused. A medicine with no lots counts as 0 through ISNULL, so MedQty 0
            // passes.
            using (var command = new SqlCommand(@"
IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WHERE SettingKey = N'Mode' AND SettingValue = N'FullCommercial') RETURN;
IF OBJECT_ID('dbo.SaudiFeatureSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey = N'CommercialSales' AND FeatureMode = N'Test') RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey = N'EInvoice' AND FeatureMode IN (N'Simulator', N'Test')) RETURN;
IF OBJECT_ID('dbo.CommercialEInvoiceSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialEInvoiceSettingsTb WHERE SettingsId = 1 AND LocalSandboxEnabled = 1 AND LEN(LTRIM(RTRIM(SellerName))) > 0 AND LEN(LTRIM(RTRIM(SellerVatNumber))) > 0) RETURN;
IF EXISTS (
    SELECT 1 FROM dbo.MedicineTb1 m
    OUTER APPLY (SELECT ISNULL(SUM(l.QuantityRemaining), 0) AS LotQuantity FROM dbo.InventoryLotsTb l WHERE l.MedName = m.MedName) lots
    WHERE CONVERT(DECIMAL(18,3), m.MedQty) <> lots.LotQuantity
) RETURN;
SELECT CAST(1 AS INT);", connection, transaction)) {
                // ExecuteScalar returns null when the batch exited through RETURN, because no
                // SELECT ran.
                var value = command.ExecuteScalar();
                // True only when the final SELECT produced 1. Both the null from an early RETURN
                // and a DBNull count as not ready.
                return value != null && value != DBNull.Value && Convert.ToInt32(value) == 1;
            }
        }

        /// <summary>Exposes the owner-controlled switch without allowing this service to re-enable itself.</summary>
        public static bool IsFullCommercialModeRequested(SqlConnection connection, SqlTransaction transaction) {
            // Delegates to SqlInventoryPostRepository and returns its answer unchanged. Whether
            // the requested mode is actually usable is judged separately by IsFullCommercialMode.
            return PharmacyManagement.Infrastructure.SqlServer.SqlInventoryPostRepository.IsFullCommercialModeRequested(connection, transaction);
        }

        /// <summary>Stops misconfigured commercial selling until inventory and operational gates are repaired.</summary>
        public static void EnsureRequestedCommercialModeIsReady(SqlConnection connection, SqlTransaction transaction) {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // There are three outcomes. When the mode is not requested, the method returns
            // quietly. When it is requested and every gate passes, it returns quietly. When it is
            // requested but any gate fails, it throws. Because the OR short-circuits, the gate
            // batch runs only when the request flag is set.
            if (!IsFullCommercialModeRequested(connection, transaction) || IsFullCommercialMode(connection, transaction)) return;
            // The exception is the only signal. Nothing here changes the Mode row or any feature
            // setting, so the caller's sale is stopped until the settings or the lot quantities
            // are corrected.
            throw new InvalidOperationException("تم طلب وضع البيع التجاري، لكن تسوية الرصيد المجمع مع الدفعات غير مكتملة. أوقف البيع وصحح الجرد؛ لن يعود النظام تلقائياً إلى مسار البيع القديم.");
        }

        /// <remarks>Explicit test markers keep routine PharmacyDb connection strings away from DDL.</remarks>
        private static void AssertClearlyNamedTestDatabase(SqlConnection connection) {
            string name;
            // Convert.ToString turns DBNull into an empty string and the ?? covers a null result,
            // so the name check always receives a non-null string.
            using (var command = new SqlCommand("SELECT DB_NAME()", connection)) name = Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
            // An empty or unmatched name throws before any transaction or DDL, which keeps
            // databases with ordinary names out of both Install and the standalone check.
            if (!IsClearlyNamedTestDatabase(name))
                throw new InvalidOperationException("يجب أن ينتهي اسم قاعدة الاختبار بـ _test أو _qa أو _sandbox. تم إيقاف التثبيت لحماية بيانات التشغيل.");
        }

        /// <summary>
        /// After trimming, the name must have at least one character, then an underscore, then
        /// test, qa or sandbox at the very end, in any letter case. For example, pharmacy_qa and "
        /// pos_TEST " match; qa, _test, test_pharmacy and PharmacyDb do not, because .+ needs a
        /// character before the underscore and $ anchors the suffix. A blank name is refused before
        /// the regex runs.
        /// </summary>
        internal static bool IsClearlyNamedTestDatabase(string databaseName) =>
            !string.IsNullOrWhiteSpace(databaseName) && Regex.IsMatch(databaseName.Trim(), @".+_(test|qa|sandbox)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>Requires every table and constraint referenced by the non-fiscal foundation before committing.</summary>
        private static void ValidateSchema(SqlConnection connection, SqlTransaction transaction) {
            // Yields 0 when any listed object is absent; the thrown exception then reaches
            // Install's catch, which rolls the open transaction back. The query requires eight
            // columns across SalesInvoicesTb, SalesInvoiceLinesTb and InventoryLotsTb, eight
            // further tables looked up with OBJECT_ID, and five foreign keys found by name in
            // sys.foreign_keys. It runs on the installer's transaction, so objects created moments
            // earlier in the same batch are visible to it.
            using (var command = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID('dbo.CommercialSchemaVersionsTb', 'U') IS NULL OR
 COL_LENGTH('dbo.SalesInvoicesTb', 'InvoiceId') IS NULL OR COL_LENGTH('dbo.SalesInvoicesTb', 'GrossTotal') IS NULL OR
 COL_LENGTH('dbo.SalesInvoiceLinesTb', 'TaxAmount') IS NULL OR COL_LENGTH('dbo.SalesInvoiceLinesTb', 'CostTotal') IS NULL OR COL_LENGTH('dbo.SalesInvoiceLinesTb', 'InvoiceDiscountAllocation') IS NULL OR COL_LENGTH('dbo.SalesInvoicesTb', 'CustomerNameSnapshot') IS NULL OR COL_LENGTH('dbo.SalesInvoicesTb', 'PriceTaxMode') IS NULL OR COL_LENGTH('dbo.InventoryLotsTb', 'BatchNumber') IS NULL OR
 OBJECT_ID('dbo.PrescriptionItemsTb', 'U') IS NULL OR OBJECT_ID('dbo.DispenseItemsTb', 'U') IS NULL OR
 OBJECT_ID('dbo.EInvoiceOutboxTb', 'U') IS NULL OR OBJECT_ID('dbo.CommercialEInvoiceSettingsTb', 'U') IS NULL OR OBJECT_ID('dbo.CommercialCountersTb', 'U') IS NULL OR OBJECT_ID('dbo.SaudiFeatureSettingsTb', 'U') IS NULL OR OBJECT_ID('dbo.SaudiFeatureSettingsAuditTb', 'U') IS NULL OR
 NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SalesInvoicesTb_Customer') OR NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SalesInvoicesTb_Patient') OR
 NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_SalesInvoiceLinesTb_Medicine') OR NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryLotsTb_Medicine') OR
 NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryLotsTb_PurchaseDetail') THEN 0 ELSE 1 END", connection, transaction))
                if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new InvalidOperationException("مخطط النظام التجاري الموجود غير مكتمل أو مختلف عن الإصدار المطلوب؛ لم يتم اعتماد الترحيل.");
        }
    }
}
