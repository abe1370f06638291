/*
 * Generates the electronic accounting XML files from the RFC, year, month, send type, folder and
 * request data typed into the band, then writes them to disk. Each generate button passes a
 * builder to Generar. Generar checks permissions, obtains the e.firma key if sealing is on, builds
 * an EnvioContabilidad and calls the builder. It then seals if needed, writes the XML and the
 * .zip, registers the send and reports the result in _salida. ObtenerLlave also writes its failure
 * reasons to _salida, and Generar reads that text back. The opened key is kept in _llave across
 * clicks until sealing fails or the form closes.
 */
using System.IO;
using System.Text;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// Genera los XML de la contabilidad electrónica (Anexo 24): el catálogo (CT),
/// la balanza (BN/BC), las pólizas (PL) y los auxiliares de cuentas (XC) y de
/// folios (XF), cada uno con su .zip y con el nombre que el buzón espera.
/// <para>
/// Con <i>Sellar con la e.firma</i> marcado, el archivo lleva además el sello
/// hecho con la e.firma del contribuyente. Aquí no se envía nada: el .zip se
/// sube por el Buzón Tributario y ese envío lo firma el contribuyente.
/// </para>
/// </summary>
public sealed class FrmContabilidadSat : XtraForm
{
    /// <summary>
    /// Key opened by ObtenerLlave and reused by every later Generar in this window. It is disposed
    /// and set to null when sealing fails and in OnFormClosed.
    /// </summary>
    LlaveFirma? _llave;
    System.ComponentModel.IContainer? components = null;

    // --- Piezas de la banda, lado a lado -------------------------------------
    // Cada etiqueta va con su editor en un panel que se ajusta a su tamaño, y
    // la banda los acomoda lado a lado, partiéndose en renglones si no caben.
    BandaContable banda = null!;
    System.Windows.Forms.FlowLayoutPanel _piezaRfc = null!, _piezaEjercicio = null!, _piezaMes = null!,
        _piezaTipo = null!, _piezaCarpeta = null!, _piezaFechaMod = null!, _piezaSolicitud = null!, _piezaNumero = null!;
    LabelControl _lblRfc = null!, _lblEjercicio = null!, _lblMes = null!, _lblTipo = null!, _lblCarpeta = null!,
        _lblFechaMod = null!, _lblSolicitud = null!, _lblNumero = null!;
    TextEdit _rfc = null!;
    SpinEdit _ejercicio = null!, _mes = null!;
    ComboBoxEdit _tipo = null!, _solicitud = null!;
    ButtonEdit _carpeta = null!;
    SimpleButton _btnCatalogo = null!, _btnBalanza = null!, _btnPolizas = null!, _btnAuxiliar = null!, _btnFolios = null!, _btnEnvios = null!;
    DateEdit _fechaModBal = null!;
    TextEdit _numero = null!;
    CheckEdit _sellar = null!;
    MemoEdit _salida = null!;
    FlowLayoutPanel _pnlRazon = null!;
    LabelControl _lblRazon = null!;
    LookUpEdit _razon = null!;

    public FrmContabilidadSat()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Runs after InitializeComponent, so today's year, month and date replace the editors'
    /// designer values.
    /// </summary>
    void ConfigurarUi()
    {
        // El ejercicio, el mes y la fecha de modificación salen de la fecha
        // del sistema.
        var hoy = HorarioSistema.Ahora();
        _ejercicio.Value = hoy.Year;
        _mes.Value = hoy.Month;
        _fechaModBal.DateTime = hoy.Date;

        _carpeta.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Items are added in the enum's order, so Solicitud can turn combo index i back into the
        // i-th enum value.
        foreach (var solicitud in Enum.GetValues<TipoSolicitudContabilidad>())
            _solicitud.Properties.Items.Add(AnexoVeinticuatroXml.DescripcionSolicitud(solicitud));
        _solicitud.SelectedIndex = 0;

        // Al cambiar la razón social se pone su RFC.
        _razon.EditValueChanged += (_, _) => RfcDeLaRazonSocial();
    }

    /// <summary>Pone el RFC de la razón social elegida.</summary>
    void RfcDeLaRazonSocial()
    {
        // The RFC is replaced only when the selector has loaded and a company is chosen. Otherwise
        // the RFC set in Load, or typed by the user, stays.
        if (SelectorRazonSocial.Leida(_razon) && SelectorRazonSocial.Elegida(_razon) is not null)
            _rfc.Text = SelectorRazonSocial.Rfc(_razon);
    }

    private void FrmContabilidadSat_Load(object? sender, EventArgs e)
    {
        // When CerrarSiFranquicia returns true, loading stops before any RFC is filled in.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        // A null emitter RFC becomes an empty field. A failure reading the configuration is only
        // logged at debug level, and the form still opens.
        try { _rfc.Text = EmisorConfig.Instance.RFC ?? ""; }
        catch (Exception ex) { AppLogger.Debug($"[FrmContabilidadSat] {ex.Message}"); }

        // Si hay razones sociales para elegir, el RFC es el de la elegida.
        if (SelectorRazonSocial.Cargar(_razon, _pnlRazon)) RfcDeLaRazonSocial();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _llave?.Dispose();
        _llave = null;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Pide la e.firma (.cer, .key y contraseña) una vez por ventana. No se
    /// guarda: la contraseña no se escribe a ningún lado.
    /// </summary>
    LlaveFirma? ObtenerLlave()
    {
        // Returning the cached key skips all three prompts, so the certificate and password are
        // asked once per window.
        if (_llave is not null) return _llave;

        using var dlgCer = new OpenFileDialog
        {
            Title = "Certificado de la e.firma (.cer)",
            Filter = "Certificado (*.cer)|*.cer|Todos los archivos (*.*)|*.*"
        };
        if (dlgCer.ShowDialog(this) != DialogResult.OK) return null;

        using var dlgKey = new OpenFileDialog
        {
            Title = "Llave privada de la e.firma (.key)",
            Filter = "Llave privada (*.key)|*.key|Todos los archivos (*.*)|*.*",
            InitialDirectory = Path.GetDirectoryName(dlgCer.FileName) ?? ""
        };
        if (dlgKey.ShowDialog(this) != DialogResult.OK) return null;

        var contrasena = XtraInputBox.Show(new XtraInputBoxArgs
        {
            Caption = "e.firma",
            Prompt = "Contraseña de la llave privada:",
            Editor = new TextEdit { Properties = { UseSystemPasswordChar = true } },
            DefaultResponse = ""
        }) as string;
        // Only a null result counts as cancel; an empty password is still passed to
        // LlaveFirma.Abrir.
        if (contrasena is null) return null; // canceló: no se firma

        LlaveFirma? llave;
        try
        {
            // Abrir returns null and fills motivo when the key can't be opened. The "NO se generó"
            // prefix written below is what Generar checks to tell this case apart from a cancel.
            llave = LlaveFirma.Abrir(File.ReadAllBytes(dlgCer.FileName), File.ReadAllBytes(dlgKey.FileName), contrasena, out string motivo);
            if (llave is null)
            {
                _salida.Text = "NO se generó el archivo: la e.firma no se abrió.\r\n\r\n" + motivo;
                return null;
            }
        }
        catch (IOException ex)
        {
            _salida.Text = "NO se generó el archivo: no se pudo leer la e.firma.\r\n\r\n" + ex.Message;
            return null;
        }

        // The key is cached only after it opened successfully.
        _llave = llave;
        return llave;
    }

    private void Carpeta_ButtonClick(object? sender, ButtonPressedEventArgs e)
    {
        using var dlg = new FolderBrowserDialog { SelectedPath = _carpeta.Text };
        if (dlg.ShowDialog(this) == DialogResult.OK) _carpeta.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Catalog and balance are sent without a request, so aSolicitud is false and Registrar
    /// receives no SolicitudContabilidad.
    /// </summary>
    private void BtnCatalogo_Click(object? sender, EventArgs e) => Generar(ContabilidadElectronicaService.Catalogo, aSolicitud: false);

    private void BtnBalanza_Click(object? sender, EventArgs e) => Generar(ContabilidadElectronicaService.Balanza, aSolicitud: false);

    /// <summary>
    /// Solicitud() runs inside the builder, so it reads the request combo and number at click time.
    /// Generar reads them again when registering.
    /// </summary>
    private void BtnPolizas_Click(object? sender, EventArgs e) =>
        Generar(envio => ContabilidadElectronicaService.Polizas(envio, Solicitud()), aSolicitud: true);

    private void BtnAuxiliar_Click(object? sender, EventArgs e) =>
        Generar(envio => ContabilidadElectronicaService.AuxiliarCuentas(envio, Solicitud()), aSolicitud: true);

    private void BtnFolios_Click(object? sender, EventArgs e) =>
        Generar(envio => ContabilidadElectronicaService.AuxiliarFolios(envio, Solicitud()), aSolicitud: true);

    private void BtnEnvios_Click(object? sender, EventArgs e)
    {
        using var frm = new FrmEnviosContabilidad();
        frm.ShowDialog(this);
    }

    /// <summary>
    /// A combo with no selection (-1) is clamped to 0 and becomes the first enum value. For
    /// Fiscalizacion and Compulsa the trimmed text is passed as numeroOrden; for every other type
    /// it is passed as numero.
    /// </summary>
    SolicitudContabilidad Solicitud()
    {
        var tipos = Enum.GetValues<TipoSolicitudContabilidad>();
        var tipo = tipos[Math.Clamp(_solicitud.SelectedIndex, 0, tipos.Length - 1)];
        string numero = _numero.Text.Trim();
        return tipo is TipoSolicitudContabilidad.Fiscalizacion or TipoSolicitudContabilidad.Compulsa
            ? new SolicitudContabilidad(tipo, numeroOrden: numero)
            : new SolicitudContabilidad(tipo, numero: numero);
    }

    /// <summary>
    /// Genera el archivo del Anexo 24 y su .zip en la carpeta elegida, lo
    /// registra y deja el resultado, o el motivo por el que no se generó, en
    /// el cuadro de texto.
    /// </summary>
    void Generar(Func<EnvioContabilidad, ArchivoContabilidad> generar, bool aSolicitud)
    {
        // The three checks run in order, and the first that returns false ends the click without
        // touching the output.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_SAT", "Generar contabilidad electrónica")) return;
        if (!ContabilidadAcceso.Permite(this, Text)) return;
        if (!SelectorRazonSocial.Permite(_razon, this, Text)) return;

        // La e.firma solo se pide si se va a sellar.
        LlaveFirma? llave = null;
        if (_sellar.Checked)
        {
            // Clearing the output first means the prefix test below only sees text written by
            // ObtenerLlave during this call.
            _salida.Text = "";
            llave = ObtenerLlave();
            if (llave is null)
            {
                // Si la e.firma no se abrió, ObtenerLlave ya dejó el motivo en
                // el cuadro; si se canceló, se explica aquí.
                if (_salida.Text.StartsWith("NO se generó", StringComparison.Ordinal)) return;

                _salida.Text = "NO se generó el archivo: «Sellar con la e.firma» está marcado y no se eligió la e.firma. "
                             + "Desmárquelo para generarlo sin sello (en la versión 1.3 el sello es opcional).";
                return;
            }
        }

        // The spin editors hold decimals. The month can be 13, which is passed through unchanged.
        int ejercicio = (int)_ejercicio.Value;
        int mes = (int)_mes.Value;
        // Index 1 is "Complementaria" in _tipo's items; any other index, including -1, is Normal.
        // The modification date is sent as invariant yyyy-MM-dd only for a complementary send and
        // as null otherwise.
        bool complementaria = _tipo.SelectedIndex == 1;

        var envio = new EnvioContabilidad(
            _rfc.Text.Trim(), ejercicio, mes,
            complementaria ? TipoEnvioContabilidad.Complementaria : TipoEnvioContabilidad.Normal,
            complementaria ? _fechaModBal.DateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
            RazonElegida: SelectorRazonSocial.Elegida(_razon));

        try
        {
            Cursor = Cursors.WaitCursor;
            var archivo = generar(envio);
            if (!archivo.Generado)
            {
                // Line breaks are first folded to \n and then all expanded to \r\n, so the memo
                // shows each line. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
                _salida.Text = "NO se generó el archivo.\r\n\r\n"
                             + archivo.Motivo.Replace("\r\n", "\n").Replace("\n", "\r\n");
                return;
            }

            string mensajeFirma = "";
            if (llave is not null)
            {
                var firmado = SelladorContabilidad.Sellar(archivo, llave);
                if (!firmado.Sellado)
                {
                    // Si no se pudo sellar, la llave se descarta y la próxima
                    // vez se pide de nuevo.
                    _llave?.Dispose();
                    _llave = null;
                    _salida.Text = "NO se generó el archivo: no se pudo sellar.\r\n\r\n" + firmado.Motivo;
                    return;
                }
                // With sealing, only Xml is replaced in the record. The file name and the rest of
                // the record stay as the builder returned them.
                archivo = archivo with { Xml = firmado.Xml };
                mensajeFirma = firmado.Motivo + "\r\n\r\n";
            }

            string ruta = Path.Combine(_carpeta.Text, archivo.NombreArchivo);
            string rutaZip = Path.Combine(_carpeta.Text, AnexoVeinticuatroXml.NombreZip(archivo));
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(ruta, archivo.Xml, new UTF8Encoding(false));
            // The .zip is built from the same record, after the sealed XML has replaced the
            // original.
            File.WriteAllBytes(rutaZip, AnexoVeinticuatroXml.Zip(archivo));

            string registro;
            // Registration has its own try so that, if it fails, the files already written are
            // still reported as generated.
            try
            {
                var (idEnvio, aviso) = EnviosContabilidadService.Registrar(
                    envio, aSolicitud ? Solicitud() : null, archivo, llave?.NoCertificado);
                registro = $"Quedó registrado (#{idEnvio}) en «Envíos registrados…»: al subirlo, capture ahí su acuse.\r\n"
                         + (aviso.Length > 0 ? aviso + "\r\n" : "") + "\r\n";
            }
            catch (Exception reg)
            {
                AppLogger.Error($"[FrmContabilidadSat] registro del envío: {reg.Message}", reg);
                registro = $"El archivo se generó, pero NO quedó registrado en «Envíos registrados…»: {reg.Message}\r\n\r\n";
            }

            // The message lists, in order: the paths, the seal result, the builder's warning, the
            // registration result and the upload instruction.
            _salida.Text =
                "Generado:\r\n"
                + $"    {rutaZip}   ← el que se sube\r\n"
                + $"    {ruta}   ← para revisarlo\r\n\r\n"
                + "Cumple el esquema del SAT (Anexo 24, versión 1.3): se validó antes de guardarlo.\r\n\r\n"
                + mensajeFirma
                + (archivo.Aviso.Length > 0 ? archivo.Aviso + "\r\n\r\n" : "")
                + registro
                + (aSolicitud
                    ? "Se entrega por el Buzón Tributario, en el trámite o la revisión que lo pidió; "
                      + "el envío se firma con la e.firma del contribuyente."
                    : "Súbalo por el Buzón Tributario; el envío se firma con la e.firma del contribuyente.");
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed write to the folder, is logged and shown. The
            // finally block restores the cursor in every case.
            AppLogger.Error($"[FrmContabilidadSat] {ex.Message}", ex);
            _salida.Text = "No se pudo generar el archivo.\r\n\r\n" + ex.Message;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and places the band's controls. The Normal/Complementaria item order is what
    /// Generar's index test relies on. The month accepts 1 to 13, the order or process number is
    /// upper-cased and capped at 20 characters, and the company panel starts hidden.
    /// </summary>
    void InitializeComponent()
    {
        banda = new BandaContable();
        _pnlRazon = new FlowLayoutPanel();
        _lblRazon = new LabelControl();
        _razon = new LookUpEdit();
        _piezaRfc = new FlowLayoutPanel();
        _lblRfc = new LabelControl();
        _rfc = new TextEdit();
        _piezaEjercicio = new FlowLayoutPanel();
        _lblEjercicio = new LabelControl();
        _ejercicio = new SpinEdit();
        _piezaMes = new FlowLayoutPanel();
        _lblMes = new LabelControl();
        _mes = new SpinEdit();
        _piezaTipo = new FlowLayoutPanel();
        _lblTipo = new LabelControl();
        _tipo = new ComboBoxEdit();
        _piezaCarpeta = new FlowLayoutPanel();
        _lblCarpeta = new LabelControl();
        _carpeta = new ButtonEdit();
        _btnCatalogo = new SimpleButton();
        _btnBalanza = new SimpleButton();
        _piezaFechaMod = new FlowLayoutPanel();
        _lblFechaMod = new LabelControl();
        _fechaModBal = new DateEdit();
        _piezaSolicitud = new FlowLayoutPanel();
        _lblSolicitud = new LabelControl();
        _solicitud = new ComboBoxEdit();
        _piezaNumero = new FlowLayoutPanel();
        _lblNumero = new LabelControl();
        _numero = new TextEdit();
        _btnPolizas = new SimpleButton();
        _btnAuxiliar = new SimpleButton();
        _btnFolios = new SimpleButton();
        _sellar = new CheckEdit();
        _btnEnvios = new SimpleButton();
        _salida = new MemoEdit();
        banda.SuspendLayout();
        _pnlRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_razon.Properties).BeginInit();
        _piezaRfc.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_rfc.Properties).BeginInit();
        _piezaEjercicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_ejercicio.Properties).BeginInit();
        _piezaMes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_mes.Properties).BeginInit();
        _piezaTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_tipo.Properties).BeginInit();
        _piezaCarpeta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_carpeta.Properties).BeginInit();
        _piezaFechaMod.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_fechaModBal.Properties).BeginInit();
        _piezaSolicitud.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_solicitud.Properties).BeginInit();
        _piezaNumero.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_numero.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_sellar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_salida.Properties).BeginInit();
        SuspendLayout();
        //
        // _pnlRazon
        //
        _pnlRazon.AutoSize = true;
        _pnlRazon.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _pnlRazon.Controls.Add(_lblRazon);
        _pnlRazon.Controls.Add(_razon);
        _pnlRazon.Margin = new Padding(0, 0, 10, 4);
        _pnlRazon.Name = "_pnlRazon";
        _pnlRazon.Size = new Size(290, 25);
        _pnlRazon.TabIndex = 9;
        _pnlRazon.Visible = false;
        _pnlRazon.WrapContents = false;
        //
        // _lblRazon
        //
        _lblRazon.Margin = new Padding(0, 5, 6, 0);
        _lblRazon.Name = "_lblRazon";
        _lblRazon.Text = "Razón social:";
        //
        // _razon
        //
        _razon.Margin = new Padding(0, 2, 0, 0);
        _razon.Name = "_razon";
        _razon.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _razon.Properties.NullText = "";
        _razon.Properties.ShowFooter = false;
        _razon.Properties.ShowHeader = false;
        _razon.Size = new Size(218, 20);
        _razon.TabIndex = 1;
        //
        // banda
        //
        banda.AutoSize = true;
        banda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        banda.Controls.Add(_pnlRazon);
        banda.Controls.Add(_piezaRfc);
        banda.Controls.Add(_piezaEjercicio);
        banda.Controls.Add(_piezaMes);
        banda.Controls.Add(_piezaTipo);
        banda.Controls.Add(_piezaFechaMod);
        banda.Controls.Add(_piezaCarpeta);
        banda.Controls.Add(_sellar);
        banda.Controls.Add(_btnCatalogo);
        banda.Controls.Add(_btnBalanza);
        banda.Controls.Add(_piezaSolicitud);
        banda.Controls.Add(_piezaNumero);
        banda.Controls.Add(_btnPolizas);
        banda.Controls.Add(_btnAuxiliar);
        banda.Controls.Add(_btnFolios);
        banda.Controls.Add(_btnEnvios);
        banda.Dock = DockStyle.Top;
        banda.Location = new Point(0, 0);
        banda.Name = "banda";
        banda.Padding = new Padding(8, 6, 8, 6);
        banda.Size = new Size(720, 70);
        banda.TabIndex = 0;
        //
        // _piezaRfc
        //
        _piezaRfc.AutoSize = true;
        _piezaRfc.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaRfc.Controls.Add(_lblRfc);
        _piezaRfc.Controls.Add(_rfc);
        _piezaRfc.Location = new Point(8, 6);
        _piezaRfc.Margin = new Padding(0, 0, 10, 4);
        _piezaRfc.Name = "_piezaRfc";
        _piezaRfc.Size = new Size(210, 25);
        _piezaRfc.TabIndex = 0;
        _piezaRfc.WrapContents = false;
        //
        // _lblRfc
        //
        _lblRfc.Location = new Point(0, 5);
        _lblRfc.Margin = new Padding(0, 5, 6, 0);
        _lblRfc.Name = "_lblRfc";
        _lblRfc.Size = new Size(24, 15);
        _lblRfc.TabIndex = 0;
        _lblRfc.Text = "RFC:";
        //
        // _rfc
        //
        _rfc.Location = new Point(30, 2);
        _rfc.Margin = new Padding(0, 2, 0, 0);
        _rfc.Name = "_rfc";
        _rfc.Size = new Size(180, 20);
        _rfc.TabIndex = 1;
        //
        // _piezaEjercicio
        //
        _piezaEjercicio.AutoSize = true;
        _piezaEjercicio.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaEjercicio.Controls.Add(_lblEjercicio);
        _piezaEjercicio.Controls.Add(_ejercicio);
        _piezaEjercicio.Location = new Point(228, 6);
        _piezaEjercicio.Margin = new Padding(0, 0, 10, 4);
        _piezaEjercicio.Name = "_piezaEjercicio";
        _piezaEjercicio.Size = new Size(138, 25);
        _piezaEjercicio.TabIndex = 1;
        _piezaEjercicio.WrapContents = false;
        //
        // _lblEjercicio
        //
        _lblEjercicio.Location = new Point(0, 5);
        _lblEjercicio.Margin = new Padding(0, 5, 6, 0);
        _lblEjercicio.Name = "_lblEjercicio";
        _lblEjercicio.Size = new Size(52, 15);
        _lblEjercicio.TabIndex = 0;
        _lblEjercicio.Text = "Ejercicio:";
        //
        // _ejercicio
        //
        _ejercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
        _ejercicio.Location = new Point(58, 2);
        _ejercicio.Margin = new Padding(0, 2, 0, 0);
        _ejercicio.Name = "_ejercicio";
        _ejercicio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _ejercicio.Properties.IsFloatValue = false;
        _ejercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        _ejercicio.Properties.MinValue = new decimal(new int[] { 2015, 0, 0, 0 });
        _ejercicio.Size = new Size(80, 20);
        _ejercicio.TabIndex = 1;
        //
        // _piezaMes
        //
        _piezaMes.AutoSize = true;
        _piezaMes.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaMes.Controls.Add(_lblMes);
        _piezaMes.Controls.Add(_mes);
        _piezaMes.Location = new Point(376, 6);
        _piezaMes.Margin = new Padding(0, 0, 10, 4);
        _piezaMes.Name = "_piezaMes";
        _piezaMes.Size = new Size(98, 25);
        _piezaMes.TabIndex = 2;
        _piezaMes.WrapContents = false;
        //
        // _lblMes
        //
        _lblMes.Location = new Point(0, 5);
        _lblMes.Margin = new Padding(0, 5, 6, 0);
        _lblMes.Name = "_lblMes";
        _lblMes.Size = new Size(28, 15);
        _lblMes.TabIndex = 0;
        _lblMes.Text = "Mes:";
        //
        // _mes
        //
        _mes.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
        _mes.Location = new Point(34, 2);
        _mes.Margin = new Padding(0, 2, 0, 0);
        _mes.Name = "_mes";
        _mes.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _mes.Properties.IsFloatValue = false;
        _mes.Properties.MaxValue = new decimal(new int[] { 13, 0, 0, 0 });
        _mes.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        _mes.Size = new Size(64, 20);
        _mes.TabIndex = 1;
        _mes.ToolTip = "1 a 12, o 13 para el AJUSTE ANUAL: solo la balanza lo reconoce.";
        //
        // _piezaTipo
        //
        _piezaTipo.AutoSize = true;
        _piezaTipo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaTipo.Controls.Add(_lblTipo);
        _piezaTipo.Controls.Add(_tipo);
        _piezaTipo.Location = new Point(484, 6);
        _piezaTipo.Margin = new Padding(0, 0, 10, 4);
        _piezaTipo.Name = "_piezaTipo";
        _piezaTipo.Size = new Size(190, 25);
        _piezaTipo.TabIndex = 3;
        _piezaTipo.WrapContents = false;
        //
        // _lblTipo
        //
        _lblTipo.Location = new Point(0, 5);
        _lblTipo.Margin = new Padding(0, 5, 6, 0);
        _lblTipo.Name = "_lblTipo";
        _lblTipo.Size = new Size(34, 15);
        _lblTipo.TabIndex = 0;
        _lblTipo.Text = "Envío:";
        //
        // _tipo
        //
        _tipo.EditValue = "Normal";
        _tipo.Location = new Point(40, 2);
        _tipo.Margin = new Padding(0, 2, 0, 0);
        _tipo.Name = "_tipo";
        _tipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _tipo.Properties.Items.AddRange(new object[] { "Normal", "Complementaria" });
        _tipo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        _tipo.Size = new Size(150, 20);
        _tipo.TabIndex = 1;
        //
        // _piezaCarpeta
        //
        _piezaCarpeta.AutoSize = true;
        _piezaCarpeta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaCarpeta.Controls.Add(_lblCarpeta);
        _piezaCarpeta.Controls.Add(_carpeta);
        _piezaCarpeta.Location = new Point(8, 35);
        _piezaCarpeta.Margin = new Padding(0, 0, 10, 4);
        _piezaCarpeta.Name = "_piezaCarpeta";
        _piezaCarpeta.Size = new Size(410, 25);
        _piezaCarpeta.TabIndex = 4;
        _piezaCarpeta.WrapContents = false;
        //
        // _lblCarpeta
        //
        _lblCarpeta.Location = new Point(0, 5);
        _lblCarpeta.Margin = new Padding(0, 5, 6, 0);
        _lblCarpeta.Name = "_lblCarpeta";
        _lblCarpeta.Size = new Size(64, 15);
        _lblCarpeta.TabIndex = 0;
        _lblCarpeta.Text = "Guardar en:";
        //
        // _carpeta
        //
        _carpeta.Location = new Point(70, 2);
        _carpeta.Margin = new Padding(0, 2, 0, 0);
        _carpeta.Name = "_carpeta";
        _carpeta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Ellipsis) });
        _carpeta.Size = new Size(340, 20);
        _carpeta.TabIndex = 1;
        _carpeta.ButtonClick += Carpeta_ButtonClick;
        //
        // _btnCatalogo
        //
        _btnCatalogo.Location = new Point(428, 37);
        _btnCatalogo.Margin = new Padding(0, 2, 8, 4);
        _btnCatalogo.Name = "_btnCatalogo";
        _btnCatalogo.Size = new Size(170, 23);
        _btnCatalogo.TabIndex = 5;
        _btnCatalogo.Text = "Generar catálogo (CT)";
        _btnCatalogo.Click += BtnCatalogo_Click;
        //
        // _btnBalanza
        //
        _btnBalanza.Location = new Point(8, 66);
        _btnBalanza.Margin = new Padding(0, 2, 8, 4);
        _btnBalanza.Name = "_btnBalanza";
        _btnBalanza.Size = new Size(180, 23);
        _btnBalanza.TabIndex = 6;
        _btnBalanza.Text = "Generar balanza (BN/BC)";
        _btnBalanza.Click += BtnBalanza_Click;
        //
        // _piezaFechaMod
        //
        _piezaFechaMod.AutoSize = true;
        _piezaFechaMod.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaFechaMod.Controls.Add(_lblFechaMod);
        _piezaFechaMod.Controls.Add(_fechaModBal);
        _piezaFechaMod.Location = new Point(8, 95);
        _piezaFechaMod.Margin = new Padding(0, 0, 10, 4);
        _piezaFechaMod.Name = "_piezaFechaMod";
        _piezaFechaMod.Size = new Size(210, 25);
        _piezaFechaMod.TabIndex = 7;
        _piezaFechaMod.WrapContents = false;
        //
        // _lblFechaMod
        //
        _lblFechaMod.Location = new Point(0, 5);
        _lblFechaMod.Margin = new Padding(0, 5, 6, 0);
        _lblFechaMod.Name = "_lblFechaMod";
        _lblFechaMod.Size = new Size(88, 15);
        _lblFechaMod.TabIndex = 0;
        _lblFechaMod.Text = "Modificada el:";
        //
        // _fechaModBal
        //
        _fechaModBal.EditValue = null;
        _fechaModBal.Location = new Point(94, 2);
        _fechaModBal.Margin = new Padding(0, 2, 0, 0);
        _fechaModBal.Name = "_fechaModBal";
        _fechaModBal.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _fechaModBal.Size = new Size(108, 20);
        _fechaModBal.TabIndex = 1;
        _fechaModBal.ToolTip = "Solo para la balanza COMPLEMENTARIA: la fecha de la última modificación contable.";
        //
        // _piezaSolicitud
        //
        _piezaSolicitud.AutoSize = true;
        _piezaSolicitud.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaSolicitud.Controls.Add(_lblSolicitud);
        _piezaSolicitud.Controls.Add(_solicitud);
        _piezaSolicitud.Location = new Point(8, 124);
        _piezaSolicitud.Margin = new Padding(0, 0, 10, 4);
        _piezaSolicitud.Name = "_piezaSolicitud";
        _piezaSolicitud.Size = new Size(270, 25);
        _piezaSolicitud.TabIndex = 8;
        _piezaSolicitud.WrapContents = false;
        //
        // _lblSolicitud
        //
        _lblSolicitud.Location = new Point(0, 5);
        _lblSolicitud.Margin = new Padding(0, 5, 6, 0);
        _lblSolicitud.Name = "_lblSolicitud";
        _lblSolicitud.Size = new Size(54, 15);
        _lblSolicitud.TabIndex = 0;
        _lblSolicitud.Text = "Solicitud:";
        //
        // _solicitud
        //
        _solicitud.Location = new Point(60, 2);
        _solicitud.Margin = new Padding(0, 2, 0, 0);
        _solicitud.Name = "_solicitud";
        _solicitud.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _solicitud.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        _solicitud.Size = new Size(210, 20);
        _solicitud.TabIndex = 1;
        //
        // _piezaNumero
        //
        _piezaNumero.AutoSize = true;
        _piezaNumero.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaNumero.Controls.Add(_lblNumero);
        _piezaNumero.Controls.Add(_numero);
        _piezaNumero.Location = new Point(288, 124);
        _piezaNumero.Margin = new Padding(0, 0, 10, 4);
        _piezaNumero.Name = "_piezaNumero";
        _piezaNumero.Size = new Size(270, 25);
        _piezaNumero.TabIndex = 9;
        _piezaNumero.WrapContents = false;
        //
        // _lblNumero
        //
        _lblNumero.Location = new Point(0, 5);
        _lblNumero.Margin = new Padding(0, 5, 6, 0);
        _lblNumero.Name = "_lblNumero";
        _lblNumero.Size = new Size(110, 15);
        _lblNumero.TabIndex = 0;
        _lblNumero.Text = "Núm. orden o trámite:";
        //
        // _numero
        //
        _numero.Location = new Point(116, 2);
        _numero.Margin = new Padding(0, 2, 0, 0);
        _numero.Name = "_numero";
        _numero.Properties.CharacterCasing = CharacterCasing.Upper;
        _numero.Properties.MaxLength = 20;
        _numero.Size = new Size(154, 20);
        _numero.TabIndex = 1;
        _numero.ToolTip = "Fiscalización o compulsa: el número de ORDEN del oficio (ABC1234567/26). Devolución o compensación: el número de TRÁMITE (AB123456789012).";
        //
        // _btnPolizas
        //
        _btnPolizas.Location = new Point(568, 126);
        _btnPolizas.Margin = new Padding(0, 2, 8, 4);
        _btnPolizas.Name = "_btnPolizas";
        _btnPolizas.Size = new Size(170, 23);
        _btnPolizas.TabIndex = 10;
        _btnPolizas.Text = "Generar pólizas (PL)";
        _btnPolizas.Click += BtnPolizas_Click;
        //
        // _btnAuxiliar
        //
        _btnAuxiliar.Location = new Point(8, 155);
        _btnAuxiliar.Margin = new Padding(0, 2, 8, 4);
        _btnAuxiliar.Name = "_btnAuxiliar";
        _btnAuxiliar.Size = new Size(220, 23);
        _btnAuxiliar.TabIndex = 11;
        _btnAuxiliar.Text = "Generar auxiliar de cuentas (XC)";
        _btnAuxiliar.Click += BtnAuxiliar_Click;
        //
        // _btnFolios
        //
        _btnFolios.Location = new Point(236, 155);
        _btnFolios.Margin = new Padding(0, 2, 8, 4);
        _btnFolios.Name = "_btnFolios";
        _btnFolios.Size = new Size(220, 23);
        _btnFolios.TabIndex = 12;
        _btnFolios.Text = "Generar auxiliar de folios (XF)";
        _btnFolios.Click += BtnFolios_Click;
        //
        // _sellar
        //
        _sellar.Margin = new Padding(0, 3, 12, 4);
        _sellar.Name = "_sellar";
        _sellar.Properties.Caption = "Sellar con la e.firma";
        _sellar.Size = new Size(150, 20);
        _sellar.TabIndex = 13;
        //
        // _btnEnvios
        //
        _btnEnvios.Margin = new Padding(0, 2, 8, 4);
        _btnEnvios.Name = "_btnEnvios";
        _btnEnvios.Size = new Size(170, 23);
        _btnEnvios.TabIndex = 14;
        _btnEnvios.Text = "Envíos registrados…";
        _btnEnvios.Click += BtnEnvios_Click;
        _sellar.ToolTip = "Firma la cadena original de cada archivo con la e.firma del contribuyente (.cer, .key y contraseña). La e.firma se pide una vez por ventana y no se guarda.";
        //
        // _salida
        //
        _salida.Dock = DockStyle.Fill;
        _salida.Location = new Point(0, 70);
        _salida.Name = "_salida";
        _salida.Properties.ReadOnly = true;
        _salida.Size = new Size(720, 390);
        _salida.TabIndex = 1;
        _salida.Text = "Genera los XML del Anexo 24, y su .zip, con el nombre que el buzón espera (RFC + año + mes + tipo).\r\n\r\n"
                     + "El catálogo (CT) y la balanza (BN/BC) son MENSUALES. Las pólizas (PL), el auxiliar de cuentas (XC) y el de folios (XF) "
                     + "se entregan solo cuando la autoridad los pide o con una devolución o compensación, y llevan el número de orden o de trámite.\r\n\r\n"
                     + "Aquí NO se envía: el .zip se sube por el Buzón Tributario, y ese envío se firma con la e.firma del contribuyente. "
                     + "«Sellar con la e.firma» agrega además el sello del archivo (opcional en la versión 1.3).";
        //
        // FrmContabilidadSat
        //
        ClientSize = new Size(720, 460);
        Controls.Add(_salida);
        Controls.Add(banda);
        MinimumSize = new Size(560, 380);
        Name = "FrmContabilidadSat";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Contabilidad electrónica (Anexo 24)";
        Load += FrmContabilidadSat_Load;
        ((System.ComponentModel.ISupportInitialize)_razon.Properties).EndInit();
        _pnlRazon.ResumeLayout(false);
        _pnlRazon.PerformLayout();
        banda.ResumeLayout(false);
        banda.PerformLayout();
        _piezaRfc.ResumeLayout(false);
        _piezaRfc.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_rfc.Properties).EndInit();
        _piezaEjercicio.ResumeLayout(false);
        _piezaEjercicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_ejercicio.Properties).EndInit();
        _piezaMes.ResumeLayout(false);
        _piezaMes.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_mes.Properties).EndInit();
        _piezaTipo.ResumeLayout(false);
        _piezaTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_tipo.Properties).EndInit();
        _piezaCarpeta.ResumeLayout(false);
        _piezaCarpeta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_carpeta.Properties).EndInit();
        _piezaFechaMod.ResumeLayout(false);
        _piezaFechaMod.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_fechaModBal.Properties).EndInit();
        _piezaSolicitud.ResumeLayout(false);
        _piezaSolicitud.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_solicitud.Properties).EndInit();
        _piezaNumero.ResumeLayout(false);
        _piezaNumero.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_numero.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_sellar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_salida.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
