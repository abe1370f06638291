using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>Las ventas del mes por clase de IVA: gravadas y exentas.</summary>
    public readonly record struct VentasPorClaseIva(decimal Gravadas, decimal Exentas)
    {
        public decimal Total => Gravadas + Exentas;
    }

    /// <summary>Proporción del IVA acreditable (DIOT). Resuelve la clase de IVA de cada agrupador,
    /// acumula las ventas por clase y devuelve la proporción del mes. Sin BD, sin UI.</summary>
    public static class ProporcionIvaDiot
    {
        /// <summary>La proporción se maneja con 4 decimales: 87.53 % son 0.8753.</summary>
        public const int Decimales = 4;

        /// <summary>Gravada (true) / exenta (false) de un agrupador; null si el agrupador no entra
        /// a la proporción.</summary>
        public static bool? EsGravada(string? agrupador) => (agrupador ?? "").Trim() switch
        {
            // Gravadas.
            "401.01" or "401.11" or "401.02" or "401.12" or "401.03" or "401.13" or "401.04" or "401.05" or "401.25" or "401.06" or "401.10"
                => true,
            // Exentas.
            "401.14" or "401.15" or "401.07" or "401.08" or "401.09" => false,
            "402.01" or "402.02" => true,
            "402.03" => false,
            // Los demás no entran a la proporción.
            _ => null
        };

        /// <summary>Acumula las ventas por clase de IVA a partir de movimientos (agrupador, cargo, abono).
        /// En los agrupadores 401 el importe es abono − cargo; en los 402 (que restan a las ventas),
        /// cargo − abono con signo negativo. Los agrupadores que no entran se omiten.</summary>
        public static VentasPorClaseIva DeMovimientos(IEnumerable<(string? Agrupador, decimal Cargo, decimal Abono)> movimientos)
        {
            decimal m8 = 0m, m0 = 0m;
            foreach (var (agrupador, cargo, abono) in movimientos ?? Array.Empty<(string?, decimal, decimal)>())
            {
                // Classification trims the agrupador; an unknown or null one is skipped entirely.
                bool? g = EsGravada(agrupador);
                if (g == null) continue;                              // no entra a la proporción
                // Only the 402 prefix flips the sign; any other listed agrupador is read as a
                // credit balance (abono - cargo).
                decimal importe = (agrupador ?? "").Trim().StartsWith("402", StringComparison.Ordinal)
                    ? -(cargo - abono)
                    : abono - cargo;
                // Gravada amounts accumulate in m8 and exempt ones in m0, becoming Gravadas and
                // Exentas.
                if (g == true) m8 += importe; else m0 += importe;
            }
            return new VentasPorClaseIva(m8, m0);
        }

        /// <summary>La proporción en tantos. null si el mes no tiene ventas: sin divisor, sin
        /// cálculo. Sin exentas, 1; las clases negativas cuentan como cero.</summary>
        public static decimal? Calcular(VentasPorClaseIva v)
        {
            // Negative classes are clamped before dividing, so gravadas -10 with exentas 50 gives
            // 0, not a negative ratio.
            decimal g = Math.Max(0m, v.Gravadas), x = Math.Max(0m, v.Exentas);
            // No usable sales means no divisor, so null is returned instead of dividing by zero.
            if (g + x <= 0m) return null;
            if (x <= 0m) return 1m;
            // 875.30 taxed and 124.70 exempt give 0.8753, rounded to 4 places, halves away from
            // zero.
            return Math.Round(g / (g + x), Decimales, MidpointRounding.AwayFromZero);
        }

        /// <summary>La proporción que aplica el reporte: la guardada del mes si existe y es válida
        /// (0–1), si no, la calculada (null si el mes está sin ventas).</summary>
        public static decimal? Aplicable(decimal? guardada, decimal? calculada, out string aviso)
        {
            aviso = "";
            if (guardada is decimal g)
            {
                // The bounds are inclusive; 0 and 1 are both accepted as stored proportions.
                if (g >= 0m && g <= 1m) return g;
                // The warning is set only when a stored value is rejected; the calculated value
                // may still be null.
                aviso = $"La proporción guardada para el mes ({g:P2}) no está entre 0 % y 100 %: no se aplica; se usa la calculada.";
            }
            return calculada;
        }

        /// <summary>Revisa el cambio de la proporción propia de un documento (compra, importación o
        /// gasto). Las proporciones son 0 a 1 (36.75 % = 0.3675). Un documento cancelado no entra;
        /// cambiar la proporción pide el motivo. Devuelve el motivo por el que no procede, o "" si sí.</summary>
        public static string RevisarDocumento(string? documento, bool cancelado,
            decimal? anterior, decimal? nueva, string? motivo)
        {
            string doc = (documento ?? "").Trim();
            bool aplica = doc == "Compra" || doc == "Importación" || doc == "Gasto";
            if (!aplica)
                return "La proporción propia se captura en una compra o en un gasto: este renglón no es ninguno de los dos.";
            if (cancelado)
                return (doc == "Gasto" ? "El gasto" : "La compra") + " está CANCELAD" + (doc == "Gasto" ? "O" : "A") + ": no entra a la DIOT.";
            if (nueva is decimal n8 && (n8 < 0m || n8 > 1m))
                return "La proporción es un porcentaje entre 0 % y 100 %.";
            // Percentage form must have at most two decimals: 0.87535 becomes 87.535 % and is
            // rejected.
            if (nueva is decimal n2 && n2 * 100m != Math.Round(n2 * 100m, 2))
                return "La proporción lleva a lo más dos decimales de porcentaje (87.53 %).";
            // Two nulls count as equal; values closer than half of the fourth decimal count as
            // unchanged, so the reason is checked only on a real change.
            if (anterior == nueva || (anterior is decimal a && nueva is decimal n && Math.Abs(a - n) < 0.00005m))
                return nueva == null ? "El documento ya usa la proporción del mes: no hay nada que cambiar."
                                     : "El documento ya tiene esa proporción: no hay nada que cambiar.";
            if (string.IsNullOrWhiteSpace(motivo))
                return "Cambiar la proporción de un documento pide el motivo: queda en la bitácora.";
            return "";
        }

        /// <summary>Valida un porcentaje capturado: entre 0 y 100, con a lo más dos decimales.</summary>
        public static bool PorcentajeValido(decimal porcentaje, out string motivo)
        {
            motivo = "";
            if (porcentaje < 0m || porcentaje > 100m)
            {
                motivo = "La proporción es un porcentaje entre 0 % y 100 %.";
                return false;
            }
            // Math.Round with 2 places leaves 87.53 unchanged but alters 87.535, which fails.
            if (Math.Round(porcentaje, 2) != porcentaje)
            {
                motivo = "La proporción lleva a lo más dos decimales (87.53 %).";
                return false;
            }
            return true;
        }

        /// <summary>La explicación visible del cálculo, con las cifras del libro y, si existe, la
        /// proporción guardada del mes.</summary>
        public static string Explicar(VentasPorClaseIva v, decimal? calculada, decimal? guardada)
        {
            // Amounts are formatted with Mexican culture regardless of the thread culture.
            var mx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            string libro = $"gravadas {v.Gravadas.ToString("N2", mx)} y exentas {v.Exentas.ToString("N2", mx)} en el libro";
            string calc = calculada is decimal c
                ? (c < 1m ? $"calculada {(c * 100m).ToString("0.00", mx)} % ({libro})"
                          : "sin ventas exentas en el mes (" + libro + "): todo el IVA es exclusivo de gravadas")
                : "sin ventas contabilizadas en el mes: no se puede calcular";
            return guardada is decimal g
                ? $"Proporción guardada para el mes: {(g * 100m).ToString("0.00", mx)} % ({calc})."
                : $"Proporción {calc}.";
        }
    }
}
