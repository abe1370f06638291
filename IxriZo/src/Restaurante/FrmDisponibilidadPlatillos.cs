/*
 * Read-only DevExpress screen that lists, for one warehouse, the dishes that have a recipe and how
 * close each is to running out. On Load, CargarAlmacenes fills the warehouse lookup within the
 * scope given by TiendaRestauranteUi, and when no warehouse can be offered it stores the reason in
 * _motivoSinAlmacen; Consultar then runs. Consultar fetches the table from DisponibilidadService,
 * counts rows by their Estado text, optionally keeps only the risky rows and writes the summary
 * line. View_RowCellStyle colors rows by that same text, so only the exact strings "AGOTADO", "Por
 * agotarse" and "Sin dato" are counted, filtered and colored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
	/// <summary>
	/// Diagnóstico: qué platillos se pueden preparar con lo que queda en un
	/// almacén, cuál se está agotando y — lo más importante — el insumo que
	/// lo frena.
	/// 
	/// No modifica ninguna tabla: sólo lee.
	/// </summary>
	public sealed class FrmDisponibilidadPlatillos : XtraForm
	{
		private System.ComponentModel.IContainer components;
		private FlowLayoutPanel flpFiltros;
		private LabelControl lblAlmacen;
		private LookUpEdit _cboAlmacen;
		private LabelControl lblUmbral;
		private SpinEdit _spnUmbral;
		private CheckEdit _chkSoloRiesgo;
		private SimpleButton _btnConsultar;
		private LabelControl _lblResumen;
		private GridControl _grid;
		private GridView _view;

		public FrmDisponibilidadPlatillos()
		{
			InitializeComponent();
			// ConfigurarUi must follow InitializeComponent because it touches controls created
			// there.
			ConfigurarUi();
		}

		private void ConfigurarUi()
		{
			// Default threshold of 5, the same fallback Consultar uses when the spinner is empty.
			_spnUmbral.EditValue = 5;
			Diseno.Boton(_btnConsultar, EstiloBoton.Relleno, Diseno.Paleta.Azul);
		}

		private void FrmDisponibilidadPlatillos_Load(object sender, EventArgs e)
		{
			CargarAlmacenes();
			Consultar();
		}

		/// <summary>
		/// Alcance EXPLÍCITO (ver TiendaRestauranteUi): la misma regla que el
		/// mostrador. Un cajero no elige de qué tienda mira la disponibilidad:
		/// se fija la de su equipo.
		/// Un coordinador que no ha elegido empresa/tienda ve un mensaje
		/// pidiendo elegirla, no la lista vacía.
		/// 
		/// El filtro de tienda va SÓLO si Almacenes tiene IdTienda.
		/// </summary>
		private void CargarAlmacenes()
		{
			try
			{
				using (var cn = SqlConnectionFactory.OpenNew("CargarAlmacenes", "IxriZo/Restaurante/FrmDisponibilidadPlatillos.cs"))
				{
					var alc = TiendaRestauranteUi.Alcance();
					// Returning early clears the lookup and keeps the scope's reason, which
					// Consultar then shows in place of an empty grid.
					if (!alc.PuedeConsultar)
					{
						_cboAlmacen.Properties.DataSource = null;
						_cboAlmacen.EditValue = null;
						_motivoSinAlmacen = alc.Motivo;
						return;
					}
					// The store filter applies only when the user may not choose a store and the
					// table actually has an IdTienda column; a user who may choose sees every
					// warehouse.
					bool filtrarTienda = !alc.PermiteElegir
						&& IxriZo.Consultas.ReporteFiltros.ColExiste(cn, "Almacenes", "IdTienda");
					using (var da = new SqlDataAdapter(
						"SELECT IdAlmacen, Nombre FROM dbo.Almacenes" + (filtrarTienda ? " WHERE IdTienda = @t" : "") + " ORDER BY Nombre", cn))
					{
						if (filtrarTienda) da.SelectCommand.Parameters.AddWithValue("@t", alc.IdTienda);
						var tbl = new System.Data.DataTable();
						da.Fill(tbl);
						// The message is set only for an empty list that came from the store
						// filter; an empty unfiltered list leaves null, so Consultar falls back to
						// "Elija un almacén."
						_motivoSinAlmacen = tbl.Rows.Count == 0 && filtrarTienda
							? "La tienda de esta caja no tiene almacenes dados de alta." : null;
						_cboAlmacen.Properties.DataSource = tbl;
						_cboAlmacen.Properties.DisplayMember = "Nombre";
						_cboAlmacen.Properties.ValueMember = "IdAlmacen";
						_cboAlmacen.Properties.PopulateColumns();
						// The guard skips hiding the id column when PopulateColumns produced no
						// columns.
						if (_cboAlmacen.Properties.Columns.Count > 0)
							_cboAlmacen.Properties.Columns["IdAlmacen"].Visible = false;

						// Selecciona el almacén del usuario si está en la lista.
						int deUsuario = Program.IdAlmacen ?? 0;
						// A null Program.IdAlmacen becomes 0 and is never found. For example, if
						// the user's warehouse 7 is not in the list, the first row, alphabetically
						// by name, is selected.
						bool existe = false;
						foreach (System.Data.DataRow r in tbl.Rows)
							if (r["IdAlmacen"] != DBNull.Value && Convert.ToInt32(r["IdAlmacen"]) == deUsuario) { existe = true; break; }
						if (existe) _cboAlmacen.EditValue = deUsuario;
						else if (tbl.Rows.Count > 0) _cboAlmacen.EditValue = tbl.Rows[0]["IdAlmacen"];
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the lookup keeps whatever it held, and Load still runs Consultar,
				// which then reports a missing warehouse.
				XtraMessageBox.Show(ex.Message, "Almacenes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		// -------------------------- consulta ------------------------------

		private void _btnConsultar_Click(object sender, EventArgs e) => Consultar();

		/// <summary>
		/// Motivo por el que no hay almacén elegido (null = lo hay).
		/// Se muestra en el resumen en vez de una lista vacía y muda: un
		/// coordinador que no ha fijado la tienda, o una tienda sin
		/// almacenes, se entera de que la falta es esa.
		/// </summary>
		private string _motivoSinAlmacen;

		private void Consultar()
		{
			if (_cboAlmacen.EditValue == null || _cboAlmacen.EditValue == DBNull.Value)
			{
				_lblResumen.Text = _motivoSinAlmacen ?? "Elija un almacén.";
				return;
			}
			try
			{
				Cursor = Cursors.WaitCursor;
				int idAlmacen = Convert.ToInt32(_cboAlmacen.EditValue);
				// An empty spinner falls back to 5, and the spinner allows whole numbers up to
				// 999.
				int umbral = Convert.ToInt32(_spnUmbral.EditValue ?? 5);

				var tbl = _service.Consultar(idAlmacen, soloConReceta: true, umbralPorAgotarse: umbral);

				// Counts come from the full table before filtering. For example, with 40 dishes of
				// which 3 are AGOTADO, 5 Por agotarse and 2 Sin dato, the checkbox shows 10 rows,
				// but the summary still reports 40.
				int agotados = 0, porAgotarse = 0, sinDato = 0;
				foreach (System.Data.DataRow r in tbl.Rows)
				{
					string est = r["Estado"]?.ToString() ?? string.Empty;
					if (est == "AGOTADO") agotados++;
					else if (est == "Por agotarse") porAgotarse++;
					else if (est == "Sin dato") sinDato++;
				}

				if (_chkSoloRiesgo.Checked)
				{
					// ToTable copies the filtered rows into a new table bound to the grid, so the
					// original tbl stays complete.
					var dv = new System.Data.DataView(tbl) { RowFilter = "Estado IN ('AGOTADO','Por agotarse','Sin dato')" };
					_grid.DataSource = dv.ToTable();
				}
				else
				{
					_grid.DataSource = tbl;
				}
				// Formatting and column widths are reapplied because the grid gets a new data
				// source on each query.
				GridViewHelper.AplicarFormatoPorNaturaleza(_view);
				_view.BestFitColumns();

				_lblResumen.Text = $"{tbl.Rows.Count} platillos con receta   ·   {agotados} agotados   ·   {porAgotarse} por agotarse"
					+ $"   ·   {sinDato} sin dato de existencia" + (sinDato > 0 ? "  (revise esos insumos: su disponibilidad NO se puede afirmar)" : "");
			}
			catch (Exception ex)
			{
				XtraMessageBox.Show(ex.Message, "Disponibilidad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				// Restored in finally so that an error from the service doesn't leave the wait
				// cursor showing.
				Cursor = Cursors.Default;
			}
		}

		private readonly DisponibilidadService _service = new DisponibilidadService();

		/// <summary>
		/// Color del renglón según la gravedad. Los tres estados se distinguen
		/// por PALABRA además de color: se imprime y se lee en blanco y negro.
		/// </summary>
		private void View_RowCellStyle(object sender, RowCellStyleEventArgs e)
		{
			// Any other Estado value, including empty, keeps the default appearance.
			string est = _view.GetRowCellValue(e.RowHandle, "Estado")?.ToString() ?? string.Empty;
			if (est == "AGOTADO")
			{
				e.Appearance.BackColor = Diseno.Tinte(Diseno.Paleta.Rojo, 0.18f);
				e.Appearance.ForeColor = Diseno.Profundo(Diseno.Paleta.Rojo, 0.22f);
			}
			else if (est == "Por agotarse")
			{
				e.Appearance.BackColor = Diseno.Tinte(Diseno.Paleta.AmbarVivo, 0.30f);
				e.Appearance.ForeColor = Diseno.Paleta.Texto;
			}
			else if (est == "Sin dato")
			{
				e.Appearance.BackColor = Diseno.Paleta.SeparadorSuave;
				e.Appearance.ForeColor = Diseno.Paleta.TextoSecundario;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout and also wires Load, the button Click and the grid's RowCellStyle, so
		/// the form does nothing until this has run.
		/// </summary>
		private void InitializeComponent()
		{
			flpFiltros = new FlowLayoutPanel();
			lblAlmacen = new LabelControl();
			_cboAlmacen = new LookUpEdit();
			lblUmbral = new LabelControl();
			_spnUmbral = new SpinEdit();
			_chkSoloRiesgo = new CheckEdit();
			_btnConsultar = new SimpleButton();
			_lblResumen = new LabelControl();
			_grid = new GridControl();
			_view = new GridView();
			flpFiltros.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)_cboAlmacen.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)_spnUmbral.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)_chkSoloRiesgo.Properties).BeginInit();
			((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
			((System.ComponentModel.ISupportInitialize)_view).BeginInit();
			SuspendLayout();

			// flpFiltros
			flpFiltros.AutoSize = true;
			flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			flpFiltros.Controls.Add(lblAlmacen);
			flpFiltros.Controls.Add(_cboAlmacen);
			flpFiltros.Controls.Add(lblUmbral);
			flpFiltros.Controls.Add(_spnUmbral);
			flpFiltros.Controls.Add(_chkSoloRiesgo);
			flpFiltros.Controls.Add(_btnConsultar);
			flpFiltros.Dock = DockStyle.Top;
			flpFiltros.Location = new Point(0, 0);
			flpFiltros.Name = "flpFiltros";
			flpFiltros.Padding = new Padding(6, 4, 6, 2);
			flpFiltros.Size = new Size(1100, 54);
			flpFiltros.TabIndex = 0;

			// lblAlmacen
			lblAlmacen.Margin = new Padding(4, 16, 2, 3);
			lblAlmacen.Name = "lblAlmacen";
			lblAlmacen.TabIndex = 0;
			lblAlmacen.Text = "Almacén:";

			// _cboAlmacen
			_cboAlmacen.Margin = new Padding(2, 13, 8, 3);
			_cboAlmacen.Name = "_cboAlmacen";
			_cboAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
			_cboAlmacen.Size = new Size(230, 20);
			_cboAlmacen.TabIndex = 1;

			// lblUmbral
			lblUmbral.Margin = new Padding(4, 16, 2, 3);
			lblUmbral.Name = "lblUmbral";
			lblUmbral.TabIndex = 2;
			lblUmbral.Text = "Avisar bajo:";

			// _spnUmbral
			_spnUmbral.Margin = new Padding(2, 13, 8, 3);
			_spnUmbral.Name = "_spnUmbral";
			_spnUmbral.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
			_spnUmbral.Properties.IsFloatValue = false;
			_spnUmbral.Properties.MaxValue = 999m;
			_spnUmbral.Size = new Size(70, 20);
			_spnUmbral.TabIndex = 3;

			// _chkSoloRiesgo
			_chkSoloRiesgo.Margin = new Padding(4, 14, 8, 3);
			_chkSoloRiesgo.Name = "_chkSoloRiesgo";
			_chkSoloRiesgo.Properties.Caption = "Sólo lo que se está acabando";
			_chkSoloRiesgo.Size = new Size(210, 20);
			_chkSoloRiesgo.TabIndex = 4;

			// _btnConsultar
			_btnConsultar.Margin = new Padding(4);
			_btnConsultar.Name = "_btnConsultar";
			_btnConsultar.Size = new Size(120, 40);
			_btnConsultar.TabIndex = 5;
			_btnConsultar.Text = "Consultar";
			_btnConsultar.Click += _btnConsultar_Click;

			// _lblResumen
			_lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
			_lblResumen.Dock = DockStyle.Bottom;
			_lblResumen.Name = "_lblResumen";
			_lblResumen.Padding = new Padding(8, 6, 0, 0);
			_lblResumen.Size = new Size(1100, 26);
			_lblResumen.TabIndex = 2;

			// _grid
			_grid.Dock = DockStyle.Fill;
			_grid.Location = new Point(0, 54);
			_grid.MainView = _view;
			_grid.Name = "_grid";
			_grid.Size = new Size(1100, 540);
			_grid.TabIndex = 1;
			_grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });

			// _view
			_view.GridControl = _grid;
			_view.Name = "_view";
			_view.OptionsBehavior.Editable = false;
			_view.OptionsView.ColumnAutoWidth = false;
			_view.OptionsView.ShowGroupPanel = false;
			_view.RowCellStyle += View_RowCellStyle;

			// FrmDisponibilidadPlatillos
			ClientSize = new Size(1100, 620);
			Controls.Add(_grid);
			Controls.Add(_lblResumen);
			Controls.Add(flpFiltros);
			MinimumSize = new Size(480, 320);
			Name = "FrmDisponibilidadPlatillos";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Restaurante — Disponibilidad de platillos";
			Load += FrmDisponibilidadPlatillos_Load;

			flpFiltros.ResumeLayout(false);
			flpFiltros.PerformLayout();
			((System.ComponentModel.ISupportInitialize)_cboAlmacen.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)_spnUmbral.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)_chkSoloRiesgo.Properties).EndInit();
			((System.ComponentModel.ISupportInitialize)_grid).EndInit();
			((System.ComponentModel.ISupportInitialize)_view).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
