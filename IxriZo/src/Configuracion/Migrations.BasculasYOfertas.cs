/*
 * Database schema migrations that each run their SQL on the caller's connection and transaction.
 * Almost every step is guarded by an existence check, so running a step again changes little or
 * nothing. The steps renumber menu items, create the scale and labeler tables with seed rows and
 * menu entries, and extend the offers tables for amount-based and price-level discounts. They also
 * delete orphaned offer rows. When V402 and V404 both run, V404 runs later and replaces the
 * promotions view that V402 defines.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion {
internal static partial class Migrations {
    /// <summary>
    /// Sets orden_item for each listed (module, item) pair. The soloSistema text is glued straight
    /// after the last collation clause, so a caller's extra condition must bring its own leading
    /// space and connective, such as " AND ...".
    /// </summary>
    static void RenumerarItemsAcordeon(SqlConnection c, SqlTransaction tx, string soloSistema) {
        // Within a module, items go up in steps of 10, and the jumps to 200, 300 and 400 separate
        // groups. For example, Ventas runs 100–180 for documents, 200 for rules and 300–440 for
        // reports. A pair with no matching row updates zero rows and raises no error. "Estado de
        // Cuenta", "Saldos" and "Antigüedad de Saldos" appear under both Clientes and Compras, and
        // the module condition keeps their updates apart.
        foreach ((string Mod, int Ord, string Item) h in new[]{
            ("Ventas",100,"Notas de Venta"), ("Ventas",110,"Facturas"), ("Ventas",120,"Pedidos"),
            ("Ventas",130,"Cotizaciones"), ("Ventas",140,"Notas de Venta sin Facturar"),
            ("Ventas",150,"Portal Web"), ("Ventas",160,"Modo Kiosko (autoservicio)"),
            ("Ventas",170,"Generar Carta Porte"), ("Ventas",180,"Consulta Carta Porte"),
            ("Ventas",200,"Comisiones (reglas)"),
            ("Ventas",300,"Ventas por Documento"), ("Ventas",310,"Ventas por Artículo"),
            ("Ventas",320,"Ventas y Devoluciones"), ("Ventas",330,"Ventas Artículo Libre"),
            ("Ventas",340,"Ventas Detalle por forma de pago"), ("Ventas",350,"Ventas por Forma de Pago"),
            ("Ventas",360,"Top de Ventas"), ("Ventas",370,"Cancelaciones de Ventas"),
            ("Ventas",380,"Ventas con y sin factura"), ("Ventas",390,"Resumen de Impuestos"),
            ("Ventas",400,"Ventas por vendedor"), ("Ventas",410,"Comisiones por Vendedor"),
            ("Ventas",420,"Comisiones devengadas"), ("Ventas",430,"Reporte de Recargas"),
            ("Ventas",440,"Asistente del negocio (IA)"),
            ("Clientes",100,"Clientes"), ("Clientes",110,"Movimientos de Clientes"),
            ("Clientes",120,"Cobranza"), ("Clientes",130,"Cobranza Detallada"),
            ("Clientes",140,"Estado de Cuenta / Cobranza"), ("Clientes",150,"Estado de Cuenta"),
            ("Clientes",300,"Saldos"), ("Clientes",310,"Antigüedad de Saldos"),
            ("Clientes",320,"Lo que me deben, por antigüedad"), ("Clientes",330,"Clientes que ya no compran"),
            ("Clientes",340,"Puntos de Clientes"), ("Clientes",350,"Puntos de Lealtad"),
            ("Compras y Proveedores",100,"Proveedores"), ("Compras y Proveedores",110,"Órdenes de Compra"),
            ("Compras y Proveedores",120,"Cuentas por Pagar"),
            ("Compras y Proveedores",130,"Movimientos de Proveedores"),
            ("Compras y Proveedores",140,"Pagos a Proveedores"), ("Compras y Proveedores",150,"Pagos Detallados"),
            ("Compras y Proveedores",160,"Importar XML CFDI"), ("Compras y Proveedores",170,"Verificación de Saldo"),
            ("Compras y Proveedores",300,"Compras por Documento"), ("Compras y Proveedores",310,"Compras por Artículo"),
            ("Compras y Proveedores",320,"Compras por Proveedor"), ("Compras y Proveedores",330,"Estado de Cuenta"),
            ("Compras y Proveedores",340,"Saldos"), ("Compras y Proveedores",350,"Antigüedad de Saldos"),
            ("Compras y Proveedores",360,"Lo que debo, por antigüedad"),
            ("Inventarios",100,"Existencias"), ("Inventarios",110,"Conteo de Inventario Físico"),
            ("Inventarios",120,"Artículos Compuestos"), ("Inventarios",130,"Rollos / Telas"),
            ("Inventarios",140,"Alertas de Stock e IA"),
            ("Inventarios",300,"Cuánto vale mi inventario"), ("Inventarios",310,"Rotación de Inventario"),
            ("Inventarios",320,"Productos que no se venden"), ("Inventarios",330,"Qué conviene comprar"),
            ("Inventarios",340,"Productos por caducar"), ("Inventarios",350,"Inventario a una fecha por almacén"),
            ("Inventarios",360,"Inventario a una fecha por artículo"),
            ("Artículos",100,"Artículos"), ("Artículos",110,"Catálogo de Artículos"),
            ("Artículos",120,"Artículos Imágenes"), ("Artículos",130,"Tallas"),
            ("Artículos",200,"Claves SAT por unidad"), ("Artículos",210,"Sugerir claves SAT (IA)"),
            ("Artículos",220,"Migración asistida (IA)"),
            ("Precios",100,"Lista de Precios"), ("Precios",110,"Actualizar precios"),
            ("Precios",120,"Gestión de Ofertas"), ("Precios",130,"Alta Promociones A×B"),
            ("Precios",140,"Combos"), ("Precios",300,"Artículos en Oferta"),
            ("Precios",310,"Artículos en Oferta (detalle)"), ("Precios",320,"Artículos en Promoción A×B"),
            ("Precios",330,"Cambios de precio"),
            ("Cajas",100,"Total en Cajas"), ("Cajas",110,"Movimientos de Caja"),
            ("Cajas",120,"Retiros Programados"), ("Cajas",130,"Gastos"),
            ("Cajas",200,"Categorías de gastos"), ("Cajas",300,"Corte de Caja"),
            ("Cajas",310,"Sobrantes y faltantes de caja"), ("Cajas",320,"Flujo de Efectivo"),
            ("Análisis y Estadísticas",100,"Resumen del negocio (BI)"),
            ("Análisis y Estadísticas",110,"Indicadores del negocio (clásico)"),
            ("Análisis y Estadísticas",120,"Indicadores del negocio (BI)"),
            ("Análisis y Estadísticas",200,"Estadística Mensual"), ("Análisis y Estadísticas",210,"Estadística Anual"),
            ("Análisis y Estadísticas",220,"Estadística por Período"), ("Análisis y Estadísticas",230,"Comparativo de Ventas"),
            ("Análisis y Estadísticas",300,"Utilidad por Ventas"), ("Análisis y Estadísticas",310,"Precio vs Costo (Margen)"),
            ("Análisis y Estadísticas",320,"Productos que más dejan (ABC)"),
            ("Análisis y Estadísticas",330,"Clientes por frecuencia y monto (clásico)"),
            ("Análisis y Estadísticas",340,"Clientes que más dejan (BI)"),
            ("Análisis y Estadísticas",350,"Qué se vende junto"),
            ("Análisis y Estadísticas",360,"Ventas por hora y día (clásico)"),
            ("Análisis y Estadísticas",370,"Ventas por hora y día (BI)"),
            ("Análisis y Estadísticas",380,"Horas y días de más venta"),
            ("Análisis y Estadísticas",390,"Pronóstico de Ventas"),
            ("Análisis y Estadísticas",400,"Descuentos y Promociones"),
            ("Análisis y Estadísticas",410,"Alertas y Acciones") }) {
            // The case- and accent-insensitive collation on both sides lets "Articulos" match
            // "Artículos" and "ventas" match "Ventas". Rows stored without accents are still
            // renumbered.
            using var cmd = new SqlCommand(
                "UPDATE dbo.VistasPersonalizadas SET orden_item = @o " +
                " WHERE modulo      COLLATE Latin1_General_CI_AI = @g COLLATE Latin1_General_CI_AI " +
                "   AND nombre_item COLLATE Latin1_General_CI_AI = @i COLLATE Latin1_General_CI_AI" + soloSistema + ";", c, tx);
            // A new command is built for each tuple, so parameters never carry over from one
            // update to the next.
            cmd.Parameters.AddWithValue("@o", h.Ord); cmd.Parameters.AddWithValue("@g", h.Mod);
            cmd.Parameters.AddWithValue("@i", h.Item); cmd.ExecuteNonQuery();
        }
    }

    /// <summary>v4.0.1: básculas y etiquetadoras.
    /// Cinco tablas completas desde el arranque, por la regla de no versionar columnas o tablas una por una.</summary>
    internal static void V401_BasculasEtiquetadoras(SqlConnection c, SqlTransaction tx) {
        // Each CREATE is skipped when the table already exists. A table that is already present is
        // left exactly as it is, even if its columns differ from this definition.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaMarcas','U') IS NULL
    CREATE TABLE dbo.BasculaMarcas(
        IdMarca INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BasculaMarcas PRIMARY KEY,
        Nombre  NVARCHAR(60)  NOT NULL,
        Orden   INT           NOT NULL CONSTRAINT DF_BasculaMarcas_Orden  DEFAULT(0),
        Activo  BIT           NOT NULL CONSTRAINT DF_BasculaMarcas_Activo DEFAULT(1));");
        // Every column except IdMarca and Modelo has a default, so a model can be inserted with
        // just those two values. A CapacidadPlus of 0 means no limit, not zero capacity. Empty
        // TIPO literals block sending until they are filled in.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaModelos','U') IS NULL
    CREATE TABLE dbo.BasculaModelos(
        IdModelo          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BasculaModelos PRIMARY KEY,
        IdMarca           INT           NOT NULL,
        Modelo            NVARCHAR(60)  NOT NULL,
        [Version]         NVARCHAR(40)  NOT NULL CONSTRAINT DF_BasculaModelos_Version DEFAULT(N''),
        -- Capacidad de PLUs del modelo. 0 = sin capturar; el motor lo trata como sin tope y NUNCA
        -- como 'no le cabe nada', que dejaría a la báscula sin recibir sin decir por qué.
        CapacidadPlus     INT           NOT NULL CONSTRAINT DF_BasculaModelos_Cap     DEFAULT(0),
        LongDescripcion   INT           NOT NULL CONSTRAINT DF_BasculaModelos_Long    DEFAULT(0),
        PrecioMaximo      DECIMAL(18,2) NOT NULL CONSTRAINT DF_BasculaModelos_PMax    DEFAULT(0),
        -- Clave EXPLÍCITA del escritor, no derivada del nombre de la marca: renombrar la marca en
        -- la pantalla no puede cambiar el archivo que se le escribe a la báscula.
        ClaveFormato      NVARCHAR(40)  NOT NULL CONSTRAINT DF_BasculaModelos_Fmt     DEFAULT(N''),
        PuertoDefault     INT           NOT NULL CONSTRAINT DF_BasculaModelos_Puerto  DEFAULT(0),
        -- Literales del campo TIPO del archivo. Vacíos = sin confirmar contra la báscula física.
        CodigoTipoPesable NVARCHAR(10)  NOT NULL CONSTRAINT DF_BasculaModelos_TipoP   DEFAULT(N''),
        CodigoTipoPieza   NVARCHAR(10)  NOT NULL CONSTRAINT DF_BasculaModelos_TipoU   DEFAULT(N''),
        Activo            BIT           NOT NULL CONSTRAINT DF_BasculaModelos_Activo  DEFAULT(1));");
        // An Ip length of 45 fits the longest textual IPv6 form. IdTienda and IdModelo may be
        // NULL, so a scale can be registered before it is assigned to a store or model.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Basculas','U') IS NULL
    CREATE TABLE dbo.Basculas(
        IdBascula   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Basculas PRIMARY KEY,
        Nombre      NVARCHAR(80)  NOT NULL,
        IdTienda    INT           NULL,
        IdModelo    INT           NULL,
        Ip          NVARCHAR(45)  NOT NULL CONSTRAINT DF_Basculas_Ip     DEFAULT(N''),
        Puerto      INT           NOT NULL CONSTRAINT DF_Basculas_Puerto DEFAULT(0),
        -- Qué familia/subfamilia recibe esta báscula. Vacío = todo lo pesable/etiquetable: la de la
        -- carnicería no necesita la fruta, pero exigir el filtro de entrada dejaría sin PLUs a quien
        -- solo tiene una báscula.
        FiltroDepto NVARCHAR(200) NOT NULL CONSTRAINT DF_Basculas_Filtro DEFAULT(N''),
        Orden       INT           NOT NULL CONSTRAINT DF_Basculas_Orden  DEFAULT(0),
        Activo      BIT           NOT NULL CONSTRAINT DF_Basculas_Activo DEFAULT(1));");
        // A row with NULL IdBascula is the shared numbering for all scales. A row with an
        // IdBascula value is a per-scale override, used when a small-capacity model needs numbers
        // reused.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaPlu','U') IS NULL
    CREATE TABLE dbo.BasculaPlu(
        IdBasculaPlu INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BasculaPlu PRIMARY KEY,
        -- NULL = el número vale para TODAS las básculas (el caso simple, un solo juego de PLUs).
        -- Una fila con IdBascula es el override que hace falta cuando un modelo de 300 obliga a
        -- reutilizar números entre departamentos.
        IdBascula    INT NULL,
        IdArticulo   INT NOT NULL,
        NumPlu       INT NOT NULL,
        Activo       BIT NOT NULL CONSTRAINT DF_BasculaPlu_Activo DEFAULT(1));");
        // The filter limits uniqueness to active rows, so deactivating a row frees its number. SQL
        // Server treats NULLs as equal in a unique index. Two active rows (NULL, 15) therefore
        // collide, while (NULL, 15) and (3, 15) can coexist.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaPlu','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_BasculaPlu_bascula_num' AND object_id=OBJECT_ID('dbo.BasculaPlu'))
    CREATE UNIQUE INDEX UX_BasculaPlu_bascula_num
        ON dbo.BasculaPlu(IdBascula, NumPlu) WHERE Activo = 1;");
        // Non-unique index so all PLU rows of one article can be found, active or not, across
        // shared and per-scale numbering.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaPlu','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_BasculaPlu_articulo' AND object_id=OBJECT_ID('dbo.BasculaPlu'))
    CREATE INDEX IX_BasculaPlu_articulo ON dbo.BasculaPlu(IdArticulo);");
        // Log of sends to each scale. Fecha defaults to the server clock only when the service
        // does not supply it.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaEnvios','U') IS NULL
    CREATE TABLE dbo.BasculaEnvios(
        IdEnvio       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BasculaEnvios PRIMARY KEY,
        IdBascula     INT           NOT NULL,
        -- El servicio escribe la fecha con HorarioSistema; el default es solo red de seguridad
        -- (GETDATE() en Azure SQL es UTC y dejaría el libro con horas que no son las del negocio).
        Fecha         DATETIME      NOT NULL CONSTRAINT DF_BasculaEnvios_Fecha DEFAULT(GETDATE()),
        IdUsuario     INT           NULL,
        PlusEnviados  INT           NOT NULL CONSTRAINT DF_BasculaEnvios_Plus  DEFAULT(0),
        SelloLista    NVARCHAR(64)  NOT NULL CONSTRAINT DF_BasculaEnvios_Sello DEFAULT(N''),
        Resultado     NVARCHAR(20)  NOT NULL CONSTRAINT DF_BasculaEnvios_Res   DEFAULT(N''),
        Observaciones NVARCHAR(400) NOT NULL CONSTRAINT DF_BasculaEnvios_Obs   DEFAULT(N''));");
        // The key order (IdBascula, Fecha DESC) fits queries that list one scale's sends newest
        // first.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaEnvios','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_BasculaEnvios_bascula' AND object_id=OBJECT_ID('dbo.BasculaEnvios'))
    CREATE INDEX IX_BasculaEnvios_bascula ON dbo.BasculaEnvios(IdBascula, Fecha DESC);");
        // The seed runs only while the table is empty, so edited brands are never touched. If
        // every brand is deleted, a later run inserts Torrey again.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaMarcas','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.BasculaMarcas)
    INSERT INTO dbo.BasculaMarcas(Nombre, Orden, Activo) VALUES (N'Torrey', 10, 1);");
        // Models are looked up by the brand name, taking the lowest IdMarca. If the brand was
        // renamed or is missing, nothing is inserted. The two rows differ only in Version and
        // CapacidadPlus (300 versus 10000).
        Exec(c, tx, @"
IF OBJECT_ID('dbo.BasculaModelos','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.BasculaModelos)
BEGIN
    DECLARE @idTorrey INT = (SELECT TOP 1 IdMarca FROM dbo.BasculaMarcas WHERE Nombre = N'Torrey' ORDER BY IdMarca);
    IF @idTorrey IS NOT NULL
        INSERT INTO dbo.BasculaModelos
            (IdMarca, Modelo, [Version], CapacidadPlus, LongDescripcion, PrecioMaximo,
             ClaveFormato, PuertoDefault, CodigoTipoPesable, CodigoTipoPieza, Activo)
        VALUES
            -- Los dos límites y el formato salen del manual del LSQ. Los literales de TIPO NO: el
            -- manual no los publica, así que van vacíos y el envío se niega hasta capturarlos.
            (@idTorrey, N'LSQ-40L', N'Base',      300,   52, 9999.99, N'TORREY_LSQ_TXT', 0, N'', N'', 1),
            (@idTorrey, N'LSQ-40L', N'Extendida', 10000, 52, 9999.99, N'TORREY_LSQ_TXT', 0, N'', N'', 1);
END;");

        // Without the menu table, only the menu registration is skipped; the tables and seed rows
        // above are already created.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) {
            return;
        }
        // Tuple fields are: view name, menu caption, source table, item order, form (used for both
        // query and edit), permission code and icon path.
        var entradas = new[] {
            ("BasculasCatalogo", "Básculas etiquetadoras", "Basculas", 200, "FrmBasculas", "FUNC_BASCULA_CATALOGO", "dx:svgimages/icon builder/shopping_barcode.svg"),
            ("BasculasModelos", "Modelos de básculas", "BasculaModelos", 210, "FrmBasculaModelos", "FUNC_BASCULA_CATALOGO", "dx:svgimages/icon builder/shopping_barcode.svg"),
            ("BasculasPlu", "Números de PLU en básculas", "BasculaPlu", 220, "FrmBasculaPlu", "FUNC_BASCULA_PLU", "dx:svgimages/icon builder/shopping_box.svg")
        };
        foreach (var e in entradas) {
            // Values are interpolated as N'…' literals, so an entry containing a single quote
            // would need it doubled. The insert is keyed on nombre_vista only, so an existing row
            // with that view name is left unchanged. orden_modulo 145 and module Catálogos place
            // all three items together.
            Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista=N'{e.Item1}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Catálogos',N'{e.Item2}',N'{e.Item1}',N'{e.Item3}',N'EDICION',1,145,{e.Item4},N'{e.Item5}',N'{e.Item5}');");
        }
        // This runs after all the inserts, so it also covers rows that existed before. It fills
        // permiso and icono only where they are NULL or empty, keeping any value already set. The
        // COL_LENGTH guard skips the update when the column is absent.
        foreach (var e in entradas) {
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET permiso = N'{e.Item6}'
     WHERE nombre_vista = N'{e.Item1}' AND ISNULL(permiso, N'') = N'';");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas SET icono = N'{e.Item7}'
     WHERE nombre_vista = N'{e.Item1}' AND ISNULL(icono, N'') = N'';");
        }
    }

    /// <summary>v4.0.2: ofertas con descuento por MONTO y artículos sueltos, no solo por categorías.</summary>
    internal static void V402_OfertaMontoDirecto(SqlConnection c, SqlTransaction tx) {
        // A newly created Ofertas table already has TipoDescuento and MontoDescuento. The two
        // ALTERs below only apply to a table that existed without them.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ofertas','U') IS NULL
    CREATE TABLE dbo.Ofertas (
        IdOferta            INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_Ofertas PRIMARY KEY,
        Nombre              NVARCHAR(200) NOT NULL,
        PorcentajeDescuento DECIMAL(5,2)  NOT NULL DEFAULT 0,
        TipoDescuento       CHAR(1)       NOT NULL DEFAULT 'P',
        MontoDescuento      DECIMAL(18,4) NOT NULL DEFAULT 0,
        TipoVigencia        CHAR(1)       NOT NULL DEFAULT 'F',
        FechaInicio         DATE          NULL,
        FechaFin            DATE          NULL,
        CantidadLimite      INT           NULL,
        CantidadVendida     INT           NOT NULL DEFAULT 0,
        Activo              BIT           NOT NULL DEFAULT 1,
        FechaCreacion       DATETIME      NOT NULL DEFAULT GETDATE()
    );");
        // The unique pair keeps each article to one row per offer; inserting the same pair again
        // fails.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.OfertasDetalle','U') IS NULL
    CREATE TABLE dbo.OfertasDetalle (
        IdDetalle  INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OfertasDetalle PRIMARY KEY,
        IdOferta   INT NOT NULL,
        IdArticulo INT NOT NULL,
        CONSTRAINT UQ_OfertasDetalle UNIQUE (IdOferta, IdArticulo)
    );");
        // The same rule applies to price levels: each level appears at most once per offer.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.OfertasNivel','U') IS NULL
    CREATE TABLE dbo.OfertasNivel (
        IdOfertaNivel INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OfertasNivel PRIMARY KEY,
        IdOferta      INT NOT NULL,
        NivelPrecio   INT NOT NULL,
        CONSTRAINT UQ_OfertasNivel UNIQUE (IdOferta, NivelPrecio)
    );");
        // Adding a NOT NULL column to a table with rows needs the default. Existing offers become
        // percentage offers ('P') with an amount of 0.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL AND COL_LENGTH('dbo.Ofertas','TipoDescuento') IS NULL
    ALTER TABLE dbo.Ofertas ADD TipoDescuento CHAR(1) NOT NULL
        CONSTRAINT DF_Ofertas_TipoDescuento DEFAULT('P');");
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL AND COL_LENGTH('dbo.Ofertas','MontoDescuento') IS NULL
    ALTER TABLE dbo.Ofertas ADD MontoDescuento DECIMAL(18,4) NOT NULL
        CONSTRAINT DF_Ofertas_MontoDescuento DEFAULT(0);");

        // Reporte de promociones: ahora también dice si el descuento es por monto.
        if (EscalarBool(c, tx, "SELECT CASE WHEN OBJECT_ID('dbo.Ofertas','U') IS NULL THEN 0 ELSE 1 END")
            && EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.Ofertas','TipoDescuento') IS NULL THEN 0 ELSE 1 END")) {
            // EXEC wraps the statement because CREATE OR ALTER VIEW must be alone in its batch,
            // which is why the inner quotes are doubled. Both checks above make sure the view's
            // columns exist before it compiles. An offer with a NULL FechaInicio or FechaFin fails
            // BETWEEN and never appears. Percentage offers show Descuento with Monto NULL; amount
            // offers show the reverse.
            Exec(c, tx, @"
EXEC('CREATE OR ALTER VIEW dbo.vw_reporte_promociones_vigentes AS
SELECT p.Nombre AS Promocion,
       p.FechaInicio AS FechaInicio,
       p.FechaFin    AS FechaFin,
       CASE WHEN p.TipoDescuento = ''M'' THEN ''Monto'' ELSE ''Porcentaje'' END AS Tipo,
       CASE WHEN p.TipoDescuento = ''M'' THEN NULL ELSE ISNULL(p.PorcentajeDescuento, 0) END AS Descuento,
       CASE WHEN p.TipoDescuento = ''M'' THEN ISNULL(p.MontoDescuento, 0) ELSE NULL END AS Monto
FROM dbo.Ofertas p
WHERE GETDATE() BETWEEN p.FechaInicio AND p.FechaFin AND ISNULL(p.Activo, 1) = 1');");
        }
    }

    /// <summary>v4.0.3: borra de las tablas de alcance las filas cuya oferta ya no existe en la tabla Ofertas.</summary>
    internal static void V403_LimpiarHuerfanosOfertas(SqlConnection c, SqlTransaction tx) {

        // Without Ofertas the NOT EXISTS subquery could not compile, so the cleanup stops here.
        if (!TablaExisteMig(c, tx, "Ofertas")) {
            return;
        }
        // Table names are fixed literals, bracket-quoted and concatenated into the DELETE. For
        // example, if offers 1 and 2 exist and OfertasNivel holds rows for 1 and 3, the row for 3
        // is deleted. A missing table is simply skipped.
        foreach (string tablaHist in new[] { "OfertasAlcance", "OfertasNivel" }) {
            if (TablaExisteMig(c, tx, tablaHist)) {
                Exec(c, tx, @"
DELETE h
FROM   dbo.[" + tablaHist + @"] h
WHERE  NOT EXISTS (SELECT 1 FROM dbo.Ofertas o WHERE o.IdOferta = h.IdOferta);");
            }
        }
    }

    /// <summary>v4.0.4: descuento por volumen en el detalle de venta, nivel de precio destino en las ofertas
    /// y la vista de promociones vigentes con el tipo 'N' (nivel de precio).</summary>
    internal static void V404_OfertaNivelPrecio(SqlConnection c, SqlTransaction tx) {

        // This column is added before the Ofertas check, so sales details get it even when there
        // is no offers table. It is nullable with no default, so existing rows hold NULL.
        if (TablaExisteMig(c, tx, "DetalleVentas")) {
            Exec(c, tx, @"
IF COL_LENGTH('dbo.DetalleVentas','DescuentoVolumen') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD DescuentoVolumen DECIMAL(18,4) NULL;");
        }
        if (!TablaExisteMig(c, tx, "Ofertas")) {
            return;
        }
        // NULL means the offer names no target price level.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ofertas','NivelPrecioDestino') IS NULL
    ALTER TABLE dbo.Ofertas ADD NivelPrecioDestino INT NULL;");
        // Existing offers get 1 from the default, which NOT NULL requires on a populated table.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ofertas','RespetaPrecioMejor') IS NULL
    ALTER TABLE dbo.Ofertas ADD RespetaPrecioMejor BIT NOT NULL
        CONSTRAINT DF_Ofertas_RespetaPrecioMejor DEFAULT(1);");
        // Only NivelPrecioDestino is tested here. The view also reads TipoDescuento, TipoVigencia,
        // CantidadLimite and CantidadVendida, and this check does not test them. The new view
        // replaces the V402 definition. A 'N' offer puts the level number in Monto, so level 3
        // shows 3.0000 with Descuento NULL. 'F' offers compare dates only, so the whole end day
        // counts. 'C' offers show while sold is below the limit: 49 of 50 shows, 50 of 50 does
        // not. Any other TipoVigencia is never listed.
        if (EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.Ofertas','NivelPrecioDestino') IS NULL THEN 0 ELSE 1 END")) {
            Exec(c, tx, @"
EXEC('CREATE OR ALTER VIEW dbo.vw_reporte_promociones_vigentes AS
SELECT p.Nombre AS Promocion,
       p.FechaInicio AS FechaInicio,
       p.FechaFin    AS FechaFin,
       CASE p.TipoDescuento WHEN ''M'' THEN ''Monto'' WHEN ''N'' THEN ''Nivel de precio'' ELSE ''Porcentaje'' END AS Tipo,
       CASE WHEN p.TipoDescuento IN (''M'',''N'') THEN NULL ELSE ISNULL(p.PorcentajeDescuento, 0) END AS Descuento,
       CASE p.TipoDescuento WHEN ''M'' THEN ISNULL(p.MontoDescuento, 0)
                            WHEN ''N'' THEN CAST(ISNULL(p.NivelPrecioDestino, 0) AS DECIMAL(18,4))
                            ELSE NULL END AS Monto
FROM dbo.Ofertas p
WHERE ISNULL(p.Activo, 1) = 1
  AND ( (p.TipoVigencia = ''F'' AND CAST(GETDATE() AS DATE) BETWEEN p.FechaInicio AND p.FechaFin)
     OR (p.TipoVigencia = ''C'' AND p.CantidadLimite IS NOT NULL AND ISNULL(p.CantidadVendida,0) < p.CantidadLimite) )');");
        }
    }
}
}
