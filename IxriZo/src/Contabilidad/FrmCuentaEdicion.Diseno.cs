/*
 * Builds the account editor's layout in code: a two-column table of labels and editors, a strip of
 * check boxes, a hint label across the last row, and a bottom button strip. Editing the code or
 * toggling the title box refreshes the hint, and Guardar runs the save handler.
 */
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

sealed partial class FrmCuentaEdicion
{
	private IContainer components = null!;
	private TableLayoutPanel _tlp = null!;
	private LabelControl _lblCodigo = null!, _lblNombre = null!, _lblNaturaleza = null!, _lblAgrupador = null!, _lblRol = null!, _pista = null!;
	private TextEdit _codigo = null!, _nombre = null!, _agrupador = null!, _rol = null!;
	private ComboBoxEdit _naturaleza = null!;
	private FlowLayoutPanel _flpCasillas = null!, _flpBotones = null!;
	private CheckEdit _activa = null!, _titulo = null!;
	private SimpleButton _btnGuardar = null!, _btnCancelar = null!;

	protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

	/// <summary>
	/// Layout is suspended and editor initialization begun before any property is set, then ended
	/// and resumed in reverse at the end.
	/// </summary>
	private void InitializeComponent()
	{
		_tlp = new(); _lblCodigo = new(); _codigo = new(); _lblNombre = new(); _nombre = new();
		_lblNaturaleza = new(); _naturaleza = new(); _lblAgrupador = new(); _agrupador = new();
		_lblRol = new(); _rol = new(); _flpCasillas = new(); _activa = new(); _titulo = new();
		_pista = new(); _flpBotones = new(); _btnCancelar = new(); _btnGuardar = new();

		_tlp.SuspendLayout();
		((ISupportInitialize)_codigo.Properties).BeginInit();
		((ISupportInitialize)_nombre.Properties).BeginInit();
		((ISupportInitialize)_naturaleza.Properties).BeginInit();
		((ISupportInitialize)_agrupador.Properties).BeginInit();
		((ISupportInitialize)_rol.Properties).BeginInit();
		_flpCasillas.SuspendLayout();
		((ISupportInitialize)_activa.Properties).BeginInit();
		((ISupportInitialize)_titulo.Properties).BeginInit();
		_flpBotones.SuspendLayout();
		SuspendLayout();

		_tlp.ColumnCount = 2;
		_tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		_tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		_tlp.Dock = DockStyle.Fill;
		_tlp.Name = "_tlp";
		_tlp.Padding = new Padding(12, 12, 12, 0);
		_tlp.RowCount = 7;
		_tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		_tlp.Controls.Add(_lblCodigo, 0, 0);
		_tlp.Controls.Add(_codigo, 1, 0);
		_tlp.Controls.Add(_lblNombre, 0, 1);
		_tlp.Controls.Add(_nombre, 1, 1);
		_tlp.Controls.Add(_lblNaturaleza, 0, 2);
		_tlp.Controls.Add(_naturaleza, 1, 2);
		_tlp.Controls.Add(_lblAgrupador, 0, 3);
		_tlp.Controls.Add(_agrupador, 1, 3);
		_tlp.Controls.Add(_lblRol, 0, 4);
		_tlp.Controls.Add(_rol, 1, 4);
		_tlp.Controls.Add(_flpCasillas, 1, 5);
		_tlp.Controls.Add(_pista, 0, 6);
		_tlp.SetColumnSpan(_pista, 2);
		_tlp.TabIndex = 0;

		_lblCodigo.Anchor = AnchorStyles.Left;
		_lblCodigo.Margin = new Padding(0, 3, 8, 3);
		_lblCodigo.Name = "_lblCodigo";
		_lblCodigo.TabIndex = 0;
		_lblCodigo.Text = "Código:";

		_codigo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		_codigo.Margin = new Padding(0, 3, 0, 3);
		_codigo.Name = "_codigo";
		_codigo.Size = new System.Drawing.Size(370, 20);
		_codigo.TabIndex = 1;
		_codigo.ToolTip = "Con guiones marca el nivel: 101, 101-01, 101-01-000. De ahí sale la jerarquía.";
		_codigo.EditValueChanged += Codigo_EditValueChanged;

		_lblNombre.Anchor = AnchorStyles.Left;
		_lblNombre.Margin = new Padding(0, 3, 8, 3);
		_lblNombre.Name = "_lblNombre";
		_lblNombre.TabIndex = 2;
		_lblNombre.Text = "Nombre:";

		_nombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		_nombre.Margin = new Padding(0, 3, 0, 3);
		_nombre.Name = "_nombre";
		_nombre.Size = new System.Drawing.Size(370, 20);
		_nombre.TabIndex = 3;

		_lblNaturaleza.Anchor = AnchorStyles.Left;
		_lblNaturaleza.Margin = new Padding(0, 3, 8, 3);
		_lblNaturaleza.Name = "_lblNaturaleza";
		_lblNaturaleza.TabIndex = 4;
		_lblNaturaleza.Text = "Naturaleza:";

		_naturaleza.Anchor = AnchorStyles.Left;
		_naturaleza.Margin = new Padding(0, 3, 0, 3);
		_naturaleza.Name = "_naturaleza";
		_naturaleza.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
		_naturaleza.Properties.Items.AddRange(new object[] { "Deudora  (activo, costo, gasto)", "Acreedora  (pasivo, capital, ingreso)" });
		_naturaleza.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
		_naturaleza.Size = new System.Drawing.Size(260, 20);
		_naturaleza.TabIndex = 5;
		_naturaleza.ToolTip = "De qué lado suma el saldo. Se captura porque el número de cuenta no lo dice: que 1xx sea activo es convención de cada despacho, no una regla.";

		_lblAgrupador.Anchor = AnchorStyles.Left;
		_lblAgrupador.Margin = new Padding(0, 3, 8, 3);
		_lblAgrupador.Name = "_lblAgrupador";
		_lblAgrupador.TabIndex = 6;
		_lblAgrupador.Text = "Cód. agrupador SAT:";

		_agrupador.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		_agrupador.Margin = new Padding(0, 3, 0, 3);
		_agrupador.Name = "_agrupador";
		_agrupador.Size = new System.Drawing.Size(370, 20);
		_agrupador.TabIndex = 7;
		_agrupador.ToolTip = "El del Anexo 24 (101.01, 401.01…). Sin él la cuenta no entra a los estados financieros ni a la contabilidad electrónica.";

		_lblRol.Anchor = AnchorStyles.Left;
		_lblRol.Margin = new Padding(0, 3, 8, 3);
		_lblRol.Name = "_lblRol";
		_lblRol.TabIndex = 8;
		_lblRol.Text = "Rol del sistema:";

		_rol.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		_rol.Margin = new Padding(0, 3, 0, 3);
		_rol.Name = "_rol";
		_rol.Size = new System.Drawing.Size(370, 20);
		_rol.TabIndex = 9;
		_rol.ToolTip = "Opcional: liga la cuenta a un concepto que IxriZo contabiliza solo (VENTAS, CAJA, IVA_TRASLADADO_16…).";

		_flpCasillas.AutoSize = true;
		_flpCasillas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		_flpCasillas.Controls.Add(_activa);
		_flpCasillas.Controls.Add(_titulo);
		_flpCasillas.Dock = DockStyle.Fill;
		_flpCasillas.Margin = new Padding(0, 3, 0, 3);
		_flpCasillas.Name = "_flpCasillas";
		_flpCasillas.TabIndex = 10;

		_activa.Margin = new Padding(0, 0, 16, 0);
		_activa.Name = "_activa";
		_activa.Properties.AutoWidth = true;
		_activa.Properties.Caption = "Activa";
		_activa.Size = new System.Drawing.Size(60, 20);
		_activa.TabIndex = 0;

		_titulo.Margin = new Padding(0);
		_titulo.Name = "_titulo";
		_titulo.Properties.AutoWidth = true;
		_titulo.Properties.Caption = "De título (no recibe movimientos)";
		_titulo.Size = new System.Drawing.Size(220, 20);
		_titulo.TabIndex = 1;
		_titulo.ToolTip = "Encabeza un grupo y NO recibe movimientos, tenga o no subcuentas. Se captura porque el código no lo dice: «100 Activo» y «101 Caja» son hermanas por el guion, así que sin la casilla 100 quedaría como cuenta de detalle y se le podría cargar.";
		_titulo.CheckedChanged += Titulo_CheckedChanged;

		_pista.Appearance.Options.UseTextOptions = true;
		_pista.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
		_pista.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
		_pista.AutoSizeMode = LabelAutoSizeMode.None;
		_pista.Dock = DockStyle.Fill;
		_pista.Margin = new Padding(0, 6, 0, 0);
		_pista.Name = "_pista";
		_pista.TabIndex = 11;
		_pista.Text = PistaSinCodigo;

		_flpBotones.AutoSize = true;
		_flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		_flpBotones.Controls.Add(_btnCancelar);
		_flpBotones.Controls.Add(_btnGuardar);
		_flpBotones.Dock = DockStyle.Bottom;
		_flpBotones.FlowDirection = FlowDirection.RightToLeft;
		_flpBotones.Name = "_flpBotones";
		_flpBotones.Padding = new Padding(12, 6, 12, 10);
		_flpBotones.TabIndex = 1;

		_btnCancelar.DialogResult = DialogResult.Cancel;
		_btnCancelar.Margin = new Padding(6, 0, 0, 0);
		_btnCancelar.Name = "_btnCancelar";
		_btnCancelar.Size = new System.Drawing.Size(90, 26);
		_btnCancelar.TabIndex = 1;
		_btnCancelar.Text = "Cancelar";

		_btnGuardar.Margin = new Padding(6, 0, 0, 0);
		_btnGuardar.Name = "_btnGuardar";
		_btnGuardar.Size = new System.Drawing.Size(90, 26);
		_btnGuardar.TabIndex = 0;
		_btnGuardar.Text = "Guardar";
		_btnGuardar.Click += BtnGuardar_Click;

		AcceptButton = _btnGuardar;
		CancelButton = _btnCancelar;
		ClientSize = new System.Drawing.Size(520, 290);
		Controls.Add(_tlp);
		Controls.Add(_flpBotones);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "FrmCuentaEdicion";
		StartPosition = FormStartPosition.CenterParent;
		Text = "Cuenta";
		_tlp.ResumeLayout(false);
		_tlp.PerformLayout();
		((ISupportInitialize)_codigo.Properties).EndInit();
		((ISupportInitialize)_nombre.Properties).EndInit();
		((ISupportInitialize)_naturaleza.Properties).EndInit();
		((ISupportInitialize)_agrupador.Properties).EndInit();
		((ISupportInitialize)_rol.Properties).EndInit();
		_flpCasillas.ResumeLayout(false);
		_flpCasillas.PerformLayout();
		((ISupportInitialize)_activa.Properties).EndInit();
		((ISupportInitialize)_titulo.Properties).EndInit();
		_flpBotones.ResumeLayout(false);
		_flpBotones.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}
}
