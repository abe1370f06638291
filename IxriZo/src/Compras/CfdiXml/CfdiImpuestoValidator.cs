using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Fiscal.Motor;

namespace IxriZo.Compras.CfdiXml
{
    /// <summary>
    /// Resultado de la validación aritmética de un CFDI: el Total que declara
    /// el comprobante (importado como dato fiscal), el Total RECALCULADO con
    /// la cascada de impuestos y la diferencia. Son advertencias para el
    /// operador, no un bloqueo.
    /// </summary>
    public sealed class CfdiValidacionImpuestos
    {
        /// <summary>
        /// Filled only by the validator; the caller reads the warnings in the order the checks ran.
        /// </summary>
        public List<string> Advertencias { get; } = new();
        /// <summary>
        /// Starts true and is only ever set to false, so any failed check keeps it false.
        /// </summary>
        public bool Consistente { get; set; } = true;
        public decimal TotalXml { get; set; }
        public decimal TotalRecalculado { get; set; }
        public decimal Diferencia { get; set; }
    }

    /// <summary>
    /// Valida el CFDI con la MISMA cascada de impuestos que la facturación
    /// (<see cref="MotorImpuestos"/>, IVA sobre la base con IEPS). Detecta
    /// CFDI emitido con la aritmética del 3.3 (IVA sobre la base SIN IEPS):
    /// el total recalculado no cuadra con el XML y el IVA de cada concepto
    /// coincide con el de la base sin IEPS.
    /// </summary>
    public static class CfdiImpuestoValidator
    {
        public static CfdiValidacionImpuestos Validar(CfdiComprobante? cfdi)
        {
            var r = new CfdiValidacionImpuestos();
            // A missing voucher or one with no concepts returns the default result: consistent,
            // with zero totals and no warnings.
            if (cfdi is null || cfdi.Conceptos.Count == 0)
            {
                return r;
            }

            r.TotalXml = cfdi.Total;

            // 1) Aritmética del comprobante: SubTotal − Descuento + Traslados
            //    − Retenciones = Total. La tolerancia absorbe el redondeo del
            //    emisor y crece con el número de conceptos (cada uno puede
            //    aportar hasta un centavo).
            var n = cfdi.Conceptos.Count;
            // With 3 concepts the tolerance is 0.05 + 0.03 = 0.08; the same value also bounds the
            // recalculated difference in step 2.
            var tolAritmetica = 0.05m + 0.01m * n;
            // The discount is summed from the concepts rather than read from the voucher header.
            var descuentoTotal = cfdi.Conceptos.Sum(static c => c.Descuento);
            var aritmetica = cfdi.SubTotal - descuentoTotal
                             + cfdi.TotalImpuestosTrasladados - cfdi.TotalImpuestosRetenidos;
            if (Math.Abs(aritmetica - cfdi.Total) > tolAritmetica)
            {
                r.Consistente = false;
                r.Advertencias.Add(
                    $"Aritmética del comprobante: SubTotal − Descuento + Traslados − Retenciones = {aritmetica:N2} " +
                    $"no coincide con el Total declarado {cfdi.Total:N2}.");
            }

            // 2) Recalcular con el motor compartido (el mismo que factura). El
            //    CFDI de proveedor trae el IVA ya calculado como un total, así
            //    que el desglose por tasa no se ve; se valida el TOTAL final.
            var cfg = new ImpuestoConfig { DecimalesMoneda = 2 };
            var conceptos = cfdi.Conceptos.Select(static c => new ConceptoImpuestoInput
            {
                Cantidad = c.Cantidad > 0 ? c.Cantidad : 1m,
                ValorUnitario = c.Cantidad > 0 ? c.Importe / c.Cantidad : c.Importe,
                Descuento = c.Descuento,
                ObjetoImp = "02",
                IvaAplica = c.IvaImporte > 0m || c.IvaTasa > 0m,
                IvaTipoFactor = TipoFactor.Tasa,
                IvaTasa = c.IvaTasa,
                TieneIeps = c.TieneIeps,
                IepsTipoFactor = c.IepsEsCuota ? TipoFactor.Cuota : TipoFactor.Tasa,
                IepsTasaOCuota = c.IepsTasaOCuota,
            }).ToList();

            var calc = MotorImpuestos.Calcular(conceptos, cfg);
            r.TotalRecalculado = calc.Total;
            // The difference is rounded to cents before comparing, so the warning shows the same
            // figure that was tested.
            r.Diferencia = Math.Round(calc.Total - cfdi.Total, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(r.Diferencia) > tolAritmetica)
            {
                r.Consistente = false;
                r.Advertencias.Add(
                    $"El total recalculado con la cascada CFDI 4.0 ({calc.Total:N2}) difiere del Total del XML " +
                    $"({cfdi.Total:N2}) por {r.Diferencia:N2}.");
            }

            // 3) Detección de la aritmética del 3.3: se revisa concepto por
            //    concepto si el IVA declarado coincide con el calculado sobre
            //    la base SIN IEPS y no con el de la base + IEPS.
            AdvertirAritmeticaDeOtraVersion(cfdi, r);

            return r;
        }

        private static void AdvertirAritmeticaDeOtraVersion(
            CfdiComprobante cfdi, CfdiValidacionImpuestos r)
        {
            for (var i = 0; i < cfdi.Conceptos.Count; i++)
            {
                var c = cfdi.Conceptos[i];
                // Only concepts with IEPS, a positive IVA rate and a positive IEPS amount can tell
                // the two bases apart; the rest are skipped.
                if (!c.TieneIeps || c.IvaTasa <= 0m || c.IepsImporte <= 0m)
                {
                    continue;
                }

                var baseSinIeps = c.Importe - c.Descuento;
                // IVA sobre la base con IEPS (CFDI 4.0) y sobre la base sin
                // IEPS (3.3).
                var ivaCon4 = Math.Round((baseSinIeps + c.IepsImporte) * c.IvaTasa, 2, MidpointRounding.AwayFromZero);
                var ivaCon33 = Math.Round(baseSinIeps * c.IvaTasa, 2, MidpointRounding.AwayFromZero);
                // Example: base 100, IEPS 8, rate 0.16 gives 17.28 on base plus IEPS and 16.00
                // without it; a declared 16.00 raises the warning.
                var tol = 0.02m;
                // Both conditions are needed: when the two results lie within tolerance of each
                // other the concept cannot tell which base was used, so it is not flagged.
                if (Math.Abs(c.IvaImporte - ivaCon33) <= tol && Math.Abs(c.IvaImporte - ivaCon4) > tol)
                {
                    r.Consistente = false;
                    r.Advertencias.Add(
                        $"Concepto {i + 1} ({Resumir(c.Descripcion)}): el IVA declarado ({c.IvaImporte:N2}) parece " +
                        $"calculado sobre la base SIN IEPS; la cascada CFDI 4.0 daría {ivaCon4:N2} (IVA sobre base+IEPS).");
                }
            }
        }

        private static string Resumir(string s)
        {
            s = (s ?? string.Empty).Trim();
            // Descriptions over 40 characters are cut to 40 and get an ellipsis so the warning
            // stays readable.
            return s.Length > 40 ? s[..40] + "…" : s;
        }
    }
}
