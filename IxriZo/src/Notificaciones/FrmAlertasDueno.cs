/*
 * Lets the owner set up alerts to be sent over Telegram, email or WhatsApp. It saves the Telegram
 * bot token through AlertasService and adds, toggles and deletes rows in dbo.AlertasReglas. It
 * also sends a test message and shows the 50 newest rows of dbo.AlertasPendientes, with buttons to
 * dispatch the queue or retry failed alerts. On load the store list is read first, then Refrescar
 * fills both grids and the status line, and the token status is read only if both steps succeed.
 * The _tiendas dictionary filled at load is what the rules grid uses to show store names. Each
 * rule or queue action reloads the grids through Refrescar after it succeeds.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Notificaciones
{
    /// <summary>
    /// Alertas al dueño por tres canales: Telegram, correo y WhatsApp.
    /// Guarda el token del bot de Telegram sin volver a mostrarlo, da de alta
    /// reglas por evento (con umbral de monto y tienda opcionales), permite
    /// probar un destinatario y muestra la cola de envíos con su estado.
    /// Todas las consultas viajan con parámetros.
    /// </summary>
    public sealed class FrmAlertasDueno : XtraForm
    {
        /// <summary>
        /// Used as the window caption and as the title of most message boxes.
        /// </summary>
        private const string Titulo = "Alertas al dueño";

        /// <summary>
        /// InitializeComponent does not create this container, so it stays null and Dispose skips
        /// it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblTelegram;
        private System.Windows.Forms.FlowLayoutPanel flpToken;
        private DevExpress.XtraEditors.TextEdit txtToken;
        private DevExpress.XtraEditors.SimpleButton btnGuardarToken;
        private DevExpress.XtraEditors.LabelControl lblEstadoTg;
        private DevExpress.XtraEditors.LabelControl lblNuevaRegla;
        private System.Windows.Forms.FlowLayoutPanel flpRegla;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaEvento;
        private DevExpress.XtraEditors.LabelControl lblEvento;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEvento;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaCanal;
        private DevExpress.XtraEditors.LabelControl lblCanal;
        private DevExpress.XtraEditors.ComboBoxEdit cmbCanal;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaDestinatario;
        private DevExpress.XtraEditors.LabelControl lblDestinatario;
        private DevExpress.XtraEditors.TextEdit txtDestinatario;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaUmbral;
        private DevExpress.XtraEditors.LabelControl lblUmbral;
        private DevExpress.XtraEditors.TextEdit txtUmbral;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTienda;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.ComboBoxEdit cmbTienda;
        private DevExpress.XtraEditors.SimpleButton btnProbar;
        private DevExpress.XtraEditors.SimpleButton btnAgregar;
        private DevExpress.XtraEditors.LabelControl lblAyudaUmbral;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraEditors.GroupControl grpCola;
        private DevExpress.XtraGrid.GridControl gridCola;
        /// <summary>
        /// Read-only view; its handlers replace event codes with names and colour rows whose
        /// Enviada value is false.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView viewCola;
        private DevExpress.XtraGrid.Columns.GridColumn colColaEvento;
        private DevExpress.XtraGrid.Columns.GridColumn colColaTitulo;
        private DevExpress.XtraGrid.Columns.GridColumn colColaCanal;
        private DevExpress.XtraGrid.Columns.GridColumn colColaDestinatario;
        private DevExpress.XtraGrid.Columns.GridColumn colColaCreada;
        /// <summary>
        /// Its boolean cell value is what viewCola_RowCellStyle checks to colour unsent rows.
        /// </summary>
        private DevExpress.XtraGrid.Columns.GridColumn colColaEnviada;
        private DevExpress.XtraGrid.Columns.GridColumn colColaFechaEnvio;
        private DevExpress.XtraGrid.Columns.GridColumn colColaIntentos;
        private DevExpress.XtraGrid.Columns.GridColumn colColaUltimoError;
        private System.Windows.Forms.FlowLayoutPanel flpColaAcciones;
        private DevExpress.XtraEditors.SimpleButton btnDespachar;
        private DevExpress.XtraEditors.SimpleButton btnReintentar;
        private DevExpress.XtraEditors.GroupControl grpReglas;
        private DevExpress.XtraGrid.GridControl gridReglas;
        private DevExpress.XtraGrid.Views.Grid.GridView viewReglas;
        private DevExpress.XtraGrid.Columns.GridColumn colReglaEvento;
        private DevExpress.XtraGrid.Columns.GridColumn colReglaCanal;
        private DevExpress.XtraGrid.Columns.GridColumn colReglaDestinatario;
        /// <summary>
        /// Gets a currency display format in ConfigurarUi; NULL thresholds show as empty cells.
        /// </summary>
        private DevExpress.XtraGrid.Columns.GridColumn colReglaUmbral;
        /// <summary>
        /// Bound to IdTienda, but the display text is replaced by NombreTienda with a store name or
        /// «Todas las tiendas».
        /// </summary>
        private DevExpress.XtraGrid.Columns.GridColumn colReglaTienda;
        private DevExpress.XtraGrid.Columns.GridColumn colReglaActivo;
        private DevExpress.XtraGrid.Columns.GridColumn colReglaFechaAlta;
        private System.Windows.Forms.FlowLayoutPanel flpReglasAcciones;
        private DevExpress.XtraEditors.SimpleButton btnActivarRegla;
        private DevExpress.XtraEditors.SimpleButton btnEliminarRegla;

        /// <summary>
        /// Store id to name for active stores, rebuilt by CargarTiendas. NombreTienda reads it, so
        /// a rule pointing at a store not in it shows as "Tienda " plus the id.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, string> _tiendas =
            new System.Collections.Generic.Dictionary<int, string>();

        public FrmAlertasDueno()
        {
            // Must run before ConfigurarUi, which styles and fills controls created here.
            InitializeComponent();
            ConfigurarUi();   // antes de cualquier consulta
        }

        #region Ciclo de vida y diseño inicial

        /// <summary>
        /// Applies theme styles and the currency format, fills the event combo, paints the
        /// threshold help, and enables scrolling when the stacked panels do not fit.
        /// </summary>
        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnAgregar);
            TemaTouch.AccionPeligrosa(btnEliminarRegla);

            lblAyudaUmbral.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblAyudaUmbral.Appearance.Options.UseForeColor = true;

            colReglaUmbral.DisplayFormat.FormatType = FormatType.Numeric;
            colReglaUmbral.DisplayFormat.FormatString = "$#,##0.00";

            // Items are added in the same order as AlertasService.Eventos, so the combo index
            // doubles as the array index that EventoSeleccionado reads.
            foreach (var (_, nombre, _) in AlertasService.Eventos)
            {
                cmbEvento.Properties.Items.Add(nombre);
            }
            cmbEvento.SelectedIndex = 0;

            // Replaces the designer's placeholder help text with the text for the event now
            // selected.
            PintarAyudaUmbral();

            // Grupos y listas apilados pueden desbordar la ventana en monitores
            // bajos; esto lo detecta y permite desplazarse.
            IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// Stores are loaded before the grids so that _tiendas already holds names when the rules
        /// grid asks NombreTienda for display text.
        /// </summary>
        private void FrmAlertasDueno_Load(object sender, EventArgs e)
        {
            // On failure CargarTiendas has already shown the error and set the status line, so
            // neither the grids nor the token status are loaded.
            if (!CargarTiendas())
            {
                return;   // ya mostramos el aviso con su folio
            }

            // The token is read only after a successful load; otherwise lblEstadoTg keeps its
            // designer text «Revisando si hay un token guardado…».
            if (Refrescar())
            {
                CargarToken();
            }
        }

        #endregion

        #region Combos y escritura

        /// <summary>
        /// Changing the event changes which amount field the threshold compares against, so the
        /// help text is repainted.
        /// </summary>
        private void cmbEvento_SelectedIndexChanged(object sender, EventArgs e) => PintarAyudaUmbral();

        /// <summary>
        /// Only the shown text changes; the row still holds the raw Evento code and IdTienda, which
        /// ReglaSeleccionada and the database use.
        /// </summary>
        private void viewReglas_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column == colReglaEvento)
            {
                e.DisplayText = NombreEvento(e.Value);
                return;
            }
            if (e.Column == colReglaTienda)
            {
                e.DisplayText = NombreTienda(e.Value);
            }
        }

        /// <summary>
        /// The queue grid only needs the event code translated; the other columns show their stored
        /// values.
        /// </summary>
        private void viewCola_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column == colColaEvento)
            {
                e.DisplayText = NombreEvento(e.Value);
            }
        }

        /// <summary>
        /// Runs for every cell, so a row whose Enviada value is false gets the warning colour
        /// across all its columns.
        /// </summary>
        private void viewCola_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            object enviada = viewCola.GetRowCellValue(e.RowHandle, colColaEnviada);
            // A NULL Enviada arrives as DBNull, which fails the bool pattern and leaves the row
            // uncoloured.
            if (enviada is bool ok && !ok)
            {
                e.Appearance.ForeColor = Helpers.ColorSemantico.Alerta;
                e.Appearance.Options.UseForeColor = true;
            }
        }

        /// <summary>
        /// Rebuilds the store combo as «Todas las tiendas» at index 0 followed by "id — name" items
        /// for active stores ordered by name. It returns false after showing the error if the query
        /// fails.
        /// </summary>
        private bool CargarTiendas()
        {
            try
            {
                cmbTienda.Properties.Items.Clear();
                cmbTienda.Properties.Items.Add("Todas las tiendas");
                _tiendas.Clear();

                using (SqlConnection cn = SqlConnectionFactory.OpenNew(
                           nameof(CargarTiendas), "Notificaciones/FrmAlertasDueno.cs"))
                using (SqlCommand cmd = new SqlCommand(
                           "SELECT IdTienda, Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn))
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The indexer assigns rather than adds, so a repeated id overwrites the
                        // earlier name instead of throwing.
                        _tiendas[dr.GetInt32(0)] = dr.GetString(1);
                        // AgregarRegla parses the id back from the text before " — ", so this
                        // format must stay in step with it. For example "7 — Centro" yields 7.
                        cmbTienda.Properties.Items.Add($"{dr.GetInt32(0)} — {dr.GetString(1)}");
                    }
                }
                // Leaves «Todas las tiendas» selected after each reload.
                cmbTienda.SelectedIndex = 0;
                return true;
            }
            catch (Exception ex)
            {
                // Red de seguridad: sin tiendas disponibles, la pantalla no se
                // usa a medias. Las reglas y la cola dependen de este punto.
                cmbTienda.SelectedIndex = 0;
                // Mostrar returns the folio, which is repeated in the status line so it stays
                // visible after the dialog closes.
                string folio = Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.Tiendas",
                    "No se pudieron consultar las tiendas, las reglas ni la cola de alertas.", ex);
                Estado("Estado: no se pudo consultar (folio " + folio + "). Cierre la ventana y vuelva a abrirla.",
                    Helpers.ColorSemantico.Neutro);
                return false;
            }
        }

        /// <summary>
        /// Only checks whether a token exists; its value is never placed in any control.
        /// </summary>
        private void CargarToken()
        {
            string token = AlertasService.LeerTokenTelegram();
            // A null result means no token is stored; any other value, even an empty one, counts
            // as configured.
            lblEstadoTg.Text = token != null ? "Token configurado ✓" : "Sin token de bot.";
            // Drops the green or red colour that Probar may have set, since this text is not a
            // test result.
            lblEstadoTg.Appearance.Options.UseForeColor = false;
        }

        /// <summary>
        /// Index 1 gives "correo" and 2 gives "whatsapp"; 0, -1 or anything else gives "telegram".
        /// AgregarRegla compares against these exact strings.
        /// </summary>
        private string CanalSeleccionado()
        {
            switch (cmbCanal.SelectedIndex)
            {
                case 1: return "correo";
                case 2: return "whatsapp";
                default: return "telegram";
            }
        }

        /// <summary>
        /// Clamps the index into range, so -1 (nothing selected) picks the first event and, with
        /// four events, an index of 7 picks the fourth.
        /// </summary>
        private (string Codigo, string Nombre, string CampoMonto) EventoSeleccionado()
            => AlertasService.Eventos[Math.Max(0, Math.Min(cmbEvento.SelectedIndex,
                                                           AlertasService.Eventos.Length - 1))];

        /// <summary>Código → nombre del evento, para que la cuadrícula no muestre códigos internos.</summary>
        private static string NombreEvento(object valor)
        {
            // A null value becomes an empty code, and a code with no matching event is shown as
            // is; matching ignores case.
            string codigo = Convert.ToString(valor) ?? string.Empty;
            foreach (var (c, nombre, _) in AlertasService.Eventos)
            {
                if (string.Equals(c, codigo, StringComparison.OrdinalIgnoreCase))
                {
                    return nombre;
                }
            }
            return codigo;
        }

        /// <summary>
        /// NULL means the rule has no store, which is how AgregarRegla saves «Todas las tiendas».
        /// An id of 12 missing from _tiendas shows as "Tienda 12".
        /// </summary>
        private string NombreTienda(object valor)
        {
            if (valor == null || valor == DBNull.Value)
            {
                return "Todas las tiendas";
            }
            int id = Convert.ToInt32(valor);
            return _tiendas.TryGetValue(id, out string nombre) ? nombre : "Tienda " + id;
        }

        /// <summary>
        /// A blank CampoMonto means the event carries no amount, so the help text says the
        /// threshold does not apply; otherwise it names the field being compared.
        /// </summary>
        private void PintarAyudaUmbral()
        {
            var (_, nombre, campo) = EventoSeleccionado();
            lblAyudaUmbral.Text = string.IsNullOrWhiteSpace(campo)
                ? "«" + nombre + "» no trae monto: el umbral no aplica y se avisa siempre que ocurra."
                : "El umbral se compara contra el " + campo + ". Vacío = avisa siempre. "
                  + "Ej.: umbral 500 en «Retiro de efectivo» = avisa retiros desde $500.";
        }

        /// <summary>
        /// Shared by the load, refresh and error paths so the status label always gets its text and
        /// colour together.
        /// </summary>
        private void Estado(string texto, Color color)
        {
            lblEstado.Text = texto;
            lblEstado.Appearance.ForeColor = color;
            lblEstado.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Estado en lenguaje de negocio: canales listos, reglas activas y cola.
        /// Es lo que el dueño revisa antes de confiar en que las alertas sonarán.
        /// </summary>
        private void RefrescarEstado()
        {
            try
            {
                AlertasService.DiagnosticoAlertas d = AlertasService.Diagnosticar();

                // Without the alert tables the other counts mean nothing, so only the migration
                // hint is shown.
                if (!d.TablasListas)
                {
                    Estado("Estado: ✘ faltan las tablas de alertas en esta base (migración V328). "
                        + "Corra Administración → Verificar/Reparar tablas.", Helpers.ColorSemantico.Malo);
                    return;
                }

                // One ✔ or ✘ per channel, followed by the service's detail text for that channel.
                string canales = "Telegram: " + (d.TelegramOk ? "✔" : "✘") + " " + d.TelegramDetalle
                    + "   ·   Correo: " + (d.CorreoOk ? "✔" : "✘") + " " + d.CorreoDetalle
                    + "   ·   WhatsApp: " + (d.WhatsAppOk ? "✔" : "✘") + " " + d.WhatsAppDetalle;

                // The last-send part is added only when a send date exists.
                string movimiento = "Reglas activas: " + d.ReglasActivas + " de " + d.ReglasTotal
                    + "   ·   en cola: " + d.Pendientes
                    + "   ·   sin poder enviarse: " + d.Agotadas
                    + "   ·   enviadas hoy: " + d.EnviadasHoy
                    + (d.UltimoEnvio.HasValue ? "   ·   último envío: " + d.UltimoEnvio.Value.ToString("dd/MM HH:mm") : "");

                // At most one warning is shown, in priority order: active rules on unconfigured
                // channels, then the last error, then having no active rules.
                string aviso = string.Empty;
                if (d.CanalesUsadosSinConfigurar.Count > 0)
                {
                    aviso = "\n✘ Hay reglas activas en " + string.Join(", ", d.CanalesUsadosSinConfigurar)
                        + " y ese canal NO tiene credenciales: esas alertas no salen.";
                }
                else if (!string.IsNullOrWhiteSpace(d.UltimoError))
                {
                    aviso = "\n✘ Último error: " + d.UltimoError;
                }
                else if (d.ReglasActivas == 0)
                {
                    aviso = "\n· Sin reglas activas: no se enviará ninguna alerta.";
                }

                // Red is used only when the warning starts with ✘; the «Sin reglas activas» notice
                // starts with · and keeps the normal text colour.
                Estado("Estado: " + canales + "\n" + movimiento + aviso,
                    aviso.StartsWith("\n✘", StringComparison.Ordinal) ? Helpers.ColorSemantico.Malo : TemaTouch.Texto);
            }
            catch (Exception ex)
            {
                // The folio returned by Registrar goes into the status line; this path passes no
                // owner form.
                string folio = Diagnostico.ErroresUi.Registrar("FrmAlertasDueno.RefrescarEstado", ex);
                Estado("Estado: no se pudo leer (folio " + folio + ").", Helpers.ColorSemantico.Neutro);
            }
        }

        /// <summary>
        /// Devuelve a la cola las alertas que no pudieron enviarse (por ejemplo
        /// tras corregir el token); salen en el próximo despacho.
        /// </summary>
        private void Reintentar()
        {
            // Number of alerts the service put back in the queue; 0 gets its own message.
            int re;
            try
            {
                re = AlertasService.ReintentarFallidas();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.Reintentar",
                    "No se pudieron reintentar las alertas fallidas.", ex);
                return;
            }

            XtraMessageBox.Show(this,
                re == 0
                    ? "No hay alertas fallidas por reintentar."
                    : re + " alerta(s) vuelven a la cola. Se despacharán en el próximo pulso "
                      + "(o presione «Despachar ahora»).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reloads the queue grid and status so the retried rows show their new state.
            Refrescar();
        }

        #endregion

        #region Datos: reglas y cola de salida

        /// <returns>true si pudo cargarse; false si no (el motivo queda en el estado).</returns>
        private bool Refrescar()
        {
            // Both queries share one connection. Rules are loaded in full, newest first, while the
            // queue is capped at the 50 newest rows.
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew(
                           nameof(Refrescar), "Notificaciones/FrmAlertasDueno.cs"))
                {
                    const string sqlReglas = @"
SELECT IdRegla, Evento, Canal, Destinatario, Umbral, IdTienda, Activo, FechaAlta
FROM dbo.AlertasReglas ORDER BY IdRegla DESC";

                    const string sqlCola = @"
SELECT TOP 50 IdAlerta, Evento, Titulo, Canal, Destinatario, FechaCreacion,
              Enviada, FechaEnvio, Intentos, UltimoError
FROM dbo.AlertasPendientes ORDER BY IdAlerta DESC";

                    var tReglas = new DataTable();
                    // A new DataTable per load, so rebinding replaces the grid's rows instead of
                    // appending to them.
                    using (SqlCommand cmd = new SqlCommand(sqlReglas, cn)) new SqlDataAdapter(cmd).Fill(tReglas);
                    gridReglas.DataSource = tReglas;

                    var tCola = new DataTable();
                    using (SqlCommand cmd = new SqlCommand(sqlCola, cn)) new SqlDataAdapter(cmd).Fill(tCola);
                    gridCola.DataSource = tCola;
                }
            }
            catch (SqlException ex) when (ex.Number == 208)
            {
                // Clearing the grids keeps rows from an earlier load from looking current.
                gridReglas.DataSource = null;
                gridCola.DataSource = null;
                Estado("Estado: ✘ faltan las tablas de alertas en esta base (migración V328). "
                    + "Corra Administración → Verificar/Reparar tablas.", Helpers.ColorSemantico.Malo);
                return false;
            }
            catch (Exception ex)
            {
                // Red de seguridad: en vez de dejar la lista vacía en silencio,
                // muestra folio y detalle, y deja registro de lo ocurrido.
                gridReglas.DataSource = null;
                gridCola.DataSource = null;
                string folio = Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.Refrescar",
                    "No se pudieron consultar las reglas y la cola de alertas.", ex);
                Estado("Estado: no se pudo consultar (folio " + folio + "). Cierre la ventana y vuelva a abrirla.",
                    Helpers.ColorSemantico.Neutro);
                return false;
            }

            // The status is computed only after a successful load, so on failure the error message
            // written above is not overwritten.
            RefrescarEstado();
            return true;
        }

        #endregion

        #region Botones

        /// <summary>
        /// The button handlers only delegate, so each action can also be called without an event.
        /// </summary>
        private void btnGuardarToken_Click(object sender, EventArgs e) => GuardarToken();

        private void btnProbar_Click(object sender, EventArgs e) => Probar();

        private void btnAgregar_Click(object sender, EventArgs e) => AgregarRegla();

        private void btnDespachar_Click(object sender, EventArgs e) => DespacharAhora();

        private void btnReintentar_Click(object sender, EventArgs e) => Reintentar();

        private void btnActivarRegla_Click(object sender, EventArgs e) => AlternarRegla();

        private void btnEliminarRegla_Click(object sender, EventArgs e) => EliminarRegla();

        #endregion

        #region Agregar / Alternar / Eliminar regla

        private void AgregarRegla()
        {
            // The destination is required for rules and is saved trimmed; its format is not
            // checked here for any channel.
            string destinatario = txtDestinatario.Text.Trim();
            if (destinatario.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Capture el destinatario (chat_id de Telegram, correo o teléfono de WhatsApp).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            decimal? umbral = default;
            if (!string.IsNullOrWhiteSpace(txtUmbral.Text))
            {
                // A leading "$" is stripped and negatives are rejected, so "$500" is saved as 500.
                // Parsing follows the current culture.
                if (!decimal.TryParse(txtUmbral.Text.Trim().TrimStart('$'), out decimal u) || u < 0m)
                {
                    XtraMessageBox.Show(this, "El umbral debe ser un monto válido (o dejarse vacío).",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                umbral = u;
            }

            // «Todas las tiendas» deja la regla sin tienda (NULL); si se elige
            // una, se guarda su clave.
            int? idTienda = default;
            // Index 0 is «Todas las tiendas», so only later items carry a store id.
            if (cmbTienda.SelectedIndex > 0)
            {
                string texto = (cmbTienda.Text ?? string.Empty);
                int pos = texto.IndexOf(" — ", StringComparison.Ordinal);
                // If the text has no " — " or the part before it is not a number, idTienda stays
                // null and the rule is saved for all stores.
                if (pos > 0 && int.TryParse(texto.Substring(0, pos), out int id))
                {
                    idTienda = id;
                }
            }

            string canal = CanalSeleccionado();

            // Aviso fuerte si el canal elegido no tiene credenciales: la regla se
            // puede guardar igual (quizá el dueño la deja lista antes de configurar
            // el canal), pero queda advertido de que esas alertas no saldrán.
            AlertasService.DiagnosticoAlertas diag = AlertasService.Diagnosticar();
            // Any channel other than telegram or correo is checked against the WhatsApp flags.
            bool listo = canal == "telegram" ? diag.TelegramOk
                       : canal == "correo" ? diag.CorreoOk
                       : diag.WhatsAppOk;
            if (!listo)
            {
                string detalle = canal == "telegram" ? diag.TelegramDetalle
                               : canal == "correo" ? diag.CorreoDetalle
                               : diag.WhatsAppDetalle;
                DialogResult resp = XtraMessageBox.Show(this,
                    "El canal " + canal + " NO está configurado:\n\n" + detalle + "\n\n"
                    + "Si guarda la regla así, las alertas se quedarán en la cola sin poder enviarse.\n\n"
                    + "¿Desea guardarla de todos modos?",
                    "Canal sin configurar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Anything but Yes cancels, and nothing is written.
                if (resp != DialogResult.Yes)
                {
                    return;
                }
            }

            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew(
                           nameof(AgregarRegla), "Notificaciones/FrmAlertasDueno.cs"))
                using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO dbo.AlertasReglas (Evento, Umbral, Canal, Destinatario, IdTienda)
VALUES (@e, @u, @c, @d, @t);", cn))
                {
                    // The event code is read from the combo at save time, through the same clamped
                    // index used by the help text.
                    cmd.Parameters.AddWithValue("@e", EventoSeleccionado().Codigo);
                    // A null threshold or store is sent as DBNull, so the column is stored as
                    // NULL.
                    cmd.Parameters.AddWithValue("@u", (object)umbral ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@c", canal);
                    cmd.Parameters.AddWithValue("@d", destinatario);
                    cmd.Parameters.AddWithValue("@t", (object)idTienda ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.AgregarRegla",
                    "No se pudo agregar la regla.", ex);
                return;
            }

            // Inputs are cleared only after a successful insert; the event, channel and store
            // selections are kept for the next rule.
            txtDestinatario.Text = string.Empty;
            txtUmbral.Text = string.Empty;
            Refrescar();
        }

        /// <summary>
        /// Returns the focused row's IdRegla, or null when no row is focused or the value is DBNull
        /// or not a number.
        /// </summary>
        private int? ReglaSeleccionada()
        {
            DataRow fila = viewReglas.GetFocusedDataRow();
            return fila != null && fila["IdRegla"] != DBNull.Value
                && int.TryParse(Convert.ToString(fila["IdRegla"]), out int id) ? id : (int?)null;
        }

        private void AlternarRegla()
        {
            int? id = ReglaSeleccionada();
            if (id == null)
            {
                XtraMessageBox.Show(this, "Elija una regla de la lista.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew(
                           nameof(AlternarRegla), "Notificaciones/FrmAlertasDueno.cs"))
                using (SqlCommand cmd = new SqlCommand(
                    "UPDATE dbo.AlertasReglas SET Activo = 1 - Activo WHERE IdRegla = @i", cn))
                {
                    cmd.Parameters.AddWithValue("@i", id.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.AlternarRegla",
                    "No se pudo activar o desactivar la regla.", ex);
                return;
            }
            // Reloads so the Activa column and the active-rule count reflect the change.
            Refrescar();
        }

        private void EliminarRegla()
        {
            int? id = ReglaSeleccionada();
            if (id == null)
            {
                XtraMessageBox.Show(this, "Elija una regla de la lista.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Deletion is confirmed first; only Yes continues.
            DialogResult resp = XtraMessageBox.Show(this, "¿Desea eliminar la regla seleccionada?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp != DialogResult.Yes)
            {
                return;
            }

            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew(
                           nameof(EliminarRegla), "Notificaciones/FrmAlertasDueno.cs"))
                using (SqlCommand cmd = new SqlCommand("DELETE FROM dbo.AlertasReglas WHERE IdRegla = @i", cn))
                {
                    cmd.Parameters.AddWithValue("@i", id.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.EliminarRegla",
                    "No se pudo eliminar la regla.", ex);
                return;
            }
            // Reloads the rules grid and the status counts after the delete.
            Refrescar();
        }

        #endregion

        #region Token, prueba y despacho

        /// <summary>
        /// Guarda (o borra) el token del bot de Telegram sin mostrar su valor.
        /// Con el cuadro vacío se borra el token guardado, previa confirmación:
        /// dejar las alertas por Telegram mudas sin quererlo sería un error de control.
        /// </summary>
        private void GuardarToken()
        {
            // Whitespace counts as empty, so a box holding only spaces also means delete.
            bool borrar = string.IsNullOrWhiteSpace(txtToken.Text);

            if (borrar)
            {
                DialogResult resp = XtraMessageBox.Show(this,
                    "El cuadro del token está vacío. Si continúa, "
                    + "se BORRA el token guardado y las alertas por Telegram dejan de salir.\n\n¿Desea borrar el token?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes)
                {
                    return;
                }
            }

            try
            {
                // The raw text, untrimmed, goes to the service, which both saves and deletes
                // depending on what it receives.
                AlertasService.GuardarTokenTelegram(txtToken.Text);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.GuardarToken",
                    "No se pudo guardar el token del bot.", ex);
                return;
            }

            // The box is emptied as soon as the save succeeds, so the token does not stay in the
            // form.
            txtToken.Text = string.Empty;
            // Only the token label and status line are refreshed; rules and queue are unaffected
            // by the token.
            CargarToken();
            RefrescarEstado();

            XtraMessageBox.Show(this,
                borrar ? "Se borró el token del bot." : "Token guardado (cifrado).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Envía un mensaje de prueba por el canal elegido (Telegram, correo o
        /// WhatsApp) al destinatario indicado y muestra si fue aceptado o por qué
        /// falló, de modo que un problema de configuración no se confunda con
        /// "no hubo alertas".
        /// </summary>
        private void Probar()
        {
            // The test uses the same destination box and channel combo as a new rule but does not
            // save anything.
            string destinatario = txtDestinatario.Text.Trim();
            if (destinatario.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Capture el destinatario que desea probar (chat_id de Telegram, correo o teléfono de WhatsApp).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string canal = CanalSeleccionado();

            // ProbarCanal runs synchronously on the UI thread, so the wait cursor is the only sign
            // of progress.
            Cursor = Cursors.WaitCursor;
            try
            {
                (bool ok, string detalle) resultado = AlertasService.ProbarCanal(canal, destinatario);

                // The result reuses lblEstadoTg in green or red; a later CargarToken turns it back
                // into the token status.
                lblEstadoTg.Text = (resultado.ok ? "✔ " : "✘ ") + canal + ": " + resultado.detalle;
                lblEstadoTg.Appearance.ForeColor = resultado.ok ? Helpers.ColorSemantico.Bueno : Helpers.ColorSemantico.Malo;
                lblEstadoTg.Appearance.Options.UseForeColor = true;

                if (!resultado.ok)
                {
                    XtraMessageBox.Show(this, "No se pudo enviar por " + canal + ":\n\n" + resultado.detalle,
                        "Prueba de alertas", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs whether or not ProbarCanal returns normally, so the cursor is restored and
                // the status reflects any new error.
                Cursor = Cursors.Default;
                RefrescarEstado();
            }
        }

        private void DespacharAhora()
        {
            (int enviadas, int fallidas) res;
            try
            {
                // Returns how many alerts were sent and how many failed in this pass.
                res = AlertasService.Despachar();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmAlertasDueno.Despachar",
                    "No se pudo despachar la cola de alertas.", ex);
                return;
            }

            XtraMessageBox.Show(this,
                "Despacho: " + res.enviadas + " enviada(s), " + res.fallidas + " fallida(s).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloads so the queue grid shows the new Enviada, Intentos and error values.
            Refrescar();
        }

        #endregion

        #region Código del diseñador

        /// <summary>
        /// Disposes the designer container when present, then lets the base form dispose its child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls are added to the form in reverse visual order because WinForms docks the
        /// last-added control first. This puts lblTelegram at the top and grpCola at the bottom,
        /// and grpReglas fills the space that remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTelegram = new DevExpress.XtraEditors.LabelControl();
            this.flpToken = new System.Windows.Forms.FlowLayoutPanel();
            this.txtToken = new DevExpress.XtraEditors.TextEdit();
            this.btnGuardarToken = new DevExpress.XtraEditors.SimpleButton();
            this.lblEstadoTg = new DevExpress.XtraEditors.LabelControl();
            this.lblNuevaRegla = new DevExpress.XtraEditors.LabelControl();
            this.flpRegla = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaEvento = new System.Windows.Forms.TableLayoutPanel();
            this.lblEvento = new DevExpress.XtraEditors.LabelControl();
            this.cmbEvento = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tlpCeldaCanal = new System.Windows.Forms.TableLayoutPanel();
            this.lblCanal = new DevExpress.XtraEditors.LabelControl();
            this.cmbCanal = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tlpCeldaDestinatario = new System.Windows.Forms.TableLayoutPanel();
            this.lblDestinatario = new DevExpress.XtraEditors.LabelControl();
            this.txtDestinatario = new DevExpress.XtraEditors.TextEdit();
            this.tlpCeldaUmbral = new System.Windows.Forms.TableLayoutPanel();
            this.lblUmbral = new DevExpress.XtraEditors.LabelControl();
            this.txtUmbral = new DevExpress.XtraEditors.TextEdit();
            this.tlpCeldaTienda = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.cmbTienda = new DevExpress.XtraEditors.ComboBoxEdit();
            this.btnProbar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this.lblAyudaUmbral = new DevExpress.XtraEditors.LabelControl();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.grpCola = new DevExpress.XtraEditors.GroupControl();
            this.gridCola = new DevExpress.XtraGrid.GridControl();
            this.viewCola = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colColaEvento = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaTitulo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaCanal = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaDestinatario = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaCreada = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaEnviada = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaFechaEnvio = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaIntentos = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colColaUltimoError = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpColaAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnDespachar = new DevExpress.XtraEditors.SimpleButton();
            this.btnReintentar = new DevExpress.XtraEditors.SimpleButton();
            this.grpReglas = new DevExpress.XtraEditors.GroupControl();
            this.gridReglas = new DevExpress.XtraGrid.GridControl();
            this.viewReglas = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colReglaEvento = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReglaCanal = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReglaDestinatario = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReglaUmbral = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReglaTienda = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReglaActivo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colReglaFechaAlta = new DevExpress.XtraGrid.Columns.GridColumn();
            this.flpReglasAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnActivarRegla = new DevExpress.XtraEditors.SimpleButton();
            this.btnEliminarRegla = new DevExpress.XtraEditors.SimpleButton();
            this.flpToken.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtToken.Properties)).BeginInit();
            this.flpRegla.SuspendLayout();
            this.tlpCeldaEvento.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEvento.Properties)).BeginInit();
            this.tlpCeldaCanal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCanal.Properties)).BeginInit();
            this.tlpCeldaDestinatario.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtDestinatario.Properties)).BeginInit();
            this.tlpCeldaUmbral.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtUmbral.Properties)).BeginInit();
            this.tlpCeldaTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpCola)).BeginInit();
            this.grpCola.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridCola)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCola)).BeginInit();
            this.flpColaAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpReglas)).BeginInit();
            this.grpReglas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridReglas)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewReglas)).BeginInit();
            this.flpReglasAcciones.SuspendLayout();
            this.SuspendLayout();
            //
            // lblTelegram
            //
            this.lblTelegram.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTelegram.Appearance.Options.UseFont = true;
            this.lblTelegram.Appearance.Options.UseTextOptions = true;
            this.lblTelegram.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTelegram.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTelegram.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTelegram.Name = "lblTelegram";
            this.lblTelegram.Padding = new System.Windows.Forms.Padding(8, 8, 8, 2);
            this.lblTelegram.TabIndex = 0;
            this.lblTelegram.Text = "Bot de Telegram: créelo con @BotFather, pegue aquí su token y presione «Guardar token». Se guarda cifrado y no se vuelve a mostrar.";
            //
            // flpToken
            //
            this.flpToken.AutoSize = true;
            this.flpToken.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpToken.Controls.Add(this.txtToken);
            this.flpToken.Controls.Add(this.btnGuardarToken);
            this.flpToken.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpToken.Name = "flpToken";
            this.flpToken.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.flpToken.TabIndex = 1;
            //
            // txtToken
            //
            this.txtToken.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtToken.Name = "txtToken";
            this.txtToken.Properties.NullValuePrompt = "123456789:AA…";
            this.txtToken.Properties.UseSystemPasswordChar = true;
            this.txtToken.Size = new System.Drawing.Size(380, 24);
            this.txtToken.TabIndex = 0;
            //
            // btnGuardarToken
            //
            this.btnGuardarToken.Name = "btnGuardarToken";
            this.btnGuardarToken.Size = new System.Drawing.Size(130, 30);
            this.btnGuardarToken.TabIndex = 1;
            this.btnGuardarToken.Text = "Guardar token";
            this.btnGuardarToken.Click += new System.EventHandler(this.btnGuardarToken_Click);
            //
            // lblEstadoTg
            //
            this.lblEstadoTg.Appearance.Options.UseTextOptions = true;
            this.lblEstadoTg.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstadoTg.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstadoTg.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblEstadoTg.Name = "lblEstadoTg";
            this.lblEstadoTg.Padding = new System.Windows.Forms.Padding(8, 2, 8, 4);
            this.lblEstadoTg.TabIndex = 2;
            this.lblEstadoTg.Text = "Revisando si hay un token guardado…";
            //
            // lblNuevaRegla
            //
            this.lblNuevaRegla.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblNuevaRegla.Appearance.Options.UseFont = true;
            this.lblNuevaRegla.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblNuevaRegla.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblNuevaRegla.Name = "lblNuevaRegla";
            this.lblNuevaRegla.Padding = new System.Windows.Forms.Padding(8, 6, 8, 2);
            this.lblNuevaRegla.TabIndex = 3;
            this.lblNuevaRegla.Text = "Nueva regla:";
            //
            // flpRegla
            //
            this.flpRegla.AutoSize = true;
            this.flpRegla.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpRegla.Controls.Add(this.tlpCeldaEvento);
            this.flpRegla.Controls.Add(this.tlpCeldaCanal);
            this.flpRegla.Controls.Add(this.tlpCeldaDestinatario);
            this.flpRegla.Controls.Add(this.tlpCeldaUmbral);
            this.flpRegla.Controls.Add(this.tlpCeldaTienda);
            this.flpRegla.Controls.Add(this.btnProbar);
            this.flpRegla.Controls.Add(this.btnAgregar);
            this.flpRegla.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpRegla.Name = "flpRegla";
            this.flpRegla.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.flpRegla.TabIndex = 4;
            //
            // tlpCeldaEvento
            //
            this.tlpCeldaEvento.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaEvento.AutoSize = true;
            this.tlpCeldaEvento.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaEvento.ColumnCount = 2;
            this.tlpCeldaEvento.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaEvento.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaEvento.Controls.Add(this.lblEvento, 0, 0);
            this.tlpCeldaEvento.Controls.Add(this.cmbEvento, 1, 0);
            this.tlpCeldaEvento.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaEvento.Name = "tlpCeldaEvento";
            this.tlpCeldaEvento.RowCount = 1;
            this.tlpCeldaEvento.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaEvento.TabIndex = 0;
            //
            // lblEvento
            //
            this.lblEvento.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblEvento.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblEvento.Name = "lblEvento";
            this.lblEvento.TabIndex = 0;
            this.lblEvento.Text = "Evento:";
            //
            // cmbEvento
            //
            this.cmbEvento.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbEvento.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbEvento.Name = "cmbEvento";
            this.cmbEvento.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbEvento.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbEvento.Size = new System.Drawing.Size(280, 24);
            this.cmbEvento.TabIndex = 1;
            this.cmbEvento.SelectedIndexChanged += new System.EventHandler(this.cmbEvento_SelectedIndexChanged);
            //
            // tlpCeldaCanal
            //
            this.tlpCeldaCanal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaCanal.AutoSize = true;
            this.tlpCeldaCanal.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaCanal.ColumnCount = 2;
            this.tlpCeldaCanal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaCanal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaCanal.Controls.Add(this.lblCanal, 0, 0);
            this.tlpCeldaCanal.Controls.Add(this.cmbCanal, 1, 0);
            this.tlpCeldaCanal.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaCanal.Name = "tlpCeldaCanal";
            this.tlpCeldaCanal.RowCount = 1;
            this.tlpCeldaCanal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaCanal.TabIndex = 1;
            //
            // lblCanal
            //
            this.lblCanal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCanal.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblCanal.Name = "lblCanal";
            this.lblCanal.TabIndex = 0;
            this.lblCanal.Text = "Canal:";
            //
            // cmbCanal
            //
            this.cmbCanal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbCanal.EditValue = "Telegram";
            this.cmbCanal.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbCanal.Name = "cmbCanal";
            this.cmbCanal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbCanal.Properties.Items.AddRange(new object[] { "Telegram", "Correo", "WhatsApp" });
            this.cmbCanal.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbCanal.Size = new System.Drawing.Size(110, 24);
            this.cmbCanal.TabIndex = 1;
            //
            // tlpCeldaDestinatario
            //
            this.tlpCeldaDestinatario.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaDestinatario.AutoSize = true;
            this.tlpCeldaDestinatario.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaDestinatario.ColumnCount = 2;
            this.tlpCeldaDestinatario.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDestinatario.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDestinatario.Controls.Add(this.lblDestinatario, 0, 0);
            this.tlpCeldaDestinatario.Controls.Add(this.txtDestinatario, 1, 0);
            this.tlpCeldaDestinatario.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaDestinatario.Name = "tlpCeldaDestinatario";
            this.tlpCeldaDestinatario.RowCount = 1;
            this.tlpCeldaDestinatario.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDestinatario.TabIndex = 2;
            //
            // lblDestinatario
            //
            this.lblDestinatario.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDestinatario.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblDestinatario.Name = "lblDestinatario";
            this.lblDestinatario.TabIndex = 0;
            this.lblDestinatario.Text = "Destinatario:";
            //
            // txtDestinatario
            //
            this.txtDestinatario.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtDestinatario.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtDestinatario.Name = "txtDestinatario";
            this.txtDestinatario.Properties.NullValuePrompt = "chat_id, correo o teléfono (WhatsApp)";
            this.txtDestinatario.Size = new System.Drawing.Size(220, 24);
            this.txtDestinatario.TabIndex = 1;
            //
            // tlpCeldaUmbral
            //
            this.tlpCeldaUmbral.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaUmbral.AutoSize = true;
            this.tlpCeldaUmbral.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaUmbral.ColumnCount = 2;
            this.tlpCeldaUmbral.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaUmbral.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaUmbral.Controls.Add(this.lblUmbral, 0, 0);
            this.tlpCeldaUmbral.Controls.Add(this.txtUmbral, 1, 0);
            this.tlpCeldaUmbral.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaUmbral.Name = "tlpCeldaUmbral";
            this.tlpCeldaUmbral.RowCount = 1;
            this.tlpCeldaUmbral.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaUmbral.TabIndex = 3;
            //
            // lblUmbral
            //
            this.lblUmbral.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblUmbral.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblUmbral.Name = "lblUmbral";
            this.lblUmbral.TabIndex = 0;
            this.lblUmbral.Text = "Umbral:";
            //
            // txtUmbral
            //
            this.txtUmbral.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtUmbral.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtUmbral.Name = "txtUmbral";
            this.txtUmbral.Properties.NullValuePrompt = "opcional";
            this.txtUmbral.Size = new System.Drawing.Size(110, 24);
            this.txtUmbral.TabIndex = 1;
            //
            // tlpCeldaTienda
            //
            this.tlpCeldaTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaTienda.AutoSize = true;
            this.tlpCeldaTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaTienda.ColumnCount = 2;
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.Controls.Add(this.lblTienda, 0, 0);
            this.tlpCeldaTienda.Controls.Add(this.cmbTienda, 1, 0);
            this.tlpCeldaTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaTienda.Name = "tlpCeldaTienda";
            this.tlpCeldaTienda.RowCount = 1;
            this.tlpCeldaTienda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTienda.TabIndex = 4;
            //
            // lblTienda
            //
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            //
            // cmbTienda
            //
            this.cmbTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbTienda.EditValue = "Todas las tiendas";
            this.cmbTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cmbTienda.Name = "cmbTienda";
            this.cmbTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbTienda.Properties.Items.AddRange(new object[] { "Todas las tiendas" });
            this.cmbTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbTienda.Size = new System.Drawing.Size(180, 24);
            this.cmbTienda.TabIndex = 1;
            //
            // btnProbar
            //
            this.btnProbar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnProbar.Name = "btnProbar";
            this.btnProbar.Size = new System.Drawing.Size(90, 30);
            this.btnProbar.TabIndex = 5;
            this.btnProbar.Text = "Probar";
            this.btnProbar.Click += new System.EventHandler(this.btnProbar_Click);
            //
            // btnAgregar
            //
            this.btnAgregar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new System.Drawing.Size(120, 30);
            this.btnAgregar.TabIndex = 6;
            this.btnAgregar.Text = "Agregar regla";
            this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
            //
            // lblAyudaUmbral
            //
            this.lblAyudaUmbral.Appearance.FontSizeDelta = -1;
            this.lblAyudaUmbral.Appearance.Options.UseFont = true;
            this.lblAyudaUmbral.Appearance.Options.UseTextOptions = true;
            this.lblAyudaUmbral.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAyudaUmbral.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAyudaUmbral.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAyudaUmbral.Name = "lblAyudaUmbral";
            this.lblAyudaUmbral.Padding = new System.Windows.Forms.Padding(8, 2, 8, 4);
            this.lblAyudaUmbral.TabIndex = 5;
            this.lblAyudaUmbral.Text = "El umbral se compara contra el monto del evento. Vacío = avisa siempre.";
            //
            // lblEstado
            //
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 6);
            this.lblEstado.TabIndex = 6;
            this.lblEstado.Text = "Estado: revisando los canales y la cola de envíos…";
            //
            // grpCola
            //
            this.grpCola.Controls.Add(this.gridCola);
            this.grpCola.Controls.Add(this.flpColaAcciones);
            this.grpCola.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.grpCola.Name = "grpCola";
            this.grpCola.Size = new System.Drawing.Size(1064, 220);
            this.grpCola.TabIndex = 7;
            this.grpCola.Text = "Últimos envíos (cola de despacho)";
            //
            // gridCola
            //
            this.gridCola.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridCola.MainView = this.viewCola;
            this.gridCola.Name = "gridCola";
            this.gridCola.TabIndex = 1;
            this.gridCola.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewCola });
            //
            // viewCola
            //
            this.viewCola.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                this.colColaEvento,
                this.colColaTitulo,
                this.colColaCanal,
                this.colColaDestinatario,
                this.colColaCreada,
                this.colColaEnviada,
                this.colColaFechaEnvio,
                this.colColaIntentos,
                this.colColaUltimoError});
            this.viewCola.GridControl = this.gridCola;
            this.viewCola.Name = "viewCola";
            this.viewCola.OptionsBehavior.Editable = false;
            this.viewCola.OptionsView.ColumnAutoWidth = true;
            this.viewCola.OptionsView.ShowGroupPanel = false;
            this.viewCola.RowCellStyle += new DevExpress.XtraGrid.Views.Grid.RowCellStyleEventHandler(this.viewCola_RowCellStyle);
            this.viewCola.CustomColumnDisplayText += new DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventHandler(this.viewCola_CustomColumnDisplayText);
            //
            // colColaEvento
            //
            this.colColaEvento.Caption = "Evento";
            this.colColaEvento.FieldName = "Evento";
            this.colColaEvento.Name = "colColaEvento";
            this.colColaEvento.Visible = true;
            this.colColaEvento.VisibleIndex = 0;
            //
            // colColaTitulo
            //
            this.colColaTitulo.Caption = "Título";
            this.colColaTitulo.FieldName = "Titulo";
            this.colColaTitulo.Name = "colColaTitulo";
            this.colColaTitulo.Visible = true;
            this.colColaTitulo.VisibleIndex = 1;
            //
            // colColaCanal
            //
            this.colColaCanal.Caption = "Canal";
            this.colColaCanal.FieldName = "Canal";
            this.colColaCanal.Name = "colColaCanal";
            this.colColaCanal.Visible = true;
            this.colColaCanal.VisibleIndex = 2;
            //
            // colColaDestinatario
            //
            this.colColaDestinatario.Caption = "Destinatario";
            this.colColaDestinatario.FieldName = "Destinatario";
            this.colColaDestinatario.Name = "colColaDestinatario";
            this.colColaDestinatario.Visible = true;
            this.colColaDestinatario.VisibleIndex = 3;
            //
            // colColaCreada
            //
            this.colColaCreada.Caption = "Creada";
            this.colColaCreada.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            this.colColaCreada.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.colColaCreada.FieldName = "FechaCreacion";
            this.colColaCreada.Name = "colColaCreada";
            this.colColaCreada.Visible = true;
            this.colColaCreada.VisibleIndex = 4;
            //
            // colColaEnviada
            //
            this.colColaEnviada.Caption = "Enviada";
            this.colColaEnviada.FieldName = "Enviada";
            this.colColaEnviada.Name = "colColaEnviada";
            this.colColaEnviada.Visible = true;
            this.colColaEnviada.VisibleIndex = 5;
            //
            // colColaFechaEnvio
            //
            this.colColaFechaEnvio.Caption = "Fecha de envío";
            this.colColaFechaEnvio.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            this.colColaFechaEnvio.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.colColaFechaEnvio.FieldName = "FechaEnvio";
            this.colColaFechaEnvio.Name = "colColaFechaEnvio";
            this.colColaFechaEnvio.Visible = true;
            this.colColaFechaEnvio.VisibleIndex = 6;
            //
            // colColaIntentos
            //
            this.colColaIntentos.Caption = "Intentos";
            this.colColaIntentos.FieldName = "Intentos";
            this.colColaIntentos.Name = "colColaIntentos";
            this.colColaIntentos.Visible = true;
            this.colColaIntentos.VisibleIndex = 7;
            //
            // colColaUltimoError
            //
            this.colColaUltimoError.Caption = "Último error";
            this.colColaUltimoError.FieldName = "UltimoError";
            this.colColaUltimoError.Name = "colColaUltimoError";
            this.colColaUltimoError.Visible = true;
            this.colColaUltimoError.VisibleIndex = 8;
            //
            // flpColaAcciones
            //
            this.flpColaAcciones.AutoSize = true;
            this.flpColaAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpColaAcciones.Controls.Add(this.btnDespachar);
            this.flpColaAcciones.Controls.Add(this.btnReintentar);
            this.flpColaAcciones.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpColaAcciones.Name = "flpColaAcciones";
            this.flpColaAcciones.Padding = new System.Windows.Forms.Padding(2, 2, 2, 0);
            this.flpColaAcciones.TabIndex = 0;
            //
            // btnDespachar
            //
            this.btnDespachar.Name = "btnDespachar";
            this.btnDespachar.Size = new System.Drawing.Size(140, 30);
            this.btnDespachar.TabIndex = 0;
            this.btnDespachar.Text = "Despachar ahora";
            this.btnDespachar.Click += new System.EventHandler(this.btnDespachar_Click);
            //
            // btnReintentar
            //
            this.btnReintentar.Name = "btnReintentar";
            this.btnReintentar.Size = new System.Drawing.Size(150, 30);
            this.btnReintentar.TabIndex = 1;
            this.btnReintentar.Text = "Reintentar fallidas";
            this.btnReintentar.Click += new System.EventHandler(this.btnReintentar_Click);
            //
            // grpReglas
            //
            this.grpReglas.Controls.Add(this.gridReglas);
            this.grpReglas.Controls.Add(this.flpReglasAcciones);
            this.grpReglas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpReglas.Name = "grpReglas";
            this.grpReglas.Size = new System.Drawing.Size(1064, 220);
            this.grpReglas.TabIndex = 8;
            this.grpReglas.Text = "Reglas configuradas";
            //
            // gridReglas
            //
            this.gridReglas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridReglas.MainView = this.viewReglas;
            this.gridReglas.Name = "gridReglas";
            this.gridReglas.TabIndex = 1;
            this.gridReglas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewReglas });
            //
            // viewReglas
            //
            this.viewReglas.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                this.colReglaEvento,
                this.colReglaCanal,
                this.colReglaDestinatario,
                this.colReglaUmbral,
                this.colReglaTienda,
                this.colReglaActivo,
                this.colReglaFechaAlta});
            this.viewReglas.GridControl = this.gridReglas;
            this.viewReglas.Name = "viewReglas";
            this.viewReglas.OptionsBehavior.Editable = false;
            this.viewReglas.OptionsView.ColumnAutoWidth = true;
            this.viewReglas.OptionsView.ShowGroupPanel = false;
            this.viewReglas.CustomColumnDisplayText += new DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventHandler(this.viewReglas_CustomColumnDisplayText);
            //
            // colReglaEvento
            //
            this.colReglaEvento.Caption = "Evento";
            this.colReglaEvento.FieldName = "Evento";
            this.colReglaEvento.Name = "colReglaEvento";
            this.colReglaEvento.Visible = true;
            this.colReglaEvento.VisibleIndex = 0;
            //
            // colReglaCanal
            //
            this.colReglaCanal.Caption = "Canal";
            this.colReglaCanal.FieldName = "Canal";
            this.colReglaCanal.Name = "colReglaCanal";
            this.colReglaCanal.Visible = true;
            this.colReglaCanal.VisibleIndex = 1;
            //
            // colReglaDestinatario
            //
            this.colReglaDestinatario.Caption = "Destinatario";
            this.colReglaDestinatario.FieldName = "Destinatario";
            this.colReglaDestinatario.Name = "colReglaDestinatario";
            this.colReglaDestinatario.Visible = true;
            this.colReglaDestinatario.VisibleIndex = 2;
            //
            // colReglaUmbral
            //
            this.colReglaUmbral.Caption = "Umbral";
            this.colReglaUmbral.FieldName = "Umbral";
            this.colReglaUmbral.Name = "colReglaUmbral";
            this.colReglaUmbral.Visible = true;
            this.colReglaUmbral.VisibleIndex = 3;
            //
            // colReglaTienda
            //
            this.colReglaTienda.Caption = "Tienda";
            this.colReglaTienda.FieldName = "IdTienda";
            this.colReglaTienda.Name = "colReglaTienda";
            this.colReglaTienda.Visible = true;
            this.colReglaTienda.VisibleIndex = 4;
            //
            // colReglaActivo
            //
            this.colReglaActivo.Caption = "Activa";
            this.colReglaActivo.FieldName = "Activo";
            this.colReglaActivo.Name = "colReglaActivo";
            this.colReglaActivo.Visible = true;
            this.colReglaActivo.VisibleIndex = 5;
            //
            // colReglaFechaAlta
            //
            this.colReglaFechaAlta.Caption = "Alta";
            this.colReglaFechaAlta.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            this.colReglaFechaAlta.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.colReglaFechaAlta.FieldName = "FechaAlta";
            this.colReglaFechaAlta.Name = "colReglaFechaAlta";
            this.colReglaFechaAlta.Visible = true;
            this.colReglaFechaAlta.VisibleIndex = 6;
            //
            // flpReglasAcciones
            //
            this.flpReglasAcciones.AutoSize = true;
            this.flpReglasAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpReglasAcciones.Controls.Add(this.btnActivarRegla);
            this.flpReglasAcciones.Controls.Add(this.btnEliminarRegla);
            this.flpReglasAcciones.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpReglasAcciones.Name = "flpReglasAcciones";
            this.flpReglasAcciones.Padding = new System.Windows.Forms.Padding(2, 2, 2, 0);
            this.flpReglasAcciones.TabIndex = 0;
            //
            // btnActivarRegla
            //
            this.btnActivarRegla.Name = "btnActivarRegla";
            this.btnActivarRegla.Size = new System.Drawing.Size(160, 30);
            this.btnActivarRegla.TabIndex = 0;
            this.btnActivarRegla.Text = "Activar / desactivar";
            this.btnActivarRegla.Click += new System.EventHandler(this.btnActivarRegla_Click);
            //
            // btnEliminarRegla
            //
            this.btnEliminarRegla.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            this.btnEliminarRegla.Name = "btnEliminarRegla";
            this.btnEliminarRegla.Size = new System.Drawing.Size(130, 30);
            this.btnEliminarRegla.TabIndex = 1;
            this.btnEliminarRegla.Text = "Eliminar regla";
            this.btnEliminarRegla.Click += new System.EventHandler(this.btnEliminarRegla_Click);
            //
            // FrmAlertasDueno
            //
            this.ClientSize = new System.Drawing.Size(1064, 700);
            this.Controls.Add(this.grpReglas);
            this.Controls.Add(this.grpCola);
            this.Controls.Add(this.lblEstado);
            this.Controls.Add(this.lblAyudaUmbral);
            this.Controls.Add(this.flpRegla);
            this.Controls.Add(this.lblNuevaRegla);
            this.Controls.Add(this.lblEstadoTg);
            this.Controls.Add(this.flpToken);
            this.Controls.Add(this.lblTelegram);
            this.MinimumSize = new System.Drawing.Size(640, 420);
            this.Name = "FrmAlertasDueno";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmAlertasDueno_Load);
            this.flpToken.ResumeLayout(false);
            this.flpToken.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtToken.Properties)).EndInit();
            this.flpRegla.ResumeLayout(false);
            this.flpRegla.PerformLayout();
            this.tlpCeldaEvento.ResumeLayout(false);
            this.tlpCeldaEvento.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEvento.Properties)).EndInit();
            this.tlpCeldaCanal.ResumeLayout(false);
            this.tlpCeldaCanal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCanal.Properties)).EndInit();
            this.tlpCeldaDestinatario.ResumeLayout(false);
            this.tlpCeldaDestinatario.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtDestinatario.Properties)).EndInit();
            this.tlpCeldaUmbral.ResumeLayout(false);
            this.tlpCeldaUmbral.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtUmbral.Properties)).EndInit();
            this.tlpCeldaTienda.ResumeLayout(false);
            this.tlpCeldaTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpCola)).EndInit();
            this.grpCola.ResumeLayout(false);
            this.grpCola.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridCola)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewCola)).EndInit();
            this.flpColaAcciones.ResumeLayout(false);
            this.flpColaAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpReglas)).EndInit();
            this.grpReglas.ResumeLayout(false);
            this.grpReglas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridReglas)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewReglas)).EndInit();
            this.flpReglasAcciones.ResumeLayout(false);
            this.flpReglasAcciones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
