using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Actualizacion;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Ventas;
using IxriZo.Core.Ventas;
using ContextoCaja = IxriZo.Ventas.ContextoCaja;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, Recargas.IAvisoRecargas, IDocumentoEnCurso
    {
        private (VentaPorGuardar venta, ContextoCaja caja) ConstruirVentaPorGuardar(
            decimal subtotal, decimal descuento, decimal iva, decimal ieps, decimal total, decimal saldoPendiente,
            bool hayFormaCredito, bool creditoSobreLimiteAutorizado, int idFormaPago,
            int idCliente, string? tipoCliente, Dictionary<DataRow, (int?, int?)> mapaNivelLista)
        {
            // El canje se recalcula de los pagos reales antes de armar la venta.
            RecalcularCanjeDesdePagos();

            // Cada renglón lleva su tasa de IVA y su nivel / lista resueltos.
            var porRenglon = new List<RenglonResuelto>(dtDetalle.Rows.Count);
            foreach (DataRow r in dtDetalle.Rows)
            {
                // A row missing from the map gets level and forced list null, with no error.
                var (nivel, listaForzada) = mapaNivelLista.TryGetValue(r, out var t) ? t : ((int?)null, (int?)null);
                porRenglon.Add(new RenglonResuelto(ObtenerTasaIvaLinea(r), nivel, listaForzada));
            }

            var contexto = new ContextoCaja(
                Program.IdTienda,
                Program.IdCaja,
                ObtenerNumeroCajaParaFolio(),
                ObtenerIdAlmacenSeleccionado(),
                Program.UsuarioActual?.IdUsuario ?? 1,
                Program.UsuarioActual?.Usuario ?? string.Empty,
                HorarioSistema.Ahora());

            // Las formas que deciden el cambio se prueban sobre la misma copia de pagos que recibe el guardado.
            var pagosComoElGuardado = CopiaComoLaLeeElGuardado(dtPagos);
            // It keeps only the ids that decide change plus the main form, with whether each is
            // cash; repeated ids overwrite the same entry.
            var esEfectivoPorForma = new Dictionary<int, bool>();
            // The main form is always added, even when the list returned does not include it.
            foreach (var id in VentaGuardadoService.FormasQueDecidenElCambio(pagosComoElGuardado, idFormaPago).Append(idFormaPago))
            {
                esEfectivoPorForma[id] = EsFormaPagoEfectivo(id);
            }

            var venta = new VentaPorGuardar
            {
                IdCliente = idCliente,
                NombreCliente = txtClienteNombre?.Text ?? string.Empty,
                TipoCliente = tipoCliente,
                IdFormaPagoPrincipal = idFormaPago,
                IdVendedor = ObtenerIdVendedorSeleccionado(),
                Observaciones = _observacionesDocumento,
                IdDocumentoOrigen = _documentoOrigenId,
                TipoDocumentoOrigen = _tipoDocumentoOrigen,
                InicioCaptura = _inicioCaptura,
                FolioReservado = string.IsNullOrWhiteSpace(_folioReservadoLanvevik) ? null : _folioReservadoLanvevik,
                Subtotal = subtotal,
                Descuento = descuento,
                Iva = iva,
                Ieps = ieps,
                Total = total,
                SaldoPendiente = saldoPendiente,
                DescuentoFormaPago = DescuentoDeLaFormaDePago(descuento),
                HayFormaCredito = hayFormaCredito,
                CreditoSobreLimiteAutorizado = creditoSobreLimiteAutorizado,
                PuntosCanjeadosCantidad = _puntosCanjeadosCantidad,
                PuntosCanjeadosPesos = _puntosCanjeadosPesos,
                EsEfectivoPorForma = esEfectivoPorForma,
                Detalle = CopiaComoLaLeeElGuardado(dtDetalle),
                Pagos = pagosComoElGuardado,
                PorRenglon = porRenglon,
                Recargas = RecargasPorLigar()
            };

            return (venta, contexto);
        }

        /// <summary>
        /// Copia de una tabla TAL COMO LA LEE EL GUARDADO: mismo esquema, sin escribir las columnas
        /// calculadas (`Expression` no vacío), que la copia vuelve a calcular. Las filas Unchanged,
        /// Modified y Deleted quedan con su versión original aceptada y, encima, su versión actual o su
        /// borrado; las demás se copian con su versión por omisión y quedan Added.
        /// </summary>
        private static DataTable CopiaComoLaLeeElGuardado(DataTable origen)
        {
            // Clone copies schema and constraints but no rows, so the computed columns come along
            // and the copy recalculates them itself.
            var copia = origen.Clone();
            // Only read-only columns that are not computed are unlocked for the copy; computed
            // columns stay untouched because assigning them throws.
            var estructurales = copia.Columns.Cast<DataColumn>()
                .Where(c => c.ReadOnly && string.IsNullOrEmpty(c.Expression))
                .ToList();
            void Asignar(DataRow destino, DataRow fuente, DataRowVersion version)
            {
                for (var k = 0; k < destino.Table.Columns.Count; k++)
                {
                    // La columna omitida la vuelve a calcular la tabla de destino.
                    if (string.IsNullOrEmpty(destino.Table.Columns[k].Expression))
                    {
                        destino[k] = fuente[k, version];
                    }
                }
            }

            // Read-only columns are unlocked so the copy can write the value they carried; the
            // finally block relocks them even if a row fails midway.
            foreach (var c in estructurales)
            {
                c.ReadOnly = false;
            }
            try
            {
                foreach (DataRow row in origen.Rows)
                {
                    bool conVersion;
                    switch (row.RowState)
                    {
                        case DataRowState.Unchanged:
                        case DataRowState.Modified:
                        case DataRowState.Deleted:
                            conVersion = true;
                            break;
                        default:
                            conVersion = false;
                            break;
                    }
                    var nueva = copia.NewRow();
                    // Modified and Deleted rows first take their Original version, so that
                    // AcceptChanges fixes it as the accepted value. Unchanged and Added rows use
                    // Default, which for them is already the current or proposed value.
                    Asignar(nueva, row, conVersion && row.RowState != DataRowState.Unchanged
                        ? DataRowVersion.Original
                        : DataRowVersion.Default);
                    copia.Rows.Add(nueva);
                    if (conVersion)
                    {
                        // AcceptChanges turns the row into Unchanged with the values written so
                        // far as the original version; only after that can the current version or
                        // the deletion be placed on top, reproducing the source state.
                        nueva.AcceptChanges();
                        if (row.RowState == DataRowState.Modified)
                        {
                            // The second pass writes the current version over the accepted
                            // original, leaving the copy Modified with both versions like the
                            // source row.
                            Asignar(nueva, row, DataRowVersion.Default);
                        }
                        else if (row.RowState == DataRowState.Deleted)
                        {
                            // Delete on an accepted row keeps it as Deleted with its original
                            // version, just as the source row is seen; if it were deleted before
                            // AcceptChanges it would disappear from the copy.
                            nueva.Delete();
                        }
                    }
                }
            }
            finally
            {
                foreach (var c in estructurales)
                {
                    c.ReadOnly = true;
                }
            }
            return copia;
        }

        /// <summary>
        /// Tasas de IVA e IEPS del artículo del renglón cuando los impuestos globales están prendidos
        /// y el artículo es objeto de impuesto. La tasa de IEPS propia del renglón manda sobre la del artículo.
        /// </summary>
        private (decimal tasaIva, string tipoTasaIeps, decimal tasaIeps) TasasConImpuestosPrendidos(DataRow row)
        {
            var idArticulo = IdArticuloDeLinea(row);
            if (idArticulo <= 0)
            {
                return (0m, string.Empty, 0m);
            }

            var snapshot = ArticuloCache.Obtener(idArticulo);
            // An empty ObjetoImp counts as subject to tax, the same as "02"; any other value
            // leaves both rates at zero.
            var objetoImpuesto = string.IsNullOrWhiteSpace(snapshot.ObjetoImp)
                || string.Equals(snapshot.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase);

            var tasaIva = _usarIvaGlobal && objetoImpuesto
                ? snapshot.TasaIvaEsquema ?? 0m
                : 0m;

            var (tipoTasaIeps, tasaIeps) = (string.Empty, 0m);
            if (_usarIepsGlobal && objetoImpuesto)
            {
                if (snapshot.TieneIeps && snapshot.IepsTasaOCuota > 0)
                {
                    tipoTasaIeps = snapshot.IepsEsCuota ? "Cuota" : "Tasa";
                    tasaIeps = snapshot.IepsTasaOCuota;
                }

                // A positive rate of the row's own replaces the article's rate and is always
                // treated as a rate, even when the article's is a fixed amount.
                if (row.Table.Columns.Contains("IepsTasaLinea") && row["IepsTasaLinea"] != DBNull.Value
                    && Convert.ToDecimal(row["IepsTasaLinea"]) > 0)
                {
                    tipoTasaIeps = "Tasa";
                    tasaIeps = Convert.ToDecimal(row["IepsTasaLinea"]);
                }
            }

            return (tasaIva, tipoTasaIeps, tasaIeps);
        }

        private bool RenglonSinImpuestoIncluido(DataRow row, out (decimal tasaIva, string tipoTasaIeps, decimal tasaIeps) tasas)
        {
            tasas = (0m, string.Empty, 0m);
            // It only applies to sales with global taxes turned off and a real article; in any
            // other case the out rates stay at zero.
            if (EsCompra || ImpuestosPrendidos() || IdArticuloDeLinea(row) <= 0)
            {
                return false;
            }

            if (!PrecioCapturadoIncluyeImpuestoRow(row))
            {
                return false;
            }

            // A positive target amount counts as a price on top; the decision about whether taxes
            // are removed is left to ImpuestoIncluido.SeQuitan.
            var tieneSobrePrecio = row.Table.Columns.Contains("MontoObjetivo") && row["MontoObjetivo"] != DBNull.Value
                && Convert.ToDecimal(row["MontoObjetivo"]) > 0;
            tasas = TasasConImpuestosPrendidos(row);

            return ImpuestoIncluido.SeQuitan(EsCompra, ImpuestosPrendidos(), true, tasas.tasaIva, tasas.tasaIeps, tieneSobrePrecio);
        }

        /// <summary>
        /// Precio que se PINTA en la grid: convertido cuando el renglón trae el impuesto incluido;
        /// en cualquier otro caso, el precio de lista tal cual.
        /// </summary>
        private decimal PrecioMostradoDe(DataRow row, decimal precioLista)
        {
            if (!RenglonSinImpuestoIncluido(row, out var tasas))
            {
                return precioLista;
            }

            return ImpuestoIncluido.PrecioDelRenglon(precioLista, tasas.tasaIva, tasas.tipoTasaIeps, tasas.tasaIeps);
        }

        /// <summary>
        /// Descuento que se PINTA en la grid, con la misma regla que el precio mostrado.
        /// </summary>
        private decimal DescuentoMostradoDe(DataRow row, decimal descuentoLista)
        {
            if (!RenglonSinImpuestoIncluido(row, out var tasas))
            {
                return descuentoLista;
            }

            return ImpuestoIncluido.DescuentoDelRenglon(descuentoLista, tasas.tasaIva, tasas.tipoTasaIeps, tasas.tasaIeps);
        }

        /// <summary>
        /// Devuelve a precio y descuentos de lista un renglón guardado cuyo precio capturado incluía
        /// impuestos y que quedó guardado sin ellos.
        /// </summary>
        private void RecuperarRenglonGuardadoSinImpuestos(DataRow row)
        {
            // It reads the tax rates the same way as when taxes are on, to undo the conversion
            // that was applied when saving.
            if (EsCompra || IdArticuloDeLinea(row) <= 0 || !PrecioCapturadoIncluyeImpuestoRow(row))
            {
                return;
            }

            var tasas = TasasConImpuestosPrendidos(row);
            var impuesto = row["Impuesto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Impuesto"]);
            var total = row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);

            // It only rewrites the row when, by tax and total, it was saved without taxes;
            // otherwise it leaves the values as they came.
            if (!ImpuestoIncluido.RenglonGuardadoSinImpuestos(true, tasas.tasaIva, tasas.tasaIeps, impuesto, total))
            {
                return;
            }

            var precioPagado = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
            row["PrecioUnitario"] = ImpuestoIncluido.PrecioDeListaGuardado(
                precioPagado, tasas.tasaIva, tasas.tipoTasaIeps, tasas.tasaIeps);

            // Both discounts go through the same conversion as the price so the row stays
            // consistent; null or missing columns are skipped.
            foreach (var columna in new[] { "Descuento", "DescPropioLinea" })
            {
                if (!row.Table.Columns.Contains(columna) || row[columna] == DBNull.Value)
                {
                    continue;
                }

                var descuentoMostrado = Convert.ToDecimal(row[columna]);
                row[columna] = ImpuestoIncluido.DescuentoDeListaGuardado(
                    descuentoMostrado, tasas.tasaIva, tasas.tipoTasaIeps, tasas.tasaIeps);
            }

        }

        // Precio y Descuento se CAPTURAN como se muestran; aquí se llevan de vuelta a su valor de lista.
        private decimal PrecioDeListaDe(DataRow row, decimal precioMostrado)
        {
            if (!RenglonSinImpuestoIncluido(row, out var tasas))
            {
                return precioMostrado;
            }

            // Inverse of PrecioMostradoDe: what the user captures in the grid is converted back to
            // list price with the same rates.
            return ImpuestoIncluido.PonerAlPrecio(precioMostrado, tasas.tasaIva, tasas.tipoTasaIeps, tasas.tasaIeps);
        }

        private decimal DescuentoDeListaDe(DataRow row, decimal descuentoMostrado)
        {
            if (!RenglonSinImpuestoIncluido(row, out var tasas))
            {
                return descuentoMostrado;
            }

            return ImpuestoIncluido.PonerAlDescuento(descuentoMostrado, tasas.tasaIva, tasas.tipoTasaIeps, tasas.tasaIeps);
        }

        private void AplicarJerarquiaPie(decimal totalPagado)
        {
            if (lblPagado == null || lblPagadoValor == null || lblCambio == null || lblCambioValor == null)
            {
                return;
            }

            // Pagado y cambio se pintan en AZUL FUERTE cuando ya hay pago; si no, en tono tenue.
            var tono = totalPagado > 0 ? TemaTouch.AzulFuerte : TemaTouch.TextoTenue;
            foreach (var etiqueta in new[] { lblPagado, lblPagadoValor, lblCambio, lblCambioValor })
            {
                // Setting the same color again is skipped, to avoid repainting the labels when the
                // tone does not change.
                if (etiqueta.Appearance.ForeColor == tono)
                {
                    continue;
                }

                etiqueta.Appearance.ForeColor = tono;
                etiqueta.Appearance.Options.UseForeColor = true;
            }
        }

        // ── JuegoAxB: puente entre la grid y el Core ──
        //
        // Un regalo es un renglón con `RegaloAxBId` (el id de la promoción) y su descuento propio por
        // el valor de las piezas regaladas.

        private static int RegaloAxBDeFila(DataRow r) =>
            r.Table.Columns.Contains("RegaloAxBId") && r["RegaloAxBId"] != DBNull.Value
                ? Convert.ToInt32(r["RegaloAxBId"])
                : 0;

        private static string TextoDeFila(DataRow r, string col) =>
            r.Table.Columns.Contains(col) && r[col] != DBNull.Value ? Convert.ToString(r[col]) ?? string.Empty : string.Empty;

        /// <summary>La clave de un renglón; si no tiene, le genera una y se la deja pegada.</summary>
        private static string ClaveDeFila(DataRow r)
        {
            // A table without the ClaveFila column returns empty and writes nothing.
            if (!r.Table.Columns.Contains("ClaveFila"))
            {
                return string.Empty;
            }

            var clave = TextoDeFila(r, "ClaveFila");
            if (clave.Length == 0)
            {
                // The generated key is written to the row, so later calls return the same value.
                clave = Guid.NewGuid().ToString("N");
                r["ClaveFila"] = clave;
            }
            return clave;
        }

        /// <summary>
        /// ¿Puede este renglón ser PIEZA de un juego AxB? No si ya es regalo, si trae oferta o combo,
        /// si no se puede partir, si el artículo no admite descuento o si ya trae descuento propio.
        /// </summary>
        private bool EsCandidataAxB(DataRow r, int idArticulo)
        {
            if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
            {
                return false;
            }
            if (EsRegaloDeFila(r) || RegaloAxBDeFila(r) > 0)
            {
                return false;
            }
            if (IdOfertaDeFila(r) > 0 || IdComboDeFila(r) > 0)
            {
                return false;
            }
            if (!SePuedePartirPorCombo(r))
            {
                return false;
            }
            if (EsArticuloSinDescuento(idArticulo))
            {
                return false;
            }
            if (TraeDescuentoPropio(r))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// El JUEGO AxB: A piezas pagan y B salen de cortesía.
        /// LA MECÁNICA VIVE EN EL CORE; esto solo le pasa la venta de la tienda.
        /// </summary>
        private bool ReconciliarJuegosAxB(bool conTope, out string aviso)
        {
            aviso = string.Empty;
            if (EsCompra || dtDetalle == null || !dtDetalle.Columns.Contains("RegaloAxBId"))
            {
                return false;
            }

            try
            {
                // Si los renglones no cambian, la huella queda igual y el pagador no se toca.
                var huella = HuellaAxB();

                var filas = dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached
                        && r["ArticuloId"] != DBNull.Value)
                    .ToList();

                // Una sola lectura de las promociones, y solo si la caja aplica promociones.
                var promosConId = new Dictionary<int, (int Id, int A, int B)?>();
                // With promotions off the dictionary stays empty, no row becomes a candidate and
                // only the previous gifts are undone.
                if (OfertasCajaConfig.AplicaPromociones)
                {
                    promosConId = PromocionesAxBService.ObtenerPromocionesAxBConId(
                        filas.Select(r => Convert.ToInt32(r["ArticuloId"])),
                        Program.IdTienda,
                        ObtenerIdAlmacenSeleccionado(),
                        NivelPrecioPromosEfectivo(),
                        out var falloPromos);
                    // If reading the promotions fails it leaves without touching the rows, keeping
                    // the gifts as they were.
                    if (falloPromos)
                    {
                        return false;
                    }
                }

                // Refresh is paused for the whole reconciliation and resumes when the scope ends,
                // even on exception.
                using var _pausa = SuspenderRefrescoDetalle();

                // 1) Quitar los regalos viejos: cada cantidad VUELVE a su renglón de origen.
                foreach (var g in filas.Where(r => RegaloAxBDeFila(r) > 0).ToList())
                {
                    // Previous gifts are merged back into their source first, so the plan sees the
                    // full quantities and gifts do not pile up across passes.
                    RegresarRegaloAxB(g);
                }

                // Los renglones que quedan pierden la marca AxB y su descuento propio.
                foreach (var r in dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached
                        && AxBDeFila(r) && !EsRegaloDeFila(r)))
                {
                    // This clears the AxB mark and discount of the remaining rows; the new plan
                    // sets them again.
                    r["PromoAxB"] = false;
                    r["DescPropioLinea"] = 0m;
                }

                // 2) Planear contra los renglones que QUEDARON (se localizan por REFERENCIA, después
                //    de las remociones).
                var candidatas = new List<DataRow>();
                var renglones = new List<JuegoAxB.Renglon>();
                foreach (var r in dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached
                        && r["ArticuloId"] != DBNull.Value))
                {
                    var art = Convert.ToInt32(r["ArticuloId"]);
                    if (art <= 0 || !promosConId.TryGetValue(art, out var promo) || !promo.HasValue
                        || !EsCandidataAxB(r, art))
                    {
                        continue;
                    }
                    var cant = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    // The index passed to the Core is the position in candidatas, which is how the
                    // planned gifts are mapped back to their row.
                    renglones.Add(new JuegoAxB.Renglon(candidatas.Count, promo.Value.Id,
                        art, cant, PrecioEfectivoDe(r), promo.Value.A, promo.Value.B));
                    candidatas.Add(r);
                }

                IReadOnlyDictionary<int, int>? tope = null;
                if (conTope && renglones.Count > 0)
                {
                    var limite = PromocionesConsumoService.DisponibleAxB(
                        renglones.Select(x => x.IdPromocion), out var falloTope);
                    // If the limit cannot be read it plans with no limit (null), not with zero
                    // availability.
                    if (!falloTope)
                    {
                        tope = limite;
                    }
                }

                var planes = JuegoAxB.Planear(renglones, tope);
                foreach (var plan in planes)
                {
                    foreach (var regalo in plan.Regalos)
                    {
                        SacarRegaloAxB(candidatas[regalo.Indice], regalo.Piezas, plan.IdPromocion,
                            JuegoAxB.Leyenda(plan.A, plan.B, Nombre(plan.IdPromocion)));
                    }
                }

                if (conTope)
                {
                    // The notice is only built when a limit was requested; without one the notice
                    // stays empty.
                    aviso = JuegoAxB.Aviso(planes, Nombre);
                }

                return HuellaAxB() != huella;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no change, without propagating the
                // exception.
                AppLogger.Warn($"[VentasFrm.JuegoAxB] {ex.Message}");
                return false;
            }

            // El nombre de la promoción se lee una sola vez por promoción en la sesión.
            string Nombre(int id) => _nombresAxB.GetOrAdd(
                id, al => PromocionesConsumoService.Nombre('A', al));
        }

        private bool ReconciliarJuegosAxB() => ReconciliarJuegosAxB(false, out _);

        /// <summary>
        /// La huella de los renglones que definen la promo. Si es la misma, <c>ReconciliarJuegosAxB</c>
        /// no cambió NADA y el pagador se queda quieto.
        /// </summary>
        private string HuellaAxB() => string.Join("|", dtDetalle.Rows.Cast<DataRow>()
            .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
            .Select(r => $"{r["ArticuloId"]}:{r["Cantidad"]}:{RegaloAxBDeFila(r)}:{(AxBDeFila(r) ? 1 : 0)}"));

        /// <summary>
        /// Devuelve las piezas de un regalo a su renglón de origen y lo borra. El origen se localiza por
        /// la clave que el regalo llevaba escrita cuando se separó, no por artículo: el mismo producto
        /// puede venir en varios renglones.
        /// </summary>
        private void RegresarRegaloAxB(DataRow g)
        {
            var origen = TextoDeFila(g, "RegaloAxBOrigen");
            // An empty source key means no parent is searched and the gift is kept as a normal
            // row.
            var padre = origen.Length == 0 ? null : dtDetalle.Rows.Cast<DataRow>()
                .FirstOrDefault(r => !ReferenceEquals(r, g) && r.RowState != DataRowState.Deleted
                    && r.RowState != DataRowState.Detached && RegaloAxBDeFila(r) == 0
                    && TextoDeFila(r, "ClaveFila") == origen);

            if (padre != null)
            {
                // The gift's pieces add to the parent's quantity; null quantities count as zero.
                var cant = (g["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(g["Cantidad"]))
                    + (padre["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(padre["Cantidad"]));
                padre["Cantidad"] = cant;
                dtDetalle.Rows.Remove(g);
                return;
            }

            // El origen ya no está: el regalo se vuelve un renglón normal con lo que ya traía.
            g["RegaloAxBId"] = 0;
            g["RegaloAxBOrigen"] = DBNull.Value;
            g["EsRegalo"] = false;
            g["DescRegaloPrevio"] = 0m;
            g["DescPropioLinea"] = 0m;
            g["Descuento"] = 0m;
            if (dtDetalle.Columns.Contains("ObservacionLinea")
                && TextoDeFila(g, "ObservacionLinea").StartsWith("REGALO ·", StringComparison.Ordinal))
            {
                g["ObservacionLinea"] = DBNull.Value;
            }
        }

        /// <summary>
        /// Deja piezas como regalo: las que estaban dentro de un renglón grande no se
        /// marcan aparte, se convierten en un renglón cortesía propio.
        /// </summary>
        private void SacarRegaloAxB(DataRow fila, decimal piezas, int idPromocion, string leyenda)
        {
            if (piezas <= 0)
            {
                return;
            }
            var cantidadFila = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
            // Requested pieces are capped at the row's quantity.
            if (piezas > cantidadFila)
            {
                piezas = cantidadFila;
            }

            DataRow regalo;
            // If every piece is a gift, the row itself becomes the gift without splitting it, and
            // keeps no source key.
            if (piezas >= cantidadFila)
            {
                regalo = fila;
            }
            else
            {
                // Clave del origen, para regresar. Se PEGA en el origen ANTES de duplicar, porque `Clone()`
                // copia también el `ClaveFila` y los dos habrían quedado con la misma — entonces el regreso
                // no habría sabido cuál de los renglones buscar.
                var claveOrigen = ClaveDeFila(fila);
                regalo = dtDetalle.NewRow();
                regalo.ItemArray = (object[])fila.ItemArray.Clone();
                // The gift is inserted right after its source row in the grid.
                dtDetalle.Rows.InsertAt(regalo, dtDetalle.Rows.IndexOf(fila) + 1);
                fila["Cantidad"] = cantidadFila - piezas;
                regalo["Cantidad"] = piezas;
                // The gift gets a new key of its own so it does not share the source's key.
                regalo["ClaveFila"] = Guid.NewGuid().ToString("N");
                regalo["RegaloAxBOrigen"] = claveOrigen;
            }

            var precio = regalo["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(regalo["PrecioUnitario"]);
            // El valor de las piezas regaladas queda como descuento propio del renglón.
            var montoRegalo = Math.Round(piezas * precio, 2, MidpointRounding.AwayFromZero);
            regalo["RegaloAxBId"] = idPromocion;
            regalo["EsRegalo"] = true;
            regalo["DescRegaloPrevio"] = 0m;
            regalo["PromoAxB"] = false;
            regalo["OfertaId"] = 0;
            regalo["DescPropioLinea"] = montoRegalo;
            regalo["Descuento"] = montoRegalo;
            // The promotion caption is only written when the row has no note.
            if (dtDetalle.Columns.Contains("ObservacionLinea") && TextoDeFila(regalo, "ObservacionLinea").Length == 0)
            {
                regalo["ObservacionLinea"] = leyenda;
            }
        }

        /// <summary>
        /// Lo que consume este ticket de cada promoción AxB: por promoción, las series completas de
        /// piezas regaladas, repartidas por artículo.
        /// </summary>
        private List<PromocionesConsumoService.Consumo> ConsumosAxB()
        {
            var lista = new List<PromocionesConsumoService.Consumo>();
            if (dtDetalle == null || !dtDetalle.Columns.Contains("RegaloAxBId"))
            {
                return lista;
            }

            // Los regalos se agrupan por LA PROMO de cada uno — la promo real viaja en la fila.
            foreach (var g in dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached && RegaloAxBDeFila(r) > 0)
                .ToList()
                .GroupBy(RegaloAxBDeFila))
            {
                var ab = PromocionesAxBService.ObtenerAB(g.Key);
                // Promotions not found, or with A less than or equal to B, are skipped and report
                // no usage.
                if (!ab.HasValue || ab.Value.A <= ab.Value.B)
                {
                    continue;
                }

                // Here B is the difference between the A and B values read, not the stored B;
                // example A=3, B=2 gives 1.
                var B = ab.Value.A - ab.Value.B;
                var pedazos = g.Select((r, i) => new JuegoAxB.Regalo(i,
                        Convert.ToInt32(r["ArticuloId"]),
                        r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"])))
                    .ToList();
                // Una "serie" = un cobro de B regalados. El reparto por artículo vive en el Core.
                var series = (int)Math.Floor(pedazos.Sum(x => x.Piezas) / B);
                foreach (var (idArticulo, usosEnEstaSerie) in JuegoAxB.RepartirUsos(pedazos, series, B))
                {
                    lista.Add(new PromocionesConsumoService.Consumo('A', g.Key, idArticulo, usosEnEstaSerie));
                }
            }

            return lista;
        }
    }
}
