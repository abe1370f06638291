using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using DevExpress.XtraEditors;
using IxriZo.Core.Ventas;
using IxriZo.Ventas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, Recargas.IAvisoRecargas, Actualizacion.IDocumentoEnCurso
    {
        #region Captura de la partida en la franja (escáner / teclado / app)

        // «Caja en la franja»: en vez de abrir una partida cantidad/precio/dcto aparte, los mismos
        // campos se llenan en la barra del ticket y Enter avanza de uno a otro; el último agrega la
        // partida. La regla (qué campos, en qué orden) es Core.Ventas.CapturaPartidaFranja.

        /// <summary>Encendido: el código que capturaron el escáner o la app se queda en la caja
        /// para terminar cantidad, precio y descuento ahí mismo, sin ventanas.</summary>
        private sealed class CapturaFranjaEnCurso
        {
            public Ventas.Articulo Articulo;
            public Action<decimal> Continuar;
            public IReadOnlyList<CampoFranja> Campos;
            public CampoFranja Actual;
            public decimal Cantidad;
            public decimal PrecioPropuesto;
            /// <summary>Cantidad a la que se sugirió el precio de la tarifa por cantidad (evita repintarlo en cada tecla).</summary>
            public decimal CantidadPreciada = -1;
            /// <summary>Código capturado que abrió la partida.</summary>
            public string Codigo;
            /// <summary>Editores con sus datos antes de la captura, para regresarlos tal como estaban.</summary>
            public Dictionary<TextEdit, (bool SoloLectura, bool Habilitado, bool AlTab)> Estado = new Dictionary<TextEdit, (bool, bool, bool)>();
            /// <summary>Tick en que se enfocó el campo activo (Environment.TickCount64; -1 = sin marca). Guarda contra el Enter traído del código.</summary>
            public long EnfocadoEn = -1;
            /// <summary>Texto del campo al enfocarse: el olor a pistola compara contra él (un trazo real donde ya había texto NO se salta).</summary>
            public string TextoAlEnfocar;
        }

        /// <summary>Muestra la existencia del artículo capturado (o de su talla) cuando la caja lo pide.</summary>
        private void MostrarExistenciaAlCapturar(int idArticulo, int? idArticuloTalla)
        {
            if (txtExistencia == null)
                return;
            txtExistencia.Text = string.Empty;
            // Purchases and invalid ids show no stock. The box was cleared above, so stale stock
            // from the previous article never stays on screen.
            if (EsCompra || idArticulo <= 0)
                return;
            try
            {
                if (!CapturaPartidaFranja.LeerMuestraExistencia(_configService.Get("POS_MUESTRA_EXISTENCIA_CAPTURA")))
                    return;
                var art = Articulos.ArticuloCache.Obtener(idArticulo);
                if (!CapturaPartidaFranja.MostrarExistencia(true, art.ManejaInventario, art.EsCompuesto, art.EsProductoTerminado, false))
                    return;
                // Los kits piden sus componentes: su existencia no es la de una pieza.
                if (KitVenta.PideComponentes(KitVentaService.Habilitado, KitVentaService.EsKit(idArticulo), EsCompra))
                    return;
                var idAlmacen = ObtenerIdAlmacenSeleccionado();
                var existencia = idArticuloTalla.HasValue
                    ? Inventario.InventarioService.ObtenerExistenciaDeTalla(idArticulo, idAlmacen, idArticuloTalla.Value)
                    : Inventario.InventarioService.ObtenerExistencia(idArticulo, idAlmacen);
                txtExistencia.Text = existencia.ToString("N2");
            }
            catch (Exception ex)
            {
                // A stock lookup failure is only logged; it must never stop the article from being
                // captured.
                Helpers.AppLogger.Debug("[CapturaEnFranja] existencia: " + ex.Message);
            }
        }

        /// <summary>Revisa que la caja y el artículo admitan la captura en la franja; si es
        /// posible arma la captura e inicia el primer campo. <c>continuar</c> recibe el precio
        /// que realmente paga la línea (el tecleado o el sugerido) y agrega la partida.</summary>
        private bool IniciarCapturaEnFranja(Ventas.Articulo articulo, Action<decimal> continuar)
        {
            if (!_capturaEnFranjaEncendida || EsCompra || articulo == null)
                return false;

            var campos = VentaCantidadHelper.CamposDe(articulo);
            // La caja pide el desglose de IVA/IEPS del artículo y esta caja no tiene la franja
            // armada con esos campos: no inventar un impuesto, la ventana lo resuelve.
            if ((campos.Iva && !_ivaEnFranja) || (campos.Ieps && !_iepsEnFranja))
            {
                UltimoMotivoCapturaFranja = "La caja pide IVA o IEPS por línea y la franja no tiene ese campo armado: se captura en la ventana.";
                return false;
            }
            var plan = CapturaPartidaFranja.Planear(new EntradaCaptura
            {
                FranjaEncendida = true,
                EsCompra = EsCompra,
                // El precio fijo, el por cantidad, el peso o el comburente no se tecléan: abrirían
                // la ventana igual, así que mejor anunciarlo y mandarlos a ellos de una vez.
                AbririaVentana = VentaCantidadHelper.AbririaVentana(articulo),
                PideCantidad = campos.PideCantidad,
                PrecioEditable = campos.PrecioEditable,
                PideDescuento = campos.Descuento,
                PideIva = campos.Iva,
                PideIeps = campos.Ieps,
                EsPesable = articulo.EsPesable,
                CantidadPrecapturada = articulo.OmitirSolicitudCantidad,
                // Tara y código auxiliar exigen valores que la franja no captura (la tara incluso
                // se confirma en báscula): con esos artículos manda la ventana.
                ManejaTara = campos.Tara,
                ManejaAuxiliar = campos.Auxiliar,
                // De entrada a esta unidad pide la cantidad (= paquetes); el factor se actualiza
                // como el resto de los campos.
                OfreceUnidadEntrada = !articulo.EsPesable && Core.Articulos.UnidadEntradaCalculo.HayEntrada(
                    articulo.FactorUnidadEntrada, articulo.UnidadEntradaEtiqueta),
                SoloVentana = _capturaSoloVentana > 0,
                PantallaDisponible = _pantallaFranjaParaPruebas || CanFocus
            });
            // The reason is kept even when the bar is used, so callers can report why the popup
            // was or was not chosen.
            UltimoMotivoCapturaFranja = plan.Motivo;
            if (plan.Destino != DestinoCaptura.Franja)
                return false;

            // A base quantity of zero or less falls back to 1 piece.
            var cantidadBase = articulo.CantidadBase > 0 ? articulo.CantidadBase : 1m;
            if (articulo.EsPesable)
            {
                // El pesable sin cantidad precapturada por app se pesa por báscula: la franja
                // no mide peso, así que se toma el mismo camino que el modo clásico.
                cantidadBase = VentaCantidadHelper.ObtenerPeso(articulo);
                // A weight of zero or less means the weighing was cancelled. True is returned so
                // the caller does not fall back to the classic popup for the same scan.
                if (cantidadBase <= 0)
                {
                    txtArticuloCodigo.Text = "";
                    LimpiarCamposCapturaArticulo();
                    txtArticuloCodigo.Focus();
                    return true; // se canceló el pesaje
                }
            }

            var cap = new CapturaFranjaEnCurso
            {
                Articulo = articulo,
                Continuar = continuar,
                Campos = plan.Campos,
                Cantidad = cantidadBase,
                PrecioPropuesto = articulo.PrecioSugerido,
                CantidadPreciada = cantidadBase,
                Codigo = txtArticuloCodigo.Text
            };

            // Sin campos que llenar: el código ya es una partida que se agrega completa y
            // toda caja sin campos de captura termina exactamente como antes.
            if (cap.Campos.Count == 0)
            {
                _capturaFranja = cap;
                MostrarPartidaEnFranja(cap);
                TerminarCapturaFranja(cap, aceptar: true);
                return true;
            }

            // _capturaFranja is set before the editor states are saved so that events raised while
            // the editors are reconfigured see the capture in progress.
            _capturaFranja = cap;
            // Se guarda el estado de los editores para regresarlos tal como estaban al terminar.
            foreach (var ed in EditoresDeLaFranja())
                cap.Estado[ed] = (ed.Properties.ReadOnly, ed.Enabled, ed.TabStop);
            // The code box is saved along with the other editors because it is switched to
            // read-only below and must get its original state back.
            cap.Estado[txtArticuloCodigo] = (txtArticuloCodigo.Properties.ReadOnly, txtArticuloCodigo.Enabled, txtArticuloCodigo.TabStop);

            // Durante la captura el código regresado por el escáner o la app no se pierde
            // (Enter dentro del campo es aceptado por el editor antes de llegar a la rejilla)
            // y, sobre todo, no puede caer en la rejilla: mientras la partida está a medias
            // agregaría a su lado una línea con campos vacíos.
            txtArticuloCodigo.Properties.ReadOnly = true;
            foreach (var ed in EditoresDeLaFranja())
            {
                // Only the fields in the plan become editable and reachable by Tab. The others
                // stay visible so the user can read the article's values.
                var encendido = CampoDe(ed) is { } campo && cap.Campos.Contains(campo);
                ed.Properties.ReadOnly = !encendido;
                ed.TabStop = encendido;
                if (encendido) // leer sí; lo que no toca el artículo queda a la vista apagado
                    ed.Enabled = true;
            }

            MostrarPartidaEnFranja(cap);
            EnfocarCampoFranja(cap.Campos[0]);
            return true;
        }

        /// <summary>Deja cargado en la franja lo que ya sabemos del artículo; los campos pendientes
        /// se sobrescriben al enfocarse (toman el precio al detalle) y el orden manda.</summary>
        private void MostrarPartidaEnFranja(CapturaFranjaEnCurso cap)
        {
            var art = cap.Articulo;
            txtNombreArticulo.Text = art.Descripcion;
            txtCantidad.Text = cap.Cantidad.ToString(art.EsPesable ? "0.###" : "0.##", CultureInfo.CurrentCulture);
            txtPrecioUnitario.Text = cap.PrecioPropuesto.ToString("0.00", CultureInfo.CurrentCulture);
            if (_txtIvaFranja != null)
                _txtIvaFranja.Text = art.IvaSugerido.ToString("0.##", CultureInfo.CurrentCulture);
            if (_txtIepsFranja != null)
                _txtIepsFranja.Text = art.IepsSugerido.ToString("0.##", CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(txtDescuento.Text))
                txtDescuento.Text = "0";
            PintarImporteFranja();
        }

        private void CampoFranja_KeyDown(object sender, KeyEventArgs e)
        {
            if (_capturaFranja is not { } cap || sender is not TextEdit edit)
                return;
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Tab)
                return;
            if (CampoDe(edit) is not { } campo || !cap.Campos.Contains(campo))
                return;

            // Sólo Enter y Tab mueven la captura: una flecha que resbala no suelta la partida a medias.

            e.Handled = true; // no dejar "beep" de Enter ni el salto nativo del editor
            e.SuppressKeyPress = true;

            // Shift+Tab regresa al campo anterior: corregir antes de agregar.
            if (e.KeyCode == Keys.Tab && e.Shift)
            {
                if (CapturaPartidaFranja.Anterior(cap.Campos, campo) is { } previo)
                    EnfocarCampoFranja(previo);
                return;
            }
            // Un Enter que llega demasiado pronto tras enfocar el campo activo (el que trae el
            // lector, sin tecleo humano) se ignora: no debe soltar la partida a medias.
            if (cap.Actual == campo && cap.EnfocadoEn >= 0
                && EnterPrematuro.SeIgnora(Environment.TickCount64 - cap.EnfocadoEn,
                        EnterPrematuro.SeTecleoAlgo(cap.TextoAlEnfocar, edit.Text)))
                return;

            AvanzarCapturaFranja(campo);
        }

        /// <summary>Valida lo tecleado en el campo activo y pasa al siguiente; en el último
        /// agrega la partida.</summary>
        internal void AvanzarCapturaFranja(CampoFranja campo)
        {
            if (_capturaFranja is not { } cap || Editor(campo) is not { } edit)
                return;

            var revision = CapturaPartidaFranja.Revisar(campo, edit.Text, CultureInfo.CurrentCulture);
            if (!revision.Valido)
            {
                XtraMessageBox.Show(this, revision.Motivo, "Captura de la partida",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                EnfocarCampoFranja(campo);
                return;
            }

            if (campo == CampoFranja.Cantidad)
                ReproponerPrecioFranja(revision.Valor);
            PintarImporteFranja();

            if (CapturaPartidaFranja.Siguiente(cap.Campos, campo) is { } siguiente)
                EnfocarCampoFranja(siguiente);
            else
                TerminarCapturaFranja(cap, aceptar: true);
        }

        /// <summary>Esc cancela la partida en curso; devuelve si había una.</summary>
        protected bool CancelarCapturaFranjaConEsc()
        {
            return CancelarCapturaFranja(false);
        }

        /// <summary>Cancela la partida en curso sin agregarla: regresa la barra tal como estaba y
        /// el foco vuelve al código. Sin partida en curso no hace nada y devuelve false.</summary>
        private bool CancelarCapturaFranja(bool silenciosa = false)
        {
            if (_capturaFranja is not { } cap)
                return false;
            TerminarCapturaFranja(cap, aceptar: false);
            if (!silenciosa && txtArticuloCodigo.CanFocus)
                txtArticuloCodigo.Focus();
            return true;
        }

        /// <summary>Antes de cambiar de documento: ¿obliga a terminar la partida? Sin este
        /// candado el ticket se mandaba a cobrar con el producto dentro de la barra y sin
        /// cantidad, precio ni importe.</summary>
        private bool AsegurarSinCapturaEnFranja()
        {
            if (_capturaFranja is not { } cap)
                return true;

            XtraMessageBox.Show(this,
                "«" + cap.Articulo.Descripcion + "» todavía no está en el ticket: termine la partida con Enter o cancélela con Esc.",
                "Partida en captura", MessageBoxButtons.OK, MessageBoxIcon.Information);
            EnfocarCampoFranja(cap.Actual);
            return false;
        }

        /// <summary>Una función que va a trabajar la partida en curso (cobrar, pesar, capturar
        /// otra): en la ventana de captura se cancela la partida y la función sigue; en la franja
        /// se recupera el código y vale sólo si la partida ya quedó.</summary>
        private bool DetenerPorCapturaEnFranja()
        {
            if (_capturaFranja is not { } cap)
                return false;
            if (_capturaSoloVentana > 0)
            {
                // Se pidió la ventana mientras había una partida en la franja: la franja se
                // cancela sin tocar la venta y el texto del código se conserva.
                var textoCancelado = txtArticuloCodigo.Text;
                CancelarCapturaFranja(silenciosa: true);
                txtArticuloCodigo.Text = textoCancelado;
                return false;
            }

            // The captured code is put back in the box; the function may go on only once no line
            // is left half-entered.
            txtArticuloCodigo.Text = cap.Codigo;
            return !AsegurarSinCapturaEnFranja();
        }

        /// <summary>Busca el artículo obligando a capturar la partida en la ventana, sin franja.</summary>
        private void BuscarArticuloConVentana()
        {
            // This is a counter, not a flag, so nested popup searches all keep the bar off until
            // the outermost one returns.
            _capturaSoloVentana++;
            try { BuscarArticulo(); }
            finally { _capturaSoloVentana--; }
        }

        private void TerminarCapturaFranja(CapturaFranjaEnCurso cap, bool aceptar)
        {
            if (!aceptar)
            {
                // Cancelada (Esc o Cancel, campo vacío): la captura se retira entera, de modo que
                // el cobro y los demás atajos vuelven a ser teclas normales.
                RestaurarFranja(cap);
                txtArticuloCodigo.Text = "";
                txtCantidad.Text = "1.00";
                txtDescuento.Text = "0";
                LimpiarCamposCapturaArticulo();
                PintarEstadoFranja();
                return;
            }

            // Sólo se usan los valores de los campos que sí se capturaron; los demás se quedan
            // con el sugerido (o con la encomienda de la tarifa) y el helper los deja pasar.
            var cantidad = cap.Cantidad;
            var precioPropuesto = cap.PrecioPropuesto;
            var descuentoPct = 0m;
            // A value of -1 tells the helper that the tax was not captured, which keeps it apart
            // from a real 0% rate.
            var ivaPct = -1m;  // -1 = sin capturar
            var iepsPct = -1m;
            foreach (var campo in cap.Campos)
            {
                // Every captured field is checked again on acceptance, because focus or a mouse
                // click may have left earlier fields with text that was never validated.
                var revision = CapturaPartidaFranja.Revisar(campo, Editor(campo)?.Text, CultureInfo.CurrentCulture);
                if (!revision.Valido)
                {
                    XtraMessageBox.Show(this, revision.Motivo, "Captura de la partida",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    EnfocarCampoFranja(campo);
                    return;
                }
                switch (campo)
                {
                    case CampoFranja.Cantidad: cantidad = revision.Valor; break;
                    case CampoFranja.Precio: precioPropuesto = revision.Valor; break;
                    case CampoFranja.Descuento: descuentoPct = revision.Valor; break;
                    case CampoFranja.Iva: ivaPct = revision.Valor; break;
                    case CampoFranja.Ieps: iepsPct = revision.Valor; break;
                }
            }

            // Without a Precio field the quantity tariff is applied once more at confirmation,
            // because the debounce timer may not have fired yet after the last quantity keystroke.
            if (!cap.Campos.Contains(CampoFranja.Precio))
            {
                // Con la cantidad ya cambiada, al confirmar en seguida la tarifa por cantidad
                // reporta la encomienda (el precio por kilo cuando el usuario pesó en báscula).
                ReproponerPrecioFranja(cantidad);
                precioPropuesto = cap.PrecioPropuesto;
            }
            // The price counts as typed only if the Precio field was captured and its value
            // differs from the proposal; otherwise the helper treats it as the suggested price.
            var precioTecleado = cap.Campos.Contains(CampoFranja.Precio)
                                 && Core.Ventas.PrecioCapturaPartida.FueTecleado(cap.PrecioPropuesto, precioPropuesto);

            VentaCantidadHelper.Owner = this;
            VentaCantidadHelper.CambioDePrecioPidePermiso = () => !EsCompra;
            var precioFinal = VentaCantidadHelper.AceptarDesdeFranja(
                cap.Articulo, cantidad, precioPropuesto, precioTecleado, descuentoPct,
                ivaPct, iepsPct);
            // A zero or negative final price means the helper rejected or cancelled the line. The
            // capture stays open on the price field, or on the active field.
            if (precioFinal <= 0)
            {
                // La revisión ya validó cantidad y precio con el mismo criterio, así que el
                // helper sólo rechaza cuando esos datos le entran por su ventana: si le faltó
                // algo al campo activo, se le vuelve en vez de regresar sin resolver.
                if (cap.Campos.Count > 0)
                    EnfocarCampoFranja(cap.Campos.Contains(CampoFranja.Precio) ? CampoFranja.Precio : cap.Actual);
                else
                    TerminarCapturaFranja(cap, aceptar: false);
                return;
            }

            // The editors are restored and _capturaFranja is cleared before Continuar runs, so a
            // new capture started while the line is being added finds a free bar.
            RestaurarFranja(cap);
            // El descuento ya viajó dentro de precioFinal (y el helper lo apuntó al detalle):
            // que el campo nativo no lo vuelva a aplicar ni a contar.
            if (cap.Campos.Contains(CampoFranja.Descuento))
                txtDescuento.Text = "0";
            txtCantidad.Text = "1.00";
            try
            {
                cap.Continuar(precioFinal);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase", ex);
                XtraMessageBox.Show("Error al agregar el artículo: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Si al agregar se abrió otra captura en la franja, ella lleva su propio estado:
                // sólo sin captura en curso se repinta la línea de estado.
                if (_capturaFranja == null)
                    PintarEstadoFranja();
            }
        }

        private void RestaurarFranja(CapturaFranjaEnCurso cap)
        {
            // Stopping the timer keeps a late price tick from writing into the bar after the
            // capture ends.
            _relojPrecioFranja?.Stop();
            foreach (var edit in cap.Estado)
            {
                edit.Key.Properties.ReadOnly = edit.Value.SoloLectura;
                edit.Key.Enabled = edit.Value.Habilitado;
                edit.Key.TabStop = edit.Value.AlTab;
            }
            // The capture is cleared only if it is still the current one, so restoring an old
            // capture cannot drop a newer one.
            if (ReferenceEquals(_capturaFranja, cap))
                _capturaFranja = null;
        }

        private IEnumerable<TextEdit> EditoresDeLaFranja()
        {
            foreach (var edit in new[] { txtCantidad, txtPrecioUnitario, txtDescuento, _txtIvaFranja, _txtIepsFranja })
                if (edit != null)
                    yield return edit;
        }

        private TextEdit Editor(CampoFranja campo)
        {
            return campo switch
            {
                CampoFranja.Cantidad => txtCantidad,
                CampoFranja.Precio => txtPrecioUnitario,
                CampoFranja.Descuento => txtDescuento,
                CampoFranja.Iva => _txtIvaFranja,
                CampoFranja.Ieps => _txtIepsFranja,
                _ => null
            };
        }

        /// <summary>Qué campo es éste en la franja (null si no es uno de sus campos).</summary>
        private CampoFranja? CampoDe(object editor)
        {
            if (ReferenceEquals(editor, txtCantidad)) return CampoFranja.Cantidad;
            if (ReferenceEquals(editor, txtPrecioUnitario)) return CampoFranja.Precio;
            if (ReferenceEquals(editor, txtDescuento)) return CampoFranja.Descuento;
            // The null checks keep a missing optional tax editor from matching a null sender.
            if (editor != null && ReferenceEquals(editor, _txtIvaFranja)) return CampoFranja.Iva;
            if (editor != null && ReferenceEquals(editor, _txtIepsFranja)) return CampoFranja.Ieps;
            return null;
        }

        /// <summary>Activa el campo y lo deja listo para teclear (su texto marcado); la línea de
        /// estado muestra el campo en curso.</summary>
        private void EnfocarCampoFranja(CampoFranja campo)
        {
            if (_capturaFranja is not { } cap || Editor(campo) is not { } edit)
                return;
            cap.Actual = campo;
            PintarEstadoFranja();

            // Focusing is posted with BeginInvoke so it runs after the current key or scan event
            // finishes; otherwise that event's Enter could land in the new field. Before the
            // handle exists, it focuses synchronously.
            if (IsHandleCreated)
                BeginInvoke(new Action(Enfocar));
            else
                Enfocar();

            void Enfocar()
            {
                // The posted call may run after this capture has ended or been replaced, so it
                // checks that the same capture is still current.
                if (!ReferenceEquals(_capturaFranja, cap) || !edit.CanFocus)
                    return;
                edit.Focus();
                // Read-only fields get no time stamp, so the premature-Enter guard never applies
                // to them.
                if (edit.Properties.ReadOnly)
                    return;
                edit.SelectAll();
                cap.EnfocadoEn = Environment.TickCount64;
                cap.TextoAlEnfocar = edit.Text;
            }
        }

        /// <summary>Encomienda «la cantidad juega el precio»: al teclear la cantidad con la
        /// franja abierta se repropone el precio de la tarifa por cantidad. Lo tecleado por el
        /// usuario en el precio se respeta, y sólo cuando la cantidad cambia vale lo de la tarifa.</summary>
        private void ReproponerPrecioFranja(decimal cantidad)
        {
            _relojPrecioFranja?.Stop();
            if (_capturaFranja is not { } cap
                || cap.Articulo.PrecioPorCantidad == null || cantidad <= 0)
                return;
            var precioEditado = cap.Campos.Contains(CampoFranja.Precio)
                                && decimal.TryParse(txtPrecioUnitario.Text, NumberStyles.Number,
                                    CultureInfo.CurrentCulture, out var precioActual)
                                && Core.Ventas.PrecioCapturaPartida.FueTecleado(cap.PrecioPropuesto, precioActual);
            // Skipping when the quantity equals CantidadPreciada keeps the tariff from being
            // re-evaluated on every keystroke or timer tick for the same amount.
            if (precioEditado || cantidad == cap.CantidadPreciada)
                return;
            try
            {
                // The quantity is recorded before the tariff call, so a tariff that throws is not
                // retried for the same quantity on the next tick.
                cap.CantidadPreciada = cantidad;
                var precio = Core.Ventas.PrecioCapturaPartida.AlCambiarCantidad(
                    cap.PrecioPropuesto, precioEditado, cap.Articulo.PrecioPorCantidad(cantidad));
                // Differences of 0.0001 or less are treated as no change, so the price box is not
                // rewritten and the user's selection is not lost for rounding noise.
                if (Math.Abs(precio - cap.PrecioPropuesto) <= 0.0001m)
                    return;
                cap.PrecioPropuesto = precio;
                txtPrecioUnitario.Text = precio.ToString("0.00", CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[CapturaEnFranja] precio por cantidad: " + ex.Message);
            }
        }

        private void CampoFranja_EditValueChanged(object sender, EventArgs e)
        {
            if (_capturaFranja is not { } cap)
                return;
            // Teclear la cantidad reprecia la partida con la tarifa por cantidad; la espera evita
            // repreciar a media tecla.
            if (ReferenceEquals(sender, txtCantidad) && cap.Campos.Contains(CampoFranja.Cantidad)
                && cap.Articulo.PrecioPorCantidad != null)
            {
                // The timer is created lazily, and Stop then Start restarts the 250 ms wait on
                // each keystroke, so the price is recomputed only after typing pauses.
                _relojPrecioFranja ??= CrearRelojPrecioFranja();
                _relojPrecioFranja.Stop();
                _relojPrecioFranja.Start();
            }
            PintarImporteFranja();
        }

        private Timer CrearRelojPrecioFranja()
        {
            var reloj = new Timer { Interval = 250 };
            reloj.Tick += (_, _) =>
            {
                reloj.Stop();
                if (_capturaFranja is not { } cap)
                    return;
                // The helper returns null when the text is not a usable new quantity, for example
                // partial input or the quantity already priced.
                if (Core.Ventas.PrecioCapturaPartida.CantidadParaRepreciar(txtCantidad.Text, cap.CantidadPreciada,
                        CultureInfo.CurrentCulture) is { } cantidad)
                {
                    ReproponerPrecioFranja(cantidad);
                    PintarImporteFranja();
                }
            };
            // The timer is disposed with the form so a pending Tick cannot touch disposed editors.
            FormClosed += (_, _) => { reloj.Stop(); reloj.Dispose(); };
            return reloj;
        }

        /// <summary>Importe de lo que se lleva captura: cantidad × precio del campo, menos el
        /// descuento en porcentaje cuando ese campo está en la partida; si un campo no trae un
        /// valor válido se usa el de la partida. El total real lo suma la caja al guardar.</summary>
        private void PintarImporteFranja()
        {
            if (_capturaFranja is not { } cap || txtImporteInput == null)
                return;
            var cultura = CultureInfo.CurrentCulture;
            // Unparseable or non-positive values fall back to the capture's own quantity and
            // price, so the amount never shows 0 while the user is typing. Example: "2," with
            // price 10.00 uses the stored quantity.
            var cantidad = decimal.TryParse(txtCantidad.Text, NumberStyles.Number, cultura, out var cant) && cant > 0 ? cant : cap.Cantidad;
            var precio = decimal.TryParse(txtPrecioUnitario.Text, NumberStyles.Number, cultura, out var prec) && prec > 0 ? prec : cap.PrecioPropuesto;
            // The discount counts only when it is one of the captured fields, so a leftover value
            // in the native field does not lower the preview.
            var descuento = cap.Campos.Contains(CampoFranja.Descuento)
                            && decimal.TryParse(txtDescuento.Text, NumberStyles.Number, cultura, out var desc) ? desc : 0m;

            txtImporteInput.Text = CapturaPartidaFranja.Importe(cantidad, precio, descuento).ToString("N2", cultura);
        }

        /// <summary>Línea de estado de la caja: el campo que sigue cuando se capturaba, o —sin
        /// captura encendida— qué caminos le restan a la partida del código de barras.</summary>
        private void PintarEstadoFranja()
        {
            if (_lblEstadoFranja == null)
                return;

            if (_capturaFranja is { } cap && cap.Campos.Count > 0)
            {
                _lblEstadoFranja.Text = CapturaPartidaFranja.TextoEstado(cap.Campos, cap.Actual);
                _lblEstadoFranja.Appearance.ForeColor = TemaTouch.Acento;
                return;
            }

            var pasos = new List<string>();
            try
            {
                if (SolicitarCantidadManualHabilitado()) pasos.Add("Cantidad");
                if (VenderPrecioLibreHabilitado()) pasos.Add("Precio");
                if (PideDescuentoLinea()) pasos.Add("Dcto.");
                if (_ivaEnFranja && SolicitarIvaHabilitado()) pasos.Add("IVA");
                if (_iepsEnFranja && SolicitarIepsHabilitado()) pasos.Add("IEPS");
            }
            catch
            {
                // Antes de crear los interruptores (orden de construcción del formulario).
            }

            _lblEstadoFranja.Text = pasos.Count == 0
                ? "Código y Enter: la partida entra al ticket."
                : "Código y Enter: " + string.Join(" → ", pasos) + " → Enter agrega.";
            _lblEstadoFranja.Appearance.ForeColor = TemaTouch.TextoTenue;
        }

        #endregion

        #region Partir en tres (el tendero multiplica la partida sin rebuscar el código)

        // Las promociones por combo sólo cuentan en la caja que las aplica.
        private static bool CombosEnEstaCaja => Ventas.OfertasCajaConfig.AplicaPromociones;

        /// <summary>Id de combo de una línea (0 = sin combo).</summary>
        private static int IdComboDeFila(DataRow r)
        {
            // Tables without a ComboId column, or rows with null there, count as having no combo.
            if (!r.Table.Columns.Contains("ComboId") || r["ComboId"] == DBNull.Value)
                return 0;
            return Convert.ToInt32(r["ComboId"]);
        }

        private static bool MarcaDeFilaCombo(DataRow r, string columna) =>
            r.Table.Columns.Contains(columna) && r[columna] != DBNull.Value && Convert.ToBoolean(r[columna]);

        private static decimal NumeroDeFilaCombo(DataRow r, string columna) =>
            !r.Table.Columns.Contains(columna) || r[columna] == DBNull.Value ? 0m : Convert.ToDecimal(r[columna]);

        private static bool EsRegaloDeFila(DataRow r) => MarcaDeFilaCombo(r, "EsRegalo");

        /// <summary>Cuántas unidades de un combo ya van en el ticket (los regalos NO cuentan).</summary>
        private decimal CantidadConCombo(int idCombo)
        {
            decimal suma = 0m;
            if (dtDetalle == null || idCombo <= 0) return suma;
            foreach (DataRow r in dtDetalle.Rows)
            {
                // Deleted rows are skipped; reading their values would throw.
                if (r.RowState == DataRowState.Deleted) continue;
                // Gift lines do not count toward how many units of the combo are in the ticket.
                if (IdComboDeFila(r) != idCombo || EsRegaloDeFila(r)) continue;
                if (r["Cantidad"] != DBNull.Value) suma += Convert.ToDecimal(r["Cantidad"]);
            }
            return suma;
        }

        /// <summary>
        /// ¿Una línea se puede PARTIR o DUPLICAR sin traicionar lo que ella representa?
        /// No: monto abierto (se vendió por monto), unidad de rollo, artículo con receta, lote,
        /// factor de unidad o cantidad auxiliar (una línea que ya cuenta varias unidades como
        /// una), y kit con componentes.
        /// </summary>
        private static bool SePuedePartirPorCombo(DataRow r)
        {
            // Any non-null target amount marks a line sold by amount, which cannot be split into
            // units.
            if (r.Table.Columns.Contains("MontoObjetivo") && r["MontoObjetivo"] != DBNull.Value)
                return false;
            if (MarcaDeFilaCombo(r, "EsRollo") || MarcaDeFilaCombo(r, "RequiereReceta"))
                return false;
            if (NumeroDeFilaCombo(r, "IdLote") > 0)
                return false;
            // A factor above 1 or any auxiliary quantity means one row already stands for several
            // units; a missing column counts as 0.
            if (NumeroDeFilaCombo(r, "FactorUnidad") > 1 || NumeroDeFilaCombo(r, "CantidadAuxiliar") > 0)
                return false;
            if (r.Table.Columns.Contains("KitComponentes") && r["KitComponentes"] != DBNull.Value
                && !string.IsNullOrWhiteSpace(Convert.ToString(r["KitComponentes"])))
                return false;
            return true;
        }

        #endregion
    }
}
