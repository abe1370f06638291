/*
 * Runs schema and data migrations in SQL Server for the customer ledger, the accounting journal
 * and the accounting menu. Every step runs as guarded T-SQL on the caller's connection and
 * transaction. Steps that touch columns that may not exist are wrapped in sp_executesql or EXEC,
 * so the inner statement is only compiled once its guard passes. V483 runs four steps on
 * MovimientosClientes in order: it rescues unknown Concepto text into Observaciones, relabels what
 * is left, recomputes Clientes.SaldoActual, and rebuilds the breakdown view and index. V485
 * creates the unified Polizas/PolizaPartidas tables before copying the legacy books into them. It
 * copies headers before lines because lines find their new header through Modulo plus
 * IdPolizaOrigen. V486 adds an Administración menu row, and V487 later deactivates that row after
 * seeding the accounting menu.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones de esquema de la base de datos, agrupadas por versión. Cada migración
/// es idempotente (se puede ejecutar más de una vez sin efectos secundarios).
/// </summary>
static partial class Migrations
{
    // ── Migración 483: saneamiento del concepto en el libro de clientes ──
    // El campo Concepto de MovimientosClientes era texto libre. Los conceptos que la fórmula
    // del saldo no reconoce caían al "else" y se pintaban como cargo.
    // Lo que NO es concepto válido se rescata primero: pasa a Observaciones.
    internal static void V483_ConceptosLibroClientes(SqlConnection c, SqlTransaction tx)
    {
        // Rescate: lo que no es concepto válido se preserva en Observaciones, no se pierde.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto')      IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Observaciones') IS NOT NULL
BEGIN
    DECLARE @s1 NVARCHAR(MAX) = N'
UPDATE dbo.MovimientosClientes
SET Observaciones = LEFT(LTRIM(RTRIM(Concepto))
      + CASE WHEN LTRIM(RTRIM(ISNULL(Observaciones, N''''))) = N''''
             THEN N'''' ELSE N'' — '' + Observaciones END, 500)
WHERE LTRIM(RTRIM(ISNULL(Concepto, N''''))) <> N''''
  AND LTRIM(RTRIM(Concepto)) NOT IN (N''Venta'', N''Pago'', N''Bonificacion'', N''SaldoInicial'',
      N''OtrosCargos'', N''OtrosAbonos'', N''ComplementoPago'', N''NotaCredito'', N''Descuento'',
      N''VentaContado'', N''PagoContado'', N''Devolucion'')';
    EXEC sp_executesql @s1;
END");

        // Renombre: lo que queda pasa a una de las dos etiquetas que la fórmula reconoce
        // explícitamente (según TipoMovimiento), para que el else ya no lo pinte como cargo.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
BEGIN
    DECLARE @s2 NVARCHAR(MAX) = N'
UPDATE dbo.MovimientosClientes
SET Concepto = CASE WHEN LTRIM(RTRIM(ISNULL(TipoMovimiento, N''''))) = N''Abono''
                    THEN N''OtrosAbonos'' ELSE N''OtrosCargos'' END
WHERE LTRIM(RTRIM(ISNULL(Concepto, N''''))) <> N''''
  AND LTRIM(RTRIM(Concepto)) NOT IN (N''Venta'', N''Pago'', N''Bonificacion'', N''SaldoInicial'',
      N''OtrosCargos'', N''OtrosAbonos'', N''ComplementoPago'', N''NotaCredito'', N''Descuento'',
      N''VentaContado'', N''PagoContado'', N''Devolucion'')';
    EXEC sp_executesql @s2;
END");

        // Recálculo del saldo con la fórmula canónica. Solo actúa si el registro diverge; idempotente.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Clientes', N'U')          IS NOT NULL
   AND COL_LENGTH('dbo.Clientes', 'SaldoActual') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
BEGIN
    DECLARE @s3 NVARCHAR(MAX) = N'
;WITH s AS (
    SELECT m.IdCliente,
           SUM(CASE
                 WHEN LTRIM(RTRIM(ISNULL(m.Concepto, N''''))) IN (N''Pago'', N''ComplementoPago'',
                      N''NotaCredito'', N''Bonificacion'', N''OtrosAbonos'', N''Descuento'', N''Devolucion'')
                      THEN -ISNULL(m.Monto, 0)
                 WHEN LTRIM(RTRIM(ISNULL(m.Concepto, N''''))) IN (N''VentaContado'', N''PagoContado'')
                      THEN 0
                 WHEN LTRIM(RTRIM(ISNULL(m.Concepto, N''''))) IN (N''Venta'', N''SaldoInicial'', N''OtrosCargos'')
                      THEN  ISNULL(m.Monto, 0)
                 WHEN LTRIM(RTRIM(ISNULL(m.TipoMovimiento, N''''))) = N''Abono''
                      THEN -ISNULL(m.Monto, 0)
                 ELSE  ISNULL(m.Monto, 0)
               END) AS Saldo
    FROM dbo.MovimientosClientes m
    WHERE ISNULL(m.Activo, 1) = 1
    GROUP BY m.IdCliente
)
UPDATE cl SET cl.SaldoActual = s.Saldo
FROM dbo.Clientes cl
JOIN s ON s.IdCliente = cl.IdCliente
WHERE ABS(ISNULL(cl.SaldoActual, 0) - s.Saldo) >= 0.01';
    EXEC sp_executesql @s3;
END");

        // Vista del desglose alineada a la fórmula y con Descuentos.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.vw_desglose_saldos_clientes', N'V') IS NOT NULL
    DROP VIEW dbo.vw_desglose_saldos_clientes;");
        // CREATE VIEW must be the only statement in its batch, so it runs through sp_executesql
        // after the separate DROP above; that pair lets the migration rerun. Breakdown columns sum
        // positive amounts per concept, while SaldoActual applies the same signs as the balance
        // recomputation. For example, a Pago of 100 adds 100 to Pagos and subtracts 100 from
        // SaldoActual. Rows with NULL Activo count as active. The LEFT JOIN keeps movements whose
        // client row is missing, showing blank Clave and Nombre.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
BEGIN
    DECLARE @v NVARCHAR(MAX) = N'
CREATE VIEW dbo.vw_desglose_saldos_clientes AS
SELECT
    m.IdCliente,
    ISNULL(c.Clave,  N'''') AS ClienteClave,
    ISNULL(c.Nombre, N'''') AS ClienteNombre,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto = N''SaldoInicial'' THEN m.Monto ELSE 0 END),0) AS DECIMAL(18,2)) AS SaldoInicial,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto = N''Venta'' THEN m.Monto ELSE 0 END),0) AS DECIMAL(18,2)) AS VentasCredito,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto IN (N''Pago'', N''ComplementoPago'') THEN m.Monto ELSE 0 END),0) AS DECIMAL(18,2)) AS Pagos,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto IN (N''OtrosAbonos'', N''Devolucion'') THEN m.Monto ELSE 0 END),0) AS DECIMAL(18,2)) AS OtrosAbonos,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto IN (N''Bonificacion'', N''NotaCredito'') THEN m.Monto ELSE 0 END),0) AS DECIMAL(18,2)) AS Bonificaciones,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto = N''Descuento'' THEN m.Monto ELSE 0 END),0) AS DECIMAL(18,2)) AS Descuentos,
    CAST(ISNULL(SUM(CASE WHEN m.Concepto = N''OtrosCargos'' THEN m.Monto
                         WHEN ISNULL(m.Concepto, N'''') NOT IN (N''SaldoInicial'', N''Venta'', N''Pago'',
                              N''ComplementoPago'', N''OtrosAbonos'', N''Devolucion'', N''Bonificacion'',
                              N''NotaCredito'', N''Descuento'', N''VentaContado'', N''PagoContado'')
                              AND ISNULL(m.TipoMovimiento, N'''') <> N''Abono'' THEN m.Monto
                         ELSE 0 END),0) AS DECIMAL(18,2)) AS OtrosCargos,
    CAST(ISNULL(SUM(CASE
        WHEN m.Concepto IN (N''Pago'', N''ComplementoPago'', N''NotaCredito'', N''Bonificacion'',
                            N''OtrosAbonos'', N''Descuento'', N''Devolucion'') THEN -m.Monto
        WHEN m.Concepto IN (N''VentaContado'', N''PagoContado'') THEN 0
        WHEN m.Concepto IN (N''Venta'', N''SaldoInicial'', N''OtrosCargos'') THEN  m.Monto
        WHEN ISNULL(m.TipoMovimiento, N'''') = N''Abono'' THEN -m.Monto
        ELSE m.Monto END), 0) AS DECIMAL(18,2)) AS SaldoActual
FROM dbo.MovimientosClientes m
LEFT JOIN dbo.Clientes c ON c.IdCliente = m.IdCliente
WHERE ISNULL(m.Activo, 1) = 1
GROUP BY m.IdCliente, c.Clave, c.Nombre';
    EXEC sp_executesql @v;
END");

        // El índice por IdCliente se amplía para incluir Concepto (re-crear con DROP_EXISTING),
        // solo si existe y aún no lo incluye.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.indexes
                WHERE name = N'IX_MovClientes_IdCliente'
                  AND object_id = OBJECT_ID(N'dbo.MovimientosClientes'))
   AND NOT EXISTS (SELECT 1 FROM sys.index_columns ic
                   JOIN sys.columns co ON co.object_id = ic.object_id AND co.column_id = ic.column_id
                   WHERE ic.object_id = OBJECT_ID(N'dbo.MovimientosClientes')
                     AND ic.index_id  = (SELECT index_id FROM sys.indexes
                                          WHERE name = N'IX_MovClientes_IdCliente'
                                            AND object_id = OBJECT_ID(N'dbo.MovimientosClientes'))
                     AND co.name = N'Concepto')
BEGIN
    DECLARE @i NVARCHAR(MAX) = N'
CREATE NONCLUSTERED INDEX IX_MovClientes_IdCliente ON dbo.MovimientosClientes (IdCliente)
INCLUDE (Activo, Fecha, IdVenta, TipoMovimiento, Monto, Referencia, Concepto)
WITH (DROP_EXISTING = ON)';
    EXEC sp_executesql @i;
END");
    }

    // ── Migración 485: LIBRO ÚNICO DE PÓLIZAS ──
    //   · Polizas + PolizaPartidas: el libro único. Modulo discrimina cuál póliza es
    //     (Produccion | Nomina | Traspaso | Ingresos | Costo | Caja).
    //   · Migración DESDE las tablas viejas: el id de la póliza vieja se preserva en
    //     IdPolizaOrigen.
    //   · Agrupador del plan contable: CodigoAgrupador + EsSemilla en el catálogo de cuentas.
    internal static void V485_LibroUnicoPolizas(SqlConnection c, SqlTransaction tx)
    {
        // Created only if absent, so a rerun leaves existing data untouched. The migrations below
        // identify copied rows by the pair Modulo plus IdPolizaOrigen, which is how they skip
        // legacy headers already imported. IdTienda is not filled by any of the copies here and
        // stays NULL for migrated rows.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NULL
CREATE TABLE dbo.Polizas (
    IdPoliza       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Modulo         NVARCHAR(30)  NOT NULL,           -- Produccion | Nomina | Traspaso | Ingresos | Costo | Caja
    Origen         NVARCHAR(40)  NOT NULL,           -- documento que la origina
    IdDocumento    INT           NULL,               -- su id en la tabla de ese documento
    Folio          NVARCHAR(40)  NOT NULL CONSTRAINT DF_Polizas_Folio DEFAULT(N''),
    Fecha          DATETIME      NOT NULL CONSTRAINT DF_Polizas_Fecha DEFAULT(GETDATE()),
    Concepto       NVARCHAR(200) NOT NULL CONSTRAINT DF_Polizas_Concepto DEFAULT(N''),
    TotalCargos    DECIMAL(18,4) NOT NULL CONSTRAINT DF_Polizas_Cargos DEFAULT(0),
    TotalAbonos    DECIMAL(18,4) NOT NULL CONSTRAINT DF_Polizas_Abonos DEFAULT(0),
    Estatus        NVARCHAR(20)  NOT NULL CONSTRAINT DF_Polizas_Estatus DEFAULT(N'Registrada'),
    IdTienda       INT           NULL,               -- candado de franquicia + RFC emisor
    IdUsuario      INT           NULL,
    IdPolizaOrigen INT           NULL,               -- id en la tabla vieja de la que se migró
    FechaCreacion  DATETIME      NOT NULL CONSTRAINT DF_Polizas_FCrea DEFAULT(GETDATE())
);");

        // Must follow the Polizas creation because the foreign key references it. With ON DELETE
        // CASCADE, deleting a header also deletes all its lines.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaPartidas', N'U') IS NULL
CREATE TABLE dbo.PolizaPartidas (
    IdPartida INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPoliza  INT           NOT NULL,
    Cuenta    NVARCHAR(150) NOT NULL CONSTRAINT DF_PolizaPartidas_Cuenta DEFAULT(N''),
    Concepto  NVARCHAR(200) NOT NULL CONSTRAINT DF_PolizaPartidas_Concepto DEFAULT(N''),
    Cargo     DECIMAL(18,4) NOT NULL CONSTRAINT DF_PolizaPartidas_Cargo DEFAULT(0),
    Abono     DECIMAL(18,4) NOT NULL CONSTRAINT DF_PolizaPartidas_Abono DEFAULT(0),
    CONSTRAINT FK_PolizaPartidas_Polizas FOREIGN KEY (IdPoliza)
        REFERENCES dbo.Polizas(IdPoliza) ON DELETE CASCADE
);");

        // Keyed on the same three columns that identify a header's source document. Folio, Fecha
        // and Estatus are included, so a lookup by module, origin and document id can return them
        // without reading the base table.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Polizas_Documento'
                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))
    CREATE NONCLUSTERED INDEX IX_Polizas_Documento
        ON dbo.Polizas (Modulo, Origen, IdDocumento) INCLUDE (Folio, Fecha, Estatus);");
        // This index is ordered by Fecha and carries the totals, module, folio and store. A
        // date-range listing can be served from this index alone.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Polizas_Fecha'
                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))
    CREATE NONCLUSTERED INDEX IX_Polizas_Fecha
        ON dbo.Polizas (Fecha) INCLUDE (Modulo, Folio, TotalCargos, TotalAbonos, IdTienda);");
        // Supports the per-header lookups on IdPoliza, including the NOT EXISTS checks that stop
        // the line copies from running twice.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaPartidas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PolizaPartidas_Poliza'
                                               AND object_id = OBJECT_ID(N'dbo.PolizaPartidas'))
    CREATE NONCLUSTERED INDEX IX_PolizaPartidas_Poliza
        ON dbo.PolizaPartidas (IdPoliza) INCLUDE (Cuenta, Cargo, Abono);");

        // ── Migración DESDE las tablas viejas (idempotente: NOT EXISTS sobre la
        // póliza de origen) ──
        MigrarLibroPoliza(c, tx, "PolizasProduccion", "PolizaProduccionPartidas",
            "Produccion", "OrdenProduccion", "IdOrden", tieneEstatus: true);
        // Each call copies one legacy book's headers and then its lines. Produccion takes its
        // document id from IdOrden and Nomina from IdPeriodo. Both pass tieneEstatus true, so the
        // legacy Estatus is copied with 'Registrada' as the fallback for NULL.
        MigrarLibroPoliza(c, tx, "PolizasNomina", "PolizaNominaPartidas",
            "Nomina", "PeriodoNomina", "IdPeriodo", tieneEstatus: true);

        // Traspaso no tenía Estatus en la tabla vieja y el Origen se discrimina por qué
        // columna trae informada (Traspaso vs Liquidación).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizasTraspaso', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
EXEC(N'
INSERT INTO dbo.Polizas (Modulo, Origen, IdDocumento, Folio, Fecha, Concepto,
                         TotalCargos, TotalAbonos, Estatus, IdUsuario, IdPolizaOrigen, FechaCreacion)
SELECT N''Traspaso'',
       CASE WHEN vp.IdTraspaso IS NOT NULL THEN N''Traspaso'' ELSE N''LiquidacionFranquicia'' END,
       COALESCE(vp.IdTraspaso, vp.IdLiquidacion),
       ISNULL(vp.Folio, N''''), vp.Fecha, ISNULL(vp.Concepto, N''''),
       vp.TotalCargos, vp.TotalAbonos, N''Registrada'', vp.IdUsuario, vp.IdPoliza, vp.FechaCreacion
FROM dbo.PolizasTraspaso vp
WHERE NOT EXISTS (SELECT 1 FROM dbo.Polizas np
                   WHERE np.Modulo = N''Traspaso'' AND np.IdPolizaOrigen = vp.IdPoliza);');");
        // Lines reach their new header through the join on Modulo 'Traspaso' and IdPolizaOrigen.
        // For example, if legacy poliza 7 became IdPoliza 42, all its lines are inserted under 42.
        // The NOT EXISTS skips a header that already has any line, so a rerun adds nothing for 42.
        // Lines whose header was never copied find no join partner and are left out.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaTraspasoPartidas', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.PolizaPartidas', N'U') IS NOT NULL
EXEC(N'
INSERT INTO dbo.PolizaPartidas (IdPoliza, Cuenta, Concepto, Cargo, Abono)
SELECT np.IdPoliza, ISNULL(vd.Cuenta, N''''), ISNULL(vd.Concepto, N''''), vd.Cargo, vd.Abono
FROM dbo.PolizaTraspasoPartidas vd
JOIN dbo.Polizas np ON np.Modulo = N''Traspaso'' AND np.IdPolizaOrigen = vd.IdPoliza
WHERE NOT EXISTS (SELECT 1 FROM dbo.PolizaPartidas x WHERE x.IdPoliza = np.IdPoliza);');");

        // ── Agrupador del plan contable (extensible + cuentas semilla) ──
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasContables','CodigoAgrupador') IS NULL
    ALTER TABLE dbo.CuentasContables ADD CodigoAgrupador NVARCHAR(10) NULL;");
        // The column is added as NOT NULL with a default, so existing accounts receive 0.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasContables','EsSemilla') IS NULL
    ALTER TABLE dbo.CuentasContables ADD EsSemilla BIT NOT NULL
        CONSTRAINT DF_CuentasContables_EsSemilla DEFAULT(0);");
        // This runs through EXEC because EsSemilla may have been added in the same transaction and
        // must exist when the statement compiles. Only rows still at 0 whose Codigo is in the list
        // are marked. Codes absent from the catalog are simply not matched.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasContables','EsSemilla') IS NOT NULL
EXEC(N'
UPDATE dbo.CuentasContables
   SET EsSemilla = 1
 WHERE EsSemilla = 0
   AND Codigo IN (N''1160-INVFAB'', N''1161-INVTDA'', N''1120-CXCFRA'', N''2110-CXPFAB'',
                  N''2170-IVATRA'', N''4100-VENTAS'', N''5100-COSTOV'', N''4190-VTARES'',
                  N''2190-UTIDIF'');');");
    }

    /// <summary>Migra cabecera + partidas de UN libro heredado (Produccion/Nomina). Se parametriza
    /// el módulo, el origen y la columna con el id del documento porque cada tabla vieja
    /// guarda "su id" con un nombre distinto.</summary>
    static void MigrarLibroPoliza(SqlConnection c, SqlTransaction tx,
        string tablaPolizas, string tablaPartidas,
        string modulo, string origen, string columnaDoc, bool tieneEstatus)
    {
        // The text lands inside the N'...' literal of the inner EXEC, so its quotes are doubled
        // here. When tieneEstatus is false, the legacy table's Estatus column is not referenced at
        // all, so that table need not have it.
        string colEstatus = tieneEstatus ? "ISNULL(vp.Estatus, N''Registrada'')" : "N''Registrada''";
        // Table, module, origin and column names are interpolated into the SQL text, and each pair
        // of doubled quotes becomes a single quote once the outer literal is parsed. The NOT
        // EXISTS on Modulo plus IdPolizaOrigen skips legacy headers already copied, which makes
        // reruns insert only new ones. The legacy IdPoliza is stored in IdPolizaOrigen, and this
        // is the link the line copy joins on.
        Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tablaPolizas}', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
EXEC(N'
INSERT INTO dbo.Polizas (Modulo, Origen, IdDocumento, Folio, Fecha, Concepto,
                         TotalCargos, TotalAbonos, Estatus, IdUsuario, IdPolizaOrigen, FechaCreacion)
SELECT N''{modulo}'', N''{origen}'', vp.{columnaDoc},
       ISNULL(vp.Folio, N''''), vp.Fecha, ISNULL(vp.Concepto, N''''),
       vp.TotalCargos, vp.TotalAbonos, {colEstatus}, vp.IdUsuario, vp.IdPoliza, vp.FechaCreacion
FROM dbo.{tablaPolizas} vp
WHERE NOT EXISTS (SELECT 1 FROM dbo.Polizas np
                   WHERE np.Modulo = N''{modulo}'' AND np.IdPolizaOrigen = vp.IdPoliza);');");

        // Must run after the header copy, because the join to Polizas on Modulo and IdPolizaOrigen
        // is what turns a legacy IdPoliza into the new one. A header that already has any line is
        // skipped as a whole, so its lines are copied in a single pass and never duplicated.
        Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tablaPartidas}', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.PolizaPartidas', N'U') IS NOT NULL
EXEC(N'
INSERT INTO dbo.PolizaPartidas (IdPoliza, Cuenta, Concepto, Cargo, Abono)
SELECT np.IdPoliza, ISNULL(vd.Cuenta, N''''), ISNULL(vd.Concepto, N''''), vd.Cargo, vd.Abono
FROM dbo.{tablaPartidas} vd
JOIN dbo.Polizas np ON np.Modulo = N''{modulo}'' AND np.IdPolizaOrigen = vd.IdPoliza
WHERE NOT EXISTS (SELECT 1 FROM dbo.PolizaPartidas x WHERE x.IdPoliza = np.IdPoliza);');");
    }

    // ── Migración 486: "Pólizas contables" al menú de Administración ──
    internal static void V486_MenuPolizasContables(SqlConnection c, SqlTransaction tx)
    {
        // The NOT EXISTS on modulo plus nombre_item keeps a rerun from adding a second row. Module
        // and item go in as parameters, while the other values are literals in the SQL text.
        using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = @modulo AND nombre_item = @item)
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (@modulo,@item,N'PolizasContables',NULL,N'CONSULTA',1,14,110,
            N'Contabilidad.FrmPolizasPeriodo',NULL);", c, tx))
        {
            // These exact texts are what the UPDATEs below and the deactivation at the end of V487
            // filter on. Changing them here would make those statements miss this row.
            cmd.Parameters.AddWithValue("@modulo", "Administración");
            cmd.Parameters.AddWithValue("@item", "Pólizas contables");
            // The command was built with the caller's transaction, so the insert commits or rolls
            // back together with the rest of the migration.
            cmd.ExecuteNonQuery();
        }

        // Backfill del permiso y el subgrupo, solo si la columna existe.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", @"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_VER_POLIZAS''
 WHERE modulo = N''Administración'' AND nombre_item = N''Pólizas contables''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
        // Like the permiso backfill, it only fills a NULL or blank subgrupo, so a value already
        // set is kept.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", @"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Contabilidad''
 WHERE modulo = N''Administración'' AND nombre_item = N''Pólizas contables''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
    }

    /// <summary>
    /// Runs sqlInterno only when both the table and the column exist. The inner EXEC means the
    /// statement is not compiled when the column is missing. Because sqlInterno is pasted inside
    /// N'...', callers must double every quote in it, as the backfills above do.
    /// </summary>
    private static void EjecutarSiColumna(SqlConnection c, SqlTransaction tx,
        string tabla, string columna, string sqlInterno)
    {
        // For example, tabla "CuentasContables" and columna "Naturaleza" produce
        // COL_LENGTH('dbo.CuentasContables','Naturaleza') in the guard.
        Exec(c, tx, $@"
IF OBJECT_ID('dbo.{tabla}','U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','{columna}') IS NOT NULL
EXEC(N'{sqlInterno}');");
    }

    // ── Migración 487: Contabilidad nativa — catálogos propios + cierre mensual ──
    // Naturaleza D/A de las cuentas, periodos con cierre, saldos iniciales, numeración y
    // periodo de las pólizas, y el menú contable.
    internal static void V487_ContabilidadNativa(SqlConnection c, SqlTransaction tx)
    {
        // Naturaleza D/A de cada cuenta, derivada de su Tipo cuando aún no la tiene.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasContables','Naturaleza') IS NULL
    ALTER TABLE dbo.CuentasContables ADD Naturaleza NCHAR(1) NULL;");
        // Runs after the ALTER above, so the column exists. Activo, Egreso, Gasto and Costo map to
        // D; Pasivo, Capital and Ingreso map to A; any other or NULL Tipo falls back to D. Only
        // NULL or blank values are filled, so values already set survive reruns.
        EjecutarSiColumna(c, tx, "CuentasContables", "Naturaleza", @"
UPDATE dbo.CuentasContables
   SET Naturaleza = CASE
        WHEN Tipo IN (N''Activo'', N''Egreso'', N''Gasto'', N''Costo'') THEN N''D''
        WHEN Tipo IN (N''Pasivo'', N''Capital'', N''Ingreso'')          THEN N''A''
        ELSE N''D'' END
 WHERE Naturaleza IS NULL OR LTRIM(RTRIM(Naturaleza)) = N'''';");

        // A new period starts with Estado 'Abierto'. FechaCierre and IdUsuarioCierre stay NULL
        // until they are set.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PeriodosContables', N'U') IS NULL
CREATE TABLE dbo.PeriodosContables (
    IdPeriodo       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Ejercicio       INT           NOT NULL,
    Mes             INT           NOT NULL,   -- 1..12, y 13 = ajuste anual
    Estado          NVARCHAR(10)  NOT NULL CONSTRAINT DF_PeriodosCont_Estado DEFAULT(N'Abierto'),
    FechaCierre     DATETIME      NULL,
    IdUsuarioCierre INT           NULL,
    FechaCreacion   DATETIME      NOT NULL CONSTRAINT DF_PeriodosCont_FCrea DEFAULT(GETDATE())
);");
        // With this unique index, each Ejercicio/Mes pair can appear only once. An insert that
        // repeats a month of the same year is rejected.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PeriodosContables', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PeriodosContables_EjercicioMes'
                                               AND object_id = OBJECT_ID(N'dbo.PeriodosContables'))
    CREATE UNIQUE INDEX UX_PeriodosContables_EjercicioMes
        ON dbo.PeriodosContables (Ejercicio, Mes);");

        // Holds one opening balance per account per fiscal year. Cuenta holds the account text and
        // has no foreign key to the catalog.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SaldosInicialesCuenta', N'U') IS NULL
CREATE TABLE dbo.SaldosInicialesCuenta (
    IdSaldo       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Ejercicio     INT           NOT NULL,
    Cuenta        NVARCHAR(30)  NOT NULL,
    SaldoInicial  DECIMAL(18,4) NOT NULL CONSTRAINT DF_SaldosIni_Saldo DEFAULT(0),
    FechaCreacion DATETIME      NOT NULL CONSTRAINT DF_SaldosIni_FCrea DEFAULT(GETDATE())
);");
        // The unique index allows a single opening balance row for each account in each Ejercicio.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SaldosInicialesCuenta', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_SaldosIniciales_EjercicioCuenta'
                                               AND object_id = OBJECT_ID(N'dbo.SaldosInicialesCuenta'))
    CREATE UNIQUE INDEX UX_SaldosIniciales_EjercicioCuenta
        ON dbo.SaldosInicialesCuenta (Ejercicio, Cuenta);");

        // Las pólizas ganan IdPeriodo, TipoPoliza (3 por omisión) y NumeroPoliza.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','IdPeriodo') IS NULL
    ALTER TABLE dbo.Polizas ADD IdPeriodo INT NULL;");
        // Because the column is NOT NULL with a default, every existing poliza, migrated ones
        // included, receives TipoPoliza 3.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','TipoPoliza') IS NULL
    ALTER TABLE dbo.Polizas ADD TipoPoliza TINYINT NOT NULL CONSTRAINT DF_Polizas_Tipo DEFAULT(3);");
        // Added as nullable with no default, so existing polizas keep NumeroPoliza NULL.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','NumeroPoliza') IS NULL
    ALTER TABLE dbo.Polizas ADD NumeroPoliza INT NULL;");
        // The guard also checks that IdPeriodo exists, because the index is keyed on it.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','IdPeriodo') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Polizas_Periodo'
                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))
    CREATE NONCLUSTERED INDEX IX_Polizas_Periodo
        ON dbo.Polizas (IdPeriodo) INCLUDE (Modulo, Fecha, TotalCargos, TotalAbonos);");

        // Menú contable: cada pantalla se siembra con su grupo, orden y permiso.
        SembrarMenuContable(c, tx, "Pólizas contables", "Contabilidad.FrmPolizasPeriodo", "Pólizas", 110, "FUNC_CONT_VER_POLIZAS");
        // This uses the same item name and form as the V486 Administración row. The screen stays
        // reachable from the accounting menu after that row is deactivated at the end of this
        // migration.
        SembrarMenuContable(c, tx, "Captura de pólizas", "Contabilidad.FrmPolizaCaptura", "Pólizas", 120, "FUNC_CONT_CAPTURA");
        SembrarMenuContable(c, tx, "Consulta de pólizas", "Contabilidad.FrmConsultaPolizas", "Pólizas", 130, "FUNC_CONT_VER_POLIZAS");
        SembrarMenuContable(c, tx, "Catálogo de cuentas", "Contabilidad.FrmCatalogoCuentas", "Catálogos", 210, "FUNC_CONT_CONFIG_CUENTAS");
        SembrarMenuContable(c, tx, "Periodos contables", "Contabilidad.FrmPeriodosContables", "Catálogos", 220, "FUNC_CONT_PERIODOS");
        SembrarMenuContable(c, tx, "Saldos iniciales", "Contabilidad.FrmSaldosIniciales", "Catálogos", 230, "FUNC_CONT_PERIODOS");
        // Order values step by 10 inside a group and by hundreds across groups: Pólizas 110–130,
        // Catálogos 210–230, Reportes 310–340 and Cierre 410–430.
        SembrarMenuContable(c, tx, "Balanza de comprobación", "Contabilidad.FrmBalanza", "Reportes", 310, "FUNC_CONT_REPORTES");
        SembrarMenuContable(c, tx, "Estado de resultados", "Contabilidad.FrmEstadoResultados", "Reportes", 320, "FUNC_CONT_REPORTES");
        SembrarMenuContable(c, tx, "Balance general", "Contabilidad.FrmBalanceGeneral", "Reportes", 330, "FUNC_CONT_REPORTES");
        SembrarMenuContable(c, tx, "Libro mayor y auxiliares", "Contabilidad.FrmLibroMayor", "Reportes", 340, "FUNC_CONT_REPORTES");
        SembrarMenuContable(c, tx, "Cierre de ejercicio", "Contabilidad.FrmCierreEjercicio", "Cierre", 410, "FUNC_CONT_CIERRE");

        // Contabilidad electrónica y DIOT van en el grupo "Cierre".
        SembrarMenuContable(c, tx, "Contabilidad electrónica", "Contabilidad.FrmContabilidadSat", "Cierre", 420, "FUNC_CONT_SAT");
        // DIOT shares FUNC_CONT_SAT with Contabilidad electrónica, so granting that one permission
        // opens both screens. Likewise, periods and opening balances share FUNC_CONT_PERIODOS.
        SembrarMenuContable(c, tx, "DIOT", "Contabilidad.FrmDiot", "Cierre", 430, "FUNC_CONT_SAT");

        // La entrada "Pólizas contables" del módulo Administración se desactiva.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.VistasPersonalizadas','U') IS NOT NULL
UPDATE dbo.VistasPersonalizadas SET activo = 0
 WHERE modulo = N'Administración' AND nombre_item = N'Pólizas contables';");
    }
}
