/*
 * Builds and sends the parking ticket. It resolves the output for the BOLETO_ESTACIONAMIENTO type,
 * then uses a custom template if one exists or the built-in BoletoEstacionamientoReport if not. It
 * fills the report parameters from the ticket, rate, services, configuration and company identity,
 * then previews or prints with a RegistroImpresion built from the folio. Failed configuration and
 * company lookups are caught, so the ticket still prints with defaults or blanks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Estacionamiento;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Boleto que recibe el cliente al ingresar su vehículo al estacionamiento: placas, vehículo,
/// entrada, tarifa y el código de barras con el folio.
/// </summary>
public sealed class BoletoEstacionamientoPrintService
{
    /// <summary>
    /// When tarifa is given, its rate wins over the one stored on the ticket for TarifaDetalle. A
    /// null tienda, caja or usuario prints as empty text.
    /// </summary>
    public void Imprimir(Boleto boleto, TarifaVigente? tarifa, IReadOnlyList<ConceptoBoleto> conceptos,
                         string? tienda, string? caja, string? usuario)
    {
        if (boleto is null) throw new ArgumentNullException(nameof(boleto));

        var salida = SalidaImpresionUi.Resolver(owner: null, "BOLETO_ESTACIONAMIENTO",
            FormatoImpresion.Para("FORMATO_IMPRESION_BOLETO_ESTAC"), formatoForzado: null,
            seraPrevia: SalidaImpresionUi.PreviaDeCaja("BOLETO_ESTACIONAMIENTO"));
        // A null output from Resolver ends the method before any report is built, and nothing is
        // printed or logged.
        if (salida is null) return;

        var formato = salida.Formato;
        var empresa = ObtenerEmpresa();

        var plantilla = new PlantillaImpresionService().CrearReportePersonalizado(
            "BOLETO_ESTACIONAMIENTO",
            () => new BoletoEstacionamientoReport(formato));
        var reporte = plantilla ?? (XtraReport)new BoletoEstacionamientoReport(formato);
        // The built-in report already receives the format through its constructor, so the page
        // format is applied afterwards only to a custom template.
        if (plantilla is not null) TicketVenta.AplicarFormatoPagina(reporte, formato);

        // Placas prints "SIN PLACA" whenever SinPlaca is set, whatever Placas holds. Vehiculo
        // joins model and colour with two spaces and trims: a missing colour leaves just the
        // model, and a missing model leaves just the colour. The declared amount is appended only
        // when it is above zero.
        ParametrosDocumento.Publicar(reporte, new Dictionary<string, object?>
        {
            ["Folio"] = boleto.Folio ?? "",
            ["Placas"] = boleto.SinPlaca ? "SIN PLACA" : boleto.Placas ?? "",
            ["Vehiculo"] = string.Join("  ", new[] { boleto.Modelo, boleto.Color }).Trim(),
            ["FechaEntrada"] = FormatoFechaDocumento.FechaHora(boleto.FechaEntrada),
            ["Tarifa"] = boleto.NombreTarifa ?? "",
            ["TarifaDetalle"] = DescribirTarifa(tarifa?.Tarifa ?? boleto.Tarifa),
            ["Observaciones"] = string.IsNullOrWhiteSpace(boleto.Observaciones)
                ? "" : "Estado al ingresar: " + boleto.Observaciones,
            ["ValoresDeclarados"] = string.IsNullOrWhiteSpace(boleto.ValoresDeclarados)
                ? "" : "Valores declarados: " + boleto.ValoresDeclarados +
                       (boleto.ImporteValores > 0m ? $" ({boleto.ImporteValores:c2})" : ""),
            ["Conceptos"] = DescribirConceptos(conceptos),
            ["TelefonoQuejas"] = TelefonoQuejas(empresa),
            ["Leyenda"] = Leyenda(),
            ["Caja"] = caja ?? "",
            ["Usuario"] = usuario ?? "",
            ["Tienda"] = tienda ?? "",
        });
        // Company parameters go in after the document ones. empresa is null here when its identity
        // could not be read.
        ParametrosEmpresa.Aplicar(reporte, empresa);

        var tool = new ReportPrintTool(reporte);

        var registro = new RegistroImpresion("BOLETO_ESTACIONAMIENTO", boleto?.Folio);
        // The choice between preview and print comes from TicketVenta at this point, not from the
        // seraPrevia hint passed to Resolver.
        if (TicketVenta.DebeMostrarVistaPrevia())
            PrintCopiesHelper.Previa(tool, "BOLETO_ESTACIONAMIENTO", registro);
        else
            PrintCopiesHelper.Imprimir(tool, salida, "BOLETO_ESTACIONAMIENTO", registro);
    }

    /// <summary>Texto de la tarifa para el boleto; vale también para una reimpresión.</summary>
    public static string DescribirTarifa(Core.Estacionamiento.TarifaEstacionamiento? t)
    {
        // A missing rate, or one with no segments, returns empty text, so the TarifaDetalle line
        // prints blank.
        if (t is null || t.Tramos.Count == 0) return "";

        var sb = new StringBuilder();
        for (int i = 0; i < t.Tramos.Count; i++)
        {
            var tramo = t.Tramos[i];
            // Example: a segment starting at minute 0 that charges 15 per 60-minute fraction
            // prints "Desde el ingreso:", then 15 as currency, then "por hora". A 20-minute
            // fraction prints "por cada 20 min" instead.
            string desde = tramo.DesdeMinuto == 0 ? "Desde el ingreso"
                         : "Después de " + Core.Estacionamiento.EstacionamientoTarifaCalculo.FormatoDuracion(tramo.DesdeMinuto);
            string frac = tramo.MinutosFraccion == 60 ? "por hora"
                        : $"por cada {tramo.MinutosFraccion} min";
            sb.AppendLine($"{desde}: {tramo.ImporteFraccion:c2} {frac}");
        }

        // The optional rules come after the segments, and each appears only when its value is
        // positive.
        if (t.MinutosMinimo > 0)
            sb.AppendLine($"Cobro mínimo: {Core.Estacionamiento.EstacionamientoTarifaCalculo.FormatoDuracion(t.MinutosMinimo)}");
        if (t.TopeDiario > 0m)
            sb.AppendLine($"Tarifa máxima por día: {t.TopeDiario:c2}");
        if (t.ImporteBoletoExtraviado > 0m)
            sb.AppendLine($"Boleto extraviado: {t.ImporteBoletoExtraviado:c2}");
        if (t.ToleranciaSalidaMinutos > 0)
            sb.AppendLine($"Tiene {t.ToleranciaSalidaMinutos} min para salir después de pagar.");

        return sb.ToString().TrimEnd();
    }

    private static string DescribirConceptos(IReadOnlyList<ConceptoBoleto> conceptos)
    {
        if (conceptos is null || conceptos.Count == 0) return "";
        var sb = new StringBuilder("Servicios solicitados:");
        foreach (var c in conceptos)
            sb.Append($" {c.Descripcion} ({c.Importe:c2});");
        // Example: Lavado at 50 and Encerado at 80 build "Servicios solicitados: Lavado (50 as
        // currency); Encerado (80 as currency);". TrimEnd then drops only the final semicolon.
        return sb.ToString().TrimEnd(';');
    }

    private static string TelefonoQuejas(EmpresaIdentidad? empresa)
    {
        // Primero el teléfono configurado; si no está, se reutiliza el de la identidad de la empresa.
        string telefono = "";
        // A failed configuration read is logged only in Debug and counts as no configured phone.
        try { telefono = (new ConfigService().Get("EMPRESA_TELEFONO") ?? "").Trim(); }
        catch (Exception ex) { AppLogger.Debug("[BoletoPrint] " + ex.Message); }
        if (telefono.Length == 0) telefono = (empresa?.Telefono ?? "").Trim();
        // With no phone from either source, the line stays empty rather than printing the label
        // alone.
        return telefono.Length == 0 ? "" : "Quejas y aclaraciones: " + telefono;
    }

    private static string Leyenda()
    {
        try
        {
            // A non-blank configured legend replaces the built-in text entirely. A blank or
            // failing configuration falls back to the text below.
            var config = (new ConfigService().Get("EST_LEYENDA_BOLETO") ?? "").Trim();
            if (config.Length > 0) return config;
        }
        catch (Exception ex) { AppLogger.Debug("[BoletoPrint] " + ex.Message); }
        return "Conserve este boleto: es necesario para retirar su vehículo. En caso de extravío "
             + "deberá acreditar la propiedad o posesión del vehículo con identificación oficial y "
             + "tarjeta de circulación, y cubrir la tarifa autorizada. No deje objetos de valor a la vista.";
    }

    private static EmpresaIdentidad? ObtenerEmpresa()
    {
        // A failure while building the identity is logged as an error and returns null, and
        // printing goes on without company data.
        try { return new EmpresaIdentidad(); }
        catch (Exception ex)
        {
            AppLogger.Error("[BoletoEstacionamientoPrintService] No se pudo leer la identidad de la " +
                "empresa; el boleto sale sin esos datos, que el reglamento exige.", ex);
            return null;
        }
    }
}
