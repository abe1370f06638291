/*
 * Applies a run of SQL Server schema migrations for supplier balances, cash-register history, tax
 * fields per article, and role-based permissions. Each migration method takes an open connection
 * and transaction and sends T-SQL batches through Exec, guarding nearly every change with
 * OBJECT_ID or COL_LENGTH checks so a repeated run adds nothing twice. The permissions migration
 * creates its tables, merges a permission catalog, and then seeds roles and role-to-permission
 * rows. That seeding is skipped once version 1.7.5 appears in dbo.DbVersion, a check done by
 * querying that table inside the same transaction.
 */
using IxriZo.CFDI;
using IxriZo.CartaPorte;
using Microsoft.Data.SqlClient;
using System;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Sistema de migraciones ordenadas para evolucionar el esquema de IxriZo.
    /// Cada migración queda registrada en <c>dbo.DbVersion</c>.
    /// Las migraciones son idempotentes internamente tambien (IF NOT EXISTS) por seguridad extra.
    /// </summary>
    internal static partial class Migrations
    {
        /// <summary>
        /// Version string that gates the role and permission seeding in V175_RbacCompleto; it must
        /// equal the version recorded for that migration, or the seeds run again on every pass.
        /// </summary>
        internal const string VersionRbacCompleto = "1.7.5";

        /// <summary>
        /// Extends supplier payables in separate batches: add columns, backfill them, then rebuild
        /// the balance view. The batches stay split because SQL Server compiles a whole batch
        /// before running it, so an UPDATE that names a column added earlier in the same batch
        /// would fail to compile.
        /// </summary>
        internal static void V159_CuentasPorPagarRobusto(SqlConnection c, SqlTransaction tx)
        {
            // All new columns are nullable, so existing rows keep NULL until the backfills below
            // fill them in.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL\r\nBEGIN\r\n    IF COL_LENGTH('dbo.MovimientosProveedores','Concepto')        IS NULL ALTER TABLE dbo.MovimientosProveedores ADD Concepto        NVARCHAR(50)  NULL;\r\n    IF COL_LENGTH('dbo.MovimientosProveedores','IdUsuario')       IS NULL ALTER TABLE dbo.MovimientosProveedores ADD IdUsuario       INT           NULL;\r\n    IF COL_LENGTH('dbo.MovimientosProveedores','IdPagoProveedor') IS NULL ALTER TABLE dbo.MovimientosProveedores ADD IdPagoProveedor INT           NULL;\r\n    IF COL_LENGTH('dbo.MovimientosProveedores','SaldoAnterior')   IS NULL ALTER TABLE dbo.MovimientosProveedores ADD SaldoAnterior   DECIMAL(18,2) NULL;\r\n    IF COL_LENGTH('dbo.MovimientosProveedores','SaldoNuevo')      IS NULL ALTER TABLE dbo.MovimientosProveedores ADD SaldoNuevo      DECIMAL(18,2) NULL;\r\nEND");

            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL\r\nBEGIN\r\n    IF COL_LENGTH('dbo.Compras','SaldoPendiente')   IS NULL ALTER TABLE dbo.Compras ADD SaldoPendiente   DECIMAL(18,2) NULL;\r\n    IF COL_LENGTH('dbo.Compras','FechaVencimiento') IS NULL ALTER TABLE dbo.Compras ADD FechaVencimiento DATE          NULL;\r\nEND");

            // The CASE is checked top to bottom. A Cargo with an IdCompra becomes 'Compra', and
            // any other Cargo becomes 'OtrosCargos'. An Abono tied to a supplier payment or a
            // payment method becomes 'Pago'. Any other TipoMovimiento value falls to
            // 'OtrosCargos'. Only rows with a NULL Concepto are touched, so values set by hand are
            // kept on a rerun.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.MovimientosProveedores', N'U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NOT NULL\r\nUPDATE dbo.MovimientosProveedores\r\nSET    Concepto = CASE\r\n           WHEN TipoMovimiento='Cargo' AND IdCompra        IS NOT NULL THEN 'Compra'\r\n           WHEN TipoMovimiento='Cargo'                                  THEN 'OtrosCargos'\r\n           WHEN TipoMovimiento='Abono' AND IdPagoProveedor IS NOT NULL THEN 'Pago'\r\n           WHEN TipoMovimiento='Abono' AND IdFormaPago     IS NOT NULL THEN 'Pago'\r\n           WHEN TipoMovimiento='Abono'                                  THEN 'OtrosAbonos'\r\n           ELSE 'OtrosCargos'\r\n       END\r\nWHERE  Concepto IS NULL;");

            // Sets the due date to the purchase date plus the supplier's credit days. For example,
            // Fecha 2024-03-10 with DiasCredito 30 gives 2024-04-09. Only purchases that are not
            // cancelled and that still owe money are included, using Total when SaldoPendiente is
            // NULL, and only where DiasCredito is positive.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL\r\n   AND OBJECT_ID(N'dbo.CondicionesPagoProveedor', N'U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Compras','FechaVencimiento') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Compras','SaldoPendiente')   IS NOT NULL\r\nUPDATE c\r\nSET    c.FechaVencimiento = DATEADD(DAY, cp.DiasCredito, CAST(c.Fecha AS DATE))\r\nFROM   dbo.Compras c\r\nJOIN   dbo.CondicionesPagoProveedor cp ON cp.IdProveedor = c.IdProveedor\r\nWHERE  c.FechaVencimiento IS NULL\r\n   AND ISNULL(c.Cancelada,0) = 0\r\n   AND ISNULL(c.SaldoPendiente, c.Total) > 0\r\n   AND ISNULL(cp.DiasCredito,0) > 0;");

            // The UPDATE sits inside EXEC so that it is compiled only after the Folio column check
            // passes. A NULL or blank folio is replaced from the key; for example, IdPagoProveedor
            // 42 becomes 'PPG-LEGACY-42'.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.PagosProveedores', N'U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.PagosProveedores','Folio') IS NOT NULL\r\n    EXEC(N'UPDATE dbo.PagosProveedores\r\n           SET    Folio = ''PPG-LEGACY-'' + CAST(IdPagoProveedor AS NVARCHAR(12))\r\n           WHERE  Folio IS NULL OR LTRIM(RTRIM(Folio)) = '''';');");

            // CREATE VIEW must be the only statement in its batch, so any existing view is dropped
            // here in a batch of its own before the new definition is created.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.vw_desglose_saldos_proveedores', N'V') IS NOT NULL\r\n    DROP VIEW dbo.vw_desglose_saldos_proveedores;");

            // Sums each Concepto bucket per supplier. SaldoActual is all Cargo amounts minus all
            // Abono amounts, including concepts outside the named buckets, so the buckets need not
            // add up to it. For example, cargos of 1000 and 200 with an abono of 300 give 900. A
            // NULL Activo counts as active. Cash purchases and cash payments are left out.
            Exec(c, tx,
                "\r\nCREATE VIEW dbo.vw_desglose_saldos_proveedores AS\r\nSELECT\r\n    mp.IdProveedor,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto='SaldoInicial' AND mp.TipoMovimiento='Cargo' THEN mp.Monto ELSE 0 END),0) AS SaldoInicial,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto='Compra'       AND mp.TipoMovimiento='Cargo' THEN mp.Monto ELSE 0 END),0) AS ComprasCredito,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto IN ('OtrosCargos','NotaDebito') AND mp.TipoMovimiento='Cargo' THEN mp.Monto ELSE 0 END),0) AS OtrosCargos,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto IN ('Pago','ComplementoPago')   AND mp.TipoMovimiento='Abono' THEN mp.Monto ELSE 0 END),0) AS Pagos,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto='OtrosAbonos'  AND mp.TipoMovimiento='Abono' THEN mp.Monto ELSE 0 END),0) AS OtrosAbonos,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto IN ('Bonificacion','NotaCredito') AND mp.TipoMovimiento='Abono' THEN mp.Monto ELSE 0 END),0) AS Bonificaciones,\r\n    ISNULL(SUM(CASE WHEN mp.Concepto='Descuento'    AND mp.TipoMovimiento='Abono' THEN mp.Monto ELSE 0 END),0) AS Descuentos,\r\n      ISNULL(SUM(CASE WHEN mp.TipoMovimiento='Cargo' THEN mp.Monto ELSE 0 END),0)\r\n    - ISNULL(SUM(CASE WHEN mp.TipoMovimiento='Abono' THEN mp.Monto ELSE 0 END),0) AS SaldoActual\r\nFROM dbo.MovimientosProveedores mp\r\nWHERE ISNULL(mp.Activo,1)=1\r\n  AND ISNULL(mp.Concepto,'') NOT IN ('CompraContado','PagoContado')\r\nGROUP BY mp.IdProveedor;");
        }

        /// <summary>
        /// Brings movimientos_caja up to the expected column set and then indexes it for lookups by
        /// register opening.
        /// </summary>
        internal static void V160_ReconciliarMovimientosCaja(SqlConnection c, SqlTransaction tx)
        {
            // The fecha and monto columns are NOT NULL, so they carry named defaults; SQL Server
            // fills existing rows from those defaults (GETDATE() and 0) when the column is added.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL\r\nBEGIN\r\n    IF COL_LENGTH('dbo.movimientos_caja','apertura_id')     IS NULL ALTER TABLE dbo.movimientos_caja ADD apertura_id     INT           NULL;\r\n    IF COL_LENGTH('dbo.movimientos_caja','id_tienda')       IS NULL ALTER TABLE dbo.movimientos_caja ADD id_tienda       INT           NULL;\r\n    IF COL_LENGTH('dbo.movimientos_caja','id_caja')         IS NULL ALTER TABLE dbo.movimientos_caja ADD id_caja         INT           NULL;\r\n    IF COL_LENGTH('dbo.movimientos_caja','fecha')           IS NULL ALTER TABLE dbo.movimientos_caja ADD fecha           DATETIME      NOT NULL CONSTRAINT DF_movcaja_fecha DEFAULT(GETDATE());\r\n    IF COL_LENGTH('dbo.movimientos_caja','tipo_movimiento') IS NULL ALTER TABLE dbo.movimientos_caja ADD tipo_movimiento NVARCHAR(50)  NULL;\r\n    IF COL_LENGTH('dbo.movimientos_caja','monto')           IS NULL ALTER TABLE dbo.movimientos_caja ADD monto           DECIMAL(18,2) NOT NULL CONSTRAINT DF_movcaja_monto DEFAULT(0);\r\n    IF COL_LENGTH('dbo.movimientos_caja','motivo')          IS NULL ALTER TABLE dbo.movimientos_caja ADD motivo          NVARCHAR(300) NULL;\r\n    IF COL_LENGTH('dbo.movimientos_caja','usuario_id')      IS NULL ALTER TABLE dbo.movimientos_caja ADD usuario_id      INT           NULL;\r\nEND");

            // The index is looked up by name in sys.indexes, so an index with the same columns but
            // another name would not stop this one from being created.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.movimientos_caja','apertura_id') IS NOT NULL\r\n   AND NOT EXISTS (SELECT 1 FROM sys.indexes\r\n                   WHERE name = 'IX_movimientos_caja_apertura_fecha'\r\n                     AND object_id = OBJECT_ID('dbo.movimientos_caja'))\r\nCREATE NONCLUSTERED INDEX IX_movimientos_caja_apertura_fecha\r\n    ON dbo.movimientos_caja(apertura_id, fecha);");
        }

        /// <summary>
        /// Creates the cash opening, cash cut, and cash count history tables, but only where each
        /// is missing; an existing table keeps its current shape.
        /// </summary>
        internal static void V161_CajaTablasHistoricas(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.aperturas_caja', N'U') IS NULL\r\nCREATE TABLE dbo.aperturas_caja (\r\n    IdApertura    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,\r\n    IdTienda      INT           NULL,\r\n    IdCaja        INT           NULL,\r\n    IdCajero      INT           NULL,\r\n    FondoInicial  DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    FechaApertura DATETIME      NOT NULL DEFAULT GETDATE()\r\n)");

            // IdCorteCaja has no IDENTITY, unlike the other two tables, so every insert into
            // cortes_caja must supply its own key.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.cortes_caja', N'U') IS NULL\r\nCREATE TABLE dbo.cortes_caja (\r\n    IdCorteCaja         INT           NOT NULL PRIMARY KEY,\r\n    Folio               NVARCHAR(30)  NULL,\r\n    Fecha               DATE          NULL,\r\n    IdTienda            INT           NULL,\r\n    IdCaja              INT           NULL,\r\n    IdCajero            INT           NULL,\r\n    FondoInicial        DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    VentasEfectivo      DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    VentasTarjeta       DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    VentasTransferencia DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    VentasOtros         DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    TotalVentas         DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Retiros             DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Incrementos         DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    EfectivoEsperado    DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    EfectivoReal        DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Diferencia          DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    RetiroAutomatico    DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Observaciones       NVARCHAR(500) NULL,\r\n    FechaCierre         DATETIME      NULL\r\n)");

            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.arqueos_caja', N'U') IS NULL\r\nCREATE TABLE dbo.arqueos_caja (\r\n    IdArqueo         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,\r\n    IdTienda         INT           NULL,\r\n    IdCaja           INT           NULL,\r\n    IdCajero         INT           NULL,\r\n    Fecha            DATETIME      NOT NULL DEFAULT GETDATE(),\r\n    FondoInicial     DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    VentasEfectivo   DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    EgresosEfectivo  DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Retiros          DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Incrementos      DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    EfectivoEsperado DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    EfectivoContado  DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Diferencia       DECIMAL(18,2) NOT NULL DEFAULT 0,\r\n    Observaciones    NVARCHAR(500) NULL\r\n)");
        }

        internal static void V170_CartaPorte(SqlConnection c, SqlTransaction tx)
        {
            CartaPorteSchemaHelper.AsegurarEsquema(c, tx);
        }

        internal static void V171_IepsPorArticulo(SqlConnection c, SqlTransaction tx)
        {
            // DECIMAL(18,6) keeps six decimal places of rate, such as 0.265000. Existing articles
            // get NULL.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Articulos', 'TasaIEPS') IS NULL\r\n    ALTER TABLE dbo.Articulos ADD TasaIEPS DECIMAL(18,6) NULL;");
        }

        internal static void V172_CatalogosSat(SqlConnection c, SqlTransaction tx)
        {
            SatCatalogosSchemaHelper.AsegurarEsquema(c, tx);
        }

        internal static void V173_CartaPorteIdCCP(SqlConnection c, SqlTransaction tx)
        {
            // IdCCP is nullable and holds up to 40 characters; existing CartaPorte rows start with
            // NULL.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.CartaPorte', N'U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.CartaPorte', 'IdCCP') IS NULL\r\n    ALTER TABLE dbo.CartaPorte ADD IdCCP NVARCHAR(40) NULL;");
        }

        internal static void V174_FiscalPorArticulo(SqlConnection c, SqlTransaction tx)
        {
            // Both flags are NOT NULL with named defaults of 0, so every existing article starts
            // as not exempt, with a price that excludes tax.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL\r\nBEGIN\r\n    IF COL_LENGTH('dbo.Articulos', 'Exento') IS NULL\r\n        ALTER TABLE dbo.Articulos ADD Exento BIT NOT NULL\r\n            CONSTRAINT DF_Articulos_Exento DEFAULT(0);\r\n    IF COL_LENGTH('dbo.Articulos', 'PrecioIncluyeImpuesto') IS NULL\r\n        ALTER TABLE dbo.Articulos ADD PrecioIncluyeImpuesto BIT NOT NULL\r\n            CONSTRAINT DF_Articulos_PrecioIncluyeImpuesto DEFAULT(0);\r\nEND");
        }

        /// <summary>
        /// Runs in order: create the RBAC tables, seed missing roles, merge the permission catalog,
        /// then assign default permissions per role. The catalog merge runs on every call. Role
        /// creation and role assignments run only while version 1.7.5 is not registered, so
        /// assignments removed after that point are not added back.
        /// </summary>
        internal static void V175_RbacCompleto(SqlConnection c, SqlTransaction tx)
        {
            // Tablas RBAC
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NULL\r\nCREATE TABLE dbo.FuncionesPermiso (\r\n    Clave       NVARCHAR(80)  NOT NULL PRIMARY KEY,\r\n    Modulo      NVARCHAR(50)  NOT NULL,\r\n    Descripcion NVARCHAR(200) NOT NULL,\r\n    Activo      BIT           NOT NULL DEFAULT 1\r\n);");

            // The composite key stops a role from holding the same permission twice. The cascade
            // removes a role's permissions when the role is deleted, and it requires dbo.Roles to
            // exist already. Permiso has no foreign key to FuncionesPermiso.
            Exec(c, tx,
                "\r\nIF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NULL\r\nCREATE TABLE dbo.RolPermisos (\r\n    IdRol   INT          NOT NULL,\r\n    Permiso NVARCHAR(80) NOT NULL,\r\n    CONSTRAINT PK_RolPermisos PRIMARY KEY (IdRol, Permiso),\r\n    CONSTRAINT FK_RolPermisos_Rol FOREIGN KEY (IdRol)\r\n        REFERENCES dbo.Roles (IdRol) ON DELETE CASCADE\r\n);");

            // Semillas de roles (solo si este SQL nunca se aplico antes con exito)
            if (!SemillaRolesV175YaAplicada(c, tx))
            {
                // Each role is inserted only when no row with that name exists yet, so running
                // this batch again creates no duplicates.
                Exec(c, tx,
                    "\r\nIF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'Facturista')\r\n    INSERT INTO dbo.Roles (Nombre) VALUES (N'Facturista');\r\nIF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'Contador')\r\n    INSERT INTO dbo.Roles (Nombre) VALUES (N'Contador');\r\nIF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'Mesero')\r\n    INSERT INTO dbo.Roles (Nombre) VALUES (N'Mesero');");
            }

            // Catalogo de permisos
            Exec(c, tx,
                "\r\n-- Caja\r\nMERGE dbo.FuncionesPermiso AS t USING (VALUES\r\n  ('FUNC_CAJA_HABILITAR',        'Caja',       'Habilitar caja (apertura de turno)'),\r\n  ('FUNC_CORTE_X',               'Caja',       'Corte X (parcial, sin cerrar)'),\r\n  ('FUNC_CORTE_Z',               'Caja',       'Corte Z (cierre de caja)'),\r\n  ('FUNC_ARQUEO_CAJA',           'Caja',       'Arqueo de caja'),\r\n  ('FUNC_MOV_CAJA',              'Caja',       'Movimiento de caja'),\r\n  ('FUNC_RETIRO_CAJA',           'Caja',       'Retiro programado de efectivo'),\r\n  ('FUNC_CIERRE_CAJA',           'Caja',       'Cierre de caja'),\r\n  -- Ventas\r\n  ('FUNC_VENTA_NUEVA',           'Ventas',     'Nueva venta / Punto de venta'),\r\n  ('FUNC_CANCELAR_VENTA',        'Ventas',     'Cancelar venta'),\r\n  ('FUNC_VENTA_ELIMINAR',        'Ventas',     'Eliminar / anular venta'),\r\n  ('FUNC_VENTA_DESCUENTO_GLOBAL','Ventas',     'Descuento global en venta'),\r\n  ('FUNC_VENTA_DESCUENTO_LINEA', 'Ventas',     'Descuento por línea de artículo'),\r\n  ('FUNC_VENTA_CAMBIO_PRECIO',   'Ventas',     'Cambiar precio manualmente en POS'),\r\n  ('FUNC_VENTA_COTIZACION',      'Ventas',     'Generar cotización'),\r\n  ('FUNC_VENTA_PEDIDO',          'Ventas',     'Crear y gestionar pedidos'),\r\n  ('FUNC_VENTA_NOTA_CREDITO',    'Ventas',     'Emitir nota de crédito'),\r\n  ('FUNC_VENTA_DEVOLUCION',      'Ventas',     'Registrar devolución'),\r\n  -- Artículos\r\n  ('FUNC_ART_CREAR',             'Artículos',  'Dar de alta artículos'),\r\n  ('FUNC_ART_EDITAR',            'Artículos',  'Editar artículos'),\r\n  ('FUNC_ART_ELIMINAR',          'Artículos',  'Eliminar artículos'),\r\n  ('FUNC_ART_EDITAR_COSTO',      'Artículos',  'Ver y editar costo'),\r\n  ('FUNC_ART_EDITAR_PRECIO',     'Artículos',  'Cambiar precio de lista'),\r\n  -- Inventario\r\n  ('FUNC_INV_ENTRADA',           'Inventario', 'Entrada de mercancía'),\r\n  ('FUNC_INV_SALIDA',            'Inventario', 'Salida de mercancía'),\r\n  ('FUNC_INV_TRANSFERENCIA',     'Inventario', 'Transferencia entre almacenes'),\r\n  ('FUNC_INV_AJUSTE',            'Inventario', 'Ajuste de inventario'),\r\n  ('FUNC_INV_CONTEO_FISICO',     'Inventario', 'Conteo físico'),\r\n  -- Clientes\r\n  ('FUNC_CLI_CREAR',             'Clientes',   'Dar de alta clientes'),\r\n  ('FUNC_CLI_EDITAR',            'Clientes',   'Editar clientes'),\r\n  ('FUNC_CLI_ELIMINAR',          'Clientes',   'Eliminar clientes'),\r\n  ('FUNC_CLI_VER_SALDO',         'Clientes',   'Ver saldo y estados de cuenta'),\r\n  -- Cobranza / CxC\r\n  ('FUNC_CXC_REGISTRAR_ABONO',   'Cobranza',   'Registrar abono de cliente'),\r\n  ('FUNC_CXC_DESCUENTO',         'Cobranza',   'Descuento/bonificación en CxC'),\r\n  ('FUNC_CXC_VER_ESTADOS',       'Cobranza',   'Consultar estados de cuenta'),\r\n  -- CxP\r\n  ('FUNC_CXP_REGISTRAR_PAGO',    'CxP',        'Registrar pago a proveedor'),\r\n  ('FUNC_CXP_DESCUENTO',         'CxP',        'Descuento/bonificación en CxP'),\r\n  ('FUNC_CXP_VER_ESTADOS',       'CxP',        'Consultar estados de cuenta proveedores'),\r\n  -- Compras\r\n  ('FUNC_COMPRAS_CREAR',         'Compras',    'Crear orden de compra'),\r\n  ('FUNC_COMPRAS_EDITAR',        'Compras',    'Editar orden de compra'),\r\n  ('FUNC_COMPRAS_CANCELAR',      'Compras',    'Cancelar orden de compra'),\r\n  ('FUNC_COMPRAS_RECIBIR',       'Compras',    'Recibir mercancía de compra'),\r\n  -- Facturación CFDI\r\n  ('FUNC_CFDI_TIMBRAR',          'Facturación','Timbrar CFDI'),\r\n  ('FUNC_CFDI_CANCELAR',         'Facturación','Cancelar CFDI'),\r\n  ('FUNC_CFDI_COMPLEMENTO_PAGO', 'Facturación','Complemento de pago'),\r\n  ('FUNC_CFDI_NOTA_CREDITO',     'Facturación','Nota de crédito CFDI'),\r\n  ('FUNC_CARTA_PORTE_GENERAR',   'Facturación','Generar Carta Porte 3.1'),\r\n  ('FUNC_CARTA_PORTE_TIMBRAR',   'Facturación','Timbrar Carta Porte'),\r\n  -- Reportes\r\n  ('FUNC_RPT_VENTAS',            'Reportes',   'Reportes de ventas'),\r\n  ('FUNC_RPT_INVENTARIO',        'Reportes',   'Reportes de inventario'),\r\n  ('FUNC_RPT_COBRANZA',          'Reportes',   'Reportes de cobranza'),\r\n  ('FUNC_RPT_CAJA',              'Reportes',   'Reportes de caja'),\r\n  ('FUNC_RPT_ABC',               'Reportes',   'Análisis ABC'),\r\n  ('FUNC_RPT_UTILIDAD',          'Reportes',   'Reporte de utilidad'),\r\n  ('FUNC_RPT_COMPRAS',           'Reportes',   'Reportes de compras'),\r\n  -- Configuración\r\n  ('FUNC_CFG_SISTEMA',           'Config',     'Configurar parámetros del sistema'),\r\n  ('FUNC_CFG_IMPRESORAS',        'Config',     'Configurar impresoras'),\r\n  ('FUNC_CFG_CORREO',            'Config',     'Configurar correo electrónico'),\r\n  ('FUNC_CFG_FACTURA_E',         'Config',     'Configurar facturación electrónica'),\r\n  ('FUNC_CFG_PRECIOS',           'Config',     'Configurar listas de precios'),\r\n  ('FUNC_CFG_USUARIOS',          'Config',     'Gestionar usuarios'),\r\n  ('FUNC_CFG_ROLES',             'Config',     'Gestionar roles y permisos')\r\n) AS s(Clave, Modulo, Descripcion)\r\nON t.Clave = s.Clave\r\nWHEN NOT MATCHED THEN INSERT (Clave, Modulo, Descripcion) VALUES (s.Clave, s.Modulo, s.Descripcion);");

            // Checked a second time because the catalog merge above has to run even when seeding
            // has already been done. Returning here skips every SeedRolPermisos call below.
            if (SemillaRolesV175YaAplicada(c, tx))
            {
                return;
            }

            // Asignaciones por defecto (solo si no existe ya la asignacion del rol)
            // Gerente: todo excepto Config, salvo listas de precios
            SeedRolPermisos(c, tx, "Gerente", new[]
            {
                "FUNC_CAJA_HABILITAR","FUNC_CORTE_X","FUNC_CORTE_Z","FUNC_ARQUEO_CAJA","FUNC_MOV_CAJA",
                "FUNC_RETIRO_CAJA","FUNC_CIERRE_CAJA","FUNC_VENTA_NUEVA","FUNC_CANCELAR_VENTA",
                "FUNC_VENTA_ELIMINAR","FUNC_VENTA_DESCUENTO_GLOBAL","FUNC_VENTA_DESCUENTO_LINEA",
                "FUNC_VENTA_CAMBIO_PRECIO","FUNC_VENTA_COTIZACION","FUNC_VENTA_PEDIDO",
                "FUNC_VENTA_NOTA_CREDITO","FUNC_VENTA_DEVOLUCION","FUNC_ART_CREAR","FUNC_ART_EDITAR",
                "FUNC_ART_ELIMINAR","FUNC_ART_EDITAR_COSTO","FUNC_ART_EDITAR_PRECIO","FUNC_INV_ENTRADA",
                "FUNC_INV_SALIDA","FUNC_INV_TRANSFERENCIA","FUNC_INV_AJUSTE","FUNC_INV_CONTEO_FISICO",
                "FUNC_CLI_CREAR","FUNC_CLI_EDITAR","FUNC_CLI_ELIMINAR","FUNC_CLI_VER_SALDO",
                "FUNC_CXC_REGISTRAR_ABONO","FUNC_CXC_DESCUENTO","FUNC_CXC_VER_ESTADOS","FUNC_CXP_REGISTRAR_PAGO",
                "FUNC_CXP_DESCUENTO","FUNC_CXP_VER_ESTADOS","FUNC_COMPRAS_CREAR","FUNC_COMPRAS_EDITAR",
                "FUNC_COMPRAS_CANCELAR","FUNC_COMPRAS_RECIBIR","FUNC_CFDI_TIMBRAR","FUNC_CFDI_CANCELAR",
                "FUNC_CFDI_COMPLEMENTO_PAGO","FUNC_CFDI_NOTA_CREDITO","FUNC_CARTA_PORTE_GENERAR",
                "FUNC_CARTA_PORTE_TIMBRAR","FUNC_RPT_VENTAS","FUNC_RPT_INVENTARIO","FUNC_RPT_COBRANZA",
                "FUNC_RPT_CAJA","FUNC_RPT_ABC","FUNC_RPT_UTILIDAD","FUNC_RPT_COMPRAS","FUNC_CFG_PRECIOS"
            });

            // Cajero
            SeedRolPermisos(c, tx, "Cajero", new[]
            {
                "FUNC_CAJA_HABILITAR","FUNC_MOV_CAJA","FUNC_VENTA_NUEVA","FUNC_VENTA_COTIZACION",
                "FUNC_CLI_VER_SALDO","FUNC_CXC_REGISTRAR_ABONO","FUNC_RPT_CAJA"
            });

            // Vendedor
            SeedRolPermisos(c, tx, "Vendedor", new[]
            {
                "FUNC_VENTA_NUEVA","FUNC_VENTA_COTIZACION","FUNC_VENTA_PEDIDO",
                "FUNC_CLI_CREAR","FUNC_CLI_EDITAR","FUNC_CLI_VER_SALDO",
                "FUNC_CXC_REGISTRAR_ABONO","FUNC_RPT_VENTAS"
            });

            // Almacenista
            SeedRolPermisos(c, tx, "Almacenista", new[]
            {
                "FUNC_INV_ENTRADA","FUNC_INV_SALIDA","FUNC_INV_TRANSFERENCIA","FUNC_INV_AJUSTE",
                "FUNC_INV_CONTEO_FISICO","FUNC_COMPRAS_RECIBIR","FUNC_ART_EDITAR","FUNC_RPT_INVENTARIO"
            });

            // Facturista
            SeedRolPermisos(c, tx, "Facturista", new[]
            {
                "FUNC_CFDI_TIMBRAR","FUNC_CFDI_CANCELAR","FUNC_CFDI_COMPLEMENTO_PAGO",
                "FUNC_CFDI_NOTA_CREDITO","FUNC_CARTA_PORTE_GENERAR","FUNC_CARTA_PORTE_TIMBRAR","FUNC_RPT_VENTAS"
            });

            // Contador
            SeedRolPermisos(c, tx, "Contador", new[]
            {
                "FUNC_RPT_VENTAS","FUNC_RPT_INVENTARIO","FUNC_RPT_COBRANZA","FUNC_RPT_CAJA",
                "FUNC_RPT_ABC","FUNC_RPT_UTILIDAD","FUNC_RPT_COMPRAS",
                "FUNC_CXC_VER_ESTADOS","FUNC_CXP_VER_ESTADOS","FUNC_ART_EDITAR_COSTO"
            });
        }

        /// <summary>True si la migración 1.7.5 ya quedó registrada en <c>DbVersion</c>.</summary>
        private static bool SemillaRolesV175YaAplicada(SqlConnection c, SqlTransaction tx)
        {
            // Passes VersionRbacCompleto to the general version lookup.
            return VersionYaRegistrada(c, tx, VersionRbacCompleto);
        }

        /// <summary>
        /// Returns true only when a DbVersion row matches the given version exactly. A database
        /// without the DbVersion table yields false, so a fresh install runs every seed.
        /// </summary>
        internal static bool VersionYaRegistrada(SqlConnection c, SqlTransaction tx, string version)
        {
            // The table check and the lookup sit in one batch. The ELSE branch is compiled only
            // when it runs, so the batch does not fail when the table is absent.
            using var cmd = new SqlCommand(
                "\r\nIF OBJECT_ID(N'dbo.DbVersion', N'U') IS NULL SELECT 0;\r\nELSE SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.DbVersion WHERE Version = @v) THEN 1 ELSE 0 END;",
                c, tx);
            cmd.Parameters.AddWithValue("@v", version);
            // The ?? 0 turns a NULL scalar into false rather than letting Convert throw on it.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Grants each listed permission to the named role, one command and one round trip per
        /// entry. A role name with no Roles row is skipped silently, which is the case for any
        /// default role not yet created. An empty array does nothing.
        /// </summary>
        private static void SeedRolPermisos(SqlConnection c, SqlTransaction tx, string nombreRol, string[] permisos)
        {
            // A repeated entry in the array is harmless, because the NOT EXISTS check finds the
            // row that the first occurrence inserted.
            foreach (var p in permisos)
            {
                // If several Roles rows share the name, the INSERT ... SELECT adds the permission
                // to each one. But if any one of them already has the permission, the NOT EXISTS
                // check stops the insert for all of them.
                using var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = @rol)
  AND NOT EXISTS (
    SELECT 1 FROM dbo.RolPermisos rp
    INNER JOIN dbo.Roles r ON r.IdRol = rp.IdRol
    WHERE r.Nombre = @rol AND rp.Permiso = @permiso)
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT IdRol, @permiso FROM dbo.Roles WHERE Nombre = @rol;", c, tx);
                // Values are passed as parameters, so the role and permission strings are never
                // placed into the SQL text. AddWithValue sends both as NVARCHAR.
                cmd.Parameters.AddWithValue("@rol", nombreRol);
                cmd.Parameters.AddWithValue("@permiso", p);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
