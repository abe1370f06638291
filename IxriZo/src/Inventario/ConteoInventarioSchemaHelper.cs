/*
 * Creates the inventory count tables and brings them up to the current column set, by running five
 * SQL batches in a fixed order on one connection. The count header goes first, because the detail
 * table's foreign key references it. The detail table comes next, then a batch that adds its later
 * columns. The capture table follows, with its index, and last comes the batch that adds the
 * capture table's later columns. Every batch is guarded by IF NOT EXISTS, OBJECT_ID, COL_LENGTH or
 * sys.indexes checks, so running it against a schema that is already complete leaves that schema
 * unchanged.
 */
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Garantiza que existan las tablas ConteosInventario, ConteoInventarioDetalle y ConteoInventarioCaptura.
    /// El DDL es idempotente (solo crea si no existe).
    /// </summary>
    internal static class ConteoInventarioSchemaHelper
    {
        /// <summary>
        /// Takes no input and returns nothing. Any SQL error leaves ExecuteNonQuery as an
        /// exception, and because no transaction is opened here, the batches that ran before it
        /// stay applied. Example on an empty database: the detail table is created with the lot and
        /// size columns already in place. The migration batch then skips those five columns and
        /// adds only the six auxiliary, second-count and user columns. The capture table is created
        /// with its index, and its migration batch adds all five of IdUbicacion, CantidadCapturada,
        /// FactorAplicado, EsEntrada and EsAuxiliar, plus Pasada.
        /// </summary>
        public static void AsegurarTablas()
        {
            // One open connection is shared by every batch below. The using declaration disposes
            // it when the method returns or throws. Each migration batch checks OBJECT_ID for the
            // table the batch before it handles, so the order of the batches must be kept.
            using var cnn = SqlConnectionFactory.OpenNew("AsegurarTablas", "C:\\ixrizo-inst\\IxriZo\\Inventario\\ConteoInventarioSchemaHelper.cs");

            // ── ConteosInventario ────────────────────────────────────
            using (var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ConteosInventario')
                BEGIN
                    CREATE TABLE ConteosInventario (
                        IdConteo      INT IDENTITY(1,1) PRIMARY KEY,
                        Folio         VARCHAR(20)       NOT NULL,
                        IdAlmacen     INT               NOT NULL,
                        IdUsuario     INT               NOT NULL,
                        FechaInicio   DATETIME          NOT NULL DEFAULT GETDATE(),
                        FechaCierre   DATETIME          NULL,
                        Estado        VARCHAR(20)       NOT NULL DEFAULT 'Abierto',
                        Observaciones NVARCHAR(500)     NULL
                    )
                END", cnn))
                cmd.ExecuteNonQuery();

            // ── ConteoInventarioDetalle ──────────────────────────────
            using (var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ConteoInventarioDetalle')
                BEGIN
                    CREATE TABLE ConteoInventarioDetalle (
                        IdDetalle         INT IDENTITY(1,1) PRIMARY KEY,
                        IdConteo          INT               NOT NULL,
                        IdArticulo        INT               NOT NULL,
                        Clave             VARCHAR(50)       NOT NULL,
                        Nombre            NVARCHAR(200)     NOT NULL,
                        ExistenciaSistema DECIMAL(18,4)     NOT NULL DEFAULT 0,
                        CantidadContada   DECIMAL(18,4)     NULL,
                        IdLote            INT               NULL,   -- conteo a nivel LOTE (NULL = línea por artículo)
                        NumeroLote        NVARCHAR(50)      NULL,
                        Caducidad         DATE              NULL,
                        IdArticuloTalla   INT               NULL,   -- conteo por TALLA (NULL = línea por artículo)
                        Talla             NVARCHAR(30)      NULL,
                        CONSTRAINT FK_ConteoDetalle_Conteo
                            FOREIGN KEY (IdConteo) REFERENCES ConteosInventario(IdConteo)
                    )
                END", cnn))
                cmd.ExecuteNonQuery();

            // ── Migración idempotente: columnas nuevas en la tabla de detalle existente ──
            // La tabla ConteoInventarioDetalle puede haberse creado antes de agregar estas
            // columnas. CREATE TABLE IF NOT EXISTS no agrega columnas, por eso se hace ALTER TABLE
            // condicional aquí.
            using (var cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.ConteoInventarioDetalle','U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','IdLote')     IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD IdLote     INT          NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','NumeroLote') IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD NumeroLote NVARCHAR(50) NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','Caducidad')  IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD Caducidad  DATE         NULL;
                    -- Talla (V437): mismo patrón que el lote — NULL = renglón por artículo. Se declara
                    -- aquí ADEMÁS de en la migración porque esta tabla nace al abrir la pantalla: en la
                    -- caja que nunca la abrió, la migración no tuvo qué alterar.
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','IdArticuloTalla') IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD IdArticuloTalla INT          NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','Talla')           IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD Talla           NVARCHAR(30) NULL;
                    -- Existencia AUXILIAR (V460): la SEGUNDA existencia del esquema dual (V189) —kilos
                    -- Y piezas—, que no se deriva de ningún factor porque no existe: se captura. Por
                    -- eso lleva su propia contada y su propia existencia congelada, en vez de sumarse
                    -- a la base. Las dos anulables: NULL = no capturado, que NO es cero.
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','ExistenciaSistemaAuxiliar') IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD ExistenciaSistemaAuxiliar DECIMAL(18,4) NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContadaAuxiliar')   IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD CantidadContadaAuxiliar   DECIMAL(18,4) NULL;
                    -- SEGUNDA CAPTURA (V513): el conteo se verifica contándolo otra vez, y el ajuste
                    -- sale solo si las dos pasadas coinciden. Nacen SIN CAPTURAR —que no es cero— y
                    -- con la política apagada no se exige ninguna, así que ningún conteo abierto
                    -- cambia de comportamiento. Los dos usuarios son lo que permite exigir que la
                    -- verificación sea de OTRA persona: sin ellos el doble conteo solo atrapa
                    -- dedazos, no faltantes deliberados.
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContada2')          IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD CantidadContada2          DECIMAL(18,4) NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContada2Auxiliar')  IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD CantidadContada2Auxiliar  DECIMAL(18,4) NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','IdUsuarioConteo1')          IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD IdUsuarioConteo1          INT           NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioDetalle','IdUsuarioConteo2')          IS NULL ALTER TABLE dbo.ConteoInventarioDetalle ADD IdUsuarioConteo2          INT           NULL;
                END", cnn))
                cmd.ExecuteNonQuery();

            // ── ConteoInventarioCaptura ─────────────────────────────────────
            // Registro por escaneo del conteo (v159).
            using (var cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NULL
                BEGIN
                    CREATE TABLE dbo.ConteoInventarioCaptura (
                        IdCaptura   BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ConteoInvCaptura PRIMARY KEY,
                        IdConteo    INT            NOT NULL,
                        IdDetalle   INT            NOT NULL,
                        IdArticulo  INT            NOT NULL,
                        CodigoLeido NVARCHAR(100)  NULL,
                        Cantidad    DECIMAL(18,4)  NOT NULL,
                        Fecha       DATETIME       NOT NULL CONSTRAINT DF_ConteoInvCaptura_Fecha DEFAULT (GETDATE()),
                        IdUsuario   INT            NULL,
                        IdCaja      INT            NULL,
                        Activo      BIT            NOT NULL CONSTRAINT DF_ConteoInvCaptura_Activo DEFAULT (1)
                    );
                END;
                IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                                   WHERE name = 'IX_ConteoInvCaptura_Detalle'
                                     AND object_id = OBJECT_ID('dbo.ConteoInventarioCaptura'))
                    CREATE INDEX IX_ConteoInvCaptura_Detalle
                        ON dbo.ConteoInventarioCaptura(IdDetalle, Activo) INCLUDE (Cantidad);", cnn))
                cmd.ExecuteNonQuery();

            // Migración de la CAJA: columnas nuevas de la tabla de capturas ya existente.
            using (var cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','IdUbicacion')       IS NULL ALTER TABLE dbo.ConteoInventarioCaptura ADD IdUbicacion       INT           NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','CantidadCapturada') IS NULL ALTER TABLE dbo.ConteoInventarioCaptura ADD CantidadCapturada DECIMAL(18,4) NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','FactorAplicado')    IS NULL ALTER TABLE dbo.ConteoInventarioCaptura ADD FactorAplicado    DECIMAL(18,4) NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','EsEntrada')         IS NULL ALTER TABLE dbo.ConteoInventarioCaptura ADD EsEntrada         BIT           NULL;
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','EsAuxiliar')        IS NULL ALTER TABLE dbo.ConteoInventarioCaptura ADD EsAuxiliar        BIT           NULL;
                    -- A qué PASADA pertenece el escaneo (V513). NULL = la primera, que es lo que
                    -- vale todo el histórico. Sin esta columna, «Deshacer» —que se calcula por
                    -- DIFERENCIA sobre las capturas del renglón— restaría de la primera pasada un
                    -- escaneo que se hizo en la segunda.
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','Pasada')            IS NULL ALTER TABLE dbo.ConteoInventarioCaptura ADD Pasada            TINYINT       NULL;
                END;", cnn))
                cmd.ExecuteNonQuery();
        }
    }
}
