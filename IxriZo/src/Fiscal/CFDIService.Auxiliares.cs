using System.Globalization;
using IxriZo.Fiscal.Motor;

namespace IxriZo.Fiscal;

internal sealed partial class CFDIService
{
    /// <summary>Decimal de un atributo del XML (cultura invariante); null si falta o no se lee.</summary>
    private static decimal? ParsearDecimal(string? texto)
        => decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>¿El concepto de origen trae algún impuesto que valga la pena copiar?</summary>
    private static bool TieneImpuestosUtiles(ConceptoFiscalData o)
        => o.TasaTrasladoIva.HasValue || o.TasaTrasladoIeps.HasValue || o.IepsCuota.HasValue || o.EsExento
           || o.TasaRetencionIsr.HasValue || o.TasaRetencionIva.HasValue;

    /// <summary>¿Dos conceptos llevan los mismos impuestos (los que se copian al aparear)?</summary>
    private static bool MismosImpuestos(ConceptoFiscalData a, ConceptoFiscalData b)
        => a.TasaTrasladoIva == b.TasaTrasladoIva && a.TasaTrasladoIeps == b.TasaTrasladoIeps
           && string.Equals(a.IepsTipoFactor, b.IepsTipoFactor, StringComparison.OrdinalIgnoreCase)
           && a.IepsCuota == b.IepsCuota && a.EsExento == b.EsExento
           && a.TasaRetencionIsr == b.TasaRetencionIsr && a.TasaRetencionIva == b.TasaRetencionIva
           && string.Equals(a.ObjetoImp ?? "", b.ObjetoImp ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Agrega al documento relacionado la parte pagada de un impuesto del resumen: la base se
    /// prorratea al centavo y, con tasa, el impuesto se recalcula sobre esa base (como en
    /// CfdiAgregacion). Un impuesto no exento que queda en cero no se agrega.
    /// </summary>
    private static void AgregarImp(List<ImpuestoComplementoDR> resultado, ResumenImpuesto r, decimal factor,
        CfdiImpuestosConfig cfg, string tipo)
    {
        bool exento = r.TipoFactor == TipoFactor.Exento;
        decimal tasa = r.TasaOCuota ?? 0m;
        decimal pBase = decimal.Round(r.Base * factor, 2, MidpointRounding.AwayFromZero);
        decimal pImporte = exento ? 0m
            : r.TipoFactor == TipoFactor.Cuota
                ? decimal.Round(r.Importe * factor, 2, MidpointRounding.AwayFromZero)
                : decimal.Round(pBase * tasa, 2, MidpointRounding.AwayFromZero);
        if (!exento && pBase <= 0m && pImporte <= 0m) return;
        resultado.Add(new ImpuestoComplementoDR
        {
            Tipo = tipo,
            Impuesto = r.Impuesto,
            TipoFactor = r.TipoFactor.ToString(),
            TasaOCuota = tasa,
            Base = pBase,
            Importe = pImporte,
        });
    }
}
