using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Bancos;

namespace IxriZo.Bancos;

/// <summary>
/// Depósitos al banco: consulta, captura y cancelación de depósitos por periodo y cuenta.
/// </summary>
public partial class FrmDepositosBanco : DevExpress.XtraEditors.XtraForm
{
    /// <summary>El tipo fijo de esta ventana: depósito al banco.</summary>
    private const DocumentoTesoreria Documento = DocumentoTesoreria.DepositoBanco;

    public FrmDepositosBanco()
    {
        this.InitializeComponent();
        this.ConfigurarUi();
    }

    /// <summary>Configura la lista y el selector de cuenta.</summary>
    private void ConfigurarUi()
    {
        TesoreriaUi.ConfigurarLista(this._vista, this._lkpCuenta);
    }

    /// <summary>Cierra la ventana si no procede; si no, carga el periodo y las cuentas.</summary>
    private void FrmDepositosBanco_Load(object sender, System.EventArgs e)
    {
        if (BancosAcceso.CerrarSiNoProcede(this))
        {
            return;
        }

        // Runs only after the access check passes, so a user without access is closed before the
        // schema is checked or the period and accounts are loaded.
        if (TesoreriaUi.CerrarSinEsquema(this))
        {
            return;
        }

        // Cancel starts disabled in the designer, so the button state is refreshed once the list
        // exists.
        TesoreriaUi.CargarLista(this._dtDesde, this._dtHasta, this._lkpCuenta);
        this.ActualizarBotones();
    }

    private void BtnConsultar_Click(object sender, System.EventArgs e)
    {
        this.Consultar();
    }

    /// <summary>Consulta los depósitos del periodo y la cuenta elegida.</summary>
    private void Consultar()
    {
        TesoreriaUi.Consultar(
            this,
            Documento,
            this._dtDesde,
            this._dtHasta,
            this._lkpCuenta,
            this._grid,
            this._vista,
            this._lblEstado);
        // The grid's rows are replaced on each query, so the Cancel button is recomputed against
        // the new focused row.
        this.ActualizarBotones();
    }

    private void BtnNuevo_Click(object sender, System.EventArgs e)
    {
        using FrmCapturaTesoreria ventana = new(Documento);
        // The list is requeried only when the capture dialog returns OK; any other close leaves
        // the grid as it was.
        if (ventana.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            this.Consultar();
        }
    }

    private void BtnCancelar_Click(object sender, System.EventArgs e)
    {
        // The list is requeried only when Cancelar reports true.
        if (TesoreriaUi.Cancelar(this, Documento, this._vista, this._grid))
        {
            this.Consultar();
        }
    }

    private void Vista_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
    {
        this.ActualizarBotones();
    }

    /// <summary>Cancelar se ofrece solo con una fila vigente enfocada.</summary>
    private void ActualizarBotones()
    {
        this._btnCancelar.Enabled = TesoreriaUi.FilaVigente(this._vista, this._grid);
    }
}
