using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Configuracion;

namespace IxriZo.CFDI
{
    public sealed partial class FrmPagosCFDI : XtraForm
    {
        private int _idComplemento = 0;
        private CfdiService.ComplementoGuardado? _guardado;
        private bool _soloLectura = false;

        public bool HuboCambios { get; private set; }

        private bool RechazarSiTimbrado()
        {
            // Only stamped or cancelled complements are rejected; a draft can still be edited.
            if (!_soloLectura) return false;
            XtraMessageBox.Show(
                "Este complemento ya está emitido: un CFDI timbrado no se modifica.\n\n" +
                "Para corregirlo hay que cancelarlo ante el SAT (botón «Cancelar complemento» de la " +
                "consulta) y emitir uno nuevo.",
                "Complemento de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // ── Botones y estado del documento ─────
        private readonly DevExpress.XtraEditors.SimpleButton _btnImprimir = new DevExpress.XtraEditors.SimpleButton();
        private readonly DevExpress.XtraEditors.SimpleButton _btnGuardarPdf = new DevExpress.XtraEditors.SimpleButton();
        private readonly DevExpress.XtraEditors.SimpleButton _btnCorreo = new DevExpress.XtraEditors.SimpleButton();
        private readonly DevExpress.XtraEditors.LabelControl _lblEstadoDoc = new DevExpress.XtraEditors.LabelControl();
        private string _avisoDocumento = string.Empty;

        /// <summary>
        /// Arma los botones del documento UNA sola vez y los deja ocultos: se muestran cuando el
        /// complemento ya está emitido (solo lectura). El borrador conserva su barra de siempre.
        /// </summary>
        private void InicializarControlesConsulta()
        {
            _btnImprimir.Text = "Imprimir";
            _btnImprimir.Size = new Size(100, 26);
            _btnImprimir.Margin = new Padding(8, 2, 0, 2);
            _btnImprimir.Visible = false;
            _btnImprimir.ToolTip = "Vista previa del complemento (de ahí se imprime).";
            _btnImprimir.Click += (_, _) => ImprimirComplemento();

            _btnGuardarPdf.Text = "Guardar PDF";
            _btnGuardarPdf.Size = new Size(110, 26);
            _btnGuardarPdf.Margin = new Padding(8, 2, 0, 2);
            _btnGuardarPdf.Visible = false;
            _btnGuardarPdf.ToolTip = "Guarda el PDF del complemento en la carpeta que elija.";
            _btnGuardarPdf.Click += (_, _) => GuardarPdf();

            _btnCorreo.Text = "Enviar por correo";
            _btnCorreo.Size = new Size(158, 26);
            _btnCorreo.Margin = new Padding(8, 2, 0, 2);
            _btnCorreo.Visible = false;
            _btnCorreo.ToolTip = "Manda el PDF y el XML al correo del cliente.";
            _btnCorreo.Click += async (_, _) => await EnviarPorCorreoAsync();

            _lblEstadoDoc.Dock = DockStyle.Fill;
            _lblEstadoDoc.MinimumSize = new Size(0, 20);
            _lblEstadoDoc.Margin = new Padding(0, 4, 10, 4);
            _lblEstadoDoc.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblEstadoDoc.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            _lblEstadoDoc.Visible = false;

            // _flowAcciones flows right to left, so the last control added sits furthest left. In
            // read-only mode the visible order is Imprimir, Guardar PDF, Enviar por correo.
            _flowAcciones.Controls.Add(_btnCorreo);
            _flowAcciones.Controls.Add(_btnGuardarPdf);
            _flowAcciones.Controls.Add(_btnImprimir);
            // Column 1 of _filaTitulo is the 100 % column between the title and the buttons, so
            // the state label takes the free width and is trimmed with an ellipsis.
            _filaTitulo.Controls.Add(_lblEstadoDoc, 1, 0);
        }

        /// <summary>
        /// Abre un complemento ya guardado como documento: el estado (borrador, timbrado o cancelado)
        /// y los botones de imprimir/PDF/correo. Los botones de captura se ocultan: el documento
        /// emitido no se modifica. Si sigue siendo un borrador (pago sin timbrar), se puede volver a
        /// timbrar desde aquí (<see cref="TimbrarComplementoAsync"/> lo reescribe con el mismo Id).
        /// </summary>
        private void CargarComplementoExistente()
        {
            var g = CfdiService.LeerComplementoGuardado(_idComplemento);
            if (g.Error != null)
            {
                XtraMessageBox.Show("No se pudo abrir el complemento:\n" + g.Error, "Complemento de pago",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            _guardado = g;
            // No se recalcula con lo que la factura debe HOY: un complemento ya timbrado no se toca.
            _soloLectura = g.Estado != CfdiService.EstadoComplemento.Pendiente;

            // While the saved client and date are placed in the editors, CambioDeCliente must not
            // run: it would ask to discard payments and reload invoices before _pagos is filled
            // from the saved complement.
            _suprimirCambioCliente = true;
            try
            {
                AsegurarClienteEnCombo(g.IdCliente, g.ClienteNombre);
                _cmbCliente.EditValue = g.IdCliente > 0 ? (object)g.IdCliente : null;
                _clienteAnterior = _cmbCliente.EditValue;
                _dtFechaComprobante.EditValue = g.FechaComprobante;
            }
            finally { _suprimirCambioCliente = false; }

            // A stamped or cancelled complement is never recalculated, so its client's pending
            // invoices are not loaded; its preview comes from the saved rows.
            if (!_soloLectura) CargarFacturasCliente();

            _pagos.Clear();
            _pagos.AddRange(g.Pagos);

            // AvisoDelBorrador may move the date editor to now, so it has to run after the saved
            // date is set a few lines above.
            _avisoDocumento = _soloLectura ? string.Empty : AvisoDelBorrador(g);
            AplicarModoDocumento(g);
            Refrescar();
        }

        /// <summary>
        /// Aviso para un complemento que quedó como BORRADOR. El SAT solo admite timbrar dentro de
        /// las 72 horas siguientes a la fecha del comprobante: si ya se pasó, se propone la fecha de
        /// HOY y se avisa. La fecha de cada PAGO no se toca.
        /// </summary>
        private string AvisoDelBorrador(CfdiService.ComplementoGuardado g)
        {
            // A draft with no client cannot be planned or stamped; the notice says so and no date
            // is proposed.
            if (g.IdCliente <= 0)
                return "Este complemento no tiene cliente asociado (se perdió el vínculo con su factura): no se " +
                       "puede recalcular ni timbrar desde aquí. Avise a soporte.";

            var ahora = HorarioSistema.Ahora();
            // The window is measured from the saved comprobante date. For example, saved Monday
            // 10:00 and opened Thursday 10:01 gives 72.02 h, so today's date is proposed.
            if ((ahora - g.FechaComprobante).TotalHours <= 72d)
                return string.Empty;

            _dtFechaComprobante.EditValue = ahora;
            return "Este complemento se guardó el " + IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(g.FechaComprobante) +
                   " y nunca se timbró; el SAT solo admite timbrar dentro de las 72 horas siguientes a la " +
                   "fecha del comprobante, así que se propone la de HOY. La fecha de cada PAGO no se toca.";
        }

        /// <summary>
        /// El combo solo trae clientes con facturas pendientes: si el cliente del guardado no viene en
        /// la lista, se agrega a mano para que el valor no quede huérfano.
        /// </summary>
        private void AsegurarClienteEnCombo(int idCliente, string nombre)
        {
            if (idCliente <= 0) return;
            // This only works once CargarClientes has bound its DataTable; that is why Load fills
            // the clients before opening a saved complement.
            if (!(_cmbCliente.Properties.DataSource is System.Data.DataTable t)) return;
            if (t.AsEnumerable().Any(r => Convert.ToInt32(r["IdCliente"]) == idCliente)) return;
            var fila = t.NewRow();
            fila["IdCliente"] = idCliente;
            // A client with no name still gets a readable entry, such as "Cliente 42", so the
            // lookup never shows a blank value.
            fila["Nombre"] = string.IsNullOrWhiteSpace(nombre) ? $"Cliente {idCliente}" : nombre;
            t.Rows.Add(fila);
        }

        /// <summary>
        /// Lo que cambia frente al borrador: encabezado con el folio y el cliente, estado del
        /// documento (timbrado, cancelado o pendiente si sigue siendo un borrador), botones de
        /// imprimir/PDF/correo y NADA que se pueda capturar.
        /// </summary>
        private void AplicarModoDocumento(CfdiService.ComplementoGuardado g)
        {
            var folio = (g.Serie + g.Folio).Trim();
            // TrimEnd drops the trailing dash when the complement has no client name, so "A12"
            // with an empty name reads "Complemento de pago A12".
            Text = ("Complemento de pago " + folio + " — " + g.ClienteNombre).TrimEnd(' ', '—');

            // The client stays read-only even for a draft: the draft is rewritten under the same
            // Id and must keep its client.
            _cmbCliente.Properties.ReadOnly = true;
            // Only a draft keeps the date editable, so it can be moved inside the 72-hour window.
            _dtFechaComprobante.Properties.ReadOnly = _soloLectura;

            _btnAgregar.Visible = !_soloLectura;
            _btnEditar.Visible = !_soloLectura;
            _btnQuitar.Visible = !_soloLectura;
            _btnTimbrar.Visible = !_soloLectura;
            // Print, PDF and email appear only when the complement is read-only; a draft keeps the
            // capture buttons instead.
            _btnImprimir.Visible = _soloLectura;
            _btnGuardarPdf.Visible = _soloLectura;
            _btnCorreo.Visible = _soloLectura;

            _lblEstadoDoc.Visible = true;
            switch (g.Estado)
            {
                case CfdiService.EstadoComplemento.Timbrado:
                    _lblEstadoDoc.Text = "● TIMBRADO" + (g.FechaTimbrado.HasValue
                        ? " el " + IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(g.FechaTimbrado.Value) : string.Empty);
                    _lblEstadoDoc.Appearance.ForeColor = Color.SeaGreen;
                    break;
                case CfdiService.EstadoComplemento.Cancelado:
                    _lblEstadoDoc.Text = "● " +
                        IxriZo.Core.Cobranza.CancelacionComplementoPlan.DescribirEstadoCancelacion(
                            g.Cancelada, g.EstatusCancelacion).ToUpperInvariant();
                    _lblEstadoDoc.Appearance.ForeColor = Color.Firebrick;
                    break;
                default:
                    _lblEstadoDoc.Text = "● PENDIENTE de timbrar — todavía no hay CFDI";
                    _lblEstadoDoc.Appearance.ForeColor = Color.OrangeRed;
                    _lblEstadoDoc.ToolTip = "Lo que corrija se guarda AL TIMBRAR. Si cierra sin timbrar, el " +
                                            "complemento se queda como estaba.";
                    _btnTimbrar.ToolTip = "Vuelve a guardar el complemento con lo que hay en pantalla (mismo " +
                                          "folio) y lo timbra. Los saldos se recalculan contra lo que la " +
                                          "factura debe HOY.";
                    break;
            }
        }

        /// <summary>
        /// Muestra los renglones que quedaron guardados con el complemento, no un plan recalculado:
        /// así la pantalla muestra el mismo desglose que el CFDI emitido.
        /// </summary>
        private void PintarPrevioGuardado(DataTable dt)
        {
            // With no saved complement, the grid is bound to the empty table so the preview shows
            // no stale rows.
            var g = _guardado;
            if (g == null)
            {
                _gridPreview.DataSource = dt;
                return;
            }
            foreach (var r in g.Renglones)
            {
                dt.Rows.Add(
                    r.OrdenPago > 0 ? $"Pago {r.OrdenPago}" : "Pago —",
                    r.FechaPago.ToString("dd/MM/yyyy HH:mm"),
                    string.IsNullOrWhiteSpace(r.FolioFactura) ? r.IdFactura.ToString() : r.FolioFactura,
                    r.NumParcialidad,
                    r.ImpSaldoAnt,
                    r.ImpPagado,
                    r.ImpSaldoInsoluto);
            }

            _gridPreview.DataSource = dt;
            Titulo(_gridPreview, "Pago", "Pago", 60);
            Titulo(_gridPreview, "Fecha", "Fecha y hora", 120);
            Titulo(_gridPreview, "Factura", "Factura", 90);
            Titulo(_gridPreview, "Parcialidad", "Parcialidad", 70);
            Titulo(_gridPreview, "SaldoAnterior", "Saldo anterior", 100, "N2");
            Titulo(_gridPreview, "Pagado", "Pagado", 100, "N2");
            Titulo(_gridPreview, "SaldoInsoluto", "Saldo insoluto", 100, "N2");

            // The saved rows' total is preferred; the header amount MontoTotal is shown only when
            // those rows add to zero.
            var totalPagado = g.Renglones.Sum(r => r.ImpPagado);
            // Invoices are counted by distinct IdFactura, because one invoice can appear under
            // several payments.
            _lblResumen.Text = $"Pagos: {g.Pagos.Count}    " +
                               $"Facturas amparadas: {g.Renglones.Select(r => r.IdFactura).Distinct().Count()}    " +
                               $"TOTAL DEL COMPLEMENTO: {(totalPagado > 0 ? totalPagado : g.MontoTotal):N2}" +
                               (g.Uuid.Length > 0 ? "    UUID: " + g.Uuid : string.Empty);
            _lblAvisos.Text = g.Estado == CfdiService.EstadoComplemento.Cancelado
                ? "Este complemento está cancelado ante el SAT: el abono al cliente y el dinero que había " +
                  "movido ya se deshicieron. Se puede imprimir y enviar como constancia, pero fiscalmente " +
                  "no ampara nada."
                : string.Empty;
            // A stamped or cancelled complement can never be stamped again from this screen.
            _btnTimbrar.Enabled = false;
        }

        private void ImprimirComplemento()
        {
            try
            {
                new IxriZo.Impresion.ComplementoPagoPrintService()
                    .ImprimirComplementoPago(_idComplemento, mostrarPreview: true);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmPagosCFDI.ImprimirComplemento", ex);
                XtraMessageBox.Show("No fue posible abrir la impresión del complemento:\n" + ex.Message,
                    "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void GuardarPdf()
        {
            var g = _guardado;
            if (g == null) return;
            try
            {
                using var sfd = new SaveFileDialog
                {
                    Title = "Guardar el PDF del complemento de pago",
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = NombreArchivo(g) + ".pdf",
                    OverwritePrompt = true
                };
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                new IxriZo.Impresion.ComplementoPagoPrintService()
                    .ExportarComplementoPagoPdf(_idComplemento, sfd.FileName);

                if (XtraMessageBox.Show("PDF guardado en:\n" + sfd.FileName + "\n\n¿Abrir la carpeta?",
                        "Guardar PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    AbrirCarpetaDe(sfd.FileName);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmPagosCFDI.GuardarPdf", ex);
                XtraMessageBox.Show("No se pudo guardar el PDF:\n" + ex.Message, "Guardar PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string NombreArchivo(CfdiService.ComplementoGuardado g)
        {
            // Serie, folio and UUID go into the suggested file name; any character Windows rejects
            // in file names becomes "_".
            var s = $"ComplementoPago_{g.Serie}{g.Folio}_{g.Uuid}";
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            // Leading and trailing "_" or spaces are trimmed, which also covers empty parts.
            return s.Trim('_', ' ');
        }

        private static void AbrirCarpetaDe(string ruta)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + ruta + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { AppLogger.Debug("[FrmPagosCFDI.AbrirCarpetaDe] " + ex.Message); }
        }

        private async Task EnviarPorCorreoAsync()
        {
            // The button stays disabled for the whole send so a second click cannot start a second
            // email; finally turns it back on even if sending throws.
            _btnCorreo.Enabled = false;
            try
            {
                await CfdiCorreoUi.EnviarAsync(this, CfdiCorreoUi.TipoCfdi.ComplementoPago, _idComplemento);
            }
            finally { _btnCorreo.Enabled = true; }
        }

        private CfdiService? _cfdi;
        /// <summary>
        /// The service is created on first use only.
        /// </summary>
        private CfdiService _cfdiService => _cfdi ??= new CfdiService();
        private readonly int _preIdCliente;
        private readonly int _preIdFactura;
        private readonly decimal _preMonto;
        private readonly int _preIdFormaPago;
        /// <summary>
        /// Pagos capturados del complemento (uno o varios, todos del mismo cliente).
        /// </summary>
        private readonly List<CfdiService.ComplementoPagoInput> _pagos = new();
        private readonly DataTable _facturasCliente = new();
        private bool _preseleccionAplicada;
        private bool _suprimirCambioCliente;
        private object? _clienteAnterior;

        /// <summary>
        /// Caso normal: se abre el complemento y se captura lo que entró (una o varias facturas por pago).
        /// </summary>
        public FrmPagosCFDI() : this(0, 0, 0m, 0)
        {
        }

        /// <summary>
        /// Consulta de un complemento ya emitido (o su borrador): <c>PagosCFDI.IdPagoCFDI</c>.
        /// Se siembra el Id antes de abrir y <see cref="FrmPagosCFDI_Load"/> decide entre capturar
        /// uno nuevo y mostrar el existente.
        /// </summary>
        public static FrmPagosCFDI ParaConsulta(int idPagoCfdi)
            => new FrmPagosCFDI { _idComplemento = idPagoCfdi };

        /// <summary>
        /// Modo preseleccionado: Caja acaba de registrar un cobro y el complemento llega con el
        /// cliente, la factura y el monto cobrado ya elegidos.
        ///
        /// <paramref name="idFormaPagoPreseleccionada"/> es el ID de inventario de la forma de pago
        /// con la que pagó el cliente. El <c>FormaPago</c> SAT se resuelve aquí contra el catálogo:
        /// si la forma no existe o no tiene clave válida, el pago llega SIN forma y se le avisa al
        /// usuario en vez de forzarle una clave equivocada ante el SAT.
        /// </summary>
        public FrmPagosCFDI(int idClientePreseleccionado, int idFacturaPreseleccionada, decimal montoPreseleccionado,
            int idFormaPagoPreseleccionada = 0)
        {
            _preIdCliente = idClientePreseleccionado;
            _preIdFactura = idFacturaPreseleccionada;
            _preMonto = montoPreseleccionado;
            _preIdFormaPago = idFormaPagoPreseleccionada;
            // The designer controls must exist before the extra consultation buttons are added to
            // _flowAcciones and _filaTitulo.
            InitializeComponent();
            TablaAcomodo.RodarEnVezDeEncimar(this);
            InicializarControles();
            InicializarControlesConsulta();
        }

        private void InicializarControles()
        {
            _dtFechaComprobante.EditValue = HorarioSistema.Ahora();

            _lblPagos.Font = new Font(Font, FontStyle.Bold);
            _lblPreview.Font = new Font(Font, FontStyle.Bold);
            _lblResumen.Font = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold);

            ConfigurarGrid(_gridPagos);
            ConfigurarGrid(_gridPreview);
        }

        private void _cmbCliente_EditValueChanged(object sender, EventArgs e)
        {
            CambioDeCliente();
        }

        private void _btnAgregar_Click(object sender, EventArgs e)
        {
            AgregarPago();
        }

        private void _btnEditar_Click(object sender, EventArgs e)
        {
            EditarPago();
        }

        private void _btnQuitar_Click(object sender, EventArgs e)
        {
            QuitarPago();
        }

        private void _gridPagos_DoubleClick(object sender, EventArgs e)
        {
            EditarPago();
        }

        private async void _btnTimbrar_Click(object sender, EventArgs e)
        {
            await TimbrarComplementoAsync();
        }

        private void _btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private static void ConfigurarGrid(DataGridView grid)
        {
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowHeadersVisible = false;
            grid.DataError += (_, _) => { /* evita el diálogo de error por defecto del grid */ };
        }

        private void FrmPagosCFDI_Load(object sender, EventArgs e)
        {
            // The CFDI 4.0 fields are checked before any query in this form reads them.
            DatabaseSetup.AsegurarCamposCFDI40();
            CargarClientes();
            // The clients are loaded first, because the saved complement's client has to be placed
            // into that same lookup list.
            if (_idComplemento > 0)
                CargarComplementoExistente();
        }

        private void CargarClientes()
        {
            var dt = new DataTable();

            using var cnn = SqlConnectionFactory.OpenNew("CargarClientes");
            using var da = new SqlDataAdapter(@"
SELECT DISTINCT
    c.IdCliente,
    ISNULL(c.Nombre, 'Cliente') AS Nombre
FROM Facturas f
INNER JOIN Clientes c ON c.IdCliente = f.IdCliente
WHERE " + IxriZo.Core.Fiscal.FacturaComplementoRegla.CondicionListaSql("f", true) + CandadoFacturas(cnn) + @"
ORDER BY Nombre", cnn);
            da.Fill(dt);

            _cmbCliente.Properties.DataSource = dt;
            _cmbCliente.Properties.DisplayMember = "Nombre";
            _cmbCliente.Properties.ValueMember = "IdCliente";

            // En consulta el cliente lo fija el complemento guardado.
            if (_idComplemento > 0)
                return;

            // Si Caja ya dijo quién es el cliente y está en la lista, queda elegido.
            if (_preIdCliente > 0 && dt.AsEnumerable().Any(r => Convert.ToInt32(r["IdCliente"]) == _preIdCliente))
            {
                _cmbCliente.EditValue = _preIdCliente;
                return;
            }

            // A single client with pending invoices is selected automatically; setting EditValue
            // fires CambioDeCliente and loads that client's invoices.
            if (dt.Rows.Count == 1)
            {
                _cmbCliente.EditValue = dt.Rows[0]["IdCliente"];
                return;
            }

            // With no client chosen, focus goes to the lookup so the user can type the name right
            // away.
            _cmbCliente.EditValue = null;
            ActiveControl = _cmbCliente;
        }

        /// <summary>
        /// Cambió el cliente capturado. Como los pagos de un complemento son del MISMO cliente
        /// (restricción del SAT), si ya hay pagos capturados se advierte antes de descartarlos.
        /// Se salta durante la carga de un complemento que ya existe.
        /// </summary>
        private void CambioDeCliente()
        {
            // The load of a saved complement and the restore of the previous client set this flag.
            if (_suprimirCambioCliente) return;

            if (_pagos.Count > 0)
            {
                var r = XtraMessageBox.Show(
                    "Va a cambiar de cliente y ya hay pagos capturados.\n\nUn complemento ampara a UN solo " +
                    "cliente, así que esos pagos se descartan. ¿Continuar?",
                    "Complemento de pago", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes)
                {
                    _suprimirCambioCliente = true;
                    try { _cmbCliente.EditValue = _clienteAnterior; }
                    finally { _suprimirCambioCliente = false; }
                    return;
                }
                // Discarding the payments happens only after the user says yes.
                _pagos.Clear();
            }

            _clienteAnterior = _cmbCliente.EditValue;
            CargarFacturasCliente();
            Refrescar();
        }

        private void CargarFacturasCliente()
        {
            // Columns are cleared as well as rows, because the SQL columns depend on the schemas
            // detected for each connection.
            _facturasCliente.Clear();
            _facturasCliente.Columns.Clear();

            // With no valid client the table stays empty with no columns; AgregarPago then reports
            // that there are no pending invoices.
            if (_cmbCliente.EditValue is null || !int.TryParse(_cmbCliente.EditValue.ToString(), out int idCliente))
                return;

            using var cnn = SqlConnectionFactory.OpenNew("CargarFacturasCliente");

            // Cuánto de cada factura ya quedó amparado por complementos previos y por notas de crédito;
            // el esquema de cada tabla se detecta en la base.
            var amparo = ComplementoAmparoSql.Detectar(cnn, null);
            var notas = NotaCreditoAmparoSql.Detectar(cnn, null);

            using var cmd = new SqlCommand(SqlFacturasCliente(amparo, notas, CandadoFacturas(cnn)), cnn);
            cmd.Parameters.AddWithValue("@IdCliente", idCliente);
            new SqlDataAdapter(cmd).Fill(_facturasCliente);

            // Se calcula con la misma regla del plan del complemento.
            if (!_facturasCliente.Columns.Contains("Pendiente"))
                _facturasCliente.Columns.Add("Pendiente", typeof(decimal));
            if (!_facturasCliente.Columns.Contains("ParcialidadSiguiente"))
                _facturasCliente.Columns.Add("ParcialidadSiguiente", typeof(int));

            foreach (DataRow f in _facturasCliente.Rows)
            {
                f["Pendiente"] = IxriZo.Core.Fiscal.ComplementoPagoPlan.SaldoVigente(
                    Convert.ToDecimal(f["TotalFactura"]),
                    Convert.ToDecimal(f["Pagado"]),
                    Convert.ToDecimal(f["Notas"]));
                // ParcialidadSiguiente is the number of earlier instalments plus one, so an
                // invoice with 3 earlier complements offers instalment 4.
                f["ParcialidadSiguiente"] = Convert.ToInt32(f["ParcialidadesPrevias"]) + 1;
            }

            // The preselection needs Pendiente, so it runs only after the loop above has filled
            // it.
            AplicarPreseleccion();
        }

        internal static string SqlFacturasCliente(ComplementoAmparoSql.Esquema amparo, NotaCreditoAmparoSql.Esquema notas,
            string candado = "")
        {
            // Folio is built as Serie plus folio as text; a null Serie adds nothing. The date uses
            // style 103 (dd/mm/yyyy). Newest invoices come first.
            return $@"
SELECT
    f.IdFactura,
    CONCAT(ISNULL(f.Serie,''), TRY_CONVERT(NVARCHAR(20), f.Folio)) AS Folio,
    CONVERT(NVARCHAR(10), f.Fecha, 103) AS Fecha,
    ISNULL(f.Total,0) AS TotalFactura,
    ISNULL({ComplementoAmparoSql.PagadoExpr(amparo, "f")}, 0) AS Pagado,
    ISNULL({NotaCreditoAmparoSql.AcreditadoExpr(notas, "f")}, 0) AS Notas,
    ISNULL({ComplementoAmparoSql.ParcialidadesExpr(amparo, "f")}, 0) AS ParcialidadesPrevias
FROM Facturas f
WHERE f.IdCliente = @IdCliente
  AND {IxriZo.Core.Fiscal.FacturaComplementoRegla.CondicionListaSql("f", true)}{candado}
ORDER BY f.Fecha DESC, f.IdFactura DESC";
        }

        private static string CandadoFacturas(SqlConnection cnn)
        {
            return IxriZo.Consultas.CfdiPendientesSql.CandadoDeFactura("f",
                IxriZo.Consultas.CfdiPendientesSql.OpcionesDeCandado(cnn), true);
        }

        /// <summary>
        /// Arma el pago con lo que mandó Caja, pero SOLO si la factura sigue pendiente con este
        /// cliente. Si no aparece pendiente, se avisa y no se agrega nada.
        /// </summary>
        private void AplicarPreseleccion()
        {
            // The flag is set before the lookup, so the cashier's preselection is applied at most
            // once, even if the client's invoices are reloaded later (client change, or after
            // stamping).
            if (_preseleccionAplicada || _preIdFactura <= 0) return;
            _preseleccionAplicada = true;

            var fila = _facturasCliente.AsEnumerable()
                .FirstOrDefault(r => Convert.ToInt32(r["IdFactura"]) == _preIdFactura
                                     && Convert.ToDecimal(r["Pendiente"]) > 0);

            // Only an invoice that is in this client's list and still has a positive balance is
            // accepted; otherwise nothing is added and the reason is shown in the notices.
            if (fila == null)
            {
                _lblAvisos.Text = "La factura del pago no aparece pendiente de complemento (revise que sea PPD y que le " +
                                   "falte por cubrir: los complementos anteriores y las notas de crédito timbradas ya " +
                                   "cuentan como cubierto).";
                return;
            }

            var pendiente = Convert.ToDecimal(fila["Pendiente"]);
            // Se aplica lo cobrado sin pasar del pendiente; sin monto, se toma el pendiente completo.
            var monto = _preMonto > 0 ? Math.Min(_preMonto, pendiente) : pendiente;

            // El SAT no acepta importes de pago con más de dos decimales.
            var (idFormaPago, formaPago) = ResolverFormaPreseleccionada();
            _pagos.Add(new CfdiService.ComplementoPagoInput
            {
                FechaPago = HorarioSistema.Ahora(),
                FormaPago = formaPago,
                IdFormaPago = idFormaPago,
                Moneda = "MXN",
                TipoCambio = 1m,
                Facturas = new List<CfdiService.ComplementoFacturaInput>
                {
                    new CfdiService.ComplementoFacturaInput
                    {
                        IdFactura = _preIdFactura,
                        Monto = Math.Round(monto, 2, MidpointRounding.AwayFromZero)
                    }
                }
            });
        }

        /// <summary>
        /// Traduce la forma de pago del cliente (ID de inventario, 0 si no se eligió) al
        /// <c>(IdFormaPago, FormaPago)</c> del pago del complemento, con el catálogo de
        /// <see cref="FormaPagoSat"/>. Si la forma no existe, el pago queda sin forma; si no tiene
        /// clave SAT o es "99" (por definir), se guarda la forma de inventario con la clave VACÍA:
        /// no se inventa un método de pago que el cliente nunca eligió.
        /// </summary>
        private (int IdFormaPago, string FormaPago) ResolverFormaPreseleccionada()
        {
            // No form chosen in the cashier: the payment arrives with no inventory form and no SAT
            // key, and FaltaFormaDePago then asks the user to pick one.
            if (_preIdFormaPago <= 0) return (0, string.Empty);

            try
            {
                var forma = FormaPagoSat.Listar().FirstOrDefault(x => x.Id == _preIdFormaPago);
                if (forma == null) return (0, string.Empty);

                var clave = (forma.ClaveSat ?? string.Empty).Trim();

                // A blank key or "99" keeps the inventory form but leaves the SAT key empty, which
                // again raises the missing-form notice.
                if (clave.Length == 0 || string.Equals(clave, "99", StringComparison.Ordinal))
                    return (forma.Id, string.Empty);

                return (forma.Id, clave);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmPagosCFDI.ResolverFormaPreseleccionada] " + ex.Message);
                // If reading the catalogue fails, the inventory id is kept with an empty key, so
                // the user still gets the missing-form notice rather than a guessed key.
                return (_preIdFormaPago, string.Empty);
            }
        }

        private void AgregarPago()
        {
            // The same guard is repeated in Editar and Quitar, because the buttons are hidden but
            // double-click on the grid still reaches EditarPago.
            if (RechazarSiTimbrado()) return;
            if (_cmbCliente.EditValue is null || !int.TryParse(_cmbCliente.EditValue.ToString(), out int cliente) || cliente <= 0)
            {
                XtraMessageBox.Show("Elija primero al cliente que pagó: escriba su nombre en «Cliente» y elíjalo de la lista.",
                    "Complemento de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _cmbCliente.Focus();
                return;
            }
            if (_facturasCliente.Rows.Count == 0)
            {
                XtraMessageBox.Show("El cliente no tiene facturas pendientes de complemento.",
                    "Complemento de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog gets balances that already subtract what other captured payments apply,
            // so a second payment on the same invoice shows only what is left.
            using var dlg = new FrmCapturaPagoComplemento(FacturasConPendienteVivo());
            // A dialog closed with OK but no payment is treated as cancelled.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Pago == null) return;

            _pagos.Add(dlg.Pago);
            Refrescar();
        }

        private void EditarPago()
        {
            if (RechazarSiTimbrado()) return;
            int indice = IndicePagoSeleccionado();
            if (indice < 0) return;

            using var dlg = new FrmCapturaPagoComplemento(FacturasConPendienteVivo(indice), _pagos[indice]);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Pago == null) return;

            _pagos[indice] = dlg.Pago;
            Refrescar();
        }

        private void QuitarPago()
        {
            if (RechazarSiTimbrado()) return;
            int indice = IndicePagoSeleccionado();
            if (indice < 0) return;
            _pagos.RemoveAt(indice);
            Refrescar();
        }

        private int IndicePagoSeleccionado()
        {
            if (_gridPagos.CurrentRow == null || _gridPagos.CurrentRow.Index < 0)
            {
                XtraMessageBox.Show("Elija primero un pago de la lista.", "Complemento de pago",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return -1;
            }
            if (_gridPagos.DataSource is not DataTable dt) return -1;

            // The grid may be sorted, so the payment's position is read from the hidden Indice
            // column of the bound row, not from the visible row index.
            var valor = _gridPagos.CurrentRow.DataBoundItem is DataRowView vista
                ? vista.Row["Indice"]
                : dt.Rows[_gridPagos.CurrentRow.Index]["Indice"];
            // A row without Indice yields −1, which every caller treats as "nothing selected".
            return valor != DBNull.Value ? Convert.ToInt32(valor) : -1;
        }

        /// <summary>
        /// Copia de la lista de facturas descontando del Pendiente lo que los demás pagos del
        /// complemento van a aplicar (menos el indicado, que es el que se está editando). Así, al
        /// agregar un segundo pago sobre la misma factura, se ve lo que de verdad le queda.
        /// </summary>
        private DataTable FacturasConPendienteVivo(int exceptoPago = -1)
        {
            // The work is done on a copy so the shared _facturasCliente keeps the database
            // balances that FolioDeFactura and later calls read.
            var copia = _facturasCliente.Copy();
            var aplicado = new Dictionary<int, decimal>();
            var tomadoPorPago = new Dictionary<int, int>();
            for (int i = 0; i < _pagos.Count; i++)
            {
                // The payment being edited is left out, so its own amount counts as available
                // again while it is changed.
                if (i == exceptoPago) continue;
                foreach (var f in _pagos[i].Facturas)
                {
                    aplicado[f.IdFactura] = aplicado.GetValueOrDefault(f.IdFactura) + f.Monto;
                    tomadoPorPago[f.IdFactura] = tomadoPorPago.GetValueOrDefault(f.IdFactura) + 1;
                }
            }

            var vivas = new List<DataRow>();
            foreach (DataRow r in copia.Rows)
            {
                int id = Convert.ToInt32(r["IdFactura"]);
                decimal viva = Convert.ToDecimal(r["Pendiente"]) - aplicado.GetValueOrDefault(id);
                // The balance is clamped at zero so the dialog never offers a negative amount. For
                // example, Pendiente 1,000 with 600 and 500 already applied by other payments
                // gives a live value of −100, which becomes 0, and the invoice drops out of the
                // list.
                r["Pendiente"] = Math.Max(0, viva);
                // Las parcialidades que ya ocupan otros pagos del complemento se saltan: se ofrece la siguiente.
                r["Pagado"] = Convert.ToDecimal(r["Pagado"]) + aplicado.GetValueOrDefault(id);
                // The next instalment skips the ones other payments in this complement already
                // take. For example, with 2 previous instalments and one other payment on the same
                // invoice, the offer is 2 + 1 + 1 = 4.
                r["ParcialidadSiguiente"] = Convert.ToInt32(r["ParcialidadesPrevias"])
                                            + tomadoPorPago.GetValueOrDefault(id)
                                            + 1;
                if (Convert.ToDecimal(r["Pendiente"]) > 0) vivas.Add(r);
            }
            // CopyToDataTable throws on an empty sequence, so when no invoice keeps a positive
            // balance the method returns Clone(), which has the same columns and no rows. The
            // capture dialog always receives the expected schema.
            return vivas.Count > 0 ? vivas.CopyToDataTable() : copia.Clone();
        }

        /// <summary>
        /// Pinta las dos tablas (lo capturado y lo que se va a timbrar). No abre ventanas: es seguro
        /// correrlo en cada cambio.
        /// </summary>
        private void Refrescar()
        {
            PintarPagos();
            PintarPrevio();
        }

        private void PintarPagos()
        {
            var dt = new DataTable();
            dt.Columns.Add("Indice", typeof(int));
            dt.Columns.Add("Fecha", typeof(string));
            dt.Columns.Add("Forma", typeof(string));
            dt.Columns.Add("FormaPago", typeof(string));
            dt.Columns.Add("Moneda", typeof(string));
            dt.Columns.Add("Facturas", typeof(int));
            dt.Columns.Add("Importe", typeof(decimal));

            for (int i = 0; i < _pagos.Count; i++)
            {
                var p = _pagos[i];
                dt.Rows.Add(
                    i,
                    p.FechaPago.ToString("dd/MM/yyyy HH:mm"),
                    NombreFormaPago(p.IdFormaPago),
                    p.FormaPago,
                    p.Moneda,
                    p.Facturas.Count,
                    p.Facturas.Sum(f => f.Monto));
            }

            _gridPagos.DataSource = dt;
            if (_gridPagos.Columns.Contains("Indice")) _gridPagos.Columns["Indice"]!.Visible = false;
            Titulo(_gridPagos, "Fecha", "Fecha y hora del pago", 130);
            Titulo(_gridPagos, "Forma", "Con que pago", 150);
            Titulo(_gridPagos, "FormaPago", "Clave SAT", 70);
            Titulo(_gridPagos, "Moneda", "Moneda", 60);
            Titulo(_gridPagos, "Facturas", "Facturas", 70);
            Titulo(_gridPagos, "Importe", "Importe", 100, "N2");
        }

        /// <summary>Nombre de la forma de pago de inventario, para leerlo en el grid.</summary>
        private string NombreFormaPago(int idFormaPago)
        {
            if (idFormaPago <= 0)
                // En consulta la forma no quedó guardada; en captura falta elegirla.
                return _soloLectura ? "(no se guardó)" : "(sin elegir)";
            return IxriZo.Cajas.FormasPagoFlags.De(idFormaPago)?.Nombre ?? $"(forma {idFormaPago})";
        }

        /// <summary>
        /// A payment counts as missing its form when it has no SAT key, even if it has an inventory
        /// form.
        /// </summary>
        private bool FaltaFormaDePago => _pagos.Any(p => string.IsNullOrWhiteSpace(p.FormaPago));

        // Aviso que se muestra mientras algún pago no tenga forma de pago.
        private const string AvisoFaltaForma =
            "Hay un pago SIN forma de pago: selecciónelo y presione Editar para elegir con qué pagó el " +
            "cliente. De ahí salen la clave del SAT y la cuenta a la que entra el dinero en la caja.";

        /// <summary>
        /// Avisa qué pagos NO van a entrar a la caja. Usa SOLO los pagos que ya traen clave SAT, para
        /// no avisar de más en una captura todavía incompleta. Cuáles entran sale de
        /// <see cref="IxriZo.Core.Cobranza.ComplementoCajaPlan"/>.
        /// </summary>
        private List<string> AvisosDeCajaPrevios()
        {
            var aviso = new List<string>();
            try
            {
                var recibidos = new List<IxriZo.Core.Cobranza.ComplementoCajaPlan.PagoRecibido>();
                for (int i = 0; i < _pagos.Count; i++)
                {
                    var pago = _pagos[i];
                    // Payments without a SAT key are left out, so an unfinished capture does not
                    // produce cash-register notices yet.
                    if (string.IsNullOrWhiteSpace(pago.FormaPago)) continue;
                    recibidos.Add(new IxriZo.Core.Cobranza.ComplementoCajaPlan.PagoRecibido(
                        i + 1, pago.FechaPago, pago.FormaPago, pago.IdFormaPago,
                        pago.Facturas.Sum(f => f.Monto), pago.Moneda, pago.TipoCambio, false));
                }
                if (recibidos.Count == 0) return aviso;

                foreach (var omitido in IxriZo.Core.Cobranza.ComplementoCajaPlan
                             .Planear(recibidos, DateTime.MinValue, DateTime.MaxValue).Omitidos)
                {
                    aviso.Add($"El pago de ${omitido.Pago.Monto:N2} NO va a entrar a la caja: " +
                              $"{IxriZo.Core.Cobranza.ComplementoCajaPlan.DescribirMotivo(omitido)}.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmPagosCFDI.AvisosDeCajaPrevios] " + ex.Message);
            }
            return aviso;
        }

        private void PintarPrevio()
        {
            // Notices are cleared first so messages from an earlier pass never linger.
            _lblAvisos.Text = string.Empty;
            var dt = new DataTable();
            dt.Columns.Add("Pago", typeof(string));
            dt.Columns.Add("Fecha", typeof(string));
            dt.Columns.Add("Factura", typeof(string));
            dt.Columns.Add("Parcialidad", typeof(int));
            dt.Columns.Add("SaldoAnterior", typeof(decimal));
            dt.Columns.Add("Pagado", typeof(decimal));
            dt.Columns.Add("SaldoInsoluto", typeof(decimal));

            // Complemento YA timbrado/cancelado: el plan NO se recalcula con lo que la factura debe
            // HOY, se muestra lo que quedó guardado.
            if (_soloLectura)
            {
                PintarPrevioGuardado(dt);
                return;
            }

            // With no payments or no client, the preview is emptied and stamping is disabled.
            if (_pagos.Count == 0 || !int.TryParse(_cmbCliente.EditValue?.ToString(), out int idCliente))
            {
                _gridPreview.DataSource = dt;
                _lblResumen.Text = "Agregue al menos un pago para timbrar el complemento.";
                _btnTimbrar.Enabled = false;
                return;
            }

            // El mismo cálculo que se usará al generar el complemento.
            var planeado = CfdiService.PlanearComplementoVariosPagos(idCliente, _pagos);
            if (!planeado.Exitoso || planeado.Plan == null)
            {
                _gridPreview.DataSource = dt;
                _lblResumen.Text = string.Empty;
                // When planning fails, the draft notice and the missing-form notice are kept ahead
                // of the planning error.
                _lblAvisos.Text = (_avisoDocumento.Length > 0 ? _avisoDocumento + "  " : string.Empty) +
                    (FaltaFormaDePago ? AvisoFaltaForma + "  " : string.Empty) +
                    (planeado.Error ?? "No se pudo calcular el complemento.");
                _btnTimbrar.Enabled = false;
                return;
            }

            var plan = planeado.Plan;
            foreach (var pg in plan.Pagos)
            {
                foreach (var d in pg.Documentos)
                {
                    dt.Rows.Add(
                        $"Pago {pg.Orden}",
                        pg.FechaPago.ToString("dd/MM/yyyy HH:mm"),
                        FolioDeFactura(d.IdFactura),
                        d.NumParcialidad,
                        d.ImpSaldoAnt,
                        d.ImpPagado,
                        d.ImpSaldoInsoluto);
                }
            }

            _gridPreview.DataSource = dt;
            Titulo(_gridPreview, "Pago", "Pago", 60);
            Titulo(_gridPreview, "Fecha", "Fecha y hora", 120);
            Titulo(_gridPreview, "Factura", "Factura", 90);
            Titulo(_gridPreview, "Parcialidad", "Parcialidad", 70);
            Titulo(_gridPreview, "SaldoAnterior", "Saldo anterior", 100, "N2");
            Titulo(_gridPreview, "Pagado", "Pagado", 100, "N2");
            Titulo(_gridPreview, "SaldoInsoluto", "Saldo insoluto", 100, "N2");

            _lblResumen.Text = $"Pagos: {plan.Pagos.Count}    " +
                               $"Facturas amparadas: {plan.Pagos.SelectMany(p => p.Documentos).Select(d => d.IdFactura).Distinct().Count()}    " +
                               $"TOTAL DEL COMPLEMENTO: {plan.MontoTotalPagos:N2}";

            var avisos = new List<string>();
            if (_avisoDocumento.Length > 0) avisos.Add(_avisoDocumento);
            if (FaltaFormaDePago) avisos.Add(AvisoFaltaForma);
            avisos.AddRange(AvisosDeCajaPrevios());
            // HayRecortes means the plan lowered some amount to the invoice balance; the user is
            // told the captured amount changed.
            if (plan.HayRecortes)
                avisos.Add("Algún importe se ajustó al saldo de la factura (no puede quedar saldo negativo " +
                           "ante el SAT).");
            foreach (var o in plan.Omitidos)
                avisos.Add($"No se incluye {(o.IdFactura > 0 ? "la factura " + FolioDeFactura(o.IdFactura) : "un pago")}: " +
                           $"{IxriZo.Core.Fiscal.ComplementoPagoPlan.DescribirOmision(o.Motivo)}.");
            _lblAvisos.Text = string.Join("  ", avisos);

            // Stamping is enabled only if at least one payment is left after omissions.
            _btnTimbrar.Enabled = plan.Pagos.Count > 0;
        }

        private string FolioDeFactura(int idFactura)
        {
            var fila = _facturasCliente.AsEnumerable()
                .FirstOrDefault(r => Convert.ToInt32(r["IdFactura"]) == idFactura);
            // An invoice not in the loaded list shows its numeric Id instead of a folio.
            return fila?["Folio"]?.ToString() ?? idFactura.ToString();
        }

        private static void Titulo(DataGridView grid, string columna, string titulo, int peso, string? formato = null)
        {
            // Columns that are not in the bound table are skipped silently, so one helper serves
            // both grids.
            if (!grid.Columns.Contains(columna))
                return;
            var c = grid.Columns[columna]!;
            c.HeaderText = titulo;
            c.FillWeight = peso;
            if (formato != null)
            {
                c.DefaultCellStyle.Format = formato;
                // Only numeric columns get a format, and those are right-aligned.
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        private async Task TimbrarComplementoAsync()
        {
            if (_cmbCliente.EditValue is null || !int.TryParse(_cmbCliente.EditValue.ToString(), out int idCliente) || idCliente <= 0)
            {
                XtraMessageBox.Show("Seleccione un cliente.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_pagos.Count == 0)
            {
                XtraMessageBox.Show("Agregue al menos un pago.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Re-timbrar un borrador de consulta implica autorizar el CFDI ante el SAT: va compuerta.
            if (_idComplemento > 0 && !Security.RoleGuard.RequirePermission(this,
                    "FUNC_CFDI_COMPLEMENTO_PAGO", "Timbrar complemento de pago"))
                return;

            // El orden de captura se conserva en cada pago (OrdenCaptura).
            var pagosTimbrado = _pagos
                .Select((p, i) => new CfdiService.ComplementoPagoInput
                {
                    OrdenCaptura = i + 1,
                    FechaPago = p.FechaPago,
                    FormaPago = p.FormaPago,
                    IdFormaPago = p.IdFormaPago,
                    Moneda = p.Moneda,
                    TipoCambio = p.TipoCambio,
                    NumOperacion = p.NumOperacion,
                    RfcEmisorCtaOrd = p.RfcEmisorCtaOrd,
                    NomBancoOrdExt = p.NomBancoOrdExt,
                    CtaOrdenante = p.CtaOrdenante,
                    RfcEmisorCtaBen = p.RfcEmisorCtaBen,
                    CtaBeneficiario = p.CtaBeneficiario,
                    Facturas = p.Facturas
                })
                .ToList();

            // An empty date editor falls back to now.
            DateTime fechaComplemento = Convert.ToDateTime(_dtFechaComprobante.EditValue ?? HorarioSistema.Ahora());

            // Antes de generar el complemento se revisa que los datos fiscales del receptor estén completos.
            var idsFacturas = _pagos
                .SelectMany(p => p.Facturas)
                .Select(f => f.IdFactura)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            // If the user cancels the receptor capture or saving the client fails, nothing is
            // generated or stamped.
            if (!AsegurarReceptor(idCliente, idsFacturas, null, _idComplemento))
                return;

            // Generar (o reescribir el borrador) y timbrar van amarrados.
            _btnTimbrar.Enabled = false;
            try
            {
                CfdiOperacionResult generado;

                if (_idComplemento > 0)
                {
                    // Borrador que se vuelve a timbrar: se reescribe con el MISMO Id.
                    generado = await _cfdiService.ReescribirComplementoPagoVariosPagos(
                        _idComplemento, idCliente, pagosTimbrado, fechaComplemento);
                }
                else
                {
                    generado = await _cfdiService.GenerarComplementoPagoVariosPagos(
                        idCliente, pagosTimbrado, fechaComplemento);
                }

                // If generation fails nothing was stamped and the form stays as it was, payments
                // included.
                if (!generado.Exitoso || generado.IdGenerado == null)
                {
                    XtraMessageBox.Show(generado.Error ?? "No se pudo generar el complemento de pago.",
                        "CFDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                int idGenerado = generado.IdGenerado.Value;
                var resultado = await _cfdiService.TimbrarComplementoPago(idGenerado);

                // Rechazo por la ventana de 72 h: se ofrece poner la fecha de HOY solo en el cabezal
                // (PagosCFDI.FechaComprobante); la fecha de cada pago no se toca.
                if (!resultado.Exitoso && CFDI.CfdiVentanaTimbrado.EsRechazoPorVentana72Horas(resultado.Error)
                    && CFDI.CfdiVentanaTimbrado.PreguntarActualizarFecha("El complemento de pago"))
                {
                    // The new date is written before the retry, so the second stamping call reads
                    // it.
                    ActualizarFechaComplemento(idGenerado, HorarioSistema.Ahora());
                    resultado = await _cfdiService.TimbrarComplementoPago(idGenerado);
                }

                // Rechazo por un dato del receptor que se puede corregir: se pide y se reintenta.
                if (!resultado.Exitoso && IxriZo.Core.Fiscal.ReceptorComplementoPago.SeCorrigeEnVentana(
                        IxriZo.Core.Fiscal.ReceptorFactura.Interpretar(resultado.Error, (string?)null))
                    && !ReceptorComplementoService.YaTimbrado(idGenerado))
                {
                    AppLogger.Warn($"[FrmPagosCFDI] Complemento {idGenerado} rechazado por un dato del receptor: {resultado.Error}");
                    // The receptor data are saved in the client's record before the retry; if the
                    // user cancels, the first error is reported.
                    if (AsegurarReceptor(idCliente, idsFacturas,
                            errorRechazo: resultado.Error, idComplemento: idGenerado))
                        resultado = await _cfdiService.TimbrarComplementoPago(idGenerado);
                }

                if (!resultado.Exitoso)
                {
                    // The complement stays generated but unstamped; its Id is shown so it can be
                    // opened later as a draft.
                    XtraMessageBox.Show($"Complemento generado (ID: {idGenerado}) pero no se pudo timbrar:\n{resultado.Error}",
                        "CFDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                XtraMessageBox.Show(
                    $"Complemento de pago generado y timbrado (ID: {idGenerado}).\n\n" + resultado.Mensaje,
                    "CFDI", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // La vista previa de impresión va envuelta: un fallo ahí no afecta al complemento timbrado.
                try
                {
                    new IxriZo.Impresion.ComplementoPagoPrintService()
                        .ImprimirComplementoPago(idGenerado, mostrarPreview: true);
                }
                catch (Exception exImp)
                {
                    IxriZo.Diagnostico.ErroresUi.Registrar("FrmPagosCFDI.TimbrarComplementoAsync", exImp);
                    XtraMessageBox.Show(
                        "El complemento se timbró correctamente, pero no se pudo abrir la impresión:\n" + exImp.Message,
                        "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Email is offered only after a successful stamp.
                await CfdiCorreoUi.OfrecerEnviarAsync(
                    this, CfdiCorreoUi.TipoCfdi.ComplementoPago, idGenerado);

                // En consulta se recarga como documento; en captura se deja listo para el siguiente pago.
                if (_idComplemento > 0)
                {
                    // The reload turns the form read-only, since the saved state is no longer
                    // Borrador, and sets HuboCambios for the caller.
                    CargarComplementoExistente();
                    HuboCambios = true;
                }
                else
                {
                    // For a new capture the payments are cleared and the invoices reloaded, so
                    // balances include what was just stamped.
                    _pagos.Clear();
                    CargarFacturasCliente();
                    Refrescar();
                }
            }
            finally { _btnTimbrar.Enabled = !_soloLectura; }
        }

        /// <summary>
        /// Revisa que los datos fiscales del receptor estén completos y, si falta algo o el SAT
        /// rechazó por un dato del receptor, abre la captura y guarda lo capturado en la ficha del
        /// cliente.
        /// </summary>
        /// <remarks>
        /// Solo se pregunta cuando falta algo (ver <c>ReceptorComplementoPago.Revisar</c>) o cuando
        /// se llega por un timbrado RECHAZADO, con el diagnóstico del rechazo.
        /// </remarks>
        private bool AsegurarReceptor(int idCliente, IReadOnlyList<int> idFacturas, string? errorRechazo,
                                      int idComplemento)
        {
            var lectura = ReceptorComplementoService.Leer(idCliente, idFacturas);
            // With no client record: before stamping there is nothing to ask, so the caller goes
            // on. After a rejection it returns false, so no retry is made.
            if (lectura == null) return errorRechazo == null;   // sin ficha no hay nada que pedir

            var revision = IxriZo.Core.Fiscal.ReceptorComplementoPago.Revisar(lectura.Ficha, lectura.Facturas);

            // Sin carencias y sin rechazo por dato: no hay nada que preguntar.
            var diag = errorRechazo == null ? null : IxriZo.Core.Fiscal.ReceptorFactura.Interpretar(errorRechazo, lectura.Ficha.Rfc);
            if (diag == null && revision.SePuedeTimbrar) return true;

            using var dlg = new FrmReceptorComplementoPago();
            dlg.Mostrar(lectura.Ficha, revision, diag);
            // Closing the dialog without OK stops stamping.
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;

            // The complement Id goes into the reason recorded with the client change, when there
            // is one.
            string motivo = idComplemento > 0 ? $"Complemento de pago (Id {idComplemento})" : "Complemento de pago";
            try
            {
                var cambios = ReceptorComplementoService.GuardarEnFicha(
                    idCliente, lectura.Ficha, dlg.NombreCapturado, dlg.CodigoPostalCapturado,
                    dlg.RegimenCapturado, motivo);
                if (cambios.Count > 0)
                    AppLogger.Info($"[FrmPagosCFDI] Ficha del cliente {idCliente} corregida para el complemento: " +
                                   IxriZo.Core.Fiscal.ReceptorFactura.DetalleBitacora(cambios));
                return true;
            }
            catch (InvalidOperationException ex)
            {
                AppLogger.Warn($"[FrmPagosCFDI.AsegurarReceptor] IdCliente={idCliente}: {ex.Message}", ex);
                XtraMessageBox.Show(this, ex.Message + "\n\nEl complemento no se timbró.",
                    "No se pudo actualizar el cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmPagosCFDI.AsegurarReceptor",
                    "No se pudieron guardar los datos del cliente en su ficha, así que el complemento NO se " +
                    "timbró (se habría timbrado con los datos anteriores). Vuelva a presionar «Timbrar».",
                    ex, $"IdCliente={idCliente}; complemento={idComplemento}");
                return false;
            }
        }

        /// <summary>
        /// Solo se toca el CABEZAL del comprobante (<c>PagosCFDI.FechaComprobante</c>); las fechas
        /// de pago se quedan fieles a la cobranza.
        /// </summary>
        private static void ActualizarFechaComplemento(int idPagoCfdi, DateTime nuevaFecha)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ActualizarFechaComplemento");
            using var cmd = new SqlCommand(
                "UPDATE PagosCFDI SET FechaComprobante = @f WHERE IdPagoCFDI = @id", cnn);
            // The date and Id are sent as parameters, not joined into the SQL text.
            cmd.Parameters.AddWithValue("@f", nuevaFecha);
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            cmd.ExecuteNonQuery();
        }
    }
}
