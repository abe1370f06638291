using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using IxriZo.Trazabilidad;
using IxriZo.Configuracion;
using IxriZo.Recargas;
using IxriZo.Helpers;
using IxriZo.Clientes;
using IxriZo.Inventario;
using IxriZo.Actualizacion;
using System.Diagnostics;
using System.Runtime.Versioning;
using IxriZo.Articulos;
using IxriZo.Cajas;
using IxriZo.Core.Inventario;

namespace IxriZo
{
    /// <summary>
    /// Base compartida por el punto de venta (FrmVentas) y la cotización (FrmCotizacionVentas).
    /// Aquí vive la resolución del rollo o lote de una partida: la pieza de la que sale, los cortes
    /// que la completan y el alta de lotes o piezas que todavía no existen.
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>Completa con otras piezas del almacén los metros que la primera no cubre. En cada
        /// vuelta el operador elige entre las piezas aún no cortadas y cada corte se anota en
        /// <paramref name="cortes"/>. Si no quedan piezas o no elige, la partida se queda con lo ya cortado.</summary>
        private void CompletarConOtrasPiezas(List<Lote> rollos, List<CorteRollo> cortes, decimal faltante,
            OpcionesCorte opciones, string descripcion)
        {
            // Rounding first keeps a tiny leftover from a fractional remainder from counting as
            // metres still to cover and opening one more selector round.
            faltante = RolloCorteCalculo.Redondear(faltante);
            while (faltante > 0)
            {
                // Pieces already cut are left out, so the same piece is never offered twice; if
                // every piece has been cut, the loop ends below.
                var disponibles = rollos.Where(r => !cortes.Any(c => c.IdLote == r.IdLote)).ToList();
                if (disponibles.Count == 0)
                {
                    XtraMessageBox.Show(
                        $"No hay más piezas de este artículo en el almacén de la caja: quedan {faltante:N2} m sin cubrir.\r\n\r\n" +
                        "La partida se queda con lo ya cortado.",
                        "Faltan metros", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }

                // The selector is given only the remaining metres, so each round plans just what
                // the earlier cuts left uncovered.
                using var sel = new FrmSeleccionarRollo(disponibles, faltante, opciones, $"{descripcion}  —  faltan {faltante:N2} m");
                // Cancelling, or accepting a plan with no cuts, ends the loop. Without this check
                // an empty plan would leave the shortfall unchanged and ask again forever.
                if (sel.ShowDialog(this) != DialogResult.OK || sel.Plan.Cortes.Count == 0)
                {
                    XtraMessageBox.Show(
                        $"Quedan {faltante:N2} m sin cubrir: la partida se queda con lo ya cortado " +
                        $"({string.Join(", ", cortes.Select(c => $"{c.Metros:N2} m del rollo {c.NumeroRollo}"))}).",
                        "Faltan metros", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                }

                // Cuts are appended in the order chosen, so the first cut stays in front. The
                // caller relies on that, because the line already written holds the first cut.
                cortes.AddRange(sel.Plan.Cortes);
                // The plan's own shortfall replaces the running value. For example, 12 m missing
                // and a plan covering 8 m leaves 4 m for the next round.
                faltante = RolloCorteCalculo.Redondear(sel.Plan.Faltante);
            }
        }

        /// <summary>Pide al operador las piezas sin cubrir (<paramref name="faltante"/> m) tomándolas de
        /// otros lotes con existencia. No resta: anota en <paramref name="lineasExtra"/>, una por lote,
        /// lo que tomó de cada uno y la existencia que le queda. Con sus filas aparte, la venta baja
        /// cada lote por separado.</summary>
        private void CompletarConOtrosLotes(List<Lote> lotes, int idLoteTomado, decimal faltante, List<CorteRollo> lineasExtra)
        {
            // The lot the line already draws from starts out as used, so it is never offered again
            // for the remainder.
            var usados = new HashSet<int> { idLoteTomado };
            // Rounding before the loop stops a fractional leftover from forcing another round.
            faltante = RolloCorteCalculo.Redondear(faltante);
            while (faltante > 0)
            {
                // Each pass offers only lots not yet taken, and every pass adds one lot to the
                // used set. The loop therefore ends once the lots run out.
                var disponibles = lotes.Where(l => !usados.Contains(l.IdLote)).ToList();
                if (disponibles.Count == 0)
                {
                    XtraMessageBox.Show(
                        $"No hay más lotes de este artículo con existencia: quedan {faltante:N2} sin cubrir.\r\n\r\n" +
                        "La partida se queda con lo ya tomado.",
                        "Falta cantidad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }
                using var sel = new FrmSeleccionarLote(disponibles, faltante, TipoSalidaLote.Venta);
                // An id of zero or less counts as no choice, just like a cancel. The line keeps
                // whatever was already taken.
                if (sel.ShowDialog(this) != DialogResult.OK || sel.IdLoteSeleccionado <= 0)
                {
                    XtraMessageBox.Show(
                        $"Quedan {faltante:N2} sin cubrir: la partida se queda con lo ya tomado.",
                        "Falta cantidad", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                }

                // De éste se toma lo que alcance: lo que el selector deja en la partida, o el faltante entero.
                AnotarAutorizacionDelSelector(sel);
                // The selector is only offered lots from this list, so the chosen id is expected
                // to be found in it.
                var elegido = disponibles.First(l => l.IdLote == sel.IdLoteSeleccionado);
                // A zero quantity from the selector means the whole shortfall is taken from this
                // lot.
                var tomado = sel.CantidadSalida > 0 ? sel.CantidadSalida : faltante;
                // The remaining stock is computed here only to record it; the lot itself is not
                // changed. For example, 10 in stock minus 6 taken leaves 4. A result of zero or
                // less marks the lot as used up in the last argument.
                var existencia = RolloCorteCalculo.Redondear(elegido.CantidadActual - tomado);
                lineasExtra.Add(new CorteRollo(elegido.IdLote, elegido.NumeroLote, tomado, existencia, false, existencia <= 0, elegido.Tono));
                usados.Add(elegido.IdLote);
                // Taking more than the shortfall makes it zero or negative, which ends the loop.
                faltante = RolloCorteCalculo.Redondear(faltante - tomado);
            }
        }

        /// <summary>El artículo es por rollo y ninguna de sus piezas con metros está en el almacén de la
        /// caja. Avisa dónde están y pregunta si la partida se vende sin descontar de una pieza.</summary>
        private ResolucionRollo PreguntarSinPiezasAqui(int idArticulo, string descripcion, int idAlmacen)
        {
            // With no warehouse id the search is skipped and the item is sold without a roll.
            var piezas = idAlmacen > 0 ? RolloService.ObtenerRollos(idArticulo, null) : new List<Lote>();
            if (piezas.Count == 0)
            {
                AppLogger.Debug($"[VentasFrm] Artículo {idArticulo} es por rollo y no tiene piezas con metros: se vende sin rollo.");
                return ResolucionRollo.SinPiezas;
            }

            var nombreAlmacen = RolloService.NombreAlmacen(idAlmacen);
            if (string.IsNullOrWhiteSpace(nombreAlmacen))
                nombreAlmacen = $"#{idAlmacen}";

            // A scanned piece gets its own message naming it. Otherwise the operator sees a list
            // of where the pieces are.
            var escaneada = _rolloEscaneado > 0 ? piezas.FirstOrDefault(l => l.IdLote == _rolloEscaneado) : null;
            string aviso;
            if (escaneada != null)
            {
                aviso = $"La pieza escaneada {escaneada.NumeroLote} de «{descripcion}» está {DondeEsta(escaneada)}, " +
                        $"no en el almacén de esta caja ({nombreAlmacen}).";
            }
            else
            {
                // Only five pieces are listed, so the dialog stays readable; the rest are shown as
                // a count.
                var lista = string.Join("\r\n", piezas.Take(5).Select(l => $"  • {l.NumeroLote}: {l.CantidadActual:N2} m, {DondeEsta(l)}"));
                if (piezas.Count > 5)
                    lista += $"\r\n  • … y {piezas.Count - 5} más";
                aviso = $"«{descripcion}» tiene {piezas.Count} pieza(s) con metros, pero ninguna registrada en el " +
                        $"almacén de esta caja ({nombreAlmacen}):\r\n" + lista;
            }

            var mensaje = aviso + "\r\n\r\n¿Vender SIN descontar de una pieza?\r\n\r\n" +
                "Sí: la partida sale sin rollo; la pieza conserva sus metros y la diferencia se verá en Existencias → «Por artículo y pieza».\r\n" +
                "No: la partida no se agrega.";
            // The default button is No, so pressing Enter does not sell without deducting from a
            // piece.
            if (XtraMessageBox.Show(this, mensaje, "Piezas fuera de este almacén",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                AppLogger.Warn($"[VentasFrm] Artículo {idArticulo}: {piezas.Count} pieza(s) fuera del almacén {idAlmacen}; el vendedor eligió vender sin rollo.");
                return ResolucionRollo.SinPiezas;
            }
            // Answering No cancels the line; it is not sold without a roll.
            return ResolucionRollo.Cancelado;
        }

        /// <summary>Abre en una partida por pieza los cortes que siguen al primero (el primero lo tiene la
        /// línea ya escrita). El descuento de cada partida nueva se escala en proporción a sus metros.</summary>
        private void AgregarLineasRestantesDelCorte(DataRow modelo, IReadOnlyList<CorteRollo> cortes)
        {
            // An empty quantity counts as zero, and then the discounts are copied unscaled instead
            // of dividing by zero.
            var cantidadModelo = modelo["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(modelo["Cantidad"]);
            // The loop starts at 1 because the first cut already belongs to the line that serves
            // as the model.
            for (int i = 1; i < cortes.Count; i++)
            {
                var fila = dtDetalle!.NewRow();
                // The item array is cloned so the new row does not share its values array with the
                // model row.
                fila.ItemArray = (object[])modelo.ItemArray.Clone();
                fila["Cantidad"] = cortes[i].Metros;
                fila["IdLote"]   = cortes[i].IdLote;
                fila["Lote"]     = cortes[i].NumeroRollo;
                // Each new line names its lot explicitly, so it is not marked as
                // first-in-first-out.
                fila["LotePeps"] = false;
                MarcarLoteCaducadoEnFila(fila,
                    fila["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(fila["ArticuloId"]),
                    cortes[i].IdLote, false);
                // The target amount is cleared because it described the whole model line, not this
                // piece.
                if (dtDetalle.Columns.Contains("MontoObjetivo")) fila["MontoObjetivo"] = DBNull.Value;
                if (cantidadModelo > 0)
                {
                    // The ratio compares each piece with the model's quantity. For example, a 4 m
                    // cut of a 10 m model line gives 0.4, so a 50 discount becomes 20.
                    var razon = cortes[i].Metros / cantidadModelo;
                    EscalarImporteFila(fila, "Descuento", razon);
                    EscalarImporteFila(fila, "DescPropioLinea", razon);
                }
                dtDetalle.Rows.Add(fila);
            }
        }

        // ─── Piezas comprobadas contra la factura, desde el punto de venta ──────
        //
        // Al dar de alta una línea por metros de un artículo por rollo se abre la pantalla de
        // piezas y son ellas las que se cargan, con los metros que realmente llegaron.

        /// <summary>
        /// Pantalla de piezas para un alta de compras por metros. Si la pantalla ajusta la línea a lo
        /// capturado, se avisa al operador que la línea se queda con lo capturado y no con lo tecleado.
        /// </summary>
        private bool ResolverPiezasCompraPos(int idArticulo, string descripcion, decimal cantidad, out IReadOnlyList<AltaRolloDto> piezas)
        {
            piezas = Array.Empty<AltaRolloDto>();
            try
            {
                var idAlmacen = ObtenerIdAlmacenSeleccionado();
                // If no warehouse is selected, the register's configured warehouse is used.
                if (idAlmacen <= 0) idAlmacen = Program.IdAlmacen ?? 0;

                var nombreAlmacen = RolloService.NombreAlmacen(idAlmacen <= 0 ? null : idAlmacen);
                // Stopping here avoids recording pieces with no warehouse, which the point of sale
                // could not find later.
                if (string.IsNullOrWhiteSpace(nombreAlmacen))
                {
                    XtraMessageBox.Show(
                        "No se pudo resolver el almacén de esta caja, y una pieza sin almacén no la encuentra el punto de venta. " +
                        "Configure el almacén de la caja (Configuración → Cajas).",
                        "Falta el almacén", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                using var alta = new IxriZo.Trazabilidad.FrmAltaRollos(
                    idArticulo, descripcion, nombreAlmacen, idAlmacen <= 0 ? null : idAlmacen,
                    _clienteIdSeleccionado <= 0 ? null : _clienteIdSeleccionado, null, cantidad, true);

                // Cancelling, or capturing no pieces, leaves the output empty and adds no line.
                if (alta.ShowDialog(this) != DialogResult.OK || alta.Rollos.Count == 0)
                    return false;

                piezas = alta.Rollos;
                // When the screen adjusts the line, the captured metres win over the typed
                // quantity.
                if (alta.LineaAjustada)
                {
                    XtraMessageBox.Show(
                        $"La línea de {descripcion} queda en {alta.MetrosCapturados:N2} m (lo capturado), " +
                        $"no en los {cantidad:N2} m tecleados. La diferencia contra la factura es lo que " +
                        "se le reclama al proveedor.",
                        "Cantidad ajustada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] ResolverPiezasCompraPos: " + ex.Message);
                XtraMessageBox.Show("No se pudieron capturar las piezas: " + ex.Message,
                    "Rollos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Completa una recepción/compra con las piezas restantes. La primera la tiene la línea ya
        /// escrita; aquí se clonan las demás, cada una con sus metros y su propio número
        /// (IdLote = 0: se recibe, no se descuenta de un lote).
        /// </summary>
        private void AgregarLineasRestantesDeCompra(DataRow modelo, IReadOnlyList<AltaRolloDto> piezas)
        {
            // The first piece already belongs to the model line, so cloning starts at the second
            // piece.
            for (int i = 1; i < piezas.Count; i++)
            {
                var fila = dtDetalle!.NewRow();
                fila.ItemArray = (object[])modelo.ItemArray.Clone();
                fila["Cantidad"] = piezas[i].Metros;
                // An IdLote of zero marks the line as received stock, not as a draw from an
                // existing lot.
                fila["IdLote"]   = 0;
                fila["Lote"]     = piezas[i].NumeroRollo;
                if (dtDetalle.Columns.Contains("LoteTono"))  fila["LoteTono"]  = piezas[i].Tono;
                if (dtDetalle.Columns.Contains("LoteAncho")) fila["LoteAncho"] = piezas[i].Ancho;
                if (dtDetalle.Columns.Contains("EsRollo"))   fila["EsRollo"]   = true;
                if (dtDetalle.Columns.Contains("MontoObjetivo")) fila["MontoObjetivo"] = DBNull.Value;
                dtDetalle.Rows.Add(fila);
            }
        }

        /// <summary>Multiplica por <paramref name="razon"/> el importe de una columna, si la tabla la tiene
        /// y trae valor. Así una línea abierta en varias partidas reparte su importe.</summary>
        private static void EscalarImporteFila(DataRow fila, string columna, decimal razon)
        {
            if (!fila.Table.Columns.Contains(columna)) return;
            // A null amount is left as it is, so it does not become zero.
            if (fila[columna] == DBNull.Value) return;
            fila[columna] = Convert.ToDecimal(fila[columna]) * razon;
        }

        /// <summary>
        /// Resuelve el rollo o lote de una partida que sale del inventario, en el propio punto de venta.
        /// Devuelve el lote exacto que eligió el operador para que el descuento del inventario no adivine.
        /// </summary>
        private bool ResolverLoteVentaPos(int idArticulo, string descripcion, ref decimal cantidad, out int idLote, out string numeroLote, out List<CorteRollo> lineasExtra)
        {
            idLote = 0;
            numeroLote = string.Empty;
            lineasExtra = new List<CorteRollo>();
            IniciarCapturaLoteCaducado(idArticulo);
            try
            {
                var trazabilidad = new TrazabilidadService();
                // Only lots with stock above zero can be chosen.
                var lotes = Task.Run(() => trazabilidad.ObtenerLotesActivosAsync(idArticulo)).GetAwaiter().GetResult()
                    ?.Where(l => l.CantidadActual > 0).ToList() ?? new List<Lote>();

                // Vienen de un escaneo: la pieza se conoce, no se le pregunta al operador cuál es.
                // Si no se autoriza, se sigue como si no se hubiera escaneado.
                if (_rolloEscaneado > 0)
                {
                    var elegidoEscaneado = lotes.FirstOrDefault(l => l.IdLote == _rolloEscaneado);
                    // A scanned piece that is not authorised is treated as if it had not been
                    // scanned, and the normal selection follows.
                    if (elegidoEscaneado != null && !AutorizarLoteEscaneado(elegidoEscaneado, cantidad, descripcion))
                        elegidoEscaneado = null;
                    if (elegidoEscaneado != null)
                    {
                        var disponibleEscaneado = RolloService.ADisponibles(new[] { elegidoEscaneado })[0];
                        var preguntaEscaneado = CantidadRolloEscaneado.Evaluar(
                            _rolloEscaneado, elegidoEscaneado.NumeroLote, descripcion,
                            disponibleEscaneado.Disponible, cantidad);

                        if (preguntaEscaneado.SePregunta)
                        {
                            using var dlgEscaneado = new FrmCantidadRollo(
                                disponibleEscaneado,
                                RolloService.ObtenerOpciones(idArticulo),
                                preguntaEscaneado);

                            if (dlgEscaneado.ShowDialog(this) != DialogResult.OK)
                                return false;

                            // A complete plan from a single piece, with no request for the
                            // selector, settles the line on that piece alone.
                            if (!dlgEscaneado.PidioSelector
                                && dlgEscaneado.Plan.Resultado == ResultadoCorte.Ok
                                && dlgEscaneado.Plan.NumeroDeCortes == 1)
                            {
                                idLote = elegidoEscaneado.IdLote;
                                numeroLote = elegidoEscaneado.NumeroLote;
                                // The metres entered in the dialog replace the requested quantity.
                                cantidad = dlgEscaneado.Metros;
                                return true;
                            }

                            // Lo que la pieza cubre es suyo: la partida sale por eso. El resto se
                            // toma de otros lotes que elige el operador.
                            if (dlgEscaneado.CompletarConOtra
                                && dlgEscaneado.Plan.NumeroDeCortes == 1
                                && dlgEscaneado.Plan.Cubierto > 0)
                            {
                                idLote = elegidoEscaneado.IdLote;
                                numeroLote = elegidoEscaneado.NumeroLote;
                                // The line keeps only what the scanned piece covers. The shortfall
                                // is added through the extra lines.
                                cantidad = dlgEscaneado.Plan.Cubierto;
                                CompletarConOtrosLotes(lotes, elegidoEscaneado.IdLote,
                                    dlgEscaneado.Plan.Faltante, lineasExtra);
                                return true;
                            }

                            // El operador cambió los metros en la pantalla de la pieza: eran metros
                            // reales de este surtido, así que la partida los lleva.
                            if (dlgEscaneado.Plan.Solicitado > 0)
                                cantidad = dlgEscaneado.Plan.Solicitado;
                        }
                    }
                }

                // An item with no lot in stock gets a new lot entered here instead of a selection.
                if (lotes.Count == 0)
                {
                    // El artículo maneja lote pero no tiene existencia registrada: aquí nace el lote.
                    var articulo = ArticuloCache.Obtener(idArticulo);
                    using var dlgLote = new FrmCapturarLote(articulo.ManejeLote, articulo.ManejeCaducidad, null);
                    // /Rx: el número se arma solo, para que dos rollos al mismo tiempo no choquen. Lo
                    // que tecleó el operador, si tecleó algo, gana.
                    if (articulo.ManejeLote && RolloService.ModuloActivo())
                        dlgLote.SugerirNumeroLote(RolloService.SugerirNumero(idArticulo, null).Texto);
                    // Se le dice al operador de qué artículo es el lote, para no teclear el lote de otro.
                    dlgLote.Text += " — " + descripcion;
                    if (dlgLote.ShowDialog(this) != DialogResult.OK)
                        return false;
                    // Acta opcional, sólo si de verdad entró vencida. Antes de guardar, para no dar de
                    // alta un lote por una venta que el operador canceló.
                    if (!AutorizarLoteCapturadoVencido(
                            descripcion, cantidad, dlgLote.NumeroLote, dlgLote.FechaCaducidad, out var caducadoCap))
                        return false;
                    // A quantity of zero in the dialog falls back to the line quantity.
                    var entrada = new EntradaLoteDto
                    {
                        IdArticulo = idArticulo,
                        NumeroLote = dlgLote.NumeroLote,
                        FechaCaducidad = dlgLote.FechaCaducidad,
                        Cantidad = dlgLote.Cantidad > 0 ? dlgLote.Cantidad : cantidad,
                        Almacen = dlgLote.Almacen,
                        TipoDocumento = "AJUSTE",
                        Observaciones = dlgLote.Observaciones,
                        Usuario = Program.UsuarioActual?.Usuario ?? string.Empty
                    };
                    var id = Task.Run(() => trazabilidad.RegistrarEntradaLoteAsync(entrada)).GetAwaiter().GetResult();
                    idLote = id;
                    numeroLote = dlgLote.NumeroLote;
                    // The expired-stock authorisation is kept only when the lot was really
                    // recorded.
                    if (id > 0 && caducadoCap > 0)
                        _caducadoCapturaPorLote[id] = caducadoCap;
                    // An id of zero or less means the lot was not recorded, and the line is not
                    // added.
                    return id > 0;
                }

                // When a scan has adjusted the quantity, the selector starts from the new
                // quantity.
                using var dlg = new FrmSeleccionarLote(lotes, cantidad, TipoSalidaLote.Venta);
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.IdLoteSeleccionado <= 0)
                    return false;
                AnotarAutorizacionDelSelector(dlg);
                idLote = dlg.IdLoteSeleccionado;
                numeroLote = dlg.NumeroLote;
                // A zero quantity from the selector keeps the line quantity unchanged.
                if (dlg.CantidadSalida > 0)
                    cantidad = dlg.CantidadSalida;
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] ResolverLoteVentaPos: " + ex.Message);
                return true; 
            }
        }

        /// <summary>
        /// Indica si la salida por caducidad usa PEPS: tomar del lote más próximo a vencer. Se activa
        /// con MOV_SALIDA_CADUCIDAD_PEPS en TRUE, 1 o SI.
        /// </summary>
        private static bool SalidaCaducidadPeps()
        {
            // Surrounding spaces are trimmed and the case is ignored, so " si " also turns the
            // option on.
            var valor = new ConfigService().Get("MOV_SALIDA_CADUCIDAD_PEPS").Trim();
            return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("1", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
    }
}
