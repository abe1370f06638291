using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Actualizacion;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Reportes;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using DPUruNet;
using SourceAFIS;
using IxriZo.Precios;
using IxriZo.Core.Ventas;
using IxriZo.Ventas;
using DevExpress.XtraPrinting;
using IxriZo.Core.Fiscal;
using IxriZo.Sincronizacion;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
    #region Voids
        private void RetrocederMontoTouch()
        {
            if (!AsegurarEnCobro()) return;
            // After Exact or a row change, the next keypress replaces the amount instead of
            // appending; backspace then starts from empty.
            if (_montoTouchReemplazar) { _capturaMontoTouch = string.Empty; _montoTouchReemplazar = false; }
            if (_capturaMontoTouch.Length > 0)
                _capturaMontoTouch = _capturaMontoTouch[..^1];
            // Every edit writes the parsed text back to the payment row, so the grid and the
            // display stay in step with the keypad.
            CommitMontoTouch();
        }

        private void LimpiarMontoTouch()
        {
            if (!AsegurarEnCobro()) return;
            _capturaMontoTouch = string.Empty;
            _montoTouchReemplazar = false;
            CommitMontoTouch();
        }

        private void SumarDenominacionTouch(decimal d)
        {
            if (!AsegurarEnCobro()) return;
            if (dtPagos == null) return;
            var filaIdx = FilaPagoDestino();
            if (filaIdx < 0) return;
            var montoActual = dtPagos.Rows[filaIdx]["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dtPagos.Rows[filaIdx]["Monto"]);
            // A denomination replaces the amount right after Exact or a row change, otherwise it
            // adds. For example, 50 on a 20 gives 70.
            var nuevo = _montoTouchReemplazar ? d : montoActual + d;
            _montoTouchReemplazar = false;
            // The typed text is rebuilt from the value, so later digits append to "70", not to the
            // old text.
            _capturaMontoTouch = nuevo.ToString("0.##", CultureInfo.InvariantCulture);
            dtPagos.Rows[filaIdx]["Monto"] = nuevo;
            ActualizarMontoDisplayTouch(nuevo);
        }

        private void ExactoTouch()
        {
            if (!AsegurarEnCobro()) return;
            if (dtPagos == null) return;
            var filaIdx = FilaPagoDestino();
            if (filaIdx < 0) return;
            var faltante = FaltantePago(filaIdx);
            // An overpaid ticket gives a negative balance, which is floored at zero.
            if (faltante < 0) faltante = 0;
            dtPagos.Rows[filaIdx]["Monto"] = faltante;
            _capturaMontoTouch = faltante.ToString("0.##", CultureInfo.InvariantCulture);
            // After Exact the next key starts a new amount instead of appending to the exact one.
            _montoTouchReemplazar = true;
            ActualizarMontoDisplayTouch(faltante);
        }

        private void AgregarFormaTouch()
        {
            if (!AsegurarEnCobro()) return;
            if (dtPagos == null) return;
            AgregarFilaPago();
            var ultima = gridViewPagos.RowCount - 1;
            if (ultima >= 0)
                gridViewPagos.FocusedRowHandle = ultima;
            PrellenarRestanteFilaEnfocada();
            SincronizarDesdeFilaTouch();
        }

        private void QuitarFilaTouch()
        {
            if (!AsegurarEnCobro()) return;
            // At least one payment row always remains.
            if (dtPagos == null || dtPagos.Rows.Count <= 1) return;
            var idx = FilaPagoDestino();
            if (idx < 0 || idx >= dtPagos.Rows.Count) return;
            dtPagos.Rows.RemoveAt(idx);
            SincronizarDesdeFilaTouch();
        }

        private void CommitMontoTouch()
        {
            if (dtPagos == null) return;
            var filaIdx = FilaPagoDestino();
            if (filaIdx < 0) return;
            var ok = decimal.TryParse(_capturaMontoTouch, NumberStyles.Any, CultureInfo.InvariantCulture, out var v);
            // Text that does not parse, including empty, is written as 0.
            var monto = ok ? v : 0m;
            dtPagos.Rows[filaIdx]["Monto"] = monto;
            ActualizarMontoDisplayTouch(monto);
        }

        private void SincronizarDesdeFilaTouch()
        {
            if (!_pagosTouchLayoutActivo || dtPagos == null) return;
            var idx = IndiceFilaPagoActiva();
            decimal monto = 0m;
            if (idx >= 0 && idx < dtPagos.Rows.Count)
                monto = dtPagos.Rows[idx]["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dtPagos.Rows[idx]["Monto"]);
            // A zero amount shows an empty capture, so the first digit typed does not follow a
            // leading "0".
            _capturaMontoTouch = monto > 0 ? monto.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
            _montoTouchReemplazar = true;
            ActualizarMontoDisplayTouch(monto);
            ResaltarFormaPagoTouchActiva();
        }

        private void ActualizarMontoDisplayTouch(decimal monto)
        {
            if (_montoDisplayTouch != null)
                _montoDisplayTouch.Text = "$" + monto.ToString("N2");
        }

        /// <summary>Paquete al que pertenece una partida; 0 si no viene de una oferta de paquete.</summary>
        private static int IdPaqueteDeFila(DataRow r)
        {
            // Tables without a PaqueteId column are treated as having no bundle.
            if (!r.Table.Columns.Contains("PaqueteId") || r["PaqueteId"] == DBNull.Value) return 0;
            return Convert.ToInt32(r["PaqueteId"]);
        }

        private static void QuitarMarcaCombo(DataRow fila)
        {
            fila["ComboId"] = 0;
            // The PaqueteId column may not exist; ComboId is assumed to be present.
            if (fila.Table.Columns.Contains("PaqueteId")) fila["PaqueteId"] = 0;
        }

        /// <summary>
        /// Reconcilia los precios del carrito con las ofertas de paquetes y de combos vigentes.
        /// En compras no se aplican beneficios.
        /// Devuelve el aviso de los paquetes que quedaron sin completar.
        /// </summary>
        private bool ReconciliarPaquetesYCombos(out string avisoPaquetes)
        {
            avisoPaquetes = string.Empty;
            // Purchases never get benefits, and a missing detail table changes nothing.
            if (EsCompra || dtDetalle == null) return false;
            var enEstaCaja = CombosEnEstaCaja;
            var (combos, paquetes, fallo) = ConsultarCombosYPaquetes(enEstaCaja);
            // Bundles are reconciled before combos, so the combo pass sees the rows already marked
            // or split by bundle.
            var cambio = ReconciliarPaquetes(paquetes, enEstaCaja, fallo, out avisoPaquetes);
            // A plain | is used, not ||, so combo reconciliation always runs even when bundles
            // already changed something.
            cambio = cambio | ReconciliarSoloCombos(combos, enEstaCaja, fallo);
            return cambio;
        }

        /// <summary>
        /// Reconciliación únicamente de paquetes, sin tocar los combos.
        /// </summary>
        private bool ReconciliarSoloPaquetes()
        {
            if (EsCompra || dtDetalle == null) return false;
            var enEstaCaja = CombosEnEstaCaja;
            var (_, paquetes, fallo) = ConsultarCombosYPaquetes(enEstaCaja);
            return ReconciliarPaquetes(paquetes, enEstaCaja, fallo, out _);
        }

        /// <summary>
        /// Consulta los combos y los paquetes del carrito. Un fallo de consulta devuelve <c>fallo</c> en
        /// true, de modo que lo que ya está aplicado se conserve en vez de incumplirse y deshacerse por una
        /// lectura fallida.
        /// </summary>
        private (Dictionary<int, ComboBeneficio> combos, IReadOnlyList<PaqueteVigente> paquetes, bool fallo) ConsultarCombosYPaquetes(bool enEstaCaja)
        {
            var combos = new Dictionary<int, ComboBeneficio>();
            IReadOnlyList<PaqueteVigente> paquetes = Array.Empty<PaqueteVigente>();
            // When this register does not apply combos, empty results are returned with fallo
            // false. Bundles then reconcile against no offers.
            if (!enEstaCaja) return (combos, paquetes, false);
            var cantidades = CantidadesEnCarrito();
            if (cantidades.Count == 0) return (combos, paquetes, false);
            (combos, paquetes) = ComboService.ObtenerParaTicket(cantidades, cantidades.Keys,
                Program.IdTienda, NivelPrecioPromosEfectivo(), out var fallo);
            return (combos, paquetes, fallo);
        }

        private bool ReconciliarPaquetes(IReadOnlyList<PaqueteVigente> paquetes, bool enEstaCaja, bool fallo, out string aviso)
        {
            aviso = string.Empty;
            if (EsCompra || dtDetalle == null || !dtDetalle.Columns.Contains("PaqueteId")) return false;
            var porId = (paquetes ?? Array.Empty<PaqueteVigente>())
                .GroupBy(p => p.IdPaquete).ToDictionary(g => g.Key, g => g.First());
            var cambio = false;
            try
            {
                PlanPaquetes? ultimo = null;
                // At most five passes: each one re-plans over the cart as the previous pass left
                // it, because a split or a dropped combo changes the lines the planner sees. The
                // cap stops a plan that keeps producing actions from looping forever; the last
                // plan still feeds the notice.
                for (var vuelta = 0; vuelta < 5; vuelta++) // cada vuelta planea sobre el carrito ya arreglado
                {
                    var (filas, lineas) = LineasDePaquete();
                    if (lineas.Count == 0) break;

                    var plan = PaqueteJuego.Planear(lineas, paquetes, enEstaCaja, fallo);
                    ultimo = plan;
                    if (plan.Acciones.Count == 0) break;
                    // Grid refresh is held back while the rows are edited, so the view is not
                    // redrawn once per action.
                    using var _ = SuspenderRefrescoDetalle();
                    {
                        foreach (var a in plan.Acciones)
                        {
                            var fila = filas[a.Indice];
                            // An earlier action in the same pass can delete or detach a row, so
                            // the indexes into filas may point at rows that are gone.
                            if (fila.RowState == DataRowState.Deleted || fila.RowState == DataRowState.Detached) continue;
                            var idArt = Convert.ToInt32(fila["ArticuloId"]);
                            AppLogger.Debug($"[VentasFrm.Paquetes] artículo {idArt}, paquete {a.IdPaquete}: {a.Motivo}");
                            switch (a.Tipo)
                            {
                                case TipoAccionPaquete.Soltar:
                                    SoltarComboDeFila(fila, idArt);
                                    break;
                                case TipoAccionPaquete.Aplicar:
                                    // An action for a bundle that is not among the current offers
                                    // is skipped, not applied.
                                    if (!porId.TryGetValue(a.IdPaquete, out var aplicar)) break;
                                    AplicarPaqueteARow(fila, aplicar);
                                    break;
                                case TipoAccionPaquete.Partir:
                                    if (!porId.TryGetValue(a.IdPaquete, out var completo)) break;
                                    PartirPartidaPorPaquete(fila, idArt, a, completo);
                                    break;
                            }
                        }
                        cambio = true;
                    }
                }

                // Prices are only re-checked when this register applies combos and the query did
                // not fail. A failed read would return no offers, and the rows would be repriced
                // from missing data.
                if (enEstaCaja && !fallo)
                {
                    using var _ = SuspenderRefrescoDetalle();
                    foreach (var fila in dtDetalle.Rows.Cast<DataRow>().ToList())
                    {
                        if (fila.RowState == DataRowState.Deleted || fila.RowState == DataRowState.Detached) continue;
                        if (EsRegaloDeFila(fila)) continue;
                        if (!porId.TryGetValue(IdPaqueteDeFila(fila), out var paquete)) continue;
                        var precioAhora = PrecioEfectivoDe(fila);
                        var lista = ListaPaqueteDeFila(fila, paquete);
                        if (!lista.HasValue) continue; // sin la lista del artículo no se puede saber el precio
                        var precio = PaqueteMargen.PrecioACobrar(lista.Value, NormalDeFila(fila));
                        // Only rows whose price really changed are rewritten, so cambio stays
                        // false when nothing moved.
                        if (precioAhora == precio) continue;
                        AplicarPaqueteARow(fila, paquete, precio);
                        cambio = true;
                    }
                }

                if (ultimo != null)
                    aviso = PaqueteJuego.Aviso(ultimo,
                        id => porId.TryGetValue(id, out var p) ? p.Nombre : $"#{id}");
            }
            catch (Exception ex) { AppLogger.Debug("[VentasFrm.ReconciliarPaquetes] " + ex.Message); }

            return cambio;
        }

        /// <summary>
        /// Las partidas que interesan al juego de paquetes, cada una con su renglón (para tocarlo después)
        /// y su línea para el planeador.
        /// </summary>
        private (List<DataRow> Filas, List<LineaPaquete> Lineas) LineasDePaquete()
        {
            var filas = new List<DataRow>();
            var lineas = new List<LineaPaquete>();
            foreach (DataRow f in dtDetalle.Rows)
            {
                if (f.RowState == DataRowState.Deleted || f["ArticuloId"] == DBNull.Value || EsRegaloDeFila(f)) continue;
                var idArt = Convert.ToInt32(f["ArticuloId"]);
                if (idArt <= 0) continue;
                var idPaquete = IdPaqueteDeFila(f);
                var candidataACombo = EsCandidataACombo(f, idArt);
                // Rows with no bundle that cannot join a combo are left out; the planner never
                // sees them.
                if (idPaquete <= 0 && !candidataACombo) continue;
                var cantidad = f["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(f["Cantidad"]);
                // The line's index is filas.Count before the add, so LineaPaquete.Indice lines up
                // with its row in filas.
                lineas.Add(new LineaPaquete(filas.Count, idArt, cantidad, idPaquete,
                    SePuedePartirPorCombo(f), candidataACombo));
                filas.Add(f);
            }
            return (filas, lineas);
        }

        /// <summary>
        /// Aplica a la partida el precio del paquete como un beneficio de tipo 'P' y la marca con el paquete.
        /// Si no se da el precio, se calcula con la lista del artículo en el paquete y su precio normal.
        /// </summary>
        private void AplicarPaqueteARow(DataRow fila, PaqueteVigente paquete, decimal? precio = null)
        {
            var lista = ListaPaqueteDeFila(fila, paquete);
            // A null or non-positive list price leaves the row untouched, with no combo and no
            // bundle mark.
            if (lista is null or <= 0) return; // sin la lista del artículo en el paquete, ni cobra el paquete

            decimal cobrar;
            if (precio.HasValue)
                cobrar = precio.Value;
            else
                cobrar = PaqueteMargen.PrecioACobrar(lista.Value, NormalDeFila(fila));
            AplicarComboARow(fila, new ComboBeneficio
            {
                IdCombo = paquete.IdPaquete, Tipo = 'P', Valor = cobrar
            });
            // PaqueteId is set after AplicarComboARow, so the bundle mark stays even if that call
            // changes the combo columns.
            fila["PaqueteId"] = paquete.IdPaquete;
        }

        /// <summary>
        /// Precio del artículo en el paquete, llevado a la forma del precio captado en el renglón (con o sin
        /// impuestos). Devuelve null si el artículo no está en el paquete o no tiene precio en él.
        /// </summary>
        private decimal? ListaPaqueteDeFila(DataRow fila, PaqueteVigente paquete)
        {
            var idArticulo = IdArticuloDeLinea(fila);
            var miembro = paquete.Miembros.FirstOrDefault(m => m.IdArticulo == idArticulo);
            // FirstOrDefault on a struct gives a default member when nothing matches. IdArticulo
            // <= 0 is what detects "not in the bundle".
            if (miembro.IdArticulo <= 0 || miembro.PrecioConImpuestos <= 0) return null;
            var (tasa1, nombre1, tasa2) = TasasConImpuestosPrendidos(fila);
            return PaqueteMargen.PrecioEnFormaDeLista(miembro.PrecioConImpuestos,
                PrecioCapturadoIncluyeImpuestoRow(fila), tasa1, nombre1, tasa2);
        }

        private decimal NormalDeFila(DataRow fila)
        {
            var idArticulo = IdArticuloDeLinea(fila);
            // A null quantity counts as 1, and so does zero or a negative value, so the normal
            // price always uses a positive quantity for the price tier.
            var cantidad = fila["Cantidad"] == DBNull.Value ? 1m : Convert.ToDecimal(fila["Cantidad"]);
            return PrecioDeNivelParaOferta(idArticulo, CantidadParaEscalonDePartida(idArticulo,
                cantidad > 0 ? cantidad : 1m), NivelPrecioPromosEfectivo());
        }

        /// <summary>
        /// Parte la partida por el paquete: la cantidad del paquete se queda en la partida original con el
        /// precio del paquete y el resto sale a una partida nueva sin la oferta. La fila nueva se inserta
        /// justo abajo de la original para no descolocar el resto del carrito.
        /// </summary>
        private void PartirPartidaPorPaquete(DataRow fila, int idArticulo, AccionPaquete accion, PaqueteVigente paquete)
        {
            var nueva = dtDetalle.NewRow();
            // The copy duplicates every column, including the combo and bundle marks. These are
            // cleared just below on the new row.
            nueva.ItemArray = (object[])fila.ItemArray.Clone();
            var idx = dtDetalle.Rows.IndexOf(fila);
            // Both rows are edited after the insert. The original keeps EnPaquete and the new row
            // gets Fuera; for example, 5 units with 3 in the bundle become 3 and 2.
            dtDetalle.Rows.InsertAt(nueva, idx + 1);
            fila["Cantidad"] = accion.EnPaquete;
            nueva["Cantidad"] = accion.Fuera;
            SoltarComboDeFila(nueva, idArticulo); // el resto sale al precio normal, no al del juego
            // The bundle is applied after the quantity changes, so the normal price used for the
            // margin is worked out on the reduced quantity.
            AplicarPaqueteARow(fila, paquete); // la partida original conserva la oferta de la cantidad del paquete
        }
        #endregion
    #region Quitar partidas: rastro para los reportes
        /// <summary>
        /// Only the sales screen keeps the audit trail. In other forms every trail method does
        /// nothing, and authorization checks return true.
        /// </summary>
        private bool RastreaPartidasQuitadas => this is VentasFrm;

        private Guid CapturaRastro
        {
            get
            {
                // The capture id is made lazily, on the first event, and stays the same until
                // ReiniciarRastro clears it.
                if (_capturaRastro == Guid.Empty)
                    _capturaRastro = Guid.NewGuid();
                return _capturaRastro;
            }
        }

        private FotoPartidaRastro? FotografiarPartida(DataRow row)
        {
            if (!RastreaPartidasQuitadas || row == null) return null;
            try
            {
                // Deleted or detached rows cannot be read, so no snapshot is taken of them.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) return null;
                return new FotoPartidaRastro(
                    LeerEnteroRastro(row, "ArticuloId"),
                    LeerTextoDeFila(row, "SKU"),
                    LeerTextoDeFila(row, "Descripcion"),
                    LeerDecimalRastro(row, "Cantidad"),
                    LeerDecimalRastro(row, "Total"));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.Rastro] foto: " + ex.Message);
                return null;
            }
        }

        private void AnotarRastro(AccionPartidaQuitada accion, FotoPartidaRastro? foto, decimal cantidadDespues, int? idAutorizo)
        {
            // A null snapshot means nothing to record, whether tracking is off or the read failed.
            if (foto == null) return;
            try
            {
                var evento = PartidaQuitada.Planear(accion, foto.IdArticulo, foto.Clave, foto.Descripcion, foto.Cantidad, cantidadDespues, foto.Total);
                // The pending-link flag is set only when the service reports it stored the event.
                // This lets a save skip linking when nothing was recorded.
                if (PartidasQuitadasService.Registrar(CapturaRastro, evento, idAutorizo))
                    _rastroPorLigar = true;
            }
            catch (Exception ex) { AppLogger.Warn($"[VentasFrm.Rastro] {accion} de {foto.Clave}: {ex.Message}"); }
        }

        /// <summary>
        /// Confirma el descuento de unidades antes de bajarlo. Si quien tiene la sesión no puede, pide a un
        /// supervisor.
        /// </summary>
        private bool AutorizarBajarCantidad(DataRow row, decimal antes, decimal despues, string unidad, out int? idAutorizo)
        {
            idAutorizo = null;
            // Raising or keeping the quantity needs no authorization. Only a decrease on the sales
            // screen asks for it.
            if (!RastreaPartidasQuitadas || despues >= antes) return true;
            var nombre = ConfirmarBorrarPartida.NombreDePartida(LeerTextoDeFila(row, "Descripcion"), LeerTextoDeFila(row, "SKU"));
            var un = string.IsNullOrWhiteSpace(unidad) ? string.Empty : " " + unidad.Trim();
            var (ok, autorizo) = RoleGuard.RequirePermissionConAutorizante(DuenoDeDialogo(), "FUNC_VENTA_ELIMINAR_PARTIDA",
                $"Bajar la cantidad de una partida de la venta ({nombre}: de {antes:0.####} a {despues:0.####}{un})");
            // The authorizer id is kept only when permission was granted.
            idAutorizo = ok ? autorizo : null;
            return ok;
        }

        /// <summary>Confirma los descuentos antes de descartar todo un ticket (vaciar, cambiar o abandonar).</summary>
        protected bool AutorizarDescartarTicket(string accion, out int? idAutorizo)
        {
            idAutorizo = null;
            if (!RastreaPartidasQuitadas) return true;
            var partidas = 0;
            var total = 0m;
            foreach (DataRow row in dtDetalle.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                partidas++;
                total += LeerDecimalRastro(row, "Total");
            }
            // An empty ticket can be discarded without asking.
            if (partidas == 0) return true;
            var detalle = partidas == 1 ? "1 partida" : $"{partidas} partidas";
            var (ok, autorizo) = RoleGuard.RequirePermissionConAutorizante(DuenoDeDialogo(), "FUNC_VENTA_ELIMINAR_PARTIDA", $"{accion} ({detalle} por {total:C2})");
            idAutorizo = ok ? autorizo : null;
            return ok;
        }

        /// <summary>
        /// El ticket se descartó por completo: cada partida se anota con su monto como descuento total.
        /// </summary>
        protected void AnotarTicketDescartado(int? idAutorizo = null)
        {
            if (!RastreaPartidasQuitadas) return;
            foreach (DataRow row in dtDetalle.Rows)
                AnotarRastro(AccionPartidaQuitada.DescartarTodas, FotografiarPartida(row), 0m, idAutorizo);
        }

        /// <summary>
        /// Anota como descartadas las partidas de un borrador, con un uuid aparte del de la captura en curso.
        /// </summary>
        private void AnotarBorradorDescartado(DataTable? partidas)
        {
            if (!RastreaPartidasQuitadas || partidas == null || partidas.Rows.Count == 0) return;
            // A new uuid keeps a discarded draft's rows apart from the capture in progress. They
            // are recorded without an authorizer and are never linked.
            var uuid = Guid.NewGuid();
            foreach (DataRow row in partidas.Rows)
            {
                var foto = FotografiarPartida(row);
                if (foto == null) continue;
                try
                {
                    PartidasQuitadasService.Registrar(uuid, PartidaQuitada.Planear(AccionPartidaQuitada.DescartarTodas, foto.IdArticulo, foto.Clave, foto.Descripcion, foto.Cantidad, 0m, foto.Total), null);
                }
                catch (Exception ex) { AppLogger.Warn("[VentasFrm.Rastro] borrador: " + ex.Message); }
            }
        }

        /// <summary>
        /// Liga el rastro pendiente a la venta, dentro de la transacción con la que ya se guarda ésta.
        /// Si falla, solo se registra el aviso.
        /// </summary>
        private void LigarRastroEnTx(SqlTransaction trx, int idVenta, string? folio)
        {
            // The link runs on the sale's own connection and transaction. A failure is only
            // logged, so it never rolls back the sale.
            if (!_rastroPorLigar || _capturaRastro == Guid.Empty || trx?.Connection == null) return;
            try
            {
                PartidasQuitadasService.LigarEnTx(trx.Connection, trx, _capturaRastro, idVenta, folio);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[VentasFrm.Rastro] no se ligó la captura {_capturaRastro} a {folio}: {ex.Message}");
            }
        }

        /// <summary>Ya quedó guardado: avisa al servicio que la captura quedó ligada a la venta.</summary>
        private void RastroLigado(int? idVenta, string? folio)
        {
            if (!_rastroPorLigar || _capturaRastro == Guid.Empty) return;
            // This is called only after the save completed. It uses the same guards as linking, so
            // nothing is sent when no event was recorded.
            PartidasQuitadasService.DespuesDeLigar(_capturaRastro, idVenta, folio);
        }

        /// <summary>
        /// Liga lo capturado y todavía pendiente a una cotización ya guardada, por su folio.
        /// </summary>
        /// <param name="folioCotizacion">El folio que ya lleva la cotización capturada.</param>
        private void LigarRastroACotizacion(string folioCotizacion)
        {
            if (!_rastroPorLigar || _capturaRastro == Guid.Empty || string.IsNullOrWhiteSpace(folioCotizacion)) return;
            PartidasQuitadasService.Ligar(_capturaRastro, null, folioCotizacion);
        }

        /// <summary>Una captura nueva: los números de la anterior ya no le pertenecen a la que sigue.</summary>
        private void ReiniciarRastro()
        {
            _capturaRastro = Guid.Empty;
            _rastroPorLigar = false;
            // The pending authorizer is cleared too, so an approval does not carry over to the
            // next capture.
            _autorizoQuitarPartida = null;
        }

        /// <summary>
        /// Lee una celda como <c>int?</c>; null si la columna no existe, viene vacía o no se puede convertir.
        /// </summary>
        private static int? LeerEnteroRastro(DataRow row, string columna)
        {
            if (!row.Table.Columns.Contains(columna) || row[columna] == DBNull.Value) return null;
            try { return Convert.ToInt32(row[columna]); }
            catch (Exception) { return null; }
        }

        private static decimal LeerDecimalRastro(DataRow row, string columna)
        {
            if (!row.Table.Columns.Contains(columna) || row[columna] == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(row[columna]); }
            catch (Exception) { return 0m; }
        }
        #endregion

    }
}
