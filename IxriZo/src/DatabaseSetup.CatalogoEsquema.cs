/*
 * Declares the database schema as static in-memory catalogs. Tables are defined with one SQL
 * column-definition fragment per column, views with the SELECT text that forms their body, and a
 * shorter list gives the expected type, nullability and default for selected columns. Two private
 * helper types record what was found for a column and wrap a failure in a batch. ExecuteNonQuery
 * runs one SQL string on its own freshly opened connection, so each call is independent of any
 * other call and of any open transaction. The lists are plain static data built when the class is
 * initialised; nothing in this part reads or changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;
using IxriZo.Core.Datos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Resolved once, during type initialisation, against the application's base directory
        /// rather than the current working directory. For example, with a base directory of C:\App\
        /// the result is C:\App\Resources\Excel\ACCORDION.xlsx. Path.Combine inserts the separators
        /// itself, so the base directory may end with or without one.
        /// </summary>
        private static readonly string RutaAccordionPorDefecto = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Resources",
            "Excel",
            "ACCORDION.xlsx");

        // =====================================================================
        // CATALOGO DE TABLAS
        // =====================================================================
        public class TablaSchema
        {
            /// <summary>
            /// Defaults to an empty string rather than null. Code that reads an entry always gets a
            /// string, unless a caller assigns null explicitly.
            /// </summary>
            public string Nombre { get; set; } = string.Empty;
            /// <summary>
            /// Starts as an empty list, so an entry created without columns can still be enumerated
            /// safely. The order of the list is the order in which the columns are declared below.
            /// </summary>
            public List<ColumnaSchema> Columnas { get; set; } = new List<ColumnaSchema>();
        }

        /// <summary>
        /// Pairs a column name with a single SQL text that holds the whole column definition after
        /// the name. That text covers the type, nullability, IDENTITY, PRIMARY KEY and DEFAULT, for
        /// example "DECIMAL(18,2) NOT NULL DEFAULT 0".
        /// </summary>
        public class ColumnaSchema
        {
            public string Nombre { get; set; } = string.Empty;
            /// <summary>
            /// This is a raw SQL fragment, not a bare type name. Any code that splits it into type
            /// and constraints has to parse text such as "INT IDENTITY(1,1) NOT NULL PRIMARY KEY".
            /// </summary>
            public string TipoSQL { get; set; } = string.Empty;
        }

        /// <summary>
        /// The SQL text is sent as is, with no parameters, so it must be a complete batch that SQL
        /// Server can run. The affected-row count is discarded. Any SqlException from opening the
        /// connection or running the command reaches the caller unchanged.
        /// </summary>
        private static void ExecuteNonQuery(
            string sql)
        {
            // Each call opens a new connection and does not reuse one, so no transaction is shared
            // with other work. The string argument is passed to the factory unchanged; what the
            // factory does with it is not shown here.
            using var conn = SqlConnectionFactory.OpenNew("ExecuteNonQuery");
            using var cmd = new SqlCommand(
                sql,
                conn);

            // The using declarations dispose the command first and then the connection when the
            // method exits, whether it returns normally or throws.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Holds one entry per table, in declaration order. In each entry the identity primary key
        /// is the first column, and flags such as Activo default to 1. The readonly modifier fixes
        /// only the reference: the list and its entries can still be changed at run time.
        /// </summary>
        private static readonly List<TablaSchema> CatalogoTablas = new List<TablaSchema>
{
    new TablaSchema { Nombre = "Articulos", Columnas = new List<ColumnaSchema> {
        C("IdArticulo", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Clave", "NVARCHAR(50) NOT NULL"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("PrecioVenta", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("Costo", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("ManejaInventario", "BIT NOT NULL DEFAULT 1"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Clientes", Columnas = new List<ColumnaSchema> {
        C("IdCliente", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("RazonSocial", "NVARCHAR(250) NULL"),
        C("Telefono", "NVARCHAR(50) NULL"),
        C("Email", "NVARCHAR(100) NULL"),
        C("IdListaPrecio", "INT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Proveedores", Columnas = new List<ColumnaSchema> {
        C("IdProveedor", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Telefono", "NVARCHAR(50) NULL"),
        C("Email", "NVARCHAR(100) NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Ventas", Columnas = new List<ColumnaSchema> {
        C("IdVenta", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Folio", "NVARCHAR(50) NOT NULL"),
        C("Fecha", "DATETIME NOT NULL DEFAULT GETDATE()"),
        C("IdCliente", "INT NULL"),
        C("IdUsuario", "INT NULL"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "VentasDetalle", Columnas = new List<ColumnaSchema> {
        C("IdVentaDetalle", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdVenta", "INT NOT NULL"),
        C("IdArticulo", "INT NOT NULL"),
        C("Cantidad", "DECIMAL(18,4) NOT NULL DEFAULT 0"),
        C("PrecioUnitario", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "Facturas", Columnas = new List<ColumnaSchema> {
        C("IdFactura", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Folio", "NVARCHAR(50) NOT NULL"),
        C("Fecha", "DATETIME NOT NULL DEFAULT GETDATE()"),
        C("IdCliente", "INT NULL"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "FacturasDetalle", Columnas = new List<ColumnaSchema> {
        C("IdFacturaDetalle", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdFactura", "INT NOT NULL"),
        C("IdArticulo", "INT NOT NULL"),
        C("Cantidad", "DECIMAL(18,4) NOT NULL DEFAULT 0"),
        C("PrecioUnitario", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "Cotizaciones", Columnas = new List<ColumnaSchema> {
        C("IdCotizacion", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Folio", "NVARCHAR(50) NOT NULL"),
        C("Fecha", "DATETIME NOT NULL DEFAULT GETDATE()"),
        C("IdCliente", "INT NULL"),
        C("IdUsuario", "INT NULL"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "CotizacionesDetalle", Columnas = new List<ColumnaSchema> {
        C("IdCotizacionDetalle", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdCotizacion", "INT NOT NULL"),
        C("IdArticulo", "INT NOT NULL"),
        C("Cantidad", "DECIMAL(18,4) NOT NULL DEFAULT 0"),
        C("PrecioUnitario", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("Descuento", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("DescuentoPropio", "DECIMAL(18,2) NULL"),
        C("Subtotal", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("IVA", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "Pedidos", Columnas = new List<ColumnaSchema> {
        C("IdPedido", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Folio", "NVARCHAR(50) NOT NULL"),
        C("Fecha", "DATETIME NOT NULL DEFAULT GETDATE()"),
        C("IdCliente", "INT NULL"),
        C("IdUsuario", "INT NULL"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "PedidosDetalle", Columnas = new List<ColumnaSchema> {
        C("IdPedidoDetalle", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdPedido", "INT NOT NULL"),
        C("IdArticulo", "INT NOT NULL"),
        C("Cantidad", "DECIMAL(18,4) NOT NULL DEFAULT 0"),
        C("PrecioUnitario", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("Total", "DECIMAL(18,2) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "Movimientos_Inventario", Columnas = new List<ColumnaSchema> {
        C("IdMovimiento", "BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Fecha", "DATETIME NOT NULL DEFAULT GETDATE()"),
        C("TipoMovimiento", "CHAR(1) NOT NULL"),
        C("IdArticulo", "INT NOT NULL"),
        C("IdAlmacen", "INT NOT NULL"),
        C("Cantidad", "DECIMAL(18,4) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "Existencias", Columnas = new List<ColumnaSchema> {
        C("IdExistencia", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdArticulo", "INT NOT NULL"),
        C("IdAlmacen", "INT NOT NULL"),
        C("Existencia", "DECIMAL(18,4) NOT NULL DEFAULT 0"),
        C("ExistenciaMinima", "DECIMAL(18,4) NOT NULL DEFAULT 0"),
        C("ExistenciaMaxima", "DECIMAL(18,4) NOT NULL DEFAULT 0")
    }},

    new TablaSchema { Nombre = "Almacenes", Columnas = new List<ColumnaSchema> {
        C("IdAlmacen", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Clave", "NVARCHAR(50) NOT NULL"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("IdTienda", "INT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Precios", Columnas = new List<ColumnaSchema> {
        C("Id", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("ArticuloId", "INT NULL"),
        C("ListaPrecioId", "INT NULL"),
        C("CantidadMinima", "DECIMAL(18,4) NOT NULL DEFAULT 1"),
        C("Precio", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
        C("FechaUltimaModificacion", "DATETIME NOT NULL DEFAULT GETDATE()"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "ListasPrecios", Columnas = new List<ColumnaSchema> {
        C("IdListaPrecio", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Promociones", Columnas = new List<ColumnaSchema> {
        C("IdPromocion", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("FechaInicio", "DATETIME NULL"),
        C("FechaFin", "DATETIME NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Familias", Columnas = new List<ColumnaSchema> {
        C("IdFamilia", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "SubFamilias", Columnas = new List<ColumnaSchema> {
        C("IdSubFamilia", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdFamilia", "INT NULL"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Categorias", Columnas = new List<ColumnaSchema> {
        C("IdCategoria", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Unidades", Columnas = new List<ColumnaSchema> {
        C("IdUnidad", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(100) NOT NULL"),
        C("Abreviatura", "NVARCHAR(20) NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Usuarios", Columnas = new List<ColumnaSchema> {
        C("IdUsuario", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Usuario", "NVARCHAR(50) NOT NULL"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Password", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Vendedores", Columnas = new List<ColumnaSchema> {
        C("IdVendedor", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("IdUsuario", "INT NULL"),
        C("PorcentajeComision", "DECIMAL(5,2) NOT NULL DEFAULT 0"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "TiposCredito", Columnas = new List<ColumnaSchema> {
        C("IdTipoCredito", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Clave", "NVARCHAR(50) NULL"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Cajas", Columnas = new List<ColumnaSchema> {
        C("IdCaja", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("NumeroCaja", "INT NOT NULL"),
        C("Descripcion", "NVARCHAR(200) NULL"),
        C("IdTienda", "INT NULL"),
        C("IdAlmacen", "INT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Tiendas", Columnas = new List<ColumnaSchema> {
        C("IdTienda", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Clave", "NVARCHAR(50) NULL"),
        C("Nombre", "NVARCHAR(200) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "Autorizaciones", Columnas = new List<ColumnaSchema> {
        C("IdAutorizacion", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("IdUsuario", "INT NULL"),
        C("Permiso", "NVARCHAR(120) NOT NULL"),
        C("Activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "VistasPersonalizadas", Columnas = new List<ColumnaSchema> {
        C("Id", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("modulo", "NVARCHAR(120) NOT NULL"),
        C("nombre_item", "NVARCHAR(200) NOT NULL"),
        C("nombre_vista", "NVARCHAR(200) NOT NULL"),
        C("tabla_origen", "NVARCHAR(200) NULL"),
        C("tipo_consulta", "NVARCHAR(20) NOT NULL"),
        C("activo", "BIT NOT NULL DEFAULT 1")
    }},

    new TablaSchema { Nombre = "VersionBD", Columnas = new List<ColumnaSchema> {
        C("IdVersion", "INT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
        C("Version", "NVARCHAR(50) NOT NULL"),
        C("FechaActualizacion", "DATETIME NOT NULL DEFAULT GETDATE()")
    }}
};

        // =====================================================================
        // CATALOGO DE VISTAS
        // =====================================================================
        public class VistaSchema
        {
            /// <summary>
            /// The view name, given without a schema prefix, while the script names its source
            /// table as dbo.&lt;Table&gt;.
            /// </summary>
            public string Nombre { get; set; } = string.Empty;
            /// <summary>
            /// Holds only the SELECT body of the view, not a CREATE or ALTER statement. Most
            /// entries use SELECT *, and SQL Server fixes the column list of such a view when the
            /// view is created. Columns added to the table later therefore stay out of the view
            /// until it is refreshed or created again.
            /// </summary>
            public string ScriptSQL { get; set; } = string.Empty;
        }

        /// <summary>
        /// Has one entry per table in CatalogoTablas, in the same order. The exception is
        /// vw_usuarios, which lists its columns explicitly and leaves out Password, so that column
        /// cannot be read through the view.
        /// </summary>
        private static readonly List<VistaSchema> CatalogoVistas = new List<VistaSchema>
{
    new VistaSchema { Nombre = "vw_clientes", ScriptSQL = "SELECT * FROM dbo.Clientes" },
    new VistaSchema { Nombre = "vw_articulos", ScriptSQL = "SELECT * FROM dbo.Articulos" },
    new VistaSchema { Nombre = "vw_proveedores", ScriptSQL = "SELECT * FROM dbo.Proveedores" },
    new VistaSchema { Nombre = "vw_ventas", ScriptSQL = "SELECT * FROM dbo.Ventas" },
    new VistaSchema { Nombre = "vw_ventas_detalle", ScriptSQL = "SELECT * FROM dbo.VentasDetalle" },
    new VistaSchema { Nombre = "vw_facturas", ScriptSQL = "SELECT * FROM dbo.Facturas" },
    new VistaSchema { Nombre = "vw_facturas_detalle", ScriptSQL = "SELECT * FROM dbo.FacturasDetalle" },
    new VistaSchema { Nombre = "vw_cotizaciones", ScriptSQL = "SELECT * FROM dbo.Cotizaciones" },
    new VistaSchema { Nombre = "vw_cotizaciones_detalle", ScriptSQL = "SELECT * FROM dbo.CotizacionesDetalle" },
    new VistaSchema { Nombre = "vw_pedidos", ScriptSQL = "SELECT * FROM dbo.Pedidos" },
    new VistaSchema { Nombre = "vw_pedidos_detalle", ScriptSQL = "SELECT * FROM dbo.PedidosDetalle" },
    new VistaSchema { Nombre = "vw_movimientos_inventario", ScriptSQL = "SELECT * FROM dbo.Movimientos_Inventario" },
    new VistaSchema { Nombre = "vw_existencias", ScriptSQL = "SELECT * FROM dbo.Existencias" },
    new VistaSchema { Nombre = "vw_almacenes", ScriptSQL = "SELECT * FROM dbo.Almacenes" },
    new VistaSchema { Nombre = "vw_precios", ScriptSQL = "SELECT * FROM dbo.Precios" },
    new VistaSchema { Nombre = "vw_listas_precios", ScriptSQL = "SELECT * FROM dbo.ListasPrecios" },
    new VistaSchema { Nombre = "vw_promociones", ScriptSQL = "SELECT * FROM dbo.Promociones" },
    new VistaSchema { Nombre = "vw_familias", ScriptSQL = "SELECT * FROM dbo.Familias" },
    new VistaSchema { Nombre = "vw_subfamilias", ScriptSQL = "SELECT * FROM dbo.SubFamilias" },
    new VistaSchema { Nombre = "vw_categorias", ScriptSQL = "SELECT * FROM dbo.Categorias" },
    new VistaSchema { Nombre = "vw_unidades", ScriptSQL = "SELECT * FROM dbo.Unidades" },
    new VistaSchema { Nombre = "vw_usuarios", ScriptSQL = "SELECT [IdUsuario], [Usuario], [Nombre], [Activo] FROM dbo.Usuarios" },
    new VistaSchema { Nombre = "vw_vendedores", ScriptSQL = "SELECT * FROM dbo.Vendedores" },
    new VistaSchema { Nombre = "vw_tipos_credito", ScriptSQL = "SELECT * FROM dbo.TiposCredito" },
    new VistaSchema { Nombre = "vw_cajas", ScriptSQL = "SELECT * FROM dbo.Cajas" },
    new VistaSchema { Nombre = "vw_tiendas", ScriptSQL = "SELECT * FROM dbo.Tiendas" },
    new VistaSchema { Nombre = "vw_autorizaciones", ScriptSQL = "SELECT * FROM dbo.Autorizaciones" },
    new VistaSchema { Nombre = "vw_vistas_personalizadas", ScriptSQL = "SELECT * FROM dbo.VistasPersonalizadas" },
    new VistaSchema { Nombre = "vw_version_bd", ScriptSQL = "SELECT * FROM dbo.VersionBD" }
};

        // =====================================================================
        // COLUMNAS CRITICAS: definición estándar esperada por tabla.
        // =====================================================================
        private sealed class ColumnaEstandar
        {
            /// <summary>
            /// Table name as written in this list, matched as a plain string.
            /// </summary>
            public string Tabla { get; }
            public string Columna { get; }
            /// <summary>
            /// Unlike ColumnaSchema.TipoSQL, this holds only the type, for example "DECIMAL(18,4)".
            /// Nullability and the default are kept in separate members.
            /// </summary>
            public string TipoSql { get; }
            public bool PermiteNulos { get; }
            /// <summary>
            /// A SQL literal as it would appear after DEFAULT: "N''" is an empty Unicode string,
            /// and "0" or "1" are numbers. It is null when no default is given.
            /// </summary>
            public string? ValorDefaultSql { get; }

            /// <summary>
            /// Stores the arguments without checking them. The default value is optional and stays
            /// null when it is left out.
            /// </summary>
            public ColumnaEstandar(string tabla, string columna, string tipoSql, bool permiteNulos, string? valorDefaultSql = null)
            {
                Tabla = tabla;
                Columna = columna;
                TipoSql = tipoSql;
                PermiteNulos = permiteNulos;
                ValorDefaultSql = valorDefaultSql;
            }
        }

        /// <summary>
        /// Lists one expected definition per table and column pair. Every entry is NOT NULL and
        /// carries a default literal. Table names here are compared as text and do not have to
        /// appear in CatalogoTablas.
        /// </summary>
        private static readonly List<ColumnaEstandar> ColumnasCriticasEstandar = new List<ColumnaEstandar>
        {
            new ColumnaEstandar("Articulos", "Clave", "NVARCHAR(50)", false, "N''"),
            new ColumnaEstandar("Articulos", "Nombre", "NVARCHAR(200)", false, "N''"),
            new ColumnaEstandar("Articulos", "PrecioVenta", "DECIMAL(18,2)", false, "0"),
            new ColumnaEstandar("Articulos", "Costo", "DECIMAL(18,2)", false, "0"),
            new ColumnaEstandar("Articulos", "Activo", "BIT", false, "1"),
            new ColumnaEstandar("Clientes", "Nombre", "NVARCHAR(200)", false, "N''"),
            new ColumnaEstandar("Clientes", "Activo", "BIT", false, "1"),
            new ColumnaEstandar("Ventas", "Folio", "NVARCHAR(50)", false, "N''"),
            new ColumnaEstandar("Ventas", "Total", "DECIMAL(18,2)", false, "0"),
            new ColumnaEstandar("DetalleVentas", "Cantidad", "DECIMAL(18,4)", false, "0"),
            new ColumnaEstandar("DetalleVentas", "PrecioUnitario", "DECIMAL(18,2)", false, "0"),
            new ColumnaEstandar("Existencias", "Existencia", "DECIMAL(18,4)", false, "0"),
            new ColumnaEstandar("FormasPago", "Nombre", "NVARCHAR(100)", false, "N''"),
            new ColumnaEstandar("Usuarios", "Usuario", "NVARCHAR(50)", false, "N''"),
            new ColumnaEstandar("Usuarios", "Password", "NVARCHAR(200)", false, "N''")
        };

        /// <summary>
        /// Holds the observed state of one column. Its Etiqueta property prints that state in the
        /// same type-plus-nullability shape used by ColumnaEstandar.
        /// </summary>
        private sealed class EstadoColumnaCritica
        {
            /// <summary>
            /// When this is false, the other two members have no meaning, and Etiqueta ignores
            /// them.
            /// </summary>
            public bool Existe { get; set; }
            public bool PermiteNulos { get; set; }
            /// <summary>
            /// Starts as an empty string. If Existe is true and no type is set, Etiqueta returns
            /// only " NULL" or " NOT NULL".
            /// </summary>
            public string TipoSql { get; set; } = string.Empty;
            /// <summary>
            /// Builds a readable label each time it is read. For example, Existe = true, TipoSql =
            /// "DECIMAL(18,2)" and PermiteNulos = false give "DECIMAL(18,2) NOT NULL". Existe =
            /// false gives "NO EXISTE" whatever the other values are.
            /// </summary>
            public string Etiqueta
            {
                get
                {
                    // The missing-column case is checked first, so a stale type string is never
                    // shown for a column that does not exist.
                    if (!Existe) return "NO EXISTE";
                    return TipoSql + (PermiteNulos ? " NULL" : " NOT NULL");
                }
            }
        }

        /// <summary>
        /// Wraps another exception without adding a message of its own. This lets a catch block
        /// tell this case apart by type while keeping the original error available as
        /// InnerException.
        /// </summary>
        private sealed class LoteSinConexionException : System.Exception
        {
            /// <summary>
            /// Copies the inner exception's Message and keeps that exception as InnerException.
            /// Because inner.Message is read before the base constructor runs, passing null throws
            /// NullReferenceException instead of creating the wrapper.
            /// </summary>
            public LoteSinConexionException(System.Exception inner)
                : base(inner.Message, inner)
            {
            }
        }
    }
}
