using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Bancario;
using IxriZo.Core.Bancario;
using IxriZo.Diagnostico;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Lo que la venta comparte para las operaciones que van a la TERMINAL: consultar un cobro,
/// cancelarlo y reimprimir su comprobante.
/// <para>
/// La terminal se espera sin congelar la caja y, si se deja de esperar, no se da por hecha la
/// operación.
/// </para>
/// </summary>
public static class NetPayOperacionesUi
{
    private const string Titulo = "Terminal NetPay";

    /// <summary>
    /// Estatus real de un cobro en NetPay. Con <paramref name="avisar"/> se le muestra a la cajera.
    /// </summary>
    public static NetPayEstatusFolio? ConsultarEstatus(IWin32Window owner, string ordenOFolio, bool avisar = true)
    {
        try
        {
            var folio = NetPayPagoService.FolioDe(ordenOFolio);
            var servicio = new NetPayPagoService();
            var res = FrmTerminalProcesando.Esperar(owner,
                "Consultando el cobro en NetPay…\nSe imprimirá el comprobante. La terminal debe estar encendida y en su pantalla principal.",
                ct => servicio.ConsultarEstatusAsync(folio, ct));

            // Item2 set means the wait was abandoned; a null result is treated the same, since no
            // answer from the terminal is not a status.
            if (res.Item2 || res.Item1 == null)
            {
                // Se dejó de esperar: no se sabe si la consulta llegó, así que se pide volver a consultar.
                if (avisar)
                    XtraMessageBox.Show(owner,
                        "Se dejó de esperar la respuesta de la terminal. Si la consulta le llegó, el cobro se actualiza solo cuando conteste: vuelva a consultar.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            // A warning icon is used when the terminal did not answer or the folio it returned
            // does not match the one asked for.
            if (avisar)
                XtraMessageBox.Show(owner,
                    res.Item1.Descripcion,
                    "Estatus del cobro en NetPay", MessageBoxButtons.OK,
                    res.Item1.Respondio && res.Item1.FolioCoincide
                        ? MessageBoxIcon.Information
                        : MessageBoxIcon.Warning);
            return res.Item1;
        }
        catch (Exception ex)
        {
            // Any failure, including resolving the folio, is shown to the cashier and yields null
            // instead of propagating.
            ErroresUi.Mostrar(owner, "NetPayOperacionesUi.ConsultarEstatus",
                "No se pudo consultar el estatus del cobro en NetPay.", ex, ordenOFolio);
            return null;
        }
    }

    public static NetPayCancelacionResult Cancelar(IWin32Window owner, string ordenOFolio)
    {
        var servicio = new NetPayPagoService();
        var res = FrmTerminalProcesando.Esperar(owner,
            "Cancelando el cobro en la terminal…\nNo se da por cancelado hasta que la terminal lo confirme.",
            ct => servicio.CancelarCobroAsync(ordenOFolio, ct));

        // Con timeout de la espera NO se dice "se canceló" (la terminal pudo concretarla en
        // ese segundo): se manda a consultar el estatus real del cobro.
        var d = res.Item1 != null && !res.Item2
            ? res.Item1
            : new NetPayCancelacionResult
            {
                Estado = EstadoCancelacionNetPay.SinRespuesta,
                Mensaje = "Se dejó de esperar la confirmación de la terminal: la cancelación pudo aplicarse. Consulte el estatus del cobro antes de darlo por cancelado."
            };

        // The cancellation is only recorded when the wait finished; after an abandoned wait
        // nothing is stored, because the real outcome is unknown.
        if (!res.Item2)
            CobroTerminal.RegistrarCancelacionNetPay(d, ordenOFolio);

        return d;
    }

    /// <summary>
    /// Le pide a la terminal la reimpresión del comprobante de un cobro de NetPay.
    /// </summary>
    public static (bool ok, string mensaje) Reimprimir(IWin32Window owner, string ordenOFolio)
    {
        var servicio = new NetPayPagoService();
        var res = FrmTerminalProcesando.Esperar(owner,
            "Pidiendo la reimpresión a la terminal…\nLa terminal debe estar encendida y en su pantalla principal.",
            ct => servicio.ReimprimirCobroAsync(ordenOFolio, ct));

        // An abandoned wait is reported as a failure even if the terminal may still print later.
        return res.Item2 ? (false, "Se dejó de esperar la reimpresión.") : res.Item1;
    }
}
