using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Configuracion
{
    /// <summary>
    /// El aviso cuando se quiere guardar un secreto para más de esta caja sin llave de
    /// despliegue.
    /// </summary>
    public static class GuardiaSecretoAlcance
    {
        /// <summary>El texto base del aviso.</summary>
        public const string Mensaje =
            "Sin llave de despliegue, un secreto solo puede guardarse para esta caja: las demás " +
            "computadoras no podrían leerlo. Debe elegirse «Esta caja» o configurarse la llave " +
            "de despliegue.";

        /// <summary>
        /// El motivo para no guardar: solo los secretos capturados con valor, sin repetir y en
        /// orden. Vacío cuando el alcance es «Esta caja», hay llave de despliegue o no se
        /// capturó ningún secreto.
        /// </summary>
        public static string Motivo(AlcanceConfiguracion.Alcance alcance,
            IEnumerable<KeyValuePair<string, string>> cambios, IEnumerable<string> secretas,
            bool hayLlaveDeDespliegue)
        {
            // Secrets saved only for this register, or readable elsewhere through the deployment
            // key, need no warning.
            if (alcance == AlcanceConfiguracion.Alcance.EstaCaja || hayLlaveDeDespliegue)
                return string.Empty;
            // Secret names are matched trimmed and case-insensitively. A null list or null entries
            // are tolerated.
            var esSecreta = new HashSet<string>(
                (secretas ?? []).Select(s => (s ?? string.Empty).Trim()),
                StringComparer.OrdinalIgnoreCase);
            // With no key marked as secret, no change can be a secret, so nothing blocks the save.
            if (esSecreta.Count == 0) return string.Empty;
            // A secret captured empty or as whitespace is not counted. Names are listed once each,
            // sorted, so the message stays the same whatever the capture order.
            var cambiados = (cambios ?? [])
                .Where(p => esSecreta.Contains((p.Key ?? string.Empty).Trim())
                    && !string.IsNullOrWhiteSpace(p.Value))
                .Select(p => p.Key.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (cambiados.Count == 0) return string.Empty;
            return Mensaje + Environment.NewLine + Environment.NewLine
                + "Secretos capturados: " + string.Join(", ", cambiados) + ".";
        }
    }
}
