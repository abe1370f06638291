/*
 * A dialog that records one bank-statement line for the account given at construction, sending
 * date, description, reference, charge and credit to ConciliacionBancariaService.Capturar. On
 * Load, two checks can end it before the date defaults to today. Saving first asks
 * ConciliacionUi.Permiso; on success the returned id goes to IdMovimiento and the dialog closes
 * with DialogResult.OK. On any exception the dialog stays open for another try.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Bancos;

/// Captura manual de un renglón del estado de cuenta para la conciliación
/// bancaria. Es para los movimientos que no registra ningún documento: un
/// traspaso entre cuentas, el interés mensual, una comisión, un depósito.
/// Cargo = sale de la cuenta; abono = entra.
public class FrmCapturaMovimientoBancario : XtraForm
{
    /// <summary>
    /// Passed unchanged to Capturar; the parameterless constructor sets it to 0.
    /// </summary>
    private readonly int _idCuenta;

    /// Id del renglón capturado; null si se cerró sin guardar.
    public int? IdMovimiento { get; private set; }

    // Designer
    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.TableLayoutPanel _tabla;
    private DevExpress.XtraEditors.LabelControl _lblEncabezado;
    private DevExpress.XtraEditors.LabelControl _lblFecha;
    private DevExpress.XtraEditors.DateEdit _dtFecha;
    private DevExpress.XtraEditors.LabelControl _lblDescripcion;
    private DevExpress.XtraEditors.TextEdit _txtDescripcion;
    private DevExpress.XtraEditors.LabelControl _lblReferencia;
    private DevExpress.XtraEditors.TextEdit _txtReferencia;
    private DevExpress.XtraEditors.LabelControl _lblCargo;
    private DevExpress.XtraEditors.CalcEdit _calcCargo;
    private DevExpress.XtraEditors.LabelControl _lblAbono;
    private DevExpress.XtraEditors.CalcEdit _calcAbono;
    private DevExpress.XtraEditors.LabelControl _lblAvisos;
    private System.Windows.Forms.FlowLayoutPanel _pie;
    private DevExpress.XtraEditors.SimpleButton _btnCerrar;
    private DevExpress.XtraEditors.SimpleButton _btnGuardar;
    public FrmCapturaMovimientoBancario() : this(0) { }

    // Inicializa el formulario y fija el parámetro que recibe.
    public FrmCapturaMovimientoBancario(int idCuentaBancaria)
    {
        _idCuenta = idCuentaBancaria;
        InitializeComponent();
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        _lblEncabezado.Text =
            "Un renglón del estado de cuenta, tal como lo trae el banco: el " +
            "cargo es dinero que SALIÓ de la cuenta y el abono, dinero que " +
            "ENTRÓ. Se captura uno de los dos.";
    }

    /// <summary>Handler del evento Load del formulario.</summary>
    private void FrmCapturaMovimientoBancario_Load(object? sender, EventArgs e)
    {
        // A true result from either check ends Load before the default date is set.
        if (BancosAcceso.CerrarSiNoProcede(this)) return;
        if (ConciliacionUi.CerrarSinEsquema(this)) return;
        // Date drops the time of day, so the editor starts on today at midnight.
        _dtFecha.DateTime = HorarioSistema.Ahora().Date;
    }

    /// <summary>Convierte el valor de un editor a decimal; vacío cuenta como cero.</summary>
    private static decimal Valor(object? v)
    {
        // Both null and DBNull become 0m, so an editor left empty is sent as zero; with cargo
        // empty and abono 1500, Capturar receives 0 and 1500.
        return v is null || ReferenceEquals(v, DBNull.Value)
            ? 0m
            : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }

    /// <summary>Handler del evento Click de Guardar.</summary>
    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        if (!ConciliacionUi.Permiso(this, "Capturar un renglón del estado de cuenta")) return;
        try
        {
            // An empty date editor falls back to today. Nothing here checks that only one of the
            // two amounts is filled; both go to Capturar as read.
            IdMovimiento = ConciliacionBancariaService.Capturar(
                _idCuenta,
                (_dtFecha.EditValue is DateTime f ? f : HorarioSistema.Ahora()).Date,
                _txtDescripcion.Text,
                _txtReferencia.Text,
                Valor(_calcCargo.EditValue),
                Valor(_calcAbono.EditValue));
        }
        catch (InvalidOperationException ex)
        {
            // Mensaje pensado para la persona: qué corregir.
            XtraMessageBox.Show(this, ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        catch (Exception ex)
        {
            // Unlike the InvalidOperationException case, which shows only the message, this one is
            // logged and shown as an error.
            IxriZo.Helpers.AppLogger.Error("[FrmCapturaMovimientoBancario] " + ex.Message, ex);
            XtraMessageBox.Show(this,
                "No se pudo guardar; no quedó nada registrado.\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Reached only when Capturar returned, so callers can read IdMovimiento once they get OK.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// The footer flows right to left, so Guardar sits left of Cerrar. Enter triggers Guardar and
    /// Esc triggers Cerrar, whose Cancel result leaves IdMovimiento null.
    /// </summary>
    private void InitializeComponent()
    {
        _tabla = new TableLayoutPanel();
        _lblEncabezado = new LabelControl();
        _lblFecha = new LabelControl();
        _dtFecha = new DateEdit();
        _lblDescripcion = new LabelControl();
        _txtDescripcion = new TextEdit();
        _lblReferencia = new LabelControl();
        _txtReferencia = new TextEdit();
        _lblCargo = new LabelControl();
        _calcCargo = new CalcEdit();
        _lblAbono = new LabelControl();
        _calcAbono = new CalcEdit();
        _lblAvisos = new LabelControl();
        _pie = new FlowLayoutPanel();
        _btnCerrar = new SimpleButton();
        _btnGuardar = new SimpleButton();
        _tabla.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_txtDescripcion.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_txtReferencia.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_calcCargo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_calcAbono.Properties).BeginInit();
        _pie.SuspendLayout();
        SuspendLayout();
        // 
        // _tabla
        //
        _tabla.AutoScroll = true;
        _tabla.ColumnCount = 2;
        _tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        _tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        _tabla.Controls.Add(_lblEncabezado, 0, 0);
        _tabla.Controls.Add(_lblFecha, 0, 1);
        _tabla.Controls.Add(_dtFecha, 1, 1);
        _tabla.Controls.Add(_lblDescripcion, 0, 2);
        _tabla.Controls.Add(_txtDescripcion, 1, 2);
        _tabla.Controls.Add(_lblReferencia, 0, 3);
        _tabla.Controls.Add(_txtReferencia, 1, 3);
        _tabla.Controls.Add(_lblCargo, 0, 4);
        _tabla.Controls.Add(_calcCargo, 1, 4);
        _tabla.Controls.Add(_lblAbono, 0, 5);
        _tabla.Controls.Add(_calcAbono, 1, 5);
        _tabla.Controls.Add(_lblAvisos, 0, 6);
        _tabla.Dock = System.Windows.Forms.DockStyle.Fill;
        _tabla.Location = new System.Drawing.Point(0, 0);
        _tabla.Name = "_tabla";
        _tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
        _tabla.RowCount = 7;
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        _tabla.Size = new System.Drawing.Size(500, 285);
        _tabla.TabIndex = 0;
        // 
        // _lblEncabezado
        //
        _lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _tabla.SetColumnSpan(_lblEncabezado, 2);
        _lblEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblEncabezado.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
        _lblEncabezado.Name = "_lblEncabezado";
        // 
        // _lblFecha
        //
        _lblFecha.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
        _lblFecha.Name = "_lblFecha";
        _lblFecha.Text = "Fecha:";
        // 
        // _dtFecha
        //
        _dtFecha.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
        _dtFecha.Name = "_dtFecha";
        _dtFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _dtFecha.EditValue = null;
        _dtFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _dtFecha.Size = new System.Drawing.Size(140, 20);
        _dtFecha.TabIndex = 0;
        // 
        // _lblDescripcion
        //
        _lblDescripcion.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
        _lblDescripcion.Name = "_lblDescripcion";
        _lblDescripcion.Text = "Descripción:";
        // 
        // _txtDescripcion
        //
        _txtDescripcion.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
        _txtDescripcion.Name = "_txtDescripcion";
        _txtDescripcion.Dock = System.Windows.Forms.DockStyle.Fill;
        _txtDescripcion.Properties.MaxLength = 250;
        _txtDescripcion.Size = new System.Drawing.Size(320, 20);
        _txtDescripcion.TabIndex = 1;
        // 
        // _lblReferencia
        //
        _lblReferencia.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
        _lblReferencia.Name = "_lblReferencia";
        _lblReferencia.Text = "Referencia:";
        // 
        // _txtReferencia
        //
        _txtReferencia.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
        _txtReferencia.Name = "_txtReferencia";
        _txtReferencia.Dock = System.Windows.Forms.DockStyle.Fill;
        _txtReferencia.Properties.MaxLength = 100;
        _txtReferencia.Size = new System.Drawing.Size(320, 20);
        _txtReferencia.TabIndex = 2;
        // 
        // _lblCargo
        //
        _lblCargo.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
        _lblCargo.Name = "_lblCargo";
        _lblCargo.Text = "Cargo (salió):";
        // 
        // _calcCargo
        //
        _calcCargo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
        _calcCargo.Name = "_calcCargo";
        _calcCargo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _calcCargo.Properties.DisplayFormat.FormatString = "N2";
        _calcCargo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _calcCargo.Properties.EditFormat.FormatString = "N2";
        _calcCargo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _calcCargo.Size = new System.Drawing.Size(160, 20);
        _calcCargo.TabIndex = 3;
        // 
        // _lblAbono
        //
        _lblAbono.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
        _lblAbono.Name = "_lblAbono";
        _lblAbono.Text = "Abono (entró):";
        // 
        // _calcAbono
        //
        _calcAbono.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
        _calcAbono.Name = "_calcAbono";
        _calcAbono.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _calcAbono.Properties.DisplayFormat.FormatString = "N2";
        _calcAbono.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _calcAbono.Properties.EditFormat.FormatString = "N2";
        _calcAbono.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _calcAbono.Size = new System.Drawing.Size(160, 20);
        _calcAbono.TabIndex = 4;
        // 
        // _lblAvisos
        //
        _lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _tabla.SetColumnSpan(_lblAvisos, 2);
        _lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblAvisos.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
        _lblAvisos.Name = "_lblAvisos";
        // 
        // _pie
        //
        _pie.AutoSize = true;
        _pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pie.Controls.Add(_btnCerrar);
        _pie.Controls.Add(_btnGuardar);
        _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        _pie.Location = new System.Drawing.Point(0, 285);
        _pie.Name = "_pie";
        _pie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
        _pie.Size = new System.Drawing.Size(500, 45);
        _pie.TabIndex = 1;
        // 
        // _btnCerrar
        //
        _btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        _btnCerrar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new System.Drawing.Size(100, 28);
        _btnCerrar.TabIndex = 1;
        _btnCerrar.Text = "Cerrar";
        // 
        // _btnGuardar
        //
        _btnGuardar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(150, 28);
        _btnGuardar.TabIndex = 0;
        _btnGuardar.Text = "Guardar renglón";
        _btnGuardar.Click += BtnGuardar_Click;
        // 
        // FrmCapturaMovimientoBancario
        //
        AcceptButton = _btnGuardar;
        CancelButton = _btnCerrar;
        ClientSize = new System.Drawing.Size(500, 330);
        Controls.Add(_tabla);
        Controls.Add(_pie);
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(440, 300);
        Name = "FrmCapturaMovimientoBancario";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Capturar renglón del banco";
        Load += FrmCapturaMovimientoBancario_Load;
        _tabla.ResumeLayout(false);
        _tabla.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_txtDescripcion.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_txtReferencia.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_calcCargo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_calcAbono.Properties).EndInit();
        _pie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
