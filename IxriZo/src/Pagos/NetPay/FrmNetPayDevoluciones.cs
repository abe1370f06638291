/*
 * Lets a cashier track requests to return money to a customer's card and settle each one that is
 * still open. On load the form checks whether the database has the refund table; if not, it shows
 * why and leaves the query and action buttons disabled. Otherwise Consultar lists the requests,
 * wraps each in a RenglonDevolucion that works out its visible status and allowed actions once,
 * and binds them to the grid. The focused row's action flags decide which buttons are enabled.
 * Each action confirms with the user, asks for a reason and an authorizing permission, calls the
 * service, reports its notice, and then re-queries so the grid and buttons reflect the new state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using IxriZo.Configuracion;
using IxriZo.Core.Bancario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Pagos.NetPay
{
    /// <summary>
    /// Seguimiento de las devoluciones de dinero a la tarjeta del cliente.
    /// <para>
    /// <b>Una «Sin confirmar» puede estar aplicada</b>: se revisa el portal de
    /// NetPay antes de regresar el dinero de otra manera. Desde aquí: pedir
    /// otra vez, confirmar que NetPay <i>sí</i> la aplicó, o regresarla en
    /// efectivo o en vale.
    /// </para>
    /// </summary>
    public sealed class FrmNetPayDevoluciones : XtraForm
    {
        /// <summary>
        /// Caption shared by every message box the form shows.
        /// </summary>
        private const string Titulo = "Devolución con tarjeta";

        /// <summary>
        /// Si esta base tiene el registro de devoluciones con tarjeta (V745).
        /// </summary>
        private bool _esquema;

        /// <summary>
        /// Controls are built first so ConfigurarUi can style them. At that point _esquema is still
        /// false, so the initial ActualizarBotones call leaves every button except Close disabled
        /// until Load finishes the schema probe.
        /// </summary>
        public FrmNetPayDevoluciones()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Gives the retry action the primary style and the cash refund the danger style, since
            // cash leaves the drawer.
            TemaTouch.AccionPrincipal(btnReintentar);
            TemaTouch.AccionPeligrosa(btnEfectivo);
            ActualizarBotones();
        }

        // -----------------------------------------------------------------
        // Carga
        // -----------------------------------------------------------------
        private void FrmNetPayDevoluciones_Load(object sender, EventArgs e)
        {
            // El horario del sistema, no el reloj de la PC.
            var hoy = HorarioSistema.Ahora().Date;
            // Default range is the last 30 days up to today by the system date. Because
            // chkPorResolver starts checked, AjustarFiltro disables both date editors right away.
            dtDesde.EditValue = hoy.AddDays(-30);
            dtHasta.EditValue = hoy;
            AjustarFiltro();

            Ejecutar(() =>
            {
                // Probe first: without the table, Listar and every action would fail, so the form
                // stops here instead of querying.
                var sonda = NetPayDevolucionService.SondearEsquema();
                _esquema = sonda.Disponible;

                if (!_esquema)
                {
                    // A probe with no response paints the status in the bad colour; a database
                    // that simply lacks the table gets the neutral colour, because updating the
                    // system creates it.
                    PintarEstado(SondaEsquema.Texto(sonda,
                            "Esta base todavía no tiene el registro de devoluciones " +
                            "con tarjeta (V745): se crea al actualizar el sistema " +
                            "(Verificar/Reparar tablas)."),
                        sonda.Estado == EstadoEsquema.SinRespuesta ? ColorSemantico.Malo : ColorSemantico.Neutro);
                    // Refreshes buttons so Consult and "return an unsold charge" stay disabled
                    // while _esquema is false.
                    ActualizarBotones();
                    return;
                }

                // Only reached when the table exists; it loads the grid with the default filter.
                Consultar();
            }, "FrmNetPayDevoluciones.Load", "No se pudieron consultar las devoluciones con tarjeta.");
        }

        private void chkPorResolver_CheckedChanged(object sender, EventArgs e)
        {
            // Enables or disables the date editors to match the new checkbox state.
            AjustarFiltro();
            // Conmutar es un nuevo filtro: lo que se veía ya no responde, así
            // que no se deja la fila vieja.
            grid.DataSource = null;
            // The grid is not re-queried automatically; the user must press Consult to apply the
            // new filter.
            PintarEstado("Presione «Consultar».", ColorSemantico.Neutro);
            ActualizarBotones();
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            // Every event handler runs its work through Ejecutar, passing a source tag and the
            // message to show if that work throws.
            Ejecutar(Consultar, "FrmNetPayDevoluciones.Consultar", "No se pudieron consultar las devoluciones con tarjeta.");
        }

        private void view_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            ActualizarBotones();
        }

        private void btnReintentar_Click(object sender, EventArgs e)
        {
            Ejecutar(Reintentar, "FrmNetPayDevoluciones.Reintentar", "No se pudo pedir otra vez la devolución.");
        }

        private void btnConfirmar_Click(object sender, EventArgs e)
        {
            Ejecutar(ConfirmarAplicada, "FrmNetPayDevoluciones.ConfirmarAplicada", "No se pudo confirmar la devolución.");
        }

        private void btnEfectivo_Click(object sender, EventArgs e)
        {
            Ejecutar(RegresarEnEfectivo, "FrmNetPayDevoluciones.Efectivo", "No se pudo regresar la devolución en efectivo.");
        }

        private void btnVale_Click(object sender, EventArgs e)
        {
            Ejecutar(DarVale, "FrmNetPayDevoluciones.Vale", "No se pudo emitir el vale de la devolución.");
        }

        private void btnAsentar_Click(object sender, EventArgs e)
        {
            Ejecutar(AsentarEnCorte, "FrmNetPayDevoluciones.Asentar", "No se pudo asentar la devolución en el corte.");
        }

        private void btnDescartar_Click(object sender, EventArgs e)
        {
            Ejecutar(Descartar, "FrmNetPayDevoluciones.Descartar", "No se pudo anotar la devolución como resuelta.");
        }

        private void btnDevolverCobro_Click(object sender, EventArgs e)
        {
            Ejecutar(() =>
            {
                // The dialog is disposed when the block ends. The list is only reloaded when the
                // dialog reports it sent a request, so cancelling leaves the grid as it was.
                using var forma = new FrmNetPayDevolucionCobro();
                forma.ShowDialog(this);
                if (forma.Solicito)
                    Consultar();
            }, "FrmNetPayDevoluciones.DevolverCobro", "No se pudo abrir la devolución de un cobro sin venta.");
        }

        /// <summary>
        /// Close is also the form's CancelButton, so Esc closes it.
        /// </summary>
        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Red de seguridad para los eventos: una excepción dentro de un evento
        /// se le muestra al usuario en lugar de salir del formulario.
        /// </summary>
        private void Ejecutar(Action accion, string origen, string queFallo)
        {
            // Catches any exception from the action and shows it through ErroresUi with the source
            // tag, so a failed query or service call leaves the form open.
            try
            {
                accion();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, origen, queFallo, ex);
            }
        }

        // -----------------------------------------------------------------
        // Consulta
        // -----------------------------------------------------------------
        private void AjustarFiltro()
        {
            // Dates only matter for the full listing; in "only unresolved" mode the range editors
            // are disabled.
            var fechas = !chkPorResolver.Checked;
            dtDesde.Enabled = fechas;
            dtHasta.Enabled = fechas;
        }

        private void Consultar()
        {
            // Guard so a query never runs against a database without the refund table.
            if (!_esquema) return;

            var porResolver = chkPorResolver.Checked;
            var hoy = HorarioSistema.Ahora().Date;

            // An empty editor falls back to the same defaults as Load: today minus 30 days for
            // From and today for To. Times are dropped with .Date.
            var desde = dtDesde.EditValue as DateTime? is { } d ? d.Date : hoy.AddDays(-30);
            var hasta = dtHasta.EditValue as DateTime? is { } h ? h.Date : hoy;
            // The upper bound is exclusive and one day past To, so the whole To day is included.
            // Example: From = To = day D gives the range [D, D+1).
            var finExclusivo = hasta.AddDays(1);

            // The range is checked only in the full listing. Example: From = D and To = D−1 gives
            // an exclusive end of D, which is not after D, so the user is told and nothing is
            // queried.
            if (!porResolver && finExclusivo <= desde)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a «Desde».", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Lo que estaba no sirve de nada una vez que la consulta falla o el
            // filtro es otro.
            grid.DataSource = null;
            // The failure text is painted before Listar runs. If the query throws, Ejecutar shows
            // the error and the label already says the query failed, instead of showing the last
            // result's summary over an empty grid.
            PintarEstado("No se pudieron consultar las devoluciones con tarjeta.", ColorSemantico.Neutro);

            var filas = NetPayDevolucionService.Listar(desde, finExclusivo, porResolver);

            // One timestamp is shared by every row, so all statuses and actions are judged against
            // the same instant.
            var ahora = HorarioSistema.Ahora();
            var renglones = filas.Select(f => new RenglonDevolucion(f, ahora)).ToList();

            grid.DataSource = renglones;
            // Captions are set after binding, because the grid generates its columns from the
            // bound row type when DataSource is assigned.
            Columnas();

            // A row counts as pending when it allows at least one action. A row that is only
            // waiting for the processor has no actions, so it counts as done here.
            var porHacer = renglones.Count(r => r.Acciones != AccionDevolucion.Ninguna);
            // The "in the period" suffix is only meaningful when the date range applies.
            var enPeriodo = porResolver ? string.Empty : " en el periodo";

            if (porHacer == 0)
            {
                PintarEstado(porResolver
                        ? "Ninguna devolución con tarjeta falta por resolver."
                        : $"{renglones.Count} devolución(es) con tarjeta en el periodo; ninguna falta por resolver.",
                    ColorSemantico.Bueno);
            }
            else
            {
                // The amount in the status sums only the pending rows. Example: two pending rows
                // of 100.00 and 50.00 plus one finished row give "2 … por $150.00" in the current
                // culture's currency format.
                var importe = renglones.Where(r => r.Acciones != AccionDevolucion.Ninguna)
                    .Sum(r => r.Monto);
                PintarEstado(
                    $"{porHacer} devolución(es) con tarjeta falta(n) por resolver{enPeriodo}, por {importe:C2}.",
                    ColorSemantico.Alerta);
            }

            // Rebinding can change the focused row, so the buttons are recomputed for whatever row
            // is focused now.
            ActualizarBotones();
        }

        private void Columnas()
        {
            // Field names must match RenglonDevolucion property names. Properties marked
            // Browsable(false) get no column, and Col skips any name it does not find.
            Col("Solicitud", "Solicitud", 70);
            Col("Fecha", "Fecha/Hora", 125, "g");
            Col("Origen", "Origen", 150);
            Col("Ticket", "Ticket", 110);
            Col("Devolucion", "Devolución", 110);
            Col("Monto", "Importe", 95, "C2");
            Col("Estatus", "Estatus", 100);
            Col("Falta", "Qué falta", 220);
            Col("Resolucion", "Resolución", 160);
            Col("Mensaje", "Respuesta de NetPay", 240);
            Col("Motivo", "Motivo", 200);
        }

        /// <summary>
        /// The format "g" marks a date/time column; any other non-empty format is treated as
        /// numeric, for example "C2" for currency.
        /// </summary>
        private void Col(string campo, string caption, int width, string? formato = null)
        {
            var col = view.Columns[campo];
            // A missing column is ignored rather than treated as an error.
            if (col is null) return;
            col.Caption = caption;
            col.Width = width;
            if (!string.IsNullOrEmpty(formato))
            {
                col.DisplayFormat.FormatType = formato == "g"
                    ? DevExpress.Utils.FormatType.DateTime
                    : DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
            }
        }

        /// <summary>
        /// UseForeColor must be set or the label keeps its theme colour and ignores the semantic
        /// colour.
        /// </summary>
        private void PintarEstado(string texto, Color color)
        {
            lblEstado.Text = texto;
            lblEstado.Appearance.ForeColor = color;
            lblEstado.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Returns null when no row is focused or the grid is empty.
        /// </summary>
        private RenglonDevolucion? Seleccion() => view.GetFocusedRow() as RenglonDevolucion;

        /// <summary>
        /// Cada botón se activa según lo que de verdad le falta a la fila que
        /// está seleccionada.
        /// </summary>
        private void ActualizarBotones()
        {
            // With no selection the flags fall back to none, so every row-action button is
            // disabled.
            var sel = Seleccion();
            var acciones = sel?.Acciones ?? AccionDevolucion.Ninguna;

            // Each button maps to one flag of the row's action set, so several can be enabled at
            // once for the same row.
            btnReintentar.Enabled = acciones.HasFlag(AccionDevolucion.Reintentar);
            btnConfirmar.Enabled = acciones.HasFlag(AccionDevolucion.ConfirmarAplicada);
            btnEfectivo.Enabled = acciones.HasFlag(AccionDevolucion.Efectivo);
            btnVale.Enabled = acciones.HasFlag(AccionDevolucion.Vale);
            btnAsentar.Enabled = acciones.HasFlag(AccionDevolucion.AsentarCorte);
            btnDescartar.Enabled = acciones.HasFlag(AccionDevolucion.Descartar);
            // La excepción no ligada a una venta: no necesita fila de la grilla.
            btnDevolverCobro.Enabled = _esquema;
            // Consult and "return an unsold charge" depend only on the schema, not on the
            // selection.
            btnConsultar.Enabled = _esquema;
        }

        /// <summary>
        /// Checks the refund permission for the current user. The result carries whether the action
        /// may go ahead and, when given, the id of the user who authorized it; each action passes
        /// that id on to the service.
        /// </summary>
        private (bool Permitido, int? IdUsuarioAutoriza) Autorizar(string queSeHace) =>
            RoleGuard.RequirePermissionConAutorizante(this, "FUNC_CAJA_DEVOLUCION_TARJETA", queSeHace);

        /// <summary>
        /// Null when no user is signed in; the service calls receive it as is.
        /// </summary>
        private static int? UsuarioActual => Program.UsuarioActual?.IdUsuario;

        /// <summary>
        /// Vuelve a pedir a NetPay que regrese el dinero. A una «Sin confirmar»
        /// se le advierte que podría devolverse dos veces.
        /// </summary>
        private void Reintentar()
        {
            // Every action re-reads the focused row when it runs, because focus may have moved
            // since the buttons were enabled.
            var sel = Seleccion();
            if (sel is null) return;

            // The configuration is checked before any question or authorization, so the user is
            // not asked to confirm a request that cannot be sent.
            var servicio = NetPayDevolucionService.DesdeConfiguracion();
            var faltaConfig = servicio.FaltaConfiguracion;
            if (faltaConfig is not null)
            {
                XtraMessageBox.Show(this, faltaConfig, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // "Sin confirmar" means the earlier request got no answer. That changes both the
            // wording and the icon of the confirmation, because a second request could refund the
            // amount twice.
            var sinConfirmar = sel.EstatusVisible == "SIN_CONFIRMAR";

            var pregunta = sinConfirmar
                ? $"NetPay no contestó la vez anterior: si sí la aplicó y al cobro todavía " +
                  $"le queda saldo, pedirla otra vez devolvería {sel.Monto:C2} DOS veces. " +
                  $"Revise primero el portal de NetPay.\n\n¿Pedirla otra vez de todos modos?"
                : $"¿Pedir otra vez a NetPay que regrese {sel.Monto:C2} a la tarjeta del cliente?";

            if (XtraMessageBox.Show(this, pregunta, Titulo, MessageBoxButtons.YesNo,
                    sinConfirmar ? MessageBoxIcon.Warning : MessageBoxIcon.Question)
                != DialogResult.Yes)
                return;

            // Authorization comes after the user confirms, so a supervisor is only asked for a
            // request the cashier actually wants to send.
            var autoriza = Autorizar($"Pedir otra vez a NetPay la devolución de {sel.Monto:C2} a la tarjeta");
            if (!autoriza.Permitido) return;

            var id = sel.Solicitud;
            var idUsuario = UsuarioActual;
            // Esperar runs the asynchronous retry while showing the given progress text and
            // returns its result.
            var r = NetPayDevolucionUi.Esperar(() => servicio.ReintentarAsync(id, string.Empty, idUsuario, autoriza.IdUsuarioAutoriza),
                "Pidiendo otra vez a NetPay que regrese el dinero a la tarjeta…");

            // The result counts as complete only when the processor approved it and it was either
            // posted to the cash cut or came with no posting notice. An approved refund with a
            // posting notice is shown with a warning icon.
            var listo = r.Aprobada && (r.Asentada || string.IsNullOrEmpty(r.AvisoAsiento));
            XtraMessageBox.Show(this, NetPayDevolucionUi.Describir(r), Titulo,
                MessageBoxButtons.OK,
                listo ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Re-queries so the row's new status and actions replace the old ones.
            Consultar();
        }

        /// <summary>
        /// «NetPay sí la aplicó»: se confirma tras revisar el portal de NetPay.
        /// </summary>
        private void ConfirmarAplicada()
        {
            var sel = Seleccion();
            if (sel is null) return;

            // Only rows from a merchandise return, which have a ticket, are posted to this
            // register's cut, so only they get the extra warning.
            var aviso = sel.EsDeTicket
                ? " Se asienta en el corte de esta caja como regresada con tarjeta."
                : string.Empty;

            if (XtraMessageBox.Show(this,
                    $"Confirme solo si en el portal de NetPay la devolución de {sel.Monto:C2} " +
                    $"aparece APLICADA a la tarjeta del cliente.{aviso}\n\n¿NetPay sí la aplicó?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // A null reason means the user cancelled, and the action stops without asking for
            // authorization.
            var motivo = NetPayDevolucionUi.PedirMotivo(this,
                "¿Dónde se comprobó que NetPay la aplicó? (por ejemplo, «Portal de NetPay, movimiento del 18 de noviembre»)");
            if (motivo is null) return;

            var autoriza = Autorizar($"Confirmar que NetPay aplicó la devolución de {sel.Monto:C2}");
            if (!autoriza.Permitido) return;

            // The service returns a notice text, or null when it had nothing to report.
            var aviso2 = NetPayDevolucionService.ConfirmarAplicada(sel.Solicitud, motivo, UsuarioActual, autoriza.IdUsuarioAutoriza);

            // The record is read back because the notice alone does not say whether the resolution
            // was saved. Only a stored resolution of "APLICADA" counts as confirmed.
            var quedo = NetPayDevolucionService.Leer(sel.Solicitud)?.Resolucion == "APLICADA";

            // Three outcomes: confirmed with no notice, confirmed but not posted to the cut (the
            // notice says why), or not confirmed at all.
            if (quedo && aviso2 is null)
            {
                XtraMessageBox.Show(this,
                    "Quedó como aplicada por NetPay" + (sel.EsDeTicket ? " y asentada en el corte." : "."),
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (quedo)
            {
                XtraMessageBox.Show(this,
                    "Quedó como aplicada por NetPay, pero no se asentó en el corte: " + aviso2 +
                    "\n\nAsiéntela con «Asentar en el corte» cuando la caja tenga un turno abierto.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                XtraMessageBox.Show(this, "No se confirmó: " + aviso2,
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Consultar();
        }

        /// <summary>La opción de no devolver a la tarjeta: sacar el dinero del cajón.</summary>
        private void RegresarEnEfectivo()
        {
            var sel = Seleccion();
            if (sel is null) return;

            // The confirmation states the amount, the ticket and that it comes from this
            // register's open shift before anything is asked or authorized.
            if (XtraMessageBox.Show(this,
                    $"Se sacarán {sel.Monto:C2} del cajón (la forma marcada como efectivo) " +
                    $"para el cliente del ticket {sel.Ticket}, en el turno abierto de esta " +
                    $"caja.\n\n¿Regresarlos en efectivo?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The reason prompt is pre-filled with a default text the user can keep or change.
            var motivo = NetPayDevolucionUi.PedirMotivo(this, "Motivo de regresarla en efectivo:",
                "NetPay no la devolvió");
            if (motivo is null) return;

            var autoriza = Autorizar($"Regresar en efectivo {sel.Monto:C2} que NetPay no devolvió");
            if (!autoriza.Permitido) return;

            // A null notice means the cash refund was recorded; any text means nothing was
            // returned, and it is shown to the user.
            var aviso = NetPayDevolucionService.ResolverEnEfectivo(
                sel.Solicitud, motivo, UsuarioActual, autoriza.IdUsuarioAutoriza);

            XtraMessageBox.Show(this,
                aviso is null
                    ? $"Se regresaron {sel.Monto:C2} en efectivo: entrégueselos al cliente."
                    : "No se regresó: " + aviso,
                Titulo, MessageBoxButtons.OK,
                aviso is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Consultar();
        }

        /// <summary>La otra opción de no devolver a la tarjeta: un vale.</summary>
        private void DarVale()
        {
            var sel = Seleccion();
            if (sel is null) return;

            var motivo = NetPayDevolucionUi.PedirMotivo(this,
                $"Motivo de dar un vale por {sel.Monto:C2}:", "NetPay no la devolvió");
            if (motivo is null) return;

            var autoriza = Autorizar($"Dar un vale por {sel.Monto:C2} que NetPay no devolvió");
            if (!autoriza.Permitido) return;

            // Returns the voucher number together with a notice; the number is only shown when the
            // notice is null.
            var (folio, aviso) = NetPayDevolucionService.ResolverEnVale(
                sel.Solicitud, motivo, UsuarioActual, autoriza.IdUsuarioAutoriza);

            XtraMessageBox.Show(this,
                aviso is null
                    ? $"Se emitió el vale {folio} por {sel.Monto:C2}: entrégueselo al cliente; " +
                      $"se cobra con la forma de monedero tecleando ese folio."
                    : "No se emitió el vale: " + aviso,
                Titulo, MessageBoxButtons.OK,
                aviso is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Consultar();
        }

        /// <summary>Asienta en el corte la devolución que NetPay ya aprobó.</summary>
        private void AsentarEnCorte()
        {
            var sel = Seleccion();
            if (sel is null) return;

            // Posting asks for authorization but no reason, and only the request id and null are
            // passed to the service.
            if (!Autorizar($"Asentar en el corte la devolución con tarjeta de {sel.Monto:C2}").Permitido) return;

            // A non-null notice, such as no open shift, is shown as the reason the refund was not
            // posted.
            var aviso = NetPayDevolucionService.AsentarEnCorte(sel.Solicitud, null);

            XtraMessageBox.Show(this,
                aviso is null
                    ? $"Se asentaron {sel.Monto:C2} en el corte de esta caja como regresados con tarjeta."
                    : "No se asentó: " + aviso,
                Titulo, MessageBoxButtons.OK,
                aviso is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Consultar();
        }

        /// <summary>
        /// «Ya se resolvió con NetPay»: anota como resuelta fuera del sistema la
        /// devolución de un cobro sin venta.
        /// </summary>
        private void Descartar()
        {
            var sel = Seleccion();
            if (sel is null) return;

            var motivo = NetPayDevolucionUi.PedirMotivo(this,
                $"¿Cómo se resolvió con NetPay? (por ejemplo, «NetPay la aplicó desde su " +
                $"portal, folio de aclaración 123»)");
            if (motivo is null) return;

            var autoriza = Autorizar($"Anotar como resuelta con NetPay la devolución de {sel.Monto:C2}");
            if (!autoriza.Permitido) return;

            // Same notice convention as the other actions: null means it was recorded as resolved.
            var aviso = NetPayDevolucionService.Descartar(sel.Solicitud, motivo, UsuarioActual, autoriza.IdUsuarioAutoriza);

            XtraMessageBox.Show(this,
                aviso is null ? "Quedó anotada como resuelta con NetPay." : "No se anotó: " + aviso,
                Titulo, MessageBoxButtons.OK,
                aviso is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Consultar();
        }

        // -----------------------------------------------------------------
        // Formato
        // -----------------------------------------------------------------
        /// <summary>
        /// Lo que le falta a la fila, dicho para la grilla.
        /// </summary>
        internal static string QueFalta(AccionDevolucion a, string estatusVisible)
        {
            // A row with no actions shows text only while it is still pending with the processor;
            // finished rows show an empty cell.
            if (a == AccionDevolucion.Ninguna)
            {
                // Sin nada que hacer: solo una pendiente sigue en camino a NetPay.
                return estatusVisible == "PENDIENTE" ? "Esperando a NetPay" : string.Empty;
            }

            // Exact equality: this matches only when posting to the cut is the sole flag, not when
            // it is combined with others.
            if (a == AccionDevolucion.AsentarCorte)
                return "Asentarla en el corte";

            // An unconfirmed row always points to the portal first, whatever flags it has, because
            // any other action could refund twice.
            if (estatusVisible == "SIN_CONFIRMAR")
                return "Revisar el portal de NetPay";

            // Varias opciones a la vez: se listan todas.
            var opciones = new List<string>();
            // Options are listed in a fixed order, and cash and voucher merge into one phrase when
            // either flag is set. Example: Reintentar | Efectivo | Vale gives "Pedirla otra vez o
            // regresarla en efectivo o en vale".
            if (a.HasFlag(AccionDevolucion.Reintentar)) opciones.Add("pedirla otra vez");
            if (a.HasFlag(AccionDevolucion.ConfirmarAplicada)) opciones.Add("confirmar que NetPay la aplicó");
            if ((a & (AccionDevolucion.Efectivo | AccionDevolucion.Vale)) != 0) opciones.Add("regresarla en efectivo o en vale");
            if (a.HasFlag(AccionDevolucion.Descartar)) opciones.Add("aclararla con NetPay");

            var resumen = string.Join(" o ", opciones);
            // Capitalizes only the first letter of the joined text. If no listed flag is set the
            // list is empty, and an empty string is returned so resumen[0] is never read.
            return resumen.Length == 0 ? string.Empty : char.ToUpperInvariant(resumen[0]) + resumen[1..];
        }

        // -----------------------------------------------------------------
        // Diseño
        // -----------------------------------------------------------------
        private System.ComponentModel.IContainer components = null;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnReintentar;
        private SimpleButton btnConfirmar;
        private SimpleButton btnEfectivo;
        private SimpleButton btnVale;
        private SimpleButton btnAsentar;
        private SimpleButton btnDescartar;
        private SimpleButton btnDevolverCobro;
        private SimpleButton btnCerrar;
        private FlowLayoutPanel flpFiltro;
        private CheckEdit chkPorResolver;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private SimpleButton btnConsultar;
        private LabelControl lblInstruccion;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private LabelControl lblEstado;

        /// <summary>
        /// Disposes the designer's component container, if one was created, before the base form
        /// releases its controls.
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
        /// Docked controls are laid out in reverse of the order they are added. The button bar
        /// therefore sits at the very top, followed by the filter bar and the instructions, the
        /// status label sits at the bottom, and the grid, added first, fills the space that
        /// remains.
        /// </summary>
        private void InitializeComponent()
        {
            flpBotones = new FlowLayoutPanel();
            btnReintentar = new SimpleButton();
            btnConfirmar = new SimpleButton();
            btnEfectivo = new SimpleButton();
            btnVale = new SimpleButton();
            btnAsentar = new SimpleButton();
            btnDescartar = new SimpleButton();
            btnDevolverCobro = new SimpleButton();
            btnCerrar = new SimpleButton();
            flpFiltro = new FlowLayoutPanel();
            chkPorResolver = new CheckEdit();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            btnConsultar = new SimpleButton();
            lblInstruccion = new LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblEstado = new LabelControl();
            flpBotones.SuspendLayout();
            flpFiltro.SuspendLayout();
            ((ISupportInitialize)chkPorResolver.Properties).BeginInit();
            ((ISupportInitialize)dtDesde.Properties).BeginInit();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtHasta.Properties).BeginInit();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnReintentar);
            flpBotones.Controls.Add(btnConfirmar);
            flpBotones.Controls.Add(btnEfectivo);
            flpBotones.Controls.Add(btnVale);
            flpBotones.Controls.Add(btnAsentar);
            flpBotones.Controls.Add(btnDescartar);
            flpBotones.Controls.Add(btnDevolverCobro);
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Top;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(6, 6, 6, 0);
            flpBotones.TabIndex = 0;
            //
            // btnReintentar
            //
            btnReintentar.Name = "btnReintentar";
            btnReintentar.Size = new Size(170, 48);
            btnReintentar.TabIndex = 0;
            btnReintentar.Text = "Pedirla otra vez";
            btnReintentar.ToolTip = "Vuelve a pedir a NetPay que regrese el dinero a la tarjeta";
            btnReintentar.Click += btnReintentar_Click;
            //
            // btnConfirmar
            //
            btnConfirmar.Name = "btnConfirmar";
            btnConfirmar.Size = new Size(190, 48);
            btnConfirmar.TabIndex = 1;
            btnConfirmar.Text = "NetPay sí la aplicó";
            btnConfirmar.ToolTip = "Úselo solo si en el portal de NetPay la devolución aparece aplicada";
            btnConfirmar.Click += btnConfirmar_Click;
            //
            // btnEfectivo
            //
            btnEfectivo.Name = "btnEfectivo";
            btnEfectivo.Size = new Size(190, 48);
            btnEfectivo.TabIndex = 2;
            btnEfectivo.Text = "Regresar en efectivo";
            btnEfectivo.ToolTip = "Saca el importe del cajón para el cliente";
            btnEfectivo.Click += btnEfectivo_Click;
            //
            // btnVale
            //
            btnVale.Name = "btnVale";
            btnVale.Size = new Size(140, 48);
            btnVale.TabIndex = 3;
            btnVale.Text = "Dar un vale";
            btnVale.ToolTip = "Emite un vale por el importe para el cliente";
            btnVale.Click += btnVale_Click;
            //
            // btnAsentar
            //
            btnAsentar.Name = "btnAsentar";
            btnAsentar.Size = new Size(190, 48);
            btnAsentar.TabIndex = 4;
            btnAsentar.Text = "Asentar en el corte";
            btnAsentar.ToolTip = "Registra en el turno abierto de esta caja la devolución que NetPay ya aprobó";
            btnAsentar.Click += btnAsentar_Click;
            //
            // btnDescartar
            //
            btnDescartar.Name = "btnDescartar";
            btnDescartar.Size = new Size(200, 48);
            btnDescartar.TabIndex = 5;
            btnDescartar.Text = "Resuelta con NetPay";
            btnDescartar.ToolTip = "Anota que la devolución de un cobro sin venta se resolvió fuera del sistema";
            btnDescartar.Click += btnDescartar_Click;
            //
            // btnDevolverCobro
            //
            btnDevolverCobro.Name = "btnDevolverCobro";
            btnDevolverCobro.Size = new Size(240, 48);
            btnDevolverCobro.TabIndex = 6;
            btnDevolverCobro.Text = "Devolver un cobro sin venta…";
            btnDevolverCobro.ToolTip = "Regresa a la tarjeta un cobro de NetPay que no quedó en ninguna venta";
            btnDevolverCobro.Click += btnDevolverCobro_Click;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(130, 48);
            btnCerrar.TabIndex = 7;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // flpFiltro
            //
            flpFiltro.AutoSize = true;
            flpFiltro.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltro.Controls.Add(chkPorResolver);
            flpFiltro.Controls.Add(lblDesde);
            flpFiltro.Controls.Add(dtDesde);
            flpFiltro.Controls.Add(lblHasta);
            flpFiltro.Controls.Add(dtHasta);
            flpFiltro.Controls.Add(btnConsultar);
            flpFiltro.Dock = DockStyle.Top;
            flpFiltro.Name = "flpFiltro";
            flpFiltro.Padding = new Padding(6, 4, 6, 0);
            flpFiltro.TabIndex = 1;
            //
            // chkPorResolver
            //
            chkPorResolver.EditValue = true;
            chkPorResolver.Margin = new Padding(3, 8, 12, 3);
            chkPorResolver.Name = "chkPorResolver";
            chkPorResolver.Properties.AutoWidth = true;
            chkPorResolver.Properties.Caption = "Solo las que falta resolver";
            chkPorResolver.Size = new Size(180, 20);
            chkPorResolver.TabIndex = 0;
            chkPorResolver.CheckedChanged += chkPorResolver_CheckedChanged;
            //
            // lblDesde
            //
            lblDesde.Margin = new Padding(3, 11, 3, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 1;
            lblDesde.Text = "Desde:";
            //
            // dtDesde
            //
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(3, 6, 9, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            dtDesde.Size = new Size(130, 20);
            dtDesde.TabIndex = 2;
            //
            // lblHasta
            //
            lblHasta.Margin = new Padding(3, 11, 3, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 3;
            lblHasta.Text = "Hasta:";
            //
            // dtHasta
            //
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(3, 6, 9, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            dtHasta.Size = new Size(130, 20);
            dtHasta.TabIndex = 4;
            //
            // btnConsultar
            //
            btnConsultar.Margin = new Padding(3, 3, 3, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(130, 36);
            btnConsultar.TabIndex = 5;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += btnConsultar_Click;
            //
            // lblInstruccion
            //
            lblInstruccion.Appearance.Options.UseTextOptions = true;
            lblInstruccion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInstruccion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInstruccion.Dock = DockStyle.Top;
            lblInstruccion.Name = "lblInstruccion";
            lblInstruccion.Padding = new Padding(10, 6, 10, 6);
            lblInstruccion.TabIndex = 2;
            lblInstruccion.Text = "Devoluciones de dinero a la tarjeta del cliente pedidas a NetPay. " +
                "Una «Sin confirmar» puede estar aplicada: revise el portal de NetPay ANTES de " +
                "regresar el dinero de otra manera. Lo que NetPay rechazó o no se mandó se pide " +
                "otra vez o, si es de un ticket, se regresa en efectivo o en vale.";
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 3;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;
            //
            // lblEstado
            //
            lblEstado.Appearance.FontStyleDelta = FontStyle.Bold;
            lblEstado.Appearance.Options.UseFont = true;
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(12, 8, 12, 8);
            lblEstado.TabIndex = 4;
            //
            // FrmNetPayDevoluciones
            //
            CancelButton = btnCerrar;
            ClientSize = new Size(980, 560);
            Controls.Add(grid);
            Controls.Add(lblInstruccion);
            Controls.Add(flpFiltro);
            Controls.Add(flpBotones);
            Controls.Add(lblEstado);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            Name = "FrmNetPayDevoluciones";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Devoluciones con tarjeta (NetPay)";
            Load += FrmNetPayDevoluciones_Load;
            flpBotones.ResumeLayout(false);
            flpFiltro.ResumeLayout(false);
            flpFiltro.PerformLayout();
            ((ISupportInitialize)chkPorResolver.Properties).EndInit();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtDesde.Properties).EndInit();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtHasta.Properties).EndInit();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Renglón de la grilla. Expone la fila y el estatus de visualización ya
        /// resuelto.
        /// </summary>
        public sealed class RenglonDevolucion
        {
            /// <summary>
            /// Status and actions are computed once, when the row is built, from the timestamp
            /// shared by the whole query. A row shown on screen does not change with the clock
            /// until Consultar rebuilds the list.
            /// </summary>
            public RenglonDevolucion(FilaDevolucionNetPay fila, DateTime ahora)
            {
                this.Fila = fila;
                // The visible status depends on the stored status, the request date and the
                // current time, so the same stored status can be shown differently depending on
                // when the query runs.
                EstatusVisible = NetPayDevolucion.EstatusVisible(fila.Estatus, fila.FechaSolicitud, ahora);
                Acciones = NetPayDevolucion.Acciones(fila.Solicitud, ahora);
            }

            /// <summary>
            /// Browsable(false) keeps this property out of the grid's generated columns; the grid
            /// shows the flattened properties below instead.
            /// </summary>
            [Browsable(false)]
            public FilaDevolucionNetPay Fila { get; }

            [Browsable(false)]
            public string EstatusVisible { get; }

            /// <summary>
            /// Flag set read by ActualizarBotones, by the pending count in Consultar and by
            /// QueFalta.
            /// </summary>
            [Browsable(false)]
            public AccionDevolucion Acciones { get; }

            /// <summary>True si viene de una devolución de mercancía (tiene ticket).</summary>
            [Browsable(false)]
            public bool EsDeTicket => Fila.Origen == "DEVOLUCION";

            /// <summary>
            /// The request id is the key passed to every service call for this row.
            /// </summary>
            public int Solicitud => Fila.IdNetPayDevolucion;

            public DateTime Fecha => Fila.FechaSolicitud;

            /// <summary>«Cobro sin venta» o «Devolución de mercancía».</summary>
            public string Origen => EsDeTicket
                ? "Devolución de mercancía"
                : "Cobro sin venta";

            /// <summary>El folio de la venta.</summary>
            public string Ticket => Fila.FolioVenta;

            /// <summary>El folio de la devolución.</summary>
            public string Devolucion => Fila.FolioDevolucion;

            /// <summary>
            /// The amount is used in the confirmation prompts and in the pending total in the
            /// status label.
            /// </summary>
            public decimal Monto => Fila.Monto;

            /// <summary>
            /// Display text for the status computed in the constructor, not for the raw stored
            /// value.
            /// </summary>
            public string Estatus => NetPayDevolucion.Describir(EstatusVisible);

            /// <summary>
            /// Recomputed on each read from the flags and status fixed at construction, so it stays
            /// consistent with the enabled buttons.
            /// </summary>
            public string Falta => QueFalta(Acciones, EstatusVisible);

            public string Resolucion => NetPayDevolucion.DescribirResolucion(Fila.Resolucion);

            /// <summary>
            /// La respuesta de NetPay, precedida de su código si lo trae.
            /// </summary>
            public string Mensaje => string.IsNullOrEmpty(Fila.Codigo)
                ? Fila.Mensaje
                : $"{Fila.Codigo}: {Fila.Mensaje}";

            /// <summary>
            /// Shows the stored reason as is.
            /// </summary>
            public string Motivo => Fila.Motivo;
        }
    }
}
