/*
 * Keeps the times this database generates in line with the till's clock by routing every GETDATE()
 * through dbo.fn_HoraLocal(), whose minute offset comes from the Azure hour setting of the till.
 * Aplicar opens a connection, reads the current offset, hands the work to AplicarEn and logs the
 * outcome once through Anotar. AplicarEn reads the catalogue state with LeerEstado and then runs
 * three steps in a fixed order: AsegurarFuncionEn settles the function, ReemplazarDefaultsEn
 * converts the column defaults, and the SqlReescribirObjetos batch rewrites modules. Each step
 * waits at most MsEsperandoBloqueo for a lock, and RestaurarSesion resets the session settings
 * afterwards. Results are collected in ResultadoFuncion and ResultadoAplicar.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Data;

namespace IxriZo.Configuracion;

/// <summary>
/// Lleva el horario de la base de datos como al reloj de la caja.
///
/// 1. dbo.fn_HoraLocal(): la hora de la caja en la base, con el desfase en horas del Azure cuando está habilitado.
/// 2. Los DEFAULT de columna con GETDATE() se convierten en dbo.fn_HoraLocal().
/// 3. Las funciones, procedimientos almacenados, vistas y triggers con GETDATE() se reescriben con dbo.fn_HoraLocal().
///
/// COLACIONES. La detección de GETDATE() en las definiciones se hace con COLLATE Latin1_General_CI_AS, para no
/// depender de la colación de la base.
/// </summary>
public static class HorarioSqlHelper
{
    /// <summary>
    /// Creates the function with a zero-minute offset only when it is absent. The CREATE goes
    /// through EXEC because CREATE FUNCTION must start its own batch and so cannot sit directly
    /// under an IF.
    /// </summary>
    public const string SqlAsegurarFuncionSiFalta =
        @"
IF OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL
    EXEC('CREATE FUNCTION dbo.fn_HoraLocal() RETURNS datetime AS BEGIN RETURN DATEADD(MINUTE, 0, GETDATE()) END');";

    /// <summary>
    /// Walks every user view, procedure, function and trigger whose text contains GETDATE() in any
    /// letter case, skipping fn_HoraLocal itself. For each one it turns the leading CREATE into
    /// CREATE OR ALTER, swaps GETDATE() for dbo.fn_HoraLocal() and runs the new text. The inner
    /// loop accepts a CREATE only when whitespace follows it, then an optional OR ALTER, then the
    /// object's keyword; otherwise it searches again after that word. Example: "CREATE   PROCEDURE
    /// dbo.X" is cut at P, so STUFF yields "CREATE OR ALTER PROCEDURE dbo.X". Any object that fails
    /// keeps its GETDATE() and still counts afterwards.
    /// </summary>
    public const string SqlReescribirObjetos =
@"
SET NOCOUNT ON;
DECLARE @tipo CHAR(2), @nombre NVARCHAR(400), @def NVARCHAR(MAX), @kw NVARCHAR(10),
        @pos INT, @p2 INT, @desde INT, @ok BIT;
DECLARE cur CURSOR LOCAL FAST_FORWARD FOR
    SELECT o.type, QUOTENAME(SCHEMA_NAME(o.schema_id)) + N'.' + QUOTENAME(o.name), m.definition
    FROM sys.sql_modules m
    JOIN sys.objects o ON o.object_id = m.object_id
    WHERE o.is_ms_shipped = 0
      AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR')
      AND o.name <> N'fn_HoraLocal'
      AND m.definition COLLATE Latin1_General_CI_AS LIKE N'%GETDATE()%';
OPEN cur;
FETCH NEXT FROM cur INTO @tipo, @nombre, @def;
WHILE @@FETCH_STATUS = 0
BEGIN
    BEGIN TRY
        -- La palabra clave del objeto, para volver su CREATE un CREATE OR ALTER (PROC cubre PROCEDURE).
        SET @kw = CASE @tipo WHEN 'V' THEN N'VIEW' WHEN 'P' THEN N'PROC' WHEN 'TR' THEN N'TRIGGER' ELSE N'FUNCTION' END;
        SET @ok = 0; SET @desde = 1;
        WHILE @ok = 0
        BEGIN
            SET @pos = CHARINDEX(N'CREATE', @def COLLATE Latin1_General_CI_AS, @desde);
            IF @pos = 0 BREAK;
            SET @p2 = @pos + 6;
            WHILE @p2 <= LEN(@def) AND SUBSTRING(@def, @p2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                SET @p2 = @p2 + 1;
            IF @p2 > @pos + 6 AND UPPER(SUBSTRING(@def, @p2, 2)) = N'OR'
               AND SUBSTRING(@def, @p2 + 2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
            BEGIN
                SET @p2 = @p2 + 2;
                WHILE @p2 <= LEN(@def) AND SUBSTRING(@def, @p2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                    SET @p2 = @p2 + 1;
                IF UPPER(SUBSTRING(@def, @p2, 5)) = N'ALTER'
                   AND SUBSTRING(@def, @p2 + 5, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                BEGIN
                    SET @p2 = @p2 + 5;
                    WHILE @p2 <= LEN(@def) AND SUBSTRING(@def, @p2, 1) IN (N' ', CHAR(9), CHAR(10), CHAR(13))
                        SET @p2 = @p2 + 1;
                END
            END
            IF @p2 > @pos + 6 AND UPPER(SUBSTRING(@def, @p2, LEN(@kw))) = @kw SET @ok = 1;
            ELSE SET @desde = @pos + 6;
        END
        IF @ok = 1
        BEGIN
            SET @def = STUFF(@def, @pos, @p2 - @pos, N'CREATE OR ALTER ');
            SET @def = REPLACE(@def COLLATE Latin1_General_CI_AS, N'GETDATE()', N'dbo.fn_HoraLocal()');
            EXEC sp_executesql @def;
        END
    END TRY
    BEGIN CATCH
        -- Se omite sin frenar el resto: el siguiente arranque lo vuelve a intentar.
    END CATCH;
    FETCH NEXT FROM cur INTO @tipo, @nombre, @def;
END
CLOSE cur; DEALLOCATE cur;";

    /// <summary>
    /// Milliseconds to wait for a lock, used both as the session LOCK_TIMEOUT and as the
    /// sp_getapplock timeout in the batches below.
    /// </summary>
    public const int MsEsperandoBloqueo = 3000;

    /// <summary>
    /// Gives the offset in minutes for this till: 0 in local mode, when Azure is disabled or when
    /// reading the till time throws. Otherwise it returns the Azure hours times 60, so AzureHoras =
    /// -6 gives -360.
    /// </summary>
    static int OffsetMinutos()
    {
        try
        {
            if (IxriZo.Sincronizacion.ConexionRouter.EnModoLocal) return 0;
            var h = HoraCajaInstantanea.Actual;
            if (h.AzureHabilitado) return h.AzureHoras * 60;
        }
        catch { }
        return 0;
    }

    /// <summary>Solo crea dbo.fn_HoraLocal() (sin desfase) si falta, sin tocar los DEFAULT ni los procedimientos.</summary>
    public static void AsegurarFuncionSiFalta()
    {
        // Uses its own connection and only logs a warning on failure, so a caller is never stopped
        // by this call.
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("AsegurarFuncionSiFalta");
            using var cmd = new SqlCommand(SqlAsegurarFuncionSiFalta, cnn);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { AppLogger.Warn($"[HorarioSqlHelper] fn_HoraLocal: {ex.Message}"); }
    }

    /// <summary>Cuántos objetos de la base siguen con GETDATE().</summary>
    public static int ObjetosConGetdate(SqlConnection cnn, SqlTransaction tx = null, int? segundos = null)
    {
        // Uses the same filter as the cursor in SqlReescribirObjetos, so after a rewrite it counts
        // exactly the objects that did not accept it.
        using var cmd = new SqlCommand(
            @"
SELECT COUNT(*)
FROM sys.sql_modules m
JOIN sys.objects o ON o.object_id = m.object_id
WHERE o.is_ms_shipped = 0
  AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR')
  AND o.name <> N'fn_HoraLocal'
  AND m.definition COLLATE Latin1_General_CI_AS LIKE N'%GETDATE()%';", cnn, tx);
        // The timeout is changed only when a value is given; otherwise the command keeps its
        // default.
        if (segundos.HasValue) cmd.CommandTimeout = (int)segundos;
        // COUNT(*) always returns one row; the null fallback only covers an empty scalar result.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Reads the whole state in one round trip. Definicion is null when the function does not
    /// exist, and DefaultsConFuncion counts the defaults that depend on the function, which are the
    /// ones that must be dropped to alter it.
    /// </summary>
    public static EstadoBase LeerEstado(SqlConnection cnn, SqlTransaction tx = null, int? segundos = null)
    {
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL THEN 0 ELSE 1 END AS Existe,
       OBJECT_DEFINITION(OBJECT_ID(N'dbo.fn_HoraLocal', N'FN')) AS Definicion,
       (SELECT COUNT(*) FROM sys.default_constraints
        WHERE definition COLLATE Latin1_General_CI_AS LIKE N'%GETDATE()%') AS DefaultsConGetdate,
       (SELECT COUNT(*) FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id
        WHERE o.is_ms_shipped = 0 AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR')
          AND o.name <> N'fn_HoraLocal'
          AND m.definition COLLATE Latin1_General_CI_AS LIKE N'%GETDATE()%') AS ObjetosConGetdate,
       (SELECT COUNT(*) FROM sys.default_constraints dc
        WHERE EXISTS (SELECT 1 FROM sys.sql_expression_dependencies d
                      WHERE d.referencing_id = dc.object_id
                        AND d.referenced_id = OBJECT_ID(N'dbo.fn_HoraLocal', N'FN'))) AS DefaultsConFuncion;", cnn, tx);
        if (segundos.HasValue) cmd.CommandTimeout = (int)segundos;
        using var rd = cmd.ExecuteReader();
        // The SELECT has no FROM and returns only aggregates, so it yields exactly one row and the
        // result of Read is not checked.
        rd.Read();
        return new EstadoBase
        {
            Existe = Convert.ToInt32(rd["Existe"]) == 1,
            Definicion = rd["Definicion"] is DBNull ? (string)null : Convert.ToString(rd["Definicion"]),
            DefaultsConGetdate = Convert.ToInt32(rd["DefaultsConGetdate"]),
            ObjetosConGetdate = Convert.ToInt32(rd["ObjetosConGetdate"]),
            DefaultsConFuncion = Convert.ToInt32(rd["DefaultsConFuncion"])
        };
    }

    /// <summary>Las decisiones sobre dbo.fn_HoraLocal() para esta caja, sin y con explícito. Si la base no está
    /// disponible devuelve null.</summary>
    public static (HoraLocalFuncion.Decision Teléfono, HoraLocalFuncion.Decision Caja)? DecisionesParaEstaCaja()
    {
        // Decides without changing anything: the first decision is computed with explicito false
        // and the second with true, both on the same offset and the same read of the database.
        try
        {
            // The offset is read before the connection opens, so a connection failure cannot
            // affect it.
            int o = OffsetMinutos();
            using var cnn = SqlConnectionFactory.OpenNew("DecisionesParaEstaCaja");
            var e = LeerEstado(cnn);
            return (HoraLocalFuncion.Decidir(o, false, e.Existe, e.Definicion),
                    HoraLocalFuncion.Decidir(o, true, e.Existe, e.Definicion));
        }
        catch (Exception ex) { AppLogger.Debug($"[HorarioSqlHelper] no se pudo leer dbo.fn_HoraLocal(): {ex.Message}"); return null; }
    }

    /// <summary>Abre una conexión y trae la base al estado en el que debería estar dado el reloj de la caja. Al final
    /// el resumen se anota en el log una sola vez.</summary>
    public static ResultadoAplicar Aplicar(bool explicito = false, int? segundosRecorrido = null)
    {
        // Computed outside the try so that the failure result below can still report the till's
        // offset.
        int o = OffsetMinutos();
        ResultadoAplicar resultado;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("Aplicar");
            resultado = AplicarEn(cnn, null, o, explicito, segundosRecorrido);
        }
        catch (Exception ex)
        {
            // A connection failure leaves the default defaults and objects fields:
            // ObjetosConGetdate stays -1, which Resumen does not reach because ErrorConexion is
            // set.
            resultado = new ResultadoAplicar
            {
                Explicito = explicito,
                DesfaseCaja = o,
                ErrorConexion = ex.Message,
                Funcion = new ResultadoFuncion { Estado = EstadoFuncion.Fallo, Detalle = ex.Message }
            };
        }
        // This is the single place where the outcome is logged.
        Anotar(resultado);
        return resultado;
    }

    /// <summary>Trae ESTA BASE al estado en el que debería estar dado el reloj de la caja: primero fn_HoraLocal(),
    /// después los DEFAULT con GETDATE() y al final los objetos con GETDATE(). Lo que no se puede hacer porque otra
    /// sesión tiene ocupado lo que hace falta queda como estaba y se reintenta en el próximo turno.</summary>
    public static ResultadoAplicar AplicarEn(SqlConnection cnn, SqlTransaction tx, int desfaseCaja,
                                             bool explicito, int? segundosRecorrido = null)
    {
        // ObjetosConGetdate starts at -1 and only becomes a real count once the objects step
        // finishes, so -1 means the objects were not checked.
        var r = new ResultadoAplicar { Explicito = explicito, DesfaseCaja = desfaseCaja };

        EstadoBase estado = null;
        string errorEstado = "";
        // A failed read does not stop the run. The later steps then run unconditionally because
        // nothing says they can be skipped.
        try { estado = LeerEstado(cnn, tx, segundosRecorrido); }
        catch (Exception ex)
        {
            errorEstado = ex.Message;
            AppLogger.Debug($"[HorarioSqlHelper] leer estado: {ex.Message}");
        }
        if (estado == null)
        {
            // The function is left untouched when its current definition is unknown, since
            // deciding requires it.
            r.Funcion = new ResultadoFuncion { Estado = EstadoFuncion.SinLeer, Detalle = errorEstado };
        }
        else
        {
            // Any exception, lock losses included, is turned into a result, so the defaults and
            // objects steps still run.
            try { r.Funcion = AsegurarFuncionEn(cnn, tx, desfaseCaja, explicito, estado); }
            catch (Exception ex) { r.Funcion = DeExcepcion(ex, null); }
        }

        // The defaults step is skipped only when a successful read found no default containing
        // GETDATE().
        if (estado == null || estado.DefaultsConGetdate > 0)
        {
            try
            {
                // Example: 5 defaults to convert where one table is held by another session gives
                // hechos 4, contencion 1, and the message of that one as primero.
                var (hechos, fallidos, contencion, primero) = ReemplazarDefaultsEn(cnn, tx);
                r.DefaultsConvertidos = hechos;
                r.DefaultsFallidos = fallidos;
                r.DefaultsEnContencion = contencion;
                r.ErrorDefaults = primero;
            }
            catch (Exception ex) { r.ErrorDefaults = ex.Message; }
            finally { RestaurarSesion(cnn, tx); }
        }

        if (estado == null || estado.ObjetosConGetdate > 0)
        {
            try
            {
                try
                {
                    // XACT_ABORT stays OFF so that a failing ALTER is caught by the script's
                    // TRY/CATCH and the cursor moves on. The low deadlock priority and lock
                    // timeout make this session give way to others instead of holding them.
                    using (var cmd = new SqlCommand(
                        $"SET XACT_ABORT OFF; SET DEADLOCK_PRIORITY LOW; SET LOCK_TIMEOUT {MsEsperandoBloqueo};"
                        + SqlReescribirObjetos, cnn, tx))
                    {
                        // Gives the rewrite at least 120 seconds, or more if the caller asks for
                        // it.
                        cmd.CommandTimeout = Math.Max(120, segundosRecorrido ?? 0);
                        cmd.ExecuteNonQuery();
                    }
                }
                finally { RestaurarSesion(cnn, tx); }
                // Recounts after the rewrite: a value above zero means some objects kept GETDATE()
                // and will be tried on the next run.
                r.ObjetosConGetdate = ObjetosConGetdate(cnn, tx, segundosRecorrido);
            }
            catch (Exception ex) { r.ErrorObjetos = ex.Message; }
        }
        else r.ObjetosConGetdate = 0;

        return r;
    }

    /// <summary>Trae dbo.fn_HoraLocal() de la base dada al estado que toca.
    ///
    /// Si hay que cambiarla, lo hace en una transacción que quita y repone los DEFAULT que la leen. Si otra caja la
    /// cambió entre la lectura y el cambio, se vuelve a leer y se decide una vez más.</summary>
    public static ResultadoFuncion AsegurarFuncionEn(SqlConnection cnn, SqlTransaction tx, int desfaseCaja,
                                                     bool explicito, EstadoBase estado = null)
    {
        // A second round exists only for CAMBIO_CONCURRENTE: the state is re-read and the decision
        // is made again once.
        const int intentos = 2;
        for (int ronda = 1; ronda <= intentos; ronda++)
        {
            // The first round uses the state the caller already read, when there is one.
            if (estado == null) estado = LeerEstado(cnn, tx);
            var d   = HoraLocalFuncion.Decidir(desfaseCaja, explicito, estado.Existe, estado.Definicion);

            // Nada and NoTocar return without opening a transaction or taking the application
            // lock.
            if (d.Accion == HoraLocalFuncion.Accion.Nada)
                return new ResultadoFuncion { Estado = EstadoFuncion.AlDia, Decision = d, DesfaseFinal = d.DesfaseBase };
            if (d.Accion == HoraLocalFuncion.Accion.NoTocar)
                return new ResultadoFuncion { Estado = EstadoFuncion.NoSeToco, Decision = d, DesfaseFinal = d.DesfaseBase };

            string estadoEjecutado;
            int recreados;
            string detalle;
            // The definition read here goes into the batch, which compares it with the live one to
            // detect a change made by another session since the read.
            try { (estadoEjecutado, recreados, detalle) = EjecutarCambio(cnn, tx, d.DesfaseDestino, estado.Definicion); }
            catch (Exception ex) { return DeExcepcion(ex, d); }

            switch (estadoEjecutado)
            {
                case "CREADA":
                    return new ResultadoFuncion { Estado = EstadoFuncion.Creada, Decision = d, DesfaseFinal = d.DesfaseDestino };
                case "CAMBIADA":
                    return new ResultadoFuncion { Estado = EstadoFuncion.Cambiada, Decision = d,
                                                  DesfaseFinal = d.DesfaseDestino, DefaultsRecreados = recreados };
                case "OCUPADA":
                    return new ResultadoFuncion { Estado = EstadoFuncion.Ocupada, Decision = d,
                                                  DesfaseFinal = d.DesfaseBase,
                                                  Detalle = "otra caja la estaba cambiando en ese momento" };
                case "BLOQUEADA":
                    return new ResultadoFuncion { Estado = EstadoFuncion.Bloqueada, Decision = d,
                                                  DesfaseFinal = d.DesfaseBase, Detalle = detalle };
                case "CAMBIO_CONCURRENTE":
                    // Clearing the state forces LeerEstado on the next round. On the last round
                    // the run ends without retrying further.
                    if (ronda < intentos) { estado = null; continue; }
                    return new ResultadoFuncion { Estado = EstadoFuncion.CambioConcurrente, Decision = d,
                                                  Detalle = "otra caja la cambió dos veces mientras se decidía" };
                default:
                    return new ResultadoFuncion { Estado = EstadoFuncion.Fallo, Decision = d,
                                                  Detalle = $"respuesta inesperada del servidor: «{estadoEjecutado}»" };
            }
        }
        // Every case of the switch returns, and continue is only reached while another round
        // remains, so the loop never exits normally.
        return null; // inalcanzable
    }

    /// <summary>
    /// Runs SqlCambiarFuncion and returns the single row it answers with: state, number of defaults
    /// recreated, and detail.
    /// </summary>
    static (string Estado, int Recreados, string Detalle) EjecutarCambio(SqlConnection cnn, SqlTransaction txAjena,
                                                                          int desfaseDestino, string definicionLeida)
    {
        // With a caller's transaction the work joins it, and committing is left to the caller.
        // Without one, a local transaction is opened because the application lock is owned by the
        // transaction.
        SqlTransaction tx = txAjena == null ? cnn.BeginTransaction() : null;
        try
        {
            (string Estado, int Recreados, string Detalle) r;
            using (var cmd = new SqlCommand(SqlCambiarFuncion, cnn, txAjena ?? tx))
            {
                cmd.CommandTimeout = 120;
                // The body goes after CREATE or CREATE OR ALTER inside the batch, so it must start
                // right after that keyword.
                cmd.Parameters.Add("@cuerpo", SqlDbType.NVarChar, -1).Value = HoraLocalFuncion.Cuerpo(desfaseDestino);
                cmd.Parameters.Add("@defLeida", SqlDbType.NVarChar, -1).Value = (object)definicionLeida ?? DBNull.Value;
                using (var rd = cmd.ExecuteReader())
                {
                    // The batch ends with a SELECT unless it threw, so a missing row is treated as
                    // an error.
                    if (!rd.Read()) throw new InvalidOperationException("el servidor no contestó el estado de dbo.fn_HoraLocal()");
                    r = (Estado: rd.GetString(0), Recreados: rd.GetInt32(1),
                         Detalle: rd.IsDBNull(2) ? "" : rd.GetString(2));
                }
            }
            if (tx != null)
            {
                // Only CREADA and CAMBIADA commit. The other outcomes roll back, which also
                // releases the application lock.
                if (r.Estado == "CREADA" || r.Estado == "CAMBIADA") tx.Commit();
                else tx.Rollback();
            }
            return r;
        }
        finally
        {
            // On an exception the local transaction was never committed, and disposing it rolls it
            // back.
            tx?.Dispose();
            // Always resets the session, since a THROW in the batch skips its own reset at the
            // end.
            RestaurarSesion(cnn, txAjena);
        }
    }

    /// <summary>
    /// Returns the four counters that SqlConvertirDefaults selects at its end; a missing row is
    /// reported as nothing converted with an explanatory message.
    /// </summary>
    public static (int Convertidos, int Fallidos, int Contencion, string PrimerError) ReemplazarDefaultsEn(
        SqlConnection cnn, SqlTransaction tx)
    {
        using var cmd = new SqlCommand(SqlConvertirDefaults, cnn, tx);
        cmd.CommandTimeout = 120;
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return (0, 0, 0, "el servidor no contestó cuántos DEFAULT convirtió");
        return (rd.GetInt32(0), rd.GetInt32(1), rd.GetInt32(2), rd.IsDBNull(3) ? "" : rd.GetString(3));
    }

    /// <summary>
    /// Serialises changes to fn_HoraLocal across sessions with an exclusive application lock held
    /// by the transaction. After that it proceeds in order: it gives up if the lock is not granted,
    /// reports a concurrent change if the live definition differs byte for byte from the one read,
    /// creates the function if absent, and otherwise refuses when a schema-bound non-default object
    /// reads it. If none of these applies, it drops the dependent defaults, alters the function and
    /// adds the defaults back with the same names and definitions. The comparison is done as
    /// VARBINARY so that the collation cannot treat a case-only change as equal, and a missing
    /// function compares as 0x on both sides. The mismatch check THROWs with XACT_ABORT ON, so the
    /// caller's rollback also undoes the ALTER of the function.
    /// </summary>
    static readonly string SqlCambiarFuncion =
$@"
SET NOCOUNT ON;
SET XACT_ABORT ON;
SET DEADLOCK_PRIORITY LOW;
SET LOCK_TIMEOUT {MsEsperandoBloqueo};

DECLARE @estado NVARCHAR(30) = N'', @recreados INT = 0, @detalle NVARCHAR(800) = NULL,
        @r INT, @sql NVARCHAR(MAX), @i INT, @n INT = 0;
DECLARE @deps TABLE (n INT IDENTITY(1,1) PRIMARY KEY, esquema SYSNAME NOT NULL, tabla SYSNAME NOT NULL,
                     columna SYSNAME NOT NULL, nombre SYSNAME NOT NULL, definicion NVARCHAR(MAX) NOT NULL);

EXEC @r = sp_getapplock @Resource = N'IxriZo.fn_HoraLocal', @LockMode = N'Exclusive',
                        @LockOwner = N'Transaction', @LockTimeout = {MsEsperandoBloqueo};
IF @r < 0
    SET @estado = N'OCUPADA';
ELSE IF ISNULL(CAST(OBJECT_DEFINITION(OBJECT_ID(N'dbo.fn_HoraLocal', N'FN')) AS VARBINARY(MAX)), 0x)
     <> ISNULL(CAST(@defLeida AS VARBINARY(MAX)), 0x)
    SET @estado = N'CAMBIO_CONCURRENTE';
ELSE IF OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL
BEGIN
    SET @sql = N'CREATE ' + @cuerpo;
    EXEC sp_executesql @sql;
    SET @estado = N'CREADA';
END
ELSE
BEGIN
    -- Solo los DEFAULT se saben quitar y reponer tal cual. Una columna calculada o un CHECK que la
    -- lean también impiden el ALTER, y rehacerlos a ciegas no es seguro: se dice cuál y no se toca nada.
    -- type_desc viene con la colación del catálogo y los nombres con la de la base: sin el COLLATE,
    -- en una base con otra colación (Azure nace en SQL_Latin1_General_CP1_CI_AS) la suma truena (451).
    SELECT TOP (1) @detalle = o.type_desc COLLATE DATABASE_DEFAULT + N' '
           + QUOTENAME(SCHEMA_NAME(o.schema_id)) + N'.' + QUOTENAME(o.name)
           + CASE WHEN d.referencing_minor_id > 0
                  THEN N'.' + QUOTENAME(COL_NAME(d.referencing_id, d.referencing_minor_id)) ELSE N'' END
    FROM sys.sql_expression_dependencies d
    JOIN sys.objects o ON o.object_id = d.referencing_id
    WHERE d.referenced_id = OBJECT_ID(N'dbo.fn_HoraLocal', N'FN')
      AND d.is_schema_bound_reference = 1
      AND NOT EXISTS (SELECT 1 FROM sys.default_constraints dc WHERE dc.object_id = d.referencing_id)
    ORDER BY o.name;

    IF @detalle IS NOT NULL
        SET @estado = N'BLOQUEADA';
    ELSE
    BEGIN
        INSERT @deps (esquema, tabla, columna, nombre, definicion)
        SELECT s.name, t.name, c.name, dc.name, dc.definition
        FROM sys.default_constraints dc
        JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
        JOIN sys.tables  t ON t.object_id = dc.parent_object_id
        JOIN sys.schemas s ON s.schema_id = t.schema_id
        WHERE EXISTS (SELECT 1 FROM sys.sql_expression_dependencies d
                      WHERE d.referencing_id = dc.object_id
                        AND d.referenced_id = OBJECT_ID(N'dbo.fn_HoraLocal', N'FN'))
        ORDER BY s.name, t.name, dc.name;
        SET @n = @@ROWCOUNT;

        SET @i = 1;
        WHILE @i <= @n
        BEGIN
            SELECT @sql = N'ALTER TABLE ' + QUOTENAME(esquema) + N'.' + QUOTENAME(tabla)
                        + N' DROP CONSTRAINT ' + QUOTENAME(nombre) + N';'
            FROM @deps WHERE n = @i;
            EXEC sp_executesql @sql;
            SET @i += 1;
        END

        SET @sql = N'CREATE OR ALTER ' + @cuerpo;
        EXEC sp_executesql @sql;

        SET @i = 1;
        WHILE @i <= @n
        BEGIN
            SELECT @sql = N'ALTER TABLE ' + QUOTENAME(esquema) + N'.' + QUOTENAME(tabla)
                        + N' ADD CONSTRAINT ' + QUOTENAME(nombre) + N' DEFAULT ' + definicion
                        + N' FOR ' + QUOTENAME(columna) + N';'
            FROM @deps WHERE n = @i;
            EXEC sp_executesql @sql;
            SET @i += 1;
        END

        -- Los que se quitaron son los que volvieron; si no cuadra, se revierte TODO, función incluida.
        IF (SELECT COUNT(*) FROM sys.default_constraints dc
            WHERE EXISTS (SELECT 1 FROM sys.sql_expression_dependencies d
                          WHERE d.referencing_id = dc.object_id
                            AND d.referenced_id = OBJECT_ID(N'dbo.fn_HoraLocal', N'FN'))) <> @n
            THROW 50000, N'dbo.fn_HoraLocal: los DEFAULT repuestos no son los que se quitaron; se revierte todo.', 1;

        SET @recreados = @n;
        SET @estado = N'CAMBIADA';
    END
END

SET XACT_ABORT OFF; SET DEADLOCK_PRIORITY NORMAL; SET LOCK_TIMEOUT -1;
SELECT @estado AS Estado, @recreados AS Recreados, @detalle AS Detalle;";

    // Cada DEFAULT se convierte en su propia transacción: si uno no se puede porque otra sesión tiene la tabla
    // ocupada, los que ya se convirtieron quedan convertidos y ese se cuenta aparte.
    static readonly string SqlConvertirDefaults =
$@"
SET NOCOUNT ON;
SET XACT_ABORT ON;
SET DEADLOCK_PRIORITY LOW;
SET LOCK_TIMEOUT {MsEsperandoBloqueo};

DECLARE @anidada BIT = CASE WHEN @@TRANCOUNT > 0 THEN 1 ELSE 0 END;
DECLARE @l TABLE (n INT IDENTITY(1,1) PRIMARY KEY, esquema SYSNAME NOT NULL, tabla SYSNAME NOT NULL,
                  columna SYSNAME NOT NULL, nombre SYSNAME NOT NULL, definicion NVARCHAR(MAX) NOT NULL);
INSERT @l (esquema, tabla, columna, nombre, definicion)
SELECT s.name, t.name, c.name, dc.name, dc.definition
FROM sys.default_constraints dc
JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
JOIN sys.tables  t ON t.object_id = dc.parent_object_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE dc.definition COLLATE Latin1_General_CI_AS LIKE N'%GETDATE()%'
ORDER BY s.name, t.name, dc.name;

DECLARE @n INT = @@ROWCOUNT, @i INT = 1, @hechos INT = 0, @fallidos INT = 0, @contencion INT = 0,
        @primero NVARCHAR(800) = NULL, @err INT, @msg NVARCHAR(2048),
        @esquema SYSNAME, @tabla SYSNAME, @col SYSNAME, @dc SYSNAME, @def NVARCHAR(MAX), @sql NVARCHAR(MAX);

WHILE @i <= @n
BEGIN
    SELECT @esquema = esquema, @tabla = tabla, @col = columna, @dc = nombre, @def = definicion
    FROM @l WHERE n = @i;
    SET @def = REPLACE(@def COLLATE Latin1_General_CI_AS, N'GETDATE()', N'dbo.fn_HoraLocal()');
    BEGIN TRY
        IF @anidada = 1 SAVE TRANSACTION hora_local_default; ELSE BEGIN TRANSACTION;
        SET @sql = N'ALTER TABLE ' + QUOTENAME(@esquema) + N'.' + QUOTENAME(@tabla)
                 + N' DROP CONSTRAINT ' + QUOTENAME(@dc) + N';';
        EXEC sp_executesql @sql;
        SET @sql = N'ALTER TABLE ' + QUOTENAME(@esquema) + N'.' + QUOTENAME(@tabla)
                 + N' ADD CONSTRAINT ' + QUOTENAME(@dc) + N' DEFAULT ' + @def + N' FOR ' + QUOTENAME(@col) + N';';
        EXEC sp_executesql @sql;
        IF @anidada = 0 COMMIT TRANSACTION;
        SET @hechos += 1;
    END TRY
    BEGIN CATCH
        SELECT @err = ERROR_NUMBER(), @msg = ERROR_MESSAGE();
        -- Dentro de una transacción ajena, XACT_ABORT ya la condenó: no se puede seguir en ella.
        IF @anidada = 1 THROW;
        IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
        IF @err IN (1205, 1222) SET @contencion += 1; ELSE SET @fallidos += 1;
        IF @primero IS NULL
            SET @primero = QUOTENAME(@tabla) + N'.' + QUOTENAME(@col) + N': ' + CAST(@err AS NVARCHAR(12)) + N' ' + @msg;
    END CATCH;
    SET @i += 1;
END

SET XACT_ABORT OFF; SET DEADLOCK_PRIORITY NORMAL; SET LOCK_TIMEOUT -1;
SELECT @hechos AS Convertidos, @fallidos AS Fallidos, @contencion AS Contencion, @primero AS PrimerError;";

    /// <summary>Cómo terminó el intento de dejar dbo.fn_HoraLocal() con el desfase que toca.</summary>
    public enum EstadoFuncion
    {
        /// <summary>
        /// Member order matters: ResultadoFuncion.AlDia covers AlDia through Cambiada and NoSePudo
        /// covers Ocupada onwards, so NoSeToco falls in neither.
        /// </summary>
        AlDia,            // ya tenía el desfase que toca
        Creada,           // no existía: se creó con el desfase que toca
        Cambiada,         // existía y tenía otro desfase: se cambió (se quitaron y repusieron los DEFAULT)
        NoSeToco,         // la decisión fue no tocarla
        Ocupada,          // otra caja la estaba cambiando: el próximo turno vuelve a probar
        CambioConcurrente, // otra caja la cambió dos veces seguidas: el recorrido se termina y el próximo turno revisa
        Bloqueada,        // un objeto que no es un DEFAULT la lee: no se rehace a ciegas
        Contencion,       // otro proceso ganó el bloqueo: el próximo turno lo reintenta
        SinLeer,          // la base no se pudo leer: no se tocó nada, se reintenta después
        Fallo             // un error que no se esperaba distinto de perder una carrera
    }

    /// <summary>
    /// Outcome of one attempt on fn_HoraLocal. Decision may be null when the failure happened
    /// before deciding, and DesfaseFinal is null when the resulting offset is unknown.
    /// </summary>
    public sealed class ResultadoFuncion
    {
        public EstadoFuncion Estado { get; init; }
        public HoraLocalFuncion.Decision Decision { get; init; }
        public int DefaultsRecreados { get; init; }
        public int? DesfaseFinal { get; init; }
        public string Detalle { get; init; } = "";

        /// <summary>Si fn_HoraLocal() quedó con el desfase que toca, tuviera o no que cambiarse ahora.</summary>
        public bool AlDia => Estado <= EstadoFuncion.Cambiada;
        /// <summary>
        /// True from Ocupada to Fallo, meaning the function may still have the old offset and a
        /// later run retries.
        /// </summary>
        public bool NoSePudo => Estado >= EstadoFuncion.Ocupada;

        /// <summary>
        /// Builds the log text for each state; Cambiada shows the base offset from the decision as
        /// the old value.
        /// </summary>
        public string Texto()
        {
            switch (Estado)
            {
                case EstadoFuncion.AlDia:
                    return $"dbo.fn_HoraLocal() al día ({HoraLocalFuncion.Texto(DesfaseFinal)})";
                case EstadoFuncion.Creada:
                    return $"dbo.fn_HoraLocal() creada con {HoraLocalFuncion.Texto(DesfaseFinal)}";
                case EstadoFuncion.Cambiada:
                    return $"dbo.fn_HoraLocal() pasó de {HoraLocalFuncion.Texto(Decision?.DesfaseBase)} a "
                         + $"{HoraLocalFuncion.Texto(DesfaseFinal)} ({DefaultsRecreados} DEFAULT quitados y repuestos)";
                case EstadoFuncion.NoSeToco:
                    return $"dbo.fn_HoraLocal() no se tocó: {Decision?.Motivo}";
                case EstadoFuncion.Ocupada:
                    return "dbo.fn_HoraLocal(): otra caja la estaba cambiando en ese momento";
                case EstadoFuncion.CambioConcurrente:
                    return "dbo.fn_HoraLocal(): otra caja la cambió mientras se decidía; se revisa en el siguiente arranque";
                case EstadoFuncion.Bloqueada:
                    return $"dbo.fn_HoraLocal() no se pudo cambiar: la lee {Detalle}, que no es un DEFAULT y no se rehace a ciegas";
                case EstadoFuncion.Contencion:
                    return $"dbo.fn_HoraLocal() cedió el paso a otra caja ({Detalle}); se reintenta en el siguiente arranque";
                case EstadoFuncion.SinLeer:
                    return $"dbo.fn_HoraLocal() no se tocó: no se pudo leer cómo está en la base ({Detalle})";
                default:
                    return $"dbo.fn_HoraLocal() no se pudo cambiar: {Detalle}";
            }
        }
    }

    /// <summary>
    /// Collects the three steps of AplicarEn. Funcion starts as a failure that says it never ran,
    /// so a result that never reached the function step cannot pass as up to date.
    /// </summary>
    public sealed class ResultadoAplicar
    {
        public ResultadoFuncion Funcion { get; set; } = new() { Estado = EstadoFuncion.Fallo, Detalle = "no se ejecutó" };
        public int DefaultsConvertidos { get; set; }
        public int DefaultsFallidos { get; set; }
        public int DefaultsEnContencion { get; set; }
        public string ErrorDefaults { get; set; } = "";
        public int ObjetosConGetdate { get; set; } = -1;
        public string ErrorObjetos { get; set; } = "";
        public string ErrorConexion { get; set; } = "";
        public bool Explicito { get; init; }
        public int DesfaseCaja { get; init; }

        /// <summary>
        /// Requires every step to be clean: the function is up to date or deliberately left alone,
        /// no default failed or was postponed, and the objects were counted and none remain. An
        /// unchecked count of -1 therefore also fails.
        /// </summary>
        public bool SinFallas => string.IsNullOrEmpty(ErrorConexion)
            && (Funcion.AlDia || Funcion.Estado == EstadoFuncion.NoSeToco)
            && DefaultsFallidos == 0 && DefaultsEnContencion == 0 && string.IsNullOrEmpty(ErrorDefaults)
            && ObjetosConGetdate == 0 && string.IsNullOrEmpty(ErrorObjetos);

        /// <summary>
        /// A connection error replaces the whole summary. Otherwise it joins the function, defaults
        /// and objects parts with " · ", for example "… · 4 DEFAULT con GETDATE() convertidos, 1
        /// pospuestos por tabla ocupada (…) · 0 objetos con GETDATE()".
        /// </summary>
        public string Resumen()
        {
            if (!string.IsNullOrEmpty(ErrorConexion))
                return $"sin conexión con la base: {ErrorConexion}";
            var partes = new List<string> { Funcion.Texto() };
            string defaults = $"{DefaultsConvertidos} DEFAULT con GETDATE() convertidos";
            if (DefaultsFallidos > 0) defaults += $", {DefaultsFallidos} que no se pudieron";
            if (DefaultsEnContencion > 0) defaults += $", {DefaultsEnContencion} pospuestos por tabla ocupada";
            if (!string.IsNullOrEmpty(ErrorDefaults)) defaults += $" ({ErrorDefaults})";
            partes.Add(defaults);
            partes.Add(ObjetosConGetdate >= 0
                ? $"{ObjetosConGetdate} objetos con GETDATE()"
                : $"objetos sin revisar ({ErrorObjetos})");
            return string.Join(" · ", partes);
        }
    }

    /// <summary>
    /// Snapshot of the catalogue taken by LeerEstado, used to decide what needs doing.
    /// </summary>
    public sealed class EstadoBase
    {
        public bool Existe { get; init; }
        public string Definicion { get; init; }
        public int DefaultsConGetdate { get; init; }
        public int ObjetosConGetdate { get; init; }
        public int DefaultsConFuncion { get; init; }
    }

    /// <summary>
    /// Puts the session back to XACT_ABORT OFF, normal deadlock priority and an unlimited lock
    /// wait, because the batches change these and the settings would otherwise persist for later
    /// commands on the same connection. It does nothing on a closed connection and swallows its own
    /// errors so that it can run from finally blocks.
    /// </summary>
    static void RestaurarSesion(SqlConnection cnn, SqlTransaction tx)
    {
        try
        {
            if (cnn.State != ConnectionState.Open) return;
            using var cmd = new SqlCommand(
                "SET XACT_ABORT OFF; SET DEADLOCK_PRIORITY NORMAL; SET LOCK_TIMEOUT -1;", cnn, tx);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Searches the exception and its inner exceptions for SQL errors 1205 or 1222 and reports them
    /// as Contencion; any other error becomes Fallo. The decision may be null, and then
    /// DesfaseFinal is null too.
    /// </summary>
    static ResultadoFuncion DeExcepcion(Exception ex, HoraLocalFuncion.Decision d)
    {
        bool conflicto = false;
        for (var e = ex; e != null && !conflicto; e = e.InnerException)
            if (e is SqlException se)
                foreach (SqlError err in se.Errors)
                    if (err.Number == 1205 || err.Number == 1222) { conflicto = true; break; }
        return new ResultadoFuncion
        {
            Estado = conflicto ? EstadoFuncion.Contencion : EstadoFuncion.Fallo,
            Decision = d,
            DesfaseFinal = d?.DesfaseBase,
            Detalle = ex.Message
        };
    }

    /// <summary>
    /// Chooses a level per outcome: a connection error is a warning; a created or changed function
    /// is info with the decision's reason; a conflicting no-touch, Bloqueada, SinLeer or Fallo is a
    /// warning; a lost race is info; AlDia and a plain NoSeToco log nothing.
    /// </summary>
    static void Anotar(ResultadoAplicar r)
    {
        if (!string.IsNullOrEmpty(r.ErrorConexion))
            AppLogger.Warn($"[HorarioSqlHelper] {r.Resumen()}");
        else
        {
            var f = r.Funcion;
            if (f.Estado == EstadoFuncion.Creada || f.Estado == EstadoFuncion.Cambiada)
                AppLogger.Info($"[HorarioSqlHelper] {f.Texto()}{(f.Decision == null ? "" : " — " + f.Decision.Motivo)}");
            else if ((f.Estado == EstadoFuncion.NoSeToco && f.Decision?.EsConflicto == true)
                     || f.Estado is EstadoFuncion.Bloqueada or EstadoFuncion.SinLeer or EstadoFuncion.Fallo)
                AppLogger.Warn($"[HorarioSqlHelper] {f.Texto()}");
            else if (f.Estado is EstadoFuncion.Ocupada or EstadoFuncion.CambioConcurrente
                              or EstadoFuncion.Contencion)
                AppLogger.Info($"[HorarioSqlHelper] {f.Texto()}");
        }
        if (r.DefaultsConvertidos > 0)
            AppLogger.Info($"[HorarioSqlHelper] {r.DefaultsConvertidos} DEFAULT con GETDATE() pasaron a dbo.fn_HoraLocal().");
        // A default error text with contention but no failures comes from the first postponed
        // default, so it goes to the info line below instead of a warning.
        if (r.DefaultsFallidos > 0 || (!string.IsNullOrEmpty(r.ErrorDefaults) && r.DefaultsEnContencion == 0))
            AppLogger.Warn($"[HorarioSqlHelper] DEFAULT sin convertir: {r.DefaultsFallidos} ({r.ErrorDefaults})");
        else if (r.DefaultsEnContencion > 0)
            AppLogger.Info($"[HorarioSqlHelper] {r.DefaultsEnContencion} DEFAULT pospuestos por tabla ocupada; se reintentan en el siguiente arranque.");
        // A failed objects step is reported on its own; otherwise only leftover objects are
        // logged, and a count of 0 or -1 logs nothing here.
        if (!string.IsNullOrEmpty(r.ErrorObjetos))
            AppLogger.Warn($"[HorarioSqlHelper] objetos con GETDATE(): {r.ErrorObjetos}");
        else if (r.ObjetosConGetdate > 0)
            AppLogger.Warn($"[HorarioSqlHelper] quedan {r.ObjetosConGetdate} objetos de la base con GETDATE() que no admitieron la reescritura.");
    }
}
