using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Bancario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Imprime el comprobante de una operación de NetPay en la impresora térmica del punto de venta, para
/// el cliente y para el negocio.
///
/// Motivo: la terminal NetPay pide imprimir su propio comprobante en su impresora interna. En el
/// equipo donde está el botón de Propina esa función no está disponible —la cajera no tiene cómo
/// reimprimir el comprobante del cliente cuando éste lo pierde— y el caso de Pago regresa sin
/// impresión del todo. Este comprobante lo arma el punto de venta a partir de lo que cada caso ya
/// devuelve.
///
/// Lo que NO hace: no confirma el cobro, no revierte nada, no toca la terminal. El cobro y la
/// impresión de su comprobante son operaciones distintas; un fallo de papel nunca deshace una venta.
/// </summary>
public static class ComprobanteNetPayPrinter
{
    /// <summary>
    /// Envío capturado por las pruebas, en lugar de mandarlo a la impresora. <b>Solo para pruebas</b>;
    /// no forma parte de la impresión real.
    /// </summary>
    internal static Action<IReadOnlyList<LineaComprobanteNetPay>, CopiaComprobanteNetPay> EnvioDePrueba;

    // Un solo aviso por proceso alcanza para el operador: no se repite la bitácora en cada operación.
    private static int _avisoSinImpresora;

    /// <summary>
    /// Arma el comprobante a partir de la respuesta del cobro y lo manda a la impresora de tickets.
    /// <paramref name="payload"/> es exactamente lo que regresó la terminal. Devuelve <c>false</c> (sin
    /// cobrar nada) cuando la respuesta no es un comprobante de operación —una de error— o cuando no se
    /// pudo imprimir; en ese caso <paramref name="motivo"/> dice por qué.
    /// </summary>
    public static bool Imprimir(string payload, bool copiaNegocio, string storeIdDeLaCaja, out string motivo)
    {
        motivo = string.Empty;
        NetPayResultado respuesta = NetPayResultado.Leer(payload);
        if (!NetPayComprobante.SePuedeArmar(respuesta))
        {
            // No hay nada que imprimir; ImprimirYAvisar lo avisa.
            motivo = "La respuesta de la terminal no es el resultado de una operación.";
            return false;
        }

        // The customer copy always goes first; the business copy is added only when the caller
        // asks for it and the reply allows one, so at most two copies print.
        List<CopiaComprobanteNetPay> copias = new() { CopiaComprobanteNetPay.Cliente };
        if (copiaNegocio && NetPayComprobante.LlevaCopiaNegocio(respuesta))
            copias.Add(CopiaComprobanteNetPay.Negocio);

        try
        {
            // Read the hook once into a local so the null check and the calls below see the same
            // delegate even if a test clears the field meanwhile.
            Action<IReadOnlyList<LineaComprobanteNetPay>, CopiaComprobanteNetPay> prueba = EnvioDePrueba;
            if (prueba != null)
            {
                // Under test each copy's lines are handed to the hook with a null business name,
                // and nothing reaches the printer, the paper format or the logo.
                foreach (CopiaComprobanteNetPay copia in copias)
                    prueba(NetPayComprobante.Armar(respuesta, null, copia, storeIdDeLaCaja), copia);
                return true;
            }

            // Name, format, printer and logo style are resolved once, before the loop, so both
            // copies come out the same.
            string negocio = NombreDelComercio();
            FormatoImpresion formato = Papel();
            string termica = ImpresoraPorDocumento.DelTicketEnRollo();
            PapelEstructuradoReport.Estilo estilo = PapelEstructuradoReport.Estilo.DeLaCaja(formato);
            foreach (CopiaComprobanteNetPay copia in copias)
            {
                using XtraReport reporte = ComprobanteNetPayReport.Crear(
                    NetPayComprobante.Armar(respuesta, negocio, copia, storeIdDeLaCaja), formato, estilo.Logo, estilo.AltoLogo);
                using ReportPrintTool tool = new(reporte, false);
                // Each copy is its own report and print tool, disposed right after sending. If the
                // second copy throws, the first has already printed and the method still returns
                // false.
                PrintCopiesHelper.ImprimirComoRollo(tool, termica);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Un fallo imprimiendo no deshace el cobro. Queda una huella con ubicador: el comprobante es parte rutinaria del cobro con
            // tarjeta (la terminal ya no imprime el suyo).
            string id = ErroresUi.Registrar("ComprobanteNetPayPrinter.Imprimir", ex, "folio=" + respuesta.FolioNumber + "; orden=" + respuesta.OrderId);
            // The caller adds its own wording and a closing period around this text, so it is kept
            // short and left unpunctuated.
            motivo = "no se pudo mandar a la impresora (incidente " + id + ")";
            return false;
        }
    }

    /// <summary>
    /// Imprime el comprobante y avisa cuando no va a salir.
    ///
    /// Motivo: el comprobante de la terminal ya no lo saca la terminal, así que el de la casa es el
    /// único que recibe el cliente. Sin aviso, la bitácora no distingue «se imprimió» de «no se pudo»,
    /// y el operador no se entera de nada.
    ///
    /// Lo que NO hace: no revierte ni confirma el cobro. El cobro y la impresión de su comprobante son
    /// operaciones distintas; un fallo de papel nunca deshace una venta.
    /// </summary>
    internal static bool ImprimirYAvisar(string payload, bool copiaNegocio, string storeIdDeLaCaja)
    {
        if (Imprimir(payload, copiaNegocio, storeIdDeLaCaja, out string motivo))
            return true;

        // The warning is always logged before any dialog is shown, so the log keeps the failure
        // even when nobody sees a message.
        AppLogger.Warn("[NetPay] el comprobante de la tarjeta no se imprimió: " + motivo);

        // En las pruebas no se abre nada y en kiosko tampoco: le habla al cliente. En cualquier otro
        // caso lo primero es decírselo a la cajera, no dejarlo en la bitácora.
        if (EnvioDePrueba != null || HayKioskoAbierto()) return false;

        try
        {
            // The message names the menu path for reprinting, because the cashier has no other way
            // to get this receipt once it fails.
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "El comprobante de la tarjeta no se imprimió: " + motivo + "." + Environment.NewLine + Environment.NewLine +
                "El cobro no cambia. Para imprimirlo abra Caja → Operaciones de terminal, seleccione el " +
                "cobro y pulse «Reimprimir» (o «Consultar estatus» si no se aprobó).",
                "Comprobante de la tarjeta",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // A failed dialog is only logged at debug level; the caller already gets false, and
            // the warning is already in the log.
            AppLogger.Debug("[NetPay] aviso del comprobante: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Si hay impresora hacia la que mandar el comprobante desde este equipo.
    ///
    /// Motivo: un comprobante que no va a ninguna parte es peor que no llevar función. Por eso la
    /// composición desde el punto de venta se apaga cuando no hay papel por dónde sacarla.
    /// </summary>
    public static bool HayImpresora()
    {
        // Under test the function stays on, so tests can reach the hook without a real printer.
        if (EnvioDePrueba != null) return true;
        try
        {
            // In ESC/POS mode there is output even when no Windows printer is named.
            if (SalidaGrafica.ModoConfigurado() == IxriZo.Core.Impresion.ModoImpresora.Texto) return true;
            if (!string.IsNullOrWhiteSpace(ImpresoraPorDocumento.DelTicketEnRollo())) return true;
            // The last fallback is any Windows printer at all. Any error means "no printer", so
            // the feature turns off instead of printing nowhere.
            return SalidaGrafica.ImpresoraDeWindows().Length > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPay] impresora del comprobante: " + ex.Message);
            return false;
        }
    }

    /// <summary>Avisa que esta caja no tiene impresora, pero solo la primera vez por proceso.</summary>
    internal static void AvisarSinImpresora()
    {
        // Exchange sets the flag to 1 and returns the old value, so only the first caller, even
        // among threads, sees 0 and writes the warning.
        if (Interlocked.Exchange(ref _avisoSinImpresora, 1) == 0)
            AppLogger.Warn("[NetPay] el comprobante de la tarjeta está configurado en la impresora del punto de venta, " +
                           "pero esta caja no tiene impresora: se deja que lo imprima la terminal. Asigne la impresora del ticket " +
                           "en Configuración → Impresión.");
    }

    /// <summary>
    /// El formato del ticket. El punto de venta reusa el de ventas: el comprobante de tarjeta sale
    /// por la misma impresora y con el mismo papel que el resto.
    /// </summary>
    private static FormatoImpresion Papel()
    {
        try
        {
            FormatoImpresion formato = FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");
            // A sales format that is not thermal is dropped, so this receipt always prints on roll
            // paper.
            if (formato.EsTermico) return formato;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPay] papel del comprobante: " + ex.Message);
        }
        // Used both when the sales format can't be read and when it isn't thermal.
        return FormatoImpresion.DeFabrica(TipoFormatoImpresion.Termico80);
    }

    private static string NombreDelComercio()
    {
        try { return EstiloImpreso.LeerMembrete(ReporteConfig.Cargar()).Nombre.Trim(); }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPay] nombre del negocio: " + ex.Message);
            // An empty name lets the receipt print without the business name instead of failing.
            return string.Empty;
        }
    }

    /// <summary>
    /// Si hay un kiosko de atención al cliente abierto.
    ///
    /// Motivo: sobre un kiosko el aviso de «comprobante no impreso» aparece delante del cliente, que
    /// es quien está mirando. Ahí el mensaje no le habla a la cajera sino que la señala.
    /// </summary>
    private static bool HayKioskoAbierto()
    {
        // Any error reading the open forms counts as "no kiosk", so the dialog still gets shown.
        try { return Application.OpenForms.OfType<IxriZo.Restaurante.FrmKiosko>().Any(); }
        catch { return false; }
    }
}
