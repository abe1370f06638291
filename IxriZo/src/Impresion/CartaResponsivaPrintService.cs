/*
 * Prints a stored responsive letter under the parking ticket's document type. The letter therefore
 * shares the ticket's output choice, print format and print-log type, and differs only in folio
 * and content. The report places the whole letter in one wrapping text box, below an optional
 * reprint notice.
 */
using System;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Estacionamiento;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>Reimpresión de la carta responsiva generada al ingreso del vehículo.</summary>
public static class CartaResponsivaPrintService
{
    public static bool Imprimir(string folio, string texto, bool reimpresion)
    {
        // Empty text throws before any output is resolved, so nothing reaches a printer.
        if (string.IsNullOrWhiteSpace(texto))
            throw new InvalidOperationException(
                $"La carta responsiva {folio} no tiene texto guardado: no hay qué imprimir.");

        const string tipo = "BOLETO_ESTACIONAMIENTO";
        var salida = SalidaImpresionUi.Resolver(owner: null, tipo,
            FormatoImpresion.Para("FORMATO_IMPRESION_BOLETO_ESTAC"), formatoForzado: null,
            seraPrevia: SalidaImpresionUi.PreviaDeCaja(tipo));
        // Returns false when no output was resolved. True comes back after either a preview or a
        // print.
        if (salida is null) return false;

        var reporte = new CartaResponsivaReport(salida.Formato, texto, reimpresion);
        // Runs before the print tool is created, so the document is produced with the height
        // fitted to the text.
        reporte.AjustarAltoAlTextoReal();
        ReportPrintTool tool = new(reporte);
        var documento = new RegistroImpresion(tipo, folio);

        if (TicketVenta.DebeMostrarVistaPrevia())
            PrintCopiesHelper.Previa(tool, tipo, documento);
        else
            PrintCopiesHelper.Imprimir(tool, salida, tipo, documento);
        return true;
    }
}

/// <summary>
/// La carta viaja completa como un solo parámetro de texto, a lo ancho del papel.
/// </summary>
internal sealed class CartaResponsivaReport : DocumentoEditableReport
{
    public CartaResponsivaReport(FormatoImpresion formato, string texto, bool reimpresion) : base(formato)
    {
        var detail = new DetailBand { HeightF = 0 };
        Bands.Add(detail);

        float y = 0;
        if (reimpresion)
        {
            // The timestamp on the notice is the moment the report is built.
            var aviso = Fijo("REIMPRESIÓN " + FormatoFechaDocumento.FechaHora(HorarioSistema.Ahora()), 0, y, Util, 9, true);
            aviso.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            detail.Controls.Add(aviso);
            y += 26;
        }

        var carta = Fijo(texto, 0, y, Util, 9, false);
        carta.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
        carta.Multiline = true;
        carta.WordWrap = true;
        // La altura real la ajusta AjustarAltoAlTextoReal antes de imprimir.
        carta.CanGrow = true;
        detail.Controls.Add(carta);
        y += 24;

        detail.Controls.Add(PieSistema(y));
        // Example: with the notice, the letter starts at 26, the footer at 50 and the band is 70
        // high. Without it, the letter starts at 0, the footer at 24 and the band is 44 high.
        detail.HeightF = y + 20;
        AjustarAlturaDeRollo(detail.HeightF);
    }
}
