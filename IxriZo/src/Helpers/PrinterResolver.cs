using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Resuelve el nombre real con el que Windows expone una impresora.
    ///
    /// En sesiones de escritorio remoto, una impresora local se redirige a la
    /// sesión con un nombre generado en runtime, por ejemplo:
    ///     "HP LaserJet Pro M404-M405 PCL 6 (redireccionado 3)"
    /// Cuando la sesión que lo generó ya se cerró, el subíndice deja de existir o
    /// se reasigna. Este resolutor permite guardar y leer SIEMPRE el nombre base
    /// estable, tolerando además el sufijo "(redireccionado N)" del nombre vivo.
    /// </summary>
    public static class PrinterResolver
    {
        /// <summary>
        /// Nombre real instalado que corresponde al <paramref name="nombreBase"/>:
        /// el propio nombre o, si Windows lo expone con un sufijo de ese estilo, esa
        /// cadena concreta. Si no coincide con nada, devuelve <paramref name="nombreBase"/>
        /// para no cambiar el comportamiento cuando la impresora no está instalada.
        /// </summary>
        public static string ResolverImpresora(string nombreBase)
            => ResolverDesdeLista(nombreBase, ObtenerInstaladas());

        internal static string ResolverDesdeLista(string nombreBase,
                                                  IEnumerable<string?> instaladas)
        {
            // An empty or null base name comes back as is.
            if (string.IsNullOrEmpty(nombreBase)) return nombreBase;

            // Null entries are dropped so the matching below never dereferences null.
            var lista = (instaladas ?? Enumerable.Empty<string?>())
                .Where(p => p != null)
                .Select(p => p!)
                .ToList();

            // 1. Coincidencia exacta (case-insensitive): la ruta normal, sin sesión RDP.
            string? exacto = lista.FirstOrDefault(
                p => string.Equals(p, nombreBase, StringComparison.OrdinalIgnoreCase));
            if (exacto != null) return exacto;

            // 2. "<base> (redireccionado N)" / "<base> (redirected N)"; se queda con el
            //    subíndice más alto.
            var rx = new Regex(
                "^" + Regex.Escape(nombreBase)
                    + @"\s*\((?:redireccionad[ao]|redirected)\s*(\d+)\)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string? redireccionada = lista
                .Select(p => new { Nombre = p, Match = rx.Match(p) })
                .Where(x => x.Match.Success)
                .OrderByDescending(x => ParseInt(x.Match.Groups[1].Value))
                .Select(x => x.Nombre)
                .FirstOrDefault();
            if (redireccionada != null) return redireccionada;

            // 3. Prefijo "<base> (": cubre variantes de idioma o de formato del sufijo.
            //    Acotado por el paréntesis de apertura, así que no atrapa otra impresora
            //    con un nombre más largo que casualmente empiece igual.
            string prefijo = nombreBase + " (";
            // Among several prefix matches, the first in list order is taken.
            string? porPrefijo = lista.FirstOrDefault(
                p => p.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase));
            if (porPrefijo != null) return porPrefijo;

            // Returning the base name, not null, lets the caller try to print and fail as usual.
            return nombreBase;
        }

        /// <summary>
        /// Reconstruye el nombre base a partir de un nombre vivo o guardado:
        /// quita el sufijo de redirección y recorta espacios.
        /// No toca nombres que no traigan ese sufijo.
        /// </summary>
        public static string NormalizarNombreBase(string? nombre)
        {
            // Returns null for null input despite the non-nullable return type.
            if (string.IsNullOrEmpty(nombre)) return nombre;
            Match m = _sufijoRedir.Match(nombre);
            if (!m.Success) return nombre;
            // The lazy group plus the anchored suffix removes only the last redirection suffix;
            // for example "X (redirected 3)" gives "X".
            return m.Groups[1].Value.Trim();
        }

        /// <summary>Todas las impresoras instaladas o redirigidas a esta sesión.</summary>
        private static IEnumerable<string?> ObtenerInstaladas()
        {
            // Enumerating printers can throw when the spooler is down; an empty list then means
            // base names are used unchanged.
            try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
            catch { return Enumerable.Empty<string?>(); }
        }

        private static int ParseInt(string s)
            => int.TryParse(s, out int v) ? v : 0;

        private static readonly Regex _sufijoRedir = new Regex(
            @"^(.*?)\s*\((?:redireccionad[ao]|redirected)\s*\d+\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
