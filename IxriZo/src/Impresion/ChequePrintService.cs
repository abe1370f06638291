/*
 * Prints a bank cheque and builds its report. Imprimir loads the cheque data, rejects it unless
 * its status is Emitido, resolves an output, and then either shows a preview or prints. It marks
 * the cheque as printed only after a real print, never after a preview. CrearReporte picks a
 * designed template or the built-in ChequeReport, then publishes the dictionary from Parametros
 * into it. The keys of that dictionary are the same sixteen names that ChequeReport declares as
 * parameters and binds in its layout. A key added on one side needs the same name on the other.
 */
using System.Collections.Generic;
using System.Globalization;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using IxriZo.Bancos;
using IxriZo.Core.Bancos;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Impresión del cheque: resuelve la salida con <see cref="SalidaImpresionUi"/> igual que los
/// demás documentos, muestra la vista previa o imprime, y marca el cheque como impreso sólo
/// después de imprimirlo.
/// </summary>
public static class ChequePrintService
{
    public static void Imprimir(int idCheque, bool vistaPrevia)
    {
        // A cheque that no longer exists ends the call with ChequeRechazadoException before any
        // output is resolved.
        var d = ChequeService.LeerParaImprimir(idCheque)
            ?? throw new ChequeRechazadoException("El cheque ya no existe.");

        // Sólo se imprime un cheque con estatus Emitido.
        if (!string.Equals(d.Estatus, "Emitido", System.StringComparison.OrdinalIgnoreCase))
            throw new ChequeRechazadoException(
                $"El cheque {d.Numero} está CANCELADO: un cheque cancelado no se vuelve a imprimir.");

        const string familia = "CHEQUE";
        var formatoFabrica = FormatoImpresion.DeFabrica(TipoFormatoImpresion.Carta);

        // The preview flag passed in is true when the caller asked for a preview or when
        // PreviaDeCaja says the CHEQUE family should preview.
        var salidaFija = SalidaImpresionUi.Resolver(
            null, familia, formatoFabrica, null,
            vistaPrevia || SalidaImpresionUi.PreviaDeCaja(familia));
        // A null output ends the call here: nothing is shown or printed, and the cheque stays
        // unmarked.
        if (salidaFija == null) return;

        var reporte = new ReportPrintTool((IReport)CrearReporte(d));
        // Referencia del registro de impresión: cuenta bancaria y número del cheque.
        var reg = new RegistroImpresion(familia, $"{d.CuentaBancaria} {d.Numero}");
        // Either kind of preview returns before MarcarImpreso. Previewing never changes the
        // cheque's printed state.
        if (vistaPrevia || TicketVenta.DebeMostrarVistaPrevia())
        {
            PrintCopiesHelper.Previa(reporte, idDocumento: familia, registro: reg);
            return;
        }
        // Se marca como impreso sólo después de imprimir.
        PrintCopiesHelper.Imprimir(
            reporte, salidaFija, idDocumento: familia, registro: reg);
        // If PrintCopiesHelper.Imprimir throws, the exception skips this call, so a failed print
        // leaves the cheque unmarked.
        ChequeService.MarcarImpreso(idCheque);
    }

    /// <summary>Crea el reporte del cheque (plantilla diseñada o el de fábrica) con sus
    /// parámetros publicados.</summary>
    public static XtraReport CrearReporte(ChequeService.DatosImpresion d)
    {
        XtraReport reporte;
        // IdPlantillaCheque is nullable. Only a value routes the cheque through the template
        // service.
        if (d.IdPlantillaCheque is int idPlantilla)
        {
            // Plantilla diseñada; el reporte de fábrica es el respaldo.
            reporte = new PlantillaImpresionService().CrearReporteDePlantilla(
                          idPlantilla, "CHEQUE", () => new ChequeReport())
                      ?? new ChequeReport();
        }
        else reporte = new ChequeReport();
        // Turning RequestParameters off keeps the viewer from prompting for parameter values.
        // Every value comes from Publicar.
        reporte.RequestParameters = false;
        ParametrosDocumento.Publicar(reporte, Parametros(d));
        return reporte;
    }

    /// <summary>
    /// Builds every value the layout shows as text, turning nullable fields into empty strings.
    /// Banco falls back to the account name when it is null.
    /// </summary>
    public static Dictionary<string, object?> Parametros(ChequeService.DatosImpresion d)
    {
        var inv = CultureInfo.InvariantCulture;
        // The amount is formatted with es-MX and N2, so 1234.5 becomes "1,234.50". The cheque
        // number uses the invariant culture instead.
        var cul = CultureInfo.GetCultureInfo("es-MX");
        // The currency is normalized once here. It is used both for the Moneda parameter and for
        // the amount in words.
        var moneda = Core.Bancos.ChequeReglas.NormalizarMoneda(d.Moneda);
        return new Dictionary<string, object?>
        {
            ["Numero"] = d.Numero.ToString(inv),
            ["FechaCheque"] = FormatoFechaDocumento.SoloFecha(d.Fecha),
            ["Beneficiario"] = d.Beneficiario,
            ["ImporteTexto"] = d.Importe.ToString("N2", cul),
            ["ImporteLetra"] = Core.Bancos.ChequeReglas.ImporteEnLetraParaCheque(ImporteConLetra(d.Importe, moneda)),
            ["Moneda"] = moneda,
            ["Leyenda"] = d.ParaAbonoEnCuenta ? "PARA ABONO EN CUENTA DEL BENEFICIARIO" : string.Empty,
            ["Concepto"] = d.Concepto ?? string.Empty,
            ["Banco"] = d.Banco ?? d.CuentaBancaria,
            ["CuentaBancaria"] = d.CuentaBancaria,
            ["NumeroCuenta"] = d.NumeroCuenta ?? string.Empty,
            ["CuentaContable"] = d.CuentaContable ?? string.Empty,
            ["FolioPago"] = d.FolioPago ?? string.Empty,
            ["FormaPago"] = d.FormaPago ?? string.Empty,
            // Documentos que el pago liquida.
            ["Facturas"] = d.Facturas,
            ["RfcBeneficiario"] = d.Rfc ?? string.Empty
        };
    }

    /// <summary>
    /// Importe con letra en la moneda del cheque (pesos, dólares o euros).
    /// </summary>
    public static string ImporteConLetra(decimal importe, string? moneda)
    {
        // The currency goes through NormalizarMoneda again, so callers can pass a raw value. Any
        // code other than USD or EUR, including null, falls to pesos. For dollars and euros, an "
        // M.N." suffix from the converter is replaced by the currency code.
        return Core.Bancos.ChequeReglas.NormalizarMoneda(moneda) switch
        {
            "USD" => NumerosALetras.Convertir(importe, "dólares").Replace(" M.N.", " USD"),
            "EUR" => NumerosALetras.Convertir(importe, "euros").Replace(" M.N.", " EUR"),
            _ => NumerosALetras.Convertir(importe, "pesos")
        };
    }
}

/// <summary>
/// Layout del cheque: cédula superior (banco, # cheque, fecha, "Páguese a la orden de",
/// importe en número y letra, leyenda) y, debajo, la póliza del cheque —
/// cuenta bancaria, concepto, facturas pagadas y firmas.
/// </summary>
public sealed class ChequeReport : DocumentoEditableReport
{
    /// <summary>
    /// The layout uses Letter format. The parameters are declared before the layout that binds to
    /// them.
    /// </summary>
    public ChequeReport()
        : base(FormatoImpresion.De(TipoFormatoImpresion.Carta))
    {
        DisplayName = "Cheque";
        CrearParametros();
        CrearMaqueta();
    }

    private void CrearParametros()
    {
        Param("Numero", typeof(string), "");
        Param("FechaCheque", typeof(string), "");
        Param("Beneficiario", typeof(string), "");
        Param("ImporteTexto", typeof(string), "");
        Param("ImporteLetra", typeof(string), "");
        // Only Moneda has a non-empty default, MXN. Every other parameter starts empty until
        // Publicar fills it.
        Param("Moneda", typeof(string), "MXN");
        Param("Leyenda", typeof(string), "");
        Param("Concepto", typeof(string), "");
        Param("Banco", typeof(string), "");
        Param("CuentaBancaria", typeof(string), "");
        Param("NumeroCuenta", typeof(string), "");
        Param("CuentaContable", typeof(string), "");
        Param("FolioPago", typeof(string), "");
        Param("FormaPago", typeof(string), "");
        Param("Facturas", typeof(string), "");
        Param("RfcBeneficiario", typeof(string), "");
    }

    /// <summary>
    /// Places every control in one detail band by moving the running offset y down after each row.
    /// </summary>
    private void CrearMaqueta()
    {
        var detail = new DetailBand { HeightF = 100f };
        Bands.AddRange([new TopMarginBand { HeightF = 40f }, detail, new BottomMarginBand { HeightF = 40f }]);

        // ----- Cédula superior -----
        float anchoBanco = Util * 0.62f;
        // The top section splits the usable width 62/38. For a usable width of 700, that is 434 on
        // the left and 266 on the right.
        float anchoNum = Util - anchoBanco;
        float y = 0f;

        // Banco a la izquierda, # cheque y fecha a la derecha.
        detail.Controls.Add(Texto("[Parameters.Banco]", 0, y, anchoBanco, 10f, negrita: true, multilinea: false));
        detail.Controls.Add(Texto("'No. ' + [Parameters.Numero]", anchoBanco, y, anchoNum, 10f, negrita: true, derecha: true));
        y += 26f;
        detail.Controls.Add(Texto("[Parameters.FechaCheque]", anchoBanco, y, anchoNum, 10f, derecha: true));
        y += 40f;

        detail.Controls.Add(Fijo("Páguese este cheque a la orden de", 0, y, anchoBanco, 9f));
        y += 20f;
        detail.Controls.Add(Texto("[Parameters.Beneficiario]", 0, y, anchoBanco, 11f, negrita: true, multilinea: true, alto: 22f));
        detail.Controls.Add(Texto("'$ ' + [Parameters.ImporteTexto]", anchoBanco, y, anchoNum, 12f, negrita: true, derecha: true));
        y += 34f;
        detail.Controls.Add(Texto("[Parameters.ImporteLetra]", 0, y, Util, 10f, multilinea: true, alto: 34f));
        y += 44f;
        detail.Controls.Add(Texto("[Parameters.Leyenda]", 0, y, anchoBanco, 10f, negrita: true));
        y += 50f;

        // Firma autorizada del cheque.
        detail.Controls.AddRange(Firma("Firma autorizada", anchoBanco, y, anchoNum));
        y += 50f;

        // ----- Póliza del cheque -----
        detail.Controls.Add(Linea(y));
        y += 10f;
        detail.Controls.Add(Fijo("PÓLIZA DEL CHEQUE", 0, y, Util, 11f, negrita: true));
        y += 28f;
        detail.Controls.AddRange(Par("Cuenta bancaria:", "[Parameters.CuentaBancaria]", 0, y));
        // Col2 puts the second field of each pair in a right-hand column on the same row.
        detail.Controls.AddRange(Par("Cheque:", "[Parameters.Numero]", Col2, y));
        y += 22f;
        detail.Controls.AddRange(Par("Número de cuenta:", "[Parameters.NumeroCuenta]", 0, y));
        detail.Controls.AddRange(Par("Fecha:", "[Parameters.FechaCheque]", Col2, y));
        y += 22f;
        detail.Controls.AddRange(Par("Beneficiario:", "[Parameters.Beneficiario]", 0, y));
        detail.Controls.AddRange(Par("RFC:", "[Parameters.RfcBeneficiario]", Col2, y));
        y += 22f;
        detail.Controls.AddRange(Par("Importe:", "'$ ' + [Parameters.ImporteTexto] + ' ' + [Parameters.Moneda]", 0, y, negrita: true));
        detail.Controls.AddRange(Par("Pago:", "[Parameters.FolioPago]", Col2, y));
        y += 22f;
        detail.Controls.AddRange(Par("Forma de pago:", "[Parameters.FormaPago]", 0, y));
        detail.Controls.AddRange(Par("Cuenta contable:", "[Parameters.CuentaContable]", Col2, y));
        y += 28f;
        detail.Controls.Add(Fijo("Concepto:", 0, y, AnchoCaption, 9f, negrita: true));
        detail.Controls.Add(Texto("[Parameters.Concepto]", AnchoCaption, y, Util - AnchoCaption, 9f, multilinea: true, alto: 34f));
        y += 40f;
        detail.Controls.Add(Fijo("Facturas que paga:", 0, y, AnchoCaption, 9f, negrita: true));
        detail.Controls.Add(Texto("[Parameters.Facturas]", AnchoCaption, y, Util - AnchoCaption, 9f, multilinea: true, alto: 34f));
        y += 70f;

        // Firmas de la póliza.
        float anchoFirma = Util / 4f;
        detail.Controls.AddRange(Firma("Hecho por", 0, y, anchoFirma - 12));
        detail.Controls.AddRange(Firma("Revisado", anchoFirma, y, anchoFirma - 12));
        detail.Controls.AddRange(Firma("Autorizado", anchoFirma * 2, y, anchoFirma - 12));
        detail.Controls.AddRange(Firma("Recibí (nombre y firma)", anchoFirma * 3, y, anchoFirma - 12));
        y += 50f;

        // Tracing the increments, y ends at 578, which replaces the initial height of 100 so the
        // band fits every control.
        detail.HeightF = y;
    }
}
