/*
 * Shows a modal dialog that builds a lost-ticket vehicle release letter. It fills a configurable
 * template with the ticket's data and with the claimant's name and ID, then checks what was
 * captured before the caller goes on. On Load the template is read once from configuration,
 * falling back to the built-in text. After that, every edit of the name, ID type or ID number
 * rebuilds the read-only preview through ArmarTexto. Accepting checks the name, then the ID, then
 * the cross-check box; it rebuilds the text one last time and closes with OK, and the caller then
 * reads the public properties.
 */
using System;
using System.ComponentModel;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Estacionamiento
{
    /// <summary>
    /// Carta responsiva de entrega de vehículo con boleto extraviado.
    /// Se arma a partir de una plantilla configurable con los datos capturados y se firma.
    /// </summary>
    public class FrmCartaResponsiva : XtraForm
    {
        /// <summary>
        /// Configuration key holding the template text. Placeholders in braces such as {FOLIO} or
        /// {NOMBRE} are replaced by ArmarTexto, and a template that leaves one out simply omits
        /// that datum from the letter.
        /// </summary>
        public const string CFG_TEXTO = "EST_TEXTO_CARTA_RESPONSIVA";

        private const string Titulo = "Carta responsiva";

        // Tipos de identificación oficial aceptados.
        private static readonly object[] TiposIdentificacion =
        {
            "INE / IFE",
            "Pasaporte",
            "Licencia de conducir",
            "Cédula profesional",
        };

        private readonly Boleto _boleto;
        /// <summary>
        /// Stays null until Load runs LeerPlantilla; Datos_Changed treats that null as the sign
        /// that the form is still initializing.
        /// </summary>
        private string _plantilla;

        /// <summary>Texto de respaldo si el operador borró la plantilla.</summary>
        private const string PlantillaDeFabrica =
            "CARTA RESPONSIVA DE ENTREGA DE VEHÍCULO POR EXTRAVÍO DE BOLETO\r\n" +
            "\r\n" +
            "Fecha y hora de entrega: {FECHA}\r\n" +
            "Boleto extraviado: {FOLIO}      Entrada registrada: {ENTRADA}\r\n" +
            "\r\n" +
            "VEHÍCULO\r\n" +
            "  Placas: {PLACAS}\r\n" +
            "  Modelo: {MODELO}          Color: {COLOR}\r\n" +
            "\r\n" +
            "QUIEN RECIBE EL VEHÍCULO\r\n" +
            "  Nombre: {NOMBRE}\r\n" +
            "  Identificación oficial: {TIPOID}   Número: {NUMID}\r\n" +
            "\r\n" +
            "DECLARACIÓN\r\n" +
            "Bajo protesta de decir verdad, manifiesto que soy el propietario o poseedor\r\n" +
            "legítimo del vehículo descrito, que extravié el boleto que ampara su ingreso, y\r\n" +
            "que acredito mi dicho con la identificación oficial y la tarjeta de circulación\r\n" +
            "que exhibo en este acto, las cuales fueron cotejadas contra las placas del\r\n" +
            "vehículo.\r\n" +
            "\r\n" +
            "Manifiesto que recibo el vehículo de conformidad y que me hago responsable de\r\n" +
            "haberlo solicitado y recibido, liberando al establecimiento de cualquier\r\n" +
            "reclamación de tercero derivada de esta entrega.\r\n" +
            "\r\n" +
            "Esta responsiva se refiere ÚNICAMENTE a la entrega del vehículo a la persona\r\n" +
            "aquí identificada, y no limita ni modifica las obligaciones que la normatividad\r\n" +
            "aplicable impone al prestador del servicio.\r\n" +
            "\r\n" +
            "Se cubrió el importe correspondiente conforme a la tarifa autorizada exhibida al\r\n" +
            "público.\r\n" +
            "\r\n" +
            "\r\n" +
            "_____________________________          _____________________________\r\n" +
            "   Quien recibe el vehículo                  Por el estacionamiento\r\n" +
            "        (nombre y firma)                        (nombre y firma)";

        private IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpCarta;
        private LabelControl lblAviso;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblTipoId;
        private LabelControl lblNumeroId;
        private ComboBoxEdit _cmbTipoId;
        private TextEdit _txtNumeroId;
        private CheckEdit _chkCotejo;
        private LabelControl lblTexto;
        private MemoEdit _memoTexto;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private SimpleButton btnAceptar;
        private SimpleButton btnCancelar;

        /// <summary>Nombre de quien reclama el vehículo, capturado en pantalla.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string NombreReclama => (_txtNombre.Text ?? "").Trim();

        /// <summary>Tipo de identificación oficial presentada.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string TipoIdentificacion => (_cmbTipoId.Text ?? "").Trim();

        /// <summary>Número de la identificación oficial presentada.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string NumeroIdentificacion => (_txtNumeroId.Text ?? "").Trim();

        /// <summary>El operador confirmó haber cotejado placas y documentos.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool CotejoTarjeta => _chkCotejo.Checked;

        /// <summary>Copia exacta del texto firmado.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string TextoFirmado => _memoTexto.Text ?? "";

        public FrmCartaResponsiva(Boleto boleto)
        {
            // Assigned before InitializeComponent so that _boleto is set before any handler can
            // reach ArmarTexto, which reads its fields for every placeholder; ConfigurarUi runs
            // last because it touches the controls created there.
            _boleto = boleto;
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // El AVISO de robo/daño va en color de alerta: es la advertencia que debe
            // verse antes de firmar, porque un deslinde mal redactado no exonera al
            // establecimiento.
            lblAviso.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Alerta;
            lblAviso.Appearance.Options.UseForeColor = true;

            // TipoIdentificacion reads the editor's Text rather than a selected item, so whatever
            // the editor shows, up to its 40-character limit, counts as the ID type.
            _cmbTipoId.Properties.Items.AddRange(TiposIdentificacion);
            // A monospaced font keeps the template's space-aligned columns, such as the two
            // signature lines, lined up as written.
            _memoTexto.Properties.Appearance.Font = new System.Drawing.Font("Consolas", 9f);
            _memoTexto.Properties.Appearance.Options.UseFont = true;

            TemaTouch.Estilo(btnAceptar, TemaTouch.Exito, System.Drawing.Color.White, 12f, true);
            TemaTouch.Estilo(btnCancelar, TemaTouch.Neutro, TemaTouch.Texto, 12f, true);
        }

        private void FrmCartaResponsiva_Load(object sender, EventArgs e)
        {
            // The template is read once per opening, so a configuration change shows up only the
            // next time the dialog is opened.
            _plantilla = LeerPlantilla();
            ArmarTexto();
            _txtNombre.Focus();
        }

        /// <summary>
        /// Shared EditValueChanged handler for the name, ID type and ID number editors; the
        /// cross-check box is not wired here because it never feeds the text.
        /// </summary>
        private void Datos_Changed(object sender, EventArgs e)
        {
            // Antes de cargar la plantilla los controles aún están inicializándose.
            if (_plantilla == null) return;
            ArmarTexto();
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            Aceptar();
        }

        private void Aceptar()
        {
            // Measured after trimming, so "  Al  " counts 2 and is rejected, while "Ana" passes
            // with exactly 3.
            if (NombreReclama.Length < 3)
            {
                XtraMessageBox.Show(this,
                    "Capture el nombre completo de quien reclama el vehículo.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                _txtNombre.Focus();
                return;
            }

            // Both parts are required: a chosen type with a blank number, or the reverse, is
            // rejected.
            if (TipoIdentificacion.Length == 0 || NumeroIdentificacion.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Capture el TIPO y el NÚMERO de la identificación oficial con fotografía.\n\n" +
                    "Los reglamentos exigen identificar a quien reclama antes de entregar el vehículo.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                _cmbTipoId.Focus();
                return;
            }

            // Only gates acceptance; the box's state never appears in the letter.
            if (!CotejoTarjeta)
            {
                XtraMessageBox.Show(this,
                    "Falta cotejar la TARJETA DE CIRCULACIÓN contra las placas y la identificación.\n\n" +
                    "Es lo que acredita la propiedad o posesión legítima. Sin ese cotejo no se " +
                    "debe entregar el vehículo.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                _chkCotejo.Focus();
                return;
            }

            // Lo que se firma ES el texto visible: se congela tal cual.
            ArmarTexto();

            // Setting DialogResult on a modal form ends ShowDialog; the caller should read
            // TextoFirmado and the captured values only when the result is OK.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void ArmarTexto()
        {
            // Starts from the template read at Load, or from the built-in text if called earlier,
            // and each Replace swaps every occurrence of its placeholder. {FECHA} takes the
            // current clock on each rebuild, so the date moves with every keystroke and the one
            // kept is the moment of acceptance. Empty claimant fields become underscore lines to
            // fill in by hand. A ticket flagged SinPlaca prints "(sin placa)" whatever Placas
            // holds.
            string txt = (_plantilla ?? PlantillaDeFabrica)
                .Replace("{FECHA}", FormatoFechaDocumento.FechaHora(Configuracion.HorarioSistema.Ahora()))
                .Replace("{FOLIO}", _boleto.Folio)
                .Replace("{PLACAS}", _boleto.SinPlaca ? "(sin placa)" : _boleto.Placas)
                .Replace("{MODELO}", string.IsNullOrWhiteSpace(_boleto.Modelo) ? "(no capturado)" : _boleto.Modelo)
                .Replace("{COLOR}", string.IsNullOrWhiteSpace(_boleto.Color) ? "(no capturado)" : _boleto.Color)
                .Replace("{ENTRADA}", FormatoFechaDocumento.FechaHora(_boleto.FechaEntrada))
                .Replace("{NOMBRE}", NombreReclama.Length > 0 ? NombreReclama : "_______________________________")
                .Replace("{TIPOID}", TipoIdentificacion.Length > 0 ? TipoIdentificacion : "______________")
                .Replace("{NUMID}", NumeroIdentificacion.Length > 0 ? NumeroIdentificacion : "______________");

            _memoTexto.Text = txt;
        }

        private string LeerPlantilla()
        {
            string cfg = "";
            // A null setting or any exception leaves cfg empty; the error is shown to the
            // operator, but the form keeps working with the built-in text.
            try { cfg = new ConfigService().Get(CFG_TEXTO) ?? ""; }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCartaResponsiva.ArmarTexto",
                    "No se pudo leer el texto configurado de la carta responsiva. " +
                    "Se muestra el texto de fábrica: revíselo antes de firmarlo.", ex, null);
            }

            // Whitespace-only settings also fall back, so an emptied template never produces a
            // blank letter.
            return string.IsNullOrWhiteSpace(cfg) ? PlantillaDeFabrica : cfg;
        }

        /// <summary>
        /// Disposes the components container when one exists; base.Dispose then disposes the form's
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds an eight-row table in which the first seven rows size to their content and the
        /// last takes all remaining height, so the preview memo fills the dialog. flpAcciones is
        /// added after tlpCarta, so it docks first at the bottom and the table fills the rest. Its
        /// right-to-left flow puts Aceptar, added first, at the right edge. Cancelar returns
        /// DialogResult.Cancel and is also the CancelButton, so Esc cancels as well.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCarta = new System.Windows.Forms.TableLayoutPanel();
            lblAviso = new LabelControl();
            lblNombre = new LabelControl();
            _txtNombre = new TextEdit();
            lblTipoId = new LabelControl();
            lblNumeroId = new LabelControl();
            _cmbTipoId = new ComboBoxEdit();
            _txtNumeroId = new TextEdit();
            _chkCotejo = new CheckEdit();
            lblTexto = new LabelControl();
            _memoTexto = new MemoEdit();
            flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            btnAceptar = new SimpleButton();
            btnCancelar = new SimpleButton();
            tlpCarta.SuspendLayout();
            ((ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((ISupportInitialize)_cmbTipoId.Properties).BeginInit();
            ((ISupportInitialize)_txtNumeroId.Properties).BeginInit();
            ((ISupportInitialize)_chkCotejo.Properties).BeginInit();
            ((ISupportInitialize)_memoTexto.Properties).BeginInit();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            //
            // tlpCarta
            //
            tlpCarta.ColumnCount = 2;
            tlpCarta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 38f));
            tlpCarta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 62f));
            tlpCarta.Controls.Add(lblAviso, 0, 0);
            tlpCarta.Controls.Add(lblNombre, 0, 1);
            tlpCarta.Controls.Add(_txtNombre, 0, 2);
            tlpCarta.Controls.Add(lblTipoId, 0, 3);
            tlpCarta.Controls.Add(lblNumeroId, 1, 3);
            tlpCarta.Controls.Add(_cmbTipoId, 0, 4);
            tlpCarta.Controls.Add(_txtNumeroId, 1, 4);
            tlpCarta.Controls.Add(_chkCotejo, 0, 5);
            tlpCarta.Controls.Add(lblTexto, 0, 6);
            tlpCarta.Controls.Add(_memoTexto, 0, 7);
            tlpCarta.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCarta.Location = new System.Drawing.Point(0, 0);
            tlpCarta.Name = "tlpCarta";
            tlpCarta.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            tlpCarta.RowCount = 8;
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCarta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tlpCarta.SetColumnSpan(lblAviso, 2);
            tlpCarta.SetColumnSpan(lblNombre, 2);
            tlpCarta.SetColumnSpan(_txtNombre, 2);
            tlpCarta.SetColumnSpan(_chkCotejo, 2);
            tlpCarta.SetColumnSpan(lblTexto, 2);
            tlpCarta.SetColumnSpan(_memoTexto, 2);
            tlpCarta.Size = new System.Drawing.Size(700, 554);
            tlpCarta.TabIndex = 0;
            //
            // lblAviso
            //
            lblAviso.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblAviso.Appearance.Options.UseTextOptions = true;
            lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAviso.Margin = new System.Windows.Forms.Padding(3, 3, 3, 8);
            lblAviso.Name = "lblAviso";
            lblAviso.Size = new System.Drawing.Size(670, 26);
            lblAviso.TabIndex = 0;
            lblAviso.Text = "Este documento NO deslinda al estacionamiento de su responsabilidad por robo o daño (esos deslindes son inválidos). Acredita la PROPIEDAD y a quién se entregó el vehículo.";
            //
            // lblNombre
            //
            lblNombre.Margin = new System.Windows.Forms.Padding(3, 3, 3, 2);
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 1;
            lblNombre.Text = "Nombre completo de quien reclama el vehículo";
            //
            // _txtNombre
            //
            _txtNombre.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Properties.MaxLength = 150;
            _txtNombre.Size = new System.Drawing.Size(670, 22);
            _txtNombre.TabIndex = 2;
            _txtNombre.EditValueChanged += Datos_Changed;
            //
            // lblTipoId
            //
            lblTipoId.Margin = new System.Windows.Forms.Padding(3, 10, 3, 2);
            lblTipoId.Name = "lblTipoId";
            lblTipoId.TabIndex = 3;
            lblTipoId.Text = "Identificación oficial con fotografía";
            //
            // lblNumeroId
            //
            lblNumeroId.Margin = new System.Windows.Forms.Padding(12, 10, 3, 2);
            lblNumeroId.Name = "lblNumeroId";
            lblNumeroId.TabIndex = 4;
            lblNumeroId.Text = "Número de la identificación";
            //
            // _cmbTipoId
            //
            _cmbTipoId.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _cmbTipoId.Name = "_cmbTipoId";
            _cmbTipoId.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cmbTipoId.Properties.MaxLength = 40;
            _cmbTipoId.Size = new System.Drawing.Size(250, 22);
            _cmbTipoId.TabIndex = 5;
            _cmbTipoId.EditValueChanged += Datos_Changed;
            //
            // _txtNumeroId
            //
            _txtNumeroId.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _txtNumeroId.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            _txtNumeroId.Name = "_txtNumeroId";
            _txtNumeroId.Properties.MaxLength = 60;
            _txtNumeroId.Size = new System.Drawing.Size(405, 22);
            _txtNumeroId.TabIndex = 6;
            _txtNumeroId.EditValueChanged += Datos_Changed;
            //
            // _chkCotejo
            //
            _chkCotejo.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _chkCotejo.Margin = new System.Windows.Forms.Padding(3, 12, 3, 3);
            _chkCotejo.Name = "_chkCotejo";
            _chkCotejo.Properties.Caption = "Se cotejó la TARJETA DE CIRCULACIÓN contra las placas del vehículo y contra la identificación";
            _chkCotejo.Size = new System.Drawing.Size(670, 22);
            _chkCotejo.TabIndex = 7;
            //
            // lblTexto
            //
            lblTexto.Margin = new System.Windows.Forms.Padding(3, 12, 3, 2);
            lblTexto.Name = "lblTexto";
            lblTexto.TabIndex = 8;
            lblTexto.Text = "Texto que se firma (editable; se guarda COPIA de lo firmado)";
            //
            // _memoTexto
            //
            _memoTexto.Dock = System.Windows.Forms.DockStyle.Fill;
            _memoTexto.Name = "_memoTexto";
            _memoTexto.Properties.ReadOnly = true;
            _memoTexto.Size = new System.Drawing.Size(670, 300);
            _memoTexto.TabIndex = 9;
            //
            // flpAcciones
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnAceptar);
            flpAcciones.Controls.Add(btnCancelar);
            flpAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpAcciones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new System.Windows.Forms.Padding(8, 4, 8, 8);
            flpAcciones.Size = new System.Drawing.Size(700, 66);
            flpAcciones.TabIndex = 1;
            //
            // btnAceptar
            //
            btnAceptar.Margin = new System.Windows.Forms.Padding(4);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(300, 48);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar y continuar al cobro";
            btnAceptar.Click += BtnAceptar_Click;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new System.Windows.Forms.Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(150, 48);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // FrmCartaResponsiva
            //
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(700, 620);
            Controls.Add(tlpCarta);
            Controls.Add(flpAcciones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCartaResponsiva";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Boleto extraviado — carta responsiva de entrega";
            Load += FrmCartaResponsiva_Load;
            ((ISupportInitialize)_txtNombre.Properties).EndInit();
            ((ISupportInitialize)_cmbTipoId.Properties).EndInit();
            ((ISupportInitialize)_txtNumeroId.Properties).EndInit();
            ((ISupportInitialize)_chkCotejo.Properties).EndInit();
            ((ISupportInitialize)_memoTexto.Properties).EndInit();
            tlpCarta.ResumeLayout(false);
            tlpCarta.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
