using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Las recargas y los pagos de servicios de Emida se declaran en el corte y se auditan.
        /// </summary>
        internal static void V549_RecargasDeclaradasYAuditables(SqlConnection c, SqlTransaction tx)
        {
            // IF OBJECT_ID ... IS NULL makes this a no-op on an existing table. Columns added
            // later are handled by the ALTERs below.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NULL
CREATE TABLE dbo.RecargasEmida
(
    IdRecargaEmida      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RecargasEmida PRIMARY KEY,
    TerminalId          NVARCHAR(50)  NOT NULL,
    ClerkId             NVARCHAR(50)  NOT NULL,
    InvoiceNo           INT           NOT NULL,
    Telefono            NVARCHAR(20)  NOT NULL,
    ProductId           NVARCHAR(50)  NOT NULL,
    Monto               DECIMAL(18,2) NOT NULL,
    Comision            DECIMAL(18,2) NULL,
    Categoria           NVARCHAR(20)  NULL,
    EsPagoServicio      BIT           NOT NULL CONSTRAINT DF_RecargasEmida_EsPagoServicio DEFAULT(0),
    ResponseCode        NVARCHAR(10)  NULL,
    H2HResultCode       NVARCHAR(10)  NULL,
    ResponseMessage     NVARCHAR(500) NULL,
    TransactionId       NVARCHAR(100) NULL,
    Pin                 NVARCHAR(200) NULL,
    CarrierControlNo    NVARCHAR(100) NULL,
    TransactionDateTime NVARCHAR(50)  NULL,
    Estatus             NVARCHAR(30)  NOT NULL CONSTRAINT DF_RecargasEmida_Estatus DEFAULT('Pendiente'),
    RawRequestXml       NVARCHAR(MAX) NULL,
    RawResponseXml      NVARCHAR(MAX) NULL,
    IdVenta             INT           NULL,
    IdCaja              INT           NULL,
    IdTienda            INT           NULL,
    IdUsuario           INT           NULL,
    FechaRegistro       DATETIME      NOT NULL CONSTRAINT DF_RecargasEmida_FechaRegistro DEFAULT(dbo.fn_HoraLocal()),
    FechaActualizacion  DATETIME      NULL
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NULL
CREATE TABLE dbo.EmidaProductos
(
    IdEmidaProducto    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmidaProductos PRIMARY KEY,
    SKU                NVARCHAR(50)  NOT NULL,
    Descripcion        NVARCHAR(300) NOT NULL,
    Importe            DECIMAL(18,2) NOT NULL,
    CarrierName        NVARCHAR(150) NULL,
    Grupo              NVARCHAR(20)  NULL,
    FechaActualizacion DATETIME      NOT NULL CONSTRAINT DF_EmidaProductos_FechaActualizacion DEFAULT(dbo.fn_HoraLocal()),
    CONSTRAINT UX_EmidaProductos_SKU UNIQUE (SKU)
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EmidaConfiguracion', N'U') IS NULL
CREATE TABLE dbo.EmidaConfiguracion
(
    IdEmidaConfiguracion INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EmidaConfiguracion PRIMARY KEY,
    TerminalId           NVARCHAR(50)  NOT NULL,
    EndPoint             NVARCHAR(500) NOT NULL,
    ClerkId              NVARCHAR(50)  NOT NULL,
    MerchantId           NVARCHAR(50)  NULL,
    WSL                  NVARCHAR(500) NULL,
    InvoiceNo            NVARCHAR(20)  NULL,
    UltimaActualizacion  DATETIME      NOT NULL CONSTRAINT DF_EmidaConfiguracion_UltimaActualizacion DEFAULT(dbo.fn_HoraLocal()),
    CONSTRAINT UX_EmidaConfiguracion_TerminalId UNIQUE (TerminalId)
);");
            // This keeps one row per terminal, holding the last invoice number it used.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EmidaInvoiceControl', N'U') IS NULL
CREATE TABLE dbo.EmidaInvoiceControl
(
    TerminalId    NVARCHAR(50) NOT NULL CONSTRAINT PK_EmidaInvoiceControl PRIMARY KEY,
    LastInvoiceNo INT          NOT NULL,
    UpdatedAt     DATETIME2    NOT NULL CONSTRAINT DF_EmidaInvoiceControl_UpdatedAt DEFAULT(dbo.fn_HoraLocal())
);");

            // Se agregan aquí porque la creación con IF NOT EXISTS no completa lo que falta
            // en la tabla ya existente.
            foreach (var (nombre, definicion) in new[]
            {
                ("IdVenta",   "INT NULL"),
                ("Comision",  "DECIMAL(18,2) NULL"),
                ("IdCaja",    "INT NULL"),
                ("IdTienda",  "INT NULL"),
                ("IdUsuario", "INT NULL"),
                // Recarga telefónica o pago de un servicio.
                ("Categoria", "NVARCHAR(20) NULL")
            })
            {
                // The column names and types come only from the fixed array above. Each column is
                // added only if the table exists and lacks it.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecargasEmida', '{nombre}') IS NULL
    ALTER TABLE dbo.RecargasEmida ADD {nombre} {definicion};");
            }

            // Because this is NOT NULL with a default, SQL Server fills the existing rows with 0
            // when the column is added.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecargasEmida', 'EsPagoServicio') IS NULL
    ALTER TABLE dbo.RecargasEmida ADD EsPagoServicio BIT NOT NULL
        CONSTRAINT DF_RecargasEmida_EsPagoServicio DEFAULT(0);");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EmidaProductos', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.EmidaProductos', 'Grupo') IS NULL
    ALTER TABLE dbo.EmidaProductos ADD Grupo NVARCHAR(20) NULL;");

            // La ventana se abre por la forma de pago marcada y no por el nombre de la cuenta:
            // así renombrar la forma no la rompe.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'EsRecargaEmida') IS NULL
    ALTER TABLE dbo.FormasPago ADD EsRecargaEmida BIT NOT NULL
        CONSTRAINT DF_FormasPago_EsRecargaEmida DEFAULT(0);");

            // The update runs through sp_executesql so the batch compiles even when EsRecargaEmida
            // was only just added. It flags only rows still at 0 whose name contains "recarga" or
            // "emida", so a form an operator has already set is never touched.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'EsRecargaEmida') IS NOT NULL
EXEC sp_executesql N'
UPDATE dbo.FormasPago
   SET EsRecargaEmida = 1
 WHERE EsRecargaEmida = 0
   AND (Nombre LIKE N''%recarga%'' OR Nombre LIKE N''%emida%'');';");

            // La Invoice se incrementa por terminal: dos cajas no pueden repetirla.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE object_id = OBJECT_ID(N'dbo.RecargasEmida')
                     AND name = N'UX_RecargasEmida_Terminal_Invoice')
    CREATE UNIQUE INDEX UX_RecargasEmida_Terminal_Invoice
        ON dbo.RecargasEmida (TerminalId, InvoiceNo);");

            // The column is checked first because the index on IdVenta cannot be built if adding
            // the column was skipped.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecargasEmida', 'IdVenta') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE object_id = OBJECT_ID(N'dbo.RecargasEmida')
                     AND name = N'IX_RecargasEmida_IdVenta')
    CREATE INDEX IX_RecargasEmida_IdVenta ON dbo.RecargasEmida (IdVenta);");

            // The key order puts the date before the register, to match queries over a date range.
            // The included columns let the cut-off totals be read from the index alone.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RecargasEmida', 'IdCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE object_id = OBJECT_ID(N'dbo.RecargasEmida')
                     AND name = N'IX_RecargasEmida_Corte')
    CREATE INDEX IX_RecargasEmida_Corte
        ON dbo.RecargasEmida (FechaRegistro, IdCaja) INCLUDE (Monto, Comision, Estatus);");

            // El default de FechaRegistro con GETDATE() se reemplaza por la hora local.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RecargasEmida', N'U') IS NOT NULL
BEGIN
    DECLARE @df SYSNAME =
        (SELECT TOP 1 dc.name
           FROM sys.default_constraints dc
           INNER JOIN sys.columns col
                   ON col.object_id = dc.parent_object_id
                  AND col.column_id = dc.parent_column_id
          WHERE dc.parent_object_id = OBJECT_ID(N'dbo.RecargasEmida')
            AND col.name = N'FechaRegistro'
            AND dc.definition LIKE '%getdate%');
    IF @df IS NOT NULL
    BEGIN
        EXEC('ALTER TABLE dbo.RecargasEmida DROP CONSTRAINT [' + @df + ']');
        EXEC('ALTER TABLE dbo.RecargasEmida ADD CONSTRAINT DF_RecargasEmida_FechaRegistro
              DEFAULT(dbo.fn_HoraLocal()) FOR FechaRegistro');
    END
END");

            // Tres permisos, no uno: expender saldo ajeno, consultar y alterar la configuración
            // son acciones con riesgos distintos y se otorgan por separado.
            foreach (var (clave, descripcion) in new[]
            {
                ("FUNC_RECARGA_VENDER",     "Hacer recargas y pagos de servicio (gasta el saldo del comercio)"),
                ("FUNC_RECARGA_CONSULTAR",  "Ver el reporte de recargas"),
                ("FUNC_RECARGA_CONFIGURAR", "Capturar las credenciales del proveedor de recargas")
            })
            {
                // The key and the description are spliced into the SQL text. An apostrophe in
                // either would end the literal early.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = N'{clave}')
INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo)
VALUES (N'{clave}', N'Recargas', N'{descripcion}', 1);");
            }

            // Cada permiso se copia a los roles que ya tienen el permiso que gobierna el área.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, N'FUNC_RECARGA_VENDER'
  FROM dbo.RolPermisos rp
 WHERE rp.Permiso COLLATE DATABASE_DEFAULT = N'FUNC_VENTA_NUEVA' COLLATE DATABASE_DEFAULT
   AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                    WHERE x.IdRol = rp.IdRol
                      AND x.Permiso COLLATE DATABASE_DEFAULT = N'FUNC_RECARGA_VENDER' COLLATE DATABASE_DEFAULT);");

            // DISTINCT keeps a role from getting the new permission more than once when it holds
            // the anchor permission several times. COLLATE on both sides avoids a collation
            // conflict between the column and the literal.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, N'FUNC_RECARGA_CONSULTAR'
  FROM dbo.RolPermisos rp
 WHERE rp.Permiso COLLATE DATABASE_DEFAULT = N'FUNC_RPT_VENTAS' COLLATE DATABASE_DEFAULT
   AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                    WHERE x.IdRol = rp.IdRol
                      AND x.Permiso COLLATE DATABASE_DEFAULT = N'FUNC_RECARGA_CONSULTAR' COLLATE DATABASE_DEFAULT);");

            // The configuration permission follows FUNC_CONFIG_SISTEMA. Roles without it must be
            // granted the permission by hand.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, N'FUNC_RECARGA_CONFIGURAR'
  FROM dbo.RolPermisos rp
 WHERE rp.Permiso COLLATE DATABASE_DEFAULT = N'FUNC_CONFIG_SISTEMA' COLLATE DATABASE_DEFAULT
   AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                    WHERE x.IdRol = rp.IdRol
                      AND x.Permiso COLLATE DATABASE_DEFAULT = N'FUNC_RECARGA_CONFIGURAR' COLLATE DATABASE_DEFAULT);");

            // Renglón del reporte sembrado antes de que tuviera permiso propio: se le pone
            // solo si no tiene ninguno.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
EXEC sp_executesql N'
UPDATE dbo.VistasPersonalizadas
   SET permiso = N''FUNC_RECARGA_CONSULTAR''
 WHERE nombre_vista = N''FrmReportRecargas''
   AND ISNULL(permiso, N'''') = N'''';';");
        }

        /// <summary>
        /// Agrega la marca de cuenta de título y marca las cuentas de título del catálogo base del SAT.
        /// </summary>
        internal static void V591_CuentaDeTitulo(SqlConnection c, SqlTransaction tx)
        {
            // The default of 0 fills the existing accounts, so no account becomes a title account
            // until the update below marks it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CuentasContables', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasContables','DeTitulo') IS NULL
    ALTER TABLE dbo.CuentasContables
        ADD DeTitulo BIT NOT NULL CONSTRAINT DF_CuentasContables_DeTitulo DEFAULT(0);");

            // The ALTER above is skipped when the table is missing, so the column can still be
            // absent here. In that case the method stops before any marking.
            if (!Existe(c, tx, "dbo.CuentasContables") || !Existe(c, tx, "dbo.CuentasContables", "DeTitulo")) return;

            // Una cuenta CON MOVIMIENTO no se marca: seguirían saliendo pólizas
            // a una cuenta de título.
            bool pol = Existe(c, tx, "dbo.PolizaPartidas");
            bool ini = Existe(c, tx, "dbo.SaldosInicialesCuenta");
            var titulos = CatalogoBaseSat.DeTitulo;
            // An empty list would build "IN ()", which is a syntax error, so the update is skipped
            // instead.
            if (titulos.Count == 0) return;

            // Single quotes are doubled so that each code becomes a valid N'...' literal. For
            // example, ab'c becomes N'ab''c'.
            string lista = string.Join(", ", titulos.Select(x => "N'" + x.Replace("'", "''") + "'"));
            // Each no-movement clause is added only when its table exists. An initial balance of
            // exactly 0 does not count as movement.
            string sinMovimiento =
                (pol ? "\n   AND NOT EXISTS (SELECT 1 FROM dbo.PolizaPartidas p WHERE p.Cuenta = cc.Codigo)" : "") +
                (ini ? "\n   AND NOT EXISTS (SELECT 1 FROM dbo.SaldosInicialesCuenta s WHERE s.Cuenta = cc.Codigo AND s.SaldoInicial <> 0)" : "");

            // Accounts already marked are left alone, so repeated runs change nothing. A NULL
            // DeTitulo counts as unmarked.
            Exec(c, tx, $@"
UPDATE cc
   SET DeTitulo = 1
  FROM dbo.CuentasContables cc
 WHERE cc.Codigo IN ({lista})
   AND ISNULL(cc.DeTitulo, 0) = 0{sinMovimiento};");
        }

        private static bool Existe(SqlConnection c, SqlTransaction tx, string tabla, string? columna = null)
        {
            // OBJECT_ID with 'U' matches only user tables, so a view with the same name counts as
            // absent.
            using var cmd = new SqlCommand(columna == null
                ? "SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END"
                : "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", c, tx);
            cmd.Parameters.AddWithValue("@t", tabla);
            if (columna != null) cmd.Parameters.AddWithValue("@c", columna);
            // ExecuteScalar boxes the CASE result as an int. A null or any value other than 1 is
            // read as "does not exist".
            return (cmd.ExecuteScalar() as int?) == 1;
        }

        /// <summary>
        /// Crea la tabla de avisos de depósito de Emida.
        /// </summary>
        internal static void V724_DepositosEmida(SqlConnection c, SqlTransaction tx) => Exec(c, tx, SqlTablaEmidaAvisosDeposito);

        // ── v550 · FUNC_SEG_DESBLOQUEAR_USUARIO ──
        // Siembra el permiso para desbloquear usuarios en los roles que ya tienen el del
        // supervisor de mesa o el de vender por debajo del precio mínimo.
        internal static void V550_PermisoDesbloquearUsuario(SqlConnection c, SqlTransaction tx)
        {
            // The same permission is seeded from two anchor permissions. A role holding either one
            // receives it.
            SembrarPermisoAnclado(c, tx, "FUNC_SEG_DESBLOQUEAR_USUARIO", "FUNC_REST_SUPERVISOR_MESA", "Config");
            SembrarPermisoAnclado(c, tx, "FUNC_SEG_DESBLOQUEAR_USUARIO", "FUNC_VENTA_PRECIO_BAJO_MINIMO", "Config");
        }

        // ── v700 · tabla para la descarga masiva del SAT ──────────────────────────────
        // Crea la tabla de la descarga masiva y siembra sus dos pantallas en el menú
        // contable, en la carpeta de cierre.
        internal static void V700_DescargaMasiva(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, SqlDescargaMasiva);

            // Both screens share the same folder and permission. Their order values are 432 and
            // 433, so the download appears first.
            SembrarReporteContable(c, tx, "Descarga masiva de CFDI",
                "Contabilidad.FrmDescargaMasiva", 432,
                "Cierre", "FUNC_CONT_SAT");

            SembrarReporteContable(c, tx, "CFDI del SAT contra el sistema",
                "Contabilidad.FrmBandejaCfdiSat", 433,
                "Cierre", "FUNC_CONT_SAT");
        }

        /// <summary>
        /// Crea la tabla de descuentos por cliente y por ámbito sin tocar clientes, catálogos ni ventas.
        /// </summary>
        internal static void V521_DescuentoClientePorAmbito(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ClienteDescuento', N'U') IS NULL
CREATE TABLE dbo.ClienteDescuento (
    IdClienteDescuento INT IDENTITY(1,1) NOT NULL
        CONSTRAINT PK_ClienteDescuento PRIMARY KEY,
    IdCliente   INT           NOT NULL,
    -- 'Articulo' | 'Subfamilia' | 'Familia' | 'Categoria'. Es la ESTRUCTURA del catálogo de
    -- artículos, no una lista que el negocio capture: no se agregan ámbitos dando de alta filas.
    Ambito      NVARCHAR(20)  NOT NULL,
    -- Apunta a Articulos, Subfamilias, Familias o Categorias SEGÚN el ámbito, así que no lleva FK:
    -- una llave foránea solo puede apuntar a una tabla.
    IdAmbito    INT           NOT NULL,
    Porcentaje  DECIMAL(5,2)  NOT NULL CONSTRAINT DF_ClienteDescuento_Pct    DEFAULT (0),
    Activo      BIT           NOT NULL CONSTRAINT DF_ClienteDescuento_Activo DEFAULT (1)
);");

            // The index is filtered to Activo = 1, so a client can keep many inactive rows for the
            // same scope but only one active discount per scope.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ClienteDescuento', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_ClienteDescuento_Vivo'
                     AND object_id = OBJECT_ID(N'dbo.ClienteDescuento'))
    CREATE UNIQUE INDEX UX_ClienteDescuento_Vivo
        ON dbo.ClienteDescuento (IdCliente, Ambito, IdAmbito)
        WHERE Activo = 1;");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ClienteDescuento', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_ClienteDescuento_Cliente'
                     AND object_id = OBJECT_ID(N'dbo.ClienteDescuento'))
    CREATE NONCLUSTERED INDEX IX_ClienteDescuento_Cliente
        ON dbo.ClienteDescuento (IdCliente)
        INCLUDE (Ambito, IdAmbito, Porcentaje)
        WHERE Activo = 1;");

            // La llave foránea al cliente solo se crea si existe la tabla de clientes.
            if (TablaExisteMig(c, tx, "Clientes"))
            {
                // WITH CHECK validates existing rows too, so the constraint fails if any IdCliente
                // has no matching client.
                Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ClienteDescuento', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ClienteDescuento_Cliente')
    ALTER TABLE dbo.ClienteDescuento WITH CHECK
        ADD CONSTRAINT FK_ClienteDescuento_Cliente
            FOREIGN KEY (IdCliente) REFERENCES dbo.Clientes(IdCliente);");
            }
        }

        // ── v631 · descuento de la compra ──────────────────────────────────────────
        // La OC ya guardaba el descuento (total = subtotal - descuento + impuesto),
        // pero la compra nacía en cero. El descuento viaja con la compra por un campo
        // propio, separado de SubTotal — igual que la OC.
        internal static void V631_DescuentoDeLaCompra(SqlConnection c, SqlTransaction tx)
        {
            // The column is nullable, so existing purchases keep NULL rather than 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras', 'Descuento') IS NULL
    ALTER TABLE dbo.Compras ADD Descuento DECIMAL(18,2) NULL;");
        }

        // ── v497 · descuento proporcional por forma de pago ─────────────────────────────
        // Cada forma de pago trae su % propio. NULL = sin descuento, así todas
        // las formas que ya existían conservan su comportamiento; solo se debe
        // llenar a mano en las formas a las que el negocio les otorgue el beneficio.
        internal static void V497_DescuentoPorFormaPago(SqlConnection c, SqlTransaction tx)
        {
            // Without FormasPago there is nothing to extend, so the migration does nothing.
            if (!TablaExisteMig(c, tx, "FormasPago")) return;

            Exec(c, tx, @"
IF COL_LENGTH('dbo.FormasPago','DescuentoPct') IS NULL
    ALTER TABLE [dbo].[FormasPago] ADD [DescuentoPct] DECIMAL(5,2) NULL;");
        }

        // ── v531 · el descuento por forma de pago queda grabado en la venta ──────────
        // El descuento aplicado se guarda en la venta para no tener que recalcularlo.
        internal static void V531_DescuentoPorFormaDePagoEnLaVenta(SqlConnection c, SqlTransaction tx)
        {
            // The column is nullable, so sales saved before this change keep NULL here.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'DescuentoFormaPago') IS NULL
    ALTER TABLE dbo.Ventas ADD DescuentoFormaPago DECIMAL(18,2) NULL;");
        }

        // ── v718 · descuento pactado ───────────
        // Corre en orden los lotes de SQL del descuento pactado.
        internal static void V718_DescuentoPactado(SqlConnection c, SqlTransaction tx)
        {
            // The batches run in list order, and each later batch may rely on objects created by
            // an earlier one.
            foreach (var lote in LotesDescuentoPactado)
                Exec(c, tx, lote);
        }

        /// <summary>
        /// Siembra en el menú de Ventas el reporte de descuentos otorgados por cliente.
        /// </summary>
        internal static void V541_MenuDescuentosPorCliente(SqlConnection c, SqlTransaction tx)
        {
            // With no menu table there is nothing to seed into, so the method returns quietly.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            SembrarRenglonVentas(c, tx, "Descuentos otorgados por cliente",
                "vw_totvtas_descuentos_cliente", "",
                "Clientes", 597, "dx:svgimages/icon builder/business_money.svg",
                "FUNC_RPT_VENTAS");
        }

        /// <summary>
        /// Las cuentas de descuentos sobre ventas (402) son de naturaleza deudora: se corrigen
        /// las que quedaron como acreedoras.
        /// </summary>
        internal static void V592_DescuentosSobreVentasDeudora(SqlConnection c, SqlTransaction tx)
        {
            // Each column is checked separately, because the update references both Naturaleza and
            // CodigoAgrupador.
            if (!Existe(c, tx, "dbo.CuentasContables") || !Existe(c, tx, "dbo.CuentasContables", "Naturaleza")) return;
            if (!Existe(c, tx, "dbo.CuentasContables", "CodigoAgrupador")) return;

            // Only accounts still marked 'A' change. A NULL Naturaleza reads as 'D' and is left
            // alone. The grouping-code check keeps an unrelated account that reuses code 402 from
            // being switched.
            Exec(c, tx, @"
UPDATE dbo.CuentasContables
   SET Naturaleza = N'D'
 WHERE Codigo IN (N'402', N'402-01', N'402-01-000')
   AND ISNULL(Naturaleza, N'D') = N'A'
   AND LTRIM(RTRIM(ISNULL(CodigoAgrupador, N''))) IN (N'402', N'402.01');");
        }

        /// <summary>
        /// Cada cliente decide si se le desglosa el IEPS.
        /// </summary>
        internal static void V533_DesgloseDelIepsPorCliente(SqlConnection c, SqlTransaction tx)
        {
            // A NULL value means the client has not chosen yet, which is distinct from a plain 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Clientes', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Clientes', 'DesglosaIeps') IS NULL
    ALTER TABLE dbo.Clientes ADD DesglosaIeps BIT NULL;");
        }

        /// <summary>
        /// Renombra el detalle de ventas a "por cliente" y siembra el detalle de compras por
        /// proveedor con su permiso y su subgrupo.
        /// </summary>
        internal static void V442_DetalleComprasYRenombreVentas(SqlConnection c, SqlTransaction tx)
        {
            // The rename happens only if the target name is not already present, so the Ventas
            // menu never ends up with two rows of the same name.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo = N'Ventas'
                  AND nombre_item = N'Detalle de ventas con todas sus columnas')
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE modulo = N'Ventas'
                  AND nombre_item = N'Detalle de ventas por cliente')
    UPDATE dbo.VistasPersonalizadas
       SET nombre_item = N'Detalle de ventas por cliente'
     WHERE modulo = N'Ventas'
       AND nombre_item = N'Detalle de ventas con todas sus columnas';");

            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Compras y Proveedores'
                     AND nombre_item = N'Detalle de compras por proveedor')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Compras y Proveedores',N'Detalle de compras por proveedor',N'vw_detalle_compras_completo',
            N'DetalleCompras',N'CONSULTA',1,2,320,N'FrmReporteDetalleComprasCompleto',NULL);");

            // A permission made only of spaces counts as empty and is overwritten. Any real value
            // is kept.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_COMPRAS'
     WHERE modulo = N'Compras y Proveedores'
       AND nombre_item = N'Detalle de compras por proveedor'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");

            // Only a NULL subgroup is filled. An empty string stays as it is.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Compras'
     WHERE modulo = N'Compras y Proveedores'
       AND nombre_item = N'Detalle de compras por proveedor'
       AND subgrupo IS NULL;");
        }

        /// <summary>
        /// V587_MenuDetalleFacturasCliente — reporte Detalle de facturas por cliente (menú Ventas).
        ///
        /// Guard por contenido, no por MessageId: la detección busca CUALQUIER renglón que ya
        /// apunte al form fuera de este renglón; si lo hay, no se siembra.
        /// </summary>
        internal static void V587_MenuDetalleFacturasCliente(SqlConnection c, SqlTransaction tx)
        {
            // Both the content check and the seeding need the menu table.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            // The existence check sits inside EXEC because a direct reference to
            // formulario_consulta would fail to compile on a table that lacks that column.
            using var det = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
    SELECT 1;
ELSE
    EXEC('SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                                    WHERE LTRIM(RTRIM(formulario_consulta)) IN
                                          (N''FrmReporteFacturasCliente'', N''Consultas.FrmReporteFacturasCliente'',
                                           N''IxriZo.Consultas.FrmReporteFacturasCliente'')
                                      AND NOT (modulo = N''Ventas'' AND nombre_item = N''Detalle de facturas por cliente''))
                      THEN 1 ELSE 0 END');", c, tx);
            // A null result is counted as 1, so seeding is skipped. When formulario_consulta does
            // not exist, the query returns 1 on purpose, so nothing is seeded either.
            if (Convert.ToInt32(det.ExecuteScalar() ?? 1) == 1) return;

            SembrarRenglonVentas(c, tx, ItemDetalleFacturasCliente,
                "", FormularioDetalleFacturasCliente,
                "Facturas", 385, "dx:svgimages/icon builder/business_money.svg",
                "FUNC_RPT_VENTAS");
        }

        /// <summary>
        /// Siembra el renglón "Detalle de ventas con todas sus columnas" si no existe y le pone
        /// permiso y subgrupo cuando están vacíos.
        /// </summary>
        internal static void V441b_MenuDetalleVentasCompleto(SqlConnection c, SqlTransaction tx)
        {
            // The check looks at both the form and the item name, so a row that was renamed or
            // repointed is not inserted again.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE formulario_consulta = N'FrmReporteDetalleVentasCompleto'
                      OR nombre_item = N'Detalle de ventas con todas sus columnas')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Ventas',N'Detalle de ventas con todas sus columnas',N'vw_detalle_ventas_completo',
            N'DetalleVentas',N'CONSULTA',1,2,320,N'FrmReporteDetalleVentasCompleto',NULL);");

            // The permission is filled only when it is blank, so one chosen by an administrator
            // survives reruns.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'FUNC_RPT_VENTAS'
     WHERE modulo = N'Ventas' AND nombre_item = N'Detalle de ventas con todas sus columnas'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET subgrupo = N'Notas de venta'
     WHERE modulo = N'Ventas' AND nombre_item = N'Detalle de ventas con todas sus columnas'
       AND subgrupo IS NULL;");
        }
    }
}
