-- Customer master request identity: one row per customer save attempt (RequestId), written in the
-- same transaction as the customer and its audit entry, so a retry after an unknown outcome reads
-- the stored result instead of saving twice (SqlCustomerMasterWriteRepository.cs, which refuses to
-- run unless these exact column shapes, the RequestId key and the trusted check are present).
-- One batch, no GO: CustomerMasterWriteSqlUiProbe.cs runs it as a single command. Safe to run again.
IF OBJECT_ID(N'dbo.CustomerMasterRequestsTb',N'U') IS NULL
CREATE TABLE dbo.CustomerMasterRequestsTb
(
    RequestId uniqueidentifier NOT NULL CONSTRAINT PK_CustomerMasterRequestsTb PRIMARY KEY,
    RequestKind tinyint NOT NULL,                 -- 1 create, 2 update
    TargetCustomerId nvarchar(50) NOT NULL,       -- empty for a create
    CustomerName nvarchar(200) NOT NULL,
    PhoneNumber nvarchar(50) NOT NULL,
    CustomerAddress nvarchar(300) NOT NULL,
    OwnerUser nvarchar(200) NOT NULL,
    OwnerRole nvarchar(50) NOT NULL,
    Outcome tinyint NOT NULL,                     -- 1 committed, 2 canceled
    CustomerId nvarchar(50) NULL,                 -- the customer written; NULL for a canceled attempt
    AuditId int NOT NULL,
    ExecutedUser nvarchar(200) NOT NULL,
    ExecutedRole nvarchar(50) NOT NULL,
    FinalizedAtUtc datetime2(7) NOT NULL,
    -- A create has no target and an update has one; a committed attempt names a real customer
    -- (the update's own target), a canceled one names none.
    CONSTRAINT CK_CustomerMasterRequestsTb_Request CHECK (
        ((RequestKind=1 AND TargetCustomerId=N'') OR (RequestKind=2 AND TargetCustomerId<>N'' AND TargetCustomerId<>N'0'))
        AND ((Outcome=1 AND CustomerId IS NOT NULL AND CustomerId<>N'0' AND (RequestKind=1 OR CustomerId=TargetCustomerId))
          OR (Outcome=2 AND CustomerId IS NULL))
        AND AuditId>0)
);
