/*
 * Lays out the parking ticket as one detail band. Controls are stacked top to bottom on a running
 * y offset, and each one is followed by an advance of its height plus a small gap. Each text is a
 * report expression: quoted parts print literally, and [Parameters.X] takes the value the print
 * service publishes. EsAngosto switches between putting labels and values on separate lines or on
 * one, and between taller or shorter multiline boxes. Papel.EsTermico changes only the margin
 * heights.
 */
using System.Drawing;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion;

/// <summary>
/// Boleto de estacionamiento (placas, entrada, tarifa) con el folio en código de barras.
/// Parámetros: Folio, Placas, Vehiculo, FechaEntrada, Tarifa, TarifaDetalle, Observaciones,
/// ValoresDeclarados, Conceptos, TelefonoQuejas, Leyenda, Caja, Usuario.
/// </summary>
public sealed class BoletoEstacionamientoReport : DocumentoEditableReport
{
    /// <summary>
    /// Passes a null format on to the base constructor.
    /// </summary>
    public BoletoEstacionamientoReport() : this(null) { }
    public BoletoEstacionamientoReport(FormatoImpresion? formato) : base(formato)
    {
        DisplayName = "BoletoEstacionamiento";
        CrearParametros();
        CrearMaqueta();
    }

    private void CrearParametros()
    {
        // Each parameter is a string that defaults to empty, so a value the service never sets
        // prints blank. Each name must match the key the print service publishes.
        Param("Folio", typeof(string), "");
        Param("Placas", typeof(string), "");
        Param("Vehiculo", typeof(string), "");
        Param("FechaEntrada", typeof(string), "");
        Param("Tarifa", typeof(string), "");
        Param("TarifaDetalle", typeof(string), "");
        Param("Observaciones", typeof(string), "");
        Param("ValoresDeclarados", typeof(string), "");
        Param("Conceptos", typeof(string), "");
        Param("TelefonoQuejas", typeof(string), "");
        Param("Leyenda", typeof(string), "");
        Param("Caja", typeof(string), "");
        Param("Usuario", typeof(string), "");
    }

    private void CrearMaqueta()
    {
        // The starting height of 100 is replaced at the end by the height of the stacked content.
        var detalle = new DetailBand { HeightF = 100 };
        Bands.AddRange(new Band[]
        {
            new TopMarginBand { HeightF = Papel.EsTermico ? 8 : 40 },
            detalle,
            new BottomMarginBand { HeightF = Papel.EsTermico ? 8 : 40 },
        });

        float y = 0;
        // Example: on narrow paper the company name takes 20, the RFC 14 and the address 34, so
        // the title starts at y = 68. On wider paper the address advance is 22, and the title
        // starts at 56.
        detalle.Controls.Add(Texto("[Parameters.EmpresaRazonSocial]", 0, y, Util, 11, true)); y += 20;
        detalle.Controls.Add(Texto("'RFC: ' + [Parameters.EmpresaRFC]", 0, y, Util, 8)); y += 14;
        detalle.Controls.Add(Texto("[Parameters.EmpresaDireccion]", 0, y, Util, 8, multilinea: true, alto: EsAngosto ? 30 : 18)); y += EsAngosto ? 34 : 22;
        detalle.Controls.Add(Texto("'BOLETO DE ESTACIONAMIENTO'", 0, y, Util, EsAngosto ? 10 : 11, true)); y += 20;
        detalle.Controls.Add(Linea(y)); y += 6;

        // Lo que el cajero escribe en la barrera: en grande y arriba de todo.
        detalle.Controls.Add(Texto("'PLACAS'", 0, y, Util, 8)); y += 12;
        // The plates print at 16 points, the largest text on the ticket, with an advance of 26 to
        // clear them.
        detalle.Controls.Add(Texto("[Parameters.Placas]", 0, y, Util, 16, true)); y += 26;
        detalle.Controls.Add(Texto("[Parameters.Vehiculo]", 0, y, Util, 9)); y += 16;
        // Narrow paper puts the entry label and the date on separate lines. Wider paper joins them
        // on one line.
        if (EsAngosto)
        {
            detalle.Controls.Add(Texto("'ENTRADA'", 0, y, Util, 8)); y += 12;
            detalle.Controls.Add(Texto("[Parameters.FechaEntrada]", 0, y, Util, 10, true)); y += 18;
        }
        else
        {
            detalle.Controls.Add(Texto("'Entrada: ' + [Parameters.FechaEntrada]", 0, y, Util, 10, true)); y += 18;
        }
        detalle.Controls.Add(Texto("'Folio: ' + [Parameters.Folio]", 0, y, Util, 9)); y += 16;
        if (EsAngosto)
        {
            detalle.Controls.Add(Texto("'Caja: ' + [Parameters.Caja]", 0, y, Util, 8)); y += 12;
            detalle.Controls.Add(Texto("'Atendió: ' + [Parameters.Usuario]", 0, y, Util, 8)); y += 16;
        }
        else
        {
            detalle.Controls.Add(Texto("'Caja: ' + [Parameters.Caja] + '   Atendió: ' + [Parameters.Usuario]", 0, y, Util, 8)); y += 16;
        }

        detalle.Controls.Add(Linea(y)); y += 6;
        // On narrow paper the rate name may wrap inside a 26-high box. On wider paper it stays on
        // a single 20-high line with an advance of 16.
        detalle.Controls.Add(Texto("'TARIFA: ' + [Parameters.Tarifa]", 0, y, Util, 9, true, multilinea: EsAngosto, alto: EsAngosto ? 26 : 20)); y += EsAngosto ? 28 : 16;
        // Each multiline box has a fixed height, and the advance after it is that height plus 4.
        // Example: on narrow paper the rate detail gets 46, and the next box starts 50 lower.
        detalle.Controls.Add(Texto("[Parameters.TarifaDetalle]", 0, y, Util, 8.5f, multilinea: true, alto: EsAngosto ? 46 : 32)); y += EsAngosto ? 50 : 36;
        detalle.Controls.Add(Texto("[Parameters.Observaciones]", 0, y, Util, 8.5f, multilinea: true, alto: EsAngosto ? 34 : 24)); y += EsAngosto ? 38 : 28;
        detalle.Controls.Add(Texto("[Parameters.ValoresDeclarados]", 0, y, Util, 8.5f, multilinea: true, alto: EsAngosto ? 26 : 18)); y += EsAngosto ? 30 : 22;
        detalle.Controls.Add(Texto("[Parameters.Conceptos]", 0, y, Util, 8.5f, multilinea: true, alto: EsAngosto ? 26 : 18)); y += EsAngosto ? 30 : 22;
        detalle.Controls.Add(Linea(y)); y += 8;

        // Folio como código de barras grande (lo que lee el pistolazo en la salida), con el mismo
        // texto debajo por si no se lee.
        float codigoAncho = Util * 0.92f;
        // AutoModule sizes the bars to fit the bounds, and CharsetAuto lets Code128 pick the
        // character set from the folio's content. The bars carry no text, because the folio is
        // printed separately below them.
        detalle.Controls.Add(new XRBarCode
        {
            Name = "codigoBoleto",
            BoundsF = new RectangleF((Util - codigoAncho) / 2f, y, codigoAncho, 52),
            AutoModule = true,
            Module = 0f,
            ShowText = false,
            Text = "[Parameters.Folio]",
            Symbology = new Code128Generator { CharacterSet = Code128Charset.CharsetAuto },
            Borders = DevExpress.XtraPrinting.BorderSide.None,
        });
        // The advance of 56 clears the 52-high barcode plus a gap of 4.
        y += 56;
        var folioTexto = Texto("[Parameters.Folio]", 0, y, Util, 12, true);
        // Centred so it sits under the centred barcode.
        folioTexto.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
        detalle.Controls.Add(folioTexto); y += 20;

        detalle.Controls.Add(Linea(y)); y += 6;
        detalle.Controls.Add(Texto("[Parameters.TelefonoQuejas]", 0, y, Util, 8)); y += 14;
        detalle.Controls.Add(Texto("[Parameters.Leyenda]", 0, y, Util, 8, multilinea: true,
            alto: EsAngosto ? 46 : 32)); y += EsAngosto ? 50 : 36;

        // The footer's own height is added so the band ends below it.
        var pie = PieSistema(y);
        detalle.Controls.Add(pie);
        y += pie.HeightF;
        // The final band height is the stacked content plus 8.
        detalle.HeightF = y + 8;
    }
}
