/*
 * Shows and edits the by-products and co-products of one production order in a small modal window.
 * On load, Cargar rebuilds a table from the results service and binds it to the grid. Its success
 * flag _cargado enables or disables adding and removing. BuscarArticulo resolves the typed key
 * into _idArticulo, which Agregar requires and then resets. Every successful add or delete reloads
 * the whole grid.
 */
using DevExpress.XtraEditors;
using IxriZo.Articulos;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Subproductos y coproductos de una orden de producción.
    ///
    /// Pantalla modal chica: permite capturarlos (artículo, tipo, cantidad y valor unitario)
    /// y quitar el renglón seleccionado. Agregar limpia el artículo, la cantidad y el valor.
    /// </summary>
    public partial class FrmSubproductosOrden : XtraForm
    {
        /// <summary>
        /// Caption for this form's message boxes, kept apart from the window title, which also
        /// carries the folio.
        /// </summary>
        private const string Titulo = "Subproductos y coproductos";
        /// <summary>
        /// Restored into lblArticulo after a successful add, so it should stay equal to the
        /// designer's initial text.
        /// </summary>
        private const string TextoInstruccion = "Escriba la clave del artículo y presione Enter (Ctrl+B abre el buscador).";

        private readonly int _idOrden;
        /// <summary>
        /// Zero means no article is chosen. It is set only by a successful search and cleared only
        /// after a successful add.
        /// </summary>
        private int _idArticulo;
        /// <summary>
        /// True only while the last Cargar succeeded. It gates both buttons and the Agregar and
        /// Quitar methods.
        /// </summary>
        private bool _cargado;

        public FrmSubproductosOrden(int idOrden, string folio)
        {
            InitializeComponent();
            _idOrden = idOrden;
            Text = "Subproductos y coproductos — orden " + folio;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Four decimals in both editors match the four-place rounding of the total in Cargar.
            spnCantidad.Properties.Mask.EditMask = "n4";
            spnValor.Properties.Mask.EditMask = "n4";
            TemaTouch.AccionPrincipal(btnAgregar);
            // Acotada y adaptable: notebooks chicas la usan sin cortarse los botones.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmSubproductosOrden_Load(object sender, EventArgs e) { Cargar(); }
        private void btnBuscar_Click(object sender, EventArgs e) { BuscarArticulo(); }
        private void btnAgregar_Click(object sender, EventArgs e) { Agregar(); }
        private void btnQuitar_Click(object sender, EventArgs e) { Quitar(); }
        private void btnCerrar_Click(object sender, EventArgs e) { Close(); }

        private void txtArticulo_KeyDown(object sender, KeyEventArgs e)
        {
            // The selector opens prefilled with the typed text. A pick writes its key and runs the
            // normal search. The key press is suppressed even when cancelled, so the shortcut's
            // character never lands in the box.
            if (SelectorArticulos.EsAtajo(e))
            {
                var elegido = SelectorArticulos.Mostrar(this, txtArticulo.Text, SelectorArticulos.Ambito.Todos);
                if (elegido != null)
                {
                    txtArticulo.Text = elegido.Clave;
                    BuscarArticulo();
                }
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                // Enter runs the same lookup as the Buscar button.
                BuscarArticulo();
                e.Handled = true;
            }
        }
        private void grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // Runs after every rebind, so the Id column stays hidden and the total stays in
            // currency format after each reload.
            if (grid.Columns["Id"] != null) grid.Columns["Id"].Visible = false;
            var colTotal = grid.Columns["Valor total"];
            if (colTotal != null)
            {
                colTotal.DefaultCellStyle.Format = "$#,##0.00";
                colTotal.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        // ----- datos -------------------------------------------------------
        private void Cargar()
        {
            try
            {
                var tabla = new DataTable();
                tabla.Columns.Add("Id", typeof(int));
                tabla.Columns.Add("Tipo", typeof(string));
                tabla.Columns.Add("Clave", typeof(string));
                tabla.Columns.Add("Artículo", typeof(string));
                tabla.Columns.Add("Cantidad", typeof(decimal));
                tabla.Columns.Add("Valor unitario", typeof(decimal));
                tabla.Columns.Add("Valor total", typeof(decimal));
                // The total is computed here, not read from the service. For example, 3 × 0.33335
                // = 1.00005 rounds away from zero to 1.0001.
                foreach (var l in ProduccionResultadosService.Listar(_idOrden, soloExtra: true))
                    tabla.Rows.Add(l.IdResultado, l.Tipo, l.Clave, l.Nombre, l.Cantidad,
                        l.CostoUnitario, decimal.Round(l.Cantidad * l.CostoUnitario, 4, MidpointRounding.AwayFromZero));
                grid.DataSource = tabla;
                if (grid.Columns["Id"] != null) grid.Columns["Id"].Visible = false;
                _cargado = true;
            }
            catch (Exception ex)
            {
                // On failure the grid is emptied, so the buttons cannot act on rows from an
                // earlier load.
                _cargado = false;
                grid.DataSource = null;
                ErroresUi.Mostrar(this, "FrmSubproductosOrden.Cargar", "No se pudieron cargar los subproductos y coproductos de la orden.", ex, $"IdOrden={_idOrden}");
            }
            finally
            {
                // Running in finally keeps both buttons in step with _cargado on both the success
                // and failure paths.
                btnAgregar.Enabled = _cargado;
                btnQuitar.Enabled = _cargado;
            }
        }

        // ----- artículo ----------------------------------------------------
        private void BuscarArticulo()
        {
            try
            {
                var art = RecetasProduccionService.BuscarArticulo(txtArticulo.Text);
                // When no article is found, _idArticulo keeps whatever value it had before.
                if (art == null)
                {
                    XtraMessageBox.Show(this, "No se encontró un artículo con esa clave o código.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _idArticulo = art.IdArticuloInsumo;
                lblArticulo.Text = art.Clave + " · " + art.Nombre;
                // The accent colour marks a confirmed article. Agregar turns it off again by
                // clearing UseForeColor.
                lblArticulo.Appearance.ForeColor = TemaTouch.Acento;
                lblArticulo.Appearance.Options.UseForeColor = true;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmSubproductosOrden.BuscarArticulo", "No se pudo buscar el artículo.", ex, $"texto={txtArticulo.Text}");
            }
        }

        // ----- alta / baja -------------------------------------------------
        private void Agregar()
        {
            if (!_cargado) return;
            // Lets the user type a key and press Agregar without Enter, because the search runs
            // here first.
            if (_idArticulo <= 0)
            {
                BuscarArticulo();
                if (_idArticulo <= 0) return;
            }
            // Only the quantity must be positive; the unit value may stay at zero.
            if (spnCantidad.Value <= 0)
            {
                XtraMessageBox.Show(this, "Capture la cantidad: debe ser mayor que cero.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                spnCantidad.Focus();
                return;
            }
            try
            {
                var tipo = cboTipo.SelectedItem?.ToString() ?? "Subproducto";
                ProduccionResultadosService.Agregar(_idOrden, _idArticulo, tipo, spnCantidad.Value, spnValor.Value);   // valor opcional
                // The fields are cleared only after the service call returns. If it throws, the
                // input stays so the user can retry.
                _idArticulo = 0;
                txtArticulo.Text = "";
                spnCantidad.Value = 0;
                spnValor.Value = 0;
                lblArticulo.Text = TextoInstruccion;
                lblArticulo.Appearance.Options.UseForeColor = false;
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmSubproductosOrden.Agregar", "No se pudo agregar el subproducto o coproducto.", ex, $"IdOrden={_idOrden}, IdArticulo={_idArticulo}");
            }
        }

        private void Quitar()
        {
            if (!_cargado) return;
            // With no current row, or a row not backed by the DataTable, nothing happens.
            if (!(grid.CurrentRow?.DataBoundItem is DataRowView fila)) return;
            try
            {
                // Deletes immediately by the hidden Id column, with no confirmation, and then
                // reloads.
                ProduccionResultadosService.Eliminar(Convert.ToInt32(fila.Row["Id"]));
                Cargar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmSubproductosOrden.Quitar", "No se pudo quitar el renglón.", ex, $"IdOrden={_idOrden}");
            }
        }
    }
}
