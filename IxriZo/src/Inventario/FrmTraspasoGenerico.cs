/*
 * Builds a fabric transfer in which each scanned or searched article leaves the origin warehouse
 * as itself and the summed quantity enters the destination as one generic article. A reading comes
 * from the scanner box or the name search and is resolved by TraspasoGenericoService. It then goes
 * through Agregar, which checks traceability and, for lot or roll articles, assigns concrete
 * pieces in ResolverPiezas before the reading joins _escaneos. A reading with no quantity waits in
 * _pendiente until the operator types one, presses Esc, or scans something else. Every change
 * calls Recalcular, which rebuilds _plan from all readings, validates lots against the chosen
 * origin, repaints grid and totals, and decides whether Aplicar is enabled. Aplicar re-checks
 * everything, confirms, posts through Asentar and clears the readings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Trazabilidad;

namespace IxriZo.Inventario
{
    /// <summary>Traspaso de tela por pistola: lo escaneado sale del almacén de origen como su
    /// artículo y entra al almacén de destino como su artículo genérico.
    ///
    /// Si el artículo maneja lote o rollo, se elige de qué piezas del almacén de origen sale y el
    /// sistema las asienta en los lotes originales.
    ///
    /// La cantidad sale de la etiqueta; si la etiqueta no trae cantidad, se teclea.
    /// Volver a escanear lo mismo SUMA arriba de lo ya escaneado.</summary>
    public sealed class FrmTraspasoGenerico : XtraForm
    {
        /// <summary>
        /// Controls must exist before ConfigurarUi runs, because it builds the new fonts from each
        /// control's current font family.
        /// </summary>
        public FrmTraspasoGenerico()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        #region Estado

        /// <summary>
        /// Complete readings only, in scan order. Scanning the same article again adds another
        /// entry instead of replacing one, which is how repeated scans sum. Each entry's Piezas
        /// also feeds the per-lot availability for later scans, so removing entries frees those lot
        /// quantities again.
        /// </summary>
        private readonly List<EscaneoGenerico> _escaneos = new List<EscaneoGenerico>();
        /// <summary>
        /// Generic-article links loaded by CargarGenericos; lueGenerico's values are their
        /// IdArticuloGenerico.
        /// </summary>
        private List<TraspasoGenericoService.LigaGenerico> _ligas = new List<TraspasoGenericoService.LigaGenerico>();
        /// <summary>
        /// Warehouse id to name, built from the catalog before the franchise filter runs. It is
        /// used in messages and handed to ObtenerLigas.
        /// </summary>
        private Dictionary<int, string> _nombresAlmacen = new Dictionary<int, string>();

        /// <summary>Plan del traspaso tal como está ahora en pantalla.</summary>
        private PlanTraspasoGenerico _plan;

        /// <summary>Lectura que el operador escaneó pero todavía no tiene cantidad: se queda
        /// esperando mientras teclea.</summary>
        private EscaneoGenerico _pendiente;

        /// <summary>Problemas de lotes que solo se ven con el almacén de ORIGEN ya elegido.</summary>
        private List<string> _erroresLotes = new List<string>();

        /// <summary>
        /// Read once at Load; it decides whether the grid gets cost columns and whether lblCosto
        /// shows amounts.
        /// </summary>
        private bool _verCostos;

        #endregion

        #region Carga

        /// <summary>
        /// Enlarges the scanner box and the total label and sets the scanner tooltip; it does not
        /// touch data.
        /// </summary>
        private void ConfigurarUi()
        {
            txtCodigo.Font = new System.Drawing.Font(txtCodigo.Font.FontFamily, 11f, System.Drawing.FontStyle.Bold);
            lblTotal.Font = new System.Drawing.Font(lblTotal.Font.FontFamily, 14f, System.Drawing.FontStyle.Bold);
            txtCodigo.ToolTip =
                "Si la etiqueta trae el peso de la báscula, la cantidad se toma de ahí. " +
                "La etiqueta de un ROLLO manda la pieza completa, salvo que antes teclee cuánto cortar. " +
                "Escanear la misma tela varias veces SUMA: se recorre la bodega pieza por pieza. " +
                "Ctrl+B busca por nombre.";
        }

        /// <summary>
        /// Order matters: the schema probe and the module flag are checked before anything is
        /// loaded. Warehouses load before generics because ObtenerLigas receives the name map. When
        /// either check fails, Close is queued with BeginInvoke so it runs after Load returns
        /// instead of inside it.
        /// </summary>
        private void FrmTraspasoGenerico_Load(object sender, EventArgs e)
        {
            ResultadoSonda esquema = TraspasoGenericoService.SondearEsquema();
            if (!esquema.Disponible)
            {
                SondaEsquema.Avisar(this, esquema, "FrmTraspasoGenerico.Esquema",
                    "Esta base de datos todavía no tiene las tablas del traspaso por artículo genérico.\n\n" +
                    "Vaya a Administración → Verificar / Reparar tablas y vuelva a intentarlo.",
                    "Traspaso genérico", MessageBoxIcon.Warning);
                BeginInvoke(new Action(Close));
                return;
            }

            if (!TraspasoGenericoService.ModuloActivo())
            {
                XtraMessageBox.Show(
                    "El traspaso por artículo genérico está apagado en esta caja.\n\n" +
                    "Se enciende en Configuración → Rollos / Telas.",
                    "Traspaso genérico", MessageBoxButtons.OK, MessageBoxIcon.Information);
                BeginInvoke(new Action(Close));
                return;
            }

            // Cost permission is fixed here; changing it later needs the form reopened.
            _verCostos = CostosVisibles.Permitido();
            CargarAlmacenes();
            CargarGenericos();

            // With no links the form stays open, so the operator can still configure them through
            // the Artículos genéricos button.
            if (_ligas.Count == 0)
            {
                XtraMessageBox.Show(
                    "No hay ningún artículo genérico configurado.\n\n" +
                    "Primero hay que decir qué artículo genérico se alimenta de qué categoría: " +
                    "botón «Artículos genéricos…» (o Catálogos → Del negocio → Artículos genéricos).",
                    "Traspaso genérico", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Sets the initial labels and leaves Aplicar disabled, since nothing is scanned yet.
            Recalcular();
        }

        /// <summary>
        /// Focus goes to the scanner box so the first trigger pull lands there.
        /// </summary>
        private void FrmTraspasoGenerico_Shown(object sender, EventArgs e)
        {
            txtCodigo.Focus();
        }

        /// <summary>Al elegir el genérico se acomoda el origen: si la liga tiene un único origen
        /// configurado y aún no se escaneó nada, se propone ese almacén. Después de haber escaneado
        /// ya no se forza nada.</summary>
        private void LueGenerico_EditValueChanged(object sender, EventArgs e)
        {
            // Proposes the origin only while nothing is scanned, the link has a single origin
            // (OrigenUnico > 0), and that origin is not already selected. For example, OrigenUnico
            // 3 with no origin chosen sets 3, but only if row id 3 survived the franchise filter
            // in the lookup's table.
            TraspasoGenericoService.LigaGenerico liga = LigaSeleccionada();
            if (liga != null && _escaneos.Count == 0 && liga.OrigenUnico > 0 && IdDe(lueOrigen) != liga.OrigenUnico)
            {
                DataTable dtOrigen = lueOrigen.Properties.DataSource as DataTable;
                // Setting EditValue fires LueOrigen_EditValueChanged, which also recalculates, so
                // Recalcular runs twice on this path.
                if (dtOrigen != null && dtOrigen.Select("id = " + liga.OrigenUnico).Length > 0)
                    lueOrigen.EditValue = liga.OrigenUnico;
            }
            Recalcular();
        }

        /// <summary>
        /// Origin changes matter to the plan and to lot validation, which only run once an origin
        /// is chosen.
        /// </summary>
        private void LueOrigen_EditValueChanged(object sender, EventArgs e) { Recalcular(); }

        private void LueDestino_EditValueChanged(object sender, EventArgs e) { Recalcular(); }

        /// <summary>
        /// A reading waiting for its quantity takes precedence over a new scan.
        /// </summary>
        private void BtnAgregar_Click(object sender, EventArgs e)
        {
            if (_pendiente != null) { AgregarPendiente(); return; }
            Escanear();
        }

        private void BtnBuscar_Click(object sender, EventArgs e) { BuscarArticulo(); }

        private void BtnQuitar_Click(object sender, EventArgs e) { QuitarRenglon(); }

        private void BtnLimpiar_Click(object sender, EventArgs e) { LimpiarTodo(); }

        private void BtnAplicar_Click(object sender, EventArgs e) { Aplicar(); }

        private void BtnCerrar_Click(object sender, EventArgs e) { Close(); }

        /// <summary>Hay escaneos sin aplicar: no se cierra la pantalla en silencio, porque el
        /// operador creyó que ya los había movido. Se le pregunta.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close that is already cancelled or caused by Windows shutdown passes straight
            // through. The prompt defaults to No, so a stray Enter keeps the readings.
            if (!e.Cancel && e.CloseReason != CloseReason.WindowsShutDown &&
                (_escaneos.Count > 0 || _pendiente != null))
            {
                var r = XtraMessageBox.Show(this,
                    "Hay " + _escaneos.Count + " lectura(s) escaneadas que NO se han aplicado.\n\n" +
                    "¿Cerrar y descartarlas?", "Traspaso sin aplicar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Ctrl+B works from any control on the form. Esc is consumed only when a reading is
        /// pending; otherwise it goes on to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.B))
            {
                BuscarArticulo();
                return true;
            }
            if (keyData == Keys.Escape && _pendiente != null)
            {
                Avisar("Se canceló «" + _pendiente.Descripcion + "».");
                _pendiente = null;
                Recalcular();
                txtCodigo.Focus();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Called at Load and again after the generic-article dialog closes. The previous selection
        /// is kept if its link still exists; otherwise a lone link is selected automatically, else
        /// nothing. Setting EditValue fires LueGenerico_EditValueChanged.
        /// </summary>
        private void CargarGenericos()
        {
            int previo = IdDe(lueGenerico);
            _ligas = TraspasoGenericoService.ObtenerLigas(_nombresAlmacen);

            DataTable dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Texto", typeof(string));
            // Each item shows the generic description followed by its categories; the Id column is
            // hidden below.
            foreach (var liga in _ligas)
                dt.Rows.Add(liga.IdArticuloGenerico,
                    liga.Descripcion + "   ←  " + liga.TextoCategorias);

            lueGenerico.Properties.DataSource = dt;
            lueGenerico.Properties.DisplayMember = "Texto";
            lueGenerico.Properties.ValueMember = "Id";
            lueGenerico.Properties.PopulateColumns();
            if (lueGenerico.Properties.Columns["Id"] != null)
                lueGenerico.Properties.Columns["Id"].Visible = false;
            lueGenerico.Properties.ShowHeader = false;

            if (previo > 0 && _ligas.Any(l => l.IdArticuloGenerico == previo))
                lueGenerico.EditValue = previo;
            else if (_ligas.Count == 1)
                lueGenerico.EditValue = _ligas[0].IdArticuloGenerico;
            else
                lueGenerico.EditValue = null;
        }

        /// <summary>
        /// A catalog failure is logged and treated as an empty table, so the form still opens with
        /// empty lookups.
        /// </summary>
        private void CargarAlmacenes()
        {
            DataTable almacenes;
            try
            {
                almacenes = FrmMovimientoInventario.ObtenerCatalogoAlmacenes();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmTraspasoGenerico] CargarAlmacenes: " + ex.Message, ex);
                almacenes = new DataTable();
            }

            // Names are taken before filtering, so messages can still name warehouses the filter
            // later removes.
            _nombresAlmacen = TraspasoGenericoService.NombresDeAlmacenes(almacenes);

            // The empty warning checks the unfiltered catalog.
            if (almacenes.Rows.Count == 0)
                XtraMessageBox.Show("No se encontraron almacenes activos.", "Almacenes",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

            FranquiciaReportGuard.FiltrarCatalogoAlmacenes(almacenes, "id");
            ConfigurarLue(lueOrigen, almacenes);
            // Destination gets its own copy of the already filtered table, so the two lookups do
            // not share one DataTable.
            ConfigurarLue(lueDestino, almacenes.Copy());

            // El origen lo marca el almacén predeterminado; si no se puede, queda sin selección y
            // el usuario elige.
            try { AlmacenPredeterminado.Aplicar(lueOrigen, almacenes); } catch { }
        }

        /// <summary>
        /// Display column fallback: DESCRIPCION, else Nombre, else the second column, else id
        /// itself. ValueMember is always "id", which IdDe converts to int.
        /// </summary>
        private static void ConfigurarLue(LookUpEdit lue, DataTable dt)
        {
            string col = dt.Columns.Contains("DESCRIPCION") ? "DESCRIPCION"
                       : dt.Columns.Contains("Nombre") ? "Nombre"
                       : dt.Columns.Count > 1 ? dt.Columns[1].ColumnName : "id";

            lue.Properties.DataSource = dt;
            lue.Properties.DisplayMember = col;
            lue.Properties.ValueMember = "id";
            lue.Properties.PopulateColumns();
            if (lue.Properties.Columns.Count > 0 && lue.Properties.Columns["id"] != null)
                lue.Properties.Columns["id"].Visible = false;
        }

        #endregion

        #region Artículos genéricos

        /// <summary>
        /// Requires the same permission as the transfer itself. Afterwards links are reloaded and
        /// the plan recalculated, since categories or origins may have changed in the dialog.
        /// </summary>
        private void BtnGenericos_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Artículos genéricos"))
                return;

            using (FrmArticulosGenericos frm = new FrmArticulosGenericos())
            {
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.ShowDialog(this);
            }

            CargarGenericos();
            Recalcular();
            txtCodigo.Focus();
        }

        #endregion

        #region Escaneo

        private void TxtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress keeps Enter from also reaching the text box as a key press.
            e.Handled = e.SuppressKeyPress = true;
            Escanear();
        }

        /// <summary>
        /// Enter here either completes the pending reading, or scans a code that was typed before
        /// the quantity, or just returns focus to the scanner box.
        /// </summary>
        private void SpnCantidad_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            if (_pendiente != null) { AgregarPendiente(); return; }
            if (!string.IsNullOrWhiteSpace(txtCodigo.Text)) { Escanear(); return; }
            txtCodigo.Focus();
        }

        /// <summary>Resuelve lo que leyó la pistola con la cantidad tecleada y lo agrega. Si no hay
        /// ni peso ni cantidad, el escaneo se queda pendiente y le pide la cantidad.</summary>
        private void Escanear()
        {
            string leido = (txtCodigo.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(leido))
            {
                txtCodigo.Focus();
                return;
            }

            DescartarPendiente();

            if (LigaSeleccionada() == null)
            {
                Avisar("Primero elija el artículo genérico al que va a entrar la mercancía.");
                lueGenerico.Focus();
                return;
            }

            // The typed quantity travels with the scan; Agregar resets it after use unless the
            // quantity came from the scale.
            EscaneoGenerico esc = TraspasoGenericoService.ResolverEscaneo(leido, spnCantidad.Value);
            Resultado r = Agregar(esc);
            if (r == Resultado.FaltaCantidad)
            {
                EsperarCantidad(esc);
                txtCodigo.Text = string.Empty;
                return;
            }

            if (r == Resultado.Agregado)
            {
                txtCodigo.Text = string.Empty;
                txtCodigo.Focus();
            }
            else
            {
                txtCodigo.SelectAll();
                txtCodigo.Focus();
            }
        }

        /// <summary>Búsqueda por nombre, limitada a las categorías del genérico que pueden salir del
        /// origen elegido.</summary>
        private void BuscarArticulo()
        {
            TraspasoGenericoService.LigaGenerico liga = LigaSeleccionada();
            if (liga == null)
            {
                Avisar("Primero elija el artículo genérico al que va a entrar la mercancía.");
                lueGenerico.Focus();
                return;
            }

            int origen = IdDe(lueOrigen);

            // Las categorías que sí se puede mandar SALIENDO del origen elegido.
            List<int> idsCategoria = null;
            string texto = null;
            // When categories are required, only those the link allows from the current origin are
            // offered. If none qualify, MotivoOrigen's reason is shown and no selector opens.
            // Otherwise both values stay null.
            if (TraspasoGenericoService.Opciones().ExigeCategoria)
            {
                var legibles = liga.Categorias.Where(c => c.PermiteOrigen(origen)).ToList();
                if (legibles.Count == 0)
                {
                    Avisar(TraspasoGenericoPlan.MotivoOrigen(liga.Categorias, origen));
                    return;
                }

                // Duplicate ids and names are collapsed; the label reads "la categoría X" for one
                // and "las categorías X, Y" for several.
                idsCategoria = legibles.Select(c => c.IdCategoria).Distinct().ToList();
                List<string> nombres = legibles.Select(c => c.NombreCategoria).Distinct().ToList();
                texto = (nombres.Count == 1 ? "la categoría " : "las categorías ")
                    + string.Join(", ", nombres);
            }

            // Any text already in the scanner box is passed to the selector as its starting
            // search.
            var escogido = SelectorArticulos.Mostrar(this, (txtCodigo.Text ?? string.Empty).Trim(),
                SelectorArticulos.Ambito.Todos, idsCategoria, texto);
            if (escogido == null || escogido.IdArticulo <= 0)
            {
                txtCodigo.Focus();
                return;
            }

            // The pending reading is dropped only after an article was actually picked, so
            // cancelling the selector keeps it.
            DescartarPendiente();

            // A blank name falls back to the article key.
            string nombre = string.IsNullOrWhiteSpace(escogido.Nombre) ? escogido.Clave : escogido.Nombre;
            EscaneoGenerico esc = TraspasoGenericoService.ResolverArticulo(escogido.IdArticulo,
                escogido.Clave, nombre, spnCantidad.Value);
            Resultado r = Agregar(esc);
            if (r == Resultado.FaltaCantidad)
            {
                EsperarCantidad(esc);
                txtCodigo.Text = string.Empty;
                return;
            }
            // On rejection the text is left as it is instead of being selected as in Escanear.
            if (r == Resultado.Agregado) txtCodigo.Text = string.Empty;
            txtCodigo.Focus();
        }

        /// <summary>Dejó la pieza esperando: sin cantidad no se puede armar el plan.</summary>
        private void EsperarCantidad(EscaneoGenerico esc)
        {
            _pendiente = esc;
            Recalcular();
            spnCantidad.Focus();
            spnCantidad.SelectAll();
        }

        /// <summary>Le pone a la pieza pendiente la cantidad que el operador tecleó, multiplicada
        /// por el factor de la lectura.</summary>
        private void AgregarPendiente()
        {
            EscaneoGenerico esc = _pendiente;
            if (esc == null) return;

            spnCantidad.DoValidate();
            decimal cantidad = spnCantidad.Value;
            if (cantidad <= 0)
            {
                Avisar("Escriba la cantidad de «" + esc.Descripcion + "» (mayor que cero) y " +
                       "presione Enter. Esc para soltarlo.");
                spnCantidad.SelectAll();
                return;
            }

            decimal factor = esc.Factor > 0 ? esc.Factor : 1m;
            esc.Cantidad = cantidad * factor;

            // Pending is cleared before Agregar, so a rejection drops the reading; a renewed
            // FaltaCantidad puts it back through EsperarCantidad.
            _pendiente = null;
            if (Agregar(esc) == Resultado.FaltaCantidad) { EsperarCantidad(esc); return; }
            // Needed even though Agregar recalculates on success: after a rejection it clears the
            // waiting prompt.
            Recalcular();
            txtCodigo.Focus();
        }

        /// <summary>
        /// The notice tells the operator the earlier reading was lost because a new one started.
        /// </summary>
        private void DescartarPendiente()
        {
            if (_pendiente == null) return;
            Avisar("Se descartó «" + _pendiente.Descripcion + "»: no se le puso cantidad.");
            _pendiente = null;
        }

        /// <summary>
        /// Agregado means the reading joined _escaneos; FaltaCantidad means it is held; Rechazado
        /// means it is dropped with a notice.
        /// </summary>
        private enum Resultado { Agregado, FaltaCantidad, Rechazado }

        /// <summary>
        /// Checks run in this order: resolver error, mismatched-label confirmation (default No),
        /// traceability lookup, then either the lot path or the quantity check. Lot articles skip
        /// the zero-quantity test because ResolverPiezas decides their quantity.
        /// </summary>
        private Resultado Agregar(EscaneoGenerico esc)
        {
            if (!esc.EsValido)
            {
                Avisar(esc.Error);
                return Resultado.Rechazado;
            }

            if (esc.Advertencia.Length > 0)
            {
                if (XtraMessageBox.Show(esc.Advertencia + "\n\n¿Continuar con el artículo del rollo?",
                        "La etiqueta no corresponde", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return Resultado.Rechazado;
            }

            // Se averigua si el artículo maneja lote o rollo antes de aceptarlo.
            TraspasoGenericoService.TrazabilidadArticulo tz =
                TraspasoGenericoService.Trazabilidad(esc.IdArticulo);
            if (tz.Error.Length > 0) { Avisar(tz.Error); return Resultado.Rechazado; }
            esc.ManejaLote = tz.ManejaLote;
            esc.PorRollo = tz.PorRollo;

            if (esc.ManejaLote)
            {
                if (!ResolverPiezas(esc)) return Resultado.Rechazado;
            }
            else if (esc.Cantidad <= 0)
            {
                // La etiqueta no traía cantidad y el operador no la tecleó: no se rechaza, se le
                // pide teclearla.
                Avisar("'" + esc.Descripcion + "': el código no trae peso y no se tecleó cantidad. " +
                       "Escriba la cantidad y presione Enter (Esc para soltarlo).");
                return Resultado.FaltaCantidad;
            }

            // Solo entra a la lista la lectura que ya quedó completa.
            _escaneos.Add(esc);
            // Resetting the spinner keeps a typed quantity from carrying over into the next scan.
            if (!esc.DesdeBascula) spnCantidad.Value = 0;
            Recalcular();
            return Resultado.Agregado;
        }

        /// <summary>Reparte lo escaneado entre las piezas de lote del origen, descontando a cada
        /// pieza lo que ya traen los escaneos anteriores de este mismo plan. Si no hay piezas de
        /// lote con saldo en el origen, se ofrece mandarla sin lote.</summary>
        private bool ResolverPiezas(EscaneoGenerico esc)
        {
            // Lots are looked up per origin, so no piece can be chosen without one.
            int origen = IdDe(lueOrigen);
            if (origen <= 0)
            {
                Avisar("«" + esc.Descripcion + "» maneja lote o rollo: primero elija de qué almacén " +
                       "sale, que es de donde se toma la pieza.");
                lueOrigen.Focus();
                return false;
            }

            string nombreAlmacen = _nombresAlmacen.TryGetValue(origen, out string n0)
                ? n0 : ("almacén " + origen);

            (List<Lote> lotes, string error) = TraspasoGenericoService.LotesEnOrigen(
                esc.IdArticulo, origen, esc.PorRollo);
            if (error.Length > 0) { Avisar(error); return false; }

            // Cuánto de cada lote ya traen los escaneos anteriores.
            var porLote = LotesTraspasoGenerico.AsignadoPorLote(_escaneos.SelectMany(x => x.Piezas));

            var disponibles = new List<Lote>();
            foreach (Lote l in lotes)
            {
                porLote.TryGetValue(l.IdLote, out decimal yaAsignado);
                decimal disponible = LotesTraspasoGenerico.Restante(l.CantidadActual, yaAsignado);
                if (disponible <= 0) continue;
                // The dialogs see the copy holding the remaining quantity, not the book figure.
                disponibles.Add(ConDisponible(l, disponible));
            }

            if (esc.IdLoteEscaneado > 0)
            {
                // La pieza viene etiquetada: no hay nada que elegir, pero sí hay que cuidar que no
                // exceda a lo que le queda.
                Lote enEsta = disponibles.FirstOrDefault(l => l.IdLote == esc.IdLoteEscaneado);
                if (enEsta == null)
                {
                    Avisar("La pieza escaneada de «" + esc.Descripcion + "» no está en «" + nombreAlmacen +
                           "» o ya se asignó completa a este traspaso.");
                    return false;
                }

                // Zero means take the whole remainder: with 18 left, typing 0 assigns 18 and
                // typing 20 is refused.
                decimal asignar = esc.Cantidad > 0 ? esc.Cantidad : enEsta.CantidadActual;
                if (asignar > enEsta.CantidadActual)
                {
                    Avisar("A la pieza " + enEsta.NumeroLote + " le quedan " +
                           enEsta.CantidadActual.ToString("N4") + " y se tecleó " +
                           asignar.ToString("N4") + ".");
                    return false;
                }

                esc.Piezas.Add(new PiezaLote(enEsta.IdLote, enEsta.NumeroLote, asignar, esc.PorRollo));
                esc.Cantidad = asignar;
                return true;
            }

            if (disponibles.Count == 0)
            {
                // Sin piezas con saldo: se ofrece mandarla sin lote.
                DialogResult r = XtraMessageBox.Show(
                    "«" + esc.Descripcion + "» maneja lote o rollo y no tiene piezas con existencia " +
                    "en «" + nombreAlmacen + "» (o ya se asignaron todas a este traspaso).\n\n" +
                    "¿Mandarla SIN lote? El lote no se va a descontar: su libro seguirá diciendo que la " +
                    "tela está donde estaba. Lo correcto es capturar sus piezas antes de traspasar.",
                    "Sin piezas en el almacén de origen", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return false;

                // The lot-less piece needs an explicit quantity, since there is no lot to take it
                // from.
                if (esc.Cantidad <= 0)
                {
                    Avisar("'" + esc.Descripcion + "': teclee la cantidad y vuelva a escanear.");
                    return false;
                }
                // IdLote 0 marks a piece with no lot; DescribirPiezas lists it as "sin lote".
                esc.Piezas.Add(new PiezaLote(0, string.Empty, esc.Cantidad, false));
                return true;
            }

            // The roll dialog gets the available rolls, the wanted quantity and the article's roll
            // options. Cancelling or returning no cuts rejects the reading; otherwise the summed
            // cut metres replace the scanned quantity.
            if (esc.PorRollo)
            {
                using (var sel = new FrmSeleccionarRollo(disponibles, esc.Cantidad,
                    RolloService.ObtenerOpciones(esc.IdArticulo), esc.Descripcion, 0))
                {
                    if (sel.ShowDialog(this) != DialogResult.OK || sel.Plan.Cortes.Count == 0)
                        return false;

                    foreach (CorteRollo c in sel.Plan.Cortes)
                        esc.Piezas.Add(new PiezaLote(c.IdLote, c.NumeroRollo, c.Metros, true));
                    // Lo que se corta manda.
                    esc.Cantidad = esc.Piezas.Sum(p => p.Cantidad);
                    return esc.Cantidad > 0;
                }
            }

            // Each round offers the lots not used yet. The loop stops on cancel, when no lots are
            // left, when the wanted quantity is met within 0.00005, or after one piece if the
            // reading had no quantity. Example: wanting 25 from lots of 10 and 20 takes 10, then
            // min(15, 20) = 15, leaving 0.
            decimal faltan = esc.Cantidad;
            var usados = new HashSet<int>();

            while (true)
            {
                // Cada lote se ofrece una sola vez.
                List<Lote> candidatos = disponibles.Where(l => !usados.Contains(l.IdLote)).ToList();
                if (candidatos.Count == 0)
                {
                    // El origen se quedó sin lotes disponibles. No se pierde lo ya escaneado: se
                    // conserva y se cierra.
                    if (esc.Piezas.Count == 0) return false;
                    Avisar("No hay más lotes de «" + esc.Descripcion + "» en «" + nombreAlmacen +
                           "»: se manda lo ya tomado (" + esc.Piezas.Sum(p => p.Cantidad)
                           .ToString("N4") + ").");
                    break;
                }

                // The dialog is never handed a negative amount still wanted.
                var sel = new FrmSeleccionarLote(candidatos, faltan > 0 ? faltan : 0m,
                    TipoSalidaLote.Venta);
                try
                {
                    // Cancelling after at least one piece keeps the partial amount; cancelling
                    // before any piece rejects the reading.
                    if (sel.ShowDialog(this) != DialogResult.OK || sel.IdLoteSeleccionado <= 0)
                    {
                        if (esc.Piezas.Count == 0) return false;
                        Avisar("«" + esc.Descripcion + "»: se manda lo ya tomado (" +
                               esc.Piezas.Sum(p => p.Cantidad).ToString("N4") + ").");
                        break;
                    }

                    Lote elegido = candidatos.First(l => l.IdLote == sel.IdLoteSeleccionado);
                    // A quantity entered in the dialog wins. Otherwise it takes what is still
                    // wanted, capped by the lot; with no wanted quantity that is 0 and the loop
                    // ends.
                    decimal tomar = sel.CantidadSalida > 0
                        ? sel.CantidadSalida
                        : Math.Min(faltan, elegido.CantidadActual);
                    if (tomar <= 0) return esc.Piezas.Count > 0;

                    esc.Piezas.Add(new PiezaLote(elegido.IdLote, elegido.NumeroLote, tomar, false));
                    usados.Add(elegido.IdLote);
                    // Si la lectura no traía cantidad, basta con una pieza.
                    if (esc.Cantidad <= 0) break;
                    faltan -= tomar;
                    if (faltan <= 0.00005m) break;
                }
                finally { sel.Dispose(); }
            }

            // The reading ends up equal to what was actually assigned, which may be less than what
            // was scanned.
            esc.Cantidad = esc.Piezas.Sum(p => p.Cantidad);
            return esc.Cantidad > 0;
        }

        /// <summary>Copia el lote con la cantidad disponible de este escaneo, sin tocar el original
        /// (el libro sigue diciendo lo que tiene físicamente).</summary>
        private static Lote ConDisponible(Lote l, decimal disponible)
        {
            return new Lote
            {
                IdLote = l.IdLote, IdArticulo = l.IdArticulo, ClaveArticulo = l.ClaveArticulo,
                NombreArticulo = l.NombreArticulo, NumeroLote = l.NumeroLote,
                FechaEntrada = l.FechaEntrada, FechaCaducidad = l.FechaCaducidad,
                CantidadInicial = l.CantidadInicial, CantidadActual = disponible,
                Almacen = l.Almacen, IdProveedor = l.IdProveedor, NombreProveedor = l.NombreProveedor,
                Estado = l.Estado, Observaciones = l.Observaciones, FechaAlta = l.FechaAlta,
                UsuarioAlta = l.UsuarioAlta, Tono = l.Tono, Ancho = l.Ancho, IdAlmacen = l.IdAlmacen
            };
        }

        #endregion

        #region Grid y totales

        /// <summary>
        /// Grid rows are one per article from the plan, so the removal takes every reading of that
        /// article with all its pieces, which frees their lot quantities for later scans.
        /// </summary>
        private void QuitarRenglon()
        {
            int h = vistaPiezas.FocusedRowHandle;
            if (h < 0)
            {
                Avisar("Elija el renglón que quiere quitar.");
                return;
            }

            object id = vistaPiezas.GetRowCellValue(h, "IdArticulo");
            if (id == null || id == DBNull.Value) return;
            int idArt = Convert.ToInt32(id);
            string nombre = vistaPiezas.GetRowCellValue(h, "Articulo")?.ToString() ?? ("artículo " + idArt);

            if (XtraMessageBox.Show(
                    "¿Quitar del traspaso todo lo escaneado de '" + nombre + "', con sus piezas?",
                    "Quitar renglón", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            _escaneos.RemoveAll(x => x.IdArticulo == idArt);
            Recalcular();
            txtCodigo.Focus();
        }

        private void LimpiarTodo()
        {
            // Nothing to clear means no confirmation is asked.
            if (_escaneos.Count == 0 && _pendiente == null) return;
            if (XtraMessageBox.Show("¿Borrar todo lo escaneado?", "Limpiar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _escaneos.Clear();
            _pendiente = null;
            Recalcular();
            txtCodigo.Focus();
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected id is no longer among the loaded
        /// links.
        /// </summary>
        private TraspasoGenericoService.LigaGenerico LigaSeleccionada()
        {
            if (lueGenerico.EditValue == null || lueGenerico.EditValue == DBNull.Value) return null;
            int id = Convert.ToInt32(lueGenerico.EditValue);
            return _ligas.FirstOrDefault(l => l.IdArticuloGenerico == id);
        }

        /// <summary>
        /// 0 stands for no selection; callers treat any value of 0 or less as not chosen.
        /// </summary>
        private static int IdDe(LookUpEdit lue)
        {
            return (lue.EditValue != null && lue.EditValue != DBNull.Value)
                ? Convert.ToInt32(lue.EditValue) : 0;
        }

        /// <summary>El aviso dice primero lo que el operador tiene que resolver (una pieza
        /// esperando) y después el recordatorio del origen.</summary>
        private void ActualizarAviso(TraspasoGenericoService.LigaGenerico liga, int origen)
        {
            if (_pendiente != null)
            {
                lblAviso.Text = "«" + _pendiente.Descripcion + "» espera su cantidad: tecléela y " +
                                "presione Enter (Esc para soltarlo).";
                return;
            }
            lblAviso.Text = liga == null ? string.Empty
                : TraspasoGenericoPlan.MotivoOrigen(liga.Categorias, origen);
        }

        /// <summary>
        /// Called after every change. Without a link or readings, it resets everything and disables
        /// Aplicar. Otherwise it plans all readings and runs lot validation only when an origin is
        /// chosen and the plan has something to post. Aplicar is enabled only if there is something
        /// to post, there are no lot errors, and the origin and destination are both set and
        /// different.
        /// </summary>
        private void Recalcular()
        {
            TraspasoGenericoService.LigaGenerico liga = LigaSeleccionada();
            int origen = IdDe(lueOrigen);
            int destino = IdDe(lueDestino);

            ActualizarAviso(liga, origen);

            if (liga == null || _escaneos.Count == 0)
            {
                _plan = null;
                _erroresLotes = new List<string>();
                PintarGrid(new List<SalidaGenerico>());
                lblTotal.Text = "Total: 0.0000";
                lblCosto.Text = string.Empty;
                memoAvisos.Text = _escaneos.Count == 0
                    ? "Escanee las piezas que van a salir de la bodega (Ctrl+B para buscar por nombre)."
                    : "Elija el artículo genérico.";
                btnAplicar.Enabled = false;
                return;
            }

            _plan = TraspasoGenericoService.Planear(_escaneos, liga, origen, destino);
            _erroresLotes = origen > 0 && _plan.HayQueAsentar
                ? TraspasoGenericoService.ValidarLotes(_plan, _escaneos, origen)
                : new List<string>();

            PintarGrid(_plan.Salidas);

            lblTotal.Text = "Entran " + _plan.TotalGenerico.ToString("N4") + " de «" +
                            liga.Descripcion + "»";

            // El costo que entra al destino es el ponderado por cantidad.
            if (!_verCostos || _plan.TotalGenerico <= 0)
            {
                lblCosto.Text = _plan.TieneCostoIncompleto ? "⚠ Hay artículos SIN costo capturado." : string.Empty;
            }
            else
            {
                lblCosto.Text = "Costo ponderado: " + _plan.CostoUnitarioGenerico.ToString("C4") +
                                " por unidad" + "   ·   total " + _plan.ImporteTotal.ToString("C2") +
                                (_plan.TieneCostoIncompleto ? "   ⚠ hay artículos SIN costo capturado" : "");
            }

            // Lot errors come first, then the plan's own notices. This replaces the memo's whole
            // text, including earlier Avisar messages.
            var avisos = new List<string>(_erroresLotes);
            avisos.AddRange(_plan.Avisos);
            memoAvisos.Text = avisos.Count > 0 ? string.Join(Environment.NewLine, avisos)
                : "Todo lo escaneado entra completo.";

            btnAplicar.Enabled = _plan.HayQueAsentar && _erroresLotes.Count == 0 && origen > 0 && destino > 0 && origen != destino;
        }

        /// <summary>
        /// The table is rebuilt on every call; the cost columns exist only when costs are visible,
        /// so the rows fill them only in that case.
        /// </summary>
        private void PintarGrid(List<SalidaGenerico> salidas)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("IdArticulo", typeof(int));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Columns.Add("Piezas", typeof(string));
            dt.Columns.Add("Escaneos", typeof(int));
            if (_verCostos)
            {
                dt.Columns.Add("CostoUnitario", typeof(decimal));
                dt.Columns.Add("Importe", typeof(decimal));
            }
            dt.Columns.Add("Nota", typeof(string));

            foreach (var s in salidas)
            {
                DataRow r = dt.NewRow();
                r["IdArticulo"] = s.IdArticulo;
                r["Articulo"] = s.Descripcion;
                r["Cantidad"] = s.Cantidad;
                // Piece text comes from _escaneos, not from the plan.
                r["Piezas"] = DescribirPiezas(s.IdArticulo);
                r["Escaneos"] = s.Escaneos;
                if (_verCostos)
                {
                    r["CostoUnitario"] = s.CostoUnitario;
                    r["Importe"] = s.Importe;
                }
                // When both notes apply, "takes everything" outranks "no cost".
                r["Nota"] = s.AgotaOrigen ? "Se lleva TODO lo que había"
                    : (s.CostoUnitario <= 0 ? "Sin costo capturado" : string.Empty);
                dt.Rows.Add(r);
            }

            gridPiezas.DataSource = dt;
            if (vistaPiezas.Columns["IdArticulo"] != null)
                vistaPiezas.Columns["IdArticulo"].Visible = false;
            if (vistaPiezas.Columns["Piezas"] != null)
                vistaPiezas.Columns["Piezas"].Caption = "Lote / rollo";

            // A failure in the grid helper is ignored so the rows still show.
            try { GridViewHelper.AplicarTodasMejoras(vistaPiezas); } catch { }
            vistaPiezas.BestFitColumns();
        }

        /// <summary>Suma las piezas por número de lote: «lote cantidad · lote cantidad».</summary>
        private string DescribirPiezas(int idArticulo)
        {
            var piezas = _escaneos.Where(e => e.IdArticulo == idArticulo)
                                  .SelectMany(e => e.Piezas).ToList();
            if (piezas.Count == 0) return string.Empty;

            return string.Join(" · ", piezas.GroupBy(p => p.IdLote)
                .Select(g => (g.Key > 0 ? g.First().NumeroLote : "sin lote") + " " +
                             g.Sum(p => p.Cantidad).ToString("N4")));
        }

        /// <summary>
        /// The newest message goes on top; blank messages are ignored. The next Recalcular rewrites
        /// the memo.
        /// </summary>
        private void Avisar(string mensaje)
        {
            if (string.IsNullOrWhiteSpace(mensaje)) return;
            memoAvisos.Text = mensaje + Environment.NewLine + memoAvisos.Text;
        }

        #endregion

        #region Asentar

        /// <summary>
        /// Checks run in this order: plan, lot errors, permission, selections, confirmation,
        /// posting. These are re-checked even though the button state already reflects most of
        /// them.
        /// </summary>
        private void Aplicar()
        {
            if (_plan == null || !_plan.HayQueAsentar)
            {
                Avisar("No hay nada que traspasar.");
                return;
            }

            if (_erroresLotes.Count > 0)
            {
                Avisar("Hay piezas de lote o rollo por corregir: " + string.Join(" ", _erroresLotes));
                return;
            }

            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Traspaso entre almacenes"))
                return;

            int origen = IdDe(lueOrigen);
            int destino = IdDe(lueDestino);
            TraspasoGenericoService.LigaGenerico liga = LigaSeleccionada();

            // La configuración se valida en el momento de aplicar; el aviso dice CUÁL campo falta.
            string falta =
                liga == null ? "Elija el artículo genérico que va a entrar al destino." :
                origen <= 0 ? "Elija el almacén de ORIGEN." :
                destino <= 0 ? "Elija el almacén de DESTINO." :
                origen == destino ? "El origen y el destino son el mismo almacén: elija otro destino." : null;
            if (falta != null)
            {
                XtraMessageBox.Show(this, falta, "Traspaso genérico",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Focus goes to the origin when it is missing; for every other problem it goes to
                // the destination.
                if (origen <= 0) lueOrigen.Focus();
                else lueDestino.Focus();
                return;
            }

            string descartes = string.Empty;
            // Discarded readings and missing costs are only warned about; neither blocks the
            // transfer.
            if (_plan.Descartes.Count > 0)
                descartes = "\n\nATENCIÓN: " + _plan.Descartes.Count + " lectura(s) NO entran al traspaso. " +
                            "Revise la lista de avisos antes de continuar.";

            if (_plan.TieneCostoIncompleto)
                descartes += "\n\nHay artículos sin costo capturado: el costo del genérico va a quedar " +
                             "corto y la utilidad de lo que se venda saldrá mayor que la real.";

            string costo = _verCostos
                ? "\n     costo ponderado " + _plan.CostoUnitarioGenerico.ToString("C4") +
                  " (total " + _plan.ImporteTotal.ToString("C2") + ")"
                : string.Empty;

            // The confirmation lists each article leaving with its pieces, then the single generic
            // total entering, and defaults to No.
            DialogResult r = XtraMessageBox.Show(
                "Van a SALIR de «" + lueOrigen.Text + "»:\n" +
                string.Join("\n", _plan.Salidas.Select(s =>
                {
                    string piezasDe = DescribirPiezas(s.IdArticulo);
                    return "   • " + s.Descripcion + ": " + s.Cantidad.ToString("N4") +
                           (piezasDe.Length > 0 ? "   (" + piezasDe + ")" : string.Empty);
                })) +
                "\n\nY va a ENTRAR a «" + lueDestino.Text + "»:\n" +
                "   • " + liga.Descripcion + ": " + _plan.TotalGenerico.ToString("N4") +
                costo + descartes + "\n\n" + "¿Aplicar el traspaso?",
                "Confirmar traspaso", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                btnAplicar.Enabled = false;

                // Posting receives both the plan and the raw readings, because the lot pieces live
                // on the readings. The note uses the lookups' display texts.
                string folio = TraspasoGenericoService.Asentar(_plan, _escaneos, origen, destino,
                    "Traspaso genérico " + lueOrigen.Text + " → " + lueDestino.Text);

                XtraMessageBox.Show(
                    "Traspaso aplicado.\n\nFolio: " + folio + "\n" +
                    "Entraron " + _plan.TotalGenerico.ToString("N4") + " de «" + liga.Descripcion +
                    "» a " + lueDestino.Text + ".",
                    "Traspaso genérico", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Clearing before the finally block makes the final Recalcular leave Aplicar
                // disabled after a success.
                _escaneos.Clear();
                Recalcular();
                txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmTraspasoGenerico.Aplicar",
                    "No se pudo aplicar el traspaso. No se movió nada del inventario ni de los lotes.", ex);
            }
            finally
            {
                Cursor = Cursors.Default;
                // After a failure the readings are still there, so this re-enables Aplicar for a
                // retry.
                Recalcular(); // rehabilita Aplicar si se cortó a la mitad, para que pueda reintentar
            }
        }

        #endregion

        #region Diseño

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tablaEncabezado;
        private DevExpress.XtraEditors.LabelControl lblGenerico;
        private DevExpress.XtraEditors.LookUpEdit lueGenerico;
        private DevExpress.XtraEditors.SimpleButton btnGenericos;
        private DevExpress.XtraEditors.LabelControl lblOrigen;
        private DevExpress.XtraEditors.LookUpEdit lueOrigen;
        private DevExpress.XtraEditors.LabelControl lblDestino;
        private DevExpress.XtraEditors.LookUpEdit lueDestino;
        private DevExpress.XtraEditors.LabelControl lblCodigo;
        private DevExpress.XtraEditors.TextEdit txtCodigo;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.LabelControl lblCantidad;
        private DevExpress.XtraEditors.SpinEdit spnCantidad;
        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private DevExpress.XtraEditors.SimpleButton btnAgregar;
        private DevExpress.XtraEditors.LabelControl lblAviso;
        private DevExpress.XtraGrid.GridControl gridPiezas;
        private DevExpress.XtraGrid.Views.Grid.GridView vistaPiezas;
        private System.Windows.Forms.TableLayoutPanel tablaPie;
        private DevExpress.XtraEditors.LabelControl lblTotal;
        private DevExpress.XtraEditors.LabelControl lblCosto;
        private DevExpress.XtraEditors.MemoEdit memoAvisos;
        private System.Windows.Forms.FlowLayoutPanel flujoBotones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnAplicar;
        private DevExpress.XtraEditors.SimpleButton btnLimpiar;
        private DevExpress.XtraEditors.SimpleButton btnQuitar;

        /// <summary>
        /// Only components is disposed here; the controls are released through the base form's own
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout: a 5×5 header table docked at the top, the piece grid filling the middle, and the
        /// totals table and button row docked at the bottom. The grid is added to Controls first,
        /// so it is docked last and takes whatever space remains. The buttons flow right to left,
        /// so Cerrar sits rightmost. Every event handler used above is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.tablaEncabezado = new System.Windows.Forms.TableLayoutPanel();
            this.lblGenerico = new DevExpress.XtraEditors.LabelControl();
            this.lueGenerico = new DevExpress.XtraEditors.LookUpEdit();
            this.btnGenericos = new DevExpress.XtraEditors.SimpleButton();
            this.lblOrigen = new DevExpress.XtraEditors.LabelControl();
            this.lueOrigen = new DevExpress.XtraEditors.LookUpEdit();
            this.lblDestino = new DevExpress.XtraEditors.LabelControl();
            this.lueDestino = new DevExpress.XtraEditors.LookUpEdit();
            this.lblCodigo = new DevExpress.XtraEditors.LabelControl();
            this.txtCodigo = new DevExpress.XtraEditors.TextEdit();
            this.btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            this.lblCantidad = new DevExpress.XtraEditors.LabelControl();
            this.spnCantidad = new DevExpress.XtraEditors.SpinEdit();
            this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
            this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this.lblAviso = new DevExpress.XtraEditors.LabelControl();
            this.gridPiezas = new DevExpress.XtraGrid.GridControl();
            this.vistaPiezas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.tablaPie = new System.Windows.Forms.TableLayoutPanel();
            this.lblTotal = new DevExpress.XtraEditors.LabelControl();
            this.lblCosto = new DevExpress.XtraEditors.LabelControl();
            this.memoAvisos = new DevExpress.XtraEditors.MemoEdit();
            this.flujoBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAplicar = new DevExpress.XtraEditors.SimpleButton();
            this.btnLimpiar = new DevExpress.XtraEditors.SimpleButton();
            this.btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            this.tablaEncabezado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lueGenerico.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueOrigen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueDestino.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCodigo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPiezas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.vistaPiezas)).BeginInit();
            this.tablaPie.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memoAvisos.Properties)).BeginInit();
            this.flujoBotones.SuspendLayout();
            this.SuspendLayout();
            //
            // tablaEncabezado
            //
            this.tablaEncabezado.ColumnCount = 5;
            this.tablaEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 84F));
            this.tablaEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tablaEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 72F));
            this.tablaEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tablaEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 158F));
            this.tablaEncabezado.Controls.Add(this.lblGenerico, 0, 0);
            this.tablaEncabezado.Controls.Add(this.lueGenerico, 1, 0);
            this.tablaEncabezado.Controls.Add(this.btnGenericos, 4, 0);
            this.tablaEncabezado.Controls.Add(this.lblOrigen, 0, 1);
            this.tablaEncabezado.Controls.Add(this.lueOrigen, 1, 1);
            this.tablaEncabezado.Controls.Add(this.lblDestino, 2, 1);
            this.tablaEncabezado.Controls.Add(this.lueDestino, 3, 1);
            this.tablaEncabezado.Controls.Add(this.lblCodigo, 0, 2);
            this.tablaEncabezado.Controls.Add(this.txtCodigo, 1, 2);
            this.tablaEncabezado.Controls.Add(this.btnBuscar, 4, 2);
            this.tablaEncabezado.Controls.Add(this.lblCantidad, 0, 3);
            this.tablaEncabezado.Controls.Add(this.spnCantidad, 1, 3);
            this.tablaEncabezado.Controls.Add(this.lblAyuda, 2, 3);
            this.tablaEncabezado.Controls.Add(this.btnAgregar, 4, 3);
            this.tablaEncabezado.Controls.Add(this.lblAviso, 0, 4);
            this.tablaEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
            this.tablaEncabezado.Location = new System.Drawing.Point(10, 10);
            this.tablaEncabezado.Name = "tablaEncabezado";
            this.tablaEncabezado.RowCount = 5;
            this.tablaEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tablaEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tablaEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tablaEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tablaEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            this.tablaEncabezado.Size = new System.Drawing.Size(980, 154);
            this.tablaEncabezado.TabIndex = 0;
            //
            // lblGenerico
            //
            this.lblGenerico.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblGenerico.Location = new System.Drawing.Point(3, 9);
            this.lblGenerico.Name = "lblGenerico";
            this.lblGenerico.Size = new System.Drawing.Size(61, 13);
            this.lblGenerico.TabIndex = 0;
            this.lblGenerico.Text = "Entra como:";
            //
            // lueGenerico
            //
            this.tablaEncabezado.SetColumnSpan(this.lueGenerico, 3);
            this.lueGenerico.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lueGenerico.Location = new System.Drawing.Point(87, 3);
            this.lueGenerico.Name = "lueGenerico";
            this.lueGenerico.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lueGenerico.Properties.NullText = "[Elija el artículo genérico]";
            this.lueGenerico.Size = new System.Drawing.Size(732, 20);
            this.lueGenerico.TabIndex = 1;
            this.lueGenerico.EditValueChanged += new System.EventHandler(this.LueGenerico_EditValueChanged);
            //
            // btnGenericos
            //
            this.btnGenericos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnGenericos.Location = new System.Drawing.Point(825, 3);
            this.btnGenericos.Name = "btnGenericos";
            this.btnGenericos.Size = new System.Drawing.Size(150, 26);
            this.btnGenericos.TabIndex = 2;
            this.btnGenericos.Text = "Artículos genéricos…";
            this.btnGenericos.Click += new System.EventHandler(this.BtnGenericos_Click);
            //
            // lblOrigen
            //
            this.lblOrigen.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblOrigen.Location = new System.Drawing.Point(3, 41);
            this.lblOrigen.Name = "lblOrigen";
            this.lblOrigen.Size = new System.Drawing.Size(41, 13);
            this.lblOrigen.TabIndex = 3;
            this.lblOrigen.Text = "Sale de:";
            //
            // lueOrigen
            //
            this.lueOrigen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lueOrigen.Location = new System.Drawing.Point(87, 35);
            this.lueOrigen.Name = "lueOrigen";
            this.lueOrigen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lueOrigen.Properties.NullText = "[Almacén de donde sale]";
            this.lueOrigen.Size = new System.Drawing.Size(327, 20);
            this.lueOrigen.TabIndex = 4;
            this.lueOrigen.EditValueChanged += new System.EventHandler(this.LueOrigen_EditValueChanged);
            //
            // lblDestino
            //
            this.lblDestino.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDestino.Location = new System.Drawing.Point(420, 41);
            this.lblDestino.Name = "lblDestino";
            this.lblDestino.Size = new System.Drawing.Size(46, 13);
            this.lblDestino.TabIndex = 5;
            this.lblDestino.Text = "Entra en:";
            //
            // lueDestino
            //
            this.tablaEncabezado.SetColumnSpan(this.lueDestino, 2);
            this.lueDestino.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lueDestino.Location = new System.Drawing.Point(492, 35);
            this.lueDestino.Name = "lueDestino";
            this.lueDestino.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lueDestino.Properties.NullText = "[Almacén a donde entra]";
            this.lueDestino.Size = new System.Drawing.Size(485, 20);
            this.lueDestino.TabIndex = 6;
            this.lueDestino.EditValueChanged += new System.EventHandler(this.LueDestino_EditValueChanged);
            //
            // lblCodigo
            //
            this.lblCodigo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCodigo.Location = new System.Drawing.Point(3, 74);
            this.lblCodigo.Name = "lblCodigo";
            this.lblCodigo.Size = new System.Drawing.Size(37, 13);
            this.lblCodigo.TabIndex = 7;
            this.lblCodigo.Text = "Código:";
            //
            // txtCodigo
            //
            this.tablaEncabezado.SetColumnSpan(this.txtCodigo, 3);
            this.txtCodigo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtCodigo.Location = new System.Drawing.Point(87, 67);
            this.txtCodigo.Name = "txtCodigo";
            this.txtCodigo.Properties.NullValuePrompt = "Dispare la pistola sobre la etiqueta…   (Ctrl+B: buscar por nombre)";
            this.txtCodigo.Properties.NullValuePromptShowForEmptyValue = true;
            this.txtCodigo.Size = new System.Drawing.Size(732, 20);
            this.txtCodigo.TabIndex = 8;
            this.txtCodigo.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TxtCodigo_KeyDown);
            //
            // btnBuscar
            //
            this.btnBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnBuscar.Location = new System.Drawing.Point(825, 68);
            this.btnBuscar.Name = "btnBuscar";
            this.btnBuscar.Size = new System.Drawing.Size(150, 26);
            this.btnBuscar.TabIndex = 9;
            this.btnBuscar.Text = "Buscar… (Ctrl+B)";
            this.btnBuscar.Click += new System.EventHandler(this.BtnBuscar_Click);
            //
            // lblCantidad
            //
            this.lblCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCantidad.Location = new System.Drawing.Point(3, 107);
            this.lblCantidad.Name = "lblCantidad";
            this.lblCantidad.Size = new System.Drawing.Size(47, 13);
            this.lblCantidad.TabIndex = 10;
            this.lblCantidad.Text = "Cantidad:";
            //
            // spnCantidad
            //
            this.spnCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnCantidad.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnCantidad.Location = new System.Drawing.Point(87, 104);
            this.spnCantidad.Name = "spnCantidad";
            this.spnCantidad.Properties.IsFloatValue = true;
            this.spnCantidad.Properties.Mask.EditMask = "n4";
            this.spnCantidad.Properties.Mask.UseMaskAsDisplayFormat = true;
            this.spnCantidad.Properties.MaxValue = new decimal(new int[] { 999999, 0, 0, 0 });
            this.spnCantidad.Size = new System.Drawing.Size(90, 20);
            this.spnCantidad.TabIndex = 11;
            this.spnCantidad.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SpnCantidad_KeyDown);
            this.spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            //
            // lblAyuda
            //
            this.tablaEncabezado.SetColumnSpan(this.lblAyuda, 2);
            this.lblAyuda.Appearance.Options.UseTextOptions = true;
            this.lblAyuda.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAyuda.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAyuda.Location = new System.Drawing.Point(420, 101);
            this.lblAyuda.Name = "lblAyuda";
            this.lblAyuda.Size = new System.Drawing.Size(399, 26);
            this.lblAyuda.TabIndex = 12;
            this.lblAyuda.Text = "Sin peso en la etiqueta, teclee la cantidad. Escanear la misma tela varias veces SUMA.";
            //
            // btnAgregar
            //
            this.btnAgregar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnAgregar.Location = new System.Drawing.Point(825, 101);
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new System.Drawing.Size(150, 26);
            this.btnAgregar.TabIndex = 13;
            this.btnAgregar.Text = "Agregar (Enter)";
            this.btnAgregar.Click += new System.EventHandler(this.BtnAgregar_Click);
            //
            // lblAviso
            //
            this.tablaEncabezado.SetColumnSpan(this.lblAviso, 5);
            this.lblAviso.Appearance.Options.UseTextOptions = true;
            this.lblAviso.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAviso.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAviso.Location = new System.Drawing.Point(3, 133);
            this.lblAviso.Name = "lblAviso";
            this.lblAviso.Size = new System.Drawing.Size(974, 18);
            this.lblAviso.TabIndex = 14;
            //
            // gridPiezas
            //
            this.gridPiezas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPiezas.Location = new System.Drawing.Point(10, 164);
            this.gridPiezas.MainView = this.vistaPiezas;
            this.gridPiezas.Name = "gridPiezas";
            this.gridPiezas.Size = new System.Drawing.Size(980, 326);
            this.gridPiezas.TabIndex = 1;
            this.gridPiezas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.vistaPiezas });
            //
            // vistaPiezas
            //
            this.vistaPiezas.GridControl = this.gridPiezas;
            this.vistaPiezas.Name = "vistaPiezas";
            this.vistaPiezas.OptionsBehavior.Editable = false;
            this.vistaPiezas.OptionsView.ShowFooter = true;
            this.vistaPiezas.OptionsView.ShowGroupPanel = false;
            //
            // tablaPie
            //
            this.tablaPie.ColumnCount = 2;
            this.tablaPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45F));
            this.tablaPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 55F));
            this.tablaPie.Controls.Add(this.lblTotal, 0, 0);
            this.tablaPie.Controls.Add(this.lblCosto, 0, 1);
            this.tablaPie.Controls.Add(this.memoAvisos, 1, 0);
            this.tablaPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tablaPie.Location = new System.Drawing.Point(10, 490);
            this.tablaPie.Name = "tablaPie";
            this.tablaPie.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            this.tablaPie.RowCount = 2;
            this.tablaPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tablaPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tablaPie.Size = new System.Drawing.Size(980, 80);
            this.tablaPie.TabIndex = 2;
            //
            // lblTotal
            //
            this.lblTotal.Appearance.Options.UseTextOptions = true;
            this.lblTotal.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this.lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTotal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTotal.Location = new System.Drawing.Point(3, 7);
            this.lblTotal.Name = "lblTotal";
            this.lblTotal.Size = new System.Drawing.Size(435, 32);
            this.lblTotal.TabIndex = 0;
            this.lblTotal.Text = "Total: 0.0000";
            //
            // lblCosto
            //
            this.lblCosto.Appearance.Options.UseTextOptions = true;
            this.lblCosto.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblCosto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCosto.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblCosto.Location = new System.Drawing.Point(3, 45);
            this.lblCosto.Name = "lblCosto";
            this.lblCosto.Size = new System.Drawing.Size(435, 32);
            this.lblCosto.TabIndex = 1;
            //
            // memoAvisos
            //
            this.memoAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memoAvisos.Location = new System.Drawing.Point(444, 7);
            this.memoAvisos.Name = "memoAvisos";
            this.memoAvisos.Properties.ReadOnly = true;
            this.memoAvisos.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tablaPie.SetRowSpan(this.memoAvisos, 2);
            this.memoAvisos.Size = new System.Drawing.Size(533, 70);
            this.memoAvisos.TabIndex = 2;
            //
            // flujoBotones
            //
            this.flujoBotones.AutoSize = true;
            this.flujoBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flujoBotones.Controls.Add(this.btnCerrar);
            this.flujoBotones.Controls.Add(this.btnAplicar);
            this.flujoBotones.Controls.Add(this.btnLimpiar);
            this.flujoBotones.Controls.Add(this.btnQuitar);
            this.flujoBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flujoBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flujoBotones.Location = new System.Drawing.Point(10, 570);
            this.flujoBotones.Name = "flujoBotones";
            this.flujoBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.flujoBotones.Size = new System.Drawing.Size(980, 42);
            this.flujoBotones.TabIndex = 3;
            //
            // btnCerrar
            //
            this.btnCerrar.Location = new System.Drawing.Point(877, 9);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(100, 30);
            this.btnCerrar.TabIndex = 3;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);
            //
            // btnAplicar
            //
            this.btnAplicar.Location = new System.Drawing.Point(721, 9);
            this.btnAplicar.Name = "btnAplicar";
            this.btnAplicar.Size = new System.Drawing.Size(150, 30);
            this.btnAplicar.TabIndex = 2;
            this.btnAplicar.Text = "Aplicar traspaso";
            this.btnAplicar.Click += new System.EventHandler(this.BtnAplicar_Click);
            //
            // btnLimpiar
            //
            this.btnLimpiar.Location = new System.Drawing.Point(605, 9);
            this.btnLimpiar.Name = "btnLimpiar";
            this.btnLimpiar.Size = new System.Drawing.Size(110, 30);
            this.btnLimpiar.TabIndex = 1;
            this.btnLimpiar.Text = "Limpiar todo";
            this.btnLimpiar.Click += new System.EventHandler(this.BtnLimpiar_Click);
            //
            // btnQuitar
            //
            this.btnQuitar.Location = new System.Drawing.Point(479, 9);
            this.btnQuitar.Name = "btnQuitar";
            this.btnQuitar.Size = new System.Drawing.Size(120, 30);
            this.btnQuitar.TabIndex = 0;
            this.btnQuitar.Text = "Quitar renglón";
            this.btnQuitar.Click += new System.EventHandler(this.BtnQuitar_Click);
            //
            // FrmTraspasoGenerico
            //
            this.AutoScroll = true;
            this.AutoScrollMinSize = new System.Drawing.Size(0, 430);
            this.ClientSize = new System.Drawing.Size(1000, 622);
            this.Controls.Add(this.gridPiezas);
            this.Controls.Add(this.tablaPie);
            this.Controls.Add(this.flujoBotones);
            this.Controls.Add(this.tablaEncabezado);
            this.MinimumSize = new System.Drawing.Size(640, 420);
            this.Name = "FrmTraspasoGenerico";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Traspaso como artículo genérico";
            this.Load += new System.EventHandler(this.FrmTraspasoGenerico_Load);
            this.Shown += new System.EventHandler(this.FrmTraspasoGenerico_Shown);
            this.tablaEncabezado.ResumeLayout(false);
            this.tablaEncabezado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lueGenerico.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueOrigen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueDestino.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCodigo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPiezas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.vistaPiezas)).EndInit();
            this.tablaPie.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.memoAvisos.Properties)).EndInit();
            this.flujoBotones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
