using System.Diagnostics;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Datos;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>
/// Vuelve a correr <c>sp_refreshview</c> sobre todas las vistas de la base, en orden de
/// dependencias (ver <see cref="OrdenRefrescoVistas"/>): primero las que no dependen de nada, al
/// final las que están arriba de todo. Solo vistas sin <c>SCHEMABINDING</c> (las que lo tienen no
/// se pueden refrescar).
/// </summary>
/// <remarks>
/// <c>sp_refreshview</c> recompila el <b>catálogo</b> de la vista sin tocar su definición.
/// </remarks>
public static class RefrescoVistas
{
    /// <summary>
    /// Cuánto espera una vista a que se libere su bloqueo antes de darse por ocupada y pasar a la
    /// siguiente. <b>No es un presupuesto de tiempo</b>: sin esto <c>sp_refreshview</c> puede quedar
    /// bloqueada sin límite esperando a la sesión que guarda el lock.
    /// </summary>
    public const int LockTimeoutMs = 3000;

    /// <summary>
    /// Refresca toda vista de usuario que se pueda refrescar sobre la conexión dada.
    /// <paramref name="filtro"/> decide cuáles entran (<c>null</c> = todas).
    /// </summary>
    public static Resultado RefrescarTodas(SqlConnection cnn, Func<string, bool>? filtro = null)
    {
        var sw = Stopwatch.StartNew();
        var conFallo = new List<VistaNoRefrescada>();
        int total = 0, ok = 0;
        int? timeoutOriginal = null; // null = no alcanzó a leerse; no se restaura

        try
        {
            // Con una transacción abierta, un refresco que falla la revertiría entera: no se toca nada.
            using (var cmdTran = new SqlCommand("SELECT @@TRANCOUNT", cnn))
            {
                // Any count above zero means an open transaction on this connection. Nothing is
                // refreshed, and the result reports a single "(todas)" entry.
                if (Convert.ToInt32(cmdTran.ExecuteScalar()) > 0)
                    return new Resultado(0, 0,
                        new[] { new VistaNoRefrescada("(todas)", 0, "la conexión tiene una transacción abierta: un refresco que falla la revertiría entera; no se refrescó nada") },
                        sw.Elapsed);
            }

            // Keyed by object_id so the dependency rows, which carry ids, can be matched to names.
            var vistas = new Dictionary<int, string>();
            using (var cmdVistas = new SqlCommand(@"
SELECT v.object_id, s.name + N'.' + v.name
FROM sys.views v
JOIN sys.schemas s ON s.schema_id = v.schema_id
WHERE v.is_ms_shipped = 0
  AND OBJECTPROPERTY(v.object_id, 'IsSchemaBound') = 0", cnn) { CommandTimeout = 60 })
            using (var rd = cmdVistas.ExecuteReader())
            {
                while (rd.Read())
                {
                    string nombre = rd.GetString(1);
                    // The filter sees the "schema.view" name. A view that is excluded here also
                    // drops out of every dependency pair.
                    if (filtro is null || filtro(nombre)) vistas[rd.GetInt32(0)] = nombre;
                }
            }

            // Solo dependencias entre vistas que entran en el refresco.
            var dependencias = new List<(string Depende, string De)>();
            // Only view-to-view references count. DISTINCT collapses repeated rows for the same
            // pair so an edge is added once.
            using (var cmdDeps = new SqlCommand(@"
SELECT DISTINCT d.referencing_id, d.referenced_id
FROM sys.sql_expression_dependencies d
JOIN sys.views a ON a.object_id = d.referencing_id
JOIN sys.views b ON b.object_id = d.referenced_id", cnn) { CommandTimeout = 60 })
            using (var rd = cmdDeps.ExecuteReader())
            {
                while (rd.Read())
                {
                    // A pair is kept only when both views are in the refresh set. Otherwise
                    // ordering would involve views that are never refreshed.
                    if (vistas.TryGetValue(rd.GetInt32(0), out var depende) && vistas.TryGetValue(rd.GetInt32(1), out var de))
                        dependencias.Add((depende, de));
                }
            }

            // Dependencies come before the views that use them, so a view is recompiled against
            // already refreshed definitions.
            var orden = OrdenRefrescoVistas.Ordenar(vistas.Values, dependencias);
            total = orden.Count;
            // Returns before the session's LOCK_TIMEOUT is touched, so nothing needs restoring;
            // timeoutOriginal stays null.
            if (total == 0) return new Resultado(0, 0, conFallo, sw.Elapsed);

            // The current session value is read before it is changed, so finally can put it back.
            // -1 means wait indefinitely.
            using (var cmdPed = new SqlCommand("SELECT @@LOCK_TIMEOUT", cnn))
                timeoutOriginal = Convert.ToInt32(cmdPed.ExecuteScalar());

            // Each refresh waits at most 3000 ms for a lock; after that it counts as a busy view.
            using (var cmdFija = new SqlCommand($"SET LOCK_TIMEOUT {LockTimeoutMs}", cnn))
                cmdFija.ExecuteNonQuery();

            // One failing view does not stop the loop. Views that depend on it are still attempted
            // and may fail on their own.
            foreach (string nombre in orden)
            {
                try
                {
                    using var cmd = new SqlCommand("EXEC sys.sp_refreshview @v", cnn) { CommandTimeout = 60 };
                    // The qualified "schema.view" name is passed as a parameter, not concatenated
                    // into the command text.
                    cmd.Parameters.AddWithValue("@v", nombre);
                    cmd.ExecuteNonQuery();
                    ok++;
                }
                catch (SqlException ex)
                {
                    // 1205 = víctima de interbloqueo, 1222 = se agotó el LOCK_TIMEOUT: otra sesión tenía la vista.
                    bool bloqueada = ex.Number is 1205 or 1222;
                    conFallo.Add(new VistaNoRefrescada(nombre, ex.Number,
                        bloqueada ? "otra terminal la estaba leyendo; se refresca en la siguiente corrida" : Recortar(ex.Message)));
                }
            }
        }
        catch (Exception ex)
        {
            // An error outside the per-view loop is recorded as "(todas)". The total and ok counts
            // reached so far are kept in the result.
            conFallo.Add(new VistaNoRefrescada("(todas)", (ex as SqlException)?.Number ?? 0, Recortar(ex.Message)));
        }
        finally
        {
            // Restored only if the original value was actually read. If restoring fails, that is
            // logged and does not replace the result.
            if (timeoutOriginal.HasValue)
            {
                try
                {
                    using var cmd = new SqlCommand($"SET LOCK_TIMEOUT {timeoutOriginal.Value}", cnn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[RefrescoVistas] LOCK_TIMEOUT: {ex.Message}");
                }
            }
        }

        return new Resultado(total, ok, conFallo, sw.Elapsed);
    }

    /// <summary>
    /// Refresca todas las vistas y deja en el registro el resumen, con las que no pudieron refrescarse.
    /// </summary>
    internal static string RefrescarYAnotar(SqlConnection cnn)
    {
        var r = RefrescarTodas(cnn);
        var resumen = r.Resumen();
        if (r.NoRefrescadas.Count > 0)
            AppLogger.Warn($"[RefrescoVistas] {resumen}");
        else
            AppLogger.Info($"[RefrescoVistas] {resumen}");
        return resumen;
    }

    private static string Recortar(string texto)
    {
        // En el registro una línea por entrada; un error de SQL puede venir con saltos y se echaría
        // a perder el formato.
        var linea = (texto ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Keeps each entry on one log line, at most 160 characters. A 200-character message
        // becomes 157 characters plus "...".
        return linea.Length > 160 ? linea[..157] + "..." : linea;
    }

    /// <summary>Vista que no se pudo refrescar, con el número de error y el motivo.</summary>
    public sealed record VistaNoRefrescada(string Vista, int Numero, string Motivo);

    /// <summary>Resultado del refresco, para anotarlo en el registro.</summary>
    public sealed record Resultado(int Total, int Refrescadas, IReadOnlyList<VistaNoRefrescada> NoRefrescadas, TimeSpan Duracion)
    {
        public string Resumen()
        {
            string texto = $"Vistas refrescadas: {Refrescadas} de {Total} en {Duracion.TotalSeconds:0.0} s";
            if (NoRefrescadas.Count == 0) return texto + ".";
            // At most 10 failures are listed. With 13 failures the summary ends "; y 3 más".
            var primeras = string.Join("; ", NoRefrescadas
                .Take(10)
                .Select(n => $"{n.Vista} ({n.Motivo})"));
            return texto + $"; no se pudieron {NoRefrescadas.Count}: {primeras}" +
                   (NoRefrescadas.Count > 10 ? $"; y {NoRefrescadas.Count - 10} más" : "") + ".";
        }
    }
}
