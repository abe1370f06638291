using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Edicion;
using IxriZo.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>Configuración de Factura Electrónica (CFDI).</summary>
    /// <remarks>El ámbito de edición se elige arriba (Global / Solo esta caja).</remarks>
    public sealed class FrmFacturaElectronicaConfig : DevExpress.XtraEditors.XtraForm, IConfigIncrustable
    {
        /// <summary>
        /// These values must match the values and positions of the two radio items created in
        /// InitializeComponent. They are used both as EditValue and as the Items index.
        /// </summary>
        private const int SCOPE_GLOBAL = 0;
        private const int SCOPE_CAJA = 1;

        private bool _cargando;

        /// <summary>
        /// Once set, this stays true for the life of the form. GuardarConfiguracion refuses to run,
        /// including the save triggered from the scope prompt and GuardarCambios from the host.
        /// </summary>
        private bool _cargaFallida;
        /// <summary>Huella de lo guardado, tomada al cargar y tras cada guardado. Excluye el selector de ámbito y el
        /// diagnóstico de sellos.</summary>
        private HuellaPantalla _huella;
        private int? _ambitoAlSalir;

        public FrmFacturaElectronicaConfig()
        {
            InitializeComponent();
        }

        private void FrmFacturaElectronicaConfig_Load(object sender, EventArgs e)
        {
            try
            {
                PrepararAmbito();

                // The order matters. Tables are ensured first, the regime list is filled before
                // the settings so the lookup's stored key can find its row, and ComprobarLectura
                // throws before any control is filled. A failed read therefore lands in the catch
                // and blocks saving.
                ConfiguracionSchemaHelper.AsegurarTablas();
                CargarRegimenesFiscales();

                CfdiConfigStore.ComprobarLectura();

                CargarConfiguracion();
            }
            catch (Exception ex)
            {
                // Disabling the button alone would not stop GuardarCambios or the scope prompt, so
                // the flag is what GuardarConfiguracion checks.
                _cargaFallida = true;
                btnGuardar.Enabled = false;
                ErroresUi.Mostrar(this, "FrmFacturaElectronicaConfig.Load",
                    "No se pudo leer la configuración de la factura electrónica. Para no guardar encima datos "
                    + "incompletos, «Guardar» queda deshabilitado: cierre la ventana y vuelva a abrirla.", ex);
            }
        }

        /// <summary>Deja las opciones del selector de ámbito acordes a la caja actual. Cae en GLOBAL cuando no hay
        /// caja abierta, para que no se pueda guardar por caja un cambio sin caja.</summary>
        private void PrepararAmbito()
        {
            int? caja = CfdiConfigStore.CajaActual;

            // The flag is raised while the selector is set from code, so neither the prompt nor
            // the reload handler fires. The visibility update then runs after the flag is cleared.
            _cargando = true;
            try
            {
                rgScope.Properties.Items[SCOPE_CAJA].Description = caja.HasValue
                    ? "Solo esta caja (#" + caja.Value + ")"
                    : "Solo esta caja (sin caja activa)";
                rgScope.Properties.Items[SCOPE_CAJA].Enabled = caja.HasValue;
                rgScope.EditValue = caja.HasValue ? SCOPE_CAJA : SCOPE_GLOBAL;
            }
            finally { _cargando = false; }

            ActualizarHabilitadoCajaVisible();
        }

        private void rgScope_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The _cargando flag stops the reload when PrepararAmbito sets EditValue itself. The
            // handle check skips events raised before the form exists, because Load does its own
            // loading.
            if (_cargando || !IsHandleCreated) return;

            ActualizarHabilitadoCajaVisible();

            // Deja a la vista lo guardado en el ámbito elegido (y no lo escrito antes en otro), así no se "guarda ahí"
            // sin haberlo mirado: cualquier cambio se hace sobre lo realmente vigente en ese ámbito.
            CargarConfiguracion();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Un botón apagado se ve apagado, no apagado y funcionando.
            if (!btnGuardar.Enabled) return;
            GuardarConfiguracion();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnValidarSellos_Click(object sender, EventArgs e)
        {
            ValidarSellos();
        }

        /// <summary>Ayudas para elegir archivo o carpeta en los cajones de ruta, sin teclear rutas completas.</summary>
        private void ElegirArchivo_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            // This handler is shared by the .cer and .key boxes. A cancelled dialog leaves the
            // text as it was.
            if (!(sender is DevExpress.XtraEditors.ButtonEdit box))
                return;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                    box.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// This handler is shared by the three output-folder boxes.
        /// </summary>
        private void ElegirCarpeta_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            if (!(sender is DevExpress.XtraEditors.ButtonEdit box))
                return;

            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                    box.Text = dlg.SelectedPath;
            }
        }

        /// <summary>La casilla de si esta caja factura solo se muestra en el ámbito de una caja.</summary>
        private void ActualizarHabilitadoCajaVisible()
        {
            // The checkbox is visible only when the till scope is selected and a till is open,
            // because ScopeCajaSeleccionada returns null otherwise.
            chkFacturaHabilitadaCaja.Visible = ScopeCajaSeleccionada() != null;
        }

        /// <summary>Caja donde se lee y se guarda, según la opción elegida (o la que se deja al cambiar de ámbito).
        /// Devuelve null para Global.</summary>
        private int? ScopeCajaSeleccionada()
        {
            // While a save-on-leave is running, _ambitoAlSalir overrides the selector, so reads
            // and writes target the scope being left rather than whatever the radio group reports
            // at that moment.
            int opcion = _ambitoAlSalir ?? (rgScope.EditValue is int v ? v : SCOPE_GLOBAL);

            // Even with the till option selected, this returns null when there is no open till, so
            // nothing is saved for a till that does not exist.
            return opcion == SCOPE_CAJA ? CfdiConfigStore.CajaActual : null;
        }

        /// <summary>Si hay cambios sin guardar, pregunta antes de cambiar de ámbito: el cambio de ámbito recarga los
        /// controles con los valores de la nueva opción y descartaría lo escrito si no se guarda antes.</summary>
        private void PreguntarAntesDeCambiarAmbito(object sender, DevExpress.XtraEditors.Controls.ChangingEventArgs e)
        {
            // Values set in code during a load must not ask about unsaved changes. Before the
            // first fingerprint exists, HayCambios is false.
            if (_cargando || !HayCambios) return;

            // The prompt names the scope being left. Any old value other than SCOPE_CAJA is
            // treated as Global.
            string ambiente = rgScope.Properties.Items[e.OldValue is int previo && previo == SCOPE_CAJA ? SCOPE_CAJA : SCOPE_GLOBAL].Description;

            DialogResult r = DevExpress.XtraEditors.XtraMessageBox.Show(this,
                "Hay cambios sin guardar en «" + ambiente + "».\n\n"
                + "¿Guardarlos ahí antes de cambiar de ámbito?\n\n"
                + "Sí: se guardan y se cambia.   No: se descartan y se cambia.   Cancelar: se queda como está.",
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

            if (r == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // Returning without cancelling lets the change go through. SelectedIndexChanged then
            // reloads the controls, and that is what drops the edits.
            if (r != DialogResult.Yes) return; // No: se descartan los cambios.

            // Se guarda en el ámbito que se deja y, solo si salió bien, se deja pasar el cambio.
            _ambitoAlSalir = e.OldValue as int?;
            try
            {
                // A failed or declined save cancels the change, so the edits stay on screen in the
                // scope they were written for.
                if (!GuardarConfiguracion())
                    e.Cancel = true;
            }
            finally { _ambitoAlSalir = null; }
        }

        /// <summary>Revisa los CSD a petición del usuario, consultando también la revocación, y deja el diagnóstico
        /// a la vista.</summary>
        private void ValidarSellos()
        {
            Cursor anterior = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                InformeCsd informe = ValidacionCsd.Validar(
                    txtCertificadoCER.Text.Trim(), txtCertificadoKEY.Text.Trim(), txtCertificadoPassword.Text,
                    txtRFC.Text.Trim(), HorarioSistema.Ahora(),
                    consultarSat: true);

                MostrarDiagnostico(informe);

                // Si el .cer traía el número y la caja estaba vacía, se llena.
                if (!string.IsNullOrWhiteSpace(informe.NumeroCertificado)
                    && string.IsNullOrWhiteSpace(txtNumeroCertificado.Text))
                    txtNumeroCertificado.Text = informe.NumeroCertificado;

                string titulo = informe.Nivel == NivelCsd.Ok ? "Los sellos están correctos"
                    : informe.Nivel == NivelCsd.Advertencia ? "Los sellos sirven, pero hay avisos"
                    : "Los sellos NO sirven para timbrar";

                MessageBoxIcon icono = informe.Nivel == NivelCsd.Ok ? MessageBoxIcon.Information
                    : informe.Nivel == NivelCsd.Advertencia ? MessageBoxIcon.Warning
                    : MessageBoxIcon.Error;

                // The cursor is restored before the message box is shown, so the box does not
                // appear with the wait cursor. The finally block restores it again on every path.
                Cursor = anterior;
                DevExpress.XtraEditors.XtraMessageBox.Show(this, informe.Texto(), titulo,
                    MessageBoxButtons.OK, icono);
            }
            catch (Exception ex)
            {
                Cursor = anterior;
                ErroresUi.Mostrar(this, "FrmFacturaElectronicaConfig.ValidarSellos",
                    "No se pudieron revisar los sellos.", ex);
            }
            finally { Cursor = anterior; }
        }

        /// <summary>El panel de diagnóstico se queda a la vista, así se puede revisar con calma o copiar el texto, y no
        /// solo aparece en un cuadro que se cierra.</summary>
        private void MostrarDiagnostico(InformeCsd informe)
        {
            List<string> filas = new List<string>();

            filas.Add(informe.Texto());

            // Both dates are printed, but only VigenteHasta is checked for a value.
            if (informe.VigenteHasta.HasValue)
                filas.Add($"Vigencia: {informe.VigenteDesde:dd/MMM/yyyy} a {informe.VigenteHasta:dd/MMM/yyyy}");

            if (!string.IsNullOrWhiteSpace(informe.RfcDelCertificado))
                filas.Add("RFC del certificado: " + informe.RfcDelCertificado);

            if (!string.IsNullOrWhiteSpace(informe.RazonSocialDelCertificado))
                filas.Add("A nombre de: " + informe.RazonSocialDelCertificado);

            if (!string.IsNullOrWhiteSpace(informe.NumeroCertificado))
                filas.Add("No. de certificado: " + informe.NumeroCertificado);

            filas.Add(string.Empty);
            filas.Add("Esto revisa los ARCHIVOS y la contraseña, y consulta la revocación al SAT. La confirmación "
                + "definitiva de que el SAT acepta el sello es un timbrado real.");

            // The memo stays read-only and is excluded from the fingerprint, so writing the
            // diagnostic here never marks the screen as changed.
            memoDiagnosticoSellos.Text = string.Join(Environment.NewLine, filas);
        }

        #region ====== CARGA DE REGIMENES FISCALES ======

        private void CargarRegimenesFiscales()
        {
            try
            {
                DataTable dtRegimenes = new DataTable();
                using (var cn = SqlConnectionFactory.OpenNew("CargarRegimenesFiscales"))
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    @"
IF OBJECT_ID('dbo.sat_regimenes_fiscales','U') IS NOT NULL
    SELECT CAST(clave AS NVARCHAR(10)) AS clave, CAST(descripcion AS NVARCHAR(250)) AS descripcion
    FROM sat_regimenes_fiscales
    ORDER BY clave
ELSE
    SELECT CAST(Clave AS NVARCHAR(10)) AS clave, CAST(Descripcion AS NVARCHAR(250)) AS descripcion
    FROM CatalogosSAT
    WHERE TipoCatalogo = 'RegimenFiscal' AND Activo = 1
    ORDER BY Clave", cn))
                using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd))
                {
                    da.Fill(dtRegimenes);
                    // If the query returns an unexpected shape or no rows, the built-in list is
                    // used, so the lookup is never left empty.
                    if (!dtRegimenes.Columns.Contains("clave") || !dtRegimenes.Columns.Contains("descripcion") || dtRegimenes.Rows.Count == 0)
                        dtRegimenes = CrearRegimenesDefault();
                    lkpRegimenFiscal.Properties.DataSource = dtRegimenes;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, not shown. The screen still opens with the
                // built-in list, and this does not count as a failed load.
                ErroresUi.Registrar("FrmFacturaElectronicaConfig.Regimenes", ex);
                lkpRegimenFiscal.Properties.DataSource = CrearRegimenesDefault();
            }
        }

        private static DataTable CrearRegimenesDefault()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("clave", typeof(string));
            dt.Columns.Add("descripcion", typeof(string));
            dt.Rows.Add("601", "General de Ley Personas Morales");
            dt.Rows.Add("603", "Personas Morales con Fines no Lucrativos");
            dt.Rows.Add("605", "Sueldos y Salarios e Ingresos Asimilados a Salarios");
            dt.Rows.Add("606", "Arrendamiento");
            dt.Rows.Add("608", "Demás ingresos");
            dt.Rows.Add("612", "Personas Físicas con Actividades Empresariales y Profesionales");
            dt.Rows.Add("616", "Sin obligaciones fiscales");
            dt.Rows.Add("621", "Incorporación Fiscal");
            dt.Rows.Add("626", "Régimen Simplificado de Confianza");
            return dt;
        }
        #endregion

        #region ====== CARGA/GUARDADO ======

        private void CargarConfiguracion()
        {
            // Fields are filled under _cargando so their change events are not treated as user
            // edits.
            _cargando = true;
            try
            {
                txtPACProveedor.Text = GetConfig("PAC_PROVEEDOR");
                txtPACUsuario.Text = GetConfig("PAC_USUARIO");
                txtPACPassword.Text = SecretProtector.Unprotect(GetConfig("PAC_PASSWORD"));
                txtPACUrlTimbrado.Text = GetConfig("PAC_URL_TIMBRADO", "https://app.timbradorxpress.mx/ws/servicio.do?wsdl");
                txtPACUrlTimbradoNomina.Text = GetConfig("PAC_URL_TIMBRADO_NOMINA");
                txtPACUrlCancelacion.Text = GetConfig("PAC_URL_CANCELACION");
                cmbAmbiente.Text = GetConfig("PAC_AMBIENTE", "Pruebas");

                txtCertificadoCER.Text = GetConfig("CERTIFICADO_CER");
                txtCertificadoKEY.Text = GetConfig("CERTIFICADO_KEY");
                txtCertificadoPassword.Text = SecretProtector.Unprotect(GetConfig("CERTIFICADO_PASSWORD"));
                txtNumeroCertificado.Text = GetConfig("NUMERO_CERTIFICADO");

                txtRFC.Text = GetConfig("EMISOR_RFC");
                txtRazonSocial.Text = GetConfig("EMISOR_RAZON_SOCIAL");
                lkpRegimenFiscal.EditValue = GetConfig("EMISOR_REGIMEN_FISCAL");
                txtCodigoPostal.Text = GetConfig("EMISOR_CODIGO_POSTAL");

                txtRutaXML.Text = GetConfig("RUTA_XML");
                txtRutaPDF.Text = GetConfig("RUTA_PDF");
                txtRutaCancelaciones.Text = GetConfig("RUTA_CANCELACIONES");

                // Impuestos (retenciones/traslados). Tasas en el registro, % en pantalla (16 ↔ 0.16).
                chkTrasladoIVA.Checked = ToBool(GetConfig("CFDI_IMP_TRAS_IVA_ACTIVO", "1"), true);
                // Rates are stored as fractions and shown as percentages. For example, "0.16"
                // reads as 0.16 and is shown as 16. A missing key uses the default shown.
                spnTasaTrasladoIVA.Value = ToDecimal(GetConfig("CFDI_IMP_TRAS_IVA_TASA", "0.16")) * 100m;
                chkTrasladoIEPS.Checked = ToBool(GetConfig("CFDI_IMP_TRAS_IEPS_ACTIVO", "0"), false);
                spnTasaTrasladoIEPS.Value = ToDecimal(GetConfig("CFDI_IMP_TRAS_IEPS_TASA", "0")) * 100m;
                chkRetencionISR.Checked = ToBool(GetConfig("CFDI_IMP_RET_ISR_ACTIVO", "0"), false);
                spnTasaRetencionISR.Value = ToDecimal(GetConfig("CFDI_IMP_RET_ISR_TASA", "0")) * 100m;
                chkRetencionIVA.Checked = ToBool(GetConfig("CFDI_IMP_RET_IVA_ACTIVO", "0"), false);
                spnTasaRetencionIVA.Value = ToDecimal(GetConfig("CFDI_IMP_RET_IVA_TASA", "0")) * 100m;

                // This key is written as "TRUE"/"FALSE", while the tax switches use "1"/"0".
                // ToBool accepts both forms.
                chkFacturaHabilitadaCaja.Checked = ToBool(GetConfig("CFDI_CAJA_FACTURA_HABILITADA", "TRUE"), true);
            }
            finally { _cargando = false; }

            // The fingerprint is taken after the flag is cleared, from the values just loaded, so
            // HayCambios compares against what is actually stored in this scope.
            TomarHuella();
        }

        #region ==================== HOST INCRUSTADO ====================

        /// <summary>Modo incrustado: sin el «Cerrar» redundante.</summary>
        public void PrepararIncrustada()
        {
            // When the form is embedded, closing belongs to the host.
            btnCerrar.Visible = false;
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool HayCambios => _huella?.HayCambios() ?? false;

        /// <summary>Guarda lo que hay en pantalla.</summary>
        public bool GuardarCambios() => GuardarConfiguracion();

        /// <summary>Lo guardado en pantalla, tomado tras cada carga y guardado. El ámbito (Global/caja) y el
        /// diagnóstico de sellos no entran.</summary>
        private void TomarHuella()
        {
            // The fingerprint object is created once and reused. The scope selector and the
            // diagnostic memo are excluded, so switching scope or validating seals never counts as
            // a change.
            _huella ??= new HuellaPantalla(this, _ => false);
            _huella.Excluir(rgScope, memoDiagnosticoSellos);
            _huella.Tomar();
        }

        private string GetConfig(string clave, string defaultValue = "")
            => CfdiConfigStore.Get(clave, defaultValue, ScopeCajaSeleccionada());

        private bool GuardarConfiguracion()
        {
            // No se guarda donde una carga fallida dejó datos incompletos: se escribiría encima de la
            // configuración vigente.
            if (_cargaFallida)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "La configuración no se pudo leer al abrir la ventana, así que no se guarda: se escribiría "
                    + "encima de la configuración vigente con datos incompletos. Cierre la ventana y vuelva a abrirla.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The seal check runs before anything is written. Declining the warning returns false
            // and writes nothing.
            if (!ValidarSellosAntesDeGuardar())
                return false;

            try
            {
                // All keys are gathered first and handed over in one call with one scope.
                var claves = new List<(string Clave, string Valor, string Descripcion)>();

                void Imn(string clave, string valor, string descripcion) => claves.Add((clave, valor, descripcion));

                Imn("PAC_PROVEEDOR", txtPACProveedor.Text, "Proveedor PAC");
                Imn("PAC_USUARIO", txtPACUsuario.Text, "Usuario PAC");
                Imn("PAC_PASSWORD", SecretProtector.Protect(txtPACPassword.Text), "Password PAC");
                Imn("PAC_URL_TIMBRADO", txtPACUrlTimbrado.Text, "URL timbrado PAC");
                Imn("PAC_URL_TIMBRADO_NOMINA", txtPACUrlTimbradoNomina.Text, "URL timbrado PAC (nómina)");
                Imn("PAC_URL_CANCELACION", txtPACUrlCancelacion.Text, "URL cancelación PAC");
                Imn("PAC_AMBIENTE", cmbAmbiente.Text, "Ambiente PAC");

                Imn("CERTIFICADO_CER", txtCertificadoCER.Text, "Ruta certificado CER");
                Imn("CERTIFICADO_KEY", txtCertificadoKEY.Text, "Ruta certificado KEY");
                Imn("CERTIFICADO_PASSWORD", SecretProtector.Protect(txtCertificadoPassword.Text), "Password certificado");
                Imn("NUMERO_CERTIFICADO", txtNumeroCertificado.Text, "Número de certificado");

                Imn("EMISOR_RFC", txtRFC.Text, "RFC emisor");
                Imn("EMISOR_RAZON_SOCIAL", txtRazonSocial.Text, "Razón social emisor");
                Imn("EMISOR_REGIMEN_FISCAL", lkpRegimenFiscal.EditValue?.ToString() ?? "", "Régimen fiscal");
                Imn("EMISOR_CODIGO_POSTAL", txtCodigoPostal.Text, "Código postal emisor");

                Imn("RUTA_XML", txtRutaXML.Text, "Ruta de XML");
                Imn("RUTA_PDF", txtRutaPDF.Text, "Ruta de PDF");
                Imn("RUTA_CANCELACIONES", txtRutaCancelaciones.Text, "Ruta de cancelaciones");

                Imn("CFDI_IMP_TRAS_IVA_ACTIVO", chkTrasladoIVA.Checked ? "1" : "0", "Aplicar traslado IVA");
                Imn("CFDI_IMP_TRAS_IVA_TASA", FormatearTasa(spnTasaTrasladoIVA.Value), "Tasa traslado IVA");
                Imn("CFDI_IMP_TRAS_IEPS_ACTIVO", chkTrasladoIEPS.Checked ? "1" : "0", "Aplicar traslado IEPS");
                Imn("CFDI_IMP_TRAS_IEPS_TASA", FormatearTasa(spnTasaTrasladoIEPS.Value), "Tasa traslado IEPS");
                Imn("CFDI_IMP_RET_ISR_ACTIVO", chkRetencionISR.Checked ? "1" : "0", "Aplicar retención ISR");
                Imn("CFDI_IMP_RET_ISR_TASA", FormatearTasa(spnTasaRetencionISR.Value), "Tasa retención ISR");
                Imn("CFDI_IMP_RET_IVA_ACTIVO", chkRetencionIVA.Checked ? "1" : "0", "Aplicar retención IVA");
                Imn("CFDI_IMP_RET_IVA_TASA", FormatearTasa(spnTasaRetencionIVA.Value), "Tasa retención IVA");

                // Solo en el ámbito de una caja.
                if (ScopeCajaSeleccionada() != null)
                    Imn("CFDI_CAJA_FACTURA_HABILITADA", chkFacturaHabilitadaCaja.Checked ? "TRUE" : "FALSE",
                        "Esta caja factura (CFDI habilitado)");

                // A null scope means Global. Inside the scope prompt, this is the scope being
                // left.
                CfdiConfigStore.GuardarVarios(claves, ScopeCajaSeleccionada());

                // Que el emisor tome los datos recién guardados.
                EmisorConfig.Invalidar();

                TomarHuella();

                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Configuración guardada correctamente.", "CFDI",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmFacturaElectronicaConfig.GuardarConfiguracion",
                    "No se pudo guardar la configuración de la factura electrónica. No se guardó nada: la "
                    + "configuración vigente sigue como estaba. Vuelva a guardar.", ex);
                return false;
            }
        }

        /// <summary>
        /// Revisa los CSD antes de guardar. Si hay avisos o errores, el usuario decide si guarda de todas formas.
        /// </summary>
        private bool ValidarSellosAntesDeGuardar()
        {
            // Validation is skipped only when both paths are blank. If just one is filled in, the
            // check runs and reports the missing one.
            if (string.IsNullOrWhiteSpace(txtCertificadoCER.Text) && string.IsNullOrWhiteSpace(txtCertificadoKEY.Text))
                return true; // todavía no hay certificado que revisar

            // Unlike the Validar sellos button, this check does not query revocation, so saving
            // does not wait on that lookup.
            InformeCsd informe = ValidacionCsd.Validar(
                txtCertificadoCER.Text.Trim(), txtCertificadoKEY.Text.Trim(), txtCertificadoPassword.Text,
                txtRFC.Text.Trim(), HorarioSistema.Ahora(), consultarSat: false);

            MostrarDiagnostico(informe);

            if (informe.Nivel == NivelCsd.Ok)
                return true;

            // The number is filled in only when the seals are not fully correct and the box is
            // empty. On a Correcto result, the method returns before reaching this line.
            if (!string.IsNullOrWhiteSpace(informe.NumeroCertificado) && string.IsNullOrWhiteSpace(txtNumeroCertificado.Text))
                txtNumeroCertificado.Text = informe.NumeroCertificado;

            // Error and Advertencia both ask the user. The level changes only the wording and the
            // icon, and the user can save in either case.
            bool bloquea = informe.Nivel == NivelCsd.Error;

            string mensaje = (bloquea
                    ? "Con estos sellos NO se va a poder timbrar:"
                    : "Los sellos sirven, pero hay algo que atender:")
                + Environment.NewLine + Environment.NewLine + informe.Texto()
                + Environment.NewLine + Environment.NewLine + "¿Guardar la configuración de todas formas?";

            return DevExpress.XtraEditors.XtraMessageBox.Show(this, mensaje, "Validación de sellos",
                       MessageBoxButtons.YesNo, bloquea ? MessageBoxIcon.Error : MessageBoxIcon.Warning)
                   == DialogResult.Yes;
        }

        /// <summary>
        /// Blank input returns the default. "true"/"TRUE" parse as booleans, any integer is true
        /// when it is not 0, "si"/"yes" and "no" are read in any casing, as the invoicing reads them,
        /// and anything else returns the default.
        /// </summary>
        private static bool ToBool(string value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            string v = value.Trim();
            if (bool.TryParse(v, out bool b)) return b;
            if (int.TryParse(v, out int i)) return i != 0;
            if (v.Equals("SI", StringComparison.OrdinalIgnoreCase) || v.Equals("YES", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("NO", StringComparison.OrdinalIgnoreCase)) return false;
            return defaultValue;
        }

        /// <summary>
        /// The invariant culture is tried first, so "0.16" reads as 0.16 under any regional
        /// setting. The current culture is the fallback, and unreadable text becomes 0.
        /// </summary>
        private static decimal ToDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0m;
            if (decimal.TryParse(value.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out decimal d)) return d;
            if (decimal.TryParse(value.Trim(), out d)) return d;
            return 0m;
        }

        /// <summary>
        /// This turns a percentage into the stored fraction with up to six decimals and no trailing
        /// zeros. For example, 16 becomes "0.16" and 10.6667 becomes "0.106667".
        /// </summary>
        private static string FormatearTasa(decimal tasaPorcentaje)
            => (tasaPorcentaje / 100m).ToString("0.######", CultureInfo.InvariantCulture);
        #endregion
        #endregion

        #region ====== DISEÑADOR ======

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpAmbito;
        private LabelControl lblAmbito;
        private RadioGroup rgScope;
        private CheckEdit chkFacturaHabilitadaCaja;
        private XtraTabControl tabs;
        private XtraTabPage tabPac;
        private TableLayoutPanel tlpPac;
        private LabelControl lblPACProveedor;
        private TextEdit txtPACProveedor;
        private LabelControl lblPACUsuario;
        private TextEdit txtPACUsuario;
        private LabelControl lblPACPassword;
        private TextEdit txtPACPassword;
        private LabelControl lblPACUrlTimbrado;
        private TextEdit txtPACUrlTimbrado;
        private LabelControl lblPACUrlTimbradoNomina;
        private TextEdit txtPACUrlTimbradoNomina;
        private LabelControl lblPACUrlCancelacion;
        private TextEdit txtPACUrlCancelacion;
        private LabelControl lblAmbientePac;
        private ComboBoxEdit cmbAmbiente;
        private XtraTabPage tabCertificados;
        private TableLayoutPanel tlpCertificados;
        private LabelControl lblCertificadoCER;
        private ButtonEdit txtCertificadoCER;
        private LabelControl lblCertificadoKEY;
        private ButtonEdit txtCertificadoKEY;
        private LabelControl lblCertificadoPassword;
        private TextEdit txtCertificadoPassword;
        private LabelControl lblNumeroCertificado;
        private TextEdit txtNumeroCertificado;
        private SimpleButton btnValidarSellos;
        private LabelControl lblDiagnostico;
        private MemoEdit memoDiagnosticoSellos;
        private XtraTabPage tabDatosFiscales;
        private TableLayoutPanel tlpDatosFiscales;
        private LabelControl lblRFC;
        private TextEdit txtRFC;
        private LabelControl lblRazonSocial;
        private TextEdit txtRazonSocial;
        private LabelControl lblRegimenFiscal;
        private LookUpEdit lkpRegimenFiscal;
        private LabelControl lblCodigoPostal;
        private TextEdit txtCodigoPostal;
        private XtraTabPage tabImpuestos;
        private TableLayoutPanel tlpImpuestos;
        private LabelControl lblTrasladoIVA;
        private CheckEdit chkTrasladoIVA;
        private LabelControl lblTasaTrasladoIVA;
        private SpinEdit spnTasaTrasladoIVA;
        private LabelControl lblTrasladoIEPS;
        private CheckEdit chkTrasladoIEPS;
        private LabelControl lblTasaTrasladoIEPS;
        private SpinEdit spnTasaTrasladoIEPS;
        private LabelControl lblRetencionISR;
        private CheckEdit chkRetencionISR;
        private LabelControl lblTasaRetencionISR;
        private SpinEdit spnTasaRetencionISR;
        private LabelControl lblRetencionIVA;
        private CheckEdit chkRetencionIVA;
        private LabelControl lblTasaRetencionIVA;
        private SpinEdit spnTasaRetencionIVA;
        private XtraTabPage tabArchivos;
        private TableLayoutPanel tlpArchivos;
        private LabelControl lblRutaXML;
        private ButtonEdit txtRutaXML;
        private LabelControl lblRutaPDF;
        private ButtonEdit txtRutaPDF;
        private LabelControl lblRutaCancelaciones;
        private ButtonEdit txtRutaCancelaciones;
        private LabelControl lblNotaCopiaArchivos;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnCerrar;
        private SimpleButton btnGuardar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            const string tooltipRetencion = "Solo aplica cuando el RECEPTOR es persona moral (RFC de 12). A público en general, persona física o factura global nunca se retiene. Si el emisor es persona física en RESICO (626), honorarios (612) o arrendamiento (606), la retención se aplica AUTOMÁTICAMENTE aunque esta casilla esté apagada.";

            flpAmbito = new FlowLayoutPanel();
            lblAmbito = new LabelControl();
            rgScope = new RadioGroup();
            chkFacturaHabilitadaCaja = new CheckEdit();
            tabs = new XtraTabControl();
            tabPac = new XtraTabPage();
            tlpPac = new TableLayoutPanel();
            lblPACProveedor = new LabelControl();
            txtPACProveedor = new TextEdit();
            lblPACUsuario = new LabelControl();
            txtPACUsuario = new TextEdit();
            lblPACPassword = new LabelControl();
            txtPACPassword = new TextEdit();
            lblPACUrlTimbrado = new LabelControl();
            txtPACUrlTimbrado = new TextEdit();
            lblPACUrlTimbradoNomina = new LabelControl();
            txtPACUrlTimbradoNomina = new TextEdit();
            lblPACUrlCancelacion = new LabelControl();
            txtPACUrlCancelacion = new TextEdit();
            lblAmbientePac = new LabelControl();
            cmbAmbiente = new ComboBoxEdit();
            tabCertificados = new XtraTabPage();
            tlpCertificados = new TableLayoutPanel();
            lblCertificadoCER = new LabelControl();
            txtCertificadoCER = new ButtonEdit();
            lblCertificadoKEY = new LabelControl();
            txtCertificadoKEY = new ButtonEdit();
            lblCertificadoPassword = new LabelControl();
            txtCertificadoPassword = new TextEdit();
            lblNumeroCertificado = new LabelControl();
            txtNumeroCertificado = new TextEdit();
            btnValidarSellos = new SimpleButton();
            lblDiagnostico = new LabelControl();
            memoDiagnosticoSellos = new MemoEdit();
            tabDatosFiscales = new XtraTabPage();
            tlpDatosFiscales = new TableLayoutPanel();
            lblRFC = new LabelControl();
            txtRFC = new TextEdit();
            lblRazonSocial = new LabelControl();
            txtRazonSocial = new TextEdit();
            lblRegimenFiscal = new LabelControl();
            lkpRegimenFiscal = new LookUpEdit();
            lblCodigoPostal = new LabelControl();
            txtCodigoPostal = new TextEdit();
            tabImpuestos = new XtraTabPage();
            tlpImpuestos = new TableLayoutPanel();
            lblTrasladoIVA = new LabelControl();
            chkTrasladoIVA = new CheckEdit();
            lblTasaTrasladoIVA = new LabelControl();
            spnTasaTrasladoIVA = new SpinEdit();
            lblTrasladoIEPS = new LabelControl();
            chkTrasladoIEPS = new CheckEdit();
            lblTasaTrasladoIEPS = new LabelControl();
            spnTasaTrasladoIEPS = new SpinEdit();
            lblRetencionISR = new LabelControl();
            chkRetencionISR = new CheckEdit();
            lblTasaRetencionISR = new LabelControl();
            spnTasaRetencionISR = new SpinEdit();
            lblRetencionIVA = new LabelControl();
            chkRetencionIVA = new CheckEdit();
            lblTasaRetencionIVA = new LabelControl();
            spnTasaRetencionIVA = new SpinEdit();
            tabArchivos = new XtraTabPage();
            tlpArchivos = new TableLayoutPanel();
            lblRutaXML = new LabelControl();
            txtRutaXML = new ButtonEdit();
            lblRutaPDF = new LabelControl();
            txtRutaPDF = new ButtonEdit();
            lblRutaCancelaciones = new LabelControl();
            txtRutaCancelaciones = new ButtonEdit();
            lblNotaCopiaArchivos = new LabelControl();
            flpPie = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnGuardar = new SimpleButton();
            flpAmbito.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)rgScope.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkFacturaHabilitadaCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
            tabs.SuspendLayout();
            tabPac.SuspendLayout();
            tlpPac.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtPACProveedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUsuario.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPACPassword.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUrlTimbrado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUrlTimbradoNomina.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUrlCancelacion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbAmbiente.Properties).BeginInit();
            tabCertificados.SuspendLayout();
            tlpCertificados.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtCertificadoCER.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCertificadoKEY.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCertificadoPassword.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNumeroCertificado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memoDiagnosticoSellos.Properties).BeginInit();
            tabDatosFiscales.SuspendLayout();
            tlpDatosFiscales.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtRFC.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtRazonSocial.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpRegimenFiscal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCodigoPostal.Properties).BeginInit();
            tabImpuestos.SuspendLayout();
            tlpImpuestos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chkTrasladoIVA.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaTrasladoIVA.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkTrasladoIEPS.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaTrasladoIEPS.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRetencionISR.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaRetencionISR.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRetencionIVA.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaRetencionIVA.Properties).BeginInit();
            tabArchivos.SuspendLayout();
            tlpArchivos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtRutaXML.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtRutaPDF.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtRutaCancelaciones.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            //
            // flpAmbito
            //
            flpAmbito.AutoSize = true;
            flpAmbito.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAmbito.Controls.Add(lblAmbito);
            flpAmbito.Controls.Add(rgScope);
            flpAmbito.Controls.Add(chkFacturaHabilitadaCaja);
            flpAmbito.Dock = DockStyle.Top;
            flpAmbito.Name = "flpAmbito";
            flpAmbito.Padding = new Padding(8, 8, 8, 4);
            flpAmbito.SetFlowBreak(lblAmbito, true);
            flpAmbito.TabIndex = 0;
            //
            // lblAmbito
            //
            lblAmbito.Name = "lblAmbito";
            lblAmbito.TabIndex = 0;
            lblAmbito.Text = "Ámbito de la configuración:";
            //
            // rgScope
            //
            rgScope.Name = "rgScope";
            rgScope.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Global (todas las cajas)"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Solo esta caja")
            });
            rgScope.EditValue = 0;
            rgScope.Size = new Size(360, 48);
            rgScope.TabIndex = 1;
            rgScope.EditValueChanging += PreguntarAntesDeCambiarAmbito;
            rgScope.SelectedIndexChanged += rgScope_SelectedIndexChanged;
            //
            // chkFacturaHabilitadaCaja
            //
            chkFacturaHabilitadaCaja.EditValue = true;
            chkFacturaHabilitadaCaja.Margin = new Padding(12, 14, 3, 3);
            chkFacturaHabilitadaCaja.Name = "chkFacturaHabilitadaCaja";
            chkFacturaHabilitadaCaja.Properties.Caption = "Esta caja factura (CFDI habilitado)";
            chkFacturaHabilitadaCaja.Size = new Size(320, 22);
            chkFacturaHabilitadaCaja.TabIndex = 2;
            chkFacturaHabilitadaCaja.Visible = false;
            //
            // tabs
            //
            tabs.Dock = DockStyle.Fill;
            tabs.Name = "tabs";
            tabs.SelectedTabPage = tabPac;
            tabs.Size = new Size(884, 463);
            tabs.TabIndex = 1;
            tabs.TabPages.AddRange(new XtraTabPage[] { tabPac, tabCertificados, tabDatosFiscales, tabImpuestos, tabArchivos });
            //
            // tabPac
            //
            tabPac.Controls.Add(tlpPac);
            tabPac.Name = "tabPac";
            tabPac.Size = new Size(882, 438);
            tabPac.Text = "PAC";
            //
            // tlpPac
            //
            tlpPac.AutoScroll = true;
            tlpPac.ColumnCount = 2;
            tlpPac.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPac.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpPac.Controls.Add(lblPACProveedor, 0, 0);
            tlpPac.Controls.Add(txtPACProveedor, 1, 0);
            tlpPac.Controls.Add(lblPACUsuario, 0, 1);
            tlpPac.Controls.Add(txtPACUsuario, 1, 1);
            tlpPac.Controls.Add(lblPACPassword, 0, 2);
            tlpPac.Controls.Add(txtPACPassword, 1, 2);
            tlpPac.Controls.Add(lblPACUrlTimbrado, 0, 3);
            tlpPac.Controls.Add(txtPACUrlTimbrado, 1, 3);
            tlpPac.Controls.Add(lblPACUrlTimbradoNomina, 0, 4);
            tlpPac.Controls.Add(txtPACUrlTimbradoNomina, 1, 4);
            tlpPac.Controls.Add(lblPACUrlCancelacion, 0, 5);
            tlpPac.Controls.Add(txtPACUrlCancelacion, 1, 5);
            tlpPac.Controls.Add(lblAmbientePac, 0, 6);
            tlpPac.Controls.Add(cmbAmbiente, 1, 6);
            tlpPac.Dock = DockStyle.Fill;
            tlpPac.Name = "tlpPac";
            tlpPac.Padding = new Padding(8);
            tlpPac.RowCount = 8;
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPac.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpPac.Size = new Size(882, 438);
            tlpPac.TabIndex = 0;
            //
            // lblPACProveedor
            //
            lblPACProveedor.Anchor = AnchorStyles.Left;
            lblPACProveedor.Name = "lblPACProveedor";
            lblPACProveedor.TabIndex = 0;
            lblPACProveedor.Text = "PACProveedor";
            //
            // txtPACProveedor
            //
            txtPACProveedor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPACProveedor.Name = "txtPACProveedor";
            txtPACProveedor.Size = new Size(500, 24);
            txtPACProveedor.TabIndex = 1;
            //
            // lblPACUsuario
            //
            lblPACUsuario.Anchor = AnchorStyles.Left;
            lblPACUsuario.Name = "lblPACUsuario";
            lblPACUsuario.TabIndex = 2;
            lblPACUsuario.Text = "PACUsuario";
            //
            // txtPACUsuario
            //
            txtPACUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPACUsuario.Name = "txtPACUsuario";
            txtPACUsuario.Size = new Size(500, 24);
            txtPACUsuario.TabIndex = 3;
            //
            // lblPACPassword
            //
            lblPACPassword.Anchor = AnchorStyles.Left;
            lblPACPassword.Name = "lblPACPassword";
            lblPACPassword.TabIndex = 4;
            lblPACPassword.Text = "PACPassword";
            //
            // txtPACPassword
            //
            txtPACPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPACPassword.Name = "txtPACPassword";
            txtPACPassword.Properties.UseSystemPasswordChar = true;
            txtPACPassword.Size = new Size(500, 24);
            txtPACPassword.TabIndex = 5;
            //
            // lblPACUrlTimbrado
            //
            lblPACUrlTimbrado.Anchor = AnchorStyles.Left;
            lblPACUrlTimbrado.Name = "lblPACUrlTimbrado";
            lblPACUrlTimbrado.TabIndex = 6;
            lblPACUrlTimbrado.Text = "PACUrlTimbrado";
            //
            // txtPACUrlTimbrado
            //
            txtPACUrlTimbrado.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPACUrlTimbrado.Name = "txtPACUrlTimbrado";
            txtPACUrlTimbrado.Size = new Size(500, 24);
            txtPACUrlTimbrado.TabIndex = 7;
            //
            // lblPACUrlTimbradoNomina
            //
            lblPACUrlTimbradoNomina.Anchor = AnchorStyles.Left;
            lblPACUrlTimbradoNomina.Name = "lblPACUrlTimbradoNomina";
            lblPACUrlTimbradoNomina.TabIndex = 8;
            lblPACUrlTimbradoNomina.Text = "PACUrlTimbradoNomina";
            //
            // txtPACUrlTimbradoNomina
            //
            txtPACUrlTimbradoNomina.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPACUrlTimbradoNomina.Name = "txtPACUrlTimbradoNomina";
            txtPACUrlTimbradoNomina.Size = new Size(500, 24);
            txtPACUrlTimbradoNomina.TabIndex = 9;
            //
            // lblPACUrlCancelacion
            //
            lblPACUrlCancelacion.Anchor = AnchorStyles.Left;
            lblPACUrlCancelacion.Name = "lblPACUrlCancelacion";
            lblPACUrlCancelacion.TabIndex = 10;
            lblPACUrlCancelacion.Text = "PACUrlCancelacion";
            //
            // txtPACUrlCancelacion
            //
            txtPACUrlCancelacion.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPACUrlCancelacion.Name = "txtPACUrlCancelacion";
            txtPACUrlCancelacion.Size = new Size(500, 24);
            txtPACUrlCancelacion.TabIndex = 11;
            //
            // lblAmbientePac
            //
            lblAmbientePac.Anchor = AnchorStyles.Left;
            lblAmbientePac.Name = "lblAmbientePac";
            lblAmbientePac.TabIndex = 12;
            lblAmbientePac.Text = "Ambiente";
            //
            // cmbAmbiente
            //
            cmbAmbiente.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cmbAmbiente.Name = "cmbAmbiente";
            cmbAmbiente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cmbAmbiente.Properties.Items.AddRange(new object[] { "Pruebas", "Producción" });
            cmbAmbiente.Size = new Size(500, 24);
            cmbAmbiente.TabIndex = 13;
            //
            // tabCertificados
            //
            tabCertificados.Controls.Add(tlpCertificados);
            tabCertificados.Name = "tabCertificados";
            tabCertificados.Size = new Size(882, 438);
            tabCertificados.Text = "Certificados";
            //
            // tlpCertificados
            //
            tlpCertificados.AutoScroll = true;
            tlpCertificados.ColumnCount = 2;
            tlpCertificados.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCertificados.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCertificados.Controls.Add(lblCertificadoCER, 0, 0);
            tlpCertificados.Controls.Add(txtCertificadoCER, 1, 0);
            tlpCertificados.Controls.Add(lblCertificadoKEY, 0, 1);
            tlpCertificados.Controls.Add(txtCertificadoKEY, 1, 1);
            tlpCertificados.Controls.Add(lblCertificadoPassword, 0, 2);
            tlpCertificados.Controls.Add(txtCertificadoPassword, 1, 2);
            tlpCertificados.Controls.Add(lblNumeroCertificado, 0, 3);
            tlpCertificados.Controls.Add(txtNumeroCertificado, 1, 3);
            tlpCertificados.Controls.Add(btnValidarSellos, 1, 4);
            tlpCertificados.Controls.Add(lblDiagnostico, 0, 5);
            tlpCertificados.Controls.Add(memoDiagnosticoSellos, 1, 5);
            tlpCertificados.Dock = DockStyle.Fill;
            tlpCertificados.Name = "tlpCertificados";
            tlpCertificados.Padding = new Padding(8);
            tlpCertificados.RowCount = 7;
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.Absolute, 156f));
            tlpCertificados.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpCertificados.Size = new Size(882, 438);
            tlpCertificados.TabIndex = 0;
            //
            // lblCertificadoCER
            //
            lblCertificadoCER.Anchor = AnchorStyles.Left;
            lblCertificadoCER.Name = "lblCertificadoCER";
            lblCertificadoCER.TabIndex = 0;
            lblCertificadoCER.Text = "CertificadoCER";
            //
            // txtCertificadoCER
            //
            txtCertificadoCER.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtCertificadoCER.Name = "txtCertificadoCER";
            txtCertificadoCER.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)
            });
            txtCertificadoCER.Size = new Size(500, 24);
            txtCertificadoCER.TabIndex = 1;
            txtCertificadoCER.ButtonClick += ElegirArchivo_ButtonClick;
            //
            // lblCertificadoKEY
            //
            lblCertificadoKEY.Anchor = AnchorStyles.Left;
            lblCertificadoKEY.Name = "lblCertificadoKEY";
            lblCertificadoKEY.TabIndex = 2;
            lblCertificadoKEY.Text = "CertificadoKEY";
            //
            // txtCertificadoKEY
            //
            txtCertificadoKEY.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtCertificadoKEY.Name = "txtCertificadoKEY";
            txtCertificadoKEY.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)
            });
            txtCertificadoKEY.Size = new Size(500, 24);
            txtCertificadoKEY.TabIndex = 3;
            txtCertificadoKEY.ButtonClick += ElegirArchivo_ButtonClick;
            //
            // lblCertificadoPassword
            //
            lblCertificadoPassword.Anchor = AnchorStyles.Left;
            lblCertificadoPassword.Name = "lblCertificadoPassword";
            lblCertificadoPassword.TabIndex = 4;
            lblCertificadoPassword.Text = "CertificadoPassword";
            //
            // txtCertificadoPassword
            //
            txtCertificadoPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtCertificadoPassword.Name = "txtCertificadoPassword";
            txtCertificadoPassword.Properties.UseSystemPasswordChar = true;
            txtCertificadoPassword.Size = new Size(500, 24);
            txtCertificadoPassword.TabIndex = 5;
            //
            // lblNumeroCertificado
            //
            lblNumeroCertificado.Anchor = AnchorStyles.Left;
            lblNumeroCertificado.Name = "lblNumeroCertificado";
            lblNumeroCertificado.TabIndex = 6;
            lblNumeroCertificado.Text = "NumeroCertificado";
            //
            // txtNumeroCertificado
            //
            txtNumeroCertificado.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNumeroCertificado.Name = "txtNumeroCertificado";
            txtNumeroCertificado.Size = new Size(500, 24);
            txtNumeroCertificado.TabIndex = 7;
            //
            // btnValidarSellos
            //
            btnValidarSellos.Anchor = AnchorStyles.Left;
            btnValidarSellos.Name = "btnValidarSellos";
            btnValidarSellos.Size = new Size(160, 30);
            btnValidarSellos.TabIndex = 8;
            btnValidarSellos.Text = "Validar sellos";
            btnValidarSellos.ToolTip = "Revisa los archivos del sello: vigencia, contraseña, que el .key sea la pareja del .cer, que el RFC coincida, y pregunta al SAT si está revocado.";
            btnValidarSellos.Click += btnValidarSellos_Click;
            //
            // lblDiagnostico
            //
            lblDiagnostico.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblDiagnostico.Margin = new Padding(3, 6, 3, 3);
            lblDiagnostico.Name = "lblDiagnostico";
            lblDiagnostico.TabIndex = 9;
            lblDiagnostico.Text = "Diagnóstico";
            //
            // memoDiagnosticoSellos
            //
            memoDiagnosticoSellos.Dock = DockStyle.Fill;
            memoDiagnosticoSellos.Name = "memoDiagnosticoSellos";
            memoDiagnosticoSellos.Properties.ReadOnly = true;
            memoDiagnosticoSellos.Properties.ScrollBars = ScrollBars.Vertical;
            memoDiagnosticoSellos.Size = new Size(500, 150);
            memoDiagnosticoSellos.TabIndex = 10;
            //
            // tabDatosFiscales
            //
            tabDatosFiscales.Controls.Add(tlpDatosFiscales);
            tabDatosFiscales.Name = "tabDatosFiscales";
            tabDatosFiscales.Size = new Size(882, 438);
            tabDatosFiscales.Text = "Datos Fiscales";
            //
            // tlpDatosFiscales
            //
            tlpDatosFiscales.AutoScroll = true;
            tlpDatosFiscales.ColumnCount = 2;
            tlpDatosFiscales.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDatosFiscales.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpDatosFiscales.Controls.Add(lblRFC, 0, 0);
            tlpDatosFiscales.Controls.Add(txtRFC, 1, 0);
            tlpDatosFiscales.Controls.Add(lblRazonSocial, 0, 1);
            tlpDatosFiscales.Controls.Add(txtRazonSocial, 1, 1);
            tlpDatosFiscales.Controls.Add(lblRegimenFiscal, 0, 2);
            tlpDatosFiscales.Controls.Add(lkpRegimenFiscal, 1, 2);
            tlpDatosFiscales.Controls.Add(lblCodigoPostal, 0, 3);
            tlpDatosFiscales.Controls.Add(txtCodigoPostal, 1, 3);
            tlpDatosFiscales.Dock = DockStyle.Fill;
            tlpDatosFiscales.Name = "tlpDatosFiscales";
            tlpDatosFiscales.Padding = new Padding(8);
            tlpDatosFiscales.RowCount = 5;
            tlpDatosFiscales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosFiscales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosFiscales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosFiscales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDatosFiscales.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpDatosFiscales.Size = new Size(882, 438);
            tlpDatosFiscales.TabIndex = 0;
            //
            // lblRFC
            //
            lblRFC.Anchor = AnchorStyles.Left;
            lblRFC.Name = "lblRFC";
            lblRFC.TabIndex = 0;
            lblRFC.Text = "RFC";
            //
            // txtRFC
            //
            txtRFC.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRFC.Name = "txtRFC";
            txtRFC.Size = new Size(500, 24);
            txtRFC.TabIndex = 1;
            //
            // lblRazonSocial
            //
            lblRazonSocial.Anchor = AnchorStyles.Left;
            lblRazonSocial.Name = "lblRazonSocial";
            lblRazonSocial.TabIndex = 2;
            lblRazonSocial.Text = "RazonSocial";
            //
            // txtRazonSocial
            //
            txtRazonSocial.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRazonSocial.Name = "txtRazonSocial";
            txtRazonSocial.Size = new Size(500, 24);
            txtRazonSocial.TabIndex = 3;
            //
            // lblRegimenFiscal
            //
            lblRegimenFiscal.Anchor = AnchorStyles.Left;
            lblRegimenFiscal.Name = "lblRegimenFiscal";
            lblRegimenFiscal.TabIndex = 4;
            lblRegimenFiscal.Text = "RegimenFiscal";
            //
            // lkpRegimenFiscal
            //
            lkpRegimenFiscal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lkpRegimenFiscal.Name = "lkpRegimenFiscal";
            lkpRegimenFiscal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            lkpRegimenFiscal.Properties.DisplayMember = "descripcion";
            lkpRegimenFiscal.Properties.NullText = "";
            lkpRegimenFiscal.Properties.ShowHeader = false;
            lkpRegimenFiscal.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            lkpRegimenFiscal.Properties.ValueMember = "clave";
            lkpRegimenFiscal.Size = new Size(500, 24);
            lkpRegimenFiscal.TabIndex = 5;
            //
            // lblCodigoPostal
            //
            lblCodigoPostal.Anchor = AnchorStyles.Left;
            lblCodigoPostal.Name = "lblCodigoPostal";
            lblCodigoPostal.TabIndex = 6;
            lblCodigoPostal.Text = "CodigoPostal";
            //
            // txtCodigoPostal
            //
            txtCodigoPostal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtCodigoPostal.Name = "txtCodigoPostal";
            txtCodigoPostal.Size = new Size(500, 24);
            txtCodigoPostal.TabIndex = 7;
            //
            // tabImpuestos
            //
            tabImpuestos.Controls.Add(tlpImpuestos);
            tabImpuestos.Name = "tabImpuestos";
            tabImpuestos.Size = new Size(882, 438);
            tabImpuestos.Text = "Impuestos";
            //
            // tlpImpuestos
            //
            tlpImpuestos.AutoScroll = true;
            tlpImpuestos.ColumnCount = 2;
            tlpImpuestos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpImpuestos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpImpuestos.Controls.Add(lblTrasladoIVA, 0, 0);
            tlpImpuestos.Controls.Add(chkTrasladoIVA, 1, 0);
            tlpImpuestos.Controls.Add(lblTasaTrasladoIVA, 0, 1);
            tlpImpuestos.Controls.Add(spnTasaTrasladoIVA, 1, 1);
            tlpImpuestos.Controls.Add(lblTrasladoIEPS, 0, 2);
            tlpImpuestos.Controls.Add(chkTrasladoIEPS, 1, 2);
            tlpImpuestos.Controls.Add(lblTasaTrasladoIEPS, 0, 3);
            tlpImpuestos.Controls.Add(spnTasaTrasladoIEPS, 1, 3);
            tlpImpuestos.Controls.Add(lblRetencionISR, 0, 4);
            tlpImpuestos.Controls.Add(chkRetencionISR, 1, 4);
            tlpImpuestos.Controls.Add(lblTasaRetencionISR, 0, 5);
            tlpImpuestos.Controls.Add(spnTasaRetencionISR, 1, 5);
            tlpImpuestos.Controls.Add(lblRetencionIVA, 0, 6);
            tlpImpuestos.Controls.Add(chkRetencionIVA, 1, 6);
            tlpImpuestos.Controls.Add(lblTasaRetencionIVA, 0, 7);
            tlpImpuestos.Controls.Add(spnTasaRetencionIVA, 1, 7);
            tlpImpuestos.Dock = DockStyle.Fill;
            tlpImpuestos.Name = "tlpImpuestos";
            tlpImpuestos.Padding = new Padding(8);
            tlpImpuestos.RowCount = 9;
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpImpuestos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpImpuestos.Size = new Size(882, 438);
            tlpImpuestos.TabIndex = 0;
            //
            // lblTrasladoIVA
            //
            lblTrasladoIVA.Anchor = AnchorStyles.Left;
            lblTrasladoIVA.Name = "lblTrasladoIVA";
            lblTrasladoIVA.TabIndex = 0;
            lblTrasladoIVA.Text = "Traslado IVA";
            //
            // chkTrasladoIVA
            //
            chkTrasladoIVA.Anchor = AnchorStyles.Left;
            chkTrasladoIVA.Name = "chkTrasladoIVA";
            chkTrasladoIVA.Properties.Caption = "Aplicar IVA";
            chkTrasladoIVA.Size = new Size(240, 22);
            chkTrasladoIVA.TabIndex = 1;
            //
            // lblTasaTrasladoIVA
            //
            lblTasaTrasladoIVA.Anchor = AnchorStyles.Left;
            lblTasaTrasladoIVA.Name = "lblTasaTrasladoIVA";
            lblTasaTrasladoIVA.TabIndex = 2;
            lblTasaTrasladoIVA.Text = "Tasa IVA";
            //
            // spnTasaTrasladoIVA
            //
            spnTasaTrasladoIVA.Anchor = AnchorStyles.Left;
            spnTasaTrasladoIVA.EditValue = 16m;
            spnTasaTrasladoIVA.Name = "spnTasaTrasladoIVA";
            spnTasaTrasladoIVA.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            spnTasaTrasladoIVA.Properties.DisplayFormat.FormatString = "N2";
            spnTasaTrasladoIVA.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaTrasladoIVA.Properties.EditFormat.FormatString = "N2";
            spnTasaTrasladoIVA.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaTrasladoIVA.Properties.Increment = 0.01m;
            spnTasaTrasladoIVA.Properties.MaxValue = 100m;
            spnTasaTrasladoIVA.Size = new Size(120, 24);
            spnTasaTrasladoIVA.TabIndex = 3;
            //
            // lblTrasladoIEPS
            //
            lblTrasladoIEPS.Anchor = AnchorStyles.Left;
            lblTrasladoIEPS.Name = "lblTrasladoIEPS";
            lblTrasladoIEPS.TabIndex = 4;
            lblTrasladoIEPS.Text = "Traslado IEPS";
            //
            // chkTrasladoIEPS
            //
            chkTrasladoIEPS.Anchor = AnchorStyles.Left;
            chkTrasladoIEPS.Name = "chkTrasladoIEPS";
            chkTrasladoIEPS.Properties.Caption = "Aplicar IEPS";
            chkTrasladoIEPS.Size = new Size(240, 22);
            chkTrasladoIEPS.TabIndex = 5;
            //
            // lblTasaTrasladoIEPS
            //
            lblTasaTrasladoIEPS.Anchor = AnchorStyles.Left;
            lblTasaTrasladoIEPS.Name = "lblTasaTrasladoIEPS";
            lblTasaTrasladoIEPS.TabIndex = 6;
            lblTasaTrasladoIEPS.Text = "Tasa IEPS";
            //
            // spnTasaTrasladoIEPS
            //
            spnTasaTrasladoIEPS.Anchor = AnchorStyles.Left;
            spnTasaTrasladoIEPS.EditValue = 0m;
            spnTasaTrasladoIEPS.Name = "spnTasaTrasladoIEPS";
            spnTasaTrasladoIEPS.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            spnTasaTrasladoIEPS.Properties.DisplayFormat.FormatString = "N2";
            spnTasaTrasladoIEPS.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaTrasladoIEPS.Properties.EditFormat.FormatString = "N2";
            spnTasaTrasladoIEPS.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaTrasladoIEPS.Properties.Increment = 0.01m;
            spnTasaTrasladoIEPS.Properties.MaxValue = 100m;
            spnTasaTrasladoIEPS.Size = new Size(120, 24);
            spnTasaTrasladoIEPS.TabIndex = 7;
            //
            // lblRetencionISR
            //
            lblRetencionISR.Anchor = AnchorStyles.Left;
            lblRetencionISR.Name = "lblRetencionISR";
            lblRetencionISR.TabIndex = 8;
            lblRetencionISR.Text = "Retención ISR";
            //
            // chkRetencionISR
            //
            chkRetencionISR.Anchor = AnchorStyles.Left;
            chkRetencionISR.Name = "chkRetencionISR";
            chkRetencionISR.Properties.Caption = "Retener ISR";
            chkRetencionISR.Size = new Size(240, 22);
            chkRetencionISR.TabIndex = 9;
            chkRetencionISR.ToolTip = tooltipRetencion;
            //
            // lblTasaRetencionISR
            //
            lblTasaRetencionISR.Anchor = AnchorStyles.Left;
            lblTasaRetencionISR.Name = "lblTasaRetencionISR";
            lblTasaRetencionISR.TabIndex = 10;
            lblTasaRetencionISR.Text = "Tasa Retención ISR";
            //
            // spnTasaRetencionISR
            //
            spnTasaRetencionISR.Anchor = AnchorStyles.Left;
            spnTasaRetencionISR.EditValue = 0m;
            spnTasaRetencionISR.Name = "spnTasaRetencionISR";
            spnTasaRetencionISR.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            spnTasaRetencionISR.Properties.DisplayFormat.FormatString = "N2";
            spnTasaRetencionISR.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaRetencionISR.Properties.EditFormat.FormatString = "N2";
            spnTasaRetencionISR.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaRetencionISR.Properties.Increment = 0.01m;
            spnTasaRetencionISR.Properties.MaxValue = 100m;
            spnTasaRetencionISR.Size = new Size(120, 24);
            spnTasaRetencionISR.TabIndex = 11;
            //
            // lblRetencionIVA
            //
            lblRetencionIVA.Anchor = AnchorStyles.Left;
            lblRetencionIVA.Name = "lblRetencionIVA";
            lblRetencionIVA.TabIndex = 12;
            lblRetencionIVA.Text = "Retención IVA";
            //
            // chkRetencionIVA
            //
            chkRetencionIVA.Anchor = AnchorStyles.Left;
            chkRetencionIVA.Name = "chkRetencionIVA";
            chkRetencionIVA.Properties.Caption = "Retener IVA";
            chkRetencionIVA.Size = new Size(240, 22);
            chkRetencionIVA.TabIndex = 13;
            chkRetencionIVA.ToolTip = tooltipRetencion;
            //
            // lblTasaRetencionIVA
            //
            lblTasaRetencionIVA.Anchor = AnchorStyles.Left;
            lblTasaRetencionIVA.Name = "lblTasaRetencionIVA";
            lblTasaRetencionIVA.TabIndex = 14;
            lblTasaRetencionIVA.Text = "Tasa Retención IVA";
            //
            // spnTasaRetencionIVA
            //
            spnTasaRetencionIVA.Anchor = AnchorStyles.Left;
            spnTasaRetencionIVA.EditValue = 0m;
            spnTasaRetencionIVA.Name = "spnTasaRetencionIVA";
            spnTasaRetencionIVA.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            spnTasaRetencionIVA.Properties.DisplayFormat.FormatString = "N2";
            spnTasaRetencionIVA.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaRetencionIVA.Properties.EditFormat.FormatString = "N2";
            spnTasaRetencionIVA.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            spnTasaRetencionIVA.Properties.Increment = 0.01m;
            spnTasaRetencionIVA.Properties.MaxValue = 100m;
            spnTasaRetencionIVA.Size = new Size(120, 24);
            spnTasaRetencionIVA.TabIndex = 15;
            //
            // tabArchivos
            //
            tabArchivos.Controls.Add(tlpArchivos);
            tabArchivos.Name = "tabArchivos";
            tabArchivos.Size = new Size(882, 438);
            tabArchivos.Text = "Archivos";
            //
            // tlpArchivos
            //
            tlpArchivos.AutoScroll = true;
            tlpArchivos.ColumnCount = 2;
            tlpArchivos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpArchivos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpArchivos.Controls.Add(lblRutaXML, 0, 0);
            tlpArchivos.Controls.Add(txtRutaXML, 1, 0);
            tlpArchivos.Controls.Add(lblRutaPDF, 0, 1);
            tlpArchivos.Controls.Add(txtRutaPDF, 1, 1);
            tlpArchivos.Controls.Add(lblRutaCancelaciones, 0, 2);
            tlpArchivos.Controls.Add(txtRutaCancelaciones, 1, 2);
            tlpArchivos.Controls.Add(lblNotaCopiaArchivos, 0, 3);
            tlpArchivos.Dock = DockStyle.Fill;
            tlpArchivos.Name = "tlpArchivos";
            tlpArchivos.Padding = new Padding(8);
            tlpArchivos.RowCount = 5;
            tlpArchivos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpArchivos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpArchivos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpArchivos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpArchivos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpArchivos.Size = new Size(882, 438);
            tlpArchivos.TabIndex = 0;
            //
            // lblRutaXML
            //
            lblRutaXML.Anchor = AnchorStyles.Left;
            lblRutaXML.Name = "lblRutaXML";
            lblRutaXML.TabIndex = 0;
            lblRutaXML.Text = "RutaXML";
            //
            // txtRutaXML
            //
            txtRutaXML.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRutaXML.Name = "txtRutaXML";
            txtRutaXML.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)
            });
            txtRutaXML.Size = new Size(500, 24);
            txtRutaXML.TabIndex = 1;
            txtRutaXML.ButtonClick += ElegirCarpeta_ButtonClick;
            //
            // lblRutaPDF
            //
            lblRutaPDF.Anchor = AnchorStyles.Left;
            lblRutaPDF.Name = "lblRutaPDF";
            lblRutaPDF.TabIndex = 2;
            lblRutaPDF.Text = "RutaPDF";
            //
            // txtRutaPDF
            //
            txtRutaPDF.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRutaPDF.Name = "txtRutaPDF";
            txtRutaPDF.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)
            });
            txtRutaPDF.Size = new Size(500, 24);
            txtRutaPDF.TabIndex = 3;
            txtRutaPDF.ButtonClick += ElegirCarpeta_ButtonClick;
            //
            // lblRutaCancelaciones
            //
            lblRutaCancelaciones.Anchor = AnchorStyles.Left;
            lblRutaCancelaciones.Name = "lblRutaCancelaciones";
            lblRutaCancelaciones.TabIndex = 4;
            lblRutaCancelaciones.Text = "RutaCancelaciones";
            //
            // txtRutaCancelaciones
            //
            txtRutaCancelaciones.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRutaCancelaciones.Name = "txtRutaCancelaciones";
            txtRutaCancelaciones.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)
            });
            txtRutaCancelaciones.Size = new Size(500, 24);
            txtRutaCancelaciones.TabIndex = 5;
            txtRutaCancelaciones.ButtonClick += ElegirCarpeta_ButtonClick;
            //
            // lblNotaCopiaArchivos
            //
            lblNotaCopiaArchivos.AllowHtmlString = false;
            lblNotaCopiaArchivos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblNotaCopiaArchivos.Appearance.Options.UseTextOptions = true;
            lblNotaCopiaArchivos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNotaCopiaArchivos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            tlpArchivos.SetColumnSpan(lblNotaCopiaArchivos, 2);
            lblNotaCopiaArchivos.Margin = new Padding(3, 10, 3, 3);
            lblNotaCopiaArchivos.Name = "lblNotaCopiaArchivos";
            lblNotaCopiaArchivos.Size = new Size(860, 28);
            lblNotaCopiaArchivos.TabIndex = 6;
            lblNotaCopiaArchivos.Text = "Si se especifica una carpeta, al descargar el XML o el PDF de una factura en \"Consulta de Facturas\" se guardará DIRECTO ahí, sin preguntar dónde. Si se deja vacía, el sistema pregunta dónde guardar cada vez, como antes.";
            //
            // flpPie
            //
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCerrar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Dock = DockStyle.Bottom;
            flpPie.FlowDirection = FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new Padding(8, 6, 8, 8);
            flpPie.TabIndex = 2;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(120, 32);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // btnGuardar
            //
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(120, 32);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // FrmFacturaElectronicaConfig
            //
            CancelButton = btnCerrar;
            ClientSize = new Size(884, 581);
            Controls.Add(tabs);
            Controls.Add(flpAmbito);
            Controls.Add(flpPie);
            Name = "FrmFacturaElectronicaConfig";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Factura electrónica";
            Load += FrmFacturaElectronicaConfig_Load;
            flpAmbito.ResumeLayout(false);
            flpAmbito.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)rgScope.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkFacturaHabilitadaCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
            tabs.ResumeLayout(false);
            tabPac.ResumeLayout(false);
            tlpPac.ResumeLayout(false);
            tlpPac.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtPACProveedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUsuario.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPACPassword.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUrlTimbrado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUrlTimbradoNomina.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPACUrlCancelacion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbAmbiente.Properties).EndInit();
            tabCertificados.ResumeLayout(false);
            tlpCertificados.ResumeLayout(false);
            tlpCertificados.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtCertificadoCER.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCertificadoKEY.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCertificadoPassword.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNumeroCertificado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memoDiagnosticoSellos.Properties).EndInit();
            tabDatosFiscales.ResumeLayout(false);
            tlpDatosFiscales.ResumeLayout(false);
            tlpDatosFiscales.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtRFC.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtRazonSocial.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpRegimenFiscal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCodigoPostal.Properties).EndInit();
            tabImpuestos.ResumeLayout(false);
            tlpImpuestos.ResumeLayout(false);
            tlpImpuestos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)chkTrasladoIVA.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaTrasladoIVA.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkTrasladoIEPS.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaTrasladoIEPS.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRetencionISR.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaRetencionISR.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRetencionIVA.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnTasaRetencionIVA.Properties).EndInit();
            tabArchivos.ResumeLayout(false);
            tlpArchivos.ResumeLayout(false);
            tlpArchivos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtRutaXML.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtRutaPDF.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtRutaCancelaciones.Properties).EndInit();
            flpPie.ResumeLayout(false);
            flpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
