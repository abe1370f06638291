/*
 * Shows the orders still waiting in the laundry rack for the current store, groups each into a
 * waiting bucket and summarizes the money held in it. Load takes the abandonment days from the
 * laundry options, then Refrescar reads the table, PrepararColumnas clears the computed columns,
 * and Reclasificar fills them through Clasificar before binding the grid and writing both labels.
 * Changing any of the three SpinEdits runs only Reclasificar over the cached _datos, with no new
 * query. After a failed read, MostrarFalla leaves _datos with no columns, which Reclasificar
 * treats as nothing loaded. The buttons notify the customer of the focused row, export the grid to
 * xlsx, and a double-click shows that order's history.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Configuracion;
using static IxriZo.Core.Lavanderia.RopaSinRecoger;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Ventas;
using MR = IxriZo.Core.Lavanderia.RopaSinRecoger;

namespace IxriZo.Lavanderia
{
    public sealed class FrmRopaSinRecogerLavanderia : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer? components = null;
        private FlowLayoutPanel _flpBarra;
        private FlowLayoutPanel _flpPronto;
        private LabelControl _lblPronto;
        private SpinEdit _spnPronto;
        private FlowLayoutPanel _flpDemorado;
        private LabelControl _lblDemorado;
        private SpinEdit _spnDemorado;
        private FlowLayoutPanel _flpAbandono;
        private LabelControl _lblAbandono;
        private SpinEdit _spnAbandono;
        private LabelControl _lblDias;
        private SimpleButton _btnRefrescar;
        private SimpleButton _btnAvisar;
        private SimpleButton _btnExcel;
        private LabelControl _lblDinero;
        private LabelControl _lblResumen;
        private GridControl _grid;
        private GridView _view;
        /// <summary>
        /// Shared by Refrescar, Reclasificar and MostrarFalla; a table with neither rows nor
        /// columns means no data has been loaded yet.
        /// </summary>
        private DataTable _datos = new DataTable();

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi writes to the spinners and
        /// labels it creates.
        /// </summary>
        public FrmRopaSinRecogerLavanderia()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // El abandono se sustituye en Load por el plazo de ropa abandonada
            // de Configuración del sistema, que es el que imprime el contrato.
            // La pantalla lo trae y se queda ahí para esta consulta, sin
            // escribirlo a ningún lado.
            _spnPronto.EditValue = 7;
            _spnDemorado.EditValue = 30;
            _spnAbandono.EditValue = 90;
            // Pintar also sets UseForeColor; without it the label keeps its skin color.
            Pintar(_lblDinero, TemaTouch.AzulFuerte);
            Pintar(_lblResumen, TemaTouch.TextoTenue);
        }

        private static void Pintar(LabelControl l, Color color)
        {
            l.Appearance.ForeColor = color;
            l.Appearance.Options.UseForeColor = true;
        }

        private void FrmRopaSinRecogerLavanderia_Load(object? sender, EventArgs e)
        {
            try
            {
                // If the options cannot be read, the error is only logged, the spinner keeps the
                // 90 set in ConfigurarUi, and the list still loads.
                _spnAbandono.EditValue = PapelLavanderiaService.Opciones().DiasAbandono;
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmRopaSinRecogerLavanderia.Load", ex);
            }

            Refrescar();
        }

        /// <summary>
        /// Mover un SpinEdit cambia los días que separan los cajones; las
        /// filas se reclasifican sin volver a consultar.
        /// </summary>
        private void Umbral_EditValueChanged(object? sender, EventArgs e)
        {
            Reclasificar();
        }

        private void BtnRefrescar_Click(object? sender, EventArgs e)
        {
            Refrescar();
        }

        private void BtnAvisar_Click(object? sender, EventArgs e)
        {
            AvisarAlDeLaFila();
        }

        private void BtnExcel_Click(object? sender, EventArgs e)
        {
            Exportar();
        }

        private void View_DoubleClick(object? sender, EventArgs e)
        {
            VerHistorial();
        }

        /// <summary>
        /// A null EditValue counts as 0; the designer limits each spinner to whole numbers up to
        /// 3650.
        /// </summary>
        private Umbrales UmbralesElegidos()
            => new(
                Convert.ToInt32(_spnPronto.EditValue ?? 0),
                Convert.ToInt32(_spnDemorado.EditValue ?? 0),
                Convert.ToInt32(_spnAbandono.EditValue ?? 0));

        /// <summary>
        /// A failure can arrive two ways: the service sets fallo, shown with no folio, or an
        /// exception, whose folio from ErroresUi goes into the label. The finally block clears the
        /// wait cursor in both cases, including the early return.
        /// </summary>
        private void Refrescar()
        {
            UseWaitCursor = true;
            try
            {
                _datos = LavanderiaService.ObtenerRopaSinRecoger(Program.IdTienda, out bool fallo);
                if (fallo)
                {
                    MostrarFalla(null);
                    return;
                }

                // La conexión volvió: el dinero recupera su color después de
                // una falla anterior.
                Pintar(_lblDinero, TemaTouch.AzulFuerte);
                // Must run before Reclasificar, which only adds a computed column when the table
                // lacks one, so a column arriving with another type would be kept and written to.
                PrepararColumnas();
                Reclasificar();
            }
            catch (Exception ex)
            {
                var folio = ErroresUi.Mostrar(this, "FrmRopaSinRecogerLavanderia.Refrescar",
                    "No se pudo consultar la ropa sin recoger.", ex);
                MostrarFalla(folio);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// La consulta no se completó: la lista se vacía y se avisa que eso no
        /// significa que no haya ropa esperando.
        /// </summary>
        private void MostrarFalla(string? folio)
        {
            // With an empty, column-less table, later spinner changes return early in Reclasificar
            // instead of reclassifying stale rows, and Exportar finds no DataSource.
            _datos = new DataTable();
            _grid.DataSource = null;
            _lblDinero.Text = folio == null
                ? "No se pudo consultar el rack."
                : $"No se pudo consultar el rack (folio {folio}).";
            _lblResumen.Text = "La consulta no se completó, así que esta lista NO significa que no haya ropa esperando. Revise la conexión y presione «Refrescar».";
            Pintar(_lblDinero, ColorSemantico.Neutro);
        }

        private void Reclasificar()
        {
            // Setting EditValue in ConfigurarUi and in Load fires Umbral_EditValueChanged before
            // any data exists; this check stops those calls. A successful query with columns but
            // zero rows continues, binds the grid and shows the no-clothing message.
            if (_datos.Rows.Count == 0 && _datos.Columns.Count == 0)
                return;

            // Una sola lectura del reloj para toda la pasada: los márgenes del
            // cajón y los días de cada fila siempre salen del mismo «ahora».
            var ahora = HorarioSistema.Ahora();
            // Read once per pass so every row is judged against the same three thresholds.
            var u = UmbralesElegidos();

            // Las columnas calculadas se agregan si la tabla aún no las trae.
            foreach (var col in new[] { "DiasEsperando", "Situacion", "MedidoDesde", "Motivo" })
            {
                if (!_datos.Columns.Contains(col))
                    _datos.Columns.Add(col, typeof(string));
            }
            if (!_datos.Columns.Contains("Dias"))
                _datos.Columns.Add("Dias", typeof(int));

            // Parallel lists: index i in both belongs to the same row, so they must grow together.
            var esperas = new List<MR.Espera>();
            var saldos = new List<decimal>();

            foreach (DataRow r in _datos.Rows)
            {
                // Every column read here must exist in the table returned; the readers below only
                // absorb null and DBNull. A missing reception date is replaced with the current
                // time, while the other dates stay null.
                var o = new MR.OrdenEnRack
                {
                    IdOrden = Ent(r["IdOrden"]),
                    Folio = Txt(r["Folio"]),
                    FechaLista = Fec(r["FechaLista"]),
                    FechaPrometida = Fec(r["FechaPrometida"]),
                    FechaRecepcion = Fec(r["FechaRecepcion"]) ?? ahora,
                    EstaLista = Bit(r["EsListo"]),
                    Saldo = Dec(r["Saldo"]),
                    AvisosEnviados = Ent(r["AvisosEnviados"]),
                    FechaUltimoAviso = Fec(r["FechaUltimoAviso"])
                };

                var e = Clasificar(o, ahora, u);

                r["Dias"] = e.Dias;
                // Rows in the EnProceso bucket show a blank day count but keep the numeric Dias
                // used for sorting.
                r["DiasEsperando"] = e.Cajon == MR.CajonEspera.EnProceso ? "" : e.Dias.ToString();
                // The abandonment flag overrides the bucket name; View_RowStyle colors rows by the
                // ABANDONADA prefix.
                r["Situacion"] = e.CandidataAbandono
                    ? "ABANDONADA (avisada)"
                    : NombreCajon(e.Cajon);
                // Any origin other than the two named ones is shown as Recepción.
                r["MedidoDesde"] = e.Origen switch
                {
                    MR.OrigenEspera.QuedoLista => "Quedó lista",
                    MR.OrigenEspera.Prometida => "Fecha prometida",
                    _ => "Recepción"
                };
                r["Motivo"] = e.Motivo;

                esperas.Add(e);
                saldos.Add(o.Saldo);
            }

            // The same table is rebound after each pass, so captions, hidden columns and the sort
            // are applied again every time.
            _grid.DataSource = _datos;
            ConfigurarColumnas();
            MostrarResumen(esperas, saldos, u);
        }

        /// <summary>
        /// Lo que Reclasificar agrega se quita de una tabla recién leída antes
        /// de volver a escribirlo.
        /// </summary>
        private void PrepararColumnas()
        {
            foreach (var col in new[] { "DiasEsperando", "Situacion", "MedidoDesde", "Motivo", "Dias" })
            {
                if (_datos.Columns.Contains(col))
                    _datos.Columns.Remove(col);
            }
        }

        private void ConfigurarColumnas()
        {
            // Columna ignores fields the query did not return, so the list can name columns that
            // may be absent. Hidden columns pass width 0, which leaves their width untouched.
            Columna("IdOrden", "Id", 0, false);
            Columna("EsListo", "Lista", 0, false);
            // La columna oculta «Dias» es numérica y es la que ordena a
            // «Días», que es texto.
            Columna("Dias", "Días (orden)", 0, false);
            Columna("Total", "Total", 0, false);
            Columna("Anticipo", "Anticipo", 0, false);
            Columna("Situacion", "Situación", 150);
            Columna("DiasEsperando", "Días", 60);
            var dias = _view.Columns["DiasEsperando"];
            // Sorting the text column directly would put "100" before "9"; with Dias as the sort
            // field, 9 days comes before 100.
            if (dias != null)
                dias.FieldNameSortGroup = "Dias";
            Columna("Folio", "Folio", 110);
            Columna("NombreCliente", "Cliente", 180);
            Columna("TelefonoCliente", "Teléfono", 100);
            Columna("Estatus", "Estatus", 110);
            Columna("Ubicacion", "Ubicación", 100);
            Columna("Saldo", "Por cobrar", 100);
            Columna("AvisosEnviados", "Avisos", 60);
            ColumnaFecha("FechaUltimoAviso", "Último aviso", 125);
            ColumnaFecha("FechaLista", "Quedó lista", 125);
            ColumnaFecha("FechaPrometida", "Prometida", 125);
            ColumnaFecha("FechaRecepcion", "Recibida", 125);
            Columna("MedidoDesde", "Medido desde", 110);
            Columna("Tienda", "Tienda", 110);
            Columna("Motivo", "Detalle", 320);

            // The summaries are cleared after the helper runs, so the clear acts on whatever
            // footer totals the grid has at that point.
            GridViewHelper.AplicarTodasMejoras(_view);

            // Un total al pie de avisos, días o ids no significa nada: se quita.
            foreach (var trae in new[] { "AvisosEnviados", "Dias", "IdOrden" })
                _view.Columns[trae]?.Summary.Clear();

            // Más demorada arriba.
            var d = _view.Columns["Dias"];
            if (d != null)
            {
                // Descending on Dias puts a 45-day order above a 3-day one; SortIndex 0 makes it
                // the first sort key.
                d.SortOrder = DevExpress.Data.ColumnSortOrder.Descending;
                d.SortIndex = 0;
            }
        }

        /// <summary>
        /// Width 0 keeps the current width; visible defaults to true.
        /// </summary>
        private void Columna(string campo, string caption, int ancho = 0, bool visible = true)
        {
            var col = _view.Columns[campo];
            if (col == null) return;

            col.Caption = caption;
            col.Visible = visible;
            if (ancho > 0)
                col.Width = ancho;
        }

        private void ColumnaFecha(string campo, string caption, int ancho)
        {
            var col = _view.Columns[campo];
            if (col == null) return;

            col.Caption = caption;
            col.Width = ancho;
            col.DisplayFormat.FormatType = FormatType.DateTime;
            // Shows day, month, year and a 24-hour time, e.g. 05/03/2024 17:40.
            col.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        /// <summary>
        /// Arriba del grid: el dinero parado por cajón y los días que los
        /// separan.
        /// </summary>
        private void MostrarResumen(List<MR.Espera> esperas, List<decimal> saldos, Umbrales u)
        {
            // Each returned entry gives a bucket, its order count, its money and how many orders
            // in it have not been notified.
            var res = MR.Resumir(esperas, saldos);

            // The total adds every row's balance, whatever its bucket; balances 150, 0 and 320.50
            // give $470.50.
            var detenido = 0m;
            foreach (var s in saldos)
                detenido += s;

            _lblDinero.Text = esperas.Count == 0
                ? "No hay ropa sin entregar en el rack."
                : $"{esperas.Count} orden(es) sin entregar   ·   Dinero detenido en el rack: {Pesos(detenido)}";

            var partes = new StringBuilder();
            foreach (var c in res)
            {
                if (partes.Length > 0) partes.Append("   ·   ");
                partes.Append($"{NombreCajon(c.Cajon)}: {c.Ordenes} ({Pesos(c.Dinero)})");
                if (c.SinAvisar > 0)
                    partes.Append($" — {c.SinAvisar} sin avisar");
            }
            // The line break is added only if at least one bucket was written; the thresholds line
            // is always appended.
            if (partes.Length > 0) partes.AppendLine();
            partes.Append($"Umbrales: esperando +{u.Pronto} · vieja +{u.Demorado} · " +
                          $"abandono +{u.Abandono} días. La espera se cuenta desde que la prenda quedó " +
                          $"LISTA, no desde que se recibió.");
            _lblResumen.Text = partes.ToString();
        }

        /// <summary>
        /// 1234.5 becomes "$1,234.50", with separators taken from the current culture.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        // ===== Colores por cajón ============================================

        private void View_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so they keep the default style.
            if (e.RowHandle < 0) return;
            try
            {
                // La situación ya se decidió al cargar; aquí solo se lee de la
                // fila.
                var sit = _view.GetRowCellValue(e.RowHandle, "Situacion")?.ToString() ?? "";
                // These tests compare against the exact text Reclasificar wrote into Situacion;
                // renaming those labels there stops the coloring here.
                if (sit.StartsWith("ABANDONADA", StringComparison.Ordinal))
                {
                    var (bg, fg) = ColorSemantico.Suave(ColorSemantico.Malo);
                    e.Appearance.BackColor = bg;
                    e.Appearance.ForeColor = fg;
                    e.Appearance.Options.UseBackColor = true;
                    e.Appearance.Options.UseForeColor = true;
                }
                else if (sit == "Vieja")
                {
                    var (bg, fg) = ColorSemantico.Suave(ColorSemantico.Alerta);
                    e.Appearance.BackColor = bg;
                    e.Appearance.ForeColor = fg;
                    e.Appearance.Options.UseBackColor = true;
                    e.Appearance.Options.UseForeColor = true;
                }
                else if (sit == "En proceso")
                {
                    e.Appearance.ForeColor = TemaTouch.TextoTenue;
                    e.Appearance.Options.UseForeColor = true;
                }
            }
            catch
            {
                // Colorear una fila nunca debe tronar al usuario.
            }
        }

        /// <summary>
        /// Id_Orden de la fila en foco, 0 si no hay ninguna tomada.
        /// </summary>
        private int IdEnFoco()
        {
            // 0 means no order; no real IdOrden is below 1, as AvisarAlDeLaFila's check expects.
            if (_view.FocusedRowHandle < 0) return 0;
            var dr = _view.GetDataRow(_view.FocusedRowHandle);
            return dr != null ? Ent(dr["IdOrden"]) : 0;
        }

        /// <summary>
        /// Le avisa al cliente de la fila en foco que su ropa ya está lista.
        /// </summary>
        private void AvisarAlDeLaFila()
        {
            int idOrden = IdEnFoco();
            if (idOrden <= 0)
            {
                XtraMessageBox.Show(this, "Elija primero una orden de la lista.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The list is reread only when the notice reports success, so the notice count and
            // last-notice date shown come from the database.
            if (LavanderiaAvisoService.AvisarListo(this, idOrden, true))
                Refrescar();
        }

        /// <summary>
        /// Los movimientos de la orden en foco.
        /// </summary>
        private void VerHistorial()
        {
            int idOrden = IdEnFoco();
            // A double-click with no focused data row does nothing and shows no message.
            if (idOrden <= 0) return;

            try
            {
                var dt = LavanderiaService.ObtenerHistorial(idOrden);

                // Sin la columna «Fecha» la consulta cayó: nunca se muestra el
                // mensaje neutro de «sin registros» sobre la caída.
                if (!dt.Columns.Contains("Fecha"))
                {
                    XtraMessageBox.Show(this,
                        "No se pudo consultar el historial de la orden. Revise la conexión y vuelva a intentarlo.",
                        "Historial de la orden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var sb = new StringBuilder();
                foreach (DataRow r in dt.Rows)
                {
                    // A null date interpolates as an empty string, so the line starts with the
                    // separator.
                    sb.AppendLine($"{Fec(r["Fecha"]):dd/MM/yyyy HH:mm}  ·  {Txt(r["Estatus"])}  ·  {Txt(r["Usuario"])}");
                    var nota = Txt(r["Nota"]);
                    if (nota.Length > 0)
                        sb.AppendLine($"      {nota}");
                }

                XtraMessageBox.Show(this,
                    sb.Length == 0 ? "La orden no tiene movimientos registrados." : sb.ToString(),
                    "Historial de la orden", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRopaSinRecogerLavanderia.VerHistorial",
                    "No se pudo consultar el historial de la orden.", ex, $"IdOrden={idOrden}");
            }
        }

        private void Exportar()
        {
            // DataSource is null before the first successful load and after any failure.
            if (_grid.DataSource == null)
            {
                XtraMessageBox.Show(this, "No hay nada que exportar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The default file name carries the current date and time down to the second, so
                // repeated exports do not share a name. A blank path ends the export without a
                // message.
                var path = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx",
                    $"RopaSinRecoger_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");
                if (string.IsNullOrWhiteSpace(path)) return;

                PdfExportHelper.ExportarXlsx(_grid, path, Text);
                XtraMessageBox.Show(this, "Se exportó a:\n" + path,
                    "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRopaSinRecogerLavanderia.Exportar",
                    "No se pudo exportar la ropa sin recoger a Excel.", ex);
            }
        }

        // ===== Lecturas defensivas ==========================================

        private static string Txt(object? o)
            => (o as string ?? o?.ToString() ?? "").Trim();

        /// <summary>
        /// null and DBNull give 0; other values go through Convert.ToInt32, which throws on text
        /// that is not a number.
        /// </summary>
        private static int Ent(object? o) => o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);

        private static decimal Dec(object? o) => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);

        /// <summary>
        /// null and DBNull read as false.
        /// </summary>
        private static bool Bit(object? o) => o != null && o != DBNull.Value && Convert.ToBoolean(o);

        /// <summary>
        /// null and DBNull give a null date, which the callers either replace or print blank.
        /// </summary>
        private static DateTime? Fec(object? o) => o == null || o == DBNull.Value ? null : Convert.ToDateTime(o);

        // ===== Diseño =======================================================

        protected override void Dispose(bool disposing)
        {
            // Only components is disposed here; the base class disposes the controls in Controls.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Dock order is the reverse of the Controls.Add order: the toolbar takes the top first,
        /// _lblResumen the very bottom, _lblDinero just above it, and the grid fills the rest, so
        /// reordering the adds moves them. All three spinners share Umbral_EditValueChanged, and
        /// the view is read-only with a footer.
        /// </summary>
        private void InitializeComponent()
        {
            _flpBarra = new FlowLayoutPanel();
            _flpPronto = new FlowLayoutPanel();
            _lblPronto = new LabelControl();
            _spnPronto = new SpinEdit();
            _flpDemorado = new FlowLayoutPanel();
            _lblDemorado = new LabelControl();
            _spnDemorado = new SpinEdit();
            _flpAbandono = new FlowLayoutPanel();
            _lblAbandono = new LabelControl();
            _spnAbandono = new SpinEdit();
            _lblDias = new LabelControl();
            _btnRefrescar = new SimpleButton();
            _btnAvisar = new SimpleButton();
            _btnExcel = new SimpleButton();
            _lblDinero = new LabelControl();
            _lblResumen = new LabelControl();
            _grid = new GridControl();
            _view = new GridView();
            _flpBarra.SuspendLayout();
            _flpPronto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnPronto.Properties).BeginInit();
            _flpDemorado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnDemorado.Properties).BeginInit();
            _flpAbandono.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnAbandono.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            SuspendLayout();
            //
            // _flpBarra
            //
            _flpBarra.AutoSize = true;
            _flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpBarra.Controls.Add(_flpPronto);
            _flpBarra.Controls.Add(_flpDemorado);
            _flpBarra.Controls.Add(_flpAbandono);
            _flpBarra.Controls.Add(_btnRefrescar);
            _flpBarra.Controls.Add(_btnAvisar);
            _flpBarra.Controls.Add(_btnExcel);
            _flpBarra.Dock = DockStyle.Top;
            _flpBarra.Name = "_flpBarra";
            _flpBarra.Padding = new Padding(8, 6, 8, 2);
            _flpBarra.TabIndex = 0;
            //
            // _flpPronto
            //
            _flpPronto.AutoSize = true;
            _flpPronto.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpPronto.Controls.Add(_lblPronto);
            _flpPronto.Controls.Add(_spnPronto);
            _flpPronto.Margin = new Padding(0, 0, 10, 0);
            _flpPronto.Name = "_flpPronto";
            _flpPronto.TabIndex = 0;
            _flpPronto.WrapContents = false;
            //
            // _lblPronto
            //
            _lblPronto.Margin = new Padding(3, 7, 3, 3);
            _lblPronto.Name = "_lblPronto";
            _lblPronto.TabIndex = 0;
            _lblPronto.Text = "Esperando desde";
            //
            // _spnPronto
            //
            _spnPronto.Name = "_spnPronto";
            _spnPronto.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _spnPronto.Properties.IsFloatValue = false;
            _spnPronto.Properties.MaxValue = 3650m;
            _spnPronto.Size = new Size(64, 22);
            _spnPronto.TabIndex = 1;
            _spnPronto.EditValueChanged += Umbral_EditValueChanged;
            //
            // _flpDemorado
            //
            _flpDemorado.AutoSize = true;
            _flpDemorado.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpDemorado.Controls.Add(_lblDemorado);
            _flpDemorado.Controls.Add(_spnDemorado);
            _flpDemorado.Margin = new Padding(0, 0, 10, 0);
            _flpDemorado.Name = "_flpDemorado";
            _flpDemorado.TabIndex = 1;
            _flpDemorado.WrapContents = false;
            //
            // _lblDemorado
            //
            _lblDemorado.Margin = new Padding(3, 7, 3, 3);
            _lblDemorado.Name = "_lblDemorado";
            _lblDemorado.TabIndex = 0;
            _lblDemorado.Text = "Atrasada desde";
            //
            // _spnDemorado
            //
            _spnDemorado.Name = "_spnDemorado";
            _spnDemorado.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _spnDemorado.Properties.IsFloatValue = false;
            _spnDemorado.Properties.MaxValue = 3650m;
            _spnDemorado.Size = new Size(64, 22);
            _spnDemorado.TabIndex = 1;
            _spnDemorado.EditValueChanged += Umbral_EditValueChanged;
            //
            // _flpAbandono
            //
            _flpAbandono.AutoSize = true;
            _flpAbandono.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpAbandono.Controls.Add(_lblAbandono);
            _flpAbandono.Controls.Add(_spnAbandono);
            _flpAbandono.Controls.Add(_lblDias);
            _flpAbandono.Margin = new Padding(0, 0, 14, 0);
            _flpAbandono.Name = "_flpAbandono";
            _flpAbandono.TabIndex = 2;
            _flpAbandono.WrapContents = false;
            //
            // _lblAbandono
            //
            _lblAbandono.Margin = new Padding(3, 7, 3, 3);
            _lblAbandono.Name = "_lblAbandono";
            _lblAbandono.TabIndex = 0;
            _lblAbandono.Text = "Abandonada desde";
            //
            // _spnAbandono
            //
            _spnAbandono.Name = "_spnAbandono";
            _spnAbandono.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _spnAbandono.Properties.IsFloatValue = false;
            _spnAbandono.Properties.MaxValue = 3650m;
            _spnAbandono.Size = new Size(64, 22);
            _spnAbandono.TabIndex = 1;
            _spnAbandono.ToolTip = "Arranca con el plazo de ropa abandonada de Configuración del sistema → Lavandería, que es el que imprime el contrato. Cambiarlo aquí solo cambia esta consulta, no el contrato.";
            _spnAbandono.EditValueChanged += Umbral_EditValueChanged;
            //
            // _lblDias
            //
            _lblDias.Margin = new Padding(3, 7, 3, 3);
            _lblDias.Name = "_lblDias";
            _lblDias.TabIndex = 2;
            _lblDias.Text = "días";
            //
            // _btnRefrescar
            //
            _btnRefrescar.Name = "_btnRefrescar";
            _btnRefrescar.Size = new Size(100, 27);
            _btnRefrescar.TabIndex = 3;
            _btnRefrescar.Text = "Refrescar";
            _btnRefrescar.Click += BtnRefrescar_Click;
            //
            // _btnAvisar
            //
            _btnAvisar.Name = "_btnAvisar";
            _btnAvisar.Size = new Size(140, 27);
            _btnAvisar.TabIndex = 4;
            _btnAvisar.Text = "Avisar al cliente";
            _btnAvisar.Click += BtnAvisar_Click;
            //
            // _btnExcel
            //
            _btnExcel.Name = "_btnExcel";
            _btnExcel.Size = new Size(90, 27);
            _btnExcel.TabIndex = 5;
            _btnExcel.Text = "Excel";
            _btnExcel.Click += BtnExcel_Click;
            //
            // _lblDinero
            //
            _lblDinero.Appearance.FontSizeDelta = 1;
            _lblDinero.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblDinero.Appearance.Options.UseFont = true;
            _lblDinero.Appearance.Options.UseTextOptions = true;
            _lblDinero.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            _lblDinero.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblDinero.Dock = DockStyle.Bottom;
            _lblDinero.Name = "_lblDinero";
            _lblDinero.Padding = new Padding(12, 6, 12, 2);
            _lblDinero.TabIndex = 2;
            _lblDinero.Text = "Leyendo la ropa sin entregar…";
            //
            // _lblResumen
            //
            _lblResumen.Appearance.Options.UseTextOptions = true;
            _lblResumen.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            _lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblResumen.Dock = DockStyle.Bottom;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Padding = new Padding(12, 2, 12, 8);
            _lblResumen.TabIndex = 3;
            _lblResumen.Text = "La espera se cuenta desde que la prenda quedó LISTA, no desde que se recibió.";
            //
            // _grid
            //
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowFooter = true;
            _view.RowStyle += View_RowStyle;
            _view.DoubleClick += View_DoubleClick;
            //
            // FrmRopaSinRecogerLavanderia
            //
            ClientSize = new Size(1180, 640);
            Controls.Add(_grid);
            Controls.Add(_lblDinero);
            Controls.Add(_lblResumen);
            Controls.Add(_flpBarra);
            Name = "FrmRopaSinRecogerLavanderia";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ropa sin recoger";
            Load += FrmRopaSinRecogerLavanderia_Load;
            _flpPronto.ResumeLayout(false);
            _flpPronto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnPronto.Properties).EndInit();
            _flpDemorado.ResumeLayout(false);
            _flpDemorado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnDemorado.Properties).EndInit();
            _flpAbandono.ResumeLayout(false);
            _flpAbandono.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnAbandono.Properties).EndInit();
            _flpBarra.ResumeLayout(false);
            _flpBarra.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
