/*
 * Shows the advance payments recorded against one order, lets the user take a new one and return
 * what is left unapplied on a selected one. On load the payment-method lookup is filled, then
 * Refrescar reads the advances into the grid. Refrescar also gets the totals from
 * AnticipoPedidoService and AnticipoPlan, and from them sets the suggested amount, the summary
 * text and which buttons are enabled. Recibir and Devolver each check the payment method, the
 * cash-box context and the user's permission before calling the service. Both end with Refrescar,
 * so the grid and buttons reflect the new state.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Ventas;

/// <summary>
/// Anticipos del detalle de un pedido: registrarlos, verlos y, si sobran, devolverlos.
///
/// El dinero CAE en la caja el día que se recibe (renglón «Anticipos» del corte) y la venta
/// se emite el día de la entrega, por el total del pedido.
/// </summary>
public sealed class FrmAnticipoPedido : XtraForm
{
    private readonly int _idPedido;
    private readonly int _idCliente;
    private readonly decimal _totalPedido;
    /// <summary>
    /// When true the form is in return-only mode: Refrescar suggests 0 and keeps Recibir disabled,
    /// whatever the remaining balance.
    /// </summary>
    private readonly bool _pedidoVendido;

    public FrmAnticipoPedido(int idPedido, int idCliente, decimal totalPedido, bool pedidoVendido = false)
    {
        _idPedido = idPedido;
        _idCliente = idCliente;
        _totalPedido = totalPedido;
        _pedidoVendido = pedidoVendido;
        // Load is wired inside InitializeComponent, so the data is only read once the controls
        // exist.
        InitializeComponent();
        Text = $"Anticipos del pedido {idPedido}";
    }

    private void BtnRecibir_Click(object sender, EventArgs e) => Recibir();
    private void BtnDevolver_Click(object sender, EventArgs e) => Devolver();
    private void FrmAnticipoPedido_Load(object sender, EventArgs e)
    {
        CargarFormas();
        Refrescar();
    }

    // ---------------------------------------------------------------- datos

    private void CargarFormas()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("CargarFormas");
            var t = new DataTable();
            using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(
                "SELECT IdFormaPago, ISNULL(Nombre,'') AS Nombre FROM dbo.FormasPago WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", cn))
                da.Fill(t);
            // Walks backwards so RemoveAt does not shift rows not yet checked; with rows 0..4,
            // removing row 3 leaves 0..2 where they were.
            for (int i = t.Rows.Count - 1; i >= 0; i--)
            {
                int fp = Convert.ToInt32(t.Rows[i]["IdFormaPago"]);
                // Methods for which any of these three flag helpers returns true are never offered
                // for bringing money in or paying it back here.
                if (Cajas.FormasPagoFlags.EsAplicacionAnticipo(fp)
                    || Cajas.FormasPagoFlags.EsCreditoClientes(fp)
                    || Cajas.FormasPagoFlags.EsPorPuntos(fp))
                    t.Rows.RemoveAt(i);
            }
            // Runs after the flag filter, so it only sees the rows that survived it.
            IxriZo.Cajas.FormasPagoOfrecidas.Acotar(t, "IdFormaPago");
            _lueForma.Properties.DataSource = t;
            _lueForma.Properties.DisplayMember = "Nombre";
            _lueForma.Properties.ValueMember = "IdFormaPago";
            _lueForma.Properties.Columns.Clear();
            _lueForma.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Forma de pago"));
        }
        catch (Exception ex) { Helpers.AppLogger.Warn("[FrmAnticipoPedido] formas: " + ex.Message); }
    }

    private void Refrescar()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Refrescar");
            // Without the schema nothing else is read: Recibir is disabled and the grid, totals
            // and Devolver button are left untouched.
            if (!AnticipoPedidoService.EsquemaDisponible(cn))
            {
                _lblResumen.Text = "Esta base todavía no tiene las columnas del anticipo (migración V510). " +
                                   "Corra Administración → Verificar y reparar tablas.";
                _btnRecibir.Enabled = false;
                return;
            }
            // The returned-amount and reference columns are optional. When absent, constant
            // expressions take their place so the same SELECT still runs. The first check also
            // gates the Devolver button below.
            bool devoluciones = AnticipoPedidoService.TieneDevolucion(cn);
            string expDevuelto = devoluciones ? "ISNULL(a.MontoDevuelto,0)" : "CAST(0 AS DECIMAL(18,2))";
            string expRef = AnticipoPedidoService.TieneReferencia(cn) ? "ISNULL(a.Referencia,'')" : "CAST('' AS NVARCHAR(100))";
            var dt = new DataTable();
            // Disponible is 0 for a cancelled advance, otherwise Monto − Aplicado − Devuelto
            // floored at 0. For example, 500 − 300 − 0 gives 200, and 500 − 500 − 0 gives 0.
            // Estado is 'Devuelto' only for a cancelled row with something returned.
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand($@"
SELECT a.IdAnticipo, ISNULL(a.Folio,'') AS Folio, {expRef} AS Referencia, a.Fecha,
       ISNULL(fp.Nombre,'') AS Forma, a.Monto,
       ISNULL(a.MontoAplicado,0) AS Aplicado,
       {expDevuelto} AS Devuelto,
       CASE WHEN ISNULL(a.Cancelado,0) = 1 THEN 0
            WHEN a.Monto - ISNULL(a.MontoAplicado,0) - {expDevuelto} > 0 THEN a.Monto - ISNULL(a.MontoAplicado,0) - {expDevuelto}
            ELSE 0 END AS Disponible,
       CASE WHEN ISNULL(a.Cancelado,0) = 1 AND {expDevuelto} > 0 THEN N'Devuelto'
            WHEN ISNULL(a.Cancelado,0) = 1 THEN N'Cancelado' ELSE N'Vigente' END AS Estado
FROM dbo.Anticipos a
LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = a.IdFormaPago
WHERE a.IdPedido = @p
ORDER BY a.IdAnticipo", cn))
            {
                // Only the order id is user data and it goes as a parameter; the interpolated
                // parts are the fixed expressions chosen above.
                cmd.Parameters.AddWithValue("@p", _idPedido);
                using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd);
                da.Fill(dt);
            }
            _grid.DataSource = dt;
            // Ef silently skips columns the table lacks, so these calls are safe whichever
            // optional columns exist.
            Ef("Folio", "Folio", 120);
            Ef("Referencia", "Referencia", 130);
            Ef("Fecha", "Fecha", 110);
            Ef("Forma", "Forma de pago", 150);
            Ef("Monto", "Monto", 100, "n2");
            Ef("Aplicado", "Aplicado", 100, "n2");
            Ef("Devuelto", "Devuelto", 100, "n2");
            Ef("Disponible", "Disponible", 100, "n2");
            Ef("Estado", "Estado", 90);
            // Hidden but kept in the row, because Devolver reads the id from the focused row.
            if (_view.Columns["IdAnticipo"] is { } cId) cId.Visible = false;
            GridViewHelper.AplicarTodasMejoras(_view);

            // The totals come from a second read through the service, not from the grid's SQL;
            // disponible sums only entries marked Activo.
            var lista = AnticipoPedidoService.Anticipos(_idPedido, cn);
            decimal anticipado = AnticipoPlan.Anticipado(lista);
            decimal falta = AnticipoPlan.Saldo(_totalPedido, lista);
            decimal disponible = lista.Where(a => a.Activo).Sum(a => a.Disponible);
            // The amount box is pre-filled with what is still missing, e.g. order 1,000 with 400
            // paid gives 600.
            _spnMonto.EditValue = _pedidoVendido ? 0m : falta;
            _lblResumen.Text = _pedidoVendido
                ? $"El pedido ya se cobró. Sobrante de anticipos sin aplicar: {disponible:N2}." +
                  Environment.NewLine +
                  "Para devolverlo, seleccione el anticipo, elija la forma con la que sale el dinero y presione «Devolver lo disponible»."
                : $"Pedido: {_totalPedido:N2}   ·   Anticipado: {anticipado:N2}   ·   Falta: {falta:N2}" +
                  Environment.NewLine +
                  "El dinero entra al cajón hoy y sale en el renglón «Anticipos» del corte. " +
                  "La venta se emite el día de la entrega, por el total.";
            // Devolver needs the returns schema and some available money across all active
            // advances; the focused row may still have 0, which Devolver checks itself.
            _btnRecibir.Enabled = !_pedidoVendido && falta > 0;
            _btnDevolver.Enabled = devoluciones && disponible > 0;
        }
        catch (Exception ex)
        {
            // On error the label shows the message and the buttons keep whatever state they had
            // before.
            ErroresUi.Registrar("FrmAnticipoPedido.Refrescar", ex);
            _lblResumen.Text = "No se pudieron leer los anticipos: " + ex.Message;
        }
    }

    private void Recibir()
    {
        // Steps run in this order: payment method, amount, cash box, fresh limit check,
        // permission, then the service call.
        if (_lueForma.EditValue == null || _lueForma.EditValue == DBNull.Value)
        {
            XtraMessageBox.Show(
                "Elija la forma de pago con la que el cliente entrega el anticipo. " +
                "Sin ella el corte no puede contarlo en su cuenta y el arqueo saldría corto.",
                "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // An empty amount counts as 0 and is left to PuedeAnticipar to reject or accept.
        decimal monto = _spnMonto.EditValue == null || _spnMonto.EditValue == DBNull.Value
            ? 0m : Convert.ToDecimal(_spnMonto.EditValue);
        // El dinero entra al cajón: hay que saber de qué caja hablamos.
        if (Configuracion.ContextoCaja.EfectivoOAvisar(this) is null) return;
        // El tope se RELEE ahora, no se toma del cálculo de la ventana: el pedido pudo haberse
        // cobrado mientras estaba abierta aquí, o llegó un anticipo por otra cuenta.
        var lista = AnticipoPedidoService.Anticipos(_idPedido);
        // A non-null string is the message explaining why this amount cannot be taken; null means
        // it may proceed.
        string problema = AnticipoPlan.PuedeAnticipar(_totalPedido, lista, monto);
        if (problema != null)
        {
            XtraMessageBox.Show(problema, "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!RoleGuard.RequirePermission(this, "FUNC_MOV_CAJA", "Recibir un anticipo"))
            return;
        string err;
        int id = AnticipoPedidoService.Recibir(
            _idPedido, _idCliente, _totalPedido, monto,
            Convert.ToInt32(_lueForma.EditValue), _txtRef.Text, out err);
        // The service signals failure with an id of 0 or less, with err giving the reason when it
        // has one.
        if (id <= 0)
        {
            XtraMessageBox.Show(string.IsNullOrWhiteSpace(err) ? "No se pudo registrar el anticipo." : err,
                "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        XtraMessageBox.Show(
            $"Anticipo de {monto:N2} registrado." + Environment.NewLine +
            "El dinero ya está en la caja y sale en el renglón «Anticipos» del corte.",
            "Anticipo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Only the reference is cleared. Refrescar then resets the amount to the new missing
        // balance and may disable Recibir if nothing is missing.
        _txtRef.Text = string.Empty;
        Refrescar();
    }

    private void Devolver()
    {
        // A focused data row with an id is required; with no row or a group row the user is asked
        // to pick one.
        if (_view.GetFocusedRow() is not DataRowView row || row["IdAnticipo"] == DBNull.Value)
        {
            XtraMessageBox.Show("Seleccione el anticipo que se va a devolver.", "Devolver anticipo",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The amount comes from the row as loaded by the last Refrescar; it is used for the check
        // and the confirmation text.
        decimal disponible = row["Disponible"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Disponible"]);
        if (disponible <= 0)
        {
            XtraMessageBox.Show("Este anticipo ya se aplicó completo a la venta (o ya se devolvió): no queda nada por devolver.",
                "Devolver anticipo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_lueForma.EditValue == null || _lueForma.EditValue == DBNull.Value)
        {
            XtraMessageBox.Show(
                "Elija en «Forma de pago» con qué se le entrega el dinero al cliente (efectivo, transferencia o tarjeta).",
                "Devolver anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // El dinero sale del cajón: hay que saber de qué caja hablamos.
        if (Configuracion.ContextoCaja.EfectivoOAvisar(this) is null) return;

        if (!RoleGuard.RequirePermission(this, "FUNC_PEDIDO_DEVOLVER_ANTICIPO", "Devolver el anticipo de un pedido"))
            return;

        string formaNombre = _lueForma.Text;
        // A null result from the input box means the dialog was cancelled; an empty reason is
        // passed on as is.
        string motivo = XtraInputBox.Show(
            this,
            $"Se devolverán {disponible:N2} del anticipo {row["Folio"]} por «{formaNombre}».\n\nMotivo de la devolución:",
            "Devolver anticipo", "");
        if (motivo == null) return;
        // The service reports success and a message to show either way; the grid is refreshed
        // after every attempt.
        if (AnticipoPedidoService.Devolver(Convert.ToInt32(row["IdAnticipo"]),
                Convert.ToInt32(_lueForma.EditValue), motivo, out string msg))
            XtraMessageBox.Show(msg, "Devolver anticipo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            XtraMessageBox.Show(msg, "Devolver anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Refrescar();
    }

    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Código generado por el Diseñador de Windows Forms

private System.Windows.Forms.FlowLayoutPanel barra;
    private DevExpress.XtraEditors.LabelControl lblForma;
    private DevExpress.XtraEditors.LookUpEdit _lueForma;
    private DevExpress.XtraEditors.LabelControl lblMonto;
    private DevExpress.XtraEditors.SpinEdit _spnMonto;
    private DevExpress.XtraEditors.LabelControl lblRef;
    private DevExpress.XtraEditors.TextEdit _txtRef;
    private DevExpress.XtraEditors.SimpleButton _btnRecibir;
    private DevExpress.XtraEditors.SimpleButton _btnDevolver;
    private DevExpress.XtraEditors.LabelControl _lblResumen;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _view;

    /// <summary>
    /// The Fill grid is added before the bottom summary and top bar, so those two claim their edges
    /// first and the grid takes the rest.
    /// </summary>
    private void InitializeComponent()
    {
        this.barra = new System.Windows.Forms.FlowLayoutPanel();
        this.lblForma = new DevExpress.XtraEditors.LabelControl();
        this._lueForma = new DevExpress.XtraEditors.LookUpEdit();
        this.lblMonto = new DevExpress.XtraEditors.LabelControl();
        this._spnMonto = new DevExpress.XtraEditors.SpinEdit();
        this.lblRef = new DevExpress.XtraEditors.LabelControl();
        this._txtRef = new DevExpress.XtraEditors.TextEdit();
        this._btnRecibir = new DevExpress.XtraEditors.SimpleButton();
        this._btnDevolver = new DevExpress.XtraEditors.SimpleButton();
        this._lblResumen = new DevExpress.XtraEditors.LabelControl();
        this._grid = new DevExpress.XtraGrid.GridControl();
        this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.barra.AutoSize = true;
        this.barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.barra.WrapContents = true;
        this.barra.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        this.barra.Dock = System.Windows.Forms.DockStyle.Top;
        this.barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        this.barra.Controls.AddRange(new System.Windows.Forms.Control[] {
        this.lblForma, this._lueForma, this.lblMonto, this._spnMonto, this.lblRef, this._txtRef, this._btnRecibir, this._btnDevolver});
        this.lblForma.Text = "Forma de pago:";
        this.lblForma.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblForma.Margin = new System.Windows.Forms.Padding(2, 9, 2, 4);
        this.lblForma.Size = new System.Drawing.Size(100, 20);
        this._lueForma.Margin = new System.Windows.Forms.Padding(2, 7, 10, 4);
        this._lueForma.Size = new System.Drawing.Size(190, 22);
        this._lueForma.Properties.NullText = "(elija)";
        this.lblMonto.Text = "Monto:";
        this.lblMonto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblMonto.Margin = new System.Windows.Forms.Padding(2, 9, 2, 4);
        this.lblMonto.Size = new System.Drawing.Size(50, 20);
        this._spnMonto.Margin = new System.Windows.Forms.Padding(2, 7, 10, 4);
        this._spnMonto.Size = new System.Drawing.Size(120, 22);
        this._spnMonto.Properties.IsFloatValue = true;
        this._spnMonto.Properties.MinValue = 0m;
        this._spnMonto.Properties.MaxValue = 9999999m;
        this._spnMonto.Properties.EditMask = "n2";
        this.lblRef.Text = "Referencia:";
        this.lblRef.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblRef.Margin = new System.Windows.Forms.Padding(2, 9, 2, 4);
        this.lblRef.Size = new System.Drawing.Size(70, 20);
        this._txtRef.Margin = new System.Windows.Forms.Padding(2, 7, 10, 4);
        this._txtRef.Size = new System.Drawing.Size(140, 22);
        this._txtRef.Properties.NullValuePrompt = "voucher o referencia (opcional)";
        this._txtRef.Properties.MaxLength = 100;
        this._btnRecibir.Text = "Recibir anticipo";
        this._btnRecibir.Width = 150;
        this._btnRecibir.Height = 28;
        this._btnRecibir.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this._btnRecibir.Click += new System.EventHandler(this.BtnRecibir_Click);
        this._btnDevolver.Text = "Devolver lo disponible...";
        this._btnDevolver.Width = 170;
        this._btnDevolver.Height = 28;
        this._btnDevolver.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this._btnDevolver.Enabled = false;
        this._btnDevolver.Click += new System.EventHandler(this.BtnDevolver_Click);
        this._lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
        this._lblResumen.Height = 52;
        this._lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this._lblResumen.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
        this._lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this._grid.MainView = this._view;
        this._view.GridControl = this._grid;
        this._view.OptionsBehavior.Editable = false;
        this._view.OptionsView.ShowGroupPanel = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ClientSize = new System.Drawing.Size(720, 460);
        this.MinimumSize = new System.Drawing.Size(620, 380);
        this.Controls.Add(this._grid);
        this.Controls.Add(this._lblResumen);
        this.Controls.Add(this.barra);
        this.Load += new System.EventHandler(this.FrmAnticipoPedido_Load);
    }
    /// <summary>
    /// Sets caption and width; a non-empty format also makes the column numeric and right-aligned,
    /// as used for the "n2" amounts.
    /// </summary>
    private void Ef(string campo, string titulo, int ancho, string fmt = "")
    {
        var c = _view.Columns[campo];
        if (c == null)
            return;
        c.Caption = titulo;
        c.Width = ancho;
        if (fmt.Length > 0)
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = fmt;
            c.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }
    }
        #endregion
}
