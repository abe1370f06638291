using System;
using System.Drawing.Printing;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;
using IxriZo.Restaurante;

namespace IxriZo.Impresion;

/// <summary>
/// Qué hacer con un documento GRÁFICO cuando quien lo llama pide papel TÉRMICO: lee el modo
/// configurado de la impresora y si su driver es de solo texto, y deja decidir a
/// <see cref="CaminoPapelRegla"/>.
/// </summary>
internal static class SalidaGrafica
{
    /// <summary>
    /// Es verdad cuando el documento se imprime como reporte gráfico: papel no térmico o, en térmico,
    /// cuando la regla elige el camino gráfico.
    /// </summary>
    public static bool EsGrafico(FormatoImpresion formato, string? impresora)
    {
        if (formato is null)
        {
            throw new ArgumentNullException(nameof(formato));
        }

        // Non-thermal paper is always graphic; the rule is asked only for thermal paper and never
        // lets the screen allow it.
        return !formato.EsTermico || CaminoPapelRegla.Decidir(
            esHoja: false, ModoConfigurado(), DriverSoloTexto(impresora)) == CaminoPapel.Grafico;
    }

    /// <summary>
    /// El modo efectivo de la impresora: lo configurado y, en automático, el consejo del driver.
    /// </summary>
    public static ModoImpresora ModoEfectivo(string? impresora)
    {
        ModoImpresora modo = ModoConfigurado();
        return CaminoPapelRegla.ModoEfectivo(modo, modo == ModoImpresora.Windows && DriverSoloTexto(impresora));
    }

    /// <summary>
    /// El modo y la impresora con que se imprime el TEXTO. Si el modo automático se convirtió en
    /// <see cref="ModoImpresora.Texto"/> por el driver, la impresora es la de Windows (la dada o la
    /// predeterminada).
    /// </summary>
    public static (ModoImpresora Modo, bool SeConvirtio, string? Impresora) CaminoTexto(string? impresora)
    {
        ModoImpresora modo = ModoConfigurado();
        ModoImpresora efectivo = CaminoPapelRegla.ModoEfectivo(
            modo, modo == ModoImpresora.Windows && DriverSoloTexto(impresora));
        // True only when automatic mode was turned into text mode by the driver; an explicit text
        // setting does not count.
        bool seConvirtio = modo == ModoImpresora.Windows && efectivo == ModoImpresora.Texto;
        string? destino = seConvirtio ? ImpresoraDeWindows(impresora) : impresora;
        return (efectivo, seConvirtio, destino);
    }

    /// <summary>
    /// El modo configurado de las impresoras. Si la lectura falla se toma «Automático».
    /// </summary>
    public static ModoImpresora ModoConfigurado()
    {
        try
        {
            return OposDispositivos.ImpresoraModo(new ConfigService());
        }
        catch (Exception exc)
        {
            AppLogger.Debug($"[SalidaGrafica] modo de la impresora: {exc.Message}");
            return ModoImpresora.Windows;
        }
    }

    /// <summary>
    /// ¿La impresora (la dada o, si no, la predeterminada de Windows) tiene un driver de solo texto?
    /// </summary>
    public static bool DriverSoloTexto(string? impresora = null)
    {
        string nombre = ImpresoraDeWindows(impresora);
        // With no name at all, neither given nor a Windows default, the driver is not treated as
        // text-only.
        return nombre.Length > 0 && RawPrinterHelper.EsDriverSoloTexto(nombre);
    }

    /// <summary>
    /// La impresora dada o, si no hay ninguna, la predeterminada de Windows.
    /// </summary>
    public static string ImpresoraDeWindows(string? impresora = null)
    {
        if (!string.IsNullOrWhiteSpace(impresora))
        {
            return impresora;
        }

        try
        {
            // Reading the default printer can throw when the spooler is unavailable; an empty name
            // then means "none".
            return new PrinterSettings().PrinterName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Imprime (o muestra en vista previa) un reporte gráfico con las opciones del documento y la
    /// salida ya resuelta (<see cref="SalidaImpresion"/>), anotándolo en la bitácora si la hay.
    /// </summary>
    public static void Imprimir(XtraReport report, SalidaImpresion salida, string impresora,
        string idDocumento, RegistroImpresion? registro, ContextoImpresion? ctx, bool previa)
    {
        // The report is disposed here, so callers must not use it after this call.
        using (report)
        {
            OpcionesDocumento.Aplicar(report, idDocumento, ctx);
            PapelEstructuradoReport.FirmaAlFinal(report);
            using ReportPrintTool printTool = new ReportPrintTool(report, false);

            if (previa)
            {
                if (registro is not null)
                {
                    // With a log, the preview goes through the copies helper so the preview is
                    // recorded.
                    PrintCopiesHelper.Previa(printTool, idDocumento, registro);
                    return;
                }

                if (PrintCopiesHelper.PreviaDePrueba is { } pruebaDePrueba)
                {
                    // Vista previa de prueba, sin bitácora.
                    pruebaDePrueba(printTool);
                    return;
                }

                printTool.ShowPreviewDialog();
                return;
            }

            if (registro is not null)
            {
                // The printer passed in replaces the one in the resolved output for this print.
                PrintCopiesHelper.Imprimir(printTool, salida with { Impresora = impresora }, idDocumento, registro, true);
                return;
            }

            // Sin bitácora: la misma salida y las copias, sin anotar.
            PrintCopiesHelper.ImprimirSinBitacora(printTool, salida with { Impresora = impresora }, idDocumento);
        }
    }
}
