/*
 * Builds and runs a modal client picker for the sales document form: a search box above a
 * read-only grid that CargarClientesSelector fills, filtered live through the table's DataView
 * RowFilter on every text change. Keyboard handlers move focus between the box and the grid, and
 * printable keys typed on the grid are forwarded to the box. Choosing a row with Enter or
 * double-click goes through Regresar, which records the id and name and ends the dialog with OK,
 * so the block after ShowDialog applies the client to the document. Editing or creating a client
 * instead assigns it directly and closes without OK, so that block is skipped.
 */
using DevExpress.XtraEditors;
using Dapper;
using Microsoft.Data.SqlClient;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraPrinting;
using IxriZo.Core.Datos;
using IxriZo.Impresion;
using IxriZo.Helpers;
using IxriZo.Actualizacion;
using IxriZo.Clientes;
using IxriZo.Recargas;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Windows.Forms;
using IxriZo.Security;


namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// Selector visual de clientes: lista filtrable en vivo al teclear. "+ Nuevo
        /// cliente" da de alta uno y "Editar cliente" modifica el resaltado.
        /// </summary>
        private void MostrarSelectorCliente()
        {
            _autoDescuentoManual = true;
            // Declared with using, so the dialog and its child controls are disposed when this
            // method returns, after ShowDialog and the result handling below.
            using var frm = new XtraForm
            {
                Text = "Buscar cliente",
                Size = new System.Drawing.Size(500, 440),
                StartPosition = FormStartPosition.CenterParent,
                TopMost = true,
                KeyPreview = true
            };

            // Starts hidden and is handed to CargarClientesSelector as its datosTarjeta argument.
            var lblAvisoIncob = new DevExpress.XtraEditors.LabelControl { Dock = DockStyle.Top,
                BackColor = Color.FromArgb(255, 243, 224), Appearance = { ForeColor = Color.FromArgb(183, 28, 28),
                Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold) }, AutoEllipsis = true,
                Padding = new Padding(10, 9, 10, 9), Visible = false };

            var lblBuscarC = new DevExpress.XtraEditors.LabelControl {
                Text = "Escriba nombre, contacto, RFC o zona. Con Enter o doble clic se toma el primer resultado.",
                Appearance = { ForeColor = Color.FromArgb(23, 55, 114), Font = new System.Drawing.Font("Arial", 11, FontStyle.Bold) }, Dock = DockStyle.Top };
            var txtQ = new DevExpress.XtraEditors.TextEdit { Dock = DockStyle.Top, Height = 55, Properties = { Appearance = {
                FontSizeDelta = 4 } } };
            txtQ.Font = new System.Drawing.Font("Arial", 18, FontStyle.Regular);
            txtQ.EnterMoveNextControl = false;

            var ns = "+ Nuevo cliente";
            var pnlNuevo = new DevExpress.XtraEditors.PanelControl { Dock = DockStyle.Bottom, Height = 0, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };
            var btnNuevo = new DevExpress.XtraEditors.SimpleButton { Text = ns, Dock = DockStyle.Fill, Font = new System.Drawing.Font("Tahoma", 12, FontStyle.Bold) };
            pnlNuevo.Controls.Add(btnNuevo);



            // EditProgrammatically together with ReadOnly keeps user input from putting cells into
            // edit mode, so the Enter handler's IsCurrentCellInEditMode check normally sees false.
            var grid = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ReadOnly = true,
                MultiSelect = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 44, RowTemplate = { Height = 28 },
                ColumnHeadersDefaultCellStyle = { Font = new System.Drawing.Font("Segoe UI", 9, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleLeft, Padding = new Padding(10, 4, 4, 4), BackColor = System.Drawing.Color.FromArgb(231, 238, 247), ForeColor = Color.FromArgb(18, 44, 92) },
                DefaultCellStyle = { Font = new System.Drawing.Font("Segoe UI", 10.5f), BackColor = Color.White, ForeColor = Color.FromArgb(23, 32, 51), SelectionBackColor = System.Drawing.Color.FromArgb(225, 240, 255), SelectionForeColor = Color.FromArgb(18, 44, 92), Alignment = DataGridViewContentAlignment.MiddleLeft, Padding = new Padding(6, 2, 6, 2) },
                EditMode = DataGridViewEditMode.EditProgrammatically
            };
            EstilizarBuscadorClientes(frm);
            void AplicarFiltro()
            {
                // Does nothing until the grid is bound to a DataTable, because the filter works on
                // that table's DefaultView.
                if (grid.DataSource is not DataTable dt) return;
                string q = txtQ.Text.Trim();
                // Campos: nombre, RFC, codigo y Tipo de cliente.
                string sinTipoLit = "(Sin tipo)".Replace("'", "''");
                // The type clause is added only when the column exists, and it skips rows whose
                // type is the "(Sin tipo)" placeholder, so typing "tipo" does not match every
                // untyped client through that label.
                string claseExp = dt.Columns.Contains("Tipo de cliente") ? $" OR (ISNULL([Tipo de cliente],'') <> '{sinTipoLit}'" + $" AND {ExprBusqueda("ISNULL([Tipo de cliente],'')")})" : "";
                // Blank text clears the filter; otherwise, for q = "ana", a row matches when
                // Nombre, RFC, codigo (if that column exists) or a real Tipo de cliente contains
                // it, with null RFC, codigo and type read as empty text. An exception while
                // setting the filter is only logged.
                try { dt.DefaultView.RowFilter = TextoBusqueda.EsVacia(q) ? "" : $"{ExprBusqueda("Nombre")} OR {ExprBusqueda("ISNULL(RFC,'')")}{(dt.Columns.Contains("codigo") ? " OR " + ExprBusqueda("ISNULL(codigo,'')") : "")}{claseExp}"; }
                catch (Exception ex) { AppLogger.Debug("[BuscadorClientes.Filtro] " + ex.Message); }
                // Filtering can leave no current row; the first remaining row then becomes current
                // so Enter and Down have a starting point.
                if (grid.CurrentRow == null && grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];

                // Cláusula «contiene» del texto tecleado sobre una columna del RowFilter.
                string ExprBusqueda(string columna) => TextoBusqueda.ClausulaRowFilter(columna, q);
            }
            // Closes the picker in every case but marks OK only when a current row has a non-null
            // id; otherwise Close leaves the result as Cancel and the block after ShowDialog does
            // nothing.
            void Regresar()
            {
                var fila = grid.CurrentRow;
                object vid = fila?.Cells["id"].Value;
                if (fila != null && vid != null && vid != DBNull.Value)
                {
                    // Stores the id in the field the post-dialog block reads, and shows the name
                    // at once in txtClienteNombre.
                    _clienteIdSeleccionado = Convert.ToInt32(vid);
                    txtClienteNombre.Text = Convert.ToString(fila.Cells["Nombre"].Value);
                    frm.DialogResult = DialogResult.OK;
                }
                frm.Close();
            }

            // Rows without a positive id are ignored silently, and a refused permission or a
            // cancelled edit leaves the picker open.
            void EditarSeleccionado()
            {
                if (grid.CurrentRow == null)
                {
                    XtraMessageBox.Show("Resalte primero el cliente que quiere editar.", "Clientes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                object vid = grid.CurrentRow.Cells["id"].Value;
                int idEdit = vid == null || vid == DBNull.Value ? 0 : Convert.ToInt32(vid);
                if (idEdit <= 0) return;
                // Editar el cliente requiere permiso.
                if (!RoleGuard.RequirePermission(frm, "FUNC_CLI_EDITAR", "Editar el cliente")) return;
                using var afr = new AltaRapidaClienteFrm(idEdit);
                if (afr.ShowDialog(frm) != DialogResult.OK) return;
                // If the edit form reports no id of its own, the original one is used: ClienteId 0
                // with idEdit 15 assigns client 15.
                int idResultado = afr.ClienteId > 0 ? afr.ClienteId : idEdit;
                _clienteDatosCargadosPara = -1;
                // The picker closes before the assignment and without OK, so the client is applied
                // by this call and not again by the post-dialog block.
                frm.Close();
                AsignarClienteSeleccionado(idResultado);
            }

            // A new client is assigned only when the form returns OK with a positive id; in any
            // other case the picker stays open.
            btnNuevo.Click += (_, _) => {
                using var afr = new AltaRapidaClienteFrm();
                if (afr.ShowDialog(frm) == DialogResult.OK && afr.ClienteId > 0) { AsignarClienteSeleccionado(afr.ClienteId); frm.Close(); }
            };
            var btnEditar = new DevExpress.XtraEditors.SimpleButton { Text = "Editar cliente", Dock = DockStyle.Bottom, Height = 42, Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Regular) };
            btnEditar.Appearance.BackColor = Color.FromArgb(23, 55, 114); btnEditar.Appearance.ForeColor = Color.White;
            btnEditar.Click += (_, _) => EditarSeleccionado();
            int KeyCol()
            {
                // Returns the first visible column's index, or 0; the current cell must lie in a
                // visible column, and id is hidden.
                foreach (DataGridViewColumn col in grid.Columns) if (col.Visible) return col.Index; return 0;
            }
            void SelFila(int fila)
            {
                if (grid.Rows.Count == 0 || grid.ColumnCount == 0) return;
                // Clamps the requested row into range: with 5 rows a request for 7 lands on row 4,
                // and -1 lands on row 0.
                int n = Math.Max(0, Math.Min(fila, grid.Rows.Count - 1));
                grid.CurrentCell = grid.Rows[n].Cells[KeyCol()]; grid.Focus();
            }
            // Both KeyDown handlers on the grid run for each key, this one first; setting Handled
            // does not stop the second.
            grid.KeyDown += (_, ev) => {
                // With no current row, Enter re-filters and either returns the single match
                // directly or highlights the first of several; SuppressKeyPress keeps the grid
                // from treating Enter as a move to the next row.
                if (ev.KeyCode == Keys.Enter) { if (grid.CurrentRow != null) Regresar(); else { AplicarFiltro(); if (grid.Rows.Count == 1) Regresar(); else if (grid.Rows.Count > 1) SelFila(0); }
                    ev.Handled = true; ev.SuppressKeyPress = true; }
                else if (ev.KeyCode == Keys.Down) { SelFila(grid.CurrentRow == null ? 0 : grid.CurrentRow.Index + 1); ev.Handled = true; }
                else if (ev.KeyCode == Keys.Escape) { frm.Close(); ev.Handled = true; }
            };
            txtQ.EditValueChanged += (_, _) => AplicarFiltro();
            grid.DoubleClick += (_, _) => Regresar();
            grid.KeyDown += (_, ev) => {
                // The edit-mode check leaves Enter to the cell editor whenever a cell is being
                // edited.
                if (ev.KeyCode == Keys.Enter && !grid.IsCurrentCellInEditMode)
                {
                    Regresar();
                    ev.Handled = true;
                }
                else if (ev.KeyCode == Keys.Up && grid.CurrentRow?.Index == 0)
                {
                    // Al principio de la lista, Up vuelve al cuadro de texto.
                    txtQ.Focus();
                    // The caret goes to the end so further typing extends the search instead of
                    // replacing selected text.
                    txtQ.SelectionStart = txtQ.Text.Length;
                    ev.Handled = true;
                    ev.SuppressKeyPress = true;
                }
                else if (ev.KeyCode == Keys.Escape)
                {
                    // Esc devuelve el foco a la barra de búsqueda.
                    txtQ.Focus();
                    txtQ.SelectionStart = txtQ.Text.Length;
                    ev.Handled = true;
                }
            };

            // Una tecla de texto sobre la lista se pasa a la barra de búsqueda.
            bool _procesandoKPCli = false;
            // Only printable characters are forwarded; the flag blocks re-entry while the
            // character is appended, and the append fires the text-change handlers that re-filter
            // the list.
            grid.KeyPress += (_, ev) => {
                if (_procesandoKPCli || char.IsControl(ev.KeyChar)) return;
                _procesandoKPCli = true;
                try
                {
                    txtQ.Focus();
                    txtQ.Text += ev.KeyChar;
                    txtQ.SelectionStart = txtQ.Text.Length;
                    ev.Handled = true;
                }
                finally
                {
                    _procesandoKPCli = false;
                }
            };

            // Foco en la búsqueda al abrir para poder empezar a teclear directo.
            frm.Load += (_, _) => { txtQ.Focus(); txtQ.SelectAll(); };

            // The loader must leave an id column in the grid, since the next line indexes it
            // directly to hide it.
            CargarClientesSelector(grid, "", datosTarjeta: lblAvisoIncob);
            grid.Columns["id"].Visible = false;
            txtQ.TextChanged += (_, _) => AplicarFiltro();

            // WinForms docks children in reverse order of addition, so the Fill grid, added first,
            // gets the space left after the top and bottom controls are placed.
            frm.Controls.Add(grid);
            frm.Controls.Add(txtQ);
            frm.Controls.Add(lblBuscarC);
            frm.Controls.Add(pnlNuevo);
            frm.Controls.Add(btnEditar);

            // Regresar stores the highlighted client and sets DialogResult to OK before closing.
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                // Reached only after Regresar set OK; a NotaInventario shows the destination name
                // in LabelCobro instead of assigning the client.
                if (_tipoDocumento == VentaTipoDocumento.NotaInventario)
                {
                    if (LabelCobro != null) LabelCobro.Text = "Destino: " + _clienteNombre;
                }
                else if (_clienteIdSeleccionado > 0)
                {
                    AsignarClienteSeleccionado(_clienteIdSeleccionado);
                }
                else
                {
                    // Without a positive id, the charge label is cleared (except on a NotaCompra)
                    // while isChangingClient is raised, and the totals are then recalculated.
                    isChangingClient = true;
                    if (_tipoDocumento != VentaTipoDocumento.NotaCompra && LabelCobro != null)
                        LabelCobro.Text = "";
                    isChangingClient = false;
                    ActualizarTotales();
                }
            }
        }

        /// <summary>
        /// Explicit values start with Cancelado at 0, so an unassigned ResolucionRollo reads as
        /// Cancelado.
        /// </summary>
        private enum ResolucionRollo
        {
            Cancelado = 0,
            SinPiezas = 1,
            Cortes = 2
        }
    }
}
