using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Cobranza;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Clientes;

/// <summary>
/// Puente entre el diálogo de cobro y el comprobante de pago.
///
/// Resuelve el documento del comprobante del pago que se acaba de registrar y lo lleva a la
/// impresora. Un fallo al preparar o imprimir el comprobante NO deshace el pago ya registrado:
/// se avisa con claridad y se explica cómo reimprimirlo desde Movimientos de Clientes.
/// </summary>
internal static class ReciboPagoClienteUi
{
    /// <summary>
    /// One shared footer for every post-payment failure, so the operator always gets the same route
    /// to reprint no matter which step failed.
    /// </summary>
    private const string DondeReimprimir =
        "Puede imprimirlo cuando quiera desde Clientes → Movimientos de Clientes: seleccione el " +
        "renglón del movimiento y pulse «Reimprimir comprobante».";

    /// <summary>
    /// Obtiene, dentro de la transacción indicada, el comprobante del movimiento recién asentado.
    /// Si no hay transacción viva, no hay id de movimiento o la lectura falla, devuelve null; el
    /// pago no se revierte.
    /// </summary>
    public static ReciboPagoDocumento? PrepararEnTransaccion(
        int idCliente,
        long idMovimiento,
        SqlTransaction trx)
    {
        try
        {
            // A null or disposed transaction has no connection; reading without it could miss the
            // uncommitted row, so this gives up rather than read outside the transaction.
            if (trx == null || trx.Connection == null)
            {
                AppLogger.Error("[ReciboPagoClienteUi] no hay transacción viva para leer el movimiento " +
                    "recién registrado; el pago queda asentado pero sin comprobante impreso.");
                return null;
            }

            // Zero or negative means the caller never got the id of the posted row; there is
            // nothing to look up, so this returns null without querying.
            if (idMovimiento <= 0)
            {
                AppLogger.Error(
                    $"[ReciboPagoClienteUi] no se recibió el id del renglón asentado del cliente " +
                    $"{idCliente}; el pago queda registrado pero sin comprobante.");
                return null;
            }

            // Reads inside the still-open transaction so the row just written is visible before
            // commit; any exception here is caught below and turns into null instead of rolling
            // back the payment.
            return ReciboPagoService.ObtenerPorMovimiento(ParteRecibo.Cliente, idMovimiento, trx);
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"[ReciboPagoClienteUi] no se pudo preparar el comprobante del pago del cliente " +
                $"{idCliente}; el pago NO se revierte.", ex);
            return null;
        }
    }

    /// <summary>
    /// Tras confirmar la transacción: si hubo documento, se imprime; si no, se avisa. El parámetro
    /// `queSeRegistro` describe lo que se asentó para que el operador lo entienda de un vistazo.
    /// </summary>
    public static void ImprimirDespuesDeCommit(
        Control propietario,
        ReciboPagoDocumento? documento,
        string queSeRegistro)
    {
        // Null covers every reason PrepararEnTransaccion gave up, so the message cannot say which
        // one; the log already holds the detail.
        if (documento is null)
        {
            Avisar(
                propietario,
                "El " + queSeRegistro + " SÍ quedó registrado en la cuenta del cliente.\n\n" +
                "Lo que NO se pudo fue preparar su comprobante de pago.\n\n" +
                DondeReimprimir,
                "Pago registrado, comprobante NO impreso");
            return;
        }

        Emitir(
            propietario,
            documento,
            "El " + queSeRegistro + " SÍ quedó registrado en la cuenta del cliente.\n\n" +
                "Lo que NO se pudo fue imprimir su comprobante de pago:",
            DondeReimprimir);
    }

    /// <summary>
    /// Reimpresión desde el estado de cuenta: releer el documento por movimiento y reintentar.
    /// Si no se obtiene el documento, se informa al operador.
    /// </summary>
    public static void Reimprimir(Control propietario, long idMovimiento)
    {
        ReciboPagoDocumento? documento = null;
        try
        {
            // Passing null as the transaction reads outside any transaction, since the movement
            // was committed earlier.
            documento = ReciboPagoService.ObtenerPorMovimiento(ParteRecibo.Cliente, idMovimiento, null);
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"[ReciboPagoClienteUi] no se pudo leer el movimiento {idMovimiento} para reimprimir " +
                "su comprobante.", ex);
        }

        // Null here can mean a read exception (logged above) or a movement the service returned
        // nothing for; both get the same warning.
        if (documento is null)
        {
            XtraMessageBox.Show(
                propietario,
                "No se pudo obtener el comprobante de ese movimiento.\n\n" +
                "Puede que haya sido CANCELADO (un movimiento reversado no acredita ningún pago) o " +
                    "que el renglón ya no exista en el estado de cuenta.",
                "Reimprimir comprobante",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        Emitir(
            propietario,
            documento,
            "No se pudo reimprimir el comprobante:",
            "El movimiento sigue registrado en el estado de cuenta; vuelva a intentarlo cuando la " +
                "impresora esté disponible.");
    }

    private static void Emitir(
        Control propietario,
        ReciboPagoDocumento documento,
        string encabezadoFallo,
        string pieFallo)
    {
        // Validation runs before printing so an incomplete receipt is never sent to the printer;
        // each missing item is shown to the operator as one bullet.
        IReadOnlyList<string> faltantes = ReciboPagoCalculo.Validar(documento);
        if (faltantes.Count > 0)
        {
            AppLogger.Error(
                $"[ReciboPagoClienteUi] comprobante {documento.Folio} (movimiento " +
                $"{documento.IdMovimiento}) NO impreso: " + string.Join(" | ", faltantes));

            Avisar(
                propietario,
                encabezadoFallo +
                    "\n\n• " + string.Join("\n• ", faltantes) +
                    "\n\n" + pieFallo,
                "Comprobante de pago NO impreso");
            return;
        }

        try
        {
            // Any printer exception is caught and reported; it never reaches the caller, so the
            // already recorded payment is never affected.
            new ReciboPagoPrintService().Imprimir(documento);
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"[ReciboPagoClienteUi] falló la impresión del comprobante {documento.Folio} " +
                $"(movimiento {documento.IdMovimiento}).", ex);

            Avisar(
                propietario,
                encabezadoFallo +
                    "\n\n" +
                    ex.Message +
                    "\n\n" + pieFallo,
                "Comprobante de pago NO impreso");
        }
    }

    /// <summary>
    /// Showing the warning can itself throw; it is logged and swallowed so a notice failure never
    /// escapes to the payment flow.
    /// </summary>
    private static void Avisar(Control propietario, string mensaje, string titulo)
    {
        try
        {
            XtraMessageBox.Show(
                propietario,
                mensaje,
                titulo,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Error("[ReciboPagoClienteUi] no se pudo mostrar el aviso.", ex);
        }
    }
}
