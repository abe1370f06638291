/*
 * Captures the rolls of one article for one warehouse in an in-memory DataTable shown in an
 * editable grid, one row per roll with number, meters, tone, width and notes. On Load and whenever
 * the prefix changes, the numbering series is fetched from RolloService, and the "Agregar
 * renglones" button appends rows numbered from it while advancing the shared _siguienteConsecutivo
 * counter. On save, blank numbers are filled in on screen, non-blank rows are read and passed to
 * CapturaRollos.Evaluar, and a shortfall or surplus against the expected meters asks the user to
 * confirm. In capture mode the evaluated rolls are only published through the public properties;
 * otherwise RolloService.AltaRollos registers them before the form closes with OK.
 */
using IxriZo.Core.Inventario;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// Alta de rollos por artículo en una sola ventana: se declaran los rollos del artículo
    /// para un almacén, cada uno con su metraje propio.
    ///
    /// ¿Por qué se capturan metros por rollo y no la cantidad total?
    /// Porque un rollo no es de longitud estándar: cada uno trae su metraje exacto.
    ///
    /// En modo captura no se da de alta nada: los rollos capturados se devuelven a quien
    /// abrió la ventana (la recepción de compra) en <see cref="Rollos"/>.
    /// </summary>
    public sealed class FrmAltaRollos : XtraForm
    {
        /// <summary>
        /// Fixed at construction; the nullable ids are only forwarded to RolloService.AltaRollos on
        /// the path that registers rolls.
        /// </summary>
        private readonly int _idArticulo;
        private readonly string _nombreArticulo;
        private readonly string _almacen;
        private readonly int? _idAlmacen;
        private readonly int? _idProveedor;
        private readonly int? _idDocumento;

        /// <summary>Metros de la línea o factura contra los que se cuadra la captura.</summary>
        private readonly decimal _metrosEsperados;

        /// <summary>True → no se da de alta nada: los rollos capturados vuelven a quien abrió la ventana.</summary>
        private readonly bool _soloCaptura;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl lblArticulo;
        private DevExpress.XtraEditors.GroupControl grpGenerar;
        private FlowLayoutPanel flujoGenerar;
        private DevExpress.XtraEditors.LabelControl lblPrefijo;
        private DevExpress.XtraEditors.TextEdit txtPrefijo;
        private DevExpress.XtraEditors.LabelControl lblCuantos;
        private DevExpress.XtraEditors.SpinEdit spnCuantos;
        private DevExpress.XtraEditors.LabelControl lblMetrosStd;
        private DevExpress.XtraEditors.SpinEdit spnMetrosStd;
        private DevExpress.XtraEditors.LabelControl lblTonoStd;
        private DevExpress.XtraEditors.TextEdit txtTonoStd;
        private DevExpress.XtraEditors.LabelControl lblAnchoStd;
        private DevExpress.XtraEditors.SpinEdit spnAnchoStd;
        private DevExpress.XtraEditors.SimpleButton btnGenerar;
        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private DevExpress.XtraGrid.GridControl gridRollos;
        private GridView vistaRollos;
        private TableLayoutPanel panelPie;
        private FlowLayoutPanel flujoCuadre;
        private DevExpress.XtraEditors.SimpleButton btnQuitar;
        private DevExpress.XtraEditors.LabelControl lblEsperadoCap;
        private DevExpress.XtraEditors.SpinEdit spnEsperado;
        private DevExpress.XtraEditors.LabelControl lblDiferencia;
        private DevExpress.XtraEditors.LabelControl lblTotales;
        private FlowLayoutPanel flujoBotones;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        // ── Resultado que se devuelve a quien abrió la ventana ──
        /// <summary>Rollos que quedaron dados de alta.</summary>
        public int RollosCreados { get; private set; }

        /// <summary>Metros que quedaron capturados.</summary>
        public decimal MetrosCapturados { get; private set; }

        /// <summary>True si al aceptar se ajustó la línea de compra a los metros reales.</summary>
        public bool LineaAjustada { get; private set; }

        /// <summary>
        /// Rollos capturados, con el número y el metraje con que quedaron. En modo captura
        /// son los que compra aplica a su línea.
        /// </summary>
        public IReadOnlyList<AltaRolloDto> Rollos { get; private set; } = Array.Empty<AltaRolloDto>();

        /// <param name="metrosEsperados">Metros de la factura o línea, para cuadrar y avisar si no coinciden.</param>
        /// <param name="soloCaptura">
        /// True → no se da de alta nada: los rollos vuelven a quien abrió la ventana.
        /// </param>
        public FrmAltaRollos(int idArticulo, string nombreArticulo, string almacen,
            int? idAlmacen = null, int? idProveedor = null, int? idDocumento = null,
            decimal metrosEsperados = 0, bool soloCaptura = false)
        {
            // Controls must exist first: ConstruirTabla hooks handlers that write to the labels,
            // and ConfigurarUi configures the grid and editors.
            InitializeComponent();

            _idArticulo = idArticulo;
            _nombreArticulo = nombreArticulo ?? string.Empty;
            _almacen = almacen ?? string.Empty;
            _idAlmacen = idAlmacen;
            _idProveedor = idProveedor;
            _idDocumento = idDocumento;
            // A zero or negative expectation is stored as 0, which ActualizarTotales reads as "no
            // target" and so shows no difference; a positive value is passed through
            // CapturaRollos.Redondear.
            _metrosEsperados = metrosEsperados > 0 ? CapturaRollos.Redondear(metrosEsperados) : 0;
            _soloCaptura = soloCaptura;

            // The table's columns must exist before ConfigurarUi binds the grid to it, because the
            // grid columns point at these field names.
            ConstruirTabla();
            ConfigurarUi();
        }

        // ───────────────────────── TABLA EN MEMORIA ─────────────────────────

        private readonly DataTable _dt = new DataTable();

        /// <summary>Siguiente consecutivo a sugerir en el prefijo actual.</summary>
        private int _siguienteConsecutivo = 1;

        /// <summary>
        /// Series state used by CapturaRollos.Generar and CompletarNumeros; CargarSerie replaces
        /// these defaults on Load.
        /// </summary>
        private int _anchoSerie = 4;
        private string _prefijoSerie = "R-";

        private void ConstruirTabla()
        {
            // These names must match the FieldName passed to Col and the row indexers in
            // CompletarNumerosEnTabla, LeerRenglones and ActualizarTotales.
            _dt.Columns.Add("NumeroRollo", typeof(string));
            _dt.Columns.Add("Metros", typeof(decimal));
            _dt.Columns.Add("Tono", typeof(string));
            _dt.Columns.Add("Ancho", typeof(decimal));
            _dt.Columns.Add("Observaciones", typeof(string));

            // RowChanged fires on each added or committed row and RowDeleted after a removal, so
            // the totals label follows every change without explicit calls.
            _dt.RowChanged += (_, _) => ActualizarTotales();
            _dt.RowDeleted += (_, _) => ActualizarTotales();
        }

        private void ConfigurarUi()
        {
            // The warehouse part is appended only when a non-blank warehouse name was given.
            lblArticulo.Text = "Artículo:  " + _nombreArticulo
                + (string.IsNullOrWhiteSpace(_almacen) ? "" : "     ·     Almacén:  " + _almacen);

            // Metros: con 2 decimales — el metraje sí importa.
            var edMetros = new RepositoryItemSpinEdit { IsFloatValue = true, MinValue = 0, MaxValue = 99999 };
            // Meters accept 0 to 99999 and width 0 to 99, both shown with two decimals.
            edMetros.Mask.EditMask = "n2";

            var edAncho = new RepositoryItemSpinEdit { IsFloatValue = true, MinValue = 0, MaxValue = 99 };
            edAncho.Mask.EditMask = "n2";

            // The editors are registered with the grid before Col assigns them as ColumnEdit.
            gridRollos.RepositoryItems.AddRange(new RepositoryItem[] { edMetros, edAncho });

            // Col places each column after the ones already added, so the call order is the
            // on-screen column order.
            Col("NumeroRollo", "N° de rollo", 130);
            Col("Metros", "Metros", 90, edMetros, "n2");
            Col("Tono", "Tono / tina", 110);
            Col("Ancho", "Ancho (m)", 80, edAncho, "n2");
            Col("Observaciones", "Observaciones", 380);

            // Footer totalizador — los metros son el dato que importa.
            vistaRollos.Columns["Metros"].Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Metros", "{0:n2} m");

            // This colour takes effect because EnableAppearanceEvenRow is switched on in
            // InitializeComponent.
            vistaRollos.Appearance.EvenRow.BackColor = Color.FromArgb(245, 248, 252);
            vistaRollos.OptionsBehavior.Editable = true;

            gridRollos.DataSource = _dt;

            // Assigning the target can raise SpnEsperado_EditValueChanged, which recalculates the
            // totals.
            spnEsperado.EditValue = _metrosEsperados;

            // In capture mode the target comes from the caller and is read-only, so the comparison
            // is always made against the line's meters.
            if (_soloCaptura)
            {
                // Modo captura: los rollos vuelven a quien abrió la ventana.
                Text = "Rollos que llegan";
                btnGuardar.Text = "Aceptar";
                spnEsperado.Properties.ReadOnly = true;
                lblEsperadoCap.Text = "Metros de la línea:";
                lblAyuda.Text = "Capture cada rollo con SU metraje. Las piezas se dan de alta junto con la compra: "
                              + "si la suma no cuadra con la línea, se le pregunta qué hacer antes de guardar.";
            }

            // Ensures the labels show the starting state even if assigning the target raised no
            // change event.
            ActualizarTotales();
        }

        private void FrmAltaRollos_Load(object sender, EventArgs e)
        {
            // Runs at Load with the prefix box still empty unless typed, so the service chooses
            // the prefix.
            CargarSerie();

            if (_dt.Rows.Count == 0)
                spnCuantos.Focus();
        }

        /// <summary>
        /// Consulta la serie del artículo para sugerir el siguiente consecutivo.
        /// </summary>
        private void CargarSerie()
        {
            // All three values replace the current series state, so the counter restarts from what
            // the service suggests for this prefix.
            NumeroSugerido sug = RolloService.SugerirNumero(_idArticulo, txtPrefijo.Text);
            _prefijoSerie = sug.Prefijo;
            _siguienteConsecutivo = sug.Consecutivo;
            _anchoSerie = sug.Ancho;

            // The suggested prefix is written only into a blank box, so text the user typed is
            // never replaced.
            if (string.IsNullOrWhiteSpace(txtPrefijo.Text))
                txtPrefijo.Text = sug.Prefijo;
        }

        /// <summary>
        /// Only fires a query when the normalized text differs, ignoring case, from the active
        /// prefix; with "R-" active, typing "r-" reloads nothing.
        /// </summary>
        private void TxtPrefijo_Leave(object sender, EventArgs e)
        {
            // Consultar la serie SOLO cuando el prefijo cambió.
            if (!string.Equals(CapturaRollos.NormalizarPrefijo(txtPrefijo.Text), _prefijoSerie,
                StringComparison.OrdinalIgnoreCase))
                CargarSerie();
        }

        /// <summary>
        /// Appends the requested number of rows using the standard values and the next numbers of
        /// the series.
        /// </summary>
        private void BtnGenerar_Click(object sender, EventArgs e)
        {
            int cuantos = (int)spnCuantos.Value;
            // spnCuantos allows 1 to 500; this guard covers a zero or negative value anyway.
            if (cuantos <= 0) return;

            // If fewer numbers come back than rows requested, the extra rows get an empty number
            // that CompletarNumerosEnTabla fills on save.
            IReadOnlyList<string> nums = CapturaRollos.Generar(_prefijoSerie, _siguienteConsecutivo, cuantos, _anchoSerie);

            // Index of the first new row in the table, used below to focus it.
            int primeraFila = _dt.Rows.Count;

            for (int i = 0; i < cuantos; i++)
            {
                DataRow dr = _dt.NewRow();
                dr["NumeroRollo"] = i < nums.Count ? nums[i] : string.Empty;
                // Every new row starts with the standard meters, tone and width; the user then
                // overwrites each roll's real meters.
                dr["Metros"] = spnMetrosStd.Value;
                dr["Tono"] = txtTonoStd.Text.Trim();
                dr["Ancho"] = spnAnchoStd.Value;
                dr["Observaciones"] = string.Empty;
                _dt.Rows.Add(dr);
            }

            // The counter advances by the rows added whatever Generar returned: from 7, adding 3
            // rows leaves 10 as the next consecutive.
            _siguienteConsecutivo += cuantos;

            // El metraje real es por rollo: enfocar la celda de Metros del primer renglón nuevo.
            int handle = vistaRollos.GetRowHandle(primeraFila);
            // GetRowHandle turns the table index into a view handle; a negative handle means the
            // row is not in the view, and focusing is skipped.
            if (handle >= 0)
            {
                vistaRollos.FocusedRowHandle = handle;
                vistaRollos.FocusedColumn = vistaRollos.Columns["Metros"];
                gridRollos.Focus();
                // Opens the Metros editor so the first roll's meters can be typed straight away.
                vistaRollos.ShowEditor();
            }
        }

        private void BtnQuitar_Click(object sender, EventArgs e)
        {
            // Only data rows have non-negative handles; with no focused data row nothing is
            // deleted.
            if (vistaRollos.FocusedRowHandle >= 0)
                vistaRollos.DeleteRow(vistaRollos.FocusedRowHandle);
        }

        /// <summary>
        /// A new target recalculates the difference shown in the footer.
        /// </summary>
        private void SpnEsperado_EditValueChanged(object sender, EventArgs e)
            => ActualizarTotales();

        // ───────────────────────── GUARDAR ─────────────────────────

        /// <summary>
        /// Rellena en la tabla los números vacíos con la misma regla que usa
        /// "Agregar renglones", antes del alta. Solo se toca lo que se LEYÓ como vacío, así el
        /// texto capturado nunca se pisa, y los números quedan visibles ANTES de confirmar.
        /// </summary>
        private void CompletarNumerosEnTabla()
        {
            // Solo se consideran renglones de rollo real: los que ya traen número O metros.
            var vacios = new List<DataRow>();
            // Despite its name, vacios collects every non-blank row; it stays index-aligned with
            // actuales so results can be written back by position.
            var actuales = new List<RolloCapturado>();
            foreach (DataRow r in _dt.Rows)
            {
                // Values of a Deleted DataRow cannot be read without an exception, so such rows
                // are skipped before any access.
                if (r.RowState == DataRowState.Deleted) continue;
                string n = (r["NumeroRollo"]?.ToString() ?? string.Empty).Trim();
                decimal m = r["Metros"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Metros"]);
                // Same blank rule as LeerRenglones, so both see the same rows in the same order.
                if (n.Length == 0 && m <= 0) continue;    // renglón en blanco: se ignora
                vacios.Add(r);
                // Numbering only needs number and meters, so tone and width go as null and 0.
                actuales.Add(new RolloCapturado(n, m, null, 0m));
            }

            // Filling uses the current prefix, counter and width; the result carries the rows in
            // input order, how many were filled and the next consecutive.
            CapturaRollos.NumeracionCompletada res =
                CapturaRollos.CompletarNumeros(actuales, _prefijoSerie, _siguienteConsecutivo, _anchoSerie);
            // With nothing filled, the counter and the grid stay as they were.
            if (res.Completados == 0) return;

            // Escribir SOLO donde antes estaba vacío: el texto capturado nunca se pisa.
            for (int i = 0; i < vacios.Count; i++)
                if (actuales[i].Numero.Length == 0)
                    vacios[i]["NumeroRollo"] = res.Rollos[i].Numero;
            // Later generation continues after the numbers just handed out.
            _siguienteConsecutivo = res.SiguienteConsecutivo;
            // Shows the written numbers in the grid before any confirmation dialog appears.
            vistaRollos.RefreshData();
        }

        /// <summary>
        /// Lee los renglones no vacíos de la tabla: el dto para el alta y la captura para la validación.
        /// </summary>
        private List<(AltaRolloDto Dto, RolloCapturado Cap)> LeerRenglones()
        {
            // Each pair keeps the dto for the registration and the capture for Evaluar;
            // BtnGuardar_Click later pairs renglones[i] with v.Rollos[i] by position.
            var lista = new List<(AltaRolloDto, RolloCapturado)>();
            foreach (DataRow r in _dt.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                string num = (r["NumeroRollo"]?.ToString() ?? string.Empty).Trim();
                decimal met = r["Metros"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Metros"]);
                string tono = (r["Tono"]?.ToString() ?? string.Empty).Trim();
                decimal ancho = r["Ancho"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Ancho"]);

                // A row with a number but no meters is kept, so Evaluar can judge it.
                if (num.Length == 0 && met <= 0) continue;   // renglón en blanco: se ignora

                lista.Add((new AltaRolloDto
                {
                    NumeroRollo = num,
                    Metros = met,
                    Tono = tono,
                    Ancho = ancho,
                    Observaciones = (r["Observaciones"]?.ToString() ?? string.Empty).Trim()
                }, new RolloCapturado(num, met, tono, ancho)));
            }
            return lista;
        }

        /// <summary>Reflejo visual de la validación. Lo que decide es CapturaRollos.</summary>
        private void ActualizarTotales()
        {
            // Counts only rows with positive meters, rounding each before adding: 50 and 48.5 give
            // "2 rollo(s) · 98.50 m en total".
            decimal total = 0;
            int n = 0;
            foreach (DataRow r in _dt.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                decimal met = r["Metros"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Metros"]);
                if (met > 0) { total += CapturaRollos.Redondear(met); n++; }
            }

            lblTotales.Text = $"{n} rollo(s)   ·   {total:N2} m en total";

            decimal esperado = spnEsperado.Value;
            // Without a target the difference text is cleared; its colour is left as it was.
            if (esperado <= 0)
            {
                lblDiferencia.Text = string.Empty;
                return;
            }

            // With 98.50 captured and 100 expected, dif is -1.50 and the label reads "Faltan 1.50
            // m" in red; +1.50 would read "Sobran 1.50 m".
            decimal dif = CapturaRollos.Redondear(total - esperado);
            if (dif == 0)
            {
                lblDiferencia.Text = _soloCaptura ? "Cuadra con la línea ✓" : "Cuadra con la factura ✓";
                lblDiferencia.Appearance.ForeColor = Color.FromArgb(0, 130, 60);
            }
            else
            {
                string donde = _soloCaptura ? "la línea" : "la factura";
                lblDiferencia.Text = dif < 0
                    ? $"Faltan {Math.Abs(dif):N2} m contra {donde}"
                    : $"Sobran {dif:N2} m contra {donde}";
                lblDiferencia.Appearance.ForeColor = Color.FromArgb(200, 60, 40);
            }
        }

        /// <summary>
        /// Steps run in order: commit the edit, fill numbers, read rows, evaluate, confirm a
        /// mismatch, then either return the rolls or register them.
        /// </summary>
        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            // Confirmar la celda en edición antes de leer los datos (si no, el último valor tecleado queda "en el aire").
            vistaRollos.CloseEditor();
            // Commits the focused row to the DataTable so the reads below see its latest values.
            vistaRollos.UpdateCurrentRow();

            // Completar huecos SOLO con lo que está en pantalla: ya se sabe cuáles estaban vacíos
            // y los números quedan visibles antes de confirmar.
            CompletarNumerosEnTabla();

            var renglones = LeerRenglones();
            // The target passed is the on-screen value, which outside capture mode may differ from
            // the one given to the constructor.
            ResultadoCaptura v = CapturaRollos.Evaluar(spnEsperado.Value, renglones.Select(x => x.Cap).ToList());

            // A rejected capture shows Evaluar's message and keeps the form open for correction.
            if (!v.Aceptada)
            {
                XtraMessageBox.Show(v.Mensaje, "No se puede guardar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool ajustar = false;

            // Only a shortfall or surplus needs confirmation; other accepted verdicts go straight
            // on.
            if (v.Veredicto == VeredictoCaptura.Falta || v.Veredicto == VeredictoCaptura.Sobra)
            {
                if (_soloCaptura)
                {
                    // Llegó otro metraje del que decía la línea: se le pregunta al que recibe,
                    // que es quien cuenta lo que se descargó.
                    DialogResult dr = XtraMessageBox.Show(
                        v.Mensaje + "\r\n\r\n"
                        + $"¿Ajustar la cantidad de la línea a {v.Total:N2} m (lo que de verdad llegó)?\r\n\r\n"
                        + "Sí = la compra registra lo capturado.\r\n"
                        + "No = volver a la captura para corregirla.",
                        "La captura no cuadra con la línea",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    // Any answer but Yes returns to the grid with the data intact; Yes marks the
                    // line to be adjusted to the captured total.
                    if (dr != DialogResult.Yes) return;
                    ajustar = true;
                }
                else
                {
                    DialogResult dr = XtraMessageBox.Show(
                        v.Mensaje + "\r\n\r\nSe va a guardar lo que de verdad llegó. ¿Continuar?",
                        "Diferencia contra la factura",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    // Declining leaves the form open without registering anything.
                    if (dr != DialogResult.Yes) return;
                }
            }

            // Each dto takes the number and meters from the evaluated roll at the same position,
            // replacing what was read from the grid.
            var rollos = new List<AltaRolloDto>(v.Rollos.Count);
            for (int i = 0; i < v.Rollos.Count; i++)
            {
                AltaRolloDto dto = renglones[i].Dto;
                dto.NumeroRollo = v.Rollos[i].Numero;   // el que de verdad se usó
                dto.Metros = v.Rollos[i].Metros;
                rollos.Add(dto);
            }

            // RollosCreados stays 0 in this mode because nothing is registered here.
            if (_soloCaptura)
            {
                // No se da de alta nada: los rollos se le entregan a quien abrió la ventana.
                Rollos = rollos;
                MetrosCapturados = v.Total;
                LineaAjustada = ajustar;

                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // The finally block restores the cursor on every exit, including the early return and
            // any exception from the service.
            Cursor = Cursors.WaitCursor;
            try
            {
                // The user name falls back from the full name to the login name, then to an empty
                // string.
                int creados = RolloService.AltaRollos(_idArticulo, rollos, _almacen,
                    _idAlmacen, _idProveedor, _idDocumento, Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty,
                    out string mensaje);

                // Zero created counts as failure: the service message, or a default one, is shown
                // and the form stays open.
                if (creados == 0)
                {
                    XtraMessageBox.Show(mensaje.Length > 0 ? mensaje : "No se dieron de alta rollos.",
                        "No se pudo guardar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The public results are set only after a successful registration, just before
                // closing with OK.
                RollosCreados = creados;
                Rollos = rollos;
                MetrosCapturados = v.Total;
                XtraMessageBox.Show($"Se dieron de alta {creados} rollo(s) con {v.Total:N2} m en total.",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        // ═══════════════════════ DISEÑO ═══════════════════════

        /// <summary>
        /// Limpieza del designer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container when one was created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer: construye todos los controles de la ventana.
        /// </summary>
        private void InitializeComponent()
        {
            lblArticulo = new DevExpress.XtraEditors.LabelControl();
            grpGenerar = new DevExpress.XtraEditors.GroupControl();
            flujoGenerar = new FlowLayoutPanel();
            lblPrefijo = new DevExpress.XtraEditors.LabelControl();
            txtPrefijo = new DevExpress.XtraEditors.TextEdit();
            lblCuantos = new DevExpress.XtraEditors.LabelControl();
            spnCuantos = new DevExpress.XtraEditors.SpinEdit();
            lblMetrosStd = new DevExpress.XtraEditors.LabelControl();
            spnMetrosStd = new DevExpress.XtraEditors.SpinEdit();
            lblTonoStd = new DevExpress.XtraEditors.LabelControl();
            txtTonoStd = new DevExpress.XtraEditors.TextEdit();
            lblAnchoStd = new DevExpress.XtraEditors.LabelControl();
            spnAnchoStd = new DevExpress.XtraEditors.SpinEdit();
            btnGenerar = new DevExpress.XtraEditors.SimpleButton();
            lblAyuda = new DevExpress.XtraEditors.LabelControl();
            gridRollos = new DevExpress.XtraGrid.GridControl();
            vistaRollos = new GridView();
            panelPie = new TableLayoutPanel();
            flujoCuadre = new FlowLayoutPanel();
            btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            lblEsperadoCap = new DevExpress.XtraEditors.LabelControl();
            spnEsperado = new DevExpress.XtraEditors.SpinEdit();
            lblDiferencia = new DevExpress.XtraEditors.LabelControl();
            lblTotales = new DevExpress.XtraEditors.LabelControl();
            flujoBotones = new FlowLayoutPanel();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)grpGenerar).BeginInit();
            grpGenerar.SuspendLayout();
            flujoGenerar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtPrefijo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnCuantos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnMetrosStd.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtTonoStd.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnAnchoStd.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridRollos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaRollos).BeginInit();
            panelPie.SuspendLayout();
            flujoCuadre.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spnEsperado.Properties).BeginInit();
            flujoBotones.SuspendLayout();
            SuspendLayout();
            // 
            // lblArticulo
            // 
            lblArticulo.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblArticulo.Appearance.ForeColor = Color.FromArgb(0, 90, 158);
            lblArticulo.Appearance.Options.UseFont = true;
            lblArticulo.Appearance.Options.UseForeColor = true;
            lblArticulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblArticulo.Dock = DockStyle.Top;
            lblArticulo.Location = new Point(0, 0);
            lblArticulo.Name = "lblArticulo";
            lblArticulo.Padding = new Padding(12, 8, 12, 4);
            lblArticulo.Size = new Size(980, 30);
            lblArticulo.TabIndex = 0;
            lblArticulo.Text = "Artículo:";
            // 
            // grpGenerar
            // 
            grpGenerar.Controls.Add(flujoGenerar);
            grpGenerar.Controls.Add(lblAyuda);
            grpGenerar.Dock = DockStyle.Top;
            grpGenerar.Location = new Point(0, 30);
            grpGenerar.Name = "grpGenerar";
            grpGenerar.Padding = new Padding(8, 4, 8, 4);
            grpGenerar.Size = new Size(980, 104);
            grpGenerar.TabIndex = 1;
            grpGenerar.Text = "Generar renglones";
            // 
            // flujoGenerar
            // 
            flujoGenerar.AutoScroll = true;
            flujoGenerar.Controls.Add(lblPrefijo);
            flujoGenerar.Controls.Add(txtPrefijo);
            flujoGenerar.Controls.Add(lblCuantos);
            flujoGenerar.Controls.Add(spnCuantos);
            flujoGenerar.Controls.Add(lblMetrosStd);
            flujoGenerar.Controls.Add(spnMetrosStd);
            flujoGenerar.Controls.Add(lblTonoStd);
            flujoGenerar.Controls.Add(txtTonoStd);
            flujoGenerar.Controls.Add(lblAnchoStd);
            flujoGenerar.Controls.Add(spnAnchoStd);
            flujoGenerar.Controls.Add(btnGenerar);
            flujoGenerar.Dock = DockStyle.Fill;
            flujoGenerar.Location = new Point(10, 27);
            flujoGenerar.Name = "flujoGenerar";
            flujoGenerar.Padding = new Padding(2);
            flujoGenerar.Size = new Size(960, 51);
            flujoGenerar.TabIndex = 0;
            // 
            // lblPrefijo
            // 
            lblPrefijo.Location = new Point(5, 8);
            lblPrefijo.Margin = new Padding(3, 8, 3, 3);
            lblPrefijo.Name = "lblPrefijo";
            lblPrefijo.Size = new Size(39, 13);
            lblPrefijo.TabIndex = 0;
            lblPrefijo.Text = "Prefijo:";
            // 
            // txtPrefijo
            // 
            txtPrefijo.Location = new Point(50, 5);
            txtPrefijo.Name = "txtPrefijo";
            txtPrefijo.Properties.NullValuePrompt = "R-";
            txtPrefijo.Properties.NullValuePromptShowForEmptyValue = true;
            txtPrefijo.Size = new Size(80, 20);
            txtPrefijo.TabIndex = 1;
            txtPrefijo.Leave += TxtPrefijo_Leave;
            // 
            // lblCuantos
            // 
            lblCuantos.Location = new Point(302, 8);
            lblCuantos.Margin = new Padding(3, 8, 3, 3);
            lblCuantos.Name = "lblCuantos";
            lblCuantos.Size = new Size(85, 13);
            lblCuantos.TabIndex = 3;
            lblCuantos.Text = "¿Cuántos rollos?";
            // 
            // spnCuantos
            // 
            spnCuantos.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnCuantos.Location = new Point(393, 5);
            spnCuantos.Name = "spnCuantos";
            spnCuantos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnCuantos.Properties.IsFloatValue = false;
            spnCuantos.Properties.MaxValue = new decimal(new int[] { 500, 0, 0, 0 });
            spnCuantos.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnCuantos.Size = new Size(60, 20);
            spnCuantos.TabIndex = 4;
            // 
            // lblMetrosStd
            // 
            lblMetrosStd.Location = new Point(459, 8);
            lblMetrosStd.Margin = new Padding(3, 8, 3, 3);
            lblMetrosStd.Name = "lblMetrosStd";
            lblMetrosStd.Size = new Size(60, 13);
            lblMetrosStd.TabIndex = 5;
            lblMetrosStd.Text = "Metros c/u:";
            // 
            // spnMetrosStd
            // 
            spnMetrosStd.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnMetrosStd.Location = new Point(525, 5);
            spnMetrosStd.Name = "spnMetrosStd";
            spnMetrosStd.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnMetrosStd.Properties.Mask.EditMask = "n2";
            spnMetrosStd.Properties.MaxValue = new decimal(new int[] { 99999, 0, 0, 0 });
            spnMetrosStd.Size = new Size(80, 20);
            spnMetrosStd.TabIndex = 6;
            // 
            // lblTonoStd
            // 
            lblTonoStd.Location = new Point(611, 8);
            lblTonoStd.Margin = new Padding(3, 8, 3, 3);
            lblTonoStd.Name = "lblTonoStd";
            lblTonoStd.Size = new Size(58, 13);
            lblTonoStd.TabIndex = 7;
            lblTonoStd.Text = "Tono / tina:";
            // 
            // txtTonoStd
            // 
            txtTonoStd.Location = new Point(675, 5);
            txtTonoStd.Name = "txtTonoStd";
            txtTonoStd.Size = new Size(80, 20);
            txtTonoStd.TabIndex = 8;
            // 
            // lblAnchoStd
            // 
            lblAnchoStd.Location = new Point(761, 8);
            lblAnchoStd.Margin = new Padding(3, 8, 3, 3);
            lblAnchoStd.Name = "lblAnchoStd";
            lblAnchoStd.Size = new Size(55, 13);
            lblAnchoStd.TabIndex = 9;
            lblAnchoStd.Text = "Ancho (m):";
            // 
            // spnAnchoStd
            // 
            spnAnchoStd.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnAnchoStd.Location = new Point(822, 5);
            spnAnchoStd.Name = "spnAnchoStd";
            spnAnchoStd.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnAnchoStd.Properties.Mask.EditMask = "n2";
            spnAnchoStd.Properties.MaxValue = new decimal(new int[] { 99, 0, 0, 0 });
            spnAnchoStd.Size = new Size(60, 20);
            spnAnchoStd.TabIndex = 10;
            // 
            // btnGenerar
            // 
            btnGenerar.Appearance.BackColor = Color.FromArgb(0, 120, 215);
            btnGenerar.Appearance.ForeColor = Color.White;
            btnGenerar.Appearance.Options.UseBackColor = true;
            btnGenerar.Appearance.Options.UseForeColor = true;
            btnGenerar.Location = new Point(888, 5);
            btnGenerar.Name = "btnGenerar";
            btnGenerar.Size = new Size(130, 24);
            btnGenerar.TabIndex = 11;
            btnGenerar.Text = "Agregar renglones";
            btnGenerar.Click += BtnGenerar_Click;
            // 
            // lblAyuda
            // 
            lblAyuda.Appearance.ForeColor = Color.FromArgb(110, 110, 110);
            lblAyuda.Appearance.Options.UseForeColor = true;
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyuda.Dock = DockStyle.Bottom;
            lblAyuda.Location = new Point(10, 78);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(960, 22);
            lblAyuda.TabIndex = 1;
            lblAyuda.Text = "El metraje se captura rollo por rollo en la tabla: aquí solo se generan los renglones. Los metros de arriba son un valor de arranque, no el dato final.";
            // 
            // gridRollos
            // 
            gridRollos.Dock = DockStyle.Fill;
            gridRollos.Location = new Point(0, 134);
            gridRollos.MainView = vistaRollos;
            gridRollos.Name = "gridRollos";
            gridRollos.Size = new Size(980, 386);
            gridRollos.TabIndex = 2;
            gridRollos.ViewCollection.AddRange(new BaseView[] { vistaRollos });
            // 
            // vistaRollos
            // 
            vistaRollos.GridControl = gridRollos;
            vistaRollos.Name = "vistaRollos";
            vistaRollos.OptionsNavigation.AutoFocusNewRow = true;
            vistaRollos.OptionsView.EnableAppearanceEvenRow = true;
            vistaRollos.OptionsView.ShowFooter = true;
            vistaRollos.OptionsView.ShowGroupPanel = false;
            vistaRollos.RowHeight = 24;
            // 
            // panelPie
            // 
            panelPie.AutoSize = true;
            panelPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panelPie.ColumnCount = 2;
            panelPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panelPie.ColumnStyles.Add(new ColumnStyle());
            panelPie.Controls.Add(flujoCuadre, 0, 0);
            panelPie.Controls.Add(lblTotales, 0, 1);
            panelPie.Controls.Add(flujoBotones, 1, 0);
            panelPie.Dock = DockStyle.Bottom;
            panelPie.Location = new Point(0, 520);
            panelPie.Name = "panelPie";
            panelPie.Padding = new Padding(8, 4, 8, 4);
            panelPie.RowCount = 2;
            panelPie.RowStyles.Add(new RowStyle());
            panelPie.RowStyles.Add(new RowStyle());
            panelPie.Size = new Size(980, 80);
            panelPie.TabIndex = 3;
            // 
            // flujoCuadre
            // 
            flujoCuadre.AutoSize = true;
            flujoCuadre.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoCuadre.Controls.Add(btnQuitar);
            flujoCuadre.Controls.Add(lblEsperadoCap);
            flujoCuadre.Controls.Add(spnEsperado);
            flujoCuadre.Controls.Add(lblDiferencia);
            flujoCuadre.Dock = DockStyle.Fill;
            flujoCuadre.Location = new Point(8, 4);
            flujoCuadre.Margin = new Padding(0);
            flujoCuadre.Name = "flujoCuadre";
            flujoCuadre.Size = new Size(800, 34);
            flujoCuadre.TabIndex = 0;
            // 
            // btnQuitar
            // 
            btnQuitar.Location = new Point(3, 3);
            btnQuitar.Name = "btnQuitar";
            btnQuitar.Size = new Size(110, 26);
            btnQuitar.TabIndex = 0;
            btnQuitar.Text = "Quitar renglón";
            btnQuitar.Click += BtnQuitar_Click;
            // 
            // lblEsperadoCap
            // 
            lblEsperadoCap.Location = new Point(119, 10);
            lblEsperadoCap.Margin = new Padding(3, 10, 3, 3);
            lblEsperadoCap.Name = "lblEsperadoCap";
            lblEsperadoCap.Size = new Size(112, 13);
            lblEsperadoCap.TabIndex = 1;
            lblEsperadoCap.Text = "Metros según factura:";
            // 
            // spnEsperado
            // 
            spnEsperado.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnEsperado.Location = new Point(237, 6);
            spnEsperado.Margin = new Padding(3, 6, 3, 3);
            spnEsperado.Name = "spnEsperado";
            spnEsperado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnEsperado.Properties.Mask.EditMask = "n2";
            spnEsperado.Properties.MaxValue = new decimal(new int[] { 999999, 0, 0, 0 });
            spnEsperado.Size = new Size(100, 20);
            spnEsperado.TabIndex = 2;
            spnEsperado.EditValueChanged += SpnEsperado_EditValueChanged;
            // 
            // lblDiferencia
            // 
            lblDiferencia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblDiferencia.Location = new Point(343, 10);
            lblDiferencia.Margin = new Padding(3, 10, 3, 3);
            lblDiferencia.Name = "lblDiferencia";
            lblDiferencia.Size = new Size(250, 16);
            lblDiferencia.TabIndex = 3;
            // 
            // lblTotales
            // 
            lblTotales.Appearance.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            lblTotales.Appearance.Options.UseFont = true;
            lblTotales.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTotales.Dock = DockStyle.Fill;
            lblTotales.Location = new Point(11, 41);
            lblTotales.Name = "lblTotales";
            lblTotales.Size = new Size(794, 24);
            lblTotales.TabIndex = 1;
            lblTotales.Text = "0 rollo(s)   ·   0.00 m en total";
            // 
            // flujoBotones
            // 
            flujoBotones.Controls.Add(btnGuardar);
            flujoBotones.Controls.Add(btnCancelar);
            flujoBotones.Location = new Point(756, 4);
            flujoBotones.Margin = new Padding(0);
            flujoBotones.Name = "flujoBotones";
            panelPie.SetRowSpan(flujoBotones, 2);
            flujoBotones.Size = new Size(216, 36);
            flujoBotones.TabIndex = 2;
            // 
            // btnGuardar
            // 
            btnGuardar.Appearance.BackColor = Color.FromArgb(0, 120, 215);
            btnGuardar.Appearance.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnGuardar.Appearance.ForeColor = Color.White;
            btnGuardar.Appearance.Options.UseBackColor = true;
            btnGuardar.Appearance.Options.UseFont = true;
            btnGuardar.Appearance.Options.UseForeColor = true;
            btnGuardar.Location = new Point(3, 3);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(110, 30);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar rollos";
            btnGuardar.Click += BtnGuardar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(119, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(92, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // FrmAltaRollos
            // 
            CancelButton = btnCancelar;
            ClientSize = new Size(980, 600);
            Controls.Add(gridRollos);
            Controls.Add(panelPie);
            Controls.Add(grpGenerar);
            Controls.Add(lblArticulo);
            MinimumSize = new Size(860, 460);
            Name = "FrmAltaRollos";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Alta de rollos";
            Load += FrmAltaRollos_Load;
            ((System.ComponentModel.ISupportInitialize)grpGenerar).EndInit();
            grpGenerar.ResumeLayout(false);
            flujoGenerar.ResumeLayout(false);
            flujoGenerar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtPrefijo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCuantos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnMetrosStd.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtTonoStd.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnAnchoStd.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridRollos).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaRollos).EndInit();
            panelPie.ResumeLayout(false);
            panelPie.PerformLayout();
            flujoCuadre.ResumeLayout(false);
            flujoCuadre.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spnEsperado.Properties).EndInit();
            flujoBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Alta de una columna en el grid: campo, título, ancho y edición opcional.</summary>
        private void Col(string fn, string cap, int w, RepositoryItem edit = null, string fmt = "")
        {
            // VisibleIndex is the column count before adding, so each new column goes to the right
            // of the previous ones.
            var c = new GridColumn { FieldName = fn, Caption = cap, Width = w, VisibleIndex = vistaRollos.Columns.Count };
            if (edit != null) c.ColumnEdit = edit;
            // Numeric display format is applied only when a format string is given, as for Metros
            // and Ancho.
            if (fmt.Length > 0)
            {
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = fmt;
            }
            // Adding to the view's Columns is what makes the column appear in the grid.
            vistaRollos.Columns.Add(c);
        }
    }
}
