using System;
using System.Globalization;
using System.Linq;
using DevExpress.XtraReports.UI;
using IxriZo.Cajas;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Imprime la hoja del traspaso entre cajas; el importe con letra es una
/// opción del documento.
/// </summary>
internal sealed class TraspasoCajaPrintService
{
    /// <summary>Caja en la que la sesión está hoy, o ninguna si no abrió.</summary>
    internal static Func<int?> CajaDeLaSesion = () =>
    {
        // Only a resolved register context gives an id; any other state counts as no register.
        ResultadoContextoCaja contexto = Program.ContextoEfectivo();
        return contexto.Estado == EstadoCaja.Usable ? (int?)contexto.IdCaja : null;
    };

    /// <summary>Marca que acompaña al folio en el lado que recibe.</summary>
    internal const string SufijoLadoDestino = " · RECIBE";

    /// <summary>
    /// Folio para la bitácora del lado que imprime. Origen y destino comparten
    /// folio; al lado que recibe se le agrega la marca.
    /// </summary>
    internal static string FolioDeBitacora(TraspasoCajaService.Traspaso t, int? idCajaSesion)
    {
        string folio = t.Folio ?? string.Empty;
        // Only the receiving register's session gets the suffix; sending, no session, or a third
        // register keep the plain folio. Example: folio "T-10" printed from the destination
        // register logs "T-10 · RECIBE".
        return idCajaSesion is int c && c == t.IdCajaDestino
            ? folio + SufijoLadoDestino
            : folio;
    }

    public void Imprimir(TraspasoCajaService.Traspaso t, bool esReimpresion, bool mostrarPrevia)
    {
        // A null transfer is rejected before any dialog is shown.
        ArgumentNullException.ThrowIfNull(t);

        const string tipo = "TRASPASO_CAJA";
        // An explicit request or the register's preview setting both force the preview.
        bool previa   = mostrarPrevia || SalidaImpresionUi.PreviaDeCaja(tipo);
        SalidaImpresion? salida = SalidaImpresionUi.Resolver(
            null, tipo, FormatoImpresion.Para("FORMATO_IMPRESION_TRASPASO_CAJA"), null, previa, saleSinImpresoraDeWindows: false);
        // Null means the preview was cancelled, so nothing is printed or logged.
        if (salida == null) return;              // canceló la previa

        // The report is built only after the output is resolved, so it takes the chosen paper
        // format.
        XtraReport report = CrearReporte(t, salida.Formato, esReimpresion);
        var tool   = new ReportPrintTool(report, false);
        var registro = new RegistroImpresion(tipo,
            FolioDeBitacora(t, CajaDeLaSesion()));

        if (previa)
            PrintCopiesHelper.Previa(tool, tipo, registro);
        else
            PrintCopiesHelper.Imprimir(tool, salida, tipo, registro);
    }

    /// <summary>El reporte ya con sus datos, para imprimirlo o para revisarlo.</summary>
    internal static XtraReport CrearReporte(
        TraspasoCajaService.Traspaso t, FormatoImpresion formato, bool esReimpresion)
    {
        ArgumentNullException.ThrowIfNull(t);
        ArgumentNullException.ThrowIfNull(formato);

        const string tipo = "TRASPASO_CAJA";
        // A custom template replaces the built-in report when one exists; otherwise the built-in
        // one is used.
        XtraReport? personalizado = new PlantillaImpresionService()
            .CrearReportePersonalizado(tipo, () => new TraspasoCajaReport(formato));
        XtraReport report = personalizado ?? new TraspasoCajaReport(formato);
        // La plantilla personalizada recibe el tamaño de papel del formato.
        if (personalizado != null) TicketVenta.AplicarFormatoPagina(report, formato);
        // Parameters are published in code, so the parameter prompt must stay off.
        report.RequestParameters = false;

        // La letra solo se calcula si la opción está prendida.
        bool conLetra = OpcionesDocumento.ImporteConLetra(tipo);
        // Parameters are published before QuitarLoQueNoSeSabe, which reads them back to decide
        // which controls to remove.
        ParametrosDocumento.Publicar(report, Parametros(t, conLetra));
        ParametrosEmpresa.Aplicar(report);

        // El aviso al pie lo pone la opción AvisoAlPie.
        QuitarLoQueNoSeSabe(report, t, conLetra);
        // Document options run after removal, and the footer notice is always required.
        OpcionesDocumento.Aplicar(report, tipo, new ContextoImpresion
        {
            EsReimpresion = esReimpresion,
            AvisoAlPie = true,
            AvisoObligatorio = true,
            Importe = t.Monto,
        });
        // El alto se ajusta al texto que de verdad quedó.
        if (report is DocumentoEditableReport editable) editable.AjustarAltoAlTextoReal();
        return report;
    }

    private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> Parametros(
        TraspasoCajaService.Traspaso t, bool conLetra)
    {
        // Status comparisons ignore case; any other status gets the generic labels.
        bool aceptado  = string.Equals(t.Estatus, "Aceptado", StringComparison.OrdinalIgnoreCase);
        bool rechazado = string.Equals(t.Estatus, "Rechazado", StringComparison.OrdinalIgnoreCase);
        bool cancelado = string.Equals(t.Estatus, "Cancelado", StringComparison.OrdinalIgnoreCase);

        // Las etiquetas de la resolución siguen al estatus.
        string resolvio = aceptado  ? "Aceptó:"
                        : rechazado ? "Rechazó:"
                        : cancelado ? "Canceló:" : "Resolvió:";
        string motivoEtiqueta = rechazado ? "Motivo del rechazo:"
                              : cancelado ? "Motivo de la cancelación:" : "Motivo:";

        string montoLetra = string.Empty;
        if (conLetra)
        {
            // If conversion fails, the amount in words stays empty and its label is removed later.
            try { montoLetra = NumerosALetras.Convertir(t.Monto, "pesos"); }
            catch (Exception ex)
            {
                // Un importe mal formado no impide imprimir la hoja.
                AppLogger.Debug("[TraspasoCajaPrintService] importe con letra: " + ex.Message);
            }
        }

        return new System.Collections.Generic.Dictionary<string, object>
        {
            ["TituloDocumento"]       = "TRASPASO ENTRE CAJAS",
            ["Estatus"]               = (t.Estatus ?? string.Empty).Trim().ToUpperInvariant(),
            ["Folio"]                 = t.Folio ?? string.Empty,
            ["Fecha"]                 = FormatoFechaDocumento.FechaHora(t.FechaEnvio),
            ["TiendaOrigen"]          = t.TiendaOrigen ?? string.Empty,
            ["CajaOrigen"]            = t.Origen ?? string.Empty,
            ["TurnoOrigen"]           = t.FolioTurnoOrigen ?? string.Empty,
            ["TiendaDestino"]         = t.TiendaDestino ?? string.Empty,
            ["CajaDestino"]           = t.Destino ?? string.Empty,
            ["TurnoDestino"]          = t.FolioTurnoDestino ?? string.Empty,
            ["FormaPago"]             = t.FormaPago ?? string.Empty,
            ["Monto"]                 = t.Monto,
            ["MontoTexto"]            = t.Monto.ToString("$#,##0.00", CultureInfo.InvariantCulture),
            ["MontoLetra"]            = montoLetra,
            ["EnviadoPor"]            = t.EnviadoPor ?? string.Empty,
            ["ResolvioEtiqueta"]      = resolvio,
            ["ResueltoPor"]           = t.ResueltoPor ?? string.Empty,
            ["FechaResolucion"]       = t.FechaResolucion.HasValue
                                            ? FormatoFechaDocumento.FechaHora(t.FechaResolucion.Value)
                                            : string.Empty,
            ["Motivo"]                = t.Motivo ?? string.Empty,
            ["MotivoResolucionEtiqueta"] = motivoEtiqueta,
            ["MotivoResolucion"]      = t.MotivoResolucion ?? string.Empty,
            // La firma de quien recibe solo va si fue otra persona.
            ["FirmaEntrega"]          = t.EnviadoPor ?? string.Empty,
            ["FirmaRecibe"]           = RecibioOtraPersona(t) ? t.ResueltoPor ?? string.Empty : string.Empty,
        };
    }

    /// <summary>
    /// Quita del papel los datos que no están, para que la hoja no muestre
    /// etiquetas sin valor.
    /// </summary>
    private static void QuitarLoQueNoSeSabe(
        XtraReport report, TraspasoCajaService.Traspaso t, bool conLetra)
    {
        // Sin imagen de logo, su espacio se quita.
        LogoEmpresa.AplicarA(report, TraspasoCajaReport.NombreLogo);
        // The logo is looked up after LogoEmpresa.AplicarA so a missing image is detected on the
        // final control.
        var logo = ((XtraReport)report).AllControls<XRPictureBox>()
            .FirstOrDefault(p => p.Name == "picLogo");
        // The pattern matches only when the control exists and has no image.
        if (logo is { ImageSource: null })
            OpcionesTicket.QuitarYSubir(logo);

        // Datos de la empresa que no estén.
        if (string.IsNullOrWhiteSpace(Param(report, "EmpresaRazonSocial")))
            QuitarControl(report, "lblEmpresaRazonSocial");
        if (string.IsNullOrWhiteSpace(Param(report, "EmpresaDireccion")))
            QuitarControl(report, "lblEmpresaDireccion");

        // Cada renglón se va con su etiqueta si el valor falta.
        if (string.IsNullOrWhiteSpace(t.FolioTurnoOrigen))  QuitarRenglon(report, "TurnoOrigen");
        if (string.IsNullOrWhiteSpace(t.FolioTurnoDestino)) QuitarRenglon(report, "TurnoDestino");
        if (string.IsNullOrWhiteSpace(t.ResueltoPor))       QuitarRenglon(report, "Resolvio");
        if (!t.FechaResolucion.HasValue)                    QuitarRenglon(report, "FechaResolucion");
        if (string.IsNullOrWhiteSpace(t.Motivo))            QuitarRenglon(report, "Motivo");
        if (string.IsNullOrWhiteSpace(t.MotivoResolucion))  QuitarRenglon(report, "MotivoResolucion");

        // Sin quien recibe, se quita su firma.
        if (string.IsNullOrWhiteSpace(Param(report, "FirmaRecibe"))) QuitarControl(report, "valFirmaRecibe");

        // La letra se ofrece, no se espera.
        if (!conLetra || string.IsNullOrWhiteSpace(Param(report, "MontoLetra")))
            QuitarControl(report, "lblImporteLetra");
    }

    /// <summary>
    /// Si el traspaso fue aceptado por una persona distinta de quien lo envió.
    /// </summary>
    internal static bool RecibioOtraPersona(TraspasoCajaService.Traspaso t)
        => string.Equals(t.Estatus, "Aceptado", StringComparison.OrdinalIgnoreCase)
           && !string.IsNullOrWhiteSpace(t.ResueltoPor)
           && t.IdUsuarioEnvia is { } env
           && t.IdUsuarioResuelve is { } res
           && env != res;

    private static void QuitarRenglon(XtraReport report, string clave)
    {
        foreach (string nombre in TraspasoCajaReport.Controles(clave))
            QuitarControl(report, nombre);
    }

    private static void QuitarControl(XtraReport report, string nombre)
    {
        // Every control with the name is removed, so a template that repeats a name loses all
        // copies.
        foreach (XRControl control in OpcionesTicket.Buscar(report, x => x.Name == nombre))
            OpcionesTicket.QuitarYSubir(control);
    }

    /// <summary>
    /// A missing parameter or null value reads as an empty string, which makes its control
    /// removable.
    /// </summary>
    private static string Param(XtraReport report, string nombre)
        => System.Convert.ToString(report.Parameters[nombre]?.Value, CultureInfo.InvariantCulture) ?? string.Empty;
}
