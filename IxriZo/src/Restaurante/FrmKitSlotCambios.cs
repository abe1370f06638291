/*
 * Shows the allowed changes for one kit slot in a read-only grid and lets the user add, edit or
 * remove them. Cargar reads the rows from dbo.KitSlotCambios joined to the category names, and
 * runs again after each successful change. Adding, editing and double-clicking all go through
 * Capturar, which opens the edit dialog and reloads only when it returns OK. Removal asks for
 * confirmation first, then deletes inside a transaction.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante;

/// <summary>Lista de cambios permitidos de un paquete. Lo que no esté
/// aquí no se puede elegir.</summary>
internal sealed partial class FrmKitSlotCambios : DevExpress.XtraEditors.XtraForm
{
	/// <summary>
	/// Set once in the constructor; the query, the edit dialog and the removal all work on this
	/// slot.
	/// </summary>
	private readonly int _idKitSlot;
	/// <summary>
	/// The same table instance stays bound to the grid across reloads; Cargar clears it before
	/// refilling so rows are not appended twice.
	/// </summary>
	private readonly System.Data.DataTable _dt = new System.Data.DataTable();

	public FrmKitSlotCambios(int idKitSlot, string etiqueta)
	{
		InitializeComponent();
		_idKitSlot = idKitSlot;
		Text = "Cambios permitidos — " + etiqueta;
		ConfigurarUi();
	}

	private void ConfigurarUi()
	{
		Diseno.Boton(btnPermitir, EstiloBoton.Relleno, Diseno.Paleta.Verde);
		Diseno.Boton(btnEditarCargo, EstiloBoton.Tinte, Diseno.Paleta.Azul);
		Diseno.Boton(btnQuitar, EstiloBoton.Destructivo, null);
		Diseno.Boton(btnCerrar, EstiloBoton.Neutro, null);
		Diseno.Rotulo(lblNota, Diseno.Tipo.Nota, Diseno.Paleta.Ambar);
	}

	private void FrmKitSlotCambios_Load(object sender, EventArgs e) { Cargar(); }
	private void btnPermitir_Click(object sender, EventArgs e) { Agregar(); }
	private void btnEditarCargo_Click(object sender, EventArgs e) { Editar(); }
	private void btnQuitar_Click(object sender, EventArgs e) { Quitar(); }
	private void btnCerrar_Click(object sender, EventArgs e) { Close(); }
	private void _view_DoubleClick(object sender, EventArgs e) { Editar(); }

	private void Cargar()
	{
		try
		{
			using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
			cnn.Open();
			// If the table is absent the form shows a message and closes before querying, so
			// nothing is bound to the grid.
			if (!TablaExiste(cnn, "KitSlotCambios"))
			{
				XtraMessageBox.Show(
					"Esta base todavía no tiene la tabla de cambios de kit.\n" +
					"Se crea con la migración V390: actualice y vuelva a entrar.",
					"Cambios de kit", MessageBoxButtons.OK, MessageBoxIcon.Information);
				Close();
				return;
			}
			// The LEFT JOIN keeps changes whose category has no match, and their name falls back
			// to the id as text, so category 17 shows as "17". Rows are sorted by lowest extra
			// charge first, then by name.
			using var cmd = new SqlCommand(@"
                    SELECT k.IdKitSlotCambio, k.IdCategoriaDestino,
                           ISNULL(c.Nombre, CAST(k.IdCategoriaDestino AS NVARCHAR(20))) AS Categoria,
                           k.ImporteExtra AS Cargo,
                           CASE WHEN k.Activo = 1 THEN 'Sí' ELSE 'No' END AS Activo
                    FROM   dbo.KitSlotCambios k
                    LEFT   JOIN dbo.Categorias c ON c.IdCategoria = k.IdCategoriaDestino
                    WHERE  k.IdKitSlot = @s
                    ORDER  BY k.ImporteExtra, Categoria", cnn);
			cmd.Parameters.AddWithValue("@s", _idKitSlot);
			_dt.Clear();
			new SqlDataAdapter(cmd).Fill(_dt);
			_grid.DataSource = _dt;
			// Columns are rebuilt from the table on every load, so the hiding, widths and format
			// below are reapplied each time; the null checks skip any column not found by name.
			_view.PopulateColumns();

			var col = _view.Columns["IdKitSlotCambio"]; if (col != null) col.Visible = false;
			var cat = _view.Columns["IdCategoriaDestino"]; if (cat != null) cat.Visible = false;
			var nom = _view.Columns["Categoria"]; if (nom != null) nom.Width = 260;
			var precio = _view.Columns["Cargo"];
			if (precio != null)
			{
				precio.Caption = "Cargo extra";
				precio.DisplayFormat.FormatType = FormatType.Numeric;
				// Shows the charge as currency with two decimals in the current culture.
				precio.DisplayFormat.FormatString = "C2";
				precio.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
			}
		}
		catch (Exception ex)
		{
			// A failed load only warns; the form stays open with whatever the grid already held.
			XtraMessageBox.Show(ex.Message, "Cambios de kit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void Agregar() { Capturar(null); }

	private void Editar()
	{
		int fila = _view.FocusedRowHandle;
		// A handle below zero means no data row is focused, for example on an empty grid, so
		// nothing happens.
		if (fila < 0) return;
		Capturar(Convert.ToInt32(_view.GetRowCellValue(fila, "IdKitSlotCambio")));
	}

	/// <summary>
	/// A null id opens the dialog for a new change; otherwise it edits that existing change.
	/// </summary>
	private void Capturar(int? id)
	{
		using var f = new FrmKitSlotCambioEdicion(_idKitSlot, id);
		if (f.ShowDialog(this) == DialogResult.OK) Cargar();
	}

	private void Quitar()
	{
		int fila = _view.FocusedRowHandle;
		if (fila < 0) return;
		int id = Convert.ToInt32(_view.GetRowCellValue(fila, "IdKitSlotCambio"));
		// The name is used only in the confirmation text; a null cell becomes an empty string.
		string nom = _view.GetRowCellValue(fila, "Categoria")?.ToString() ?? "";
		if (XtraMessageBox.Show(
			$"Al quitar «{nom}», ese cambio dejará de poder elegirse en este paquete.\n\n¿Continuar?",
			"Quitar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
		try
		{
			using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
			cnn.Open();
			// If QuitarCambio throws, Commit is skipped and disposing the uncommitted transaction
			// rolls it back.
			using var tx = cnn.BeginTransaction();
			KitHuecosService.QuitarCambio(cnn, tx, id);
			tx.Commit();
			Cargar();
		}
		catch (Exception ex)
		{
			XtraMessageBox.Show(ex.Message, "Quitar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private static bool TablaExiste(SqlConnection cnn, string tabla)
	{
		try
		{
			// OBJECT_ID with type 'U' gives NULL unless a user table of that name exists in the
			// dbo schema.
			using var cmd = new SqlCommand(
				"SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
			cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
			return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
		}
		catch (Exception ex)
		{
			AppLogger.Debug($"[KitCambios] {ex.Message}");
			// A failed check is logged and counted as missing, so Cargar closes the form with the
			// missing-table message.
			return false;
		}
	}

}
