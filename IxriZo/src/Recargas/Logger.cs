using IxriZo.Helpers;
using System.IO;

namespace IxriZo.Recargas;

public sealed class Logger
{
    /// <summary>
    /// Static lock: instances share the daily file, so lines from different threads do not
    /// interleave.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Once set, further failures are not reported until the process ends.
    /// </summary>
    private static bool _avisado;

    public void LogInfo(string mensaje)
    {
        Write("INFO", mensaje);
    }

    public void LogError(string error)
    {
        Write("ERROR", error);
    }

    /// <summary>
    /// Escribe la línea en la bitácora diaria de Emida. Si ninguna carpeta admite escritura, se avisa una
    /// sola vez por el registro general de la aplicación y la recarga sigue sin bitácora.
    /// </summary>
    private static void Write(string level, string message)
    {
        lock (Sync)
        {
            try
            {
                var carpeta = RutaDiagnostico.ResolverJuntoAlExePrimero("logs")
                              ?? throw new IOException("ninguna carpeta (junto al ejecutable, perfil o temporal) admite escritura");
                // Local date: one file per calendar day on the machine.
                var fileName = $"emida_{DateTime.Now:yyyyMMdd}.txt";
                var filePath = Path.Combine(carpeta, fileName);
                var linea = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(filePath, linea);
            }
            catch (Exception ex)
            {
                // Without this check, every failed line would write another warning to the general
                // log.
                if (_avisado) return;
                _avisado = true;
                AppLogger.Warn("[Emida] No se pudo escribir la bitácora de Emida; la recarga sigue sin ella.", ex);
            }
        }
    }
}
