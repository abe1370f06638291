using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTab;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.CFDI;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using LormeVan;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SystemTask = System.Threading.Tasks.Task;

namespace IxriZo.Configuracion
{
    public class ConfiguracionFrm : XtraForm
    {
        private XtraTabPage _tabModulos;
        private CheckEdit _chkManejaProduccion;
        private CheckEdit _chkUsaRestaurante;
        private CheckEdit _chkManejaFranquicias;
        private CheckEdit _chkManejaAutoservicio;
        private CheckEdit _chkManejaNomina;
        private CheckEdit _chkManejaEstacionamiento;
        private CheckEdit _chkManejaLavanderia;
        private CheckEdit _chkUsaPuntoVenta;
        private CheckEdit _chkManejaFarmacia;
        private CheckEdit _chkUsaCrm;
        private CheckEdit _chkManejaCartaPorte;
        private CheckEdit _chkManejaContabilidad;
        private CheckEdit _chkManejaBancos;
        private SpinEdit spnCrmDiasSinActividad;
        private bool _cargandoModulos;

        private IContainer components = null;
        private XtraTabControl tabControl;
        private XtraTabPage tabGeneral;
        private XtraTabPage tabCFDI;
        private XtraTabPage tabBaseDatos;
        private LabelControl lblEmpresa;
        private TextEdit txtEmpresa;
        private LabelControl lblRFC_Gen;
        private TextEdit txtRFC_Gen;
        private LabelControl lblDireccion;
        private TextEdit txtDireccion;
        private LabelControl lblTelefono;
        private TextEdit txtTelefono;
        private LabelControl lblMoneda;
        private ComboBoxEdit cmbMoneda;
        private LabelControl lblIVA;
        private TextEdit txtIVA;
        private LabelControl lblTicketPie;
        private MemoEdit memoTicketPie;
        private LabelControl lblRFC;
        private TextEdit txtRFC;
        private LabelControl lblRazonSocial;
        private TextEdit txtRazonSocial;
        private LabelControl lblRegimenFiscal;
        private ComboBoxEdit cmbRegimenFiscal;
        private LabelControl lblLugarExpedicion;
        private TextEdit txtLugarExpedicion;
        private LabelControl lblRutaCER;
        private TextEdit txtRutaCER;
        private SimpleButton btnBuscarCER;
        private LabelControl lblRutaKEY;
        private TextEdit txtRutaKEY;
        private SimpleButton btnBuscarKEY;
        private LabelControl lblPasswordKEY;
        private TextEdit txtPasswordKEY;
        private LabelControl lblUrlPAC;
        private TextEdit txtUrlPAC;
        private LabelControl lblUsuarioPAC;
        private TextEdit txtUsuarioPAC;
        private LabelControl lblPasswordPAC;
        private TextEdit txtPasswordPAC;
        private SimpleButton btnProbarCSD;
        private LabelControl lblServidor;
        private TextEdit txtServidor;
        private LabelControl lblBaseDatos;
        private TextEdit txtBaseDatos;
        private LabelControl lblUsuarioDB;
        private TextEdit txtUsuarioDB;
        private LabelControl lblPasswordDB;
        private TextEdit txtPasswordDB;
        private CheckEdit chkWindowsAuth;
        private SimpleButton btnProbarConexion;
        private MemoEdit memoConexionLog;
        private SimpleButton btnGuardar;
        private SimpleButton btnCancelar;
        private SimpleButton simpleButton1;
        private SimpleButton simpleButton2;
        private LabelControl labelControl1;
        private XtraTabPage tabCotizaciones;
        private CheckEdit chkVenderSoloUnaVez;
        private XtraTabPage tabTicketsFormatos;
        private LabelControl lblRptSecEncabezado;
        private LabelControl lblRptEmpresa;
        private TextEdit txtRptEmpresa;
        private LabelControl lblRptSubtitulo;
        private TextEdit txtRptSubtitulo;
        private LabelControl lblRptDireccion;
        private TextEdit txtRptDireccion;
        private LabelControl lblRptTelefono;
        private TextEdit txtRptTelefono;
        private LabelControl lblRptLogo;
        private TextEdit txtRptLogoPath;
        private SimpleButton btnBuscarLogoRpt;
        private LabelControl lblRptPie;
        private MemoEdit memoRptPie;
        private LabelControl lblRptSecInfo;
        private CheckEdit chkRptIncluirCajaTienda;
        private CheckEdit chkRptIncluirUsuario;
        private CheckEdit chkRptIncluirFecha;
        private CheckEdit chkRptFormatoNaturaleza;
        private LabelControl lblRptOrientacion;
        private ComboBoxEdit cmbRptOrientacion;
        private LabelControl lblRptSecColores;
        private LabelControl lblRptColorFondo;
        private Panel panelColorFondo;
        private SimpleButton btnCambiarColorFondo;
        private LabelControl lblRptColorTexto;
        private Panel panelColorTexto;
        private SimpleButton btnCambiarColorTexto;
        private LabelControl lblRptSecPersonalizacion;
        private TableLayoutPanel tlpRptPersonalizacion;
        private LabelControl lblRptFuente;
        private ComboBoxEdit cmbRptFuente;
        private LabelControl lblRptMarcaAguaTipo;
        private ComboBoxEdit cmbRptMarcaAguaTipo;
        private LabelControl lblRptMarcaAguaTexto;
        private TextEdit txtRptMarcaAguaTexto;
        private LabelControl lblRptMarcaAguaIntensidad;
        private ComboBoxEdit cmbRptMarcaAguaIntensidad;
        private LabelControl lblRptFirmasPoliza;
        private TextEdit txtRptFirmasPoliza;
        private LabelControl lblRptFirmasAcuse;
        private TextEdit txtRptFirmasAcuse;
        private LabelControl lblRptFirmasProduccion;
        private TextEdit txtRptFirmasProduccion;

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ResumenGuardado { get; private set; } = string.Empty;
        public ConfiguracionFrm()
        {
            // InitializeComponent must run first. ConstruirTabModulos adds its page to tabControl,
            // and InicializarCombos fills cmbRegimenFiscal; both controls only exist after that
            // call.
            InitializeComponent();
            Load += ConfiguracionFrm_Load;
            InicializarCombos();
            ConstruirTabModulos();
        }

        // SoloConexion: modo "Conectarse a otra base de datos".
        // Solo muestra la pestaña Base de Datos y, al guardar, se escribe solo
        // la cadena de conexión. En este modo NO se muestran cotizaciones ni
        // tickets/formatos.
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool SoloConexion { get; set; }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ConexionGuardada { get; private set; }

        // True en el selector del arranque: al guardar la conexión la pantalla
        // se cierra sin preguntar si reiniciar.
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ReiniciaElArranque { get; set; }

        private void ConfiguracionFrm_Load(object sender, EventArgs e)
        {
            // In connection-only mode every tab except Base de Datos is removed. That includes
            // Módulos, which the constructor has already added, so none of the module, cotización
            // or report loaders run.
            if (SoloConexion)
            {
                // Modo "conectarse a otra base": mostramos solo la pestaña de conexión.
                foreach (var p in tabControl.TabPages.Cast<XtraTabPage>().ToArray())
                {
                    if (p != tabBaseDatos) tabControl.TabPages.Remove(p);
                }
                // Table verification is hidden here, and simpleButton2_Click also returns early in
                // this mode, so both paths stay closed.
                simpleButton2.Visible = false; // no se verifica ninguna BD aquí
                Text = "Conexión a la base de datos";
                CargarBaseDatos();
                return;
            }
            CargarBaseDatos();
            CargarEmpresa();
            CargarCotizaciones();
            CargarTicketsFormatos();
            CargarModulos();
            // The CRM days are read here and not in CargarModulos, which also runs when a module
            // change is undone and would drop a value typed but not yet saved.
            try { spnCrmDiasSinActividad.Value = IxriZo.Core.Crm.SeguimientoCrm.LeerDiasAlerta(new IxriZo.Configuracion.ConfigService().Get("CRM_DIAS_SIN_ACTIVIDAD")); }
            catch (Exception ex) { AppLogger.Debug("[ConfiguracionFrm] " + ex.Message); }
        }


        private void InicializarCombos()
        {
            // Each item carries its code as a prefix followed by " - " and the description.
            // Anything that parses these entries relies on that layout.
            cmbRegimenFiscal.Properties.Items.AddRange(new object[]
            {
                "601 - General de Ley Personas Morales",
                "603 - Personas Morales con Fines no Lucrativos",
                "605 - Sueldos y Salarios e Ingresos Asimilados a Salarios",
                "606 - Arrendamiento",
                "612 - Personas Físicas con Actividades Empresariales y Profesionales",
                "616 - Sin obligaciones fiscales",
                "621 - Incorporación Fiscal",
                "626 - Régimen Simplificado de Confianza"
            });
        }

        // ---- General ----

        // El nombre de la empresa es la misma clave que «Razón social» de Generales.
        private void CargarEmpresa()
        {
            try { txtEmpresa.Text = new IxriZo.Configuracion.ConfigService().Get("GEN_RAZON_SOCIAL"); }
            catch (Exception ex) { AppLogger.Debug("[ConfiguracionFrm] " + ex.Message); }
        }

        // ---- Cotizaciones ----

        private void CargarCotizaciones()
        {
            try
            {
                // A missing or unreadable key leaves the checkbox off. A read error is only
                // logged.
                chkVenderSoloUnaVez.Checked = new IxriZo.Configuracion.ConfigService().Get("COTIZACIONES_VENDER_SOLO_UNA_VEZ") == "1";
            }
            catch (Exception ex) { AppLogger.Debug("[ConfiguracionFrm] " + ex.Message); }
        }

        // Controles de Módulos que se guardan solos al cambiar (CheckedChanged → GuardarModulo).
        internal IEnumerable<Control> ControlesQueSeGuardanSolos
        {
            get
            {
                foreach (var control in new Control[]
                {
                    _chkManejaProduccion, _chkUsaRestaurante, _chkManejaFranquicias, _chkManejaAutoservicio,
                    _chkManejaNomina, _chkManejaEstacionamiento, _chkManejaLavanderia, _chkUsaPuntoVenta,
                    _chkManejaFarmacia, _chkUsaCrm, _chkManejaCartaPorte, _chkManejaContabilidad, _chkManejaBancos
                })
                {
                    // Controls that are still null are skipped, so the property only returns
                    // checkboxes that have actually been built.
                    if (control != null) yield return control;
                }
            }
        }

        private void ConstruirTabModulos()
        {
            // The Módulos tab uses AutoScroll because its rows go below the visible height of the
            // tab control.
            _tabModulos = new XtraTabPage { Name = "tabModulos", Text = "Módulos", AutoScroll = true };

            _chkManejaProduccion = new CheckEdit
            {
                Name = "chkManejaProduccion",
                Location = new Point(16, 20),
                Size = new Size(620, 22)
            };
            _chkManejaProduccion.Properties.Caption =
                "Maneja producción (si no, Producción no aparece ni en el selector ni en el menú)";

            _chkUsaRestaurante = new CheckEdit
            {
                Name = "chkUsaRestaurante",
                Location = new Point(16, 50),
                Size = new Size(620, 22)
            };
            _chkUsaRestaurante.Properties.Caption =
                "Usa restaurante (si no, Restaurante no aparece ni en el selector ni en el menú)";

            _chkManejaFranquicias = new CheckEdit
            {
                Name = "chkManejaFranquicias",
                Location = new Point(16, 80),
                Size = new Size(620, 22)
            };
            _chkManejaFranquicias.Properties.Caption =
                "Maneja franquicias (muestra el botón \"Franquicias\" en el ribbon)";

            _chkManejaAutoservicio = new CheckEdit
            {
                Name = "chkManejaAutoservicio",
                Location = new Point(16, 110),
                Size = new Size(620, 22)
            };
            _chkManejaAutoservicio.Properties.Caption =
                "Maneja autoservicio (si no, el Kiosko no aparece ni en el selector ni en el menú)";

            // En vivo: cada cambio se guarda al instante.
            _chkManejaProduccion.CheckedChanged += (_, _) =>
            {
                // The loading flag is tested before the permission check. Reversing them would pop
                // a permission prompt for every checkbox that CargarModulos sets.
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_PRODUCCION", _chkManejaProduccion.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo prod: " + e2.Message); }
            };
            _chkUsaRestaurante.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_RESTAURANTE", _chkUsaRestaurante.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo rest: " + e2.Message); }
            };
            _chkManejaFranquicias.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_FRANQUICIAS", _chkManejaFranquicias.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo franq: " + e2.Message); }
            };
            _chkManejaAutoservicio.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_AUTOSERVICIO", _chkManejaAutoservicio.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo autoserv: " + e2.Message); }
            };

            _chkManejaNomina = new CheckEdit
            {
                Name = "chkManejaNomina",
                Location = new Point(16, 140),
                Size = new Size(620, 22)
            };
            _chkManejaNomina.Properties.Caption =
                "Maneja nómina (si no, Nóminas no aparece ni en el selector, ni en el ribbon, ni en el menú)";
            _chkManejaNomina.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_NOMINA", _chkManejaNomina.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo nomina: " + e2.Message); }
            };

            _chkManejaEstacionamiento = new CheckEdit
            {
                Name = "chkManejaEstacionamiento",
                Location = new Point(16, 170),
                Size = new Size(620, 22)
            };
            _chkManejaEstacionamiento.Properties.Caption =
                "Maneja estacionamiento (si no, Estacionamiento no aparece ni en el selector ni en el menú)";
            _chkManejaEstacionamiento.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_ESTACIONAMIENTO", _chkManejaEstacionamiento.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo estac: " + e2.Message); }
            };

            _chkManejaLavanderia = new CheckEdit
            {
                Name = "chkManejaLavanderia",
                Location = new Point(16, 196),
                Size = new Size(620, 22)
            };
            _chkManejaLavanderia.Properties.Caption =
                "Maneja lavandería / tintorería (si no, Lavandería no aparece ni en el selector ni en el menú)";
            _chkManejaLavanderia.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_LAVANDERIA", _chkManejaLavanderia.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo lavanderia: " + e2.Message); }
            };

            _chkUsaPuntoVenta = new CheckEdit
            {
                Name = "chkUsaPuntoVenta",
                Location = new Point(16, 226),
                Size = new Size(620, 22)
            };
            _chkUsaPuntoVenta.Properties.Caption =
                "Usa punto de venta (si no, Punto de Venta no aparece en el selector: por ejemplo, un restaurante que cobra desde las mesas)";
            _chkUsaPuntoVenta.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_PUNTO_VENTA", _chkUsaPuntoVenta.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo pos: " + e2.Message); }
            };

            _chkManejaFarmacia = new CheckEdit
            {
                Name = "chkManejaFarmacia",
                Location = new Point(16, 256),
                Size = new Size(620, 22)
            };
            _chkManejaFarmacia.Properties.Caption =
                "Maneja farmacia (si no, desaparece Farmacia del menú, el punto de venta NO pide receta y NO se escribe el libro COFEPRIS)";
            _chkManejaFarmacia.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;

                // Apagarla deja vender sin receta y sin libro COFEPRIS: se confirma antes.
                if (!_chkManejaFarmacia.Checked &&
                    XtraMessageBox.Show(this,
                        "Con Farmacia apagada, los artículos marcados «Pide receta» se venden SIN receta y sus movimientos no se asientan en el libro de control COFEPRIS. ¿Apagarla?",
                        "Farmacia",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    // A refused confirmation reloads the stored state, which puts the checkbox
                    // back on without saving anything.
                    RevertirModulos();
                    return;
                }

                try { GuardarModulo("MODULO_FARMACIA", _chkManejaFarmacia.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo farmacia: " + e2.Message); }
            };

            _chkManejaCartaPorte = new CheckEdit
            {
                Name = "chkManejaCartaPorte",
                Location = new Point(16, 286),
                Size = new Size(620, 22)
            };
            _chkManejaCartaPorte.Properties.Caption =
                "Maneja Carta Porte - transporta mercancía por carretera (si no, desaparece Carta Porte de Ventas › Facturas)";
            _chkManejaCartaPorte.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_CARTA_PORTE", _chkManejaCartaPorte.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo carta porte: " + e2.Message); }
            };

            _chkUsaCrm = new CheckEdit
            {
                Name = "chkUsaCrm",
                Location = new Point(16, 316),
                Size = new Size(620, 22)
            };
            _chkUsaCrm.Properties.Caption =
                "Usa CRM - prospectos y oportunidades (si no, desaparece Prospectos del menú y del selector, y la cotización no pregunta «¿Cliente o prospecto?»)";
            _chkUsaCrm.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_CRM", _chkUsaCrm.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo crm: " + e2.Message); }
            };

            // Días sin tocar un prospecto para que lo marquen «se está enfriando»; 0 lo apaga.
            spnCrmDiasSinActividad = new SpinEdit { Name = "spnCrmDiasSinActividad", Width = 70 };
            // The spin editor accepts whole days from 0 to 365. 0 turns the warning off, and it
            // starts at 7 until something else sets it.
            spnCrmDiasSinActividad.Properties.IsFloatValue = false;
            spnCrmDiasSinActividad.Properties.MinValue = 0;
            spnCrmDiasSinActividad.Properties.MaxValue = 365;
            spnCrmDiasSinActividad.Properties.Mask.EditMask = "d";
            spnCrmDiasSinActividad.Properties.Mask.UseMaskAsDisplayFormat = true;
            spnCrmDiasSinActividad.Value = 7;
            spnCrmDiasSinActividad.ToolTip = "Un prospecto ABIERTO sin llamadas, visitas ni cotizaciones en más de estos días sale marcado «se está enfriando» en el tablero y en la agenda. 0 = sin aviso; 7 de fábrica. Se guarda con el botón Guardar, para las cajas de «Aplicar a».";

            var filaCrmDias = new FlowLayoutPanel
            {
                Name = "filaCrmDias",
                Location = new Point(36, 342),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Color.Transparent
            };
            filaCrmDias.Controls.Add(new LabelControl
            {
                Text = "Días sin actividad para avisar (0 = sin aviso):",
                Margin = new Padding(0, 4, 6, 0)
            });
            filaCrmDias.Controls.Add(spnCrmDiasSinActividad);

            _chkManejaContabilidad = new CheckEdit
            {
                Name = "chkManejaContabilidad",
                Location = new Point(16, 372),
                Size = new Size(620, 22),
                ToolTip = "Con la casilla desmarcada desaparecen el grupo Contabilidad del menú y «Categorías de tiendas (contabilidad)» de Catálogos. Las pólizas que ya se escriben (contabilización automática, gastos, nómina, producción, bancos) se siguen escribiendo. Sin capturar, se enciende sola si ya hay pólizas, periodos, saldos iniciales o activos fijos."
            };
            _chkManejaContabilidad.Properties.Caption = "Maneja contabilidad (si no, Contabilidad no aparece en el menú)";
            _chkManejaContabilidad.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_CONTABILIDAD", _chkManejaContabilidad.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo contabilidad: " + e2.Message); }
            };

            _chkManejaBancos = new CheckEdit
            {
                Name = "chkManejaBancos",
                Location = new Point(16, 402),
                Size = new Size(620, 22),
                ToolTip = "Con la casilla desmarcada desaparece el grupo Bancos del menú (cheques, depósitos, compras de saldo y conciliación). «Cuentas bancarias» se queda en Catálogos: la usan las formas de pago y los pagos a proveedores. Sin capturar, se enciende sola si ya hay cheques, depósitos, compras de saldo o movimientos de estado de cuenta."
            };
            _chkManejaBancos.Properties.Caption = "Maneja bancos - cheques, depósitos y conciliación (si no, Bancos no aparece en el menú)";
            _chkManejaBancos.CheckedChanged += (_, _) =>
            {
                if (_cargandoModulos || !PermiteCambiarModulo()) return;
                try { GuardarModulo("MODULO_BANCOS", _chkManejaBancos.Checked); }
                catch (Exception e2) { AppLogger.Debug("[ConfiguracionFrm] modulo bancos: " + e2.Message); }
            };

            var lblNota = new LabelControl
            {
                Location = new Point(16, 436),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(620, 48),
                Text = "Por defecto todos están apagados, salvo Punto de venta; Farmacia, Carta Porte, CRM, Contabilidad y Bancos se encienden solos si ya hay recetas, controlados, Cartas Porte, prospectos, pólizas o movimientos de banco. El cambio se guarda al instante, para las cajas que diga «Aplicar a» (abajo), y se refleja al regresar al selector / reabrir el menú. Los días del CRM se guardan con el botón Guardar."
            };

            _tabModulos.Controls.Add(_chkManejaProduccion);
            _tabModulos.Controls.Add(_chkUsaRestaurante);
            _tabModulos.Controls.Add(_chkManejaFranquicias);
            _tabModulos.Controls.Add(_chkManejaAutoservicio);
            _tabModulos.Controls.Add(_chkManejaNomina);
            _tabModulos.Controls.Add(_chkManejaEstacionamiento);
            _tabModulos.Controls.Add(_chkManejaLavanderia);
            _tabModulos.Controls.Add(_chkUsaPuntoVenta);
            _tabModulos.Controls.Add(_chkManejaFarmacia);
            _tabModulos.Controls.Add(_chkManejaCartaPorte);
            _tabModulos.Controls.Add(_chkUsaCrm);
            _tabModulos.Controls.Add(filaCrmDias);
            _tabModulos.Controls.Add(_chkManejaContabilidad);
            _tabModulos.Controls.Add(_chkManejaBancos);
            _tabModulos.Controls.Add(lblNota);
            tabControl.TabPages.Add(_tabModulos);
        }

        private void CargarModulos()
        {
            // While this flag is set, every module CheckedChanged handler returns early. Loading
            // the saved values therefore never asks for permission, never shows the Farmacia
            // warning and never writes the same values back.
            _cargandoModulos = true;
            try
            {
                _chkManejaProduccion.Checked = ModulosConfig.ManejaProduccion;
                _chkUsaRestaurante.Checked = ModulosConfig.UsaRestaurante;
                _chkManejaFranquicias.Checked = ModulosConfig.ManejaFranquicias;
                _chkManejaAutoservicio.Checked = ModulosConfig.ManejaAutoservicio;
                _chkManejaNomina.Checked = ModulosConfig.ManejaNomina;
                _chkManejaEstacionamiento.Checked = ModulosConfig.ManejaEstacionamiento;
                _chkManejaLavanderia.Checked = ModulosConfig.ManejaLavanderia;
                _chkUsaPuntoVenta.Checked = ModulosConfig.UsaPuntoVenta;
                // The menu cache is invalidated partway through the load, after Punto de venta and
                // before Farmacia, CRM, Carta Porte, Contabilidad and Bancos are read. Keep those
                // last reads after this call if the lines are reordered.
                ModulosMenu.InvalidarCache();
                _chkManejaFarmacia.Checked = ModulosConfig.ManejaFarmacia;
                _chkUsaCrm.Checked = ModulosConfig.UsaCrm;
                _chkManejaCartaPorte.Checked = ModulosConfig.ManejaCartaPorte;
                _chkManejaContabilidad.Checked = ModulosConfig.ManejaContabilidad;
                _chkManejaBancos.Checked = ModulosConfig.ManejaBancos;
            }
            catch (Exception ex) { AppLogger.Debug("[ConfiguracionFrm] " + ex.Message); }
            finally { _cargandoModulos = false; }
        }

        // Encender o apagar un módulo pide permiso. Si no se tiene, el control
        // vuelve a lo guardado y, de paso, no corre el aviso de Farmacia.
        private bool PermiteCambiarModulo()
        {
            // Permission is asked on every single toggle, not once per window. A refusal reloads
            // all module checkboxes from storage, not just the one that changed.
            if (RoleGuard.RequirePermission(this, "FUNC_CFG_MODULOS", "Encender o apagar un módulo del sistema"))
                return true;
            RevertirModulos();
            return false;
        }

        // Vuelve los controles de Módulos a lo guardado. En el evento el control ya
        // está con el valor nuevo y hay que volver a ponerlo; CargarModulos carga con
        // el CheckedChanged anulado, así que atrapa todos y no vuelve a escribir.
        private void RevertirModulos()
        {
            // BeginInvoke defers the reload until the current CheckedChanged handler has returned,
            // so the checkbox is not reset while its own event is still running. Before the handle
            // exists nothing is queued, so the reload runs at once.
            if (IsHandleCreated) BeginInvoke(new Action(CargarModulos));
            else CargarModulos();
        }

        // Alcance de «Aplicar a» para los módulos; sin él se escribe directo.
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal Func<AlcanceConfiguracion.Alcance> AlcanceDeModulos { get; set; }

        // Sin alcance se escribe directo con ModulosConfig.Escribir. Con alcance pasa por
        // «Aplicar a»; si no se confirma, los controles vuelven a lo guardado.
        private void GuardarModulo(string clave, bool valor)
        {
            // When no scope provider is set, the value is written straight away with no «Aplicar
            // a» step.
            if (AlcanceDeModulos == null)
            {
                ModulosConfig.Escribir(clave, valor);
                return;
            }

            // In scoped mode the value goes through as the text "TRUE"/"FALSE". The cotización and
            // report keys in this form use "1"/"0" instead, so do not mix the two formats.
            var cambios = new[] { new KeyValuePair<string, string>(clave, valor ? "TRUE" : "FALSE") };
            // The owner window is whatever form currently holds the Punto de venta checkbox. It is
            // null when that checkbox is on no form.
            bool confirmado = AlcanceConfigUi.Guardar(_chkUsaPuntoVenta?.FindForm(), cambios, AlcanceDeModulos(),
                "Configuración → Módulos", null, out _);
            // The cache is invalidated whether or not the user confirmed. A cancelled change is
            // then undone by RevertirModulos reading storage again.
            ModulosMenu.InvalidarCache();
            if (!confirmado) RevertirModulos();
        }

        private void CargarBaseDatos()
        {
            txtServidor.Text   = AppConfig.Servidor;
            txtBaseDatos.Text  = AppConfig.BaseDatos;
            bool winAuth = AppConfig.WindowsAuth;
            chkWindowsAuth.Checked = winAuth;

            // Autenticación Windows: los campos de usuario/contraseña no aplican, así
            // que se dejan vacíos.
            txtUsuarioDB.Text  = winAuth ? "" : AppConfig.UsuarioDB;
            // With Windows authentication the stored user and password are not shown. Saving in
            // that mode writes the blank fields back.
            txtPasswordDB.Text = winAuth ? "" : AppConfig.PasswordDB;

            ActualizarEstadoAuth(winAuth);
        }

        // ===============================================================
        // Guardar / Cancelar
        // ===============================================================
        private void btnGuardar_Click(object sender, EventArgs e)
        {
            if (!ValidarCampos()) return;

            // In this mode ConexionGuardada becomes true only after the connection string has been
            // written successfully. A failure returns before the cash-register offer and leaves
            // the window open.
            if (SoloConexion)
            {
                // Modo "conectarse a otra base": se escribe SOLO la cadena de conexión.
                try { GuardarCadenaConexion(); ConexionGuardada = true; }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("Error al guardar la conexión: " + ex.Message,
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Ofrece elegir la caja de esta computadora en la base recién conectada.
                var central = CajaTrasConexion.Ofrecer(this, AppConfig.GetConnectionString(),
                    CajaTrasConexion.BaseConCajas, FrmElegirCaja.Elegir);
                // The summary is kept in ResumenGuardado so a caller can show it after this window
                // closes, for example when started from the startup selector.
                ResumenGuardado = "La conexión quedó guardada. " + central;
                // En el arranque se cierra sin preguntar; en el menú se pregunta
                // si reiniciar ahora.
                if (ReiniciaElArranque)
                {
                    Close();
                    return;
                }
                bool reiniciar = XtraMessageBox.Show(this,
                    ResumenGuardado + "\n\nIxriZo debe reiniciarse para preparar la " +
                    "base de datos con la conexión nueva y trabajar con la caja de esta " +
                    "computadora en ella. ¿Desea reiniciar ahora?",
                    "Guardado", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
                // The window is closed before the restart is requested, so the form is not left
                // open during the restart.
                Close();
                if (reiniciar) ReinicioApp.Reiniciar(null);
                return;
            }

            try
            {
                // The connection string is written before the other settings. If it throws, none
                // of the settings below are saved and the error message is shown.
                GuardarCadenaConexion();
                var cfg = new IxriZo.Configuracion.ConfigService();
                cfg.Set("GEN_RAZON_SOCIAL", txtEmpresa.Text.Trim());
                cfg.Set("COTIZACIONES_VENDER_SOLO_UNA_VEZ", chkVenderSoloUnaVez.Checked ? "1" : "0");

                // Only these four modules are written on Guardar. The rest are stored only by
                // their CheckedChanged handlers at the moment they change.
                ModulosConfig.SetManejaProduccion(_chkManejaProduccion.Checked);
                ModulosConfig.SetUsaRestaurante(_chkUsaRestaurante.Checked);
                ModulosConfig.SetManejaFranquicias(_chkManejaFranquicias.Checked);
                ModulosConfig.SetManejaAutoservicio(_chkManejaAutoservicio.Checked);
                cfg.Set("CRM_DIAS_SIN_ACTIVIDAD", ((int)spnCrmDiasSinActividad.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));

                GuardarTicketsFormatos();
                // The issuer cache is dropped after the other writes so its next read picks up the
                // newly saved configuration.
                IxriZo.CFDI.EmisorConfig.Invalidar();

                XtraMessageBox.Show("Configuración guardada correctamente.\n\nAlgunos cambios requieren reiniciar la aplicación.",
                    "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al guardar: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---- Escritura de la cadena de conexión ----

        // Escribe la cadena de conexión y avisa del cambio.
        private void GuardarCadenaConexion()
        {
            AppConfig.SetBaseDatos(
                txtServidor.Text.Trim(),
                txtBaseDatos.Text.Trim(),
                chkWindowsAuth.Checked,
                txtUsuarioDB.Text.Trim(),
                txtPasswordDB.Text);

            // After the new connection values are written, the shared connection string is
            // reloaded so code using ConexionCentral sees them.
            ConexionCentral.RecargarCadenaConexion();
        }

        private void btnProbarConexion_Click(object sender, EventArgs e)
        {
            memoConexionLog.Text = "Probando conexión...\n";
            // DoEvents lets the "Probando..." text paint before Open blocks the UI thread, which
            // can take up to the 10-second ConnectTimeout.
            Application.DoEvents();

            try
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource     = txtServidor.Text.Trim(),
                    InitialCatalog = txtBaseDatos.Text.Trim(),
                    IntegratedSecurity = chkWindowsAuth.Checked,
                    TrustServerCertificate = true,
                    ConnectTimeout = 10
                };
                // User and password are set only for SQL authentication. With Windows
                // authentication IntegratedSecurity alone identifies the user.
                if (!chkWindowsAuth.Checked)
                {
                    builder.UserID   = txtUsuarioDB.Text.Trim();
                    builder.Password = txtPasswordDB.Text;
                }

                // The connection is opened only to prove the settings work and is disposed at the
                // end of the try block. Nothing is saved by this test.
                using var conn = new SqlConnection(builder.ConnectionString);
                conn.Open();

                memoConexionLog.Text += $"✓ Conexión exitosa.\n" +
                    $"Servidor: {conn.DataSource}\n" +
                    $"Base de datos: {conn.Database}\n" +
                    $"Versión SQL Server: {conn.ServerVersion}";
            }
            catch (Exception ex)
            {
                memoConexionLog.Text += $"✗ Error: {ex.Message}";
            }
        }

        // ===============================================================
        // PROBAR CERTIFICADO CSD
        // ===============================================================
        private void btnProbarCSD_Click(object sender, EventArgs e)
        {
            var rutaCER = txtRutaCER.Text.Trim();
            var rutaKEY = txtRutaKEY.Text.Trim();
            var password = txtPasswordKEY.Text;

            // An empty path fails File.Exists just like a wrong one, so blank fields get the same
            // "does not exist" warning.
            if (!File.Exists(rutaCER))
            { Warn("El archivo .cer no existe."); return; }
            if (!File.Exists(rutaKEY))
            { Warn("El archivo .key no existe."); return; }

            try
            {
                var sello = new LormeVan.SelloDigital();
                // The result distinguishes a wrong password or mismatched pair (false) from a
                // validation failure that throws, which is reported with its message.
                var valido = SelloDigital.validarCERKEY(rutaCER, rutaKEY, password);

                if (valido)
                {
                    XtraMessageBox.Show("✓ El certificado CSD y la clave privada son válidos.",
                        "CSD Válido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    XtraMessageBox.Show("✗ El certificado o la clave privada no son válidos.\nVerifique la contraseña.",
                        "CSD Inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al validar CSD: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ===============================================================
        // BUSCADORES DE ARCHIVOS
        // ===============================================================
        private void btnBuscarCER_Click(object sender, EventArgs e) => BuscarArchivo(txtRutaCER, "Certificado CSD (*.cer)|*.cer");
        private void btnBuscarKEY_Click(object sender, EventArgs e) => BuscarArchivo(txtRutaKEY, "Clave privada (*.key)|*.key");

        private static void BuscarArchivo(TextEdit campo, string filtro)
        {
            using var dlg = new OpenFileDialog { Filter = filtro };
            if (dlg.ShowDialog() == DialogResult.OK)
                campo.Text = dlg.FileName;
        }

        private void chkWindowsAuth_CheckedChanged(object sender, EventArgs e)
            => ActualizarEstadoAuth(chkWindowsAuth.Checked);

        private void ActualizarEstadoAuth(bool winAuth)
        {
            txtUsuarioDB.Enabled  = !winAuth;
            txtPasswordDB.Enabled = !winAuth;
            lblUsuarioDB.Enabled  = !winAuth;
            lblPasswordDB.Enabled = !winAuth;
        }

        private void btnCancelar_Click(object sender, EventArgs e) => Close();

        private bool ValidarCampos()
        {
            // The company name is required only in full mode, because in connection-only mode the
            // General tab has been removed. Server and database name are required in both modes.
            if (!SoloConexion && string.IsNullOrWhiteSpace(txtEmpresa.Text))
            { Warn("Ingrese el nombre de la empresa."); tabControl.SelectedTabPage = tabGeneral; txtEmpresa.Focus(); return false; }
            if (string.IsNullOrWhiteSpace(txtServidor.Text))
            { Warn("Ingrese el servidor de base de datos."); tabControl.SelectedTabPage = tabBaseDatos; txtServidor.Focus(); return false; }
            if (string.IsNullOrWhiteSpace(txtBaseDatos.Text))
            { Warn("Ingrese el nombre de la base de datos."); tabControl.SelectedTabPage = tabBaseDatos; txtBaseDatos.Focus(); return false; }
            return true;
        }

        private static void Warn(string msg) =>
            XtraMessageBox.Show(msg, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // ===============================================================
        // PESTAÑA TICKETS/FORMATOS — encabezado de reportes PDF
        // ===============================================================
        private const string TextoFuentePorDocumento = "(la de cada documento)";

        private void CargarTicketsFormatos()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                txtRptEmpresa.Text = cfg.Get("RPT_NOMBRE_EMPRESA");
                txtRptSubtitulo.Text = cfg.Get("RPT_SUBTITULO");
                txtRptDireccion.Text = cfg.Get("RPT_DIRECCION");
                txtRptTelefono.Text = cfg.Get("RPT_TELEFONO");
                txtRptLogoPath.Text = cfg.Get("RPT_LOGO_PATH");
                memoRptPie.Text = cfg.Get("RPT_PIE_PAGINA");
                // Any stored value other than "0" counts as on, so a missing or empty key leaves
                // these options checked. The cotización option works the other way: only "1" turns
                // it on.
                chkRptIncluirCajaTienda.Checked = cfg.Get("RPT_INCLUIR_CAJA_TIENDA") != "0";
                chkRptIncluirUsuario.Checked = cfg.Get("RPT_INCLUIR_USUARIO") != "0";
                chkRptIncluirFecha.Checked = cfg.Get("RPT_INCLUIR_FECHA_EXPORTACION") != "0";
                chkRptFormatoNaturaleza.Checked = cfg.Get("RPT_FORMATO_NATURALEZA") != "0";
                var orientacion = cfg.Get("RPT_ORIENTACION");
                // Any stored value other than "Horizontal", including an empty one, shows
                // Vertical. Saving normalises the value the same way, so only these two values are
                // ever written.
                cmbRptOrientacion.Text = orientacion == "Horizontal" ? "Horizontal" : "Vertical";
                // The fallback colours are the same as the designer defaults of the two panels, so
                // an empty or unreadable value looks the same as a setting that was never changed.
                panelColorFondo.BackColor = ParseHexColor(cfg.Get("RPT_COLOR_CABECERA_FONDO"), Color.FromArgb(46, 95, 163));
                panelColorTexto.BackColor = ParseHexColor(cfg.Get("RPT_COLOR_CABECERA_TEXTO"), Color.White);

                // The first font item stands for an empty RPT_FUENTE: each document keeps its own.
                cmbRptFuente.Properties.Items.Add(TextoFuentePorDocumento);
                cmbRptFuente.Properties.Items.AddRange(IxriZo.Reportes.EstiloImpreso.FamiliasInstaladas().ToArray());
                string fuente = cfg.Get("RPT_FUENTE").Trim();
                // A stored font that is not installed joins the list, so saving keeps it.
                if (fuente.Length > 0 && !cmbRptFuente.Properties.Items.Contains(fuente)) cmbRptFuente.Properties.Items.Add(fuente);
                cmbRptFuente.Text = fuente.Length == 0 ? TextoFuentePorDocumento : fuente;
                cmbRptMarcaAguaTipo.Text = MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerTipo(cfg.Get("RPT_MARCA_AGUA_TIPO")));
                txtRptMarcaAguaTexto.Text = cfg.Get("RPT_MARCA_AGUA_TEXTO");
                cmbRptMarcaAguaIntensidad.Text = MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerIntensidad(cfg.Get("RPT_MARCA_AGUA_INTENSIDAD")));
                txtRptFirmasPoliza.Text = cfg.Get("CONT_POLIZA_FIRMAS");
                txtRptFirmasAcuse.Text = cfg.Get("INV_ACUSE_FIRMAS");
                txtRptFirmasProduccion.Text = cfg.Get("PROD_DOC_FIRMAS");
            }
            catch (Exception ex) { AppLogger.Debug("[ConfiguracionFrm] " + ex.Message); }
        }

        private void GuardarTicketsFormatos()
        {
            var cfg = new IxriZo.Configuracion.ConfigService();
            cfg.Set("RPT_NOMBRE_EMPRESA", txtRptEmpresa.Text.Trim());
            cfg.Set("RPT_SUBTITULO", txtRptSubtitulo.Text.Trim());
            cfg.Set("RPT_DIRECCION", txtRptDireccion.Text.Trim());
            cfg.Set("RPT_TELEFONO", txtRptTelefono.Text.Trim());
            cfg.Set("RPT_LOGO_PATH", txtRptLogoPath.Text.Trim());
            cfg.Set("RPT_PIE_PAGINA", memoRptPie.Text.Trim());
            cfg.Set("RPT_INCLUIR_CAJA_TIENDA", chkRptIncluirCajaTienda.Checked ? "1" : "0");
            cfg.Set("RPT_INCLUIR_USUARIO", chkRptIncluirUsuario.Checked ? "1" : "0");
            cfg.Set("RPT_INCLUIR_FECHA_EXPORTACION", chkRptIncluirFecha.Checked ? "1" : "0");
            cfg.Set("RPT_ORIENTACION", cmbRptOrientacion.Text.Trim() == "Horizontal" ? "Horizontal" : "Vertical");
            cfg.Set("RPT_COLOR_CABECERA_FONDO", ColorToHex(panelColorFondo.BackColor));
            cfg.Set("RPT_COLOR_CABECERA_TEXTO", ColorToHex(panelColorTexto.BackColor));
            cfg.Set("RPT_FORMATO_NATURALEZA", chkRptFormatoNaturaleza.Checked ? "1" : "0");
            cfg.Set("RPT_FUENTE", cmbRptFuente.Text.Trim() == TextoFuentePorDocumento ? string.Empty : cmbRptFuente.Text.Trim());
            cfg.Set("RPT_MARCA_AGUA_TIPO", MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerTipo(cmbRptMarcaAguaTipo.Text)));
            cfg.Set("RPT_MARCA_AGUA_TEXTO", MarcaAguaImpresa.LimpiarTexto(txtRptMarcaAguaTexto.Text));
            cfg.Set("RPT_MARCA_AGUA_INTENSIDAD", MarcaAguaImpresa.Guardar(MarcaAguaImpresa.LeerIntensidad(cmbRptMarcaAguaIntensidad.Text)));
            cfg.Set("CONT_POLIZA_FIRMAS", txtRptFirmasPoliza.Text.Trim());
            cfg.Set("INV_ACUSE_FIRMAS", txtRptFirmasAcuse.Text.Trim());
            cfg.Set("PROD_DOC_FIRMAS", txtRptFirmasProduccion.Text.Trim());

            // The report-format cache is refreshed after all the keys above are written, so report
            // output uses the new values.
            IxriZo.Reportes.FormatoReporteConfig.Refrescar();
        }

        private void btnCambiarColorFondo_Click(object sender, EventArgs e)
        {
            using var dlg = new ColorDialog { Color = panelColorFondo.BackColor, FullOpen = true };
            if (dlg.ShowDialog() == DialogResult.OK) panelColorFondo.BackColor = dlg.Color;
        }

        private void btnCambiarColorTexto_Click(object sender, EventArgs e)
        {
            using var dlg = new ColorDialog { Color = panelColorTexto.BackColor, FullOpen = true };
            if (dlg.ShowDialog() == DialogResult.OK) panelColorTexto.BackColor = dlg.Color;
        }

        private void btnBuscarLogoRpt_Click(object sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Imágenes (*.png;*.jpg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos los archivos|*.*",
                Title = "Seleccionar logo"
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                txtRptLogoPath.Text = dlg.FileName;
        }

        private static Color ParseHexColor(string hex, Color fallback)
        {
            try
            {
                // ColorTranslator.FromHtml also accepts colour names. A value it cannot parse
                // throws, is logged, and the fallback is used. A blank value goes straight to the
                // fallback.
                if (!string.IsNullOrWhiteSpace(hex)) return ColorTranslator.FromHtml(hex.Trim());
            }
            catch (Exception ex) { AppLogger.Debug("[ConfiguracionFrm] " + ex.Message); }
            return fallback;
        }

        /// <summary>
        /// Only RGB is written; alpha is dropped. For example, Color.FromArgb(46, 95, 163) is
        /// stored as "#2E5FA3".
        /// </summary>
        private static string ColorToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        private void simpleButton1_Click(object sender, EventArgs e)
        {
            var frm = new FrmCrearBaseDatos();
            frm.ShowDialog(this);
        }

        private void simpleButton2_Click(object sender, EventArgs e)
        {
            if (SoloConexion) return;
            var frm = new DatabaseSetupForm();
            frm.ShowDialog(this);
        }

        /// <summary>
        /// Only the designer container is disposed here. Controls created in code are disposed
        /// through their parent controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tabControl = new XtraTabControl();
            tabGeneral = new XtraTabPage();
            tabCotizaciones = new XtraTabPage();
            tabTicketsFormatos = new XtraTabPage();
            lblRptSecEncabezado = new LabelControl();
            lblRptEmpresa = new LabelControl();
            txtRptEmpresa = new TextEdit();
            lblRptSubtitulo = new LabelControl();
            txtRptSubtitulo = new TextEdit();
            lblRptDireccion = new LabelControl();
            txtRptDireccion = new TextEdit();
            lblRptTelefono = new LabelControl();
            txtRptTelefono = new TextEdit();
            lblRptLogo = new LabelControl();
            txtRptLogoPath = new TextEdit();
            btnBuscarLogoRpt = new SimpleButton();
            lblRptPie = new LabelControl();
            memoRptPie = new MemoEdit();
            lblRptSecInfo = new LabelControl();
            chkRptIncluirCajaTienda = new CheckEdit();
            chkRptIncluirUsuario = new CheckEdit();
            chkRptIncluirFecha = new CheckEdit();
            chkRptFormatoNaturaleza = new CheckEdit();
            lblRptOrientacion = new LabelControl();
            cmbRptOrientacion = new ComboBoxEdit();
            lblRptSecColores = new LabelControl();
            lblRptColorFondo = new LabelControl();
            panelColorFondo = new Panel();
            btnCambiarColorFondo = new SimpleButton();
            lblRptColorTexto = new LabelControl();
            panelColorTexto = new Panel();
            btnCambiarColorTexto = new SimpleButton();
            lblRptSecPersonalizacion = new LabelControl();
            tlpRptPersonalizacion = new TableLayoutPanel();
            lblRptFuente = new LabelControl();
            cmbRptFuente = new ComboBoxEdit();
            lblRptMarcaAguaTipo = new LabelControl();
            cmbRptMarcaAguaTipo = new ComboBoxEdit();
            lblRptMarcaAguaTexto = new LabelControl();
            txtRptMarcaAguaTexto = new TextEdit();
            lblRptMarcaAguaIntensidad = new LabelControl();
            cmbRptMarcaAguaIntensidad = new ComboBoxEdit();
            lblRptFirmasPoliza = new LabelControl();
            txtRptFirmasPoliza = new TextEdit();
            lblRptFirmasAcuse = new LabelControl();
            txtRptFirmasAcuse = new TextEdit();
            lblRptFirmasProduccion = new LabelControl();
            txtRptFirmasProduccion = new TextEdit();
            chkVenderSoloUnaVez = new CheckEdit();
            memoTicketPie = new MemoEdit();
            lblTicketPie = new LabelControl();
            txtIVA = new TextEdit();
            lblIVA = new LabelControl();
            cmbMoneda = new ComboBoxEdit();
            lblMoneda = new LabelControl();
            txtTelefono = new TextEdit();
            lblTelefono = new LabelControl();
            txtDireccion = new TextEdit();
            lblDireccion = new LabelControl();
            txtRFC_Gen = new TextEdit();
            lblRFC_Gen = new LabelControl();
            txtEmpresa = new TextEdit();
            lblEmpresa = new LabelControl();
            tabCFDI = new XtraTabPage();
            btnProbarCSD = new SimpleButton();
            txtPasswordPAC = new TextEdit();
            lblPasswordPAC = new LabelControl();
            txtUsuarioPAC = new TextEdit();
            lblUsuarioPAC = new LabelControl();
            txtUrlPAC = new TextEdit();
            lblUrlPAC = new LabelControl();
            txtPasswordKEY = new TextEdit();
            lblPasswordKEY = new LabelControl();
            btnBuscarKEY = new SimpleButton();
            txtRutaKEY = new TextEdit();
            lblRutaKEY = new LabelControl();
            btnBuscarCER = new SimpleButton();
            txtRutaCER = new TextEdit();
            lblRutaCER = new LabelControl();
            txtLugarExpedicion = new TextEdit();
            lblLugarExpedicion = new LabelControl();
            cmbRegimenFiscal = new ComboBoxEdit();
            lblRegimenFiscal = new LabelControl();
            txtRazonSocial = new TextEdit();
            lblRazonSocial = new LabelControl();
            txtRFC = new TextEdit();
            lblRFC = new LabelControl();
            tabBaseDatos = new XtraTabPage();
            simpleButton2 = new SimpleButton();
            simpleButton1 = new SimpleButton();
            memoConexionLog = new MemoEdit();
            btnProbarConexion = new SimpleButton();
            txtPasswordDB = new TextEdit();
            lblPasswordDB = new LabelControl();
            txtUsuarioDB = new TextEdit();
            lblUsuarioDB = new LabelControl();
            chkWindowsAuth = new CheckEdit();
            txtBaseDatos = new TextEdit();
            lblBaseDatos = new LabelControl();
            txtServidor = new TextEdit();
            lblServidor = new LabelControl();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            labelControl1 = new LabelControl();
            ((ISupportInitialize)tabControl).BeginInit();
            tabControl.SuspendLayout();
            tabGeneral.SuspendLayout();
            ((ISupportInitialize)memoTicketPie.Properties).BeginInit();
            ((ISupportInitialize)txtIVA.Properties).BeginInit();
            ((ISupportInitialize)cmbMoneda.Properties).BeginInit();
            ((ISupportInitialize)txtTelefono.Properties).BeginInit();
            ((ISupportInitialize)txtDireccion.Properties).BeginInit();
            ((ISupportInitialize)txtRFC_Gen.Properties).BeginInit();
            ((ISupportInitialize)txtEmpresa.Properties).BeginInit();
            tabCFDI.SuspendLayout();
            ((ISupportInitialize)txtPasswordPAC.Properties).BeginInit();
            ((ISupportInitialize)txtUsuarioPAC.Properties).BeginInit();
            ((ISupportInitialize)txtUrlPAC.Properties).BeginInit();
            ((ISupportInitialize)txtPasswordKEY.Properties).BeginInit();
            ((ISupportInitialize)txtRutaKEY.Properties).BeginInit();
            ((ISupportInitialize)txtRutaCER.Properties).BeginInit();
            ((ISupportInitialize)txtLugarExpedicion.Properties).BeginInit();
            ((ISupportInitialize)cmbRegimenFiscal.Properties).BeginInit();
            ((ISupportInitialize)txtRazonSocial.Properties).BeginInit();
            ((ISupportInitialize)txtRFC.Properties).BeginInit();
            tabBaseDatos.SuspendLayout();
            tabCotizaciones.SuspendLayout();
            ((ISupportInitialize)chkVenderSoloUnaVez.Properties).BeginInit();
            tabTicketsFormatos.SuspendLayout();
            ((ISupportInitialize)txtRptEmpresa.Properties).BeginInit();
            ((ISupportInitialize)txtRptSubtitulo.Properties).BeginInit();
            ((ISupportInitialize)txtRptDireccion.Properties).BeginInit();
            ((ISupportInitialize)txtRptTelefono.Properties).BeginInit();
            ((ISupportInitialize)txtRptLogoPath.Properties).BeginInit();
            ((ISupportInitialize)memoRptPie.Properties).BeginInit();
            ((ISupportInitialize)chkRptIncluirCajaTienda.Properties).BeginInit();
            ((ISupportInitialize)chkRptIncluirUsuario.Properties).BeginInit();
            ((ISupportInitialize)chkRptIncluirFecha.Properties).BeginInit();
            ((ISupportInitialize)chkRptFormatoNaturaleza.Properties).BeginInit();
            ((ISupportInitialize)cmbRptOrientacion.Properties).BeginInit();
            tlpRptPersonalizacion.SuspendLayout();
            ((ISupportInitialize)cmbRptFuente.Properties).BeginInit();
            ((ISupportInitialize)cmbRptMarcaAguaTipo.Properties).BeginInit();
            ((ISupportInitialize)txtRptMarcaAguaTexto.Properties).BeginInit();
            ((ISupportInitialize)cmbRptMarcaAguaIntensidad.Properties).BeginInit();
            ((ISupportInitialize)txtRptFirmasPoliza.Properties).BeginInit();
            ((ISupportInitialize)txtRptFirmasAcuse.Properties).BeginInit();
            ((ISupportInitialize)txtRptFirmasProduccion.Properties).BeginInit();
            ((ISupportInitialize)memoConexionLog.Properties).BeginInit();
            ((ISupportInitialize)txtPasswordDB.Properties).BeginInit();
            ((ISupportInitialize)txtUsuarioDB.Properties).BeginInit();
            ((ISupportInitialize)chkWindowsAuth.Properties).BeginInit();
            ((ISupportInitialize)txtBaseDatos.Properties).BeginInit();
            ((ISupportInitialize)txtServidor.Properties).BeginInit();
            SuspendLayout();
            //
            // tabControl
            //
            tabControl.Location = new Point(12, 12);
            tabControl.Name = "tabControl";
            tabControl.SelectedTabPage = tabGeneral;
            tabControl.Size = new Size(760, 480);
            tabControl.TabIndex = 0;
            tabControl.TabPages.AddRange(new XtraTabPage[] { tabGeneral, tabCFDI, tabBaseDatos, tabCotizaciones, tabTicketsFormatos });
            //
            // tabGeneral
            //
            tabGeneral.Controls.Add(labelControl1);
            tabGeneral.Controls.Add(memoTicketPie);
            tabGeneral.Controls.Add(lblTicketPie);
            tabGeneral.Controls.Add(txtIVA);
            tabGeneral.Controls.Add(lblIVA);
            tabGeneral.Controls.Add(cmbMoneda);
            tabGeneral.Controls.Add(lblMoneda);
            tabGeneral.Controls.Add(txtTelefono);
            tabGeneral.Controls.Add(lblTelefono);
            tabGeneral.Controls.Add(txtDireccion);
            tabGeneral.Controls.Add(lblDireccion);
            tabGeneral.Controls.Add(txtRFC_Gen);
            tabGeneral.Controls.Add(lblRFC_Gen);
            tabGeneral.Controls.Add(txtEmpresa);
            tabGeneral.Controls.Add(lblEmpresa);
            tabGeneral.Name = "tabGeneral";
            tabGeneral.Size = new Size(758, 449);
            tabGeneral.Text = "Configuración General";
            //
            // memoTicketPie
            //
            memoTicketPie.Location = new Point(180, 221);
            memoTicketPie.Name = "memoTicketPie";
            memoTicketPie.Size = new Size(520, 80);
            memoTicketPie.TabIndex = 13;
            //
            // lblTicketPie
            //
            lblTicketPie.Location = new Point(16, 224);
            lblTicketPie.Name = "lblTicketPie";
            lblTicketPie.Size = new Size(67, 13);
            lblTicketPie.TabIndex = 12;
            lblTicketPie.Text = "Pie de Ticket:";
            //
            // txtIVA
            //
            txtIVA.Location = new Point(180, 183);
            txtIVA.Name = "txtIVA";
            txtIVA.Size = new Size(80, 28);
            txtIVA.TabIndex = 11;
            //
            // lblIVA
            //
            lblIVA.Location = new Point(16, 190);
            lblIVA.Name = "lblIVA";
            lblIVA.Size = new Size(38, 13);
            lblIVA.TabIndex = 10;
            lblIVA.Text = "IVA (%):";
            //
            // cmbMoneda
            //
            cmbMoneda.Location = new Point(180, 153);
            cmbMoneda.Name = "cmbMoneda";
            cmbMoneda.Properties.Items.AddRange(new object[] { "MXN", "USD", "EUR" });
            cmbMoneda.Size = new Size(120, 28);
            cmbMoneda.TabIndex = 9;
            cmbMoneda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lblMoneda
            //
            lblMoneda.Location = new Point(16, 156);
            lblMoneda.Name = "lblMoneda";
            lblMoneda.Size = new Size(46, 13);
            lblMoneda.TabIndex = 8;
            lblMoneda.Text = "Moneda:";
            //
            // txtTelefono
            //
            txtTelefono.Location = new Point(180, 119);
            txtTelefono.Name = "txtTelefono";
            txtTelefono.Size = new Size(200, 28);
            txtTelefono.TabIndex = 7;
            //
            // lblTelefono
            //
            lblTelefono.Location = new Point(16, 122);
            lblTelefono.Name = "lblTelefono";
            lblTelefono.Size = new Size(49, 13);
            lblTelefono.TabIndex = 6;
            lblTelefono.Text = "Teléfono:";
            //
            // txtDireccion
            //
            txtDireccion.Location = new Point(180, 85);
            txtDireccion.Name = "txtDireccion";
            txtDireccion.Size = new Size(520, 28);
            txtDireccion.TabIndex = 5;
            //
            // lblDireccion
            //
            lblDireccion.Location = new Point(16, 88);
            lblDireccion.Name = "lblDireccion";
            lblDireccion.Size = new Size(51, 13);
            lblDireccion.TabIndex = 4;
            lblDireccion.Text = "Dirección:";
            //
            // txtRFC_Gen
            //
            txtRFC_Gen.Location = new Point(180, 51);
            txtRFC_Gen.Name = "txtRFC_Gen";
            txtRFC_Gen.Size = new Size(200, 28);
            txtRFC_Gen.TabIndex = 3;
            //
            // lblRFC_Gen
            //
            lblRFC_Gen.Location = new Point(16, 54);
            lblRFC_Gen.Name = "lblRFC_Gen";
            lblRFC_Gen.Size = new Size(23, 13);
            lblRFC_Gen.TabIndex = 2;
            lblRFC_Gen.Text = "RFC:";
            //
            // txtEmpresa
            //
            txtEmpresa.Location = new Point(180, 17);
            txtEmpresa.Name = "txtEmpresa";
            txtEmpresa.Size = new Size(520, 28);
            txtEmpresa.TabIndex = 1;
            //
            // lblEmpresa
            //
            lblEmpresa.Location = new Point(16, 20);
            lblEmpresa.Name = "lblEmpresa";
            lblEmpresa.Size = new Size(90, 13);
            lblEmpresa.TabIndex = 0;
            lblEmpresa.Text = "Nombre Empresa:";
            //
            // tabCFDI
            //
            tabCFDI.Controls.Add(btnProbarCSD);
            tabCFDI.Controls.Add(txtPasswordPAC);
            tabCFDI.Controls.Add(lblPasswordPAC);
            tabCFDI.Controls.Add(txtUsuarioPAC);
            tabCFDI.Controls.Add(lblUsuarioPAC);
            tabCFDI.Controls.Add(txtUrlPAC);
            tabCFDI.Controls.Add(lblUrlPAC);
            tabCFDI.Controls.Add(txtPasswordKEY);
            tabCFDI.Controls.Add(lblPasswordKEY);
            tabCFDI.Controls.Add(btnBuscarKEY);
            tabCFDI.Controls.Add(txtRutaKEY);
            tabCFDI.Controls.Add(lblRutaKEY);
            tabCFDI.Controls.Add(btnBuscarCER);
            tabCFDI.Controls.Add(txtRutaCER);
            tabCFDI.Controls.Add(lblRutaCER);
            tabCFDI.Controls.Add(txtLugarExpedicion);
            tabCFDI.Controls.Add(lblLugarExpedicion);
            tabCFDI.Controls.Add(cmbRegimenFiscal);
            tabCFDI.Controls.Add(lblRegimenFiscal);
            tabCFDI.Controls.Add(txtRazonSocial);
            tabCFDI.Controls.Add(lblRazonSocial);
            tabCFDI.Controls.Add(txtRFC);
            tabCFDI.Controls.Add(lblRFC);
            tabCFDI.Name = "tabCFDI";
            tabCFDI.PageVisible = false;
            tabCFDI.Size = new Size(758, 455);
            tabCFDI.Text = "CFDI - Facturación Electrónica";
            //
            // btnProbarCSD
            //
            btnProbarCSD.Location = new Point(180, 366);
            btnProbarCSD.Name = "btnProbarCSD";
            btnProbarCSD.Size = new Size(180, 26);
            btnProbarCSD.TabIndex = 22;
            btnProbarCSD.Text = "Probar Certificado CSD";
            btnProbarCSD.Click += btnProbarCSD_Click;
            //
            // txtPasswordPAC
            //
            txtPasswordPAC.Location = new Point(180, 323);
            txtPasswordPAC.Name = "txtPasswordPAC";
            txtPasswordPAC.Properties.PasswordChar = '*';
            txtPasswordPAC.Size = new Size(200, 28);
            txtPasswordPAC.TabIndex = 21;
            //
            // lblPasswordPAC
            //
            lblPasswordPAC.Location = new Point(16, 326);
            lblPasswordPAC.Name = "lblPasswordPAC";
            lblPasswordPAC.Size = new Size(75, 13);
            lblPasswordPAC.TabIndex = 20;
            lblPasswordPAC.Text = "Password PAC:";
            //
            // txtUsuarioPAC
            //
            txtUsuarioPAC.Location = new Point(180, 289);
            txtUsuarioPAC.Name = "txtUsuarioPAC";
            txtUsuarioPAC.Size = new Size(200, 28);
            txtUsuarioPAC.TabIndex = 19;
            //
            // lblUsuarioPAC
            //
            lblUsuarioPAC.Location = new Point(16, 292);
            lblUsuarioPAC.Name = "lblUsuarioPAC";
            lblUsuarioPAC.Size = new Size(66, 13);
            lblUsuarioPAC.TabIndex = 18;
            lblUsuarioPAC.Text = "Usuario PAC:";
            //
            // txtUrlPAC
            //
            txtUrlPAC.Location = new Point(180, 255);
            txtUrlPAC.Name = "txtUrlPAC";
            txtUrlPAC.Size = new Size(520, 28);
            txtUrlPAC.TabIndex = 17;
            //
            // lblUrlPAC
            //
            lblUrlPAC.Location = new Point(16, 258);
            lblUrlPAC.Name = "lblUrlPAC";
            lblUrlPAC.Size = new Size(65, 13);
            lblUrlPAC.TabIndex = 16;
            lblUrlPAC.Text = "URL del PAC:";
            //
            // txtPasswordKEY
            //
            txtPasswordKEY.Location = new Point(180, 221);
            txtPasswordKEY.Name = "txtPasswordKEY";
            txtPasswordKEY.Properties.PasswordChar = '*';
            txtPasswordKEY.Size = new Size(200, 28);
            txtPasswordKEY.TabIndex = 15;
            //
            // lblPasswordKEY
            //
            lblPasswordKEY.Location = new Point(16, 224);
            lblPasswordKEY.Name = "lblPasswordKEY";
            lblPasswordKEY.Size = new Size(76, 13);
            lblPasswordKEY.TabIndex = 14;
            lblPasswordKEY.Text = "Password CSD:";
            //
            // btnBuscarKEY
            //
            btnBuscarKEY.Location = new Point(610, 187);
            btnBuscarKEY.Name = "btnBuscarKEY";
            btnBuscarKEY.Size = new Size(90, 22);
            btnBuscarKEY.TabIndex = 13;
            btnBuscarKEY.Text = "...";
            btnBuscarKEY.Click += btnBuscarKEY_Click;
            //
            // txtRutaKEY
            //
            txtRutaKEY.Location = new Point(180, 187);
            txtRutaKEY.Name = "txtRutaKEY";
            txtRutaKEY.Size = new Size(426, 28);
            txtRutaKEY.TabIndex = 12;
            //
            // lblRutaKEY
            //
            lblRutaKEY.Location = new Point(16, 190);
            lblRutaKEY.Name = "lblRutaKEY";
            lblRutaKEY.Size = new Size(126, 13);
            lblRutaKEY.TabIndex = 11;
            lblRutaKEY.Text = "Ruta Clave Privada (.key):";
            //
            // btnBuscarCER
            //
            btnBuscarCER.Location = new Point(610, 153);
            btnBuscarCER.Name = "btnBuscarCER";
            btnBuscarCER.Size = new Size(90, 22);
            btnBuscarCER.TabIndex = 10;
            btnBuscarCER.Text = "...";
            btnBuscarCER.Click += btnBuscarCER_Click;
            //
            // txtRutaCER
            //
            txtRutaCER.Location = new Point(180, 153);
            txtRutaCER.Name = "txtRutaCER";
            txtRutaCER.Size = new Size(426, 28);
            txtRutaCER.TabIndex = 9;
            //
            // lblRutaCER
            //
            lblRutaCER.Location = new Point(16, 156);
            lblRutaCER.Name = "lblRutaCER";
            lblRutaCER.Size = new Size(113, 13);
            lblRutaCER.TabIndex = 8;
            lblRutaCER.Text = "Ruta Certificado (.cer):";
            //
            // txtLugarExpedicion
            //
            txtLugarExpedicion.Location = new Point(180, 119);
            txtLugarExpedicion.Name = "txtLugarExpedicion";
            txtLugarExpedicion.Size = new Size(80, 28);
            txtLugarExpedicion.TabIndex = 7;
            //
            // lblLugarExpedicion
            //
            lblLugarExpedicion.Location = new Point(16, 122);
            lblLugarExpedicion.Name = "lblLugarExpedicion";
            lblLugarExpedicion.Size = new Size(113, 13);
            lblLugarExpedicion.TabIndex = 6;
            lblLugarExpedicion.Text = "Lugar Expedición (CP):";
            //
            // cmbRegimenFiscal
            //
            cmbRegimenFiscal.Location = new Point(180, 85);
            cmbRegimenFiscal.Name = "cmbRegimenFiscal";
            cmbRegimenFiscal.Size = new Size(520, 28);
            cmbRegimenFiscal.TabIndex = 5;
            cmbRegimenFiscal.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lblRegimenFiscal
            //
            lblRegimenFiscal.Location = new Point(16, 88);
            lblRegimenFiscal.Name = "lblRegimenFiscal";
            lblRegimenFiscal.Size = new Size(79, 13);
            lblRegimenFiscal.TabIndex = 4;
            lblRegimenFiscal.Text = "Régimen Fiscal:";
            //
            // txtRazonSocial
            //
            txtRazonSocial.Location = new Point(180, 51);
            txtRazonSocial.Name = "txtRazonSocial";
            txtRazonSocial.Size = new Size(520, 28);
            txtRazonSocial.TabIndex = 3;
            //
            // lblRazonSocial
            //
            lblRazonSocial.Location = new Point(16, 54);
            lblRazonSocial.Name = "lblRazonSocial";
            lblRazonSocial.Size = new Size(68, 13);
            lblRazonSocial.TabIndex = 2;
            lblRazonSocial.Text = "Razón Social:";
            //
            // txtRFC
            //
            txtRFC.Location = new Point(180, 17);
            txtRFC.Name = "txtRFC";
            txtRFC.Properties.CharacterCasing = CharacterCasing.Upper;
            txtRFC.Size = new Size(200, 28);
            txtRFC.TabIndex = 1;
            //
            // lblRFC
            //
            lblRFC.Location = new Point(16, 20);
            lblRFC.Name = "lblRFC";
            lblRFC.Size = new Size(60, 13);
            lblRFC.TabIndex = 0;
            lblRFC.Text = "RFC Emisor:";
            //
            // tabBaseDatos
            //
            tabBaseDatos.Controls.Add(simpleButton2);
            tabBaseDatos.Controls.Add(simpleButton1);
            tabBaseDatos.Controls.Add(memoConexionLog);
            tabBaseDatos.Controls.Add(btnProbarConexion);
            tabBaseDatos.Controls.Add(txtPasswordDB);
            tabBaseDatos.Controls.Add(lblPasswordDB);
            tabBaseDatos.Controls.Add(txtUsuarioDB);
            tabBaseDatos.Controls.Add(lblUsuarioDB);
            tabBaseDatos.Controls.Add(chkWindowsAuth);
            tabBaseDatos.Controls.Add(txtBaseDatos);
            tabBaseDatos.Controls.Add(lblBaseDatos);
            tabBaseDatos.Controls.Add(txtServidor);
            tabBaseDatos.Controls.Add(lblServidor);
            tabBaseDatos.Name = "tabBaseDatos";
            tabBaseDatos.Size = new Size(758, 455);
            tabBaseDatos.Text = "Base de Datos";
            //
            // simpleButton2
            //
            simpleButton2.Location = new Point(472, 196);
            simpleButton2.Name = "simpleButton2";
            simpleButton2.Size = new Size(140, 26);
            simpleButton2.TabIndex = 12;
            simpleButton2.Text = "Verificar Tablas";
            simpleButton2.Click += simpleButton2_Click;
            //
            // simpleButton1
            //
            simpleButton1.Location = new Point(326, 196);
            simpleButton1.Name = "simpleButton1";
            simpleButton1.Size = new Size(140, 26);
            simpleButton1.TabIndex = 11;
            simpleButton1.Text = "Nueva Conexión";
            simpleButton1.Click += simpleButton1_Click;
            //
            // memoConexionLog
            //
            memoConexionLog.Location = new Point(16, 232);
            memoConexionLog.Name = "memoConexionLog";
            memoConexionLog.Properties.ReadOnly = true;
            memoConexionLog.Size = new Size(684, 160);
            memoConexionLog.TabIndex = 10;
            //
            // btnProbarConexion
            //
            btnProbarConexion.Location = new Point(180, 196);
            btnProbarConexion.Name = "btnProbarConexion";
            btnProbarConexion.Size = new Size(140, 26);
            btnProbarConexion.TabIndex = 9;
            btnProbarConexion.Text = "Probar Conexión";
            btnProbarConexion.Click += btnProbarConexion_Click;
            //
            // txtPasswordDB
            //
            txtPasswordDB.Location = new Point(180, 153);
            txtPasswordDB.Name = "txtPasswordDB";
            txtPasswordDB.Properties.PasswordChar = '*';
            txtPasswordDB.Size = new Size(200, 28);
            txtPasswordDB.TabIndex = 8;
            //
            // lblPasswordDB
            //
            lblPasswordDB.Location = new Point(16, 156);
            lblPasswordDB.Name = "lblPasswordDB";
            lblPasswordDB.Size = new Size(52, 13);
            lblPasswordDB.TabIndex = 7;
            lblPasswordDB.Text = "Password:";
            //
            // txtUsuarioDB
            //
            txtUsuarioDB.Location = new Point(180, 119);
            txtUsuarioDB.Name = "txtUsuarioDB";
            txtUsuarioDB.Size = new Size(200, 28);
            txtUsuarioDB.TabIndex = 6;
            //
            // lblUsuarioDB
            //
            lblUsuarioDB.Location = new Point(16, 122);
            lblUsuarioDB.Name = "lblUsuarioDB";
            lblUsuarioDB.Size = new Size(43, 13);
            lblUsuarioDB.TabIndex = 5;
            lblUsuarioDB.Text = "Usuario:";
            //
            // chkWindowsAuth
            //
            chkWindowsAuth.Location = new Point(180, 88);
            chkWindowsAuth.Name = "chkWindowsAuth";
            chkWindowsAuth.Properties.Caption = "Autenticación Windows";
            chkWindowsAuth.Size = new Size(200, 22);
            chkWindowsAuth.TabIndex = 4;
            chkWindowsAuth.CheckedChanged += chkWindowsAuth_CheckedChanged;
            //
            // txtBaseDatos
            //
            txtBaseDatos.Location = new Point(180, 51);
            txtBaseDatos.Name = "txtBaseDatos";
            txtBaseDatos.Size = new Size(520, 28);
            txtBaseDatos.TabIndex = 3;
            //
            // lblBaseDatos
            //
            lblBaseDatos.Location = new Point(16, 54);
            lblBaseDatos.Name = "lblBaseDatos";
            lblBaseDatos.Size = new Size(75, 13);
            lblBaseDatos.TabIndex = 2;
            lblBaseDatos.Text = "Base de Datos:";
            //
            // txtServidor
            //
            txtServidor.Location = new Point(180, 17);
            txtServidor.Name = "txtServidor";
            txtServidor.Size = new Size(520, 28);
            txtServidor.TabIndex = 1;
            //
            // lblServidor
            //
            lblServidor.Location = new Point(16, 20);
            lblServidor.Name = "lblServidor";
            lblServidor.Size = new Size(45, 13);
            lblServidor.TabIndex = 0;
            lblServidor.Text = "Servidor:";
            //
            // tabCotizaciones
            //
            tabCotizaciones.Controls.Add(chkVenderSoloUnaVez);
            tabCotizaciones.Name = "tabCotizaciones";
            tabCotizaciones.Size = new Size(758, 455);
            tabCotizaciones.Text = "Cotizaciones";
            //
            // chkVenderSoloUnaVez
            //
            chkVenderSoloUnaVez.Location = new Point(16, 20);
            chkVenderSoloUnaVez.Name = "chkVenderSoloUnaVez";
            chkVenderSoloUnaVez.Properties.Caption = "Vender solo una vez (ocultar cotizaciones ya vendidas en el punto de venta)";
            chkVenderSoloUnaVez.Size = new Size(500, 22);
            chkVenderSoloUnaVez.TabIndex = 0;
            //
            // tabTicketsFormatos
            //
            tabTicketsFormatos.Controls.Add(tlpRptPersonalizacion);
            tabTicketsFormatos.Controls.Add(lblRptSecPersonalizacion);
            tabTicketsFormatos.Controls.Add(btnCambiarColorTexto);
            tabTicketsFormatos.Controls.Add(panelColorTexto);
            tabTicketsFormatos.Controls.Add(lblRptColorTexto);
            tabTicketsFormatos.Controls.Add(btnCambiarColorFondo);
            tabTicketsFormatos.Controls.Add(panelColorFondo);
            tabTicketsFormatos.Controls.Add(lblRptColorFondo);
            tabTicketsFormatos.Controls.Add(lblRptSecColores);
            tabTicketsFormatos.Controls.Add(cmbRptOrientacion);
            tabTicketsFormatos.Controls.Add(lblRptOrientacion);
            tabTicketsFormatos.Controls.Add(chkRptFormatoNaturaleza);
            tabTicketsFormatos.Controls.Add(chkRptIncluirFecha);
            tabTicketsFormatos.Controls.Add(chkRptIncluirUsuario);
            tabTicketsFormatos.Controls.Add(chkRptIncluirCajaTienda);
            tabTicketsFormatos.Controls.Add(lblRptSecInfo);
            tabTicketsFormatos.Controls.Add(memoRptPie);
            tabTicketsFormatos.Controls.Add(lblRptPie);
            tabTicketsFormatos.Controls.Add(btnBuscarLogoRpt);
            tabTicketsFormatos.Controls.Add(txtRptLogoPath);
            tabTicketsFormatos.Controls.Add(lblRptLogo);
            tabTicketsFormatos.Controls.Add(txtRptTelefono);
            tabTicketsFormatos.Controls.Add(lblRptTelefono);
            tabTicketsFormatos.Controls.Add(txtRptDireccion);
            tabTicketsFormatos.Controls.Add(lblRptDireccion);
            tabTicketsFormatos.Controls.Add(txtRptSubtitulo);
            tabTicketsFormatos.Controls.Add(lblRptSubtitulo);
            tabTicketsFormatos.Controls.Add(txtRptEmpresa);
            tabTicketsFormatos.Controls.Add(lblRptEmpresa);
            tabTicketsFormatos.Controls.Add(lblRptSecEncabezado);
            tabTicketsFormatos.AutoScroll = true;
            tabTicketsFormatos.Name = "tabTicketsFormatos";
            tabTicketsFormatos.Size = new Size(758, 530);
            tabTicketsFormatos.Text = "Encabezados Reportes";
            //
            // lblRptSecEncabezado
            //
            lblRptSecEncabezado.Appearance.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            lblRptSecEncabezado.Location = new Point(16, 16);
            lblRptSecEncabezado.Name = "lblRptSecEncabezado";
            lblRptSecEncabezado.Size = new Size(200, 13);
            lblRptSecEncabezado.TabIndex = 0;
            lblRptSecEncabezado.Text = "Encabezado del reporte PDF:";
            //
            // lblRptEmpresa
            //
            lblRptEmpresa.Location = new Point(16, 44);
            lblRptEmpresa.Name = "lblRptEmpresa";
            lblRptEmpresa.Size = new Size(95, 13);
            lblRptEmpresa.TabIndex = 1;
            lblRptEmpresa.Text = "Nombre empresa:";
            //
            // txtRptEmpresa
            //
            txtRptEmpresa.Location = new Point(180, 41);
            txtRptEmpresa.Name = "txtRptEmpresa";
            txtRptEmpresa.Size = new Size(520, 28);
            txtRptEmpresa.TabIndex = 2;
            //
            // lblRptSubtitulo
            //
            lblRptSubtitulo.Location = new Point(16, 78);
            lblRptSubtitulo.Name = "lblRptSubtitulo";
            lblRptSubtitulo.Size = new Size(52, 13);
            lblRptSubtitulo.TabIndex = 3;
            lblRptSubtitulo.Text = "Subtítulo:";
            //
            // txtRptSubtitulo
            //
            txtRptSubtitulo.Location = new Point(180, 75);
            txtRptSubtitulo.Name = "txtRptSubtitulo";
            txtRptSubtitulo.Size = new Size(520, 28);
            txtRptSubtitulo.TabIndex = 4;
            //
            // lblRptDireccion
            //
            lblRptDireccion.Location = new Point(16, 112);
            lblRptDireccion.Name = "lblRptDireccion";
            lblRptDireccion.Size = new Size(51, 13);
            lblRptDireccion.TabIndex = 5;
            lblRptDireccion.Text = "Dirección:";
            //
            // txtRptDireccion
            //
            txtRptDireccion.Location = new Point(180, 109);
            txtRptDireccion.Name = "txtRptDireccion";
            txtRptDireccion.Size = new Size(520, 28);
            txtRptDireccion.TabIndex = 6;
            //
            // lblRptTelefono
            //
            lblRptTelefono.Location = new Point(16, 146);
            lblRptTelefono.Name = "lblRptTelefono";
            lblRptTelefono.Size = new Size(49, 13);
            lblRptTelefono.TabIndex = 7;
            lblRptTelefono.Text = "Teléfono:";
            //
            // txtRptTelefono
            //
            txtRptTelefono.Location = new Point(180, 143);
            txtRptTelefono.Name = "txtRptTelefono";
            txtRptTelefono.Size = new Size(200, 28);
            txtRptTelefono.TabIndex = 8;
            //
            // lblRptLogo
            //
            lblRptLogo.Location = new Point(16, 180);
            lblRptLogo.Name = "lblRptLogo";
            lblRptLogo.Size = new Size(29, 13);
            lblRptLogo.TabIndex = 9;
            lblRptLogo.Text = "Logo:";
            //
            // txtRptLogoPath
            //
            txtRptLogoPath.Location = new Point(180, 177);
            txtRptLogoPath.Name = "txtRptLogoPath";
            txtRptLogoPath.Size = new Size(420, 28);
            txtRptLogoPath.TabIndex = 10;
            //
            // btnBuscarLogoRpt
            //
            btnBuscarLogoRpt.Location = new Point(606, 177);
            btnBuscarLogoRpt.Name = "btnBuscarLogoRpt";
            btnBuscarLogoRpt.Size = new Size(94, 28);
            btnBuscarLogoRpt.TabIndex = 11;
            btnBuscarLogoRpt.Text = "Buscar...";
            btnBuscarLogoRpt.Click += btnBuscarLogoRpt_Click;
            //
            // lblRptPie
            //
            lblRptPie.Location = new Point(16, 216);
            lblRptPie.Name = "lblRptPie";
            lblRptPie.Size = new Size(84, 13);
            lblRptPie.TabIndex = 12;
            lblRptPie.Text = "Pie de página:";
            //
            // memoRptPie
            //
            memoRptPie.Location = new Point(180, 213);
            memoRptPie.Name = "memoRptPie";
            memoRptPie.Size = new Size(520, 60);
            memoRptPie.TabIndex = 13;
            //
            // lblRptSecInfo
            //
            lblRptSecInfo.Appearance.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            lblRptSecInfo.Location = new Point(16, 288);
            lblRptSecInfo.Name = "lblRptSecInfo";
            lblRptSecInfo.Size = new Size(220, 13);
            lblRptSecInfo.TabIndex = 14;
            lblRptSecInfo.Text = "Información automática en el PDF:";
            //
            // chkRptIncluirCajaTienda
            //
            chkRptIncluirCajaTienda.Location = new Point(16, 312);
            chkRptIncluirCajaTienda.Name = "chkRptIncluirCajaTienda";
            chkRptIncluirCajaTienda.Properties.Caption = "Incluir caja y tienda donde se realizó la exportación";
            chkRptIncluirCajaTienda.Size = new Size(380, 22);
            chkRptIncluirCajaTienda.TabIndex = 15;
            //
            // chkRptIncluirUsuario
            //
            chkRptIncluirUsuario.Location = new Point(16, 340);
            chkRptIncluirUsuario.Name = "chkRptIncluirUsuario";
            chkRptIncluirUsuario.Properties.Caption = "Incluir usuario que realizó la exportación";
            chkRptIncluirUsuario.Size = new Size(380, 22);
            chkRptIncluirUsuario.TabIndex = 16;
            //
            // chkRptIncluirFecha
            //
            chkRptIncluirFecha.Location = new Point(16, 368);
            chkRptIncluirFecha.Name = "chkRptIncluirFecha";
            chkRptIncluirFecha.Properties.Caption = "Incluir fecha de exportación";
            chkRptIncluirFecha.Size = new Size(380, 22);
            chkRptIncluirFecha.TabIndex = 17;
            //
            // chkRptFormatoNaturaleza
            //
            chkRptFormatoNaturaleza.Location = new Point(360, 400);
            chkRptFormatoNaturaleza.Name = "chkRptFormatoNaturaleza";
            chkRptFormatoNaturaleza.Properties.Caption = "Formatear números según su naturaleza ($ dinero, % tasas, cantidades)";
            chkRptFormatoNaturaleza.Size = new Size(390, 22);
            chkRptFormatoNaturaleza.TabIndex = 20;
            chkRptFormatoNaturaleza.ToolTip = "El dinero se imprime con signo de pesos y separador de miles, los porcentajes con su signo, las cantidades con los decimales que tienen y los folios sin separador.";
            //
            // lblRptOrientacion
            //
            lblRptOrientacion.Location = new Point(16, 403);
            lblRptOrientacion.Name = "lblRptOrientacion";
            lblRptOrientacion.Size = new Size(96, 13);
            lblRptOrientacion.TabIndex = 18;
            lblRptOrientacion.Text = "Orientación página:";
            //
            // cmbRptOrientacion
            //
            cmbRptOrientacion.Location = new Point(180, 400);
            cmbRptOrientacion.Name = "cmbRptOrientacion";
            cmbRptOrientacion.Properties.Items.AddRange(new object[] { "Vertical", "Horizontal" });
            cmbRptOrientacion.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbRptOrientacion.Size = new Size(160, 28);
            cmbRptOrientacion.TabIndex = 19;
            cmbRptOrientacion.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lblRptSecColores
            //
            lblRptSecColores.Appearance.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            lblRptSecColores.Location = new Point(16, 442);
            lblRptSecColores.Name = "lblRptSecColores";
            lblRptSecColores.Size = new Size(260, 13);
            lblRptSecColores.TabIndex = 20;
            lblRptSecColores.Text = "Colores de encabezado de columna (PDF/impresión):";
            //
            // lblRptColorFondo
            //
            lblRptColorFondo.Location = new Point(16, 471);
            lblRptColorFondo.Name = "lblRptColorFondo";
            lblRptColorFondo.Size = new Size(100, 13);
            lblRptColorFondo.TabIndex = 21;
            lblRptColorFondo.Text = "Fondo de columna:";
            //
            // panelColorFondo
            //
            panelColorFondo.BackColor = Color.FromArgb(46, 95, 163);
            panelColorFondo.BorderStyle = BorderStyle.FixedSingle;
            panelColorFondo.Location = new Point(180, 465);
            panelColorFondo.Name = "panelColorFondo";
            panelColorFondo.Size = new Size(32, 28);
            panelColorFondo.TabIndex = 22;
            //
            // btnCambiarColorFondo
            //
            btnCambiarColorFondo.Location = new Point(218, 465);
            btnCambiarColorFondo.Name = "btnCambiarColorFondo";
            btnCambiarColorFondo.Size = new Size(90, 28);
            btnCambiarColorFondo.TabIndex = 23;
            btnCambiarColorFondo.Text = "Cambiar...";
            btnCambiarColorFondo.Click += btnCambiarColorFondo_Click;
            //
            // lblRptColorTexto
            //
            lblRptColorTexto.Location = new Point(324, 471);
            lblRptColorTexto.Name = "lblRptColorTexto";
            lblRptColorTexto.Size = new Size(88, 13);
            lblRptColorTexto.TabIndex = 24;
            lblRptColorTexto.Text = "Texto de columna:";
            //
            // panelColorTexto
            //
            panelColorTexto.BackColor = Color.White;
            panelColorTexto.BorderStyle = BorderStyle.FixedSingle;
            panelColorTexto.Location = new Point(466, 465);
            panelColorTexto.Name = "panelColorTexto";
            panelColorTexto.Size = new Size(32, 28);
            panelColorTexto.TabIndex = 25;
            //
            // btnCambiarColorTexto
            //
            btnCambiarColorTexto.Location = new Point(504, 465);
            btnCambiarColorTexto.Name = "btnCambiarColorTexto";
            btnCambiarColorTexto.Size = new Size(90, 28);
            btnCambiarColorTexto.TabIndex = 26;
            btnCambiarColorTexto.Text = "Cambiar...";
            btnCambiarColorTexto.Click += btnCambiarColorTexto_Click;
            //
            // lblRptSecPersonalizacion
            //
            lblRptSecPersonalizacion.Appearance.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            lblRptSecPersonalizacion.Location = new Point(16, 508);
            lblRptSecPersonalizacion.Name = "lblRptSecPersonalizacion";
            lblRptSecPersonalizacion.Size = new Size(640, 13);
            lblRptSecPersonalizacion.TabIndex = 27;
            lblRptSecPersonalizacion.Text = "Tipo de letra y marca de agua de los documentos en hoja; firmas de los documentos:";
            //
            // tlpRptPersonalizacion
            //
            tlpRptPersonalizacion.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlpRptPersonalizacion.ColumnCount = 2;
            tlpRptPersonalizacion.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            tlpRptPersonalizacion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRptPersonalizacion.Controls.Add(lblRptFuente, 0, 0);
            tlpRptPersonalizacion.Controls.Add(cmbRptFuente, 1, 0);
            tlpRptPersonalizacion.Controls.Add(lblRptMarcaAguaTipo, 0, 1);
            tlpRptPersonalizacion.Controls.Add(cmbRptMarcaAguaTipo, 1, 1);
            tlpRptPersonalizacion.Controls.Add(lblRptMarcaAguaTexto, 0, 2);
            tlpRptPersonalizacion.Controls.Add(txtRptMarcaAguaTexto, 1, 2);
            tlpRptPersonalizacion.Controls.Add(lblRptMarcaAguaIntensidad, 0, 3);
            tlpRptPersonalizacion.Controls.Add(cmbRptMarcaAguaIntensidad, 1, 3);
            tlpRptPersonalizacion.Controls.Add(lblRptFirmasPoliza, 0, 4);
            tlpRptPersonalizacion.Controls.Add(txtRptFirmasPoliza, 1, 4);
            tlpRptPersonalizacion.Controls.Add(lblRptFirmasAcuse, 0, 5);
            tlpRptPersonalizacion.Controls.Add(txtRptFirmasAcuse, 1, 5);
            tlpRptPersonalizacion.Controls.Add(lblRptFirmasProduccion, 0, 6);
            tlpRptPersonalizacion.Controls.Add(txtRptFirmasProduccion, 1, 6);
            tlpRptPersonalizacion.Location = new Point(16, 530);
            tlpRptPersonalizacion.Name = "tlpRptPersonalizacion";
            tlpRptPersonalizacion.RowCount = 7;
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRptPersonalizacion.Size = new Size(700, 228);
            tlpRptPersonalizacion.TabIndex = 28;
            //
            // lblRptFuente
            //
            lblRptFuente.Anchor = AnchorStyles.Left;
            lblRptFuente.Name = "lblRptFuente";
            lblRptFuente.Text = "Tipo de letra:";
            //
            // cmbRptFuente
            //
            cmbRptFuente.Dock = DockStyle.Fill;
            cmbRptFuente.Name = "cmbRptFuente";
            cmbRptFuente.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbRptFuente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbRptFuente.TabIndex = 29;
            cmbRptFuente.ToolTip = "La letra de los reportes, las exportaciones a PDF, el kardex, las pólizas y los acuses de almacén. La pantalla no cambia: su letra es una sola para todo el sistema.";
            //
            // lblRptMarcaAguaTipo
            //
            lblRptMarcaAguaTipo.Anchor = AnchorStyles.Left;
            lblRptMarcaAguaTipo.Name = "lblRptMarcaAguaTipo";
            lblRptMarcaAguaTipo.Text = "Marca de agua:";
            //
            // cmbRptMarcaAguaTipo
            //
            cmbRptMarcaAguaTipo.Dock = DockStyle.Fill;
            cmbRptMarcaAguaTipo.Name = "cmbRptMarcaAguaTipo";
            cmbRptMarcaAguaTipo.Properties.Items.AddRange(new object[] { "Ninguna", "Texto", "Logo" });
            cmbRptMarcaAguaTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbRptMarcaAguaTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbRptMarcaAguaTipo.TabIndex = 30;
            cmbRptMarcaAguaTipo.ToolTip = "Lo que lleva de fondo cada hoja: un texto en diagonal o el logo del negocio, muy tenue. Una póliza anulada o preliminar dice su estado en la marca aunque aquí diga «Ninguna».";
            //
            // lblRptMarcaAguaTexto
            //
            lblRptMarcaAguaTexto.Anchor = AnchorStyles.Left;
            lblRptMarcaAguaTexto.Name = "lblRptMarcaAguaTexto";
            lblRptMarcaAguaTexto.Text = "Texto de la marca:";
            //
            // txtRptMarcaAguaTexto
            //
            txtRptMarcaAguaTexto.Dock = DockStyle.Fill;
            txtRptMarcaAguaTexto.Name = "txtRptMarcaAguaTexto";
            txtRptMarcaAguaTexto.Properties.MaxLength = 40;
            txtRptMarcaAguaTexto.Properties.NullValuePrompt = "CONFIDENCIAL";
            txtRptMarcaAguaTexto.TabIndex = 31;
            txtRptMarcaAguaTexto.ToolTip = "Se usa cuando la marca de agua es «Texto». Hasta 40 caracteres.";
            //
            // lblRptMarcaAguaIntensidad
            //
            lblRptMarcaAguaIntensidad.Anchor = AnchorStyles.Left;
            lblRptMarcaAguaIntensidad.Name = "lblRptMarcaAguaIntensidad";
            lblRptMarcaAguaIntensidad.Text = "Intensidad de la marca:";
            //
            // cmbRptMarcaAguaIntensidad
            //
            cmbRptMarcaAguaIntensidad.Dock = DockStyle.Fill;
            cmbRptMarcaAguaIntensidad.Name = "cmbRptMarcaAguaIntensidad";
            cmbRptMarcaAguaIntensidad.Properties.Items.AddRange(new object[] { "Tenue", "Media", "Marcada" });
            cmbRptMarcaAguaIntensidad.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbRptMarcaAguaIntensidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbRptMarcaAguaIntensidad.TabIndex = 32;
            //
            // lblRptFirmasPoliza
            //
            lblRptFirmasPoliza.Anchor = AnchorStyles.Left;
            lblRptFirmasPoliza.Name = "lblRptFirmasPoliza";
            lblRptFirmasPoliza.Text = "Firmas de la póliza:";
            //
            // txtRptFirmasPoliza
            //
            txtRptFirmasPoliza.Dock = DockStyle.Fill;
            txtRptFirmasPoliza.Name = "txtRptFirmasPoliza";
            txtRptFirmasPoliza.Properties.NullValuePrompt = "Elaboró|Revisó|Autorizó";
            txtRptFirmasPoliza.TabIndex = 33;
            txtRptFirmasPoliza.ToolTip = "Rótulos separados por |. Vacío = Elaboró, Revisó y Autorizó. Un guion (-) = sin firmas.";
            //
            // lblRptFirmasAcuse
            //
            lblRptFirmasAcuse.Anchor = AnchorStyles.Left;
            lblRptFirmasAcuse.Name = "lblRptFirmasAcuse";
            lblRptFirmasAcuse.Text = "Firmas del acuse de almacén:";
            //
            // txtRptFirmasAcuse
            //
            txtRptFirmasAcuse.Dock = DockStyle.Fill;
            txtRptFirmasAcuse.Name = "txtRptFirmasAcuse";
            txtRptFirmasAcuse.Properties.NullValuePrompt = "Entregó|Recibió|Autorizó";
            txtRptFirmasAcuse.TabIndex = 34;
            txtRptFirmasAcuse.ToolTip = "Rótulos separados por |. Vacío = Entregó, Recibió y Autorizó. Un guion (-) = sin firmas.";
            //
            // lblRptFirmasProduccion
            //
            lblRptFirmasProduccion.Anchor = AnchorStyles.Left;
            lblRptFirmasProduccion.Name = "lblRptFirmasProduccion";
            lblRptFirmasProduccion.Text = "Firmas de producción:";
            //
            // txtRptFirmasProduccion
            //
            txtRptFirmasProduccion.Dock = DockStyle.Fill;
            txtRptFirmasProduccion.Name = "txtRptFirmasProduccion";
            txtRptFirmasProduccion.Properties.NullValuePrompt = "Elaboró|Recibió";
            txtRptFirmasProduccion.TabIndex = 35;
            txtRptFirmasProduccion.ToolTip = "Rótulos separados por |, en hoja y en rollo. Vacío = Elaboró y Recibió. Un guion (-) = sin firmas.";
            //
            // btnGuardar
            //
            btnGuardar.Location = new Point(598, 504);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(86, 28);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // btnCancelar
            //
            btnCancelar.Location = new Point(690, 504);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(82, 28);
            btnCancelar.TabIndex = 2;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;
            //
            // labelControl1
            //
            labelControl1.Location = new Point(16, 314);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new Size(109, 13);
            labelControl1.TabIndex = 14;
            labelControl1.Text = "Caja Predeterminada:";
            //
            // ConfiguracionFrm
            //
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(784, 538);
            Controls.Add(btnCancelar);
            Controls.Add(btnGuardar);
            Controls.Add(tabControl);
            Font = new Font("Segoe UI", 8.25F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ConfiguracionFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Configuración del Sistema";
            ((ISupportInitialize)tabControl).EndInit();
            tabControl.ResumeLayout(false);
            tabGeneral.ResumeLayout(false);
            tabGeneral.PerformLayout();
            ((ISupportInitialize)memoTicketPie.Properties).EndInit();
            ((ISupportInitialize)txtIVA.Properties).EndInit();
            ((ISupportInitialize)cmbMoneda.Properties).EndInit();
            ((ISupportInitialize)txtTelefono.Properties).EndInit();
            ((ISupportInitialize)txtDireccion.Properties).EndInit();
            ((ISupportInitialize)txtRFC_Gen.Properties).EndInit();
            ((ISupportInitialize)txtEmpresa.Properties).EndInit();
            tabCFDI.ResumeLayout(false);
            tabCFDI.PerformLayout();
            ((ISupportInitialize)txtPasswordPAC.Properties).EndInit();
            ((ISupportInitialize)txtUsuarioPAC.Properties).EndInit();
            ((ISupportInitialize)txtUrlPAC.Properties).EndInit();
            ((ISupportInitialize)txtPasswordKEY.Properties).EndInit();
            ((ISupportInitialize)txtRutaKEY.Properties).EndInit();
            ((ISupportInitialize)txtRutaCER.Properties).EndInit();
            ((ISupportInitialize)txtLugarExpedicion.Properties).EndInit();
            ((ISupportInitialize)cmbRegimenFiscal.Properties).EndInit();
            ((ISupportInitialize)txtRazonSocial.Properties).EndInit();
            ((ISupportInitialize)txtRFC.Properties).EndInit();
            tabBaseDatos.ResumeLayout(false);
            tabBaseDatos.PerformLayout();
            tabCotizaciones.ResumeLayout(false);
            ((ISupportInitialize)chkVenderSoloUnaVez.Properties).EndInit();
            tabTicketsFormatos.ResumeLayout(false);
            tabTicketsFormatos.PerformLayout();
            ((ISupportInitialize)txtRptEmpresa.Properties).EndInit();
            ((ISupportInitialize)txtRptSubtitulo.Properties).EndInit();
            ((ISupportInitialize)txtRptDireccion.Properties).EndInit();
            ((ISupportInitialize)txtRptTelefono.Properties).EndInit();
            ((ISupportInitialize)txtRptLogoPath.Properties).EndInit();
            ((ISupportInitialize)memoRptPie.Properties).EndInit();
            ((ISupportInitialize)chkRptIncluirCajaTienda.Properties).EndInit();
            ((ISupportInitialize)chkRptIncluirUsuario.Properties).EndInit();
            ((ISupportInitialize)chkRptIncluirFecha.Properties).EndInit();
            ((ISupportInitialize)chkRptFormatoNaturaleza.Properties).EndInit();
            ((ISupportInitialize)cmbRptOrientacion.Properties).EndInit();
            ((ISupportInitialize)cmbRptFuente.Properties).EndInit();
            ((ISupportInitialize)cmbRptMarcaAguaTipo.Properties).EndInit();
            ((ISupportInitialize)txtRptMarcaAguaTexto.Properties).EndInit();
            ((ISupportInitialize)cmbRptMarcaAguaIntensidad.Properties).EndInit();
            ((ISupportInitialize)txtRptFirmasPoliza.Properties).EndInit();
            ((ISupportInitialize)txtRptFirmasAcuse.Properties).EndInit();
            ((ISupportInitialize)txtRptFirmasProduccion.Properties).EndInit();
            tlpRptPersonalizacion.ResumeLayout(false);
            tlpRptPersonalizacion.PerformLayout();
            ((ISupportInitialize)memoConexionLog.Properties).EndInit();
            ((ISupportInitialize)txtPasswordDB.Properties).EndInit();
            ((ISupportInitialize)txtUsuarioDB.Properties).EndInit();
            ((ISupportInitialize)chkWindowsAuth.Properties).EndInit();
            ((ISupportInitialize)txtBaseDatos.Properties).EndInit();
            ((ISupportInitialize)txtServidor.Properties).EndInit();
            ResumeLayout(false);
        }
    }
}
