using System;
using System.Text;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Helper estático para generación y validación de VistaKey estables.
    ///
    /// VistaKey identifica unívocamente una vista (VIEW o SUBINFORME) dentro del
    /// ObjetoMemoria. Es la PRIMARY KEY de VISTAS_CONFIGURACION, junto con UsuarioId.
    ///
    /// FORMATO: SNAKE_CASE_UPPER sin tildes ni caracteres especiales.
    /// Ejemplos: VENTAS_TICKETS, INVENTARIO_MOVTOS, INFO_CORTES_DIARIOS
    ///
    /// CARACTERES PERMITIDOS: A-Z, 0-9, _ (guión bajo)
    /// LONGITUD MÁXIMA: 60 caracteres.
    /// </summary>
    public static class VistasClaveHelper
    {
        /// <summary>La clave de un solo nombre (p. ej. un grupo de vistas), con las mismas reglas.</summary>
        public static string GenerarClave(string nombre) => GenerarClave(nombre, string.Empty);

        /// <summary>
        /// Genera una VistaKey estable a partir del módulo y nombre del ítem.
        /// Reemplaza caracteres no-permitidos por _, normaliza acentos a ASCII equivalente,
        /// compacta múltiples guiones bajos consecutivos a uno solo,
        /// y trunca a 60 caracteres.
        /// </summary>
        /// <param name="modulo">Nombre del módulo padre (ej. "VENTAS", "INVENTARIO", "INFO").</param>
        /// <param name="nombreItem">Nombre del ítem del menú.</param>
        public static string GenerarClave(string modulo, string nombreItem)
        {
            // FormD splits each accented letter into its base letter and a combining mark. For
            // example, "Información" becomes "INFORMACION" once the marks are dropped.
            var raw = ((modulo ?? string.Empty).Trim() + "_" + (nombreItem ?? string.Empty).Trim())
                .Normalize(NormalizationForm.FormD); // separa base + combining mark
            var sb = new StringBuilder(raw.Length);
            foreach (var c in raw)
            {
                // Descartar marcas combinantes (acentos)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    == System.Globalization.UnicodeCategory.NonSpacingMark) continue;

                // Any character outside A-Z and 0-9 becomes '_', including spaces and letters such
                // as 'ß' that FormD does not break down. Example: ("Ventas", "Tickets del día")
                // gives "VENTAS_TICKETS_DEL_DIA".
                var up = char.ToUpperInvariant(c);
                sb.Append(up is >= 'A' and <= 'Z' or >= '0' and <= '9' ? up : '_');
            }

            // Compactar underscores consecutivos y eliminar los de inicio o fin
            var resultado = sb.ToString();
            while (resultado.Contains("__"))
                resultado = resultado.Replace("__", "_");

            resultado = resultado.Trim('_');

            // The key is cut to 60 characters first, then trimmed again, because the cut can end
            // on an underscore.
            if (resultado.Length > 60) resultado = resultado[..60].Trim('_');
            // When both inputs are null, empty or only symbols, the key falls back to "VISTA", so
            // different items can end up with the same key.
            return resultado.Length > 0 ? resultado : "VISTA";
        }
    }
}
