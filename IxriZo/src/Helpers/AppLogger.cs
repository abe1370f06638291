using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Logger compartido del POS. Escribe en un archivo diario (yyyy-MM-dd.log)
    /// dentro de la carpeta de logs de diagnóstico.
    /// Formato de línea (texto plano):
    ///   HH:mm:ss.fff [NIVEL] mensaje
    ///      ExceptionType: ExceptionMessage  (sólo si hay excepción)
    /// Niveles: Trace | Debug | Info | Warn | Error  (orden creciente).
    /// AppLogger nunca lanza.
    /// Al resolver la carpeta purga los *.log con más de 60 días.
    /// </summary>
    public static class AppLogger
    {
        public enum Nivel { Trace, Debug, Info, Warn, Error }

        private const int DIAS_RETENCION = 60;
        private static readonly object _sync = new object();
        private static string _carpeta;

        public static void Trace(string msg, Exception ex = null) => Write(Nivel.Trace, msg, ex);
        public static void Debug(string msg, Exception ex = null) => Write(Nivel.Debug, msg, ex);
        public static void Info(string msg, Exception ex = null) => Write(Nivel.Info, msg, ex);
        public static void Warn(string msg, Exception ex = null) => Write(Nivel.Warn, msg, ex);
        public static void Error(string msg, Exception ex = null) => Write(Nivel.Error, msg, ex);

        private static void Write(Nivel nivel, string msg, Exception ex)
        {
            // The message is formatted outside the lock to keep the locked section short. The pad
            // of 5 aligns the level names.
            var linea = $"{DateTime.Now:HH:mm:ss.fff} [{nivel,-5}] {msg}";
            if (ex != null)
                linea += Environment.NewLine + "   " + ex.GetType().Name + ": " + ex.Message;

            try
            {
                lock (_sync)
                {
                    EnsureCarpeta();
                    // The file name is evaluated on every write, so the log rolls over at local
                    // midnight without a restart.
                    var archivo = Path.Combine(_carpeta, $"{DateTime.Today:yyyy-MM-dd}.log");
                    File.AppendAllText(archivo, linea + Environment.NewLine);
                }
            }
            catch { /* el logger nunca rompe el flujo */ }
        }

        public static string Carpeta
        {
            get
            {
                lock (_sync) { EnsureCarpeta(); return _carpeta; }
            }
        }

        // Caller must hold _sync.
        private static void EnsureCarpeta()
        {
            // _carpeta is only set after the purge runs, so a failed resolve or purge is retried
            // on the next write.
            if (_carpeta != null) return;
            var carpeta = RutaDiagnostico.Resolver("logs", out _);
            RutaDiagnostico.PurgarViejos(carpeta, "*.log", DIAS_RETENCION);
            _carpeta = carpeta;
        }
    }
}
