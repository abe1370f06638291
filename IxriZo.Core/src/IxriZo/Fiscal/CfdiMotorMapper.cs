/*
 * Turns one point-of-sale concept and the tax scheme into the tax engine's input, and builds an
 * engine config that rounds per concept to six decimals. ToInput fixes the object-of-tax code,
 * quantity and unit value, then sets IVA as exempt, tasa or absent, IEPS as cuota or tasa, and
 * zeroes retentions for non-object concepts.
 */
using IxriZo.Fiscal.Motor;

namespace IxriZo.Fiscal;

/// <summary>
/// Adapta los DTOs de facturación del POS (ConceptoFiscalData, CfdiImpuestosConfig) al modelo
/// de entrada del motor de impuestos.
/// </summary>
public static class CfdiMotorMapper
{
    /// <summary>Configuración del motor con redondeo a seis decimales por concepto.</summary>
    public static ImpuestoConfig Config(int decimalesMoneda) => new()
    {
        DecimalesMoneda = decimalesMoneda,
        Redondeo = EsquemaRedondeo.SeisDecimalesPorConcepto,
    };

    public static ConceptoImpuestoInput ToInput(ConceptoFiscalData c, CfdiImpuestosConfig cfg)
    {
        cfg ??= new CfdiImpuestosConfig();

        decimal descuento = decimal.Round(Math.Max(0m, c.Descuento), 6, MidpointRounding.AwayFromZero);
        decimal importe = decimal.Round(Math.Max(0m, c.Importe), 6, MidpointRounding.AwayFromZero);
        // Negative amounts are floored to 0 and rounded to six decimals. A discount above the
        // importe leaves a base of 0.
        decimal subtotalConImp = Math.Max(0m, importe - descuento);
        decimal baseGravable = subtotalConImp;
        string objImpEfectivo = !string.IsNullOrWhiteSpace(c.ObjetoImp)
            ? c.ObjetoImp.Trim()
            : (baseGravable > 0m && cfg.TieneAlgunaContribucion ? "02" : "01");
        // Only "02" counts as object of tax; any other code, "03" included, is sent as "01".
        bool objeta = string.Equals(objImpEfectivo, "02", StringComparison.OrdinalIgnoreCase);

        decimal tasaIva = c.TasaTrasladoIva ?? 0m;
        decimal tasaIeps = c.TasaTrasladoIeps ?? 0m;
        // A per-concept retention rate overrides the scheme, whose rate applies only when that
        // retention is active.
        decimal retIsrTasa = c.TasaRetencionIsr ?? (cfg.RetencionIsrActiva ? cfg.TasaRetencionIsr : 0m);
        decimal retIvaTasa = c.TasaRetencionIva ?? (cfg.RetencionIvaActiva ? cfg.TasaRetencionIva : 0m);

        // The IVA rate always comes from the concept, so IVA enabled only by the scheme or by a
        // positive IVA amount goes out at rate 0.
        bool incluirIvaTraslado = objeta && (c.TasaTrasladoIva.HasValue || cfg.TrasladoIvaActivo || c.IVA > 0m);
        bool incluirIepsTraslado = objeta && c.TasaTrasladoIeps.HasValue;
        bool esCuota = string.Equals(c.IepsTipoFactor?.Trim(), "Cuota", StringComparison.OrdinalIgnoreCase)
                       && (c.IepsCuota ?? 0m) > 0m;

        var input = new ConceptoImpuestoInput
        {
            Clave = c.Descripcion ?? string.Empty,
            ObjetoImp = objeta ? "02" : "01",
            Cantidad = esCuota && c.Cantidad > 0m ? c.Cantidad : 1m,
            ValorUnitario = esCuota && c.Cantidad > 0m ? importe / c.Cantidad : importe,
            Descuento = descuento,
        };

        if (c.EsExento)
        {
            input.IvaAplica = true;
            input.IvaTipoFactor = TipoFactor.Exento;
            input.IvaTasa = 0m;
        }
        else if (incluirIvaTraslado)
        {
            input.IvaAplica = true;
            input.IvaTipoFactor = TipoFactor.Tasa;
            input.IvaTasa = tasaIva;
        }
        else
        {
            input.IvaAplica = false;
        }

        // A tasa IEPS needs an explicit concept rate and ignores the scheme's IEPS switch. A quota
        // IEPS needs only object of tax.
        if (esCuota)
        {
            input.TieneIeps = objeta;
            input.IepsTipoFactor = TipoFactor.Cuota;
            input.IepsTasaOCuota = c.IepsCuota!.Value;
        }
        else
        {
            input.TieneIeps = incluirIepsTraslado;
            input.IepsTipoFactor = TipoFactor.Tasa;
            input.IepsTasaOCuota = tasaIeps;
        }

        input.RetIsrTasa = objeta ? retIsrTasa : 0m;
        input.RetIvaTasa = objeta ? retIvaTasa : 0m;
        return input;
    }
}
