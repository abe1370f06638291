/*
 * Brings a SQL Server database up to the schema the CFDI 4.0 invoicing code expects by sending a
 * fixed series of T-SQL batches through ExecuteNonQuery from one static method. Each batch first
 * checks the catalog with OBJECT_ID, COL_LENGTH, sys.indexes and similar views. It creates a
 * table, column, index, constraint or seed row only when that object is absent. A repeat run
 * therefore adds only what is still missing, except the view, which is redefined on every run. The
 * batches run in a fixed order inside a single try, and the traceability step runs last.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Takes no input and returns nothing; the target database is whatever ExecuteNonQuery
        /// connects to. The order of the batches matters in two places. PagosCFDI must be created
        /// or completed before the sequence batch inspects its IdPagoCFDI column. The
        /// Articulos/EsquemasImpuesto batch also adds columns before later statements in that same
        /// batch read or constrain them.
        /// </summary>
        public static void AsegurarCamposCFDI40()
        {
            // An exception from any batch jumps straight to the catch, so every batch after it and
            // the traceability step are skipped on that run. Batches already executed are not
            // undone here.
            try
            {
                // Creates Facturas in full when it is absent; when it exists, adds each missing
                // CFDI 4.0 column through its own COL_LENGTH check. A NOT NULL column added to a
                // populated table needs a default to fill the existing rows, hence the named
                // defaults on EsFacturaGlobal (0) and EstatusSAT ('Pendiente'). The (Serie, Folio)
                // constraint is looked up in sys.indexes because SQL Server backs a UNIQUE
                // constraint with an index of the same name. If existing rows already repeat a
                // pair, such as two rows with Serie 'A' and Folio 10, the ALTER raises an error
                // and the catch ends the run.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Facturas]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Facturas](
        [IdFactura] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Serie] NVARCHAR(10) NOT NULL,
        [Folio] INT NOT NULL,
        [UUID] NVARCHAR(100) NULL,
        [Fecha] DATETIME NOT NULL DEFAULT GETDATE(),
        [IdCliente] INT NOT NULL,
        [Subtotal] DECIMAL(18,2) NOT NULL,
        [IVA] DECIMAL(18,2) NOT NULL,
        [Total] DECIMAL(18,2) NOT NULL,
        [Estatus] NVARCHAR(30) NOT NULL DEFAULT 'Pendiente Timbrado',
        [EstatusSAT] NVARCHAR(30) NOT NULL DEFAULT 'Pendiente',
        [MetodoPago] NVARCHAR(3) NULL,
        [FormaPago] NVARCHAR(3) NULL,
        [UsoCFDI] NVARCHAR(10) NULL,
        [RegimenFiscal] NVARCHAR(10) NULL,
        [EsFacturaGlobal] BIT NOT NULL DEFAULT 0,
        [GlobalPeriodicidad] NVARCHAR(2) NULL,
        [GlobalMeses] NVARCHAR(2) NULL,
        [GlobalAnio] NVARCHAR(4) NULL,
        [IdVenta] INT NULL
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Facturas','UUID') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [UUID] NVARCHAR(100) NULL;

    IF COL_LENGTH('dbo.Facturas','MetodoPago') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [MetodoPago] NVARCHAR(3) NULL;

    IF COL_LENGTH('dbo.Facturas','FormaPago') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [FormaPago] NVARCHAR(3) NULL;

    IF COL_LENGTH('dbo.Facturas','UsoCFDI') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [UsoCFDI] NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Facturas','RegimenFiscal') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [RegimenFiscal] NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Facturas','EsFacturaGlobal') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [EsFacturaGlobal] BIT NOT NULL CONSTRAINT [DF_Facturas_EsFacturaGlobal] DEFAULT(0);

    IF COL_LENGTH('dbo.Facturas','GlobalPeriodicidad') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [GlobalPeriodicidad] NVARCHAR(2) NULL;

    IF COL_LENGTH('dbo.Facturas','GlobalMeses') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [GlobalMeses] NVARCHAR(2) NULL;

    IF COL_LENGTH('dbo.Facturas','GlobalAnio') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [GlobalAnio] NVARCHAR(4) NULL;

    IF COL_LENGTH('dbo.Facturas','EstatusSAT') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [EstatusSAT] NVARCHAR(30) NOT NULL CONSTRAINT [DF_Facturas_EstatusSAT] DEFAULT('Pendiente');

    -- Garantizar unicidad de (Serie, Folio) para evitar folios duplicados
    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE object_id = OBJECT_ID('dbo.Facturas','U')
          AND name = 'UQ_Facturas_Serie_Folio')
        ALTER TABLE [dbo].[Facturas]
            ADD CONSTRAINT [UQ_Facturas_Serie_Folio] UNIQUE ([Serie], [Folio]);
END");

                // FacturasDetalle is created only when missing, and an existing table gets no
                // column checks. Precision differs by column: Cantidad keeps 4 decimals and
                // ValorUnitario keeps 6, while Descuento, Importe, IVA and Total keep 2.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[FacturasDetalle]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[FacturasDetalle](
        [IdFacturaDetalle] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdFactura] INT NOT NULL,
        [ClaveProdServ] NVARCHAR(10) NOT NULL,
        [ClaveUnidad] NVARCHAR(10) NOT NULL,
        [Descripcion] NVARCHAR(1000) NOT NULL,
        [Cantidad] DECIMAL(18,4) NOT NULL,
        [ValorUnitario] DECIMAL(18,6) NOT NULL,
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Importe] DECIMAL(18,2) NOT NULL,
        [IVA] DECIMAL(18,2) NOT NULL,
        [Total] DECIMAL(18,2) NOT NULL
    )
END");

                // Creates PagosCFDI together with its IdFactura index, or adds the missing columns
                // and the index to an existing table. Moneda and EstatusSAT are NOT NULL, so their
                // defaults ('MXN' and 'Pendiente') are what rows already present receive. The
                // index lookup is filtered by object_id because index names are unique only within
                // a table, so a same-named index elsewhere must not count.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[PagosCFDI]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[PagosCFDI](
        [IdPagoCFDI] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Folio] NVARCHAR(30) NULL,
        [IdFactura] INT NOT NULL,
        [UUIDFactura] NVARCHAR(100) NULL,
        [UUID] NVARCHAR(100) NULL,
        [XMLTimbrado] NVARCHAR(MAX) NULL,
        [RutaXML] NVARCHAR(500) NULL,
        [RutaPDF] NVARCHAR(500) NULL,
        [FechaComprobante] DATETIME NULL,
        [FechaPago] DATETIME NOT NULL DEFAULT GETDATE(),
        [FechaTimbrado] DATETIME NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [Moneda] NVARCHAR(3) NOT NULL DEFAULT 'MXN',
        [FormaPago] NVARCHAR(3) NOT NULL,
        [RetencionRESICO] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Estatus] NVARCHAR(30) NOT NULL DEFAULT 'Pendiente',
        [EstatusSAT] NVARCHAR(30) NOT NULL DEFAULT 'Pendiente',
        [FechaCreacion] DATETIME NOT NULL DEFAULT GETDATE()
    );

    CREATE INDEX [IX_PagosCFDI_IdFactura] ON [dbo].[PagosCFDI]([IdFactura]);
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.PagosCFDI','Folio') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [Folio] NVARCHAR(30) NULL;
    IF COL_LENGTH('dbo.PagosCFDI','UUID') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [UUID] NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.PagosCFDI','XMLTimbrado') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [XMLTimbrado] NVARCHAR(MAX) NULL;
    IF COL_LENGTH('dbo.PagosCFDI','RutaXML') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [RutaXML] NVARCHAR(500) NULL;
    IF COL_LENGTH('dbo.PagosCFDI','RutaPDF') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [RutaPDF] NVARCHAR(500) NULL;
    IF COL_LENGTH('dbo.PagosCFDI','FechaComprobante') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [FechaComprobante] DATETIME NULL;
    IF COL_LENGTH('dbo.PagosCFDI','Moneda') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [Moneda] NVARCHAR(3) NOT NULL CONSTRAINT [DF_PagosCFDI_Moneda] DEFAULT('MXN');
    IF COL_LENGTH('dbo.PagosCFDI','FechaTimbrado') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [FechaTimbrado] DATETIME NULL;
    IF COL_LENGTH('dbo.PagosCFDI','EstatusSAT') IS NULL
        ALTER TABLE [dbo].[PagosCFDI] ADD [EstatusSAT] NVARCHAR(30) NOT NULL CONSTRAINT [DF_PagosCFDI_EstatusSAT] DEFAULT('Pendiente');

    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'IX_PagosCFDI_IdFactura'
          AND object_id = OBJECT_ID(N'[dbo].[PagosCFDI]'))
    BEGIN
        CREATE INDEX [IX_PagosCFDI_IdFactura] ON [dbo].[PagosCFDI]([IdFactura]);
    END
END");

                // When IdPagoCFDI exists but is not an IDENTITY column, inserts that omit it need
                // another source of values. Instead of rebuilding the column, the batch creates
                // the sequence dbo.Seq_PagosCFDI_IdPagoCFDI starting after the current maximum. A
                // maximum of 41 gives START WITH 42, and an empty table gives 1. It then binds
                // NEXT VALUE FOR that sequence as the column default. CREATE SEQUENCE needs a
                // literal start value, so the statement is built as text and run through
                // sp_executesql. No default is added if the column already has any default
                // constraint.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[PagosCFDI]', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCFDI','IdPagoCFDI') IS NOT NULL
BEGIN
    DECLARE @isIdentity BIT = 0;
    SELECT @isIdentity = c.is_identity
    FROM sys.columns c
    WHERE c.object_id = OBJECT_ID(N'dbo.PagosCFDI')
      AND c.name = 'IdPagoCFDI';

    IF ISNULL(@isIdentity, 0) = 0
    BEGIN
        DECLARE @seqName SYSNAME = N'Seq_PagosCFDI_IdPagoCFDI';
        DECLARE @fullSeq NVARCHAR(300) = N'dbo.' + @seqName;

        IF OBJECT_ID(@fullSeq, 'SO') IS NULL
        BEGIN
            DECLARE @nextValue INT = ISNULL((SELECT MAX(CONVERT(INT, IdPagoCFDI)) + 1 FROM dbo.PagosCFDI), 1);
            DECLARE @sqlSeq NVARCHAR(MAX) = N'CREATE SEQUENCE ' + @fullSeq + N' AS INT START WITH ' + CONVERT(NVARCHAR(20), @nextValue) + N' INCREMENT BY 1;';
            EXEC sp_executesql @sqlSeq;
        END

        IF NOT EXISTS (
            SELECT 1
            FROM sys.default_constraints dc
            INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
            WHERE dc.parent_object_id = OBJECT_ID(N'dbo.PagosCFDI')
              AND c.name = 'IdPagoCFDI')
        BEGIN
            ALTER TABLE dbo.PagosCFDI
            ADD CONSTRAINT DF_PagosCFDI_IdPagoCFDI DEFAULT (NEXT VALUE FOR dbo.Seq_PagosCFDI_IdPagoCFDI) FOR IdPagoCFDI;
        END
    END
END");

                // Creates PagosCFDIDetalle with indexes on IdPagoCFDI and IdFactura, or completes
                // an existing table. The Monto and MonedaDR columns, when added, are NOT NULL with
                // defaults 0 and 'MXN', which is what existing rows receive. Each index is checked
                // separately, so a table that has only one of them gets the other.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[PagosCFDIDetalle]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[PagosCFDIDetalle](
        [IdPagoCFDIDetalle] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdPagoCFDI] INT NOT NULL,
        [IdFactura] INT NOT NULL,
        [UUIDFactura] NVARCHAR(100) NULL,
        [MonedaDR] NVARCHAR(3) NOT NULL DEFAULT 'MXN',
        [Monto] DECIMAL(18,2) NOT NULL
    );

    CREATE INDEX [IX_PagosCFDIDetalle_IdPagoCFDI] ON [dbo].[PagosCFDIDetalle]([IdPagoCFDI]);
    CREATE INDEX [IX_PagosCFDIDetalle_IdFactura] ON [dbo].[PagosCFDIDetalle]([IdFactura]);
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.PagosCFDIDetalle','UUIDFactura') IS NULL
        ALTER TABLE [dbo].[PagosCFDIDetalle] ADD [UUIDFactura] NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','MonedaDR') IS NULL
        ALTER TABLE [dbo].[PagosCFDIDetalle] ADD [MonedaDR] NVARCHAR(3) NOT NULL CONSTRAINT [DF_PagosCFDIDetalle_MonedaDR] DEFAULT('MXN');
    IF COL_LENGTH('dbo.PagosCFDIDetalle','Monto') IS NULL
        ALTER TABLE [dbo].[PagosCFDIDetalle] ADD [Monto] DECIMAL(18,2) NOT NULL CONSTRAINT [DF_PagosCFDIDetalle_Monto] DEFAULT(0);

    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'IX_PagosCFDIDetalle_IdPagoCFDI'
          AND object_id = OBJECT_ID(N'[dbo].[PagosCFDIDetalle]'))
    BEGIN
        CREATE INDEX [IX_PagosCFDIDetalle_IdPagoCFDI] ON [dbo].[PagosCFDIDetalle]([IdPagoCFDI]);
    END

    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'IX_PagosCFDIDetalle_IdFactura'
          AND object_id = OBJECT_ID(N'[dbo].[PagosCFDIDetalle]'))
    BEGIN
        CREATE INDEX [IX_PagosCFDIDetalle_IdFactura] ON [dbo].[PagosCFDIDetalle]([IdFactura]);
    END
END");

                // RelacionCFDI and its IdFacturaOrigen index are created only when the table is
                // absent; an existing table is left unchanged. IdFacturaRelacionada is nullable,
                // so a row can carry UUIDRelacionado with no local invoice id.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[RelacionCFDI]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[RelacionCFDI](
        [IdRelacionCFDI] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdFacturaOrigen] INT NOT NULL,
        [IdFacturaRelacionada] INT NULL,
        [UUIDOrigen] NVARCHAR(100) NULL,
        [UUIDRelacionado] NVARCHAR(100) NULL,
        [TipoRelacion] NVARCHAR(2) NOT NULL,
        [RetencionRESICO] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [FechaCreacion] DATETIME NOT NULL DEFAULT GETDATE()
    );

    CREATE INDEX [IX_RelacionCFDI_IdFacturaOrigen] ON [dbo].[RelacionCFDI]([IdFacturaOrigen]);
END");

                // Adds tax fields to Articulos when that table exists, creates or completes the
                // EsquemasImpuesto catalog with seed rows IVA16 and EXENTO, and links the two
                // tables. Rates are fractions from 0 to 1. The update runs only on the run that
                // adds IdEsquemaImpuesto, dividing percents by 100: IVA 16 becomes TasaIVA
                // 0.160000, while 0.16 and exactly 1 stay unchanged. The CHECK and foreign-key
                // constraints use WITH NOCHECK, so existing rows are not validated. The view uses
                // each article value, falling back to the scheme's when the article's is NULL, or
                // blank for ObjetoImp. EXEC defers compiling statements on columns added earlier
                // in this batch, and lets CREATE/ALTER VIEW begin its own batch.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Articulos','ObjetoImpCFDI') IS NULL
        ALTER TABLE dbo.Articulos ADD ObjetoImpCFDI NVARCHAR(2) NULL;

    IF COL_LENGTH('dbo.Articulos','TasaIVA') IS NULL
        ALTER TABLE dbo.Articulos ADD TasaIVA DECIMAL(18,6) NULL;

    IF COL_LENGTH('dbo.Articulos','TasaIEPS') IS NULL
        ALTER TABLE dbo.Articulos ADD TasaIEPS DECIMAL(18,6) NULL;

    IF COL_LENGTH('dbo.Articulos','TasaRetencionISR') IS NULL
        ALTER TABLE dbo.Articulos ADD TasaRetencionISR DECIMAL(18,6) NULL;

    IF COL_LENGTH('dbo.Articulos','TasaRetencionIVA') IS NULL
        ALTER TABLE dbo.Articulos ADD TasaRetencionIVA DECIMAL(18,6) NULL;
END

IF OBJECT_ID('dbo.EsquemasImpuesto','U') IS NULL
BEGIN
    CREATE TABLE dbo.EsquemasImpuesto(
        IdEsquemaImpuesto INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Clave NVARCHAR(30) NULL,
        Nombre NVARCHAR(120) NOT NULL,
        ObjetoImp NVARCHAR(2) NULL,
        TasaIVA DECIMAL(18,6) NULL,
        TasaIEPS DECIMAL(18,6) NULL,
        TasaRetencionISR DECIMAL(18,6) NULL,
        TasaRetencionIVA DECIMAL(18,6) NULL,
        Activo BIT NOT NULL CONSTRAINT DF_EsquemasImpuesto_Activo DEFAULT(1)
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.EsquemasImpuesto','Clave') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD Clave NVARCHAR(30) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','Nombre') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD Nombre NVARCHAR(120) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','ObjetoImp') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD ObjetoImp NVARCHAR(2) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','TasaIVA') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD TasaIVA DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','TasaIEPS') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD TasaIEPS DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','TasaRetencionISR') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD TasaRetencionISR DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','TasaRetencionIVA') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD TasaRetencionIVA DECIMAL(18,6) NULL;
    IF COL_LENGTH('dbo.EsquemasImpuesto','Activo') IS NULL
        ALTER TABLE dbo.EsquemasImpuesto ADD Activo BIT NOT NULL CONSTRAINT DF_EsquemasImpuesto_Activo_2 DEFAULT(1);
END

IF OBJECT_ID('dbo.EsquemasImpuesto','U') IS NOT NULL
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'UX_EsquemasImpuesto_Clave'
          AND object_id = OBJECT_ID(N'dbo.EsquemasImpuesto'))
    BEGIN
        CREATE UNIQUE INDEX UX_EsquemasImpuesto_Clave
        ON dbo.EsquemasImpuesto(Clave)
        WHERE Clave IS NOT NULL;
    END

    IF NOT EXISTS (
        SELECT 1
        FROM sys.check_constraints
        WHERE name = 'CK_EsquemasImpuesto_ObjetoImp'
          AND parent_object_id = OBJECT_ID(N'dbo.EsquemasImpuesto'))
    BEGIN
        ALTER TABLE dbo.EsquemasImpuesto WITH NOCHECK
        ADD CONSTRAINT CK_EsquemasImpuesto_ObjetoImp
        CHECK (ObjetoImp IS NULL OR ObjetoImp IN ('01','02','03'));
    END

    IF NOT EXISTS (
        SELECT 1
        FROM sys.check_constraints
        WHERE name = 'CK_EsquemasImpuesto_Tasas_Rango'
          AND parent_object_id = OBJECT_ID(N'dbo.EsquemasImpuesto'))
    BEGIN
        ALTER TABLE dbo.EsquemasImpuesto WITH NOCHECK
        ADD CONSTRAINT CK_EsquemasImpuesto_Tasas_Rango
        CHECK (
            (TasaIVA IS NULL OR (TasaIVA >= 0 AND TasaIVA <= 1))
            AND (TasaIEPS IS NULL OR (TasaIEPS >= 0 AND TasaIEPS <= 1))
            AND (TasaRetencionISR IS NULL OR (TasaRetencionISR >= 0 AND TasaRetencionISR <= 1))
            AND (TasaRetencionIVA IS NULL OR (TasaRetencionIVA >= 0 AND TasaRetencionIVA <= 1))
        );
    END

    EXEC(N'IF NOT EXISTS (SELECT 1 FROM dbo.EsquemasImpuesto WHERE Clave = N''IVA16'')
    BEGIN
        INSERT INTO dbo.EsquemasImpuesto
        (Clave, Nombre, ObjetoImp, TasaIVA, TasaIEPS, TasaRetencionISR, TasaRetencionIVA, Activo)
        VALUES
        (N''IVA16'', N''IVA 16% traslado'', N''02'', 0.160000, NULL, NULL, NULL, 1);
    END');

    EXEC(N'IF NOT EXISTS (SELECT 1 FROM dbo.EsquemasImpuesto WHERE Clave = N''EXENTO'')
    BEGIN
        INSERT INTO dbo.EsquemasImpuesto
        (Clave, Nombre, ObjetoImp, TasaIVA, TasaIEPS, TasaRetencionISR, TasaRetencionIVA, Activo)
        VALUES
        (N''EXENTO'', N''Exento / No objeto'', N''01'', NULL, NULL, NULL, NULL, 1);
    END');
END

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND OBJECT_ID('dbo.EsquemasImpuesto','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','IdEsquemaImpuesto') IS NULL
BEGIN
    ALTER TABLE dbo.Articulos ADD IdEsquemaImpuesto INT NULL;

    IF COL_LENGTH('dbo.Articulos','TasaIVA') IS NOT NULL
    BEGIN
        IF COL_LENGTH('dbo.Articulos','IVA') IS NOT NULL
            EXEC(N'UPDATE dbo.Articulos
                  SET TasaIVA = CASE
                      WHEN TasaIVA IS NULL AND IVA IS NOT NULL THEN ROUND(IVA / 100.0, 6)
                      WHEN TasaIVA IS NOT NULL AND TasaIVA > 1 THEN ROUND(TasaIVA / 100.0, 6)
                      ELSE TasaIVA END
                  WHERE (TasaIVA IS NULL AND IVA IS NOT NULL)
                     OR (TasaIVA IS NOT NULL AND TasaIVA > 1);');
        ELSE
            EXEC(N'UPDATE dbo.Articulos
                  SET TasaIVA = CASE
                      WHEN TasaIVA IS NOT NULL AND TasaIVA > 1 THEN ROUND(TasaIVA / 100.0, 6)
                      ELSE TasaIVA END
                  WHERE TasaIVA IS NOT NULL AND TasaIVA > 1;');
    END
END

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND OBJECT_ID('dbo.EsquemasImpuesto','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','IdEsquemaImpuesto') IS NOT NULL
BEGIN
    IF NOT EXISTS (
        SELECT 1
        FROM sys.foreign_keys
        WHERE name = 'FK_Articulos_EsquemasImpuesto'
          AND parent_object_id = OBJECT_ID(N'dbo.Articulos'))
    BEGIN
        ALTER TABLE dbo.Articulos WITH NOCHECK
        ADD CONSTRAINT FK_Articulos_EsquemasImpuesto
        FOREIGN KEY (IdEsquemaImpuesto)
        REFERENCES dbo.EsquemasImpuesto(IdEsquemaImpuesto);
    END

    IF NOT EXISTS (
        SELECT 1
        FROM sys.indexes
        WHERE name = 'IX_Articulos_IdEsquemaImpuesto'
          AND object_id = OBJECT_ID(N'dbo.Articulos'))
    BEGIN
        CREATE INDEX IX_Articulos_IdEsquemaImpuesto ON dbo.Articulos(IdEsquemaImpuesto);
    END
END

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
BEGIN
    IF NOT EXISTS (
        SELECT 1
        FROM sys.check_constraints
        WHERE name = 'CK_Articulos_ObjetoImpCFDI'
          AND parent_object_id = OBJECT_ID(N'dbo.Articulos'))
    BEGIN
        IF COL_LENGTH('dbo.Articulos','ObjetoImpCFDI') IS NOT NULL
            EXEC(N'ALTER TABLE dbo.Articulos WITH NOCHECK
                  ADD CONSTRAINT CK_Articulos_ObjetoImpCFDI
                  CHECK (ObjetoImpCFDI IS NULL OR ObjetoImpCFDI IN (''01'',''02'',''03''));');
    END

    IF NOT EXISTS (
        SELECT 1
        FROM sys.check_constraints
        WHERE name = 'CK_Articulos_TasasCFDI_Rango'
          AND parent_object_id = OBJECT_ID(N'dbo.Articulos'))
    BEGIN
        IF COL_LENGTH('dbo.Articulos','TasaIVA') IS NOT NULL
           AND COL_LENGTH('dbo.Articulos','TasaIEPS') IS NOT NULL
           AND COL_LENGTH('dbo.Articulos','TasaRetencionISR') IS NOT NULL
           AND COL_LENGTH('dbo.Articulos','TasaRetencionIVA') IS NOT NULL
            EXEC(N'ALTER TABLE dbo.Articulos WITH NOCHECK
                  ADD CONSTRAINT CK_Articulos_TasasCFDI_Rango
                  CHECK (
                      (TasaIVA IS NULL OR (TasaIVA >= 0 AND TasaIVA <= 1))
                      AND (TasaIEPS IS NULL OR (TasaIEPS >= 0 AND TasaIEPS <= 1))
                      AND (TasaRetencionISR IS NULL OR (TasaRetencionISR >= 0 AND TasaRetencionISR <= 1))
                      AND (TasaRetencionIVA IS NULL OR (TasaRetencionIVA >= 0 AND TasaRetencionIVA <= 1))
                  );');
    END
END

IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND OBJECT_ID('dbo.EsquemasImpuesto','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_articulos_impuestos','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_articulos_impuestos AS
              SELECT
                  a.IdArticulo,
                  a.Clave,
                  a.Nombre,
                  a.IdEsquemaImpuesto,
                  ei.Clave AS EsquemaClave,
                  ei.Nombre AS EsquemaNombre,
                  COALESCE(NULLIF(LTRIM(RTRIM(a.ObjetoImpCFDI)) COLLATE DATABASE_DEFAULT, ''''), ei.ObjetoImp COLLATE DATABASE_DEFAULT) AS ObjetoImpAplicado,
                  COALESCE(a.TasaIVA, ei.TasaIVA) AS TasaIVAAplicada,
                  COALESCE(a.TasaIEPS, ei.TasaIEPS) AS TasaIEPSAplicada,
                  COALESCE(a.TasaRetencionISR, ei.TasaRetencionISR) AS TasaRetencionISRAplicada,
                  COALESCE(a.TasaRetencionIVA, ei.TasaRetencionIVA) AS TasaRetencionIVAAplicada,
                  ISNULL(ei.Activo, 1) AS EsquemaActivo
              FROM dbo.Articulos a
              LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto');
    ELSE
        EXEC('ALTER VIEW dbo.vw_articulos_impuestos AS
              SELECT
                  a.IdArticulo,
                  a.Clave,
                  a.Nombre,
                  a.IdEsquemaImpuesto,
                  ei.Clave AS EsquemaClave,
                  ei.Nombre AS EsquemaNombre,
                  COALESCE(NULLIF(LTRIM(RTRIM(a.ObjetoImpCFDI)) COLLATE DATABASE_DEFAULT, ''''), ei.ObjetoImp COLLATE DATABASE_DEFAULT) AS ObjetoImpAplicado,
                  COALESCE(a.TasaIVA, ei.TasaIVA) AS TasaIVAAplicada,
                  COALESCE(a.TasaIEPS, ei.TasaIEPS) AS TasaIEPSAplicada,
                  COALESCE(a.TasaRetencionISR, ei.TasaRetencionISR) AS TasaRetencionISRAplicada,
                  COALESCE(a.TasaRetencionIVA, ei.TasaRetencionIVA) AS TasaRetencionIVAAplicada,
                  ISNULL(ei.Activo, 1) AS EsquemaActivo
              FROM dbo.Articulos a
              LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto');
END");

                // CFDILog is created once, with no column checks on an existing table. The UUID
                // index is filtered to non-NULL values, so rows without a UUID take no index
                // space. The second index serves lookups by TipoDocumento plus IdDocumento, in
                // that column order.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[CFDILog]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CFDILog](
        [IdLog]             INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [TipoDocumento]     NVARCHAR(20)  NOT NULL,
        [IdDocumento]       INT           NOT NULL,
        [FolioDocumento]    NVARCHAR(50)  NULL,
        [FechaPeticion]     DATETIME      NOT NULL CONSTRAINT DF_CFDILog_FechaPeticion DEFAULT(GETDATE()),
        [XmlEnviado]        NVARCHAR(MAX) NULL,
        [Exitoso]           BIT           NOT NULL CONSTRAINT DF_CFDILog_Exitoso DEFAULT(0),
        [UUID]              NVARCHAR(100) NULL,
        [FechaTimbrado]     DATETIME      NULL,
        [XmlTimbrado]       NVARCHAR(MAX) NULL,
        [NoCertificadoSAT]  NVARCHAR(40)  NULL,
        [SelloSAT]          NVARCHAR(MAX) NULL,
        [CodigoError]       NVARCHAR(20)  NULL,
        [MensajeError]      NVARCHAR(500) NULL,
        [Usuario]           NVARCHAR(100) NULL,
        [TiempoRespuestaMs] INT           NULL
    );

    CREATE INDEX [IX_CFDILog_UUID]
        ON [dbo].[CFDILog]([UUID])
        WHERE [UUID] IS NOT NULL;

    CREATE INDEX [IX_CFDILog_IdDocumento]
        ON [dbo].[CFDILog]([TipoDocumento], [IdDocumento]);
END");

                // Reached only when every batch above completed without an exception.
                AsegurarEsquemaTrazabilidad();
            }
            catch (Exception ex)
            {
                // Only the exception message is written to the console. The method then returns
                // normally, so callers get no other signal that part of this schema step did not
                // run.
                Console.WriteLine("Error al validar campos CFDI 4.0: " + ex.Message);
            }
        }
    }
}
