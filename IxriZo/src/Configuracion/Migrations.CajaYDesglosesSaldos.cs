namespace IxriZo.Configuracion;

/// <summary>
/// Migraciones de esquema que se ejecutan sobre SQL Server.
/// </summary>
internal static partial class Migrations
{
    // ----------------------------------------------------------
    // V142 – Desgloses de saldos de clientes
    //   1. Agrega columna Concepto a MovimientosClientes (si no existe)
    //   2. Rellena Concepto en registros que vienen del flujo antiguo
    //   3. Crea vw_desglose_saldos_clientes
    // ----------------------------------------------------------
    internal static void V142_DesglosesSaldosClientes(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // 1. Columna Concepto en MovimientosClientes
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NULL
    ALTER TABLE dbo.MovimientosClientes ADD Concepto NVARCHAR(50) NULL;");

        // 2. Rellenar Concepto en registros existentes según reglas de negocio
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
UPDATE dbo.MovimientosClientes
SET Concepto = CASE
    WHEN TipoMovimiento = 'Cargo' AND IdVenta IS NOT NULL THEN 'Venta'
    WHEN TipoMovimiento = 'Cargo' AND IdVenta IS NULL     THEN 'OtrosCargos'
    WHEN TipoMovimiento = 'Abono'                         THEN 'Pago'
END
WHERE Concepto IS NULL
  AND ISNULL(Activo, 1) = 1;");

        // 3. Recrear vista de desglose
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.vw_desglose_saldos_clientes', N'V') IS NOT NULL
    DROP VIEW dbo.vw_desglose_saldos_clientes;");

        // The view is dropped and recreated rather than altered, so every run rebuilds it from
        // this definition. Rows whose Concepto is still NULL fall back on TipoMovimiento, so a
        // Cargo counts as VentasCredito and an Abono as Pagos. Concepto values outside the listed
        // ones, such as VentaContado and PagoContado, add nothing to any column or to SaldoActual.
        // Example: SaldoInicial 100, Venta 500, Pago 200 and Descuento 50 give SaldoActual 350.
        // Inactive rows are left out, with a NULL Activo counted as active. The LEFT JOIN keeps
        // movements whose client is missing, with empty Clave and Nombre.
        Exec(c, tx, @"
CREATE VIEW dbo.vw_desglose_saldos_clientes AS
SELECT
    m.IdCliente,
    ISNULL(c.Clave,  '')    AS ClienteClave,
    ISNULL(c.Nombre, '')    AS ClienteNombre,

    -- ── Cargos ────────────────────────────────────────────────────────────
    CAST(ISNULL(SUM(CASE WHEN m.Concepto = 'SaldoInicial'
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS SaldoInicial,

    CAST(ISNULL(SUM(CASE WHEN m.Concepto = 'Venta'
                           OR (m.Concepto IS NULL AND m.TipoMovimiento = 'Cargo')
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS VentasCredito,

    CAST(ISNULL(SUM(CASE WHEN m.Concepto = 'OtrosCargos'
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS OtrosCargos,

    -- ── Abonos ────────────────────────────────────────────────────────────
    CAST(ISNULL(SUM(CASE WHEN m.Concepto IN ('Pago', 'ComplementoPago')
                           OR (m.Concepto IS NULL AND m.TipoMovimiento = 'Abono')
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS Pagos,

    CAST(ISNULL(SUM(CASE WHEN m.Concepto = 'OtrosAbonos'
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS OtrosAbonos,

    CAST(ISNULL(SUM(CASE WHEN m.Concepto IN ('Bonificacion', 'NotaCredito')
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS Bonificaciones,

    CAST(ISNULL(SUM(CASE WHEN m.Concepto = 'Descuento'
                         THEN m.Monto ELSE 0 END), 0) AS DECIMAL(18,2)) AS Descuentos,

    -- ── Saldo final ───────────────────────────────────────────────────────
    -- SaldoInicial + VentasCredito + OtrosCargos - Pagos - OtrosAbonos - Bonificaciones - Descuentos
    CAST(
        ISNULL(SUM(CASE WHEN m.Concepto = 'SaldoInicial'
                             THEN  m.Monto
                        WHEN m.Concepto = 'Venta'
                          OR (m.Concepto IS NULL AND m.TipoMovimiento = 'Cargo')
                             THEN  m.Monto
                        WHEN m.Concepto = 'OtrosCargos'
                             THEN  m.Monto
                        WHEN m.Concepto IN ('Pago', 'ComplementoPago')
                          OR (m.Concepto IS NULL AND m.TipoMovimiento = 'Abono')
                             THEN -m.Monto
                        WHEN m.Concepto = 'OtrosAbonos'
                             THEN -m.Monto
                        WHEN m.Concepto IN ('Bonificacion', 'NotaCredito')
                             THEN -m.Monto
                        WHEN m.Concepto = 'Descuento'
                             THEN -m.Monto
                        ELSE 0
                   END), 0)
    AS DECIMAL(18,2)) AS SaldoActual

FROM dbo.MovimientosClientes m
LEFT JOIN dbo.Clientes c ON c.IdCliente = m.IdCliente
WHERE ISNULL(m.Activo, 1) = 1
GROUP BY m.IdCliente, c.Clave, c.Nombre;");
    }

    // ----------------------------------------------------------
    // V143 – Clasificar ventas de contado y sus pagos
    //   1. Cambia Concepto='Venta' → 'VentaContado' en cargos de ventas Pagado
    //   2. Cambia Concepto='Pago'  → 'PagoContado' en abonos de ventas de contado
    // ----------------------------------------------------------
    internal static void V143_ClasificarVentasContado(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // Only active 'Venta' charges with Estatus 'Pagado' move to VentaContado. Once moved, they
        // drop out of VentasCredito and SaldoActual in vw_desglose_saldos_clientes.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
UPDATE dbo.MovimientosClientes
SET Concepto = 'VentaContado'
WHERE TipoMovimiento = 'Cargo'
  AND Concepto       = 'Venta'
  AND Estatus        = 'Pagado'
  AND ISNULL(Activo, 1) = 1;");

        // This must run after the previous statement, because a payment is reclassified only when
        // its sale's charge already carries VentaContado. A payment whose charge stays 'Venta'
        // keeps 'Pago' and still reduces the credit balance. Running it again changes nothing,
        // since only rows still holding 'Pago' match.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosClientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosClientes', 'Concepto') IS NOT NULL
UPDATE ab
SET ab.Concepto = 'PagoContado'
FROM dbo.MovimientosClientes ab
WHERE ab.TipoMovimiento = 'Abono'
  AND ab.Concepto       = 'Pago'
  AND ab.IdVenta        IS NOT NULL
  AND ISNULL(ab.Activo, 1) = 1
  AND EXISTS (
      SELECT 1
      FROM dbo.MovimientosClientes c
      WHERE c.IdVenta        = ab.IdVenta
        AND c.TipoMovimiento = 'Cargo'
        AND c.Concepto       = 'VentaContado'
        AND ISNULL(c.Activo, 1) = 1
  );");
    }

    // ---------------------------------------------------------------
    // V150 – Módulo Restaurante
    // ---------------------------------------------------------------
    internal static void V150_Restaurante(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
        => IxriZo.Restaurante.RestauranteMigration.Ejecutar(c, tx);

    // ---------------------------------------------------------------
    // V151 – Restaurante: modificadores e impresión
    // ---------------------------------------------------------------
    internal static void V151_RestauranteModificadoresImpresion(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
        => IxriZo.Restaurante.RestauranteMigration.EjecutarV151(c, tx);

    // ---------------------------------------------------------------
    // V154 – Restaurante: Kits + Zonas de despacho
    // ---------------------------------------------------------------
    internal static void V154_RestauranteKitsZonas(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
        => IxriZo.Restaurante.RestauranteMigration.EjecutarV152(c, tx);

    // ----------------------------------------------------------
    // V152 – Flag EsProductoTerminado en Articulos
    //   Marca articulos que se producen en una receta.
    // ----------------------------------------------------------
    internal static void V152_ProduccionEsProductoTerminado(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // With a NOT NULL column and DEFAULT(0), every existing article starts as not a finished
        // product. The column is added only once, because of the COL_LENGTH check.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos', 'EsProductoTerminado') IS NULL
    ALTER TABLE dbo.Articulos
        ADD EsProductoTerminado BIT NOT NULL
            CONSTRAINT DF_Articulos_EsProductoTerminado DEFAULT(0);");
    }

    // ----------------------------------------------------------
    // V153 – Costos por almacén en tabla Existencias
    //   Agrega CostoUltimo, CostoPromedio y FechaUltimoCosto a la tabla
    //   Existencias. Hasta ahora el costo era un único campo en Articulos;
    //   ahora cada almacén puede llevar su propio costo.
    //   Estrategia conservadora: si el costo por almacén no ha sido inicializado
    //   (todos en 0), hereda el costo actual del artículo.
    // ----------------------------------------------------------
    internal static void V153_CostosPorAlmacen(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // Each column is added separately, so a table that already has some of them still receives
        // the rest. The NOT NULL columns get a default of 0, which lets existing rows take the new
        // columns without error.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Existencias', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Existencias', 'CostoUltimo') IS NULL
        ALTER TABLE dbo.Existencias
            ADD CostoUltimo DECIMAL(18,4) NOT NULL
                CONSTRAINT DF_Existencias_CostoUltimo DEFAULT(0);

    IF COL_LENGTH('dbo.Existencias', 'CostoPromedio') IS NULL
        ALTER TABLE dbo.Existencias
            ADD CostoPromedio DECIMAL(18,4) NOT NULL
                CONSTRAINT DF_Existencias_CostoPromedio DEFAULT(0);

    IF COL_LENGTH('dbo.Existencias', 'FechaUltimoCosto') IS NULL
        ALTER TABLE dbo.Existencias
            ADD FechaUltimoCosto DATETIME NULL;
END");

        // Semilla: los registros ya existentes adoptan el costo actual del
        // catálogo para no arrancar en 0 (lo cual alteraría utilidades).
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Existencias', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Articulos',  N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Existencias', 'CostoUltimo')   IS NOT NULL
   AND COL_LENGTH('dbo.Existencias', 'CostoPromedio') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos',   'Costo')         IS NOT NULL
UPDATE e
SET e.CostoUltimo   = a.Costo,
    e.CostoPromedio = a.Costo
FROM dbo.Existencias e
INNER JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo
WHERE e.CostoUltimo   = 0
  AND e.CostoPromedio = 0
  AND a.Costo > 0;");
    }

    // ----------------------------------------------------------
    // V155 – Desglose de saldos de proveedores
    //   1. Agrega columna Concepto a MovimientosProveedores
    //   2. Rellena Concepto en registros existentes por reglas de negocio
    //   3. Agrega ClaveSAT a FormasPago y la rellena desde c_FormaPago
    //      (si ClaveSAT está vacío)
    //   4. Crea vw_desglose_saldos_proveedores
    // ----------------------------------------------------------
    internal static void V155_DesgloseSaldosProveedores(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // 1. Columna Concepto en MovimientosProveedores
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosProveedores', 'Concepto') IS NULL
    ALTER TABLE dbo.MovimientosProveedores
        ADD Concepto NVARCHAR(50) NULL;");

        // 2. Rellenar Concepto en registros existentes según regla de negocio
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosProveedores', 'Concepto') IS NOT NULL
UPDATE dbo.MovimientosProveedores
SET    Concepto = CASE
           WHEN TipoMovimiento = 'Cargo' AND IdCompra IS NOT NULL THEN 'Compra'
           WHEN TipoMovimiento = 'Cargo'                          THEN 'OtrosCargos'
           WHEN TipoMovimiento = 'Abono' AND IdFormaPago IS NOT NULL THEN 'Pago'
           WHEN TipoMovimiento = 'Abono'                          THEN 'OtrosAbonos'
           ELSE 'OtrosCargos'
       END
WHERE  Concepto IS NULL;");

        // 3. Agregar ClaveSAT en FormasPago y rellenarla desde c_FormaPago
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'ClaveSAT') IS NULL
    ALTER TABLE dbo.FormasPago
        ADD ClaveSAT NVARCHAR(3) NULL;");

        // ClaveSAT is filled only where it is NULL, so a value that is already set is never
        // overwritten. The copy only takes place when the source column c_FormaPago exists.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'ClaveSAT')    IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'c_FormaPago') IS NOT NULL
UPDATE dbo.FormasPago
SET    ClaveSAT = c_FormaPago
WHERE  ClaveSAT IS NULL
   AND c_FormaPago IS NOT NULL;");

        // 4. Crear vista de desglose de saldos de proveedores
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.vw_desglose_saldos_proveedores', N'V') IS NOT NULL
    DROP VIEW dbo.vw_desglose_saldos_proveedores;");

        // Each column matches both Concepto and TipoMovimiento, so a Concepto stored with the
        // opposite movement type counts nowhere. CompraContado and PagoContado rows are filtered
        // out before grouping. Example: Compra 1000, Pago 400 and Bonificacion 100 give
        // SaldoActual 500. Unlike the client view, amounts are not cast to DECIMAL(18,2) and no
        // supplier name is joined.
        Exec(c, tx, @"
CREATE VIEW dbo.vw_desglose_saldos_proveedores AS
SELECT
    mp.IdProveedor,
    ISNULL(SUM(CASE WHEN mp.Concepto = 'SaldoInicial'
                     AND mp.TipoMovimiento = 'Cargo'  THEN mp.Monto ELSE 0 END), 0) AS SaldoInicial,
    ISNULL(SUM(CASE WHEN mp.Concepto = 'Compra'
                     AND mp.TipoMovimiento = 'Cargo'  THEN mp.Monto ELSE 0 END), 0) AS ComprasCredito,
    ISNULL(SUM(CASE WHEN mp.Concepto = 'OtrosCargos'
                     AND mp.TipoMovimiento = 'Cargo'  THEN mp.Monto ELSE 0 END), 0) AS OtrosCargos,
    ISNULL(SUM(CASE WHEN mp.Concepto IN ('Pago','ComplementoPago')
                     AND mp.TipoMovimiento = 'Abono'  THEN mp.Monto ELSE 0 END), 0) AS Pagos,
    ISNULL(SUM(CASE WHEN mp.Concepto = 'OtrosAbonos'
                     AND mp.TipoMovimiento = 'Abono'  THEN mp.Monto ELSE 0 END), 0) AS OtrosAbonos,
    ISNULL(SUM(CASE WHEN mp.Concepto = 'Bonificacion'
                     AND mp.TipoMovimiento = 'Abono'  THEN mp.Monto ELSE 0 END), 0) AS Bonificaciones,
    ISNULL(SUM(CASE WHEN mp.Concepto = 'SaldoInicial'
                     AND mp.TipoMovimiento = 'Cargo'  THEN mp.Monto ELSE 0 END), 0)
  + ISNULL(SUM(CASE WHEN mp.Concepto = 'Compra'
                     AND mp.TipoMovimiento = 'Cargo'  THEN mp.Monto ELSE 0 END), 0)
  + ISNULL(SUM(CASE WHEN mp.Concepto = 'OtrosCargos'
                     AND mp.TipoMovimiento = 'Cargo'  THEN mp.Monto ELSE 0 END), 0)
  - ISNULL(SUM(CASE WHEN mp.Concepto IN ('Pago','ComplementoPago')
                     AND mp.TipoMovimiento = 'Abono'  THEN mp.Monto ELSE 0 END), 0)
  - ISNULL(SUM(CASE WHEN mp.Concepto = 'OtrosAbonos'
                     AND mp.TipoMovimiento = 'Abono'  THEN mp.Monto ELSE 0 END), 0)
  - ISNULL(SUM(CASE WHEN mp.Concepto = 'Bonificacion'
                     AND mp.TipoMovimiento = 'Abono'  THEN mp.Monto ELSE 0 END), 0)
    AS SaldoActual
FROM  dbo.MovimientosProveedores mp
WHERE ISNULL(mp.Activo, 1) = 1
  AND ISNULL(mp.Concepto, '') NOT IN ('CompraContado', 'PagoContado')
GROUP BY mp.IdProveedor;");
    }

    // ========================================================================
    // V156 — Caja perfecta: vínculo fuerte ventas/pagos → caja + catálogo de
    // formas de pago sin ambigüedad (efectivo / tarjeta / transferencia).
    //
    // Cambios:
    //  1. FormasPago:
    //     - EsEfectivo BIT NOT NULL DEFAULT 0
    //     - EsTarjeta BIT NOT NULL DEFAULT 0
    //     - EsTransferencia BIT NOT NULL DEFAULT 0
    //     - Backfill: marca por c_FormaPago SAT (01=efectivo, 03=transferencia, 04/28=tarjeta)
    //                 y por palabras clave del nombre.
    //  2. Pagos:
    //     - IdCaja INT NULL, Propina y IdMeseroPropina
    //     - Backfill desde VentasPagos
    //     - Índice (IdCaja, Fecha)
    //  3. Ventas:
    //     - IdCaja INT NULL (caja original donde se emitió la venta)
    //     - Índice (IdCaja, Fecha)
    //  4. Procedimiento spPagoRegistrar actualizado para aceptar @IdCaja.
    // ========================================================================
    internal static void V156_CajaPerfecta(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // ── 1. FormasPago: flags semánticos ──────────────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.FormasPago', 'EsEfectivo') IS NULL
        ALTER TABLE dbo.FormasPago
            ADD EsEfectivo BIT NOT NULL
                CONSTRAINT DF_FormasPago_EsEfectivo DEFAULT(0);

    IF COL_LENGTH('dbo.FormasPago', 'EsTarjeta') IS NULL
        ALTER TABLE dbo.FormasPago
            ADD EsTarjeta BIT NOT NULL
                CONSTRAINT DF_FormasPago_EsTarjeta DEFAULT(0);

    IF COL_LENGTH('dbo.FormasPago', 'EsTransferencia') IS NULL
        ALTER TABLE dbo.FormasPago
            ADD EsTransferencia BIT NOT NULL
                CONSTRAINT DF_FormasPago_EsTransferencia DEFAULT(0);
END;");

        // ── 2a. Backfill por c_FormaPago (clave SAT) ─────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'c_FormaPago') IS NOT NULL
BEGIN
    UPDATE dbo.FormasPago
    SET EsEfectivo = 1
    WHERE LTRIM(RTRIM(c_FormaPago)) = '01' AND EsEfectivo = 0;

    UPDATE dbo.FormasPago
    SET EsTransferencia = 1
    WHERE LTRIM(RTRIM(c_FormaPago)) = '03' AND EsTransferencia = 0;

    UPDATE dbo.FormasPago
    SET EsTarjeta = 1
    WHERE LTRIM(RTRIM(c_FormaPago)) IN ('04', '28') AND EsTarjeta = 0;
END;");

        // ── 2b. Backfill por palabras clave del nombre (para los que no tengan SAT) ──
        // Solo aplica sobre registros que aún no han sido marcados como ningún tipo.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
BEGIN
    -- Efectivo: nombres comunes en español + inglés
    UPDATE dbo.FormasPago
    SET EsEfectivo = 1
    WHERE EsEfectivo = 0
      AND EsTarjeta = 0
      AND EsTransferencia = 0
      AND (
          Nombre LIKE N'%Efectivo%'
          OR Nombre LIKE N'%Contado%'
          OR Nombre LIKE N'%Cash%'
          OR LTRIM(RTRIM(Nombre)) = N'EFE'
      );

    -- Tarjeta: crédito, débito, vales electrónicos físicos
    UPDATE dbo.FormasPago
    SET EsTarjeta = 1
    WHERE EsTarjeta = 0
      AND EsEfectivo = 0
      AND EsTransferencia = 0
      AND ISNULL(EsCupon, 0) = 0
      AND (
          Nombre LIKE N'%Tarjeta%'
          OR Nombre LIKE N'%Crédito%'
          OR Nombre LIKE N'%Credito%'
          OR Nombre LIKE N'%Débito%'
          OR Nombre LIKE N'%Debito%'
          OR Nombre LIKE N'%Card%'
      )
      AND Nombre NOT LIKE N'%regalo%'
      AND Nombre NOT LIKE N'%gift%';

    -- Transferencia: SPEI, wire, transferencia bancaria
    UPDATE dbo.FormasPago
    SET EsTransferencia = 1
    WHERE EsTransferencia = 0
      AND EsEfectivo = 0
      AND EsTarjeta = 0
      AND (
          Nombre LIKE N'%Transferencia%'
          OR Nombre LIKE N'%SPEI%'
          OR Nombre LIKE N'%Wire%'
          OR Nombre LIKE N'%Depósito bancario%'
          OR Nombre LIKE N'%Deposito bancario%'
      );
END;");

        // ── 3. Pagos: propietario fuerte (IdCaja) ────────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Pagos', 'IdCaja') IS NULL
        ALTER TABLE dbo.Pagos ADD IdCaja INT NULL;

    -- Propina recibida en este pago (típicamente solo aplica a efectivo/tarjeta en restaurante)
    IF COL_LENGTH('dbo.Pagos', 'Propina') IS NULL
        ALTER TABLE dbo.Pagos
            ADD Propina DECIMAL(18,2) NOT NULL
                CONSTRAINT DF_Pagos_Propina DEFAULT(0);

    -- Mesero/usuario al que se atribuye la propina (NULL = no aplica)
    IF COL_LENGTH('dbo.Pagos', 'IdMeseroPropina') IS NULL
        ALTER TABLE dbo.Pagos ADD IdMeseroPropina INT NULL;
END;");

        // ── 4. Ventas: caja original ─────────────────────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'IdCaja') IS NULL
    ALTER TABLE dbo.Ventas ADD IdCaja INT NULL;");

        // ── 5. Índices para corte rápido ─────────────────────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'IdCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Pagos_IdCaja_Fecha' AND object_id = OBJECT_ID('dbo.Pagos'))
BEGIN
    CREATE NONCLUSTERED INDEX IX_Pagos_IdCaja_Fecha
        ON dbo.Pagos (IdCaja, Fecha)
        INCLUDE (IdVenta, IdFormaPago, Monto, Tipo);
END;");

        // The index is created only when both the column and the table exist and the index is
        // missing, so running this again does nothing. The INCLUDE list names Ventas columns, and
        // all of them must exist for the creation to succeed.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'IdCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Ventas_IdCaja_Fecha' AND object_id = OBJECT_ID('dbo.Ventas'))
BEGIN
    CREATE NONCLUSTERED INDEX IX_Ventas_IdCaja_Fecha
        ON dbo.Ventas (IdCaja, Fecha)
        INCLUDE (IdTienda, IdCliente, Total, Cancelada);
END;");

        // ── 6. Backfill de Pagos.IdCaja desde VentasPagos donde IdCaja IS NULL ──
        // Útil para pagos registrados antes de esta migración.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Pagos', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.VentasPagos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'IdCaja') IS NOT NULL
BEGIN
    DECLARE @colVenta SYSNAME = NULL, @colCaja SYSNAME = NULL;

    IF COL_LENGTH('dbo.VentasPagos', 'IdVenta') IS NOT NULL SET @colVenta = 'IdVenta';
    ELSE IF COL_LENGTH('dbo.VentasPagos', 'VentaId') IS NOT NULL SET @colVenta = 'VentaId';

    IF COL_LENGTH('dbo.VentasPagos', 'IdCaja') IS NOT NULL SET @colCaja = 'IdCaja';
    ELSE IF COL_LENGTH('dbo.VentasPagos', 'CajaId') IS NOT NULL SET @colCaja = 'CajaId';

    IF @colVenta IS NOT NULL AND @colCaja IS NOT NULL
    BEGIN
        DECLARE @sqlBackfill NVARCHAR(MAX) = N'
            UPDATE p
            SET p.IdCaja = vp.IdCaja
            FROM dbo.Pagos p
            INNER JOIN (
                SELECT ' + QUOTENAME(@colVenta) + N' AS IdVenta, MAX(' + QUOTENAME(@colCaja) + N') AS IdCaja
                FROM dbo.VentasPagos
                WHERE ' + QUOTENAME(@colCaja) + N' IS NOT NULL
                GROUP BY ' + QUOTENAME(@colVenta) + N'
            ) vp ON vp.IdVenta = p.IdVenta
            WHERE p.IdCaja IS NULL;';
        EXEC sp_executesql @sqlBackfill;
    END;
END;");

        // ── 7. SP spPagoRegistrar actualizado con @IdCaja ────────────────────
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.spPagoRegistrar', N'P') IS NOT NULL
    DROP PROCEDURE dbo.spPagoRegistrar;");

        // When @Fecha is NULL, the server time GETDATE() is used. @IdCaja defaults to NULL, so
        // callers that do not send it leave the payment without a register. The procedure returns
        // the new identity as IdPago through SCOPE_IDENTITY, which ignores identities created by
        // triggers.
        Exec(c, tx, @"
CREATE PROCEDURE dbo.spPagoRegistrar
    @IdVenta INT,
    @IdFormaPago INT,
    @IdUsuario INT,
    @Monto DECIMAL(18,2),
    @Moneda NVARCHAR(3) = N'MXN',
    @Referencia NVARCHAR(100) = N'',
    @Tipo NVARCHAR(20) = N'Pago',
    @Fecha DATETIME = NULL,
    @IdCaja INT = NULL,
    @Propina DECIMAL(18,2) = 0,
    @IdMeseroPropina INT = NULL
AS
BEGIN
    SET NOCOUNT ON;

    IF @Fecha IS NULL SET @Fecha = GETDATE();

    INSERT INTO dbo.Pagos
        (IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha, IdCaja, Propina, IdMeseroPropina)
    VALUES
        (@IdVenta, @IdFormaPago, @IdUsuario, @Monto, @Moneda, @Referencia, @Tipo, @Fecha, @IdCaja, @Propina, @IdMeseroPropina);

    SELECT CAST(SCOPE_IDENTITY() AS INT) AS IdPago;
END;");
    }

    // ----------------------------------------------------------
    // V157 – Caja SÓLIDA (arqueo + auditoría)
    //
    // 1) CorteCaja (y su mirror cortes_caja) ganan la columna RequiereArqueo.
    // 2) movimientos_caja obtiene un índice por (apertura_id, fecha) para que
    //    el cálculo del corte ciego sea rápido aun con miles de movs.
    // 3) Tabla AuditLog (dbo) con índice por fecha y categoría, para que la
    //    auditoría quede centralizada en SQL Server.
    // ----------------------------------------------------------
    internal static void V157_CajaSolida(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        // 3.1 Columnas de arqueo en CorteCaja
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CorteCaja', 'RequiereArqueo') IS NULL
    ALTER TABLE dbo.CorteCaja
        ADD RequiereArqueo BIT NOT NULL
            CONSTRAINT DF_CorteCaja_RequiereArqueo DEFAULT(0);");

        // Espejo en cortes_caja (snake_case duplicado por compatibilidad). Si la
        // tabla no existe (instalaciones nuevas), el IF se omite sin error.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.cortes_caja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.cortes_caja', 'RequiereArqueo') IS NULL
    ALTER TABLE dbo.cortes_caja
        ADD RequiereArqueo BIT NOT NULL
            CONSTRAINT DF_cortes_caja_RequiereArqueo DEFAULT(0);");

        // 3.2 Índice para acelerar el corte ciego
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_movimientos_caja_apertura_fecha'
                     AND object_id = OBJECT_ID('dbo.movimientos_caja'))
CREATE NONCLUSTERED INDEX IX_movimientos_caja_apertura_fecha
    ON dbo.movimientos_caja (apertura_id, fecha)
    INCLUDE (tipo_movimiento, monto);");

        // 3.3 Tabla de auditoría centralizada en SQL Server
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AuditLog', N'U') IS NULL
CREATE TABLE dbo.AuditLog (
    Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Fecha DATETIME NOT NULL CONSTRAINT DF_AuditLog_Fecha DEFAULT(GETDATE()),
    IdUsuario INT NULL,
    NombreUsuario NVARCHAR(150) NULL,
    IdTienda INT NULL,
    IdCaja INT NULL,
    Categoria NVARCHAR(50) NOT NULL,          -- 'Venta','Caja','Config','Seguridad','CFDI','Inventario'
    Accion NVARCHAR(120) NOT NULL,            -- 'Cancelar','Reasignar','CorteAutomatico','EditarPrecio'
    EntidadTipo NVARCHAR(60) NULL,            -- 'Venta','Pago','Articulo'
    EntidadId NVARCHAR(60) NULL,
    Severidad NVARCHAR(20) NOT NULL CONSTRAINT DF_AuditLog_Severidad DEFAULT(N'Info'),
    Detalle NVARCHAR(MAX) NULL,
    Origen NVARCHAR(120) NULL                 -- 'VentasFrm.CancelarVenta', etc.
);");

        // OBJECT_ID returns NULL when AuditLog is missing, which makes NOT EXISTS true. This
        // statement therefore relies on the CREATE TABLE above having already run.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_AuditLog_Fecha_Categoria'
                 AND object_id = OBJECT_ID('dbo.AuditLog'))
CREATE NONCLUSTERED INDEX IX_AuditLog_Fecha_Categoria
    ON dbo.AuditLog (Fecha DESC, Categoria);");
    }

    // ────────────────────────────────────────────────────────────────────────
    // V158 – Restaurante: mapa de salón + división de cuenta
    // ────────────────────────────────────────────────────────────────────────
    internal static void V158_RestauranteV4MapaSplit(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction tx)
        => IxriZo.Restaurante.RestauranteMigration.EjecutarV156(c, tx);
}
