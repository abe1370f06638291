using System;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    #region Acumuladores

    /// <summary>Desglose de un IVA en exclusivo, proporcional y no acreditable.</summary>
    public readonly record struct IvaPartido(
        decimal Exclusivo, decimal Proporcional, decimal NoAcreditable)
    {
        public decimal Total => Exclusivo + Proporcional + NoAcreditable;

        public static IvaPartido operator +(IvaPartido a, IvaPartido b) =>
            new(a.Exclusivo + b.Exclusivo, a.Proporcional + b.Proporcional,
                a.NoAcreditable + b.NoAcreditable);

        /// <summary>
        /// With p at 1 or more, all VAT is exclusive. Below 1, a negative p counts as 0. Example:
        /// iva 100, p 0.75 gives (0, 75, 25).
        /// </summary>
        public static IvaPartido Con(decimal iva, decimal p) => p >= 1m
            ? new IvaPartido(iva, 0m, 0m)
            : new IvaPartido(0m, iva * Math.Max(0m, p), iva * (1m - Math.Max(0m, p)));

        internal IvaPartido Entero()
        {
            decimal total = DiotCalculo.EnteroPublico(Total);
            decimal exc = DiotCalculo.EnteroPublico(Exclusivo);
            decimal prop = DiotCalculo.EnteroPublico(Proporcional);
            // NoAcreditable is taken as the remainder, so the three rounded parts always add up to
            // the rounded Total, and any rounding difference lands there.
            return new IvaPartido(exc, prop, total - exc - prop);
        }
    }

    /// <summary>IVA propio de la DIOT, clasificado por tasa y tipo de operación.</summary>
    public readonly record struct IvaPropioDiot(
        IvaPartido Iva16, IvaPartido Iva8, IvaPartido Importacion, IvaPartido Intangible)
    {
        public decimal Total => Iva16.Total + Iva8.Total + Importacion.Total + Intangible.Total;

        public static IvaPropioDiot operator +(IvaPropioDiot a, IvaPropioDiot b) =>
            new(a.Iva16 + b.Iva16, a.Iva8 + b.Iva8, a.Importacion + b.Importacion, a.Intangible + b.Intangible);

        /// <summary>
        /// Each rate is rounded separately, so the result's Total is the sum of the rounded
        /// per-rate totals.
        /// </summary>
        internal IvaPropioDiot Entero() =>
            new(Iva16.Entero(), Iva8.Entero(), Importacion.Entero(), Intangible.Entero());
    }

    /// <summary>IVA de uso exclusivo en medios electrónicos: se consume tal cual (sin partición).</summary>
    public readonly record struct IvaUsoExclusivo(
        decimal Iva16, decimal Iva8, decimal Importacion, decimal Intangible)
    {
        public decimal Total => Iva16 + Iva8 + Importacion + Intangible;

        public static IvaUsoExclusivo operator +(IvaUsoExclusivo a, IvaUsoExclusivo b) =>
            new(a.Iva16 + b.Iva16, a.Iva8 + b.Iva8, a.Importacion + b.Importacion, a.Intangible + b.Intangible);

        /// <summary>
        /// Each field is rounded on its own, so the Total of the result may differ from the rounded
        /// Total of the unrounded values.
        /// </summary>
        internal IvaUsoExclusivo Entero() => new(
            DiotCalculo.EnteroPublico(Iva16), DiotCalculo.EnteroPublico(Iva8),
            DiotCalculo.EnteroPublico(Importacion), DiotCalculo.EnteroPublico(Intangible));
    }
    #endregion

    /// <summary>Reglas de cifras y claves que comparten la DIOT y las declaraciones.</summary>
    public static partial class DiotCalculo
    {
        /// <summary>
        /// Ajuste al peso del art. 20 CFF: de 1 a 50 centavos baja a la unidad anterior; de 51 a 99
        /// sube a la siguiente. El signo se conserva.
        /// </summary>
        public static decimal AjustePesos(decimal importe)
        {
            decimal centavos = Math.Round(Math.Abs(importe), 2, MidpointRounding.AwayFromZero);
            decimal pesos = Math.Truncate(centavos);
            decimal ajustado = centavos - pesos > 0.50m ? pesos + 1m : pesos;
            return importe < 0 ? -ajustado : ajustado;
        }

        /// <summary>Una cifra de la DIOT en pesos enteros, con el ajuste del art. 20 CFF.</summary>
        public static decimal EnteroPublico(decimal importe) => AjustePesos(importe);

        /// <summary>Si el valor tiene forma de RFC de persona física (13) o moral (12).</summary>
        public static bool RfcTieneForma(string? rfc) => IxriZo.Core.Fiscal.ReceptorFactura.RfcConFormatoValido(rfc);

        /// <summary>Los tipos de operación que puede llevar una categoría de gasto: clave y cómo se muestra.</summary>
        public static IReadOnlyList<(string Valor, string Etiqueta)> OperacionesDeGasto { get; } = new[]
        {
            ("02", "02 Enajenación de bienes"),
            ("03", "03 Servicios profesionales (honorarios)"),
            ("06", "06 Uso o goce temporal de bienes (arrendamiento)"),
            ("85", "85 Otros"),
        };

        /// <summary>El tipo de operación de la categoría del gasto; sin tipo, o uno que no se reconoce, va como 85 Otros.</summary>
        public static TipoOperacionDiot OperacionDeGasto(string? tipo)
            => int.TryParse((tipo ?? string.Empty).Trim(), System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var clave)
               && Enum.IsDefined(typeof(TipoOperacionDiot), clave)
                ? (TipoOperacionDiot)clave
                : TipoOperacionDiot.Otros;

        /// <summary>
        /// La naturaleza del IVA que puede marcar una categoría de gasto (CategoriasGastos.NaturalezaIvaDiot):
        /// vacía es normal; NO no objeto; IS servicio del extranjero; UE y UN IVA no acreditable por
        /// uso exclusivo en actividades exentas o no objeto.
        /// </summary>
        public static IReadOnlyList<(string Valor, string Etiqueta)> NaturalezasDeGasto { get; } = new[]
        {
            ("", "Normal"),
            ("NO", "No objeto de IVA"),
            ("IS", "Servicio del extranjero (importación de servicios)"),
            ("UE", "IVA no acreditable: uso exclusivo en actividades exentas"),
            ("UN", "IVA no acreditable: uso exclusivo en actividades no objeto"),
        };

        /// <summary>La naturaleza normalizada (NO, IS, UE, UN); vacía si es normal o no se reconoce.</summary>
        public static string NaturalezaDeGasto(string? naturaleza)
        {
            var n = (naturaleza ?? string.Empty).Trim().ToUpperInvariant();
            return n is "NO" or "IS" or "UE" or "UN" ? n : string.Empty;
        }

        /// <summary>El uso exclusivo que hace no acreditable el IVA (UE exentas, UN no objeto); null si no hay.</summary>
        public static string? UsoExclusivoDe(string? naturaleza) => NaturalezaDeGasto(naturaleza) switch
        {
            "UE" => "UE",
            "UN" => "UN",
            _ => null,
        };

        /// <summary>
        /// Reparte el subtotal de un gasto por tasa a partir de su IVA: sin IVA todo es tasa 0; un
        /// IVA del 8 % del subtotal es tasa 8; si no, el IVA se lleva a base del 16 % y lo que
        /// sobra del subtotal va a tasa 0. Sin subtotal se toma el total menos el IVA.
        /// </summary>
        public static DesgloseDiot DesglosarGasto(decimal subtotal, decimal iva, decimal total)
        {
            var i = Math.Max(0m, iva);
            var s = subtotal > 0m ? subtotal : Math.Max(0m, total - i);
            if (i == 0m) return new DesgloseDiot(0m, 0m, 0m, 0m, R(s), 0m, null);
            if (Math.Abs(i - s * 0.08m) <= Math.Max(0.05m, s * 0.0005m))
                return new DesgloseDiot(0m, 0m, R(s), R(i), 0m, 0m, null);
            var base16 = R(i / 0.16m);
            if (base16 > s + 0.05m)
                return new DesgloseDiot(R(s), R(i), 0m, 0m, 0m, 0m,
                    $"el IVA ({i:N2}) pasa del 16 % del subtotal ({s:N2}); se declara todo a la tasa del 16 %");
            var valor16 = Math.Min(base16, R(s));
            var resto = R(s - valor16);
            return new DesgloseDiot(valor16, R(i), 0m, 0m, resto > 0.01m ? resto : 0m, 0m, null);
        }

        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Un proveedor es extranjero si trae el RFC genérico del extranjero (XEXX010101000) o un
        /// país de residencia que no es México.
        /// </summary>
        public static bool EsExtranjero(string? rfc, string? pais)
        {
            if (string.Equals((rfc ?? string.Empty).Trim(), "XEXX010101000", StringComparison.OrdinalIgnoreCase))
                return true;
            var p = (pais ?? string.Empty).Trim().ToUpperInvariant();
            return p.Length > 0 && p is not ("MEX" or "MX" or "MEXICO" or "MÉXICO");
        }
    }
}
