using System.Windows.Forms;
using DevExpress.XtraEditors;
using static IxriZo.Consultas.ReporteFiltros;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// La verificación de saldo de proveedores sólo la realiza la matriz, porque
/// revisa y reescribe el saldo guardado, que es uno solo para toda la cadena.
/// </summary>
internal static class VerificacionSaldoSoloMatriz
{
    public const string Titulo = "Verificación de saldo de proveedores";

    public const string Aviso =
        "La verificación de saldo de proveedores revisa el saldo guardado de " +
        "cada proveedor, que es uno solo para toda la cadena, y «Recalcular» " +
        "lo reescribe. Por eso la realiza la matriz.\n\n" +
        "El saldo de sus tiendas con cada proveedor se consulta en " +
        "Cuentas por pagar y en Movimientos de Proveedores.";

    /// <summary>
    /// Avisa y devuelve falso en una franquicia. En solitaria no cambia nada.
    /// </summary>
    public static bool Permitida(IWin32Window? duenio)
    {
        // A standalone store with no franchise lock is always allowed, without any message.
        if (!HayCandadoDeFranquicia())
            return true;
        // With an owner window the message is modal to it. Otherwise it is shown without an owner.
        if (duenio != null)
            XtraMessageBox.Show(duenio, Aviso, Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            XtraMessageBox.Show(Aviso, Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The caller must abandon the verification when this returns false, since the message only
        // informs.
        return false;
    }
}
