using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>
    /// Reglas del centro de costo de las partidas contables.
    /// </summary>
    public static class CentroCostoPartida
    {
        /// <summary>Resuelve qué centro queda guardado en una partida.
        /// 1) La partida ya lo trae (mayor que cero) → ese.
        /// 2) La tienda de la póliza tiene centro asignado (mayor que cero) → el centro de la tienda.
        /// 3) Si no, null.</summary>
        public static int? Resolver(int? centroDeLaPartida, int? idTiendaDeLaPoliza, IReadOnlyDictionary<int, int> centroPorTienda)
        {
            // Zero or negative centre ids count as "no centre", so they fall through to the
            // store's centre.
            if (centroDeLaPartida.HasValue && centroDeLaPartida.Value > 0) return centroDeLaPartida;
            // A store mapped to 0 or a negative centre is treated as unassigned and yields null.
            if (idTiendaDeLaPoliza.HasValue && centroPorTienda != null
                && centroPorTienda.TryGetValue(idTiendaDeLaPoliza.Value, out int c) && c > 0) return c;
            return null;
        }

        /// <summary>Validación del alta/edición de un centro de costo: la clave es obligatoria,
        /// máx. 20 caracteres; el nombre ídem, máx. 120. Devuelve el primer detalle, o "" si quedó bien.</summary>
        public static string Validar(string? clave, string? nombre)
        {
            // Lengths are measured after trimming, so surrounding spaces neither fail the required
            // check nor count toward the limits.
            string c = (clave ?? "").Trim();
            string n = (nombre ?? "").Trim();
            if (c.Length == 0) return "Capture la clave del centro de costo.";
            if (c.Length > 20) return "La clave del centro de costo admite hasta 20 caracteres.";
            if (n.Length == 0) return "Capture el nombre del centro de costo.";
            if (n.Length > 120) return "El nombre del centro de costo admite hasta 120 caracteres.";
            return "";
        }

        /// <summary>Diferencia entre la suma de la utilidad neta de los Estados de Resultados por centro
        /// y la utilidad neta del Estado de Resultados total, redondeada a 2 decimales.</summary>
        public static decimal DiferenciaContraTotal(IEnumerable<EstadoResultados> porCentro, EstadoResultados total)
            => Math.Round((porCentro ?? Array.Empty<EstadoResultados>()).Sum(e => e.UtilidadNeta) - total.UtilidadNeta, 2);
    }
}
