/*
 * Captures a laundry drop-off order: a header with customer, phone, promised date, urgency,
 * location, notes and garment defects, plus a grid of line items bound to the in-memory table
 * `_partidas`. Data loads at Load in `Inicializar`, which builds `_partidas` and `_servicios`;
 * every other handler reads those tables, so nothing else can run usefully before it. Every change
 * to a line, the urgency box or the linked customer calls `Recalcular`. It reprices each row
 * through the one-minute `Tarifa` cache and `LavanderiaTarifaCalculo`, asks the fiscal engine for
 * the displayed total, and re-proposes the promised date. Services enter either from the grid
 * lookup or from the search box, which resolves an article code or part of a name. `Guardar`
 * creates the order, then stores defects, offers payment, prints the receipt and resets the
 * screen, in that order.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Core.Lavanderia;
using DevExpress.XtraEditors.Repository;

namespace IxriZo.Lavanderia
{
    public partial class FrmRecepcionLavanderia : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Becomes true on any change to the promised date not made by `ProponerPrometida`; from
        /// then on the date is left alone until `Limpiar` resets it.
        /// </summary>
        private bool _prometidaTecleada;
        /// <summary>
        /// Raised only while `ProponerPrometida` writes the date, so the `EditValueChanged` handler
        /// hooked in `Inicializar` does not take that write for operator typing.
        /// </summary>
        private bool _proponiendoPrometida;
        /// <summary>
        /// Zero means no linked customer; a positive value comes only from `LigarCliente`. It is
        /// part of the tariff cache key and is sent to the service as null when zero.
        /// </summary>
        private int _idCliente;
        /// <summary>
        /// Guards the writes `LigarCliente` makes to the name box, which would otherwise fire
        /// `TxtCliente_EditValueChanged` and unlink the customer just linked.
        /// </summary>
        private bool _ligando;
        /// <summary>
        /// Defect notes are kept here only in memory; they can be written only after `Guardar` has
        /// an order id. `CapturarDefectos` replaces the whole list.
        /// </summary>
        private readonly List<(int idTipoServicio, int idDefecto, string notas)> _defectos =
            new List<(int, int, string)>();
        /// <summary>
        /// Catalog for the search box, loaded on first use by `BuscarServicio`; null means "load
        /// again", which `RecargarServicios` and a failed load both force.
        /// </summary>
        private List<IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Servicio> _busquedaServicios;
        private List<IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Articulo> _busquedaArticulos;
        /// <summary>
        /// Backing table of the grid; `Inicializar` replaces it with one that has the real columns.
        /// A null `IdTipoServicio` marks a line with no service yet.
        /// </summary>
        private DataTable _partidas = new DataTable();
        /// <summary>
        /// Active service types plus an extra string column "Precio" filled by
        /// `LookupServicio_QueryPopUp`. `ModoDe`, `ArticuloDe`, `NombreDe` and `DiasPromesaDe` all
        /// scan it row by row.
        /// </summary>
        private DataTable _servicios = new DataTable();
        /// <summary>
        /// Holds factory defaults until `Inicializar` reads the configured options; it supplies the
        /// promise-day settings used by `ProponerPrometida`.
        /// </summary>
        private IxriZo.Core.Lavanderia.PapelLavanderia.Opciones _papel = IxriZo.Core.Lavanderia.PapelLavanderia.DeFabrica;
        /// <summary>
        /// Tariff cache keyed by service, linked customer and exact quantity, with the moment it
        /// was read. `Tarifa` treats entries older than 60 seconds as stale, and only
        /// `RecargarServicios` empties it.
        /// </summary>
        private readonly Dictionary<(int idSrv, int idCliente, decimal cantidad),
            (TarifaServicio Tarifa, IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa Origen, System.DateTime Leida)> _tarifas =
            new Dictionary<(int, int, decimal), (TarifaServicio, IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa, System.DateTime)>();
        /// <summary>
        /// Customer id the "Precio" labels were last computed for. `_idCliente` is never negative,
        /// so -1 forces a recompute on the next popup.
        /// </summary>
        private int _preciosDeCliente = -1;

        /// <summary>
        /// `InitializeComponent` must run first because `ConfigurarUi` styles the controls it
        /// creates; data loading waits for the Load event.
        /// </summary>
        public FrmRecepcionLavanderia()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Each colour or font takes effect only with its matching `Use…` appearance flag set,
        /// which is why every value is paired with one.
        /// </summary>
        private void ConfigurarUi()
        {
            _lblClienteLigado.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Bueno;
            _lblClienteLigado.Appearance.Options.UseForeColor = true;
            _lblDefectos.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Bueno;
            _lblDefectos.Appearance.Options.UseForeColor = true;
            _lblBusqueda.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Alerta;
            _lblBusqueda.Appearance.Options.UseForeColor = true;
            _lblAviso.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Alerta;
            _lblAviso.Appearance.Options.UseForeColor = true;

            _lblTotal.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(14, bold: true);
            _lblTotal.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.AzulFuerte;
            _lblTotal.Appearance.Options.UseFont = true;
            _lblTotal.Appearance.Options.UseForeColor = true;
            _btnGuardar.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(10, bold: true);
            _btnGuardar.Appearance.Options.UseFont = true;
        }

        private void FrmRecepcionLavanderia_Load(object sender, System.EventArgs e)
        {
            Inicializar();
        }

        /// <summary>
        /// Any edit to the name outside `LigarCliente` breaks the link to the customer record, so
        /// the customer's prices stop applying.
        /// </summary>
        private void TxtCliente_EditValueChanged(object sender, System.EventArgs e)
        {
            // Corrigió el nombre después de ligarlo: deja de ser la misma ficha
            if (_ligando) return;
            DesligarCliente();
        }

        private void BtnBuscarCliente_Click(object sender, System.EventArgs e)
        {
            BuscarCliente();
        }

        /// <summary>
        /// The urgent flag is passed to `LavanderiaTarifaCalculo.Calcular` as the surcharge switch,
        /// so every line must be repriced.
        /// </summary>
        private void ChkExpress_CheckedChanged(object sender, System.EventArgs e)
        {
            Recalcular();
        }

        private void BtnDefectos_Click(object sender, System.EventArgs e)
        {
            CapturarDefectos();
        }

        private void View_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            // Al cambiar el servicio se ajusta la cantidad capturada a la que corresponde
            // según el modo de cobro del servicio.
            if (e.Column?.FieldName == "IdTipoServicio")
            {
                var dr = _view.GetDataRow(e.RowHandle);
                if (dr != null && dr["IdTipoServicio"] != System.DBNull.Value)
                {
                    // An empty quantity counts as 0 before `CantidadInicial` adapts it to the
                    // charge mode of the newly chosen service.
                    decimal actual = dr["Cantidad"] == System.DBNull.Value ? 0 : System.Convert.ToDecimal(dr["Cantidad"]);
                    dr["Cantidad"] = IxriZo.Core.Lavanderia.ServicioDesdeArticulo.CantidadInicial(
                        ModoDe(System.Convert.ToInt32(dr["IdTipoServicio"])), actual);
                }
            }
            // Ends the row edit before `Recalcular` walks `_partidas`, so the totals see the value
            // just entered.
            _view.UpdateCurrentRow();
            Recalcular();
        }

        private void BtnAgregarPartida_Click(object sender, System.EventArgs e)
        {
            AgregarPartida();
        }

        private void BtnQuitarPartida_Click(object sender, System.EventArgs e)
        {
            QuitarPartida();
        }

        private void BtnLeerBascula_Click(object sender, System.EventArgs e)
        {
            LeerBascula();
        }

        private void BtnGuardar_Click(object sender, System.EventArgs e)
        {
            Guardar();
        }

        #region Pantalla

        /// <summary>
        /// Steps run in order inside one try. An exception at any step skips the rest and is only
        /// logged and shown, so the grid may stay unbound and the form cannot take orders until it
        /// is reopened.
        /// </summary>
        private void Inicializar()
        {
            try
            {
                _servicios = LavanderiaService.ObtenerTiposServicio(soloActivos: true);
                // The label column exists only in this in-memory copy. It is filled lazily when
                // the lookup opens, not here.
                _servicios.Columns.Add("Precio", typeof(string));
                _papel = PapelLavanderiaService.Opciones();
                // Hooked here rather than in the designer; together with `_proponiendoPrometida`
                // it separates typed dates from proposed ones.
                _dtPrometida.EditValueChanged += (_, _) => { if (!_proponiendoPrometida) _prometidaTecleada = true; };

                // An empty catalog only warns and does not close the form, because the search box
                // can still turn an existing article into a service.
                if (_servicios.Rows.Count == 0)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "Todavía no hay ningún servicio con tarifa capturada.\n\n" +
                        "Escanee o teclee arriba de las partidas la clave de un artículo que ya tenga en el catálogo para " +
                        "agregarlo como servicio, o en «Servicios y tarifas» use «Agregar artículos existentes…».",
                        "Lavandería", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }

                // Numeric columns are decimal so weights keep their fractions. `SeCobra`,
                // `PrecioUnitario` and `Importe` are always overwritten by `Recalcular`, never
                // trusted from input.
                _partidas = new DataTable();
                _partidas.Columns.Add("IdTipoServicio", typeof(int));
                _partidas.Columns.Add("Cantidad", typeof(decimal));
                _partidas.Columns.Add("SeCobra", typeof(decimal));
                _partidas.Columns.Add("PrecioUnitario", typeof(decimal));
                _partidas.Columns.Add("Importe", typeof(decimal));
                _partidas.Columns.Add("Notas", typeof(string));
                // Binding creates one grid column per table column; `Col` below looks them up by
                // field name, so it must run after this line.
                _grid.DataSource = _partidas;

                var slook = new RepositoryItemLookUpEdit
                {
                    DataSource = _servicios,
                    DisplayMember = "Nombre",
                    ValueMember = "IdTipoServicio",
                    NullText = "(elija el servicio)",
                    SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter,
                    DropDownRows = 15
                };
                // Columns are generated and then cleared so the dropdown shows only the name and
                // the price label, not the whole service row.
                slook.PopulateColumns();
                slook.Columns.Clear();
                slook.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Servicio", 220));
                slook.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Precio", "Precio", 200));
                slook.PopupWidth = 440;
                // La etiqueta del precio depende de qué cliente está ligado: se calcula al
                // desplegar y se recuerda para no repetirlo en cada tecla.
                slook.QueryPopUp += LookupServicio_QueryPopUp;
                _grid.RepositoryItems.Add(slook);

                Col("IdTipoServicio", "Servicio", 240, slook);
                Col("Cantidad", "Capturado", 110, null);
                Col("SeCobra", "Se cobra", 110, null, soloLectura: true);
                Col("PrecioUnitario", "Precio", 100, null, soloLectura: true);
                Col("Importe", "Importe", 110, null, soloLectura: true);
                Col("Notas", "Notas", 240, null);

                // The date is proposed before the first blank line exists; with no services
                // chosen, `FechaPrometida` gets an empty day list.
                CargarUbicaciones();
                ProponerPrometida();
                AgregarPartida();
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmRecepcionLavanderia] init: " + ex.Message);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudieron leer los servicios de la lavandería: " + ex.Message +
                    "\n\nSin ellos no se puede recibir ropa. Cierre y vuelva a abrir la pantalla; si sigue, " +
                    "revise la conexión.",
                    "Recepción de ropa", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A null `EditValue` shows the designer's "(sin asignar)" text, and `Guardar` turns it
        /// into a null location id.
        /// </summary>
        private void CargarUbicaciones()
        {
            var dt = LavanderiaService.ObtenerUbicaciones(soloActivos: true);
            _lkpUbicacion.Properties.DataSource = dt;
            _lkpUbicacion.Properties.DisplayMember = "Nombre";
            _lkpUbicacion.Properties.ValueMember = "IdUbicacion";
            _lkpUbicacion.Properties.PopulateColumns();
            _lkpUbicacion.Properties.Columns.Clear();
            _lkpUbicacion.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Ubicación"));
        }

        /// <summary>
        /// A field missing from the view is skipped silently. Money shows two decimals and
        /// quantities three, matching the three-decimal rounding of scale readings.
        /// </summary>
        private void Col(string campo, string caption, int ancho,
            DevExpress.XtraEditors.Repository.RepositoryItem editor, bool soloLectura = false)
        {
            var c = _view.Columns[campo];
            if (c == null) return;
            c.Caption = caption;
            c.Width = ancho;
            c.Visible = true;
            if (editor != null) c.ColumnEdit = editor;
            if (soloLectura) c.OptionsColumn.AllowEdit = false;
            if (campo == "PrecioUnitario" || campo == "Importe") c.DisplayFormat.FormatString = "n2";
            if (campo == "Cantidad" || campo == "SeCobra") c.DisplayFormat.FormatString = "n3";
            if (campo == "PrecioUnitario" || campo == "Importe" || campo == "Cantidad" || campo == "SeCobra")
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        }

        /// <summary>
        /// A new line has zero amounts and no service, so `Recalcular` charges nothing for it and
        /// `Guardar` drops it. Focus moves to its service cell so the operator can pick one at
        /// once.
        /// </summary>
        private void AgregarPartida()
        {
            var dr = _partidas.NewRow();
            dr["Cantidad"] = 0m;
            dr["SeCobra"] = 0m;
            dr["PrecioUnitario"] = 0m;
            dr["Importe"] = 0m;
            _partidas.Rows.Add(dr);
            _view.FocusedRowHandle = _view.RowCount - 1;
            _view.FocusedColumn = _view.Columns["IdTipoServicio"];
        }

        /// <summary>
        /// A negative handle is not a data row, so there is nothing to remove; the total is redone
        /// right away.
        /// </summary>
        private void QuitarPartida()
        {
            if (_view.FocusedRowHandle < 0) return;
            var dr = _view.GetDataRow(_view.FocusedRowHandle);
            dr?.Delete();
            Recalcular();
        }

        /// <summary>
        /// If no data row has focus, a blank line is added first so the reading has somewhere to
        /// go.
        /// </summary>
        private void LeerBascula()
        {
            if (_view.FocusedRowHandle < 0) AgregarPartida();

            var peso = IxriZo.Dispositivos.BasculaService.LeerPeso();
            // Both a missing reading and a zero or negative one count as no reading; the quantity
            // is left untouched.
            if (peso is null or <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "La báscula no devolvió lectura.\n\n" +
                    "Revise que esté encendida y configurada en Configuración → Dispositivos. " +
                    "Mientras tanto puede teclear el peso a mano.",
                    "Báscula", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var dr = _view.GetDataRow(_view.FocusedRowHandle);
            if (dr == null) return;
            // Rounded to three decimals, midpoint away from zero, e.g. 2.3455 becomes 2.346. The
            // row is written directly, so no grid event fires and the total is redone explicitly.
            dr["Cantidad"] = System.Math.Round(peso.Value, 3, System.MidpointRounding.AwayFromZero);
            Recalcular();
        }

        /// <summary>
        /// Una fila sin servicio no se cobra y una con servicio se cobra SIEMPRE lo que
        /// manda el motor en vivo. Lo que venga guardado en la tabla se recalcula:
        /// el total en pantalla y el que se graba con el ticket salen de la misma regla.
        /// </summary>
        private void Recalcular()
        {
            // `t` sums the raw line amounts; `lineasFiscales` collects one entry per tier line for
            // the tax engine.
            decimal t = 0;
            var avisos = new List<string>();
            var lineasFiscales = new List<(int idArticulo, decimal cantidad, decimal precioUnitario)>();
            foreach (DataRow dr in _partidas.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                // A line without a service is zeroed and adds nothing to the total or to the tax
                // lines.
                if (dr["IdTipoServicio"] == System.DBNull.Value)
                {
                    dr["SeCobra"] = 0m;
                    dr["PrecioUnitario"] = 0m;
                    dr["Importe"] = 0m;
                    continue;
                }

                int idSrv = System.Convert.ToInt32(dr["IdTipoServicio"]);
                // Quantity is part of the cache key, so each distinct amount has its own cached
                // tariff.
                decimal cant = dr["Cantidad"] == System.DBNull.Value ? 0 : System.Convert.ToDecimal(dr["Cantidad"]);
                var tar = Tarifa(idSrv, cant);
                TarifaServicio tipo = tar.Tarifa;
                // With no tariff for the service the line is zeroed without any warning.
                if (tipo == null)
                {
                    dr["SeCobra"] = 0m;
                    dr["PrecioUnitario"] = 0m;
                    dr["Importe"] = 0m;
                    continue;
                }

                // The result gives the charged quantity, the amount, the tier lines and, when
                // nothing is charged, a reason.
                var cobro = LavanderiaTarifaCalculo.Calcular(cant, tipo, _chkExpress.Checked);
                // The warning is raised only when something was captured; a line still at 0 stays
                // quiet.
                if (!cobro.HayCobro && cant > 0 &&
                    tar.Origen == IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa.PrecioArticulo)
                {
                    // Sin escalones Y sin precio en la lista del artículo: no hay tarifa que aplicar
                    dr["SeCobra"] = 0m;
                    dr["PrecioUnitario"] = 0m;
                    dr["Importe"] = 0m;
                    avisos.Add(tipo.Concepto + " no tiene escalones de precio y su artículo no tiene precio en la lista. " +
                               "Captúrelo en Lavandería → Servicios y tarifas, o en la ficha del artículo");
                    continue;
                }

                // `SeCobra` can differ from the captured quantity, for example when a minimum
                // applies. The unit price shown comes only from the first tier line, while
                // `Importe` covers all of them.
                dr["SeCobra"] = cobro.CantidadCobrada;
                dr["Importe"] = cobro.Importe;
                dr["PrecioUnitario"] = cobro.Renglones.Count > 0 ? cobro.Renglones[0].ValorUnitario : 0m;

                // At most one warning per line: either the reason nothing is charged, or the
                // minimum that was applied.
                if (!cobro.HayCobro && cant > 0 && cobro.MotivoSinCobro.Length > 0)
                    avisos.Add(tipo.Concepto + ": " + cobro.MotivoSinCobro);
                else if (cobro.AplicoMinimo)
                    avisos.Add(tipo.Concepto + $": se cobra el mínimo de {cobro.CantidadCobrada:n3}");

                t += cobro.Importe;

                // Tax lines use the service's article id, which is 0 when none is set.
                int idArt = ArticuloDe(idSrv);
                foreach (var renglon in cobro.Renglones)
                    lineasFiscales.Add((idArt, renglon.Cantidad, renglon.ValorUnitario));
            }

            // Motor fiscal (impuestos y redondeo) sobre los renglones primarios que genera el motor en vivo.
            decimal totalMostrar = t;
            // If the tax engine fails, the error is only logged and the raw sum `t` is shown; with
            // no tax lines, `t` is shown as well.
            try
            {
                if (lineasFiscales.Count > 0)
                    totalMostrar = LavanderiaService.CalcularTotales(lineasFiscales).Total;
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmRecepcionLavanderia] total fiscal: {ex.Message}");
            }

            _lblTotal.Text = $"Total: {totalMostrar:C2}";
            // The tax note appears only when the fiscal total is higher, e.g. raw 100.00 and
            // fiscal 116.00 gives a note of 16.00, placed first among the warnings.
            if (totalMostrar > t)
                avisos.Insert(0, $"El total incluye {totalMostrar - t:C2} de impuestos sobre el precio de los servicios");
            _lblAviso.Text = avisos.Count == 0 ? string.Empty : string.Join("   ·   ", avisos);
            // Re-proposing after each reprice keeps the suggested date in line with the services
            // on the order.
            ProponerPrometida();
        }

        /// <summary>
        /// La sugerencia depende de los días prometidos de los servicios; si el operador la tecleó no se toca.
        /// </summary>
        private void ProponerPrometida()
        {
            // Once the operator has typed a date, no repricing overwrites it.
            if (_prometidaTecleada) return;
            // One entry per line that has a service, possibly null when the service has no promise
            // days; `FechaPrometida` combines them with the global settings.
            var dias = new List<int?>();
            foreach (System.Data.DataRow dr in _partidas.Rows)
            {
                if (dr.RowState == System.Data.DataRowState.Deleted) continue;
                if (dr["IdTipoServicio"] == System.DBNull.Value) continue;
                dias.Add(DiasPromesaDe(System.Convert.ToInt32(dr["IdTipoServicio"])));
            }
            // The flag is reset in `finally`, so a failure while computing the date cannot leave
            // later operator edits ignored.
            _proponiendoPrometida = true;
            try
            {
                _dtPrometida.DateTime = IxriZo.Core.Lavanderia.PapelLavanderia.FechaPrometida(
                    IxriZo.Configuracion.HorarioSistema.Ahora(), dias, _papel.PromesaPorServicio, _papel.DiasPromesa);
            }
            finally { _proponiendoPrometida = false; }
        }

        /// <summary>
        /// Returns null when the catalog has no such column, the service is not listed, or its
        /// value is empty; the first matching row wins.
        /// </summary>
        private int? DiasPromesaDe(int idTipoServicio)
        {
            if (!_servicios.Columns.Contains("DiasPromesa")) return null;
            foreach (DataRow dr in _servicios.Rows)
            {
                if (System.Convert.ToInt32(dr["IdTipoServicio"]) != idTipoServicio) continue;
                return dr["DiasPromesa"] == System.DBNull.Value ? (int?)null : System.Convert.ToInt32(dr["DiasPromesa"]);
            }
            return null;
        }

        /// <summary>
        /// Returning true consumes the key so neither the focused control nor the form handles it
        /// again.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // F6 and Ctrl+B both open the customer search.
            if (keyData == System.Windows.Forms.Keys.F6 || keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.B))
            {
                BuscarCliente();
                return true;
            }
            if (keyData == System.Windows.Forms.Keys.F10)
            {
                Guardar();
                return true;
            }
            if (keyData == System.Windows.Forms.Keys.F2)
            {
                _txtBuscarServicio.Focus();
                _txtBuscarServicio.SelectAll();
                return true;
            }
            // Enter en el cuadro de servicio AGREGA la partida: así el recibo se captura "como en caja",
            // escaneando o tecleando. No afecta al autocompletar del lookup,
            // que vive en la celda de la rejilla, no en este cuadro
            if (keyData == System.Windows.Forms.Keys.Enter && _txtBuscarServicio.ContainsFocus)
            {
                BuscarServicio();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region Cliente

        /// <summary>
        /// With a linked customer the dialog opens on that record. Cancel or a non-positive id
        /// leaves the current link as it is.
        /// </summary>
        private void BuscarCliente()
        {
            try
            {
                using var frm = _idCliente > 0 ? new IxriZo.Clientes.AltaRapidaClienteFrm(_idCliente)
                                         : new IxriZo.Clientes.AltaRapidaClienteFrm();
                if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || frm.ClienteId <= 0) return;
                LigarCliente(frm.ClienteId);
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmRecepcionLavanderia] buscar cliente: " + ex.Message);
                DevExpress.XtraEditors.XtraMessageBox.Show("No se pudo abrir el buscador de clientes: " + ex.Message,
                    "Clientes", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the customer's verified name and phone; an empty name means no usable record, and
        /// nothing changes.
        /// </summary>
        private void LigarCliente(int idCliente)
        {
            var (verificado, telefono) = LavanderiaService.ObtenerCliente(idCliente);
            string nombre = verificado;
            if (nombre.Length == 0) return;

            _ligando = true;
            try
            {
                _idCliente = idCliente;
                _txtCliente.Text = nombre;
                // The phone is filled only when the box is empty, so a number the operator typed
                // is kept.
                if (string.IsNullOrWhiteSpace(_txtTelefono.Text)) _txtTelefono.Text = telefono;
                _lblClienteLigado.Text = "Ligado a su ficha";
            }
            finally { _ligando = false; }
            // The customer id is part of the tariff key, so customer-specific prices apply from
            // here on.
            Recalcular();
        }

        /// <summary>
        /// Does nothing when no customer is linked, so typing a name that was never linked does not
        /// reprice on every keystroke.
        /// </summary>
        private void DesligarCliente()
        {
            if (_idCliente == 0) return;
            _idCliente = 0;
            _lblClienteLigado.Text = string.Empty;
            Recalcular();
        }

        #endregion

        #region Guardar

        /// <summary>
        /// The checks run in order: permission, customer name, lines with quantity, an article for
        /// each line, then the cash context. Any failed check returns with nothing saved.
        /// </summary>
        private void Guardar()
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_LAV_RECEPCION")) return;
            // Closing the editor and ending the row edit push the cell being edited into
            // `_partidas` before it is read.
            _view.CloseEditor();
            _view.UpdateCurrentRow();

            string cliente = (_txtCliente.Text ?? string.Empty).Trim();
            if (cliente.Length == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Capture a nombre de quién queda la orden.\n\n" +
                    "Es con lo que se busca la ropa cuando el cliente pierde su ticket.",
                    "Falta el cliente", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                _txtCliente.Focus();
                return;
            }

            // Lines without a service or with a quantity of 0 or less are dropped silently. Only
            // the captured quantity and notes are sent; the on-screen prices are not.
            var partidas = new List<PartidaCaptura>();
            foreach (DataRow dr in _partidas.Rows)
            {
                if (dr.RowState == System.Data.DataRowState.Deleted) continue;
                if (dr["IdTipoServicio"] == System.DBNull.Value) continue;
                decimal cant = dr["Cantidad"] == System.DBNull.Value ? 0 : System.Convert.ToDecimal(dr["Cantidad"]);
                if (cant <= 0) continue;
                int idSrv = System.Convert.ToInt32(dr["IdTipoServicio"]);
                partidas.Add(new PartidaCaptura
                {
                    IdTipoServicio = idSrv,
                    IdArticulo = ArticuloDe(idSrv),
                    Descripcion = NombreDe(idSrv),
                    CantidadCapturada = cant,
                    Notas = dr["Notas"] == System.DBNull.Value ? null : dr["Notas"].ToString()
                });
            }
            if (partidas.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No hay ninguna partida con cantidad.\n\n" +
                    "Elija el servicio y capture el peso o las piezas.",
                    "Orden vacía", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Cada partida se liga a su artículo del catálogo: ahí salen la clave del SAT
            // y la unidad para facturar.
            foreach (var p in partidas)
            {
                // Stops at the first service without an article, without naming any others.
                if (p.IdArticulo > 0) continue;
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"El servicio «{p.Descripcion}» no tiene artículo configurado.\n\n" +
                    "Es el renglón con el que se cobra y de donde salen la clave del SAT y la unidad al facturar. " +
                    "Captúrelo en «Servicios y tarifas».",
                    "Falta el artículo", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // A null context means the user was already warned, so the save stops here.
            var contexto = IxriZo.Configuracion.ContextoCaja.EfectivoOAvisar(this);
            if (contexto == null) return;

            int? idClienteOrden = _idCliente > 0 ? _idCliente : (int?)null;
            string telefono = (_txtTelefono.Text ?? string.Empty).Trim();
            // An empty date editor gives no promised date.
            System.DateTime? prometida = _dtPrometida.EditValue != null ? _dtPrometida.DateTime : (System.DateTime?)null;
            bool express = _chkExpress.Checked;
            int? idUbicacion = _lkpUbicacion.EditValue != null && _lkpUbicacion.EditValue != System.DBNull.Value
                ? System.Convert.ToInt32(_lkpUbicacion.EditValue) : (int?)null;
            string obs = (_txtObs.Text ?? string.Empty).Trim();

            // A result of 0 or less means failure, and `mensaje` carries the reason; `folio` is
            // the number shown to the customer.
            int idOrden = LavanderiaService.CrearOrden(idClienteOrden, cliente, telefono, prometida, express,
                idUbicacion, obs, partidas, contexto.IdTienda.Value, contexto.IdCaja.Value,
                Program.UsuarioActual?.IdUsuario ?? 0, out var folio, out var mensaje);
            if (idOrden <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No se pudo recibir la ropa.\n\n" + mensaje, "Lavandería",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Los defectos se anotan después de crearla, que es cuando ya hay id.
            if (_defectos.Count > 0) LavanderiaReclamoService.GuardarDefectosDeOrden(idOrden, _defectos);
            // The payment offer comes first, then printing, then the reset. A print failure only
            // warns, so the screen is still cleared.
            OfrecerCobro(idOrden, folio);
            ImprimirRecibo(idOrden, folio);
            Limpiar();
        }

        /// <summary>
        /// The dialog gets the current list. On OK its result replaces the list completely; on
        /// cancel the previous defects are kept.
        /// </summary>
        private void CapturarDefectos()
        {
            using var frm = new FrmDefectosPrendaLavanderia(_defectos);
            if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
            _defectos.Clear();
            _defectos.AddRange(frm.Defectos);
            _lblDefectos.Text = _defectos.Count == 0 ? string.Empty : $"{_defectos.Count} anotado(s)";
        }

        /// <summary>
        /// La orden ya quedó guardada. Si el recibo no sale se explica por qué, en vez de
        /// limpiar con cara de que todo salió bien.
        /// </summary>
        private void ImprimirRecibo(int idOrden, string folio)
        {
            try
            {
                new IxriZo.Impresion.ReciboLavanderiaPrintService().Imprimir(idOrden);
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmRecepcionLavanderia] recibo: {ex.Message}");
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"La orden {folio} quedó guardada, pero el recibo no se pudo imprimir.\n\n" +
                    $"{ex.Message}\n\nPuede reimprimirlo desde «Entrega y seguimiento».",
                    "Recibo", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Cobrar no forma parte de dejar la orden: se ofrece cobrar todo, registrar un
        /// anticipo o dejarlo para después.
        /// </summary>
        private void OfrecerCobro(int idOrden, string folio)
        {
            decimal total = LavanderiaService.CalcularTotalesDeOrden(idOrden).Total;
            if (total <= 0) return;
            using var frm = new FrmCobroInicialLavanderia(folio, total);
            if (frm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
            switch (frm.Decision)
            {
                case CobroInicial.Todo:
                    CobroLavanderia.Cobrar(this, idOrden, total, LavanderiaService.ObtenerDetalle(idOrden));
                    break;
                case CobroInicial.Anticipo:
                    CobroLavanderia.RegistrarAnticipo(this, idOrden, folio, total, frm.Anticipo);
                    break;
            }
        }

        /// <summary>
        /// Unlinking first means the name-box change below finds `_idCliente` already 0, so its
        /// handler does nothing.
        /// </summary>
        private void Limpiar()
        {
            DesligarCliente();
            _txtCliente.Text = string.Empty;
            _txtTelefono.Text = string.Empty;
            _txtObs.Text = string.Empty;
            _defectos.Clear();
            _lblDefectos.Text = string.Empty;
            _chkExpress.Checked = false;
            _lkpUbicacion.EditValue = null;
            // Reset before `Recalcular` so the promised date is proposed again for the next order.
            _prometidaTecleada = false;
            // One blank line is left ready after clearing, the same state `Inicializar` leaves.
            _partidas.Rows.Clear();
            AgregarPartida();
            Recalcular();
            _txtCliente.Focus();
        }

        #endregion

        #region Buscador de servicios

        private void TxtBuscarServicio_EditValueChanged(object sender, System.EventArgs e)
        {
            // Any edit in the search box clears the previous "not found" message.
            AvisoBusqueda(string.Empty);
        }

        /// <summary>
        /// The label is hidden whenever there is no text, so it takes no room in the flow panel.
        /// </summary>
        private void AvisoBusqueda(string texto)
        {
            _lblBusqueda.Text = texto;
            _lblBusqueda.Visible = texto.Length > 0;
        }

        // La tarifa depende del servicio, del cliente ligado y de la cantidad; se recuerda un minuto.
        private (TarifaServicio Tarifa, IxriZo.Core.Lavanderia.CobroLavanderiaPlan.OrigenTarifa Origen) Tarifa(int idSrv, decimal cant)
        {
            var clave = (idSrv, _idCliente, cant);
            var ahora = System.DateTime.UtcNow;
            if (_tarifas.TryGetValue(clave, out var guardada) && (ahora - guardada.Leida).TotalSeconds < 60)
                return (guardada.Tarifa, guardada.Origen);

            var (tarifa, origen) = LavanderiaService.ObtenerTarifaConOrigen(idSrv,
                _idCliente > 0 ? _idCliente : (int?)null, cant);
            _tarifas[clave] = (tarifa, origen, ahora);
            return (tarifa, origen);
        }

        // Si cambió el cliente ligado, la columna "Precio" se recalcula antes de desplegar.
        private void LookupServicio_QueryPopUp(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Recomputes only when the linked customer has changed since the last labelling,
            // instead of on every keystroke in the lookup.
            if (_preciosDeCliente == _idCliente) return;
            if (!_servicios.Columns.Contains("Precio")) return;

            foreach (DataRow row in _servicios.Rows)
            {
                // Labels are priced at quantity 1 and also fill the tariff cache for that
                // quantity.
                var tar = Tarifa(System.Convert.ToInt32(row["IdTipoServicio"]), 1m);
                row["Precio"] = IxriZo.Core.Lavanderia.ServicioDesdeArticulo.EtiquetaPrecio(tar.Tarifa, tar.Origen);
            }
            _preciosDeCliente = _idCliente;
        }

        // Al bajar desde el cuadro de servicio se entra a la rejilla para usar el desplegable
        private void TxtBuscarServicio_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only the Down arrow is taken here; all other keys keep their normal behaviour in the
            // box.
            if (e.KeyCode == System.Windows.Forms.Keys.Down)
            {
                _grid.Focus();
                e.Handled = true;
            }
        }

        // Escanear la clave del artículo o teclear parte del nombre y presionar Enter: si el
        // servicio existe agrega la partida y deja el cursor listo para la cantidad (o lista
        // para capturar otra, si el cobro es por pieza).
        private void BuscarServicio()
        {
            string criterio = _txtBuscarServicio.Text ?? string.Empty;
            if (criterio.Trim().Length == 0) return;

            // El catálogo se lee una vez y se guarda hasta que se agrega un servicio
            if (_busquedaServicios == null || _busquedaArticulos == null)
            {
                _busquedaServicios = ServiciosDesdeArticulosService.ServiciosActivos(out bool fallaServicios);
                _busquedaArticulos = ServiciosDesdeArticulosService.Articulos(out bool fallaArticulos);
                if (fallaServicios || fallaArticulos)
                {
                    _busquedaServicios = null;
                    _busquedaArticulos = null;
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "No se pudo leer el catálogo de servicios y artículos. Elija el servicio en la rejilla o " +
                        "vuelva a intentar; si sigue, revise la conexión.",
                        "Recepción de ropa", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }
            // Only three outcomes act: a single service is added, several candidates ask for a
            // choice, and an article that is not a service offers to create one. Every other
            // outcome, including a missing article, falls through to the beep and message.
            var b = IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Resolver(criterio, _busquedaServicios, _busquedaArticulos);
            switch (b.Resultado)
            {
                case IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Resultado.Servicio:
                    AgregarServicioComoPartida(b.IdTipoServicio);
                    return;

                case IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Resultado.Varios:
                    int elegido = ElegirServicio(b);
                    if (elegido > 0) AgregarServicioComoPartida(elegido);
                    return;

                case IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Resultado.ArticuloSinServicio:
                    if (b.Articulo != null)
                    {
                        AgregarArticuloComoServicio(b.Articulo);
                        return;
                    }
                    break;
            }
            System.Media.SystemSounds.Beep.Play();
            AvisoBusqueda(b.Mensaje);
            // Selecting the text lets the next scan or typing replace it directly.
            _txtBuscarServicio.SelectAll();
        }

        // Cuando coinciden varios servicios se elige uno de la lista
        private int ElegirServicio(IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Busqueda b)
        {
            var combo = new DevExpress.XtraEditors.ComboBoxEdit();
            combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            foreach (var s in b.Candidatos) combo.Properties.Items.Add(s.Nombre);
            var args = new DevExpress.XtraEditors.XtraInputBoxArgs
            {
                Caption = "Elija el servicio",
                Prompt = b.Mensaje,
                Editor = combo,
                DefaultResponse = b.Candidatos[0].Nombre
            };
            var resultado = DevExpress.XtraEditors.XtraInputBox.Show(args);
            if (resultado == null) return 0;
            for (int i = 0; i < b.Candidatos.Count; i++)
                if (b.Candidatos[i].Nombre == resultado.ToString())
                    return b.Candidatos[i].IdTipoServicio;
            return 0;
        }

        // Un artículo que existe en el catálogo pero no es servicio se puede agregar como
        // servicio con su precio de lista. El aviso explica que un artículo que maneja
        // inventario movería la existencia con cada orden.
        private void AgregarArticuloComoServicio(IxriZo.Core.Lavanderia.ServicioDesdeArticulo.Articulo a)
        {
            string cobro = IxriZo.Core.Lavanderia.ServicioDesdeArticulo.ModoPropuesto(a.EsPesable) == ModoCobro.PorPeso
                ? "por kilo" : "por pieza";
            string aviso = a.ManejaInventario
                ? "\n\nAviso: este artículo maneja inventario; cada orden le movería la existencia. Se puede apagar en «Servicios y tarifas»."
                : string.Empty;
            var respuesta = DevExpress.XtraEditors.XtraMessageBox.Show(
                "«" + a.Nombre + "» existe en el catálogo pero todavía no es servicio de lavandería.\n\n" +
                "¿Agregarlo como servicio " + cobro + ", con el precio de lista del artículo?" + aviso,
                "Agregar servicio",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);
            if (respuesta != System.Windows.Forms.DialogResult.Yes) return;
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_LAV_TARIFAS",
                    "Agregar «" + a.Nombre + "» como servicio de lavandería")) return;

            try
            {
                var (_, nuevos) = ServiciosDesdeArticulosService.Crear(new[] { a });
                // Reloading before picking the id makes the new service known to the lookup,
                // `ModoDe` and `ArticuloDe`.
                RecargarServicios();
                // When nothing new was created, the article's service is searched among active
                // services; 0 means it exists but is inactive.
                int idSrv = nuevos.Count > 0 ? nuevos[0] : ServicioDelArticulo(a.IdArticulo);
                if (idSrv > 0) AgregarServicioComoPartida(idSrv);
                else
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "«" + a.Nombre + "» ya es un servicio, pero está desactivado. Actívelo en «Servicios y tarifas».",
                        "Recepción de ropa", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No se pudo agregar el servicio: " + ex.Message, "Recepción de ropa",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        // Se recarga sobre la misma tabla _servicios, que es la que lee el desplegable y el
        // cálculo del total; las tarifas recordadas y el catálogo del buscador se descartan.
        private void RecargarServicios()
        {
            var dt = LavanderiaService.ObtenerTiposServicio(soloActivos: true);
            _servicios.Rows.Clear();
            foreach (DataRow r in dt.Rows) _servicios.ImportRow(r);
            _tarifas.Clear();
            _preciosDeCliente = -1;
            _busquedaServicios = null;
            _busquedaArticulos = null;
        }

        /// <summary>
        /// Only active services are in `_servicios`; the first match wins and 0 means none.
        /// </summary>
        private int ServicioDelArticulo(int idArticulo)
        {
            foreach (DataRow r in _servicios.Rows)
                if (r["IdArticulo"] != System.DBNull.Value && System.Convert.ToInt32(r["IdArticulo"]) == idArticulo)
                    return System.Convert.ToInt32(r["IdTipoServicio"]);
            return 0;
        }

        // Si ya hay una partida de este servicio por pieza todavía sin nota de defecto, suma en ella.
        // Cualquier renglón con una observación (prenda tejida, un solo calcetín, etcétera) se queda aparte.
        private void AgregarServicioComoPartida(int idTipoServicio)
        {
            var modo = ModoDe(idTipoServicio);
            if (modo == ModoCobro.PorPieza)
            {
                foreach (DataRow r in _partidas.Rows)
                {
                    if (r.RowState == System.Data.DataRowState.Deleted) continue;
                    if (r["IdTipoServicio"] == System.DBNull.Value) continue;
                    if (System.Convert.ToInt32(r["IdTipoServicio"]) != idTipoServicio) continue;
                    if (!string.IsNullOrWhiteSpace(r["Notas"] as string)) continue;

                    // An empty quantity counts as 0 before adding one piece.
                    r["Cantidad"] = (r["Cantidad"] == System.DBNull.Value ? 0m : System.Convert.ToDecimal(r["Cantidad"])) + 1m;
                    Recalcular();
                    _txtBuscarServicio.Text = string.Empty;
                    _txtBuscarServicio.Focus();
                    return;
                }
            }

            // Se reutiliza la partida que está abierta a medio capturar, para no dejar filas huérfanas.
            DataRow target = null;
            if (_view.FocusedRowHandle >= 0)
            {
                var drFoc = _view.GetDataRow(_view.FocusedRowHandle);
                if (drFoc != null && drFoc["IdTipoServicio"] == System.DBNull.Value) target = drFoc;
            }
            if (target == null)
            {
                foreach (DataRow row in _partidas.Rows)
                {
                    if (row.RowState == System.Data.DataRowState.Deleted) continue;
                    if (row["IdTipoServicio"] == System.DBNull.Value) { target = row; break; }
                }
            }
            if (target == null)
            {
                AgregarPartida();
                target = _view.GetDataRow(_view.FocusedRowHandle);
            }
            if (target == null) return;

            decimal actual = target["Cantidad"] == System.DBNull.Value ? 0 : System.Convert.ToDecimal(target["Cantidad"]);
            // Written directly on the row, so the grid's `CellValueChanged` adjustment does not
            // run and `CantidadInicial` is applied here.
            target["IdTipoServicio"] = idTipoServicio;
            target["Cantidad"] = IxriZo.Core.Lavanderia.ServicioDesdeArticulo.CantidadInicial(modo, actual);
            // The row's grid handle is found by scanning, since the target may not be the focused
            // row.
            for (int i = 0; i < _view.RowCount; i++)
            {
                if (_view.GetDataRow(i) == target) { _view.FocusedRowHandle = i; break; }
            }
            _view.FocusedColumn = _view.Columns["Cantidad"];
            Recalcular();

            _txtBuscarServicio.Text = string.Empty;
            // Per-piece lines send focus back to the search box for the next scan; other modes
            // open the quantity editor to type the weight.
            if (modo == ModoCobro.PorPieza)
            {
                _txtBuscarServicio.Focus();
            }
            else
            {
                _grid.Focus();
                _view.ShowEditor();
            }
        }

        /// <summary>
        /// A service that is not listed, or has an empty mode, is treated as charged per piece.
        /// </summary>
        private ModoCobro ModoDe(int idTipoServicio)
        {
            foreach (DataRow r in _servicios.Rows)
                if (System.Convert.ToInt32(r["IdTipoServicio"]) == idTipoServicio && r["ModoCobro"] != System.DBNull.Value)
                    return (ModoCobro)System.Convert.ToInt32(r["ModoCobro"]);
            return ModoCobro.PorPieza;
        }

        /// <summary>
        /// Returns 0 when the service is not listed or has no article; `Guardar` refuses to save
        /// such lines.
        /// </summary>
        private int ArticuloDe(int idTipoServicio)
        {
            foreach (DataRow r in _servicios.Rows)
                if (System.Convert.ToInt32(r["IdTipoServicio"]) == idTipoServicio)
                    return r["IdArticulo"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(r["IdArticulo"]);
            return 0;
        }

        /// <summary>
        /// Returns an empty string when the service is not in the active catalog.
        /// </summary>
        private string NombreDe(int idTipoServicio)
        {
            foreach (DataRow r in _servicios.Rows)
                if (System.Convert.ToInt32(r["IdTipoServicio"]) == idTipoServicio)
                    return r["Nombre"]?.ToString() ?? string.Empty;
            return string.Empty;
        }

        #endregion
    }
}
