/*
 * Reads SQL rows about sales returns and their refunds into caller-owned dictionaries, finds the
 * ledger accounts for returns per store, and turns a built return plan into a journal entry or a
 * preview row. Each reader takes the current row of an open SqlDataReader and appends to a
 * collection keyed by sale id, creating the list for a sale on its first row. Refund rows are
 * attached to a DevolucionLeida, found either by sale and moment or by return id; a missing return
 * or a zero amount adds nothing. AsentarDevolucion builds the plan, merges its warnings into the
 * shared Resultado, and each path through it adds one row to r.Renglones.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Contabilidad;
namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>
        /// AsentarDevolucion compares the plan's motive with this text, and uses it as the motive
        /// when neither income nor cost lines are left.
        /// </summary>
        private const string NadaQueAsentar = "La devolución no regresó dinero ni costo: no hay nada que asentar.";

        /// <summary>La venta de origen de una devolución o de una nota de crédito.</summary>
        private static void LeerVentaDevuelta(SqlDataReader dr,
            Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada, int? IdTienda, int? IdCaja, bool IngresoEnLibro, bool CostoEnLibro)> venta)
        {
            // The tuple is stored by IdVenta, so a repeated sale id overwrites the earlier tuple;
            // a database null Folio becomes an empty string through DBNull's ToString.
            venta[Convert.ToInt32(dr["IdVenta"])] = (dr["Folio"]?.ToString() ?? "",
                Convert.ToDateTime(dr["Fecha"]), Convert.ToBoolean(dr["Cancelada"]),
                Int(dr["IdTienda"]), Int(dr["IdCaja"]), Convert.ToBoolean(dr["IngresoEnLibro"]),
                Convert.ToBoolean(dr["CostoEnLibro"]));
        }

        /// <summary>
        /// The schema-dependent SQL for the item's tax rate and its exempt flag is passed into the
        /// lines query, along with the caller's list text.
        /// </summary>
        private static string ConsultaRenglonesVenta(ContabilizacionAutomaticaSql.OpcionesDevoluciones o,
            EsquemaContable esq, string lista)
            => ContabilizacionAutomaticaSql.RenglonesVenta(o, PolizaPeriodoSql.TasaArticulo(esq), lista,
                PolizaPeriodoSql.ExentoArticulo(esq));

        /// <summary>
        /// The sorted sets keep each distinct IVA and IEPS rate once, in ascending order;
        /// CuentasDeDevolucion takes the same kind of sets to pick accounts by rate.
        /// </summary>
        private static void LeerRenglonVendido(SqlDataReader dr, List<decimal> catalogo, HashSet<int> sinTasa,
            SortedSet<decimal> tasasIva, SortedSet<decimal> tasasIeps,
            Dictionary<int, List<RenglonVendido>> renglones)
        {
            int idVenta = Convert.ToInt32(dr["IdVenta"]);
            decimal @base = Convert.ToDecimal(dr["Base"]);
            // A database null becomes null, so an item with no configured VAT rate stays distinct
            // from one whose rate is 0.
            decimal? tasaIvaArticulo = dr["TasaIvaArticulo"] == DBNull.Value ? null
                : Convert.ToDecimal(dr["TasaIvaArticulo"]);
            // One flag is shared by both tax calls, so a missing rate on either the IVA or the
            // IEPS side marks the whole sale in sinTasa.
            bool faltaTasa = false;
            var iva = ImpuestoDelRenglon(@base, Convert.ToDecimal(dr["Iva"]), catalogo,
                tasaIvaArticulo, ref faltaTasa);
            // IEPS gets no per-item rate, unlike IVA, so only the catalog is available to it.
            var ieps = ImpuestoDelRenglon(@base, Convert.ToDecimal(dr["Ieps"]), catalogo,
                null, ref faltaTasa);
            if (faltaTasa) sinTasa.Add(idVenta);
            foreach (var i in iva) tasasIva.Add(i.Tasa);
            foreach (var i in ieps) tasasIeps.Add(i.Tasa);
            // The first row of a sale creates its list; the assignment stores the list in the
            // dictionary and keeps it in lista in one step.
            if (!renglones.TryGetValue(idVenta, out var lista))
                renglones[idVenta] = lista = [];
            // A missing IdArticulo is stored as 0, while a missing unit cost stays null rather
            // than zero.
            lista.Add(new RenglonVendido(Int(dr["IdArticulo"]) ?? 0,
                Convert.ToDecimal(dr["Cantidad"]), @base, iva, ieps,
                dr["CostoUnitario"] == DBNull.Value ? null : Convert.ToDecimal(dr["CostoUnitario"]),
                ClasificacionIvaVenta.DeRenglon(Convert.ToDecimal(dr["Iva"]), Convert.ToBoolean(dr["ExentoArticulo"]), tasaIvaArticulo)));
        }

        /// <summary>
        /// Components of composite items are grouped by sale id in the order the rows arrive.
        /// </summary>
        private static void LeerComponenteVendido(SqlDataReader dr,
            Dictionary<int, List<ComponenteVendido>> componentes)
        {
            int idVenta = Convert.ToInt32(dr["IdVenta"]);
            if (!componentes.TryGetValue(idVenta, out var lista))
                componentes[idVenta] = lista = [];
            lista.Add(new ComponenteVendido(Convert.ToInt32(dr["IdCompuesto"]),
                Convert.ToInt32(dr["IdArticulo"]), Convert.ToDecimal(dr["Cantidad"])));
        }

        /// <summary>La devolución de la venta a la que corresponde un reintegro hecho en ese momento.</summary>
        private static DevolucionLeida DevolucionDeVenta(Dictionary<int, List<DevolucionLeida>> porVenta,
            int idVenta, DateTime momento)
        {
            // A sale with no loaded returns gives null, and AgregarReintegro treats null as
            // nothing to attach.
            if (!porVenta.TryGetValue(idVenta, out var devoluciones))
                return null;
            // The start moments are passed in the same order as the list, so the returned index
            // maps straight back; a negative index means no return matched.
            int i = PolizaDevolucionVentaPlan.DevolucionDelReintegro(
                devoluciones.Select(x => x.Inicio).ToList(), momento);
            return i >= 0 ? devoluciones[i] : null;
        }

        /// <summary>
        /// Gives null when IdDevolucion is not among the loaded returns.
        /// </summary>
        private static DevolucionLeida DevolucionPorClave(Dictionary<int, DevolucionLeida> porClave,
            SqlDataReader dr)
            => porClave.TryGetValue(Convert.ToInt32(dr["IdDevolucion"]), out var dv) ? dv : null;

        /// <summary>Un reintegro en dinero: se lleva a su destino según la forma de pago.</summary>
        private static void AgregarReintegro(DevolucionLeida dv, SqlDataReader dr,
            Dictionary<int, FormasPagoFlags.Flags> flags, Dictionary<int, (string, string)> bancos,
            Func<int, MetodoPuntos> metodoPuntos, Func<int, decimal> factorCanje)
        {
            // Negative amounts are not filtered, only zero; the payment-points method and the
            // redemption factor both come from the year the return started.
            if (dv == null) return;
            decimal monto = Convert.ToDecimal(dr["Monto"]);
            if (monto == 0) return;
            var (destino, _, concepto, cuenta, referencia) = DestinoDe(Int(dr["IdFormaPago"]), flags, bancos,
                metodoPuntos(dv.Inicio.Year));
            // Los abonos a la cuenta del cliente se leen aparte.
            if (destino == DestinoCobro.Clientes) return;
            // A refund whose payment form gives no destination is recorded as a problem on the
            // return, with the amount shown to two decimals, instead of becoming a Cobro.
            if (destino is not { } d)
            {
                dv.Problemas.Add($"un reintegro de {monto:N2} sin forma de pago");
                return;
            }
            // Every entry PartirCanje returns is appended, so one refund row may add more than one
            // Cobro.
            dv.Reintegros.AddRange(NaturalezaFormaPago.PartirCanje(
                new Cobro(d, monto, concepto, cuenta, referencia), factorCanje(dv.Inicio.Year)));
        }

        /// <summary>
        /// Credits to the customer's account are read separately and enter here with the Clientes
        /// destination and a fixed concept.
        /// </summary>
        private static void AgregarAbonoACuenta(DevolucionLeida dv, decimal monto)
        {
            if (dv != null && monto != 0)
                dv.Reintegros.Add(new Cobro(DestinoCobro.Clientes, monto, "Abono a su cuenta", null, null));
        }

        /// <summary>
        /// Return vouchers go to the customer wallet destination; a null return or zero amount is
        /// ignored.
        /// </summary>
        private static void AgregarVale(DevolucionLeida dv, decimal monto)
        {
            if (dv != null && monto != 0)
                dv.Reintegros.Add(new Cobro(DestinoCobro.MonederoClientes, monto, "Vale de devolución", null, null));
        }

        /// <summary>
        /// Movements of each sale's account are grouped by sale id; EsCargo tells a charge from a
        /// credit.
        /// </summary>
        private static void LeerMovimientoLibro(SqlDataReader dr,
            Dictionary<int, List<MovimientoCuentaVenta>> libro)
        {
            int idVenta = Convert.ToInt32(dr["IdVenta"]);
            if (!libro.TryGetValue(idVenta, out var lista))
                libro[idVenta] = lista = [];
            lista.Add(new MovimientoCuentaVenta(Convert.ToBoolean(dr["EsCargo"]),
                dr["Concepto"]?.ToString() ?? "", Convert.ToDecimal(dr["Monto"]),
                Convert.ToDateTime(dr["Fecha"])));
        }

        /// <summary>Las cuentas de la tienda con las de devoluciones en lugar de las de ventas.</summary>
        private static (CuentasIngresos, CuentasCosto) CuentasDeDevolucion(int? tienda,
            Dictionary<int, (CuentasIngresos, CuentasCosto)> cache, SqlConnection cnn, Resultado r,
            SortedSet<decimal> tasasIva, SortedSet<decimal> tasasIeps)
        {
            // A null store and store 0 share cache key 0.
            var clave = tienda ?? 0;
            // A cached result comes back without adding warnings or missing roles again, so only
            // the first call per store adds them to r.
            if (cache.TryGetValue(clave, out var hechas)) return hechas;
            var mapa = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var falta);
            // Warnings are added only if not already present.
            foreach (var f in falta) if (!r.Avisos.Contains(f)) r.Avisos.Add(f);
            var requeridos = new List<string>();
            var devol = PolizaPeriodoService.Cuenta(mapa, "DEVOLUCIONES_VENTAS");
            // An empty DEVOLUCIONES_VENTAS account is reported as a required role that is missing.
            if (devol.Length == 0) requeridos.Add("DEVOLUCIONES_VENTAS");
            // The with-expression swaps the sales accounts for the return accounts; the rate-0 and
            // exempt return accounts pass through NuloSiVacio, and the other fields stay as
            // CuentasIngresosDesde built them.
            var cuentas = PolizaPeriodoService.CuentasIngresosDesde(mapa, tasasIva, tasasIeps, requeridos)
                    with {
                Ventas = devol,
                VentasTasa0 = PolizaPeriodoService.NuloSiVacio(
                    PolizaPeriodoService.Cuenta(mapa, "DEVOLUCIONES_VENTAS_TASA_0")),
                VentasExentas = PolizaPeriodoService.NuloSiVacio(
                    PolizaPeriodoService.Cuenta(mapa, "DEVOLUCIONES_VENTAS_EXENTAS"))
            };
            var costo = PolizaPeriodoService.CuentasCostoDesde(mapa, requeridos);
            var resultado = (cuentas, costo);
            foreach (var f in requeridos) r.RolesFaltantes.Add(f);
            // The result is cached even when roles were missing.
            cache[clave] = resultado;
            return resultado;
        }

        /// <summary>
        /// The amount is the sum of the refunds rounded to two decimals with banker's rounding,
        /// e.g. 80.10 + 19.905 = 100.005 becomes 100.00; without a store the first piece's store is
        /// used, which needs dv.Piezas to be non-empty.
        /// </summary>
        private static void AgregarRenglonDevolucion(Resultado r, DevolucionLeida dv, ResultadoRenglon res,
            string motivo, int? idDocumento = null, int? idPoliza = null, int? tienda = null, string folio = null)
        {
            r.Renglones.Add(new RenglonLote("DevolucionVenta", idDocumento, folio ?? dv.FolioVisible,
                dv.Inicio.Date, Math.Round(dv.Reintegros.Sum(c => c.Importe), 2), res, motivo, idPoliza, 1,
                tienda.HasValue ? tienda : dv.Piezas[0].IdTienda));
        }

        /// <summary>
        /// Like AgregarRenglonDevolucion, but the caller supplies the amount that left, and tiendaK
        /// is the store used when tienda is not given.
        /// </summary>
        private static void AgregarRenglonDeSalida(Resultado r, DevolucionLeida dv, decimal salio, int? tiendaK,
            ResultadoRenglon res, string motivo, int? idDocumento = null, int? idPoliza = null,
            int? tienda = null, string folio = null)
        {
            r.Renglones.Add(new RenglonLote("DevolucionVenta", idDocumento, folio ?? dv.FolioVisible,
                dv.Inicio.Date, salio, res, motivo, idPoliza, 1, tienda.HasValue ? tienda : tiendaK));
        }

        /// <summary>Arma la póliza de una devolución y la asienta, o solo la muestra si no se escribe.</summary>
        private static void AsentarDevolucion(Resultado r, RazonSocialDeDocumentos rc, bool escribir,
            DevolucionLeida dv, int idDoc, int? tienda, DevolucionVentaContable doc,
            (CuentasIngresos, CuentasCosto) cuentas, bool conCosto, string avisoSinCosto,
            ResolucionRazonSocial rz, string conceptoBase)
        {
            var plan = PolizaDevolucionVentaPlan.Construir(doc, cuentas.Item1, cuentas.Item2);
            // Plan warnings are merged into r without duplicates.
            foreach (var aviso in plan.Avisos)
                if (!r.Avisos.Contains(aviso)) r.Avisos.Add(aviso);
            // A plan that does not emit gives an Omitido row carrying the plan's motive.
            if (!plan.Emite)
            {
                AgregarRenglonDevolucion(r, dv,
                    plan.Motivo == NadaQueAsentar ? ResultadoRenglon.Omitido : ResultadoRenglon.Omitido,
                    plan.Motivo, idDoc, null, tienda);
                return;
            }
            var ingreso = plan.Ingreso;
            // Without cost, the cost lines are dropped and avisoSinCosto is added when the plan
            // had any; this warning is not checked for duplicates.
            IReadOnlyList<PartidaIngreso> costo = conCosto ? plan.Costo : Array.Empty<PartidaIngreso>();
            if (!conCosto && plan.Costo.Count > 0 && avisoSinCosto != null)
                r.Avisos.Add(avisoSinCosto);
            // For example, a plan with only cost lines and conCosto false leaves nothing, so the
            // row is Omitido with NadaQueAsentar.
            if (ingreso.Count == 0 && costo.Count == 0)
            {
                AgregarRenglonDevolucion(r, dv, ResultadoRenglon.Omitido, NadaQueAsentar, idDoc, null, tienda);
                return;
            }
            // The income and cost lines are combined into the entry's lines.
            var partidas = ContabilizacionAutomatica.Sumar(new[] { ingreso, costo });
            // Si salió dinero de caja o banco es de egreso; si solo hubo abonos o vales, de diario.
            var tipo = dv.Reintegros.Any(c => c.Destino is DestinoCobro.Efectivo or DestinoCobro.Banco)
                ? TipoPoliza.Egreso : TipoPoliza.Diario;
            // The folio and the concept both gain the suffix for the company and the return's
            // start date.
            var folio = PolizaDevolucionVentaPlan.Folio(dv.FolioVisible) + rc.Sufijo(rz.IdRazonSocial, dv.Inicio);
            // A known store adds ", tienda N" to the concept, e.g. ", tienda 5".
            var concepto = conceptoBase + (tienda is int t ? $", tienda {t}" : "")
                + rc.EnConcepto(rz.IdRazonSocial, dv.Inicio);
            // When not writing, the row is PorContabilizar with the concept and folio it would
            // use, and no entry id.
            if (!escribir)
            {
                AgregarRenglonDevolucion(r, dv, ResultadoRenglon.PorContabilizar, concepto, idDoc, null, tienda, folio);
                return;
            }
            // A null id means nothing was recorded, and the message becomes the row's motive;
            // otherwise YaEstaba(mensaje) tells an existing entry from a new one.
            var idPoliza = RegistrarDevolucion(idDoc, folio, concepto, partidas, ingreso, costo, dv.Inicio.Date,
                tienda, tipo, r.IdLote, out var mensaje, rz.IdRazonSocial);
            AgregarRenglonDevolucion(r, dv,
                idPoliza is null ? ResultadoRenglon.Omitido
                    : PolizaLibro.YaEstaba(mensaje) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idPoliza is null ? mensaje : concepto, idDoc, idPoliza, tienda, folio);
        }

        /// <summary>
        /// Only dates are compared and both ends are inclusive, so a return started late on the
        /// last day counts even when hasta holds midnight.
        /// </summary>
        private static bool EnPeriodo(DevolucionLeida x, DateTime desde, DateTime hasta)
            => x.Inicio.Date >= desde.Date && x.Inicio.Date <= hasta.Date;

        /// <summary>Una nota de crédito sin tickets ligados pero con venta de origen.</summary>
        private static bool NotaSinTicketConVenta(Dictionary<int, List<int>> ticketsDe,
            (int, string, string, int, DateTime, decimal, int?, int?, bool, int?) n)
            => ticketsDe[n.Item1].Count == 0 && n.Item10 is > 0;
    }
}
