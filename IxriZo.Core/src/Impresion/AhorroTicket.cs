using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Impresion
{
    /// <summary>Una línea ya resuelta para el cálculo del ahorro.</summary>
    public readonly record struct LineaAhorro(decimal Cantidad, decimal PrecioReferencia, decimal ImporteCobrado, bool EsRegalo = false);

    /// <summary>El resultado del ahorro, ya decidido: imprimirlo o no, y el texto que sale en el ticket.</summary>
    public readonly record struct ResumenAhorro(decimal Ahorro, decimal Referencia, decimal Porcentaje, bool SeImprime, string Motivo);

    /// <summary>
    /// Cuánto se llevó el cliente por debajo del precio de lista, y el bloque que se imprime bajo el total.
    /// </summary>
    public static class AhorroTicket
    {
        /// <summary>
        /// Two decimals with halves rounded away from zero, so 2.345 becomes 2.35 and -2.345
        /// becomes -2.35; every amount on the receipt passes through it.
        /// </summary>
        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Calcula desde las líneas cobradas. Es la base de la regla: el descuento se calcula renglón a renglón contra el
        /// precio de lista y solo después se pliega al cobro, así que nunca es la diferencia de dos totales del encabezado
        /// que redondean distinto.
        /// </summary>
        public static ResumenAhorro Calcular(IEnumerable<LineaAhorro> lineas, decimal minimoAImprimir = 0m)
        {
            decimal referenciaBruta = 0, cobradoEnLineas = 0;
            int contados = 0, sinReferencia = 0, regalos = 0;

            foreach (var l in lineas ?? Array.Empty<LineaAhorro>())
            {
                // Zero or negative quantities (returns, cancelled lines) are skipped entirely and
                // count toward no counter.
                if (l.Cantidad <= 0m) continue;
                if (l.EsRegalo) { regalos++; continue; }
                // A line with no list price cannot be compared, so it is counted apart and left
                // out of both the reference and the charged amount.
                if (l.PrecioReferencia <= 0m) { sinReferencia++; continue; }

                contados++;
                // Only counted lines add to both sums, so the reference and the charged amount
                // always cover the same lines.
                referenciaBruta += l.Cantidad * l.PrecioReferencia;
                cobradoEnLineas += l.ImporteCobrado;
            }

            // Rounding happens once over the sum, not per line: two lines of 1 × 0.335 give 0.67,
            // not 0.68.
            referenciaBruta = R(referenciaBruta);
            cobradoEnLineas = R(cobradoEnLineas);

            // con tolerancia: nunca puede ser negativo aunque el redondeo por renglón se asome del lado malo
            decimal ahorro = R(Math.Max(0m, referenciaBruta - cobradoEnLineas));
            // Example: reference 200.00 and saving 15.00 give 7.5; with no reference it stays 0 to
            // avoid dividing by zero.
            decimal porcentaje = referenciaBruta > 0 ? Math.Round(ahorro / referenciaBruta * 100m, 1, MidpointRounding.AwayFromZero) : 0m;

            // This check comes after the sums but before the saving, because with nothing counted
            // the message must say why, not report a saving of zero.
            if (contados == 0)
                return new ResumenAhorro(0, 0, 0, false,
                    regalos > 0 && sinReferencia == 0 ? "Todos los renglones son regalo: no hay ahorro que anunciar."
                                                      : "Ningún renglón tiene precio de lista con el que comparar.");

            if (ahorro <= 0m)
                return new ResumenAhorro(0, referenciaBruta, 0, false, "El ticket se cobró a precio de lista: no hay ahorro que anunciar.");

            // A minimum of zero or less disables the threshold; the saving is still returned so
            // the caller can see it.
            if (minimoAImprimir > 0m && ahorro < minimoAImprimir)
                return new ResumenAhorro(ahorro, referenciaBruta, porcentaje, false,
                    $"El ahorro de {ahorro:0.00} no llega al mínimo de {minimoAImprimir:0.00}: " +
                    "no se imprime para no gastar un renglón en cada ticket.");

            return new ResumenAhorro(ahorro, referenciaBruta, porcentaje, true, string.Empty);
        }

        /// <summary>
        /// La misma cuenta desde los totales del encabezado, para las formas que no traen el PU de lista a mano.
        /// Referencia = bruto − descuentos de los regalos.
        /// </summary>
        public static ResumenAhorro DesdeTotales(decimal referenciaBruta, decimal descuentoTotal,
                                                 decimal descuentoDeRegalos, decimal minimoAImprimir = 0m)
        {
            // A negative gift discount is treated as zero, so it never raises the reference.
            decimal regalos = Math.Max(0m, descuentoDeRegalos);
            decimal referencia = R(Math.Max(0m, referenciaBruta - regalos));
            // The saving excludes gifts and is capped at the reference: total discount 150, gifts
            // 50 and reference 80 give 80, never more than what was compared.
            decimal ahorro = R(Math.Max(0m, Math.Min(descuentoTotal - regalos, referencia)));

            if (referencia <= 0m)
                return new ResumenAhorro(0, 0, 0, false, regalos > 0m ? "Todos los renglones son regalo: no hay ahorro que anunciar."
                                                                      : "El ticket no tiene importe con el que comparar.");
            if (ahorro <= 0m)
                return new ResumenAhorro(0, referencia, 0, false, "El ticket se cobró a precio de lista: no hay ahorro que anunciar.");

            // Computed only here because the checks above guarantee reference > 0.
            decimal porcentaje = Math.Round(ahorro / referencia * 100m, 1, MidpointRounding.AwayFromZero);
            if (minimoAImprimir > 0m && ahorro < minimoAImprimir)
                return new ResumenAhorro(ahorro, referencia, porcentaje, false,
                    $"El ahorro de {ahorro:0.00} no llega al mínimo de {minimoAImprimir:0.00}: " +
                    "no se imprime para no gastar un renglón en cada ticket.");

            return new ResumenAhorro(ahorro, referencia, porcentaje, true, string.Empty);
        }

        /// <summary>El bloque tal como se manda al papel: "USTED AHORRÓ $x" y, si se sabe, el porcentaje. Vacío si no procede.</summary>
        public static string Texto(ResumenAhorro r)
        {
            if (!r.SeImprime) return string.Empty;
            // With a percentage of zero the parenthesis is left out; InvariantCulture keeps the
            // period as the decimal separator whatever the server's culture.
            return r.Porcentaje > 0m
                ? $"USTED AHORRO: ${r.Ahorro.ToString("#,##0.00", CultureInfo.InvariantCulture)}  ({r.Porcentaje.ToString("0.#", CultureInfo.InvariantCulture)}%)"
                : $"USTED AHORRO: ${r.Ahorro.ToString("#,##0.00", CultureInfo.InvariantCulture)}";
        }
    }
}
