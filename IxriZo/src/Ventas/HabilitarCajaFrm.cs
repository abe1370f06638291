/*
 * Opens a cash register shift for the current store. When shown, the form checks the permission;
 * at load time it fills the opening date, adds a payment-form selector for the opening fund and
 * loads the store's registers. The chosen form drives how the amount is captured: cash locks the
 * field and takes the total from a denomination breakdown dialog, and any other form lets the
 * amount be typed. On Habilitar, the click handler validates the form and amount, applies the fund
 * rule, checks that the terminal's configured register exists in the catalog, picks a free
 * register, calls CajaService.HabilitarCaja and prints the opening slip.
 * _formaSeleccionadaEsEfectivo and _denominacionesApertura are the state shared by the selector,
 * the breakdown dialog and the click handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Cajas;
using IxriZo.Configuracion;

namespace IxriZo.Ventas
{
    public class HabilitarCajaFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Created at load time, not by the designer, and left null when building it failed.
        /// Readers either use ?. or run only after a loaded catalog with rows proves it exists.
        /// </summary>
        private LookUpEdit? _lueFormaPago;
        /// <summary>
        /// True only when the selected row's EsEfectivo column is 1, or when the selector could not
        /// be built. It decides whether the amount comes from a denomination breakdown and whether
        /// that breakdown is required on submit.
        /// </summary>
        private bool _formaSeleccionadaEsEfectivo;

        private System.ComponentModel.IContainer? components = null;
        private LabelControl lblTitulo;
        private LabelControl lblFecha;
        private TextEdit txtFechaApertura;
        private LabelControl lblMonto;
        private TextEdit txtMontoInicial;
        private SimpleButton btnHabilitar;
        private SimpleButton btnCancelar;

        public HabilitarCajaFrm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load has already run by the time the form is shown. The guard skips the permission check
        /// for a form that is already disposed or hidden, and a false result from RequirePermission
        /// closes the form.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (IsDisposed || !Visible) return;
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CAJA_HABILITAR", "Habilitar caja"))
                Close();
        }

        /// <summary>
        /// Registers of the current store as loaded in CargarCajas. ObtenerCajaSeleccionada indexes
        /// their free subset, and ImprimirApertura looks up the chosen register's name here.
        /// </summary>
        private List<CajaService.CajaInfo> _cajas = new List<CajaService.CajaInfo>();

        private void HabilitarCajaFrm_Load(object? sender, EventArgs e)
        {
            txtFechaApertura.Text = IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora());
            lblTitulo.Text = $"Habilitar Caja – {Program.UsuarioActual?.NombreTienda ?? "Tienda"}";

            ConfigurarSelectorFormaPago();

            // El monto se captura por denominaciones (en efectivo) o solo se confirma
            // (otra forma). Nunca se teclea libre: se bloquea el campo y se activa al dar
            // doble clic. El cajero no puede escribir un fondo que supere lo que tiene en
            // mano sin que quede el desglose que lo respalda.
            txtMontoInicial.Properties.ReadOnly = true;
            // Starts at 0.00 until a form is chosen; the double-click handler does nothing until
            // the chosen form is cash or no payment-form catalog loaded (handled as cash).
            txtMontoInicial.Text = "0.00";
            txtMontoInicial.ToolTip = "Seleccione primero la forma de pago del fondo.";
            // Opens the breakdown only when the chosen form is cash, or when there is no selector
            // or it holds no rows, so amounts are then handled as cash. For a non-cash form the
            // field is editable and a double click does nothing.
            txtMontoInicial.DoubleClick += (_, _) =>
            {
                if (_formaSeleccionadaEsEfectivo
                    || !(_lueFormaPago?.Properties.DataSource is System.Data.DataTable dtF && dtF.Rows.Count > 0))
                    CapturarDesgloseApertura();
            };

            CargarCajas();
        }

        /// <summary>
        /// Selector de forma de pago del fondo de apertura.
        /// </summary>
        private void ConfigurarSelectorFormaPago()
        {
            // Any failure while building the selector leaves a cash-only form: _lueFormaPago is
            // null and the cash flag is true, so a double click opens the breakdown and the click
            // handler evaluates the fund as cash.
            try
            {
                // El formulario no es sizeable: se agranda para acomodar el selector sin
                // tumbar los campos existentes y se bajan los botones.
                const int alto = 44;
                foreach (var b in new Control[] { btnHabilitar, btnCancelar })
                    b.Top += alto;
                // With the designer sizes the amount field ends at 135, so the selector sits at
                // 145 and its label at 148. The buttons move from 160 to 204, and the client
                // height grows from 220 to 264.
                ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height + alto);

                var lbl = new LabelControl
                {
                    Text = "Forma de pago del fondo:",
                    Location = new System.Drawing.Point(lblMonto.Left, txtMontoInicial.Bottom + 13)
                };
                _lueFormaPago = new LookUpEdit
                {
                    Name = "_lueFormaPago",
                    Location = new System.Drawing.Point(txtMontoInicial.Left, txtMontoInicial.Bottom + 10),
                    Size = new System.Drawing.Size(txtMontoInicial.Width, txtMontoInicial.Height)
                };
                _lueFormaPago.Properties.NullText = "(Seleccione)";
                _lueFormaPago.Properties.ShowHeader = false;
                // With text entry disabled, a form can only be picked from the list, so EditValue
                // is either null or one of the bound IdFormaPago values.
                _lueFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                // Every selection change resets the amount and the breakdown through
                // AlCambiarFormaPago.
                _lueFormaPago.EditValueChanged += (_, _) => AlCambiarFormaPago();

                Controls.Add(lbl);
                Controls.Add(_lueFormaPago);

                CargarFormasFondo();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[HabilitarCajaFrm] selector forma de pago: " + ex.Message);
                _lueFormaPago = null;
                _formaSeleccionadaEsEfectivo = true; // comportamiento previo (efectivo)
            }
        }

        /// <summary>
        /// Binds the selector to IdFormaPago, Nombre and an EsEfectivo flag computed in SQL; a
        /// blank name shows as "Forma " plus the id. On a query error the table is still bound as
        /// it stands, and an empty table is read elsewhere as no catalog.
        /// </summary>
        private void CargarFormasFondo()
        {
            if (_lueFormaPago == null) return;
            var dt = new System.Data.DataTable();
            try
            {
                // Efectivo por NOMBRE, no por esTarjeta (ese campo marca a tarjeta
                // exactamente lo contrario, y la caja quedaría sin desglose).
                // Ver IxriZo.Cajas.FormasPagoFlags.
                var esEfectivo = FormasPagoFlags.ExprEsEfectivo("");
                using (var cn = SqlConnectionFactory.OpenNew("CargarFormasFondo"))
                {
                    // Solo las formas que entran y salen de caja.
                    using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(
                        "SELECT IdFormaPago, " +
                        "LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre, " +
                        "CASE WHEN " + esEfectivo + " THEN 1 ELSE 0 END AS EsEfectivo " +
                        "FROM dbo.FormasPago WHERE ISNULL(AplicaRetirosIncrementos, 0) = 1 AND ISNULL(Activo, 1) = 1 ORDER BY Nombre", cn))
                        da.Fill(dt);
                    // Algún DWH maneja catálogos más simples: admite ese caso sin afectar lo demás.
                    if (dt.Rows.Count == 0)
                    {
                        // The fallback drops the AplicaRetirosIncrementos filter and lists every
                        // active form. It runs only when the first query returned no rows.
                        dt = new System.Data.DataTable();
                        using (var da2 = new Microsoft.Data.SqlClient.SqlDataAdapter(
                            "SELECT IdFormaPago, " +
                            "LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre, " +
                            "CASE WHEN " + esEfectivo + " THEN 1 ELSE 0 END AS EsEfectivo " +
                            "FROM dbo.FormasPago WHERE ISNULL(Activo, 1) = 1 ORDER BY Nombre", cn))
                            da2.Fill(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[HabilitarCajaFrm] cargar formas: " + ex.Message);
            }

            _lueFormaPago.Properties.DataSource = dt;
            _lueFormaPago.Properties.DisplayMember = "Nombre";
            _lueFormaPago.Properties.ValueMember = "IdFormaPago";
            _lueFormaPago.Properties.Columns.Clear();
            _lueFormaPago.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Forma de pago"));
            // Starts with no selection, so whenever the table has rows the user must pick a form
            // before submitting.
            _lueFormaPago.EditValue = null;
        }

        /// <summary>
        /// Al escoger la forma del fondo: si es efectivo se capturan las denominaciones (caja a ciegas).
        /// </summary>
        private void AlCambiarFormaPago()
        {
            // The cash flag is cleared first and set only when the matching catalog row has
            // EsEfectivo equal to 1. A null selection, an id that is not found, or a null
            // EsEfectivo leaves it false.
            var idForma = ObtenerIdFormaSeleccionada();
            _formaSeleccionadaEsEfectivo = false;

            if (idForma != null)
            {
                // La decisión se lee del catálogo (EsEfectivo, calculado por nombre):
                // flags.esEfectivo significa "es tarjeta" y daría el efecto contrario.
                if (_lueFormaPago?.Properties.DataSource is System.Data.DataTable dt)
                    foreach (System.Data.DataRow dr in dt.Rows)
                        if (Convert.ToInt32(dr["IdFormaPago"]) == idForma.Value)
                        {
                            _formaSeleccionadaEsEfectivo = dr["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(dr["EsEfectivo"]);
                            break;
                        }
            }

            if (_formaSeleccionadaEsEfectivo)
            {
                // Efectivo: el monto DEBE salir de un desglose — jamás de tecleo libre.
                // Doble clic en el campo lo capturea (CAJA_HABILITAR_EN_CERO permite 0).
                txtMontoInicial.Properties.ReadOnly = true;
                txtMontoInicial.ToolTip = "Doble clic para capturar desglose";
                // Switching forms always discards the previous breakdown and resets the amount to
                // 0.00, so a total never carries over from one form to another.
                _denominacionesApertura = new List<DenominacionEfectivo>();
                txtMontoInicial.Text = "0.00";
                bool habilitarEnCero;
                try { habilitarEnCero = EsTrueConfig(new ConfigService().Get("CAJA_HABILITAR_EN_CERO")); }
                catch { habilitarEnCero = false; }
                // Unless CAJA_HABILITAR_EN_CERO is true, picking cash opens the breakdown dialog
                // at once. If reading the setting throws, it counts as false.
                if (!habilitarEnCero)
                    CapturarDesgloseApertura();
            }
            else
            {
                // Otra forma: se captura el monto tal cual (sin arrastre).
                txtMontoInicial.Properties.ReadOnly = false;
                txtMontoInicial.ToolTip = "Capture el monto del fondo en esta forma.";
                _denominacionesApertura = new List<DenominacionEfectivo>();
                txtMontoInicial.Text = "0.00";
            }
        }

        /// <summary>
        /// Returns null for no selection, DBNull, text that is not an integer, or an id of zero or
        /// less. For example, EditValue 5 gives 5 and -1 gives null.
        /// </summary>
        private int? ObtenerIdFormaSeleccionada()
        {
            if (_lueFormaPago?.EditValue == null || _lueFormaPago.EditValue == DBNull.Value) return null;
            return int.TryParse(_lueFormaPago.EditValue.ToString(), out var id) && id > 0 ? id : null;
        }

        /// <summary>
        /// Tells the fund rule whether cash is offered at all. It is false when no table is bound
        /// or when no row has EsEfectivo 1.
        /// </summary>
        private bool HayFormaDeEfectivoEnSelector()
        {
            if (_lueFormaPago?.Properties.DataSource is not System.Data.DataTable dt) return false;
            foreach (System.Data.DataRow dr in dt.Rows)
                if (dr["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(dr["EsEfectivo"]))
                    return true;
            return false;
        }

        /// <summary>
        /// Trims the value, then accepts TRUE or SI in any case, or exactly 1. Null, "yes" or "0"
        /// give false, so a missing setting means off.
        /// </summary>
        private static bool EsTrueConfig(string? v)
        {
            v = v?.Trim();
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase)
                || v == "1";
        }

        /// <summary>
        /// Denominations of the last accepted breakdown. The click handler requires this list to be
        /// non-empty for a positive cash fund.
        /// </summary>
        private List<DenominacionEfectivo> _denominacionesApertura = new List<DenominacionEfectivo>();

        /// <summary>
        /// Cancelling the dialog keeps the previous amount and breakdown. On OK, both are replaced
        /// by the dialog's result and its total, formatted with two decimals.
        /// </summary>
        private void CapturarDesgloseApertura()
        {
            using var frm = new FrmDesgloseEfectivo("Desglose de efectivo - Apertura");
            if (frm.ShowDialog(this) != DialogResult.OK)
                return;
            _denominacionesApertura = frm.Resultado.ToList();
            txtMontoInicial.Text = frm.Total.ToString("N2");
        }


        /// <summary>
        /// When every register of the store is already open, it warns and closes the form. The
        /// close is posted with BeginInvoke so that it runs after Load returns rather than inside
        /// it. An empty list just returns, and ObtenerCajaSeleccionada later yields null.
        /// </summary>
        private void CargarCajas()
        {
            _cajas = CajaService.ObtenerCajasDeTienda();

            if (_cajas.Count == 0)
                return;

            var abiertas = _cajas.FindAll(c => c.Abierta);
            var disponibles = _cajas.FindAll(c => !c.Abierta);

            if (abiertas.Count > 0 && disponibles.Count == 0)
            {
                XtraMessageBox.Show(
                    "Todas las cajas de esta tienda ya están ABIERTAS.\n\n" +
                    "Debe realizar el Corte Z en alguna caja antes de abrir otra.",
                    "Sin cajas disponibles",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

                BeginInvoke(new Action(() => Close()));
            }
        }

        /// <summary>
        /// Si esta terminal tiene asignada una caja (IdCaja en conexion.ini) y esa caja
        /// NO existe en el catálogo de su tienda, no se puede abrir su turno. Avisarlo
        /// aquí convierte un "caja cerrada" sin explicación en una corrección de una vez.
        /// </summary>
        private bool RevisarCajaDeLaTerminal(int idTienda)
        {
            // Returns true, letting the opening go on, whenever the check cannot be made: no
            // register assigned, a catalog read that was skipped or failed, or an empty catalog.
            var cajaTerminal = CajaService.CajaActual;
            if (cajaTerminal == null || cajaTerminal.Value <= 0)
                return true;

            IReadOnlyList<Cajas.CajaDelCatalogo> catalogo;
            try
            {
                catalogo = Cajas.CatalogoCajas.Listar(soloActivas: true, out bool omitido);
                if (omitido) return true; // el catálogo no pudo validarse: no bloquear
            }
            catch
            {
                return true; // problemas del catálogo no deben impedir operar
            }
            if (catalogo.Count == 0) return true;

            // A catalog row matches when its IdCaja equals the terminal's and it belongs to this
            // store or to no store. For terminal register 3 in store 2, a row for register 3 in
            // store 5 does not match, and the warning follows.
            if (catalogo.Any(c => c.IdCaja == cajaTerminal.Value && (c.IdTienda == null || c.IdTienda == idTienda)))
                return true;

            // dePolla holds this store's active registers as "id = name" lines, so the message
            // shows which ids are valid.
            var dePolla = catalogo.Where(c => c.IdTienda == idTienda)
                .Select(c => $"   {c.IdCaja} = {c.Nombre}").ToList();
            var detalle = dePolla.Count > 0
                ? $"Cajas de la tienda {idTienda}:\n{string.Join("\n", dePolla)}"
                : $"La tienda {idTienda} no tiene cajas activas en el catálogo.";

            XtraMessageBox.Show(
                $"Esta terminal está configurada como Tienda {idTienda}, Caja {cajaTerminal.Value}, " +
                    "pero esa caja NO existe en el catálogo de cajas de esa tienda.\n\n" +
                    "Si se habilitara, el turno quedaría en otra caja y esta terminal seguiría diciendo «caja cerrada».\n\n" +
                    detalle + "\n\n" +
                    "Corrija IdTienda / IdCaja en el conexion.ini de esta terminal (o dé de alta la caja " +
                    "en Catálogos → Cajas) y vuelva a entrar.",
                "Caja de la terminal no existe", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // False makes the click handler stop before any register is chosen or opened.
            return false;
        }

        /// <summary>
        /// Returns null when the store has no registers. With exactly one free register it returns
        /// that id without asking; otherwise it returns the id picked in a modal list. -1 means the
        /// user cancelled or nothing was selected, and the caller stops on it.
        /// </summary>
        private int? ObtenerCajaSeleccionada()
        {
            if (_cajas.Count == 0)
                return null;

            // Siempre seleccionar de las cajas DISPONIBLES (no abiertas)
            var disponibles = _cajas.FindAll(c => !c.Abierta);

            if (disponibles.Count == 1)
                return disponibles[0].IdCaja;

            // Mostrar selector de caja
            using var frmSel = new XtraForm
            {
                Text = "Seleccionar Caja",
                Size = new System.Drawing.Size(400, 300),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var lbl = new LabelControl
            {
                Text = "Seleccione la caja a habilitar:",
                Location = new System.Drawing.Point(20, 15)
            };

            var lst = new ListBoxControl
            {
                Location = new System.Drawing.Point(20, 40),
                Size = new System.Drawing.Size(340, 160)
            };

            foreach (var c in disponibles)
            {
                // List positions follow the disponibles order, which is why the selected index
                // maps straight back to a register.
                lst.Items.Add($"{c.Numero} - {c.Nombre}");
            }

            if (lst.Items.Count > 0)
                lst.SelectedIndex = 0;

            var btnOk = new SimpleButton
            {
                Text = "Aceptar",
                Location = new System.Drawing.Point(160, 215),
                Size = new System.Drawing.Size(90, 30),
                DialogResult = DialogResult.OK
            };

            var btnCancel = new SimpleButton
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(260, 215),
                Size = new System.Drawing.Size(90, 30),
                DialogResult = DialogResult.Cancel
            };

            // Double-clicking an item accepts it the same way the OK button does.
            lst.DoubleClick += (s, ev) =>
            {
                frmSel.DialogResult = DialogResult.OK;
                frmSel.Close();
            };

            frmSel.Controls.AddRange(new Control[] { lbl, lst, btnOk, btnCancel });
            frmSel.AcceptButton = btnOk;
            frmSel.CancelButton = btnCancel;

            if (frmSel.ShowDialog(this) != DialogResult.OK || lst.SelectedIndex < 0)
                return -1; // Usuario canceló

            return disponibles[lst.SelectedIndex].IdCaja;
        }

        private void btnHabilitar_Click(object? sender, EventArgs e)
        {
            var idForma = ObtenerIdFormaSeleccionada();
            // True only when the selector exists and its table has rows. Without a catalog no form
            // is required, and the fund is evaluated as cash.
            var hayCatalogo = _lueFormaPago?.Properties.DataSource is System.Data.DataTable dtC && dtC.Rows.Count > 0;
            if (hayCatalogo && idForma == null)
            {
                XtraMessageBox.Show("Seleccione la forma de pago del fondo.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lueFormaPago!.Focus();
                return;
            }

            // Parsing uses the current culture, so "N2" text from the breakdown, thousands
            // separators included, reads back as the same value. Negative amounts are rejected.
            if (!decimal.TryParse(txtMontoInicial.Text, out var monto) || monto < 0)
            {
                XtraMessageBox.Show("Capture un monto inicial válido.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Regla pura (IxriZo.Core.Cajas.FondoAperturaCaja).
            bool habilitarEnCero;
            try { habilitarEnCero = EsTrueConfig(new ConfigService().Get("CAJA_HABILITAR_EN_CERO")); }
            catch { habilitarEnCero = false; }
            // The rule decides from the zero-fund setting, the amount, whether the chosen form is
            // cash and whether any cash form exists. When it refuses, its Motivo is shown and
            // nothing is saved.
            var veredicto = IxriZo.Core.Cajas.FondoAperturaCaja.Evaluar(
                habilitarEnCero, monto,
                formaEsEfectivo: hayCatalogo == false || _formaSeleccionadaEsEfectivo,
                hayFormaEfectivo: hayCatalogo == false || HayFormaDeEfectivoEnSelector());

            if (!veredicto.Permite)
            {
                XtraMessageBox.Show(veredicto.Motivo, "Fondo inicial",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Desglose obligatorio SOLO para efectivo: una apertura con otra forma
            // no tiene billetes que contar.
            if (monto > 0 && _formaSeleccionadaEsEfectivo && _denominacionesApertura.Count == 0)
            {
                // Blocks a positive cash fund that has no denominations behind it. Non-cash forms
                // skip this check.
                XtraMessageBox.Show("Debe capturar el desglose por denominaciones.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                int idTienda = CajaService.TiendaActual;

                // Si esta terminal tiene una caja asignada en conexion.ini que no existe
                // en el catálogo de su tienda, el turno se abriría en OTRA caja: esta
                // terminal seguiría diciendo "caja cerrada" sin que se sepa por qué.
                // Avisarlo aquí, detenido en pantalla, ahorra horas de "no me deja facturar".
                if (!RevisarCajaDeLaTerminal(idTienda))
                    return;

                int? idCaja = ObtenerCajaSeleccionada();
                // Only -1 stops here. A null id, meaning the store has no registers, is passed on
                // to HabilitarCaja as is.
                if (idCaja == -1)
                    return; // Usuario canceló selección

                // La forma de pago del fondo viaja al movimiento de apertura.
                string folio = CajaService.HabilitarCaja(idTienda, idUsuario, monto, idCaja, idFormaPagoFondo: idForma);

                XtraMessageBox.Show($"Caja habilitada correctamente\nFolio: {folio}",
                    "éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Printing runs after the register is already enabled, and ImprimirApertura
                // swallows its own errors, so the form closes either way.
                ImprimirApertura(folio, monto, idCaja);
                Close();
            }
            catch (InvalidOperationException ex)
            {
                // Both handlers log the exception and keep the form open for another attempt.
                // InvalidOperationException messages appear as plain warnings, and other
                // exceptions as errors with a prefix.
                IxriZo.Diagnostico.ErroresUi.Registrar("HabilitarCajaFrm.btnHabilitar_Click", ex);
                XtraMessageBox.Show(ex.Message, "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("HabilitarCajaFrm.btnHabilitar_Click", ex);
                XtraMessageBox.Show($"Error al habilitar caja: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Names on the slip fall back step by step: the register's Nombre, else "Caja" plus its
        /// Numero, else plain "Caja" when no id was chosen or the id is not in _cajas. The
        /// supervisor falls back from full name to user name to empty.
        /// </summary>
        private void ImprimirApertura(string folio, decimal monto, int? idCaja)
        {
            try
            {
                var nomTienda = Program.UsuarioActual?.NombreTienda ?? "Tienda";
                var nomSupervisor = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty;
                string nomCaja = "Caja";
                if (idCaja != null)
                {
                    var caja = _cajas.Find(c => c.IdCaja == idCaja.Value);
                    if (caja != null)
                        nomCaja = string.IsNullOrWhiteSpace(caja.Nombre) ? $"Caja {caja.Numero}" : caja.Nombre;
                }

                var svc = new IxriZo.Impresion.MovimientoCajaPrintService();
                // The slip's timestamp is taken at print time, not copied from the date shown in
                // txtFechaApertura.
                svc.ImprimirAperturaCaja(folio, monto, nomSupervisor, nomTienda, nomCaja, IxriZo.Configuracion.HorarioSistema.Ahora());
            }
            catch { }
        }

        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for the base form. The amount field starts with EditValue 0, which Load
        /// replaces with 0.00, and the buttons at 160 are moved down later when the selector is
        /// added.
        /// </summary>
        private void InitializeComponent()
        {
            lblTitulo = new LabelControl();
            lblFecha = new LabelControl();
            txtFechaApertura = new TextEdit();
            lblMonto = new LabelControl();
            txtMontoInicial = new TextEdit();
            btnHabilitar = new SimpleButton();
            btnCancelar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)txtFechaApertura.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtMontoInicial.Properties).BeginInit();
            SuspendLayout();
            // 
            // lblTitulo
            // 
            lblTitulo.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            lblTitulo.Appearance.Options.UseFont = true;
            lblTitulo.Location = new System.Drawing.Point(30, 20);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Size = new System.Drawing.Size(131, 23);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Habilitar Caja";
            // 
            // lblFecha
            // 
            lblFecha.Location = new System.Drawing.Point(30, 70);
            lblFecha.Name = "lblFecha";
            lblFecha.Size = new System.Drawing.Size(96, 13);
            lblFecha.TabIndex = 1;
            lblFecha.Text = "Fecha de apertura:";
            // 
            // txtFechaApertura
            // 
            txtFechaApertura.Location = new System.Drawing.Point(160, 67);
            txtFechaApertura.Name = "txtFechaApertura";
            txtFechaApertura.Properties.ReadOnly = true;
            txtFechaApertura.Size = new System.Drawing.Size(200, 28);
            txtFechaApertura.TabIndex = 2;
            // 
            // lblMonto
            // 
            lblMonto.Location = new System.Drawing.Point(30, 110);
            lblMonto.Name = "lblMonto";
            lblMonto.Size = new System.Drawing.Size(71, 13);
            lblMonto.TabIndex = 3;
            lblMonto.Text = "Monto inicial:";
            // 
            // txtMontoInicial
            // 
            txtMontoInicial.EditValue = "0";
            txtMontoInicial.Location = new System.Drawing.Point(160, 107);
            txtMontoInicial.Name = "txtMontoInicial";
            txtMontoInicial.Size = new System.Drawing.Size(200, 28);
            txtMontoInicial.TabIndex = 4;
            // 
            // btnHabilitar
            // 
            btnHabilitar.Location = new System.Drawing.Point(160, 160);
            btnHabilitar.Name = "btnHabilitar";
            btnHabilitar.Size = new System.Drawing.Size(90, 30);
            btnHabilitar.TabIndex = 5;
            btnHabilitar.Text = "Habilitar";
            btnHabilitar.Click += btnHabilitar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.Location = new System.Drawing.Point(270, 160);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(90, 30);
            btnCancelar.TabIndex = 6;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;
            // 
            // HabilitarCajaFrm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(400, 220);
            Controls.Add(lblTitulo);
            Controls.Add(lblFecha);
            Controls.Add(txtFechaApertura);
            Controls.Add(lblMonto);
            Controls.Add(txtMontoInicial);
            Controls.Add(btnHabilitar);
            Controls.Add(btnCancelar);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "HabilitarCajaFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Habilitar Caja";
            Load += HabilitarCajaFrm_Load;
            ((System.ComponentModel.ISupportInitialize)txtFechaApertura.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtMontoInicial.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
