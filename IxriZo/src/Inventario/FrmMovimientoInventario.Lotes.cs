using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Security;
using IxriZo.Articulos;
using IxriZo.Etiquetas;
using IxriZo.Helpers;
using IxriZo.Trazabilidad;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        /// <summary>Entrada de mercancía: captura el número de rollo con lo que éste traerá.
        ///
        /// No bloquea el guardado: <c>RegistrarEntradaLote</c> sigue siendo la red. Pero si
        /// no se captura aquí, el rollo entra sin ancho y hay que atenderlo después desde
        /// Gestionar rollos — forma que el operador del almacén no va a encontrar.</summary>
        private bool CapturarLotesEntrada(int idArticulo, string nombre, decimal cantidadTotal,
            out List<LoteCapturado> lotes)
        {
            lotes = new List<LoteCapturado>();

            var art = ArticuloCache.Obtener(idArticulo);
            var restante = cantidadTotal;

            // A roll-based article is handled whole by FrmAltaRollos and never reaches the lot
            // loop. Its total may differ from cantidadTotal; the message below reports the
            // adjusted figure.
            if (RolloService.EsArticuloPorRollo(art))
            {
                // Los tonos del mismo rollo pueden partirse: la línea se captura como
                // venga en la factura. Total no es obligación y la cantidad puede quedar
                // corta o de más — la diferencia se le reclama al proveedor.
                var almIdR = (lueAlmacenOrigen.EditValue is not null
                              && lueAlmacenOrigen.EditValue != DBNull.Value)
                    ? Convert.ToInt32(lueAlmacenOrigen.EditValue) : (int?)null;

                using var frm = new FrmAltaRollos(
                    idArticulo, nombre, lueAlmacenOrigen.Text ?? string.Empty,
                    almIdR, _entidadMovimientoId > 0 ? _entidadMovimientoId : (int?)null,
                    metrosEsperados: cantidadTotal, soloCaptura: true);

                // Confirming the dialog with no rolls counts as a cancel.
                if (frm.ShowDialog(this) != DialogResult.OK || frm.Rollos.Count == 0)
                    return false;

                foreach (var r in frm.Rollos)
                    lotes.Add(new LoteCapturado(r.NumeroRollo, null, r.Metros, r.Tono, r.Ancho, true));

                if (frm.LineaAjustada)
                    XtraMessageBox.Show(
                        $"La línea de {nombre} queda en {frm.MetrosCapturados:N2} m (lo capturado), " +
                        $"no en los {cantidadTotal:N2} m tecleados. La diferencia contra la factura es " +
                        "lo que se le reclama al proveedor.",
                        "Cantidad ajustada", MessageBoxButtons.OK, MessageBoxIcon.Information);

                return true;
            }

            var piezaUnica = art.ManejeLote;

            // The loop stops once less than 0.00005 is left, so rounding leftovers in the fourth
            // decimal do not open yet another dialog. For example, 10 split as 3.3333 + 3.3333 +
            // 3.3334 ends the loop.
            while (restante > 0.00005m)
            {
                using var frm = new FrmCapturarLote(piezaUnica, art.ManejeCaducidad, lueAlmacenOrigen.Text);

                // El operador propone el suyo y ve si está libre; no se lo inventamos.
                if (piezaUnica && RolloService.ModuloActivo())
                    frm.SugerirNumeroLote(RolloService
                        .SugerirNumero(idArticulo, null, lotes.Select(l => l.Numero)).Texto);

                frm.Text = lotes.Count == 0
                    ? frm.Text + " — " + nombre
                    : $"{frm.Text} — {nombre}  (faltan {restante:N4} de {cantidadTotal:N4})";
                frm.EstablecerCantidadMaxima(restante);

                // Cancelling any dialog throws away the lots already captured for this line. The
                // out list stays partly filled, but the result is false.
                if (frm.ShowDialog(this) != DialogResult.OK)
                    return false;

                var cantidad = frm.Cantidad;
                // A zero, negative or too-large quantity becomes the whole remainder, so every
                // pass reduces restante and the loop always ends. For example, 5 left with 7 typed
                // records 5.
                if (cantidad <= 0 || cantidad > restante) cantidad = restante;

                lotes.Add(new LoteCapturado(
                    frm.NumeroLote, frm.FechaCaducidad, cantidad, string.Empty, 0m, false));
                restante -= cantidad;
            }

            return lotes.Count > 0;
        }

        // Último Id de lote de un artículo con ese número — para pintar su etiqueta.
        private static int ResolverIdLotePorNumero(int idArticulo, string numeroLote)
        {
            try
            {
                var svc = new TrazabilidadService();
                // The async call runs on the thread pool and is waited on, so the UI thread blocks
                // until it returns. Any failure lands in the catch below and gives 0.
                foreach (var l in Task.Run(() => svc.ObtenerLotesActivosAsync(idArticulo)).GetAwaiter().GetResult()
                                  ?? new List<Lote>())
                {
                    // The match ignores case and surrounding spaces. The first match in service
                    // order wins.
                    if (string.Equals((l.NumeroLote ?? "").Trim(), numeroLote.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                        return l.IdLote;
                }
            }
            catch (Exception x)
            {
                AppLogger.Debug($"[FrmMovimientoInventario] lote «{numeroLote}»: {x.Message}");
            }
            // 0 means no lot was found or the lookup failed. Callers cannot tell these two apart.
            return 0;
        }

        /// <summary>Pide lote + caducidad cuando el artículo lo maneja y la factura no lo trae.
        /// Alta → FrmCapturarLote; baja → elegir de existencias (FrmSeleccionarLote).
        /// Devuelve false si el operador cancela.</summary>
        private bool ResolverLoteMovimiento(int idArticulo, string nombre, ref decimal cantidad,
            string tipo, out int idLote, out string numeroLote, out DateTime? caducidad)
        {
            idLote = 0;
            numeroLote = string.Empty;
            caducidad = null;

            try
            {
                // With deferred assignment nothing is asked and the lot outputs stay empty. The
                // caller still receives true.
                if (_asignacionDiferida)
                    return true;

                // Escaneo de lote/rollo o de talla y color: el número ya viene elegido.
                if (_lotePreset is not null)
                {
                    numeroLote = _lotePreset;
                    // A scanned number that matches no active lot leaves idLote at 0, but the
                    // number is still used.
                    idLote = ResolverIdLotePorNumero(idArticulo, _lotePreset);
                    return true;
                }

                var esTransferencia = string.Equals(tipo, "Transferencia", StringComparison.OrdinalIgnoreCase);
                // A transfer is excluded from entries even if EsMovimientoEntrada accepts it, so
                // it falls through to choosing from stock in the source.
                var esEntradaLote = EsMovimientoEntrada(tipo) && !esTransferencia;
                var svc = new TrazabilidadService();

                if (esEntradaLote)
                {
                    var art = ArticuloCache.Obtener(idArticulo);
                    var esRollo = RolloService.EsArticuloPorRollo(art);
                    using var frm = new FrmCapturarLote((art.ManejeLote || esRollo), art.ManejeCaducidad, lueAlmacenOrigen.Text);

                    if ((art.ManejeLote || esRollo) && RolloService.ModuloActivo())
                        frm.SugerirNumeroLote(RolloService.SugerirNumero(idArticulo, null).Texto);

                    frm.Text = frm.Text + " — " + nombre;   // articulo en el titulo: por cual se pide
                    if (frm.ShowDialog(this) != DialogResult.OK)
                        return false;
                    numeroLote = frm.NumeroLote;
                    caducidad = frm.FechaCaducidad;
                    return true;
                }

                var lotes = Task.Run(() => svc.ObtenerLotesActivosAsync(idArticulo))
                                .GetAwaiter().GetResult()
                                ?.Where(l => l.CantidadActual > 0).ToList() ?? new List<Lote>();

                if (lotes.Count == 0)
                {
                    XtraMessageBox.Show(
                        "El artículo '" + nombre + "' maneja lote/caducidad y no hay lotes con existencia para la salida.",
                        "Lotes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                using var dlg = new FrmSeleccionarLote(lotes, cantidad);
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.IdLoteSeleccionado <= 0)
                    return false;

                // Parcialidad: si el operador sacó menos que la línea, esa cantidad es la del lote.
                if (dlg.CantidadSalida > 0) cantidad = dlg.CantidadSalida;

                idLote = dlg.IdLoteSeleccionado;
                numeroLote = dlg.NumeroLote;
                var sel = idLote;
                caducidad = lotes.FirstOrDefault(l => l.IdLote == sel)?.FechaCaducidad;
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmMovimientoInventario] ResolverLoteMovimiento: {ex.Message}");
                // A service failure returns true with empty lot data, so saving goes on without a
                // lot.
                return true; // no bloquear por falla de servicios
            }
        }

        /// <summary>Etiquetas de código de barras de las piezas recién recibidas, ofrecidas al
        /// guardar (la mercancía está aquí y sigue separada por artículo).</summary>
        private void OfrecerImprimirEtiquetasDeEntrada(string tipo, bool yaSeOfrecioPorLote)
        {
            try
            {
                if (!EtiquetasEntradaConfig.Activo) return;
                if (!IxriZo.Core.Etiquetas.EtiquetasDeEntrada.EsEntrada(tipo)) return;
                if (_dtDetalle.Rows.Count == 0) return;

                var lineas = new List<IxriZo.Core.Etiquetas.LineaEtiquetable>();
                foreach (System.Data.DataRow r in _dtDetalle.Rows)
                {
                    // Rows without an article are left out of the label plan.
                    if (r["IdArticulo"] == DBNull.Value) continue;
                    lineas.Add(new IxriZo.Core.Etiquetas.LineaEtiquetable(
                        Convert.ToInt32(r["IdArticulo"]),
                        r["Clave"]?.ToString() ?? string.Empty,
                        r["Nombre"]?.ToString() ?? string.Empty,
                        r["Cantidad"] != DBNull.Value ? Convert.ToDecimal(r["Cantidad"]) : 0m,
                        _dtDetalle.Columns.Contains("Lote")
                            && !string.IsNullOrWhiteSpace(r["Lote"]?.ToString()),
                        _dtDetalle.Columns.Contains("Talla")
                            && !string.IsNullOrWhiteSpace(r["Talla"]?.ToString())));
                }

                var plan = IxriZo.Core.Etiquetas.EtiquetasDeEntrada.Planear(
                    tipo, lineas, EtiquetasEntradaConfig.Tope, yaSeOfrecioPorLote);

                if (!plan.HayQueOfrecer) return;

                var msg = plan.Motivo;
                // At most six discarded items are listed, and a final "…" line marks that there
                // are more.
                if (plan.Descartados.Count > 0)
                    msg += Environment.NewLine + Environment.NewLine + "Quedan fuera:" + Environment.NewLine
                         + "• " + string.Join(Environment.NewLine + "• ",
                             plan.Descartados.Take(6).Select(d => d.Nombre + " — " + d.Motivo))
                         + (plan.Descartados.Count > 6 ? Environment.NewLine + "• …" : string.Empty);

                // Avisa dentro de la misma pregunta: es donde nacen las etiquetas iguales por talla.
                if (plan.Renglones.Any(x => x.VariasTallas))
                    msg += Environment.NewLine + Environment.NewLine +
                           "Hay artículos que llegaron en VARIAS TALLAS: sus etiquetas salen iguales, " +
                           "así que hay que separarlas al pegarlas.";

                if (XtraMessageBox.Show(
                        msg + Environment.NewLine + Environment.NewLine +
                        "¿Imprimir las etiquetas ahora?" + Environment.NewLine + Environment.NewLine +
                        "Es el mejor momento: la mercancía está aquí y sigue separada por artículo.",
                        "Etiquetas de lo que acaba de entrar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // The permission is only asked for after the operator agrees to print, so
                // declining never triggers the check.
                if (!RoleGuard.RequirePermission(this, "FUNC_ART_EDITAR",
                        "Imprimir las etiquetas de lo que acaba de entrar"))
                    return;

                using var frmEt = new FrmImpresionEtiquetas(plan.Renglones) { StartPosition = FormStartPosition.CenterParent };
                frmEt.ShowDialog(this);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmMovimientoInventario] etiquetas de entrada: {ex.Message}");
            }
        }

        /// <summary>Etiquetas de las piezas con lote (telas por rollo). Aquí siguen separadas
        /// por artículo y por rollo; en la sábana ya quedan juntas y se separan al cortar.</summary>
        private void OfrecerImprimirEtiquetasDeLote(string tipo)
        {
            try
            {
                if (!EsMovimientoEntrada(tipo)) return;
                if (!_dtDetalle.Columns.Contains("Lote")) return;

                // Only rows with a non-blank lot and a positive quantity become labels. The lot
                // number is trimmed.
                var piezas = _dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => !string.IsNullOrWhiteSpace(r["Lote"]?.ToString())
                             && r["Cantidad"] != DBNull.Value && Convert.ToDecimal(r["Cantidad"]) > 0)
                    .Select(r => new IxriZo.Trazabilidad.PiezaRecibida(
                        Convert.ToInt32(r["IdArticulo"]),
                        r["Clave"]?.ToString() ?? string.Empty,
                        r["Nombre"]?.ToString() ?? string.Empty,
                        r["Lote"].ToString()!.Trim(),
                        Convert.ToDecimal(r["Cantidad"])))
                    .ToList();

                if (piezas.Count == 0) return;

                IxriZo.Trazabilidad.EtiquetasRolloUi.OfrecerImprimir(
                    this, piezas, lueAlmacenOrigen.Text ?? string.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmMovimientoInventario] OfrecerImprimirEtiquetasDeLote: {ex.Message}");
            }
        }

        /// <summary>Lotes y costo PEPS de las líneas con el motor nuevo. Corre dentro de la
        /// transacción del movimiento: una falla de lote revierte todo, igual que el costo.</summary>
        private void ProcesarLotesMovimientoEnTrx(SqlConnection cnn, SqlTransaction tx, string tipo,
            int? idDocumento = null)
        {
            // Lot work needs the IdLote column; when the detail table lacks it the method does
            // nothing, and the movement is still saved without lot rows.
            if (!_dtDetalle.Columns.Contains("IdLote")) return;

            var esTransferencia = string.Equals(tipo, "Transferencia", StringComparison.OrdinalIgnoreCase);
            var esEntradaLote = EsMovimientoEntrada(tipo) && !esTransferencia;
            var esSalidaLote = EsMovimientoSalida(tipo);

            // Only three cases pass this point: a transfer, a receipt that is not a transfer, or
            // an issue. Any other type touches no lot.
            if (!esEntradaLote && !esTransferencia && !esSalidaLote)
                return;

            var nombreAlmOrigen = lueAlmacenOrigen.Text ?? string.Empty;
            var nombreAlmDestino = lueAlmacenDestino?.Text ?? string.Empty;
            var usuario = Program.UsuarioActual?.Usuario ?? string.Empty;
            // Transfers record every lot row under "TRASPASO". Every other type records its own
            // name in upper case, so receipts and issues are told apart in the lot history.
            var tipoAlta = esTransferencia ? "TRASPASO" : tipo.ToUpperInvariant();

            // Almacen e identidad del proveedor que viajan al lote: el inventario se rehace
            // desde ellos. Sin esto una compra deja el lote en 0/[principal] y el stock
            // del dia queda mal en vivo. Las transferencias no los fijan aqui — no saben de
            // que proveedor es la mercancia — y el esquema los llena despues.
            var idAlmacen = lueAlmacenOrigen.EditValue is not null && lueAlmacenOrigen.EditValue != DBNull.Value
                ? Convert.ToInt32(lueAlmacenOrigen.EditValue) : (int?)null;

            // The supplier id only travels when the movement is a purchase with a chosen party. A
            // positive _entidadMovimientoId on another type is not treated as a supplier.
            var idProveedor = EsTipoCompra() && _entidadMovimientoId > 0 ? _entidadMovimientoId : (int?)null;

            var tienePeps = _dtDetalle.Columns.Contains("LotePeps");
            var tieneTela = _dtDetalle.Columns.Contains("LoteEsPieza");

            var lineas = _dtDetalle.Rows.Cast<DataRow>()
                .Select(r => new
                {
                    IdArt = Convert.ToInt32(r["IdArticulo"]),
                    IdLote = r["IdLote"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdLote"]),
                    Numero = r["Lote"]?.ToString() ?? string.Empty,
                    Cad = r["LoteCaducidad"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["LoteCaducidad"]),
                    Cant = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]),
                    Peps = tienePeps && r["LotePeps"] != DBNull.Value && Convert.ToBoolean(r["LotePeps"]),

                    // Rollo como pieza completa y el dato de su tela. Sin estos dos no sobrevive
                    // dentro del reparto a almacenes.
                    Pieza = tieneTela && r["LoteEsPieza"] != DBNull.Value && Convert.ToBoolean(r["LoteEsPieza"]),
                    Tono = tieneTela ? r["LoteTono"]?.ToString() ?? string.Empty : string.Empty,
                    Ancho = tieneTela && r["LoteAncho"] != DBNull.Value ? Convert.ToDecimal(r["LoteAncho"]) : 0m
                })
                .Where(x => x.Cant > 0 && (x.IdLote > 0 || x.Peps || !string.IsNullOrWhiteSpace(x.Numero)))
                .ToList();

            if (lineas.Count == 0) return;

            var svc = new TrazabilidadService();

            foreach (var l in lineas)
            {
                // The FIFO check comes first, so an issue line flagged FIFO is always discounted
                // by FIFO, even if it also carries a lot id.
                if (esSalidaLote && l.Peps)
                {
                    // Descuenta por PEPS y reparte a los lotes por componente (motor nuevo).
                    var desglose = svc.RegistrarSalidaPeps(cnn, tx, l.IdArt, l.Cant, tipoAlta, null, usuario);

                    // Lote por PEPS pero con cantidad de más: se baja de donde sea, pero avisa —
                    // el lote queda corto y el kardex no cuadra una venta que se capturó mal.
                    if (IxriZo.Core.Inventario.ExistenciaSalida.LoteNoCubre(l.Cant, desglose))
                        _avisosLotePeps.Add(IxriZo.Core.Inventario.ExistenciaSalida.AvisoLoteNoCubre(
                            l.IdArt, ExistenciaSalidaService.Nombre(cnn, tx, l.IdArt, null),
                            l.Cant, desglose));
                }
                else if (esTransferencia && l.IdLote > 0)
                {
                    // A transfer needs a known lot id. The exit from the source goes first, then
                    // the entry of the same quantity under the same number in the destination.
                    // Both run in the same transaction, so if either one fails, neither is kept.
                    svc.RegistrarSalidaLote(cnn, tx, new SalidaLoteDto
                    {
                        IdLote = l.IdLote, Cantidad = l.Cant, TipoDocumento = "TRASPASO",
                        Usuario = usuario, Observaciones = "Traspaso " + nombreAlmOrigen + " → " + nombreAlmDestino
                    });
                    svc.RegistrarEntradaLote(cnn, tx, new EntradaLoteDto
                    {
                        IdArticulo = l.IdArt, NumeroLote = l.Numero, FechaCaducidad = l.Cad,
                        Cantidad = l.Cant, Almacen = nombreAlmDestino, TipoDocumento = "TRASPASO", Usuario = usuario
                    });
                }
                else if (esEntradaLote && !string.IsNullOrWhiteSpace(l.Numero))
                {
                    // A receipt needs a lot number. The numeric lot id is ignored here, because
                    // the service creates the lot or adds to it from the number.
                    svc.RegistrarEntradaLote(cnn, tx, new EntradaLoteDto
                    {
                        IdArticulo = l.IdArt, NumeroLote = l.Numero, FechaCaducidad = l.Cad,
                        Cantidad = l.Cant, Almacen = nombreAlmOrigen,
                        IdAlmacen = idAlmacen, IdProveedor = idProveedor,
                        TipoDocumento = tipoAlta, IdDocumento = idDocumento, Usuario = usuario,
                        // Rollo de tela por pieza unica: una etiqueta y un rollo por compra.
                        Tono = l.Tono, Ancho = l.Ancho, EsPiezaUnica = l.Pieza,
                        Observaciones = l.Pieza
                            ? "Alta de rollo " + l.Numero.Trim()
                              + (l.Ancho > 0m ? $" · ancho {l.Ancho:0.##} m" : string.Empty)
                              + (string.IsNullOrWhiteSpace(l.Tono) ? string.Empty : " · tono " + l.Tono.Trim())
                            : string.Empty
                    });
                }
                else if (esSalidaLote && l.IdLote > 0)
                {
                    // An issue that is not FIFO and has no lot id records no lot exit.
                    svc.RegistrarSalidaLote(cnn, tx, new SalidaLoteDto
                    {
                        IdLote = l.IdLote, Cantidad = l.Cant, TipoDocumento = tipoAlta, Usuario = usuario
                    });
                }
            }
        }
    }
}
