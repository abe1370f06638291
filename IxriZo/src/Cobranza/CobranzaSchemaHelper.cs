/*
 * Sets up the receivables schema at startup: tables are created only when missing, while the view
 * and stored procedures are first created as stubs if absent and then rewritten with ALTER on
 * every run, so their bodies follow the current C# text. AsegurarEsquema opens one connection and
 * keeps it in the static _cnn, which Exec, the view builder and the ledger detection all read, so
 * those helpers only work while that call is running. Tables go first, then the view, then the
 * procedures. A failed statement is absorbed by Exec and startup continues.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cobranza;

/// <summary>
/// Crea automáticamente los objetos de BD necesarios para el módulo de cobranza
/// si aún no existen (tablas, vistas y procedimientos).
/// Llama a <see cref="AsegurarEsquema"/> al inicio de la aplicación.
/// </summary>
public static class CobranzaSchemaHelper
{
    /// <summary>
    /// Set only for the duration of AsegurarEsquema and reset to null afterwards; the private
    /// helpers dereference it with ! and have no connection of their own.
    /// </summary>
    private static SqlConnection? _cnn;

    // ─── Punto de entrada ────────────────────────────────────────────────────

    public static void AsegurarEsquema()
    {
        // Disposed when the method returns, after the finally block below has already cleared
        // _cnn.
        using var cnn = SqlConnectionFactory.OpenNew();
        _cnn = cnn;
        // Runs before the procedures that call dbo.fn_HoraLocal are written; it sits outside the
        // try, so an exception here propagates to the caller, unlike failures inside Exec.
        HorarioSqlHelper.AsegurarFuncionSiFalta();
        try
        {
            // Each step sends its statements one at a time through Exec, and a failing statement
            // does not stop the ones after it, so one missing object does not prevent the rest
            // from being created or updated.
            CrearTablas();
            CrearVistas();
            CrearProcedimientos();
        }
        finally
        {
            // Cleared so no reference remains to the connection that the using declaration
            // disposes.
            _cnn = null;
        }
    }

    // ─── Tablas ───────────────────────────────────────────────────────────────

    private static void CrearTablas()
    {
        // PagosClientes
        Exec(@"
IF OBJECT_ID('dbo.PagosClientes','U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosClientes (
        IdPagoCliente   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Folio           NVARCHAR(30)  NOT NULL,
        IdCliente       INT           NOT NULL,
        IdFormaPago     INT           NULL,
        IdUsuario       INT           NULL,
        Fecha           DATETIME      NOT NULL DEFAULT GETDATE(),
        Monto           DECIMAL(18,2) NOT NULL,
        Moneda          NCHAR(3)      NOT NULL DEFAULT 'MXN',
        TipoCambio      DECIMAL(18,6) NOT NULL DEFAULT 1,
        ImporteMXN      DECIMAL(18,2) NOT NULL DEFAULT 0,
        Referencia      NVARCHAR(100) NULL,
        UUID            NVARCHAR(40)  NULL,  -- complemento de pago SAT
        NumeroParcialidad SMALLINT    NULL,
        Observaciones   NVARCHAR(300) NULL,
        Cancelado       BIT           NOT NULL DEFAULT 0,
        FechaCancelado  DATETIME      NULL,
        UsuarioCancela  NVARCHAR(60)  NULL
    )
END");

        // PagosAplicaciones
        Exec(@"
IF OBJECT_ID('dbo.PagosAplicaciones','U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosAplicaciones (
        IdAplicacion    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdPagoCliente   INT           NOT NULL,
        TipoDocumento   NVARCHAR(20)  NOT NULL,  -- VENTA, FACTURA
        IdDocumento     INT           NOT NULL,
        ImporteAplicado DECIMAL(18,2) NOT NULL,
        FechaAplicacion DATETIME      NOT NULL DEFAULT GETDATE()
    )
END");

        // NotasCredito
        Exec(@"
IF OBJECT_ID('dbo.NotasCredito','U') IS NULL
BEGIN
    CREATE TABLE dbo.NotasCredito (
        IdNotaCredito   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Folio           NVARCHAR(30)  NOT NULL,
        IdCliente       INT           NOT NULL,
        IdUsuario       INT           NULL,
        Fecha           DATETIME      NOT NULL DEFAULT GETDATE(),
        Importe         DECIMAL(18,2) NOT NULL,
        ImporteAplicado DECIMAL(18,2) NOT NULL DEFAULT 0,
        SubTipo         NVARCHAR(30)  NOT NULL DEFAULT 'AJUSTE',  -- DEVOLUCION, DESCUENTO, AJUSTE
        Concepto        NVARCHAR(300) NULL,
        UUID            NVARCHAR(40)  NULL,
        Estado          NVARCHAR(20)  NOT NULL DEFAULT 'PENDIENTE',  -- PENDIENTE, APLICADA, CANCELADA
        Cancelado       BIT           NOT NULL DEFAULT 0
    )
END");

        // NotasCreditoAplicaciones
        Exec(@"
IF OBJECT_ID('dbo.NotasCreditoAplicaciones','U') IS NULL
BEGIN
    CREATE TABLE dbo.NotasCreditoAplicaciones (
        IdNCAplicacion  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdNotaCredito   INT           NOT NULL,
        TipoDocumento   NVARCHAR(20)  NOT NULL,
        IdDocumento     INT           NOT NULL,
        ImporteAplicado DECIMAL(18,2) NOT NULL,
        FechaAplicacion DATETIME      NOT NULL DEFAULT GETDATE()
    )
END");

        // NotasCargo
        Exec(@"
IF OBJECT_ID('dbo.NotasCargo','U') IS NULL
BEGIN
    CREATE TABLE dbo.NotasCargo (
        IdNotaCargo     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Folio           NVARCHAR(30)  NOT NULL,
        IdCliente       INT           NOT NULL,
        IdUsuario       INT           NULL,
        Fecha           DATETIME      NOT NULL DEFAULT GETDATE(),
        Importe         DECIMAL(18,2) NOT NULL,
        Concepto        NVARCHAR(300) NULL,
        UUID            NVARCHAR(40)  NULL,
        Estado          NVARCHAR(20)  NOT NULL DEFAULT 'PENDIENTE',
        Cancelado       BIT           NOT NULL DEFAULT 0
    )
END");

        // Anticipos
        Exec(@"
IF OBJECT_ID('dbo.Anticipos','U') IS NULL
BEGIN
    CREATE TABLE dbo.Anticipos (
        IdAnticipo      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Folio           NVARCHAR(30)  NOT NULL,
        IdCliente       INT           NOT NULL,
        IdFormaPago     INT           NULL,
        IdUsuario       INT           NULL,
        Fecha           DATETIME      NOT NULL DEFAULT GETDATE(),
        Monto           DECIMAL(18,2) NOT NULL,
        MontoAplicado   DECIMAL(18,2) NOT NULL DEFAULT 0,
        Moneda          NCHAR(3)      NOT NULL DEFAULT 'MXN',
        TipoCambio      DECIMAL(18,6) NOT NULL DEFAULT 1,
        ImporteMXN      DECIMAL(18,2) NOT NULL DEFAULT 0,
        UUID            NVARCHAR(40)  NULL,
        Cancelado       BIT           NOT NULL DEFAULT 0
    )
END");

        // ControlCredito
        Exec(@"
IF OBJECT_ID('dbo.ControlCredito','U') IS NULL
BEGIN
    CREATE TABLE dbo.ControlCredito (
        IdControlCredito        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCliente               INT           NOT NULL UNIQUE,
        LimiteCredito           DECIMAL(18,2) NOT NULL DEFAULT 0,
        DiasCredito             INT           NOT NULL DEFAULT 30,
        BloqueoAutomatico       BIT           NOT NULL DEFAULT 1,
        DiasVencidoBloqueo      INT           NOT NULL DEFAULT 60,
        MontoVencidoBloqueo     DECIMAL(18,2) NOT NULL DEFAULT 0,
        Bloqueado               BIT           NOT NULL DEFAULT 0,
        FechaBloqueo            DATETIME      NULL,
        MotivoBloqueo           NVARCHAR(300) NULL,
        UsuarioBloqueo          NVARCHAR(60)  NULL,
        FechaModificacion       DATETIME      NULL,
        UsuarioModificacion     NVARCHAR(60)  NULL
    )
END");

        // HistorialBloqueos
        Exec(@"
IF OBJECT_ID('dbo.HistorialBloqueos','U') IS NULL
BEGIN
    CREATE TABLE dbo.HistorialBloqueos (
        IdHistorial     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCliente       INT           NOT NULL,
        TipoAccion      NVARCHAR(20)  NOT NULL,  -- BLOQUEO, DESBLOQUEO
        Fecha           DATETIME      NOT NULL DEFAULT GETDATE(),
        Motivo          NVARCHAR(300) NULL,
        Usuario         NVARCHAR(60)  NULL,
        SaldoVencido    DECIMAL(18,2) NOT NULL DEFAULT 0,
        DiasVencido     INT           NOT NULL DEFAULT 0
    )
END");

        // TiposCambio
        Exec(@"
IF OBJECT_ID('dbo.TiposCambio','U') IS NULL
BEGIN
    CREATE TABLE dbo.TiposCambio (
        IdTipoCambio    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Moneda          NCHAR(3)      NOT NULL,
        Fecha           DATE          NOT NULL,
        ValorCambio     DECIMAL(18,6) NOT NULL,
        Fuente          NVARCHAR(50)  NOT NULL DEFAULT 'MANUAL',
        Usuario         NVARCHAR(60)  NULL,
        CONSTRAINT UQ_TiposCambio UNIQUE (Moneda, Fecha)
    )
END");
    }

    // ─── Vistas ───────────────────────────────────────────────────────────────

    private static void CrearVistas()
    {
        // Vista base de CxC. El saldo que muestra es el del LIBRO (m.SaldoNuevo), no el ledger vuelto a
        // sumar por concepto. Ver CobranzaSaldoCalculo.ExpresionCargoSql.
        Exec(@"
IF OBJECT_ID('dbo.VW_MovimientosCliente','V') IS NULL
    EXEC('CREATE VIEW dbo.VW_MovimientosCliente AS SELECT 1 AS Placeholder');");

        // ALTER VIEW needs the view to exist, and CREATE VIEW must be alone in its batch, hence
        // the EXEC stub above; this ALTER then replaces the body on every startup.
        Exec(SqlVistaMovimientosCliente());
    }

    /// <summary>SQL de la vista VW_MovimientosCliente (libro de cuentas por cobrar).</summary>
    internal static string SqlVistaMovimientosCliente()
    {
        // The Cargo and Abono columns are SQL expressions built by CobranzaSaldoCalculo from the
        // movement's concept, type and amount, so the rule for what counts as a charge or a credit
        // lives in that class rather than in this SQL text.
        string exprCargo = Core.Cobranza.CobranzaSaldoCalculo.ExpresionCargoSql("m.Concepto", "m.TipoMovimiento", "m.Monto");
        string exprAbono = Core.Cobranza.CobranzaSaldoCalculo.ExpresionAbonoSql("m.Concepto", "m.TipoMovimiento", "m.Monto");
        // Composite format string: {0}, {1} and {2} are filled by string.Format below, so any
        // literal brace added to this SQL must be doubled. TipoDoc maps known concepts to labels
        // and otherwise upper-cases the concept, falling back to TipoMovimiento when the concept
        // is null or empty; e.g. Concepto 'Ajuste' gives 'AJUSTE', and an empty Concepto with
        // TipoMovimiento 'Cargo' gives 'CARGO'. Currency, exchange rate, UUID and partiality are
        // constants in this view.
        string userTable = @"
ALTER VIEW dbo.VW_MovimientosCliente AS
SELECT
    CAST(m.IdMovimientoCliente AS INT) AS IdMovimiento,
    m.IdCliente,
    ISNULL(c.Nombre,'') AS NombreCliente,
    ISNULL(c.RFC,'')    AS RFC,
    CAST(m.Fecha AS DATE) AS Fecha,
    CASE ISNULL(m.Concepto,'')
        WHEN 'Venta'           THEN 'VENTA'
        WHEN 'Pago'            THEN 'PAGO'
        WHEN 'ComplementoPago' THEN 'COMPL.PAGO'
        WHEN 'NotaCredito'     THEN 'NOTA_CREDITO'
        WHEN 'Bonificacion'    THEN 'BONIFICACION'
        WHEN 'Descuento'       THEN 'DESCUENTO'
        WHEN 'OtrosAbonos'     THEN 'OTRO ABONO'
        WHEN 'OtrosCargos'     THEN 'OTRO CARGO'
        WHEN 'SaldoInicial'    THEN 'SALDO INICIAL'
        WHEN 'Devolucion'      THEN 'DEVOLUCION'
        ELSE UPPER(ISNULL(NULLIF(m.Concepto,''), m.TipoMovimiento))
    END                 AS TipoDoc,
    ISNULL(m.Concepto,'') AS SubTipo,
    ISNULL(m.Referencia,'') AS Folio,
    {0} AS Cargo,
    {1} AS Abono,
    ISNULL(m.Monto,0)   AS ImporteOriginal,
    ISNULL(m.SaldoNuevo, 0) AS SaldoDocumento,
    'MXN'               AS Moneda,
    CAST(1 AS DECIMAL(18,6)) AS TipoCambio,
    ISNULL(m.Monto,0)   AS ImporteMXN,
    ''                  AS UUID,
    NULL                AS NumeroParcialidad
FROM dbo.MovimientosClientes m
LEFT JOIN dbo.Clientes c ON c.IdCliente = m.IdCliente
WHERE ISNULL(m.Activo,1) = 1
  AND UPPER(ISNULL(m.Estatus,'Aplicado')) <> 'CANCELADO'
  AND {2};";

        // The third slot becomes the last WHERE condition, ANDed after the filters that keep rows
        // whose Activo is 1 or NULL and whose Estatus, with NULL read as 'Aplicado', is not
        // CANCELADO in any letter case; only movements the ExpresionMueveDeudaSql condition
        // accepts reach the view.
        return string.Format(userTable, exprCargo, exprAbono,
            Core.Cobranza.CobranzaSaldoCalculo.ExpresionMueveDeudaSql("m.Concepto", "m.TipoMovimiento"));
    }

    // ─── Procedimientos ───────────────────────────────────────────────────────

    private static void CrearProcedimientos()
    {
        // SP_GenerarFolioPago — genera el siguiente folio PAG-AAAA-NNNNNN.
        Exec("IF OBJECT_ID('dbo.SP_GenerarFolioPago','P') IS NULL EXEC('CREATE PROCEDURE dbo.SP_GenerarFolioPago AS BEGIN RETURN 0 END')");
        // The year comes from dbo.fn_HoraLocal, and the sequence is the highest number after the
        // second hyphen among that year's folios plus one, or 1 when there are none; CHARINDEX
        // starts at position 5 to skip the hyphen in 'PAG-'. With 'PAG-AAAA-000041' as the
        // maximum, the result is 'PAG-AAAA-000042'. Suffixes that are not numbers become NULL in
        // TRY_CONVERT and drop out of MAX. UPDLOCK, HOLDLOCK hold the scanned range until the
        // surrounding transaction ends. The procedure only returns the folio and inserts nothing.
        Exec(@"
ALTER PROCEDURE dbo.SP_GenerarFolioPago
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Anio CHAR(4) = CAST(YEAR(dbo.fn_HoraLocal()) AS CHAR(4));
    DECLARE @Seq  INT;
    SELECT @Seq = ISNULL(MAX(TRY_CONVERT(INT,
        SUBSTRING(Folio, CHARINDEX('-',Folio,5)+1, 10))),0) + 1
    FROM dbo.PagosClientes WITH (UPDLOCK, HOLDLOCK)
    WHERE Folio LIKE 'PAG-' + @Anio + '-%';
    SELECT 'PAG-' + @Anio + '-' + RIGHT('000000' + CAST(@Seq AS VARCHAR(6)), 6) AS Folio;
END");

        // SP_AplicarPago — DESACTIVADO (lanza error). Escribía PagosClientes + PagosAplicaciones y bajaba
        // Ventas.SaldoPendiente SIN asentar el movimiento en dbo.MovimientosClientes, el libro de CxC.
        Exec("IF OBJECT_ID('dbo.SP_AplicarPago','P') IS NULL EXEC('CREATE PROCEDURE dbo.SP_AplicarPago AS BEGIN RETURN 0 END')");
        // The full parameter list is kept, so existing calls bind and reach the THROW, which
        // always raises error 51001 after both outputs are set to NULL; no row is written.
        Exec(@"
ALTER PROCEDURE dbo.SP_AplicarPago
    @IdCliente          INT,
    @Monto              DECIMAL(18,2),
    @Moneda             NCHAR(3)      = 'MXN',
    @TipoCambio         DECIMAL(18,6) = 1,
    @IdFormaPago        INT           = NULL,
    @Referencia         NVARCHAR(100) = NULL,
    @UUID               NVARCHAR(40)  = NULL,
    @NumeroParcialidad  SMALLINT      = NULL,
    @Observaciones      NVARCHAR(300) = NULL,
    @Usuario            NVARCHAR(60)  = NULL,
    @Aplicaciones       NVARCHAR(MAX) = NULL,
    @IdPagoGenerado     INT           OUTPUT,
    @FolioGenerado      NVARCHAR(30)  OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @IdPagoGenerado = NULL;
    SET @FolioGenerado  = NULL;
    THROW 51001, N'SP_AplicarPago y SP_AplicarNotaCredito estan DESACTIVADOS: escribian en PagosClientes/NotasCredito y bajaban Ventas.SaldoPendiente SIN asentar en dbo.MovimientosClientes, que es el unico libro de cuentas por cobrar — el pago desaparecia del estado de cuenta y la deuda volvia entera al primer recalculo. Use MovimientosClientesService.RegistrarMovimiento (pantalla de Cobranza).', 1;
END");

        // SP_AplicarNotaCredito — DESACTIVADO, misma razón que SP_AplicarPago de arriba:
        // escribía NotasCredito + NotasCreditoAplicaciones y bajaba Ventas.SaldoPendiente sin
        // asentar en MovimientosClientes.
        Exec("IF OBJECT_ID('dbo.SP_AplicarNotaCredito','P') IS NULL EXEC('CREATE PROCEDURE dbo.SP_AplicarNotaCredito AS BEGIN RETURN 0 END')");
        // Same treatment for credit notes: both outputs are set to NULL, error 51002 is always
        // raised and nothing is written.
        Exec(@"
ALTER PROCEDURE dbo.SP_AplicarNotaCredito
    @IdCliente          INT,
    @SubTipo            NVARCHAR(30)  = 'AJUSTE',
    @Concepto           NVARCHAR(300) = NULL,
    @Importe            DECIMAL(18,2),
    @UUID               NVARCHAR(40)  = NULL,
    @Usuario            NVARCHAR(60)  = NULL,
    @Aplicaciones       NVARCHAR(MAX) = NULL,
    @IdNotaGenerada     INT           OUTPUT,
    @FolioGenerado      NVARCHAR(30)  OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @IdNotaGenerada = NULL;
    SET @FolioGenerado  = NULL;
    THROW 51002, N'SP_AplicarPago y SP_AplicarNotaCredito estan DESACTIVADOS: escribian en PagosClientes/NotasCredito y bajaban Ventas.SaldoPendiente SIN asentar en dbo.MovimientosClientes, que es el unico libro de cuentas por cobrar — el pago desaparecia del estado de cuenta y la deuda volvia entera al primer recalculo. Use MovimientosClientesService.RegistrarMovimiento (pantalla de Cobranza).', 1;
END");

        // SP_VerificarBloqueoCredito: el bloqueo automático se mide sobre la cartera del libro
        // vivo (dbo.MovimientosClientes), si existe en esta base.
        LibroClientesSql.Esquema lib = LibroClientesSql.Detectar(_cnn);

        // Built in C# when the schema is applied. With the ledger present, @Saldos is filled from
        // CarteraPorCliente, restricted to the requested client (all clients when @IdCliente is
        // NULL) and to clients that already have a ControlCredito row. Without the ledger the slot
        // gets only a SQL comment, so @Saldos stays empty, the UPDATE matches nothing and every
        // returned row shows 0 overdue. Detection happens only when AsegurarEsquema runs, so a
        // ledger table created later is picked up on the next run.
        string vencidosSql = lib.Existe
            ? "INSERT INTO @Saldos (IdCliente, SaldoVencido, DiasVencido)\r\n    SELECT k.IdCliente, k.Vencido, k.DiasVencidoMax\r\n    FROM (" + LibroClientesSql.CarteraPorCliente(lib, " AND (@IdCliente IS NULL OR m.IdCliente = @IdCliente) AND EXISTS (SELECT 1 FROM dbo.ControlCredito z WHERE z.IdCliente = m.IdCliente)") + "\r\n    ) k;"
            : "-- Sin libro de clientes (dbo.MovimientosClientes) en esta base: no hay nada vencido que medir.";

        // The history insert takes only rows whose OUTPUT shows Antes 0 and Despues 1, so checking
        // an already blocked client again adds no entry. The user is trimmed, a blank user becomes
        // '(automático)', and the result is cut to 60 characters. XACT_ABORT with the explicit
        // transaction rolls back the update and the history together on any error. The final
        // SELECT lists every matching ControlCredito row, with 0 overdue for clients absent from
        // @Saldos.
        Exec("IF OBJECT_ID('dbo.SP_VerificarBloqueoCredito','P') IS NULL EXEC('CREATE PROCEDURE dbo.SP_VerificarBloqueoCredito AS BEGIN RETURN 0 END')");
        // Only ControlCredito rows that also appear in @Saldos are updated. Bloqueado never goes
        // from 1 to 0 here. It becomes 1 when BloqueoAutomatico is on and either threshold is
        // reached, and a threshold of 0 turns that test off. FechaBloqueo and MotivoBloqueo change
        // only on the 0 to 1 step, because the SET expressions read the pre-update cc.Bloqueado.
        // Example: DiasVencidoBloqueo 60 with 75 days overdue gives 'Bloqueo automático: 75 días
        // vencidos'. With the day threshold at 0, MontoVencidoBloqueo 5000 and 6200.5 overdue, the
        // reason is '$' plus 6200.5 in N2 format for the session language.
        Exec(@"
ALTER PROCEDURE dbo.SP_VerificarBloqueoCredito
    @IdCliente  INT = NULL,   -- NULL = verificar todos
    @DiasGlobal INT = 0,      -- plazo de la caja (CLI_DIAS_CREDITO) para el cliente sin plazo en su ficha
    @Usuario    NVARCHAR(60) = NULL   -- quien corrio la verificacion (Verificacion masiva, la caja al cobrar)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    -- NO se crean renglones de control. Aqui se le insertaba uno a TODO cliente activo que no lo
    -- tuviera, con los valores de fabrica de la tabla (limite 0, 30 dias), y ese renglon MANDA sobre
    -- la ficha del cliente: con un clic en Verificacion masiva los limites capturados en
    -- Administracion dejaban de aplicar (0 = sin limite) y todos quedaban con 30 dias. Solo se revisa
    -- a quien ya tiene su renglon; el que no lo tiene sigue con lo de su ficha.

    DECLARE @Hoy DATE = CAST(dbo.fn_HoraLocal() AS DATE);

    -- Saldo vencido y dias vencidos por cliente: los cargos VIVOS del libro (abonos aplicados al mas viejo),
    -- cada uno contra su VENCIMIENTO. El dia del vencimiento todavia no esta vencido.
    DECLARE @Saldos TABLE (IdCliente INT NOT NULL PRIMARY KEY, SaldoVencido DECIMAL(18,4) NOT NULL, DiasVencido INT NOT NULL);
    " + vencidosSql + @"

    -- El bloqueo AUTOMATICO deja su renglon en HistorialBloqueos, igual que el manual y en la MISMA transaccion: antes
    -- solo cambiaba ControlCredito, y el historial del cliente no decia cuando ni por que quedo bloqueado.
    DECLARE @Cambios TABLE (IdCliente INT NOT NULL, Antes BIT NOT NULL, Despues BIT NOT NULL, Motivo NVARCHAR(300) NULL,
                            SaldoVencido DECIMAL(18,4) NOT NULL, DiasVencido INT NOT NULL);

    BEGIN TRANSACTION;

    UPDATE cc
    SET cc.Bloqueado = CASE
            WHEN cc.Bloqueado = 1 THEN 1  -- ya bloqueado permanece hasta desbloqueo manual
            WHEN cc.BloqueoAutomatico = 1 AND (
                (cc.DiasVencidoBloqueo > 0 AND s.DiasVencido >= cc.DiasVencidoBloqueo)
                OR
                (cc.MontoVencidoBloqueo > 0 AND s.SaldoVencido >= cc.MontoVencidoBloqueo)
            ) THEN 1
            ELSE 0 END,
        cc.FechaBloqueo = CASE
            WHEN cc.Bloqueado = 0 AND cc.BloqueoAutomatico = 1 AND (
                (cc.DiasVencidoBloqueo > 0 AND s.DiasVencido >= cc.DiasVencidoBloqueo)
                OR
                (cc.MontoVencidoBloqueo > 0 AND s.SaldoVencido >= cc.MontoVencidoBloqueo)
            ) THEN dbo.fn_HoraLocal()
            ELSE cc.FechaBloqueo END,
        cc.MotivoBloqueo = CASE
            WHEN cc.Bloqueado = 0 AND cc.BloqueoAutomatico = 1 AND (
                (cc.DiasVencidoBloqueo > 0 AND s.DiasVencido >= cc.DiasVencidoBloqueo)
                OR
                (cc.MontoVencidoBloqueo > 0 AND s.SaldoVencido >= cc.MontoVencidoBloqueo)
            ) THEN 'Bloqueo automático: ' +
                -- los DIAS solo si ese umbral esta capturado: con 0 el motivo decia «0 dias vencidos» de un bloqueo por monto
                CASE WHEN cc.DiasVencidoBloqueo > 0 AND s.DiasVencido >= cc.DiasVencidoBloqueo
                     THEN CAST(s.DiasVencido AS NVARCHAR) + ' días vencidos'
                     ELSE '$' + FORMAT(s.SaldoVencido,'N2') + ' vencidos' END
            ELSE cc.MotivoBloqueo END
    OUTPUT inserted.IdCliente, deleted.Bloqueado, inserted.Bloqueado, inserted.MotivoBloqueo, s.SaldoVencido, s.DiasVencido
      INTO @Cambios (IdCliente, Antes, Despues, Motivo, SaldoVencido, DiasVencido)
    FROM dbo.ControlCredito cc
    JOIN @Saldos s ON s.IdCliente = cc.IdCliente;

    INSERT INTO dbo.HistorialBloqueos (IdCliente, TipoAccion, Fecha, Motivo, Usuario, SaldoVencido, DiasVencido)
    SELECT c.IdCliente, N'BLOQUEO', dbo.fn_HoraLocal(), c.Motivo,
           LEFT(ISNULL(NULLIF(LTRIM(RTRIM(@Usuario)), N''), N'(automático)'), 60), c.SaldoVencido, c.DiasVencido
    FROM @Cambios c
    WHERE c.Antes = 0 AND c.Despues = 1;

    COMMIT TRANSACTION;

    SELECT
        cc.IdCliente,
        cc.Bloqueado,
        cc.MotivoBloqueo,
        ISNULL(s.SaldoVencido,0) AS SaldoVencido,
        ISNULL(s.DiasVencido,0)  AS DiasVencido
    FROM dbo.ControlCredito cc
    LEFT JOIN @Saldos s ON s.IdCliente = cc.IdCliente
    WHERE @IdCliente IS NULL OR cc.IdCliente = @IdCliente;
END");
    }

    // ─── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>Comprueba en el propio esquema si una columna existe.</summary>
    private static bool ColumnaExisteEnEsquema(string tabla, string columna)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", _cnn!);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one batch with a 60-second timeout. Error 2714 is SQL Server's "object already exists",
    /// which a CREATE hits when the object is already there. Every other exception is swallowed as
    /// well, so AsegurarEsquema returns normally even when a statement did nothing.
    /// </summary>
    private static void Exec(string sql)
    {
        try
        {
            using var cmd = new SqlCommand(sql, _cnn!);
            cmd.CommandTimeout = 60;
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex) when (ex.Number == 2714)
        {
            // Ya existe — ignorar
        }
        catch (Exception)
        {
            // Esquema: si falla, se continúa.
        }
    }
}
