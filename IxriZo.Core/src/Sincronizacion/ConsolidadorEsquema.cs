/*
 * Defines the store consolidator's table names, its two store states and the SQL Server batches
 * that create those tables when they are missing. Each batch first checks OBJECT_ID, so running it
 * again skips a table that already exists. Lotes gives the run order: SyncConsolidadorCorridas
 * must exist before SyncConsolidadorTiendas because of its foreign key, and the index batch comes
 * last. The date defaults call dbo.fn_HoraLocal, so that function must already exist in the
 * database when these batches run.
 */
using System.Collections.Generic;

namespace IxriZo.Core.Sincronizacion
{
    /// <summary>
    /// Tablas del consolidador de tiendas y los scripts que las crean si faltan.
    /// </summary>
    public static class ConsolidadorEsquema
    {
        /// <summary>
        /// One row per store, keyed by IdTienda, with a Registrada/Activa state. The SQL below
        /// spells this name out itself rather than using the constant, so a rename has to change
        /// both.
        /// </summary>
        public const string TablaTiendas = "SyncTiendasRemotas";
        /// <summary>
        /// One row per consolidator run, numbered by the IDENTITY column IdCorrida starting at 1.
        /// </summary>
        public const string TablaCorridas = "SyncConsolidadorCorridas";
        /// <summary>
        /// One row per store step within a run; IdCorrida must name an existing run. The later
        /// index on (IdTienda, IdRenglon DESC) lists a store's newest rows first.
        /// </summary>
        public const string TablaRenglones = "SyncConsolidadorTiendas";

        /// <summary>
        /// Must match both the column default N'Registrada' and the CHECK constraint on Estado.
        /// Changing only this constant would make writes of the new value fail that check.
        /// </summary>
        public const string EstadoRegistrada = "Registrada";
        /// <summary>
        /// The only other value the Estado CHECK constraint accepts.
        /// </summary>
        public const string EstadoActiva = "Activa";

        // 1. SyncTiendasRemotas
        public const string SqlTiendas = @"
IF OBJECT_ID(N'dbo.SyncTiendasRemotas', N'U') IS NULL
CREATE TABLE dbo.SyncTiendasRemotas (
    IdTienda         INT            NOT NULL CONSTRAINT PK_SyncTiendasRemotas PRIMARY KEY,
    CadenaCifrada    NVARCHAR(MAX)  NOT NULL,
    Estado           NVARCHAR(20)   NOT NULL CONSTRAINT DF_SyncTiendasRemotas_Estado DEFAULT (N'Registrada'),
    MarcaVigia       BIGINT         NULL,
    VigiaEnCero      BIT            NULL,
    VigiaFecha       DATETIME       NULL,
    CandadoEncendido BIT            NOT NULL CONSTRAINT DF_SyncTiendasRemotas_Candado DEFAULT (0),
    UltimaRondaOk    DATETIME       NULL,
    UltimoError      NVARCHAR(2000) NULL,
    FechaAlta        DATETIME       NOT NULL CONSTRAINT DF_SyncTiendasRemotas_FechaAlta DEFAULT (dbo.fn_HoraLocal()),
    FechaActivacion  DATETIME       NULL,
    EquipoAlta       NVARCHAR(128)  NULL,
    CONSTRAINT CK_SyncTiendasRemotas_Estado CHECK (Estado IN (N'Registrada', N'Activa'))
);";

        // 2. SyncConsolidadorCorridas
        public const string SqlCorridas = @"
IF OBJECT_ID(N'dbo.SyncConsolidadorCorridas', N'U') IS NULL
CREATE TABLE dbo.SyncConsolidadorCorridas (
    IdCorrida  INT            IDENTITY(1,1) NOT NULL CONSTRAINT PK_SyncConsolidadorCorridas PRIMARY KEY,
    Modo       NVARCHAR(20)   NOT NULL,
    Tiendas    NVARCHAR(400)  NULL,
    Inicio     DATETIME       NOT NULL CONSTRAINT DF_SyncConsolidadorCorridas_Inicio DEFAULT (dbo.fn_HoraLocal()),
    Fin        DATETIME       NULL,
    Equipo     NVARCHAR(128)  NULL,
    Resultado  INT            NULL,
    Resumen    NVARCHAR(2000) NULL
);";

        // 3. SyncConsolidadorTiendas
        public const string SqlRenglones = @"
IF OBJECT_ID(N'dbo.SyncConsolidadorTiendas', N'U') IS NULL
CREATE TABLE dbo.SyncConsolidadorTiendas (
    IdRenglon  INT            IDENTITY(1,1) NOT NULL CONSTRAINT PK_SyncConsolidadorTiendas PRIMARY KEY,
    IdCorrida  INT            NOT NULL CONSTRAINT FK_SyncConsolidadorTiendas_Corrida
                              REFERENCES dbo.SyncConsolidadorCorridas (IdCorrida),
    IdTienda   INT            NOT NULL,
    Paso       NVARCHAR(30)   NOT NULL,
    Resultado  NVARCHAR(20)   NOT NULL,
    Filas      INT            NOT NULL CONSTRAINT DF_SyncConsolidadorTiendas_Filas DEFAULT (0),
    Ms         INT            NOT NULL CONSTRAINT DF_SyncConsolidadorTiendas_Ms DEFAULT (0),
    Detalle    NVARCHAR(4000) NULL,
    Fecha      DATETIME       NOT NULL CONSTRAINT DF_SyncConsolidadorTiendas_Fecha DEFAULT (dbo.fn_HoraLocal())
);";

        // 4. Índice de rendimiento
        public const string SqlIndiceRenglones = @"
IF OBJECT_ID(N'dbo.SyncConsolidadorTiendas', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SyncConsolidadorTiendas_Tienda'
                                               AND object_id = OBJECT_ID(N'dbo.SyncConsolidadorTiendas'))
    EXEC sp_executesql N'CREATE NONCLUSTERED INDEX IX_SyncConsolidadorTiendas_Tienda
        ON dbo.SyncConsolidadorTiendas (IdTienda, IdRenglon DESC)';";

        // Los lotes en el orden en que se ejecutan. El índice va al final: necesita
        // que SyncConsolidadorTiendas ya exista, y la guarda del script cuida el caso
        // en que no esté.
        public static IReadOnlyList<string> Lotes { get; } =
        [
            SqlTiendas,
            SqlCorridas,
            SqlRenglones,
            SqlIndiceRenglones,
        ];
    }
}
