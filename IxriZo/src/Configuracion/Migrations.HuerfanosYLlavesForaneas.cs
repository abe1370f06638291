/*
 * Schema migration steps for SQL Server that each run their commands on the connection and
 * transaction they are given. Every step can be rerun: tables, indexes, keys, permissions and menu
 * rows are created only when absent. V409 logs and repairs sales rows whose IdVenta points at a
 * missing sale, then adds the foreign keys WITH NOCHECK. V411 later validates any untrusted
 * single-column key. Both record keys they could not create or validate in the shared
 * EsquemaFkOmitida table. V410, V412 and V413 add a permission and its grants, a cash-movement
 * audit table and a menu entry.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// <summary>
    /// Runs three batches in a fixed order: create the log tables, repair orphans, then add the
    /// foreign keys. The key batch counts orphans again, so running it before the repair would only
    /// log omissions.
    /// </summary>
    internal static void V409_RepararHuerfanosDeVentas(SqlConnection c, SqlTransaction tx)
    {
        // EsquemaFkOmitida holds one row for each child column whose key was skipped. Huerfanos
        // holds the orphan count at the time it was skipped.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EsquemaFkOmitida', N'U') IS NULL
CREATE TABLE dbo.EsquemaFkOmitida (
    IdOmitida INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EsquemaFkOmitida PRIMARY KEY,
    Hijo      SYSNAME           NOT NULL,
    Columna   SYSNAME           NOT NULL,
    Padre     SYSNAME           NOT NULL,
    Huerfanos INT               NULL,
    Motivo    NVARCHAR(300)     NOT NULL,
    Fecha     DATETIME          NOT NULL CONSTRAINT DF_EsquemaFkOmitida_Fecha DEFAULT(GETDATE())
);");

        // EsquemaHuerfanosReparados stores one row for each distinct orphan value, with its row
        // count and whether the rows were deleted or unlinked.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EsquemaHuerfanosReparados', N'U') IS NULL
CREATE TABLE dbo.EsquemaHuerfanosReparados (
    IdReparado    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EsquemaHuerfanosReparados PRIMARY KEY,
    Tabla         SYSNAME       NOT NULL,
    Columna       SYSNAME       NOT NULL,
    Padre         SYSNAME       NOT NULL,
    ValorHuerfano INT           NULL,
    Filas         INT           NOT NULL,
    Accion        NVARCHAR(20)  NOT NULL,
    Fecha         DATETIME      NOT NULL CONSTRAINT DF_EsquemaHuerfanosReparados_Fecha DEFAULT(GETDATE())
);");

        // Each entry in @Rep is processed only if the child table, its column and the parent table
        // all exist. Otherwise it is skipped silently. Example: PagosVenta has two rows with
        // IdVenta 57 and sale 57 is gone. If the column is NOT NULL, one log row is written
        // (ValorHuerfano 57, Filas 2, Accion BORRADO) and both rows are deleted. If it is
        // nullable, the log says DESLIGADO and both IdVenta values become NULL. NULL pointers are
        // never treated as orphans.
        Exec(c, tx, @"
-- Familia de VENTAS: lo que quedo apuntando a un ticket que ya no existe.
-- La accion la decide la NULABILIDAD, y no es un detalle tecnico:
--   NOT NULL -> la fila no puede existir sin su venta (es un PUENTE) -> se borra.
--   NULL     -> la fila es el registro de un hecho real (un cargo con terminal, una
--               recarga, un asiento de CxC) -> se conserva y se le quita el puntero.
-- MovimientosClientes es el caso que manda: es el UNICO libro de cuentas por cobrar
-- y ahi no se borra nunca -- se corrige agregando, no quitando. Su saldo sale de
-- Cargo/Abono, no de IdVenta, asi que desligar no le mueve un peso a nadie.
DECLARE @Rep TABLE (Tabla SYSNAME, Col SYSNAME, Padre SYSNAME, PkPadre SYSNAME);
INSERT INTO @Rep VALUES
('FacturasVentas','IdVenta','Ventas','IdVenta'),
('FacturasVentasDetalle','IdVenta','Ventas','IdVenta'),
('PagosVenta','IdVenta','Ventas','IdVenta'),
('TransaccionesTerminal','IdVenta','Ventas','IdVenta'),
('RecargasEmida','IdVenta','Ventas','IdVenta'),
('MovimientosClientes','IdVenta','Ventas','IdVenta');

DECLARE @t SYSNAME, @c SYSNAME, @p SYSNAME, @pk SYSNAME, @sql NVARCHAR(MAX), @nulable BIT, @acc NVARCHAR(20);
DECLARE curR CURSOR LOCAL FAST_FORWARD FOR SELECT Tabla, Col, Padre, PkPadre FROM @Rep;
OPEN curR;
FETCH NEXT FROM curR INTO @t, @c, @p, @pk;
WHILE @@FETCH_STATUS = 0
BEGIN
    IF OBJECT_ID(N'dbo.' + QUOTENAME(@t), N'U') IS NOT NULL
   AND COL_LENGTH('dbo.' + QUOTENAME(@t), @c) IS NOT NULL
   AND OBJECT_ID(N'dbo.' + QUOTENAME(@p), N'U') IS NOT NULL
    BEGIN
        SELECT @nulable = c.is_nullable
        FROM sys.columns c
        WHERE c.object_id = OBJECT_ID(N'dbo.' + QUOTENAME(@t)) AND c.name = @c;

        -- (1) Bitacora ANTES de tocar nada: que id huerfano era y cuantas filas.
        --     Sin esto la reparacion es un borrado silencioso, que es justo lo que
        --     esta regla existe para evitar.
        SET @sql = N'
INSERT INTO dbo.EsquemaHuerfanosReparados (Tabla, Columna, Padre, ValorHuerfano, Filas, Accion)
SELECT @t, @c, @p, h.' + QUOTENAME(@c) + N', COUNT_BIG(*), @acc
FROM dbo.' + QUOTENAME(@t) + N' h
WHERE h.' + QUOTENAME(@c) + N' IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.' + QUOTENAME(@p) + N' p WHERE p.' + QUOTENAME(@pk) + N' = h.' + QUOTENAME(@c) + N')
GROUP BY h.' + QUOTENAME(@c) + N';';
        SET @acc = CASE WHEN @nulable = 1 THEN N'DESLIGADO' ELSE N'BORRADO' END;
        EXEC sp_executesql @sql,
             N'@t SYSNAME, @c SYSNAME, @p SYSNAME, @acc NVARCHAR(20)',
             @t = @t, @c = @c, @p = @p, @acc = @acc;

        -- (2) La reparacion.
        IF @nulable = 1
            SET @sql = N'UPDATE h SET h.' + QUOTENAME(@c) + N' = NULL FROM dbo.' + QUOTENAME(@t) + N' h WHERE h.';
        ELSE
            SET @sql = N'DELETE h FROM dbo.' + QUOTENAME(@t) + N' h WHERE h.';
        SET @sql = @sql + QUOTENAME(@c) + N' IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.' +
                   QUOTENAME(@p) + N' p WHERE p.' + QUOTENAME(@pk) + N' = h.' + QUOTENAME(@c) + N');';
        EXEC sp_executesql @sql;
    END
    FETCH NEXT FROM curR INTO @t, @c, @p, @pk;
END
CLOSE curR;
DEALLOCATE curR;");

        // A column is skipped if any foreign key already uses it, so a rerun does nothing. The
        // code creates IX_<table>_<column> (for example IX_FacturasVentas_IdVenta) only if no
        // index already has this column as its leading key. The name is cut to 128 characters, the
        // sysname limit. A column with orphans gets a new EsquemaFkOmitida row on each run. A
        // clean column gets its key, and its earlier omission rows are deleted. The FK name check
        // looks at sys.foreign_keys in every schema.
        Exec(c, tx, @"
-- (3) Ya limpio, se declara la FK que la V408 tuvo que omitir. Mismo guard: si en
--     ESTA base quedara un huerfano (otro origen que el purgado de ventas), se
--     vuelve a omitir con motivo en vez de tronar el arranque.
DECLARE @Fk2 TABLE (Hijo SYSNAME, Col SYSNAME, Padre SYSNAME, PkPadre SYSNAME);
INSERT INTO @Fk2 VALUES
('FacturasVentas','IdVenta','Ventas','IdVenta'),
('FacturasVentasDetalle','IdVenta','Ventas','IdVenta'),
('PagosVenta','IdVenta','Ventas','IdVenta'),
('TransaccionesTerminal','IdVenta','Ventas','IdVenta'),
('RecargasEmida','IdVenta','Ventas','IdVenta'),
('MovimientosClientes','IdVenta','Ventas','IdVenta');

DECLARE @h2 SYSNAME, @c2 SYSNAME, @p2 SYSNAME, @pk2 SYSNAME;
DECLARE @s2 NVARCHAR(MAX), @ix2 SYSNAME, @nom2 SYSNAME, @n2 INT;
DECLARE curF CURSOR LOCAL FAST_FORWARD FOR SELECT Hijo, Col, Padre, PkPadre FROM @Fk2;
OPEN curF;
FETCH NEXT FROM curF INTO @h2, @c2, @p2, @pk2;
WHILE @@FETCH_STATUS = 0
BEGIN
    IF OBJECT_ID(N'dbo.' + QUOTENAME(@h2), N'U') IS NOT NULL
   AND COL_LENGTH('dbo.' + QUOTENAME(@h2), @c2) IS NOT NULL
   AND OBJECT_ID(N'dbo.' + QUOTENAME(@p2), N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_key_columns fkc
                   JOIN sys.columns co ON co.object_id = fkc.parent_object_id AND co.column_id = fkc.parent_column_id
                   WHERE fkc.parent_object_id = OBJECT_ID(N'dbo.' + QUOTENAME(@h2)) AND co.name = @c2)
    BEGIN
        IF NOT EXISTS (
            SELECT 1 FROM sys.indexes i
            JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
            JOIN sys.columns co       ON co.object_id = i.object_id AND co.column_id = ic.column_id
            WHERE i.object_id = OBJECT_ID(N'dbo.' + QUOTENAME(@h2))
              AND ic.key_ordinal = 1 AND ic.is_included_column = 0 AND co.name = @c2)
        BEGIN
            SET @ix2 = LEFT(N'IX_' + @h2 + N'_' + @c2, 128);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.' + QUOTENAME(@h2)) AND name = @ix2)
            BEGIN
                SET @s2 = N'CREATE NONCLUSTERED INDEX ' + QUOTENAME(@ix2) + N' ON dbo.' +
                          QUOTENAME(@h2) + N'(' + QUOTENAME(@c2) + N');';
                EXEC sp_executesql @s2;
            END
        END

        SET @s2 = N'SELECT @out = COUNT_BIG(*) FROM dbo.' + QUOTENAME(@h2) + N' h WHERE h.' +
                  QUOTENAME(@c2) + N' IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.' +
                  QUOTENAME(@p2) + N' p WHERE p.' + QUOTENAME(@pk2) + N' = h.' + QUOTENAME(@c2) + N');';
        SET @n2 = 0;
        EXEC sp_executesql @s2, N'@out INT OUTPUT', @out = @n2 OUTPUT;

        IF @n2 > 0
            INSERT INTO dbo.EsquemaFkOmitida (Hijo, Columna, Padre, Huerfanos, Motivo)
            VALUES (@h2, @c2, @p2, @n2, N'siguen quedando huerfanos despues de reparar; revisar a mano');
        ELSE
        BEGIN
            SET @nom2 = LEFT(N'FK_' + @h2 + N'_' + @c2, 128);
            IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = @nom2)
            BEGIN
                -- NOCHECK por el mismo motivo que en la V408: el conteo de huerfanos de arriba ya
                -- dio cero, y el sello de confiable lo pone la V411 en segundo plano.
                SET @s2 = N'ALTER TABLE dbo.' + QUOTENAME(@h2) + N' WITH NOCHECK ADD CONSTRAINT ' +
                          QUOTENAME(@nom2) + N' FOREIGN KEY (' + QUOTENAME(@c2) +
                          N') REFERENCES dbo.' + QUOTENAME(@p2) + N'(' + QUOTENAME(@pk2) + N');';
                EXEC sp_executesql @s2;
            END
            DELETE FROM dbo.EsquemaFkOmitida WHERE Hijo = @h2 AND Columna = @c2;
        END
    END
    FETCH NEXT FROM curF INTO @h2, @c2, @p2, @pk2;
END
CLOSE curF;
DEALLOCATE curF;");
    }


    /// <summary>
    /// Adds the FUNC_VENTA_ELIMINAR_PARTIDA permission and grants it to everyone who already holds
    /// FUNC_VENTA_NUEVA. Each of the three blocks runs only when its table exists, so each block
    /// can apply or skip on its own.
    /// </summary>
    internal static void V410_PermisoBorrarPartidaVenta(SqlConnection c, SqlTransaction tx)
    {
        // The permission row goes in only if the key is missing, and it is inserted already
        // active.
        if (TablaExisteMig(c, tx, "FuncionesPermiso"))
        {
            // The description comes from RoleGuard. Only its first 200 characters are stored.
            string desc = Security.RoleGuard.DescripcionDe("FUNC_VENTA_ELIMINAR_PARTIDA");
            using (var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = @c)
    INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo) VALUES (@c, @m, @d, 1);", c, tx))
            {
                cmd.Parameters.AddWithValue("@c", "FUNC_VENTA_ELIMINAR_PARTIDA");
                cmd.Parameters.AddWithValue("@m", "Ventas");
                cmd.Parameters.AddWithValue("@d", desc.Length > 200 ? desc.Substring(0, 200) : desc);
                cmd.ExecuteNonQuery();
            }
        }

        // Se le da a todo el que ya podia fabricar una venta.
        if (TablaExisteMig(c, tx, "RolPermisos"))
        {
            // Copies the grant from role to role. Example: roles 1 and 3 hold FUNC_VENTA_NUEVA and
            // role 3 already has the new permission, so only role 1 gets a row. DISTINCT stops a
            // role that lists the source permission twice from getting two rows.
            using (var cmd = new SqlCommand(@"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, @destino
FROM dbo.RolPermisos rp
WHERE rp.Permiso = @origen
  AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                  WHERE x.IdRol = rp.IdRol AND x.Permiso = @destino);", c, tx))
            {
                cmd.Parameters.AddWithValue("@origen", "FUNC_VENTA_NUEVA");
                cmd.Parameters.AddWithValue("@destino", "FUNC_VENTA_ELIMINAR_PARTIDA");
                cmd.ExecuteNonQuery();
            }
        }

        // Same copy for direct user authorizations. Only active rows with a user are copied, and
        // every new row is inserted active. The NOT EXISTS check ignores Activo, so a user with an
        // inactive row for the new permission gets nothing.
        if (TablaExisteMig(c, tx, "Autorizaciones"))
        {
            using (var cmd = new SqlCommand(@"
INSERT INTO dbo.Autorizaciones (IdUsuario, Permiso, Activo)
SELECT DISTINCT a.IdUsuario, @destino, 1
FROM dbo.Autorizaciones a
WHERE a.Permiso = @origen AND a.Activo = 1 AND a.IdUsuario IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.Autorizaciones x
                  WHERE x.IdUsuario = a.IdUsuario AND x.Permiso = @destino);", c, tx))
            {
                cmd.Parameters.AddWithValue("@origen", "FUNC_VENTA_NUEVA");
                cmd.Parameters.AddWithValue("@destino", "FUNC_VENTA_ELIMINAR_PARTIDA");
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Validates dbo foreign keys that are enabled but untrusted, such as those added WITH NOCHECK
    /// by V409. Only keys with exactly one column are handled.
    /// </summary>
    internal static void V411_SellarLlavesForaneasConfiables(SqlConnection c, SqlTransaction tx)
    {
        // Same guarded creation as in V409, so this step can also run on a database where that
        // table is still missing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.EsquemaFkOmitida', N'U') IS NULL
CREATE TABLE dbo.EsquemaFkOmitida (
    IdOmitida INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EsquemaFkOmitida PRIMARY KEY,
    Hijo      SYSNAME           NOT NULL,
    Columna   SYSNAME           NOT NULL,
    Padre     SYSNAME           NOT NULL,
    Huerfanos INT               NULL,
    Motivo    NVARCHAR(300)     NOT NULL,
    Fecha     DATETIME          NOT NULL CONSTRAINT DF_EsquemaFkOmitida_Fecha DEFAULT(GETDATE())
);");

        // Solo las FK simples (una columna).
        Exec(c, tx, @"
DECLARE @nom SYSNAME, @h SYSNAME, @col SYSNAME, @p SYSNAME, @pk SYSNAME;
DECLARE @sql NVARCHAR(MAX), @n INT;

DECLARE curT CURSOR LOCAL FAST_FORWARD FOR
SELECT fk.name,
       OBJECT_NAME(fk.parent_object_id),
       cc.name,
       OBJECT_NAME(fk.referenced_object_id),
       rc.name
FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
JOIN sys.columns cc ON cc.object_id = fkc.parent_object_id     AND cc.column_id = fkc.parent_column_id
JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
WHERE fk.is_not_trusted = 1
  AND fk.is_disabled    = 0
  AND SCHEMA_NAME(fk.schema_id) = N'dbo'
  AND (SELECT COUNT(*) FROM sys.foreign_key_columns x
       WHERE x.constraint_object_id = fk.object_id) = 1;

OPEN curT;
FETCH NEXT FROM curT INTO @nom, @h, @col, @p, @pk;
WHILE @@FETCH_STATUS = 0
BEGIN
    SET @sql = N'SELECT @out = COUNT_BIG(*) FROM dbo.' + QUOTENAME(@h) + N' h WHERE h.' +
               QUOTENAME(@col) + N' IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.' +
               QUOTENAME(@p) + N' p WHERE p.' + QUOTENAME(@pk) + N' = h.' + QUOTENAME(@col) + N');';
    SET @n = 0;
    EXEC sp_executesql @sql, N'@out INT OUTPUT', @out = @n OUTPUT;

    IF @n > 0
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM dbo.EsquemaFkOmitida
                       WHERE Hijo = @h AND Columna = @col AND Motivo LIKE N'no se pudo sellar%')
            INSERT INTO dbo.EsquemaFkOmitida (Hijo, Columna, Padre, Huerfanos, Motivo)
            VALUES (@h, @col, @p, @n,
                    N'no se pudo sellar como confiable: hay filas apuntando a un renglon que no existe');
    END
    ELSE
    BEGIN
        SET @sql = N'ALTER TABLE dbo.' + QUOTENAME(@h) + N' WITH CHECK CHECK CONSTRAINT ' + QUOTENAME(@nom) + N';';
        EXEC sp_executesql @sql;
        DELETE FROM dbo.EsquemaFkOmitida
        WHERE Hijo = @h AND Columna = @col AND Motivo LIKE N'no se pudo sellar%';
    END

    FETCH NEXT FROM curT INTO @nom, @h, @col, @p, @pk;
END
CLOSE curT;
DEALLOCATE curT;");
    }


    /// <summary>
    /// Runs a scalar query and returns true only when the result is non-null and converts to 1. Any
    /// exception, including a failed conversion, gives false.
    /// </summary>
    private static bool EscalarBool(SqlConnection c, SqlTransaction tx, string sql)
    {
        try
        {
            using var cmd = new SqlCommand(sql, c, tx);
            object? r = cmd.ExecuteScalar();
            // Example: a result of 1 or "1" gives true; 0, 2, NULL or no row gives false.
            return r != null && r != DBNull.Value && Convert.ToInt32(r) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Creates an audit table for payment methods assigned to cash movements, plus a lookup index.
    /// </summary>
    internal static void V412_BitacoraFormaAsignadaMovimientoCaja(SqlConnection c, SqlTransaction tx)
    {
        // TablaOrigen is needed because IdMovimientoCaja alone is ambiguous across the two
        // movement tables named in the column comment. A NULL IdFormaPagoAnterior marks a movement
        // that had no payment method.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosCajaFormaAsignada', N'U') IS NULL
CREATE TABLE dbo.MovimientosCajaFormaAsignada (
    IdAsignacion      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_MovimientosCajaFormaAsignada PRIMARY KEY,
    IdMovimientoCaja  INT            NOT NULL,
    TablaOrigen       NVARCHAR(40)   NOT NULL,   -- 'movimientos_caja' o 'MovimientosCaja' (legado)
    IdFormaPagoAnterior INT          NULL,       -- NULL = estaba sin forma, que es el caso que se repara
    IdFormaPagoNueva  INT            NOT NULL,
    TipoMovimiento    NVARCHAR(30)   NULL,
    Monto             DECIMAL(18,2)  NULL,
    Motivo            NVARCHAR(300)  NULL,
    IdAperturaCorte   INT            NULL,
    IdUsuario         INT            NULL,
    Fecha             DATETIME       NOT NULL CONSTRAINT DF_MovCajaFormaAsig_Fecha DEFAULT (GETDATE())
);");
        // The index leads with TablaOrigen and then IdMovimientoCaja. That serves lookups of one
        // movement within one source table. The guard checks both the table and the index name, so
        // a rerun does nothing.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.MovimientosCajaFormaAsignada', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_MovCajaFormaAsig_Movimiento'
                     AND object_id = OBJECT_ID(N'dbo.MovimientosCajaFormaAsignada'))
CREATE INDEX IX_MovCajaFormaAsig_Movimiento
    ON dbo.MovimientosCajaFormaAsignada (TablaOrigen, IdMovimientoCaja);");
    }

    /// <summary>
    /// Adds the menu entry for the prototypes screen under Administración, with module order 14 and
    /// item order 140. The permission is set only if the column exists and is blank.
    /// </summary>
    internal static void V413_MenuPrototiposDevExpress(SqlConnection c, SqlTransaction tx)
    {
        // Without the menu table the whole step is skipped, and nothing is logged.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        // The entry is matched by module and item name. An existing row keeps its other values
        // unchanged.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Administración' AND nombre_item = N'Prototipos DevExpress')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (N'Administración',N'Prototipos DevExpress',N'PrototiposDevExpress',NULL,N'CONSULTA',1,14,140,
            N'FrmPrototiposDevExpress',NULL);");

        // permiso denormalizado, solo si esta vacio.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    UPDATE dbo.VistasPersonalizadas
       SET permiso = N'FUNC_CFG_SISTEMA'
     WHERE modulo = N'Administración'
       AND nombre_item = N'Prototipos DevExpress'
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'');");
    }

}
