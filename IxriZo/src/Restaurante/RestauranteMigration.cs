using Microsoft.Data.SqlClient;
using IxriZo.Core.Datos;

namespace IxriZo.Restaurante;

/// <summary>
/// Migraciones del módulo restaurante: tablas y columnas que los servicios de comandas, mesas,
/// meseros, impresión y plataformas leen y escriben. Cada paso se puede repetir sin efecto.
/// </summary>
public static class RestauranteMigration
{
    /// <summary>V150: mesas, meseros, comandas y sus columnas en Articulos/Ventas.</summary>
    public static void Ejecutar(SqlConnection c, SqlTransaction tx)
    {
        // Tabla only creates a table that is missing and never alters one that exists. A column
        // added later must also go through Columna so that older databases get it.
        Tabla(c, tx, "Zonas", "IdZona INT IDENTITY(1,1) PRIMARY KEY, Nombre NVARCHAR(80) NOT NULL, Orden INT NOT NULL DEFAULT 0, Activa BIT NOT NULL DEFAULT 1, IdTienda INT NULL");
        Tabla(c, tx, "Mesas", "IdMesa INT IDENTITY(1,1) PRIMARY KEY, Numero NVARCHAR(20) NOT NULL, Zona NVARCHAR(80) NULL, Capacidad INT NOT NULL DEFAULT 4, Status INT NOT NULL DEFAULT 0, Activa BIT NOT NULL DEFAULT 1, IdTienda INT NULL, IdZona INT NULL");
        Tabla(c, tx, "Meseros", "IdMesero INT IDENTITY(1,1) PRIMARY KEY, Nombre NVARCHAR(100) NOT NULL, Apellidos NVARCHAR(100) NOT NULL DEFAULT N'', Codigo NVARCHAR(20) NOT NULL DEFAULT N'', Activo BIT NOT NULL DEFAULT 1, IdUsuario INT NULL");
        Tabla(c, tx, "MaestroComandas", @"IdComanda INT IDENTITY(1,1) PRIMARY KEY, Folio NVARCHAR(30) NOT NULL, IdMesa INT NULL, IdMesero INT NULL,
            IdTienda INT NULL, IdCaja INT NULL, IdVenta INT NULL, NumPersonas INT NOT NULL DEFAULT 1, NumLugares INT NOT NULL DEFAULT 1, Status INT NOT NULL DEFAULT 1,
            FechaApertura DATETIME NOT NULL DEFAULT GETDATE(), FechaCierre DATETIME NULL, Observaciones NVARCHAR(500) NULL,
            Subtotal DECIMAL(18,4) NOT NULL DEFAULT 0, Descuento DECIMAL(18,4) NOT NULL DEFAULT 0, IVA DECIMAL(18,4) NOT NULL DEFAULT 0, Total DECIMAL(18,4) NOT NULL DEFAULT 0");
        Tabla(c, tx, "DetalleComandas", @"IdDetalleComanda INT IDENTITY(1,1) PRIMARY KEY, IdComanda INT NOT NULL, IdArticulo INT NOT NULL, Linea INT NOT NULL DEFAULT 0,
            Cantidad DECIMAL(18,4) NOT NULL DEFAULT 1, PrecioUnitario DECIMAL(18,4) NOT NULL DEFAULT 0, Descuento DECIMAL(18,4) NOT NULL DEFAULT 0,
            Subtotal DECIMAL(18,4) NOT NULL DEFAULT 0, IVA DECIMAL(18,4) NOT NULL DEFAULT 0, Total DECIMAL(18,4) NOT NULL DEFAULT 0,
            Status INT NOT NULL DEFAULT 0, Notas NVARCHAR(500) NULL, NumLugar INT NULL");
        Tabla(c, tx, "CierresTurnoRestaurante", "IdCierre INT IDENTITY(1,1) PRIMARY KEY, Folio NVARCHAR(30) NOT NULL, FechaCierre DATETIME NOT NULL DEFAULT GETDATE(), IdUsuario INT NULL, IdTienda INT NULL");
        Tabla(c, tx, "PagosVenta", "IdPagoVenta INT IDENTITY(1,1) PRIMARY KEY, IdVenta INT NOT NULL, IdFormaPago INT NOT NULL, Monto DECIMAL(18,4) NOT NULL DEFAULT 0, Referencia NVARCHAR(100) NULL");
        // These repeat columns from the Mesas definition. For a table created just above each call
        // does nothing. On an older Mesas each missing column is added.
        foreach (var (col, tipo) in new[] { ("Zona", "NVARCHAR(80) NULL"), ("Capacidad", "INT NOT NULL DEFAULT 4"), ("Status", "INT NOT NULL DEFAULT 0"),
                                            ("Activa", "BIT NOT NULL DEFAULT 1"), ("IdTienda", "INT NULL"), ("IdZona", "INT NULL") })
            Columna(c, tx, "Mesas", col, tipo);
        foreach (var col in new[] { "IdVenta", "IdCaja" })
            Columna(c, tx, "MaestroComandas", col, "INT NULL");
        // When a NOT NULL column with a DEFAULT is added, SQL Server fills the existing rows with
        // the default. Older comandas end up with NumLugares = 1 and Total = 0.
        Columna(c, tx, "MaestroComandas", "NumLugares", "INT NOT NULL DEFAULT 1");
        Columna(c, tx, "MaestroComandas", "Total", "DECIMAL(18,4) NOT NULL DEFAULT 0");
        Columna(c, tx, "DetalleComandas", "NumLugar", "INT NULL");
        Columna(c, tx, "Meseros", "IdUsuario", "INT NULL");
        // Columna does nothing when the table is absent, so Usuarios, Articulos and Ventas get
        // these columns only where those tables already exist.
        Columna(c, tx, "Usuarios", "EsMesero", "BIT NOT NULL DEFAULT 0");
        Columna(c, tx, "Usuarios", "PinRestaurante", "NVARCHAR(20) NULL");
        Columna(c, tx, "Articulos", "EsPlatillo", "BIT NOT NULL DEFAULT 0");
        Columna(c, tx, "Ventas", "IdComanda", "INT NULL");
    }

    /// <summary>V151: modificadores y puntos de impresión.</summary>
    public static void EjecutarV151(SqlConnection c, SqlTransaction tx)
    {
        Tabla(c, tx, "Modificadores", @"IdModificador INT IDENTITY(1,1) PRIMARY KEY, Nombre NVARCHAR(100) NOT NULL, Tipo INT NOT NULL DEFAULT 0,
            PrecioExtra DECIMAL(18,4) NOT NULL DEFAULT 0, AfectaInventario BIT NOT NULL DEFAULT 0, IdArticuloInsumo INT NULL,
            CantidadDelta DECIMAL(18,4) NOT NULL DEFAULT 0, Activo BIT NOT NULL DEFAULT 1");
        // The composite key allows each article–modifier pair at most once.
        Tabla(c, tx, "ArticulosModificadores", "IdArticulo INT NOT NULL, IdModificador INT NOT NULL, PRIMARY KEY (IdArticulo, IdModificador)");
        // The detail row repeats the modifier's own columns (Tipo, PrecioExtra, AfectaInventario,
        // IdArticuloInsumo, CantidadDelta), so it holds its own values apart from Modificadores.
        Tabla(c, tx, "DetalleComandaModificadores", @"IdDetalleComandaModificador INT IDENTITY(1,1) PRIMARY KEY, IdDetalleComanda INT NOT NULL, IdModificador INT NOT NULL,
            Tipo INT NOT NULL DEFAULT 0, NombreSnapshot NVARCHAR(100) NULL, PrecioExtra DECIMAL(18,4) NOT NULL DEFAULT 0,
            AfectaInventario BIT NOT NULL DEFAULT 0, IdArticuloInsumo INT NULL, CantidadDelta DECIMAL(18,4) NOT NULL DEFAULT 0");
        Tabla(c, tx, "PuntosImpresion", "IdPuntoImpresion INT IDENTITY(1,1) PRIMARY KEY, Nombre NVARCHAR(80) NOT NULL, Impresora NVARCHAR(200) NULL, Activo BIT NOT NULL DEFAULT 1");
        Tabla(c, tx, "PuntosImpresionCategorias", "IdPuntoImpresion INT NOT NULL, IdCategoria INT NOT NULL");
        Columna(c, tx, "Articulos", "IdPuntoImpresion", "INT NULL");
    }

    /// <summary>V154: kits (tiempos armables) y grupos de mesas.</summary>
    public static void EjecutarV152(SqlConnection c, SqlTransaction tx)
    {
        Tabla(c, tx, "KitSlots", @"IdKitSlot INT IDENTITY(1,1) PRIMARY KEY, IdArticuloKit INT NOT NULL, IdCategoria INT NULL, Etiqueta NVARCHAR(80) NULL,
            Cantidad DECIMAL(18,4) NOT NULL DEFAULT 1, Orden INT NOT NULL DEFAULT 0, Obligatorio BIT NOT NULL DEFAULT 1");
        Tabla(c, tx, "DetalleComandaKitItems", @"IdDetalleComandaKitItem INT IDENTITY(1,1) PRIMARY KEY, IdDetalleComanda INT NOT NULL, IdKitSlot INT NULL,
            IdArticulo INT NOT NULL, Cantidad DECIMAL(18,4) NOT NULL DEFAULT 1, EtiquetaSlot NVARCHAR(80) NULL, NombreSnapshot NVARCHAR(200) NULL,
            ImporteExtra DECIMAL(18,4) NOT NULL DEFAULT 0");
        Columna(c, tx, "Articulos", "EsKit", "BIT NOT NULL DEFAULT 0");
    }

    /// <summary>V158: mapa del salón (posición y forma de las mesas), grupos, reservaciones y cuenta dividida.</summary>
    public static void EjecutarV156(SqlConnection c, SqlTransaction tx)
    {
        // Existing mesas are filled with position 0,0, size 80×80 and Forma 0 by the column
        // defaults.
        foreach (var (col, tipo) in new[] { ("PosX", "INT NOT NULL DEFAULT 0"), ("PosY", "INT NOT NULL DEFAULT 0"), ("Ancho", "INT NOT NULL DEFAULT 80"),
                                            ("Alto", "INT NOT NULL DEFAULT 80"), ("Forma", "INT NOT NULL DEFAULT 0"), ("IdGrupoMesa", "INT NULL") })
            Columna(c, tx, "Mesas", col, tipo);
        Tabla(c, tx, "MesasGrupos", "IdGrupoMesa INT IDENTITY(1,1) PRIMARY KEY, Nombre NVARCHAR(80) NULL, IdMesaMaestra INT NOT NULL, Activo BIT NOT NULL DEFAULT 1");
        Tabla(c, tx, "Reservaciones", @"IdReservacion INT IDENTITY(1,1) PRIMARY KEY, IdMesa INT NULL, NombreCliente NVARCHAR(150) NULL, Telefono NVARCHAR(30) NULL,
            FechaHora DATETIME NOT NULL, Personas INT NOT NULL DEFAULT 1, Observaciones NVARCHAR(500) NULL, Status INT NOT NULL DEFAULT 0, IdUsuario INT NULL");
    }

    /// <summary>V578: mesas y zonas repartidas por tienda.</summary>
    public static void AsegurarMesasYZonasPorTienda(SqlConnection c, SqlTransaction tx)
    {
        // These repeat columns from Ejecutar so this step works on its own. Each one does nothing
        // once present.
        Columna(c, tx, "Mesas", "IdTienda", "INT NULL");
        Columna(c, tx, "Mesas", "IdZona", "INT NULL");
        Columna(c, tx, "Zonas", "IdTienda", "INT NULL");
    }

    /// <summary>V556: el mesero del kiosko se reconoce por la marca EsKiosko y no por su nombre.</summary>
    public static void AsegurarMeseroKiosko(SqlConnection c, SqlTransaction tx)
    {
        Columna(c, tx, "Meseros", "EsKiosko", "BIT NOT NULL DEFAULT 0");
        // The UPDATE sits inside sp_executesql so the batch still compiles when Meseros is
        // missing, because Columna then adds nothing. The NOT EXISTS is checked against the table
        // as it was before the update, so a run marks every row named KIOSKO only while no row has
        // the flag yet. Once any row has the flag, later runs change nothing.
        Exec(c, tx, "IF COL_LENGTH('dbo.Meseros', 'EsKiosko') IS NOT NULL EXEC sp_executesql N'UPDATE dbo.Meseros SET EsKiosko = 1 WHERE Nombre = N''KIOSKO'' AND EsKiosko = 0 AND NOT EXISTS (SELECT 1 FROM dbo.Meseros WHERE EsKiosko = 1)'");
    }

    /// <summary>V581: el mesero es atributo del usuario y puede valer en todas las tiendas.</summary>
    public static void AsegurarMeseroTodasTiendas(SqlConnection c, SqlTransaction tx)
        => Columna(c, tx, "Usuarios", "MeseroTodasTiendas", "BIT NOT NULL DEFAULT 0");

    /// <summary>V575: bandeja de órdenes que llegan de las plataformas de pedidos.</summary>
    public static void AsegurarBandejaPlataformas(SqlConnection c, SqlTransaction? tx)
    {
        Tabla(c, tx, "PlataformasDelivery", "IdPlataforma INT IDENTITY(1,1) PRIMARY KEY, Nombre NVARCHAR(80) NOT NULL, IdListaPrecio INT NULL, ComisionPct DECIMAL(9,4) NOT NULL DEFAULT 0, Activo BIT NOT NULL DEFAULT 1");
        Tabla(c, tx, "PlataformaCanales", @"IdCanal INT IDENTITY(1,1) PRIMARY KEY, Proveedor NVARCHAR(30) NOT NULL, Canal INT NOT NULL, IdPlataforma INT NOT NULL,
            IdUsuarioLigo INT NULL, LigadoUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()");
        // The plataforma tables store UTC in DATETIME2 via SYSUTCDATETIME. The comanda tables use
        // DATETIME with GETDATE, which is server local time, so compare the two only after
        // converting.
        Tabla(c, tx, "PlataformaOrdenes", @"IdOrdenPlataforma INT IDENTITY(1,1) PRIMARY KEY, Proveedor NVARCHAR(30) NOT NULL, IdTienda INT NOT NULL, Canal INT NULL,
            IdOrdenCanal NVARCHAR(100) NULL, FolioCanal NVARCHAR(100) NULL, Cuerpo NVARCHAR(MAX) NULL, Estado TINYINT NOT NULL DEFAULT 1,
            RecibidaUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(), CanceladaCanalUtc DATETIME2 NULL, Motivo NVARCHAR(500) NULL,
            IdPlataforma INT NULL, IdComanda INT NULL, AtendidaUtc DATETIME2 NULL, IdUsuarioAtendio INT NULL, IdCajaAtendio INT NULL");
        Tabla(c, tx, "PlataformaOrdenesBitacora", @"IdBitacora INT IDENTITY(1,1) PRIMARY KEY, IdOrdenPlataforma INT NOT NULL, FechaUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
            Evento NVARCHAR(50) NOT NULL, Detalle NVARCHAR(1000) NULL, IdUsuario INT NULL, IdCaja INT NULL");
        // This column only appears if MaestroComandas already exists. FaltaIndiceComandaPorOrden
        // checks for it before the unique index is built.
        Columna(c, tx, "MaestroComandas", "IdOrdenPlataforma", "INT NULL");
        Columna(c, tx, "Meseros", "EsPlataformas", "BIT NOT NULL DEFAULT 0");
    }

    /// <summary>V583: enlaces con el proveedor, cartas publicadas y pausas de la tienda.</summary>
    public static void AsegurarCartaYEstadoPlataformas(SqlConnection c, SqlTransaction? tx)
    {
        Tabla(c, tx, "PlataformaEnlaces", @"IdEnlace INT IDENTITY(1,1) PRIMARY KEY, Proveedor NVARCHAR(30) NOT NULL, IdTienda INT NOT NULL, Codigo NVARCHAR(100) NOT NULL,
            Token NVARCHAR(200) NOT NULL, IdCuenta NVARCHAR(100) NULL, IdUbicacion NVARCHAR(100) NULL, Activo BIT NOT NULL DEFAULT 1,
            IdUsuarioAlta INT NULL, CartaSolicitadaUtc DATETIME2 NULL");
        Tabla(c, tx, "PlataformaCartas", @"IdCarta INT IDENTITY(1,1) PRIMARY KEY, IdEnlace INT NOT NULL, Origen NVARCHAR(20) NOT NULL, Cuerpo NVARCHAR(MAX) NULL,
            Platillos INT NOT NULL DEFAULT 0, Omitidos INT NOT NULL DEFAULT 0, Avisos NVARCHAR(MAX) NULL, IdUsuario INT NULL, IdCaja INT NULL,
            GeneradaUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(), EnviadaUtc DATETIME2 NULL, Resultado NVARCHAR(50) NULL, Error NVARCHAR(1000) NULL");
        Tabla(c, tx, "PlataformaPausas", @"IdPausa INT IDENTITY(1,1) PRIMARY KEY, IdEnlace INT NOT NULL, DesdeUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
            HastaUtc DATETIME2 NULL, IdUsuario INT NULL");
    }

    /// <summary>V555: ruteo de impresión por caja (categorías, artículos y cuenta).</summary>
    public static void CrearTablasRuteoPorClave(SqlConnection c, SqlTransaction tx)
    {
        Columna(c, tx, "PuntosImpresionCategorias", "IdCaja", "INT NULL");
        // The key allows one print point per article per register.
        Tabla(c, tx, "ArticulosPuntoImpresionCaja", "IdArticulo INT NOT NULL, IdCaja INT NOT NULL, IdPuntoImpresion INT NOT NULL, PRIMARY KEY (IdArticulo, IdCaja)");
        Tabla(c, tx, "PuntosImpresionCuenta", "IdCaja INT NULL, IdPuntoImpresion INT NOT NULL");
    }

    /// <summary>Verdadero si MaestroComandas tiene IdOrdenPlataforma y aún no su índice único.</summary>
    public static bool FaltaIndiceComandaPorOrden(SqlConnection c, SqlTransaction? tx)
    {
        // Only the index name is checked, not its definition. The result is false when the column
        // is missing, because the index cannot be built without it.
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.MaestroComandas','IdOrdenPlataforma') IS NOT NULL
             AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.MaestroComandas')
                                                         AND name = N'UX_MaestroComandas_IdOrdenPlataforma')
            THEN 1 ELSE 0 END", c, tx);
        // ExecuteScalar returns the CASE value as an object, and only 1 counts as true.
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Una comanda por orden de plataforma: índice único filtrado sobre IdOrdenPlataforma.</summary>
    public static string SqlIndiceComandaPorOrden(OpcionesServidor opciones)
    {
        // With Online off no WITH clause is added. With BajaPrioridad the build waits at low
        // priority for up to MinutosBajaPrioridad minutes, then ABORT_AFTER_WAIT = SELF cancels
        // the build itself and leaves blocking sessions alone. For example, 5 gives "MAX_DURATION
        // = 5 MINUTES".
        string with = !opciones.Online ? ""
            : opciones.BajaPrioridad
                ? $" WITH (ONLINE = ON (WAIT_AT_LOW_PRIORITY (MAX_DURATION = {IndiceCubriente.MinutosBajaPrioridad} MINUTES, ABORT_AFTER_WAIT = SELF)))"
                : " WITH (ONLINE = ON)";
        // The filter makes only non-null values unique, so any number of comandas without an order
        // can coexist. Creation fails if two comandas already share an IdOrdenPlataforma. This
        // method only builds the text, and the caller runs it.
        return "CREATE UNIQUE NONCLUSTERED INDEX UX_MaestroComandas_IdOrdenPlataforma ON dbo.MaestroComandas (IdOrdenPlataforma)"
             + " WHERE IdOrdenPlataforma IS NOT NULL" + with + ";";
    }

    /// <summary>
    /// The table name and column list are spliced into the SQL as written, so they must be plain
    /// identifiers and valid column definitions. OBJECT_ID with 'U' matches only user tables.
    /// </summary>
    private static void Tabla(SqlConnection c, SqlTransaction? tx, string tabla, string columnas)
        => Exec(c, tx, $"IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NULL CREATE TABLE dbo.{tabla} ({columnas});");

    /// <summary>Agrega la columna si la tabla existe y aún no la tiene.</summary>
    private static void Columna(SqlConnection c, SqlTransaction? tx, string tabla, string columna, string tipo)
        => Exec(c, tx, $"IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}', '{columna}') IS NULL ALTER TABLE dbo.{tabla} ADD {columna} {tipo};");

    /// <summary>
    /// Every statement runs as its own command on the caller's transaction, which may be null. A
    /// SQL error is thrown as SqlException, and nothing here rolls back.
    /// </summary>
    private static void Exec(SqlConnection c, SqlTransaction? tx, string sql)
    {
        using var cmd = new SqlCommand(sql, c, tx);
        cmd.ExecuteNonQuery();
    }
}
