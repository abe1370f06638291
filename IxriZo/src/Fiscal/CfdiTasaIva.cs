using System;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Tasas de IVA que acepta el catálogo c_TasaOCuota del SAT (Traslado,
    /// TipoFactor Tasa): { 0, 0.08, 0.16 }.
    ///
    /// El IEPS NUNCA se suma a la tasa de IVA: IVA e IEPS se capturan por
    /// SEPARADO. Una tasa combinada (p.ej. 0.2535) no existe en el catálogo y
    /// el PAC rechaza el timbrado.
    ///
    /// Clase estática sin estado: funciones puras, sin SQL ni red.
    /// </summary>
    internal static class CfdiTasaIva
    {
        /// <summary>Tasas del catálogo del SAT (c_TasaOCuota · Tipo Tasa). El 0.08 es la
        /// tasa de FRONTERA (IVA del 8 % en la región fronteriza).</summary>
        internal const decimal Cero = 0.000000m;
        /// <summary>
        /// All three rates have six decimals, the precision Validar rounds to before comparing.
        /// </summary>
        internal const decimal Frontera = 0.080000m;
        internal const decimal General = 0.160000m;

        /// <summary>Marcador (valor -1) de concepto libre sin tasa de IVA.</summary>
        internal const decimal NoObjetoImpLibre = -1m;

        /// <summary>¿La tasa está en el catálogo del SAT?</summary>
        internal static bool EsValida(decimal tasa)
        {
            // Decimal equality ignores scale, so 0.16m equals 0.160000m.
            return tasa == Cero || tasa == Frontera || tasa == General;
        }

        /// <summary>
        /// La tasa que suma: la elegida si es positiva; 0 cuando no hay tasa o
        /// no es positiva (p.ej. el marcador de concepto libre).
        /// </summary>
        internal static decimal TasaQueSuma(decimal? eleccion)
        {
            var e = eleccion ?? 0m;
            // A negative value, including the -1 marker, contributes 0 to tax sums. For example,
            // -1 gives 0 and 0.08 gives 0.08.
            return e > 0m ? e : 0m;
        }

        /// <summary>Concepto libre sin tasa, con el marcador o con tasa negativa = "01" (sin
        /// TasaOCuota); con tasa = "02" y esa tasa.</summary>
        internal static (string tipoReceta, decimal? tasaOCuota) ConceptoLibre(decimal? eleccion)
        {
            // A null choice is treated as the marker, which gives "01" with no rate. A rate of 0
            // is not negative, so it gives ("02", 0).
            decimal el = eleccion ?? NoObjetoImpLibre;
            return el == NoObjetoImpLibre || el < 0m
                ? ("01", null)
                : ("02", el);
        }

        /// <summary>Guarda total: solo una tasa de la lista sale al PAC. Devuelve la tasa
        /// redondeada a 6 decimales; levanta InvalidOperationException con el texto para
        /// el usuario si no es válida.</summary>
        internal static decimal Validar(decimal tasa, string origen)
        {
            // Rounding comes first, so 0.1600004 is accepted as 0.16, while 0.2535 stays invalid
            // and throws.
            decimal r = Math.Round(tasa, 6, MidpointRounding.AwayFromZero);
            if (EsValida(r)) return r;
            throw new InvalidOperationException(
                $"La tasa de IVA de {origen} ({r:0.######}) no existe en el catálogo del SAT." + Environment.NewLine + Environment.NewLine +
                "El SAT solo admite 0%, 8% (frontera) o 16% (catálogo c_TasaOCuota). " +
                "Con cualquier otra, el PAC rechaza el timbrado con CFDI40179." + Environment.NewLine + Environment.NewLine +
                "Revise la tasa de IVA del ARTÍCULO (o de su esquema de impuestos). " +
                "Si el artículo además causa IEPS, el IVA y el IEPS se capturan por SEPARADO: " +
                "una tasa como 0.2535 es la suma de los dos y no existe como tasa de IVA.");
        }
    }
}
