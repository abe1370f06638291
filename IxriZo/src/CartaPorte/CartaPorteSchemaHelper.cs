/*
 * Defines the data shapes of a Carta Porte (header, locations, goods, vehicle with trailers,
 * transport figures, a full aggregate and an operation result) and a static helper that creates
 * the matching SQL Server tables, SAT catalog tables and their seed rows. Either AsegurarEsquema
 * overload stores a connection, and optionally a transaction, in static fields, runs CrearTablas,
 * CrearCatalogosSat and SembrarCatalogos in that order, then clears the fields. Every statement
 * goes through Exec, which reads those fields, so the three steps work only while an
 * AsegurarEsquema call has them set, and calls must not overlap. Each statement checks OBJECT_ID,
 * COL_LENGTH, sys.indexes or NOT EXISTS first, so a repeated run adds only what is missing.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace IxriZo.CartaPorte;

// ─────────────────────────────────────────────────────────────
//  MODELOS — CatalogoCartaPorte
// ─────────────────────────────────────────────────────────────

public sealed class CartaPorteHeader
{
    public int IdCartaPorte { get; set; }
    public int? IdFactura { get; set; }
    public string Folio { get; set; } = "";
    /// <summary>Folio legado de la factura referenciada en XML (TrasladoOri.FolFiscalRef).</summary>
    public string? FolioFactura { get; set; } = null;
    public string Version { get; set; } = "3.1";
    public string? IdCCP { get; set; }
    public bool TranspInternac { get; set; } = false;
    public string? EntradaSalidaMerc { get; set; }
    public string ViaTransporte { get; set; } = "01";
    public decimal? TotalDistRec { get; set; }
    public string? RegimenAduanero { get; set; }
    public int? IdEmisor { get; set; }
    public string Estatus { get; set; } = "Borrador";
    public string? UUID { get; set; }
    /// <summary>
    /// The initializer runs on every construction, so each new header is stamped with the current
    /// value from HorarioSistema.Ahora(), while the table's GETDATE() default applies only to
    /// inserts that leave the column out.
    /// </summary>
    public DateTime FechaCreacion { get; set; } = IxriZo.Configuracion.HorarioSistema.Ahora();
    public DateTime? FechaTimbrado { get; set; }
    public string? XmlTimbre { get; set; }
    public string? Observaciones { get; set; }
}

public sealed class CartaPorteUbicacion
{
    public int IdUbicacion { get; set; }
    public int IdCartaPorte { get; set; }
    public string TipoUbicacion { get; set; } = "Origen";
    /// <summary>
    /// Holds the SAT location identifier, separate from the IdUbicacion key above; C# tells them
    /// apart by case, and the table keeps this value in the IdUbicacionSat column.
    /// </summary>
    public string? IDUbicacion { get; set; }
    public string? RFC { get; set; }
    public string? NombreRemitenteDestinatario { get; set; }
    public string? NumRegIdTrib { get; set; }
    public string? ResidenciaFiscal { get; set; }
    public DateTime? FechaHoraSalidaLlegada { get; set; }
    public decimal? DistanciaRecorrida { get; set; }
    /// <summary>
    /// Defaults to an empty string here, while the table default is 'JAL'; that default fills the
    /// column only when an insert omits it, not when an insert sends this empty value.
    /// </summary>
    public string Estado { get; set; } = "";
    public string Pais { get; set; } = "MEX";
    public string CodigoPostal { get; set; } = "";
    public string? Calle { get; set; }
    public string? NumeroExterior { get; set; }
    public string? NumeroInterior { get; set; }
    public string? Colonia { get; set; }
    public string? Localidad { get; set; }
    public string? Referencia { get; set; }
    public string? Municipio { get; set; }
}

public sealed class CartaPorteMercancia
{
    public int IdMercancia { get; set; }
    public int IdCartaPorte { get; set; }
    public string BienesTransp { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public decimal Cantidad { get; set; }
    public string ClaveUnidad { get; set; } = "KGM";
    public string? Unidad { get; set; }
    public string? Dimensiones { get; set; }
    public bool MaterialPeligroso { get; set; } = false;
    public string? CveMaterialPeligroso { get; set; }
    public string? Embalaje { get; set; }
    public string? DescEmbalaje { get; set; }
    /// <summary>
    /// This per-line weight is the only input to CartaPorteFull.PesoBrutoTotal.
    /// </summary>
    public decimal PesoEnKg { get; set; }
    public decimal? ValorMercancia { get; set; }
    public string Moneda { get; set; } = "MXN";
    public string? FraccionArancelaria { get; set; }
    public string? UUIDComercioExt { get; set; }
    /// <summary>
    /// Starts at 1 on every instance, so distinct ordering values exist only if the code that
    /// builds the lines assigns them.
    /// </summary>
    public int Sequencia { get; set; } = 1;
}

public sealed class CartaPorteAutotransporte
{
    public int IdAutotransporte { get; set; }
    public int IdCartaPorte { get; set; }
    public string PermSCT { get; set; } = "";
    public string NumPermisoSCT { get; set; } = "";
    public string? NombreAseg { get; set; }
    public string? NumPolizaSegur { get; set; }
    public string? AseguraMedAmbiente { get; set; }
    public string? PolizaMedAmbiente { get; set; }
    public string? AseguraCarga { get; set; }
    public string? PolizaCarga { get; set; }
    public decimal? PrimaSeguro { get; set; }
    public string ConfigVehicular { get; set; } = "";
    public string PlacaVM { get; set; } = "";
    public string? AnioModeloVM { get; set; }
    /// <summary>Peso bruto vehicular (kg).</summary>
    public decimal? PesoBrutoVehicular { get; set; }
    /// <summary>Lista de remolques.</summary>
    public List<CartaPorteRemolque> Remolques { get; set; } = new();
}

public sealed class CartaPorteRemolque
{
    public int IdRemolque { get; set; }
    /// <summary>
    /// Trailers link to the vehicle row through IdAutotransporte, not to the Carta Porte directly,
    /// so loading them needs the IdAutotransporte of the vehicle first.
    /// </summary>
    public int IdAutotransporte { get; set; }
    public string SubTipoRem { get; set; } = "";
    public string Placa { get; set; } = "";
}

public sealed class CartaPorteFigura
{
    public int IdFigura { get; set; }
    public int IdCartaPorte { get; set; }
    /// <summary>
    /// The default '01' is the first key seeded into sat_FiguraTransporte by SembrarCatalogos.
    /// </summary>
    public string TipoFigura { get; set; } = "01";
    public string? RFCFigura { get; set; }
    public string? NumLicencia { get; set; }
    public string NombreFigura { get; set; } = "";
    public string? NumRegIdTribFigura { get; set; }
    public string? ResidenciaFiscalFigura { get; set; }
    public int Sequencia { get; set; } = 1;
    public string? PartesTransporte { get; set; }
}

/// <summary>Resultado completo de una Carta Porte cargada.</summary>
public sealed class CartaPorteFull
{
    public CartaPorteHeader Header { get; set; } = new();
    public List<CartaPorteUbicacion> Ubicaciones { get; set; } = new();
    public List<CartaPorteMercancia> Mercancias { get; set; } = new();
    public List<CartaPorteFigura> Figuras { get; set; } = new();
    /// <summary>
    /// Nullable, unlike the lists, because a Carta Porte can be loaded without a vehicle row.
    /// </summary>
    public CartaPorteAutotransporte? Autotransporte { get; set; }

    /// <summary>
    /// Recomputed on each read by summing PesoEnKg over Mercancias; an empty list gives 0, and
    /// lines of 12.5 and 7.25 kg give 19.75. The vehicle's PesoBrutoVehicular is not added.
    /// </summary>
    public decimal PesoBrutoTotal
    {
        get
        {
            decimal total = 0;
            foreach (var m in Mercancias)
                total += m.PesoEnKg;
            return total;
        }
    }

    /// <summary>
    /// Counts goods lines, not units: two lines with Cantidad 10 each give 2.
    /// </summary>
    public int NumTotalMercancias => Mercancias.Count;
}

/// <summary>Resultado de operación.</summary>
public sealed class CartaPorteResultado
{
    public bool Exitoso { get; set; }
    public int IdCartaPorte { get; set; }
    public string? UUID { get; set; }
    public string Folio { get; set; } = "";
    public string Mensaje { get; set; } = "";
}

public static class CartaPorteSchemaHelper
{
    /// <summary>
    /// Shared by every method below; Exec takes its connection from here, so it must be set before
    /// any step runs and is reset in each overload's finally block.
    /// </summary>
    static SqlConnection? _cnn;
    /// <summary>
    /// Stays null in the overload that opens its own connection, so Exec then builds commands
    /// without a transaction.
    /// </summary>
    static SqlTransaction? _tx;

    /// <summary>Crea/actualiza los objetos del módulo usando una conexión dedicada.</summary>
    public static void AsegurarEsquema()
    {
        // The using declaration disposes the connection when the method returns, after the finally
        // block has already cleared _cnn.
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        _cnn = cnn;
        try
        {
            // SembrarCatalogos must run after CrearCatalogosSat, because its INSERTs target the
            // tables that step creates.
            CrearTablas();
            CrearCatalogosSat();
            SembrarCatalogos();
        }
        finally { _cnn = null; }
    }

    /// <summary>Variante que reutiliza conexión/transacción existentes.</summary>
    public static void AsegurarEsquema(SqlConnection cnn, SqlTransaction? tx)
    {
        // The caller owns the connection and transaction; they are not disposed here, and
        // committing or rolling back is left to the caller.
        _cnn = cnn;
        _tx = tx;
        // If any step throws, the finally block still clears both fields, and statements already
        // run stay applied unless the caller rolls back the transaction.
        try
        {
            CrearTablas();
            CrearCatalogosSat();
            SembrarCatalogos();
        }
        finally { _cnn = null; _tx = null; }
    }

    // ── Tablas del módulo Carta Porte ─────────────────────────
    static void CrearTablas()
    {
        // Creates the header table only when OBJECT_ID finds no user table of that name; an
        // existing table is never altered here except by the migrations that follow.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorte','U') IS NULL
BEGIN
    CREATE TABLE dbo.CartaPorte (
        IdCartaPorte      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdFactura         INT           NULL,
        Folio             NVARCHAR(30)  NOT NULL,
        Version           NVARCHAR(5)   NOT NULL DEFAULT '3.1',
        TranspInternac    BIT           NOT NULL DEFAULT 0,
        EntradaSalidaMerc NVARCHAR(10)  NULL,
        ViaTransporte     NVARCHAR(2)   NOT NULL DEFAULT '01',
        TotalDistRec      DECIMAL(18,3) NULL,
        RegimenAduanero   NVARCHAR(10)  NULL,
        IdEmisor          INT           NULL,
        Estatus           NVARCHAR(20)  NOT NULL DEFAULT 'Borrador',
        UUID              NVARCHAR(36)  NULL,
        FechaCreacion     DATETIME      NOT NULL DEFAULT GETDATE(),
        FechaTimbrado     DATETIME      NULL,
        XmlTimbre         NVARCHAR(MAX) NULL,
        Observaciones     NVARCHAR(500) NULL
    )
END");

        // CodigoPostal is NOT NULL with an empty-string default, so a row inserted without a
        // postal code stores '' rather than NULL.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorteUbicacion','U') IS NULL
BEGIN
    CREATE TABLE dbo.CartaPorteUbicacion (
        IdUbicacion       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCartaPorte      INT           NOT NULL,
        TipoUbicacion     NVARCHAR(10)  NOT NULL,
        IdUbicacionSat    NVARCHAR(10)  NULL,   -- SAT 'IDUbicacion'. Renombrado: 'IDUbicacion' colisiona
                                                -- con la PK 'IdUbicacion' bajo collation CI (error 2705,
                                                -- lo tragaba Exec) → la tabla nunca se creaba. Ver V299.
        RFC               NVARCHAR(13)  NULL,
        NombreRemitenteDestinatario NVARCHAR(200) NULL,
        NumRegIdTrib      NVARCHAR(40)  NULL,
        ResidenciaFiscal  NVARCHAR(3)   NULL,
        FechaHoraSalidaLlegada DATETIME NULL,
        DistanciaRecorrida DECIMAL(10,3) NULL,
        Calle             NVARCHAR(200) NULL,
        NumeroExterior    NVARCHAR(50)  NULL,
        NumeroInterior    NVARCHAR(50)  NULL,
        Colonia           NVARCHAR(10)  NULL,
        Localidad         NVARCHAR(5)   NULL,
        Referencia        NVARCHAR(200) NULL,
        Municipio         NVARCHAR(5)   NULL,
        Estado            NVARCHAR(5)   NOT NULL DEFAULT 'JAL',
        Pais              NVARCHAR(3)   NOT NULL DEFAULT 'MEX',
        CodigoPostal      NVARCHAR(5)   NOT NULL DEFAULT ''
    )
END");

        // Cantidad and PesoEnKg are DECIMAL(14,3), so values keep at most three decimals; 1.2345
        // kg is rounded to 1.235 on insert.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorteMercancia','U') IS NULL
BEGIN
    CREATE TABLE dbo.CartaPorteMercancia (
        IdMercancia       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCartaPorte      INT           NOT NULL,
        BienesTransp      NVARCHAR(10)  NOT NULL,
        Descripcion       NVARCHAR(300) NOT NULL,
        Cantidad          DECIMAL(14,3) NOT NULL,
        ClaveUnidad       NVARCHAR(5)   NOT NULL,
        Unidad            NVARCHAR(60)  NULL,
        Dimensiones       NVARCHAR(100) NULL,
        MaterialPeligroso BIT           NOT NULL DEFAULT 0,
        CveMaterialPeligroso NVARCHAR(10) NULL,
        Embalaje          NVARCHAR(10)  NULL,
        DescEmbalaje      NVARCHAR(100) NULL,
        PesoEnKg          DECIMAL(14,3) NOT NULL,
        ValorMercancia    DECIMAL(18,4) NULL,
        Moneda            NVARCHAR(3)   NULL DEFAULT 'MXN',
        FraccionArancelaria NVARCHAR(10) NULL,
        UUIDComercioExt   NVARCHAR(36)  NULL,
        Sequencia         INT           NOT NULL DEFAULT 1
    )
END");

        // PesoBrutoVehicular is in the CREATE here and also added by the migration below, so
        // databases created before that column existed end with the same shape as new ones.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorteAutotransporte','U') IS NULL
BEGIN
    CREATE TABLE dbo.CartaPorteAutotransporte (
        IdAutotransporte  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCartaPorte      INT           NOT NULL,
        PermSCT           NVARCHAR(10)  NOT NULL,
        NumPermisoSCT     NVARCHAR(50)  NOT NULL,
        NombreAseg        NVARCHAR(100) NULL,
        NumPolizaSegur    NVARCHAR(50)  NULL,
        AseguraMedAmbiente NVARCHAR(100) NULL,
        PolizaMedAmbiente NVARCHAR(50)  NULL,
        AseguraCarga      NVARCHAR(100) NULL,
        PolizaCarga       NVARCHAR(50)  NULL,
        PrimaSeguro       DECIMAL(14,4) NULL,
        ConfigVehicular   NVARCHAR(10)  NOT NULL,
        PlacaVM           NVARCHAR(10)  NOT NULL,
        AnioModeloVM      NVARCHAR(4)   NULL,
        PesoBrutoVehicular DECIMAL(18,2) NULL
    )
END");

        // Migración: tiendas independientes — enlaza la CP con su sucursal.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorte','U') IS NOT NULL
   AND COL_LENGTH('dbo.CartaPorte','IdTienda') IS NULL
    ALTER TABLE dbo.CartaPorte ADD IdTienda INT NULL");

        // Migración: CartaPorteAutotransporte sin PesoBrutoVehicular → tablas previas no lo tenían.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorteAutotransporte','U') IS NOT NULL
   AND COL_LENGTH('dbo.CartaPorteAutotransporte','PesoBrutoVehicular') IS NULL
    ALTER TABLE dbo.CartaPorteAutotransporte ADD PesoBrutoVehicular DECIMAL(18,2) NULL");

        // No foreign key is declared here or in the other tables, so links between rows rest only
        // on the Id values the application writes.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorteRemolque','U') IS NULL
BEGIN
    CREATE TABLE dbo.CartaPorteRemolque (
        IdRemolque        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdAutotransporte  INT           NOT NULL,
        SubTipoRem        NVARCHAR(10)  NOT NULL,
        Placa             NVARCHAR(10)  NOT NULL
    )
END");

        // TipoFigura holds catalog keys such as the '01' default of CartaPorteFigura; nothing in
        // the table ties it to sat_FiguraTransporte.
        Exec(@"
IF OBJECT_ID('dbo.CartaPorteFiguraTransporte','U') IS NULL
BEGIN
    CREATE TABLE dbo.CartaPorteFiguraTransporte (
        IdFigura          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdCartaPorte      INT           NOT NULL,
        TipoFigura        NVARCHAR(10)  NOT NULL,
        RFCFigura         NVARCHAR(13)  NULL,
        NumLicencia       NVARCHAR(20)  NULL,
        NombreFigura      NVARCHAR(200) NOT NULL,
        NumRegIdTribFigura NVARCHAR(40) NULL,
        ResidenciaFiscalFigura NVARCHAR(3) NULL,
        Sequencia         INT           NOT NULL DEFAULT 1,
        PartesTransporte  NVARCHAR(200) NULL
    )
END");

        // The guard matches the index name anywhere in sys.indexes, not just on this table, so any
        // index with the same name elsewhere makes this CREATE skip.
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_CartaPorteUbicacion_IdCP')
    CREATE INDEX IX_CartaPorteUbicacion_IdCP ON dbo.CartaPorteUbicacion(IdCartaPorte)");
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_CartaPorteMercancia_IdCP')
    CREATE INDEX IX_CartaPorteMercancia_IdCP ON dbo.CartaPorteMercancia(IdCartaPorte)");
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_CartaPorteFigura_IdCP')
    CREATE INDEX IX_CartaPorteFigura_IdCP ON dbo.CartaPorteFiguraTransporte(IdCartaPorte)");
    }

    // ── Catálogos básicos del SAT (usados por la CP) ──────────
    static void CrearCatalogosSat()
    {
        // Each catalog table is a single CREATE after its IF, so no BEGIN/END block is needed.
        Exec(@"
IF OBJECT_ID('dbo.sat_ClaveProdServCP','U') IS NULL
CREATE TABLE dbo.sat_ClaveProdServCP (
    IdClave     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave       NVARCHAR(10)  NOT NULL,
    Descripcion NVARCHAR(300) NOT NULL,
    PesoKg      DECIMAL(14,3) NULL,
    Material    BIT           NOT NULL DEFAULT 0,
    Activo      BIT           NOT NULL DEFAULT 1
)");

        // NumEjesMinimo is the only extra column; SembrarCatalogos fills it for every seeded
        // configuration.
        Exec(@"
IF OBJECT_ID('dbo.sat_ConfigAutotransporte','U') IS NULL
CREATE TABLE dbo.sat_ConfigAutotransporte (
    IdConfig      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave         NVARCHAR(10)  NOT NULL,
    Descripcion   NVARCHAR(200) NOT NULL,
    NumEjesMinimo INT           NULL,
    Activo        BIT           NOT NULL DEFAULT 1
)");

        Exec(@"
IF OBJECT_ID('dbo.sat_TipoPermiso','U') IS NULL
CREATE TABLE dbo.sat_TipoPermiso (
    IdPermiso   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave       NVARCHAR(10)  NOT NULL,
    Descripcion NVARCHAR(200) NOT NULL,
    Activo      BIT           NOT NULL DEFAULT 1
)");

        Exec(@"
IF OBJECT_ID('dbo.sat_SubTipoRem','U') IS NULL
CREATE TABLE dbo.sat_SubTipoRem (
    IdSubTipo   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave       NVARCHAR(10)  NOT NULL,
    Descripcion NVARCHAR(200) NOT NULL,
    Activo      BIT           NOT NULL DEFAULT 1
)");

        Exec(@"
IF OBJECT_ID('dbo.sat_FiguraTransporte','U') IS NULL
CREATE TABLE dbo.sat_FiguraTransporte (
    IdFigura    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Clave       NVARCHAR(10)  NOT NULL,
    Descripcion NVARCHAR(100) NOT NULL,
    Activo      BIT           NOT NULL DEFAULT 1
)");
    }

    // ── Datos iniciales ───────────────────────────────────────
    static void SembrarCatalogos()
    {
        // The NOT EXISTS guard covers the whole table: if it holds any row, nothing is inserted,
        // so new entries added to this list never reach databases that were already seeded.
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM dbo.sat_ConfigAutotransporte)
INSERT INTO dbo.sat_ConfigAutotransporte (Clave, Descripcion, NumEjesMinimo) VALUES
    ('C2',       'Camión Unitario (2 llantas en el eje delantero y 4 en el eje trasero)', 2),
    ('C3',       'Camión Unitario (2 llantas en el eje delantero y 6 en los ejes traseros)', 3),
    ('C2R2',     'Camión-Remolque (6 llantas en el camión y 8 llantas en remolque)', 4),
    ('C3R2',     'Camión-Remolque (8 llantas en el camión y 8 llantas en remolque)', 5),
    ('T3S2',     'Tractocamión Articulado (6 llantas en el tractocamión, 8 llantas en el semirremolque)', 5),
    ('T3S3',     'Tractocamión Articulado (6 llantas en el tractocamión, 12 llantas en el semirremolque)', 6),
    ('VL',       'Vehículo ligero de carga (4 llantas)', 2)");

        // Seeded only into an empty sat_TipoPermiso, like every catalog below.
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM dbo.sat_TipoPermiso)
INSERT INTO dbo.sat_TipoPermiso (Clave, Descripcion) VALUES
    ('TPAF01', 'Autotransporte Federal de carga general'),
    ('TPAF02', 'Transporte privado de carga'),
    ('TPAF03', 'Autotransporte Federal de Carga Especializada de materiales y residuos peligrosos'),
    ('TPAF04', 'Transporte de automóviles sin rodar en vehículo tipo góndola'),
    ('TPAF05', 'Transporte de carga de gran peso y/o volumen de hasta 90 toneladas'),
    ('TPXX00', 'Permiso no contemplado en el catálogo')");

        // Seeds trailer subtype keys used by CartaPorteRemolque.SubTipoRem; the same whole-table
        // guard applies.
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM dbo.sat_SubTipoRem)
INSERT INTO dbo.sat_SubTipoRem (Clave, Descripcion) VALUES
    ('CTR001', 'Caballete'),
    ('CTR002', 'Caja'),
    ('CTR003', 'Caja Abierta'),
    ('CTR004', 'Caja Cerrada'),
    ('CTR005', 'Caja De Recolección Con Cargador Frontal'),
    ('CTR006', 'Caja Refrigerada'),
    ('CTR007', 'Caja Seca'),
    ('CTR031', 'Semirremolque'),
    ('CTR032', 'Tanque')");

        // Seeds the four figure keys; the CartaPorteFigura default '01' is the first of them.
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM dbo.sat_FiguraTransporte)
INSERT INTO dbo.sat_FiguraTransporte (Clave, Descripcion) VALUES
    ('01', 'Operador'),
    ('02', 'Propietario'),
    ('03', 'Arrendador'),
    ('04', 'Notificado')");

        // Only Clave, Descripcion and Material are given, so PesoKg stays NULL and Activo takes
        // its default of 1 in every seeded row.
        Exec(@"
IF NOT EXISTS (SELECT 1 FROM dbo.sat_ClaveProdServCP)
INSERT INTO dbo.sat_ClaveProdServCP (Clave, Descripcion, Material) VALUES
    ('01010101', 'No existe en el catálogo', 0),
    ('24112700', 'Cajas o bolsas de plástico', 0),
    ('24112900', 'Productos empacados', 0),
    ('50000000', 'Alimentos, bebidas y tabaco', 0),
    ('43000000', 'Difusión de Tecnología de la Información', 0),
    ('31000000', 'Componentes y suministros de manufactura', 0),
    ('14000000', 'Materiales y productos de papel', 0),
    ('10000000', 'Material vivo vegetal y animal', 0)");
    }

    // ── Helper de ejecución ───────────────────────────────────
    static void Exec(string sql)
    {
        // Runs one statement on the shared connection; it does not open or close the connection
        // itself.
        try
        {
            // When a transaction is active the command must enlist it, because ADO.NET refuses to
            // run a command without the transaction on a connection that has one pending; with no
            // transaction each statement commits on its own.
            using var cmd = _tx != null
                ? new SqlCommand(sql, _cnn, _tx)
                : new SqlCommand(sql, _cnn);
            // Sixty seconds per statement, which covers table creation on a slow server; a timeout
            // surfaces as a SqlException and is rethrown below.
            cmd.CommandTimeout = 60;
            // If _cnn is null, because Exec was reached outside AsegurarEsquema, this throws
            // InvalidOperationException, which the general catch logs and rethrows.
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
            // No tragar en silencio: una CREATE que falla deja la tabla inexistente y el
            // módulo muere con errores engañosos ("no existe") mucho después.
            if (ex.Number != 2714)   // 2714 = objeto ya existe → inocuo bajo idempotencia
            {
                // Debug.WriteLine is compiled only into DEBUG builds, so in release builds the
                // rethrow is the only signal.
                System.Diagnostics.Debug.WriteLine($"[CartaPorteSchemaHelper] error SQL #{ex.Number}: {ex.Message}");
                // The bare throw keeps the original stack trace, and the remaining statements of
                // the current step and later steps do not run.
                throw;
            }
        }
        catch (Exception ex)
        {
            // Errors that are not SqlException are written to debug output and rethrown as well,
            // so callers learn that a step failed.
            System.Diagnostics.Debug.WriteLine($"[CartaPorteSchemaHelper] error: {ex.Message}");
            throw;
        }
    }
}
