/*
 * Shows an editable grid where the user records what each garment already had on arrival, and
 * hands the result to the caller through Defectos. The constructor builds a three-column table,
 * seeded with any earlier entries, and Load binds the grid to it and attaches the garment and
 * defect lookups. Accept first checks every remaining row, then copies the rows that name a defect
 * and closes with OK. Any other way of closing asks for confirmation when rows with content would
 * be lost. The caller should read Defectos only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Estado de cada prenda AL RECIBIR. "Así no me la entregué" sin una definición firmada
    /// es la reclamación que más cuesta a una lavandería: el cliente dice que la mancha era de
    /// antes y no hay nada con qué discutir. Prenda + qué trae (mancha/descosido/sin botón/otro)
    /// + dónde: eso firmado en el recibo es la única defensa que tienen.
    /// </summary>
    public sealed partial class FrmDefectosPrendaLavanderia : XtraForm
    {
        /// <summary>
        /// Set only by a successful accept, so that OnFormClosing skips the exit warning.
        /// </summary>
        private bool _aceptado;
        private readonly DataTable _tabla = new();

        /// <summary>
        /// Cleared and refilled on each accept. A row with no garment gives 0, and a missing note
        /// gives an empty string.
        /// </summary>
        public List<(int IdTipoPrenda, int IdDefecto, string Nota)> Defectos { get; } = new();

        public FrmDefectosPrendaLavanderia(IEnumerable<(int IdTipoPrenda, int IdDefecto, string Nota)>? previos = null)
        {
            InitializeComponent();
            ConfigurarUi();

            // Column names must match the lookups in Cargar and the row reads in Aceptar.
            _tabla.Columns.Add("IdTipoPrenda", typeof(int));
            _tabla.Columns.Add("IdDefecto", typeof(int));
            _tabla.Columns.Add("Nota", typeof(string));
            // Earlier entries are added without checks. A row like this is only rejected if it is
            // still invalid when the user accepts.
            if (previos != null)
                foreach (var d in previos) _tabla.Rows.Add(d.IdTipoPrenda, d.IdDefecto, d.Nota);
        }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------

        private void ConfigurarUi()
        {
            _lblAviso.Appearance.ForeColor = TemaTouch.AzulFuerte;
            _lblAviso.Appearance.Options.UseForeColor = true;
        }

        private void FrmDefectosPrendaLavanderia_Load(object? sender, EventArgs e) => Cargar();

        private void BtnQuitar_Click(object? sender, EventArgs e)
        {
            // A negative handle, such as the new-item row or an empty grid, deletes nothing.
            if (_view.FocusedRowHandle >= 0) _view.DeleteRow(_view.FocusedRowHandle);
        }

        private void BtnAceptar_Click(object? sender, EventArgs e) => Aceptar();

        private void Cargar()
        {
            try
            {
                // The grid builds its columns from the table when it is bound, so the column
                // lookups below only work after this line.
                _grid.DataSource = _tabla;

                var colPrenda = _view.Columns["IdTipoPrenda"];
                if (colPrenda != null)
                {
                    colPrenda.Caption = "Prenda";
                    colPrenda.Width = 200;
                    colPrenda.ColumnEdit = Combo(LavanderiaService.ObtenerTiposPrenda(true), "Nombre", "IdTipoPrenda");
                }

                var colDef = _view.Columns["IdDefecto"];
                if (colDef != null)
                {
                    colDef.Caption = "Qué trae";
                    colDef.Width = 200;
                    colDef.ColumnEdit = Combo(LavanderiaService.ObtenerDefectos(true), "Nombre", "IdDefecto");
                }

                var colNota = _view.Columns["Nota"];
                if (colNota != null)
                {
                    colNota.Caption = "Dónde / detalle";
                    colNota.Width = 260;
                }
            }
            catch (Exception ex)
            {
                // On failure the grid stays bound, with whatever editors were set before the
                // exception.
                AppLogger.Debug($"[FrmDefectosPrenda] {ex.Message}");
                XtraMessageBox.Show(
                    "No se pudieron leer los catálogos de prendas y defectos.\n\n" +
                    "Se capturan en Lavandería → Catálogos.",
                    "Estado de las prendas",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Aceptar()
        {
            // Commits the cell being edited into the table. Without this, the last value typed
            // would be missed by the checks below.
            _view.CloseEditor();
            _view.UpdateCurrentRow();

            // Validar ANTES de guardar: no tirar la captura para avisar.
            var fila = 0;
            foreach (DataRow r in _tabla.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // The row number shown in the warning counts only rows that are not deleted,
                // starting at 1.
                fila++;

                var defecto = r["IdDefecto"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdDefecto"]);
                // A row with a garment or note but no defect stops the save. A fully blank row is
                // not an error, so for example a row with garment 3, no defect and an empty note
                // is reported as row 1.
                if (defecto <= 0 && TieneAlgo(r))
                {
                    XtraMessageBox.Show(
                        $"El renglón {fila} tiene prenda o detalle pero no dice «Qué trae».\n\n" +
                        "Elija el defecto (mancha, descosido, sin botón…) o quite el renglón: " +
                        "sin él no sale en el recibo.",
                        "Estado de las prendas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Converts the table index to a grid row handle, so the right row gets focus
                    // even if the grid is sorted.
                    _view.FocusedRowHandle = _view.GetRowHandle(_tabla.Rows.IndexOf(r));
                    var col = _view.Columns["IdDefecto"];
                    if (col != null) _view.FocusedColumn = col;
                    return;
                }
            }

            Defectos.Clear();
            foreach (DataRow r in _tabla.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                var defecto = r["IdDefecto"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdDefecto"]);
                // After the check above, the only rows skipped here are blank ones.
                if (defecto <= 0) continue;

                Defectos.Add((
                    r["IdTipoPrenda"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdTipoPrenda"]),
                    defecto,
                    r["Nota"] == DBNull.Value ? "" : (r["Nota"].ToString() ?? "").Trim()));
            }

            _aceptado = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A row counts as filled if the garment or the defect is positive, or if the note is not
        /// empty after trimming. For example, a note of only spaces counts as empty.
        /// </summary>
        private static bool TieneAlgo(DataRow r)
            => (r["IdTipoPrenda"] != DBNull.Value && Convert.ToInt32(r["IdTipoPrenda"]) > 0)
            || (r["IdDefecto"] != DBNull.Value && Convert.ToInt32(r["IdDefecto"]) > 0)
            || (r["Nota"] != DBNull.Value && (r["Nota"].ToString() ?? "").Trim().Length > 0);

        /// <summary>
        /// Achique accidental sin aceptar: salir igual dejaría el recibo SIN la prueba del
        /// defecto, que es exactamente el informe que esta pantalla existe para respaldar.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // The prompt is skipped if closing was already cancelled or the form was accepted.
            // Cancel, the window close button and Escape all reach this point.
            if (e.Cancel || _aceptado) return;

            _view.CloseEditor();
            _view.UpdateCurrentRow();

            var hay = false;
            foreach (DataRow r in _tabla.Rows)
                if (r.RowState != DataRowState.Deleted && TieneAlgo(r)) { hay = true; break; }

            // No is the default button, so pressing Enter keeps the form open. Any answer except
            // Yes cancels the close.
            if (hay && XtraMessageBox.Show(
                    "Hay prendas capturadas. ¿Salir sin guardarlas? No saldrán en el recibo.",
                    "Estado de las prendas",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
        }

        /// <summary>
        /// Builds a lookup that stores the id column but shows only the name column, with null
        /// shown as blank. It is registered with the grid so it can be used as a column editor.
        /// </summary>
        private RepositoryItemLookUpEdit Combo(DataTable origen, string display, string valor)
        {
            var combo = new RepositoryItemLookUpEdit
            {
                DataSource = origen,
                DisplayMember = display,
                ValueMember = valor,
                NullText = ""
            };
            combo.PopulateColumns();
            foreach (LookUpColumnInfo c in combo.Columns)
                c.Visible = c.FieldName == display;
            _grid.RepositoryItems.Add(combo);
            return combo;
        }
    }
}
