/*
 * Builds the «Generales» tab of the system configuration dialog and provides a serial-port test
 * helper. `LeerPruebaSerial` opens a port with the given settings. For a scale, it sends the bytes
 * that `ResolverComandoBascula` derives from the command text. It then polls until a line ends or
 * time runs out, and always returns a readable diagnostic instead of throwing. `CrearTabGenerales`
 * creates the editors and stores them in the form's fields, and wires their change events to
 * `ActualizarEstadoPagare` and `ActualizarAvisoZona`. It then registers every control with the
 * layout and places each one in a group. It reads `_txtCajaEstaComputadora` and `_btnCambiarCaja`
 * without creating them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Core.Configuracion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Diálogo de configuración del sistema.
    /// </summary>
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>
        /// Prueba un puerto serie: lo abre con la configuración indicada, manda el
        /// comando de lectura si es báscula, espera datos y devuelve un diagnóstico
        /// en palabras con lo que llegó en crudo, en hexadecimal y su interpretación.
        /// </summary>
        private static string LeerPruebaSerial(
            string puerto, int baud, Parity par, int datos, StopBits paro, Handshake hs,
            int timeout, bool esBascula, string comando)
        {
            // Every failure is caught below: constructor argument errors, a missing or busy port
            // on Open, and a write timeout all become the returned message, so callers get text
            // and never an exception.
            try
            {
                // The using block closes and disposes the port on every exit path, including the
                // early "no data" return.
                using (var s = new SerialPort(puerto, baud, par, datos, paro))
                {
                    s.Handshake = hs;
                    // The read timeout is floored at 500 ms, so a configured 200 becomes 500 and
                    // 1500 stays 1500.
                    s.ReadTimeout = Math.Max(500, timeout);
                    // A fixed 800 ms bounds the command write; if the device blocks the write, the
                    // exception lands in the outer catch.
                    s.WriteTimeout = 800;
                    s.Open();
                    // Bytes buffered before the test are dropped, so the result reflects only what
                    // arrives after opening and after the command is sent.
                    s.DiscardInBuffer();

                    if (esBascula)
                    {
                        // Muchas básculas solo transmiten cuando se les manda el
                        // comando de lectura.
                        var bytes = ResolverComandoBascula(comando);
                        // A null or empty result means continuous mode, so nothing is written and
                        // the loop just listens.
                        if (bytes != null && bytes.Length > 0)
                            s.Write(bytes, 0, bytes.Length);
                    }

                    // Se lee lo que llegue hasta el tiempo límite (6 s para el lector
                    // de códigos).
                    int esperar = esBascula ? Math.Max(1000, timeout) : 6000;
                    // Collects every chunk read during the wait window.
                    var sb = new System.Text.StringBuilder();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The deadline is the scale timeout floored at 1000 ms (300 gives 1000, 2500
                    // gives 2500), or a fixed 6000 ms for the barcode reader, giving time to scan
                    // during the test.
                    while (sw.ElapsedMilliseconds < esperar)
                    {
                        // A read exception is swallowed, so a transient error just costs one poll
                        // instead of ending the test.
                        try { string parcial = s.ReadExisting(); if (!string.IsNullOrEmpty(parcial)) sb.Append(parcial); } catch { }
                        // Basta con recibir un renglón completo (termina en \r o \n).
                        if (sb.Length > 0 && sb.ToString().IndexOfAny(new[] { '\r', '\n' }) >= 0)
                            break;
                        // Polling every 50 ms means the loop can overshoot the deadline by roughly
                        // one sleep interval.
                        System.Threading.Thread.Sleep(50);
                    }
                    // This holds whatever arrived before the first line terminator or the
                    // deadline, possibly spread over several chunks.
                    string crudo = sb.ToString();

                    // Whitespace-only input, for example a lone "\r\n", counts as no data, and the
                    // hints differ between scale and reader.
                    if (string.IsNullOrWhiteSpace(crudo))
                        return $"El puerto {puerto} se abrió correctamente, pero NO se recibieron datos.\n\n"
                             + (esBascula
                                ? "• Verifique el comando de lectura (W, P o bytes CSV) y el cableado.\n"
                                  + "• Algunas básculas envían en modo continuo (deje el comando vacío)."
                                : "• Escanee un código mientras corre la prueba.\n"
                                  + "• Verifique baud/paridad/bits y el cableado.");

                    // Line terminators are shown escaped so they stay visible in the message:
                    // "12.5\r\n" becomes "12.5\\r\\n".
                    string visible = crudo.Replace("\r", "\\r").Replace("\n", "\\n");
                    var hexSb = new System.Text.StringBuilder();
                    // Characters outside 0–127 encode as '?' (3F) with ASCII encoding, so the hex
                    // dump shows ASCII-level bytes, not necessarily the exact wire bytes.
                    foreach (byte b in System.Text.Encoding.ASCII.GetBytes(crudo))
                    {
                        // A space goes before every byte except the first, giving e.g. "31 32 0D
                        // 0A".
                        if (hexSb.Length > 0) hexSb.Append(' ');
                        hexSb.Append(b.ToString("X2"));
                    }

                    string interpretacion;
                    // The reader branch only trims, so terminators and surrounding spaces drop off
                    // while the code text stays whole.
                    if (esBascula)
                    {
                        // A decimal number is preferred: "ST,GS,+0012.50kg" yields "0012.50". The
                        // sign and leading zeros are not handled; a comma decimal like "1,25" is
                        // reported as "1.25".
                        var m = System.Text.RegularExpressions.Regex.Match(crudo, @"\d+[.,]\d+");
                        // Fallback to the first run of digits, so "W 350 g" yields "350". With no
                        // digits at all the failure text is used.
                        if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(crudo, @"\d+");
                        interpretacion = m.Success
                            ? "Peso interpretado: " + m.Value.Replace(',', '.')
                            : "No se pudo interpretar un valor numérico de peso.";
                    }
                    else
                    {
                        // El código se muestra completo, sin partirlo.
                        interpretacion = "Código leído: " + crudo.Trim();
                    }

                    // The success text has three parts: port, raw and hex views, then the
                    // interpretation.
                    return $"Lectura correcta en {puerto}.\n\n"
                         + $"Crudo (ASCII): {visible}\n"
                         + $"HEX: {hexSb}\n\n"
                         + interpretacion;
                }
            }
            catch (Exception ex)
            {
                // `ex.Message` carries the runtime's reason, such as access denied or an unknown
                // port name.
                return $"No fue posible abrir/leer el puerto {puerto}:\n{ex.Message}\n\n"
                     + "• Verifique que el puerto exista y no esté en uso por otra aplicación.";
            }
        }

        /// <summary>
        /// Traduce el comando de pedido de peso a los bytes que se le mandan a la
        /// báscula. Se acepta la letra (W, P), su código decimal (087, 080) o una
        /// lista de bytes separados por coma; vacío o NINGUNO no manda nada.
        /// </summary>
        private static byte[] ResolverComandoBascula(string comando)
        {
            // Null is treated as empty, and the text is trimmed and upper-cased, so " w " matches
            // "W".
            string c = (comando ?? string.Empty).Trim().ToUpperInvariant();
            switch (c)
            {
                // "087" is the decimal code of 'W' (87), so both spellings send the same single
                // byte.
                case "087":
                case "W":
                    return new byte[] { (byte)'W' };
                // Likewise, "080" is the decimal code of 'P' (80).
                case "080":
                case "P":
                    return new byte[] { (byte)'P' };
                // Returning null means no command is sent; the caller checks for null before
                // writing.
                case "NINGUNO":
                case "NONE":
                case "":
                    return null;
                default:
                    // Lista de bytes separados por coma, p.ej. «87» o «67,111,117,110,116».
                    try
                    {
                        // Empty entries are dropped, so "87,,13" gives two bytes, 87 and 13.
                        string[] partes = c.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        var bytes = new byte[partes.Length];
                        for (int i = 0; i < partes.Length; i++)
                            bytes[i] = byte.Parse(partes[i].Trim());
                        return bytes;
                    }
                    catch { return null; }
            }
        }

        /// <summary>
        /// Creates a new tab page each call, reassigns the form fields it builds, and returns the
        /// page without adding it to any tab control.
        /// </summary>
        private XtraTabPage CrearTabGenerales()
        {
            var page = new XtraTabPage { Text = "Generales" };
            // Supplies both the layout control (`lc`), which every editor must be registered with,
            // and its root group (`root`), which receives the section groups.
            var lc = CrearLayoutTab(page, out var root);

            var grpCiar  = new LayoutControlGroup { Text = "Esta computadora" };
            var grpEmp   = new LayoutControlGroup { Text = "Datos de empresa" };
            var grpPagare = new LayoutControlGroup { Text = "Pagaré (crédito documentado)" };
            var grpZona  = new LayoutControlGroup { Text = "Servidor / Zona horaria" };
            var grpDocs  = new LayoutControlGroup { Text = "Documentos" };
            // The five sections are appended to root in this order; the conexion.ini group is
            // appended last, further down.
            root.Add(grpCiar);
            root.Add(grpEmp);
            root.Add(grpPagare);
            root.Add(grpZona);
            root.Add(grpDocs);

            _txtEmpresa = new DevExpress.XtraEditors.TextEdit();
            _txtDomicilioExpedicion = new DevExpress.XtraEditors.TextEdit();
            _txtDomicilioExpedicion.ToolTip =
                    "Domicilio desde el que se expide, para el PAPEL. Se imprime en el ticket "
                    + "como «Expedido en: ...», en su propio bloque al final del encabezado.\r\n\r\n"
                    + "VACIO = se imprime el codigo postal fiscal de Facturacion electronica, que es "
                    + "como sale hoy. Capturado, MANDA sobre el: dicen lo mismo y este le sirve al cliente.\r\n\r\n"
                    + "No son dos renglones: poner los dos dejaria el ticket con tres direcciones que "
                    + "nadie sabe distinguir. Y si el domicilio del negocio YA lo dice, no se imprime.\r\n\r\n"
                    + "NO toca el CFDI: ahi el SAT quiere el codigo postal y eso no cambia.";
            _txtNombreComercial = new DevExpress.XtraEditors.TextEdit();
            _txtNombreComercial.ToolTip =
                    "Como se le CONOCE al negocio, que casi nunca es como se llama ante el SAT: "
                    + "el ticket dice «Abarrotes La Esquina» y la razon social es «Maria Gonzalez Perez».\r\n\r\n"
                    + "En el encabezado del ticket va en NEGRITA, y la razon social debajo en letra normal. "
                    + "Los dos salen: el cliente reconoce el negocio por el primero y el segundo es quien le "
                    + "va a facturar.\r\n\r\n"
                    + "VACIO = el ticket encabeza con la razon social, que es como imprime hoy. "
                    + "Y si se captura igual a la razon social tampoco se imprime dos veces.\r\n\r\n"
                    + "NO es dato fiscal: no va al CFDI.";
            _txtRfc = new DevExpress.XtraEditors.TextEdit();
            _txtDireccion = new DevExpress.XtraEditors.TextEdit();
            // The business address shares its tooltip text with the constant
            // `TOOLTIP_DOMICILIO_BASE`, declared outside this file.
            _txtDireccion.ToolTip = TOOLTIP_DOMICILIO_BASE;
            _txtTelefono = new DevExpress.XtraEditors.TextEdit();
            _txtCorreo = new DevExpress.XtraEditors.TextEdit();
            // Solo lectura: se ven, pero no se editan ni reciben el foco con Tab.
            _txtRegimenFiscalRo = new DevExpress.XtraEditors.TextEdit { TabStop = false };
            _txtRegimenFiscalRo.Properties.ReadOnly = true;
            _txtLugarExpedicionRo = new DevExpress.XtraEditors.TextEdit { TabStop = false };
            _txtLugarExpedicionRo.Properties.ReadOnly = true;
            // `AllowHtmlString` is false, so the text shows literally; `WordWrap` is set just
            // below so it wraps to the layout width.
            _lblEmpresaFiscal = new LabelControl
            {
                Text = "Estos datos son los que se IMPRIMEN en todos los documentos del sistema: ticket, "
                     + "factura, cotización, compra, corte de caja, pagaré, nómina y etiquetas. "
                     + "Se capturan aquí una sola vez. El RFC y la razón social son el RESPALDO "
                     + "para el ticket: si facturas, los que mandan son los del emisor, en "
                     + "Facturación electrónica — de ahí salen también el régimen fiscal y el "
                     + "lugar de expedición que se ven arriba.",
                AllowHtmlString = false
            };
            _lblEmpresaFiscal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            _txtPagareLugarSuscripcion = new DevExpress.XtraEditors.TextEdit();
            _txtPagareLugarSuscripcion.ToolTip =
                "Ciudad y estado donde el cliente FIRMA el pagaré. Ej.: Guadalajara, Jalisco.";
            _txtPagareLugarPago = new DevExpress.XtraEditors.TextEdit();
            _txtPagareLugarPago.ToolTip =
                "Ciudad donde el cliente debe PAGAR. Fija ante qué juez se cobra si hay que "
                + "demandar. Si se deja vacío se usa la misma ciudad donde se firma.";
            _txtPagareInteres = new DevExpress.XtraEditors.TextEdit();
            _txtPagareInteres.ToolTip =
                "Interés moratorio MENSUAL en por ciento (ej.: 3 o 3.5). DÉJELO VACÍO si no "
                + "se pacta ninguno: entonces el pagaré sale sin esa cláusula, que es "
                + "perfectamente válido.";
            _chkPagareNoNegociable = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Imprimir la cláusula NO NEGOCIABLE"
            };
            // The no-negotiable clause starts checked when the tab is built.
            _chkPagareNoNegociable.Checked = true;
            _chkPagareNoNegociable.ToolTip =
                "Impide que el pagaré se endose a un tercero. Recomendado: sin esta cláusula el "
                + "título puede terminar en manos de alguien más, contra quien el cliente ya no "
                + "podría alegar una devolución o una nota de crédito que tenga contra la tienda.";
            _spnPagareParcialidades = new DevExpress.XtraEditors.SpinEdit();
            // Whole numbers from 1 to 120, starting at 1.
            _spnPagareParcialidades.Properties.MinValue = 1;
            _spnPagareParcialidades.Properties.MaxValue = 120;
            _spnPagareParcialidades.Properties.IsFloatValue = false;
            _spnPagareParcialidades.EditValue = 1;
            _spnPagareParcialidades.ToolTip =
                "En cuántos pagos se documenta el crédito. Cada pago es un pagaré "
                + "INDEPENDIENTE con su propia fecha: la ley vuelve exigible de inmediato el "
                + "título que trae varias fechas.";
            _spnPagareDiasEntre = new DevExpress.XtraEditors.SpinEdit();
            // Whole numbers from 0 to 365; 0 is allowed, and the default 30 matches the tooltip's
            // monthly example.
            _spnPagareDiasEntre.Properties.MinValue = 0;
            _spnPagareDiasEntre.Properties.MaxValue = 365;
            _spnPagareDiasEntre.Properties.IsFloatValue = false;
            _spnPagareDiasEntre.EditValue = 30;
            _spnPagareDiasEntre.ToolTip =
                "Días entre un pago y el siguiente. 30 = mensual.";
            _lblPagareEstado = new LabelControl { AllowHtmlString = false };
            _lblPagareEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // One handler is shared by the five editors below, so editing any of them recomputes
            // the status label through `ActualizarEstadoPagare`.
            System.EventHandler stampPagare = (_, _) => ActualizarEstadoPagare();
            _txtPagareLugarSuscripcion.EditValueChanged += stampPagare;
            _txtPagareLugarPago.EditValueChanged += stampPagare;
            _txtPagareInteres.EditValueChanged += stampPagare;
            _spnPagareParcialidades.EditValueChanged += stampPagare;
            _spnPagareDiasEntre.EditValueChanged += stampPagare;

            _chkAzureServidor = new CheckEdit { Text = "Servidor Azure (la base de datos usa hora UTC)" };
            // The offset combo starts disabled and is enabled only while the Azure box is checked
            // (handler below).
            _cmbAzureOffset = new ComboBoxEdit { Enabled = false };
            // `DisableTextEditor` limits the combo to picking from the list, so no free text can
            // be typed.
            _cmbAzureOffset.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // Solo las diferencias del catálogo (Core.HoraCajaBase.DiferenciasAzure):
            // aquí no se capturan números arbitrarios.
            foreach (int h in IxriZo.Core.Configuracion.HoraCajaBase.DiferenciasAzure)
            {
                // Values are written with the invariant culture, so -6 is always "-6" whatever the
                // machine's regional settings.
                _cmbAzureOffset.Properties.Items.Add(h.ToString(CultureInfo.InvariantCulture));
            }
            // Two `CheckedChanged` handlers are attached to this checkbox, here and a few lines
            // down. Both run: checking it enables the offset and disables the zone combo, and
            // unchecking reverses both.
            _chkAzureServidor.CheckedChanged += (_, _) =>
            {
                _cmbAzureOffset.Enabled = _chkAzureServidor.Checked;
            };
            // Changing the offset also refreshes the zone notice, since both drive the same label.
            _cmbAzureOffset.EditValueChanged += (_, _) => ActualizarAvisoZona();
            _cmbZonaHoraria = new ComboBoxEdit();
            _cmbZonaHoraria.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // Catálogo fijo: ver IxriZo.Core.Configuracion.ZonaHorariaTienda.
            foreach (var z in IxriZo.Core.Configuracion.ZonaHorariaTienda.Catalogo)
            {
                // Each item keeps the IANA id together with the display name.
                _cmbZonaHoraria.Properties.Items.Add(new ZonaItem(z.IanaId, z.Nombre));
            }
            _lblZonaHoraria = new LabelControl { AllowHtmlString = false };
            _lblZonaHoraria.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _cmbZonaHoraria.EditValueChanged += (_, _) => ActualizarAvisoZona();
            _chkAzureServidor.CheckedChanged += (_, _) =>
            {
                // The store time zone only applies without an Azure server, so the combo is
                // disabled while Azure is checked.
                _cmbZonaHoraria.Enabled = !_chkAzureServidor.Checked;
                ActualizarAvisoZona();
            };
            var lblZonaAplica = new LabelControl
            {
                Text = "La hora se guarda para las cajas que indique «Aplicar a», y solo "
                     + "cuando se cambia: un guardado que no la cambia no escribe nada. "
                     + "Guardarla con «Esta tienda» en el momento de cambiarla hace que un "
                     + "equipo nuevo de esta tienda herede la hora en lugar de fechar en UTC.",
                AllowHtmlString = false
            };
            lblZonaAplica.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            _txtRutaDocumentos = new DevExpress.XtraEditors.ButtonEdit();
            // The default buttons are removed so the editor shows only the ellipsis button added
            // next.
            _txtRutaDocumentos.Properties.Buttons.Clear();
            _txtRutaDocumentos.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(
                DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis));
            // Only OK writes the chosen folder; cancelling leaves the current text. The using
            // block disposes the dialog after each use.
            _txtRutaDocumentos.ButtonClick += (_, _) =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        _txtRutaDocumentos.Text = dlg.SelectedPath;
                }
            };
            var lblRutaDocumentosInfo = new LabelControl
            {
                Text = "Si se especifica una carpeta, cada vez que se descargue o exporte algo en el sistema "
                     + "(Excel, PDF, CSV, etc.) se guardará DIRECTO ahí, sin preguntar dónde. "
                     + "Si se deja vacía, el sistema pregunta dónde guardar cada vez, como antes.",
                AllowHtmlString = false
            };
            lblRutaDocumentosInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            var lblCiarInfo = new LabelControl
            {
                Text = "La caja decide la tienda, el almacén, los folios y el corte de esta computadora; "
                     + "la tienda y el almacén salen de la ficha de la caja (Catálogos → Cajas). "
                     + "Cambiarla exige el permiso de configuración del sistema, queda en la bitácora "
                     + "y aplica de inmediato.",
                AllowHtmlString = false
            };
            lblCiarInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _chkCajaAlmacenOtraTienda = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Una caja puede usar el almacén de otra tienda",
                Name = "chkCajaAlmacenOtraTienda"
            };
            var lblCiarOtraTienda = new LabelControl
            {
                Text = "Apagada (de fábrica), una caja cuyo almacén pertenece a otra tienda no se puede usar "
                     + "ni guardar. Encendida, esa caja vende con las existencias de la otra tienda y se avisa "
                     + "a quien administra la configuración.",
                AllowHtmlString = false
            };
            lblCiarOtraTienda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // Registers every control with the layout control before placing it in a group. This
            // list includes `_txtCajaEstaComputadora` and `_btnCambiarCaja`, which this method
            // does not create.
            lc.Controls.AddRange(new Control[]
            {
                _txtCajaEstaComputadora, _btnCambiarCaja, lblCiarInfo,
                _chkCajaAlmacenOtraTienda, lblCiarOtraTienda,
                _txtEmpresa, _txtNombreComercial, _txtRfc, _txtDireccion,
                _txtDomicilioExpedicion, _txtTelefono, _txtCorreo, _txtRegimenFiscalRo,
                _txtLugarExpedicionRo, _lblEmpresaFiscal,
                _txtPagareLugarSuscripcion, _txtPagareLugarPago, _txtPagareInteres,
                _chkPagareNoNegociable, _spnPagareParcialidades, _spnPagareDiasEntre,
                _lblPagareEstado,
                _chkAzureServidor, _cmbAzureOffset, _cmbZonaHoraria, _lblZonaHoraria,
                lblZonaAplica,
                _txtRutaDocumentos,
                lblRutaDocumentosInfo
            });

            // Items with an empty caption get `TextVisible` false, so no blank label column is
            // reserved beside the control.
            var itCiar = grpCiar.AddItem("Caja de esta computadora", _txtCajaEstaComputadora);
            var itBtnCiar = grpCiar.AddItem(string.Empty, _btnCambiarCaja);
            itBtnCiar.TextVisible = false;
            var itLblCiar = grpCiar.AddItem(string.Empty, lblCiarInfo);
            itLblCiar.TextVisible = false;
            var itCiarOt = grpCiar.AddItem(string.Empty, _chkCajaAlmacenOtraTienda);
            itCiarOt.TextVisible = false;
            var itLblCiarOt = grpCiar.AddItem(string.Empty, lblCiarOtraTienda);
            itLblCiarOt.TextVisible = false;

            // Captions are set here and not on the editors themselves.
            grpEmp.AddItem("Razón social", _txtEmpresa);
            grpEmp.AddItem("Nombre comercial", _txtNombreComercial);
            grpEmp.AddItem("RFC", _txtRfc);
            grpEmp.AddItem("Domicilio", _txtDireccion);
            grpEmp.AddItem("Domicilio de expedición (se imprime como «Expedido en»)", _txtDomicilioExpedicion);
            grpEmp.AddItem("Teléfono", _txtTelefono);
            grpEmp.AddItem("Correo", _txtCorreo);
            grpEmp.AddItem("Régimen fiscal (solo lectura)", _txtRegimenFiscalRo);
            grpEmp.AddItem("Lugar de expedición (solo lectura)", _txtLugarExpedicionRo);
            var itFiscal = grpEmp.AddItem(string.Empty, _lblEmpresaFiscal);
            itFiscal.TextVisible = false;

            grpPagare.AddItem("Ciudad donde se firma", _txtPagareLugarSuscripcion);
            grpPagare.AddItem("Ciudad donde se paga", _txtPagareLugarPago);
            grpPagare.AddItem("Interés moratorio mensual (%)", _txtPagareInteres);
            var itNoNeg = grpPagare.AddItem(string.Empty, _chkPagareNoNegociable);
            itNoNeg.TextVisible = false;
            grpPagare.AddItem("Número de pagos", _spnPagareParcialidades);
            grpPagare.AddItem("Días entre pagos", _spnPagareDiasEntre);
            var itPagareEstado = grpPagare.AddItem(string.Empty, _lblPagareEstado);
            itPagareEstado.TextVisible = false;

            var itAzureSrv = grpZona.AddItem(string.Empty, _chkAzureServidor);
            itAzureSrv.TextVisible = false;
            grpZona.AddItem("Diferencia horaria (horas)", _cmbAzureOffset);
            // The caption repeats the rule enforced by the `CheckedChanged` handler: the zone
            // applies only without Azure.
            grpZona.AddItem("Zona horaria de la tienda (sin Servidor Azure)", _cmbZonaHoraria);
            var itLblZona = grpZona.AddItem(string.Empty, _lblZonaHoraria);
            itLblZona.TextVisible = false;
            var itZonaAplica = grpZona.AddItem(string.Empty, lblZonaAplica);
            itZonaAplica.TextVisible = false;

            grpDocs.AddItem("Ruta para documentos", _txtRutaDocumentos);
            var itRutaInfo = grpDocs.AddItem(string.Empty, lblRutaDocumentosInfo);
            itRutaInfo.TextVisible = false;

            // This group is built after the other sections are filled, and its controls are
            // registered in a second `AddRange`.
            var grpConexionIni = new LayoutControlGroup { Text = "Configuración de esta caja en el conexion.ini" };
            root.Add(grpConexionIni);

            // ---- Botón ----
            var btnImportar = new SimpleButton
            {
                Text = "Importar del conexion.ini…",
                MinimumSize = new Size(200, 32)
            };
            // The button only opens the import flow through `AbrirImportarIni`; this method reads
            // nothing from the file itself.
            btnImportar.Click += (_, _) => AbrirImportarIni();

            var lblExplicacion = new LabelControl
            {
                Text = "Las opciones que antes se guardaban en el conexion.ini de esta computadora "
                     + "(notificaciones, recargas, WhatsApp, sincronización, hora y otras) se copian "
                     + "solas a la base la primera vez que la caja arranca con esta versión. "
                     + "Aquí se puede ver qué se copió o qué se copiaría, y aplicarlo si la copia "
                     + "automática no se hizo.",
                AllowHtmlString = false
            };
            lblExplicacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // Registered separately because these two controls are created after the first
            // `AddRange`.
            lc.Controls.AddRange(new Control[] { btnImportar, lblExplicacion });

            var itemImportar = grpConexionIni.AddItem(string.Empty, btnImportar);
            itemImportar.TextVisible = false;

            var itemExp = grpConexionIni.AddItem(string.Empty, lblExplicacion);
            itemExp.TextVisible = false;

            // The returned page is fully wired but not yet attached; the caller adds it to the
            // dialog's tabs.
            return page;
        }
    }
}
