/*
 * Implements a dialog for creating or editing one table type. It captures the name, whether the
 * table is charged by time, the rate per fraction, the fraction length, the rounding mode, the
 * minimum, the grace, the cap, the service article and the active flag. The constructor builds the
 * controls and the Load handler fills them from dbo.TiposMesa when an id was given. Every edit to
 * a time field rebuilds a live price preview through TiempoMesaCalculo.Calcular. Choosing an
 * article can first mark it non-inventoriable, and saving hands every value to
 * TiempoMesaService.GuardarTipoMesa. The form closes with OK only when that call does not throw.
 */
using System;
using System.Windows.Forms;
using IxriZo.Articulos;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Alta / edición de un tipo de mesa, con una VISTA PREVIA que contesta «¿cuánto cobra esto?» antes de guardar.
    /// </summary>
    internal sealed class FrmEditarTipoMesa : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Null means a new table type; Guardar then sends 0 as the id.
        /// </summary>
        private readonly int? _id;
        /// <summary>
        /// Zero means no article is assigned, and Guardar sends null for it. Only Cargar and a
        /// completed ElegirArticulo change it.
        /// </summary>
        private int _idArticulo;

        private System.ComponentModel.IContainer? components;
        private Panel pnlCampos = null!;
        private TableLayoutPanel tlpCampos = null!;
        private DevExpress.XtraEditors.LabelControl lblNombre = null!;
        private DevExpress.XtraEditors.TextEdit _txtNombre = null!;
        private DevExpress.XtraEditors.CheckEdit _chkCobra = null!;
        private DevExpress.XtraEditors.LabelControl lblTarifa = null!;
        private DevExpress.XtraEditors.SpinEdit _spnTarifa = null!;
        private DevExpress.XtraEditors.LabelControl lblFraccion = null!;
        private DevExpress.XtraEditors.SpinEdit _spnFraccion = null!;
        private DevExpress.XtraEditors.LabelControl lblModo = null!;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbModo = null!;
        private DevExpress.XtraEditors.LabelControl lblMinimo = null!;
        private DevExpress.XtraEditors.SpinEdit _spnMinimo = null!;
        private DevExpress.XtraEditors.LabelControl lblTolerancia = null!;
        private DevExpress.XtraEditors.SpinEdit _spnTolerancia = null!;
        private DevExpress.XtraEditors.LabelControl lblTope = null!;
        private DevExpress.XtraEditors.SpinEdit _spnTope = null!;
        private DevExpress.XtraEditors.LabelControl lblAyuda = null!;
        private DevExpress.XtraEditors.LabelControl lblArtTitulo = null!;
        private DevExpress.XtraEditors.LabelControl _lblArticulo = null!;
        private FlowLayoutPanel flpArticulo = null!;
        private DevExpress.XtraEditors.SimpleButton btnArt = null!;
        private DevExpress.XtraEditors.SimpleButton btnArtNuevo = null!;
        private DevExpress.XtraEditors.LabelControl lblNotaArt = null!;
        private DevExpress.XtraEditors.LabelControl _lblEjemplo = null!;
        private DevExpress.XtraEditors.CheckEdit _chkActivo = null!;
        private FlowLayoutPanel flpPie = null!;
        private DevExpress.XtraEditors.SimpleButton btnCancelar = null!;
        private DevExpress.XtraEditors.SimpleButton btnGuardar = null!;

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi and both refresh methods touch
        /// the controls it creates. The title is chosen here from whether an id was passed.
        /// </summary>
        public FrmEditarTipoMesa(int? id)
        {
            InitializeComponent();
            _id = id;
            Text = id.HasValue ? "Editar tipo de mesa" : "Nuevo tipo de mesa";
            ConfigurarUi();
            RefrescarHabilitado();
            RefrescarEjemplo();
        }

        #region UI

        private void ConfigurarUi()
        {
            // The item order is a contract: index 0 is Exacto, 1 is Cercano and 2 is
            // FraccionIniciada. ModoElegido and Cargar translate through these same indices, so
            // reordering here would silently store the wrong mode.
            _cmbModo.Properties.Items.AddRange(new object[]
            {
                TiposMesaFrm.TextoModo(Core.Restaurante.ModoRedondeoTiempo.Exacto),
                TiposMesaFrm.TextoModo(Core.Restaurante.ModoRedondeoTiempo.Cercano),
                TiposMesaFrm.TextoModo(Core.Restaurante.ModoRedondeoTiempo.FraccionIniciada),
            });
            // Index 0 makes Exacto the default for a new type. The SelectedIndexChanged handler is
            // already wired, so this also triggers a preview refresh.
            _cmbModo.SelectedIndex = 0;

            Helpers.Diseno.Rotulo(lblAyuda, Helpers.Diseno.Tipo.Nota, Helpers.Diseno.Paleta.TextoSecundario);
            Helpers.Diseno.Rotulo(lblNotaArt, Helpers.Diseno.Tipo.Nota, Helpers.Diseno.Paleta.TextoSecundario);
            Helpers.Diseno.Rotulo(_lblEjemplo, Helpers.Diseno.Tipo.NotaFuerte, Helpers.Diseno.Paleta.Verde);
            Helpers.Diseno.Boton(btnGuardar, Helpers.EstiloBoton.Relleno, Helpers.Diseno.Paleta.Verde);
            Helpers.Diseno.Boton(btnCancelar, Helpers.EstiloBoton.Neutro);
            Helpers.Diseno.Boton(btnArt, Helpers.EstiloBoton.Tinte, Helpers.Diseno.Paleta.Azul);
            Helpers.Diseno.Boton(btnArtNuevo, Helpers.EstiloBoton.Neutro);
        }

        private void FrmEditarTipoMesa_Load(object? sender, EventArgs e)
        {
            // Load runs after the constructor, so loaded values overwrite the defaults. The
            // refreshes are repeated afterward so the enabled state and preview match the loaded
            // data, even when Cargar found no row or failed.
            if (_id.HasValue) Cargar(_id.Value);
            RefrescarHabilitado();
            RefrescarEjemplo();
        }

        /// <summary>
        /// Toggling time charging changes both which fields are editable and whether any preview is
        /// shown.
        /// </summary>
        private void _chkCobra_CheckedChanged(object? sender, EventArgs e) { RefrescarHabilitado(); RefrescarEjemplo(); }
        private void Captura_Changed(object? sender, EventArgs e) => RefrescarEjemplo();

        /// <summary>Un tipo de mesa que NO cobra tiempo deja los campos de tiempo inertes — no tiene sentido capturarlos.</summary>
        private void RefrescarHabilitado()
        {
            // All six time-related editors follow the checkbox. Their values are kept while
            // disabled and are still sent by Guardar.
            bool activo = _chkCobra.Checked;
            foreach (Control c in new Control[] { _spnTarifa, _spnFraccion, _cmbModo, _spnMinimo, _spnTolerancia, _spnTope })
                c.Enabled = activo;

            _lblEjemplo.Visible = activo;
        }

        /// <summary>La tarifa capturada, ensamblada como la guardaría el servicio.</summary>
        private Core.Restaurante.TarifaTiempo TarifaCapturada()
            => new(
                Convert.ToDecimal(_spnTarifa.EditValue ?? 0m),
                Convert.ToInt32(_spnFraccion.EditValue ?? 60),
                Convert.ToInt32(_spnMinimo.EditValue ?? 0),
                Convert.ToInt32(_spnTolerancia.EditValue ?? 0),
                Convert.ToInt32(_spnTope.EditValue ?? 0),
                ModoElegido());

        /// <summary>
        /// Any index other than 1 or 2, including -1 when nothing is selected, falls back to
        /// Exacto.
        /// </summary>
        private Core.Restaurante.ModoRedondeoTiempo ModoElegido() => _cmbModo.SelectedIndex switch
        {
            1 => Core.Restaurante.ModoRedondeoTiempo.Cercano,
            2 => Core.Restaurante.ModoRedondeoTiempo.FraccionIniciada,
            _ => Core.Restaurante.ModoRedondeoTiempo.Exacto,
        };

        /// <summary>
        /// Vista previa de lo que se cobraría con la tarifa capturada para tres duraciones de ejemplo.
        /// </summary>
        private void RefrescarEjemplo()
        {
            // A table type that doesn't charge time has no preview, so the label is cleared
            // instead of showing a calculation.
            if (!_chkCobra.Checked) { _lblEjemplo.Text = ""; return; }

            try
            {
                var tarifa = TarifaCapturada();
                // A fixed start moment is used so that only the elapsed minutes vary between
                // samples.
                var t0 = new DateTime(2026, 1, 1, 19, 0, 0);

                // Tres tiempos de ejemplo: uno corto, uno de una hora y uno largo.
                string texto = "";
                // The samples are 25 minutes (short), 60 minutes (one hour) and 95 minutes (long).
                // Each is passed to Calcular as an end time of t0 plus that many minutes.
                foreach (int m in new[] { 25, 60, 95 })
                {
                    var c = Core.Restaurante.TiempoMesaCalculo.Calcular(t0, t0.AddMinutes(m), tarifa);
                    // The amount is printed with the current culture's currency format to two
                    // decimals. "(mínimo)" is appended when the result reports that the minimum
                    // charge was applied.
                    texto += $"Juega {Core.Restaurante.TiempoMesaCalculo.FormatoDuracion(m)} → paga {c.Importe:C2}{(c.AplicoMinimo ? " (mínimo)" : "")}\r\n";
                }
                // TrimEnd drops the trailing line break left by the last sample line.
                _lblEjemplo.Text = texto.TrimEnd();
            }
            catch { _lblEjemplo.Text = ""; }
        }

        #endregion

        #region Artículo de servicio

        private void btnArt_Click(object? sender, EventArgs e) => ElegirArticulo();
        private void btnArtNuevo_Click(object? sender, EventArgs e) => CrearArticulo();

        /// <summary>
        /// Canceling the picker, or getting an id of 0 or less, keeps whichever article was
        /// assigned before.
        /// </summary>
        private void ElegirArticulo()
        {
            using var f = new FrmSeleccionarArticuloKit(
                "Artículo con el que se cobra el TIEMPO de la mesa",
                "Usar este artículo");
            if (f.ShowDialog(this) != DialogResult.OK || f.IdArticulo <= 0) return;

            // An inventory-tracked article triggers a Yes/No question. Answering No assigns
            // nothing. Answering Yes tries to clear the flag, and the article is assigned even if
            // that attempt returns false.
            if (TiempoMesaService.ArticuloEsInventariable(f.IdArticulo))
            {
                var r = DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"«{f.Nombre}» está marcado como artículo que MANEJA INVENTARIO.\n\n" +
                    "El tiempo de una mesa no es mercancía: no se compra ni se cuenta, así que cada hora cobrada dejaría su existencia más negativa y aparecería como faltante en el conteo físico.\n\n" +
                    "¿Marcarlo como NO inventariable?",
                    "Artículo de servicio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (r != DialogResult.Yes)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show("No se asignó el artículo. Elija uno de servicio, o desmarque «Maneja inventario» en su ficha.", "Artículo de servicio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!TiempoMesaService.MarcarArticuloNoInventariable(f.IdArticulo))
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "Esta base de datos no tiene la columna de control de inventario en el catálogo de artículos, así que no se pudo marcar. El artículo se asignó de todos modos; revise su existencia de vez en cuando.",
                        "Artículo de servicio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // The id and the visible name are set together so the label always names the article
            // that Guardar will send.
            _idArticulo = f.IdArticulo;
            _lblArticulo.Text = f.Nombre;
        }

        /// <summary>
        /// The quick-add form's result is not read. After it closes, the user is told to pick the
        /// new article and the picker opens at once, so the id always comes from ElegirArticulo.
        /// </summary>
        private void CrearArticulo()
        {
            using (var f = new IxriZo.Articulos.AltaRapidaArticuloFrm(Consultas.ModoCapturaConsulta.Nuevo))
                f.ShowDialog(this);
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "Si ya creó el artículo del tiempo, elíjalo ahora con el botón «Elegir...».",
                "Artículo de servicio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ElegirArticulo();
        }

        #endregion

        #region Carga y guardado

        /// <summary>
        /// Reads one row by primary key and copies it into the controls. Setting the checkbox and
        /// editors fires their change handlers along the way. Any exception is shown in a message
        /// box and leaves the form open with whatever was already filled.
        /// </summary>
        private void Cargar(int id)
        {
            try
            {
                using var cn = new Microsoft.Data.SqlClient.SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva());
                cn.Open();
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT Nombre, CobraTiempo, TarifaFraccion, MinutosFraccion, MinutosMinimo,
                           ToleranciaMinutos, MinutosMaximo, ModoRedondeo, IdArticuloServicio, Activo
                    FROM   dbo.TiposMesa WHERE IdTipoMesa = @id", cn);
                cmd.Parameters.AddWithValue("@id", id);
                using var rd = cmd.ExecuteReader();
                // If no row matches the id, the form keeps its defaults and a later save still
                // sends the same id.
                if (!rd.Read()) return;

                // Columns are read by position, so the GetX ordinals below must follow the SELECT
                // column order exactly.
                _txtNombre.Text = rd.GetString(0);
                _chkCobra.Checked = rd.GetBoolean(1);
                _spnTarifa.EditValue = rd.GetDecimal(2);
                _spnFraccion.EditValue = rd.GetInt32(3);
                _spnMinimo.EditValue = rd.GetInt32(4);
                _spnTolerancia.EditValue = rd.GetInt32(5);
                _spnTope.EditValue = rd.GetInt32(6);
                // ModoRedondeo is stored as a byte and cast to the enum. Any value other than
                // Cercano or FraccionIniciada selects index 0 (Exacto).
                _cmbModo.SelectedIndex = (Core.Restaurante.ModoRedondeoTiempo)rd.GetByte(7) switch
                {
                    Core.Restaurante.ModoRedondeoTiempo.Cercano => 1,
                    Core.Restaurante.ModoRedondeoTiempo.FraccionIniciada => 2,
                    _ => 0,
                };

                // A NULL article becomes 0, which shows "(ninguno)" and is later saved back as
                // null.
                _idArticulo = rd.IsDBNull(8) ? 0 : rd.GetInt32(8);
                _lblArticulo.Text = _idArticulo > 0 ? TiposMesaFrm.NombreArticulo(_idArticulo) : "(ninguno)";
                _chkActivo.Checked = rd.GetBoolean(9);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Error");
            }
        }

        private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

        /// <summary>
        /// Sends the editors' values directly, using the same null fallbacks as TarifaCapturada (60
        /// minutes per fraction, 0 elsewhere). The preview therefore describes what gets stored.
        /// </summary>
        private void Guardar()
        {
            try
            {
                var svc = new TiempoMesaService();
                svc.GuardarTipoMesa(
                    _id ?? 0,
                    (_txtNombre.Text ?? "").Trim(),
                    _chkCobra.Checked,
                    Convert.ToDecimal(_spnTarifa.EditValue ?? 0m),
                    Convert.ToInt32(_spnFraccion.EditValue ?? 60),
                    Convert.ToInt32(_spnMinimo.EditValue ?? 0),
                    Convert.ToInt32(_spnTolerancia.EditValue ?? 0),
                    Convert.ToInt32(_spnTope.EditValue ?? 0),
                    ModoElegido(),
                    _idArticulo > 0 ? _idArticulo : null,
                    // Este form no manda el orden.
                    null,
                    _chkActivo.Checked);
                // Setting DialogResult closes the modal form, and this happens only after the save
                // call returned normally.
                DialogResult = DialogResult.OK;
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number is 2627 or 2601)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Ya existe un tipo de mesa con ese nombre.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure shows its message and also keeps the dialog open with the
                // user's input intact.
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "No se guardó",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Diseño

        /// <summary>
        /// Disposes the components container when one exists, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Makes a label wrap its text and fill its table cell instead of sizing itself to the
        /// text. The row heights set in InitializeComponent then bound its size.
        /// </summary>
        private static void EstiloRotulo(DevExpress.XtraEditors.LabelControl lbl, DevExpress.Utils.VertAlignment alineacion)
        {
            lbl.Appearance.Options.UseTextOptions = true;
            lbl.Appearance.TextOptions.VAlignment = alineacion;
            lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lbl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lbl.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Sets the initial value, adds a button, and for whole-number fields turns off fractional
        /// values before applying the minimum and maximum.
        /// </summary>
        private static void EstiloSpin(DevExpress.XtraEditors.SpinEdit spn, decimal valor, decimal minimo, decimal maximo, bool entero)
        {
            spn.Dock = DockStyle.Fill;
            spn.EditValue = valor;
            spn.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            if (entero) spn.Properties.IsFloatValue = false;
            spn.Properties.MaxValue = maximo;
            spn.Properties.MinValue = minimo;
        }

        /// <summary>
        /// Builds a 4-column, 12-row table whose last row absorbs any spare height, with a
        /// right-to-left button footer. Change handlers are wired here, so later assignments to
        /// these editors refresh the preview. Guardar is the Accept button, and Cancelar closes the
        /// form with Cancel through its own DialogResult.
        /// </summary>
        private void InitializeComponent()
        {
            pnlCampos = new Panel();
            tlpCampos = new TableLayoutPanel();
            lblNombre = new DevExpress.XtraEditors.LabelControl();
            _txtNombre = new DevExpress.XtraEditors.TextEdit();
            _chkCobra = new DevExpress.XtraEditors.CheckEdit();
            lblTarifa = new DevExpress.XtraEditors.LabelControl();
            _spnTarifa = new DevExpress.XtraEditors.SpinEdit();
            lblFraccion = new DevExpress.XtraEditors.LabelControl();
            _spnFraccion = new DevExpress.XtraEditors.SpinEdit();
            lblModo = new DevExpress.XtraEditors.LabelControl();
            _cmbModo = new DevExpress.XtraEditors.ComboBoxEdit();
            lblMinimo = new DevExpress.XtraEditors.LabelControl();
            _spnMinimo = new DevExpress.XtraEditors.SpinEdit();
            lblTolerancia = new DevExpress.XtraEditors.LabelControl();
            _spnTolerancia = new DevExpress.XtraEditors.SpinEdit();
            lblTope = new DevExpress.XtraEditors.LabelControl();
            _spnTope = new DevExpress.XtraEditors.SpinEdit();
            lblAyuda = new DevExpress.XtraEditors.LabelControl();
            lblArtTitulo = new DevExpress.XtraEditors.LabelControl();
            _lblArticulo = new DevExpress.XtraEditors.LabelControl();
            flpArticulo = new FlowLayoutPanel();
            btnArt = new DevExpress.XtraEditors.SimpleButton();
            btnArtNuevo = new DevExpress.XtraEditors.SimpleButton();
            lblNotaArt = new DevExpress.XtraEditors.LabelControl();
            _lblEjemplo = new DevExpress.XtraEditors.LabelControl();
            _chkActivo = new DevExpress.XtraEditors.CheckEdit();
            flpPie = new FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            pnlCampos.SuspendLayout();
            tlpCampos.SuspendLayout();
            flpArticulo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkCobra.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnTarifa.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnFraccion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbModo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnMinimo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnTolerancia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnTope.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();

            // pnlCampos
            pnlCampos.AutoScroll = true;
            pnlCampos.Controls.Add(tlpCampos);
            pnlCampos.Dock = DockStyle.Fill;
            pnlCampos.Name = "pnlCampos";
            pnlCampos.Size = new System.Drawing.Size(700, 494);
            pnlCampos.TabIndex = 0;

            // tlpCampos
            tlpCampos.ColumnCount = 4;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpCampos.Controls.Add(lblNombre, 0, 0);
            tlpCampos.Controls.Add(_txtNombre, 1, 0);
            tlpCampos.Controls.Add(_chkCobra, 0, 1);
            tlpCampos.Controls.Add(lblTarifa, 0, 2);
            tlpCampos.Controls.Add(_spnTarifa, 1, 2);
            tlpCampos.Controls.Add(lblFraccion, 2, 2);
            tlpCampos.Controls.Add(_spnFraccion, 3, 2);
            tlpCampos.Controls.Add(lblModo, 0, 3);
            tlpCampos.Controls.Add(_cmbModo, 1, 3);
            tlpCampos.Controls.Add(lblMinimo, 0, 4);
            tlpCampos.Controls.Add(_spnMinimo, 1, 4);
            tlpCampos.Controls.Add(lblTolerancia, 2, 4);
            tlpCampos.Controls.Add(_spnTolerancia, 3, 4);
            tlpCampos.Controls.Add(lblTope, 0, 5);
            tlpCampos.Controls.Add(_spnTope, 1, 5);
            tlpCampos.Controls.Add(lblAyuda, 0, 6);
            tlpCampos.Controls.Add(lblArtTitulo, 0, 7);
            tlpCampos.Controls.Add(_lblArticulo, 1, 7);
            tlpCampos.Controls.Add(flpArticulo, 2, 7);
            tlpCampos.Controls.Add(lblNotaArt, 0, 8);
            tlpCampos.Controls.Add(_lblEjemplo, 0, 9);
            tlpCampos.Controls.Add(_chkActivo, 0, 10);
            tlpCampos.Dock = DockStyle.Top;
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(8);
            tlpCampos.RowCount = 12;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpCampos.SetColumnSpan(_txtNombre, 3);
            tlpCampos.SetColumnSpan(_chkCobra, 4);
            tlpCampos.SetColumnSpan(_cmbModo, 3);
            tlpCampos.SetColumnSpan(lblAyuda, 4);
            tlpCampos.SetColumnSpan(flpArticulo, 2);
            tlpCampos.SetColumnSpan(lblNotaArt, 4);
            tlpCampos.SetColumnSpan(_lblEjemplo, 4);
            tlpCampos.SetColumnSpan(_chkActivo, 4);
            tlpCampos.Size = new System.Drawing.Size(700, 494);
            tlpCampos.TabIndex = 0;

            // lblNombre
            EstiloRotulo(lblNombre, DevExpress.Utils.VertAlignment.Center);
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre del tipo (ej. Billar, Karaoke, Mesa normal):";

            // _txtNombre
            _txtNombre.Dock = DockStyle.Fill;
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Properties.MaxLength = 60;
            _txtNombre.TabIndex = 1;

            // _chkCobra
            _chkCobra.Dock = DockStyle.Fill;
            _chkCobra.Name = "_chkCobra";
            _chkCobra.TabIndex = 2;
            _chkCobra.Properties.Caption = "Esta mesa se cobra POR TIEMPO (se le marca hora de entrada y salida)";
            _chkCobra.CheckedChanged += _chkCobra_CheckedChanged;

            // lblTarifa
            EstiloRotulo(lblTarifa, DevExpress.Utils.VertAlignment.Center);
            lblTarifa.Name = "lblTarifa";
            lblTarifa.TabIndex = 3;
            lblTarifa.Text = "Tarifa por fracción:";

            // _spnTarifa
            EstiloSpin(_spnTarifa, 0m, 0m, 999999m, false);
            _spnTarifa.Name = "_spnTarifa";
            _spnTarifa.Properties.DisplayFormat.FormatString = "n2";
            _spnTarifa.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnTarifa.TabIndex = 4;
            _spnTarifa.EditValueChanged += Captura_Changed;

            // lblFraccion
            EstiloRotulo(lblFraccion, DevExpress.Utils.VertAlignment.Center);
            lblFraccion.Name = "lblFraccion";
            lblFraccion.TabIndex = 5;
            lblFraccion.Text = "cada (minutos):";

            // _spnFraccion
            EstiloSpin(_spnFraccion, 60m, 1m, 1440m, true);
            _spnFraccion.Name = "_spnFraccion";
            _spnFraccion.TabIndex = 6;
            _spnFraccion.EditValueChanged += Captura_Changed;

            // lblModo
            EstiloRotulo(lblModo, DevExpress.Utils.VertAlignment.Center);
            lblModo.Name = "lblModo";
            lblModo.TabIndex = 7;
            lblModo.Text = "Al terminar, el tiempo se cobra:";

            // _cmbModo
            _cmbModo.Dock = DockStyle.Fill;
            _cmbModo.Name = "_cmbModo";
            _cmbModo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cmbModo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbModo.TabIndex = 8;
            _cmbModo.SelectedIndexChanged += Captura_Changed;

            // lblMinimo
            EstiloRotulo(lblMinimo, DevExpress.Utils.VertAlignment.Center);
            lblMinimo.Name = "lblMinimo";
            lblMinimo.TabIndex = 9;
            lblMinimo.Text = "Cobro mínimo (minutos; 0 = sin mínimo):";

            // _spnMinimo
            EstiloSpin(_spnMinimo, 0m, 0m, 100000m, true);
            _spnMinimo.Name = "_spnMinimo";
            _spnMinimo.TabIndex = 10;
            _spnMinimo.EditValueChanged += Captura_Changed;

            // lblTolerancia
            EstiloRotulo(lblTolerancia, DevExpress.Utils.VertAlignment.Center);
            lblTolerancia.Name = "lblTolerancia";
            lblTolerancia.TabIndex = 11;
            lblTolerancia.Text = "Gracia sobre lo que se pasen (minutos):";

            // _spnTolerancia
            EstiloSpin(_spnTolerancia, 0m, 0m, 100000m, true);
            _spnTolerancia.Name = "_spnTolerancia";
            _spnTolerancia.TabIndex = 12;
            _spnTolerancia.EditValueChanged += Captura_Changed;

            // lblTope
            EstiloRotulo(lblTope, DevExpress.Utils.VertAlignment.Center);
            lblTope.Name = "lblTope";
            lblTope.TabIndex = 13;
            lblTope.Text = "Tope por periodo (minutos; 0 = sin tope):";

            // _spnTope
            EstiloSpin(_spnTope, 0m, 0m, 100000m, true);
            _spnTope.Name = "_spnTope";
            _spnTope.TabIndex = 14;
            _spnTope.EditValueChanged += Captura_Changed;

            // lblAyuda
            EstiloRotulo(lblAyuda, DevExpress.Utils.VertAlignment.Top);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.TabIndex = 15;
            lblAyuda.Text = "La GRACIA perdona los minutos de más sobre una fracción ya cobrada (con fracción de 60 y gracia de 5, 1:03 cobra una hora y 1:06 cobra dos).\r\nEl TOPE es la red para la mesa que nadie detuvo al cerrar: recorta el cobro y lo avisa.";

            // lblArtTitulo
            EstiloRotulo(lblArtTitulo, DevExpress.Utils.VertAlignment.Center);
            lblArtTitulo.Name = "lblArtTitulo";
            lblArtTitulo.TabIndex = 16;
            lblArtTitulo.Text = "Artículo con el que se cobra el tiempo en la cuenta:";

            // _lblArticulo
            EstiloRotulo(_lblArticulo, DevExpress.Utils.VertAlignment.Center);
            _lblArticulo.Name = "_lblArticulo";
            _lblArticulo.TabIndex = 17;
            _lblArticulo.Text = "(ninguno)";

            // flpArticulo
            flpArticulo.AutoSize = true;
            flpArticulo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpArticulo.Controls.Add(btnArt);
            flpArticulo.Controls.Add(btnArtNuevo);
            flpArticulo.Margin = new Padding(0);
            flpArticulo.Dock = DockStyle.Fill;
            flpArticulo.Name = "flpArticulo";
            flpArticulo.TabIndex = 18;

            // btnArt
            btnArt.Margin = new Padding(3);
            btnArt.Name = "btnArt";
            btnArt.Size = new System.Drawing.Size(110, 40);
            btnArt.TabIndex = 19;
            btnArt.Text = "Elegir...";
            btnArt.Click += btnArt_Click;

            // btnArtNuevo
            btnArtNuevo.Margin = new Padding(3);
            btnArtNuevo.Name = "btnArtNuevo";
            btnArtNuevo.Size = new System.Drawing.Size(110, 40);
            btnArtNuevo.TabIndex = 20;
            btnArtNuevo.Text = "Crear...";
            btnArtNuevo.Click += btnArtNuevo_Click;

            // lblNotaArt
            EstiloRotulo(lblNotaArt, DevExpress.Utils.VertAlignment.Top);
            lblNotaArt.Name = "lblNotaArt";
            lblNotaArt.TabIndex = 21;
            lblNotaArt.Text = "El tiempo entra a la cuenta como un renglón más, por eso necesita un artículo. Conviene uno dedicado (\"TIEMPO DE BILLAR\") y sin control de inventario: así el ticket, el corte y la factura lo tratan igual que a cualquier consumo.";

            // _lblEjemplo
            EstiloRotulo(_lblEjemplo, DevExpress.Utils.VertAlignment.Top);
            _lblEjemplo.Name = "_lblEjemplo";
            _lblEjemplo.TabIndex = 22;

            // _chkActivo
            _chkActivo.Dock = DockStyle.Fill;
            _chkActivo.EditValue = true;
            _chkActivo.Name = "_chkActivo";
            _chkActivo.TabIndex = 23;
            _chkActivo.Properties.Caption = "Activo";

            // flpPie
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCancelar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Dock = DockStyle.Bottom;
            flpPie.FlowDirection = FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new Padding(8, 4, 8, 8);
            flpPie.Size = new System.Drawing.Size(700, 56);
            flpPie.TabIndex = 1;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Margin = new Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            // btnGuardar
            btnGuardar.Click += btnGuardar_Click;
            btnGuardar.Margin = new Padding(4);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(110, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";

            // FrmEditarTipoMesa
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(700, 550);
            Controls.Add(pnlCampos);
            Controls.Add(flpPie);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarTipoMesa";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Nuevo tipo de mesa";
            Load += FrmEditarTipoMesa_Load;
            tlpCampos.ResumeLayout(false);
            pnlCampos.ResumeLayout(false);
            flpArticulo.ResumeLayout(false);
            flpArticulo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkCobra.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnTarifa.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnFraccion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbModo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnMinimo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnTolerancia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnTope.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
