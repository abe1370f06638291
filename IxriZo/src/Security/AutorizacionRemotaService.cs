using System;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Security;
using IxriZo.Helpers;

namespace IxriZo.Security;

/// <summary>
/// Autorizaciones a distancia (V596): la caja pide X permiso y un jefe lo puede aprobar
/// desde su celular/PC. Esta es la capa de datos.
/// </summary>
public static class AutorizacionRemotaService
{
    /// <summary>
    /// Minutos is the lifetime of a request; Crear clamps whatever it receives to the range 1 to
    /// 60.
    /// </summary>
    public sealed record Configuracion(bool Habilitada, bool MotivoObligatorio, int Minutos);

    /// <summary>La lee del cache de configuración.</summary>
    public static Configuracion LeerConfiguracion() => new(
        AutorizacionRemota.LeerHabilitada(ConfigCache.Get("AUTZ_REMOTA_HABILITADA")),
        AutorizacionRemota.LeerMotivoObligatorio(ConfigCache.Get("AUTZ_REMOTA_MOTIVO_OBLIGATORIO")),
        AutorizacionRemota.LeerMinutos(ConfigCache.Get("AUTZ_REMOTA_MINUTOS")));

    /// <summary>
    /// The three keys are the ones LeerConfiguracion reads, so after a settings change all three
    /// must be dropped or a stale mix of old and new values is read.
    /// </summary>
    public static void Invalidar()
    {
        ConfigCache.Invalidate("AUTZ_REMOTA_HABILITADA");
        ConfigCache.Invalidate("AUTZ_REMOTA_MOTIVO_OBLIGATORIO");
        ConfigCache.Invalidate("AUTZ_REMOTA_MINUTOS");
    }

    /// <summary>¿Existe la tabla? Una base sin V596 no debe tronar por preguntar.</summary>
    private static bool? _tablaExiste;

    public static bool TablaDisponible(SqlConnection cnn)
    {
        // Only a positive answer is cached: a database without the table is asked again each time,
        // so once the table is created it is seen without restarting.
        if (_tablaExiste == true) return true;
        using var q = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.AutorizacionesRemotas', N'U') IS NULL THEN 0 ELSE 1 END", cnn);
        var ok = Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
        if (ok) _tablaExiste = true;
        return ok;
    }

    /// <summary>
    /// Crea la solicitud. La fecha de expiración se calcula en SQL con el reloj del servidor,
    /// no con el de las cajas.
    /// </summary>
    public static int Crear(string permiso, string operacion, string? encabezado,
                            string? motivo, int minutos)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        if (!TablaDisponible(cnn))
            throw new InvalidOperationException(
                "Esta base todavía no tiene la tabla de autorizaciones a distancia (V596). " +
                "Verificar/Reparar tablas la crea.");

        // The requester recorded is the evaluated user, which is not necessarily the one logged
        // in.
        var uEval = RoleGuard.UsuarioEvaluado;   // el actual, o el restringido haciendo de cajero

        // Expiry uses SYSUTCDATETIME on the server, so a till with a wrong clock cannot lengthen
        // or shorten the window; Leer returns the server's UTC now alongside it for the same
        // reason.
        using var cmd = new SqlCommand(
            // El momento de la solicitud también se fija en SQL, así no depende del reloj de la caja.
            $@"
INSERT INTO dbo.AutorizacionesRemotas
    (Permiso, Operacion, Encabezado, Motivo, IdUsuarioSolicita, UsuarioSolicita,
     IdCaja, IdTienda, Equipo, FechaSolicitud, FechaExpiraUtc, Estado)
VALUES
    (@permiso, @op, @enc, @motivo, @idSol, @uSol,
     @caja, @tienda, @equipo, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, DATEADD(MINUTE, @min, SYSUTCDATETIME()), N'Pendiente');
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
        // Each text is cut to its column width before it becomes a parameter; an empty header or
        // reason is stored as NULL instead of an empty string.
        cmd.Parameters.AddWithValue("@permiso", Recortar(permiso.Trim(), 120));
        cmd.Parameters.AddWithValue("@op", Recortar(AutorizacionRemota.LimpiarTexto(operacion, 200), 200));
        cmd.Parameters.AddWithValue("@enc", Nulo(AutorizacionRemota.LimpiarTexto(encabezado, 500)));
        cmd.Parameters.AddWithValue("@motivo", Nulo(AutorizacionRemota.LimpiarTexto(motivo, 500)));
        cmd.Parameters.AddWithValue("@idSol", (object?)uEval?.IdUsuario ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uSol",
            (object?)Recortar(uEval?.Usuario, 100) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@caja", (object?)Program.IdCaja ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tienda", (object?)IdTiendaSegura() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipo", Recortar(Environment.MachineName, 120));
        // The window is forced into 1..60 minutes, e.g. 0 becomes 1 and 90 becomes 60.
        cmd.Parameters.AddWithValue("@min", Math.Min(60, Math.Max(1, minutos)));

        // SCOPE_IDENTITY returns the identity from this INSERT only, not one produced by a
        // trigger.
        int id = Convert.ToInt32(cmd.ExecuteScalar());

        // Aviso al celular para que el jefe se entere aunque mire otra cosa.
        try { Servicios.ToGoNotifier.Notificar("autorizacion", IdTiendaSegura()); }
        catch (Exception ex) { AppLogger.Debug("[AutorizacionRemota] aviso a ToGo: " + ex.Message); }

        AppLogger.Info($"[AutorizacionRemota] Solicitud {id} [{permiso}] {operacion} — pidió '{uEval?.Usuario}' en caja {Program.IdCaja}");
        return id;
    }

    /// <summary>
    /// Lee el estado de UNA solicitud. Devuelve null si ya no existe.
    /// </summary>
    public static Lectura? Leer(int id)
    {
        // A new connection on every read, since this is polled repeatedly while the till waits.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(
            @"
SELECT Estado, FechaExpiraUtc, SYSUTCDATETIME(), IdUsuarioResponde, UsuarioResponde, Comentario, Canal
FROM dbo.AutorizacionesRemotas WHERE IdAutorizacionRemota = @id;", cnn);
        cmd.Parameters.AddWithValue("@id", id);
        using var rd = cmd.ExecuteReader();
        // No row means the request was deleted; callers must treat null differently from a
        // rejection.
        if (!rd.Read()) return null;
        return new Lectura(
            rd.GetString(0),
            rd.GetDateTime(1), rd.GetDateTime(2),
            rd.IsDBNull(3) ? null : rd.GetInt32(3),
            rd.IsDBNull(4) ? null : rd.GetString(4),
            rd.IsDBNull(5) ? null : rd.GetString(5),
            rd.IsDBNull(6) ? null : rd.GetString(6));
    }

    /// <summary>
    /// La cierra la caja. Solo si todavía está pendiente: el UPDATE la deja como está si el
    /// jefe alcanzó a responder primero, y gana su decisión.
    /// </summary>
    public static bool Cerrar(int id, string estado)
    {
        // Closing never throws: any failure is logged and reported as false, the same result as
        // losing the race.
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                $@"
UPDATE dbo.AutorizacionesRemotas
   SET Estado = @estado, FechaRespuesta = {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, Canal = N'caja'
 WHERE IdAutorizacionRemota = @id AND Estado = N'Pendiente';", cnn);
            cmd.Parameters.AddWithValue("@estado", estado);
            cmd.Parameters.AddWithValue("@id", id);
            // Zero rows means the request was no longer pending, so the manager's answer stands
            // and the till should read it with Leer.
            bool ok = cmd.ExecuteNonQuery() == 1;
            if (ok)
                try { Servicios.ToGoNotifier.Notificar("autorizacion", IdTiendaSegura()); } catch { }
            return ok;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[AutorizacionRemota] no se pudo cerrar la solicitud {id} como {estado}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Null stands for both an unknown store and a non-positive id, so neither is stored as a
    /// store.
    /// </summary>
    private static int? IdTiendaSegura()
    {
        // Program.IdTienda lanza si todavía no se conoce la tienda.
        try { int t = Program.IdTienda; return t > 0 ? t : null; }
        catch { return null; }
    }

    /// <summary>
    /// Null and empty strings both become DBNull.
    /// </summary>
    private static object Nulo(string? s) => string.IsNullOrEmpty(s) ? DBNull.Value : s;

    /// <summary>SqlParameter.Value revienta si llega un string más largo que el nvarchar.</summary>
    private static string? Recortar(string? s, int max)
        => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max];

    public sealed record Lectura(string Estado, DateTime ExpiraUtc, DateTime AhoraUtc,
                                 int? IdUsuarioResponde, string? UsuarioResponde,
                                 string? Comentario, string? Canal);
}
