/*
 * Creates or upgrades the SQL Server schema through idempotent T-SQL batches. Each batch creates a
 * table only when OBJECT_ID reports it missing, and for some existing tables adds absent columns
 * found with COL_LENGTH, so the methods can be rerun against a database in any state.
 * VerificarYCrearTablas runs CrearTodasLasTablas, then opens a connection, lists the base tables,
 * appends the result of a functional check and prints one combined report. CrearTablasArticulos
 * ends by calling CrearTablaArticulosProveedor. Each public method catches its own exceptions and
 * only writes the message to the console, so callers never see a failure.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace IxriZo
{
    /// <summary>
    /// Clase auxiliar para crear las tablas necesarias del sistema si no existen
    /// </summary>
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Relative paths with Windows backslash separators to workbooks under the Resources
        /// folder.
        /// </summary>
        private const string RutaAccordionRelativa = @"Resources\Excel\ACCORDION.xlsx";
        private const string RutaVistasPerRelativa = @"Resources\Excel\VistasPer.xlsx";
        // Tiempo por LOTE de main-Script.sql, en segundos.
        internal const int SegundosPorLoteMainScript = 600;

        /// <summary>
        /// The query has no WHERE clause, so it returns every user, inactive ones included; callers
        /// must filter on the Activo column themselves.
        /// </summary>
        private const string SelectUsuariosMinimo = "SELECT [IdUsuario], [Usuario], [Nombre], [Activo] FROM dbo.Usuarios";

        /// <summary>
        /// Crea las tablas del módulo de compras si no existen
        /// </summary>
        public static void CrearTablasCompras()
        {
            // One try covers all three batches, so if the Compras batch throws, DetalleCompras and
            // PagosProveedores are not attempted in this call.
            try
            {
                // The ELSE branch only checks the optional columns. Folio, Fecha, IdProveedor,
                // Subtotal, IVA and Total must already exist on an older table. NOT NULL columns
                // are added with a named default, which fills existing rows (0, or 'Pendiente' for
                // Estatus). Hora is added as NULL on upgraded tables, unlike the NOT NULL column a
                // fresh CREATE gives, so readers of Hora must allow NULL.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Compras]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Compras](
        [IdCompra]        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Folio]           NVARCHAR(50)  NOT NULL,
        [Fecha]           DATE          NOT NULL DEFAULT GETDATE(),
        [Hora]            TIME          NOT NULL DEFAULT CAST(GETDATE() AS TIME),
        [IdProveedor]     INT           NOT NULL,
        [IdFormaPago]     INT           NULL,
        [IdUsuario]       INT           NULL,
        [IdTienda]        INT           NULL,
        [Subtotal]        DECIMAL(18,2) NOT NULL DEFAULT 0,
        [IVA]             DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Total]           DECIMAL(18,2) NOT NULL DEFAULT 0,
        [SaldoPendiente]  DECIMAL(18,2) NOT NULL DEFAULT 0,
        [FechaVencimiento] DATE         NULL,
        [Cancelada]       BIT           NOT NULL DEFAULT 0,
        [Referencia]      NVARCHAR(120) NULL,
        [Estatus]         NVARCHAR(30)  NOT NULL DEFAULT 'Pendiente',
        [FechaRecepcion]  DATETIME      NULL,
        [Observaciones]   NVARCHAR(500) NULL
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Compras','SaldoPendiente') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [SaldoPendiente] DECIMAL(18,2) NOT NULL CONSTRAINT [DF_Compras_SaldoPendiente] DEFAULT(0);

    IF COL_LENGTH('dbo.Compras','FechaVencimiento') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [FechaVencimiento] DATE NULL;

    IF COL_LENGTH('dbo.Compras','Cancelada') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [Cancelada] BIT NOT NULL CONSTRAINT [DF_Compras_Cancelada] DEFAULT(0);

    IF COL_LENGTH('dbo.Compras','Estatus') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [Estatus] NVARCHAR(30) NOT NULL CONSTRAINT [DF_Compras_Estatus] DEFAULT('Pendiente');

    IF COL_LENGTH('dbo.Compras','FechaRecepcion') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [FechaRecepcion] DATETIME NULL;

    IF COL_LENGTH('dbo.Compras','Referencia') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [Referencia] NVARCHAR(120) NULL;

    IF COL_LENGTH('dbo.Compras','Observaciones') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [Observaciones] NVARCHAR(500) NULL;

    IF COL_LENGTH('dbo.Compras','IdFormaPago') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [IdFormaPago] INT NULL;

    IF COL_LENGTH('dbo.Compras','IdUsuario') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [IdUsuario] INT NULL;

    IF COL_LENGTH('dbo.Compras','IdTienda') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [IdTienda] INT NULL;

    IF COL_LENGTH('dbo.Compras','Hora') IS NULL
        ALTER TABLE [dbo].[Compras] ADD [Hora] TIME NULL;
END");

                // This table is only created, never altered, and IdCompra has no declared foreign
                // key. PrecioUnitario keeps six decimals while the money columns keep two: a price
                // of 12.345678 is stored as is, but a subtotal written to a DECIMAL(18,2) column
                // is rounded to two places.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[DetalleCompras]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[DetalleCompras](
        [IdDetalleCompra] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCompra] INT NOT NULL,
        [Linea] INT NOT NULL,
        [IdArticulo] INT NOT NULL,
        [Cantidad] DECIMAL(18,4) NOT NULL DEFAULT 0,
        [PrecioUnitario] DECIMAL(22,6) NOT NULL DEFAULT 0,   -- V687: seis decimales
        [Descuento] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Subtotal] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [IVA] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Total] DECIMAL(18,2) NOT NULL DEFAULT 0
    )
END");

                // Monto has no default, so every insert must supply it. IdCompra and IdProveedor
                // are plain INT columns with no foreign key, so matching them to Compras is left
                // to the caller.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[PagosProveedores]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[PagosProveedores](
        [IdPagoProveedor] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCompra] INT NOT NULL,
        [IdProveedor] INT NOT NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [Fecha] DATETIME NOT NULL DEFAULT GETDATE(),
        [Referencia] NVARCHAR(120) NULL
    )
END");
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so the startup sequence
                // continues with these tables possibly missing.
                Console.WriteLine($"Error al crear tablas de compras: {ex.Message}");
            }
        }

        /// <summary>
        /// Crea la definición de una columna con su nombre y su tipo SQL.
        /// </summary>
        private static ColumnaSchema C(string nombre, string tipoSql)
        {
            // Builds the descriptor with an object initializer. The name and the SQL type are
            // stored without any checking.
            return new ColumnaSchema { Nombre = nombre, TipoSQL = tipoSql };
        }

        /// <summary>
        /// Verificar y ejecutar migraciones de esquema y migraciones de datos idempotentes
        /// </summary>
        public static void VerificarYCrearTablas()
        {
            try
            {
                // CrearTodasLasTablas runs before the listing connection opens, so the report
                // shows the schema after migration. If it throws, control jumps to the catch below
                // and no report is printed.
                Console.WriteLine("Iniciando verificacion y migracion de base de datos...");
                Console.WriteLine("Aplicando migraciones de esquema...");
                CrearTodasLasTablas();
                Console.WriteLine("Migraciones completadas.");

                // The using block disposes the connection even when the listing or the functional
                // check throws.
                using (SqlConnection connection = IxriZo.Helpers.SqlConnectionFactory.OpenNew("VerificarYCrearTablas", @"C:\ixrizo-inst\IxriZo\DatabaseSetup.cs"))
                {
                    // Filtering on 'BASE TABLE' leaves views out of the list, and ORDER BY makes
                    // the output alphabetical.
                    using (SqlCommand cmdTables = new SqlCommand(@"
                    SELECT TABLE_NAME
                    FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_TYPE = 'BASE TABLE'
                    ORDER BY TABLE_NAME", connection))
                    {
                        using (SqlDataReader readerT = cmdTables.ExecuteReader())
                        {
                            StringBuilder sbT = new StringBuilder();
                            sbT.AppendLine("");
                            sbT.AppendLine("=== TABLAS EN LA BASE DE DATOS ===");
                            // Counts the rows read, so the total matches the names appended above
                            // it.
                            int iT = 0;
                            while (readerT.Read())
                            {
                                sbT.AppendLine($"  {readerT["TABLE_NAME"]}");
                                iT++;
                            }
                            sbT.AppendLine($"Total: {iT} tabla(s).");
                            // The reader is closed before Verificar uses the same connection.
                            // Without MARS, a SqlConnection allows only one open reader, and
                            // commands issued while this reader is open would fail.
                            readerT.Close();

                            // Verificacion funcional post-instalacion.
                            System.Collections.Generic.List<string> problemas =
                                IxriZo.Configuracion.VerificacionBaseFuncional.Verificar(connection);

                            sbT.AppendLine(string.Empty);
                            sbT.AppendLine("=== VERIFICACION FUNCIONAL ===");
                            if (problemas.Count == 0)
                            {
                                sbT.AppendLine("  La base quedo FUNCIONAL (login, menu, ventas, cobro, catalogos).");
                            }
                            else
                            {
                                // For example, with two problems this prints "  2 aviso(s) —
                                // revise:" followed by two "[AVISO]" lines, one for each entry.
                                sbT.AppendLine("  " + problemas.Count + " aviso(s) — revise:");
                                foreach (string p in problemas)
                                {
                                    sbT.AppendLine("  [AVISO] " + p);
                                }
                            }

                            // The whole report is written in one call at the end, so an exception
                            // partway through prints only the error line from the catch.
                            Console.WriteLine(sbT.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the migration, the connection, the table listing and the
                // functional check alike, logs the message only and returns normally.
                Console.WriteLine($"Error al verificar base de datos: {ex.Message}");
            }
        }

        /// <summary>
        /// Crea la tabla de activacion si no existe
        /// </summary>
        public static void CrearTablaActivacion()
        {
            // Creates the table only. Existing activacion tables are never altered, vigencia may
            // be NULL and fecha_activacion defaults to the server time.
            try
            {
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[activacion]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[activacion](
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [token_activacion] NVARCHAR(250) NOT NULL,
        [activacion_valida] BIT NOT NULL,
        [fecha_activacion] DATETIME NOT NULL DEFAULT GETDATE(),
        [nombre_equipo] NVARCHAR(200) NULL,
        [vigencia] DATETIME NULL
    )
END");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error al crear tabla activacion: {ex.Message}");
            }
        }

        /// <summary>
        /// Crear tablas necesarias para artículos e inventario (si no existen)
        /// </summary>
        public static void CrearTablasArticulos()
        {
            // Clave is UNIQUE, so inserting a duplicate key fails. On existing Articulos tables
            // the three flags are added with defaults of EsPesable 0, RequiereReceta 0 and
            // ManejaInventario 1, so older articles count as stock-managed. The UNIQUE pair in
            // Existencias allows one stock row per article and warehouse. movimientos_inventario
            // and MovimientosAlmacen hold similar movements with different naming: a BIGINT id and
            // a one-character type code against an INT id and a text type of up to 30 characters.
            try
            {
                // Tabla Articulos (catálogo maestro)
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Articulos]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Articulos](
        [IdArticulo] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Clave] NVARCHAR(50) NOT NULL UNIQUE,
        [Nombre] NVARCHAR(200) NOT NULL,
        [Descripcion] NVARCHAR(500) NULL,
        [IdUnidad] INT NULL,
        [PrecioVenta] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [Costo] DECIMAL(18,2) NOT NULL DEFAULT 0,
        [ManejaInventario] BIT NOT NULL DEFAULT 1,
        [EsCompuesto] BIT NOT NULL DEFAULT 0,
        [EsPesable] BIT NOT NULL DEFAULT 0,
        [RequiereReceta] BIT NOT NULL DEFAULT 0,
        [Activo] BIT NOT NULL DEFAULT 1,
        [FechaCreacion] DATETIME NOT NULL DEFAULT GETDATE()
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Articulos', 'EsPesable') IS NULL
        ALTER TABLE [dbo].[Articulos] ADD [EsPesable] BIT NOT NULL CONSTRAINT DF_Articulos_EsPesable DEFAULT(0);

    IF COL_LENGTH('dbo.Articulos', 'RequiereReceta') IS NULL
        ALTER TABLE [dbo].[Articulos] ADD [RequiereReceta] BIT NOT NULL CONSTRAINT DF_Articulos_RequiereReceta DEFAULT(0);

    IF COL_LENGTH('dbo.Articulos', 'ManejaInventario') IS NULL
        ALTER TABLE [dbo].[Articulos] ADD [ManejaInventario] BIT NOT NULL CONSTRAINT DF_Articulos_ManejaInventario DEFAULT(1);
END");

                // Tabla Existencias (inventario por almacén)
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[Existencias]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Existencias](
        [IdExistencia] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdArticulo] INT NOT NULL,
        [IdAlmacen] INT NOT NULL,
        [Existencia] DECIMAL(18,4) NOT NULL DEFAULT 0,
        [ExistenciaMinima] DECIMAL(18,4) NOT NULL DEFAULT 0,
        [ExistenciaMaxima] DECIMAL(18,4) NOT NULL DEFAULT 0,
        [FechaUltimoMovimiento] DATETIME NULL,
        CONSTRAINT [UK_Existencias_Articulo_Almacen] UNIQUE ([IdArticulo], [IdAlmacen])
    )
END");

                // Tabla para movimientos de inventario
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[movimientos_inventario]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[movimientos_inventario](
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [fecha] DATETIME NOT NULL DEFAULT GETDATE(),
        [tipo_movimiento] CHAR(1) NOT NULL,
        [id_articulo] INT NOT NULL,
        [id_almacen] INT NOT NULL,
        [id_almacen_destino] INT NULL,
        [cantidad] DECIMAL(18,4) NOT NULL,
        [existencia_anterior] DECIMAL(18,4) NOT NULL,
        [existencia_nueva] DECIMAL(18,4) NOT NULL,
        [id_documento] INT NULL,
        [origen_documento] NVARCHAR(30) NULL,
        [usuario_id] INT NULL,
        [observaciones] NVARCHAR(500) NULL
    )
END");

                // Tabla MovimientosAlmacen utilizada adicionalmente
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[MovimientosAlmacen]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MovimientosAlmacen](
        [IdMovimiento] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Fecha] DATETIME NOT NULL DEFAULT GETDATE(),
        [TipoMovimiento] NVARCHAR(30) NOT NULL,
        [IdArticulo] INT NOT NULL,
        [IdAlmacen] INT NOT NULL,
        [IdAlmacenDestino] INT NULL,
        [Cantidad] DECIMAL(18,4) NOT NULL,
        [ExistenciaAnterior] DECIMAL(18,4) NOT NULL DEFAULT 0,
        [ExistenciaNueva] DECIMAL(18,4) NOT NULL DEFAULT 0,
        [IdUsuario] INT NULL,
        [Observaciones] NVARCHAR(500) NULL
    )
END");

                // Tabla ArticulosProveedor
                CrearTablaArticulosProveedor();
            }
            catch (Exception ex)
            {
                // A failure in any batch skips the remaining ones, including the
                // CrearTablaArticulosProveedor call, which then does not run from here.
                Console.WriteLine($"Error al crear tablas de artículos: {ex.Message}");
            }
        }

        /// <summary>
        /// Crear tabla de precios por proveedor
        /// </summary>
        public static void CrearTablaArticulosProveedor()
        {
            // Can run on its own or through CrearTablasArticulos, and its own try keeps its
            // failures from reaching that caller.
            try
            {
                // The composite primary key allows one cost and lead-time row per article and
                // supplier pair. The ALTER path uses default-constraint names ending in _2, which
                // differ from the names used when the table is created.
                ExecuteNonQuery(@"
IF OBJECT_ID(N'[dbo].[ArticulosProveedor]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ArticulosProveedor](
        [IdArticulo] INT NOT NULL,
        [IdProveedor] INT NOT NULL,
        [UltCosto] DECIMAL(18,2) NOT NULL CONSTRAINT [DF_ArticulosProveedor_UltCosto] DEFAULT(0),
        [TiemEntrega] INT NOT NULL CONSTRAINT [DF_ArticulosProveedor_TiemEntrega] DEFAULT(0),
        CONSTRAINT [PK_ArticulosProveedor] PRIMARY KEY ([IdArticulo], [IdProveedor])
    )
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.ArticulosProveedor', 'UltCosto') IS NULL
        ALTER TABLE [dbo].[ArticulosProveedor] ADD [UltCosto] DECIMAL(18,2) NOT NULL CONSTRAINT [DF_ArticulosProveedor_UltCosto_2] DEFAULT(0);

    IF COL_LENGTH('dbo.ArticulosProveedor', 'TiemEntrega') IS NULL
        ALTER TABLE [dbo].[ArticulosProveedor] ADD [TiemEntrega] INT NOT NULL CONSTRAINT [DF_ArticulosProveedor_TiemEntrega_2] DEFAULT(0);
END");
            }
            catch (Exception ex)
            {
                // Logs the message only, so a missing ArticulosProveedor table goes unnoticed by
                // the caller.
                Console.WriteLine($"Error al crear tabla ArticulosProveedor: {ex.Message}");
            }
        }
    }
}
