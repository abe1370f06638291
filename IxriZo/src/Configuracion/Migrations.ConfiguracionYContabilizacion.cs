/*
 * Schema and data migrations for a SQL Server database, each a static method that takes an open
 * connection and transaction so its statements run inside the caller's transaction. Most steps
 * guard their DDL with OBJECT_ID, COL_LENGTH or sys.indexes checks, so a rerun leaves an already
 * migrated schema unchanged. ClavesDeLaCompra reads the database and returns old-to-new
 * configuration key pairs without changing any data. The menu migrations insert rows into
 * VistasPersonalizadas only after confirming that the table exists. V652 and V632 deal with
 * existing duplicates before relying on a unique index: V652 archives and audits them, and V632
 * falls back to a non-unique index.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Impresion;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Las claves de configuración que pasan del movimiento de inventario a la COMPRA: el formato, sus puntos,
        /// la pregunta previa y las opciones de impresión (<c>FORMATO_OPC_COMPRA_*</c>).
        /// <para>
        /// Las opciones se buscan en los dos almacenes de configuración que se indiquen.
        /// </para>
        /// </summary>
        internal static List<(string Origen, string Destino)> ClavesDeLaCompra(
            SqlConnection c, SqlTransaction tx, bool hayPorAlcance, bool hayGlobal)
        {
            // The list keeps a fixed order: the format key, then its points key, then its question
            // key, then every option key found, in sorted order.
            var claves = new List<(string Origen, string Destino)>();
            const string viejoFormato   = "FORMATO_IMPRESION_MOV_INVENTARIO";
            const string nuevoFormato   = "FORMATO_IMPRESION_COMPRA";
            claves.Add((viejoFormato, nuevoFormato));
            // The same FormatoImpresion derivation is applied to the old and the new format key,
            // so each pair lines up whatever suffix that helper adds.
            claves.Add((FormatoImpresion.ClavePuntosDe(viejoFormato),
                        FormatoImpresion.ClavePuntosDe(nuevoFormato)));
            claves.Add((FormatoImpresion.ClavePreguntaDe(viejoFormato),
                        FormatoImpresion.ClavePreguntaDe(nuevoFormato)));
            // Las claves de configuración por impresión del movimiento de inventario (FORMATO_OPC_MOV_INVENTARIO_*).
            // Se leen de los dos almacenes y se calculan antes de cambiar los datos.
            const string viejoOpc = "FORMATO_OPC_MOV_INVENTARIO_";
            const string nuevoOpc = "FORMATO_OPC_COMPRA_";
            // The ignore-case set stores a key found in both stores only once, and its sorted
            // order makes the result deterministic. If the two stores hold spellings that differ
            // only in case, the spelling read first is kept, which is the one from the scope
            // store.
            var opc = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tOpc in new[] { hayPorAlcance ? "ConfiguracionSistemaScope" : null,
                                         hayGlobal ? "ConfiguracionSistema" : null })
            {
                // A null entry means the caller reported that store as absent, so no query is sent
                // to a table that may not exist.
                if (tOpc == null) continue;
                // Only the two fixed table names above are concatenated into the SQL, and the
                // prefix goes in as a parameter. LEN(Clave) > LEN(@p) drops a key equal to the
                // bare prefix, so every key returned has a non-empty suffix.
                using (var cmd = new SqlCommand(
                    "SELECT DISTINCT Clave FROM dbo." + tOpc + " WHERE LEN(Clave) > LEN(@p) AND LEFT(Clave, LEN(@p)) = @p", c, tx))
                {
                    cmd.Parameters.AddWithValue("@p", viejoOpc);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) { var s = r[0] as string; if (s != null) opc.Add(s); }
                }
            }
            // The suffix is cut by the prefix length and keeps its stored casing. For example,
            // FORMATO_OPC_MOV_INVENTARIO_X becomes FORMATO_OPC_COMPRA_X.
            foreach (var o in opc) claves.Add((o, nuevoOpc + o.Substring(viejoOpc.Length)));
            return claves;
        }

        internal static void V599_CompuestoEnKardex(SqlConnection c, SqlTransaction tx)
        {
            using (var cmd = new SqlCommand(SqlV599, c, tx)) cmd.ExecuteNonQuery();
        }

        internal static void V600_CompuestoEnKardexHistorico(SqlConnection c, SqlTransaction tx)
        {
            // A CommandTimeout of 0 removes the client-side limit, so this statement runs until
            // the server finishes it instead of failing after the default number of seconds.
            using (var cmd = new SqlCommand(SqlV600, c, tx) { CommandTimeout = 0 }) cmd.ExecuteNonQuery();
        }

        internal static void V679_ConceptoVacaciones(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, DdlConceptoClaveSistema);
            Exec(c, tx, DdlConceptoVacacionesSemilla);
        }

        internal static void V666_ConciliacionBancaria(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, SqlConciliacionBancaria);
            // The reconciliation schema above is applied in every case. Only the menu row depends
            // on VistasPersonalizadas being present.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            SembrarRenglonBancos(c, tx, "Bancos", "Conciliación bancaria",
                "Bancos.FrmConciliacionBancaria", "CONSULTA", 130, null, "FUNC_BANCOS_CONCILIACION", null);
        }

        internal static void V716_ConciliacionSaldoRecargas(SqlConnection c, SqlTransaction tx)
        {
            // The batches run one after another, in list order, on the same connection and
            // transaction.
            foreach (string sql in LotesConciliacionSaldoRecargas) Exec(c, tx, sql);
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            SembrarRenglonBancos(c, tx, "Bancos", "Conciliación del saldo de recargas",
                "Bancos.FrmConciliacionSaldoRecargas", "CONSULTA", 125, null, "FUNC_BANCOS_CONCILIA_SALDO", null);
        }

        internal static void V535_CondicionDePagoDeLaCotizacion(SqlConnection c, SqlTransaction tx)
        {
            // Existing quotations get NULL in the new column. When the table is missing or the
            // column already exists, nothing happens.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Cotizaciones', 'CondicionPago') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD CondicionPago NVARCHAR(20) NULL;");
        }

        internal static void V653_ConfiguracionCola(SqlConnection c, SqlTransaction tx)
        {
            // fn_HoraLocal se asegura antes de crear las tablas de la cola.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL
    EXEC('CREATE FUNCTION dbo.fn_HoraLocal() RETURNS datetime AS BEGIN RETURN DATEADD(MINUTE, 0, GETDATE()) END');");
            // The CREATE FUNCTION above sits inside EXEC because T-SQL requires that statement to
            // begin its own batch, which the surrounding IF would otherwise prevent.
            Exec(c, tx, SqlTablasColaConfiguracion);
        }

        internal static void V652_ConfiguracionScopeLlave(SqlConnection c, SqlTransaction tx)
        {
            // When the scope table is missing, V652 does nothing: no function, columns, archive
            // table or index is created.
            if (!TablaExisteMig(c, tx, "ConfiguracionSistemaScope")) return;

            // 1. El esquema se completa primero: la función de hora local, las columnas del alcance y la tabla
            //    donde quedan los renglones retirados.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL
    EXEC('CREATE FUNCTION dbo.fn_HoraLocal() RETURNS datetime AS BEGIN RETURN DATEADD(MINUTE, 0, GETDATE()) END');");
            // Rows that existed before this step get NULL in IdTienda and IdCaja. The grouping
            // below uses ISNULL to treat NULL like 0, so NULL and 0 land in the same group.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdTienda') IS NULL
    ALTER TABLE dbo.ConfiguracionSistemaScope ADD IdTienda INT NULL;
IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdCaja') IS NULL
    ALTER TABLE dbo.ConfiguracionSistemaScope ADD IdCaja INT NULL;");
            // The archive table must exist before the sweep, because the delete batch copies
            // retired rows into ConfiguracionSistemaScopeDuplicados.
            Exec(c, tx, SqlTablaDuplicadosScope);

            // 2. Barrido de duplicados por clave, tienda y caja. Se conserva el renglón de Id mayor, prefiriendo los
            //    que no usan 0 como marcador de «todas».
            using (var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM (SELECT 1 AS x FROM dbo.ConfiguracionSistemaScope
GROUP BY Clave, ISNULL(IdTienda, 0), ISNULL(IdCaja, 0) HAVING COUNT(*) > 1) g;", c, tx))
            {
                // The query counts duplicate groups, not rows. The archive, audit and delete batch
                // runs only when at least one key, tienda and caja group holds more than one row.
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                {
                    // Los renglones de más no se borran sin dejar rastro: quedan en una tabla auxiliar y el hecho
                    // queda en AuditLog.
                    if (!TablaExisteMig(c, tx, "AuditLog"))
                        throw new InvalidOperationException(
                            "V652: hay renglones repetidos en ConfiguracionSistemaScope y falta dbo.AuditLog para "
                            + "dejar su rastro.");

                    // Within each group, rows whose IdCaja is 0, or whose IdCaja is NULL with
                    // IdTienda 0, sort last, and the rest sort by descending Id. Row 1 is kept,
                    // and FIRST_VALUE gives every other row that kept Id. Example: for tienda 3,
                    // Id 7 with caja 0 and Id 4 with caja NULL fall in one group. Id 4 scores 0
                    // and Id 7 scores 1, so Id 4 is kept even though its Id is lower.
                    using (var borrar = new SqlCommand(@"
SET NOCOUNT ON;
DECLARE @r TABLE (IdConfiguracionScope INT NOT NULL PRIMARY KEY, IdConservado INT NOT NULL);
;WITH o AS (
    SELECT IdConfiguracionScope,
           ROW_NUMBER() OVER (PARTITION BY Clave, ISNULL(IdTienda, 0), ISNULL(IdCaja, 0)
                              ORDER BY CASE WHEN IdCaja = 0 OR (IdCaja IS NULL AND IdTienda = 0) THEN 1 ELSE 0 END,
                                       IdConfiguracionScope DESC) AS rn,
           FIRST_VALUE(IdConfiguracionScope) OVER (PARTITION BY Clave, ISNULL(IdTienda, 0), ISNULL(IdCaja, 0)
                              ORDER BY CASE WHEN IdCaja = 0 OR (IdCaja IS NULL AND IdTienda = 0) THEN 1 ELSE 0 END,
                                       IdConfiguracionScope DESC) AS IdConservado
      FROM dbo.ConfiguracionSistemaScope)
INSERT INTO @r (IdConfiguracionScope, IdConservado)
SELECT IdConfiguracionScope, IdConservado FROM o WHERE rn > 1;

INSERT INTO dbo.ConfiguracionSistemaScopeDuplicados (IdConfiguracionScope, Clave, Valor, IdTienda, IdCaja, FechaModificacion)
SELECT s.IdConfiguracionScope, s.Clave, s.Valor, s.IdTienda, s.IdCaja, s.FechaModificacion
  FROM dbo.ConfiguracionSistemaScope s
  JOIN @r r ON r.IdConfiguracionScope = s.IdConfiguracionScope
 WHERE NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScopeDuplicados d WHERE d.IdConfiguracionScope = s.IdConfiguracionScope);

INSERT INTO dbo.AuditLog (Fecha, IdUsuario, NombreUsuario, IdTienda, IdCaja, Categoria, Accion, EntidadTipo, EntidadId, Severidad, Detalle, Origen)
SELECT " + HorarioSistema.SqlAhora() + @", NULL, NULL, NULL, NULL, N'Config', N'Configuración repetida retirada', N'Configuracion',
       LEFT(k.Clave, 60), N'Warning',
       N'Clave «' + k.Clave + N'», tienda ' + ISNULL(CONVERT(NVARCHAR(12), k.IdTienda), N'(todas)')
       + N', caja ' + ISNULL(CONVERT(NVARCHAR(12), k.IdCaja), N'(todas)')
       + N': se conservó el renglón ' + CONVERT(NVARCHAR(12), g.IdConservado)
       + N', el que la configuración ya leía; se retiraron ' + CONVERT(NVARCHAR(12), g.Retirados)
       + N' (' + g.Ids + N') a dbo.ConfiguracionSistemaScopeDuplicados.',
       N'V652 llave natural de ConfiguracionSistemaScope'
  FROM (SELECT IdConservado, COUNT(*) AS Retirados,
               STRING_AGG(CONVERT(NVARCHAR(MAX), IdConfiguracionScope), N', ') WITHIN GROUP (ORDER BY IdConfiguracionScope) AS Ids
          FROM @r GROUP BY IdConservado) g
  JOIN dbo.ConfiguracionSistemaScope k ON k.IdConfiguracionScope = g.IdConservado;

DELETE s FROM dbo.ConfiguracionSistemaScope s JOIN @r r ON r.IdConfiguracionScope = s.IdConfiguracionScope;", c, tx))
                    {
                        // The batch archives the retired rows first, skipping any Id already
                        // archived. It then writes one AuditLog row per kept Id, joined to that
                        // surviving row and listing the retired Ids. Only then does it delete the
                        // rows, so the audit join still finds the data it needs. The batch may
                        // take up to 300 seconds.
                        borrar.CommandTimeout = 300;
                        borrar.ExecuteNonQuery();
                    }
                }
            }

            // 3. El índice único de la llave natural; si no quedó creado, la migración se detiene.
            Exec(c, tx, SqlLlaveNaturalScope);
            // The index is looked up by name on this table. Throwing leaves the whole transaction
            // to the caller, so no partial sweep is committed on its own.
            using (var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM sys.indexes
 WHERE name = N'UX_ConfiguracionSistemaScope_LlaveNatural' AND object_id = OBJECT_ID(N'dbo.ConfiguracionSistemaScope');", c, tx))
                if (Convert.ToInt32(cmd.ExecuteScalar()) != 1)
                    throw new InvalidOperationException(
                        "V652: no se pudo crear UX_ConfiguracionSistemaScope_LlaveNatural; quedan renglones repetidos en ConfiguracionSistemaScope.");
        }

        /// <summary>
        /// Makes NumeroPoliza unique per MesContable and TipoPoliza through a filtered index, where
        /// MesContable is YEAR*100+MONTH; for example, year Y and month M gives Y*100+M. Rows with
        /// a NULL number fall outside the filter. If duplicates already exist, a non-unique index
        /// on the same columns is created instead. When EsquemaHuerfanosReparados exists, the
        /// number of duplicate groups is recorded there with the action INDICE OMITIDO.
        /// </summary>
        internal static void V632_ConsecutivoPoliza(SqlConnection c, SqlTransaction tx)
        {
            // Both steps re-check the columns and the unique index by name. A rerun after the
            // unique index was skipped therefore tries again, and it succeeds once no duplicate
            // numbers remain.
            if (!TablaExisteMig(c, tx, "Polizas")) return;

            // 1) Columna calculada con el mes de la póliza, para usarla en el índice.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','MesContable') IS NULL
   AND COL_LENGTH('dbo.Polizas','Fecha') IS NOT NULL
    ALTER TABLE dbo.Polizas
        ADD MesContable AS (YEAR(Fecha) * 100 + MONTH(Fecha));");

            // 2) El candado, salvo que ya existan números repetidos: en ese caso se deja el índice abierto y se registra.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','MesContable')  IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','NumeroPoliza') IS NOT NULL
   AND COL_LENGTH('dbo.Polizas','TipoPoliza')   IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Polizas_Consecutivo'
                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))
BEGIN
    DECLARE @dups INT = (
        SELECT COUNT(*) FROM (
            SELECT MesContable, TipoPoliza, NumeroPoliza
              FROM dbo.Polizas
             WHERE NumeroPoliza IS NOT NULL
             GROUP BY MesContable, TipoPoliza, NumeroPoliza
            HAVING COUNT(*) > 1) q);

    IF @dups = 0
        CREATE UNIQUE INDEX UX_Polizas_Consecutivo
            ON dbo.Polizas (MesContable, TipoPoliza, NumeroPoliza)
         WHERE NumeroPoliza IS NOT NULL;
    ELSE
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Polizas_Consecutivo'
                                                   AND object_id = OBJECT_ID(N'dbo.Polizas'))
            CREATE INDEX IX_Polizas_Consecutivo
                ON dbo.Polizas (MesContable, TipoPoliza, NumeroPoliza)
             WHERE NumeroPoliza IS NOT NULL;

        IF OBJECT_ID(N'dbo.EsquemaHuerfanosReparados','U') IS NOT NULL
            INSERT INTO dbo.EsquemaHuerfanosReparados (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion)
            SELECT N'Polizas', N'NumeroPoliza', N'UX_Polizas_Consecutivo', NULL, @dups, N'INDICE OMITIDO';
    END
END");
        }

        internal static void V746_Consolidador(SqlConnection c, SqlTransaction tx)
        {
            // The consolidator batches run in list order within the caller's transaction.
            foreach (string sql in IxriZo.Core.Sincronizacion.ConsolidadorEsquema.Lotes) Exec(c, tx, sql);
        }

        internal static void V566_MenuConsultaTraspasos(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // Si el formulario de traspasos ya está en otra vista propia, se respeta y no se siembra el renglón.
            bool vistaPropia;
            // When the formulario_consulta column is missing, the query returns 1 and seeding is
            // skipped. The check sits inside EXEC so that a reference to a missing column cannot
            // break the batch. It matches four spellings of the form, trimmed, and leaves out the
            // Inventarios row this method seeds, so that row never counts as another view. A null
            // result also counts as 1.
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
    SELECT 1;
ELSE
    EXEC('SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                                    WHERE LTRIM(RTRIM(formulario_consulta)) IN
                                          (N''TransferenciasFrm'', N''Movimientos.TransferenciasFrm'',
                                           N''Consultas.Movimientos.TransferenciasFrm'', N''IxriZo.Consultas.Movimientos.TransferenciasFrm'')
                                      AND NOT (modulo = N''Inventarios'' AND nombre_item = N''Consulta de traspasos''))
                      THEN 1 ELSE 0 END');", c, tx))
                vistaPropia = Convert.ToInt32(cmd.ExecuteScalar() ?? 1) == 1;
            if (vistaPropia) return;
            // The row is seeded only when no other view already uses the transfers form.
            SembrarRenglon(c, tx, "Inventarios", "Consulta de traspasos", "",
                "Transferencias", FormularioConsultaTraspasos, "Existencias", 117,
                "dx:svgimages/icon builder/shopping_delivery.svg", "FUNC_INV_TRANSFERENCIA");
        }

        internal static void V641_ContabilizacionAutomatica(SqlConnection c, SqlTransaction tx)
        {
            // The Inicio default calls dbo.fn_HoraLocal, so that function must exist when this
            // table is created. A new batch starts with every counter at 0 and Estado set to
            // EnCurso.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ContabilizacionLotes','U') IS NULL
CREATE TABLE dbo.ContabilizacionLotes (
    IdLote          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ContabilizacionLotes PRIMARY KEY,
    Desde           DATE           NOT NULL,
    Hasta           DATE           NOT NULL,
    Inicio          DATETIME       NOT NULL CONSTRAINT DF_ContabilizacionLotes_Inicio DEFAULT (dbo.fn_HoraLocal()),
    Fin             DATETIME       NULL,
    IdUsuario       INT            NULL,
    Usuario         NVARCHAR(100)  NULL,
    IdCaja          INT            NULL,
    Equipo          NVARCHAR(100)  NULL,
    Contabilizados  INT            NOT NULL CONSTRAINT DF_ContabilizacionLotes_Contab DEFAULT (0),
    YaEstaban       INT            NOT NULL CONSTRAINT DF_ContabilizacionLotes_YaEst  DEFAULT (0),
    Fallidos        INT            NOT NULL CONSTRAINT DF_ContabilizacionLotes_Fallid DEFAULT (0),
    Omitidos        INT            NOT NULL CONSTRAINT DF_ContabilizacionLotes_Omitid DEFAULT (0),
    Estado          NVARCHAR(20)   NOT NULL CONSTRAINT DF_ContabilizacionLotes_Estado DEFAULT (N'EnCurso')
);");
            // This table references ContabilizacionLotes, so it is created after it. IdDocumento
            // is nullable, so an error can be logged without a document.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ContabilizacionErrores','U') IS NULL
CREATE TABLE dbo.ContabilizacionErrores (
    IdError         BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ContabilizacionErrores PRIMARY KEY,
    IdLote          INT            NOT NULL CONSTRAINT FK_ContabilizacionErrores_Lote
                                            REFERENCES dbo.ContabilizacionLotes (IdLote),
    Fecha           DATETIME       NOT NULL CONSTRAINT DF_ContabilizacionErrores_Fecha DEFAULT (dbo.fn_HoraLocal()),
    TipoDocumento   NVARCHAR(30)   NOT NULL,
    IdDocumento     INT            NULL,
    Folio           NVARCHAR(60)   NULL,
    FechaDocumento  DATE           NULL,
    Importe         DECIMAL(18,2)  NULL,
    Motivo          NVARCHAR(1000) NOT NULL
);");
            // These indexes support looking up errors by batch and by document.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ContabilizacionErrores','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ContabilizacionErrores_Lote'
                                               AND object_id = OBJECT_ID(N'dbo.ContabilizacionErrores'))
    CREATE INDEX IX_ContabilizacionErrores_Lote ON dbo.ContabilizacionErrores (IdLote);
IF OBJECT_ID(N'dbo.ContabilizacionErrores','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ContabilizacionErrores_Documento'
                                               AND object_id = OBJECT_ID(N'dbo.ContabilizacionErrores'))
    CREATE INDEX IX_ContabilizacionErrores_Documento ON dbo.ContabilizacionErrores (TipoDocumento, IdDocumento);");
            // The foreign key needs dbo.Polizas. Without that table, PolizaDocumentos is not
            // created, and the index step below finds nothing to index.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NULL AND OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL
CREATE TABLE dbo.PolizaDocumentos (
    IdPolizaDocumento BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PolizaDocumentos PRIMARY KEY,
    IdPoliza        INT            NOT NULL CONSTRAINT FK_PolizaDocumentos_Poliza
                                            REFERENCES dbo.Polizas (IdPoliza),
    TipoDocumento   NVARCHAR(30)   NOT NULL,
    IdDocumento     INT            NOT NULL,
    Folio           NVARCHAR(60)   NULL,
    Importe         DECIMAL(18,2)  NOT NULL CONSTRAINT DF_PolizaDocumentos_Importe DEFAULT (0),
    Asiento         NVARCHAR(MAX)  NULL,
    Vigente         BIT            NOT NULL CONSTRAINT DF_PolizaDocumentos_Vigente DEFAULT (1),
    IdLote          INT            NULL
);");
            // The filtered unique index allows at most one Vigente = 1 row per TipoDocumento and
            // IdDocumento. Any number of rows with Vigente 0 may coexist, so a document can be
            // posted again only after its current link is set to 0.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PolizaDocumentos_Vigente'
                                               AND object_id = OBJECT_ID(N'dbo.PolizaDocumentos'))
    EXEC sp_executesql N'
CREATE UNIQUE INDEX UX_PolizaDocumentos_Vigente
    ON dbo.PolizaDocumentos (TipoDocumento, IdDocumento) WHERE Vigente = 1;';
IF OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PolizaDocumentos_Poliza'
                                               AND object_id = OBJECT_ID(N'dbo.PolizaDocumentos'))
    CREATE INDEX IX_PolizaDocumentos_Poliza ON dbo.PolizaDocumentos (IdPoliza);");
        }

        internal static void V642_MenuContabilizacionAutomatica(SqlConnection c, SqlTransaction tx)
        {
            // The row is inserted only when VistasPersonalizadas exists and no Contabilidad row
            // already uses this item name or form. orden_modulo copies the module's smallest
            // existing value, or 5 when the module has no rows.
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Contabilidad'
                      AND (nombre_item = @item OR formulario_consulta = @form))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),
           105, @form, NULL;", c, tx))
            {
                cmd.Parameters.AddWithValue("@item", "Contabilización automática");
                cmd.Parameters.AddWithValue("@form", "Contabilidad.FrmContabilizacionAutomatica");
                cmd.ExecuteNonQuery();
            }
            // The quotes are doubled, as in the EXEC string in V566, because the text is written
            // for a dynamic-SQL literal. permiso is filled only when it is NULL or blank, so any
            // non-blank value already there is kept.
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso", @"
UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_VER_POLIZAS''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmContabilizacionAutomatica''
   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
            // subgrupo follows the same rule: it is set only when empty, so a rerun never
            // overwrites a grouping already chosen.
            EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo", @"
UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Pólizas''
 WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmContabilizacionAutomatica''
   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");
        }
    }
}
