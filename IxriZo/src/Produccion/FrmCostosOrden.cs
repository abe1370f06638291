/*
 * Lets an operator view, add and remove the labor and indirect cost lines of one production order.
 * On load it fills the work-center combo and then the cost grid. Each add or remove action calls a
 * service and, when the call succeeds, rebuilds the grid and total through Cargar, so the screen
 * is reloaded from the service rather than patched in place. Labor lines are either typed as
 * center × hours or generated from the operations of the finished product's active recipe. Service
 * errors are reported through ErroresUi.Mostrar with the order id as context.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Captura del detalle de costo de una orden de producción: mano de obra por centro
    /// de trabajo e indirectos.
    ///
    /// Un campo, una responsabilidad: cada pregunta del operador (centro, horas,
    /// concepto, monto) se responde con un control propio, visible y etiquetado.
    /// </summary>
    public partial class FrmCostosOrden : XtraForm
    {
        /// <summary>
        /// Caption for the informational messages shown by Aviso.
        /// </summary>
        private const string Titulo = "Costos de la orden";

        /// <summary>
        /// Order id passed to every service call and added to each error context string.
        /// </summary>
        private readonly int _idOrden;
        /// <summary>
        /// A null folio becomes an empty string, so the window title and error context concatenate
        /// without a null.
        /// </summary>
        private readonly string _folio;

        /// <summary>
        /// InitializeComponent runs before ConfigurarUi because both assign Text; the other order
        /// would leave the designer's title in place.
        /// </summary>
        public FrmCostosOrden(int idOrden, string folio)
        {
            InitializeComponent();
            _idOrden = idOrden;
            _folio = folio ?? "";
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Text = "Costos de mano de obra e indirectos — orden " + _folio;
        }

        /// <summary>
        /// Centers load before the list. CargarCentros catches its own errors, so a failure there
        /// does not keep Cargar from running.
        /// </summary>
        private void FrmCostosOrden_Load(object sender, EventArgs e)
        {
            CargarCentros();
            Cargar();
        }

        private void BtnQuitar_Click(object sender, EventArgs e) { Quitar(); }
        private void BtnAgregarMO_Click(object sender, EventArgs e) { AgregarMO(); }
        private void BtnMODesdeRuta_Click(object sender, EventArgs e) { AgregarMODesdeRuta(); }
        private void BtnAgregarIndirecto_Click(object sender, EventArgs e) { AgregarIndirecto(); }
        private void BtnCerrar_Click(object sender, EventArgs e) { Close(); }

        /// <summary>
        /// Oculta la clave primaria del renglón y da formato a importes y horas.
        /// </summary>
        private void Grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // Each lookup by name yields null when the column is absent, for example when a failed
            // load leaves no data source, so that format step is skipped instead of throwing.
            if (_grid.Columns["Id"] is DataGridViewColumn colId) colId.Visible = false;
            // Shows up to four decimals, matching the n4 mask of the hours editor: 1234.25
            // displays as "1,234.25" and 2 as "2".
            if (_grid.Columns["Horas"] is DataGridViewColumn colHoras) colHoras.DefaultCellStyle.Format = "#,##0.####";
            if (_grid.Columns["Monto"] is DataGridViewColumn colMonto) colMonto.DefaultCellStyle.Format = "$#,##0.00";
        }

        private void CargarCentros()
        {
            try
            {
                // The members are set before DataSource so the binding uses them from the start.
                // The value is the center id that AgregarMO reads back.
                _cboCentro.DisplayMember = "Texto";
                _cboCentro.ValueMember = "Id";
                // Each entry shows the name and the hourly cost to two decimals, such as "name
                // (150.00/h)".
                _cboCentro.DataSource = CentrosTrabajoService.Listar(true)
                    .Select(c => new ElementoLista<int, string>(c.IdCentroTrabajo, $"{c.Nombre} ({c.CostoHora:N2}/h)"))
                    .ToList();
            }
            catch (Exception ex)
            {
                // After this failure the combo has no items and AgregarMO stops at its center
                // check, which is what this message tells the operator.
                ErroresUi.Mostrar(this, "FrmCostosOrden.CargarCentros",
                    "No se pudo consultar la lista de centros de trabajo. Los indirectos " +
                    "se pueden capturar; la mano de obra, no mientras la lista no se lea " +
                    "(cierre y vuelva a abrir esta ventana).", ex,
                    $"IdOrden={_idOrden}");
            }
        }

        /// <summary>
        /// Carga la lista y el total. Un error de la base no se presenta como lista vacía:
        /// se anuncia y su folio queda en la etiqueta del total.
        /// </summary>
        private void Cargar()
        {
            try
            {
                // The table is rebuilt on each call with fixed column names, and
                // Grid_DataBindingComplete looks up those names.
                DataTable tabla = new DataTable();
                tabla.Columns.Add("Id", typeof(int));
                tabla.Columns.Add("Tipo", typeof(string));
                tabla.Columns.Add("Concepto", typeof(string));
                tabla.Columns.Add("Centro", typeof(string));
                tabla.Columns.Add("Horas", typeof(decimal));
                tabla.Columns.Add("Monto", typeof(decimal));

                // The total adds the amount of every line, labor and indirect alike. Hours are not
                // summed.
                decimal total = 0m;
                foreach (var c in ProduccionCostosService.Listar(_idOrden))
                {
                    // Missing hours are stored as DBNull, because DataTable cells take DBNull
                    // rather than null; the cell then shows blank.
                    tabla.Rows.Add(c.IdCosto, c.Tipo, c.Concepto, c.CentroNombre,
                        c.Horas.HasValue ? (object)c.Horas.Value : DBNull.Value, c.Monto);
                    total += c.Monto;
                }
                _grid.DataSource = tabla;
                _lblTotal.Text = "Total de mano de obra e indirectos: " + total.ToString("$#,##0.00");
            }
            catch (Exception ex)
            {
                // Clears the grid so stale rows are not taken for current data. The folio returned
                // by Mostrar is then shown in the total label.
                _grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmCostosOrden.Cargar",
                    "No se pudieron consultar los costos capturados de la orden.", ex,
                    $"IdOrden={_idOrden} Folio={_folio}");
                _lblTotal.Text = "No se pudieron consultar los costos de la orden " +
                                 "(folio " + folio + ").";
            }
        }

        private void AgregarMO()
        {
            // Anything other than an int value counts as 0, for example no selection or an empty
            // list, and is rejected before the service is called.
            int idCentro = _cboCentro.SelectedValue is int idC ? idC : 0;
            if (idCentro <= 0)
            {
                Aviso("Seleccione un centro de trabajo (se dan de alta en «Centros de trabajo»).");
                return;
            }
            try
            {
                // The concept is trimmed and may be empty, since its editor prompts "Opcional".
                ProduccionCostosService.AgregarManoObra(
                    _idOrden, _txtConceptoMO.Text.Trim(), idCentro, _spnHoras.Value);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCostosOrden.AgregarMO",
                    "No se pudo agregar la mano de obra.", ex,
                    $"IdOrden={_idOrden} IdCentro={idCentro} Horas={_spnHoras.Value}");
                // Returns before the inputs are cleared, so the typed values stay for a retry.
                return;
            }
            // El centro NO se limpia: en una sesión de captura el siguiente renglón
            // casi siempre es del mismo centro.
            _spnHoras.Value = 0m;
            _txtConceptoMO.Text = "";
            Cargar();
        }

        /// <summary>
        /// Agrega la mano de obra a partir de la ruta: por cada operación con centro y
        /// tiempo estándar, las horas son el tiempo estándar (en minutos) entre 60 por la
        /// cantidad planeada. Pide confirmación antes de agregar los renglones.
        /// </summary>
        private void AgregarMODesdeRuta()
        {
            try
            {
                // Item1 is the finished product id and Item2 the planned quantity. A non-positive
                // value in either stops the method with a notice.
                var pt = ProduccionOrdenService.ObtenerPTyCantidad(_idOrden);
                int idProductoFinal = pt.Item1;
                decimal cantidad = pt.Item2;
                if (idProductoFinal <= 0 || cantidad <= 0m)
                {
                    Aviso("No se pudo leer el producto terminado ni la cantidad planeada de la " +
                          "orden. Vuelva a intentarlo.");
                    return;
                }

                var receta = RecetasProduccionService.ObtenerRecetaActiva(idProductoFinal);
                if (receta == null)
                {
                    Aviso("El producto terminado no tiene receta activa.");
                    return;
                }
                // Only operations with a positive center id and a positive standard time are kept,
                // so the count in the confirmation is the number of lines attempted.
                var operaciones = RecetaOperacionesService.Obtener(receta.IdReceta)
                    .Where(o => o.IdCentroTrabajo.HasValue && o.IdCentroTrabajo.Value > 0
                             && o.TiempoEstandarMin > 0m)
                    .ToList();
                if (operaciones.Count == 0)
                {
                    Aviso("La receta no tiene operaciones con centro de trabajo y tiempo. " +
                          "Defínalas en «Operaciones / ruta».");
                    return;
                }

                if (XtraMessageBox.Show(this,
                        $"Se agregarán {operaciones.Count} renglón(es) de mano de obra " +
                        $"calculados desde la ruta para {cantidad:0.####} unidad(es) planeadas.\n" +
                        "¿Continuar?",
                        "Mano de obra desde la ruta",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                foreach (var op in operaciones)
                {
                    // Minutes per unit divided by 60 times the quantity, rounded to four decimals
                    // away from zero. For example, 45 min and 10 units give 0.75 × 10 = 7.5 hours.
                    decimal horas = decimal.Round(op.TiempoEstandarMin / 60m * cantidad, 4,
                        MidpointRounding.AwayFromZero);
                    // A very small time can round to 0, such as 0.001 min for 1 unit, and that
                    // operation is skipped. The lines added can therefore be fewer than the count
                    // confirmed.
                    if (horas <= 0m) continue;
                    // A blank operation name falls back to "Operación" plus the sequence number.
                    ProduccionCostosService.AgregarManoObra(_idOrden,
                        string.IsNullOrWhiteSpace(op.Nombre) ? $"Operación {op.Secuencia}" : op.Nombre,
                        op.IdCentroTrabajo!.Value, horas);
                }
            }
            catch (Exception ex)
            {
                // Lines are added one at a time, so a failure partway leaves the earlier lines
                // saved. The Cargar call below lets the operator see which ones were added.
                ErroresUi.Mostrar(this, "FrmCostosOrden.AgregarMODesdeRuta",
                    "No se pudo generar la mano de obra desde la ruta. Revise en la lista " +
                    "qué renglones sí se agregaron.", ex,
                    $"IdOrden={_idOrden}");
            }
            // Reached after success or failure, but not after the early returns inside the try
            // block.
            Cargar();
        }

        private void AgregarIndirecto()
        {
            try
            {
                ProduccionCostosService.AgregarIndirecto(
                    _idOrden, _txtConceptoInd.Text.Trim(), _spnMonto.Value);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCostosOrden.AgregarIndirecto",
                    "No se pudo agregar el indirecto.", ex,
                    $"IdOrden={_idOrden} Monto={_spnMonto.Value}");
                return;
            }
            // The inputs are cleared only after a successful add.
            _spnMonto.Value = 0m;
            _txtConceptoInd.Text = "";
            Cargar();
        }

        private void Quitar()
        {
            // No current row, or a row not backed by a DataRowView (for example when the grid has
            // no data source), ends with a notice.
            if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            {
                Aviso("Seleccione en la lista el renglón que desea quitar.");
                return;
            }
            // The Id column is hidden in the grid but is still present in the bound row.
            int id = Convert.ToInt32(drv.Row["Id"]);
            try { ProduccionCostosService.Eliminar(id); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCostosOrden.Quitar",
                    "No se pudo quitar el renglón de costo.", ex,
                    $"IdOrden={_idOrden} IdCosto={id}");
                return;
            }
            Cargar();
        }

        /// <summary>
        /// Shared helper for informational notices, captioned with Titulo.
        /// </summary>
        private void Aviso(string m)
        {
            XtraMessageBox.Show(this, m, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
