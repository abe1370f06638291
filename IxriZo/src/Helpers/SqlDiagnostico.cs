/*
 * Tracks, per caller origin, how long connections stay open and how they are used. Vigilar
 * attaches a stopwatch and a StateChange handler to each opened connection. On close or break, the
 * handler reads the client statistics once, adds them to per-origin totals and warns when the
 * connection ran past the threshold. Resumen prints those totals, and Origen builds the origin
 * strings that SqlConnectionFactory passes in. The on/off switch and the threshold are each read
 * from configuration once and then cached.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;

namespace IxriZo.Helpers;

public static class SqlDiagnostico
{
    private static bool? _habilitado;
    public static bool Habilitado
    {
        get
        {
            // Only "FALSE" in any case or "0" turns diagnostics off. A missing setting, any other
            // value or a configuration error leaves it on.
            if (_habilitado is { } v) return v;
            try
            {
                var x = (IxriZo.Configuracion.AppConfig.GetGeneral("SQL_DIAGNOSTICO", "TRUE") ?? "").Trim();
                _habilitado = !string.Equals(x, "FALSE", StringComparison.OrdinalIgnoreCase) && x != "0";
            }
            catch { _habilitado = true; }
            return _habilitado.Value;
        }
    }

    private static int? _umbralMs;
    public static int UmbralMs
    {
        get
        {
            if (_umbralMs is { } v) return v;
            try
            {
                var x = (IxriZo.Configuracion.AppConfig.GetGeneral("SQL_DIAGNOSTICO_MS", "1200") ?? "").Trim();
                // A non-numeric, zero or negative setting falls back to 1200. For example, "abc"
                // gives 1200 and "500" gives 500.
                _umbralMs = int.TryParse(x, out int n) && n > 0 ? n : 1200;
            }
            catch { _umbralMs = 1200; }
            return _umbralMs.Value;
        }
    }

    private sealed class Vigilada
    {
        /// <summary>
        /// Set on the first close, so a later close event on the same connection is not counted
        /// twice.
        /// </summary>
        public bool YaReportada;
        public string Quien = "";
        public Stopwatch Reloj = new();
    }

    private sealed class Acumulado
    {
        public long Conexiones, Milisegundos, Viajes, Lentas;
    }

    /// <summary>
    /// A weak table keeps no connection alive, and its entry goes away with the connection.
    /// </summary>
    private static readonly ConditionalWeakTable<SqlConnection, Vigilada> _vivas = new();
    /// <summary>
    /// Totals are never removed, so this grows by one entry for each distinct origin.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Acumulado> _porOrigen = new();

    public static void Vigilar(SqlConnection cnn, string quien, long msApertura)
    {
        if (!Habilitado || cnn == null) return;
        try
        {
            // Statistics must be on for RetrieveStatistics to return counts when the connection
            // closes.
            cnn.StatisticsEnabled = true;

            var v = new Vigilada { Quien = string.IsNullOrWhiteSpace(quien) ? "(sin origen)" : quien };
            v.Reloj.Start();
            // AddOrUpdate replaces any earlier record for the same connection object.
            _vivas.AddOrUpdate(cnn, v);

            cnn.StateChange += AlCambiarEstado;

            // The time to open is judged on its own, apart from the lifetime total measured on
            // close.
            if (msApertura >= UmbralMs)
                AppLogger.Warn($"[SQL LENTO] abrir la conexión desde {v.Quien}: {msApertura:N0} ms " +
                               $"(pool frío o red intermitente, no es la consulta)");
        }
        catch (Exception ex) { AppLogger.Trace($"[SqlDiagnostico] no se pudo vigilar la conexión: {ex.Message}"); }
    }

    private static void AlCambiarEstado(object? sender, System.Data.StateChangeEventArgs e)
    {
        if (e.CurrentState != System.Data.ConnectionState.Closed
            && e.CurrentState != System.Data.ConnectionState.Broken) return;

        if (sender is not SqlConnection cnn) return;
        try
        {
            // The handler detaches itself first, so a later reopen of the same object is not
            // reported through this registration.
            cnn.StateChange -= AlCambiarEstado;

            // Connections that were never recorded, or were already reported, add nothing.
            if (!_vivas.TryGetValue(cnn, out var v) || v.YaReportada) return;
            v.YaReportada = true;
            v.Reloj.Stop();

            long total = v.Reloj.ElapsedMilliseconds;
            long viajes = 0, redMs = 0, filas = 0;
            try
            {
                // If statistics cannot be read the counts stay at zero, and the warning then says
                // "sin estadísticas".
                var s = cnn.RetrieveStatistics();
                viajes = Convertir(s["ServerRoundtrips"]);
                redMs  = Convertir(s["NetworkServerTime"]);
                filas  = Convertir(s["SelectRows"]);
            }
            catch { }

            var acum = _porOrigen.GetOrAdd(v.Quien, _ => new Acumulado());
            // Interlocked is used because connections from the same origin can close on different
            // threads.
            Interlocked.Increment(ref acum.Conexiones);
            Interlocked.Add(ref acum.Milisegundos, total);
            Interlocked.Add(ref acum.Viajes, viajes);

            // Fast connections are counted but not logged. With the default 1200 ms, a connection
            // held for 1,500 ms adds to Lentas and writes a warning.
            if (total < UmbralMs) return;
            Interlocked.Increment(ref acum.Lentas);

            string detalle = viajes > 0
                ? $"{viajes:N0} viajes · {redMs:N0} ms de red · {filas:N0} filas"
                : "sin estadísticas";
            AppLogger.Warn($"[SQL LENTO] {v.Quien}: {total:N0} ms · {detalle}");
        }
        catch (Exception ex) { AppLogger.Trace($"[SqlDiagnostico] al cerrar: {ex.Message}"); }
    }

    private static long Convertir(object? o)
    {
        // Missing or unconvertible statistic values count as 0.
        try { return o == null ? 0 : Convert.ToInt64(o); } catch { return 0; }
    }

    public static string Resumen(int top = 20)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Diagnóstico de SQL — umbral {UmbralMs:N0} ms  ({(Habilitado ? "activo" : "APAGADO")})");
        sb.AppendLine("origen                                              conex.      ms     viajes   lentas");
        // Origins are sorted by total milliseconds, highest first, and cut to the top count.
        foreach (var kv in _porOrigen.OrderByDescending(k => k.Value.Milisegundos).Take(top))
        {
            // Names are truncated or padded to 48 characters so the columns line up.
            string nombre = kv.Key.Length > 48 ? kv.Key[..48] : kv.Key.PadRight(48);
            sb.AppendLine($"{nombre} {kv.Value.Conexiones,7:N0} {kv.Value.Milisegundos,8:N0} {kv.Value.Viajes,10:N0} {kv.Value.Lentas,8:N0}");
        }
        if (_porOrigen.IsEmpty) sb.AppendLine("(todavía no se ha abierto ninguna conexión)");
        return sb.ToString();
    }

    /// <summary>
    /// For example, a file path ending in Ventas.cs with member "Cargar" gives "Ventas.Cargar".
    /// With no usable file it gives the member alone, or "(sin origen)" when that is null too.
    /// </summary>
    public static string Origen(string? miembro, string? archivo)
    {
        string soloArchivo;
        try { soloArchivo = string.IsNullOrEmpty(archivo) ? "" : System.IO.Path.GetFileNameWithoutExtension(archivo); }
        catch { soloArchivo = ""; }
        if (string.IsNullOrEmpty(soloArchivo)) return miembro ?? "(sin origen)";
        return string.IsNullOrEmpty(miembro) ? soloArchivo : (soloArchivo + "." + miembro);
    }
}
