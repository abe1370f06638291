/*
 * Shows a modal dialog for resolving one laundry claim: it previews the outcome of the chosen
 * resolution and applies it once the user confirms. The constructor fills the header, the
 * description and a four-option resolution selector. On Load the payment methods are loaded, and
 * from then on every change of resolution or amount rebuilds a plan with
 * ReclamoLavanderiaPlan.Planear and shows it as a colored verdict. Aplicar rebuilds the plan,
 * collects supervisor authorization when money goes out or the plan demands it, and asks for
 * confirmation. It then takes the terminal's cash box and calls LavanderiaReclamoService.Resolver,
 * closing with DialogResult.OK on success.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;
using ContextoCaja = IxriZo.Configuracion.ContextoCaja;

namespace IxriZo.Lavanderia
{
    public sealed class FrmResolverReclamoLavanderia : XtraForm
    {
        private readonly int _idReclamo;
        private readonly decimal _saldoOrden;
        private readonly bool _tipoExigeAutorizacion;
        /// <summary>
        /// Stays false until Load has filled the payment lookup, so value-change events raised
        /// while the constructor sets the selector and amount only toggle enabled states and do not
        /// query the services.
        /// </summary>
        private bool _listo;
        private IContainer components;
        private TableLayoutPanel _tlp;
        private LabelControl _lblCabecera;
        private MemoEdit _txtDescripcion;
        private LabelControl _lblDatos;
        private RadioGroup _rgResolucion;
        private LabelControl _lblMonto;
        private SpinEdit _spnMonto;
        private LabelControl _lblForma;
        private LookUpEdit _lkpForma;
        private LabelControl _lblVeredicto;
        private LabelControl _lblNota;
        private MemoEdit _txtNota;
        private FlowLayoutPanel _flpBotones;
        private SimpleButton _btnCancelar;
        private SimpleButton _btnAplicar;

        public FrmResolverReclamoLavanderia(
            int idReclamo,
            string folio,
            string folioOrden,
            string cliente,
            string descripcion,
            decimal valorReclamado,
            decimal saldoOrden,
            bool tipoExigeAutorizacion)
        {
            // Must run first because ConfigurarUi writes to the controls it creates.
            InitializeComponent();
            _idReclamo = idReclamo;
            _saldoOrden = saldoOrden;
            _tipoExigeAutorizacion = tipoExigeAutorizacion;
            ConfigurarUi(folio, folioOrden, cliente, descripcion, valorReclamado, saldoOrden);
        }

        private void ConfigurarUi(string folio, string folioOrden, string cliente, string descripcion,
            decimal valorReclamado, decimal saldoOrden)
        {
            Text = "Resolver " + folio;
            _lblCabecera.Text = $"{folio}   ·   Orden {folioOrden}   ·   {cliente}";
            _txtDescripcion.Text = descripcion;
            _lblDatos.Text = "El cliente dice que vale " + Pesos(valorReclamado) + "   ·   " +
                             "La orden todavía debe " + Pesos(saldoOrden);

            _lblDatos.Appearance.ForeColor = TemaTouch.TextoTenue;
            _lblDatos.Appearance.Options.UseForeColor = true;

            // Each item's value is the enum cast to int, which is what ResolucionElegida casts
            // back from EditValue.
            _rgResolucion.Properties.Items.AddRange(new RadioGroupItem[]
            {
                new RadioGroupItem((int) ReclamoLavanderiaPlan.Resolucion.Reproceso,
                    "Se vuelve a procesar sin costo"),
                new RadioGroupItem((int) ReclamoLavanderiaPlan.Resolucion.Bonificacion,
                    "Bonificación (rebajar lo que debe)"),
                new RadioGroupItem((int) ReclamoLavanderiaPlan.Resolucion.Indemnizacion,
                    "Indemnización (pagarle la prenda)"),
                new RadioGroupItem((int) ReclamoLavanderiaPlan.Resolucion.Rechazado, "No procede")
            });
            _rgResolucion.SelectedIndex = 0;

            _spnMonto.Properties.DisplayFormat.FormatString = "$#,##0.00";
            // The suggested amount is never negative: a claimed value of 120 gives 120, while 0 or
            // -5 gives 0; the designer caps the editor at 999999.
            _spnMonto.EditValue = valorReclamado > 0m ? valorReclamado : 0m;

            TemaTouch.AccionPrincipal(_btnAplicar);
        }

        private void FrmResolverReclamoLavanderia_Load(object sender, EventArgs e)
        {
            CargarFormas();
            // Set only after CargarFormas, so the first plan is computed with the payment lookup
            // already filled.
            _listo = true;
            Reevaluar();
        }

        private void RgResolucion_EditValueChanged(object sender, EventArgs e)
        {
            Reevaluar();
        }

        private void SpnMonto_EditValueChanged(object sender, EventArgs e)
        {
            Reevaluar();
        }

        private void BtnAplicar_Click(object sender, EventArgs e)
        {
            Aceptar();
        }

        private void CargarFormas()
        {
            try
            {
                DataTable formas = CajaService.ObtenerFormasParaMovimiento();
                // The table is passed through FormasPagoOfrecidas.Acotar on the IdFormaPago column
                // before it is bound.
                FormasPagoOfrecidas.Acotar(formas, "IdFormaPago");
                _lkpForma.Properties.DataSource = formas;

                // Without the key column the lookup stays bound but shows a message instead of
                // selecting a default.
                if (!formas.Columns.Contains("IdFormaPago"))
                {
                    _lkpForma.Properties.NullText = "(no se pudieron leer las formas de pago)";
                    return;
                }

                // Preselects the first method; an empty table leaves EditValue null, which Aceptar
                // turns into a null payment id.
                if (formas.Rows.Count > 0)
                    _lkpForma.EditValue = formas.Rows[0]["IdFormaPago"];
            }
            catch (Exception ex)
            {
                _lkpForma.Properties.NullText = "(no se pudieron leer las formas de pago)";
                ErroresUi.Mostrar(this, "FrmResolverReclamoLavanderia.CargarFormas",
                    "No se pudieron leer las formas de pago.", ex, null);
            }
        }

        /// <summary>La resolución tal como quedó el selector de arriba.</summary>
        private ReclamoLavanderiaPlan.Resolucion ResolucionElegida()
        {
            return (ReclamoLavanderiaPlan.Resolucion) Convert.ToInt32(_rgResolucion.EditValue ?? 0);
        }

        /// <summary>Contexto del reclamo y decisión armados con lo que hay en pantalla.</summary>
        private ReclamoLavanderiaPlan.PlanReclamo PlanActual()
        {
            bool hayCajaAbierta = false;
            // A failed cash-box check is logged at debug level and treated as no open box, leaving
            // the plan to decide what that means.
            try { hayCajaAbierta = CajaService.ValidarCajaAbierta(null, null); }
            catch (Exception ex) { AppLogger.Debug("[FrmResolverReclamo] caja: " + ex.Message); }

            // The claim context is read from the service on every call, so each reevaluation and
            // the final accept see current data.
            ReclamoLavanderiaPlan.ContextoReclamo contexto = LavanderiaReclamoService.ContextoDe(_idReclamo, hayCajaAbierta);

            return ReclamoLavanderiaPlan.Planear(
                ResolucionElegida(),
                Convert.ToDecimal(_spnMonto.EditValue ?? 0m),
                contexto,
                _tipoExigeAutorizacion);
        }

        /// <summary>
        /// Recalcula qué pasaría y lo muestra en el veredicto de abajo.
        /// </summary>
        private void Reevaluar()
        {
            ReclamoLavanderiaPlan.Resolucion resolucion = ResolucionElegida();

            // The amount applies only to Bonificacion and Indemnizacion and the payment method
            // only to Indemnizacion, yet Planear always receives the amount editor's value even
            // when it is disabled.
            _spnMonto.Enabled = resolucion == ReclamoLavanderiaPlan.Resolucion.Bonificacion ||
                                resolucion == ReclamoLavanderiaPlan.Resolucion.Indemnizacion;
            bool saleDinero = resolucion == ReclamoLavanderiaPlan.Resolucion.Indemnizacion;
            _lkpForma.Enabled = saleDinero;
            _lblForma.Enabled = saleDinero;

            // The enabled states above are still updated before Load; only the planning is
            // skipped.
            if (!_listo) return;

            try
            {
                ReclamoLavanderiaPlan.PlanReclamo plan = PlanActual();
                // The supervisor note is added only when the plan is both permitted and requires
                // authorization.
                _lblVeredicto.Text = plan.Motivo +
                    (plan.RequiereAutorizacion && plan.Permitida ? "\nSe va a pedir la autorización de un supervisor." : "");
                // A plan that is not permitted shows Malo, one that takes money out shows Alerta,
                // and anything else shows Bueno; the catch below uses Neutro with the folio
                // returned by Registrar.
                PintarVeredicto(!plan.Permitida ? ColorSemantico.Malo
                                : plan.SacaDinero ? ColorSemantico.Alerta : ColorSemantico.Bueno);
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Registrar("FrmResolverReclamoLavanderia.Reevaluar", ex,
                    $"IdReclamo={_idReclamo}");
                _lblVeredicto.Text = "No se pudo evaluar qué pasaría con esta resolución (folio " + folio +
                    "). Revise la conexión y vuelva a elegir la salida.";
                PintarVeredicto(ColorSemantico.Neutro);
            }
        }

        /// <summary>Color del veredicto.</summary>
        private void PintarVeredicto(System.Drawing.Color color)
        {
            _lblVeredicto.Appearance.ForeColor = color;
            _lblVeredicto.Appearance.Options.UseForeColor = true;
        }

        private void Aceptar()
        {
            // Releer el reclamo justo al aceptar: entre que se abrió la ventana y ahora alguien
            // pudo resolverlo o anularlo desde otra terminal, y entonces no hay nada que permitir.
            ReclamoLavanderiaPlan.PlanReclamo plan;
            try { plan = PlanActual(); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmResolverReclamoLavanderia.Aceptar",
                    "No se pudo leer el estado del reclamo; no se movió dinero. " +
                    "Revise la conexión y vuelva a intentarlo.",
                    ex, $"IdReclamo={_idReclamo}");
                return;
            }

            if (!plan.Permitida)
            {
                XtraMessageBox.Show(this, plan.Motivo, "No se puede", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int? idAutorizante = null;

            // Indemnizar mueve dinero.
            if (plan.SacaDinero)
            {
                (bool puede, int? autorizante) = PermisoConAutorizante(this, "FUNC_LAV_RECLAMO_INDEMNIZAR",
                    "Indemnizar " + Pesos(plan.Monto) + " por el reclamo");
                if (!puede) return;
                idAutorizante = autorizante;
            }

            // Si la resolución exige autorización y no se pidió arriba, se pide ahora.
            if (plan.RequiereAutorizacion && idAutorizante == null)
            {
                // A null result means no supervisor authorized, and nothing is applied.
                idAutorizante = SupervisorAuthDialog.AutorizarConUsuario(this, "FUNC_LAV_RECLAMO_INDEMNIZAR",
                    "Autorizar: " + ReclamoLavanderiaPlan.Nombre(plan.Resolucion) +
                    (plan.Monto > 0m ? " por " + Pesos(plan.Monto) : ""));
                if (idAutorizante == null) return;
            }

            string confirmar = plan.Motivo + (plan.Recortado ? "\n\nAtención: el importe se recortó." : "") + "\n\n¿Aplicar?";
            if (XtraMessageBox.Show(this, confirmar, "Resolver reclamo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // A payment id is sent only when money goes out and the lookup holds a real value, so
            // both null and DBNull yield null.
            int? idFormaPago = plan.SacaDinero && _lkpForma.EditValue != null && _lkpForma.EditValue != DBNull.Value
                ? Convert.ToInt32(_lkpForma.EditValue)
                : (int?) null;

            // La caja del movimiento es la de la terminal; si ya no hay una efectiva, se avisa y se aborta.
            ResultadoContextoCaja caja = ContextoCaja.EfectivoOAvisar(this);
            if (caja == null) return;

            // With no current user the id falls back to 0; if this returns false, the dialog stays
            // open and shows the returned message.
            if (!LavanderiaReclamoService.Resolver(
                    _idReclamo, plan, _txtNota.Text ?? "", idFormaPago,
                    caja.IdTienda.Value, caja.IdCaja.Value,
                    Program.UsuarioActual?.IdUsuario ?? 0, idAutorizante,
                    out string emision))
            {
                XtraMessageBox.Show(this, "No se pudo resolver.\n\n" + emision, "Reclamo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Aplicar has no DialogResult of its own, so the dialog closes only here, and OK tells
            // the caller that the claim was resolved.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Piden un permiso por separado y entregan el id del supervisor que lo firmó.
        /// </summary>
        private static (bool, int?) PermisoConAutorizante(Form owner, string permiso, string descripcion)
        {
            // A user who holds the permission gets (true, null) because no supervisor was
            // involved; declining the prompt gives (false, null); otherwise success depends on the
            // dialog returning a supervisor id.
            if (RoleGuard.HasPermission(permiso)) return (true, null);

            if (XtraMessageBox.Show(owner,
                    "No tiene permisos para: " + descripcion + ".\n\n¿Desea solicitar la autorización de un supervisor que sí lo tenga?",
                    "Acceso denegado", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return (false, null);

            int? id = SupervisorAuthDialog.AutorizarConUsuario(owner, permiso, descripcion);
            return (id.HasValue, id);
        }

        private static string Pesos(decimal v)
        {
            // The custom format uses the current culture's separators, so 1234.5 gives "$1,234.50"
            // under an en-US culture.
            return v.ToString("$#,##0.00");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a two-column table with a fixed 110-pixel label column and nine rows, where
        /// only the note row stretches. The buttons flow right to left, which puts Cancelar on the
        /// far right with Aplicar beside it. Cancelar is the form's CancelButton, so Escape also
        /// closes the dialog with Cancel. Value-change handlers and Load are wired here, which is
        /// why they can fire before the constructor's ConfigurarUi finishes.
        /// </summary>
        private void InitializeComponent()
        {
            this._tlp = new TableLayoutPanel();
            this._lblCabecera = new LabelControl();
            this._txtDescripcion = new MemoEdit();
            this._lblDatos = new LabelControl();
            this._rgResolucion = new RadioGroup();
            this._lblMonto = new LabelControl();
            this._spnMonto = new SpinEdit();
            this._lblForma = new LabelControl();
            this._lkpForma = new LookUpEdit();
            this._lblVeredicto = new LabelControl();
            this._lblNota = new LabelControl();
            this._txtNota = new MemoEdit();
            this._flpBotones = new FlowLayoutPanel();
            this._btnCancelar = new SimpleButton();
            this._btnAplicar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize) (this._spnMonto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize) (this._lkpForma.Properties)).BeginInit();
            this._tlp.SuspendLayout();
            this._flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tlp
            // 
            this._tlp.ColumnCount = 2;
            this._tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            this._tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this._tlp.Controls.Add(this._lblCabecera, 0, 0);
            this._tlp.Controls.Add(this._txtDescripcion, 0, 1);
            this._tlp.Controls.Add(this._lblDatos, 0, 2);
            this._tlp.Controls.Add(this._rgResolucion, 0, 3);
            this._tlp.Controls.Add(this._lblMonto, 0, 4);
            this._tlp.Controls.Add(this._spnMonto, 1, 4);
            this._tlp.Controls.Add(this._lblForma, 0, 5);
            this._tlp.Controls.Add(this._lkpForma, 1, 5);
            this._tlp.Controls.Add(this._lblVeredicto, 0, 6);
            this._tlp.Controls.Add(this._lblNota, 0, 7);
            this._tlp.Controls.Add(this._txtNota, 1, 7);
            this._tlp.Controls.Add(this._flpBotones, 0, 8);
            this._tlp.Dock = DockStyle.Fill;
            this._tlp.Name = "_tlp";
            this._tlp.Padding = new Padding(12, 10, 12, 6);
            this._tlp.RowCount = 9;
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this._tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            this._tlp.Size = new System.Drawing.Size(640, 520);
            this._tlp.TabIndex = 0;
            // 
            // _lblCabecera
            // 
            this._lblCabecera.Appearance.FontSizeDelta = 1;
            this._lblCabecera.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblCabecera.Appearance.Options.UseFont = true;
            this._lblCabecera.Appearance.Options.UseTextOptions = true;
            this._lblCabecera.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            this._lblCabecera.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this._lblCabecera.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblCabecera.Dock = DockStyle.Fill;
            this._lblCabecera.Name = "_lblCabecera";
            this._lblCabecera.TabIndex = 10;
            this._lblCabecera.Text = "Reclamo";
            this._tlp.SetColumnSpan(this._lblCabecera, 2);
            // 
            // _txtDescripcion
            // 
            this._txtDescripcion.Dock = DockStyle.Fill;
            this._txtDescripcion.Name = "_txtDescripcion";
            this._txtDescripcion.Properties.ReadOnly = true;
            this._txtDescripcion.TabIndex = 11;
            this._txtDescripcion.TabStop = false;
            this._tlp.SetColumnSpan(this._txtDescripcion, 2);
            // 
            // _lblDatos
            // 
            this._lblDatos.Appearance.Options.UseTextOptions = true;
            this._lblDatos.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this._lblDatos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblDatos.Dock = DockStyle.Fill;
            this._lblDatos.Name = "_lblDatos";
            this._lblDatos.TabIndex = 12;
            this._lblDatos.Text = "—";
            this._tlp.SetColumnSpan(this._lblDatos, 2);
            // 
            // _rgResolucion
            // 
            this._rgResolucion.Dock = DockStyle.Fill;
            this._rgResolucion.Name = "_rgResolucion";
            this._rgResolucion.Properties.Columns = 2;
            this._rgResolucion.TabIndex = 0;
            this._rgResolucion.EditValueChanged += RgResolucion_EditValueChanged;
            this._tlp.SetColumnSpan(this._rgResolucion, 2);
            // 
            // _lblMonto
            // 
            this._lblMonto.Anchor = AnchorStyles.Left;
            this._lblMonto.Name = "_lblMonto";
            this._lblMonto.TabIndex = 13;
            this._lblMonto.Text = "Importe";
            // 
            // _spnMonto
            // 
            this._spnMonto.Anchor = AnchorStyles.Left;
            this._spnMonto.Name = "_spnMonto";
            this._spnMonto.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._spnMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._spnMonto.Properties.MaxValue = new decimal(new int[] {
            999999,
            0,
            0,
            0});
            this._spnMonto.Size = new System.Drawing.Size(150, 22);
            this._spnMonto.TabIndex = 1;
            this._spnMonto.EditValueChanged += SpnMonto_EditValueChanged;
            // 
            // _lblForma
            // 
            this._lblForma.Anchor = AnchorStyles.Left;
            this._lblForma.Name = "_lblForma";
            this._lblForma.TabIndex = 14;
            this._lblForma.Text = "Forma de pago";
            // 
            // _lkpForma
            // 
            this._lkpForma.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this._lkpForma.Name = "_lkpForma";
            this._lkpForma.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._lkpForma.Properties.DisplayMember = "Nombre";
            this._lkpForma.Properties.NullText = "(con qué se le paga)";
            this._lkpForma.Properties.ValueMember = "IdFormaPago";
            this._lkpForma.Size = new System.Drawing.Size(300, 22);
            this._lkpForma.TabIndex = 2;
            // 
            // _lblVeredicto
            // 
            this._lblVeredicto.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this._lblVeredicto.Appearance.Options.UseFont = true;
            this._lblVeredicto.Appearance.Options.UseTextOptions = true;
            this._lblVeredicto.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            this._lblVeredicto.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this._lblVeredicto.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblVeredicto.Dock = DockStyle.Fill;
            this._lblVeredicto.Name = "_lblVeredicto";
            this._lblVeredicto.TabIndex = 15;
            this._lblVeredicto.Text = "Elija qué se hace con el reclamo.";
            this._tlp.SetColumnSpan(this._lblVeredicto, 2);
            // 
            // _lblNota
            // 
            this._lblNota.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            this._lblNota.Margin = new Padding(3, 6, 3, 3);
            this._lblNota.Name = "_lblNota";
            this._lblNota.TabIndex = 16;
            this._lblNota.Text = "Nota";
            // 
            // _txtNota
            // 
            this._txtNota.Dock = DockStyle.Fill;
            this._txtNota.Name = "_txtNota";
            this._txtNota.Properties.NullValuePrompt = "Qué se acordó con el cliente.";
            this._txtNota.TabIndex = 3;
            // 
            // _flpBotones
            // 
            this._flpBotones.Controls.Add(this._btnCancelar);
            this._flpBotones.Controls.Add(this._btnAplicar);
            this._flpBotones.Dock = DockStyle.Fill;
            this._flpBotones.FlowDirection = FlowDirection.RightToLeft;
            this._flpBotones.Margin = new Padding(0);
            this._flpBotones.Name = "_flpBotones";
            this._flpBotones.Padding = new Padding(0, 6, 0, 0);
            this._flpBotones.TabIndex = 4;
            this._flpBotones.WrapContents = false;
            this._tlp.SetColumnSpan(this._flpBotones, 2);
            // 
            // _btnCancelar
            // 
            this._btnCancelar.DialogResult = DialogResult.Cancel;
            this._btnCancelar.Name = "_btnCancelar";
            this._btnCancelar.Size = new System.Drawing.Size(110, 30);
            this._btnCancelar.TabIndex = 1;
            this._btnCancelar.Text = "Cancelar";
            // 
            // _btnAplicar
            // 
            this._btnAplicar.Name = "_btnAplicar";
            this._btnAplicar.Size = new System.Drawing.Size(110, 30);
            this._btnAplicar.TabIndex = 0;
            this._btnAplicar.Text = "Aplicar";
            this._btnAplicar.Click += BtnAplicar_Click;
            // 
            // FrmResolverReclamoLavanderia
            // 
            this.CancelButton = this._btnCancelar;
            this.ClientSize = new System.Drawing.Size(640, 520);
            this.Controls.Add(this._tlp);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmResolverReclamoLavanderia";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Resolver reclamo";
            this.Load += FrmResolverReclamoLavanderia_Load;
            ((System.ComponentModel.ISupportInitialize) (this._spnMonto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize) (this._lkpForma.Properties)).EndInit();
            this._tlp.ResumeLayout(false);
            this._tlp.PerformLayout();
            this._flpBotones.ResumeLayout(false);
            this._flpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
