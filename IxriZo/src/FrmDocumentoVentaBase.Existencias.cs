using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Helpers;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Deja el descuento por renglón tal como estaba guardado en el folio.
        ///
        /// Toma el descuento que el documento guardado tenía renglón por renglón,
        /// lo compara contra el que el POS acaba de rearmar y, si no coincide,
        /// repone el guardado sobre el grid.
        /// </summary>
        /// <param name="documento">Folio del documento, solo para reconocerlo en la bitácora.</param>
        /// <param name="descuentoGuardado">
        /// Descuento que cada renglón tenía guardado, en el orden del grid.
        /// </param>
        private void AsegurarDescuentoGuardado(string documento, IReadOnlyList<decimal> descuentoGuardado)
        {
            try
            {
                // The saved list is matched to the grid by position, so a row count mismatch makes
                // any comparison meaningless; it is logged and the grid is left as rebuilt.
                if (descuentoGuardado.Count != dtDetalle.Rows.Count)
                {
                    AppLogger.Warn(
                        $"[DescuentoRecarga] {documento}: {descuentoGuardado.Count} renglones guardados contra {dtDetalle.Rows.Count} " +
                        "en el grid; no se pudo verificar el descuento.");
                    return;
                }

                Core.Ventas.DescuentoRecargaDocumento.Veredicto veredicto = CompararDescuentoConGuardado(descuentoGuardado);
                // Equal within one cent (see CompararDescuentoConGuardado): nothing is touched, so
                // a matching document is never rewritten.
                if (veredicto.Coincide)
                {
                    return;
                }

                AppLogger.Warn(
                    $"[DescuentoRecarga] {documento}: el descuento rearmado (${veredicto.TotalReconstruido:N2}) no es el " +
                    $"guardado (${veredicto.TotalGuardado:N2}). {veredicto.Motivo} Se repone el guardado. " +
                    "Revise DescuentoGeneralPctOtorgado y DescuentoPropio de ese documento.");

                // Refresh is suspended while rows are rewritten, so the recalculation happens once
                // at the end and not once per cell.
                using (RefrescoDetallePausa refrescoVentas = SuspenderRefrescoDetalle())
                {
                    // Reponer el renglón entero: descuento mostrado y la parte
                    // propia, que es lo guardado menos lo que corresponde al volumen.
                    for (int i = 0; i < dtDetalle.Rows.Count; i++)
                    {
                        DataRow fila = dtDetalle.Rows[i];
                        decimal delGuardado = descuentoGuardado[i];
                        // A volume discount that is missing, null or negative counts as zero.
                        decimal porVolumen = fila.Table.Columns.Contains("DescVolumenLinea") && fila["DescVolumenLinea"] != DBNull.Value
                            ? Convert.ToDecimal(fila["DescVolumenLinea"])
                            : 0m;
                        if (porVolumen < 0m)
                        {
                            porVolumen = 0m;
                        }

                        // Example: 50.00 saved and 20.00 by volume leaves 30.00 own; if volume is
                        // 60.00 the own part is clamped to 0, never negative.
                        decimal propio = delGuardado - porVolumen;
                        if (propio < 0m)
                        {
                            propio = 0m;
                        }

                        fila["Descuento"] = DescuentoMostradoDe(fila, delGuardado);
                        fila["DescPropioLinea"] = propio;
                    }

                    // El descuento general ya quedó resuelto por renglón; dejarlo
                    // vigente lo aplicaría otra vez.
                    txtDescuentoGeneral!.Text = "0";
                }
                // Runs after the refresh is released so totals are recalculated from the restored
                // rows.
                RecalcularDetalleConTasa();

                // Reponerlo no garantiza que el monto se alcance; si no se alcanza,
                // el cajero tiene que saberlo.
                Core.Ventas.DescuentoRecargaDocumento.Veredicto tras = CompararDescuentoConGuardado(descuentoGuardado);
                if (tras.Coincide)
                {
                    return;
                }

                AppLogger.Warn(
                    $"[DescuentoRecarga] {documento}: ni reponiendo lo guardado se alcanza el descuento pactado. {tras.Motivo}");
                XtraMessageBox.Show(
                    this,
                    Core.Ventas.DescuentoRecargaDocumento.AvisoCajero(tras, documento),
                    "Descuento del documento",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any failure is only logged; reloading the document goes on with the rebuilt
                // discount.
                Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.AsegurarDescuentoGuardado", ex);
            }
        }

        /// <summary>
        /// Suma el descuento por renglón tal como se mostrará y lo compara con
        /// el guardado por línea, en centavos.
        /// </summary>
        private Core.Ventas.DescuentoRecargaDocumento.Veredicto CompararDescuentoConGuardado(
            IReadOnlyList<decimal> guardado)
        {
            List<Core.Ventas.DescuentoRecargaDocumento.Renglon> renglones = new(dtDetalle.Rows.Count);
            for (int i = 0; i < dtDetalle.Rows.Count; i++)
            {
                DataRow fila = dtDetalle.Rows[i];
                // A null discount in the grid counts as zero.
                object dto = fila["Descuento"];
                renglones.Add(new Core.Ventas.DescuentoRecargaDocumento.Renglon(
                    DescuentoMostradoDe(fila, guardado[i]),
                    dto == DBNull.Value ? 0m : Convert.ToDecimal(dto)));
            }

            // A tolerance of 0.01 means a one-cent rounding difference still counts as a match.
            return Core.Ventas.DescuentoRecargaDocumento.Comparar(renglones, 0.01m);
        }

        /// <summary>
        /// Foto de qué partidas hay y cómo están, para poder deshacer lo que se
        /// haga con Recuperar.
        /// </summary>
        internal FotoDetalleTouch TomarFotoDetalleTouch()
        {
            FotoDetalleTouch foto = new();
            foreach (DataRow fila in dtDetalle.Rows)
            {
                // Deleted or detached rows stay out of the snapshot; reading ItemArray from a
                // deleted row would throw.
                if (fila.RowState is DataRowState.Deleted or DataRowState.Detached)
                {
                    continue;
                }

                // The row reference is stored next to a copy of its values; undoing relies on the
                // same DataRow objects still being in the table.
                foto.Filas.Add((fila, fila.ItemArray));
            }

            return foto;
        }

        /// <summary>
        /// Regresa el detalle a lo que era con <see cref="TomarFotoDetalleTouch"/>.
        /// </summary>
        /// <remarks>
        /// Lo que sobra se quita con la confirmación, la autorización y el rastro
        /// de quitar una partida. Lo que cambió vuelve a sus valores.
        /// Regresa <c>null</c> si se deshizo; si no, el motivo para el cajero.
        /// </remarks>
        internal string? DeshacerHastaFotoTouch(FotoDetalleTouch foto)
        {
            // Rows are matched by reference, not by value, so a row that was deleted and re-added
            // with the same data counts as new and ends up in the surplus list.
            HashSet<DataRow> enFoto = new(foto.Filas.Select(f => f.Fila));
            List<DataRow> sobran = dtDetalle.Rows
                .Cast<DataRow>()
                .Where(r => r.RowState is not (DataRowState.Deleted or DataRowState.Detached) && !enFoto.Contains(r))
                .ToList();
            // The snapshot rows are checked after the surplus list is built but before any value
            // is compared.
            if (foto.Filas.Any(f => f.Fila.RowState is DataRowState.Deleted or DataRowState.Detached))
            {
                return "La venta cambió de un modo que no se puede deshacer solo. "
                    + "Quite la partida desde el carrito con «Quitar».";
            }

            List<(DataRow Fila, object?[] Valores)> cambiaron = foto.Filas
                .Where(f => !MismosValores(f.Fila.ItemArray, f.Valores))
                .ToList();
            // Neither added nor changed rows: whatever was added has already been removed some
            // other way.
            if (sobran.Count == 0 && cambiaron.Count == 0)
            {
                return "No hay nada que deshacer: lo último que se agregó ya no está en la venta.";
            }

            // Rows for a delivered top-up must not get their old values back; this check runs
            // before any confirmation, so nothing is asked or audited when the undo is refused.
            if (cambiaron.Any(c => EsRenglonDeRecargaEntregada(c.Fila)))
            {
                return "No se deshizo: el renglón de una recarga ya entregada no se edita. "
                    + "Quítelo desde el carrito con «Quitar».";
            }

            // Lo que se quita pasa por la confirmación de quitar recargas, antes
            // de los permisos, para no auditar una autorización que no se concretó.
            if (!ConfirmarQuitarRenglonesDeRecarga(sobran))
            {
                return "No se deshizo: la recarga sigue en la venta.";
            }

            // One authorization covers the whole undo; the row shown is the first surplus row, or
            // the first changed row when nothing was added. Both lists cannot be empty here,
            // because that case already returned.
            if (!AutorizarQuitarPartida(sobran.Count > 0 ? sobran[0] : cambiaron[0].Fila))
            {
                return "No se deshizo: quitar una partida necesita autorización.";
            }

            // Snapshots for the audit trail are taken before deleting or restoring, so each entry
            // records the row as it was before the undo.
            List<FotoPartidaRastro> fotosQuitadas = sobran.Select(FotografiarPartida).ToList();
            List<FotoPartidaRastro> fotosCambiadas = cambiaron.Select(c => FotografiarPartida(c.Fila)).ToList();

            // Se quita y se restaura en una sola pasada, para no recalcular por
            // cada renglón al que se le devolvieron los valores.
            foreach (DataRow fila in sobran)
            {
                fila.Delete();
            }

            // Runs after the deletions so the top-ups just removed are already marked as deleted
            // when it looks at the table.
            MarcarRecargasQuitadas();

            foreach ((DataRow fila, object?[] valores) in cambiaron)
            {
                for (int i = 0; i < fila.Table.Columns.Count && i < valores.Length; i++)
                {
                    DataColumn columna = fila.Table.Columns[i];
                    // Read-only and expression columns cannot be assigned and are skipped; equal
                    // values are skipped so that unchanged cells do not raise change events.
                    if (columna.ReadOnly || !string.IsNullOrEmpty(columna.Expression) || Equals(fila[i], valores[i]))
                    {
                        continue;
                    }

                    // A null in the snapshot is written back as DBNull, because DataRow does not
                    // accept null.
                    fila[i] = valores[i] ?? DBNull.Value;
                }
            }

            foreach (FotoPartidaRastro foto2 in fotosQuitadas)
            {
                AnotarRastro(Core.Ventas.AccionPartidaQuitada.Quitada, foto2, 0m, _autorizoQuitarPartida);
            }

            for (int i = 0; i < cambiaron.Count; i++)
            {
                // This reads Cantidad after the restore, so the recorded quantity is the restored
                // one, not the quantity that was changed.
                decimal antesDeCambiar = cambiaron[i].Fila.Table.Columns.Contains("Cantidad") && cambiaron[i].Fila["Cantidad"] != DBNull.Value
                    ? Convert.ToDecimal(cambiaron[i].Fila["Cantidad"])
                    : 0m;
                AnotarRastro(Core.Ventas.AccionPartidaQuitada.Reducida, fotosCambiadas[i], antesDeCambiar, _autorizoQuitarPartida);
            }

            // Restoring values can leave a combo half-formed; only when reconciling changes
            // something is the detail recalculated again.
            if (ReconciliarCombos())
            {
                RecalcularDetalleConTasa();
            }

            ActualizarTotales();
            return null;
        }

        private static bool MismosValores(object?[] a, object?[] b)
        {
            // Different lengths mean the table's columns changed since the snapshot, which counts
            // as changed.
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                // object.Equals compares boxed values by value, so DBNull and equal numbers match
                // across copies.
                if (!Equals(a[i], b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        #region "Despues del cobro"

        /// <summary>
        /// Empieza las listas de ofrecidos y avisos del cobro en curso.
        /// </summary>
        private void IniciarDespuesDelCobro()
        {
            // A non-null list is the marker that a payment is in progress; OfrecerDespuesDelCobro
            // and AvisarDespuesDelCobro use it to decide.
            _ofrecidosDespuesDelCobro = new List<(Core.Ventas.DespuesDelCobro.Accion, string, Action)>();
            _avisosDespuesDelCobro = new List<string>();
        }

        /// <summary>
        /// Anota un ofrecido si el cobro sigue en curso. false cuando se llama
        /// fuera de un cobro y ya no se ofrece nada.
        /// </summary>
        private bool OfrecerDespuesDelCobro(Core.Ventas.DespuesDelCobro.Accion accion, string texto, Action ejecutar)
        {
            if (_ofrecidosDespuesDelCobro == null)
            {
                return false;
            }

            _ofrecidosDespuesDelCobro.Add((accion, texto, ejecutar));
            return true;
        }

        /// <summary>
        /// Aviso que se suma al cobro. Fuera de un cobro se muestra en el momento.
        /// </summary>
        private void AvisarDespuesDelCobro(string texto)
        {
            if (_avisosDespuesDelCobro != null)
            {
                _avisosDespuesDelCobro.Add(texto);
                return;
            }

            // Outside a payment the notice is shown right away, so it is not lost.
            XtraMessageBox.Show(texto, "Aviso de la venta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Cierra el cobro: muestra los ofrecidos y avisos y ejecuta lo que el
        /// cajero elija.
        /// </summary>
        /// <param name="folio">Folio de la venta ya guardada; sale en la ventana para que el cajero la nombre.</param>
        private void MostrarDespuesDelCobro(string folio)
        {
            List<(Core.Ventas.DespuesDelCobro.Accion Accion, string Texto, Action Ejecutar)> ofrecidos =
                _ofrecidosDespuesDelCobro ?? new();
            List<string> avisos = _avisosDespuesDelCobro ?? new();
            // Cleared before the window opens, so offers made while the actions run are not kept
            // for a payment that already ended.
            _ofrecidosDespuesDelCobro = null;
            _avisosDespuesDelCobro = null;

            Core.Ventas.DespuesDelCobro.Plan plan = Core.Ventas.DespuesDelCobro.Armar(
                ofrecidos.Select(o => (o.Accion, o.Texto)), avisos);
            if (!plan.Mostrar)
            {
                return;
            }

            IReadOnlyList<Core.Ventas.DespuesDelCobro.Accion> eleccion;
            using (Ventas.FrmDespuesDelCobro ventana = new())
            {
                ventana.Cargar(folio, plan);
                // Cancelling the window runs nothing.
                eleccion = ventana.ShowDialog(this) == DialogResult.OK
                    ? ventana.AEjecutar()
                    : Array.Empty<Core.Ventas.DespuesDelCobro.Accion>();
            }

            foreach (Core.Ventas.DespuesDelCobro.Accion accion in eleccion)
            {
                // First, not Where: if the same action was offered more than once, only the first
                // registered action runs.
                var ofrecido = ofrecidos.First(o => o.Accion == accion);
                try
                {
                    ofrecido.Ejecutar();
                }
                catch (Exception ex)
                {
                    // A failing action is logged and the others still run, because the sale is
                    // already saved.
                    Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.DespuesDelCobro." + accion, ex);
                }
            }
        }

        #endregion

        /// <summary>
        /// El cobro en curso. El candado de Actualizar lo lee antes de pedir
        /// la caja completa, así pregunta por esto y los campos propios siguen
        /// privados.
        /// </summary>
        string? Actualizacion.IDocumentoEnCurso.DocumentoEnCurso =>
            dtDetalle != null && dtDetalle.Rows.Count > 0
                ? (!string.IsNullOrWhiteSpace(Text) ? Text : "un documento con partidas")
                : null;

        /// <summary>
        /// Si el documento exige tener en existencia lo que vende, según su tipo
        /// y la configuración de cotizaciones y pedidos.
        /// </summary>
        private bool DocumentoExigeExistencia()
        {
            return Core.Ventas.ExistenciaDocumento.ExigeExistencia(
                Core.Ventas.ExistenciaDocumento.Clasificar(SerieFolio, EsCompra),
                Ventas.ExistenciaDocumentoConfig.CotizacionSinExistencia,
                Ventas.ExistenciaDocumentoConfig.PedidoSinExistencia);
        }

        /// <summary>
        /// Renglones del ticket que descuentan existencia, con sus componentes de
        /// salón si el artículo es kit.
        /// </summary>
        private List<Inventario.ExistenciaSalidaService.RenglonSalida> RenglonesSalidaDelTicket()
        {
            var renglones = new List<Inventario.ExistenciaSalidaService.RenglonSalida>();

            if (dtDetalle == null || !dtDetalle.Columns.Contains("ArticuloId") || !dtDetalle.Columns.Contains("Cantidad"))
            {
                return renglones;
            }

            bool traeTalla = dtDetalle.Columns.Contains("IdArticuloTalla");
            bool traeDescripcion = dtDetalle.Columns.Contains("Descripcion");

            foreach (DataRow fila in dtDetalle.Rows)
            {
                if (fila.RowState == DataRowState.Deleted
                    || fila["ArticuloId"] == DBNull.Value || fila["Cantidad"] == DBNull.Value)
                {
                    continue;
                }

                int idArticulo = Convert.ToInt32(fila["ArticuloId"]);
                decimal cantidad = Convert.ToDecimal(fila["Cantidad"]);
                if (idArticulo <= 0 || cantidad <= 0)
                {
                    continue;
                }

                int? idTalla = traeTalla && fila["IdArticuloTalla"] != DBNull.Value
                    ? Convert.ToInt32(fila["IdArticuloTalla"])
                    : null;

                List<Core.Ventas.ComponenteKit>? componentes = Ventas.KitVentaService.ComponentesDeFila(fila);

                renglones.Add(new Inventario.ExistenciaSalidaService.RenglonSalida
                {
                    IdArticulo = idArticulo,
                    IdArticuloTalla = idTalla.HasValue && idTalla.Value > 0 ? idTalla : null,
                    Cantidad = cantidad,
                    Descripcion = traeDescripcion && fila["Descripcion"] != DBNull.Value
                        ? Convert.ToString(fila["Descripcion"]) ?? string.Empty
                        : string.Empty,
                    SalidasKit = componentes?.Count > 0
                        ? Core.Ventas.KitVenta.Salidas(componentes, cantidad)
                            .Select(s => (s.IdArticulo, s.Cantidad)).ToList()
                        : null
                });
            }

            return renglones;
        }

        /// <summary>
        /// Faltantes que sumaría una partida sobre lo que ya está en la venta.
        /// </summary>
        private IReadOnlyList<Core.Inventario.FaltanteExistencia> FaltantesDePartida(
            Inventario.ExistenciaSalidaService.RenglonSalida nueva)
        {
            // When the document needs no stock, or the register allows negative stock, no
            // shortages are reported.
            if (!DocumentoExigeExistencia() || Inventario.ExistenciaSalidaConfig.CajaPermiteNegativo)
            {
                return Array.Empty<Core.Inventario.FaltanteExistencia>();
            }

            List<Inventario.ExistenciaSalidaService.RenglonSalida> renglones = RenglonesSalidaDelTicket();
            // The new line is checked together with everything already on the ticket, so units
            // already taken count against the stock.
            renglones.Add(nueva);
            return Inventario.ExistenciaSalidaService.Faltantes(
                ObtenerIdAlmacenSeleccionado(), renglones, new[] { nueva }, out _);
        }

        /// <summary>
        /// Revisa antes de armarla que el kit y sus componentes, con esta partida
        /// incluida, tengan existencia.
        /// </summary>
        private bool RevisarExistenciaKit(
            int idArticulo, string descripcion, decimal cantidad,
            List<IxriZo.Core.Ventas.ComponenteKit> componentes)
        {
            if (!DocumentoExigeExistencia() || Inventario.ExistenciaSalidaConfig.CajaPermiteNegativo)
            {
                return true;
            }

            var nueva = new Inventario.ExistenciaSalidaService.RenglonSalida
            {
                IdArticulo = idArticulo,
                Cantidad = cantidad,
                Descripcion = descripcion ?? string.Empty,
                SalidasKit = componentes == null || componentes.Count == 0
                    ? null
                    : Core.Ventas.KitVenta.Salidas(componentes, cantidad)
                        .Select(s => (s.IdArticulo, s.Cantidad)).ToList()
            };

            IReadOnlyList<Core.Inventario.FaltanteExistencia> faltantes = FaltantesDePartida(nueva);
            if (faltantes.Count == 0)
            {
                return true;
            }

            XtraMessageBox.Show(
                Core.Inventario.ExistenciaSalida.Aviso(faltantes, "agregar «" + descripcion + "»"),
                "Sin inventario suficiente",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return false;
        }

        /// <summary>
        /// Último veto antes de dejar que se cobre, con todo el ticket en la
        /// mano: a cada variante y a cada artículo sumado lo que hay.
        ///
        /// Su huella recuerda haberlo revisado: si el ticket queda tal cual
        /// durante un minuto, no se vuelve a ir a la base.
        /// </summary>
        private bool AsegurarExistenciasDelTicket()
        {
            if (!DocumentoExigeExistencia() || Inventario.ExistenciaSalidaConfig.CajaPermiteNegativo)
            {
                return true;
            }

            List<Inventario.ExistenciaSalidaService.RenglonSalida> renglones = RenglonesSalidaDelTicket();
            // An empty ticket, or one with no lines that take stock, needs no check.
            if (renglones.Count == 0)
            {
                return true;
            }

            string huella = HuellaExistencia(renglones);
            // Same fingerprint and less than 60 seconds since the last good check: the database
            // query is skipped.
            if (huella == _huellaExistenciaRevisada
                && (DateTime.UtcNow - _huellaExistenciaAl).TotalSeconds < SegundosRevisionExistencia)
            {
                return true;
            }

            IReadOnlyList<Core.Inventario.FaltanteExistencia> faltantes =
                Inventario.ExistenciaSalidaService.Faltantes(
                    ObtenerIdAlmacenSeleccionado(), renglones, null, out bool advertido);

            // A failed check is logged and lets the payment through; the save itself can still
            // refuse with ExistenciaInsuficienteException.
            if (advertido)
            {
                // Si no se pudo revisar, no se bloquea el cobro.
                AppLogger.Warn("[VentasFrm] no se pudo revisar la existencia del ticket antes de cobrar.");
                return true;
            }

            if (faltantes.Count == 0)
            {
                // Only a check with no shortages is remembered; with shortages the fingerprint is
                // cleared so the next try always queries again.
                _huellaExistenciaRevisada = huella;
                _huellaExistenciaAl = DateTime.UtcNow;
                return true;
            }

            _huellaExistenciaRevisada = string.Empty;
            XtraMessageBox.Show(
                Core.Inventario.ExistenciaSalida.Aviso(faltantes, "cobrar este ticket"),
                "Sin inventario suficiente",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return false;
        }

        /// <summary>
        /// Imagen del ticket para detectar que nada cambió sin volver antes a la
        /// base. Incluye cada uso de cada componente de kit.
        /// </summary>
        private string HuellaExistencia(List<Inventario.ExistenciaSalidaService.RenglonSalida> renglones)
        {
            var sb = new StringBuilder();
            // Warehouse and series go into the fingerprint, so changing either one forces a new
            // check even when the lines are the same.
            sb.Append(ObtenerIdAlmacenSeleccionado()).Append('|').Append(SerieFolio).Append('|');
            foreach (Inventario.ExistenciaSalidaService.RenglonSalida r in renglones)
            {
                // La variante entra en la huella, y la cantidad se escribe
                // invariante: la huella no puede depender del separador decimal.
                sb.Append(r.IdArticulo).Append(':')
                  .Append(r.IdArticuloTalla ?? 0).Append(':')
                  .Append(r.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (r.SalidasKit != null)
                {
                    foreach ((int idComponente, decimal cantidad) in r.SalidasKit)
                    {
                        sb.Append('[').Append(idComponente).Append('x').Append(cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(']');
                    }
                }

                sb.Append(';');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mensaje para el cajero cuando el guardado se negó por existencia
        /// insuficiente; null si la excepción es de otro tipo.
        /// </summary>
        private static string? MensajeCobroSinExistencia(Exception ex)
        {
            // Walks the InnerException chain, because the stock error may come wrapped by the save
            // layer.
            for (Exception? actual = ex; actual != null; actual = actual.InnerException)
            {
                if (actual is Inventario.ExistenciaInsuficienteException)
                {
                    return "No se guardó la venta: " + actual.Message;
                }
            }

            return null;
        }

        /// <summary>
        /// Ids de las formas de pago de la tabla.
        /// </summary>
        private static List<int> IdsDeFormas(DataTable? formas)
        {
            var ids = new List<int>();
            if (formas == null || !formas.Columns.Contains("IdFormaPago"))
            {
                return ids;
            }

            foreach (DataRow fila in formas.Rows)
            {
                if (fila["IdFormaPago"] != DBNull.Value)
                {
                    ids.Add(Convert.ToInt32(fila["IdFormaPago"]));
                }
            }

            return ids;
        }

        /// <summary>
        /// Vuelve a acotar las formas de pago a las que ofrece la tienda ahora.
        /// </summary>
        /// <remarks>
        /// Parte del catálogo completo; si lo acotado es igual a lo que ya se
        /// muestra, o no queda ninguna forma, no se rehace nada.
        /// </remarks>
        private bool ReacotarFormasPagoDeLaTienda()
        {
            // Purchases, screens without payments, or no full catalog to start from: nothing to
            // narrow.
            if (EsCompra || !MostrarPagos || _dtFormasPagoCatalogo == null)
            {
                return false;
            }

            try
            {
                System.Collections.Generic.IReadOnlyList<int>? ofrecidas =
                    FormasPagoOfrecidas.VisiblesHoy(IdsDeFormas(_dtFormasPagoCatalogo));
                // Null from VisiblesHoy means no narrowing applies, and the current list stays.
                if (ofrecidas == null)
                {
                    return false;
                }

                // SequenceEqual is order-sensitive, so the same ids in another order count as
                // different and the grid is rebuilt.
                if (ofrecidas.SequenceEqual(IdsDeFormas(dtFormasPago)))
                {
                    return false;
                }

                var vigentes = new System.Collections.Generic.HashSet<int>(ofrecidas);
                // Clone copies the structure only; ImportRow brings in the allowed rows while
                // keeping the catalog untouched for the next narrowing.
                DataTable acotado = _dtFormasPagoCatalogo.Clone();
                foreach (DataRow fila in _dtFormasPagoCatalogo.Rows)
                {
                    if (fila["IdFormaPago"] != DBNull.Value
                        && vigentes.Contains(System.Convert.ToInt32(fila["IdFormaPago"])))
                    {
                        acotado.ImportRow(fila);
                    }
                }

                // Zero allowed methods would leave the register unable to take payment, so the
                // current list stays.
                if (acotado.Rows.Count == 0)
                {
                    return false;
                }

                int antes = dtFormasPago.Rows.Count;
                dtFormasPago = acotado;
                CargarFormasPagoEnGrid();
                RefrescarBotonesFormaPagoTouch();

                AppLogger.Info($"[FormasPago] La nota de venta volvió a acotar sus formas de pago al empezar un ticket: "
                    + $"ofrecía {antes} y ahora {acotado.Rows.Count}.");
                return true;
            }
            catch (Exception ex)
            {
                // A failure only goes to the debug log and keeps the current methods.
                AppLogger.Debug("[VentasFrm] volver a acotar las formas de pago: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Al empezar un ticket, vuelve a acotar las formas de pago y pasa a la
        /// forma por omisión los pagos sin monto cuya forma ya no se ofrece.
        /// </summary>
        private void ReacotarFormasPagoAlEmpezarTicket()
        {
            // Payments are checked only when the list actually changed.
            if (!ReacotarFormasPagoDeLaTienda())
            {
                return;
            }

            try
            {
                if (dtPagos == null || dtPagos.Rows.Count == 0)
                {
                    return;
                }

                var vigentes = new System.Collections.Generic.HashSet<int>(IdsDeFormas(dtFormasPago));
                DataRow? primera = null;
                foreach (DataRow fila in dtPagos.Rows)
                {
                    if (fila.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    // Payments that already have an amount keep their method even if it is no
                    // longer offered; only empty ones are moved.
                    if ((fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"])) != 0m)
                    {
                        continue;
                    }

                    int idForma = fila["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(fila["IdFormaPago"]);
                    // Zero or negative ids, or methods still offered, are left alone.
                    if (idForma <= 0 || vigentes.Contains(idForma))
                    {
                        continue;
                    }

                    // The default is looked up once and only when a payment needs it.
                    if (primera == null)
                    {
                        primera = FormaPagoPorOmision();
                    }

                    if (primera == null)
                    {
                        // With no default method available, the remaining payments are left as
                        // they are.
                        return;
                    }

                    fila["IdFormaPago"] = Convert.ToInt32(primera["IdFormaPago"]);
                    fila["FormaPago"] = primera["IdFormaPago"] + " - " + (primera["Nombre"]?.ToString() ?? "");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm] forma por omisión al volver a acotar: " + ex.Message);
            }
        }

    }
}
