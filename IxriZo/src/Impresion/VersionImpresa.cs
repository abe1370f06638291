using System;
using System.Reflection;
using IxriZo.Helpers;
using IxriZo.Configuracion;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Versión de la aplicación para imprimir en los pies de ticket.
    /// Fuente: <c>AssemblyInformationalVersion</c> sin sufijo de build; si
    /// falta, la versión del ensamblado y al final MigrationRunner.AppVersion.
    /// </summary>
    public static class VersionImpresa
    {
        private static string _cache;
        /// <summary>
        /// The value is resolved once and cached. If two threads race, both may call Resolver, but
        /// they produce the same value.
        /// </summary>
        public static string Actual => _cache ?? (_cache = Resolver());

        private static string Resolver()
        {
            try
            {
                var asm = typeof(VersionImpresa).Assembly;
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
                var mas = info.IndexOf('+');
                // Checking for a position greater than 0 keeps a string that starts with '+'
                // intact. That string then trims to whatever is left, not to empty.
                if (mas > 0) info = info.Substring(0, mas); // quita sufijo de build (+commit)
                if (!string.IsNullOrWhiteSpace(info)) return info.Trim();
                var av = asm.GetName().Version;
                // Only three components are printed, for example 2.4.1 from 2.4.1.0.
                if (av != null) return av.ToString(3);
                return MigrationRunner.AppVersion.ToString(3);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VersionImpresa] " + ex.Message);
                // On failure the result is an empty string, and that empty value is also cached.
                return string.Empty;
            }
        }
    }
}
