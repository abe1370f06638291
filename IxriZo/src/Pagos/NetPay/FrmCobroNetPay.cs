using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dapper;
using DevExpress.XtraEditors;
using IxriZo.Bancario;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Ventana de espera mientras la terminal NetPay cobra; el cajero puede cancelar la espera.
/// </summary>
public sealed class FrmCobroNetPay : XtraForm
{
    private readonly CancellationTokenSource _cts = new();
    private NetPayCobroResult? _resultado;

    private FrmCobroNetPay()
    {
        Text = "NetPay";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ControlBox = false;
        ClientSize = new System.Drawing.Size(320, 110);
        var lbl = new Label { Text = "Cobrando con la terminal...", AutoSize = true, Left = 20, Top = 20 };
        var btn = new Button { Text = "Cancelar", Left = 120, Top = 60, Width = 80 };
        btn.Click += (_, _) => _cts.Cancel();
        Controls.Add(lbl);
        Controls.Add(btn);
    }

    /// <summary>
    /// Cobra en la terminal; null si el cajero cancela la espera o los meses. Con una referencia, antes
    /// se resuelven sus cobros anteriores: uno sin confirmar detiene el cobro y uno aprobado por ese monto, que no esté
    /// entre los <paramref name="tomados"/> por otras líneas, se devuelve.
    /// </summary>
    public static NetPayCobroResult? Cobrar(IWin32Window owner, decimal monto, int? idVenta, string? referencia, decimal propina, ICollection<string>? tomados = null)
    {
        if (!string.IsNullOrWhiteSpace(referencia))
        {
            if (!ResolverCobrosAnteriores(owner, monto, referencia!, out var aprobado, tomados))
                return new NetPayCobroResult { Estatus = "CANCELADA", Mensaje = "No se cobró: esta venta tiene un cobro con tarjeta sin confirmar." };
            if (aprobado != null) return aprobado;
        }
        if (!FrmNetPayMeses.Elegir(owner, monto, out var meses)) return null;
        using var frm = new FrmCobroNetPay();
        frm.Shown += async (_, _) =>
        {
            try
            {
                frm._resultado = await new NetPayPagoService().CobrarAsync(monto, idVenta, meses, propina,
                    null, null, CobroTerminal.GenerarOrderId(null), referencia, frm._cts.Token);
            }
            catch (OperationCanceledException)
            {
                frm._resultado = null;
            }
            frm.Close();
        };
        frm.ShowDialog(owner);
        return frm._resultado;
    }

    /// <summary>
    /// Revisa los cobros anteriores de la referencia: false si alguno sigue sin confirmar;
    /// uno ya aprobado por el monto pedido (con su propina) y no tomado por otra línea se devuelve en <paramref name="aprobado"/>.
    /// Una línea lo tomó si <paramref name="tomados"/> trae su ZaltanexTxnId, su OrderId de NetPay o su folio.
    /// </summary>
    public static bool ResolverCobrosAnteriores(IWin32Window owner, decimal monto, string referencia, out NetPayCobroResult? aprobado, ICollection<string>? tomados = null)
    {
        aprobado = null;
        using var cnn = SqlConnectionFactory.OpenNew("NetPay.CobrosAnteriores");
        var cobros = cnn.Query(@"SELECT ZaltanexTxnId, Estatus, MontoSolicit, FechaAlta, AuthCode, OrderId, Marca, Ultimos4,
       TipoTarjeta, ResponseCode, MontoCobrado, Propina, Mensaje, Folio, PropinaSolicit
FROM dbo.PagosNetPay WHERE Referencia = @referencia ORDER BY FechaAlta DESC", new { referencia })
            .Select(r => new CobroAnteriorNetPay((Guid)r.ZaltanexTxnId, (string)r.Estatus, (decimal)r.MontoSolicit,
                (DateTime)r.FechaAlta, (string)r.AuthCode, (string)r.OrderId, (string)r.Marca, (string)r.Ultimos4,
                (string)r.TipoTarjeta, (string)r.ResponseCode, (string)r.MontoCobrado, (string)r.Propina,
                (string)r.Mensaje, (string?)r.Folio, (decimal?)r.PropinaSolicit))
            .ToList();
        if (cobros.Any(c => !c.Aprobado && NetPayDespacho.EsSinConfirmar(c.Estatus)))
            return false;
        aprobado = cobros.FirstOrDefault(c => c.Aprobado && c.MontoSolicitado + (c.PropinaSolicit ?? 0m) == monto
            && tomados?.Intersect(new[] { c.ZaltanexTxnId.ToString("N"), c.OrderId, c.Folio }).Any() != true)?.ComoResultado();
        return true;
    }
}
