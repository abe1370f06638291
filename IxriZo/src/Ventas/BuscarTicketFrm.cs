/*
 * Lets the user find completed sales by date range, folio, store, register and cashier, then
 * reprint, gift-print or send the ticket of the chosen sale. On load, both dates are set to today
 * and the store and register combos are filled. The combos are then preset to this terminal's
 * store and register. Nothing is queried until Consultar, F5 or Enter in the folio box is used;
 * until then the empty sales grid paints a prompt instead of rows. BuscarVentas builds the query
 * only from the filters that are set and binds the result to the upper grid. Moving focus to a
 * sale loads its lines into the lower grid through CargarDetalle. Reprinting reads the sale's
 * lines and header data from the database again and prints them. It then offers to reprint any
 * pagarés linked to the sale. The field _hayColumnaIdCaja decides whether the register filter
 * takes part at all, and the two column flags make column setup run once per binding.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.CFDI;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Ventas
{
    public class BuscarTicketFrm : XtraForm
    {
        private System.ComponentModel.IContainer components;

        // Filtros y botones
        private DevExpress.XtraEditors.LabelControl lblFechaDesde;
        private DevExpress.XtraEditors.DateEdit dtFechaDesde;
        private DevExpress.XtraEditors.LabelControl lblFechaHasta;
        private DevExpress.XtraEditors.DateEdit dtFechaHasta;
        private DevExpress.XtraEditors.LabelControl lblFolio;
        /// <summary>
        /// Pressing Enter while this box has focus runs the search; the form's KeyDown checks
        /// txtFolio.Focused.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit txtFolio;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        /// <summary>
        /// Items are the string "(Todas)" at index 0, then "id - Nombre" strings. IdDeCombo,
        /// TextoSinId and BuscarVentas all parse that layout.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit cmbTienda;
        private DevExpress.XtraEditors.LabelControl lblCaja;
        /// <summary>
        /// Index 0 is the string "(Todas)". Later items are register objects, so CajaElegida's cast
        /// gives null for index 0 and an object for every other index.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit cmbCaja;
        private DevExpress.XtraEditors.LabelControl lblCajero;
        private DevExpress.XtraEditors.TextEdit txtCajero;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnLimpiar;
        private DevExpress.XtraEditors.SimpleButton btnReimprimir;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        // Label de resultados
        private DevExpress.XtraEditors.LabelControl lblResultados;

        // Paneles y grids
        private System.Windows.Forms.FlowLayoutPanel pnlFiltros;
        /// <summary>
        /// The designer places four buttons here. The send and gift buttons are inserted at runtime
        /// by AgregarBotonesEnvio.
        /// </summary>
        private System.Windows.Forms.FlowLayoutPanel pnlAcciones;
        /// <summary>
        /// Vertical split: the sales list sits in Panel1 above, and the lines of the focused sale
        /// sit in Panel2 below.
        /// </summary>
        private DevExpress.XtraEditors.SplitContainerControl splitContainerControl1;
        private DevExpress.XtraGrid.GridControl gridControlVentas;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewVentas;
        private DevExpress.XtraGrid.GridControl gridControlDetalle;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewDetalle;

        /// <summary>
        /// Becomes true after captions and formats are applied to the first non-empty column set.
        /// Later queries reuse the same columns, so setup is skipped. Limpiar resets the flag so
        /// the next binding configures again.
        /// </summary>
        private bool _columnasVentasConfiguradas;
        /// <summary>
        /// Reset on every search and on Limpiar, because those actions unbind the detail grid. The
        /// next CargarDetalle then applies captions again.
        /// </summary>
        private bool _columnasDetalleConfiguradas;

        // Si la base todavía no trae la columna Ventas.IdCaja (BD vieja o sin migrar),
        // no se puede filtrar por caja: se ocultan el combo y la etiqueta.
        private bool _hayColumnaIdCaja;

        /// <summary>
        /// Returns null when no row is focused (negative handle), otherwise the Folio cell as text,
        /// or null if that cell is null.
        /// </summary>
        internal string FolioEnfocado =>
            gridViewVentas.FocusedRowHandle >= 0
                ? gridViewVentas.GetFocusedRowCellValue("Folio")?.ToString()
                : null;

        // ── Constructor ────────────────────────────────────────
        public BuscarTicketFrm()
        {
            // Must run first: both calls below touch btnReimprimir, pnlAcciones, the grid view and
            // the editors it creates.
            InitializeComponent();
            AgregarBotonesEnvio();
            ConfigurarAvisoSinConsultar();
        }

        /// <summary>
        /// Engancha el aviso «presione Consultar», que se pinta sobre la grilla de ventas
        /// mientras no se ha consultado, y lo repinta cuando cambian los filtros.
        /// </summary>
        private void ConfigurarAvisoSinConsultar()
        {
            // The grid raises this only while it has no rows to draw. The handler itself decides
            // between "not yet queried" and "queried, no results".
            gridViewVentas.CustomDrawEmptyForeground += GridViewVentas_CustomDrawEmptyForeground;
            // The prompt says "de hoy" or "del periodo elegido" depending on the dates, so date
            // changes must repaint it.
            dtFechaDesde.EditValueChanged += FiltroCambiado_RepintarAviso;
            dtFechaHasta.EditValueChanged += FiltroCambiado_RepintarAviso;
            // The register choice changes the prompt's suffix. The store combo is not hooked,
            // since TextoSinConsultar does not read it.
            cmbCaja.SelectedIndexChanged += FiltroCambiado_RepintarAviso;
        }

        // ── Botones de envío alternativos ──────────────────────
        /// <summary>
        /// Agrega "✉ Email" y "📱 WhatsApp" junto a "Reimprimir". Se hace en código para no
        /// tocar el diseñador Visual Studio (.Designer.cs). Cada envío re-lee la venta de BD,
        /// así que sirve para CUALQUIER ticket ya cobrado, no solo el recién cerrado.
        /// </summary>
        private void AgregarBotonesEnvio()
        {
            try
            {
                // Without the designer's Reimprimir button there is no height or position to copy,
                // so no extra buttons are added.
                if (btnReimprimir == null) return;

                var btnWhatsApp = new SimpleButton
                {
                    Text   = "📱 WhatsApp",
                    Width  = 110,
                    Height = btnReimprimir.Height,
                };
                btnWhatsApp.Appearance.BackColor        = Color.FromArgb(37, 211, 102);
                btnWhatsApp.Appearance.ForeColor        = Color.White;
                // DevExpress applies Appearance.BackColor and ForeColor only when these Use flags
                // are set; without them the colors above have no effect.
                btnWhatsApp.Appearance.Options.UseBackColor = true;
                btnWhatsApp.Appearance.Options.UseForeColor = true;
                // Each handler reads the focused row when it is clicked, so the buttons act on
                // whatever sale is selected at that moment.
                btnWhatsApp.Click += (_, _) => EnviarSeleccionadoPorWhatsApp();

                var btnEmail = new SimpleButton
                {
                    Text   = "✉ Email",
                    Width  = 90,
                    Height = btnReimprimir.Height,
                };
                btnEmail.Appearance.BackColor        = Color.FromArgb(0, 120, 212);
                btnEmail.Appearance.ForeColor        = Color.White;
                btnEmail.Appearance.Options.UseBackColor = true;
                btnEmail.Appearance.Options.UseForeColor = true;
                btnEmail.Click += (_, _) => EnviarSeleccionadoPorEmail();

                // Ticket de regalo
                var btnRegalo = new SimpleButton
                {
                    Text = "🎁 De regalo",
                    Width = 110,
                    Height = btnReimprimir.Height,
                };
                btnRegalo.Click += (_, _) => ImprimirTicketDeRegalo();

                // Insertarlos a la izquierda de "Reimprimir"
                int idx = pnlAcciones.Controls.GetChildIndex(btnReimprimir);
                // Add appends at the end. The SetChildIndex calls then move the new buttons in
                // front of Reimprimir. Example: with Buscar, Limpiar, Reimprimir, Cerrar, idx is
                // 2, and the final order is Buscar, Limpiar, Regalo, Email, WhatsApp, Reimprimir,
                // Cerrar. FlowLayoutPanel lays out children in that order.
                pnlAcciones.Controls.Add(btnRegalo);
                pnlAcciones.Controls.Add(btnEmail);
                pnlAcciones.Controls.Add(btnWhatsApp);
                pnlAcciones.Controls.SetChildIndex(btnRegalo, idx);
                pnlAcciones.Controls.SetChildIndex(btnEmail,    idx + 1);
                pnlAcciones.Controls.SetChildIndex(btnWhatsApp, idx + 2);
            }
            catch (Exception ex)
            {
                // A failure here is only logged. The form stays usable with its designer buttons.
                AppLogger.Debug($"[BuscarTicketFrm] No se pudieron agregar botones de envío: {ex.Message}");
            }
        }

        private void ImprimirTicketDeRegalo()
        {
            // IdVentaSeleccionada already warns when no row is focused. A null here from an empty
            // IdVenta cell just returns, with no message.
            var idVenta = IdVentaSeleccionada();
            if (!idVenta.HasValue) return;

            var servicio = new TicketRegaloPrintService();
            // The service reports failure through its return value and the error text. A blank
            // error text is replaced by a generic message.
            if (!servicio.Imprimir(idVenta.Value, out string error))
                XtraMessageBox.Show(string.IsNullOrWhiteSpace(error)
                        ? "No se pudo imprimir el ticket de regalo."
                        : error,
                    "Ticket de regalo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns null in two cases: no focused row, where the user gets a warning, and an IdVenta
        /// cell that is null or DBNull, with no message.
        /// </summary>
        private int? IdVentaSeleccionada()
        {
            if (gridViewVentas.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione una venta primero.", "Aviso",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            var v = gridViewVentas.GetFocusedRowCellValue("IdVenta");
            return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }

        private void EnviarSeleccionadoPorEmail()
        {
            var idVenta = IdVentaSeleccionada();
            // Sends nothing when no sale id is available; the user sees IdVentaSeleccionada's
            // warning when no row is focused.
            if (idVenta.HasValue) TicketEmailService.EnviarTicket(this, idVenta.Value);
        }

        private void EnviarSeleccionadoPorWhatsApp()
        {
            // Checks the focus here instead of calling IdVentaSeleccionada, so the warning text
            // names the WhatsApp send.
            if (gridViewVentas.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione una venta para enviar por WhatsApp.", "Aviso",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var idVentaObj = gridViewVentas.GetFocusedRowCellValue("IdVenta");
            if (idVentaObj == null || idVentaObj == DBNull.Value) return;
            WhatsAppTicketService.EnviarTicket(this, Convert.ToInt32(idVentaObj));
        }

        /// <summary>
        /// Extrae el id del ítem elegido. Los combos pintan "3 - Nombre".
        /// </summary>
        private static int IdDeCombo(string texto)
        {
            // Only the text before the first dash is parsed. "3 - Nombre" yields 3, "4 -
            // Sur-Centro" yields 4, and "(Todas)" has no dash and fails to parse, giving 0.
            // Callers treat 0 as "no match".
            if (string.IsNullOrWhiteSpace(texto)) return 0;
            int punto = texto.IndexOf('-');
            return int.TryParse(punto > 0 ? texto.Substring(0, punto).Trim() : texto.Trim(),
                                out int id) ? id : 0;
        }

        // ═══════════════════════════════════════════════════════
        //  Filtro Caja
        // ═══════════════════════════════════════════════════════
        /// <summary>
        /// Llena el combo de cajas. Si la base no trae la columna Ventas.IdCaja,
        /// se oculta el filtro.
        /// </summary>
        private void CargarCajas()
        {
            // The combo is reset to just "(Todas)", selected, before any database work, so it
            // still holds a valid entry if the queries below fail.
            cmbCaja.Properties.Items.Clear();
            cmbCaja.Properties.Items.Add("(Todas)");
            cmbCaja.SelectedIndex = 0;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("CargarCajas",
                    @"C:\ixrizo-inst\IxriZo\Ventas\BuscarTicketFrm.cs");

                // COL_LENGTH returns NULL when the column does not exist, which maps to 0 here.
                using var cmdExiste = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END", cnn);
                // The ?? 0 covers a null scalar. The flag is stored because CajaElegida, the
                // preselection and the search all depend on it.
                _hayColumnaIdCaja = Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) == 1;
                if (!_hayColumnaIdCaja)
                {
                    lblCaja.Visible = false;
                    cmbCaja.Visible = false;
                    return;
                }

                // The register entries are added as objects, not text. SeleccionarCaja and
                // CajaElegida rely on that to compare IdCaja values.
                var cajas = CatalogoCajas.Listar(cnn, null, false, out bool hayTerminales);
                foreach (var caja in cajas)
                    cmbCaja.Properties.Items.Add(caja);

                // Ancho mínimo de la lista desplegable.
                cmbCaja.Properties.PopupFormMinSize = new Size(320, 0);

                // Si la caja de esta terminal no viene en el catálogo, se agrega una
                // entrada con su mismo número para que la preselección la encuentre.
                int? propia = Program.IdCaja;
                // `is > 0` is false for a null or non-positive Program.IdCaja. The extra entry is
                // added only when the catalog lacks this terminal's register. It carries that
                // number as its id, and "esta terminal" as its label only when the catalog
                // reported terminals.
                if (propia is > 0 && !cajas.Any(c => c.IdCaja == propia.Value))
                    cmbCaja.Properties.Items.Add(new CajaDelCatalogo(
                        propia.Value, propia.Value, hayTerminales ? "esta terminal" : string.Empty,
                        null, string.Empty, true, null, null, false));
            }
            catch
            {
                // Si falla la consulta, el filtro no aplica — es un extra, no la pantalla.
                _hayColumnaIdCaja = false;
                // Any failure, whether in the column check or the listing, hides the filter. It
                // also makes CajaElegida return null, so the search never filters by register.
                lblCaja.Visible = false;
                cmbCaja.Visible = false;
            }
        }

        /// <summary>
        /// Autoselecciona Tienda y Caja según la terminal. Cada dato se busca por su ID,
        /// no por la primera coincidencia de nombre.
        /// </summary>
        private void PreseleccionarTiendaYCajaDeEstaTerminal()
        {
            // Matching starts at index 1 to skip "(Todas)". Example: with Program.IdTienda = 3 and
            // items "(Todas)", "1 - Centro", "3 - Norte", index 2 is selected. An id of 0 or less,
            // or an id not found, falls back to "(Todas)".
            void SeleccionarTienda(int id)
            {
                if (id <= 0) { cmbTienda.SelectedIndex = 0; return; }
                for (int i = 1; i < cmbTienda.Properties.Items.Count; i++)
                {
                    if (IdDeCombo(cmbTienda.Properties.Items[i]?.ToString() ?? "") == id)
                    {
                        cmbTienda.SelectedIndex = i;
                        return;
                    }
                }
                cmbTienda.SelectedIndex = 0;
            }

            // Matches by the IdCaja of the item objects, not by text. The "(Todas)" string and any
            // non-register item are ignored, and a missing id falls back to index 0.
            void SeleccionarCaja(int id)
            {
                if (id <= 0) { cmbCaja.SelectedIndex = 0; return; }
                for (int i = 1; i < cmbCaja.Properties.Items.Count; i++)
                {
                    if (cmbCaja.Properties.Items[i] is CajaDelCatalogo caja && caja.IdCaja == id)
                    {
                        cmbCaja.SelectedIndex = i;
                        return;
                    }
                }
                cmbCaja.SelectedIndex = 0;
            }

            SeleccionarTienda(Program.IdTienda);
            // When the register column is absent the combo is hidden and stays at "(Todas)" from
            // CargarCajas.
            if (_hayColumnaIdCaja) SeleccionarCaja(Program.IdCaja ?? 0);
            // Shows the scope right away, before any query, so the user sees that the list will be
            // limited.
            AvisarPrefiltro();
        }

        /// <summary>Caja elegida, o null si el filtro está en (Todas).</summary>
        private CajaDelCatalogo CajaElegida => _hayColumnaIdCaja
            ? cmbCaja.SelectedItem as CajaDelCatalogo
            : null;

        private void AvisarPrefiltro()
        {
            lblResultados.Text = TextoAlcance();
        }

        /// <summary>
        /// Aviso junto a la lista de ventas: indica a qué tienda o caja se limita
        /// la lista que se está viendo.
        /// </summary>
        private string TextoAlcance()
        {
            // Index 0 is "(Todas)", so only a real store counts as a store filter.
            bool tiendaPuesta = cmbTienda.SelectedIndex > 0;
            var caja = CajaElegida;
            // With no filter the text is empty. BuscarVentas then appends nothing to the result
            // count.
            if (!tiendaPuesta && caja == null) return "";

            string tienda = TextoSinId(cmbTienda.Text);
            // When both a store and a register are chosen and the register's Tienda text is empty,
            // the store name is added in front. Example: store "3 - Norte" gives "Solo en Norte ·
            // <register>. Cambie ...". Otherwise the register's own text is used alone.
            string alcance = caja != null
                ? (tiendaPuesta && caja.Tienda.Length == 0 ? $"{tienda} · {caja}" : caja.ToString())
                : tienda;
            return "Solo en " + alcance + ". Cambie los filtros de arriba para ver otras.";
        }

        // ── Eventos ────────────────────────────────────────────
        private void BuscarTicketFrm_Load(object sender, EventArgs e)
        {
            // Both dates start at today's date from HorarioSistema, so the default range is a
            // single day.
            var ahora = HorarioSistema.Ahora();
            dtFechaDesde.EditValue = ahora.Date;
            dtFechaHasta.EditValue = ahora.Date;
            // Both combos must be filled before the preselection, which searches their items.
            CargarTiendas();
            CargarCajas();
            PreseleccionarTiendaYCajaDeEstaTerminal();
            // Focus goes to the folio box so that typing a folio and pressing Enter runs the
            // search at once.
            ActiveControl = txtFolio;
        }

        private void GridViewVentas_CustomDrawEmptyForeground(object? sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            // A null DataSource means no query has run yet. After a query an empty grid is left
            // blank, meaning there were truly no results.
            if (gridControlVentas.DataSource != null) return;   // consultada: vacía = realmente sin resultados
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var gris = new SolidBrush(Helpers.ColorSemantico.Neutro);
            // The text box is inset 16 px on each side and 24 px from the top, with a height of 64
            // px. Math.Max keeps the width at 0 when the grid is narrower than 32 px.
            var bounds = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(TextoSinConsultar(), gridControlVentas.Font, gris, bounds, fmt);
        }

        private string TextoSinConsultar()
        {
            var hoy = HorarioSistema.Ahora().Date;
            // Only when both editors hold a DateTime equal to today does the prompt say "de hoy";
            // a cleared date counts as another period.
            bool esHoy = dtFechaDesde.EditValue is DateTime d && d.Date == hoy
                      && dtFechaHasta.EditValue is DateTime h && h.Date == hoy;
            var caja = CajaElegida;
            // A register matching this terminal adds " de esta caja". GetValueOrDefault gives 0
            // when the terminal has none. Example: today in both dates with this terminal's
            // register gives "Presione Consultar (F5 o Enter) para ver las ventas de hoy de esta
            // caja."
            string deCaja = caja == null ? ""
                          : caja.IdCaja == Program.IdCaja.GetValueOrDefault() ? " de esta caja"
                          : $" de {caja}";
            return $"Presione Consultar (F5 o Enter) para ver las ventas " +
                   $"{(esHoy ? "de hoy" : "del periodo elegido")}{deCaja}.";
        }

        private void FiltroCambiado_RepintarAviso(object? sender, EventArgs e)
        {
            // The prompt is repainted only while nothing has been queried. After a query, changing
            // filters keeps the shown results until the next search.
            if (gridControlVentas.DataSource == null) gridViewVentas.Invalidate();
        }

        private void BuscarTicketFrm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set in InitializeComponent, so the form sees these keys before the
            // focused control does.
            if (e.KeyCode == Keys.F5)
            {
                BuscarVentas();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && txtFolio.Focused)
            {
                // Enter searches only from the folio box, leaving Enter in the other editors and
                // the grid alone.
                BuscarVentas();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void CargarTiendas()
        {
            try
            {
                // Each store becomes the text "id - Nombre". The id is recovered later by parsing
                // the text before the dash, so this layout must not change.
                cmbTienda.Properties.Items.Clear();
                cmbTienda.Properties.Items.Add("(Todas)");

                using (var cnn = SqlConnectionFactory.OpenNew("CargarTiendas",
                    @"C:\ixrizo-inst\IxriZo\Ventas\BuscarTicketFrm.cs"))
                using (var cmd = new SqlCommand(
                    @"SELECT IdTienda, Nombre FROM Tiendas WHERE Activo = 1 ORDER BY Nombre", cnn))
                using (var rd = cmd.ExecuteReader())
                {
                    // Only active stores are listed, ordered by name; an inactive store cannot be
                    // chosen as a filter.
                    while (rd.Read())
                    {
                        int idT = Convert.ToInt32(rd["IdTienda"]);
                        string nom = rd["Nombre"]?.ToString() ?? "";
                        cmbTienda.Properties.Items.Add($"{idT} - {nom}");
                    }
                    cmbTienda.SelectedIndex = 0;
                }
            }
            catch
            {
                // On any failure, rows already added are discarded and only "(Todas)" remains, so
                // the search runs without a store filter.
                cmbTienda.Properties.Items.Clear();
                cmbTienda.Properties.Items.Add("(Todas)");
                cmbTienda.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The button, F5 and Enter in the folio box all reach the same BuscarVentas.
        /// </summary>
        private void btnBuscar_Click(object sender, EventArgs e) => BuscarVentas();

        private void BuscarVentas()
        {
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("BuscarVentas",
                    @"C:\ixrizo-inst\IxriZo\Ventas\BuscarTicketFrm.cs"))
                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = cnn;

                    // Parámetros de fecha
                    bool filtrarFechaD = dtFechaDesde.EditValue != null && dtFechaDesde.EditValue != DBNull.Value;
                    if (filtrarFechaD)
                        cmd.Parameters.AddWithValue("@FechaDesde", Convert.ToDateTime(dtFechaDesde.EditValue).Date);

                    bool filtrarFechaH = dtFechaHasta.EditValue != null && dtFechaHasta.EditValue != DBNull.Value;
                    if (filtrarFechaH)
                        cmd.Parameters.AddWithValue("@FechaHasta", Convert.ToDateTime(dtFechaHasta.EditValue).Date);

                    // Filtro de folio
                    string filtroFolio = txtFolio.Text.Trim();
                    string filtroExistente = null;
                    // The folio clause is built from what FolioVentaBusquedaSql detects on this
                    // connection, for alias "v" and parameter @Folio. The typed text is bound
                    // through TextoBusqueda.ParametroLikeContiene.
                    if (!string.IsNullOrEmpty(filtroFolio))
                    {
                        filtroExistente = FolioVentaBusquedaSql.Clausula(
                            FolioVentaBusquedaSql.Detectar(cnn), "v", "@Folio");
                        cmd.Parameters.AddWithValue("@Folio", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(filtroFolio));
                    }

                    // Filtro de tienda
                    bool filtrarTienda = false;
                    if (cmbTienda.SelectedIndex > 0)
                    {
                        var selTienda = cmbTienda.Text;
                        int sep = selTienda.IndexOf('-');
                        // When there is no dash, the whole text is parsed without trimming. If
                        // parsing fails, the store filter is quietly dropped instead of raising an
                        // error.
                        if (int.TryParse(sep > 0 ? selTienda.Substring(0, sep).Trim() : selTienda, out int idT))
                        {
                            filtrarTienda = true;
                            cmd.Parameters.AddWithValue("@IdTienda", idT);
                        }
                    }

                    // Filtro de caja
                    bool filtrarCaja = false;
                    var cajaElegida = CajaElegida;
                    // CajaElegida is null for "(Todas)" or when the register column is missing. An
                    // id of 0 or less is also not filtered.
                    if (cajaElegida != null && cajaElegida.IdCaja > 0)
                    {
                        filtrarCaja = true;
                        cmd.Parameters.AddWithValue("@IdCaja", cajaElegida.IdCaja);
                    }

                    // Filtro de cajero
                    bool filtrarCajero = !string.IsNullOrEmpty(txtCajero.Text.Trim());
                    if (filtrarCajero)
                        cmd.Parameters.AddWithValue("@Cajero", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(txtCajero.Text.Trim()));

                    // Each flag must be true exactly when its parameter was added above, so the
                    // generated SQL and the parameter list match. The last two arguments are
                    // values read from the same open connection.
                    cmd.CommandText = BusquedaTicketsSql.Reimprimir(
                        filtrarFechaD, filtrarFechaH, filtroExistente, filtrarTienda, filtrarCaja, filtrarCajero,
                        BusquedaTicketsSql.CandadoDeLaSesion(cnn),
                        CancelacionVentaPendienteService.TablaExiste(cnn));

                    var dt = new DataTable("Ventas");
                    // The adapter uses the connection that is already open. If Fill throws, the
                    // grid keeps its previous results, because DataSource is assigned only
                    // afterwards.
                    new SqlDataAdapter(cmd).Fill(dt);

                    // Once bound, DataSource is non-null even for an empty table, so the "presione
                    // Consultar" prompt stops painting.
                    gridControlVentas.DataSource = dt;

                    // Configurar columnas solo la primera vez
                    if (!_columnasVentasConfiguradas && gridViewVentas.Columns.Count > 0)
                    {
                        ConfigurarColumnasVentas();
                        _columnasVentasConfiguradas = true;
                    }

                    var alcance = TextoAlcance();
                    // Example: 5 rows with only the store "3 - Norte" chosen gives "5 venta(s)
                    // encontrada(s) — Solo en Norte. Cambie los filtros de arriba para ver otras."
                    lblResultados.Text = $"{dt.Rows.Count} venta(s) encontrada(s)" +
                        (alcance.Length > 0 ? " — " + alcance : "");

                    // Limpiar detalle
                    gridControlDetalle.DataSource = null;
                    // The detail grid is unbound, so its column setup must be applied again on the
                    // next binding.
                    _columnasDetalleConfiguradas = false;

                    // Si hay resultados, seleccionar la primera fila y cargar detalle
                    if (gridViewVentas.RowCount > 0)
                    {
                        // Focusing row 0 may raise FocusedRowChanged. The direct call below covers
                        // the case where focus is already on row 0 and no change event fires.
                        gridViewVentas.FocusedRowHandle = 0;
                        CargarDetalle();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is recorded and shown, and the form stays open with its earlier state.
                Diagnostico.ErroresUi.Registrar("BuscarTicketFrm.BuscarVentas", ex);
                XtraMessageBox.Show("Error al buscar ventas: " + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Configuración de columnas ──────────────────────────
        private void ConfigurarColumnasVentas()
        {
            // IdVenta is hidden but stays in the row, because the detail, print and send actions
            // read it from the focused row.
            ConfigurarColumna(gridViewVentas, "IdVenta", "", 0, false);
            ConfigurarColumna(gridViewVentas, "Folio", "Folio", 120, true);
            ConfigurarColumna(gridViewVentas, "Fecha", "Fecha", 90, true, "dd/MM/yyyy");
            ConfigurarColumna(gridViewVentas, "Hora", "Hora", 70, true);
            ConfigurarColumna(gridViewVentas, "Cliente", "Cliente", 200, true);
            ConfigurarColumna(gridViewVentas, "Tienda", "Tienda", 120, true);
            ConfigurarColumna(gridViewVentas, "Cajero", "Cajero", 120, true);
            ConfigurarColumna(gridViewVentas, "Subtotal", "Subtotal", 90, true, "N2");
            ConfigurarColumna(gridViewVentas, "Descuento", "Descuento", 80, true, "N2");
            ConfigurarColumna(gridViewVentas, "IVA", "IVA", 80, true, "N2");
            ConfigurarColumna(gridViewVentas, "Total", "Total", 100, true, "N2");
            ConfigurarColumna(gridViewVentas, "Estado", "Estado", 160, true);

            // Footer con total sumado
            var totCol = gridViewVentas.Columns["Total"];
            if (totCol != null)
            {
                totCol.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                totCol.SummaryItem.DisplayFormat = "Total: {0:N2}";
            }
        }

        private void ConfigurarColumnasDetalle()
        {
            ConfigurarColumna(gridViewDetalle, "IdVenta", "", 0, false);
            ConfigurarColumna(gridViewDetalle, "IdArticulo", "", 0, false);
            ConfigurarColumna(gridViewDetalle, "Linea", "#", 40, true);
            ConfigurarColumna(gridViewDetalle, "ArticuloClave", "SKU", 100, true);
            ConfigurarColumna(gridViewDetalle, "ArticuloNombre", "Artículo", 280, true);
            ConfigurarColumna(gridViewDetalle, "Cantidad", "Cantidad", 80, true, "N2");
            ConfigurarColumna(gridViewDetalle, "PrecioUnitario", "Precio Unit.", 100, true, "N2");
            ConfigurarColumna(gridViewDetalle, "Descuento", "Descuento", 80, true, "N2");
            ConfigurarColumna(gridViewDetalle, "Subtotal", "Subtotal", 90, true, "N2");
            ConfigurarColumna(gridViewDetalle, "IVA", "IVA", 80, true, "N2");
            ConfigurarColumna(gridViewDetalle, "Total", "Total", 100, true, "N2");
        }

        private static void ConfigurarColumna(DevExpress.XtraGrid.Views.Grid.GridView view,
            string fieldName, string caption, int width, bool visible, string format = "")
        {
            var col = view.Columns[fieldName];
            // A field missing from the result set is skipped, so a query returning fewer columns
            // does not fail here.
            if (col == null) return;

            col.Caption = caption;
            col.Width = width;
            col.Visible = visible;

            if (!string.IsNullOrEmpty(format))
            {
                // A format starting with "N" or "C" is treated as numeric, for example "N2". Any
                // other non-empty format is treated as a date, for example "dd/MM/yyyy". An empty
                // format leaves the column's default display.
                if (format.StartsWith("N") || format.StartsWith("C"))
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = format;
                }
                else
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                    col.DisplayFormat.FormatString = format;
                }
            }
        }

        // ── Selección de fila → cargar detalle ────────────────
        private void gridViewVentas_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e) =>
            CargarDetalle();

        private void CargarDetalle()
        {
            // A negative handle means no row is focused, so the detail grid is emptied.
            if (gridViewVentas.FocusedRowHandle < 0)
            {
                gridControlDetalle.DataSource = null;
                return;
            }

            var idVentaObj = gridViewVentas.GetFocusedRowCellValue("IdVenta");
            // With no sale id there is nothing to query, and the detail grid is left as it is.
            if (idVentaObj == null || idVentaObj == DBNull.Value) return;
            int idVenta = Convert.ToInt32(idVentaObj);

            try
            {
                // The LEFT JOIN keeps lines whose article is missing from Articulos. Their name
                // falls back to the line's own description, and the key falls back to an empty
                // string.
                using (var cnn = SqlConnectionFactory.OpenNew("CargarDetalle",
                    @"C:\ixrizo-inst\IxriZo\Ventas\BuscarTicketFrm.cs"))
                using (var cmd = new SqlCommand(@"
                    SELECT dv.IdVenta, dv.Linea, dv.IdArticulo,
                           ISNULL(a.Clave, '')  AS ArticuloClave,
                           ISNULL(a.Nombre, dv.Descripcion) AS ArticuloNombre,
                           dv.Cantidad, dv.PrecioUnitario, dv.Descuento,
                           dv.Subtotal, dv.IVA, dv.Total
                    FROM DetalleVentas dv
                    LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo
                    WHERE dv.IdVenta = @IdVenta
                    ORDER BY dv.Linea", cnn))
                {
                    cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                    var dt = new DataTable("Detalle");
                    new SqlDataAdapter(cmd).Fill(dt);

                    gridControlDetalle.DataSource = dt;

                    // Same one-time setup as the sales grid. The flag is reset by each search and
                    // by Limpiar.
                    if (!_columnasDetalleConfiguradas && gridViewDetalle.Columns.Count > 0)
                    {
                        ConfigurarColumnasDetalle();
                        _columnasDetalleConfiguradas = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed detail load is recorded and shown, but the sales list stays usable.
                Diagnostico.ErroresUi.Registrar("BuscarTicketFrm.CargarDetalle", ex);
                XtraMessageBox.Show("Error al cargar detalle: " + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // doble click = reimprimir
        private void gridViewVentas_DoubleClick(object sender, EventArgs e) => ReimprimirSeleccionado();

        /// <summary>
        /// Double-clicking a row and this button reach the same reprint path.
        /// </summary>
        private void btnReimprimir_Click(object sender, EventArgs e) => ReimprimirSeleccionado();

        private void ReimprimirSeleccionado()
        {
            if (gridViewVentas.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione una venta para reimprimir",
                                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var estado = gridViewVentas.GetFocusedRowCellValue("Estado")?.ToString() ?? "";
            // Only the exact state text "Cancelada" asks for confirmation. Answering No stops
            // before anything is read or printed.
            if (estado == "Cancelada")
            {
                var confirm = XtraMessageBox.Show(
                    "Esta venta está cancelada. ¿Desea reimprimir de todos modos?",
                    "Venta Cancelada", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm == DialogResult.No) return;
            }

            // Header amounts come from the grid row, while the lines are read from the database
            // again below.
            int idVenta = Convert.ToInt32(gridViewVentas.GetFocusedRowCellValue("IdVenta"));
            var folioVenta  = gridViewVentas.GetFocusedRowCellValue("Folio")?.ToString() ?? "";
            var subtotal    = Convert.ToDecimal(gridViewVentas.GetFocusedRowCellValue("Subtotal"));
            var descuento   = Convert.ToDecimal(gridViewVentas.GetFocusedRowCellValue("Descuento"));
            var iva         = Convert.ToDecimal(gridViewVentas.GetFocusedRowCellValue("IVA"));
            var total       = Convert.ToDecimal(gridViewVentas.GetFocusedRowCellValue("Total"));

            // Fecha y hora exactas de la venta: siempre se vuelven a leer con la misma
            // función que arma el ticket, para que la reimpresión coincida con el original.
            var fechaHora = TicketPrintService.LeerFechaHoraVenta(idVenta);
            // An empty result means the reader found no timestamp, so the grid's Fecha and Hora
            // are used instead.
            if (fechaHora.Length == 0)
            {
                var fechaVenta = gridViewVentas.GetFocusedRowCellValue("Fecha");
                var horaVenta = gridViewVentas.GetFocusedRowCellValue("Hora");
                if (fechaVenta is DateTime fh)
                {
                    // Si Fecha ya trae hora, se respeta; si el componente de tiempo
                    // es cero se combina con la columna Hora.
                    if (fh.TimeOfDay == TimeSpan.Zero && horaVenta is TimeSpan ts)
                        fh = fh.Date + ts;
                    // Example: Fecha at midnight and Hora 13:45 combine into that day at 13:45
                    // before formatting. A Fecha that already has a time is kept as is.
                    fechaHora = TicketPrintService.FechaHoraTicket(fh);
                }
                else
                {
                    // A non-DateTime Fecha is printed as its raw text, or as an empty string when
                    // null.
                    fechaHora = fechaVenta?.ToString() ?? "";
                }
            }

            // The cashier shown in the list takes priority. LeerDatosVenta's cashier is used only
            // when this one is blank.
            var cajero = gridViewVentas.GetFocusedRowCellValue("Cajero")?.ToString() ?? "";

            try
            {
                // The column checks, the line query, the kit expansion and the restaurant lookup
                // all share this one connection.
                using (var cnn = SqlConnectionFactory.OpenNew("ReimprimirSeleccionado",
                    @"C:\ixrizo-inst\IxriZo\Ventas\BuscarTicketFrm.cs"))
                {
                    // Cantidad vendida en UNIDAD AUXILIAR: se toma de movimientos_inventario
                    // (origen NotaVenta) y/o de DetalleVentas.CantidadAuxiliar, según las
                    // columnas que existan en la base.
                    var exprsCantAux = new System.Collections.Generic.List<string>();
                    // Each source of auxiliary quantity that exists in this database adds one
                    // expression. ConstruirSelCantAux then combines them. With neither source, the
                    // column comes out as NULL.
                    if (ColumnaExiste(cnn, "movimientos_inventario", "cantidad_auxiliar"))
                        exprsCantAux.Add("(SELECT SUM(ISNULL(m.cantidad_auxiliar,0)) FROM dbo.movimientos_inventario m " +
                                         "WHERE m.id_documento = dv.IdVenta AND m.origen_documento = 'NotaVenta' " +
                                         "AND m.id_articulo = dv.IdArticulo)");
                    if (ColumnaExiste(cnn, "DetalleVentas", "CantidadAuxiliar"))
                        exprsCantAux.Add("dv.CantidadAuxiliar");
                    // When both sources exist, movimientos_inventario is checked first because it
                    // was added to the list first.
                    string selCantAux = ConstruirSelCantAux(exprsCantAux);

                    // Descuento por volumen de la línea, si la columna existe.
                    var selDescVol = ColumnaExiste(cnn, "DetalleVentas", "DescuentoVolumen")
                        ? "ISNULL(dv.DescuentoVolumen, 0)"
                        : "CAST(0 AS DECIMAL(18,4))";
                    // Observación de la línea, si la columna existe.
                    var selObservacion = ColumnaExiste(cnn, "DetalleVentas", "Observacion")
                        ? "ISNULL(dv.Observacion, '')"
                        : "CAST('' AS NVARCHAR(300))";

                    // Unlike CargarDetalle, the name here prefers the line's own trimmed
                    // description and uses the catalog name only when that description is blank.
                    // The interpolated pieces are the fixed expressions chosen above.
                    using (var cmd = new SqlCommand($@"
                    SELECT dv.IdVenta, dv.Linea, dv.IdArticulo,
                           ISNULL(a.Clave, '') AS ArticuloClave,
                           COALESCE(NULLIF(LTRIM(RTRIM(dv.Descripcion)), ''), a.Nombre, '') AS ArticuloNombre,
                           dv.Cantidad, dv.PrecioUnitario, dv.Descuento,
                           dv.Subtotal, dv.IVA, dv.Total,
                           {selCantAux} AS CantidadAuxiliar,
                           {selDescVol} AS DescuentoVolumen,
                           {selObservacion} AS Observacion
                    FROM DetalleVentas dv
                    LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo
                    WHERE dv.IdVenta = @IdVenta
                    ORDER BY dv.Linea", cnn))
                    {
                        cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                        var dtDetalle = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dtDetalle);
                        // The detail table goes to KitVentaService.AgregarComponentesAlDetalle
                        // with the connection and sale id before it is printed.
                        KitVentaService.AgregarComponentesAlDetalle(cnn, null, idVenta, dtDetalle);

                        // Lo realmente cobrado se lee de Pagos; si no hay pagos, se toma el total.
                        decimal pagado = total;          // si no hay pagos, se toma el total
                        try
                        {
                            using (var cmdPago = new SqlCommand(
                                "SELECT ISNULL(SUM(Monto), 0) FROM Pagos WHERE IdVenta = @IdVenta", cnn))
                            {
                                cmdPago.Parameters.AddWithValue("@IdVenta", idVenta);
                                var p = cmdPago.ExecuteScalar();
                                if (p != null && p != DBNull.Value) pagado = Convert.ToDecimal(p);
                            }
                        }
                        catch { pagado = total; }
                        decimal cambio = Math.Max(0, pagado - total);

                        // IEPS cobrado en la venta; se descuenta del IVA impreso.
                        decimal iepsReimpresion = TicketPrintService.LeerIepsVenta(idVenta);

                        // Caja, Cajero y Vendedor se releen de la venta; el cajero de la
                        // lista se respeta si viene.
                        var datos = TicketPrintService.LeerDatosVenta(idVenta, total);

                        // Servicios de restaurante (mesa, comensales, mesero, cuenta,
                        // propina, operaciones), para que la reimpresión no pierda el
                        // bloque de un ticket de restaurante.
                        string encabezadoRestaurante =
                            IxriZo.Restaurante.TicketRestauranteDatos.Completar(cnn, idVenta, dtDetalle,
                                                                                datos.Observaciones, soloSiEsDeComanda: true);
                        // Códigos de recarga de la venta.
                        encabezadoRestaurante = IxriZo.Recargas.CodigosRecargaImpresion.Unir(
                            encabezadoRestaurante,
                            IxriZo.Recargas.CodigosRecargaImpresion.ParaReimpresion(this, idVenta));

                        var printService = new TicketPrintService();
                        // The printed IVA has the sale's IEPS taken off and is never negative; for
                        // example, IVA 160 and IEPS 40 print as 120. IEPS is passed as the last
                        // argument. The paid amount and change printed come from LeerDatosVenta.
                        printService.ImprimirNotaVenta(
                            folioVenta,
                            fechaHora,
                            datos.Caja,
                            string.IsNullOrWhiteSpace(cajero) ? datos.Cajero : cajero,
                            subtotal,
                            descuento,
                            Math.Max(0, iva - iepsReimpresion),
                            total,
                            datos.Pagado,
                            datos.Cambio,
                            dtDetalle,
                            "",
                            encabezadoRestaurante,
                            idVenta,
                            datos.Vendedor,
                            iepsReimpresion);

                        // Ofrece reimprimir los pagarés de la venta.
                        OfrecerReimprimirPagares(idVenta, folioVenta);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from the column checks through printing lands here. The pagaré offer
                // is then skipped.
                Diagnostico.ErroresUi.Registrar("BuscarTicketFrm.ReimprimirSeleccionado", ex);
                XtraMessageBox.Show("Error al reimprimir ticket: " + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reimpresión de pagarés desde el mostrador. Reimprimir no afecta el adeudo, pero
        /// debe ser una decisión CONSCIENTE: por eso se pregunta y cada reimpresión queda
        /// registrada.
        /// </summary>
        private void OfrecerReimprimirPagares(int idVenta, string folioVenta)
        {
            try
            {
                // Cancelled pagarés are excluded. If none remain, the method returns without
                // asking anything.
                var pagares = IxriZo.Pagares.PagareService.ObtenerPorVenta(idVenta)
                    .Where(p => !p.Cancelado)
                    .ToList();
                if (pagares.Count == 0)
                    return;

                // The totals cover only the pagarés that are not cancelled. The currency shown is
                // taken from the first one.
                decimal importeTotal = pagares.Sum(p => p.Documento.Importe);
                string   folios      = string.Join(", ", pagares.Select(p => p.Documento.Folio));
                int      reimpresas  = pagares.Sum(p => p.Reimpresiones);

                string aviso =
                    $"La venta {folioVenta} tiene {pagares.Count} pagaré(s) asociado(s):\n\n" +
                    $"    Folio(s): {folios}\n" +
                    $"    Importe total: {importeTotal:N2} {pagares[0].Documento.Moneda}\n\n" +
                    "¿Reimprimir también el (los) pagaré(s)?\n\n" +
                    "AVISO: cada pagaré se FIRMA. Dos originales firmados por el mismo adeudo son dos " +
                    "títulos cobrables, así que el sistema deja registro de cada reimpresión.";
                // The earlier reprint count is summed over the whole set and shown only when it is
                // greater than zero.
                if (reimpresas > 0)
                    aviso += $"\n\nEsta serie ya se ha reimpreso {reimpresas} vez(veces).";

                // The default button is No (Button2), so pressing Enter on the dialog does not
                // reprint.
                if (DevExpress.XtraEditors.XtraMessageBox.Show(aviso, "Pagarés de esta venta",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                var documentos = pagares.Select(p => p.Documento).ToList();
                // All documents are printed in one batch, labelled with the sale's folio.
                new IxriZo.Impresion.PagarePrintService().ImprimirLote(documentos, null, folioVenta);

                foreach (var p in pagares)
                {
                    // Each reprint is recorded on its own. A failed record is logged for that
                    // pagaré and the loop goes on with the rest.
                    try { IxriZo.Pagares.PagareService.RegistrarReimpresion(p.IdPagare); }
                    catch (Exception exLog)
                    {
                        AppLogger.Error(
                            $"[BuscarTicketFrm] pagaré {p.Documento.Folio} reimpreso pero NO se pudo registrar la reimpresión.",
                            exLog);
                    }
                }
            }
            catch (Exception ex)
            {
                // This message says the ticket was already printed. That holds because this method
                // runs only after ImprimirNotaVenta returned.
                Diagnostico.ErroresUi.Registrar("BuscarTicketFrm.OfrecerReimprimirPagares", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "El ticket se reimprimió, pero no se pudo reimprimir el pagaré:\n" + ex.Message,
                    "Pagaré", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The table name gets the "dbo." prefix, and both names are sent as parameters. Any error
        /// counts as "column absent", so the reprint query falls back to a constant.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Arma la expresión SQL que devuelve la cantidad en unidad auxiliar de la partida.
        /// Con varias fuentes hace un coalesce ignorando los ceros; con una sola la usa
        /// tomando el cero como NULL; sin ninguna devuelve NULL.
        /// </summary>
        internal static string ConstruirSelCantAux(System.Collections.Generic.List<string> exprs)
        {
            // Example with two sources: COALESCE(NULLIF(movement sum, 0),
            // NULLIF(dv.CantidadAuxiliar, 0)). A movement sum of 0 with a column value of 2.5
            // gives 2.5; if both are zero, the result is NULL.
            if (exprs == null || exprs.Count == 0) return "CAST(NULL AS DECIMAL(18,4))";
            if (exprs.Count == 1) return "CAST(NULLIF(" + exprs[0] + ", 0) AS DECIMAL(18,4))";
            var cadena = string.Join(", ", exprs.ConvertAll(e => "NULLIF(" + e + ", 0)"));
            return "CAST(COALESCE(" + cadena + ") AS DECIMAL(18,4))";
        }

        // ── Botones ────────────────────────────────────────────
        private void btnLimpiar_Click(object sender, EventArgs e)
        {
            // Unbinding both grids brings back the "presione Consultar" prompt. Resetting the
            // flags makes the next binding configure columns again.
            var ahora = HorarioSistema.Ahora();
            dtFechaDesde.EditValue = ahora.Date;
            dtFechaHasta.EditValue = ahora.Date;
            txtFolio.Text = "";
            txtCajero.Text = "";
            gridControlVentas.DataSource = null;
            gridControlDetalle.DataSource = null;
            _columnasVentasConfiguradas = false;
            _columnasDetalleConfiguradas = false;
            // Reaplicar la preselección: la tienda y la caja son datos "de esta
            // terminal" y limpiar el formulario no los quita.
            PreseleccionarTiendaYCajaDeEstaTerminal();
            txtFolio.Focus();
        }

        /// <summary>
        /// Escape and this button both close the form.
        /// </summary>
        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>Texto del combo sin el id: de "3 - Nombre" deja "Nombre".</summary>
        internal static string TextoSinId(string texto)
        {
            // "3 - Norte" gives "Norte". "(Todas)" has no dash and is returned trimmed, and null
            // becomes an empty string. Only the first dash splits the text, so "4 - Sur-Centro"
            // gives "Sur-Centro".
            int guion = (texto ?? string.Empty).IndexOf('-');
            if (guion <= 0) return (texto ?? string.Empty).Trim();
            return texto.Substring(guion + 1).Trim();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and wires all controls. The Controls.Add order sets the docking: WinForms docks
        /// the last-added control first, so pnlFiltros sits at the very top, then pnlAcciones, then
        /// lblResultados, and the split fills the rest. Both combos disable free typing, so their
        /// text is always an item in the parsed "id - Nombre" layout. KeyPreview lets the form's
        /// KeyDown see F5, Enter and Escape.
        /// </summary>
        private void InitializeComponent()
        {
            lblFechaDesde = new DevExpress.XtraEditors.LabelControl();
            dtFechaDesde = new DevExpress.XtraEditors.DateEdit();
            lblFechaHasta = new DevExpress.XtraEditors.LabelControl();
            dtFechaHasta = new DevExpress.XtraEditors.DateEdit();
            lblFolio = new DevExpress.XtraEditors.LabelControl();
            txtFolio = new DevExpress.XtraEditors.TextEdit();
            lblTienda = new DevExpress.XtraEditors.LabelControl();
            cmbTienda = new DevExpress.XtraEditors.ComboBoxEdit();
            lblCaja = new DevExpress.XtraEditors.LabelControl();
            cmbCaja = new DevExpress.XtraEditors.ComboBoxEdit();
            lblCajero = new DevExpress.XtraEditors.LabelControl();
            txtCajero = new DevExpress.XtraEditors.TextEdit();
            btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            btnLimpiar = new DevExpress.XtraEditors.SimpleButton();
            btnReimprimir = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            splitContainerControl1 = new DevExpress.XtraEditors.SplitContainerControl();
            gridControlVentas = new DevExpress.XtraGrid.GridControl();
            gridViewVentas = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridControlDetalle = new DevExpress.XtraGrid.GridControl();
            gridViewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblResultados = new DevExpress.XtraEditors.LabelControl();
            pnlFiltros = new System.Windows.Forms.FlowLayoutPanel();
            pnlAcciones = new System.Windows.Forms.FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCajero.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControlVentas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewVentas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControlDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).BeginInit();
            pnlFiltros.SuspendLayout();
            pnlAcciones.SuspendLayout();
            SuspendLayout();
            //
            // pnlFiltros
            //
            pnlFiltros.AutoSize = true;
            pnlFiltros.Controls.Add(lblFechaDesde);
            pnlFiltros.Controls.Add(dtFechaDesde);
            pnlFiltros.Controls.Add(lblFechaHasta);
            pnlFiltros.Controls.Add(dtFechaHasta);
            pnlFiltros.Controls.Add(lblFolio);
            pnlFiltros.Controls.Add(txtFolio);
            pnlFiltros.Controls.Add(lblTienda);
            pnlFiltros.Controls.Add(cmbTienda);
            pnlFiltros.Controls.Add(lblCaja);
            pnlFiltros.Controls.Add(cmbCaja);
            pnlFiltros.Controls.Add(lblCajero);
            pnlFiltros.Controls.Add(txtCajero);
            pnlFiltros.Dock = DockStyle.Top;
            pnlFiltros.Name = "pnlFiltros";
            pnlFiltros.Padding = new Padding(9, 9, 9, 0);
            //
            // pnlAcciones
            //
            pnlAcciones.AutoSize = true;
            pnlAcciones.Controls.Add(btnBuscar);
            pnlAcciones.Controls.Add(btnLimpiar);
            pnlAcciones.Controls.Add(btnReimprimir);
            pnlAcciones.Controls.Add(btnCerrar);
            pnlAcciones.Dock = DockStyle.Top;
            pnlAcciones.Name = "pnlAcciones";
            pnlAcciones.Padding = new Padding(9, 3, 9, 0);
            //
            // lblFechaDesde
            //
            lblFechaDesde.Margin = new Padding(3, 7, 3, 3);
            lblFechaDesde.Name = "lblFechaDesde";
            lblFechaDesde.Text = "Fecha Desde:";
            //
            // dtFechaDesde
            //
            dtFechaDesde.EditValue = null;
            dtFechaDesde.Margin = new Padding(3, 3, 12, 3);
            dtFechaDesde.Name = "dtFechaDesde";
            dtFechaDesde.Size = new Size(120, 20);
            dtFechaDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtFechaDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtFechaDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtFechaDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtFechaDesde.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            dtFechaDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtFechaDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            //
            // lblFechaHasta
            //
            lblFechaHasta.Margin = new Padding(3, 7, 3, 3);
            lblFechaHasta.Name = "lblFechaHasta";
            lblFechaHasta.Text = "Hasta:";
            //
            // dtFechaHasta
            //
            dtFechaHasta.EditValue = null;
            dtFechaHasta.Margin = new Padding(3, 3, 12, 3);
            dtFechaHasta.Name = "dtFechaHasta";
            dtFechaHasta.Size = new Size(120, 20);
            dtFechaHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtFechaHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtFechaHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtFechaHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtFechaHasta.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            dtFechaHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtFechaHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            //
            // lblFolio
            //
            lblFolio.Margin = new Padding(3, 7, 3, 3);
            lblFolio.Name = "lblFolio";
            lblFolio.Text = "Folio:";
            //
            // txtFolio
            //
            txtFolio.Margin = new Padding(3, 3, 12, 3);
            txtFolio.Name = "txtFolio";
            txtFolio.Size = new Size(150, 20);
            //
            // lblTienda
            //
            lblTienda.Margin = new Padding(3, 7, 3, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.Text = "Tienda:";
            //
            // cmbTienda
            //
            cmbTienda.Margin = new Padding(3, 3, 12, 3);
            cmbTienda.Name = "cmbTienda";
            cmbTienda.Size = new Size(170, 20);
            cmbTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            //
            // lblCaja
            //
            lblCaja.Margin = new Padding(3, 7, 3, 3);
            lblCaja.Name = "lblCaja";
            lblCaja.Text = "Caja:";
            //
            // cmbCaja
            //
            cmbCaja.Margin = new Padding(3, 3, 12, 3);
            cmbCaja.Name = "cmbCaja";
            cmbCaja.Size = new Size(110, 20);
            cmbCaja.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbCaja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            //
            // lblCajero
            //
            lblCajero.Margin = new Padding(3, 7, 3, 3);
            lblCajero.Name = "lblCajero";
            lblCajero.Text = "Cajero:";
            //
            // txtCajero
            //
            txtCajero.Margin = new Padding(3, 3, 12, 3);
            txtCajero.Name = "txtCajero";
            txtCajero.Size = new Size(140, 20);
            //
            // btnBuscar
            //
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(90, 28);
            btnBuscar.Text = "Consultar";
            btnBuscar.Click += btnBuscar_Click;
            //
            // btnLimpiar
            //
            btnLimpiar.Name = "btnLimpiar";
            btnLimpiar.Size = new Size(90, 28);
            btnLimpiar.Text = "Limpiar";
            btnLimpiar.Click += btnLimpiar_Click;
            //
            // btnReimprimir
            //
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new Size(110, 28);
            btnReimprimir.Text = "Reimprimir";
            btnReimprimir.Click += btnReimprimir_Click;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(90, 28);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // lblResultados
            //
            lblResultados.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResultados.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResultados.Dock = DockStyle.Top;
            lblResultados.Name = "lblResultados";
            lblResultados.Padding = new Padding(12, 3, 12, 6);
            lblResultados.Text = "";
            //
            // splitContainerControl1
            //
            splitContainerControl1.Dock = DockStyle.Fill;
            splitContainerControl1.Name = "splitContainerControl1";
            splitContainerControl1.Horizontal = false;
            splitContainerControl1.SplitterPosition = 280;
            splitContainerControl1.Panel1.Text = "Ventas";
            splitContainerControl1.Panel2.Text = "Detalle";
            //
            // gridControlVentas
            //
            gridControlVentas.Dock = DockStyle.Fill;
            gridControlVentas.MainView = gridViewVentas;
            gridControlVentas.Name = "gridControlVentas";
            gridControlVentas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewVentas });
            splitContainerControl1.Panel1.Controls.Add(gridControlVentas);
            //
            // gridViewVentas
            //
            gridViewVentas.GridControl = gridControlVentas;
            gridViewVentas.Name = "gridViewVentas";
            gridViewVentas.OptionsBehavior.Editable = false;
            gridViewVentas.OptionsBehavior.ReadOnly = true;
            gridViewVentas.OptionsView.ShowGroupPanel = false;
            gridViewVentas.OptionsView.ShowFooter = true;
            gridViewVentas.FocusedRowChanged += gridViewVentas_FocusedRowChanged;
            gridViewVentas.DoubleClick += gridViewVentas_DoubleClick;
            //
            // gridControlDetalle
            //
            gridControlDetalle.Dock = DockStyle.Fill;
            gridControlDetalle.MainView = gridViewDetalle;
            gridControlDetalle.Name = "gridControlDetalle";
            gridControlDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewDetalle });
            splitContainerControl1.Panel2.Controls.Add(gridControlDetalle);
            //
            // gridViewDetalle
            //
            gridViewDetalle.GridControl = gridControlDetalle;
            gridViewDetalle.Name = "gridViewDetalle";
            gridViewDetalle.OptionsBehavior.Editable = false;
            gridViewDetalle.OptionsBehavior.ReadOnly = true;
            gridViewDetalle.OptionsView.ShowGroupPanel = false;
            //
            // BuscarTicketFrm
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(975, 572);
            Controls.Add(splitContainerControl1);
            Controls.Add(lblResultados);
            Controls.Add(pnlAcciones);
            Controls.Add(pnlFiltros);
            MinimizeBox = false;
            MaximizeBox = true;
            Name = "BuscarTicketFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reimprimir un ticket";
            Load += BuscarTicketFrm_Load;
            KeyPreview = true;
            KeyDown += BuscarTicketFrm_KeyDown;
            ((System.ComponentModel.ISupportInitialize)dtFechaDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFechaHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCajero.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel1).EndInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel2).EndInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControlVentas).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewVentas).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControlDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).EndInit();
            pnlFiltros.ResumeLayout(false);
            pnlFiltros.PerformLayout();
            pnlAcciones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
