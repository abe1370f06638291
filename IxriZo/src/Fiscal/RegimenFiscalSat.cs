/*
 * Maps SAT c_RegimenFiscal keys to their descriptions through a fixed dictionary that ignores
 * letter case. Descripcion trims the key and returns an empty string for any key not in the table,
 * so callers never get null. Claves exposes the dictionary's keys directly.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Fiscal.Motor;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Catálogo SAT c_RegimenFiscal — descripción oficial por clave (Anexo 20 CFDI 4.0).
    /// </summary>
    public static class RegimenFiscalSat
    {
        /// <summary>Descripción oficial SAT indexada por c_RegimenFiscal.</summary>
        private static readonly Dictionary<string, string> _catalogo =
            new(global::System.StringComparer.OrdinalIgnoreCase)
            {
                ["601"] = "General de Ley Personas Morales",
                ["603"] = "Personas Morales con Fines no Lucrativos",
                ["605"] = "Sueldos y Salarios e Ingresos Asimilados a Salarios",
                ["606"] = "Arrendamiento",
                ["607"] = "Régimen de Enajenación o Adquisición de Bienes",
                ["608"] = "Demás ingresos",
                ["610"] = "Residentes en el Extranjero sin Establecimiento Permanente en México",
                ["611"] = "Ingresos por Dividendos (socios y accionistas)",
                ["612"] = "Personas Físicas con Actividades Empresariales y Profesionales",
                ["614"] = "Ingresos por intereses",
                ["615"] = "Régimen de los ingresos por obtención de premios",
                ["616"] = "Sin obligaciones fiscales",
                ["620"] = "Sociedades Cooperativas de Producción que optan por diferir sus ingresos",
                ["621"] = "Incorporación Fiscal",
                ["622"] = "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras",
                ["623"] = "Opcional para Grupos de Sociedades",
                ["624"] = "Coordinados",
                ["625"] = "Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas",
                ["626"] = "Régimen Simplificado de Confianza",
                ["628"] = "Hidrocarburos",
                ["629"] = "De los Regímenes Fiscales Preferentes y de las Empresas Multinacionales",
                ["630"] = "Enajenación de acciones en bolsa de valores",
            };

        /// <summary>
        /// Descripción oficial SAT de la clave; "" si la clave no existe en el catálogo.
        /// </summary>
        public static string Descripcion(string clave)
        {
            // A null key is treated as empty, and surrounding spaces are removed, so " 601 " is
            // looked up as "601".
            string k = (clave ?? string.Empty).Trim();
            // An empty key skips the lookup. An unknown key such as "999" also yields an empty
            // string rather than throwing.
            return k.Length > 0 && _catalogo.TryGetValue(k, out string desc) ? desc : string.Empty;
        }

        /// <summary>Todas las claves del catálogo (orden arbitrario).</summary>
        public static IReadOnlyCollection<string> Claves => _catalogo.Keys;
    }
}
