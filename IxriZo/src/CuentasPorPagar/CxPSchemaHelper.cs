/*
 * Creates or upgrades, without failing on reruns, the SQL Server objects for supplier accounts
 * payable: tables for supplier payments, credit notes, their applications and per-supplier payment
 * terms, extra columns on Compras, two reporting views and three stored procedures.
 * AsegurarEsquema is the only public entry point and runs the steps in a fixed order: the
 * time-function check, then tables, then views, then procedures. The order matters because a
 * CREATE VIEW resolves the tables it reads at creation time. Every batch runs through Ejecutar on
 * its own new connection, so nothing spans batches: if a run stops partway, earlier batches stay
 * applied, and the next run skips them through their existence guards. Values read back with
 * Existe and the two ledger probes decide which form of the movements view is built.
 */
using System;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Static and stateless; every method opens its own connection through SqlConnectionFactory, so the
/// schema can be ensured from any caller without passing a connection.
/// </summary>
public static class CxPSchemaHelper
{
    /// <summary>
    /// Call this before any accounts-payable query runs. The helper call comes first because the
    /// views and procedures created later call dbo.fn_HoraLocal. Tables then views then procedures
    /// is required, since the views select from Compras and the new tables.
    /// </summary>
    public static void AsegurarEsquema()
    {
        // Runs ahead of everything else so that dbo.fn_HoraLocal is in place before
        // VW_SaldosDocumentosProveedor and the folio procedures, which reference it, are created.
        Configuracion.HorarioSqlHelper.AsegurarFuncionSiFalta();
        CrearTablas();
        CrearVistas();
        CrearProcedimientos();
    }

    /// <summary>
    /// Each batch is guarded by OBJECT_ID or COL_LENGTH checks, so running it on a current database
    /// changes nothing. Running it on an older database adds only the missing pieces. Tables
    /// referencing dbo.Proveedores through foreign keys need that table to exist already.
    /// </summary>
    private static void CrearTablas()
    {
        // Full definition used only on a fresh database; an existing PagosProveedores is left as
        // is and brought up to date by the column batch further down.
        Ejecutar("""
                IF OBJECT_ID('dbo.PagosProveedores','U') IS NULL
                BEGIN
                    CREATE TABLE dbo.PagosProveedores (
                        IdPagoProveedor INT IDENTITY(1,1) PRIMARY KEY,
                        Folio           NVARCHAR(30)  NOT NULL,
                        IdProveedor     INT           NOT NULL,
                        IdFormaPago     INT           NULL,
                        Fecha           DATE          NOT NULL DEFAULT CAST(GETDATE() AS DATE),
                        Monto           DECIMAL(18,4) NOT NULL,
                        Moneda          NCHAR(3)      NOT NULL DEFAULT 'MXN',
                        TipoCambio      DECIMAL(12,6) NOT NULL DEFAULT 1,
                        ImporteMXN      DECIMAL(18,4) NOT NULL,
                        Referencia      NVARCHAR(100) NULL,
                        UUID            NVARCHAR(36)  NULL,
                        Observaciones   NVARCHAR(500) NULL,
                        Usuario         NVARCHAR(60)  NULL,
                        FechaRegistro   DATETIME      NOT NULL DEFAULT GETDATE(),
                        Cancelado       BIT           NOT NULL DEFAULT 0,
                        CONSTRAINT FK_PagosProveedores_Prov  FOREIGN KEY (IdProveedor) REFERENCES dbo.Proveedores(IdProveedor)
                    );
                END
                """);

        // NOT NULL with a named default means rows that already exist get 0 when the column is
        // added, so the ALTER succeeds even on a populated table.
        Ejecutar("""
IF OBJECT_ID(N'dbo.PagosProveedores', N'U') IS NOT NULL AND COL_LENGTH('dbo.PagosProveedores','CapturadoConCompra') IS NULL
    ALTER TABLE dbo.PagosProveedores ADD CapturadoConCompra BIT NOT NULL
        CONSTRAINT DF_PagosProveedores_CapturadoConCompra DEFAULT (0);
""");

        // One row per slice of a payment applied to a document; the sum of a payment's rows is
        // what SP_AplicarPagoProveedor subtracts from each purchase's SaldoPendiente.
        Ejecutar("""
                IF OBJECT_ID('dbo.PagosProveedoresAplicaciones','U') IS NULL
                BEGIN
                    CREATE TABLE dbo.PagosProveedoresAplicaciones (
                        IdAplicacion    INT IDENTITY(1,1) PRIMARY KEY,
                        IdPagoProveedor INT           NOT NULL,
                        IdDocumento     INT           NOT NULL,
                        TipoDocumento   NVARCHAR(30)  NOT NULL DEFAULT 'COMPRA',
                        ImporteAplicado DECIMAL(18,4) NOT NULL,
                        FechaAplicacion DATETIME      NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT FK_PPApl_Pago FOREIGN KEY (IdPagoProveedor) REFERENCES dbo.PagosProveedores(IdPagoProveedor)
                    );
                END
                """);

        // Importe is the full note and ImporteAplicado the part already used. The fallback
        // movements view shows the difference as the note's open balance.
        Ejecutar("""
                IF OBJECT_ID('dbo.NotasCreditoProveedor','U') IS NULL
                BEGIN
                    CREATE TABLE dbo.NotasCreditoProveedor (
                        IdNotaCredito   INT IDENTITY(1,1) PRIMARY KEY,
                        Folio           NVARCHAR(30)  NOT NULL,
                        IdProveedor     INT           NOT NULL,
                        Fecha           DATE          NOT NULL DEFAULT CAST(GETDATE() AS DATE),
                        Importe         DECIMAL(18,4) NOT NULL,
                        ImporteAplicado DECIMAL(18,4) NOT NULL DEFAULT 0,
                        SubTipo         NVARCHAR(30)  NOT NULL DEFAULT 'DEVOLUCION',
                        Concepto        NVARCHAR(300) NULL,
                        UUID            NVARCHAR(36)  NULL,
                        Estado          NVARCHAR(20)  NOT NULL DEFAULT 'PENDIENTE',
                        Usuario         NVARCHAR(60)  NULL,
                        FechaRegistro   DATETIME      NOT NULL DEFAULT GETDATE(),
                        Cancelado       BIT           NOT NULL DEFAULT 0,
                        CONSTRAINT FK_NCProv_Prov FOREIGN KEY (IdProveedor) REFERENCES dbo.Proveedores(IdProveedor)
                    );
                END
                """);

        // Same shape as the payment applications table, keyed to the credit note instead of the
        // payment.
        Ejecutar("""
                IF OBJECT_ID('dbo.NotasCreditoProveedorAplicaciones','U') IS NULL
                BEGIN
                    CREATE TABLE dbo.NotasCreditoProveedorAplicaciones (
                        IdAplicacion    INT IDENTITY(1,1) PRIMARY KEY,
                        IdNotaCredito   INT           NOT NULL,
                        IdDocumento     INT           NOT NULL,
                        TipoDocumento   NVARCHAR(30)  NOT NULL DEFAULT 'COMPRA',
                        ImporteAplicado DECIMAL(18,4) NOT NULL,
                        FechaAplicacion DATETIME      NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT FK_NCPApl_NC FOREIGN KEY (IdNotaCredito) REFERENCES dbo.NotasCreditoProveedor(IdNotaCredito)
                    );
                END
                """);

        // The UNIQUE on IdProveedor allows at most one terms row per supplier, so inserting a
        // second one for the same supplier fails.
        Ejecutar("""
                IF OBJECT_ID('dbo.CondicionesPagoProveedor','U') IS NULL
                BEGIN
                    CREATE TABLE dbo.CondicionesPagoProveedor (
                        IdCondicion             INT IDENTITY(1,1) PRIMARY KEY,
                        IdProveedor             INT           NOT NULL UNIQUE,
                        DiasCredito             INT           NOT NULL DEFAULT 30,
                        LimiteCredito           DECIMAL(18,2) NOT NULL DEFAULT 0,
                        FormaPagoPreferida      NVARCHAR(60)  NULL,
                        DescuentoProntoPago     DECIMAL(5,2)  NOT NULL DEFAULT 0,
                        DiasDescuento           INT           NOT NULL DEFAULT 0,
                        Observaciones           NVARCHAR(500) NULL,
                        Usuario                 NVARCHAR(60)  NULL,
                        FechaModificacion       DATETIME      NULL DEFAULT GETDATE(),
                        CONSTRAINT FK_CondPago_Prov FOREIGN KEY (IdProveedor) REFERENCES dbo.Proveedores(IdProveedor)
                    );
                END
                """);

        // Upgrades a PagosProveedores created by an older schema, one column at a time. Folio is
        // added as nullable here, unlike in the CREATE, because existing rows have no value for
        // it. The NOT NULL columns carry named defaults so existing rows are filled in; for
        // example, old rows get ImporteMXN 0 and Moneda MXN.
        Ejecutar("""
IF OBJECT_ID('dbo.PagosProveedores','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosProveedores','Folio') IS NULL         ALTER TABLE dbo.PagosProveedores ADD Folio NVARCHAR(30) NULL;
    IF COL_LENGTH('dbo.PagosProveedores','IdFormaPago') IS NULL   ALTER TABLE dbo.PagosProveedores ADD IdFormaPago INT NULL;
    IF COL_LENGTH('dbo.PagosProveedores','Moneda') IS NULL        ALTER TABLE dbo.PagosProveedores ADD Moneda NCHAR(3) NOT NULL CONSTRAINT DF_PP_Moneda DEFAULT 'MXN';
    IF COL_LENGTH('dbo.PagosProveedores','TipoCambio') IS NULL    ALTER TABLE dbo.PagosProveedores ADD TipoCambio DECIMAL(12,6) NOT NULL CONSTRAINT DF_PP_TipoCambio DEFAULT 1;
    IF COL_LENGTH('dbo.PagosProveedores','ImporteMXN') IS NULL    ALTER TABLE dbo.PagosProveedores ADD ImporteMXN DECIMAL(18,4) NOT NULL CONSTRAINT DF_PP_ImporteMXN DEFAULT 0;
    IF COL_LENGTH('dbo.PagosProveedores','Referencia') IS NULL    ALTER TABLE dbo.PagosProveedores ADD Referencia NVARCHAR(100) NULL;
    IF COL_LENGTH('dbo.PagosProveedores','UUID') IS NULL          ALTER TABLE dbo.PagosProveedores ADD UUID NVARCHAR(36) NULL;
    IF COL_LENGTH('dbo.PagosProveedores','Observaciones') IS NULL ALTER TABLE dbo.PagosProveedores ADD Observaciones NVARCHAR(500) NULL;
    IF COL_LENGTH('dbo.PagosProveedores','Usuario') IS NULL       ALTER TABLE dbo.PagosProveedores ADD Usuario NVARCHAR(60) NULL;
    IF COL_LENGTH('dbo.PagosProveedores','FechaRegistro') IS NULL ALTER TABLE dbo.PagosProveedores ADD FechaRegistro DATETIME NOT NULL CONSTRAINT DF_PP_FechaReg DEFAULT GETDATE();
    IF COL_LENGTH('dbo.PagosProveedores','Cancelado') IS NULL     ALTER TABLE dbo.PagosProveedores ADD Cancelado BIT NOT NULL CONSTRAINT DF_PP_Cancelado DEFAULT 0;
END
""");

        // Same per-column upgrade for NotasCreditoProveedor. ImporteAplicado defaults to 0 and
        // Estado to PENDIENTE for rows that existed before the column.
        Ejecutar("""
IF OBJECT_ID('dbo.NotasCreditoProveedor','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.NotasCreditoProveedor','Folio') IS NULL           ALTER TABLE dbo.NotasCreditoProveedor ADD Folio NVARCHAR(30) NULL;
    IF COL_LENGTH('dbo.NotasCreditoProveedor','ImporteAplicado') IS NULL ALTER TABLE dbo.NotasCreditoProveedor ADD ImporteAplicado DECIMAL(18,4) NOT NULL CONSTRAINT DF_NCP_ImpApl DEFAULT 0;
    IF COL_LENGTH('dbo.NotasCreditoProveedor','SubTipo') IS NULL         ALTER TABLE dbo.NotasCreditoProveedor ADD SubTipo NVARCHAR(30) NOT NULL CONSTRAINT DF_NCP_SubTipo DEFAULT 'DEVOLUCION';
    IF COL_LENGTH('dbo.NotasCreditoProveedor','Concepto') IS NULL        ALTER TABLE dbo.NotasCreditoProveedor ADD Concepto NVARCHAR(300) NULL;
    IF COL_LENGTH('dbo.NotasCreditoProveedor','UUID') IS NULL            ALTER TABLE dbo.NotasCreditoProveedor ADD UUID NVARCHAR(36) NULL;
    IF COL_LENGTH('dbo.NotasCreditoProveedor','Estado') IS NULL          ALTER TABLE dbo.NotasCreditoProveedor ADD Estado NVARCHAR(20) NOT NULL CONSTRAINT DF_NCP_Estado DEFAULT 'PENDIENTE';
    IF COL_LENGTH('dbo.NotasCreditoProveedor','Usuario') IS NULL         ALTER TABLE dbo.NotasCreditoProveedor ADD Usuario NVARCHAR(60) NULL;
    IF COL_LENGTH('dbo.NotasCreditoProveedor','FechaRegistro') IS NULL   ALTER TABLE dbo.NotasCreditoProveedor ADD FechaRegistro DATETIME NOT NULL CONSTRAINT DF_NCP_FechaReg DEFAULT GETDATE();
    IF COL_LENGTH('dbo.NotasCreditoProveedor','Cancelado') IS NULL       ALTER TABLE dbo.NotasCreditoProveedor ADD Cancelado BIT NOT NULL CONSTRAINT DF_NCP_Cancelado DEFAULT 0;
END
""");

        // SaldoPendiente is nullable. Both views and both procedures read it as
        // ISNULL(SaldoPendiente, Total), so a purchase never touched by a payment counts as fully
        // owed.
        Ejecutar("""
                IF NOT EXISTS (SELECT 1 FROM sys.columns
                               WHERE object_id = OBJECT_ID('dbo.Compras')
                                 AND name = 'SaldoPendiente')
                ALTER TABLE dbo.Compras ADD SaldoPendiente DECIMAL(18,4) NULL;
                """);

        // FechaVencimiento stays NULL unless set elsewhere; VW_SaldosDocumentosProveedor then
        // reports EsVencido 0 and DiasRestantes 0 for that purchase.
        Ejecutar("""
                IF NOT EXISTS (SELECT 1 FROM sys.columns
                               WHERE object_id = OBJECT_ID('dbo.Compras')
                                 AND name = 'FechaVencimiento')
                ALTER TABLE dbo.Compras ADD FechaVencimiento DATE NULL;
                """);

        // Existing purchases receive 0 through the named default, so they stay visible in both
        // views, which filter on ISNULL(Cancelada,0) = 0.
        Ejecutar("""
                IF NOT EXISTS (SELECT 1 FROM sys.columns
                               WHERE object_id = OBJECT_ID('dbo.Compras')
                                 AND name = 'Cancelada')
                ALTER TABLE dbo.Compras ADD Cancelada BIT NOT NULL
                    CONSTRAINT DF_Compras_Cancelada DEFAULT 0;
                """);
    }

    /// <summary>
    /// Both views are dropped and recreated on every run, so their definitions always match the
    /// current code and the columns detected at that moment. The movements view has two forms: one
    /// over the MovimientosProveedores ledger when that table exists, and one that unions
    /// purchases, payments and credit notes otherwise.
    /// </summary>
    private static void CrearVistas()
    {
        // The drop runs as its own batch because CREATE VIEW must be the first statement in a SQL
        // Server batch.
        Ejecutar("""
                IF OBJECT_ID('dbo.VW_MovimientosProveedor','V') IS NOT NULL
                    DROP VIEW dbo.VW_MovimientosProveedor;
                """);

        // El libro maestro (MovimientosProveedores) registra cada cargo y cada abono;
        // su SaldoNuevo es el saldo acumulado del libro. Si existe, la vista se arma sobre él.
        //
        // Fallback: si el libro todavía no existe (instalación sin migrar la
        // tabla), la vista sigue sirviendo sobre Compras + pagos + notas de crédito.
        bool libroExiste = Existe("""
            SELECT CASE WHEN OBJECT_ID('dbo.MovimientosProveedores','U') IS NOT NULL THEN 1 ELSE 0 END
            """);
        // Con columna Concepto se muestra el concepto y se aplica la condición del estado de cuenta.
        var tieneConcepto = libroExiste && Existe("""
            SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NOT NULL THEN 1 ELSE 0 END
            """);
        // Only the ledger form uses the probes and the Concepto check; the fallback form has a
        // fixed column list.
        if (libroExiste)
        {
            // Without a Concepto column the movement type itself becomes TipoDoc; with it, a NULL
            // Concepto falls back to that type.
            var exprConcepto = tieneConcepto
                ? "ISNULL(mp.Concepto, mp.TipoMovimiento)"
                : "mp.TipoMovimiento";
            // The condition text is appended after a leading AND onto the view's WHERE clause, so
            // it must be a complete boolean expression over the alias mp.
            var filtroCancelados = tieneConcepto
                ? " AND " + Core.Compras.CargoCompraPlan.CondicionSqlEstadoCuenta("mp")
                : "";
            // Las columnas de moneda, tipo de cambio y UUID del libro varían según la versión
            // del esquema: se sondean una vez y cada expresión sólo lee lo que existe.
            Proveedores.MonedaLibroProveedor.Sonda sondaMoneda;
            // Each probe gets its own short-lived connection, which is closed before the view DDL
            // is sent through Ejecutar on yet another connection.
            Proveedores.UuidLibroProveedor.Sonda sondaUuid;
            using (var connMoneda = SqlConnectionFactory.OpenNew())
            {
                sondaMoneda = Proveedores.MonedaLibroProveedor.Sondear(connMoneda, null);
            }
            using (var connUuid = SqlConnectionFactory.OpenNew())
            {
                sondaUuid = Proveedores.UuidLibroProveedor.Sondear(connUuid, null);
            }
            // These fragments are spliced into the view text as they are. The join and UUID
            // fragments are concatenated right after the Proveedores join with no separator, so
            // their text must stand on its own there.
            var exprUuid = Proveedores.UuidLibroProveedor.Sql(sondaUuid);
            var exprUuidUnion = Proveedores.UuidLibroProveedor.Aplicar(sondaUuid, "mp");
            var exprMoneda = Proveedores.MonedaLibroProveedor.MonedaSql(sondaMoneda, "mp");
            var exprTipoCambio = Proveedores.MonedaLibroProveedor.TipoCambioSql(sondaMoneda, "mp");
            var joinMoneda = Proveedores.MonedaLibroProveedor.Join(sondaMoneda, "mp");
            // Cargo and Abono are split by TipoMovimiento; a row with any other type shows 0 in
            // both and still appears with its Monto. SaldoDocumento is the ledger's running
            // balance, and rows whose Activo is NULL count as active.
            Ejecutar($"""
                CREATE VIEW dbo.VW_MovimientosProveedor AS
                SELECT
                    mp.IdMovimientoProveedor AS IdMovimiento,
                    mp.IdProveedor,
                    ISNULL(p.Nombre,'') AS NombreProveedor,
                    ISNULL(p.RFC,'')    AS RFC,
                    CAST(mp.Fecha AS DATE) AS Fecha,
                    {exprConcepto}           AS TipoDoc,
                    ''                  AS SubTipo,
                    ISNULL(mp.Referencia,'') AS Folio,
                    CASE WHEN mp.TipoMovimiento = 'Cargo' THEN mp.Monto ELSE 0 END AS Cargo,
                    CASE WHEN mp.TipoMovimiento = 'Abono' THEN mp.Monto ELSE 0 END AS Abono,
                    mp.Monto            AS ImporteOriginal,
                    mp.SaldoNuevo       AS SaldoDocumento,
                    {exprMoneda} AS Moneda,
                    {exprTipoCambio} AS TipoCambio,
                    mp.Monto            AS ImporteMXN,
                    {exprUuid} AS UUID,
                    CAST(NULL AS DATE)  AS FechaVencimiento,
                    {Proveedores.MonedaLibroProveedor.ImporteSql(sondaMoneda, "mp")} AS ImporteMoneda
                FROM dbo.MovimientosProveedores mp
                LEFT JOIN dbo.Proveedores p ON p.IdProveedor = mp.IdProveedor{joinMoneda}{exprUuidUnion}
                WHERE ISNULL(mp.Activo,1) = 1{filtroCancelados};
                """);
        }
        else
        {
        // The three branches of the UNION ALL are matched by position, so any column added to one
        // branch must be added at the same position in the other two. Purchases carry the charge,
        // while payments and credit notes carry the credit. As a worked case, a note of 1000 with
        // 250 applied shows SaldoDocumento 750.
        Ejecutar("""
                CREATE VIEW dbo.VW_MovimientosProveedor AS
                SELECT
                    c.IdCompra          AS IdMovimiento,
                    c.IdProveedor,
                    ISNULL(p.Nombre,'') AS NombreProveedor,
                    ISNULL(p.RFC,'')    AS RFC,
                    CAST(c.Fecha AS DATE) AS Fecha,
                    'COMPRA'            AS TipoDoc,
                    ''                  AS SubTipo,
                    ISNULL(c.Folio,'')  AS Folio,
                    ISNULL(c.Total,0)   AS Cargo,
                    0                   AS Abono,
                    ISNULL(c.Total,0)   AS ImporteOriginal,
                    ISNULL(c.SaldoPendiente, c.Total) AS SaldoDocumento,
                    'MXN'               AS Moneda,
                    CAST(1 AS DECIMAL(12,6)) AS TipoCambio,
                    ISNULL(c.Total,0)   AS ImporteMXN,
                    CAST(N'' AS NVARCHAR(36)) AS UUID,
                    NULL                AS FechaVencimiento
                FROM dbo.Compras c
                LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                WHERE ISNULL(c.Cancelada,0) = 0

                UNION ALL

                SELECT
                    pp.IdPagoProveedor  AS IdMovimiento,
                    pp.IdProveedor,
                    ISNULL(pr.Nombre,'') AS NombreProveedor,
                    ISNULL(pr.RFC,'')    AS RFC,
                    pp.Fecha,
                    'PAGO'              AS TipoDoc,
                    ''                  AS SubTipo,
                    pp.Folio,
                    0                   AS Cargo,
                    pp.Monto            AS Abono,
                    pp.Monto            AS ImporteOriginal,
                    0                   AS SaldoDocumento,
                    pp.Moneda,
                    pp.TipoCambio,
                    pp.ImporteMXN,
                    ISNULL(pp.UUID,'')  AS UUID,
                    NULL                AS FechaVencimiento
                FROM dbo.PagosProveedores pp
                LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = pp.IdProveedor
                WHERE pp.Cancelado = 0

                UNION ALL

                SELECT
                    nc.IdNotaCredito    AS IdMovimiento,
                    nc.IdProveedor,
                    ISNULL(pr.Nombre,'') AS NombreProveedor,
                    ISNULL(pr.RFC,'')    AS RFC,
                    nc.Fecha,
                    'NOTA_CREDITO'      AS TipoDoc,
                    nc.SubTipo,
                    nc.Folio,
                    0                   AS Cargo,
                    nc.Importe          AS Abono,
                    nc.Importe          AS ImporteOriginal,
                    (nc.Importe - ISNULL(nc.ImporteAplicado,0)) AS SaldoDocumento,
                    'MXN'               AS Moneda,
                    CAST(1 AS DECIMAL(12,6)) AS TipoCambio,
                    nc.Importe          AS ImporteMXN,
                    ISNULL(nc.UUID,'')  AS UUID,
                    NULL                AS FechaVencimiento
                FROM dbo.NotasCreditoProveedor nc
                LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = nc.IdProveedor
                WHERE nc.Cancelado = 0;
                """);
        }

        // Dropped in its own batch for the same first-statement rule as the movements view.
        Ejecutar("""
                IF OBJECT_ID('dbo.VW_SaldosDocumentosProveedor','V') IS NOT NULL
                    DROP VIEW dbo.VW_SaldosDocumentosProveedor;
                """);

        // Lists only open, non-cancelled purchases, and is always built over Compras whether or
        // not the ledger exists. For a Total of 1000, a NULL or 1000 balance gives PENDIENTE and
        // 400 gives PARCIAL. A due date 5 days ahead gives DiasRestantes 5; one 3 days past with
        // balance left gives -3 and EsVencido 1.
        Ejecutar("""
                CREATE VIEW dbo.VW_SaldosDocumentosProveedor AS
                SELECT
                    c.IdCompra          AS IdDocumento,
                    'COMPRA'            AS TipoDocumento,
                    c.IdProveedor,
                    ISNULL(p.Nombre,'') AS NombreProveedor,
                    ISNULL(p.RFC,'')    AS RFC,
                    ISNULL(c.Folio,'')  AS Folio,
                    CAST(c.Fecha AS DATE) AS Fecha,
                    c.FechaVencimiento,
                    ISNULL(c.Total,0)   AS Total,
                    ISNULL(c.SaldoPendiente, c.Total) AS SaldoPendiente,
                    CASE
                        WHEN ISNULL(c.SaldoPendiente, c.Total) <= 0 THEN 'PAGADO'
                        WHEN ISNULL(c.SaldoPendiente, c.Total) < c.Total THEN 'PARCIAL'
                        ELSE 'PENDIENTE'
                    END AS Estado,
                    CASE
                        WHEN c.FechaVencimiento IS NOT NULL
                             AND c.FechaVencimiento < CAST(dbo.fn_HoraLocal() AS DATE)
                             AND ISNULL(c.SaldoPendiente, c.Total) > 0
                        THEN 1 ELSE 0
                    END AS EsVencido,
                    CASE
                        WHEN c.FechaVencimiento IS NOT NULL
                        THEN DATEDIFF(DAY, CAST(dbo.fn_HoraLocal() AS DATE), c.FechaVencimiento)
                        ELSE 0
                    END AS DiasRestantes
                FROM dbo.Compras c
                LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                WHERE ISNULL(c.Cancelada,0) = 0
                  AND ISNULL(c.SaldoPendiente, c.Total) > 0;
                """);
    }

    /// <summary>
    /// Each procedure is created as a stub only when missing and then always ALTERed. Existing
    /// permissions on the procedure are kept, and its body is refreshed on every run. Inside the
    /// EXEC strings every quote is doubled.
    /// </summary>
    private static void CrearProcedimientos()
    {
        // Returns the next payment folio as a one-row result without inserting it. It takes the
        // highest six-digit suffix among folios with this year's prefix; suffixes that are not
        // numeric become NULL through TRY_CAST and are skipped. As a worked case, if the highest
        // is 000041, seq becomes 42 and RIGHT('000000'+'42',6) yields 000042. With no folio yet
        // this year the result ends in 000001.
        Ejecutar("""
                IF OBJECT_ID('dbo.SP_GenerarFolioPagoProveedor','P') IS NULL
                    EXEC('CREATE PROCEDURE dbo.SP_GenerarFolioPagoProveedor AS SELECT 1');
                EXEC('ALTER PROCEDURE dbo.SP_GenerarFolioPagoProveedor AS
                    DECLARE @año CHAR(4) = CAST(YEAR(dbo.fn_HoraLocal()) AS CHAR(4));
                    DECLARE @seq INT;
                    SELECT @seq = ISNULL(MAX(
                        TRY_CAST(RIGHT(Folio,6) AS INT)
                    ),0) + 1
                    FROM dbo.PagosProveedores WITH (UPDLOCK, HOLDLOCK)
                    WHERE Folio LIKE ''PPG-'' + @año + ''-%'';
                    SELECT ''PPG-'' + @año + ''-'' + RIGHT(''000000'' + CAST(@seq AS VARCHAR(6)),6);');
                """);

        // Inserts the payment with ImporteMXN computed as Monto times TipoCambio, so 100 USD at
        // 17.5 stores 1750. @Aplicaciones is a JSON array of objects with IdDocumento,
        // TipoDocumento and ImporteAplicado. Each purchase's balance drops by the sum of this
        // payment's COMPRA rows for it; two entries of 300 and 200 against a balance of 1000 leave
        // 500. The CASE floors the result at 0, so applying 150 to a balance of 100 leaves 0. When
        // a caller's transaction is already open, the inner COMMIT only lowers the nesting count,
        // while the ROLLBACK in CATCH undoes the caller's work too before THROW re-raises.
        Ejecutar("""
                IF OBJECT_ID('dbo.SP_AplicarPagoProveedor','P') IS NULL
                    EXEC('CREATE PROCEDURE dbo.SP_AplicarPagoProveedor AS SELECT 1');
                EXEC('ALTER PROCEDURE dbo.SP_AplicarPagoProveedor
                    @IdProveedor     INT,
                    @Monto           DECIMAL(18,4),
                    @Moneda          NCHAR(3)      = ''MXN'',
                    @TipoCambio      DECIMAL(12,6) = 1,
                    @IdFormaPago     INT           = NULL,
                    @Referencia      NVARCHAR(100) = NULL,
                    @UUID            NVARCHAR(36)  = NULL,
                    @Observaciones   NVARCHAR(500) = NULL,
                    @Usuario         NVARCHAR(60)  = NULL,
                    @Aplicaciones    NVARCHAR(MAX) = NULL,
                    @IdPagoGenerado  INT           OUTPUT,
                    @FolioGenerado   NVARCHAR(30)  OUTPUT
                AS
                BEGIN
                    SET NOCOUNT ON;
                    BEGIN TRANSACTION;
                    BEGIN TRY
                        -- CXP-006 FIX: UPDLOCK+HOLDLOCK garantizan que dos pagos concurrentes
                        -- no lean el mismo MAX y generen el mismo folio.
                        DECLARE @año CHAR(4) = CAST(YEAR(dbo.fn_HoraLocal()) AS CHAR(4));
                        DECLARE @seq INT;
                        SELECT @seq = ISNULL(MAX(TRY_CAST(RIGHT(Folio,6) AS INT)),0)+1
                        FROM dbo.PagosProveedores WITH (UPDLOCK, HOLDLOCK)
                        WHERE Folio LIKE ''PPG-''+@año+''-%'';
                        SET @FolioGenerado = ''PPG-''+@año+''-''+RIGHT(''000000''+CAST(@seq AS VARCHAR(6)),6);

                        -- Insertar pago
                        INSERT INTO dbo.PagosProveedores
                            (Folio,IdProveedor,IdFormaPago,Monto,Moneda,TipoCambio,
                             ImporteMXN,Referencia,UUID,Observaciones,Usuario)
                        VALUES
                            (@FolioGenerado,@IdProveedor,@IdFormaPago,@Monto,@Moneda,@TipoCambio,
                             @Monto*@TipoCambio,@Referencia,@UUID,@Observaciones,@Usuario);
                        SET @IdPagoGenerado = SCOPE_IDENTITY();

                        -- Aplicar a documentos (JSON)
                        IF @Aplicaciones IS NOT NULL
                        BEGIN
                            INSERT INTO dbo.PagosProveedoresAplicaciones
                                (IdPagoProveedor,IdDocumento,TipoDocumento,ImporteAplicado)
                            SELECT @IdPagoGenerado,
                                   TRY_CAST(JSON_VALUE(a.value,''$.IdDocumento'') AS INT),
                                   ISNULL(JSON_VALUE(a.value,''$.TipoDocumento''),''COMPRA''),
                                   TRY_CAST(JSON_VALUE(a.value,''$.ImporteAplicado'') AS DECIMAL(18,4))
                            FROM OPENJSON(@Aplicaciones) a;

                            -- P6-FIX (CXP-R2-C2): proteger contra SaldoPendiente negativo.
                            -- CASE WHEN garantiza que nunca quede por debajo de 0,
                            -- evitando que una deuda real desaparezca de los reportes de CxP.
                            UPDATE c SET c.SaldoPendiente =
                                CASE
                                    WHEN ISNULL(c.SaldoPendiente, c.Total) -
                                         ISNULL((SELECT SUM(ImporteAplicado) FROM dbo.PagosProveedoresAplicaciones
                                                 WHERE IdDocumento = c.IdCompra
                                                   AND TipoDocumento = ''COMPRA''
                                                   AND IdPagoProveedor = @IdPagoGenerado),0) < 0
                                    THEN 0
                                    ELSE ISNULL(c.SaldoPendiente, c.Total) -
                                         ISNULL((SELECT SUM(ImporteAplicado) FROM dbo.PagosProveedoresAplicaciones
                                                 WHERE IdDocumento = c.IdCompra
                                                   AND TipoDocumento = ''COMPRA''
                                                   AND IdPagoProveedor = @IdPagoGenerado),0)
                                END
                            FROM dbo.Compras c
                            INNER JOIN OPENJSON(@Aplicaciones) a
                                ON TRY_CAST(JSON_VALUE(a.value,''$.IdDocumento'') AS INT) = c.IdCompra
                                AND JSON_VALUE(a.value,''$.TipoDocumento'') = ''COMPRA'';
                        END

                        -- EL LIBRO YA NO SE ESCRIBE AQUI. Este SP asentaba el movimiento en
                        -- MovimientosProveedores y actualizaba Proveedores.SaldoActual con su PROPIA
                        -- aritmetica (SaldoActual - Monto*TipoCambio, leyendo la columna CACHEADA).
                        -- Eso era un SEGUNDO LIBRO: la misma regla escrita dos veces, que escribe
                        -- bien hasta el dia que la regla cambia en uno de los dos lados y nadie se
                        -- entera. Es el mismo defecto raiz que la lista blanca de conceptos.
                        --
                        -- Ademas partia de la columna cacheada en vez del LIBRO, asi que un cache
                        -- desviado se propagaba al asiento nuevo y el descuadre quedaba sellado en el
                        -- historico. El embudo (MovimientosProveedoresService.RegistrarMovimiento)
                        -- calcula el saldo anterior desde el libro, normaliza el concepto conservando
                        -- el texto original y deja el cache al final.
                        --
                        -- Hoy lo asienta CuentasPorPagarService.RegistrarPagoAsync DENTRO DE LA MISMA
                        -- TRANSACCION que ejecuta este SP: si el asiento falla, el pago se revierte
                        -- entero. Este SP sigue haciendo lo suyo —folio, PagosProveedores, las
                        -- aplicaciones y Compras.SaldoPendiente— y nada mas.

                        COMMIT TRANSACTION;
                    END TRY
                    BEGIN CATCH
                        ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END');
                """);

        // Same flow for credit notes with the NCP prefix. The note is inserted with
        // ImporteAplicado 0 and then raised by the JSON total, so entries of 250 and 150 leave it
        // at 400. The purchase update joins every JSON entry whose IdDocumento matches a purchase.
        // It then subtracts this note's COMPRA-typed application rows: a purchase with NULL
        // balance and Total 800 and one 300 entry ends at 500. Unlike the payment procedure, this
        // one has no floor at 0.
        Ejecutar("""
                IF OBJECT_ID('dbo.SP_AplicarNotaCreditoProveedor','P') IS NULL
                    EXEC('CREATE PROCEDURE dbo.SP_AplicarNotaCreditoProveedor AS SELECT 1');
                EXEC('ALTER PROCEDURE dbo.SP_AplicarNotaCreditoProveedor
                    @IdProveedor     INT,
                    @SubTipo         NVARCHAR(30)  = ''DEVOLUCION'',
                    @Concepto        NVARCHAR(300) = NULL,
                    @Importe         DECIMAL(18,4),
                    @UUID            NVARCHAR(36)  = NULL,
                    @Usuario         NVARCHAR(60)  = NULL,
                    @Aplicaciones    NVARCHAR(MAX) = NULL,
                    @IdNotaGenerada  INT           OUTPUT,
                    @FolioGenerado   NVARCHAR(30)  OUTPUT
                AS
                BEGIN
                    SET NOCOUNT ON;
                    BEGIN TRANSACTION;
                    BEGIN TRY
                        -- CXP-006 FIX: mismo patrón UPDLOCK+HOLDLOCK para NC proveedor.
                        DECLARE @año CHAR(4) = CAST(YEAR(dbo.fn_HoraLocal()) AS CHAR(4));
                        DECLARE @seq INT;
                        SELECT @seq = ISNULL(MAX(TRY_CAST(RIGHT(Folio,6) AS INT)),0)+1
                        FROM dbo.NotasCreditoProveedor WITH (UPDLOCK, HOLDLOCK)
                        WHERE Folio LIKE ''NCP-''+@año+''-%'';
                        SET @FolioGenerado = ''NCP-''+@año+''-''+RIGHT(''000000''+CAST(@seq AS VARCHAR(6)),6);

                        INSERT INTO dbo.NotasCreditoProveedor
                            (Folio,IdProveedor,Importe,SubTipo,Concepto,UUID,Usuario)
                        VALUES
                            (@FolioGenerado,@IdProveedor,@Importe,@SubTipo,@Concepto,@UUID,@Usuario);
                        SET @IdNotaGenerada = SCOPE_IDENTITY();

                        IF @Aplicaciones IS NOT NULL
                        BEGIN
                            INSERT INTO dbo.NotasCreditoProveedorAplicaciones
                                (IdNotaCredito,IdDocumento,TipoDocumento,ImporteAplicado)
                            SELECT @IdNotaGenerada,
                                   TRY_CAST(JSON_VALUE(a.value,''$.IdDocumento'') AS INT),
                                   ISNULL(JSON_VALUE(a.value,''$.TipoDocumento''),''COMPRA''),
                                   TRY_CAST(JSON_VALUE(a.value,''$.ImporteAplicado'') AS DECIMAL(18,4))
                            FROM OPENJSON(@Aplicaciones) a;

                            -- CXP-007 FIX: usar la suma REAL de las aplicaciones del JSON,
                            -- no @Importe total. Si el JSON solo aplica $600 de una NC de $1000,
                            -- ImporteAplicado debe quedar en $600, no en $1000.
                            -- Antes: los $400 restantes se perdían para futuras aplicaciones.
                            UPDATE nc SET nc.ImporteAplicado = ISNULL(nc.ImporteAplicado,0) +
                                ISNULL((SELECT SUM(TRY_CAST(JSON_VALUE(a.value,''$.ImporteAplicado'') AS DECIMAL(18,4)))
                                        FROM OPENJSON(@Aplicaciones) a), 0)
                            FROM dbo.NotasCreditoProveedor nc WHERE nc.IdNotaCredito = @IdNotaGenerada;

                            UPDATE c SET c.SaldoPendiente =
                                ISNULL(c.SaldoPendiente, c.Total) -
                                ISNULL((SELECT SUM(ImporteAplicado) FROM dbo.NotasCreditoProveedorAplicaciones
                                        WHERE IdDocumento = c.IdCompra AND TipoDocumento = ''COMPRA''
                                          AND IdNotaCredito = @IdNotaGenerada),0)
                            FROM dbo.Compras c
                            INNER JOIN OPENJSON(@Aplicaciones) a
                                ON TRY_CAST(JSON_VALUE(a.value,''$.IdDocumento'') AS INT) = c.IdCompra;
                        END

                        -- EL LIBRO YA NO SE ESCRIBE AQUI — mismo motivo que en
                        -- SP_AplicarPagoProveedor: era un segundo libro, con su propia aritmetica y
                        -- partiendo de la columna CACHEADA en vez del libro. Hoy lo asienta
                        -- CuentasPorPagarService.AplicarNotaCreditoAsync por el embudo, DENTRO DE LA
                        -- MISMA TRANSACCION que ejecuta este SP. Aqui se queda lo suyo: la nota, sus
                        -- aplicaciones, el ImporteAplicado y Compras.SaldoPendiente.

                        COMMIT TRANSACTION;
                    END TRY
                    BEGIN CATCH
                        ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END');
                """);
    }

    /// <summary>
    /// No transaction wraps the command, so each batch commits on its own as soon as it finishes.
    /// The 60-second timeout covers the ALTERs that fill existing rows on large tables.
    /// </summary>
    private static void Ejecutar(string sql)
    {
        using var conn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 60;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Evalúa un escalar booleano SQL: "1"/"0". Se usa en los DDLs de esquema para
    /// decidir si existe el libro maestro: <c>SELECT CASE WHEN OBJECT_ID('dbo.X','U') IS NOT NULL THEN 1 ELSE 0 END</c>.
    /// Ante cualquier error devuelve false.
    /// </summary>
    private static bool Existe(string sqlCaseBit)
    {
        // The result is read with Convert.ToInt32, so a NULL or empty result counts as 0 and gives
        // false. A false here makes CrearVistas build the fallback form of the movements view, or
        // leave out the Concepto expression and the extra filter.
        try
        {
            using var conn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sqlCaseBit, conn);
            cmd.CommandTimeout = 30;
            var result = cmd.ExecuteScalar();
            return Convert.ToInt32(result ?? 0) == 1;
        }
        catch
        {
            return false;
        }
    }
}
