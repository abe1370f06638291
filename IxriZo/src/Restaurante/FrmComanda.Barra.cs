using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Layout;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Security;
using System.Data;
using Microsoft.Data.SqlClient; // System.Data.SqlClient no existe en .NET Core/.NET 5+; este proyecto usa Microsoft.Data.SqlClient.
using static IxriZo.Helpers.Diseno;


namespace IxriZo.Restaurante
{
    /// <summary>
    /// Barra inferior de la comanda: los botones se agrupan en cajones, uno por *estado de la
    /// comanda*: La orden, La cuenta, La mesa, El papel y Terminar. El orden de los cajones es
    /// <see cref="GrupoBarra"/>.
    /// </summary>
    public partial class FrmComanda
    {
        // ── Barra ───────────────────────────────────────────────────────────────
        private Panel? _hostBarra;
        private Panel? _bandaBarra;
        private readonly Dictionary<GrupoBarra, CajonBarra> _cajones = new();
        private SimpleButton? _btnDescuento, _btnJuntar, _btnPreCuenta, _btnDividir, _btnMesero, _btnTerminar;

        /// <summary>Cajón de la barra: los botones que comparten un estado, con su rótulo.</summary>
        private sealed class CajonBarra
        {
            public Panel? Caja;
            public LabelControl? Titulo;
            public List<Control> Botones = new();
        }

        /// <summary>Evita reentrar en el reparto de los cajones mientras ya se está haciendo.</summary>
        private bool _acomodandoBarra;

        /// <summary>
        /// Construye la barra: un host dentro de <c>pnlBotones</c> con una banda que contiene un
        /// cajón por estado de la comanda, y reparte en ellos los botones.
        /// </summary>
        private void ConstruirBarraComanda()
        {
            var band  = new Panel { Location = new Point(0, 0), AutoSize = false, AutoScroll = false, BackColor = Color.Transparent };
            var host  = new Panel { Location = new Point(0, 0), AutoSize = false, AutoScroll = false, BackColor = Color.Transparent };
            _bandaBarra = band;
            _hostBarra = host;
            host.Controls.Add(band);

            // 1. Se recogen los botones de pnlBotones sin destruirlos: sus eventos ya están
            //    suscritos.
            var botones = new List<Control>();
            // The controls are copied into a list first, because removing them from
            // pnlBotones.Controls while enumerating that same collection would break the
            // enumeration.
            foreach (Control c in pnlBotones.Controls) botones.Add(c);
            foreach (var c in botones) pnlBotones.Controls.Remove(c);

            // 2. Un cajón por cada estado de la comanda (GrupoBarra). Cada uno se muestra solo
            //    cuando tiene botones (AcomodarBarra).
            CrearCajon(GrupoBarra.Orden,    "LA ORDEN");
            CrearCajon(GrupoBarra.Cuenta,   "LA CUENTA");
            CrearCajon(GrupoBarra.Mesa,     "LA MESA");
            CrearCajon(GrupoBarra.Papel,    "EL PAPEL");
            CrearCajon(GrupoBarra.Terminar, "TERMINAR");

            // 3. ── Botones propios de la barra.
            _btnDescuento = Boton("％  Descuento",   Paleta.Morado, OpDescuentoCuenta);
            _btnJuntar    = Boton("🔗  Juntar mesas", Paleta.Azul, OpJuntarMesa);
            _btnPreCuenta = Boton("👁  Pre-cuenta",   Paleta.Gris, OpPreCuenta);
            _btnDividir   = Boton("✂  Dividir platillo", Paleta.Teal, OpDividirPlatillo);
            _btnMesero    = Boton("👤  Mesero",        Paleta.Texto, OpCambiarMesero);
            _btnTerminar  = Boton("✔  Terminar",       Paleta.Naranja, OpTerminarMesa);

            // 3c. ── Rótulos de los botones del diseñador ──
            //    El evento es el mismo: solo cambia el texto en pantalla.
            btnImprimirCuenta.Text = "📄  Cuenta";
            btnDividirCuenta.Text  = "💴  Separar cuenta";
            btnCancelarCom.Text    = "✖  Cancelar cuenta";
            btnReimprimir.Text     = "🖨  Reimprimir";

            // 4. La orden: pasos de la captura.
            AgregarABarra(btnEnviarCocina,    GrupoBarra.Orden);
            AgregarABarra(btnCancelarLinea,   GrupoBarra.Orden);
            AgregarABarra(_btnDividir,        GrupoBarra.Orden);

            // 5. La cuenta: dinero y copias.
            AgregarABarra(_btnDescuento,      GrupoBarra.Cuenta);
            AgregarABarra(btnDividirCuenta,   GrupoBarra.Cuenta);
            AgregarABarra(_btnJuntar,         GrupoBarra.Cuenta);
            AgregarABarra(btnCancelarCom,     GrupoBarra.Cuenta);

            // 6. La mesa.
            AgregarABarra(_btnMesero,         GrupoBarra.Mesa);

            // 7. El papel.
            AgregarABarra(_btnPreCuenta,      GrupoBarra.Papel);
            AgregarABarra(btnImprimirCuenta,  GrupoBarra.Papel);
            AgregarABarra(btnReimprimir,      GrupoBarra.Papel);

            // 8. Cerrar la cuenta.
            AgregarABarra(_btnTerminar,       GrupoBarra.Terminar);
            AgregarABarra(btnCobrar,          GrupoBarra.Terminar);

            // The size handlers are hooked only after every box and button exists. AcomodarBarra
            // returns early while _bandaBarra is null, but AcomodarCajones also needs _hostBarra.
            pnlBotones.Controls.Add(host);
            pnlBotones.SizeChanged += (_, __) => AcomodarBarra();
            pnlDer.SizeChanged     += (_, __) => AcomodarBarra();
            Shown                  += (_, __) => AcomodarBarra();
            Resize                 += (_, __) => AcomodarBarra();
            // The first layout runs here, and again on Shown. The real sizes of pnlBotones and
            // pnlDer are usually known only after the form is shown.
            AcomodarBarra();
        }

        private void CrearCajon(GrupoBarra grupo, string titulo)
        {
            var caja = new Panel { AutoSize = false, BackColor = Color.Transparent, Visible = false };
            var t    = new LabelControl { Text = titulo, AutoSizeMode = LabelAutoSizeMode.None };
            Diseno.Rotulo(t, Tipo.MicroFuerte, Paleta.TextoTerciario);
            caja.Controls.Add(t);
            _bandaBarra!.Controls.Add(caja);
            _cajones[grupo] = new CajonBarra { Caja = caja, Titulo = t };
        }

        private void AgregarABarra(Control? b, GrupoBarra grupo, int anchoMin = 0)
        {
            if (b == null) return;
            // Only groups created by CrearCajon have a box. A group without one still gets the
            // button added, loose in the band or the panel, so its event stays reachable.
            if (!_cajones.TryGetValue(grupo, out CajonBarra? cajon))
            {
                // Sin caja destino (defensa): que el botón no se pierda.
                if (_bandaBarra != null) _bandaBarra.Controls.Add(b);
                else                     pnlBotones.Controls.Add(b);
                return;
            }
            AjustarTactil(b, anchoMin);
            cajon.Caja!.Controls.Add(b);
            cajon.Botones.Add(b);
            // AgregarABarra lays out again on every add, so buttons added later (for example by
            // ConstruirBotonesComensal) take their place without another explicit call.
            cajon.Caja.Visible = true;
            AcomodarBarra();
        }

        /// <summary>Ancho del botón: lo que pide su texto con aire, nunca menos de <see cref="AnchoMinBoton"/>.</summary>
        private static int MedirBoton(string? texto)
            => Math.Max(AnchoMinBoton,
                        TextRenderer.MeasureText(texto ?? "", Tipo.Realce).Width + AireTexto);

        /// <summary>Deja el botón en formato táctil: fuente más visible, centrado real,
        /// alto fijo y ancho según su texto (o el mínimo pedido).</summary>
        private static void AjustarTactil(Control b, int anchoMin = 0)
        {
            if (b is SimpleButton sb)
            {
                sb.Appearance.Font = Tipo.Realce;
                sb.Appearance.Options.UseFont = true;
                sb.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                sb.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            }

            // The width is fixed when the button is added. Changing Text later does not resize it;
            // the anchoMin value is the only room reserved for longer text.
            b.Size = new Size(Math.Max(MedirBoton(b.Text), anchoMin), AltoBotonBarra);
        }

        /// <summary>
        /// Reparto de los cajones: izquierda→derecha con ajuste de línea (como un
        /// panel tipo flow), con la altura suficiente. <para>Se repite mientras un cambio lo
        /// ensucie: un intento de altura se queda corto si rebasar la ventana enciende la barra
        /// de desplazamiento, y el reparto tiene que rehacerse con la nueva anchura.</para></summary>
        private void AcomodarBarra()
        {
            if (_bandaBarra == null) return;
            // A call that arrives while the layout is running (SizeChanged raised by our own
            // Height or SetBounds changes) only marks the bar dirty. The running loop then takes
            // another pass instead of nesting a second layout inside the first.
            if (_acomodandoBarra) { _barraSucia = true; return; }

            _acomodandoBarra = true;
            try
            {
                for (int pasada = 0; pasada < 4; pasada++)
                {
                    _barraSucia = false;
                    AcomodarCajones();
                    // Each pass clears the dirty flag and redoes the layout; it returns as soon as
                    // a pass leaves nothing dirty. The limit of four passes keeps a layout that
                    // keeps changing (scroll bar on and off, width a few pixels different) from
                    // looping forever, and the last pass's result is kept as is.
                    if (!_barraSucia) return;
                }
            }
            finally { _acomodandoBarra = false; }
        }

        private void AcomodarCajones()
        {
            var area = pnlBotones.DisplayRectangle;
            // The height is kept at 1 or more so the host never gets a zero or negative height
            // while pnlBotones is still collapsed.
            _hostBarra!.SetBounds(area.X, area.Y, area.Width, Math.Max(1, area.Height));

            // A floor of 128 keeps the width usable before the form has a real size (for example
            // at construction, when the client width can be 0). The 24 px subtracted leaves room
            // for a vertical scroll bar.
            int anchoH = Math.Max(128, _hostBarra.ClientSize.Width);
            int anchoMaxCaja = Math.Max(AnchoMinBoton, anchoH - 24);

            int xRen = MargenBarra;        // posición del siguiente cajón en el renglón
            int yRen = MargenBarra;        // arriba del renglón actual
            int altoRen = 0;               // alto del renglón que se está llenando

            // 9. Un grupo vacío se oculta; el que tiene botones aparece.
            foreach (CajonBarra cajon in _cajones.Values)
            {
                if (cajon.Botones.Count == 0) { cajon.Caja!.Visible = false; continue; }
                cajon.Caja!.Visible = true;

                // Renglones dentro del cajón: se corta al ancho máximo de caja para que
                // siempre quepa en la pantalla.
                int xBot = 0, yFilaTit = 17, maxAncho = 0;
                foreach (Control b in cajon.Botones)
                {
                    // A button only wraps when it is not the first one on its row. A single button
                    // wider than anchoMaxCaja still gets a row of its own instead of wrapping
                    // forever.
                    if (xBot > 0 && xBot + b.Width > anchoMaxCaja)
                    {
                        xBot = 0;
                        yFilaTit += 60;
                    }
                    b.Location = new Point(xBot, yFilaTit);
                    xBot += b.Width + SepBoton;
                    // xBot has already added the 8 px gap after this button, so the gap is taken
                    // back out to get the true right edge of the row.
                    if (xBot - SepBoton > maxAncho) maxAncho = xBot - SepBoton;
                }

                // The box width is clamped between AnchoMinBoton and anchoMaxCaja, so even a box
                // of narrow buttons is never narrower than one standard button.
                int anchoCajon  = Math.Min(Math.Max(maxAncho, AnchoMinBoton), anchoMaxCaja);
                int altoCajon = yFilaTit + AltoBotonBarra;

                // El rótulo se extiende por todo el cajón.
                cajon.Titulo!.SetBounds(2, 0, Math.Max(0, anchoCajon - 2), AltoTituloCajon);

                // El cajón entra entero en el renglón o empieza uno nuevo: nunca se parte.
                if (xRen > MargenBarra && xRen + anchoCajon > MargenBarra + anchoMaxCaja)
                {
                    xRen = MargenBarra;
                    yRen += altoRen + 8;
                    altoRen = 0;
                }

                cajon.Caja!.SetBounds(xRen, yRen, anchoCajon, altoCajon);
                xRen += anchoCajon + SepCajon;
                if (altoCajon > altoRen) altoRen = altoCajon;
            }

            // 10. La banda mide lo que miden sus cajones.
            int altoBanda  = yRen + altoRen + MargenBarra;
            _bandaBarra.SetBounds(0, 0, anchoH, altoBanda);

            // 11. Altura del carril: al menos 93, y como mucho el 45 % de la derecha; lo que no
            //    cabe se recorre con la barra de desplazamiento.
            int altoFijo = 93;
            int altoPanel = Math.Max(altoBanda, altoFijo);
            int altoMaximo = (int)(pnlDer.ClientSize.Height * 0.45f); // El 45 % de la derecha; el reparto de la barra no puede comérselo todo, seguimos limitando el alto máximo de la barra mediante scroll.
            // The 45 % cap only applies when it leaves more than the fixed 93. On a very short
            // right panel the bar keeps at least 93 and never shrinks below it.
            if (altoMaximo > altoFijo && altoPanel > altoMaximo) altoPanel = altoMaximo;
            // Scrolling is needed only when the band is taller than the panel it sits in. For
            // example, a band of 200 with a cap of 150 makes the panel 150 and turns scrolling on.
            bool permiteDesplazar = altoPanel < altoBanda;
            if (_hostBarra.AutoScroll != permiteDesplazar)
            {
                // Turning AutoScroll on or off changes the client width of the host, because the
                // scroll bar takes or gives back room. The boxes measured in this pass may no
                // longer fit, so another pass is requested.
                _hostBarra.AutoScroll = permiteDesplazar; // necesita otra pasada
                _barraSucia = true;
            }

            // Setting a new height raises SizeChanged on pnlBotones. Inside the layout that call
            // only sets the dirty flag, and the flag set here asks for the same extra pass anyway.
            if (pnlBotones.Height != altoPanel)
            {                             // subirle el alto mueve pnlCombos y la cuenta
                pnlBotones.Height = altoPanel;
                _barraSucia = true;
            }

            // Both layouts are forced here, not left for later, so DisplayRectangle read below
            // already reflects the new height and any scroll bar.
            pnlBotones.PerformLayout();   // que pnlDer reubique pnlCombos con la altura nueva
            pnlDer.PerformLayout();

            // 12. El espacio real: el área del ancho resta a veces unos píxeles, y el ajuste de
            //    línea parte entonces un cajón que ya se había medido completo.
            var areaFinal = pnlBotones.DisplayRectangle;
            // If the display width after the forced relayouts differs from the width this pass
            // measured with, the line breaks were computed for the wrong width. The box layout is
            // redone.
            if (areaFinal.Width != area.Width) _barraSucia = true; // el host cambió de ancho: rehacer reparto
            _hostBarra.SetBounds(areaFinal.X, areaFinal.Y, areaFinal.Width, Math.Max(1, areaFinal.Height));
        }

        // ── Evita lanzar el cobro directo más de una vez al mostrar la comanda.
        private bool _cobroDirectoLanzado;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // ForzarCobro opens the form only to charge. The flag makes sure the charge runs at
            // most once, even if OnShown fires again.
            if (!ForzarCobro || _cobroDirectoLanzado) return;
            _cobroDirectoLanzado = true;

            // The charge is posted with BeginInvoke so it runs after Shown has finished and the
            // form is fully painted. Close sits in finally, so the form closes whether the charge
            // succeeds, fails or shows its error.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    btnCobrar_Click(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    Close();
                }
            }));
        }


        /// <summary>
        /// Botón de la barra: estilo de tinte con el color del cajón; aquí queda la forma,
        /// el tamaño y el evento.
        /// </summary>
        private SimpleButton Boton(string texto, Color color, Action onClick)
        {
            var btn = new SimpleButton { Text = texto };

            // Si el color no llega a 4.5:1 de contraste sobre blanco, se usa una versión
            // más profunda.
            Diseno.Boton(btn, EstiloBoton.Tinte,
                Diseno.Contraste(color, Color.White) >= 4.5 ? color : Diseno.Profundo(color, 0.3f),
                Tipo.Realce);

            btn.Click += (_, __) => onClick();
            return btn;
        }

        /// <summary>Imprimir la pre-cuenta sin cobrar ni marcar la mesa como con cuenta pedida
        /// (<see cref="ComandaPrintService.ImprimirCuenta"/>).</summary>
        private void OpPreCuenta()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_REST_REIMPRIMIR", "Imprimir pre-cuenta")) return;
            // The clock question comes before the empty check, so it is asked even when the order
            // turns out to be empty.
            if (!OfrecerDetenerRelojAntesDeImprimir()) return;

            if (_dtDetalle.Rows.Count == 0)
            { XtraMessageBox.Show("La comanda está vacía.", "Pre-cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!CuentaSePuedeImprimir("Pre-cuenta")) return;

            try
            {
                // Leyenda del ticket configurable.
                string? leyenda = new IxriZo.Configuracion.ConfigService().Get("REST_LEYENDA_CUENTA");
                // The ids passed as null here are the ones the real bill would fill in. Unlike the
                // real bill, nothing is marked on the table, and the message shown says so.
                var lineas = new ComandaPrintService().ImprimirCuenta(_idComanda, null, null, leyenda);
                XtraMessageBox.Show(string.Join("\n", lineas) + "\n\nLa mesa NO se marcó como cuenta pedida.",
                                    "Pre-cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception x) { XtraMessageBox.Show(x.Message, "Pre-cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Juntar mesas: trae toda la cuenta vigente de otra a esta. Pide autorizante porque
        /// cambia la cuenta de partidas ya capturadas.
        /// </summary>
        private void OpJuntarMesa()
        {
            var (ok, idAutor) = PermisoConAutorizante(this, "FUNC_REST_JUNTAR_CUENTA", "Juntar la cuenta de otra mesa con ésta");
            if (!ok) return;

            if (_idMesa <= 0)
            { XtraMessageBox.Show("Esta cuenta no está en una mesa, así que no hay a dónde juntarla.", "Juntar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            int? mesaFuente = PedirMesa("Juntar mesas", "Traer a esta cuenta lo de la mesa:", false);
            if (mesaFuente == null) return;
            // The source table is compared with this table before the service is called. Moving
            // items onto the same order would empty it into itself.
            if (mesaFuente.Value == _idMesa)
            { XtraMessageBox.Show("Esa es esta misma mesa.", "Juntar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            try
            {
                IReadOnlyList<int> partidas = _service.ObtenerPartidasVigentesDeMesa(mesaFuente.Value, out int idFuente);
                // A table with no open order (idFuente 0 or less) or an order with no active items
                // is rejected before asking for confirmation.
                if (idFuente <= 0 || partidas.Count == 0)
                { XtraMessageBox.Show("Esa mesa no tiene una cuenta abierta con partidas.", "Juntar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                if (XtraMessageBox.Show(
                        $"Se traerán {partidas.Count} partida(s) de esa mesa a esta cuenta, y aquella " +
                        "quedará vacía.\n\n¿Continuar?",
                        "Juntar mesas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                _service.TransferirPartidas(idFuente, partidas,
                                            _idMesa, _idMesero,
                                            ContextoCaja.IdTiendaRequerida, ContextoCaja.IdCajaRequerida, IdUsuarioActor,
                                            idAutor);
                XtraMessageBox.Show($"Se juntaron {partidas.Count} partida(s) en esta cuenta.", "Juntar mesas",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The grid is reloaded from the service so it shows the moved items along with
                // their new ids and states.
                CargarDetalleComanda();
            }
            catch (Exception x) { XtraMessageBox.Show(x.Message, "Juntar mesas", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>Dividir un platillo entre comensales. Pide autorizante porque las partes cambian la cuenta.</summary>
        private void OpDividirPlatillo()
        {
            var (ok, idAutor) = PermisoConAutorizante(this, "FUNC_REST_DIVIDIR_PLATILLO", "Dividir un platillo entre comensales");
            if (!ok) return;

            // The focused detail id is checked before reading the row handle. Without a valid
            // item, nothing is read from the grid.
            int idDetalle = IdDetalleEnfocado();
            if (idDetalle <= 0)
            {
                XtraMessageBox.Show("Seleccione primero la partida que se va a dividir.",
                                    "Dividir platillo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int rowHandle = gridViewComanda.FocusedRowHandle;
            string nombre = gridViewComanda.GetRowCellValue(rowHandle, "Articulo")?.ToString() ?? "";
            // A null cell counts as a quantity of 0, and it is left to the dialog to refuse it.
            // Convert.ToDecimal throws on a value that is not a number.
            decimal cantidad = Convert.ToDecimal(gridViewComanda.GetRowCellValue(rowHandle, "Cantidad") ?? 0m);

            using var dlg = new FrmDividirPlatillo(nombre, cantidad);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                int lineas = _service.DividirPartida(idDetalle, dlg.Partes, IdUsuarioActor, idAutor);
                XtraMessageBox.Show(
                    $"«{nombre}» quedó repartido en {lineas} parte(s).\n\n" +
                    "El importe total NO cambió: se repartió, no se rebajó.",
                    "Dividir platillo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                CargarDetalleComanda();
            }
            catch (Exception x)
            {
                XtraMessageBox.Show(x.Message, "Dividir platillo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Mandar la cuenta a caja y marcar la mesa como con cuenta pedida.</summary>
        private void OpTerminarMesa()
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_REST_CERRAR_MESA", "Terminar la cuenta")) return;

            if (_dtDetalle.Rows.Count == 0)
            { XtraMessageBox.Show("La comanda está vacía: no hay nada que mandar a pagar.", "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // ── TIEMPOS AL TERMINAR ───────────────────────────────────────────────────
            // Se cuentan las partidas que aún no se han ido a cocina y se pregunta si se
            // envían o se dejan, según el tiempo llamado.
            int? idDestino = _tiemposActivos && _idComanda > 0
                ? _service.ObtenerTiempoLlamado(_idComanda)
                : (int?)null;
            var tiemposPendientes = TiemposPendientes();
            var (pendientes, esteTiempo) = EnvioCocinaAutomatico.ContarAlTerminar(
                CatTiempos, tiemposPendientes, _tiemposActivos,
                idDestino);

            DecisionTerminar decision =
                EnvioCocinaAutomatico.Decidir(pendientes, esteTiempo);

            if (decision == DecisionTerminar.PreguntarEnviarTodosLosTiempos)
            {
                int? siguiente = TiemposOrdenado.Siguiente(CatTiempos, tiemposPendientes,
                                     idDestino);

                if (XtraMessageBox.Show(
                        EnvioCocinaAutomatico.PreguntaTodosLosTiempos(pendientes, esteTiempo,
                            siguiente == null ? null : TiemposOrdenado.Nombre(CatTiempos, siguiente)),
                        "Terminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                // Modo de envío "todos los tiempos": todo a cocina antes de terminar
                if (!EnviarTodosLosTiemposAlTerminar()) return;
            }
            else if (decision == DecisionTerminar.PreguntarEnviarPendientes)
            {
                // Líneas sueltas sin enviar: el cajero decide en el acto.
                var respuesta = XtraMessageBox.Show(
                    $"Hay {pendientes} partida(s) que NO se han enviado a cocina.\n\n" +
                    "¿Desea enviarlas a cocina ahora?\n\n" +
                    "Sí: se envían y se termina la cuenta.\n" +
                    "No: se termina sin enviarlas (se cobrarán sin haberse preparado).\n" +
                    "Cancelar: regresar a la comanda.",
                    "Terminar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                if (respuesta == DialogResult.Cancel) return;
                if (respuesta == DialogResult.Yes && !EnviarPendientesACocina()) return;
                // Answering No does not send anything now. The flag is checked elsewhere when the
                // form closes, so the items are not sent automatically on exit.
                if (respuesta == DialogResult.No)
                {
                    // Se recuerda que no deben enviarse al salir.
                    _noEnviarAlSalir = true;
                }
            }

            try
            {
                // This check sits inside the try and runs after any kitchen send. If it is
                // refused, the items already sent stay sent, and the table is not marked.
                if (!OfrecerDetenerRelojAntesDeImprimir()) return;
                MarcarMesaCuentaPedida();
                XtraMessageBox.Show("Cuenta lista para cobrar en caja.\nLa mesa quedó marcada como CUENTA PEDIDA.",
                                    "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes only after the table has been marked. If marking fails, the
                // message is shown and the order stays open.
                Close();
            }
            catch (Exception x)
            {
                XtraMessageBox.Show(x.Message, "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Envía a cocina todas las líneas de todos los tiempos. Devuelve <c>false</c> si una
        /// línea se quedó retenida por falta de existencia, si el envío falló o si quedan
        /// partidas capturadas sin enviar: ahí NO se termina la cuenta.
        /// </summary>
        private bool EnviarTodosLosTiemposAlTerminar()
        {
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_ORDENAR", "Enviar la comanda a cocina")) return false;
            try
            {
                // Control de existencia ANTES de mandar: lo que no alcanza queda retenido.
                var resultado = _service.EnviarConExistencia(_idComanda, AlmacenDeLaComanda,
                    AlcanceEnvioCocina.TodosLosTiempos);

                // Kitchen paper is printed only for the lines the stock check let through. Held
                // lines are neither sent nor printed.
                var lineas = resultado.Enviados.Count > 0
                    ? new ComandaPrintService().ImprimirComanda(_idComanda, true, false, resultado.Enviados)
                    : new List<string>();

                // The grid is reloaded before held items and leftovers are checked. The leftover
                // scan below reads _dtDetalle, so it has to see the states after the send.
                CargarDetalleComanda();
                RefrescarBotonMandarTiempo();

                if (resultado.Retenidos.Count > 0)
                {
                    XtraMessageBox.Show(
                        resultado.AvisoRetenidos("al terminar la cuenta") +
                        "\n\nLa cuenta NO se terminó.",
                        "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Si el papel no salió completo, se avisa.
                var fallos = lineas.FindAll(l => l.StartsWith("✗", StringComparison.Ordinal));
                if (fallos.Count > 0)
                    XtraMessageBox.Show("Se envió a cocina, pero el papel no salió completo:\n\n" +
                                        string.Join("\n", fallos) + "\n\nAvise a la cocina de palabra.",
                                        "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // ── "si los hay, no se cierra" ──
                // Se cuentan pendientes en la grilla —recargada tras el envío— antes de cerrar:
                // una partida que sigue Capturada no fue a cocina.
                foreach (DataRow r in _dtDetalle.Rows)
                    if (r["Status"] != DBNull.Value && Convert.ToInt32(r["Status"]) == 1) // Capturada
                    {
                        XtraMessageBox.Show("Quedan platillos sin enviar a cocina (se capturaron mientras se enviaba). " +
                                            "Revíselos y vuelva a terminar.",
                                            "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                return true;
            }
            catch (Exception x)
            {
                XtraMessageBox.Show("No se pudo enviar a cocina: " + x.Message +
                                    "\n\nLa cuenta NO se terminó.",
                                    "Terminar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // =====================================================================

        /// <summary>
        /// Avisa a cocina de una línea cancelada.
        /// <para>Solo avisa si <c>REST_COCINA_AVISA_CANCELADO</c> está prendida y el estado previo
        /// del platillo lo amerita (<see cref="ReglasCocinaCuenta.AvisaCancelacion"/>).</para>
        /// </summary>
        private void AvisarCancelacionACocina(int idDetalle, int statusPrevio, string nombre, string motivo)
        {
            // Nothing is printed when the option is off or when the dish's previous state does not
            // call for a warning, for example a dish that never went to the kitchen.
            if (!ReglasCocinaCuenta.AvisaCancelacion(OpcionesRestauranteConfig
                                                        .Casilla("REST_COCINA_AVISA_CANCELADO"),
                                                     statusPrevio))
                return;
            // The line is already cancelled when this runs, so a print failure only warns the
            // waiter to tell the kitchen by voice; it never undoes the cancellation.
            try
            {
                // El motivo se anota en la línea: el platillo se imprime *cancelado*.
                var lineas = new ComandaPrintService().ImprimirComanda(_idComanda, true, false,
                                                                       new[] { idDetalle }, motivo ?? "");

                // The paper counts as failed when there are no result lines (no station for that
                // dish), when any line is a "✗", or when no line is a "✓". A partial print
                // therefore still gets a warning.
                bool papelFallo = lineas.Count == 0
                               || lineas.Exists(r => r.StartsWith("✗", StringComparison.Ordinal))
                               || !lineas.Exists(r => r.StartsWith("✓", StringComparison.Ordinal));
                if (papelFallo)
                    XtraMessageBox.Show("'" + nombre + "' quedó CANCELADO, pero el aviso a cocina no se imprimió:\n\n" +
                                        (lineas.Count == 0 ? "(no hay estación para ese platillo)"
                                                           : string.Join("\n", lineas)) +
                                        "\n\nAvise a la cocina de palabra para que no lo prepare.",
                                        "Aviso a cocina", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception x)
            {
                XtraMessageBox.Show($"'{nombre}' quedó CANCELADO, pero el aviso a cocina falló: {x.Message}\n\n" +
                                    "Avise a la cocina de palabra.",
                                    "Aviso a cocina", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// REST_CUENTA_EXIGE_ENVIADO: ¿se puede imprimir la cuenta?
        /// Con la opción prendida NO se imprime si hay partidas capturadas SIN ir a cocina.
        /// <para>Si hay pendientes ofrece enviarlas y seguir; si el envío avanza, se puede imprimir.
        /// Con la opción apagada siempre responde que sí.</para>
        /// </summary>
        private bool CuentaSePuedeImprimir(string titulo)
        {
            if (!OpcionesRestauranteConfig.Casilla("REST_CUENTA_EXIGE_ENVIADO")) return true;

            int pendientes = ContarPendientesDeEnviar();
            if (!ReglasCocinaCuenta.CuentaDetenidaPorPendientes(true, pendientes)) return true;

            if (XtraMessageBox.Show(
                    ReglasCocinaCuenta.MotivoPendientes(pendientes) +
                    "\n\n¿Enviarlas a cocina ahora y seguir con la cuenta?",
                    titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return false;

            if (!EnviarPendientesACocina()) return false;
            // A send that succeeds can still leave pending items, for example ones captured
            // meanwhile. The bill is only allowed when the count drops to zero.
            return ContarPendientesDeEnviar() == 0;
        }

        /// <summary>
        /// Partidas capturadas que aún no han ido a cocina, según los tiempos pendientes y el
        /// tiempo llamado de la comanda.
        /// </summary>
        private int ContarPendientesDeEnviar()
        {
            // The called course is looked up here the same way as in OpTerminarMesa, so both
            // places count pending items by the same rule.
            int? vigente = _tiemposActivos && _idComanda > 0
                           ? _service.ObtenerTiempoLlamado(_idComanda) : (int?)null;
            return ReglasCocinaCuenta.PendientesQueDetienen(CatTiempos, TiemposPendientes(),
                                                            _tiemposActivos, vigente);
        }


        // ── Comensal activo en la comanda ───────────────────────────────────────

        /// <summary>
        /// Según la configuración, muestra la columna de lugar y agrega a la barra los botones
        /// de comensal activo, mover partida de comensal y cuenta por comensal.
        /// </summary>
        private void ConstruirBotonesComensal()
        {
            // Sin la columna Lugar no hay corte por comensal.
            bool hayCorte = ComandaService.TieneColumnaLugar();
            // Without the Lugar column, diner mode stays off whatever the settings say, and
            // per-diner tickets are off too.
            _modoComensal = hayCorte
                ? ComensalesComanda.Modo(
                      OpcionesRestauranteConfig.Casilla("REST_COMANDA_POR_COMENSAL"),
                      OpcionesRestauranteConfig.Casilla("REST_PREGUNTA_COMENSAL"))
                : ModoComensal.Apagado;
            _agregaComensales = OpcionesRestauranteConfig.Casilla("REST_AGREGA_COMENSALES");
            bool hayTicket = hayCorte && OpcionesRestauranteConfig.Casilla("REST_TICKET_POR_COMENSAL");

            // El número de lugar se muestra únicamente cuando el campo está en uso.
            bool usaCorte = _modoComensal != ModoComensal.Apagado || hayTicket;
            GridColumn leyenda = gridViewComanda.Columns["Lugar"];
            // The column lookup can come back null if the grid has no Lugar column, so it is only
            // shown or hidden when it exists.
            if (leyenda != null) leyenda.Visible = usaCorte;

            if (_modoComensal != ModoComensal.Apagado)
            {
                // El botón muestra quién es el comensal activo.

                _btnComensal = Boton(RotuloBotonComensal(), Paleta.Azul, OpElegirComensalActivo);
                // The minimum width is measured for a two-digit diner label. When the active diner
                // changes and the text is rewritten, the button keeps the same width instead of
                // growing and making the bar wrap again.
                AgregarABarra(_btnComensal, GrupoBarra.Orden, MedirBoton("👥  Comensal 99"));

                // Mover una partida a otro comensal.
                _btnMoverComensal = Boton("⇄  A otro comensal", Paleta.Teal, OpMoverPartidaDeComensal);
                AgregarABarra(_btnMoverComensal, GrupoBarra.Orden);
            }

            if (hayTicket)
            {
                _btnCuentaComensal = Boton("🧾  Cuenta por comensal", Paleta.Gris, OpCuentaPorComensal);
                AgregarABarra(_btnCuentaComensal, GrupoBarra.Papel);
            }
        }

        /// <summary>Comensales de la cuenta: lo que dice la comanda. 1 mientras no exista
        /// la comanda.</summary>
        private int ComensalesDeLaCuenta()
        {
            // Before the order exists there is nothing to ask the service, and one diner is
            // assumed.
            if (_idComanda <= 0) return 1;
            return _service.ObtenerComensales(_idComanda);
        }

        /// <summary>Texto del botón del comensal activo.</summary>
        private string RotuloBotonComensal()
            => "👥  " + ComensalesComanda.Rotulo(_comensalActivo);
    }
}
