/*
 * Shows a modal grid where a cashier enters cycle counts for one warehouse and saves them without
 * applying them. On Load, Cargar asks ConteoCiclicoPosService to open or create the batch. It
 * closes the form when that fails or there is nothing to count; otherwise it fills _dt, binds it
 * to the grid and then adjusts the generated columns. Contado is the only editable column, and a
 * blank cell means not counted while zero is a real count. Saving sends every line's value, nulls
 * included, keyed by detail id, and sets DialogResult only on success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using IxriZo.Ventas;

namespace IxriZo.Inventario;

/// <summary>
/// Pantalla de conteo cíclico "rápido" para el cajero.
///
/// Es una tabla y dos botones: guardar y cerrar. Al abrir se toma el lote de conteo del
/// almacén y se capturan las cantidades en una sola pasada. Aquí se carga y no se aplica;
/// la aplicación se hace desde Administración.
/// </summary>
public sealed class FrmConteoCiclicoRapido : XtraForm
{
	/// <summary>
	/// These names are shared by the DataTable and the grid column lookups, so renaming one renames
	/// both; ColClave also serves as its column's caption.
	/// </summary>
	private const string ColIdDetalle = "IdDetalle";
	private const string ColClave = "Clave";
	private const string ColNombre = "Nombre";
	private const string ColExistencia = "Existencia";
	private const string ColCosto = "Costo";
	private const string ColCantidad = "Cantidad";

	private readonly int _idAlmacen;
	/// <summary>
	/// Set in Cargar once the batch is open, and used by btnGuardar_Click as the batch to save
	/// into.
	/// </summary>
	private int _idConteo;

	private System.ComponentModel.IContainer? components;
	private DevExpress.XtraGrid.GridControl gridConteo = null!;
	private DevExpress.XtraGrid.Views.Grid.GridView gridView1 = null!;
	private LabelControl lblExplica = null!;
	private LabelControl lblTitulo = null!;
	private LabelControl lblResumen = null!;
	private FlowLayoutPanel pnlBotones = null!;
	private SimpleButton btnCancelar = null!;
	private SimpleButton btnGuardar = null!;

	/// <summary>
	/// Backing rows for the grid, one per batch line; btnGuardar_Click reads them back on save.
	/// </summary>
	private readonly DataTable _dt = new DataTable();
	private readonly RepositoryItemSpinEdit _repCantidad = new RepositoryItemSpinEdit();

	public FrmConteoCiclicoRapido(int idAlmacen)
	{
		InitializeComponent();
		ConfigurarUi();
		// Assigning the warehouse after InitializeComponent is enough because it is only read in
		// Cargar, which runs on Load.
		_idAlmacen = idAlmacen;
	}

	private void ConfigurarUi()
	{
		// Replaces the shorter text set in InitializeComponent.
		lblExplica.Text =
			"Teclee lo que cuente. Deje en blanco lo que no revise hoy — un cero " +
			"borraría toda la existencia de ese artículo al aplicarse. Esto SOLO guarda el " +
			"conteo; alguien con acceso a Inventario lo revisa y lo aplica desde Administración.";

		_repCantidad.IsFloatValue = true;
		_repCantidad.EditFormat.FormatString = "n4";
		// The editor blocks negative counts, and the upper bound caps what can be typed.
		_repCantidad.MinValue = 0m;
		_repCantidad.MaxValue = 999999m;
		_repCantidad.NullValuePrompt = "(sin contar)";
		// Registering the editor with the grid lets ConfigurarColumnas attach it to the Contado
		// column.
		gridConteo.RepositoryItems.Add(_repCantidad);
	}

	private void FrmConteoCiclicoRapido_Load(object? sender, EventArgs e) => Cargar();

	private void Cargar()
	{
		var apertura = ConteoCiclicoPosService.AbrirOCrear(_idAlmacen);
		if (apertura.Fallo)
		{
			XtraMessageBox.Show(this, apertura.MensajeFallo ?? "No se pudo abrir el conteo cíclico.",
				Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			DialogResult = DialogResult.Cancel;
			Close();
			return;
		}

		// An open that succeeds but returns no id means nothing is due today, so the form closes
		// as cancelled instead of showing an empty grid.
		if (apertura.IdConteo <= 0)
		{
			XtraMessageBox.Show(this, "Hoy no hay artículos atrasados que contar.",
				Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			DialogResult = DialogResult.Cancel;
			Close();
			return;
		}

		_idConteo = apertura.IdConteo;
		bool muestraExistencia = ConteoCiclicoPosConfig.MuestraExistencia;
		// El costo se muestra solo si la configuración lo pide y además el usuario
		// tiene permitido ver costos.
		bool muestraCosto = ConteoCiclicoPosConfig.MuestraCostoConfigurado
			&& CostosVisibles.Permitido();

		ArmarTabla(apertura.Renglones, muestraExistencia, muestraCosto);
		ConfigurarColumnas(muestraExistencia, muestraCosto);

		lblResumen.Text =
			$"Folio {apertura.Folio} · {apertura.Renglones.Count} artículo(s) por revisar.";
	}

	/// <summary>
	/// Builds the table from the batch lines. Existence is always loaded and cost only when it may be
	/// shown; visibility is decided later in ConfigurarColumnas.
	/// </summary>
	private void ArmarTabla(IReadOnlyList<ConteoCiclicoPosService.RenglonRapido> renglones,
		bool muestraExistencia, bool muestraCosto)
	{
		_dt.Columns.Add(ColIdDetalle, typeof(int));
		_dt.Columns.Add(ColClave, typeof(string));
		_dt.Columns.Add(ColNombre, typeof(string));
		_dt.Columns.Add(ColExistencia, typeof(decimal));
		_dt.Columns.Add(ColCosto, typeof(decimal));
		// Nullable so that a line left blank stays distinct from a line counted as zero.
		_dt.Columns.Add(ColCantidad, typeof(decimal)).AllowDBNull = true;

		_dt.BeginLoadData();
		foreach (var r in renglones)
		{
			var row = _dt.NewRow();
			row[ColIdDetalle] = r.IdDetalle;
			row[ColClave] = r.Clave;
			row[ColNombre] = r.Nombre;
			row[ColExistencia] = r.ExistenciaSistema;
			// When cost may not be shown, the cell is left null even if the line has a cost, so
			// the value never reaches the grid.
			row[ColCosto] = muestraCosto ? r.CostoPromedio ?? (object)DBNull.Value : DBNull.Value;
			// Prefills any count the service returns for the line and leaves the cell blank
			// otherwise.
			row[ColCantidad] = r.CantidadContada ?? (object)DBNull.Value;
			_dt.Rows.Add(row);
		}
		_dt.EndLoadData();
		// Marks the loaded rows as unchanged.
		_dt.AcceptChanges();

		gridConteo.DataSource = _dt;
		// Creates the grid columns from _dt, which ConfigurarColumnas then finds by name; it must
		// run first or those lookups return null and the settings are skipped.
		gridView1.PopulateColumns();
	}

	private void ConfigurarColumnas(bool muestraExistencia, bool muestraCosto)
	{
		// The id column stays in the table for saving but is hidden from the user.
		var colIdDetalle = gridView1.Columns[ColIdDetalle];
		if (colIdDetalle != null) colIdDetalle.Visible = false;

		var colClave = gridView1.Columns[ColClave];
		if (colClave != null)
		{
			colClave.Caption = ColClave;
			colClave.Width = 90;
			colClave.OptionsColumn.AllowEdit = false;
		}

		var colNombre = gridView1.Columns[ColNombre];
		if (colNombre != null)
		{
			colNombre.Caption = "Artículo";
			colNombre.Width = 220;
			colNombre.OptionsColumn.AllowEdit = false;
			colNombre.Fixed = DevExpress.XtraGrid.Columns.FixedStyle.Left;
		}

		var colExist = gridView1.Columns[ColExistencia];
		if (colExist != null)
		{
			colExist.Caption = "Existencia";
			colExist.Width = 90;
			colExist.OptionsColumn.AllowEdit = false;
			colExist.Visible = muestraExistencia;
			colExist.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
			colExist.DisplayFormat.FormatString = "n4";
		}

		var colCosto = gridView1.Columns[ColCosto];
		if (colCosto != null)
		{
			colCosto.Caption = "Costo";
			colCosto.Width = 90;
			colCosto.OptionsColumn.AllowEdit = false;
			colCosto.Visible = muestraCosto;
			colCosto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
			colCosto.DisplayFormat.FormatString = "c2";
		}

		var colCantidad = gridView1.Columns[ColCantidad];
		if (colCantidad != null)
		{
			colCantidad.Caption = "Contado";
			colCantidad.Width = 120;
			colCantidad.ColumnEdit = _repCantidad;
			colCantidad.OptionsColumn.AllowEdit = true;
		}
	}

	private void btnGuardar_Click(object? sender, EventArgs e)
	{
		// Commits any edit still open in the grid to its DataRow; without these calls, the last
		// value typed before clicking Guardar could be missed.
		gridView1.CloseEditor();
		gridView1.UpdateCurrentRow();

		var contadas = new Dictionary<int, decimal?>();
		foreach (DataRow row in _dt.Rows)
		{
			int idDetalle = Convert.ToInt32(row[ColIdDetalle]);
			object? valor = row[ColCantidad];
			// Example: a blank cell gives null and a typed 0 gives 0m, so the service can tell an
			// unchecked item from one counted at zero.
			contadas[idDetalle] = valor == DBNull.Value ? null : Convert.ToDecimal(valor);
		}

		try
		{
			ConteoCiclicoPosService.GuardarCantidades(_idConteo, contadas);
		}
		catch (Exception ex)
		{
			XtraMessageBox.Show(this, $"No se pudo guardar el conteo:\n{ex.Message}",
				Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			// The form stays open with the entered values so the user can retry.
			return;
		}

		// Setting DialogResult on a modal form closes it and reports OK to the caller.
		DialogResult = DialogResult.OK;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The grid is added to Controls first and the button panel last, so the panel and labels dock
	/// to the edges before the grid fills what remains. The right-to-left panel puts Cerrar at the
	/// far right, and CancelButton lets Esc close the form as cancelled.
	/// </summary>
	private void InitializeComponent()
	{
		gridConteo = new DevExpress.XtraGrid.GridControl();
		gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
		lblExplica = new LabelControl();
		lblTitulo = new LabelControl();
		lblResumen = new LabelControl();
		pnlBotones = new FlowLayoutPanel();
		btnCancelar = new SimpleButton();
		btnGuardar = new SimpleButton();
		((System.ComponentModel.ISupportInitialize)gridConteo).BeginInit();
		((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
		pnlBotones.SuspendLayout();
		SuspendLayout();

		// gridConteo
		gridConteo.Dock = DockStyle.Fill;
		gridConteo.Location = new Point(0, 100);
		gridConteo.MainView = gridView1;
		gridConteo.Name = "gridConteo";
		gridConteo.Size = new Size(560, 320);
		gridConteo.TabIndex = 2;
		gridConteo.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });

		// gridView1
		gridView1.GridControl = gridConteo;
		gridView1.Name = "gridView1";
		gridView1.OptionsBehavior.Editable = true;
		gridView1.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
		gridView1.OptionsFind.AlwaysVisible = true;
		gridView1.OptionsSelection.MultiSelect = false;
		gridView1.OptionsView.ShowGroupPanel = false;
		gridView1.OptionsView.ShowIndicator = false;

		// lblExplica
		lblExplica.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
		lblExplica.Appearance.Options.UseTextOptions = true;
		lblExplica.AutoSizeMode = LabelAutoSizeMode.Vertical;
		lblExplica.Dock = DockStyle.Top;
		lblExplica.Location = new Point(0, 32);
		lblExplica.Name = "lblExplica";
		lblExplica.Padding = new Padding(12, 2, 12, 8);
		lblExplica.Size = new Size(560, 68);
		lblExplica.TabIndex = 1;
		lblExplica.Text = "Capture lo que alcance a revisar. Deje en blanco lo que no cuente hoy.";

		// lblTitulo
		lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
		lblTitulo.Dock = DockStyle.Top;
		lblTitulo.Location = new Point(0, 0);
		lblTitulo.Name = "lblTitulo";
		lblTitulo.Padding = new Padding(12, 10, 12, 2);
		lblTitulo.Size = new Size(560, 32);
		lblTitulo.TabIndex = 0;
		lblTitulo.Text = "Conteo cíclico de hoy";

		// lblResumen
		lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
		lblResumen.Appearance.Options.UseTextOptions = true;
		lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
		lblResumen.Dock = DockStyle.Bottom;
		lblResumen.Location = new Point(0, 420);
		lblResumen.Name = "lblResumen";
		lblResumen.Padding = new Padding(12, 6, 12, 2);
		lblResumen.Size = new Size(560, 28);
		lblResumen.TabIndex = 3;

		// pnlBotones
		pnlBotones.Controls.Add(btnCancelar);
		pnlBotones.Controls.Add(btnGuardar);
		pnlBotones.Dock = DockStyle.Bottom;
		pnlBotones.FlowDirection = FlowDirection.RightToLeft;
		pnlBotones.Location = new Point(0, 448);
		pnlBotones.Name = "pnlBotones";
		pnlBotones.Padding = new Padding(8, 6, 8, 8);
		pnlBotones.Size = new Size(560, 56);
		pnlBotones.TabIndex = 4;

		// btnCancelar
		btnCancelar.DialogResult = DialogResult.Cancel;
		btnCancelar.Location = new Point(438, 9);
		btnCancelar.Name = "btnCancelar";
		btnCancelar.Size = new Size(106, 38);
		btnCancelar.TabIndex = 1;
		btnCancelar.Text = "Cerrar";

		// btnGuardar
		btnGuardar.Location = new Point(326, 9);
		btnGuardar.Name = "btnGuardar";
		btnGuardar.Size = new Size(106, 38);
		btnGuardar.TabIndex = 0;
		btnGuardar.Text = "Guardar";
		btnGuardar.Click += btnGuardar_Click;

		// FrmConteoCiclicoRapido
		CancelButton = btnCancelar;
		ClientSize = new Size(560, 504);
		Controls.Add(gridConteo);
		Controls.Add(lblExplica);
		Controls.Add(lblTitulo);
		Controls.Add(lblResumen);
		Controls.Add(pnlBotones);
		MinimizeBox = false;
		MaximizeBox = false;
		MinimumSize = new Size(420, 360);
		Name = "FrmConteoCiclicoRapido";
		StartPosition = FormStartPosition.CenterParent;
		Text = "Conteo cíclico rápido";
		Load += FrmConteoCiclicoRapido_Load;
		((System.ComponentModel.ISupportInitialize)gridConteo).EndInit();
		((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
		pnlBotones.ResumeLayout(false);
		ResumeLayout(false);
		PerformLayout();
	}
}
