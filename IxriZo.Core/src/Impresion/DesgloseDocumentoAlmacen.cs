using System;
using System.Collections.Generic;

namespace IxriZo.Core.Impresion
{
    /// <summary>Un renglón del bloque de totales del ticket. Fuerte si es el TOTAL: va remarcado.</summary>
    public readonly struct RenglonTotal
    {
        public string Etiqueta { get; }
        public decimal Importe { get; }
        public bool Fuerte { get; }

        public RenglonTotal(string etiqueta, decimal importe, bool fuerte = false)
        {
            Etiqueta = etiqueta ?? string.Empty;
            Importe = importe;
            Fuerte = fuerte;
        }
    }

    /// <summary>El bloque de totales del papel: los renglones y si el desglose es verdadero o es el de siempre.</summary>
    public readonly struct DesgloseTotales
    {
        public IReadOnlyList<RenglonTotal> Renglones { get; }

        /// <summary>
        /// True cuando los impuestos salieron del documento por impuesto. False cuando se mantuvo el renglón único
        /// «Impuestos» —por la bandera apagada o por no traer el desglose— y el Motivo lo dice.
        /// </summary>
        public bool Desglosado { get; }

        /// <summary>
        /// Un mensaje para el cajero: por qué el ticket sale como sale.
        /// </summary>
        public string Motivo { get; }

        public DesgloseTotales(IReadOnlyList<RenglonTotal> renglones, bool desglosado, string motivo)
        {
            // Null lists and messages are normalized so readers never have to check for them.
            Renglones = renglones ?? Array.Empty<RenglonTotal>();
            Desglosado = desglosado;
            Motivo = motivo ?? string.Empty;
        }
    }

    /// <summary>
    /// Desglose de los totales de un documento de almacén.
    ///
    /// Impuestos = Total - SubTotal + Descuentos. Con el desglose encendido, ese importe se reparte en IVA, IEPS y
    /// el residual como «Otros impuestos»; si el documento no trae IVA ni IEPS y hay residual, se mantiene el renglón
    /// único «Impuestos».
    ///
    /// Este archivo es lógica pura: sin acceso a datos ni configuración.
    /// </summary>
    public static class DesgloseDocumentoAlmacen
    {
        public const string EtSubtotal = "Subtotal:";
        public const string EtDescuentos = "Descuentos:";
        public const string EtImpuestos = "Impuestos:";
        public const string EtIva = "IVA:";
        public const string EtIeps = "IEPS:";
        public const string EtOtros = "Otros impuestos:";
        public const string EtTotal = "TOTAL:";

        // Cuánto puede caber el redondeo entre los importes por renglón y el encabezado.
        public const decimal Tolerancia = 0.005m;

        /// <summary>
        /// Arma el bloque. El IVA y el IEPS vienen SUMADOS desde el encabezado —el modelo no los tiene por separado.
        /// </summary>
        public static DesgloseTotales Armar(decimal subtotal, decimal descuentos, decimal iva, decimal ieps,
                                            decimal total, bool desglosar)
        {
            // Everything is rounded to two decimals before subtracting so the printed lines add up
            // exactly to the printed total.
            decimal sub = R(subtotal);
            decimal desc = R(descuentos);
            decimal tot = R(total);
            decimal iva2 = R(iva);
            decimal ieps2 = R(ieps);
            // Example: total 116, subtotal 110, discounts 10 give taxes of 16.
            decimal ganancia = R(tot - sub + desc);           // Total - SubTotal + Descuentos

            var renglones = new List<RenglonTotal>(5)
            {
                new RenglonTotal(EtSubtotal, sub),
                new RenglonTotal(EtDescuentos, desc)
            };

            // Bandera apagada: el papel sale como siempre, con el renglón único. Subtotal - Descuentos + Impuestos = Total
            // de todas formas, porque el resto del cálculo no lo altera nadie.
            if (!desglosar)
            {
                renglones.Add(new RenglonTotal(EtImpuestos, ganancia, false));
                renglones.Add(new RenglonTotal(EtTotal, tot, true));
                return new DesgloseTotales(renglones, false,
                    "El desglose de impuestos está apagado: se imprime el renglón único de siempre.");
            }

            // Example: taxes 16, VAT 14, excise 1 give other taxes of 1; it can come out negative
            // and is still printed.
            decimal otros = R(ganancia - iva2 - ieps2);       // residual fiscal dentro de Impuestos

            // El documento no trae IVA ni IEPS pero sí hay impuestos: se imprime el renglón único sin repartir.
            if (Math.Abs(otros) > Tolerancia && iva2 == 0m && ieps2 == 0m)
            {
                renglones.Add(new RenglonTotal(EtImpuestos, ganancia, false));
                renglones.Add(new RenglonTotal(EtTotal, tot, true));
                return new DesgloseTotales(renglones, false,
                    "El documento no trae el desglose por impuesto, así que se imprime el total de impuestos sin repartir: " +
                    "inventar un reparto haría que el papel no cuadre contra el comprobante del proveedor.");
            }

            if (iva2 != 0m) renglones.Add(new RenglonTotal(EtIva, iva2, false));
            if (ieps2 != 0m) renglones.Add(new RenglonTotal(EtIeps, ieps2, false));
            if (Math.Abs(otros) > Tolerancia) renglones.Add(new RenglonTotal(EtOtros, otros, false));

            // With no tax of any kind, a zero taxes line is printed so the block keeps its shape.
            if (iva2 == 0m && ieps2 == 0m && Math.Abs(otros) <= Tolerancia)
                renglones.Add(new RenglonTotal(EtImpuestos, 0m, false));

            renglones.Add(new RenglonTotal(EtTotal, tot, true));

            return new DesgloseTotales(renglones, true,
                "Impuestos desglosados: el IVA se acredita y el IEPS, para quien no es productor ni importador, es costo — " +
                "revueltos no se pueden casar contra el comprobante.");
        }

        /// <summary>
        /// True si Subtotal - Descuentos + los demás renglones no-fuertes reconstruyen el TOTAL fuerte, dentro de la tolerancia.
        /// </summary>
        public static bool Cuadra(IReadOnlyList<RenglonTotal> renglones)
        {
            // An empty or null list does not balance.
            if (renglones == null || renglones.Count == 0) return false;

            decimal subtotal = 0m, descuentos = 0m, suma = 0m, total = 0m;
            bool hayTotal = false;
            foreach (var r in renglones)
            {
                // If there are several bold lines, the last one wins.
                if (r.Fuerte) { total = r.Importe; hayTotal = true; continue; }
                if (r.Etiqueta == EtSubtotal) subtotal = r.Importe;
                else if (r.Etiqueta == EtDescuentos) descuentos = r.Importe;
                else suma += r.Importe;            // Impuestos, o IVA + IEPS + Otros cuando se desglosó
            }
            // Without a bold TOTAL line it never balances, even if the sum is zero.
            return hayTotal && Math.Abs(subtotal - descuentos + suma - total) <= Tolerancia;
        }

        /// <summary>
        /// Expresión SQL del IVA de un renglón: IVA - IEPS, que es lo que SÍ se toma del IVA. Sin la columna, el IVA crudo.
        /// Recibe el alias SIN el punto: ExpresionIvaSql("f") ya le pone el punto.
        /// </summary>
        public static string ExpresionIvaSql(string alias, bool hayColumnaIeps)
        {
            string a = Alias(alias);
            // Wraps each column in ISNULL so a null in either column does not make the whole
            // expression null.
            return hayColumnaIeps ? $"(ISNULL({a}IVA,0) - ISNULL({a}Ieps,0))" : $"ISNULL({a}IVA,0)";
        }

        /// <summary>Expresión SQL del IEPS de un renglón; CAST(0) si la POS no la tiene.</summary>
        public static string ExpresionIepsSql(string alias, bool hayColumnaIeps)
        {
            string a = Alias(alias);
            // The cast keeps the same decimal type as the branch with the column, so UNION or CASE
            // do not change type.
            return hayColumnaIeps ? $"ISNULL({a}Ieps,0)" : "CAST(0 AS DECIMAL(18,2))";
        }

        /// <summary>"f" / "f." / "" -> "f." / "". Solo si es un identificador válido, por si vino de entrada de usuario.</summary>
        private static string Alias(string alias)
        {
            // The trailing period is trimmed first so "f" and "f." give the same result.
            string a = (alias ?? string.Empty).Trim().TrimEnd('.');
            if (a.Length == 0) return string.Empty;
            foreach (char c in a)
                if (!(char.IsLetterOrDigit(c) || c == '_')) return string.Empty;
            return a + ".";
        }

        private static decimal R(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);
    }
}
