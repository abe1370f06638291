/*
 * Shows a modal dialog for finding an existing row in the Articulos table and opening it for
 * editing. The local CargarDatos queries up to 200 rows matching the search box and rebinds the
 * grid. It runs on load, on every keystroke and on Enter. The local Seleccionar reads the hidden
 * id of the current row, stores it in _idArticuloEdicionActivo, passes it to CargarArticulo and
 * closes the dialog. Column names come from AC and are placed into the SQL text, while the search
 * text goes in as a parameter.
 */
using System.Windows.Forms;

using System;
using System.Data;
using System.Drawing;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Timers;
using IxriZo.Core.Fiscal;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using System.Collections.Generic;               // List<>

using Font = System.Drawing.Font;
using Timer = System.Timers.Timer;
using IxriZo.Core.Articulos;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraCharts;
using Controls = DevExpress.XtraEditors;





namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        private void MostrarBuscadorArticulosExistentes()
        {
            var frm = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Buscar artículos existentes",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(860, 500)
            };

            var panelTop = new Panel { Dock = DockStyle.Top, Height = 44 };
            var txtBuscar = new DevExpress.XtraEditors.TextEdit
            {
                Dock = DockStyle.Fill
            };
            panelTop.Controls.Add(txtBuscar);

            // Single full-row selection with no add or delete rows means CurrentRow always points
            // at one real result row.
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 40,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };

            var panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            var lblAyuda = new DevExpress.XtraEditors.LabelControl { Dock = DockStyle.Left, AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Width = 560, Text = "Escribe para filtrar y presiona Enter o Doble clic para seleccionar." };
            var btnCerrar = new DevExpress.XtraEditors.SimpleButton { Text = "Cerrar", Dock = DockStyle.Right, Width = 140 };
            panelBottom.Controls.Add(btnCerrar);
            panelBottom.Controls.Add(lblAyuda);

            // Read once when the dialog opens; both local functions capture these values for every
            // later query.
            var colActivo = AC.ColActivo;
            var colId = AC.ColArticuloId;
            var colClave = AC.ColClave;
            var colDescripcion = AC.ColNombre;

            void CargarDatos()
            {
                string q = ((Control)txtBuscar).Text.Trim();

                // Consulta tolerante: trae como máximo 200 artículos
string filtroActivo = string.IsNullOrWhiteSpace(colActivo) ? string.Empty : $" AND ISNULL(a.[{colActivo}], 1) = 1";

// An empty colActivo drops the active filter entirely. Otherwise ISNULL counts rows with a null
// flag as active.
string sql = $@"
SELECT TOP 200
    a.[{colId}] AS IdArticulo,
    CONVERT(nvarchar(120), a.[{colClave}]) AS Clave,
    CONVERT(nvarchar(300), a.[{colDescripcion}]) AS Descripcion
FROM Articulos a
WHERE 1 = 1
  {filtroActivo}
  AND (@q = '' OR CONVERT(nvarchar(120), a.[{colClave}]) LIKE @q OR CONVERT(nvarchar(300), a.[{colDescripcion}]) LIKE @q)
ORDER BY a.[{colClave}]";

                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // Typing " tor " becomes "%tor%", which matches any key or description
                    // containing "tor". Blank text sends '' so the @q = '' branch returns the
                    // first 200 rows by key.
                    cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? "" : "%" + q + "%");

                    var dt = new DataTable();
                    var da = new SqlDataAdapter(cmd);
                    da.Fill(dt);

                    // Each load binds a new DataTable and regenerates the columns, so hiding and
                    // header text must be reapplied after every load.
                    grid.DataSource = dt;

                    // Ocultar IdArticulo luego de cargar
                    if (grid.Columns.Contains("IdArticulo"))
                        grid.Columns["IdArticulo"].Visible = false;

                    // Encabezados más bonitos
                    if (grid.Columns.Contains("Clave"))
                        grid.Columns["Clave"].HeaderText = "Clave";
                    if (grid.Columns.Contains("Descripcion"))
                        grid.Columns["Descripcion"].HeaderText = "Descripción";
                }
            }

            void Seleccionar()
            {
                // CurrentRow is null when the query returned no rows, so Enter or a double click
                // then does nothing.
                if (grid.CurrentRow == null) return;

                // Works only because the IdArticulo column stays in the DataTable while hidden.
                int idArticulo = Convert.ToInt32(grid.CurrentRow.Cells["IdArticulo"].Value);

                _idArticuloEdicionActivo = idArticulo;
                CargarArticulo(idArticulo);

                frm.Close();
            }
            // Every keystroke opens a new connection and reruns the query.
            txtBuscar.TextChanged += (s, e) => CargarDatos();

            txtBuscar.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    CargarDatos();
                    e.Handled = true;
                    // Keeps the Enter key from also reaching the editor as a key press.
                    e.SuppressKeyPress = true;
                }
            };
            grid.DoubleClick += (s, e) => Seleccionar();
            grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    Seleccionar();
                    e.Handled = true;
                }
            };

            // In a modal dialog, a button with a DialogResult closes the form without needing a
            // click handler.
            btnCerrar.DialogResult = DialogResult.Cancel;

            // The grid is added before the panels so that docking gives the panels the top and
            // bottom edges and the grid fills the rest.
            frm.Controls.Add(grid);
            frm.Controls.Add(panelTop);
            frm.Controls.Add(panelBottom);

            // Initial load with the current (empty) text so the grid opens populated.
            CargarDatos();

            frm.ShowDialog(this);
        }
    }
}
