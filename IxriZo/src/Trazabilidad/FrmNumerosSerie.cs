/*
 * A serial-number traceability form with four tabs: a filtered catalog, the history of one serial,
 * the serials of an article, and warranties near their end. Each loader takes a new value from its
 * own turn counter before awaiting TrazabilidadService, and after the await it drops the result if
 * the form was disposed or a newer call of the same kind started. Load enables the catalog
 * filters, loads the catalog with error windows, then loads warranties. Warranty failures show a
 * window only if the catalog load succeeded. The catalog's last successful list is kept in
 * _seriesActuales, which the Excel export reads. The history tab is rebuilt from label rows on
 * each lookup.
 */
using DevExpress.XtraEditors;
using DevExpress.Utils;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Ventas;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Trazabilidad
{
    public sealed partial class FrmNumerosSerie : XtraForm
    {
        /// <summary>
        /// Used as the form caption (the designer assigns Text = Titulo) and as the caption of
        /// every message box here.
        /// </summary>
        private const string Titulo = "Números de Serie";

        // La búsqueda del catálogo, el historial, las garantías y el reporte por artículo
        // se consultan asíncronamente. Cada vez que arranca una consulta se anota su turno
        // y solo se respeta la respuesta de la más reciente: si el cajero teclea «AB» y luego
        // «ABC» y la respuesta de «AB» llega después, sin este turno pintaba resultados
        // viejos sobre los nuevos.
        private readonly TrazabilidadService _servicio = new TrazabilidadService();
        /// <summary>
        /// Becomes true only inside Load; until then FiltroCatalogo_Changed ignores filter events
        /// so no query starts before the form is shown.
        /// </summary>
        private bool _listo;
        /// <summary>
        /// Four independent counters, so a catalog keystroke never invalidates a pending history or
        /// warranty query. They are only compared for equality, so wrapping past int.MaxValue in
        /// the default unchecked context does no harm.
        /// </summary>
        private int _turnoCatalogo, _turnoHistorial, _turnoPorArticulo, _turnoGarantias;
        /// <summary>Folio del último fallo ya reportado de la carga del catálogo, para no
        /// llenar el visor de errores bajo los gatillos automáticos; se limpia al cargar bien.</summary>
        private string? _folioFallaCatalogo;

        /// <summary>
        /// ConfigurarUi must run after InitializeComponent, because it uses a button the designer
        /// creates.
        /// </summary>
        public FrmNumerosSerie() { InitializeComponent(); ConfigurarUi(); }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(_btnBuscarSerie);
        }

        /// <summary>
        /// The catalog result feeds the warranty call. If the catalog fails, it has already shown a
        /// window and returns false. A warranty failure is then only logged, so startup shows at
        /// most one error window.
        /// </summary>
        private async void FrmNumerosSerie_Load(object? sender, System.EventArgs e)
        {
            _listo = true;
            var catalogoOk = await CargarCatalogoAsync(avisarConVentana: true);
            // The form may have closed while the catalog query was pending; the warranty query is
            // not started in that case.
            if (IsDisposed) return;
            await CargarGarantiasAsync(catalogoOk);
        }

        private void FiltroCatalogo_Changed(object? sender, System.EventArgs e)
        {
            if (!_listo) return;                        // cambios de los controles antes del Load
            // Fire and forget: each keystroke or state change starts its own query. The catalog
            // turn makes sure only the last one paints the grid and label.
            _ = CargarCatalogoAsync(avisarConVentana: false);
        }

        private NumeroSerie? SerieEnfocada()
        {
            // Negative handles mean no focused row or a non-data row; GetRow plus the as-cast
            // yields null for anything that is not a NumeroSerie.
            int h = _gridCatView.FocusedRowHandle;
            return h < 0 ? null : _gridCatView.GetRow(h) as NumeroSerie;
        }

        private void GridCatView_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            // Only data cells of the Estado column are colored; headers and other columns keep the
            // default look.
            if (e.RowHandle < 0 || e.Column.FieldName != nameof(NumeroSerie.Estado)) return;
            // A state outside the five listed, or a null cell, maps to null and the cell keeps its
            // default colors.
            Color? ton = (e.CellValue as string) switch
            {
                "DISPONIBLE" => ColorSemantico.Bueno,
                "GARANTIA" or "DEVUELTO" => ColorSemantico.Alerta,
                "VENDIDO" or "BAJA" => ColorSemantico.Neutro,
                _ => null,
            };
            if (ton is not { } ok) return;
            (var fondo, var letra) = ColorSemantico.Suave(ok);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = letra;
        }

        private void GridCatView_DoubleClick(object? sender, System.EventArgs e)
        {
            // Solo un doble clic sobre una fila → ir al historial; en vacío, nada.
            if (!_gridCatView.CalcHitInfo(_gridCat.PointToClient(System.Windows.Forms.Control.MousePosition)).InRow) return;
            // Reuses the button handler, which reads the focused row, so the history shown is that
            // of the row under the double click once the grid has focused it.
            BtnVerHistorial_Click(sender, e);
        }

        /// <summary>Carga el catálogo respetando los dos filtros en vivo: estado + texto de la
        /// barra de búsqueda. El estado se pasa a la consulta; el texto filtra sobre la lista ya
        /// acotada. <c>false</c> solo si la consulta falló: en disparo automático el mensaje queda
        /// en el renglón y en Diagnóstico, sin ventana por cada tecla.</summary>
        private async Task<bool> CargarCatalogoAsync(bool avisarConVentana)
        {
            // The turn is taken before any await. The filter values are read now, so a filter
            // change during the query starts a separate, newer call.
            int turno = ++_turnoCatalogo;
            var estado = _cboEstado.Text == "TODOS" ? null : _cboEstado.Text;
            // Lowercased once, so the text filter is a case-insensitive substring match: "ab"
            // matches the serial "XAB-01".
            var buscada = _searchCat.Text.Trim().ToLower();

            lblEstadoCatalogo.Text = "Consultando…";
            try
            {
                var series = await _servicio.ObtenerTodasSeriesAsync(null, estado);
                // A superseded response returns true: it is not a failure, and the newer call
                // reports its own outcome.
                if (IsDisposed || turno != _turnoCatalogo) return true;

                // With empty search text the service list is shown unchanged. Otherwise a row
                // stays if the text appears in its serial, article key or article name.
                if (!string.IsNullOrEmpty(buscada))
                    series = series.Where(s => s.NumeroSerieVal.ToLower().Contains(buscada)
                        || s.ClaveArticulo.ToLower().Contains(buscada)
                        || s.NombreArticulo.ToLower().Contains(buscada)).ToList();

                // Replaced only by the latest successful call, so the export always writes exactly
                // what the grid shows.
                _seriesActuales = series;
                _gridCat.DataSource = _seriesActuales;
                // Clearing the folio lets the next failure be logged again instead of reusing an
                // old folio.
                _folioFallaCatalogo = null;

                // Chooses between the two empty messages. For example, 0 rows with state BAJA
                // selected gives the "no coinciden" text, not "no hay registrados".
                var filtrado = buscada.Length > 0 || estado != null;
                // N0 adds the culture's thousands separator, so 1234 rows read "1,234" or "1.234".
                lblEstadoCatalogo.Text = series.Count switch
                {
                    0 when filtrado => "No hay números de serie que coincidan con la búsqueda y el estado elegidos.",
                    0               => "No hay números de serie registrados.",
                    1               => "1 número de serie.",
                    var n           => $"{n:N0} números de serie.",
                };
                return true;
            }
            catch (System.Exception ex)
            {
                // A superseded failure touches neither grid nor label, and the newer call decides
                // what is shown.
                if (IsDisposed || turno != _turnoCatalogo) return false;
                // Distinguir falla de catálogo vacío: sin esto una consulta fallida pintaba
                // «no hay series registradas» y el cajero creía que no había nada.
                _seriesActuales = new List<NumeroSerie>();
                // The grid and the export list are emptied together so a failed query cannot be
                // exported as stale data.
                _gridCat.DataSource = _seriesActuales;
                // With a window, every failure gets a new folio. In automatic mode, ??= logs only
                // the first failure: if typing "A" fails with folio F1, typing "AB" while still
                // offline logs nothing and the label keeps F1 until a success clears it.
                if (avisarConVentana)
                    _folioFallaCatalogo = Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmNumerosSerie)}.CargarCatalogo",
                        "No se pudo consultar el catálogo de números de serie.", ex);
                else
                    _folioFallaCatalogo ??= Diagnostico.ErroresUi.Registrar($"{nameof(FrmNumerosSerie)}.CargarCatalogo", ex);
                // The folio appears in the label in both modes, so the user can quote it even when
                // no window was shown.
                lblEstadoCatalogo.Text = $"No se pudo consultar el catálogo de números de serie (folio {_folioFallaCatalogo}). Revise " +
                                         "la conexión con el servidor y vuelva a buscar o a elegir el estado.";
                return false;
            }
        }

        /// <summary>Garantías por vencer con los días que marca el control (1-365, incluidas las
        /// ya vencidas). Siempre re-consulta — el número de días cambia el resultado — y
        /// deshabilita «Actualizar» mientras corre.</summary>
        private async Task CargarGarantiasAsync(bool avisarConVentana)
        {
            int turno = ++_turnoGarantias;
            // The designer limits the spinner to integers from 1 to 365, so the decimal-to-int
            // cast loses nothing.
            int dias = (int)_spnDias.Value;
            // Re-enabled in finally only by the latest turn, so a superseded call cannot re-enable
            // the button while a newer query is still running.
            _btnActualizarGar.Enabled = false;
            lblEstadoGarantias.Text = "Consultando…";
            try
            {
                var alertas = await _servicio.ObtenerGarantiasProximasAsync(dias);
                // Results from a superseded or closed-form call are discarded.
                if (IsDisposed || turno != _turnoGarantias) return;
                _gridGar.DataSource = alertas;
                lblEstadoGarantias.Text = alertas.Count switch
                {
                    0 => $"No hay garantías de series vendidas que venzan en los próximos {dias} días.",
                    1 => $"1 garantía de una serie vendida vence en los próximos {dias} días; la lista incluye las ya vencidas.",
                    var n => $"{n:N0} garantías de series vendidas vencen en los próximos {dias} días; la lista incluye las ya vencidas.",
                };
            }
            catch (System.Exception ex)
            {
                if (IsDisposed || turno != _turnoGarantias) return;
                // The grid is cleared on failure so old alerts are not mistaken for current ones.
                _gridGar.DataSource = null;
                // True from the Actualizar button, or from Load when the catalog succeeded.
                // Otherwise the failure is only logged and the folio still reaches the label.
                var folio = avisarConVentana
                    ? Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmNumerosSerie)}.CargarGarantias",
                        "No se pudieron consultar las garantías por vencer.", ex, $"{dias} días")
                    : Diagnostico.ErroresUi.Registrar($"{nameof(FrmNumerosSerie)}.CargarGarantias", ex, $"{dias} días");
                lblEstadoGarantias.Text = $"No se pudieron consultar las garantías por vencer (folio {folio}). " +
                                          "Presione Actualizar para volver a intentarlo.";
            }
            finally
            {
                if (!IsDisposed && turno == _turnoGarantias) _btnActualizarGar.Enabled = true;
            }
        }

        /// <summary>
        /// Always shows a window, since the user explicitly asked for the refresh.
        /// </summary>
        private async void BtnActualizarGar_Click(object? sender, System.EventArgs e) => await CargarGarantiasAsync(avisarConVentana: true);

        private void GridGarView_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0 || e.Column.FieldName != nameof(AlertaGarantia.DiasRestantes)) return;
            // Colors come from the row's DiasRestantes value. Up to 7 days, including expired
            // warranties with negative days, is Malo; 8 to 30 is Alerta; more is Bueno. For
            // example, 5 gives Malo, 20 Alerta and 45 Bueno.
            if (_gridGarView.GetRow(e.RowHandle) is not AlertaGarantia a) return;
            (var fondo, var letra) = ColorSemantico.Suave(a.DiasRestantes <= 7 ? ColorSemantico.Malo
                : a.DiasRestantes <= 30 ? ColorSemantico.Alerta : ColorSemantico.Bueno);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = letra;
        }

        /// <summary>Series del artículo: consulta todas las series (incluidas las vendidas) y
        /// filtra por la clave o el nombre escritos en la barra de búsqueda.</summary>
        private async void BtnBuscarArt_Click(object? sender, System.EventArgs e) => await CargarPorArticuloAsync();

        /// <summary>
        /// Only Enter triggers a search; other keys pass through to the search box.
        /// </summary>
        private async void SearchArt_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != System.Windows.Forms.Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;          // sin beep de tecla no consumida
            await CargarPorArticuloAsync();
        }

        private async Task CargarPorArticuloAsync()
        {
            var buscada = _searchArt.Text.Trim();
            // The empty check comes before taking a turn, so an empty Enter neither cancels a
            // pending search nor clears the grid.
            if (string.IsNullOrEmpty(buscada))
            {
                _lblResumen.Text = "Escriba la clave o el nombre del artículo y presione Buscar.";
                return;
            }

            int turno = ++_turnoPorArticulo;
            _btnBuscarArt.Enabled = false;
            _lblResumen.Text = "Consultando…";
            try
            {
                // Called without filters, so every state is included. The filter is applied
                // locally on article key or name, not on the serial number.
                var series = await _servicio.ObtenerTodasSeriesAsync();
                if (IsDisposed || turno != _turnoPorArticulo) return;
                var b = buscada.ToLower();
                var filtrado = series.Where(s => s.ClaveArticulo.ToLower().Contains(b)
                                              || s.NombreArticulo.ToLower().Contains(b)).ToList();
                _gridPorArt.DataSource = filtrado;
                // The empty list is still bound before returning, so the grid does not keep the
                // previous article's rows.
                if (filtrado.Count == 0)
                {
                    _lblResumen.Text = $"No hay números de serie de artículos cuya clave o nombre contenga «{buscada}».";
                    return;
                }
                // Only three states get their own count; DEVUELTO and BAJA appear only in Total.
                // Example: 3 available, 2 sold, 1 in warranty and 1 BAJA shows Total: 7.
                var disp = filtrado.Count(s => s.Estado == "DISPONIBLE");
                var vend = filtrado.Count(s => s.Estado == "VENDIDO");
                var gar = filtrado.Count(s => s.Estado == "GARANTIA");
                _lblResumen.Text = $"{disp} disponibles  ·  {vend} vendidas  ·  {gar} en garantía  ·  Total: {filtrado.Count}";
            }
            catch (System.Exception ex)
            {
                if (IsDisposed || turno != _turnoPorArticulo) return;
                _gridPorArt.DataSource = null;
                // This tab always reports failures with a window, because searches here start only
                // from an explicit click or Enter.
                var folio = Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmNumerosSerie)}.CargarPorArticulo",
                    "No se pudieron consultar los números de serie del artículo.", ex, $"búsqueda «{buscada}»");
                _lblResumen.Text = $"No se pudieron consultar los números de serie (folio {folio}). Vuelva a presionar Buscar.";
            }
            finally
            {
                // Only the latest search re-enables Buscar; a superseded one leaves it to the
                // newer call.
                if (!IsDisposed && turno == _turnoPorArticulo) _btnBuscarArt.Enabled = true;
            }
        }

        private void BtnVerHistorial_Click(object? s, System.EventArgs e)
        {
            var sel = SerieEnfocada();
            if (sel == null)
            {
                XtraMessageBox.Show(this, "Elija un número de serie del catálogo y vuelva a presionar «Ver historial».", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // El historial por clic del catálogo es instantáneo: cualquier consulta manual
            // en curso queda por detrás (su turno se invalida).
            _turnoHistorial++;
            // The increment above makes any pending manual search skip its finally block. The
            // button and cursor are therefore restored here, or they would stay disabled and
            // waiting.
            _btnBuscarSerie.Enabled = true;
            UseWaitCursor = false;
            // Filling the box means a later Buscar re-queries this same serial from the server.
            _txtBuscarSerie.Text = sel.NumeroSerieVal;
            _tabs.SelectedTabPage = _tabHistorial;
            // Uses the catalog row object directly without querying again, so it shows the data as
            // of the last catalog load.
            MostrarHistorial(sel);
        }

        private async void BtnBuscarSerie_Click(object? s, System.EventArgs e) => await BuscarSerieAsync();

        private async void TxtBuscarSerie_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != System.Windows.Forms.Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;          // sin beep de tecla no consumida
            await BuscarSerieAsync();
        }

        /// <summary>Búsqueda del historial: cursor de reloj, botón deshabilitado y descarte por
        /// turno si entra otra búsqueda antes de que regrese la anterior.</summary>
        private async Task BuscarSerieAsync()
        {
            var ns = _txtBuscarSerie.Text.Trim();
            // A blank box is rejected before taking a turn, so it does not cancel a pending
            // search.
            if (string.IsNullOrEmpty(ns))
            {
                XtraMessageBox.Show(this, "Escriba el número de serie y presione Buscar.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            int turno = ++_turnoHistorial;
            _btnBuscarSerie.Enabled = false;
            UseWaitCursor = true;
            try
            {
                var serie = await _servicio.BuscarSerieAsync(ns);
                if (IsDisposed || turno != _turnoHistorial) return;     // llegó una búsqueda más nueva
                // Not found is reported twice: in the panel, which stays visible, and in a message
                // box.
                if (serie == null)
                {
                    MostrarAvisoHistorial($"No se encontró la serie «{ns}». Revise el número y vuelva a presionar Buscar.");
                    XtraMessageBox.Show(this, $"No se encontró la serie «{ns}».", Titulo,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                    MostrarHistorial(serie);
            }
            catch (System.Exception ex)
            {
                if (IsDisposed || turno != _turnoHistorial) return;
                var folio = Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmNumerosSerie)}.BuscarSerie",
                    "No se pudo consultar el historial del número de serie.", ex, $"serie «{ns}»");
                MostrarAvisoHistorial($"No se pudo consultar el historial de la serie «{ns}» (folio {folio}). Vuelva a presionar Buscar.");
            }
            finally
            {
                // The cursor and button belong to the latest search; a superseded one leaves them
                // as the newer call or BtnVerHistorial_Click set them.
                if (!IsDisposed && turno == _turnoHistorial)
                {
                    _btnBuscarSerie.Enabled = true;
                    UseWaitCursor = false;
                }
            }
        }

        // Limpia el panel de historial (ya tiene autoscroll nativo)
        private void LimpiarHistorial()
        {
            // The ToList snapshot is needed because removing from Controls while enumerating it
            // throws. The title label is kept because notices reuse it.
            foreach (Control c in _pnlHistorial.Controls.Cast<Control>().Where(c => c != _lblHistTitulo).ToList())
            {
                _pnlHistorial.Controls.Remove(c);
                // Controls.Remove does not dispose, so each dropped row is disposed here to
                // release its handle.
                c.Dispose();
            }
        }

        /// <summary>Deja visible el renglón de título con un aviso (serie no hallada o
        /// error de consulta), sin historial detrás.</summary>
        private void MostrarAvisoHistorial(string texto)
        {
            // Suspending layout makes the removals and the title change repaint once.
            _pnlHistorial.SuspendLayout();
            LimpiarHistorial();
            _lblHistTitulo.Text = texto;
            _lblHistTitulo.Visible = true;
            _pnlHistorial.ResumeLayout(true);
        }

        private void MostrarHistorial(NumeroSerie serie)
        {
            // Rows are built off-screen first. Only the first title gets separado false, so every
            // later section title gets 12 pixels of space above it.
            var renglones = new List<LabelControl>();
            void AddTitulo(string texto)
            {
                renglones.Add(Renglon(texto, esTitulo: true, separado: renglones.Count > 0));
            }
            void AddItem(string icono, string etiqueta, string valor)
            {
                // An empty label renders just the icon and the value, which the Observaciones
                // section uses.
                renglones.Add(Renglon(etiqueta.Length > 0 ? $"{icono}  {etiqueta}: {valor}" : $"{icono}  {valor}"));
            }

            // Construye los renglones en una lista y se añaden de un golpe al panel en un
            // solo layout, en lugar de uno por renglón (la causa del parpadeo al ver historial).
            AddTitulo("Historial de la serie: " + serie.NumeroSerieVal);
            AddItem("\U0001F4E6", "Artículo", $"[{serie.ClaveArticulo}] {serie.NombreArticulo}");
            AddItem("\U0001F516", "Estado actual", serie.Estado);

            AddTitulo("1. Entrada al almacén");
            // Missing dates, supplier and purchase id all show "—" instead of being left blank.
            AddItem("\U0001F4C5", "Fecha de entrada", serie.FechaEntrada?.ToString("dd/MM/yyyy") ?? "—");
            AddItem("\U0001F3ED", "Proveedor", serie.NombreProveedor.Length > 0 ? serie.NombreProveedor : "—");
            AddItem("\U0001F4CB", "Compra Ref.", serie.IdCompra?.ToString() ?? "—");

            // The sale section depends only on the state: a DISPONIBLE or BAJA serial skips it
            // even if it carries a sale date.
            if (serie.Estado is "VENDIDO" or "GARANTIA" or "DEVUELTO")
            {
                AddTitulo("2. Salida / Venta");
                AddItem("\U0001F6D2", "Fecha de salida", serie.FechaSalida?.ToString("dd/MM/yyyy") ?? "—");
                AddItem("\U0001F464", "Cliente", serie.NombreCliente.Length > 0 ? serie.NombreCliente : "—");
                AddItem("\U0001F4CB", "Venta Ref.", serie.IdVenta?.ToString() ?? "—");
            }

            // The warranty section appears only when an end date exists, which also makes the
            // .Value below non-null.
            if (serie.FechaFinGarantia != null)
            {
                AddTitulo("3. Garantía");
                AddItem("\U0001F6E1\uFE0F", "Inicio de garantía", serie.FechaInicioGarantia?.ToString("dd/MM/yyyy") ?? "—");
                AddItem("\U0001F6E1\uFE0F", "Fin de garantía", serie.FechaFinGarantia.Value.ToString("dd/MM/yyyy"));
                // A null DiasGarantia prints as "0 días".
                AddItem("\U0001F4CA", "Días restantes", $"{serie.DiasGarantia ?? 0} días");
            }

            if (!string.IsNullOrWhiteSpace(serie.Observaciones))
            {
                AddTitulo("Observaciones");
                AddItem("\U0001F4DD", "", serie.Observaciones);
            }

            _pnlHistorial.SuspendLayout();
            LimpiarHistorial();
            // The title is hidden, not removed, so MostrarAvisoHistorial can show it again.
            _lblHistTitulo.Visible = false;
            // El panel invierte el orden de Dock y amontona los renglones al revés: se añaden
            // de abajo hacia arriba para conservar el sentido original del historial.
            for (int i = renglones.Count - 1; i >= 0; i--) _pnlHistorial.Controls.Add(renglones[i]);
            _pnlHistorial.ResumeLayout(true);
            // Resets the scroll to the top so a long previous history does not leave the new one
            // scrolled down.
            _pnlHistorial.AutoScrollPosition = new System.Drawing.Point(0, 0);
        }

        /// <summary>
        /// Section titles are bold, one size larger, and padded 12 above when separated. Items are
        /// indented 10 pixels. All rows grow vertically to fit wrapped text.
        /// </summary>
        private static LabelControl Renglon(string texto, bool esTitulo = false, bool separado = false)
        {
            var lbl = new LabelControl
            {
                Text = texto,
                Dock = DockStyle.Top,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Padding = esTitulo ? new System.Windows.Forms.Padding(0, separado ? 12 : 0, 0, 4)
                                   : new System.Windows.Forms.Padding(10, 1, 0, 1),
            };
            lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lbl.Appearance.Options.UseTextOptions = true;
            if (esTitulo)
            {
                lbl.Appearance.FontSizeDelta = 1;
                lbl.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
                lbl.Appearance.Options.UseFont = true;
            }
            return lbl;
        }

        /// <summary>
        /// Shared state: only CargarCatalogoAsync writes it, after text filtering, and
        /// BtnExport_Click reads it, so the export matches both live filters.
        /// </summary>
        private List<NumeroSerie> _seriesActuales = new();   // las que muestra el grid + búsqueda

        private void BtnExport_Click(object? s, System.EventArgs e)
        {
            // The empty check is done here, so ExportarExcelSeries always receives at least one
            // row.
            if (_seriesActuales.Count == 0)
            {
                XtraMessageBox.Show(this, "No hay números de serie en la lista para exportar.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Any failure from the save dialog, EPPlus or the file write is reported through
                // the error viewer, not thrown out of the click handler.
                ExportarExcelSeries(_seriesActuales);
            }
            catch (System.Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmNumerosSerie)}.Exportar",
                    "No se pudo exportar el catálogo de números de serie a Excel.", ex);
            }
        }

        private void ExportarExcelSeries(List<NumeroSerie> series)
        {
            const string FiltrosExcel = "Excel|*.xlsx";
            // The suggested file name carries the system date, e.g. Series_20240131.xlsx; a null
            // path ends the export without writing anything.
            var ruta = PdfExportHelper.ResolverRutaExport(
                FiltrosExcel,
                $"Series_{IxriZo.Configuracion.HorarioSistema.Ahora().Date:yyyyMMdd}.xlsx");
            if (ruta == null) return;

            // EPPlus requires a license context to be set before an ExcelPackage is created.
            OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            using var p = new OfficeOpenXml.ExcelPackage();
            var ws = p.Workbook.Worksheets.Add("NumerosSerie");

            string[] cab = { "Artículo", "N° Serie", "Estado", "Fecha Entrada", "Proveedor",
                             "Fecha Salida", "Cliente", "Garantía Inicio", "Garantía Fin", "Obs" };
            // EPPlus cells are 1-based: headers go in row 1, columns 1 to 10.
            for (int c = 0; c < cab.Length; c++) ws.Cells[1, c + 1].Value = cab[c];

            for (int r = 0; r < series.Count; r++)
            {
                var s = series[r];
                // Data starts in row 2, under the header, so list index r maps to sheet row r + 2.
                int row = r + 2;
                ws.Cells[row, 1].Value = $"[{s.ClaveArticulo}] {s.NombreArticulo}";
                ws.Cells[row, 2].Value = s.NumeroSerieVal;
                ws.Cells[row, 3].Value = s.Estado;
                // Dates are written as dd/MM/yyyy strings, so Excel stores them as text, and null
                // dates become empty cells.
                ws.Cells[row, 4].Value = s.FechaEntrada?.ToString("dd/MM/yyyy") ?? "";
                ws.Cells[row, 5].Value = s.NombreProveedor;
                ws.Cells[row, 6].Value = s.FechaSalida?.ToString("dd/MM/yyyy") ?? "";
                ws.Cells[row, 7].Value = s.NombreCliente;
                ws.Cells[row, 8].Value = s.FechaInicioGarantia?.ToString("dd/MM/yyyy") ?? "";
                ws.Cells[row, 9].Value = s.FechaFinGarantia?.ToString("dd/MM/yyyy") ?? "";
                ws.Cells[row, 10].Value = s.Observaciones;
            }
            // Dimension spans the header plus every data row, so all ten columns are auto-fitted
            // to their content.
            ws.Cells[ws.Dimension.Address].AutoFitColumns();
            p.SaveAs(new System.IO.FileInfo(ruta));
            XtraMessageBox.Show(this, "Archivo exportado correctamente.", Titulo,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
