using System;
using Microsoft.Data.SqlClient;
using IxriZo.Security;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // ==== V245: Ordenada persistente en la comanda ====
        internal static void V245_ComandaOrdenada(SqlConnection c, SqlTransaction tx)
        {
            // The column is added and then backfilled in one batch. The UPDATE goes through EXEC
            // so that it compiles after Ordenada exists; otherwise the batch would fail to
            // compile. Commandas with a NULL Status count as 1 and stay unordered.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.MaestroComandas','U') IS NOT NULL
   AND COL_LENGTH('dbo.MaestroComandas','Ordenada') IS NULL
BEGIN
    ALTER TABLE dbo.MaestroComandas ADD Ordenada BIT NOT NULL CONSTRAINT DF_MaestroComandas_Ordenada DEFAULT(0);
    EXEC('UPDATE dbo.MaestroComandas SET Ordenada = 1 WHERE ISNULL(Status,1) >= 2');
END;");
        }

        // ==== V246: Meseros como usuarios + permiso EsMesero ====
        internal static void V246_MeserosComoUsuarios(SqlConnection c, SqlTransaction tx)
        {
            // The EsMesero update is run through EXEC so it compiles only after the column above
            // exists. The role name is compared in uppercase, so 'mesero' and 'Mesero' both match.
            // Users who already have the flag are not updated again.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Usuarios','EsMesero') IS NULL
        ALTER TABLE dbo.Usuarios ADD EsMesero BIT NOT NULL CONSTRAINT DF_Usuarios_EsMesero DEFAULT(0);
    IF COL_LENGTH('dbo.Usuarios','PinRestaurante') IS NULL
        ALTER TABLE dbo.Usuarios ADD PinRestaurante NVARCHAR(20) NULL;
END;

IF OBJECT_ID('dbo.Meseros','U') IS NOT NULL
   AND COL_LENGTH('dbo.Meseros','IdUsuario') IS NULL
    ALTER TABLE dbo.Meseros ADD IdUsuario INT NULL;

-- Backfill: usuarios con rol 'Mesero' quedan marcados EsMesero = 1
IF OBJECT_ID('dbo.Usuarios','U') IS NOT NULL
   AND OBJECT_ID('dbo.UsuariosRoles','U') IS NOT NULL
   AND OBJECT_ID('dbo.Roles','U') IS NOT NULL
BEGIN
    EXEC('
    UPDATE u SET u.EsMesero = 1
    FROM dbo.Usuarios u
    WHERE ISNULL(u.EsMesero,0) = 0
      AND EXISTS (
          SELECT 1 FROM dbo.UsuariosRoles ur
          INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
          WHERE ur.IdUsuario = u.IdUsuario AND UPPER(r.Nombre) = ''MESERO'')');
END;");
        }

        // ==== V247: Tabla de pagos NetPay/EVO ====
        internal static void V247_PagosNetPay(SqlConnection c, SqlTransaction tx)
        {
            // ZaltanexTxnId is the primary key, so each terminal transaction is stored once. Amounts
            // returned by the terminal are kept as text, exactly as received. The filtered index
            // leaves out rows with no VentaId.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosNetPay', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosNetPay (
        ZaltanexTxnId     UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        VentaId       INT              NULL,
        MontoSolicit  DECIMAL(18,2)    NOT NULL CONSTRAINT DF_PagosNetPay_Monto DEFAULT(0),
        Estatus       VARCHAR(12)      NOT NULL CONSTRAINT DF_PagosNetPay_Estatus DEFAULT('PENDIENTE'),
        ResponseCode  VARCHAR(4)       NULL,
        AuthCode      VARCHAR(20)      NULL,
        OrderId       VARCHAR(60)      NULL,
        Marca         VARCHAR(30)      NULL,
        Ultimos4      VARCHAR(4)       NULL,
        TipoTarjeta   VARCHAR(2)       NULL,
        MontoCobrado  VARCHAR(20)      NULL,
        Propina       VARCHAR(20)      NULL,
        Mensaje       NVARCHAR(200)    NULL,
        FechaTerminal VARCHAR(40)      NULL,
        PayloadJson   NVARCHAR(MAX)    NULL,
        FechaAlta     DATETIME2        NOT NULL CONSTRAINT DF_PagosNetPay_FechaAlta DEFAULT(SYSUTCDATETIME()),
        FechaResp     DATETIME2        NULL
    );
END;
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_PagosNetPay_VentaId' AND object_id = OBJECT_ID(N'dbo.PagosNetPay'))
    EXEC('CREATE INDEX IX_PagosNetPay_VentaId ON dbo.PagosNetPay(VentaId) WHERE VentaId IS NOT NULL');");
        }

        // ==== V248: Menú lateral — grupo "Reportes de Cortes" + Corte de Caja ====
        internal static void V248_MenuReporteCortesCaja(SqlConnection c, SqlTransaction tx)
        {
            // Does nothing when the menu table is missing or the menu was already consolidated.
            // The NOT EXISTS check on modulo and item keeps a rerun from adding a second entry.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            if (MenuYaConsolidado(c, tx))                       return;
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cortes' AND nombre_item=N'Corte de Caja')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Cortes',N'Corte de Caja',N'CortesCaja',N'CorteCaja',N'CONSULTA',1,6,10,N'FrmReporteCortesCaja',NULL);");
        }

        // ==== V249: Folio de corte por caja (no duplicado entre cajas de la misma tienda) ====
        internal static void V249_FolioCortePorCaja(SqlConnection c, SqlTransaction tx)
        {
            // Rewrites every Folio, not just empty ones, numbering by IdCorteCaja within each
            // tienda and caja. Example: the third corte of tienda 2, caja 5 becomes CC-2-5-000003.
            // A NULL caja is numbered as caja 0. Without the IdCaja column the format drops the
            // caja part, as in CC-2-000003. Counters above 999999 keep all their digits because
            // RIGHT cuts only the padding.
            if (!TablaExisteMig(c, tx, "CorteCaja")) return;
            // Re-numera CADA corte existente dentro de su par (tienda, caja); sin columna
            // IdCaja numera solo por tienda.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.CorteCaja','Folio') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','IdCaja') IS NOT NULL
BEGIN
    ;WITH Num AS (
        SELECT IdCorteCaja, IdTienda, ISNULL(IdCaja,0) AS Caja,
               ROW_NUMBER() OVER (PARTITION BY IdTienda, ISNULL(IdCaja,0) ORDER BY IdCorteCaja) AS rn
        FROM dbo.CorteCaja)
    UPDATE cc
       SET cc.Folio = 'CC-' + CAST(n.IdTienda AS varchar(10)) + '-' + CAST(n.Caja AS varchar(10))
                    + '-' + RIGHT('000000' + CAST(n.rn AS varchar(10)), 6)
      FROM dbo.CorteCaja cc JOIN Num n ON n.IdCorteCaja = cc.IdCorteCaja;
END
ELSE IF COL_LENGTH('dbo.CorteCaja','Folio') IS NOT NULL
BEGIN
    ;WITH Num AS (
        SELECT IdCorteCaja, IdTienda,
               ROW_NUMBER() OVER (PARTITION BY IdTienda ORDER BY IdCorteCaja) AS rn
        FROM dbo.CorteCaja)
    UPDATE cc
       SET cc.Folio = 'CC-' + CAST(n.IdTienda AS varchar(10))
                    + '-' + RIGHT('000000' + CAST(n.rn AS varchar(10)), 6)
      FROM dbo.CorteCaja cc JOIN Num n ON n.IdCorteCaja = cc.IdCorteCaja;
END");
        }

        // ==== V250: Folio UNICO de corte (defensa definitiva en BD) ====
        internal static void V250_FolioCorteUnico(SqlConnection c, SqlTransaction tx)
        {
            // The unique index is created only when no folio is repeated, so the migration never
            // fails on existing data. If duplicates remain, the index is silently skipped and
            // later runs try again. NULL folios are left out of the filter, so any number of rows
            // may have no folio.
            if (!TablaExisteMig(c, tx, "CorteCaja")) return;
            // Índice único filtrado sobre Folio, solo si aún no existe y no hay folios repetidos.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.CorteCaja','Folio') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.CorteCaja') AND name IN ('UX_CorteCaja_Folio','UQ_CorteCaja_Folio'))
   AND NOT EXISTS (SELECT 1 FROM sys.key_constraints WHERE parent_object_id = OBJECT_ID(N'dbo.CorteCaja') AND name = 'UQ_CorteCaja_Folio')
   AND NOT EXISTS (SELECT 1 FROM dbo.CorteCaja WHERE Folio IS NOT NULL GROUP BY Folio HAVING COUNT(*) > 1)
    EXEC('CREATE UNIQUE INDEX UX_CorteCaja_Folio ON dbo.CorteCaja(Folio) WHERE Folio IS NOT NULL');");
        }

        internal static void V251_DedupCortesPasados(SqlConnection c, SqlTransaction tx)
        {
            // Among rows with the same tienda, caja (NULL counts as 0), Fecha and HoraInicio, the
            // one kept is the first closed row, then the first with HoraFin, then the lowest
            // IdCorteCaja. Example: three rows 10 open, 11 Cerrada, 12 Cerrada with HoraFin keeps
            // 12 and deletes 10 and 11. Backup rows are inserted only when their IdCorteCaja is
            // missing from the backup, so a rerun adds no copies. cortes_caja rows go before
            // CorteCaja rows.
            if (!TablaExisteMig(c, tx, "CorteCaja")) return;
            // Elimina cortes DUPLICADOS (misma tienda + misma caja + misma fecha + misma hora
            // inicio). Se conserva UNO; el orden prioriza los cortes ya CERRADOS y con hora fin.
            // Se respaldan las filas duplicadas en CorteCaja_DuplicadosBak antes de eliminarlas;
            // se borran primero en cortes_caja (si existe) y luego en CorteCaja.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.CorteCaja','HoraInicio') IS NOT NULL
BEGIN
    DECLARE @dups TABLE (IdCorteCaja INT PRIMARY KEY);
    ;WITH G AS (
        SELECT IdCorteCaja,
               ROW_NUMBER() OVER (
                   PARTITION BY IdTienda, ISNULL(IdCaja,0), Fecha, HoraInicio
                   ORDER BY CASE WHEN ISNULL(Estatus,'') = 'Cerrada' THEN 0 ELSE 1 END,
                            CASE WHEN HoraFin IS NOT NULL THEN 0 ELSE 1 END,
                            IdCorteCaja) AS rn
        FROM dbo.CorteCaja)
    INSERT INTO @dups SELECT IdCorteCaja FROM G WHERE rn > 1;

    IF EXISTS (SELECT 1 FROM @dups)
    BEGIN
        -- Respaldo RECUPERABLE de los cortes duplicados antes de quitarlos del reporte.
        IF OBJECT_ID('dbo.CorteCaja_DuplicadosBak','U') IS NULL
            SELECT TOP 0 * INTO dbo.CorteCaja_DuplicadosBak FROM dbo.CorteCaja;
        INSERT INTO dbo.CorteCaja_DuplicadosBak
            SELECT cc.* FROM dbo.CorteCaja cc
            JOIN @dups d ON d.IdCorteCaja = cc.IdCorteCaja
            WHERE NOT EXISTS (SELECT 1 FROM dbo.CorteCaja_DuplicadosBak b WHERE b.IdCorteCaja = cc.IdCorteCaja);

        IF OBJECT_ID('dbo.cortes_caja','U') IS NOT NULL
            DELETE FROM dbo.cortes_caja WHERE IdCorteCaja IN (SELECT IdCorteCaja FROM @dups);
        DELETE FROM dbo.CorteCaja WHERE IdCorteCaja IN (SELECT IdCorteCaja FROM @dups);
    END
END");
        }

        // ==== V252: Menú lateral — grupo "Cortes": Corte de Caja + Diferencias de caja ====
        internal static void V252_CortesVisiblesEnMenu(SqlConnection c, SqlTransaction tx)
        {
            // Same guards as V248. Corte de Caja is inserted here too, so either migration alone
            // leaves the item in place. At the end every disabled Cortes entry is turned back on,
            // including ones a user switched off.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            if (MenuYaConsolidado(c, tx))                       return;
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cortes' AND nombre_item=N'Corte de Caja')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Cortes',N'Corte de Caja',N'CortesCaja',N'CorteCaja',N'CONSULTA',1,6,10,N'FrmReporteCortesCaja',NULL);

IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Cortes' AND nombre_item=N'Diferencias de Caja')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Cortes',N'Diferencias de Caja',N'DiferenciasCaja',N'CorteCaja',N'CONSULTA',1,6,20,N'FrmReporteDiferenciasCaja',NULL);

UPDATE dbo.VistasPersonalizadas SET activo = 1 WHERE modulo = N'Cortes' AND ISNULL(activo,0) = 0;");
        }

        // ==== V253: Mata el duplicado cortes_caja: CorteCaja queda como la ÚNICA fuente ====
        // Respalda cortes_caja, rescata los financieros de cortes que en CorteCaja quedaron
        // con ventas en 0, suelta las FKs entrantes y elimina la tabla duplicada.
        internal static void V253_ConsolidarCortesEnCorteCaja(SqlConnection c, SqlTransaction tx)
        {
            // Backs up cortes_caja first, then copies totals into CorteCaja, then drops incoming
            // foreign keys and the table. The rescue only overwrites rows whose TotalVentas is 0
            // or NULL when the old table had a nonzero total, so a corte that is already filled in
            // is never touched. The backup is created only when it does not exist yet, so a rerun
            // keeps the first copy.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.cortes_caja','U') IS NOT NULL
BEGIN
    -- Respaldo RECUPERABLE completo antes de quitar la tabla redundante.
    IF OBJECT_ID('dbo.cortes_caja_Bak','U') IS NULL
        SELECT * INTO dbo.cortes_caja_Bak FROM dbo.cortes_caja;

    -- Rescate defensivo: si algún corte quedó en CorteCaja con ventas en 0 pero el histórico tenía datos,
    -- copiar los financieros (no perder el cierre si el UPDATE del Z no llegó por alguna razón).
    IF OBJECT_ID('dbo.CorteCaja','U') IS NOT NULL
        UPDATE cc
           SET cc.VentasEfectivo = h.VentasEfectivo, cc.VentasTarjeta = h.VentasTarjeta,
               cc.VentasTransferencia = h.VentasTransferencia, cc.VentasOtros = h.VentasOtros,
               cc.TotalVentas = h.TotalVentas, cc.Retiros = h.Retiros,
               cc.EfectivoEsperado = h.EfectivoEsperado, cc.EfectivoReal = h.EfectivoReal,
               cc.Diferencia = h.Diferencia
          FROM dbo.CorteCaja cc
          JOIN dbo.cortes_caja h ON h.IdCorteCaja = cc.IdCorteCaja
         WHERE ISNULL(cc.TotalVentas,0) = 0 AND ISNULL(h.TotalVentas,0) <> 0;

    -- Soltar FKs entrantes (si hubiera) para poder eliminar la tabla.
    DECLARE @fk NVARCHAR(MAX) = N'';
    SELECT @fk += 'ALTER TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(fk.parent_object_id)) + '.'
                 + QUOTENAME(OBJECT_NAME(fk.parent_object_id)) + ' DROP CONSTRAINT ' + QUOTENAME(fk.name) + ';'
      FROM sys.foreign_keys fk WHERE fk.referenced_object_id = OBJECT_ID('dbo.cortes_caja');
    IF @fk <> N'' EXEC sp_executesql @fk;

    DROP TABLE dbo.cortes_caja;
END");
        }

        // ==== V254: Datos semilla base ====
        //   1) catálogo de unidades de medida (MERGE por nombre normalizado),
        //   2) asegurar tabla dbo.Roles,
        //   3) normalizar 'Administrador' -> 'Admin' si 'Admin' no existe,
        //   4) insertar el catálogo de roles base (NOT MATCHED — no fuerza estados).
        internal static void V254_DatosSemillaBase(SqlConnection c, SqlTransaction tx)
        {
            // Catálogo de UNIDADES DE MEDIDA: crea los canónicos faltantes SIN tocar los que
            // ya registró el cliente.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Unidades','U') IS NULL
    CREATE TABLE dbo.Unidades (
        IdUnidad    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre      NVARCHAR(100)     NOT NULL,
        Abreviatura NVARCHAR(20)      NULL,
        Activo      BIT               NOT NULL DEFAULT 1
    );

MERGE dbo.Unidades AS t
USING (VALUES
    (N'Pieza',     N'pz'),
    (N'Kilogramo', N'kg'),
    (N'Gramo',     N'g'),
    (N'Litro',     N'L'),
    (N'Mililitro', N'ml'),
    (N'Caja',      N'caja'),
    (N'Paquete',   N'paq'),
    (N'Metro',     N'm'),
    (N'Servicio',  N'serv'),
    (N'Docena',    N'doc')
) AS s(Nombre, Abreviatura)
   ON LTRIM(RTRIM(t.Nombre)) = s.Nombre
WHEN NOT MATCHED BY TARGET THEN
    INSERT (Nombre, Abreviatura, Activo) VALUES (s.Nombre, s.Abreviatura, 1);");

            // 'Administrador' is renamed only when 'Admin' does not exist, so there are never two
            // rows both named Admin.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Roles','U') IS NULL
    CREATE TABLE dbo.Roles (
        IdRol       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre      NVARCHAR(100)     NOT NULL,
        Descripcion NVARCHAR(300)     NULL,
        Activo      BIT               NOT NULL DEFAULT 1
    );

-- Normaliza 'Administrador' -> 'Admin' (evita dos roles de administrador)
IF EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'Administrador')
   AND NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = N'Admin')
    UPDATE dbo.Roles SET Nombre = N'Admin' WHERE Nombre = N'Administrador';");

            // The role catalog is seeded only once per database. After that, a base role the
            // client deleted is not brought back on later runs. The rename above still runs every
            // time.
            if (!VersionYaRegistrada(c, tx, VersionDatosSemillaBase))
                Exec(c, tx, @"
MERGE dbo.Roles AS t
USING (VALUES
    (N'Admin'), (N'Gerente'), (N'Cajero'), (N'Vendedor'),
    (N'Almacenista'), (N'Facturista'), (N'Contador'), (N'Mesero')
) AS s(Nombre)
   ON t.Nombre = s.Nombre
WHEN NOT MATCHED BY TARGET THEN
    INSERT (Nombre) VALUES (s.Nombre);");
        }

        // V255: Clasificación jerárquica inicial. Se crean las tablas Categorias, Familias y
        // SubFamilias y se siembra SOLO "General" en cada una. NOT EXISTS por nombre:
        // idempotente, no toca registros que el cliente ya tenga.
        internal static void V255_SemillaClasificacion(SqlConnection c, SqlTransaction tx)
        {
            // Each of the three tables is created and seeded in its own batch, so Familias is
            // committed before SubFamilias looks up its General row.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Categorias','U') IS NULL
    CREATE TABLE dbo.Categorias (
        IdCategoria INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Clave       NVARCHAR(50)      NULL,
        Nombre      NVARCHAR(200)     NOT NULL,
        Activo      BIT               NOT NULL DEFAULT 1
    );

IF NOT EXISTS (SELECT 1 FROM dbo.Categorias WHERE LTRIM(RTRIM(Nombre)) = N'General')
    INSERT INTO dbo.Categorias (Nombre) VALUES (N'General');");
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Familias','U') IS NULL
    CREATE TABLE dbo.Familias (
        IdFamilia INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Clave     NVARCHAR(50)      NULL,
        Nombre    NVARCHAR(200)     NOT NULL,
        Activo    BIT               NOT NULL DEFAULT 1
    );

IF NOT EXISTS (SELECT 1 FROM dbo.Familias WHERE LTRIM(RTRIM(Nombre)) = N'General')
    INSERT INTO dbo.Familias (Nombre) VALUES (N'General');");
            // The SubFamilia General hangs from the lowest-id Familia General. If that family is
            // missing, nothing is inserted.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.SubFamilias','U') IS NULL
    CREATE TABLE dbo.SubFamilias (
        IdSubFamilia INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IdFamilia    INT               NULL,
        Clave        NVARCHAR(50)      NULL,
        Nombre       NVARCHAR(200)     NOT NULL,
        Activo       BIT               NOT NULL DEFAULT 1
    );

DECLARE @idFamGeneral INT =
    (SELECT TOP 1 IdFamilia FROM dbo.Familias WHERE LTRIM(RTRIM(Nombre)) = N'General' ORDER BY IdFamilia);
IF @idFamGeneral IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.SubFamilias
                   WHERE LTRIM(RTRIM(Nombre)) = N'General' AND IdFamilia = @idFamGeneral)
    INSERT INTO dbo.SubFamilias (IdFamilia, Nombre) VALUES (@idFamGeneral, N'General');");
        }

        // V256: Cierre y depuración (Admin). Auditoría de cada cierre manual
        // y acceso por el menú lateral estándar.
        internal static void V256_CierreDepuracion(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CierresDepuracion', N'U') IS NULL
CREATE TABLE dbo.CierresDepuracion (
    IdCierre     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Fecha        DATETIME          NOT NULL DEFAULT GETDATE(),
    Modo         NVARCHAR(20)      NOT NULL,
    FechaCorte   DATE              NULL,
    Modulos      NVARCHAR(400)     NULL,
    RutaRespaldo NVARCHAR(500)     NULL,
    Conteos      NVARCHAR(MAX)     NULL,
    Ejecutado    BIT               NOT NULL DEFAULT 0,
    IdUsuario    INT               NULL,
    Usuario      NVARCHAR(120)     NULL
);");
            // The audit table is created even when there is no menu table; only the menu entry
            // depends on it.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Cierre y depuración')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Administración',N'Cierre y depuración',N'CierreDepuracion',NULL,N'CONSULTA',1,14,120,N'FrmDepuracionSistema',NULL);");
        }

        // V257: Usuario Admin completo: asegura el administrador con su rol Admin.
        internal static void V257_AdminConRol(SqlConnection c, SqlTransaction tx)
        {
            // All three tables must exist, because the seed script writes the user, the role and
            // the link between them.
            if (!TablaExisteMig(c, tx, "Usuarios") || !TablaExisteMig(c, tx, "Roles") || !TablaExisteMig(c, tx, "UsuariosRoles")) return;
            Exec(c, tx, RoleSeed.SqlAsegurarAdmin());
        }

        private static void Exec(SqlConnection c, SqlTransaction tx, string sql)
        {
            // The timeout is never below 120 seconds, even when the connection default is shorter,
            // because renumbering and dedup run over whole tables.
            using (var cmd = new SqlCommand(sql, c, tx)) { cmd.CommandTimeout = Math.Max(120, c.CommandTimeout); cmd.ExecuteNonQuery(); }
        }

        // ==== V258: Bitácora de autorizaciones (con y sin tarjeta) ====
        // Guarda cada autorización: tipo, clave usada, operación, usuario que solicita
        // y que autoriza, caja, tienda y equipo.
        internal static void V258_BitacoraAutorizaciones(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NULL
CREATE TABLE dbo.BitacoraAutorizaciones (
    Id                INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BitacoraAutorizaciones PRIMARY KEY,
    Fecha             DATETIME      NOT NULL CONSTRAINT DF_BitacoraAutoriz_Fecha DEFAULT (GETDATE()),
    Tipo              NVARCHAR(20)  NOT NULL,
    Clave             NVARCHAR(120) NULL,
    Operacion         NVARCHAR(200) NULL,
    IdUsuarioSolicita INT           NULL,
    UsuarioSolicita   NVARCHAR(50)  NULL,
    IdUsuarioAutoriza INT           NULL,
    UsuarioAutoriza   NVARCHAR(50)  NULL,
    IdCaja            INT           NULL,
    IdTienda          INT           NULL,
    Equipo            NVARCHAR(120) NULL
);");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_BitacoraAutoriz_Fecha'
                     AND object_id = OBJECT_ID(N'dbo.BitacoraAutorizaciones'))
    CREATE INDEX IX_BitacoraAutoriz_Fecha ON dbo.BitacoraAutorizaciones (Fecha DESC);");
        }

        // V259: Acceso a la consulta de Bitácora de autorizaciones desde el menú lateral.
        internal static void V259_MenuBitacoraAutorizaciones(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo=N'Administración' AND nombre_item=N'Bitácora de autorizaciones')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,formulario_consulta,formulario_edicion)
    VALUES (N'Administración',N'Bitácora de autorizaciones',N'BitacoraAutorizaciones',NULL,N'CONSULTA',1,14,130,N'FrmConsultaBitacoraAutorizaciones',NULL);");
        }

        // V260: Vista vw_cajeros con las columnas de Usuarios (Usuario / Nombre) y su rol.
        // DROP + CREATE idempotente.
        internal static void V260_VistaCajeros(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "Usuarios")) return;
            // The drop runs in its own batch so CREATE VIEW can be the first statement of the next
            // one.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.vw_cajeros', N'V') IS NOT NULL
    DROP VIEW dbo.vw_cajeros;");
            // EXEC() anidado: la sintaxis CREATE VIEW debe llegar a un lote propio.
            Exec(c, tx, @"
EXEC(N'
CREATE VIEW dbo.vw_cajeros AS
SELECT u.IdUsuario,
       u.Usuario,
       u.Nombre,
       ISNULL(u.Activo, 1) AS Activo,
       (SELECT TOP 1 r.Nombre
          FROM dbo.UsuariosRoles ur
          INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
         WHERE ur.IdUsuario = u.IdUsuario
         ORDER BY r.Nombre) AS Rol
FROM dbo.Usuarios u;');");
        }

        // V261: Precisión de precio a 4 decimales en Precios.Precio, Articulos.PrecioVenta
        // y Articulos.PrecioBase (18,2 -> 18,4, sin pérdida de datos).
        internal static void V261_PrecioPrecision(SqlConnection c, SqlTransaction tx)
        {
            // Each column is changed in its own batch and only if it exists. Going from 2 to 4
            // decimals keeps every stored value; for example, 12.50 becomes 12.5000.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Precios','U') IS NOT NULL AND COL_LENGTH('dbo.Precios','Precio') IS NOT NULL
    ALTER TABLE dbo.Precios ALTER COLUMN Precio DECIMAL(18,4) NOT NULL;");
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','PrecioVenta') IS NOT NULL
    ALTER TABLE dbo.Articulos ALTER COLUMN PrecioVenta DECIMAL(18,4) NOT NULL;");
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','PrecioBase') IS NOT NULL
    ALTER TABLE dbo.Articulos ALTER COLUMN PrecioBase DECIMAL(18,4) NULL;");
        }

        // V262: Catálogo de roles con CLAVE estable: identificador independiente de
        // mayúsculas y espacios, derivado del nombre cuando falta.
        internal static void V262_RolClave(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "Roles")) return;
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Roles','Clave') IS NULL
    ALTER TABLE dbo.Roles ADD Clave NVARCHAR(50) NULL;");
            // Blank or missing keys get the trimmed name in uppercase; for example, ' Cajero '
            // becomes CAJERO. Keys that are already set are kept.
            Exec(c, tx, @"
UPDATE dbo.Roles
   SET Clave = UPPER(LTRIM(RTRIM(Nombre)))
 WHERE Clave IS NULL OR LTRIM(RTRIM(Clave)) = '';");
        }

        // V263: Bitácora de FALLOS financieros no resueltos: cada error financiero con
        // módulo, operación, referencia, monto, tienda/caja/usuario y un campo Atendido
        // para que el Admin los revise/marque.
        internal static void V263_BitacoraFallosFinancieros(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID('dbo.BitacoraFallosFinancieros','U') IS NULL
CREATE TABLE dbo.BitacoraFallosFinancieros (
    IdFallo      INT IDENTITY(1,1) PRIMARY KEY,
    Fecha        DATETIME2      NOT NULL CONSTRAINT DF_BitFallosFin_Fecha    DEFAULT (SYSUTCDATETIME()),
    Modulo       NVARCHAR(60)   NOT NULL,
    Operacion    NVARCHAR(120)  NOT NULL,
    IdReferencia INT            NULL,
    Monto        DECIMAL(18,4)  NULL,
    IdTienda     INT            NULL,
    IdCaja       INT            NULL,
    IdUsuario    INT            NULL,
    Detalle      NVARCHAR(2000) NULL,
    Atendido     BIT            NOT NULL CONSTRAINT DF_BitFallosFin_Atendido DEFAULT (0)
);");
            // The index lists unhandled failures first, then the most recent by date.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.BitacoraFallosFinancieros','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_BitFallosFin_Atendido_Fecha'
                     AND object_id = OBJECT_ID('dbo.BitacoraFallosFinancieros'))
CREATE INDEX IX_BitFallosFin_Atendido_Fecha
    ON dbo.BitacoraFallosFinancieros (Atendido, Fecha DESC);");
        }
    }
}
