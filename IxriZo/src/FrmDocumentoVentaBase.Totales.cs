using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Utils;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraReports.UI;
using EPP = OfficeOpenXml.ExcelPackage;

namespace IxriZo
{
    /// <summary>
    /// Base de las pantallas de DOCUMENTO de movimiento (ventas, compras, etc.).
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Aplica a la línea el beneficio del combo: precio, descuento propio e
        /// impuestos recalculados sobre el subtotal ya descontado.
        /// </summary>
        private void AplicarComboARow(DataRow row, IxriZo.Precios.ComboBeneficio combo)
        {
            decimal cantidad = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
            bool incluyeImp = RenglonSinImpuestoIncluido(row, out _);
            // Here the price base depends on RenglonSinImpuestoIncluido: true takes
            // PrecioEfectivoDe, false takes the stored PrecioUnitario.
            decimal precioNetoU = incluyeImp ? PrecioEfectivoDe(row)
                : (row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]));
            int idArt = row["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(row["ArticuloId"]);

            decimal precioEquivalente = precioNetoU;
            // When the combo does not apply, the method returns before any column is written, so a
            // rejected combo leaves no partial changes on the row.
            if (!ResolverBeneficioCombo(combo, idArt, cantidad, precioEquivalente, out precioNetoU, out decimal pctDescuentoLinea))
                return; // no procede: la línea queda tal como estaba

            decimal subtotalCalculo = cantidad * precioNetoU;
            decimal descuentoLinea  = subtotalCalculo * (pctDescuentoLinea / 100m);
            decimal subtotalTrasDesc = subtotalCalculo - descuentoLinea;

            decimal tasaIva = ObtenerTasaIvaLinea(row);
            (decimal imp, decimal ieps, decimal tot) = CalcularImpuestoTotalLinea(row, subtotalTrasDesc, tasaIva);

            // La promoción sustituye el precio de la línea: marcamos el combo y el
            // descuento del combo queda como descuento propio de la línea.
            row["ComboId"] = combo.IdCombo;
            // Own discount and Descuento get the same amount so later recalculations, which read
            // DescPropioLinea, keep the combo discount as a fixed promotional discount.
            FijarPrecioPartida(row, precioNetoU);
            row["Descuento"] = descuentoLinea;
            row["DescPropioLinea"] = descuentoLinea;
            row["Impuesto"] = imp;
            row["IEPS"] = ieps;
            row["Total"] = tot;
            // Un combo sustituye a las otras promociones: la línea deja de ser
            // de oferta o 3x2 y queda ligada al combo como promoción.
            if (row.Table.Columns.Contains("OfertaId")) row["OfertaId"] = 0;
            if (row.Table.Columns.Contains("PromoAxB")) row["PromoAxB"] = false;
        }

        /// <summary>
        /// Crea un artículo de captura precargando <c>CantidadBase</c> y
        /// <c>OmitirSolicitudCantidad</c>, con las reglas de captura y el esquema
        /// fiscal que trae el catálogo.
        /// </summary>
        private static IxriZo.Ventas.Articulo CrearArticuloParaCantidad(
            int idArticulo,
            bool esPesable,
            decimal cantidadBase,
            bool cantidadPrecapturada,
            decimal precioSugerido,
            bool esCompra = false,
            string descripcion = ""
        )
        {
            // Esquema fiscal y reglas de captura del catálogo: un solo lugar
            // (ArticuloCache), el mismo que el lookup y la lista de búsqueda.
            var snap = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);

            // The scheme rate is a fraction and the dialog expects a percentage: 0.16 becomes
            // 16.00. Exempt articles always suggest 0.
            decimal tasaIvaSugerida = snap.Exento
                ? 0m
                : Math.Round(snap.TasaIvaEsquema.GetValueOrDefault() * 100m, 2);

            return new IxriZo.Ventas.Articulo
            {
                CantidadBase = (cantidadBase > 0m) ? cantidadBase : 1m,
                PrecioSugerido = (precioSugerido > 0m) ? precioSugerido : 0m,
                Descripcion = descripcion ?? string.Empty,
                OmitirSolicitudCantidad = cantidadPrecapturada,
                EsPesable = esPesable,
                PrecioSiempreLibre = snap.PrecioSiempreLibre,
                // En compras no hay tope de precio.
                ManejaPrecioMinimo = !esCompra && snap.ManejaPrecioMinimo,
                PrecioMinimo = esCompra ? 0m : snap.PrecioMinimo,
                PrecioMaximo = esCompra ? 0m : snap.PrecioMaximo,
                // Unidad mayor: se agrega precargado para que el combo muestre la
                // unidad principal en vez de la auxiliar.
                ManejaUnidadAuxiliar = snap.ManejaUnidadAuxiliar,
                UnidadAuxiliar = snap.UnidadAuxiliar,
                FactorConversion = snap.FactorConversion,
                ManejaTara = snap.ManejaTara,
                TaraDefault = snap.TaraDefault,
                // Tasas del esquema para que FrmPrecioLibre calcule el precio BASE
                // con la misma fórmula inversa del mostrador.
                IvaSugerido = tasaIvaSugerida,
                IepsSugerido = (snap.TieneIeps && !snap.IepsEsCuota)
                                ? Math.Round(snap.IepsTasaOCuota * 100m, 2)
                                : 0m,
                // En compra el costo se digita: no autofillear base/costo con el
                // costo de COMPRA del artículo (que no es tarifa de venta).
                CostoUnitario = esCompra ? 0m : snap.CostoActual,
                // Venta: el diálogo digita el NETO y la base sale del inverso con
                // las tasas del esquema. En compra el campo ES la base, no se convierte.
                BaseDesdeNeto = esCompra ? null : new Func<decimal, decimal>(neto =>
                {
                    // Si el precio ya incluye impuestos, el campo del diálogo ES la
                    // base y no se convierte.
                    if (snap.PrecioIncluyeImpuesto) return neto;
                    // Only a percentage IEPS goes into the percentage argument and only a
                    // fixed-amount IEPS into the amount argument; an article never sends the same
                    // value as both.
                    decimal ivaNeto = snap.Exento ? 0m : snap.TasaIvaEsquema.GetValueOrDefault();
                    decimal iepsPct = (snap.TieneIeps && !snap.IepsEsCuota) ? snap.IepsTasaOCuota : 0m;
                    decimal iepsCuota = (snap.TieneIeps && snap.IepsEsCuota) ? snap.IepsTasaOCuota : 0m;
                    return IxriZo.Articulos.CalculosPrecio.BaseDesdeNeto(neto, ivaNeto, iepsPct, iepsCuota);
                })
            };
        }

        private static bool SonPreciosIguales(decimal a, decimal b)
        {
            // Tolerance of 0.0001 absorbs decimal rounding noise, so 10.00004 and 10 compare
            // equal.
            return Math.Abs(a - b) <= 0.0001m;
        }
        
        /// <summary>
        /// Lee el peso de la báscula; la implementación está en
        /// Dispositivos/BasculaService.cs.
        /// </summary>
        private static decimal? LeerPesoDesdeBascula()
        {
            return IxriZo.Dispositivos.BasculaService.LeerPeso();
        }

        private bool ImpuestosPrendidos()
        {
            // Taxes count as on only when the rate text parses as a number greater than zero;
            // empty or unparseable text means off.
            return decimal.TryParse(cmbTasa?.Text?.Trim() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pct) && pct > 0m;
        }

        private void RecalcularDetalleConTasa()
        {
            // Se pausa el refresco del detalle mientras se recalculan todos los renglones.
            using (SuspenderRefrescoDetalle())
            {
            decimal desgVenta = ObtenerDescuentoGeneralPorcentaje();
            decimal descuentoPorPrecioLista = 0m; // abono acumulado de la forma de pago

            foreach (DataRow row in dtDetalle.Rows)
            {
                decimal qty = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                bool incluyeImp = RenglonSinImpuestoIncluido(row, out var impIncluido);
                int idArt = row["ArticuloId"] != DBNull.Value ? Convert.ToInt32(row["ArticuloId"]) : 0;
                decimal precioBase = PrecioEfectivoDe(row);

                bool lineaDeVenta = PrecioComoDescuentoHabilitado() && !EsCompra && idArt > 0
                                    && AdmitePrecioComoDescuento(row);

                // Precio que se presenta en la línea y el descuento por volumen que
                // resulta de compararlo con el precio de lista de referencia.
                var presentacion = IxriZo.Core.Ventas.PrecioComoDescuento.Presentar(
                    qty, precioBase, lineaDeVenta ? PrecioListaReferencia(idArt) : 0m, lineaDeVenta);

                decimal precioEfectivo = presentacion.PrecioUnitario;

                row["PrecioUnitario"] = precioEfectivo;
                if (row.Table.Columns.Contains("PrecioEfectivoLinea"))
                    row["PrecioEfectivoLinea"] = precioBase;
                if (row.Table.Columns.Contains("DescVolumenLinea"))
                    row["DescVolumenLinea"] = presentacion.DescuentoVolumen;

                decimal subtotalLinea = qty * precioEfectivo;

                // Descuento propio de la línea: la primera vez se toma del descuento
                // capturado y se conserva para los recálculos siguientes.
                decimal descPropio;
                // Once DescPropioLinea is set, later recalculations read it instead of Descuento,
                // because Descuento is overwritten below with the merged discount; reading
                // Descuento again would compound the general discount on every pass.
                if (row["DescPropioLinea"] != DBNull.Value)
                {
                    descPropio = Convert.ToDecimal(row["DescPropioLinea"]);
                }
                else
                {
                    descPropio = row["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Descuento"]);
                    row["DescPropioLinea"] = descPropio;
                }
                if (descPropio < 0m) descPropio = 0m;

                decimal descVolumen = row.Table.Columns.Contains("DescVolumenLinea")
                    && row["DescVolumenLinea"] != DBNull.Value
                    ? Convert.ToDecimal(row["DescVolumenLinea"]) : 0m;
                if (descVolumen < 0m) descVolumen = 0m;
                // Clamping order matters: the volume discount is capped at the subtotal first, and
                // the line's own discount only gets what remains, so the two together never exceed
                // the subtotal. Example: subtotal 100, volume 30, own 90 gives own 70.
                if (descVolumen > subtotalLinea) descVolumen = subtotalLinea;
                if (descPropio > subtotalLinea - descVolumen) descPropio = subtotalLinea - descVolumen;

                bool esRegalo = row.Table.Columns.Contains("EsRegalo")
                    && row["EsRegalo"] != DBNull.Value && Convert.ToBoolean(row["EsRegalo"]);

                // Un regalo se descuenta completo.
                if (esRegalo && descPropio < subtotalLinea - descVolumen)
                {
                    descPropio = subtotalLinea - descVolumen;
                    row["DescPropioLinea"] = descPropio;
                }

                bool esPromocion =
                    (row.Table.Columns.Contains("OfertaId") && row["OfertaId"] != DBNull.Value
                        && Convert.ToInt32(row["OfertaId"]) > 0)
                    || (row.Table.Columns.Contains("PromoAxB") && row["PromoAxB"] != DBNull.Value
                        && Convert.ToBoolean(row["PromoAxB"]))
                    || (row.Table.Columns.Contains("ComboId") && row["ComboId"] != DBNull.Value
                        && Convert.ToInt32(row["ComboId"]) > 0);

                // En promociones y regalos el descuento propio queda fijo; el descuento
                // por volumen siempre lo es.
                decimal descFijo = descVolumen + (esPromocion || esRegalo ? descPropio : 0m);

                // El convenio de cada artículo le gana al general.
                decimal? porConvenioLinea = PctConvenioLinea(idArt);
                // A per-article agreement percentage replaces the header percentage outright, even
                // when it is lower.
                decimal desgLinea = porConvenioLinea ?? desgVenta;
                decimal descuentoRowAntes = IxriZo.Core.Ventas.DescuentoLinea.Fundir(
                    subtotalLinea, descVolumen + descPropio, desgLinea, TopeDescuentoLinea(idArt), EsArticuloSinDescuento(idArt), descFijo);
                // The payment-method share is measured as the difference between merging with the
                // full percentage and merging without it. Example: header 15%, payment method 5%,
                // so the merge without it uses 10%; discounts of 15 and 10 on a 100 subtotal leave
                // 5 attributed to the payment method.
                if (_pctDescuentoFormaPagoAplicado > 0m)
                {
                    // Lo que aporta la forma de pago: el descuento sin su porcentaje,
                    // salvo que el convenio del artículo mande.
                    decimal desgSinFp = porConvenioLinea.HasValue
                        ? porConvenioLinea.Value
                        : Math.Max(0m, desgVenta - _pctDescuentoFormaPagoAplicado);
                    decimal descSinFp = IxriZo.Core.Ventas.DescuentoLinea.Fundir(
                        subtotalLinea, descVolumen + descPropio, desgSinFp, TopeDescuentoLinea(idArt), EsArticuloSinDescuento(idArt), descFijo);
                    // Caps and fixed discounts can absorb part of the payment-method percentage,
                    // so only a positive difference is accumulated.
                    decimal abonoFp = descuentoRowAntes - descSinFp;
                    if (abonoFp > 0m)
                        descuentoPorPrecioLista += incluyeImp
                            ? IxriZo.Core.Ventas.ImpuestoIncluido.DescuentoDelRenglon(abonoFp,
                                impIncluido.Item1, impIncluido.Item2, impIncluido.Item3)
                            : abonoFp;
                }

                decimal tasaRow = ObtenerTasaIvaLinea(row);

                // MontoObjetivo: el cliente quiere llevarse ESTE artículo por un
                // monto fijo con impuestos incluidos. Si la línea no tiene descuento,
                // el total es el monto y los impuestos se extraen de él.
                decimal montoObjetivo = row.Table.Columns.Contains("MontoObjetivo")
                    && row["MontoObjetivo"] != DBNull.Value
                    ? Convert.ToDecimal(row["MontoObjetivo"]) : 0m;

                // The target amount applies only when no discount results for the line; otherwise
                // the line is priced normally. The branch skips the tax-included conversion, so
                // PrecioUnitario keeps the presented price.
                if (montoObjetivo > 0m && descuentoRowAntes == 0m)
                {
                    int artIdMonto = row["ArticuloId"] != DBNull.Value ? Convert.ToInt32(row["ArticuloId"]) : 0;
                    var montoArt = ExtraerImpuestosDeBruto(artIdMonto, qty, montoObjetivo, tasaRow);
                    decimal impMonto = montoArt.Item1;
                    decimal iepsMonto = montoArt.Item2;

                    row["Descuento"]    = 0m;
                    row["DescuentoPct"] = 0m;
                    row["Impuesto"]     = impMonto;
                    row["IEPS"]         = iepsMonto;
                    row["Total"]        = montoObjetivo;
                    // PrecioUnitario se queda en precioEfectivo.
                    continue;
                }

                // Con el precio incluyendo impuestos, el precio y el descuento de la
                // línea se convierten a su base sin impuestos.
                if (incluyeImp)
                {
                    precioEfectivo = IxriZo.Core.Ventas.ImpuestoIncluido.PrecioDelRenglon(
                        precioEfectivo, impIncluido.Item1,
                        impIncluido.Item2, impIncluido.Item3);
                    row["PrecioUnitario"] = precioEfectivo;
                    subtotalLinea = qty * precioEfectivo;
                    // A gift stays fully discounted after the price moves to its base; any other
                    // line's converted discount is capped at the new subtotal.
                    descuentoRowAntes = esRegalo ? subtotalLinea : Math.Min(subtotalLinea,
                        IxriZo.Core.Ventas.ImpuestoIncluido.DescuentoDelRenglon(descuentoRowAntes,
                            impIncluido.Item1, impIncluido.Item2, impIncluido.Item3));
                }
                decimal subtotalTrasDesc = subtotalLinea - descuentoRowAntes;

                (decimal impuestoTotal, decimal iepsTotal, decimal total) =
                    CalcularImpuestoTotalLinea(row, subtotalTrasDesc, tasaRow);

                row["Descuento"]    = descuentoRowAntes;
                // A zero subtotal gives a 0% discount instead of dividing by zero.
                row["DescuentoPct"] = subtotalLinea > 0m
                    ? Math.Round(descuentoRowAntes * 100m / subtotalLinea, 2, MidpointRounding.AwayFromZero)
                    : 0m;
                row["Impuesto"]     = impuestoTotal;
                row["IEPS"]         = iepsTotal;
                row["Total"]        = total;
            }

            // Lo que la forma de pago descontó en los renglones.
            _descFormaPagoPesos = descuentoPorPrecioLista;
            } // /using SuspenderRefrescoDetalle
        }

        private void cmbTasa_SelectedIndexChanged(object sender, EventArgs e)
        {
            RecalcularDetalleConTasa();
            ActualizarTotales();
        }

        protected (decimal subtotal, decimal impuestoTotal, decimal total) CalcularTotalesDetalle()
        {
            decimal subtotalNeto = 0m;
            decimal impuestoAcum = 0m;
            decimal totalAcum    = 0m;

            foreach (DataRow row in dtDetalle.Rows)
            {
                decimal lineaTotal   = row["Total"]       == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);
                decimal lineaImp     = row["Impuesto"]    == DBNull.Value ? 0m : Convert.ToDecimal(row["Impuesto"]);

                // Here the subtotal is derived as total minus VAT, so it still includes IEPS and
                // is net of line discounts.
                subtotalNeto   += (lineaTotal - lineaImp);
                impuestoAcum   += lineaImp;
                totalAcum      += lineaTotal;
            }

            return (subtotalNeto, impuestoAcum, totalAcum);
        }

        /// <summary>
        /// Descuento general del ENCABEZADO (txtDescuentoGeneral) como porcentaje,
        /// ya acotado a 0..100: mínimo 0, máximo 100. No confundir con el descuento
        /// propio de cada renglón.
        /// </summary>
        private decimal ObtenerDescuentoGeneralPorcentaje()
        {
            if (txtDescuentoGeneral == null) return 0m;

            decimal valor = 0m;
            object editValue = txtDescuentoGeneral.EditValue;
            if (editValue is decimal dec) valor = dec;
            else if (editValue is double dbl) valor = (decimal)dbl;
            else if (editValue is int intValue) valor = intValue;
            else
            {
                string texto = (txtDescuentoGeneral.Text ?? string.Empty).Replace("%", "").Trim();
                if (!decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor) &&
                    !decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out valor))
                {
                    valor = 0m;
                }
            }

            // The result is always clamped to 0..100, so unreadable or out-of-range input never
            // produces a negative or over-100 percentage.
            if (valor < 0m) valor = 0m;
            if (valor > 100m) valor = 100m;
            return valor;
        }

        /// <summary>Carga los topes de descuento por artículo (ARTICULOS.DescuentoMaximo).</summary>
        private void CargarTopesDescuento()
        {
            var topes = new Dictionary<int, decimal>();
            using (var cn = SqlConnectionFactory.OpenNew(nameof(CargarTopesDescuento)))
            {
                // The column is checked first so databases without DescuentoMaximo load an empty
                // cap table instead of failing.
                using (var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos','DescuentoMaximo') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1)
                    {
                        using (var cmd = new SqlCommand("SELECT IdArticulo, DescuentoMaximo FROM dbo.Articulos WHERE ISNULL(DescuentoMaximo,0) > 0", cn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                            {
                                decimal tope = Convert.ToDecimal(rd[1]);
                                // Caps above 100% are stored as 100. Only articles with a positive
                                // cap enter the dictionary.
                                topes[Convert.ToInt32(rd[0])] = tope > 100m ? 100m : tope;
                            }
                    }
                }
                // The dictionary is assigned even when empty, so a failed column check is not
                // retried on every lookup.
                _topesDescuento = topes;
            }
        }

        /// <summary>
        /// Lee el descuento máximo (%) permitido para un artículo. Retorna null si no tiene.
        /// </summary>
        private decimal? ObtenerDescuentoMaximoArticulo(int idArticulo)
        {
            if (idArticulo <= 0) return null;

            // Ruta normal: el catálogo ya trae el tope del artículo — sin I/O
            // por cada validación del descuento.
            var a = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);
            // When the catalog cache has read the article, its value wins and zero means no cap;
            // the database table is a fallback only.
            if (a.Leido) return a.DescuentoMaximo > 0 ? (decimal?)a.DescuentoMaximo : null;

            if (_topesDescuento == null)
            {
                // If loading fails, the field stays null, so the next lookup tries again; the
                // warning still shows only once.
                try { CargarTopesDescuento(); }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[VentasFrm.ObtenerDescuentoMaximoArticulo] no se pudieron leer los topes de descuento: {ex.Message}");
                    AvisarTopesDescuentoIlegibles();
                    return null;
                }
            }
            return _topesDescuento.TryGetValue(idArticulo, out var tope) ? tope : (decimal?)null;
        }

        /// <summary>
        /// Avisa que no se pudieron leer los topes de descuento y que los descuentos
        /// se aplican sin ese límite. Una vez por documento.
        /// </summary>
        private void AvisarTopesDescuentoIlegibles()
        {
            // The flag is set before showing, so repeated failures within the document produce one
            // message.
            if (_avisoTopesIlegibles) return;
            _avisoTopesIlegibles = true;
            try
            {
                // BeginInvoke defers the message box so it does not open in the middle of the
                // validation that triggered it.
                BeginInvoke(new Action(() =>
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "No se pudieron leer los topes de descuento por artículo.\n\n" +
                        "Los descuentos se están aplicando SIN ese límite. Revise la conexión antes de autorizar rebajas y avise al administrador.",
                        "Descuento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            catch (Exception ex) { AppLogger.Debug($"[VentasFrm.AvisarTopesDescuentoIlegibles] {ex.Message}"); }
        }

        /// <summary>
        /// Descuento ABSOLUTO encima de todas las líneas del documento, en la moneda
        /// del documento. 0 por omisión: el comportamiento base no cambia. No
        /// confundir con el descuento general en %.
        /// </summary>
        protected virtual decimal DescuentoMontoDocumento => 0m;

        /// <summary>
        /// Totales del documento {subtotal, descuento, impuesto IVA, ieps, total} a
        /// partir del detalle, con la calculadora fiscal única (VentaCalculo).
        /// </summary>
        protected (decimal subtotal, decimal descuentoTotal, decimal impuestoTotal, decimal iepsTotal, decimal total) CalcularTotalesDocumento()
        {
            var c = IxriZo.Core.Ventas.VentaCalculo.Desglose(CalcularResultadoDocumento());
            return (c.Subtotal, c.Descuento, c.Iva, c.Ieps, c.Total);
        }

        /// <summary>
        /// Líneas del documento para la calculadora fiscal única. El descuento
        /// aplicado queda en <c>Descuento</c>; no se replica el descuento general
        /// en <c>DescuentoPct</c>.
        /// </summary>
        protected List<IxriZo.Core.Ventas.VentaCalculo.LineaInput> LineasFiscalesDelDocumento()
        {
            var lineas = new List<IxriZo.Core.Ventas.VentaCalculo.LineaInput>();
            foreach (DataRow r in dtDetalle.Rows)
            {
                decimal cant  = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                decimal precio = r["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioUnitario"]);
                decimal desc  = r["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Descuento"]);
                decimal tasaIva = ObtenerTasaIvaLinea(r);
                int artLin = r.Table.Columns.Contains("ArticuloId") && r["ArticuloId"] != DBNull.Value
                    ? Convert.ToInt32(r["ArticuloId"]) : 0;

                var (tipoIeps, tasaIeps) = ObtenerIepsEfectivoLinea(r);
                decimal monto = r.Table.Columns.Contains("MontoObjetivo") && r["MontoObjetivo"] != DBNull.Value
                    ? Convert.ToDecimal(r["MontoObjetivo"]) : 0m;
                // MontoObjetivo se extrae como IVA en línea solo cuando aún no
                // existe descuento propio; si ya hay descuento manual, el monto
                // resultante no es una base fiscal confiable.
                decimal? montoObjetivo = (monto > 0m && desc == 0m && cant > 0m) ? (decimal?)monto : null;
                lineas.Add(new IxriZo.Core.Ventas.VentaCalculo.LineaInput(
                    cant, precio, desc, tasaIva, tipoIeps, tasaIeps,
                    PrecioIncluyeImpuesto: PrecioCapturadoIncluyeImpuestoRow(r),
                    MaxDescuentoGeneralPct: TopeDescuentoLinea(artLin),
                    ImporteObjetivo: montoObjetivo,
                    DescuentoExentoDelTope: 0m,
                    EsRegalo: r.Table.Columns.Contains("EsRegalo")
                        && r["EsRegalo"] != DBNull.Value && Convert.ToBoolean(r["EsRegalo"])));
            }
            return lineas;
        }

        /// <summary>Punto de extensión para ajustar las líneas antes de totalizar.</summary>
        protected virtual List<IxriZo.Core.Ventas.VentaCalculo.LineaInput> LineasDelDocumentoParaTotales(
            List<IxriZo.Core.Ventas.VentaCalculo.LineaInput> lineas) => lineas;

        private IxriZo.Core.Ventas.VentaCalculo.Resultado CalcularResultadoDocumento()
        {
            var lineas = LineasDelDocumentoParaTotales(LineasFiscalesDelDocumento());
            // The document amount discount is applied after the lines; rounding options are passed
            // only when rounding is active, and null means none.
            return IxriZo.Core.Ventas.VentaCalculo.Calcular(lineas, 0m, DescuentoMontoDocumento,
                _redondeoActivo
                    ? new IxriZo.Core.Ventas.RedondeoOpciones(_redondeoPaso, _redondeoModo)
                    : null);
        }

        /// <summary>
        /// Resuelve una etiqueta de rollo: confirma que el rollo exista, que tenga
        /// metros y que el artículo de la etiqueta coincida con el del rollo. Si algo
        /// no cuadra avisa y devuelve false — el cobro no se interrumpe, se sigue a
        /// mano. Si cuadra, deja el SKU real del artículo y el Id del rollo.
        /// </summary>
        private bool ResolverRolloEscaneado(
            IxriZo.Core.Inventario.CodigoRolloLeido leido, ref string sku)
        {
            // Every rejection path clears the code box and returns focus to it so the cashier can
            // scan again or type the item.
            var lote = IxriZo.Trazabilidad.RolloService.ObtenerRollo(leido.IdLote);

            if (lote == null)
            {
                XtraMessageBox.Show(
                    $"La etiqueta apunta al rollo #{leido.IdLote}, que no existe en esta base.\r\n\r\n" +
                    "Puede capturar el artículo a mano y elegir la pieza desde el selector.",
                    "Rollo no encontrado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
                return false;
            }

            if (lote.CantidadActual <= 0m)
            {
                XtraMessageBox.Show(
                    $"El rollo {lote.NumeroLote} ya no tiene metros disponibles.\r\n\r\n" +
                    "Escanee otra pieza del mismo artículo.",
                    "Rollo agotado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
                return false;
            }

            bool coincide = IxriZo.Core.Inventario.CodigoRollo.ClaveCoincide(
                leido.ClaveArticulo, lote.ClaveArticulo);

            // With a mismatch the cashier decides; answering Yes continues with the roll's
            // article, not the label's.
            if (!coincide)
            {
                // No se confía a ciegas: la etiqueta puede venir mal pegada o haber sido
                // impresa para otro artículo. Se avisa y se la deja elegir.
                var resp = XtraMessageBox.Show(
                    $"La etiqueta dice artículo \"{leido.ClaveArticulo}\", pero el rollo {lote.NumeroLote} " +
                    $"es de \"{lote.ClaveArticulo} - {lote.NombreArticulo}\".\r\n\r\n" +
                    "Puede ser una etiqueta mal pegada. ¿Continuar con el artículo del rollo?",
                    "La etiqueta no corresponde", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes)
                {
                    txtArticuloCodigo.Text = string.Empty;
                    txtArticuloCodigo.Focus();
                    return false;
                }
            }

            // The roll's article key wins; the label's key is used only when the roll has none.
            sku = string.IsNullOrWhiteSpace(lote.ClaveArticulo) ? leido.ClaveArticulo : lote.ClaveArticulo;
            // The roll id is kept for the cut selection that follows, where that piece is offered
            // first.
            _rolloEscaneado = lote.IdLote;
            return true;
        }

        /// <summary>
        /// Pregunta con qué piezas se surte una venta cuando el artículo usa rollos.
        /// Si el artículo no tiene piezas en este almacén se pregunta qué hacer; si
        /// falla la lectura, la venta sigue como venta normal.
        /// El inventario no cambia hasta registrar el documento.
        /// </summary>
        private ResolucionRollo ResolverCorteRolloPos(
            int idArticulo, string descripcion, decimal cantidad,
            out System.Collections.Generic.List<IxriZo.Core.Inventario.CorteRollo> cortes)
        {
            cortes = new System.Collections.Generic.List<IxriZo.Core.Inventario.CorteRollo>();
            try
            {
                int idAlmacen = ObtenerIdAlmacenSeleccionado();

                // La lista de piezas se restringe solo por almacén.
                var lotes = IxriZo.Trazabilidad.RolloService.ObtenerRollos(idArticulo,
                    idAlmacen > 0 ? (int?)idAlmacen : null);
                // With no pieces in this warehouse the decision goes to the cashier instead of
                // opening an empty selector.
                if (lotes.Count == 0)
                    return PreguntarSinPiezasAqui(idArticulo, descripcion, idAlmacen);

                var opciones = IxriZo.Trazabilidad.RolloService.ObtenerOpciones(idArticulo);

                // Etiqueta: la pieza escaneada se surte aunque tenga menos metros de
                // los pedidos; lo que falta se toma de otras piezas del artículo.
                if (_rolloEscaneado > 0)
                {
                    // If the scanned roll is not among this warehouse's pieces, the scan is
                    // ignored and the general selector opens.
                    var elegido = lotes.FirstOrDefault(r => r.IdLote == _rolloEscaneado);
                    if (elegido != null)
                    {
                        // Antes de confirmar se muestra de qué tamaño es el corte; la
                        // pregunta solo salta cuando la evaluación lo pide.
                        var piezaEscaneada = IxriZo.Trazabilidad.RolloService.ADisponibles(
                                new[] { elegido })[0];
                        var pregunta = IxriZo.Core.Inventario.CantidadRolloEscaneado.Evaluar(
                            _rolloEscaneado, elegido.NumeroLote, descripcion,
                            piezaEscaneada.Disponible, cantidad);
                        if (pregunta.SePregunta)
                        {
                        using (var dlg = new IxriZo.Trazabilidad.FrmCantidadRollo(piezaEscaneada, opciones, pregunta))
                        {
                            if (dlg.ShowDialog(this) != DialogResult.OK) return ResolucionRollo.Cancelado;

                            // Surtido con la pieza escaneada en un solo corte.
                            if (!dlg.PidioSelector
                                && dlg.Plan.Resultado == IxriZo.Core.Inventario.ResultadoCorte.Ok
                                && dlg.Plan.NumeroDeCortes == 1)
                            {
                                cortes = dlg.Plan.Cortes.ToList();
                                return ResolucionRollo.Cortes;
                            }
                            // Se surte lo de esta pieza y el resto se toma de otras del
                            // mismo artículo.
                            if (dlg.CompletarConOtra && dlg.Plan.NumeroDeCortes == 1
                                && dlg.Plan.Cubierto > 0m)
                            {
                                cortes = dlg.Plan.Cortes.ToList();
                                CompletarConOtrasPiezas(lotes, cortes, dlg.Plan.Faltante,
                                    opciones, descripcion);
                                return ResolucionRollo.Cortes;
                            }
                            // Sigue a elegir el rollo en el selector con la cantidad
                            // que ya se capturó.
                            if (dlg.Plan.Solicitado > 0m) cantidad = dlg.Plan.Solicitado;
                        } }
                    }
                }

                using (var dlg = new IxriZo.Trazabilidad.FrmSeleccionarRollo(
                    lotes, cantidad, opciones, descripcion, _rolloEscaneado))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return ResolucionRollo.Cancelado;

                    cortes = dlg.Plan.Cortes.ToList();
                    // Accepting the selector with no cuts is treated as having no pieces, not as a
                    // cancel.
                    return cortes.Count > 0 ? ResolucionRollo.Cortes : ResolucionRollo.SinPiezas;
                }
            }
            catch (Exception ex)
            {
                // Any read error returns SinPiezas with an empty list, so the sale continues as a
                // normal sale without roll cuts.
                AppLogger.Warn($"[VentasFrm] ResolverCorteRolloPos: se vende sin rollo por error de lectura: {ex.Message}", ex);
                cortes = new System.Collections.Generic.List<IxriZo.Core.Inventario.CorteRollo>();
                return ResolucionRollo.SinPiezas;
            }
        }
    }
}
