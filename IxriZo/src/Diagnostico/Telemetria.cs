namespace IxriZo.Diagnostico;

/// <summary>
/// Bitácora de errores para rastrear lo que el cajero no logra reproducir
/// (el mostrador es donde el bug se ve; el reporte llega en la noche sin
/// contexto). Guarda un bloque por error en el directorio de diagnóstico
/// "telemetria" (errores-AAAAMMDD.log), con máquina, versión, BD y contexto
/// de sesión. No escribe nada en la BD.
/// </summary>
public static class Telemetria
{
    private static readonly object _lock = new object();

    /// <summary>Directorio resuelto de la bitácora; se resuelve una sola vez.</summary>
    private static string _directorio;
    /// <summary>Días que se conserva cada bitácora diaria; las más viejas se borran al resolver el directorio.</summary>
    private const int DIAS_RETENCION = 60;

    /// <summary>
    /// Lazy and unsynchronized: two threads may both resolve and purge on first use; the last
    /// assignment wins, which is harmless since both compute the same path.
    /// </summary>
    public static string Directorio => _directorio ?? (_directorio = ResolverDirectorio());

    private static string ResolverDirectorio()
    {
        // Perfil escribible o, si no, la ruta alterna que devuelva
        // RutaDiagnostico; en ese caso se avisa con una línea en el log local.
        var dir = IxriZo.Helpers.RutaDiagnostico.Resolver("telemetria", out var perfilEscribible);
        // Files older than DIAS_RETENCION days are purged only here, so a long-running process
        // prunes once per run, not daily.
        IxriZo.Helpers.RutaDiagnostico.PurgarViejos(dir, "errores-*.log", DIAS_RETENCION);
        if (!perfilEscribible)
        {
            try { IxriZo.Helpers.AppLogger.Warn($"[Telemetria] perfil no escribible; la telemetría va a '{dir}'."); } catch { }
        }
        return dir;
    }

    /// <summary>Registra una excepción con toda su cadena, con contexto de la estación.</summary>
    public static void RegistrarError(string origen, Exception ex, string detalleExtra = null)
    {
        // Everything below is swallowed on failure, so a broken disk or context getter never
        // reaches the caller; the block is simply lost.
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ====");
            sb.AppendLine($"Origen   : {origen}");
            sb.AppendLine($"Maquina  : {SafeMachine()}");
            sb.AppendLine($"Version  : {SafeVersion()}");
            sb.AppendLine($"Empresa  : {SafeBaseDatos()}");
            sb.AppendLine($"Caja/Tnd : {SafeContextoCaja()}");
            sb.AppendLine($"Usuario  : {SafeUsuario()}");
            if (!string.IsNullOrWhiteSpace(detalleExtra))
                sb.AppendLine($"Detalle  : {detalleExtra}");
            // A null exception means an informational event from RegistrarEvento, so only the
            // header and Detalle line are written.
            if (ex != null)
            {
                // Si es un choque de concurrencia se agrega una línea con su tipo:
                // sigue siendo un error como cualquier otro, solo se puede filtrar
                // en el análisis posterior por este tag.
                var conflicto = IxriZo.Helpers.SqlErrorClassifier.Classify(ex);
                if (conflicto != IxriZo.Helpers.SqlConflictKind.None)
                    sb.AppendLine($"Conflicto: {conflicto}");
                sb.AppendLine($"Tipo     : {ex.GetType().FullName}");
                sb.AppendLine($"Mensaje  : {ex.Message}");
                // ToString carries the inner exceptions and stack traces, which Message alone
                // lacks.
                sb.AppendLine(ex.ToString());
            }
            // The blank line separates blocks so the file can be split per entry.
            sb.AppendLine();

            var dir = Directorio;
            Directory.CreateDirectory(dir);
            // The date is taken again here rather than from the header, so a block written across
            // midnight may land in the next day's file.
            var archivo = Path.Combine(dir, $"errores-{DateTime.Now:yyyyMMdd}.log");
            // The lock only serializes writers inside this process; a second instance on the same
            // workstation appending to the same file is not covered.
            lock (_lock)
            {
                File.AppendAllText(archivo, sb.ToString(), System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // La bitácora nunca debe tumbar la caja registradora.
        }
        // Espejo al log grueso (best-effort para poder verlo en el propio equipo),
        // nunca debe tumbar la operación.
        try { IxriZo.Helpers.AppLogger.Debug($"[Telemetria] {origen}: {ex?.Message}"); } catch { }
    }

    /// <summary>
    /// Variante de <see cref="RegistrarError"/> para los choques de concurrencia
    /// distinguibles (SqlErrorClassifier): mismo bloque, con un Origen etiquetado
    /// [CONCURRENCIA] acá mismo, para poder filtrar en el análisis posterior.
    /// </summary>
    public static void RegistrarConflictoConcurrencia(string origen, Exception ex, string detalle = null)
        => RegistrarError(origen + " [CONCURRENCIA]", ex, detalle);

    /// <summary>Evento informativo (ej. "consumí folio", "corrida marcada correcta").</summary>
    public static void RegistrarEvento(string origen, string mensaje)
        => RegistrarError(origen, null, mensaje);

    private static string SafeMachine()
    {
        try { return Environment.MachineName; } catch { return "?"; }
    }

    private static string SafeVersion()
    {
        try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?"; }
        catch { return "?"; }
    }

    private static string SafeBaseDatos()
    {
        try { return $"{IxriZo.Configuracion.AppConfig.Servidor}/{IxriZo.Configuracion.AppConfig.BaseDatos}"; }
        catch { return "?"; }
    }

    private static string SafeContextoCaja()
    {
        try
        {
            var c = Program.UsuarioActual;
            // A missing session or IdCaja prints "?", while a missing store prints 0.
            return $"caja={c?.IdCaja?.ToString() ?? "?"} tienda={c?.IdTienda ?? 0}";
        }
        catch { return "?"; }
    }

    private static string SafeUsuario()
    {
        try
        {
            var c = Program.UsuarioActual;
            // Distinguishes "no one logged in" from a getter that threw, which yields "?".
            return c == null ? "(sin sesión)" : $"{c.Usuario} (#{c.IdUsuario})";
        }
        catch { return "?"; }
    }
}
