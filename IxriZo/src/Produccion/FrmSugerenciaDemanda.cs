using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Asistente de producción por demanda: sugiere cuánto producir de cada producto
    /// terminado con receta activa, calculando el consumo diario por ventas (movimientos
    /// de inventario al cobrar) y restando la existencia y lo producido en camino, para
    /// cubrir los días que el Jefe de Producción elija. Un clic crea las órdenes sugeridas
    /// en estado Planeada para que él las revise y las lleve a producción.
    /// </summary>
    public sealed partial class FrmSugerenciaDemanda : XtraForm
    {
        public FrmSugerenciaDemanda()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnCrear);

            // Ajuste al marco en equipos bajos: filtros y tabla se reacomodan en vez de cortarse.
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        // Selecciones como Int32 (0 = sin selección; un Id de almacén nunca es 0).
        private int AlmPT => luAlmPT.EditValue != null && luAlmPT.EditValue != DBNull.Value ? Convert.ToInt32(luAlmPT.EditValue) : 0;
        /// <summary>
        /// Both lookups share one DataTable, so they always list the same warehouses.
        /// </summary>
        private int AlmIns => luAlmIns.EditValue != null && luAlmIns.EditValue != DBNull.Value ? Convert.ToInt32(luAlmIns.EditValue) : 0;
        private bool _consultando;

        private const string Titulo = "Asistente por demanda";
        private const string TextoCalcular = "Calcular";

        /// <summary>Carga los almacenes en los filtros.</summary>
        private void FrmSugerenciaDemanda_Load(object sender, EventArgs e)
        {
            try
            {
                // Inactive warehouses are listed too, so one that was deactivated can still be
                // chosen.
                var almacenes = InventarioService.ObtenerAlmacenes(soloTiendaActual: false);
                var tabla = new DataTable();
                tabla.Columns.Add("IdAlmacen", typeof(int));
                tabla.Columns.Add("Nombre", typeof(string));
                foreach (var a in almacenes)
                    tabla.Rows.Add(a.IdAlmacen, string.IsNullOrWhiteSpace(a.Descripcion) ? a.Clave : a.Descripcion);

                luAlmPT.Properties.DataSource = tabla;
                luAlmIns.Properties.DataSource = tabla;
                // The first warehouse is preselected in both filters; with an empty list both stay
                // at 0 and Calcular asks for a selection.
                if (tabla.Rows.Count > 0)
                {
                    luAlmPT.EditValue = tabla.Rows[0]["IdAlmacen"];
                    luAlmIns.EditValue = tabla.Rows[0]["IdAlmacen"];
                }
                else
                {
                    lblEstado.Text = "No se encontraron almacenes. Si la red de la tienda está caída la lista también sale vacía: revise la conexión y vuelva a abrir esta pantalla.";
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmSugerenciaDemanda.Load", "No se pudo cargar la lista de almacenes.", ex, null);
            }
        }

        private void btnCalcular_Click(object sender, EventArgs e) => Calcular();

        private void btnCrear_Click(object sender, EventArgs e) => CrearOrdenes();

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Oculta el Id del producto (se usa al crear órdenes y se lee por su nombre de columna).
        /// Se hace en este evento porque las columnas se generan al asignar el DataSource.
        /// </summary>
        private void grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // Checked for null because the event also fires when DataSource is set to null and the
            // columns are gone.
            if (grid.Columns["IdArticulo"] != null)
                grid.Columns["IdArticulo"].Visible = false;
        }

        /// <summary>
        /// Runs on the UI thread; after the await it resumes there, so the grid and labels can be
        /// touched directly. _consultando stops a second click from starting a parallel
        /// calculation.
        /// </summary>
        private async void Calcular()
        {
            if (_consultando) return;
            int almPT = AlmPT;
            // Only the finished-product warehouse is needed to calculate; the supplies warehouse
            // is checked later, when orders are created.
            if (almPT <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione el almacén de producto terminado y vuelva a presionar Calcular.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The spin editors have IsFloatValue false, so the cast drops nothing. Ventana and
            // horizonte range from 1 to 365; lead has no minimum set here.
            int ventana = (int)spnVentana.Value;
            int horizonte = (int)spnHorizonte.Value;
            int lead = (int)spnLead.Value;

            _consultando = true;
            btnCalcular.Enabled = false;
            btnCrear.Enabled = false;
            btnCalcular.Text = "Calculando…";
            lblEstado.Text = "Calculando…";
            UseWaitCursor = true;
            try
            {
                // Consulta fuera del hilo de UI.
                var sugerencias = await Task.Run(() => ProduccionDemandaService.Obtener(almPT, ventana, horizonte, lead));
                // The form may have been closed while the query ran; touching controls after
                // disposal would throw, so the result is dropped.
                if (IsDisposed) return;

                var tabla = new DataTable();
                tabla.Columns.Add("IdArticulo", typeof(int));
                tabla.Columns.Add("Clave", typeof(string));
                tabla.Columns.Add("Producto", typeof(string));
                tabla.Columns.Add("Vendido", typeof(decimal));
                tabla.Columns.Add("Consumo/día", typeof(decimal));
                tabla.Columns.Add("Existencia", typeof(decimal));
                tabla.Columns.Add("En camino", typeof(decimal));
                tabla.Columns.Add("Cobertura (días)", typeof(decimal));
                tabla.Columns.Add("Sugerido", typeof(decimal));
                foreach (var s in sugerencias)
                    tabla.Rows.Add(s.IdArticulo, s.Clave, s.Nombre, s.VendidoPeriodo, s.ConsumoDiario, s.Existencia, s.EnCamino, s.DiasCobertura, s.Sugerido);

                grid.DataSource = tabla;
                int conSugerencia = sugerencias.Count(s => s.Sugerido > 0);
                lblEstado.Text = sugerencias.Count == 0
                    ? "No hay productos terminados con receta activa para sugerir."
                    : $"{sugerencias.Count:n0} producto(s) terminado(s) con receta activa; {conSugerencia:n0} con producción sugerida " +
                      $"(ventas de los últimos {ventana} días, para cubrir {horizonte} más {lead} de reposición).";
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // Se vacía la tabla para no dejar cifras de un cálculo anterior; así "Crear" queda desactivado.
                grid.DataSource = null;
                string fol = IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmSugerenciaDemanda.Calcular",
                    "No se pudieron calcular las sugerencias de producción.", ex,
                    $"almacén {almPT}, ventana {ventana}, horizonte {horizonte}, reposición {lead}");
                lblEstado.Text = $"No se pudo calcular (folio {fol}). Vuelva a presionar Calcular.";
            }
            finally
            {
                // Reset outside the IsDisposed check so the flag is always released, even when the
                // form was closed during the query.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnCalcular.Text = TextoCalcular;
                    btnCalcular.Enabled = true;
                    // Crear is enabled only when the grid holds a DataTable; the catch sets
                    // DataSource to null, so a failed calculation leaves it disabled.
                    btnCrear.Enabled = grid.DataSource is DataTable;   // solo si el cálculo terminó
                }
            }
        }

        private void CrearOrdenes()
        {
            // No se crean órdenes mientras un cálculo está en curso y el DataSource puede reasignarse.
            if (_consultando) return;
            // Se verifica antes de mostrar siquiera la confirmación: nadie sin este permiso recibe el
            // diálogo de "Se crearán N órdenes" ni el mensaje final. El botón de Crear además se
            // desactiva hasta presionar Calcular.
            if (!RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_CREAR", "Crear órdenes de producción"))
                return;

            // Re-read from the grid rather than from the last result, so the orders match exactly
            // what is shown.
            if (!(grid.DataSource is DataTable tabla)) return;
            // Both warehouses are read again at creation time; a warehouse changed after Calcular
            // is used as it stands now, and the figures are not recalculated.
            if (AlmIns <= 0 || AlmPT <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione los almacenes de insumos y de producto terminado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only rows with Sugerido above zero become orders; with five rows of which two
            // suggest 0, three orders are created.
            var filas = tabla.Rows.Cast<DataRow>().Where(r => Convert.ToDecimal(r["Sugerido"]) > 0).ToList();
            if (filas.Count == 0)
            {
                XtraMessageBox.Show(this, "No hay sugerencias mayores a cero.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (XtraMessageBox.Show(this, $"Se crearán {filas.Count} orden(es) de producción (estado Planeada). ¿Continuar?", "Crear órdenes",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int creadas = 0;
            var problemas = new List<string>();
            // With no current user the orders are sent with user 0; a store Id of 0 or less is
            // sent as null.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
            int? idTienda = Program.IdTienda > 0 ? Program.IdTienda : null;
            // Each order is created on its own; a failure is recorded and the loop continues with
            // the next product.
            foreach (var r in filas)
            {
                try
                {
                    ProduccionOrdenService.CrearOrden(Convert.ToInt32(r["IdArticulo"]), Convert.ToDecimal(r["Sugerido"]),
                        AlmIns, AlmPT, idTienda, idUsuario);
                    creadas++;
                }
                catch (Exception ex)
                {
                    // Las órdenes que sí se crearon se quedan.
                    string nombre = r["Producto"]?.ToString() ?? "";
                    string fol = IxriZo.Diagnostico.ErroresUi.Registrar("FrmSugerenciaDemanda.CrearOrden", ex, $"producto {nombre}");
                    // Only InvalidOperationException shows its message to the user; any other
                    // exception shows only the folio, so internal detail stays in the log.
                    problemas.Add(ex is InvalidOperationException
                        ? $"• {nombre}: {ex.Message} (folio {fol})"
                        : $"• {nombre}: no se pudo crear (folio {fol})");
                }
            }
            string msg = $"Órdenes creadas: {creadas}.";
            // At most 8 problems are listed; with 11 failures the message shows 8 and "… y 3 más".
            if (problemas.Count > 0)
                msg += $"\n\nNo se pudieron crear {problemas.Count}:\n" + string.Join("\n", problemas.Take(8)) +
                       (problemas.Count > 8 ? $"\n… y {problemas.Count - 8} más (cada una con su folio en la bitácora)." : "");
            XtraMessageBox.Show(this, msg, Titulo, MessageBoxButtons.OK, problemas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Recalculates so the new orders count as pending production and their products no
            // longer appear with the same suggestion.
            Calcular();
        }
    }
}
