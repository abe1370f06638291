/*
 * Builds and extends the SQL Server schema through a caller-supplied connection and transaction.
 * Each V-numbered method creates a table or adds a column only when OBJECT_ID or COL_LENGTH shows
 * it is missing, so running a step again changes nothing. The V613 pair seeds the CRM menu rows
 * into VistasPersonalizadas and grants the group's view permission to roles. Both return early
 * while the tables they need are absent, so they only take effect after V100 and the security
 * tables exist. LlaveNucleo only returns guarded foreign-key SQL as text and runs nothing itself.
 * Every SqlCommand here is built with the passed transaction, and Exec receives it too.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Security;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Migraciones de esquema de la base de datos. Cada paso comprueba antes
    /// de crear o alterar, de modo que puede reaplicarse sin efecto.
    /// </summary>
    internal static partial class Migrations
    {
        /// <summary>
        /// Module name shared by all V613 work: each seeded menu row is stored under it, the
        /// duplicate check in Sembrar filters on it, and the permission key and its description are
        /// derived from it, so changing it makes earlier seeded rows and grants unmatched.
        /// </summary>
        internal const string GrupoMenuCrm = "Prospectos";

        /// <summary>
        /// Sentencia de llave foránea "todo o nada": solo agrega la restricción
        /// si la tabla hija y la padre existen, la llave aún no existe y la
        /// padre tiene llave primaria de una sola columna sobre columnaDestino.
        /// En cualquier otro caso no hace nada.
        /// </summary>
        private static string LlaveNucleo(string tabla, string columna, string destino,
            string columnaDestino, string nombre)
        {
            // The nested COUNT makes the primary key match only when it has exactly one column.
            // For example, a parent whose key is (IdA, IdB) gives a count of 2, so no constraint
            // is added even if columnaDestino is IdA. All five arguments are pasted into the SQL
            // text as they are, so they must be plain identifiers. WITH CHECK validates existing
            // rows, so child values with no parent make the ALTER fail. A constraint that already
            // exists under nombre is left untouched.
            return $@"IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.{destino}', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.{nombre}', N'F') IS NULL
   AND EXISTS (SELECT 1 FROM sys.indexes i
                 JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                 JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                WHERE i.object_id = OBJECT_ID(N'dbo.{destino}') AND i.is_primary_key = 1 AND col.name = N'{columnaDestino}'
                  AND (SELECT COUNT(*) FROM sys.index_columns x WHERE x.object_id = i.object_id AND x.index_id = i.index_id) = 1)
    EXEC sp_executesql N'ALTER TABLE dbo.{tabla} WITH CHECK ADD CONSTRAINT {nombre} FOREIGN KEY ({columna}) REFERENCES dbo.{destino} ({columnaDestino});';";
        }

        // ------------------------------------------------------------------
        // V6.13: el grupo del menú "Prospectos" y sus renglones
        // ------------------------------------------------------------------
        // Siembra los renglones del menú en VistasPersonalizadas y el permiso
        // del grupo; cada paso comprueba antes de insertar, así que puede
        // reaplicarse.

        private static void V613_MenuCrm(SqlConnection c, SqlTransaction tx)
        {
            // Local helper that inserts one menu row unless a matching row already exists; it
            // captures c and tx from the enclosing method.
            void Sembrar(string item, string vista, string tabla, string formulario,
                string subgrupo, int orden, string icono, string permiso)
            {
                // A row counts as present if either its view name matches or the same form is
                // already registered under the CRM module, so renaming a view alone doesn't create
                // a second row for the same form.
                using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 1 FROM dbo.VistasPersonalizadas
 WHERE nombre_vista = @vista
    OR (modulo = @modulo AND formulario_consulta = @formulario)", c, tx))
                {
                    cmd.Parameters.AddWithValue("@vista", vista);
                    cmd.Parameters.AddWithValue("@modulo", GrupoMenuCrm);
                    cmd.Parameters.AddWithValue("@formulario", formulario);
                    // ExecuteScalar returns null when the SELECT finds no row, which is the only
                    // case that falls through to the insert.
                    object r = cmd.ExecuteScalar();
                    if (r != null && r != DBNull.Value)
                        return;
                    // SembrarRenglon receives the group, label, view, table, form, subgroup,
                    // order, icon and permission exactly as given here; the existence check above
                    // is what keeps a rerun from duplicating the row.
                    SembrarRenglon(c, tx, GrupoMenuCrm, item, vista, tabla,
                        formulario, subgrupo, orden, icono, permiso);
                }
            }

            // Without the target table there is nowhere to seed, so the whole step is skipped
            // rather than failing; it has effect on a later run once V100 has created the table.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas"))
                return;

            // The orden values 100, 110, 120, 200 and 300 are passed through to SembrarRenglon
            // with gaps between them. Three rows share the subgroup "Embudo y seguimiento", and
            // the catalog row alone uses its own subgroup.
            Sembrar("Embudo de ventas", "CrmEmbudo", "crm_Oportunidades",
                "FrmCrmEmbudo", "Embudo y seguimiento", 100,
                "dx:svgimages/icon builder/business_piechart.svg",
                "FUNC_CRM_PROSPECTOS");
            Sembrar("Lista de prospectos", "CrmProspectos", "crm_Prospectos",
                "FrmCrmProspectos", "Embudo y seguimiento", 110,
                "dx:svgimages/icon builder/actions_user.svg",
                "FUNC_CRM_PROSPECTOS");
            Sembrar("Mis seguimientos de hoy", "CrmSeguimientos", "crm_Interacciones",
                "FrmCrmSeguimientos", "Embudo y seguimiento", 120,
                "dx:svgimages/icon builder/actions_calendar.svg",
                "FUNC_CRM_PROSPECTOS");
            // This row carries FUNC_CRM_CATALOGOS, the last one FUNC_CRM_REPORTES, and the other
            // three FUNC_CRM_PROSPECTOS, so each menu entry is tied to the permission key given in
            // its last argument.
            Sembrar("Catálogos del embudo", "CrmCatalogos", "crm_Etapas",
                "FrmCrmCatalogos", "Catálogos del embudo", 200,
                "dx:svgimages/icon builder/actions_book.svg",
                "FUNC_CRM_CATALOGOS");
            Sembrar("Cómo va el embudo", "CrmReportes", "crm_Oportunidades",
                "FrmCrmReportes", "Embudo y seguimiento", 300,
                "dx:svgimages/icon builder/business_report.svg",
                "FUNC_CRM_REPORTES");
        }

        /// <summary>
        /// Registers the view permission for the CRM group, then grants it to the roles whose
        /// positions GruposVistaRestringidos lists for that key. It needs all three security tables
        /// and silently does nothing if any is missing.
        /// </summary>
        private static void V613_PermisoGrupo(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "FuncionesPermiso") || !TablaExisteMig(c, tx, "RolPermisos")
                || !TablaExisteMig(c, tx, "Roles"))
                return;

            // The key is "FUNC_VISTA_" followed by whatever VistasClaveHelper.GenerarClave returns
            // for the group name and an empty second argument. The same value is then used for the
            // duplicate check, the insert and the role grants.
            string clave = "FUNC_VISTA_" + VistasClaveHelper.GenerarClave(GrupoMenuCrm, string.Empty);
            // The permission row is inserted before the position list is checked, so it exists
            // even when no role ends up being granted.
            using (SqlCommand cmd = new SqlCommand($@"
IF NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = @clave)
    INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo)
    VALUES (@clave, @modulo, @desc, 1);", c, tx))
            {
                cmd.Parameters.AddWithValue("@clave", clave);
                cmd.Parameters.AddWithValue("@modulo", "Vistas");
                cmd.Parameters.AddWithValue("@desc", "Ver el grupo de vistas: " + GrupoMenuCrm);
                cmd.ExecuteNonQuery();
            }

            // Se asigna el permiso a los roles de los puestos del grupo: por
            // clave cuando Roles tiene la columna Clave, y por nombre en
            // mayúsculas si no.
            bool puestosFijados;
            // COL_LENGTH returns NULL for a column that doesn't exist, so this yields 1 only when
            // Roles has a Clave column, and it is read at run time against the live table.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END", c, tx))
                puestosFijados = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            // With a Clave column, a role is matched by its Clave. NULLIF turns an empty Clave
            // into NULL, and ISNULL then falls back to the upper-cased Nombre. A role with Clave
            // '' and Nombre 'Caja' is therefore compared as 'CAJA'.
            string exprRol = puestosFijados
                ? "ISNULL(NULLIF(r.Clave, N''), UPPER(r.Nombre))"
                : "UPPER(r.Nombre)";
            // Each position becomes an N'...' literal with single quotes doubled, so a value such
            // as A'B becomes N'A''B'. The literals are joined with commas to build the IN list.
            string puestos = string.Join(", ", GruposVistaRestringidos.PuestosDe(clave).Select(p => "N'" + p.Replace("'", "''") + "'"));
            // An empty list would produce "IN ()", which is invalid SQL, so with no positions the
            // grant step is skipped and only the permission row remains.
            if (puestos.Length == 0)
                return;

            // The NOT EXISTS keeps a rerun from inserting a second RolPermisos row for a role that
            // already holds the permission. Roles whose key or upper-cased name isn't in the list
            // get nothing.
            using (SqlCommand cmd = new SqlCommand($@"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT r.IdRol, @clave
  FROM dbo.Roles r
 WHERE {exprRol} IN ({puestos})
   AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x WHERE x.IdRol = r.IdRol AND x.Permiso = @clave);", c, tx))
            {
                cmd.Parameters.AddWithValue("@clave", clave);
                cmd.ExecuteNonQuery();
            }
        }

        // ------------------- V100: esquema base ----------------------------
        // VistasPersonalizadas: tabla de items del acordeón persistidos en BD
        // (modulo, nombre_item, nombre_vista, formularios, orden_modulo,
        // orden_item, activo, fecha_creacion).
        internal static void V100_EsquemaBase(SqlConnection c, SqlTransaction tx)
        {
            // If a table with this name already exists it is left as it is, even when its columns
            // differ. orden_modulo and orden_item default to 99, and activo defaults to 1, so a
            // row inserted without them sorts late and is active.
            Exec(c, tx, @"
-- Tabla VistasPersonalizadas (para el acordeón dinámico)
IF OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NULL
CREATE TABLE dbo.VistasPersonalizadas (
    id                  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    modulo              NVARCHAR(80)  NOT NULL,
    nombre_item         NVARCHAR(150) NOT NULL,
    nombre_vista        NVARCHAR(150) NULL,
    tipo_consulta       NVARCHAR(30)  NULL,
    formulario_consulta NVARCHAR(150) NULL,
    formulario_edicion  NVARCHAR(150) NULL,
    orden_modulo        INT           NOT NULL DEFAULT 99,
    orden_item          INT           NOT NULL DEFAULT 99,
    activo              BIT           NOT NULL DEFAULT 1,
    fecha_creacion      DATETIME      NOT NULL DEFAULT GETDATE()
)");
        }

        /// <summary>
        /// V120: crédito de clientes -- pagos, aplicaciones, notas de crédito
        /// y el control del límite.
        /// </summary>
        internal static void V120_Cobranza(SqlConnection c, SqlTransaction tx)
        {
            // Moneda defaults to 'MXN' with TipoCambio 1, while ImporteMXN defaults to 0 and is
            // not derived from Monto by the table itself, so whatever inserts a payment has to
            // fill it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosClientes', N'U') IS NULL
CREATE TABLE dbo.PagosClientes (
    IdPagoCliente     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio             NVARCHAR(30)      NOT NULL,
    IdCliente         INT               NOT NULL,
    IdFormaPago       INT               NULL,
    IdUsuario         INT               NULL,
    Fecha             DATETIME          NOT NULL DEFAULT GETDATE(),
    Monto             DECIMAL(18,2)     NOT NULL,
    Moneda            NCHAR(3)          NOT NULL DEFAULT 'MXN',
    TipoCambio        DECIMAL(18,6)     NOT NULL DEFAULT 1,
    ImporteMXN        DECIMAL(18,2)     NOT NULL DEFAULT 0,
    Referencia        NVARCHAR(100)     NULL,
    UUID              NVARCHAR(40)      NULL,
    NumeroParcialidad SMALLINT          NULL,
    Observaciones     NVARCHAR(300)     NULL,
    Cancelado         BIT               NOT NULL DEFAULT 0,
    FechaCancelado    DATETIME          NULL,
    UsuarioCancela    NVARCHAR(60)      NULL
)");

            // Rows point to a payment through IdPagoCliente and to a document through
            // TipoDocumento plus IdDocumento. No foreign key is declared here, so the database
            // doesn't check that either target exists.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosAplicaciones', N'U') IS NULL
CREATE TABLE dbo.PagosAplicaciones (
    IdAplicacion     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPagoCliente    INT               NOT NULL,
    TipoDocumento    NVARCHAR(20)      NOT NULL,
    IdDocumento      INT               NOT NULL,
    ImporteAplicado  DECIMAL(18,2)     NOT NULL,
    FechaAplicacion  DATETIME          NOT NULL DEFAULT GETDATE()
)");

            // New notes start with ImporteAplicado 0, Estado 'PENDIENTE', SubTipo 'AJUSTE' and
            // Cancelado 0 unless the insert says otherwise.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NotasCredito', N'U') IS NULL
CREATE TABLE dbo.NotasCredito (
    IdNotaCredito   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio           NVARCHAR(30)      NOT NULL,
    IdCliente       INT               NOT NULL,
    IdUsuario       INT               NULL,
    Fecha           DATETIME          NOT NULL DEFAULT GETDATE(),
    Importe         DECIMAL(18,2)     NOT NULL,
    ImporteAplicado DECIMAL(18,2)     NOT NULL DEFAULT 0,
    SubTipo         NVARCHAR(30)      NOT NULL DEFAULT 'AJUSTE',
    Concepto        NVARCHAR(300)     NULL,
    UUID            NVARCHAR(40)      NULL,
    Estado          NVARCHAR(20)      NOT NULL DEFAULT 'PENDIENTE',
    Cancelado       BIT               NOT NULL DEFAULT 0
)");

            // The UNIQUE on IdCliente allows at most one control row per client, so a second
            // insert for the same client fails. Defaults give 30 credit days, automatic blocking
            // on, a 60-day overdue threshold, and a credit limit and overdue amount of 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ControlCredito', N'U') IS NULL
CREATE TABLE dbo.ControlCredito (
    IdControlCredito     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCliente            INT               NOT NULL UNIQUE,
    LimiteCredito        DECIMAL(18,2)     NOT NULL DEFAULT 0,
    DiasCredito          INT               NOT NULL DEFAULT 30,
    BloqueoAutomatico    BIT               NOT NULL DEFAULT 1,
    DiasVencidoBloqueo   INT               NOT NULL DEFAULT 60,
    MontoVencidoBloqueo  DECIMAL(18,2)     NOT NULL DEFAULT 0,
    Bloqueado            BIT               NOT NULL DEFAULT 0,
    FechaBloqueo         DATETIME          NULL,
    MotivoBloqueo        NVARCHAR(300)     NULL,
    UsuarioBloqueo       NVARCHAR(60)      NULL,
    FechaModificacion    DATETIME          NULL,
    UsuarioModificacion  NVARCHAR(60)      NULL
)");
        }

        /// <summary>
        /// V130: cuentas por pagar -- pagos a proveedor, aplicaciones,
        /// líneas de crédito de proveedor y las columnas de saldo de las
        /// compras.
        /// </summary>
        internal static void V130_CuentasPorPagar(SqlConnection c, SqlTransaction tx)
        {
            // Same column layout as PagosClientes, with IdProveedor in place of IdCliente and
            // without NumeroParcialidad.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosProveedores', N'U') IS NULL
CREATE TABLE dbo.PagosProveedores (
    IdPagoProveedor   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio             NVARCHAR(30)      NOT NULL,
    IdProveedor       INT               NOT NULL,
    IdFormaPago       INT               NULL,
    IdUsuario         INT               NULL,
    Fecha             DATETIME          NOT NULL DEFAULT GETDATE(),
    Monto             DECIMAL(18,2)     NOT NULL,
    Moneda            NCHAR(3)          NOT NULL DEFAULT 'MXN',
    TipoCambio        DECIMAL(18,6)     NOT NULL DEFAULT 1,
    ImporteMXN        DECIMAL(18,2)     NOT NULL DEFAULT 0,
    Referencia        NVARCHAR(100)     NULL,
    UUID              NVARCHAR(40)      NULL,
    Observaciones     NVARCHAR(300)     NULL,
    Cancelado         BIT               NOT NULL DEFAULT 0,
    FechaCancelado    DATETIME          NULL,
    UsuarioCancela    NVARCHAR(60)      NULL
)");

            // Like PagosAplicaciones, links to a payment and a typed document only by value, with
            // no declared foreign keys.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosProveedoresAplicaciones', N'U') IS NULL
CREATE TABLE dbo.PagosProveedoresAplicaciones (
    IdAplicacion      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPagoProveedor   INT               NOT NULL,
    TipoDocumento     NVARCHAR(20)      NOT NULL,
    IdDocumento       INT               NOT NULL,
    ImporteAplicado   DECIMAL(18,2)     NOT NULL,
    FechaAplicacion   DATETIME          NOT NULL DEFAULT GETDATE()
)");

            // UNIQUE on IdProveedor allows one credit line per supplier.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.LineaCredito', N'U') IS NULL
CREATE TABLE dbo.LineaCredito (
    IdLineaCredito      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdProveedor         INT               NOT NULL UNIQUE,
    LimiteCredito       DECIMAL(18,2)     NOT NULL DEFAULT 0,
    DiasCredito         INT               NOT NULL DEFAULT 30,
    FechaModificacion   DATETIME          NULL
)");

            // Whole block is skipped when Compras doesn't exist. Each column is added on its own,
            // so a table that already has some of them only gets the missing ones. Adding a NOT
            // NULL column with a named default fills existing rows with 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Compras','SaldoPendiente') IS NULL
        ALTER TABLE dbo.Compras ADD SaldoPendiente DECIMAL(18,2) NOT NULL
            CONSTRAINT DF_Compras_SaldoPendiente DEFAULT(0);

    IF COL_LENGTH('dbo.Compras','FechaVencimiento') IS NULL
        ALTER TABLE dbo.Compras ADD FechaVencimiento DATE NULL;

    IF COL_LENGTH('dbo.Compras','Cancelada') IS NULL
        ALTER TABLE dbo.Compras ADD Cancelada BIT NOT NULL
            CONSTRAINT DF_Compras_Cancelada DEFAULT(0);
END");
        }

        /// <summary>
        /// V140: trazabilidad de farmacia y alertas. Tablas de lotes,
        /// recetas, movimientos de caja, alertas de stock, órdenes de
        /// compra y la columna SaldoPendiente en Ventas.
        /// </summary>
        internal static void V140_TrazabilidadFarmaciaEtiquetas(SqlConnection c, SqlTransaction tx)
        {
            // Lot quantity uses DECIMAL(18,4), four decimals, unlike the two-decimal money columns
            // elsewhere in this file.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.TrazabilidadLotes', N'U') IS NULL
CREATE TABLE dbo.TrazabilidadLotes (
    IdLote          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdArticulo      INT               NOT NULL,
    NumeroLote      NVARCHAR(80)      NOT NULL,
    FechaCaducidad  DATE              NULL,
    Cantidad        DECIMAL(18,4)     NOT NULL DEFAULT 0,
    Activo          BIT               NOT NULL DEFAULT 1,
    FechaRegistro   DATETIME          NOT NULL DEFAULT GETDATE()
)");

            // Every column except the key and the two defaults is nullable, so a prescription row
            // can be stored with only its defaults filled.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Recetas', N'U') IS NULL
CREATE TABLE dbo.Recetas (
    IdReceta        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCliente       INT               NULL,
    Medico          NVARCHAR(150)     NULL,
    CedulaMedico    NVARCHAR(30)      NULL,
    Diagnostico     NVARCHAR(300)     NULL,
    FechaEmision    DATE              NULL,
    FechaVencimiento DATE             NULL,
    Activo          BIT               NOT NULL DEFAULT 1,
    FechaRegistro   DATETIME          NOT NULL DEFAULT GETDATE()
)");

            // Unlike the other tables in this file, this one uses lower-case, underscore column
            // names, so queries against it must use those exact names.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NULL
CREATE TABLE dbo.movimientos_caja (
    id              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    fecha           DATETIME          NOT NULL DEFAULT GETDATE(),
    tipo_movimiento NVARCHAR(50)      NOT NULL,
    monto           DECIMAL(18,2)     NOT NULL,
    motivo          NVARCHAR(300)     NULL,
    usuario_id      INT               NULL,
    id_tienda       INT               NULL,
    id_caja         INT               NULL
)");

            // StockMinimo defaults to 0 and StockMaximo is nullable, so an alert row can have no
            // upper bound.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AlertasStock', N'U') IS NULL
CREATE TABLE dbo.AlertasStock (
    IdAlerta        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdArticulo      INT               NOT NULL,
    StockMinimo     DECIMAL(18,4)     NOT NULL DEFAULT 0,
    StockMaximo     DECIMAL(18,4)     NULL,
    Activo          BIT               NOT NULL DEFAULT 1,
    FechaModificacion DATETIME        NOT NULL DEFAULT GETDATE()
)");

            // New orders default to Estado 'BORRADOR' with zero subtotal, taxes and total; nothing
            // here recomputes Total from the detail rows.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesCompra', N'U') IS NULL
CREATE TABLE dbo.OrdenesCompra (
    IdOrdenCompra   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Folio           NVARCHAR(30)      NOT NULL,
    IdProveedor     INT               NULL,
    IdUsuario       INT               NULL,
    Fecha           DATETIME          NOT NULL DEFAULT GETDATE(),
    FechaEntrega    DATETIME          NULL,
    Estado          NVARCHAR(30)      NOT NULL DEFAULT 'BORRADOR',
    Subtotal        DECIMAL(18,2)     NOT NULL DEFAULT 0,
    Impuestos       DECIMAL(18,2)     NOT NULL DEFAULT 0,
    Total           DECIMAL(18,2)     NOT NULL DEFAULT 0,
    Observaciones   NVARCHAR(500)     NULL,
    Cancelada       BIT               NOT NULL DEFAULT 0
)");

            // Detail rows reference their order through IdOrdenCompra with no declared foreign
            // key. Total has no default, so every insert must supply it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.OrdenesCompraDetalle', N'U') IS NULL
CREATE TABLE dbo.OrdenesCompraDetalle (
    IdDetalle       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrdenCompra   INT               NOT NULL,
    IdArticulo      INT               NOT NULL,
    Cantidad        DECIMAL(18,4)     NOT NULL,
    PrecioUnitario  DECIMAL(18,4)     NOT NULL,
    Descuento       DECIMAL(18,4)     NOT NULL DEFAULT 0,
    Impuesto        DECIMAL(18,4)     NOT NULL DEFAULT 0,
    Total           DECIMAL(18,2)     NOT NULL
)");

            // Unlike the Compras column, this SaldoPendiente is nullable with no default, so rows
            // already in Ventas get NULL, not 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
    AND COL_LENGTH('dbo.Ventas', 'SaldoPendiente') IS NULL
BEGIN
    ALTER TABLE dbo.Ventas ADD SaldoPendiente DECIMAL(18,2) NULL
END");
        }

        /// <summary>
        /// V141: columnas de cuentas por pagar en Compras para bases ya
        /// empezadas, condiciones de pago por proveedor y notas de crédito
        /// de proveedor con sus aplicaciones.
        /// </summary>
        internal static void V141_ComprasCxPColumns(SqlConnection c, SqlTransaction tx)
        {
            // Same guarded column additions as in V130, with the same constraint names. When V130
            // has already added the columns, every COL_LENGTH check finds them and nothing is
            // altered.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Compras', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Compras','SaldoPendiente') IS NULL
        ALTER TABLE dbo.Compras ADD SaldoPendiente DECIMAL(18,2) NOT NULL
            CONSTRAINT DF_Compras_SaldoPendiente DEFAULT(0);

    IF COL_LENGTH('dbo.Compras','FechaVencimiento') IS NULL
        ALTER TABLE dbo.Compras ADD FechaVencimiento DATE NULL;

    IF COL_LENGTH('dbo.Compras','Cancelada') IS NULL
        ALTER TABLE dbo.Compras ADD Cancelada BIT NOT NULL
            CONSTRAINT DF_Compras_Cancelada DEFAULT(0);
END");

            // UNIQUE on IdProveedor keeps one set of payment terms per supplier.
            // DescuentoProntoPago is DECIMAL(5,2), so it holds values up to 999.99.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CondicionesPagoProveedor', N'U') IS NULL
CREATE TABLE dbo.CondicionesPagoProveedor (
    IdCondicion             INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdProveedor             INT               NOT NULL UNIQUE,
    DiasCredito             INT               NOT NULL DEFAULT 30,
    LimiteCredito           DECIMAL(18,2)     NOT NULL DEFAULT 0,
    FormaPagoPreferida      NVARCHAR(60)      NULL,
    DescuentoProntoPago     DECIMAL(5,2)      NOT NULL DEFAULT 0,
    DiasDescuento           INT               NOT NULL DEFAULT 0,
    Observaciones           NVARCHAR(500)     NULL,
    Usuario                 NVARCHAR(60)      NULL,
    FechaModificacion       DATETIME          NULL DEFAULT GETDATE()
)");

            // Amounts here use four decimals, while the customer NotasCredito table uses two.
            // Fecha is a DATE whose default drops the time of day, and SubTipo defaults to
            // 'DEVOLUCION'.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NotasCreditoProveedor', N'U') IS NULL
CREATE TABLE dbo.NotasCreditoProveedor (
    IdNotaCredito   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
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
    Cancelado       BIT           NOT NULL DEFAULT 0
)");

            // TipoDocumento defaults to 'COMPRA', so an application inserted without a type is
            // recorded against a purchase.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NotasCreditoProveedorAplicaciones', N'U') IS NULL
CREATE TABLE dbo.NotasCreditoProveedorAplicaciones (
    IdAplicacion    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdNotaCredito   INT           NOT NULL,
    IdDocumento     INT           NOT NULL,
    TipoDocumento   NVARCHAR(30)  NOT NULL DEFAULT 'COMPRA',
    ImporteAplicado DECIMAL(18,4) NOT NULL,
    FechaAplicacion DATETIME      NOT NULL DEFAULT GETDATE()
)");
        }

        // V110: configuración extendida -- configuración del sistema (global
        // y por tienda/caja), impresoras y correo.
        internal static void V110_ConfiguracionExtendida(SqlConnection c, SqlTransaction tx)
        {
            // Clave is the primary key, so each setting has at most one global row.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NULL
CREATE TABLE dbo.ConfiguracionSistema (
    Clave  NVARCHAR(150) NOT NULL PRIMARY KEY,
    Valor  NVARCHAR(MAX) NULL
)");
            // Clave is not unique here, so one setting can have several rows distinguished by
            // IdTienda and IdCaja, and both may be NULL.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NULL
CREATE TABLE dbo.ConfiguracionSistemaScope (
    IdConfiguracionScope INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave                NVARCHAR(150)     NOT NULL,
    Valor                NVARCHAR(MAX)     NULL,
    IdTienda             INT               NULL,
    IdCaja               INT               NULL,
    FechaModificacion    DATETIME          NOT NULL DEFAULT GETDATE()
)");
            // IdCaja is nullable and nothing makes a (IdCaja, TipoDocumento) pair unique, so more
            // than one printer row can exist for the same document type.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigImpresoras', N'U') IS NULL
CREATE TABLE dbo.ConfigImpresoras (
    IdConfigImpresora   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdCaja              INT               NULL,
    TipoDocumento       NVARCHAR(50)      NOT NULL,
    Impresora           NVARCHAR(250)     NOT NULL,
    NumeroCopias        INT               NOT NULL DEFAULT 1,
    FechaModificacion   DATETIME          NOT NULL DEFAULT GETDATE()
)");
            // Smtp, Puerto, Usuario and Password are all NOT NULL, so a mail configuration row
            // can't be saved partially filled; Ssl defaults to on.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfigCorreo', N'U') IS NULL
CREATE TABLE dbo.ConfigCorreo (
    IdConfigCorreo      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Smtp                NVARCHAR(200)     NOT NULL,
    Puerto              INT               NOT NULL,
    Usuario             NVARCHAR(200)     NOT NULL,
    Password            NVARCHAR(1024)    NOT NULL,
    Ssl                 BIT               NOT NULL DEFAULT 1,
    NombreRemitente     NVARCHAR(200)     NULL,
    FechaModificacion   DATETIME          NOT NULL DEFAULT GETDATE()
)");
        }
    }
}
