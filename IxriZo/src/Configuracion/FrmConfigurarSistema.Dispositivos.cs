/*
 * Builds the "Dispositivos" tab of the settings form, with one group per point-of-sale device plus
 * a fingerprint group. CrearTabDispositivos calls CrearGrupoDispositivoSerial once per device
 * code; each call builds a Traditional/OPOS switch, an optional serial-port group, an OPOS group
 * and the test buttons, then stores the controls as a SerialDeviceControls in _serialDevices under
 * that code. Some device-specific fields (_cmbBasculaModelo, the _cmbCajon* and _cmbVisor*
 * editors, _txtHuellaKey) are assigned only while their device's group is built, so they stay
 * unset until this tab exists. ProbarDispositivoOpos routes a device code to a one-shot OPOS test
 * that reports its outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using IxriZo.Dispositivos.Opos;
using IxriZo.Dispositivos;
using IxriZo.Security.Huella;
using DevExpress.XtraTab;
using IxriZo.Inventario;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {


        #region HUELLA

        /// <summary>
        /// Returns a new tab page whose groups appear in the order of the calls below: scale,
        /// drawer, scanner, printer, customer display, then fingerprint.
        /// </summary>
        private DevExpress.XtraTab.XtraTabPage CrearTabDispositivos()
        {
            DevExpress.XtraTab.XtraTabPage page = new DevExpress.XtraTab.XtraTabPage { Text = "Dispositivos" };
            LayoutControl layout; LayoutControlGroup root;
            // Gets the page's layout control and its root group through the out parameter; every
            // group and control below is attached to these two.
            layout = CrearLayoutTab(page, out root);

            // Cada dispositivo serial se construye con el mismo patrón (modo + grupo tradicional + OPOS)
            // y se registra en _serialDevices.
            CrearGrupoDispositivoSerial(layout, root,
                titulo: "Bascula", codigo: "BASCULA",
                etiquetaParametro: "Modelo / Comando  (W=byte 087 · P=byte 080 · vacío=continuo)",
                claveParametro: "COMANDO_LECTURA", valorParametroDefault: "W");
            // The drawer's default is a comma-separated byte list that the drawer's parameter box
            // starts with; its content is passed through unchanged.
            CrearGrupoDispositivoSerial(layout, root,
                titulo: "Cajon", codigo: "CAJON",
                etiquetaParametro: "Comando de apertura (bytes CSV)",
                claveParametro: "COMANDO_APERTURA", valorParametroDefault: "27,112,0,25,250");
            CrearGrupoDispositivoSerial(layout, root,
                titulo: "Escaner", codigo: "ESCANER",
                etiquetaParametro: "Sufijo esperado", claveParametro: "SUFIJO", valorParametroDefault: "ENTER");
            CrearGrupoDispositivoSerial(layout, root,
                titulo: "Impresora", codigo: "IMPRESORA",
                etiquetaParametro: "Comando de corte (bytes CSV)",
                claveParametro: "COMANDO_CORTE", valorParametroDefault: "29,86,66,0");
            // The customer display gets empty label, key and default because it never has a
            // traditional group or parameter box.
            CrearGrupoDispositivoSerial(layout, root,
                titulo: "Visor del cliente (torreta)", codigo: "VISOR",
                etiquetaParametro: string.Empty, claveParametro: string.Empty, valorParametroDefault: string.Empty);

            // The fingerprint group is built inline rather than through
            // CrearGrupoDispositivoSerial, so it adds no entry to _serialDevices.
            LayoutControlGroup grpHuella = new LayoutControlGroup { Text = "Huella digital (biometría)" };
            root.Add(grpHuella);
            // Kept as a field so other parts of the form can read and write the key;
            // UseSystemPasswordChar masks what is typed.
            _txtHuellaKey = new TextEdit { Properties = { UseSystemPasswordChar = true },
                ToolTip = "Secreto por despliegue para cifrar las plantillas de huella. Debe ser la MISMA " +
                          "en todas las cajas del negocio. Si se deja vacío se usa una llave embebida " +
                          "compartida (menos segura). No se incluye al exportar la configuración." };
            SimpleButton btnHuella = new SimpleButton { Text = "Configurar lector y enrolar huellas…" };
            // The enrolment dialog is modal over this form and is disposed when it closes, so each
            // click opens a fresh instance.
            btnHuella.Click += (_, _) => { using var f = new Security.Huella.FrmHuellaConfig(); f.ShowDialog(this); };
            layout.Controls.Add(_txtHuellaKey);
            // The text box is added to layout.Controls before it is placed in the group, following
            // the same pattern as the other editors.
            grpHuella.AddItem("Llave de cifrado (HUELLA_KEY)", _txtHuellaKey);
            grpHuella.AddItem(string.Empty, btnHuella).TextVisible = false;

            // The page is returned unattached; the caller decides where the tab goes.
            return page;
        }

        /// <summary>Construye el grupo de un dispositivo serial: Modo (Tradicional/OPOS), la pila
        /// tradicional (habilitar + COM + parámetros seriales + parámetro específico + probar) y el
        /// grupo OPOS (nombre lógico + ProgID + probar). Registra los controles en
        /// <see cref="_serialDevices"/>.</summary>
        private void CrearGrupoDispositivoSerial(LayoutControl layout, LayoutControlGroup root,
            string titulo, string codigo, string etiquetaParametro, string claveParametro,
            string valorParametroDefault)
        {
            // Traced per code: BASCULA gets a read timeout and a parameter box; CAJON gets a write
            // timeout and a parameter box; ESCANER gets the serial group with neither; IMPRESORA
            // and VISOR get no serial group at all.
            bool soloOpos = codigo == "IMPRESORA" || codigo == "VISOR";
            bool tieneParametro = !soloOpos;                              // impresora/visor no usan parámetro
            bool tieneTimeout = codigo == "BASCULA";
            bool tieneTimeoutEscritura = codigo == "CAJON";
            // ESCANER has tieneParametro true but parametroEnLinea false, so its group is created
            // without a parameter text box.
            bool parametroEnLinea = codigo == "BASCULA" || codigo == "CAJON"; // solo estos llevan parámetro específico

            // Each device has its own root group, and both the traditional and the OPOS groups are
            // nested inside it.
            LayoutControlGroup grpRaiz = new LayoutControlGroup { Text = titulo };
            root.Add(grpRaiz);

            // --- Selector de modo: Tradicional (puerto COM) u OPOS.
            //     El visor de cliente solo tiene modo OPOS: el interruptor lo enciende o lo apaga.
            ToggleSwitch toggle = new ToggleSwitch();
            // Only the labels change for VISOR; AplicarModo still reads IsOn, so "Encendido" shows
            // the OPOS group and "Apagado" hides it, because the display has no traditional group.
            toggle.Properties.OffText = codigo == "VISOR" ? "Apagado" : "Tradicional";
            toggle.Properties.OnText = codigo == "VISOR" ? "Encendido" : "OPOS";
            layout.Controls.Add(toggle);
            LayoutControlItem itemToggle = grpRaiz.AddItem("Conexión", toggle);

            // Impresora: el modo se elige en Impresión → Tickets y formatos; aquí se oculta el interruptor
            // y solo se explica.
            if (codigo == "IMPRESORA")
            {
                // The switch still exists and is registered below; it is only hidden, so the
                // printer's OPOS group is shown or hidden by whatever value the switch holds.
                itemToggle.Visibility = LayoutVisibility.Never;
                var lblInfo = new LabelControl { Text = "Cómo imprime la impresora de tickets (driver de Windows, OPOS o solo texto) se elige en " +
                    "Impresión → Tickets y formatos. Aquí se configura el Service Object si ese modo es OPOS.", AutoSizeMode = LabelAutoSizeMode.Vertical };
                layout.Controls.Add(lblInfo);
                grpRaiz.AddItem(string.Empty, lblInfo).TextVisible = false;
            }

            // Báscula: selector de modelo.
            if (codigo == "BASCULA")
            {
                // DisableTextEditor limits the choice to the three listed models. The field is set
                // only for BASCULA, and both the scale test and the model handler registered below
                // rely on it.
                _cmbBasculaModelo = new ComboBoxEdit { Properties = { TextEditStyle = TextEditStyles.DisableTextEditor } };
                _cmbBasculaModelo.Properties.Items.AddRange(new object[] { "Torrey", "Magellan", "Personalizado" });
                layout.Controls.Add(_cmbBasculaModelo);
                grpRaiz.AddItem("Modelo", _cmbBasculaModelo);
            }

            // For devices without a traditional group these locals stay null and are handed to
            // SerialDeviceControls as null, so code reading those controls must allow for null.
            LayoutControlGroup grpTrad = null;
            CheckEdit chkHabilitado = null; ComboBoxEdit cmbPuerto = null, cmbBaud = null, cmbParidad = null, cmbDatos = null, cmbStop = null, cmbHandshake = null;
            SpinEdit spnReadTimeout = null, spnWriteTimeout = null; TextEdit txtParametro = null;
            // True for BASCULA, CAJON and ESCANER only, because tieneParametro is false exactly
            // for IMPRESORA and VISOR.
            if (tieneTimeout || tieneTimeoutEscritura || tieneParametro)
            {
                grpTrad = grpRaiz.AddGroup();
                grpTrad.Text = "Configuración tradicional";
                chkHabilitado = new CheckEdit { Text = "Habilitar " + titulo.ToLowerInvariant() };
                cmbPuerto = new ComboBoxEdit { Properties = { TextEditStyle = TextEditStyles.DisableTextEditor } };
                // The port list is read once while the group is built; ports plugged in later
                // appear only after the tab is rebuilt.
                foreach (var p in ObtenerPuertosCom()) cmbPuerto.Properties.Items.Add(p);
                // The serial option lists are fixed strings; with the text editor disabled, the
                // user can only pick one of them.
                cmbBaud = new ComboBoxEdit { Properties = { Items = { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" }, TextEditStyle = TextEditStyles.DisableTextEditor } };
                cmbParidad = new ComboBoxEdit { Properties = { Items = { "None", "Even", "Odd", "Mark", "Space" }, TextEditStyle = TextEditStyles.DisableTextEditor } };
                cmbDatos = new ComboBoxEdit { Properties = { Items = { "5", "6", "7", "8" }, TextEditStyle = TextEditStyles.DisableTextEditor } };
                cmbStop = new ComboBoxEdit { Properties = { Items = { "One", "OnePointFive", "Two" }, TextEditStyle = TextEditStyles.DisableTextEditor } };
                cmbHandshake = new ComboBoxEdit { Properties = { Items = { "None", "XOnXOff", "RequestToSend", "RequestToSendXOnXOff" }, TextEditStyle = TextEditStyles.DisableTextEditor } };
                // Gathers the editors so they can be added to the layout in one call; the optional
                // timeout and parameter editors are appended as they are created.
                var inputs = new List<Control> { chkHabilitado, cmbPuerto, cmbBaud, cmbParidad, cmbDatos, cmbStop, cmbHandshake };
                grpTrad.AddItem(string.Empty, chkHabilitado).TextVisible = false;
                grpTrad.AddItem("Puerto COM", cmbPuerto);
                grpTrad.AddItem("Baud rate", cmbBaud);
                grpTrad.AddItem("Paridad", cmbParidad);
                grpTrad.AddItem("Bits de datos", cmbDatos);
                grpTrad.AddItem("Bits de paro", cmbStop);
                grpTrad.AddItem("Control de flujo", cmbHandshake);

                if (tieneTimeout)
                {
                    // Timeout de lectura a nivel de puerto (ReadTimeout).
                    spnReadTimeout = new SpinEdit();
                    // The range is 0 to 60000 ms in steps of 100; the scale test falls back to
                    // 2000 ms when the spin value is not a decimal.
                    spnReadTimeout.Properties.MinValue = 0; spnReadTimeout.Properties.MaxValue = 60000; spnReadTimeout.Properties.Increment = 100;
                    inputs.Add(spnReadTimeout);
                    grpTrad.AddItem("Timeout lectura (ms)", spnReadTimeout);
                }
                if (tieneTimeoutEscritura)
                {
                    // Timeout de escritura a nivel de puerto (WriteTimeout); solo lo usa el cajón.
                    spnWriteTimeout = new SpinEdit();
                    spnWriteTimeout.Properties.MinValue = 0; spnWriteTimeout.Properties.MaxValue = 60000; spnWriteTimeout.Properties.Increment = 100;
                    inputs.Add(spnWriteTimeout);
                    grpTrad.AddItem("Timeout escritura (ms)", spnWriteTimeout);
                }
                if (parametroEnLinea)
                {
                    // Parámetro específico según el dispositivo (formato en la etiqueta).
                    txtParametro = new TextEdit();
                    inputs.Add(txtParametro);
                    grpTrad.AddItem(etiquetaParametro, txtParametro);
                }
                // Adds the collected editors to the layout; the layout items that show them were
                // already created by the AddItem calls above.
                layout.Controls.AddRange(inputs.ToArray());

                // --- Específicos del Cajón: método de apertura y tipo de comando. ---
                if (codigo == "CAJON")
                {
                    _cmbCajonMetodo = new ComboBoxEdit { Properties = { TextEditStyle = TextEditStyles.DisableTextEditor } };
                    _cmbCajonMetodo.Properties.Items.AddRange(new object[] { "Impresora de ticket", "Puerto COM" });
                    _cmbCajonTipoComando = new ComboBoxEdit { Properties = { TextEditStyle = TextEditStyles.DisableTextEditor } };
                    _cmbCajonTipoComando.Properties.Items.AddRange(new object[] { "ESC/POS", "Star", "Personalizado" });

                    // Selector de Tipo de comando: al elegir un perfil precarga su comando de apertura.
                    // "Personalizado" deja el campo libre.
                    _cmbCajonTipoComando.SelectedIndexChanged += CrearPrellenadoCajon(txtParametro);

                    // The drawer's two selectors are placed after the common serial editors and
                    // the parameter box, inside the same traditional group.
                    layout.Controls.AddRange(new Control[] { _cmbCajonMetodo, _cmbCajonTipoComando });
                    grpTrad.AddItem("Método de apertura", _cmbCajonMetodo);
                    grpTrad.AddItem("Tipo de comando", _cmbCajonTipoComando);
                }

                // Probar solo Báscula y Escáner.
                if (codigo == "BASCULA" || codigo == "ESCANER")
                {
                    var esBascula = codigo == "BASCULA";
                    var btnProbar = new SimpleButton { Text = "Probar lectura" };
                    // Captura los controles en variables locales para el closure.
                    var cPuerto = cmbPuerto; var cBaud = cmbBaud; var cPar = cmbParidad; var cDatos = cmbDatos; var cStop = cmbStop; var cHs = cmbHandshake; var cTout = spnReadTimeout; var cParam = txtParametro;
                    // The handler is async, but the scale reading and the scanner read below run
                    // without await, so the form stays busy until they finish.
                    btnProbar.Click += async (_, _) =>
                    {
                        // The port text is trimmed and upper-cased, so " com3" becomes "COM3"; an
                        // empty selection shows a warning and stops before anything is opened.
                        string puerto = ((cPuerto.EditValue ?? string.Empty)).ToString().Trim().ToUpperInvariant();
                        if (puerto.Length == 0)
                        {
                            DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione el puerto COM para probar.", "Probar " + titulo.ToLowerInvariant(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // An unparseable value falls back to 9600 baud and 8 data bits; for
                        // example, an empty baud box gives 9600.
                        int baud = int.TryParse(cBaud.EditValue?.ToString(), out int b) ? b : 9600;
                        int dbits = int.TryParse(cDatos.EditValue?.ToString(), out int d) ? d : 8;
                        // An empty spin value, or none (the scanner has no timeout), falls back to 2000 ms.
                        int timeout = spnReadTimeout?.EditValue is decimal td ? (int)td : 2000;

                        // Báscula: se arma un SerialOPOSDevice efímero solo para leer y se corre un
                        // HarnessLectura de 1 lectura sobre él.
                        if (esBascula)
                        {
                            // Only a case-insensitive match with Magellan's display name selects
                            // Magellan; "Torrey", "Personalizado" and an empty selection all test
                            // as Torrey.
                            int modeloSel = string.Equals(_cmbBasculaModelo.EditValue?.ToString(), ModeloBascula.Magellan.NombreDisplay, StringComparison.OrdinalIgnoreCase)
                                ? (int)ModeloBascula.Magellan : (int)ModeloBascula.Torrey;
                            // The temporary device is disposed when the scale branch ends,
                            // including on the early return.
                            using var dev = new SerialOPOSDevice();
                            dev.Configurar(puerto, baud, dbits); // solo CommPort/BaudRate/DataBits
                            // The reading window uses the Bascula class defaults, not values from
                            // this form.
                            dev.AplicarVentana(Bascula.AnchoLecturaDefault, Bascula.EstabilidadDefault);
                            var harness = new HarnessLectura(dev);
                            harness.Configurar(modeloSel, timeout, ReconocimientoGramajePorModelo);
                            // Asks for a single reading and passes a callback that ignores
                            // progress, so only the final Kilos and Mensaje are shown.
                            harness.Probar(1, (_, _) => { });
                            // A result of exactly zero kilos is reported as "no weight" even
                            // though the scale answered.
                            if (harness.Kilos == 0)
                                DevExpress.XtraEditors.XtraMessageBox.Show("La báscula respondió pero no se obtuvo peso (báscula sin peso o no disponible).\n\n" + harness.Mensaje, "Probar " + titulo.ToLowerInvariant(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            else
                                DevExpress.XtraEditors.XtraMessageBox.Show($"Respuesta de la báscula: {harness.Kilos:0.####} kg (modelo {(modeloSel == (int)ModeloBascula.Torrey ? "Torrey" : "Magellan")})\n{harness.Mensaje}", "Probar " + titulo.ToLowerInvariant(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Returns so the scanner code below never runs for the scale.
                            return;
                        }

                        // Escáner: lee crudo del puerto con el sufijo configurado.
                        using var reader = new SerialPort(puerto, baud)
                        {
                            Parity = EsParidadValida(cPar.EditValue) ? LeerParidad(cPar.EditValue) : Parity.None,
                            DataBits = (dbits >= 5 && dbits <= 8) ? dbits : 8,
                            StopBits = int.TryParse(cStop.EditValue?.ToString(), out int sv) && sv == 2 ? StopBits.Two : StopBits.One,
                            Handshake = EsHandshakeValido(cHs.EditValue) ? LeerHandshake(cHs.EditValue) : Handshake.None,
                            ReadTimeout = timeout <= 0 ? 2000 : timeout
                        };
                        // An empty or absent suffix text falls back to a carriage return as the terminator.
                        var sufijo = !string.IsNullOrEmpty(cParam?.Text) ? ParseSufijoEscaner(cParam.Text) : Bytes($"\r");

                        this.Cursor = Cursors.WaitCursor;
                        try
                        {
                            // IsOpen is checked before opening the port created just above.
                            if (!reader.IsOpen) reader.Open();
                            // Discards bytes already waiting in the buffer, so only data that
                            // arrives after the button is pressed counts as the test reading.
                            reader.DiscardInBuffer();
                            // Reads until the suffix bytes arrive or the port's read timeout
                            // expires, then converts the result to a byte list; an empty list
                            // means nothing arrived.
                            var recibido = ValoresDeDispositivo.ListaBytesDeConsola(ValoresDeDispositivo.LeerHastaSufijo(reader, sufijo, reader.ReadTimeout));
                            DevExpress.XtraEditors.XtraMessageBox.Show(
                                recibido.Count == 0 ? "No se recibió nada en el puerto: revise que el dispositivo esté encendido, el cable y el puerto seleccionados." :
                                "Datos recibidos: " + ValoresDeDispositivo.TextoVisibleDeBytes(recibido.ToArray()) + "\nBytes: " + string.Join(",", recibido),
                                "Probar " + titulo.ToLowerInvariant(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            // Any exception from opening or reading the port is shown as a warning
                            // with the port name; the finally block then restores the cursor and
                            // the using statement disposes the port.
                            DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible leer del puerto " + puerto + ":\n" + ex.Message, "Probar " + titulo.ToLowerInvariant(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        finally { this.Cursor = Cursors.Default; }
                    };
                    layout.Controls.Add(btnProbar);
                    grpTrad.AddItem(string.Empty, btnProbar).TextVisible = false;
                }
            }

            // --- Grupo OPOS: se anida dentro del grupo raíz del dispositivo.
            //     Nombre lógico + ProgID (prefil por dispositivo) + Probar.
            var (nombreDef, progDef) = OposDefaults(codigo);
            // The OPOS group is built for every device, including the three that also have a
            // traditional group.
            LayoutControlGroup grpOpos = grpRaiz.AddGroup();
            grpOpos.Text = "OPOS (driver nativo · 64-bit)";
            // NullValuePrompt only shows the default name as a hint; the text box itself stays
            // empty until the user types.
            var txtOposNombre = new TextEdit { Properties = { NullValuePrompt = nombreDef } };
            // The ProgID hint adds "(default)" to the device's ProgID, for example "OPOS.Scale
            // (default)".
            var txtOposProgId = new TextEdit { Properties = { NullValuePrompt = progDef + " (default)" } };
            var btnOposProbar = new SimpleButton { Text = "Probar " + titulo.ToLowerInvariant() + " OPOS" };
            // Passes the text boxes themselves rather than their current text, along with the
            // default logical name.
            btnOposProbar.Click += CrearPruebaOpos(codigo, nombreDef, txtOposNombre, txtOposProgId);
            layout.Controls.AddRange(new Control[] { txtOposNombre, txtOposProgId, btnOposProbar });
            grpOpos.AddItem("Nombre lógico (SetupPOS)", txtOposNombre);
            grpOpos.AddItem("ProgID (opcional)", txtOposProgId);
            grpOpos.AddItem(string.Empty, btnOposProbar).TextVisible = false;

            // --- Específico del visor de cliente (bajo OPOS) ---
            if (codigo == "VISOR")
            {
                _cmbVisorTipo = new ComboBoxEdit { Properties = { TextEditStyle = TextEditStyles.DisableTextEditor } };
                _cmbVisorTipo.Properties.Items.AddRange(new object[] { "Torreta de dos renglones (OPOS)", "Pantalla en un monitor aparte" });
                // Monitor numbers 0 to 8 are accepted; whole numbers only.
                _spnVisorMonitor = new SpinEdit { Properties = { IsFloatValue = false, MinValue = 0, MaxValue = 8 } };
                _spnVisorMonitor.ToolTip = "Numero de monitor (1, 2, 3...). En CERO se usa el primero que no sea el del punto de venta. El monitor del POS nunca se usa: el visor lo taparia.";
                _txtVisorImagen = new TextEdit { Properties = { NullValuePrompt = "(sin imagen: se ensenia el nombre del negocio)" } };
                _txtVisorImagen.ToolTip = "Una o varias imagenes separadas por «|». Con VARIAS se alternan, si ademas se captura la duracion. Con una sola se queda fija, como hasta ahora.";
                var btnVisorImagen = new SimpleButton { Text = "Elegir imagen..." };
                btnVisorImagen.Click += (_, _) =>
                {
                    using var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif", Multiselect = true };
                    // Several chosen files are joined with "|", the separator the tooltip
                    // describes; cancelling leaves the current text unchanged.
                    if (dlg.ShowDialog(this) == DialogResult.OK) _txtVisorImagen.Text = string.Join("|", dlg.FileNames);
                };

                // Mínimo sugerido de segundos por imagen (se menciona en el ToolTip).
                const int PisoVisorSegundosImagen = 3;
                // The spin accepts any whole number from 0 to 3600; the floor of
                // PisoVisorSegundosImagen appears only inside the tooltip text.
                _spnVisorImagenSegundos = new SpinEdit { Properties = { IsFloatValue = false, MinValue = 0, MaxValue = 3600 } };
                _spnVisorImagenSegundos.ToolTip = "Segundos que dura cada imagen cuando hay varias. CERO = no se alternan: se queda la primera, que es como se ve hoy." + Environment.NewLine + Environment.NewLine + "El minimo es " + PisoVisorSegundosImagen + " segundos: mas rapido, el cliente no alcanza a leer la imagen.";
                _txtVisorTitulo = new TextEdit { Properties = { NullValuePrompt = "(nombre del negocio)" } };
                // Columns range from 0 to 40; zero means the width reported by the device is used.
                _spnVisorColumnas = new SpinEdit { Properties = { IsFloatValue = false, MinValue = 0, MaxValue = 40 } };
                _spnVisorColumnas.ToolTip = "Columnas del visor. Dejarlo en CERO es lo recomendado: así manda lo que el propio aparato reporta. Solo se captura cuando la torreta no publica su ancho.";
                _txtVisorReposo1 = new TextEdit { Properties = { NullValuePrompt = "(en blanco)" } };
                _txtVisorReposo2 = new TextEdit { Properties = { NullValuePrompt = "(en blanco)" } };
                layout.Controls.AddRange(new Control[] { _cmbVisorTipo, _spnVisorMonitor, _txtVisorImagen, btnVisorImagen,
                    _spnVisorImagenSegundos, _txtVisorTitulo, _spnVisorColumnas, _txtVisorReposo1, _txtVisorReposo2 });
                grpOpos.AddItem("Tipo de visor", _cmbVisorTipo);
                grpOpos.AddItem("Monitor (0 = el primero libre)", _spnVisorMonitor);
                grpOpos.AddItem("Imagen en reposo", _txtVisorImagen);
                grpOpos.AddItem(string.Empty, btnVisorImagen).TextVisible = false;
                grpOpos.AddItem("Segundos por imagen (0 = no se alternan)", _spnVisorImagenSegundos);
                grpOpos.AddItem("Nombre del negocio en el visor", _txtVisorTitulo);
                grpOpos.AddItem("Columnas de la torreta (0 = preguntar al aparato)", _spnVisorColumnas);
                grpOpos.AddItem("Torreta: mensaje en reposo, renglón 1", _txtVisorReposo1);
                grpOpos.AddItem("Torreta: mensaje en reposo, renglón 2", _txtVisorReposo2);
            }

            // Muestra el grupo tradicional o el OPOS según el interruptor.
            void AplicarModo()
            {
                // The OPOS group is visible exactly when the switch is on; the traditional group,
                // when it exists, shows in the opposite case.
                bool opos = toggle.IsOn;
                if (grpTrad != null) grpTrad.Visibility = opos ? LayoutVisibility.Never : LayoutVisibility.Always;
                grpOpos.Visibility = opos ? LayoutVisibility.Always : LayoutVisibility.Never;
            }

            // The layout is updated again each time the user flips the switch.
            toggle.Toggled += (_, _) => AplicarModo();
            // Syncs the visible group with the switch's current value; a value set later in code
            // reaches the layout through the Toggled handler.
            AplicarModo(); // estado inicial
            // Registered only for BASCULA, the only code for which _cmbBasculaModelo is created.
            if (codigo == "BASCULA") _cmbBasculaModelo.SelectedIndexChanged += (_, _) => AplicarModeloBascula();
            // Bundles the device code, its parameter key and default, and every editor (null where
            // absent) with the OPOS controls, so other parts of the form can reach them by code.
            var serial = new SerialDeviceControls(codigo, claveParametro, valorParametroDefault,
                chkHabilitado, cmbPuerto, cmbBaud, cmbParidad, cmbDatos, cmbStop, cmbHandshake,
                spnReadTimeout, spnWriteTimeout, txtParametro)
            { ToggleOpos = toggle, OposNombre = txtOposNombre, OposProgId = txtOposProgId };
            // Stored with an indexer assignment keyed by the device code, one entry per
            // CrearGrupoDispositivoSerial call.
            _serialDevices[codigo] = serial;
        }

        /// <summary>Defaults OPOS por dispositivo: nombre lógico y ProgID del Service Object.</summary>
        private static (string nombre, string progId) OposDefaults(string codigo) => codigo switch
        {
            "ESCANER" => ("Scanner", "OPOS.Scanner"),
            "BASCULA" => ("Scale", "OPOS.Scale"),
            "CAJON" => ("CashDrawer", "OPOS.CashDrawer"),
            "IMPRESORA" => ("POSPrinter", "OPOS.POSPrinter"),
            "VISOR" => ("LineDisplay", "OPOS.LineDisplay"),
            _ => (string.Empty, "OPOS.*"),
        };

        /// <summary>Corre la prueba OPOS del dispositivo indicado con los valores actuales del formulario.</summary>
        private async Task ProbarDispositivoOpos(string codigo, string nombre, string progId)
        {
            // Only the scanner test is awaited; the others run synchronously, and an unknown code
            // does nothing.
            switch (codigo)
            {
                case "ESCANER":
                    await ProbarEscanerOpos(nombre, progId);
                    break;
                case "BASCULA":
                    ProbarBasculaOpos(nombre, progId);
                    break;
                case "CAJON":
                    ProbarCajonOpos(nombre, progId);
                    break;
                case "IMPRESORA":
                    ProbarImpresoraOpos(nombre, progId);
                    break;
                case "VISOR":
                    ProbarVisorOpos(nombre, progId);
                    break;
            }
        }

        /// <summary>Escáner OPOS: abre el device y espera ~6s el código que se escanee después del aviso.</summary>
        private async Task ProbarEscanerOpos(string nombre, string progId)
        {
            // The notice is shown first, so the 6-second wait starts only after the user closes
            // it.
            DevExpress.XtraEditors.XtraMessageBox.Show("Al cerrar este aviso tiene ~6 segundos para escanear un código de prueba.", "Probar escáner OPOS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Stays null unless the device raises CodigoLeido during the wait.
            string leido = null;
            OposScannerDevice dev = null;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                dev = new OposScannerDevice(progId);
                // Only the first code is kept; later scans during the wait are ignored.
                dev.CodigoLeido += c => { if (leido == null) leido = c; };
                dev.Iniciar(nombre);
                // Waiting with await keeps the form responsive while codes arrive through the
                // event.
                await Task.Delay(6000);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No fue posible abrir el escáner OPOS:\n" + ex.Message, "Probar escáner OPOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally { try { dev?.Dispose(); } catch { } this.Cursor = Cursors.Default; }
            // Runs only when the open succeeded, after the finally block has disposed the device;
            // an empty or whitespace-only code counts as nothing received.
            DevExpress.XtraEditors.XtraMessageBox.Show(string.IsNullOrWhiteSpace(leido) ? "No se recibió ningún código." : "Código leído: " + leido, "Probar escáner OPOS", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Báscula OPOS: lee UN peso (espera hasta 3 s).</summary>
        private void ProbarBasculaOpos(string nombre, string progId)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                // Waits up to 3000 ms for one weight; a null result is reported as no weight.
                // Exceptions are not caught here: the finally block restores the cursor, and the
                // exception then propagates to the caller.
                var peso = OposScaleDevice.LeerPesoUnaVez(nombre, progId, 3000);
                DevExpress.XtraEditors.XtraMessageBox.Show(peso is null
                    ? "No se obtuvo peso (báscula sin peso, no disponible o sin drivers OPOS de 64 bits)."
                    : $"Peso leído: {peso.Value:0.###} kg", "Probar báscula OPOS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { this.Cursor = Cursors.Default; }
        }

        /// <summary>Cajón OPOS: envía el pulso de apertura.</summary>
        private void ProbarCajonOpos(string nombre, string progId)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                // A false result is shown as a warning, and true as information that the open
                // command was sent.
                bool ok = OposCashDrawerDevice.AbrirUnaVez(nombre, progId);
                DevExpress.XtraEditors.XtraMessageBox.Show(ok ? "Comando de apertura enviado." : "No fue posible abrir el cajón (no disponible o sin drivers OPOS de 64 bits).", "Probar cajón OPOS", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally { this.Cursor = Cursors.Default; }
        }

        /// <summary>Visor OPOS: abre el aparato, envía un mensaje de prueba e informa cuántas columnas reporta
        /// (-1 = no las reporta, 0 = no se pudo abrir).</summary>
        private void ProbarVisorOpos(string nombre, string progId)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                // Sends a title line and a sample total line. The return value chooses the
                // message: -1 means the device took the text but reports no width, 0 means it
                // could not be opened, and any other number is the reported column count.
                int columnas = OposLineDisplayDevice.ProbarUnaVez(nombre, progId, "IXRIZO", "TOTAL         123.45");
                // For example, a result of 20 produces "Reporta 20 columnas", telling the user the
                // manual width can stay at zero.
                string mensaje = columnas == -1
                    ? "El visor abrió y recibió el mensaje, pero NO reporta su ancho: capture las columnas a mano en este mismo grupo."
                    : columnas == 0
                        ? "No fue posible abrir el visor (no disponible o sin drivers OPOS de 64 bits)."
                        : $"El visor abrió y recibió el mensaje. Reporta {columnas} columnas, así que puede " +
                          "dejar el ancho en cero.";
                DevExpress.XtraEditors.XtraMessageBox.Show(mensaje, "Probar visor del cliente OPOS", MessageBoxButtons.OK, columnas == 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            finally { this.Cursor = Cursors.Default; }
        }

        /// <summary>Impresora OPOS: imprime una prueba.</summary>
        private void ProbarImpresoraOpos(string nombre, string progId)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                // Prints one test page; false is reported as a warning and true as information.
                bool ok = OposPosPrinterDevice.ImprimirPrueba(nombre, progId);
                DevExpress.XtraEditors.XtraMessageBox.Show(ok ? "Impresión de prueba enviada." : "No fue posible imprimir (no disponible o sin drivers OPOS de 64 bits).", "Probar impresora OPOS", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally { this.Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Used to fill each traditional group's port list when the group is built.
        /// </summary>
        private static string[] ObtenerPuertosCom()
        {
            try
            {
                var puertos = System.IO.Ports.SerialPort.GetPortNames();
                // The sort is ordinal and ignores case, so "COM10" comes before "COM2" because '1'
                // sorts before '2'.
                Array.Sort(puertos, StringComparer.OrdinalIgnoreCase);
                // If reading the port names throws, an empty array is returned instead and the
                // port list simply stays empty.
                return puertos;
            }
            catch { return Array.Empty<string>(); }
        }
        #endregion
    }
}
