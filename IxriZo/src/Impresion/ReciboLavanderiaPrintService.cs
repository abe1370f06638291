/*
 * Prints the drop-off receipt for one laundry order. Imprimir loads the order row, resolves where
 * the output goes, and reads the laundry paper options. It then takes a custom template report if
 * one is returned, or builds a ReciboLavanderiaReport, and fills it through named string
 * parameters. Company data and logo come next, then the report goes to preview or printer with a
 * log record keyed by folio. ReciboLavanderiaReport declares those same parameter names in
 * CrearParametros and lays its controls out top to bottom in CrearMaqueta. The dictionary keys in
 * Imprimir and the declared parameters must stay in step.
 */
using System.Data;
using System.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Core.Lavanderia;
using IxriZo.Helpers;
using IxriZo.Lavanderia;

namespace IxriZo.Impresion;

/// <summary>
/// Recibo de recepción de lavandería. Uno por orden; se puede reimprimir.
/// </summary>
public sealed class ReciboLavanderiaPrintService
{
    /// <summary>
    /// Key used for the print log: the trimmed folio, or the numeric id when the folio is blank.
    /// For example, order 57 with an empty folio logs as "57".
    /// </summary>
    private static string FolioBitacora(DataRow o, int idOrden)
    {
        var folio = Txt(o["Folio"]).Trim();
        return folio.Length > 0 ? folio : idOrden.ToString();
    }

    public void Imprimir(int idOrden, bool esReimpresion = false)
    {
        // Only the first row is read; an empty result means the order is gone, so printing stops
        // with an exception instead of producing a blank receipt.
        var t = LavanderiaService.ObtenerParaRecibo(idOrden);
        if (t.Rows.Count == 0)
            throw new InvalidOperationException($"La orden {idOrden} ya no existe.");
        var o = t.Rows[0];

        var salida = SalidaImpresionUi.Resolver(null, "RECIBO_LAVANDERIA",
            FormatoImpresion.Para("FORMATO_IMPRESION_RECIBO_LAVANDERIA"),
            null, SalidaImpresionUi.PreviaDeCaja("RECIBO_LAVANDERIA"));
        // When no output is resolved, the method returns before building anything, so nothing is
        // printed or logged.
        if (salida == null) return;
        var formato  = salida.Formato;
        var empresa  = ObtenerEmpresa();

        // El contrato solo se arma si el papel lo lleva.
        var op = PapelLavanderiaService.Opciones();
        // The contract text is only built when the paper option asks for it. The report gets
        // contrato.Length > 0, so an enabled option that yields empty text also leaves the
        // contract block out.
        var conContrato = op.ReciboContrato;
        var contrato    = conContrato
            ? PapelLavanderia.Contrato(op.TextoContrato, op.DiasAbandono, Txt(o["Folio"]))
            : string.Empty;

        // If the template service hands back a report, it is used and given the page format.
        // Otherwise the built-in report is created with the real options and contract flag. The
        // lambda builds the built-in report from the format alone, so it uses the default options
        // and no contract.
        var personalizado = new PlantillaImpresionService().CrearReportePersonalizado(
                          "RECIBO_LAVANDERIA", () => new ReciboLavanderiaReport(formato));
        var reporte = personalizado ?? new ReciboLavanderiaReport(formato, op, contrato.Length > 0);
        if (personalizado != null)
            TicketVenta.AplicarFormatoPagina(reporte, formato);

        // Every key here must match a parameter declared in
        // ReciboLavanderiaReport.CrearParametros. A missing promised date prints "por definir",
        // and Anticipo stays empty unless the advance is above zero.
        ParametrosDocumento.Publicar(reporte, new Dictionary<string, object?>
        {
            ["Folio"]         = Txt(o["Folio"]),
            ["Fecha"]         = Fec(o["FechaRecepcion"]),
            ["FechaPrometida"]= o["FechaPrometida"] == DBNull.Value ? "por definir" : Fec(o["FechaPrometida"]),
            ["Cliente"]       = Txt(o["NombreCliente"]),
            ["Telefono"]      = Txt(o["TelefonoCliente"]),
            ["Ubicacion"]     = Txt(o["Ubicacion"]),
            ["Express"]       = Bit(o["EsExpress"]) ? "*** SERVICIO URGENTE ***" : "",
            ["Partidas"]      = DescribirPartidas(idOrden, formato),
            ["Total"]         = Dec(o["Total"]).ToString("c2"),
            ["Anticipo"]      = Dec(o["Anticipo"]) > 0 ? $"Anticipo recibido: {Dec(o["Anticipo"]):c2}" : "",
            ["Saldo"]         = TextoSaldo(o),
            ["Observaciones"] = PapelLavanderiaService.EstadoAlRecibir(idOrden, Txt(o["Observaciones"])),
            ["Recibio"]       = Txt(o["Recibio"]),
            ["Contrato"]      = contrato,
        });
        ParametrosEmpresa.Aplicar(reporte, empresa);
        // The logo is applied before the check below, which looks for picLogo by name and removes
        // it only if it still has no image.
        LogoEmpresa.AplicarA(reporte, "picLogo");
        // Sin logo, se quita su hueco y lo de abajo sube.
        var picLogo = reporte.AllControls<XRPictureBox>().FirstOrDefault(p => p.Name == "picLogo");
        if (picLogo != null && picLogo.ImageSource == null)
            OpcionesTicket.QuitarYSubir(picLogo);

        if (reporte is DocumentoEditableReport editable)
            editable.AjustarAltoAlTextoReal();

        // Reprint marks are applied only on reprints; a first print skips OpcionesDocumento
        // entirely.
        if (esReimpresion)
            OpcionesDocumento.Aplicar(reporte, "RECIBO_LAVANDERIA", new ContextoImpresion
                { EsReimpresion = true });

        var tool = new ReportPrintTool(reporte);
        var registro = new RegistroImpresion("RECIBO_LAVANDERIA", FolioBitacora(o, idOrden));
        // Preview and direct printing both receive the same log record; only the direct path uses
        // the resolved output.
        if (TicketVenta.DebeMostrarVistaPrevia())
            PrintCopiesHelper.Previa(tool, "RECIBO_LAVANDERIA", registro);
        else
            PrintCopiesHelper.Imprimir(tool, salida, "RECIBO_LAVANDERIA", registro);
    }

    /// <summary>
    /// Each detail row becomes one PartidaRecibo, with null or DBNull columns read as "", 0 or
    /// false. The text is then wrapped to the column count for this paper.
    /// </summary>
    private static string DescribirPartidas(int idOrden, FormatoImpresion formato)
    {
        var partidas = new List<PapelLavanderia.PartidaRecibo>();
        foreach (DataRow d in LavanderiaService.ObtenerDetalle(idOrden).Rows)
            partidas.Add(new PapelLavanderia.PartidaRecibo(
                Txt(d["Descripcion"]), Dec(d["CantidadCapturada"]), Dec(d["Cantidad"]),
                Dec(d["Importe"]), Bit(d["EsRecargoExpress"]), Txt(d["Notas"])));

        return PapelLavanderia.PartidasTexto(partidas, ColumnasPartidas(formato));
    }

    /// <summary>Columnas de la primera línea de la partida segun el papel.</summary>
    internal static int ColumnasPartidas(FormatoImpresion formato)
    {
        // Letter paper returns 0 and the detail goes out complete.
        if (!formato.EsTermico) return 0;                     // carta: el detalle va completo
        // On thermal paper, for example Util 275 gives 275 / 5.727083 ≈ 48.02, truncated to 48
        // columns.
        return (int)(formato.Util / 5.727083f);               // térmico: caracteres que caben en el ancho útil
    }

    /// <summary>
    /// An order linked to a sale prints PAGADA whatever the amounts. With no advance the line is
    /// empty. Otherwise the balance is clamped at zero: total 300 and advance 120 gives a balance
    /// of 180, and an advance above the total gives 0.
    /// </summary>
    private static string TextoSaldo(DataRow o)
    {
        var cobrado = o["IdVenta"] != DBNull.Value;
        var total   = Dec(o["Total"]);
        var anticipo= Dec(o["Anticipo"]);
        if (cobrado) return "PAGADA";
        if (anticipo <= 0) return "";
        return $"SALDO A PAGAR: {Math.Max(0m, total - anticipo):c2}";
    }

    // Identidad de la empresa para el encabezado; si no se puede leer, el
    // recibo sale sin esos datos.
    private static IxriZo.Configuracion.EmpresaIdentidad? ObtenerEmpresa()
    {
        // A failure here is logged and yields null, so the receipt still prints without company
        // identity instead of aborting.
        try { return new IxriZo.Configuracion.EmpresaIdentidad(); }
        catch (Exception ex)
        {
            Helpers.AppLogger.Error("[ReciboLavanderiaPrintService] No se pudo leer la identidad de la empresa; el recibo sale sin esos datos.", ex);
            return null;
        }
    }

    /// <summary>
    /// Helpers that read DataRow cells: null and DBNull become "", 0 or false, and text is trimmed.
    /// </summary>
    private static string Txt(object? o)  => o is null or DBNull ? "" : (o.ToString() ?? "").Trim();
    private static decimal Dec(object? o) => o is null or DBNull ? 0 : Convert.ToDecimal(o);
    private static bool Bit(object? o)    => o is not null and not DBNull && Convert.ToBoolean(o);
    private static string Fec(object? o)  => FormatoFechaDocumento.DeValor(o);
}

/// <summary>
/// El recibo de recepción de lavandería: folio con código de barras, datos
/// del cliente, fechas, detalle, total, anticipo y saldo, estado de las
/// prendas, contrato opcional y firma del cliente.
/// </summary>
public class ReciboLavanderiaReport : DocumentoEditableReport
{
    /// <summary>
    /// Never null after construction: a null argument falls back to PapelLavanderia.DeFabrica, so
    /// the layout can read every option without checks.
    /// </summary>
    private readonly PapelLavanderia.Opciones _op;
    private readonly bool _conContrato;


    /// <summary>
    /// Built from a format alone, with default options and no contract; this is what the template
    /// lambda in Imprimir uses.
    /// </summary>
    public ReciboLavanderiaReport(FormatoImpresion formato)
        : this(formato, null, false) { }

    /// <summary>Recibo con uso real: lo arma el servicio leyendo la Configuración de este papel.</summary>
    public ReciboLavanderiaReport(FormatoImpresion formato,
        PapelLavanderia.Opciones? opciones, bool conContrato) : base(formato)
    {
        _op          = opciones ?? PapelLavanderia.DeFabrica;
        _conContrato = conContrato;
        CrearParametros();
        CrearMaqueta();
    }

    /// <summary>
    /// Chains with a null format into the single-format constructor.
    /// </summary>
    public ReciboLavanderiaReport() : this(null) { }

    /// <summary>
    /// All parameters are strings with empty defaults; their names are the keys Imprimir publishes,
    /// so renaming one side leaves that field blank.
    /// </summary>
    private void CrearParametros()
    {
        Param("Folio", typeof(string), "");
        Param("Fecha", typeof(string), "");
        Param("FechaPrometida", typeof(string), "");
        Param("Cliente", typeof(string), "");
        Param("Telefono", typeof(string), "");
        Param("Ubicacion", typeof(string), "");
        Param("Express", typeof(string), "");
        Param("Partidas", typeof(string), "");
        Param("Total", typeof(string), "");
        Param("Anticipo", typeof(string), "");
        Param("Saldo", typeof(string), "");
        Param("Observaciones", typeof(string), "");
        Param("Recibio", typeof(string), "");
        Param("Contrato", typeof(string), "");
    }

    /// <summary>
    /// Controls are stacked with a running offset y: each block adds its height plus a small gap,
    /// so inserting or removing a block moves everything below it. Thermal paper gets 8-unit
    /// margins, other paper 40.
    /// </summary>
    private void CrearMaqueta()
    {
        var detail = new DetailBand { HeightF = 100 };
        Bands.AddRange([new TopMarginBand { HeightF = Papel.EsTermico ? 8 : 40 },
                        detail,
                        new BottomMarginBand { HeightF = Papel.EsTermico ? 8 : 40 }]);
        var y = 0f;

        detail.Controls.Add(new XRPictureBox { Name = "picLogo",
            BoundsF = new RectangleF(0, y, Util, 48), Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
            Borders = DevExpress.XtraPrinting.BorderSide.None });
        // The logo box is 48 tall; the extra 4 is the gap before the company name.
        y += 52;

        detail.Controls.Add(Titulo("[Parameters.EmpresaRazonSocial]", y, 0));
        y += 22;
        var encabezado = Fijo("RECIBO DE RECEPCIÓN", 0, y, Util, 10, true);
        encabezado.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
        detail.Controls.Add(encabezado);
        y += 20;
        detail.Controls.Add(Linea(y));
        y += 6;

        // Código de barras generado por el propio reporte (no depende de que la
        // impresora tenga fuente de barras instalada).
        var bcW = Util * 0.92f;
        // The barcode takes 92% of the usable width and is centred; for Util 275 that is about 253
        // wide starting at x ≈ 11. Its text is hidden because the folio is printed below it.
        detail.Controls.Add(new XRBarCode
        {
            Name          = "codigoRecibo",
            BoundsF       = new RectangleF((Util - bcW) / 2, y, bcW, 52),
            AutoModule    = true,
            Module        = 0,               // automático según el ancho disponible
            ShowText      = false,           // el folio va abajo, legible
            Text          = "[Parameters.Folio]",
            Symbology     = new DevExpress.XtraPrinting.BarCode.Code128Generator { CharacterSet = DevExpress.XtraPrinting.BarCode.Code128Charset.CharsetAuto },
            Borders       = DevExpress.XtraPrinting.BorderSide.None,
        });
        y += 56;
        var folio = Texto("[Parameters.Folio]", 0, y, Util, 13, true);
        folio.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
        detail.Controls.Add(folio);
        y += 22;
        detail.Controls.Add(Linea(y));
        y += 6;

        // El nombre largo se parte en lineas en vez de cortarse; el recibo
        // crece y el resto de los renglones bajan.
        var cliente = Par("CLIENTE:", "[Parameters.Cliente]", 0, y, Util);
        // The second control from Par is made to wrap and grow only when it is an XRLabel.
        if (cliente[1] is XRLabel cliEtq)
        {
            cliEtq.Multiline = true; cliEtq.WordWrap = true; cliEtq.CanGrow = true;
        }
        detail.Controls.AddRange(cliente);
        y += 20;
        detail.Controls.AddRange(Par("TELÉFONO:", "[Parameters.Telefono]", 0, y, Util));
        y += 20;
        // With dates enabled, narrow paper gets one single-column line and wider paper the
        // two-column pair. With dates off, neither is added and no space is taken.
        if (_op.ReciboFechas && EsAngosto)
        {
            // El par a dos columnas no cabe en la angosta: la fecha va en una sola linea.
            detail.Controls.Add(Texto("'RECIBIDO: ' + [Parameters.Fecha]", 0, y, Util, 8, false));
            y += 20;
        }
        else if (_op.ReciboFechas)
        {
            detail.Controls.AddRange(Par("RECIBIDO:", "[Parameters.Fecha]", 0, y, Util));
            y += 20;
        }

        // ReciboUbicacion also controls the RECIBIÓ line further down.
        if (_op.ReciboUbicacion)
        {
            detail.Controls.AddRange(Par("UBICACIÓN:", "[Parameters.Ubicacion]", 0, y, Util));
            y += 20;
        }

        y += 4;
        // Entrega prevista, destacada.
        if (_op.ReciboFechas && EsAngosto)
        {
            // En la angosta la fecha de entrega va en dos renglones: la palabra,
            // y debajo la fecha grande. Asi no se desborda ni se parte.
            var entrega = Texto("'ENTREGA'", 0, y, Util, 8, false);
            entrega.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            detail.Controls.Add(entrega);
            y += 12;
            var fechaEntrega = Texto("[Parameters.FechaPrometida]", 0, y, Util, 11, true);
            fechaEntrega.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            detail.Controls.Add(fechaEntrega);
            y += 22;
        }
        else if (_op.ReciboFechas)
        {
            var entrega = Texto("'ENTREGA: ' + [Parameters.FechaPrometida]", 0, y, Util, 12, true);
            entrega.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            detail.Controls.Add(entrega);
            y += 24;
        }
        // The urgent label is always laid out; for normal orders its text is empty but it still
        // takes its 20 units.
        var express = Texto("[Parameters.Express]", 0, y, Util, 10, true);
        express.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
        detail.Controls.Add(express);
        y += 20;
        detail.Controls.Add(Linea(y));
        y += 6;

        detail.Controls.Add(Fijo("DETALLE", 0, y, Util, 9, true));
        y += 20;
        // The detail block has a 60-unit minimum and can grow with longer text; the step below
        // leaves 4 units beyond that minimum.
        detail.Controls.Add(Encogible(Texto("[Parameters.Partidas]", 0, y, Util, 9, false, false, true, 60)));
        y += 64;    // el alto mínimo del detalle más un colchón.
        detail.Controls.Add(Linea(y));
        y += 6;

        var total = Texto("'TOTAL: ' + [Parameters.Total]", 0, y, Util, 13, true, true);
        // Totals use ShrinkOnly, so a long amount is scaled down to fit the line instead of
        // wrapping.
        total.TextFitMode = DevExpress.XtraReports.UI.TextFitMode.ShrinkOnly;
        detail.Controls.Add(total);
        y += 24;
        var anticipo = Texto("[Parameters.Anticipo]", 0, y, Util, 10, false, true);
        anticipo.TextFitMode = DevExpress.XtraReports.UI.TextFitMode.ShrinkOnly;
        detail.Controls.Add(anticipo);
        y += 20;
        var saldo = Texto("[Parameters.Saldo]", 0, y, Util, 12, true, true);
        saldo.TextFitMode = DevExpress.XtraReports.UI.TextFitMode.ShrinkOnly;
        detail.Controls.Add(saldo);
        y += 24;

        // The state-of-garments block is optional; its value comes from
        // PapelLavanderiaService.EstadoAlRecibir in Imprimir.
        if (_op.ReciboEstado)
        {
            detail.Controls.Add(Fijo("ESTADO DE LAS PRENDAS AL RECIBIR", 0, y, Util, 8, true));
            y += 20;
            detail.Controls.Add(Encogible(Texto("[Parameters.Observaciones]", 0, y, Util, 8, false, false, true, 40)));
            y += 44;
        }
        if (_op.ReciboUbicacion)
        {
            detail.Controls.AddRange(Par("RECIBIÓ:", "[Parameters.Recibio]", 0, y, Util));
            y += 20;
        }

        y += 6;
        // Only present when the service passed a non-empty contract, set apart by its own rule
        // line.
        if (_conContrato)
        {
            detail.Controls.Add(Linea(y));
            y += 6;
            detail.Controls.Add(Encogible(Texto("[Parameters.Contrato]", 0, y, Util, 7.5f, false, false, true, 40)));
            y += 44;
        }

        // The signature line is centred at 80% of the width starting at 10%, with 20 units of
        // space above for signing.
        if (_op.ReciboFirma) { y += 20; detail.Controls.AddRange(Firma("Firma del cliente", Util * 0.10f, y, Util * 0.80f)); y += 26; }

        detail.Controls.Add(Linea(y));
        y += 6;
        var decomiso = Fijo("Presente este recibo para recoger sus prendas. Conserve el código de barras legible.", 0, y, Util, 7.5f);
        decomiso.Multiline = true; decomiso.WordWrap = true; decomiso.CanGrow = true; decomiso.HeightF = 40; decomiso.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
        detail.Controls.Add(decomiso);
        y += 44;

        var pie = PieSistema(y);
        detail.Controls.Add(pie);
        y += pie.HeightF;
        // The band height is the final offset plus 8. AjustarAlturaDeRollo then gets that height,
        // so any block added above must advance y or it will be left out of the count.
        detail.HeightF = y + 8;
        AjustarAlturaDeRollo(detail.HeightF);
    }
}
