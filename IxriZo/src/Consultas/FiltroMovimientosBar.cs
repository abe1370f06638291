/*
 * A filter strip docked at the top of a movements report: a date range, five checked combos
 * (store, warehouse, register, cashier, salesperson) and Consultar/Limpiar buttons. The host
 * builds it, calls Cargar to fill the catalogs, and may lock the store with FijarTiendaDeLaCaja.
 * Pressing Consultar validates the range and raises Consultar. The handler then calls
 * ConstruirWhere, which returns SQL text to append after an existing condition and binds
 * @desde/@hasta. The _cargando flag is shared by every method that sets combo values in code, so
 * the store-change cascade does not fire during those writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Mask;
using IxriZo.Configuracion;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas
{
    public sealed class FiltroMovimientosBar : PanelControl
    {
        /// <summary>
        /// Names used both in the WHERE text and by AgregarParametros, so the two always agree.
        /// </summary>
        public const string ParamDesde = "@desde";
        public const string ParamHasta = "@hasta";
        /// <summary>
        /// Default window: Desde starts at today minus this many days, and Limpiar restores it.
        /// </summary>
        public const int DiasPorOmision = 30;

        /// <summary>
        /// True while code is writing combo values; the Tiendas change handler returns early so it
        /// does not reload registers or warehouses mid-write.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Flow panel holding every field wrapper; AgregarCampos inserts extra fields into it.
        /// </summary>
        private FlowLayoutPanel _banda;

        public DateEdit Desde { get; private set; }
        public DateEdit Hasta { get; private set; }
        public CheckedComboBoxEdit Tiendas { get; private set; }
        public CheckedComboBoxEdit Almacenes { get; private set; }
        public CheckedComboBoxEdit Cajas { get; private set; }
        public CheckedComboBoxEdit Cajeros { get; private set; }
        public CheckedComboBoxEdit Vendedores { get; private set; }
        public SimpleButton BtnConsultar { get; private set; }
        public SimpleButton BtnLimpiar { get; private set; }

        /// <summary>
        /// When true, warehouses are reloaded for the selected stores; when false, the full list
        /// loaded by Cargar stays.
        /// </summary>
        [DefaultValue(false)]
        public bool CascadaAlmacenPorTienda { get; set; }

        /// <summary>
        /// Stores the scope and applies it at once; if set before Cargar, Cargar applies it again
        /// after the catalogs load.
        /// </summary>
        public void FijarTiendaDeLaCaja(Core.Restaurante.TiendaRestaurante.Alcance alcance)
        {
            _alcanceTienda = alcance;
            AplicarAlcanceTienda();
        }

        /// <summary>
        /// Null means no store scope: the combo stays free and ConstruirWhere filters by the user's
        /// combo selection.
        /// </summary>
        private Core.Restaurante.TiendaRestaurante.Alcance? _alcanceTienda;
        public Core.Restaurante.TiendaRestaurante.Alcance? AlcanceTienda => _alcanceTienda;

        /// <summary>
        /// Does nothing without a scope. Otherwise preselects the store given by SeleccionInicial,
        /// enables the combo only when the scope allows choosing, and reloads registers (and
        /// warehouses in cascade mode) for that one store, or for an empty list when there is no
        /// initial store.
        /// </summary>
        private void AplicarAlcanceTienda()
        {
            if (!_alcanceTienda.HasValue) return;
            var a = _alcanceTienda.Value;
            int? inicial = Core.Restaurante.TiendaRestaurante.SeleccionInicial(a);

            // The previous flag is restored instead of forced to false, so a caller that is
            // already suppressing the cascade keeps that suppression.
            bool eraCargando = _cargando;
            _cargando = true;
            try
            {
                // The store id is written as invariant-culture text; null clears every check.
                Tiendas.SetEditValue(inicial.HasValue ? inicial.Value.ToString(CultureInfo.InvariantCulture) : null);
                Tiendas.Enabled = a.PermiteElegir;
                Tiendas.ToolTip = a.PermiteElegir
                    ? string.Empty
                    : "Los reportes del restaurante enseñan la tienda de la caja de esta computadora. Solo el administrador puede elegir otra.";
            }
            finally
            {
                _cargando = eraCargando;
            }

            // Reloads explicitly because the change handler was suppressed above.
            var tiendasFiltro = inicial.HasValue
                ? new List<int> { inicial.Value }
                : new List<int>();
            ReporteFiltros.CargarCajas(Cajas, tiendasFiltro);
            if (CascadaAlmacenPorTienda)
                ReporteFiltros.CargarAlmacenes(Almacenes, tiendasFiltro);
        }

        /// <summary>
        /// Consultar is raised only after LanzarConsulta's checks pass; Limpiado is raised after a
        /// reset finishes.
        /// </summary>
        public event Action Consultar;
        public event Action Limpiado;

        /// <summary>
        /// Builds the controls but loads no catalogs; the host must call Cargar.
        /// </summary>
        public FiltroMovimientosBar()
        {
            Dock = DockStyle.Top;
            Height = 80;
            ConstruirUI();
        }

        /// <summary>
        /// SendToBack puts the bar last in the host's z-order, so WinForms docks it first and it
        /// takes the topmost strip ahead of other docked controls.
        /// </summary>
        public static FiltroMovimientosBar Montar(Control host)
        {
            var bar = new FiltroMovimientosBar();
            host.Controls.Add(bar);
            bar.SendToBack();
            return bar;
        }

        private void ConstruirUI()
        {
            // Locations are left empty because the flow band positions every control.
            Desde = NuevaFecha(Point.Empty, FechaHoy().AddDays(-DiasPorOmision));
            Hasta = NuevaFecha(Point.Empty, FechaHoy());

            Tiendas     = NuevoCombo(Point.Empty, 200);
            Almacenes   = NuevoCombo(Point.Empty, 200);
            Cajas       = NuevoCombo(Point.Empty, 170);
            Cajeros     = NuevoCombo(Point.Empty, 180);
            Vendedores  = NuevoCombo(Point.Empty, 180);

            BtnConsultar = new SimpleButton { Text = "Consultar", Size = new Size(110, 26) };
            BtnConsultar.Appearance.BackColor = Color.FromArgb(0, 90, 160);
            BtnConsultar.Appearance.ForeColor = Color.White;
            BtnConsultar.Appearance.Options.UseBackColor = true;
            BtnConsultar.Appearance.Options.UseForeColor = true;
            BtnConsultar.ToolTip = "Ejecuta la consulta con los filtros de arriba (F5). La pantalla abre vacía: nada se consulta hasta que se presione aquí.";
            // Clicks go through LanzarConsulta, so the scope and date checks always run before the
            // event.
            BtnConsultar.Click += (_, _) => LanzarConsulta();

            BtnLimpiar = new SimpleButton { Text = "Limpiar", Size = new Size(90, 26) };
            BtnLimpiar.ToolTip = "Regresa los filtros a su estado inicial (últimos " + DiasPorOmision + " días) y vacía el resultado.";
            BtnLimpiar.Click += (_, _) => Limpiar();

            // On a user change of stores, reloads registers for the checked stores; in cascade
            // mode it also reloads warehouses and clears their selection so previously checked ids
            // do not stay selected.
            Tiendas.EditValueChanged += (_, _) =>
            {
                if (_cargando) return;
                var sel = ReporteFiltros.Seleccionados(Tiendas);
                ReporteFiltros.CargarCajas(Cajas, sel);
                if (CascadaAlmacenPorTienda)
                {
                    ReporteFiltros.CargarAlmacenes(Almacenes, sel);
                    Almacenes.EditValue = null;
                }
            };

            // Each editor is placed inside a labelled wrapper; RotularFiltro relies on the
            // editor's parent holding a LabelControl.
            _banda = UiReflujo.Banda(
                UiReflujo.Campo("Desde:", Desde, 110),
                UiReflujo.Campo("Hasta:", Hasta, 110),
                UiReflujo.Campo("Tienda:", Tiendas, 200, 52),
                UiReflujo.Campo("Almacén:", Almacenes, 200, 60),
                UiReflujo.Campo("Caja:", Cajas, 170),
                UiReflujo.Campo("Cajero:", Cajeros, 180, 52),
                UiReflujo.Campo("Vendedor:", Vendedores, 180, 64),
                UiReflujo.CampoSuelto(Acciones(), 208, 28));
            UiReflujo.EnContenedor(this, _banda);
        }

        /// <summary>
        /// Consultar is 110 wide at x 0 and Limpiar starts at 118, leaving an 8 px gap; Limpiar's
        /// 90 px end exactly at the panel's 208 px width.
        /// </summary>
        private Control Acciones()
        {
            var p = new Panel { Size = new Size(208, 28), Margin = Padding.Empty };
            BtnConsultar.Location = new Point(0, 1);
            BtnLimpiar.Location = new Point(118, 1);
            p.Controls.Add(BtnConsultar);
            p.Controls.Add(BtnLimpiar);
            return p;
        }

        /// <summary>
        /// Replaces a field's label and widens the layout if the text no longer fits. Example: text
        /// measuring 70 px plus 4 padding is 74; on a 52 px label, extra is 22, so the label grows
        /// to 74 and the editor and wrapper shift 22 px. It does nothing for a null editor or
        /// parent, blank text, or a wrapper without a label.
        /// </summary>
        public void RotularFiltro(Control editor, string texto)
        {
            var field = editor?.Parent;
            if (field == null || string.IsNullOrWhiteSpace(texto)) return;
            var lbl = field.Controls.OfType<LabelControl>().FirstOrDefault();
            if (lbl == null) return;
            lbl.Text = texto;
            var extra = TextRenderer.MeasureText(texto, lbl.Font).Width + 4 - lbl.Width;
            if (extra <= 0) return;
            lbl.Width += extra;
            editor.Left += extra;
            field.Width += extra;
        }

        /// <summary>
        /// Shows and edits the date as dd/MM/yyyy with a DateTime mask.
        /// </summary>
        private static DateEdit NuevaFecha(Point p, DateTime valor)
        {
            var d = new DateEdit { Location = p, Size = new Size(110, 22) };
            d.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            d.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            d.Properties.Mask.MaskType = MaskType.DateTime;
            d.EditValue = valor;
            return d;
        }

        private static CheckedComboBoxEdit NuevoCombo(Point p, int ancho)
        {
            return new CheckedComboBoxEdit { Location = p, Size = new Size(ancho, 22) };
        }

        /// <summary>
        /// Date part only, so both range bounds fall on whole days.
        /// </summary>
        private static DateTime FechaHoy()
        {
            try { return HorarioSistema.Ahora().Date; }
            catch { return HorarioSistema.Ahora().Date; }
        }

        /// <summary>
        /// Fills every catalog with the cascade suppressed, and loads registers for no stores. An
        /// exception is logged at debug level and swallowed, which skips the loads after the
        /// failing one. The store scope is applied after the flag is cleared.
        /// </summary>
        public void Cargar()
        {
            _cargando = true;
            try
            {
                ReporteFiltros.CargarTiendas(Tiendas);
                ReporteFiltros.CargarCajas(Cajas, Array.Empty<int>());
                ReporteFiltros.CargarAlmacenes(Almacenes);
                ReporteFiltros.CargarCajeros(Cajeros);
                ReporteFiltros.CargarVendedores(Vendedores);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FiltroMovimientosBar] cargar catálogos: " + ex.Message);
            }
            finally { _cargando = false; }

            AplicarAlcanceTienda();
        }

        public void CargarCatalogos() { Cargar(); }

        /// <summary>
        /// Every parameter defaults to true, so a call with no arguments shows all five filters.
        /// </summary>
        public void MostrarFiltros(
            bool tienda = true, bool almacen = true, bool caja = true,
            bool cajero = true, bool vendedor = true)
        {
            UiReflujo.MostrarCampo(Tiendas, tienda);
            UiReflujo.MostrarCampo(Almacenes, almacen);
            UiReflujo.MostrarCampo(Cajas, caja);
            UiReflujo.MostrarCampo(Cajeros, cajero);
            UiReflujo.MostrarCampo(Vendedores, vendedor);
        }

        /// <summary>
        /// A null or empty array does nothing and null entries are skipped. The index is
        /// incremented, so extras keep their given order, all before the actions panel; if that
        /// panel is not found in the band, they go at the end. Layout is suspended so the band
        /// reflows once.
        /// </summary>
        public void AgregarCampos(params Control[] campos)
        {
            if (campos == null || campos.Length == 0) return;
            _banda.SuspendLayout();
            try
            {
                // Los campos extra hay que colgarlos de la banda, no de
                // BtnConsultar.Parent (que es el panel 208x28), porque
                // FlowLayoutPanel.SetChildIndex exige que padre e hijo compartan
                // contenedor. El índice se toma del panel descendiente de la banda
                // que contiene a BtnConsultar, así el extra va antes del botón Consultar.
                Control cuelga = BtnConsultar.Parent;
                while (cuelga != null && cuelga.Parent != _banda) cuelga = cuelga.Parent;
                // Example: with the actions panel at index 7, the first extra takes 7 and the
                // second takes 8, pushing the actions panel to 9.
                int idx = (cuelga != null && cuelga.Parent == _banda)
                    ? _banda.Controls.GetChildIndex(cuelga)
                    : _banda.Controls.Count;
                foreach (var c in campos)
                {
                    if (c == null) continue;
                    _banda.Controls.Add(c);
                    _banda.Controls.SetChildIndex(c, idx++);
                }
            }
            finally { _banda.ResumeLayout(true); }
        }

        /// <summary>
        /// Shows only the filters whose column the query declares; warehouse shows if either an
        /// origin or a destination column is given. A null argument does nothing.
        /// </summary>
        public void SincronizarVisibilidad(FiltroMovimientosColumnas cols)
        {
            if (cols == null) return;
            MostrarFiltros(
                tienda: !Vacio(cols.ColTienda),
                almacen: !Vacio(cols.ColAlmacen) || !Vacio(cols.ColAlmacenDestino),
                caja: !Vacio(cols.ColCaja),
                cajero: !Vacio(cols.ColCajero),
                vendedor: !Vacio(cols.ColVendedor));
        }

        /// <summary>
        /// An empty or non-date editor value falls back to today minus the default window.
        /// </summary>
        public DateTime FechaDesde
        {
            get
            {
                return Desde.EditValue is DateTime d ? d.Date : FechaHoy().AddDays(-DiasPorOmision);
            }
        }

        public DateTime FechaHasta
        {
            get
            {
                return Hasta.EditValue is DateTime d ? d.Date : FechaHoy();
            }
        }

        /// <summary>
        /// Binds both dates; a null command does nothing.
        /// </summary>
        public void AgregarParametros(SqlCommand cmd)
        {
            if (cmd == null) return;
            Poner(cmd, ParamDesde, FechaDesde);
            Poner(cmd, ParamHasta, FechaHasta);
        }

        /// <summary>
        /// Updates an existing parameter instead of adding a duplicate, so calling this again on
        /// the same command is harmless.
        /// </summary>
        private static void Poner(SqlCommand cmd, string nombre, DateTime valor)
        {
            if (cmd.Parameters.Contains(nombre))
                cmd.Parameters[nombre].Value = valor;
            else
                cmd.Parameters.AddWithValue(nombre, valor);
        }

        /// <summary>
        /// Convenience overload. A null date column becomes "", so the other overload throws.
        /// Unlike that overload, this one also binds the date parameters.
        /// </summary>
        public string ConstruirWhere(SqlCommand cmd, string colFecha, string colTienda = null,
                                     string colAlmacen = null, string colAlmacenDestino = null,
                                     string colCaja = null, string colCajero = null, string colVendedor = null,
                                     bool sinDimensionDeTienda = false)
        {
            string where = ConstruirWhere(new FiltroMovimientosColumnas
            {
                ColFecha = colFecha ?? "",
                ColTienda = colTienda,
                ColAlmacen = colAlmacen,
                ColAlmacenDestino = colAlmacenDestino,
                ColCaja = colCaja,
                ColCajero = colCajero,
                ColVendedor = colVendedor,
                SinDimensionDeTienda = sinDimensionDeTienda
            });
            AgregarParametros(cmd);
            return where;
        }

        public string ConstruirWhere(FiltroMovimientosColumnas cols)
        {
            if (cols == null) throw new ArgumentNullException(nameof(cols));
            if (Vacio(cols.ColFecha))
                throw new InvalidOperationException(
                    "FiltroMovimientosBar.ConstruirWhere: FiltroMovimientosColumnas.ColFecha es obligatoria " +
                    "(el rango de fechas es lo que impide traer el histórico completo).");
            // Every appended piece is meant to follow an existing condition; the date clause
            // starts with " AND".
            var w = new StringBuilder();

            // The upper bound is exclusive at Hasta plus one day, so the last day counts in full
            // even with times: Desde 01/03 and Hasta 05/03 give >= 01/03 00:00 and < 06/03 00:00.
            w.Append($" AND {cols.ColFecha} >= {ParamDesde} AND {cols.ColFecha} < DATEADD(DAY,1,{ParamHasta})");

            // Records whether any store or warehouse restriction was written; the closing check
            // below depends on it.
            bool tiendaAplicada = false;
            // Cuando la caja tiene un alcance de tienda restringido, ese alcance
            // manda sobre el combo. Si la consulta trae columna de tienda se
            // filtra además por el candado; si no, el candado final decide.
            if (_alcanceTienda is { } fijo && fijo.Modo != Core.Restaurante.TiendaRestaurante.Modo.Elige)
            {
                // With a locked scope, ClausulaSql receives the store column, or null when the
                // query has none; the extra lock filter then passes no combo, so the user's
                // selection does not widen it.
                w.Append(Core.Restaurante.TiendaRestaurante.ClausulaSql(
                    fijo, Vacio(cols.ColTienda) ? null : cols.ColTienda));
                if (!Vacio(cols.ColTienda))
                {
                    w.Append(ReporteFiltros.FiltroTiendaCandado(cols.ColTienda, null));
                    tiendaAplicada = true;
                }
            }
            else if (!Vacio(cols.ColTienda))
            {
                // Without a locked scope, the store filter uses the combo selection.
                w.Append(ReporteFiltros.FiltroTiendaCandado(cols.ColTienda, Tiendas));
                tiendaAplicada = true;
            }

            // Ruta con columna DESTINO en su propia dimensión (transferencias):
            // la tienda del traslado sale de varias fuentes (la columna de
            // tienda, el almacén origen y el destino). El candado por almacén
            // cubre ambos lados, así que por eso va entre paréntesis con OR:
            // si una transferencia sale de tienda 1 y entra a la 2, el usuario
            // de la tienda 2 la ve al ser destino.
            string clausulaAlm = ClausulaAlmacen(cols);
            if (!Vacio(cols.ColAlmacen) || !Vacio(cols.ColAlmacenDestino))
            {
                w.Append(clausulaAlm);
                tiendaAplicada = true;
            }

            // Candado para consultas sin NINGUNA dimensión de tienda (catálogos,
            // listados de cajas/usuarios): si el alcance es la tienda y la
            // consulta no declaró cómo filtrarla, cerrar a "no sé" antes que
            // filtrar a "todas".
            if (!tiendaAplicada && !cols.SinDimensionDeTienda && FranquiciaRestringido())
            {
                AppLogger.Debug("[FiltroMovimientosBar] usuario restringido y la consulta no declara columna de tienda ni de almacén: se apaga (1=0). Declara ColTienda/ColAlmacen, o SinDimensionDeTienda si de verdad no expone datos de otras tiendas.");
                w.Append(" AND 1=0");
            }

            // Register, cashier and salesperson filters come from the current combo selections,
            // and only when their column is declared.
            if (!Vacio(cols.ColCaja)) w.Append(ReporteFiltros.InClause(cols.ColCaja, ReporteFiltros.Seleccionados(Cajas)));
            if (!Vacio(cols.ColCajero)) w.Append(ReporteFiltros.InClause(cols.ColCajero, ReporteFiltros.Seleccionados(Cajeros)));
            if (!Vacio(cols.ColVendedor)) w.Append(ReporteFiltros.InClause(cols.ColVendedor, ReporteFiltros.Seleccionados(Vendedores)));

            return w.ToString();
        }

        /// <summary>
        /// With one column, this returns that column's lock clause. With both, the two clauses have
        /// their leading AND removed and are joined with OR: ' AND x' and ' AND y' become ' AND (x
        /// OR y)'.
        /// </summary>
        private string ClausulaAlmacen(FiltroMovimientosColumnas cols)
        {
            string origen = Vacio(cols.ColAlmacen) ? null : cols.ColAlmacen;
            string destino = Vacio(cols.ColAlmacenDestino) ? null : cols.ColAlmacenDestino;
            if (origen == null && destino == null) return "";

            if (destino == null)
                return ReporteFiltros.FiltroAlmacenCandado(origen, Almacenes);

            if (origen == null)
                return ReporteFiltros.FiltroAlmacenCandado(destino, Almacenes);

            // Ambas columnas: el usuario ve la fila si le pertenece CUALQUIERA
            // de los dos almacenes (origen o destino).
            string fOrigen = ReporteFiltros.FiltroAlmacenCandado(origen, Almacenes);
            string fDestino = ReporteFiltros.FiltroAlmacenCandado(destino, Almacenes);
            if (fOrigen.Length == 0) return "";
            return $" AND ({SinAnd(fOrigen)} OR {SinAnd(fDestino)})";
        }

        /// <summary>
        /// A failure is logged as a warning and treated as restricted, so the query returns no rows
        /// rather than every store.
        /// </summary>
        private static bool FranquiciaRestringido()
        {
            try
            {
                return FranquiciaReportGuard.AlcanceTiendas().Restringido;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FiltroMovimientosBar] alcance franquicia: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Trims, then removes a leading "AND " regardless of case; text without it is returned
        /// trimmed.
        /// </summary>
        private static string SinAnd(string clausula)
        {
            string c = (clausula ?? "").Trim();
            return c.StartsWith("AND ", StringComparison.OrdinalIgnoreCase) ? c.Substring(4) : c;
        }

        /// <summary>
        /// Whitespace-only names count as missing columns.
        /// </summary>
        private static bool Vacio(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// The store scope is checked first and shows its reason. Then the dates must be in order,
        /// though equal dates are allowed as a single day. Only then is Consultar raised.
        /// </summary>
        public void LanzarConsulta()
        {
            if (_alcanceTienda is { } a && !a.PuedeConsultar)
            {
                XtraMessageBox.Show(a.Motivo, "Tienda de esta caja",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (FechaDesde > FechaHasta)
            {
                XtraMessageBox.Show("La fecha inicial no puede ser posterior a la final.",
                    "Rango de fechas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Consultar?.Invoke();
        }

        /// <summary>
        /// Resets the dates and clears every combo with the cascade suppressed. It then reloads
        /// registers for no stores, plus warehouses in cascade mode, and reapplies the store scope,
        /// which can reselect a locked store. Limpiado is raised last.
        /// </summary>
        public void Limpiar()
        {
            _cargando = true;
            try
            {
                Desde.EditValue = FechaHoy().AddDays(-DiasPorOmision);
                Hasta.EditValue = FechaHoy();
                foreach (var combo in new[] { Tiendas, Almacenes, Cajas, Cajeros, Vendedores })
                    combo.EditValue = null;
            }
            finally { _cargando = false; }

            ReporteFiltros.CargarCajas(Cajas, Array.Empty<int>());
            if (CascadaAlmacenPorTienda)
                ReporteFiltros.CargarAlmacenes(Almacenes, Array.Empty<int>());

            AplicarAlcanceTienda();

            Limpiado?.Invoke();
        }

        /// <summary>
        /// These helpers return the ids currently checked in each combo.
        /// </summary>
        public List<int> TiendasSeleccionadas() { return ReporteFiltros.Seleccionados(Tiendas); }
        public List<int> AlmacenesSeleccionados() { return ReporteFiltros.Seleccionados(Almacenes); }
        public List<int> CajasSeleccionadas() { return ReporteFiltros.Seleccionados(Cajas); }
        public List<int> CajerosSeleccionados() { return ReporteFiltros.Seleccionados(Cajeros); }
        public List<int> VendedoresSeleccionados() { return ReporteFiltros.Seleccionados(Vendedores); }
    }
}
