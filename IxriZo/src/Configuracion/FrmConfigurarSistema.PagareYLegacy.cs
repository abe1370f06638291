/*
 * Handles the company address, the pagaré settings and the report and general settings kept on an
 * embedded legacy form. It also shows this computer's cash register and lets the user change it.
 * Values leave the screen through Capturar, one key and one text at a time. The legacy form's
 * controls are reached by reflection on ConfiguracionFrm field names, so CargarLegacyScope and
 * GuardarLegacyScope must use the same names. Unsaved changes are found by comparing a fingerprint
 * taken after loading (TomarHuellas) with a fresh one. CambiarCajaDeEstaComputadora uses that
 * check to offer saving before it closes the form and restarts the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Crm;
using IxriZo.Core.Impresion;
using IxriZo.Edicion;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// La pantalla «Configurar sistema».
    /// </summary>
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>
        /// Hands the trimmed address to Capturar unless it is still exactly the preloaded fallback
        /// text. The callback given to TrasGuardar clears both fallback fields, so a later save of
        /// that same text is no longer skipped.
        /// </summary>
        private void GuardarDomicilioEmpresa() {
            string direccion = _txtDireccion.Text.Trim();
            // Trimming happens first and the comparison is ordinal, so only surrounding spaces are
            // ignored. Any other edit, even a change of case, makes the text the user's own and
            // lets it be saved.
            if (_direccionVieneDeRespaldo && string.Equals(direccion, _direccionPrecargadaDeRespaldo, StringComparison.Ordinal)) {
                // Lo que se precargó es respaldo, no lo que estaba guardado: grabarlo ahora crearía
                // la fila con el valor inventado.
                return;
            }
            Capturar("GEN_DIRECCION", direccion);
            TrasGuardar("el domicilio de la empresa en la pantalla", () => {
                _direccionVieneDeRespaldo = false;
                _direccionPrecargadaDeRespaldo = string.Empty;
            });
        }

        /// <summary>
        /// Mete en la pantalla lo que está guardado para el pagaré. Si la lectura falla, deja los
        /// textos como estaban y el resumen dirá si se puede emitir.
        /// </summary>
        private void CargarPagare() {
            try {
                // An exception from loading or from filling any control is logged, and the
                // controls keep their current text. Some may already be filled, since the
                // assignments run one after another.
                var c = IxriZo.Pagares.PagareConfig.Cargar();
                _txtPagareLugarSuscripcion.Text = c.LugarSuscripcion;
                // A place of payment equal to the place of subscription is shown empty.
                // GuardarPagare fills an empty place of payment back from the place of
                // subscription, so the pair round-trips. Example: both are "Puebla", the box shows
                // empty, and "Puebla" is saved again.
                _txtPagareLugarPago.Text        = string.Equals(c.LugarPago, c.LugarSuscripcion, StringComparison.Ordinal)
                                                  ? string.Empty : c.LugarPago;
                // The "0.####" format drops trailing zeros and keeps up to four decimals in the
                // current culture. For example 3.50 shows as "3.5", or "3,5" in a comma-decimal
                // culture. A null rate leaves the box empty.
                _txtPagareInteres.Text          = c.InteresMoratorioPct.HasValue
                                                  ? c.InteresMoratorioPct.Value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
                                                  : string.Empty;
                _chkPagareNoNegociable.Checked    = c.NoNegociable;
                _spnPagareParcialidades.EditValue = c.Parcialidades;
                _spnPagareDiasEntre.EditValue     = c.DiasEntreParcialidades;
            } catch (Exception ex) {
                AppLogger.Error("[FrmConfigurarSistema] no se pudo cargar la configuración del pagaré", ex);
            }
            // Runs even after a failed load, so the status label reflects whatever the controls
            // now hold.
            ActualizarEstadoPagare();
        }

        private void GuardarPagare() {
            // A null spin value falls back to 1 installment and 30 days between them, the same
            // defaults ActualizarEstadoPagare uses. An unreadable interest text becomes null here,
            // exactly like an empty box. Nothing is validated before saving; the status label is
            // what reports gaps.
            var c = new IxriZo.Pagares.PagareConfig {
                LugarSuscripcion          = _txtPagareLugarSuscripcion.Text.Trim(),
                LugarPago                 = _txtPagareLugarPago.Text.Trim(),
                NoNegociable              = _chkPagareNoNegociable.Checked,
                Parcialidades             = Convert.ToInt32(_spnPagareParcialidades.EditValue ?? 1),
                DiasEntreParcialidades    = Convert.ToInt32(_spnPagareDiasEntre.EditValue ?? 30),
                InteresMoratorioPct       = LeerInteresPagare(),
            };
            // An empty place of payment means the same place as the place of subscription.
            if (c.LugarPago.Length == 0) c.LugarPago = c.LugarSuscripcion;
            foreach (var par in c.ParesParaGuardar()) {
                Capturar(par.Key, par.Value);
            }
        }

        /// <summary>
        /// El interés moratorio puede venir con el % pegado («3%») o como el usuario haya escrito
        /// el número: se acepta el formato de la cultura y el de invariante, y se le quita el signo.
        /// </summary>
        private decimal? LeerInteresPagare() {
            // Trims, strips every trailing percent sign, then trims again. So " 3.5 % " becomes
            // "3.5" and "3%%" becomes "3".
            string txt = (_txtPagareInteres.Text ?? "").Trim().TrimEnd('%').Trim();
            if (txt.Length == 0) return null;
            // NumberStyles.Float allows a sign, a decimal point and an exponent, but not thousands
            // separators. The current culture is tried first. In a comma-decimal culture "3,5"
            // parses here, while "3.5" falls through to the invariant attempt. In a point-decimal
            // culture "3,5" fails both attempts.
            if (decimal.TryParse(txt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out decimal d)) return d;
            if (decimal.TryParse(txt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
            // Null stands for both an empty box and unreadable text. Callers that must tell them
            // apart re-check the raw text, as ActualizarEstadoPagare does.
            return null;
        }

        /// <summary>
        /// Dice, en cristiano, si todavía le falta algo a la configuración para poder emitir un
        /// pagaré — y cuando ya está lista, que sólo falta encender la casilla en la forma de pago.
        /// El texto sale de PagareConfig.ValidarConfiguracion().
        /// </summary>
        private void ActualizarEstadoPagare() {
            // Returns quietly while the status label has not been created.
            if (_lblPagareEstado == null) return;
            try {
                // Builds the same config GuardarPagare would save, with the same defaults and the
                // same empty-place rule, so the verdict matches what would be stored.
                var c = new IxriZo.Pagares.PagareConfig {
                    LugarSuscripcion    = _txtPagareLugarSuscripcion.Text.Trim(),
                    LugarPago           = _txtPagareLugarPago.Text.Trim(),
                    NoNegociable        = _chkPagareNoNegociable.Checked,
                    Parcialidades       = Convert.ToInt32(_spnPagareParcialidades.EditValue ?? 1),
                    DiasEntreParcialidades = Convert.ToInt32(_spnPagareDiasEntre.EditValue ?? 30),
                    InteresMoratorioPct = LeerInteresPagare(),
                };
                if (c.LugarPago.Length == 0) c.LugarPago = c.LugarSuscripcion;

                // El interés se cuenta como un problema si no se entiende — pero SÓLO si la caja
                // trae algo escrito. Vacía no es un error: es no pactarlo.
                bool interesIlegible = LeerInteresPagare().HasValue == false
                                    && (_txtPagareInteres.Text ?? "").Trim().Length > 0;
                // A null from LeerInteresPagare cannot tell an empty box from text such as "abc",
                // so the raw text length decides the extra problem above. The validation messages
                // are copied into a new list so that this message can be appended.
                var problemas = new List<string>(c.ValidarConfiguracion());
                if (interesIlegible) problemas.Add("El interés moratorio no se entiende. Escríbalo como número (3 o 3.5) o déjelo vacío si no se pacta ninguno.");

                // With no problems, the label names the remaining step outside this screen and
                // uses the good colour. Otherwise each problem goes on its own bullet line: two
                // problems A and B give the heading, then "\n• A\n• B".
                if (problemas.Count == 0) {
                    _lblPagareEstado.Text = "Listo: ya se puede emitir un pagaré. Encienda la casilla "
                        + "«Imprime pagaré» en la forma de pago que use para crédito "
                        + "(Catálogos → Formas de pago) y el pagaré se imprimirá al cobrar.";
                    _lblPagareEstado.Appearance.ForeColor = ColorSemantico.Bueno;
                } else {
                    _lblPagareEstado.Text = "Todavía NO se puede emitir un pagaré:\n• "
                        + string.Join("\n• ", problemas);
                    _lblPagareEstado.Appearance.ForeColor = ColorSemantico.Alerta;
                }
            } catch (Exception ex) {
                // A failure while building the verdict only logs at debug level and blanks the
                // label. One example is an EditValue that Convert.ToInt32 cannot convert. Blanking
                // keeps an old verdict from staying on screen.
                AppLogger.Debug("[FrmConfigurarSistema.ActualizarEstadoPagare] " + ex.Message);
                _lblPagareEstado.Text = string.Empty;
            }
        }
        /// <summary>
        /// Lee un dato fiscal del emisor: primero de cfdi_config (CfdiConfigStore) y, si ahí no
        /// está, de ConfigService. Las llaves se prueban en orden.
        /// </summary>
        private string LeerDatoFiscalEmisor(params string[] llaves) {
            // For each key, cfdi_config is checked before ConfigService, and only then is the next
            // key tried. So keys ("A","B") check A in cfdi_config, A in ConfigService, B in
            // cfdi_config, then B in ConfigService. Blank or whitespace values count as absent,
            // and the value found is trimmed.
            try {
                foreach (string llave in llaves) {
                    string valor = CfdiConfigStore.Get(llave);
                    if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
                    string valorLegacy = _configService.Get(llave);
                    if (!string.IsNullOrWhiteSpace(valorLegacy)) return valorLegacy.Trim();
                }
            } catch (Exception ex) {
                // Any exception ends the search and yields an empty string, even if a later key
                // might have held a value.
                AppLogger.Error("[FrmConfigurarSistema] dato fiscal del emisor: " + ex.Message, ex);
            }
            // Returns an empty string, never null, when nothing is found. TextoOSinCapturar shows
            // such blank values as not yet captured.
            return string.Empty;
        }

        /// <summary>
        /// Blank or whitespace gives a note pointing to the electronic invoicing settings. Any
        /// other value is returned as it is, untrimmed.
        /// </summary>
        private static string TextoOSinCapturar(string valor) {
            return string.IsNullOrWhiteSpace(valor)
                ? "(sin capturar — se define en Facturación electrónica)"
                : valor;
        }

        /// <summary>Llama al «CargarModulos» del form legacy, que llena sus grids de módulos.</summary>
        private void CargarModulosLegacy() {
            // Without the embedded legacy form there are no module grids to fill.
            if (_legacyConfiguracionFrm == null) {
                return;
            }
            // Reflection looks up the non-public instance method CargarModulos by name. If no such
            // method exists, GetMethod returns null and the ?. turns this into a no-op. Exceptions
            // raised inside the method reach the caller wrapped in TargetInvocationException.
            typeof(ConfiguracionFrm)
                .GetMethod("CargarModulos", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(_legacyConfiguracionFrm, null);
        }

        /// <summary>Carga en los controles del form legacy los valores de Generales y Reportes.</summary>
        private void CargarLegacyScope() {
            if (_legacyConfiguracionFrm == null) {
                return;
            }
            // The whole load runs in one try. An exception at any step stops every later step and
            // is only logged at debug level, so the controls after it keep their previous values.
            try {
                var t = typeof(ConfiguracionFrm);
                // Company name, address and phone come from EmpresaIdentidad rather than from
                // keys. The logo path is filled here too. GuardarLegacyScope writes none of these
                // four fields back.
                EmpresaIdentidad identidad = new EmpresaIdentidad();
                Bind("txtRptEmpresa", identidad.RazonSocial);
                Bind("txtRptDireccion", identidad.Direccion);
                Bind("txtRptTelefono", identidad.Telefono);
                // The logo path takes the Text of this form's ticket logo box first. The
                // TICKET_LOGO_PATH system setting is read only when that box or its Text is null.
                Bind("txtRptLogoPath", _txtTicketLogo?.Text ?? _systemConfigService.Get("TICKET_LOGO_PATH") ?? string.Empty);

                BindClave("txtRptSubtitulo", "RPT_SUBTITULO");
                BindMemo("memoRptPie", "RPT_PIE_PAGINA");
                // These checks show as on when the key is blank. Otherwise only a stored "1" turns
                // them on, and any other text turns them off.
                BindCheck("chkRptIncluirCajaTienda", "RPT_INCLUIR_CAJA_TIENDA", true);
                BindCheck("chkRptIncluirUsuario", "RPT_INCLUIR_USUARIO", true);
                BindCheck("chkRptIncluirFecha", "RPT_INCLUIR_FECHA_EXPORTACION", true);
                BindCheck("chkRptFormatoNaturaleza", "RPT_FORMATO_NATURALEZA", true);
                // Only the exact stored text "Horizontal" gives horizontal; a missing or different
                // value shows Vertical. GuardarLegacyScope applies the same rule when writing.
                BindCombo("cmbRptOrientacion", _configService.Get("RPT_ORIENTACION") == "Horizontal" ? "Horizontal" : "Vertical");
                // Header colours default to RGB 46,95,163 and to white when the key is blank or is
                // text that ColorTranslator cannot read.
                BindColor("panelColorFondo", "RPT_COLOR_CABECERA_FONDO", Color.FromArgb(46, 95, 163));
                BindColor("panelColorTexto", "RPT_COLOR_CABECERA_TEXTO", Color.White);

                // Fuente: el primer item es la sentinela «la de cada documento».
                var cmbFuente = t.GetField("cmbRptFuente", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as ComboBoxEdit;
                // The list is rebuilt on every load: first the sentinel, then the installed
                // families. A stored font not installed on this computer is appended, so it is
                // still shown and kept when saving. A blank stored value selects the sentinel,
                // which GuardarLegacyScope turns back into an empty value.
                if (cmbFuente != null) {
                    cmbFuente.Properties.Items.Clear();
                    cmbFuente.Properties.Items.Add(TextoFuentePorDocumento);
                    foreach (string familia in IxriZo.Reportes.EstiloImpreso.FamiliasInstaladas()) {
                        cmbFuente.Properties.Items.Add(familia);
                    }
                    string fuente = (_configService.Get("RPT_FUENTE") ?? string.Empty).Trim();
                    if (fuente.Length > 0 && !cmbFuente.Properties.Items.Contains(fuente)) {
                        cmbFuente.Properties.Items.Add(fuente);
                    }
                    cmbFuente.Text = fuente.Length == 0 ? TextoFuentePorDocumento : fuente;
                }

                // Watermark type and intensity pass through MarcaAguaImpresa's read-then-write
                // pair, so the combo shows the stored value in that helper's normalised text. The
                // save path runs the same pair on the combo text.
                BindCombo("cmbRptMarcaAguaTipo", MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerTipo(_configService.Get("RPT_MARCA_AGUA_TIPO"))));
                BindClave("txtRptMarcaAguaTexto", "RPT_MARCA_AGUA_TEXTO");
                BindCombo("cmbRptMarcaAguaIntensidad", MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerIntensidad(_configService.Get("RPT_MARCA_AGUA_INTENSIDAD"))));

                // Each printed document has its own signature key. The text is shown as stored and
                // saved back trimmed.
                BindClave("txtRptFirmasPoliza", "CONT_POLIZA_FIRMAS");
                BindClave("txtRptFirmasAcuse", "INV_ACUSE_FIRMAS");
                BindClave("txtRptFirmasProduccion", "PROD_DOC_FIRMAS");

                // Días sin actividad para alertar del seguimiento comercial
                var spn = t.GetField("spnCrmDiasSinActividad", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as SpinEdit;
                // The spin shows the day count as SeguimientoCrm.LeerDiasAlerta reads it from the
                // stored text. GuardarLegacyScope compares the spin against that same reading
                // before writing.
                if (spn != null) {
                    spn.Value = SeguimientoCrm.LeerDiasAlerta(_configService.Get(ClaveCrmDiasSinActividad));
                }

                // ----- helpers locales -----

                void Bind(string campo, string valor)
                {
                    // The local helpers capture t and look fields up by name, public or not. A
                    // field that is missing, or whose value is not the expected control type, is
                    // skipped without error, so that control is simply not filled.
                    var f = t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f?.GetValue(_legacyConfiguracionFrm) is Control ctl)
                    {
                        ctl.Text = valor ?? string.Empty;
                    }
                }

                void BindClave(string campo, string clave)
                {
                    Bind(campo, _configService.Get(clave) ?? string.Empty);
                }

                void BindMemo(string campo, string clave)
                {
                    var f = t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f?.GetValue(_legacyConfiguracionFrm) is MemoEdit memo)
                    {
                        memo.Text = _configService.Get(clave) ?? string.Empty;
                    }
                }

                void BindCheck(string campo, string clave, bool porOmision)
                {
                    var f = t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f?.GetValue(_legacyConfiguracionFrm) is CheckEdit chk)
                    {
                        string valor = _configService.Get(clave);
                        // Example: blank gives porOmision (true in every call here); " 1 " trims
                        // to "1" and checks the box; "0" or "true" leaves it unchecked.
                        chk.Checked = string.IsNullOrWhiteSpace(valor) ? porOmision : valor.Trim() == "1";
                    }
                }

                void BindCombo(string campo, string valor)
                {
                    var f = t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f?.GetValue(_legacyConfiguracionFrm) is ComboBoxEdit cmb)
                    {
                        cmb.Text = valor ?? string.Empty;
                    }
                }

                void BindColor(string campo, string clave, Color porOmision)
                {
                    var f = t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    // Colours are stored as HTML colour text such as "#2E5FA3". A value FromHtml
                    // rejects falls back to the default instead of ending the whole load.
                    if (!(f?.GetValue(_legacyConfiguracionFrm) is Panel panel))
                    {
                        return;
                    }
                    Color color = porOmision;
                    string hex = (_configService.Get(clave) ?? string.Empty).Trim();
                    if (hex.Length > 0) {
                        try { color = ColorTranslator.FromHtml(hex); }
                        catch (Exception) { color = porOmision; }
                    }
                    panel.BackColor = color;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmConfigurarSistema] " + ex.Message);
            }
        }

        /// <summary>
        /// Inverso de CargarLegacyScope: vuelca los controles de Generales y Reportes del form
        /// legacy hacia sus parámetros vía Capturar.
        /// </summary>
        private void GuardarLegacyScope() {
            if (_legacyConfiguracionFrm == null) {
                return;
            }
            // As in loading, one try covers everything. An exception at any step skips the
            // remaining Capturar calls and the AlGuardar call, and is only logged at debug level.
            try {
                var t = typeof(ConfiguracionFrm);
                // The getters return empty text, false or white when a field is missing or of
                // another type. So such a field is still written, as blank, off or white, rather
                // than skipped.
                string GetText(string campo) => (t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as TextEdit)?.Text?.Trim() ?? string.Empty;
                string GetMemo(string campo) => (t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as MemoEdit)?.Text?.Trim() ?? string.Empty;
                bool GetCheck(string campo) => (t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as CheckEdit)?.Checked ?? false;
                string GetCombo(string campo) => (t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as ComboBoxEdit)?.Text?.Trim() ?? string.Empty;
                Color GetColor(string campo) => (t.GetField(campo, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as Panel)?.BackColor ?? Color.White;

                Capturar("RPT_SUBTITULO", GetText("txtRptSubtitulo"));
                Capturar("RPT_PIE_PAGINA", GetMemo("memoRptPie"));
                // Checks are stored as "1" or "0", matching BindCheck, which treats only "1" as
                // on.
                Capturar("RPT_INCLUIR_CAJA_TIENDA", GetCheck("chkRptIncluirCajaTienda") ? "1" : "0");
                Capturar("RPT_INCLUIR_USUARIO", GetCheck("chkRptIncluirUsuario") ? "1" : "0");
                Capturar("RPT_INCLUIR_FECHA_EXPORTACION", GetCheck("chkRptIncluirFecha") ? "1" : "0");
                Capturar("RPT_ORIENTACION", GetCombo("cmbRptOrientacion") == "Horizontal" ? "Horizontal" : "Vertical");
                Color fondo = GetColor("panelColorFondo");
                Color texto = GetColor("panelColorTexto");
                // Only R, G and B are kept, as two-digit upper-case hex, and alpha is dropped. RGB
                // 46,95,163 becomes "#2E5FA3", which FromHtml reads back on the next load.
                Capturar("RPT_COLOR_CABECERA_FONDO", string.Format("#{0:X2}{1:X2}{2:X2}", fondo.R, fondo.G, fondo.B));
                Capturar("RPT_COLOR_CABECERA_TEXTO", string.Format("#{0:X2}{1:X2}{2:X2}", texto.R, texto.G, texto.B));

                Capturar("RPT_FORMATO_NATURALEZA", GetCheck("chkRptFormatoNaturaleza") ? "1" : "0");

                // Fuente (con sentinela del primer item)
                string fuente = GetCombo("cmbRptFuente");
                // The sentinel item is stored as an empty value, which CargarLegacyScope shows as
                // the sentinel again. The comparison is ordinal, so only the exact sentinel text
                // counts.
                Capturar("RPT_FUENTE", string.Equals(fuente, TextoFuentePorDocumento, StringComparison.Ordinal) ? string.Empty : fuente);

                // Marca de agua: tipo, texto e intensidad.
                Capturar("RPT_MARCA_AGUA_TIPO", MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerTipo(GetCombo("cmbRptMarcaAguaTipo"))));
                Capturar("RPT_MARCA_AGUA_TEXTO", MarcaAguaImpresa.LimpiarTexto(GetText("txtRptMarcaAguaTexto")));
                Capturar("RPT_MARCA_AGUA_INTENSIDAD", MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerIntensidad(GetCombo("cmbRptMarcaAguaIntensidad"))));

                // Firmas de documentos impresos, uno por documento.
                Capturar("CONT_POLIZA_FIRMAS", GetText("txtRptFirmasPoliza"));
                Capturar("INV_ACUSE_FIRMAS", GetText("txtRptFirmasAcuse"));
                Capturar("PROD_DOC_FIRMAS", GetText("txtRptFirmasProduccion"));
                // Días sin actividad para alertar del seguimiento comercial
                var spn = t.GetField("spnCrmDiasSinActividad", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(_legacyConfiguracionFrm) as SpinEdit;
                if (spn != null) {
                    // The value is cast to int, which truncates any fraction, and clamped to
                    // 0–365: 400 gives 365 and 7.9 gives 7. It is captured only when it differs
                    // from how the stored text currently reads. So opening and saving without
                    // touching the spin never writes this key.
                    int dias = Math.Clamp((int)spn.Value, 0, 365);
                    if (dias != SeguimientoCrm.LeerDiasAlerta(_configService.Get(ClaveCrmDiasSinActividad))) {
                        Capturar(ClaveCrmDiasSinActividad, dias.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // Hands FormatoReporteConfig.Refrescar to AlGuardar. This is reached only if no
                // earlier step threw.
                AlGuardar(IxriZo.Reportes.FormatoReporteConfig.Refrescar);
            } catch (Exception ex) {
                AppLogger.Debug("[FrmConfigurarSistema] " + ex.Message);
            }
        }

        private static bool EsClaveNoExportable(string clave) {
            // La lista vive en un solo lugar (ClavesNoExportables).
            return IxriZo.Core.Configuracion.ClavesNoExportables.Es(clave);
        }

        /// <summary>Escapa saltos de línea y backslash antes de grabar al ini.</summary>
        private static string EscaparValorConfig(string v) {
            // Backslashes are doubled first, so the backslash-n written next cannot be confused
            // with a literal backslash before an n. CRLF and lone CR are normalised to LF before
            // escaping. Example: a, CRLF, b, backslash, c becomes the literal text a\nb\\c.
            // Carriage returns are not restored on reading.
            return (v ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "\\n");
        }

        /// <summary>Des-escapa secuencias \n y \\ al leer.</summary>
        private static string DesescaparValorConfig(string v) {
            // Reads left to right and consumes each recognised pair in one step, so the literal
            // text \\n becomes a backslash followed by n, not a line break. A backslash before any
            // other character, or at the very end, is kept as it is. A null argument throws at
            // v.Length.
            var sb = new System.Text.StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++) {
                if (v[i] == '\\' && i + 1 < v.Length) {
                    char nx = v[i + 1];
                    if (nx == 'n') { sb.Append('\n'); i++; continue; }
                    if (nx == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(v[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the read-only box and the Change button; clicking the button runs
        /// CambiarCajaDeEstaComputadora. A control added to a container is disposed with it, which
        /// is why the handler below disposes only controls still without a parent.
        /// </summary>
        private void CrearControlesCajaDeEstaComputadora() {
            _txtCajaEstaComputadora = new TextEdit { TabStop = false, Name = "txtCajaEstaComputadora" };
            _txtCajaEstaComputadora.Properties.ReadOnly = true;
            _btnCambiarCaja = new SimpleButton {
                Text        = "Cambiar…",
                Name        = "btnCambiarCaja",
                MinimumSize = new Size(160, 32)
            };
            _btnCambiarCaja.Click += BtnCambiarCaja_Click;
            // Si NADIE los reclama se desechan al cerrar la ventana.
            Disposed += (_, _) => {
                if (_txtCajaEstaComputadora.Parent == null) {
                    _txtCajaEstaComputadora.Dispose();
                }
                if (_btnCambiarCaja.Parent == null) {
                    _btnCambiarCaja.Dispose();
                }
            };
        }

        private void BtnCambiarCaja_Click(object sender, EventArgs e) {
            CambiarCajaDeEstaComputadora();
        }

        /// <summary>
        /// Pinta en el campo de sólo lectura qué caja ve ESTE proceso. El nombre se busca en el
        /// catálogo; si la lectura falla se enseña el número.
        /// </summary>
        private void CargarCajaDeEstaComputadora() {
            // ContextoCaja.Actual supplies the id and the state. The catalogue is queried only
            // when there is an id and the state is not SinBase, on a connection opened and closed
            // here. A failed lookup leaves caja null, so the description falls back to the number.
            ResultadoContextoCaja contexto = ContextoCaja.Actual();
            CajaDelCatalogo caja = null;
            if (contexto.IdCaja.HasValue && contexto.Estado != EstadoCaja.SinBase) {
                try {
                    using (var cn = SqlConnectionFactory.OpenNew()) {
                        caja = CatalogoCajas.Buscar(cn, null, contexto.IdCaja.Value, out _);
                    }
                } catch (Exception ex) {
                    AppLogger.Warn("[FrmConfigurarSistema] no se leyó el nombre de la caja", ex);
                }
            }
            MostrarCajaDeEstaComputadora(contexto, caja);
        }

        /// <summary>
        /// Does nothing while the box has not been created.
        /// </summary>
        internal void MostrarCajaDeEstaComputadora(ResultadoContextoCaja r, CajaDelCatalogo c) {
            if (_txtCajaEstaComputadora != null) {
                _txtCajaEstaComputadora.Text = DescribirCajaDeEstaComputadora(r, c);
            }
        }

        /// <summary>
        /// Empty while the box has not been created.
        /// </summary>
        internal string TextoCajaDeEstaComputadora => _txtCajaEstaComputadora?.Text ?? string.Empty;

        /// <summary>
        /// Any state other than Usable gives the no-register text plus its reason. A catalogue
        /// entry with the same id gives its ToString(). Anything else gives the id alone, so an
        /// entry for another id is ignored: r.IdCaja 3 with c.IdCaja 5 gives "Caja 3 (no se pudo
        /// leer…)".
        /// </summary>
        internal static string DescribirCajaDeEstaComputadora(ResultadoContextoCaja r, CajaDelCatalogo c) {
            if (r.Estado != EstadoCaja.Usable) {
                return "Sin caja usable. " + r.Motivo;
            }
            if (c != null && c.IdCaja == r.IdCaja) {
                return c.ToString();
            }
            return $"Caja {r.IdCaja} (no se pudo leer su nombre del catálogo)";
        }

        internal int GuardadosIntentados => _guardadosIntentados;

        /// <summary>
        /// Set just before the form closes because the register changed.
        /// </summary>
        internal bool CerradaPorCambioDeCaja => _cerradaPorCambioDeCaja;

        /// <summary>
        /// Registers the root and copies its current fingerprint into _huellaCargada, overwriting
        /// earlier entries for the same controls. The written flag returned by Leer is ignored
        /// here.
        /// </summary>
        private void TomarHuella(Control raiz) {
            _raicesHuella.Add(raiz);
            foreach (KeyValuePair<object, string> par in NuevaHuella(raiz).Leer(out bool _)) {
                _huellaCargada[par.Key] = par.Value;
            }
        }

        /// <summary>
        /// Se llama DESPUÉS de cargar todo. Sin tomar la huella de nuevo, lo que se cargaba al abrir
        /// contaba después como un cambio hecho por quien la abrió. Se re-toman las raíces ya
        /// registradas, las pestañas perezosas ya construidas y las páginas del legacy.
        /// </summary>
        internal void TomarHuellas() {
            // A snapshot is iterated because TomarHuella adds to _raicesHuella during the loop.
            // Lazy tabs count only once they have been built; those not built yet are not
            // fingerprinted here.
            foreach (Control raiz in _raicesHuella.ToArray()) {
                TomarHuella(raiz);
            }
            foreach (PestanaPerezosa p in _perezosas.Values.Where(x => x.Construida)) {
                TomarHuella(p.Pagina);
            }
            foreach (XtraTabPage pagina in _paginasLegacy) {
                TomarHuella(pagina);
            }
        }

        private IxriZo.Edicion.HuellaPantalla NuevaHuella(Control raiz) {
            // Each fingerprint leaves out the register box, the controls in _fueraDeLaHuella and,
            // when there is a legacy form, its self-saving controls. Loading and comparing both
            // build fingerprints here, so the same exclusions apply to both.
            var huella = new HuellaPantalla(raiz, _ => false);
            huella.Excluir(_txtCajaEstaComputadora);
            huella.Excluir(_fueraDeLaHuella.ToArray());

            // Las que se guardan solas NO cuentan como cambio.
            if (_legacyConfiguracionFrm != null) {
                huella.Excluir(_legacyConfiguracionFrm.ControlesQueSeGuardanSolos.ToArray());
            }
            return huella;
        }

        /// <summary>
        /// Dice si hay cambios sin guardar: en los controles propios (comparando contra la huella
        /// tomada al cargar) y en las pestañas incrustadas que saben responderlo.
        /// </summary>
        internal bool HayCambiosSinGuardar(out bool enPropias, out List<IConfigIncrustable> incrustadas) {
            // A written flag from Leer on any root already counts as a change in this form's own
            // controls. After that, a control missing from the loaded fingerprint, or whose text
            // differs (ordinal), also counts, and the first such difference stops the comparison.
            enPropias = false;
            incrustadas = new List<IConfigIncrustable>();
            // Controls are keyed by reference, so two controls never share an entry even if they
            // compare equal.
            var actual = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            foreach (Control raiz in _raicesHuella) {
                bool escrito;
                foreach (KeyValuePair<object, string> par in NuevaHuella(raiz).Leer(out escrito)) {
                    actual[par.Key] = par.Value;
                }
                if (escrito) {
                    enPropias = true;
                }
            }
            foreach (KeyValuePair<object, string> par in actual) {
                if (!_huellaCargada.TryGetValue(par.Key, out string cargado) || !string.Equals(cargado, par.Value, StringComparison.Ordinal)) {
                    enPropias = true;
                    break;
                }
            }
            foreach (PestanaIncrustada pestana in _incrustadaDePagina.Values) {
                // An embedded window is asked only when it implements IConfigIncrustable and is
                // not disposed. If asking throws, the window is treated as changed so the user is
                // still prompted.
                if (pestana.Ventana is IConfigIncrustable incrustable && !pestana.Ventana.IsDisposed) {
                    bool hayCambios;
                    try {
                        hayCambios = incrustable.HayCambios;
                    } catch (Exception ex) {
                        AppLogger.Warn("[FrmConfigurarSistema] " + pestana.Titulo + ": no se pudo revisar si hay cambios", ex);
                        hayCambios = true;
                    }
                    if (hayCambios) {
                        incrustadas.Add(incrustable);
                    }
                }
            }
            // True when either source changed. enPropias and incrustadas tell the caller what
            // still needs saving.
            return enPropias || incrustadas.Count > 0;
        }

        /// <summary>
        /// Cambia la caja de esta computadora. Si hay cambios sin guardar se pregunta antes; si la
        /// caja cambia de verdad, la ventana se cierra y se reinicia el programa.
        /// </summary>
        internal void CambiarCajaDeEstaComputadora() {
            // Cancel, or closing the question with no answer, stops the change. No drops the
            // changes and goes on to the picker. Yes saves this form's own controls first, then
            // each embedded window in order, and stops at the first embedded window whose
            // GuardarCambios returns false.
            if (HayCambiosSinGuardar(out bool enPropias, out List<IConfigIncrustable> incrustadas)) {
                DialogResult respuesta = PreguntarCambiosSinGuardar(this,
                    "Esta ventana tiene cambios sin guardar. Al cambiar la caja de esta computadora la ventana se cierra, porque la configuración que enseña es la de la caja actual.\n\n¿Desea guardarlos antes de cambiar la caja?\n\nSí: se guardan y después se elige la caja.\nNo: se descartan y se elige la caja.\nCancelar: no se cambia la caja.");
                if (respuesta == DialogResult.Cancel || respuesta == DialogResult.None) {
                    return;
                }
                if (respuesta == DialogResult.Yes) {
                    if (enPropias) {
                        GuardarConfiguracion();
                        // The re-check after saving looks only at this form's own controls. If
                        // changes remain, the register is not changed.
                        if (HayCambiosSinGuardar(out bool siguenPropias, out _) && siguenPropias) {
                            return;
                        }
                    }
                    foreach (IConfigIncrustable incrustada in incrustadas) {
                        if (!incrustada.GuardarCambios()) {
                            return;
                        }
                    }
                }
            }

            // The register id is read from the ini before and after the picker. ElegirCajaSesion
            // returning false means nothing was chosen, and the method stops.
            int? cajaAntes = ContextoCaja.IdCajaDelIni;
            if (!ElegirCajaSesion(this)) {
                return;
            }
            int? cajaDespues = ContextoCaja.IdCajaDelIni;
            // The same id, including both null, only refreshes the box and keeps the form open;
            // nothing restarts.
            if (cajaAntes == cajaDespues) {
                CargarCajaDeEstaComputadora();
                return;
            }

            // The pending restart records both ids in its reason, for example "de 2 a 5", with
            // "(sin caja)" for a missing id. The new register's name is looked up before the form
            // closes.
            ContextoCaja.MarcarReinicioPendiente(cajaDespues,
                $"la caja de esta computadora cambió de {cajaAntes?.ToString() ?? "(sin caja)"} a {cajaDespues?.ToString() ?? "(sin caja)"} desde Configuración → Generales");
            _cerradaPorCambioDeCaja = true;
            string nombreCajaNueva = TextoDeLaCajaNueva(cajaDespues);
            // DialogResult Abort and _cerradaPorCambioDeCaja let the caller tell this close apart
            // from others. The notice is shown over the owner or the MDI parent, because this form
            // has already closed, and Reiniciar runs last.
            DialogResult = DialogResult.Abort;
            Close();
            AvisarReinicio(Owner ?? MdiParent, TextoReinicioPorCambioDeCaja(nombreCajaNueva));
            Reiniciar();
        }

        internal static string TextoReinicioPorCambioDeCaja(string nombreCajaNueva) {
            return "La caja de esta computadora ahora es: " + nombreCajaNueva
                + ".\n\nIxriZo se reiniciará para trabajar con ella. La sesión abierta conserva la tienda y la caja con que se inició, y seguir operando así mezclaría la tienda de una caja con los folios, el almacén y el corte de la otra. Si alguna ventana tiene trabajo sin terminar, IxriZo lo preguntará antes de cerrar; mientras no se reinicie, no se podrá registrar ninguna operación.";
        }

        /// <summary>
        /// A null id gives "(sin caja)". A null name or any exception from the catalogue gives
        /// "Caja &lt;id&gt;", so the restart notice always has a name.
        /// </summary>
        private static string TextoDeLaCajaNueva(int? idCaja) {
            if (!idCaja.HasValue) {
                return "(sin caja)";
            }
            int id = idCaja.Value;
            try {
                return CatalogoCajas.NombreDe(id) ?? $"Caja {id}";
            } catch {
                return $"Caja {id}";
            }
        }

        private void AbrirImportarIni() {
            // The strict permission check runs first; when it fails the dialog is never created.
            // The dialog is modal to this form and is disposed when it closes.
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_SISTEMA", "Copiar el conexion.ini de esta caja a la base de datos")) {
                return;
            }
            using (var frm = new FrmImportarIni()) {
                frm.ShowDialog(this);
            }
        }
    }
}
