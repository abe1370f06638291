using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Restaurante;
using IxriZo.Diagnostico;
using IxriZo.Dispositivos.Opos;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Restaurante;

/// <summary>
/// La impresión del reporte del mesero, en texto o como documento gráfico, con su folio en la
/// bitácora para reconocer las reimpresiones.
/// </summary>
internal static class ReporteMeseroPrintService
{
    /// <summary>
    /// Imprime el reporte de cada mesero elegido en la ventana indicada.
    /// </summary>
    /// <param name="porCategoria">El documento lo agrupa por categoría en vez de listar artículo por artículo.</param>
    /// <param name="porArticulo">El detalle por artículo.</param>
    internal static bool Imprimir(
        IWin32Window? owner,
        IReadOnlyList<(int IdMesero, int IdMeseroDiferente)> meseros,
        VentanaReporteMesero v,
        bool porCategoria,
        bool porArticulo,
        out string motivo)
    {
        motivo = string.Empty;

        if (meseros is null || meseros.Count == 0)
        {
            motivo = "No hay mesero seleccionado.";
            return false;
        }

        var formato = FormatoImpresion.Para("FORMATO_IMPRESION_CORTE");
        var salida = SalidaImpresionUi.Resolver(
            owner,
            "CORTE",
            formato,
            null,
            false,
            formato.EsTermico && SalidaImpresionUi.ImpresoraEsOpos());

        // Returning true with an empty reason means a cancelled dialog or no printer is not
        // treated as a failure.
        if (salida is null)
        {
            return true; // Cancelado o sin impresora: no hay que imprimir nada.
        }

        var fallos = new List<string>();

        // Each waiter is printed on its own, so one failure does not stop the rest; every failure
        // is collected with the waiter's name.
        foreach (var (idMesero, idMeseroDiferente) in meseros)
        {
            var datos = ReporteMeseroService.Leer(idMesero, idMeseroDiferente, v, porCategoria, porArticulo);
            var folio = FolioBitacora(idMesero, v);

            if (!ImprimirPapel(owner, datos, salida, folio, "Reporte del mesero " + datos.Mesero, out var mensaje))
            {
                fallos.Add(datos.Mesero + ": " + mensaje);
            }
        }

        // The reason joins one line per failed waiter and stays empty when all of them printed.
        motivo = string.Join(Environment.NewLine, fallos);

        return fallos.Count == 0;
    }

    /// <summary>Folio de la bitácora: mesero y ventana de fechas.</summary>
    internal static string FolioBitacora(int idMesero, VentanaReporteMesero v)
    {
        // The dates are kept to the minute in invariant culture, so the folio does not depend on
        // the machine's locale. Two windows that differ only in seconds get the same folio and
        // count as a reprint.
        return "MESERO-" + idMesero.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-"
            + v.Desde.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) + "-"
            + v.Hasta.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Elige entre el documento gráfico y el texto por OPOS o por driver.</summary>
    private static bool ImprimirPapel(
        IWin32Window? owner,
        DatosReporteMesero datos,
        SalidaImpresion salida,
        string folio,
        string titulo,
        out string motivo)
    {
        // This configured mode is only a starting value; the text path further down replaces it
        // with the mode chosen for the printer.
        var modo = OposDispositivos.ImpresoraModo(new ConfigService());
        var registro = new RegistroImpresion("CORTE", folio);
        var esReimpresion = false;
        try
        {
            // The count is read before printing, so any earlier entry for this folio marks this
            // print as a reprint.
            esReimpresion = BitacoraImpresionService.VecesImpreso("CORTE", folio, null, true) > 0;
        }
        catch (Exception ex)
        {
            // Sin la bitácora (o sin su tabla) el reporte se imprime igual.
            AppLogger.Debug("[ReporteMesero] bitácora: " + ex.Message);
        }

        var ctx = new ContextoImpresion { EsReimpresion = esReimpresion };

        // Sin impresora elegida, un formato térmico va a la del ticket en rollo.
        var impresora = salida.Hay ? salida.Impresora
            : salida.Formato.EsTermico ? ImpresoraPorDocumento.DelTicketEnRollo() : null;

        // The preview flag applies only to the first attempt; both fallbacks below pass false so
        // the user is not shown a preview twice.
        var previa = PrintCopiesHelper.SeraPrevia("CORTE");

        if (SalidaGrafica.EsGrafico(salida.Formato, impresora))
        {
            return ImprimirGrafico(owner, datos, salida, impresora, registro, ctx, previa, titulo, out motivo);
        }

        var linesP = ReporteMeseroPapel.Armar(datos, salida.Formato.Columnas);
        // This is a separate context carrying the same reprint flag as ctx.
        var optsP = OpcionesDocumento.ParaTexto("CORTE", new ContextoImpresion { EsReimpresion = esReimpresion });
        optsP = optsP with { Firma = FirmaProducto.Lineas(VersionImpresa.Actual, salida.Formato.Columnas, true) };
        var (modoImp, inline, elDriver) = SalidaGrafica.CaminoTexto(impresora);
        // From here on the mode follows the printer actually used, which decides both the fallback
        // and what gets logged.
        modo = modoImp;
        var res = SalidaTexto.Imprimir(
            owner,
            modo,
            linesP,
            optsP,
            salida.Formato.Columnas,
            elDriver,
            salida.Copias,
            previa,
            titulo,
            out motivo,
            null,
            null,
            null,
            inline);

        // Si falla por OPOS, se intenta por el driver de Windows: gráfico si la impresora lo
        // admite, si no en texto.
        if (res == ResultadoTexto.Fallo && modo == ModoImpresora.Opos)
        {
            AppLogger.Warn("[ReporteMesero] OPOS: " + motivo);

            if (!SalidaGrafica.DriverSoloTexto(impresora))
            {
                // When the driver can print graphics, the OPOS failure falls back to the graphic
                // document, which has its own error handling and incident.
                return ImprimirGrafico(owner, datos, salida, impresora, registro, ctx, false, titulo, out motivo);
            }

            modo = ModoImpresora.Windows;
            elDriver = SalidaGrafica.ImpresoraDeWindows(impresora);
            // This retry always goes inline through the Windows driver of the same printer.
            res = SalidaTexto.Imprimir(owner, modo, linesP, optsP, salida.Formato.Columnas, elDriver, salida.Copias, false, titulo, out motivo, null, null, null, true);
        }

        if (res == ResultadoTexto.Impreso)
        {
            // Only a successful text print is logged. An OPOS print is logged with no driver name.
            BitacoraImpresionService.Registrar(registro, modo == ModoImpresora.Opos ? null : elDriver, salida.Copias, false);
        }

        if (res == ResultadoTexto.Cancelado)
        {
            // A cancelled print is not an error, so its reason is cleared and the method returns
            // true.
            motivo = string.Empty;
        }

        return res != ResultadoTexto.Fallo;
    }

    /// <summary>El reporte del mesero armado como documento gráfico.</summary>
    internal static XtraReport ReporteGrafico(DatosReporteMesero datos, FormatoImpresion formato, PapelEstructuradoReport.Estilo estilo, string nombre)
    {
        var estructurado = ReporteMeseroPapel.Estructurado(datos);

        return PapelEstructuradoReport.Crear(estructurado, formato, estilo, nombre);
    }

    /// <summary>Imprime el documento gráfico; un fallo queda registrado como incidente.</summary>
    private static bool ImprimirGrafico(
        IWin32Window? owner,
        DatosReporteMesero datos,
        SalidaImpresion salida,
        string? impresora,
        RegistroImpresion registro,
        ContextoImpresion ctx,
        bool previa,
        string titulo,
        out string motivo)
    {
        motivo = string.Empty;

        try
        {
            SalidaGrafica.Imprimir(
                ReporteGrafico(datos, salida.Formato, PapelEstructuradoReport.Estilo.DeLaCaja(salida.Formato), titulo),
                salida,
                impresora,
                "CORTE",
                registro,
                ctx,
                previa);

            return true;
        }
        catch (Exception ex)
        {
            // El incidente guarda el folio y la impresora.
            var incidente = ErroresUi.Registrar(
                "ReporteMeseroPrintService.ConDiseno",
                ex,
                "Folio=" + registro.Folio + "; Impresora=" + (impresora ?? ""));

            motivo = "No se pudo imprimir (incidente " + incidente + ").";
            return false;
        }
    }
}
