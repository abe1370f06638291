/*
 * Windows Forms screen that checks a vehicle out of the parking lot and charges for its stay. The
 * operator types a ticket or plate, Buscar asks EstacionamientoService for open tickets, and
 * Cargar loads the first match along with its added services and the server time. Recalcular
 * prices the stay against a server-anchored clock and fills in the breakdown, total and notices,
 * and a 5-second timer repeats it while a ticket is loaded. MarcarExtraviado switches pricing to
 * lost-ticket mode once a responsiva letter is captured and saved, and Cobrar closes the ticket on
 * the server and reports the amount the server charged. LimpiarBoleto is the shared reset, used on
 * load, after failed searches and after a successful charge.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Core.Estacionamiento;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using ContextoCaja = IxriZo.Configuracion.ContextoCaja;

namespace IxriZo.Estacionamiento
{
    /// <summary>
    /// Salida del vehículo y cobro, con el boleto a la vista.
    ///
    /// El operador escanea o teclea el boleto (o la placa) y la pantalla
    /// calcula el importe EN VIVO: desglose de la estancia, servicios
    /// agregados al boleto, cuándo sube el importe y si se aplicó la tarifa
    /// máxima del día o el tope de tiempo.
    ///
    /// Boleto extraviado: se guarda e imprime la carta responsiva y se cobra
    /// como extraviado. El selector de forma de pago viene acotado a las
    /// formas ofrecidas.
    /// </summary>
    public class FrmSalidaVehiculo : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Used both as the window caption and as the title of the warning box in Cobrar.
        /// </summary>
        private const string Titulo = "Salida y cobro";
        /// <summary>
        /// Placeholder that LimpiarBoleto and the designer put in every data label while no ticket
        /// is loaded.
        /// </summary>
        private const string SinDato = "—";

        /// <summary>
        /// Every lookup, price calculation and ticket close on this screen goes through this one
        /// service instance.
        /// </summary>
        private readonly EstacionamientoService _svc = new EstacionamientoService();
        /// <summary>
        /// Null means no ticket is loaded; Recalcular, Cobrar, MarcarExtraviado and the timer tick
        /// all check it first.
        /// </summary>
        private Boleto _boleto;
        /// <summary>
        /// Result of the most recent Recalcular. Cobrar compares its Importe with the server's
        /// amount, and MarcarExtraviado saves it with the letter.
        /// </summary>
        private CobroEstacionamiento _cobro;
        /// <summary>
        /// Services added to the ticket. They are loaded once per Cargar and added to the total on
        /// every recalculation.
        /// </summary>
        private List<ConceptoBoleto> _conceptos = new();
        /// <summary>
        /// Estimated exit time used by the last Recalcular. ProximoIncremento projects forward from
        /// it, so the notice matches the amount on screen.
        /// </summary>
        private DateTime _salida;
        /// <summary>
        /// When true, every CalcularCobro call prices the stay as a lost ticket. Only a
        /// successfully saved letter leaves it set.
        /// </summary>
        private bool _extraviado;
        /// <summary>
        /// Id returned by GuardarCartaResponsiva, passed to CerrarBoleto. It is reset to null
        /// whenever a ticket is loaded or cleared.
        /// </summary>
        private int? _idCarta;
        // Ancla para calcular el total en VIVO entre refrescos sin viajar.
        private DateTime _horaServidorAlCargar;
        /// <summary>
        /// Local clock reading taken right after the server time. AhoraEstimado adds the local time
        /// elapsed since then to the server anchor.
        /// </summary>
        private DateTime _relojLocalAlCargar;

        private System.ComponentModel.IContainer components;
        private Panel pnlScroll;
        private TableLayoutPanel tlpCobro;
        private LabelControl lblBuscar;
        private TextEdit _txtBuscar;
        private LabelControl _lblPlaca;
        private LabelControl _lblVehiculo;
        private LabelControl _lblTiempos;
        private MemoEdit _memoDesglose;
        private LabelControl _lblAvisos;
        private LabelControl lblForma;
        private LookUpEdit _cmbForma;
        private LabelControl _lblTotal;
        private LabelControl _lblEstado;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton _btnCobrar;
        private SimpleButton _btnExtraviado;
        private SimpleButton btnCerrar;
        /// <summary>
        /// Designer sets a 5000 ms interval. Cargar starts the timer and LimpiarBoleto and
        /// FormClosed stop it.
        /// </summary>
        private System.Windows.Forms.Timer _reloj;

        public FrmSalidaVehiculo()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        #region Interfaz

        private void ConfigurarUi()
        {
            // A monospaced font keeps the fixed-width columns that Recalcular writes into the
            // breakdown lined up.
            _memoDesglose.Properties.Appearance.Font
                = new System.Drawing.Font("Consolas", 10f);
            _memoDesglose.Properties.Appearance.Options.UseFont = true;

            TemaTouch.Estilo(_btnCobrar, TemaTouch.Exito, System.Drawing.Color.White, 12f, true);
            TemaTouch.Estilo(_btnExtraviado, TemaTouch.Neutro, TemaTouch.Texto, 12f, true);
            TemaTouch.Estilo(btnCerrar, TemaTouch.Neutro, TemaTouch.Texto, 12f, true);
        }

        private void FrmSalidaVehiculo_Load(object sender, EventArgs e)
        {
            // Payment methods are loaded before anything else so the selector already has a
            // default when the first ticket is charged.
            CargarFormasPago();
            LimpiarBoleto();
            _txtBuscar.Focus();
        }

        private void FrmSalidaVehiculo_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stops the timer so no tick runs Recalcular, or calls the service, after the form has
            // closed.
            _reloj.Stop();
        }

        // El total sigue subiendo mientras pasan los minutos: se recalcula cada 5 s.
        private void Reloj_Tick(object sender, EventArgs e)
        {
            // Between tickets the timer is stopped, but the guard also covers a tick that is
            // already queued when the ticket is cleared.
            if (_boleto != null)
            {
                Recalcular();
            }
        }

        private void BtnCobrar_Click(object sender, EventArgs e) => Cobrar();

        private void BtnExtraviado_Click(object sender, EventArgs e)
            => MarcarExtraviado();

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();
        #endregion

        #region Búsqueda

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // KeyPreview is on, so these shortcuts work from any control on the form.
            switch (keyData)
            {
                case Keys.Enter:
                    // Enter only searches from the search box. Anywhere else it falls through to
                    // base, so other controls still get their normal Enter behaviour.
                    if (_txtBuscar.Focused)
                    {
                        Buscar();
                        return true;
                    }
                    break;
                case Keys.Insert:
                case Keys.Alt | Keys.C:
                    Cobrar();
                    return true;
                case Keys.Escape:
                    Close();
                    return true;
                case Keys.Alt | Keys.X:
                    MarcarExtraviado();
                    return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CargarFormasPago()
        {
            try
            {
                // On failure the catch leaves the selector empty. Cobrar then refuses to charge
                // because EditValue stays null.
                using var cn = SqlConnectionFactory.OpenNew(
                    nameof(CargarFormasPago));
                var dt = new DataTable();
                using var da = new SqlDataAdapter(
                    "SELECT IdFormaPago, Nombre FROM dbo.FormasPago WHERE ISNULL(Activo,1)=1 ORDER BY IdFormaPago", cn);
                da.Fill(dt);
                // Solo las formas de pago ofrecidas: lo decide FormasPagoOfrecidas.
                IxriZo.Cajas.FormasPagoOfrecidas.Acotar(dt, "IdFormaPago");

                _cmbForma.Properties.DataSource = dt;
                _cmbForma.Properties.DisplayMember = "Nombre";
                _cmbForma.Properties.ValueMember = "IdFormaPago";
                _cmbForma.Properties.PopulateColumns();
                // PopulateColumns creates a column per table field; the id column is hidden so
                // only Nombre shows in the drop-down.
                var clave = _cmbForma.Properties.Columns["IdFormaPago"];
                if (clave != null) clave.Visible = false;
                // The first remaining row, which has the lowest IdFormaPago after the ORDER BY,
                // becomes the default payment method.
                if (dt.Rows.Count > 0)
                {
                    _cmbForma.EditValue = dt.Rows[0]["IdFormaPago"];
                }
            }
            catch (Exception ex)
            {
                Estado("No se pudieron leer las formas de pago: no se puede cobrar hasta " +
                    "volver a abrir esta pantalla con conexión al servidor.");
                Diagnostico.ErroresUi.Mostrar(this, "FrmSalidaVehiculo.CargarFormasPago",
                    "No se pudieron cargar las formas de pago.", ex);
            }
        }

        private void Buscar()
        {
            // Casing is already forced to upper case by the text box; trimming keeps blank input
            // from reaching the database.
            string buscado = (_txtBuscar.Text ?? "").Trim();
            if (buscado.Length == 0)
            {
                return;
            }

            try
            {
                List<Boleto> boletos = _svc.BuscarAbiertos(buscado);
                if (boletos.Count == 0)
                {
                    LimpiarBoleto();
                    Estado($"No hay ningún boleto ABIERTO con «{buscado}».\n" +
                        "Revise la placa (se busca también por partes) o, si el cliente " +
                        "perdió su boleto y el coche no aparece, use «Boleto extraviado» " +
                        "(Alt+X).");
                    return;
                }

                // With several matches the first element returned by the service is loaded, and
                // the operator is told to type more of the plate to narrow it down.
                if (boletos.Count > 1)
                {
                    Estado($"Hay {boletos.Count} boletos abiertos que coinciden. " +
                        "Se tomó el más reciente; teclee la placa completa para precisar.");
                }

                Cargar(boletos[0]);
            }
            catch (Exception ex)
            {
                // A failed search also clears any ticket shown before, so the operator can't
                // charge a ticket other than the one just searched for.
                LimpiarBoleto();
                Estado($"No se pudo buscar «{buscado}». Revise la conexión con el " +
                    "servidor y vuelva a intentarlo.");
                Diagnostico.ErroresUi.Mostrar(this, "FrmSalidaVehiculo.Buscar",
                    $"No se pudo buscar el boleto «{buscado}».", ex);
            }
        }

        private void Cargar(Boleto b)
        {
            _boleto = b;
            // Resets the lost-ticket flag and letter id so they don't carry over from the previous
            // ticket to the new one.
            _extraviado = false;
            _idCarta = null;
            // Added services are read before Recalcular because the total sums them on every pass.
            _conceptos = _svc.ListarConceptos(b.IdBoleto);
            // Salida y costo calculan con la hora del SERVIDOR, no con la de
            // este equipo. Una sola consulta al cargar; entre refrescos se
            // estima con el ancla para seguir cotizando en vivo.
            _horaServidorAlCargar = _svc.AhoraServidor();
            _relojLocalAlCargar = DateTime.Now;

            Recalcular();
            _reloj.Start();
            _txtBuscar.SelectAll();
        }

        private DateTime AhoraEstimado()
            => _horaServidorAlCargar + (DateTime.Now - _relojLocalAlCargar);
        #endregion

        #region Cálculo y visualización

        private void Recalcular()
        {
            if (_boleto == null)
            {
                LimpiarBoleto();
                return;
            }

            // Stores the exit time actually priced, so ProximoIncremento projects from the same
            // moment the screen shows.
            _salida = AhoraEstimado();
            _cobro = _svc.CalcularCobro(_boleto, _salida, _extraviado);

            _lblPlaca.Text = _boleto.SinPlaca ? "SIN PLACA" : _boleto.Placas;
            // Null or empty parts join as empty text. Model "Aveo" with no colour gives "Aveo "
            // and then "Aveo" after Trim; if both are missing, the placeholder text is used.
            string modelo = string.Join(" ", new[] { _boleto.Modelo, _boleto.Color }).Trim();
            _lblVehiculo.Text = modelo.Length > 0 ? modelo : "(modelo y color no capturados)";
            _lblTiempos.Text = EstacionamientoTarifaCalculo.Describir(_boleto.FechaEntrada, _salida, _cobro);

            var sb = new StringBuilder();
            decimal total = 0m;
            foreach (RenglonCobro r in _cobro.Renglones)
            {
                // Fixed-width row: concept left-aligned in 34 characters, quantity in 6 with up to
                // three decimals, unit price in 8 and amount in 11, both with two decimals.
                sb.AppendLine($"{r.Concepto,-34}{r.Cantidad,6:0.###} x {r.ValorUnitario,8:n2}{r.Importe,11:n2}");
                total += r.Importe;
            }
            // Added services follow the stay lines, and their amounts go into the same total shown
            // on the screen.
            foreach (ConceptoBoleto c in _conceptos)
            {
                sb.AppendLine($"{c.Descripcion,-34}{c.Cantidad,6:0.###} x {c.PrecioUnitario,8:n2}{c.Importe,11:n2}");
                total += c.Importe;
            }
            // The buffer is empty only when there are no price lines and no services.
            if (sb.Length == 0)
            {
                sb.AppendLine("(sin cobro)");
            }
            _memoDesglose.Text = sb.ToString();
            _lblTotal.Text = Pesos(total);

            // Avisos: todo lo que el operador debe ver antes de entregar las llaves.
            var av = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(_boleto.Observaciones))
                _ = av.AppendLine("Al entrar: " + _boleto.Observaciones);
            if (!string.IsNullOrWhiteSpace(_boleto.ValoresDeclarados))
                _ = av.AppendLine("Valores declarados: " + _boleto.ValoresDeclarados
                    + (_boleto.ImporteValores > 0 ? " (" + Pesos(_boleto.ImporteValores) + ")" : ""));
            (int minutos, decimal mas) = ProximoIncremento(total);
            // Zero minutes means no price rise was found in the next 180 minutes, so no notice is
            // added.
            if (minutos > 0)
            {
                av.AppendLine(minutos == 1
                    ? "En 1 minuto sube a " + Pesos(mas) + "."
                    : $"Sube a {Pesos(mas)} en {minutos} min.");
            }
            if (_cobro.AplicoTopeDiario)
            {
                av.AppendLine("Se aplicó la TARIFA MÁXIMA del día.");
            }
            if (_cobro.AplicoTope)
            {
                av.AppendLine("Se aplicó el TOPE de tiempo: revise el boleto antes de cobrar.");
            }
            if (_extraviado)
            {
                av.AppendLine("BOLETO EXTRAVIADO: se guardó la carta responsiva de entrega.");
            }
            // Read with Length, so the service's result is expected to give empty text, not null,
            // when a charge does apply.
            if (_cobro.MotivoSinCobro.Length > 0)
            {
                av.AppendLine(_cobro.MotivoSinCobro);
            }
            _lblAvisos.Text = av.Length > 0 ? av.ToString().TrimEnd() : "Sin avisos para este boleto.";
        }

        /// <summary>
        /// Minutos hasta que sube el importe de la estancia (se buscan hasta 180)
        /// y el total que se cobraría entonces. Sale de la misma tarifa que cobra.
        ///
        /// Va sobre el TOTAL que se muestra, no sobre la estancia sola: los
        /// servicios agregados al boleto se suman a la cifra anunciada.
        /// </summary>
        private (int minutos, decimal importe) ProximoIncremento(decimal totalActual)
        {
            if (_boleto == null)
            {
                return (0, 0);
            }

            // The part of the shown total that doesn't depend on time. Example: total 85.00, stay
            // 60.00, so services are 25.00.
            decimal porServicios = totalActual - _cobro.Importe;

            // Each iteration reprices the stay one more minute ahead, up to 180 calls. The first
            // minute with a higher amount wins: if minute 7 gives 75.00, it returns (7, 100.00).
            for (int m = 1; m <= 180; m++)
            {
                // Uses the same lost-ticket flag as the current price, so the projection follows
                // whichever tariff is in use.
                var siguiente = _svc.CalcularCobro(_boleto, _salida.AddMinutes(m), _extraviado);
                if (siguiente.Importe > _cobro.Importe)
                {
                    return (m, siguiente.Importe + porServicios);
                }
            }
            return (0, 0);
        }

        private void LimpiarBoleto()
        {
            // Stopping the timer first keeps a pending tick from recalculating a ticket that is
            // being cleared.
            _reloj.Stop();
            _boleto = null;
            _conceptos = new List<ConceptoBoleto>();
            _extraviado = false;
            _idCarta = null;

            _lblPlaca.Text = SinDato;
            _lblVehiculo.Text = SinDato;
            _lblTiempos.Text = SinDato;
            _memoDesglose.Text = "";
            _lblAvisos.Text = SinDato;
            _lblTotal.Text = SinDato;
        }
        #endregion

        #region Cobro

        /// <summary>
        /// El cliente perdió su boleto. Se recalcula el cobro como extraviado
        /// y se guarda e imprime la carta responsiva que soporta la entrega
        /// del vehículo.
        /// </summary>
        private void MarcarExtraviado()
        {
            if (_boleto == null)
            {
                Estado("Primero localice el boleto por placa. Sin saber cuándo entró " +
                    "el coche no hay estancia que cobrar ni vehículo que identificar.");
                return;
            }

            // This check runs after the ticket check, so a missing ticket gets its own message and
            // no permission prompt.
            if (!RoleGuard.RequirePermission(this, "FUNC_EST_EXTRAVIADO"))
            {
                return;
            }

            using (var frm = new FrmCartaResponsiva(_boleto))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // The flag is set and the price recalculated before saving, so the letter
                    // stores the lost-ticket amount, not the normal one.
                    _extraviado = true;
                    Recalcular();
                    _idCarta = _svc.GuardarCartaResponsiva(
                        _boleto.IdBoleto, frm.NombreReclama, frm.TipoIdentificacion,
                        frm.NumeroIdentificacion, frm.CotejoTarjeta, frm.TextoFirmado,
                        _cobro.Importe,
                        Program.UsuarioActual?.IdUsuario ?? 0);
                    string folioCarta = EstacionamientoService.FolioCarta(_boleto.IdBoleto);
                    // A separate try so a print failure doesn't undo the saved letter: the flag
                    // and _idCarta stay set and the charge can go ahead.
                    try
                    {
                        bool impresa = CartaResponsivaPrintService.Imprimir(
                            folioCarta, frm.TextoFirmado, false);
                        Estado(impresa
                            ? $"Carta responsiva {folioCarta} guardada e impresa. " +
                              "Recoja las DOS firmas antes de entregar el vehículo."
                            : $"Carta responsiva {folioCarta} guardada SIN imprimir " +
                              "(se canceló la impresión). Reimprímala desde «Boletos» y " +
                              "recoja las DOS firmas antes de entregar el vehículo.");
                    }
                    catch (Exception exp)
                    {
                        Diagnostico.ErroresUi.Mostrar(this, "FrmSalidaVehiculo.ImprimirCarta",
                            $"La carta responsiva {folioCarta} SÍ quedó guardada, pero no se " +
                            "pudo imprimir. Reimprímala desde «Boletos: quién entró y quién " +
                            "salió» antes de entregar el vehículo.", exp,
                            contexto: $"IdBoleto={_boleto.IdBoleto}");
                        Estado($"Carta responsiva {folioCarta} guardada SIN imprimir. " +
                            "Reimprímala desde «Boletos» antes de entregar el vehículo.");
                    }
                }
                catch (Exception ex)
                {
                    // If saving the letter failed, the screen goes back to normal pricing, so
                    // Cobrar doesn't charge a lost ticket that has no letter.
                    _extraviado = false;
                    Recalcular();
                    Diagnostico.ErroresUi.Mostrar(this, "FrmSalidaVehiculo.MarcarExtraviado",
                        "No se pudo guardar la carta responsiva. NO se marcó el " +
                        "boleto como extraviado.", ex,
                        contexto: $"IdBoleto={_boleto?.IdBoleto}");
                }
            }
        }

        /// <summary>
        /// Cobra el boleto cargado: la cifra depende de la hora del cobro, así
        /// que el importe final lo devuelve el servidor al cerrar el boleto.
        /// Si difiere del que se mostraba, se avisa.
        /// </summary>
        private void Cobrar()
        {
            if (_boleto == null)
            {
                Estado("Localice primero el boleto.");
                return;
            }

            if (!RoleGuard.RequirePermission(this, "FUNC_EST_SALIDA"))
            {
                return;
            }

            // DBNull also counts as no selection, because EditValue can hold it when bound to a
            // DataTable.
            if (_cmbForma.EditValue == null || _cmbForma.EditValue == DBNull.Value)
            {
                Estado("Elija la forma de pago.");
                _cmbForma.Focus();
                return;
            }

            try
            {
                // Captured before the server call. The server prices at its own close time, which
                // may cross into the next fraction.
                decimal visto = _cobro.Importe;
                int idVenta = _svc.CerrarBoleto(
                    _boleto.IdBoleto,
                    Convert.ToInt32(_cmbForma.EditValue),
                    ContextoCaja.IdTiendaRequerida,
                    ContextoCaja.IdCajaRequerida,
                    Program.UsuarioActual?.IdUsuario ?? 0,
                    out decimal cobrado,
                    _extraviado,
                    _idCarta);

                // Example: 45.00 on screen and 50.00 charged by the server adds the warning. Equal
                // amounts add nothing.
                string aviso = cobrado != visto
                    ? $"  ATENCIÓN: subió de {Pesos(visto)} a {Pesos(cobrado)} " +
                        "mientras se cobraba (cruzó una fracción)."
                    : "";
                Estado($"Cobrado {Pesos(cobrado)}. Venta #{idVenta}  ·  " +
                    $"boleto {_boleto.Folio}. Puede levantar la pluma.{aviso}");

                // A successful charge clears the ticket and search box so the next car starts from
                // an empty screen.
                LimpiarBoleto();
                _txtBuscar.Text = "";
                _txtBuscar.Focus();
            }
            catch (InvalidOperationException ex)
            {
                // Mensaje legible (caja cerrada, boleto ya cobrado): se muestra tal cual.
                XtraMessageBox.Show(this, ex.Message, Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Errors other than InvalidOperationException keep the ticket loaded, so the
                // operator can retry once the cause is fixed.
                Diagnostico.ErroresUi.Mostrar(this, "FrmSalidaVehiculo.Cobrar",
                    $"No se pudo cobrar el boleto {_boleto?.Folio}.", ex,
                    contexto: $"IdBoleto={_boleto?.IdBoleto}");
            }
        }

        #endregion

        #region Utilitarios

        /// <summary>
        /// The dollar sign is literal. 1234.5 gives "$1,234.50" where the culture uses comma
        /// grouping and a decimal point; the separators follow the current culture.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// All operator feedback goes to the status bar at the bottom; each call replaces the
        /// previous message.
        /// </summary>
        private void Estado(string texto)
        {
            _lblEstado.Text = texto;
        }
        #endregion

        #region Diseño

        protected override void Dispose(bool disposing)
        {
            // The timer was created inside components, so disposing the container also disposes
            // the timer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds an eight-row, two-column layout inside a scrolling panel, with the status label
        /// and the action buttons docked below it. The buttons flow right to left, so Cobrar sits
        /// at the far right.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            pnlScroll = new Panel();
            tlpCobro = new TableLayoutPanel();
            lblBuscar = new LabelControl();
            _txtBuscar = new TextEdit();
            _lblPlaca = new LabelControl();
            _lblVehiculo = new LabelControl();
            _lblTiempos = new LabelControl();
            _memoDesglose = new MemoEdit();
            _lblAvisos = new LabelControl();
            lblForma = new LabelControl();
            _cmbForma = new LookUpEdit();
            _lblTotal = new LabelControl();
            _lblEstado = new LabelControl();
            flpAcciones = new FlowLayoutPanel();
            _btnCobrar = new SimpleButton();
            _btnExtraviado = new SimpleButton();
            btnCerrar = new SimpleButton();
            _reloj = new System.Windows.Forms.Timer(components);
            pnlScroll.SuspendLayout();
            tlpCobro.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_memoDesglose.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbForma.Properties).BeginInit();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            //
            // pnlScroll
            //
            pnlScroll.AutoScroll = true;
            pnlScroll.Controls.Add(tlpCobro);
            pnlScroll.Dock = DockStyle.Fill;
            pnlScroll.Location = new Point(0, 0);
            pnlScroll.Name = "pnlScroll";
            pnlScroll.Size = new Size(660, 440);
            pnlScroll.TabIndex = 0;
            //
            // tlpCobro
            //
            tlpCobro.AutoSize = true;
            tlpCobro.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCobro.ColumnCount = 2;
            tlpCobro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpCobro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpCobro.Controls.Add(lblBuscar, 0, 0);
            tlpCobro.Controls.Add(_txtBuscar, 0, 1);
            tlpCobro.Controls.Add(_lblPlaca, 0, 2);
            tlpCobro.Controls.Add(_lblVehiculo, 1, 2);
            tlpCobro.Controls.Add(_lblTiempos, 0, 3);
            tlpCobro.Controls.Add(_memoDesglose, 0, 4);
            tlpCobro.Controls.Add(_lblAvisos, 0, 5);
            tlpCobro.Controls.Add(lblForma, 0, 6);
            tlpCobro.Controls.Add(_cmbForma, 0, 7);
            tlpCobro.Controls.Add(_lblTotal, 1, 7);
            tlpCobro.Dock = DockStyle.Top;
            tlpCobro.Location = new Point(0, 0);
            tlpCobro.Name = "tlpCobro";
            tlpCobro.Padding = new Padding(12, 10, 12, 6);
            tlpCobro.RowCount = 8;
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCobro.SetColumnSpan(lblBuscar, 2);
            tlpCobro.SetColumnSpan(_txtBuscar, 2);
            tlpCobro.SetColumnSpan(_lblTiempos, 2);
            tlpCobro.SetColumnSpan(_memoDesglose, 2);
            tlpCobro.SetColumnSpan(_lblAvisos, 2);
            tlpCobro.Size = new Size(660, 420);
            tlpCobro.TabIndex = 0;
            //
            // lblBuscar
            //
            lblBuscar.Appearance.FontSizeDelta = 1;
            lblBuscar.Appearance.FontStyleDelta = FontStyle.Bold;
            lblBuscar.Appearance.Options.UseFont = true;
            lblBuscar.Margin = new Padding(3, 3, 3, 2);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Escanee el boleto o teclee la placa";
            //
            // _txtBuscar
            //
            _txtBuscar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _txtBuscar.Name = "_txtBuscar";
            _txtBuscar.Properties.Appearance.FontSizeDelta = 9;
            _txtBuscar.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
            _txtBuscar.Properties.Appearance.Options.UseFont = true;
            _txtBuscar.Properties.CharacterCasing = CharacterCasing.Upper;
            _txtBuscar.Size = new Size(630, 40);
            _txtBuscar.TabIndex = 1;
            //
            // _lblPlaca
            //
            _lblPlaca.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblPlaca.Appearance.FontSizeDelta = 11;
            _lblPlaca.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblPlaca.Appearance.Options.UseFont = true;
            _lblPlaca.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblPlaca.Margin = new Padding(3, 12, 3, 3);
            _lblPlaca.Name = "_lblPlaca";
            _lblPlaca.Size = new Size(312, 33);
            _lblPlaca.TabIndex = 2;
            _lblPlaca.Text = SinDato;
            //
            // _lblVehiculo
            //
            _lblVehiculo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblVehiculo.Appearance.Options.UseTextOptions = true;
            _lblVehiculo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblVehiculo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblVehiculo.Margin = new Padding(12, 12, 3, 3);
            _lblVehiculo.Name = "_lblVehiculo";
            _lblVehiculo.Size = new Size(303, 13);
            _lblVehiculo.TabIndex = 3;
            _lblVehiculo.Text = SinDato;
            //
            // _lblTiempos
            //
            _lblTiempos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblTiempos.Appearance.Options.UseTextOptions = true;
            _lblTiempos.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblTiempos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblTiempos.Name = "_lblTiempos";
            _lblTiempos.Size = new Size(630, 13);
            _lblTiempos.TabIndex = 4;
            _lblTiempos.Text = SinDato;
            //
            // _memoDesglose
            //
            _memoDesglose.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _memoDesglose.Name = "_memoDesglose";
            _memoDesglose.Properties.ReadOnly = true;
            _memoDesglose.Size = new Size(630, 130);
            _memoDesglose.TabIndex = 5;
            _memoDesglose.TabStop = false;
            //
            // _lblAvisos
            //
            _lblAvisos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblAvisos.Appearance.Options.UseTextOptions = true;
            _lblAvisos.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblAvisos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblAvisos.Margin = new Padding(3, 6, 3, 3);
            _lblAvisos.Name = "_lblAvisos";
            _lblAvisos.Size = new Size(630, 13);
            _lblAvisos.TabIndex = 6;
            _lblAvisos.Text = SinDato;
            //
            // lblForma
            //
            lblForma.Margin = new Padding(3, 12, 3, 2);
            lblForma.Name = "lblForma";
            lblForma.TabIndex = 7;
            lblForma.Text = "Forma de pago";
            //
            // _cmbForma
            //
            _cmbForma.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _cmbForma.Name = "_cmbForma";
            _cmbForma.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo)
            });
            _cmbForma.Properties.NullText = "Elija la forma de pago";
            _cmbForma.Size = new Size(312, 22);
            _cmbForma.TabIndex = 8;
            //
            // _lblTotal
            //
            _lblTotal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lblTotal.Appearance.FontSizeDelta = 13;
            _lblTotal.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblTotal.Appearance.Options.UseFont = true;
            _lblTotal.Appearance.Options.UseTextOptions = true;
            _lblTotal.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _lblTotal.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblTotal.Margin = new Padding(12, 3, 3, 3);
            _lblTotal.Name = "_lblTotal";
            _lblTotal.Size = new Size(303, 37);
            _lblTotal.TabIndex = 9;
            _lblTotal.Text = SinDato;
            //
            // _lblEstado
            //
            _lblEstado.Appearance.Options.UseTextOptions = true;
            _lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblEstado.Dock = DockStyle.Bottom;
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new Padding(14, 6, 14, 6);
            _lblEstado.Size = new Size(660, 25);
            _lblEstado.TabIndex = 1;
            _lblEstado.Text = "Escanee el boleto o teclee la placa y presione Enter.";
            //
            // flpAcciones
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(_btnCobrar);
            flpAcciones.Controls.Add(_btnExtraviado);
            flpAcciones.Controls.Add(btnCerrar);
            flpAcciones.Dock = DockStyle.Bottom;
            flpAcciones.FlowDirection = FlowDirection.RightToLeft;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(8, 4, 8, 8);
            flpAcciones.Size = new Size(660, 66);
            flpAcciones.TabIndex = 2;
            //
            // _btnCobrar
            //
            _btnCobrar.Margin = new Padding(4);
            _btnCobrar.Name = "_btnCobrar";
            _btnCobrar.Size = new Size(220, 48);
            _btnCobrar.TabIndex = 0;
            _btnCobrar.Text = "Cobrar  (Insert)";
            _btnCobrar.Click += BtnCobrar_Click;
            //
            // _btnExtraviado
            //
            _btnExtraviado.Margin = new Padding(4);
            _btnExtraviado.Name = "_btnExtraviado";
            _btnExtraviado.Size = new Size(250, 48);
            _btnExtraviado.TabIndex = 1;
            _btnExtraviado.Text = "Boleto extraviado  (Alt+X)";
            _btnExtraviado.Click += BtnExtraviado_Click;
            //
            // btnCerrar
            //
            btnCerrar.Margin = new Padding(4);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(150, 48);
            btnCerrar.TabIndex = 2;
            btnCerrar.Text = "Cerrar  (Esc)";
            btnCerrar.Click += BtnCerrar_Click;
            //
            // _reloj
            //
            _reloj.Interval = 5000;
            _reloj.Tick += Reloj_Tick;
            //
            // FrmSalidaVehiculo
            //
            ClientSize = new Size(660, 560);
            Controls.Add(pnlScroll);
            Controls.Add(_lblEstado);
            Controls.Add(flpAcciones);
            KeyPreview = true;
            MinimizeBox = false;
            Name = "FrmSalidaVehiculo";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Titulo;
            FormClosed += FrmSalidaVehiculo_FormClosed;
            Load += FrmSalidaVehiculo_Load;
            ((System.ComponentModel.ISupportInitialize)_txtBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_memoDesglose.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbForma.Properties).EndInit();
            tlpCobro.ResumeLayout(false);
            tlpCobro.PerformLayout();
            pnlScroll.ResumeLayout(false);
            pnlScroll.PerformLayout();
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion

    }
}
