/*
 * Holds the per-flow context objects that automatic posting uses for customer credit notes, single
 * notes, cash cuts, supplier credits and loyalty points. Most contexts pair a query builder with a
 * row reader: each Sql* method returns a query for a list of ids, and the matching Leer* method
 * takes one data-reader row and appends it to a list or dictionary owned by the context. Lookups
 * such as Ticket and CreditoVivo read those collections, so they only give full answers after
 * loading has run. Store accounts are cached per store, with a null store sharing key 0, and their
 * warnings are added to r.Avisos without repeats.
 */
using System.IO.Compression;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    private sealed partial class ContextoNotasCredito
    {
        public string SqlRenglones(string l)
        {
            // The constant SQL text "CAST(0 AS BIT)" goes in as the last argument, so this flow
            // always sends that fixed value to RenglonesVenta.
            return IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.RenglonesVenta(od, IxriZo.Core.Contabilidad.PolizaPeriodoSql.TasaArticulo(esq), l, "CAST(0 AS BIT)");
        }

        public void LeerRenglon(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            var idV = Convert.ToInt32(dr["IdVenta"]);
            if (!renglones.TryGetValue(idV, out var lineas))
                renglones[idV] = lineas = new System.Collections.Generic.List<RenglonVendido>();
            // A null article id is stored as 0.
            var idA = Int(dr["IdArticulo"]) ?? 0;
            var cant = Convert.ToDecimal(dr["Cantidad"]);
            var baseRe = Convert.ToDecimal(dr["Base"]);
            // Return lines are built with empty tax arrays and the default ClaseIvaVenta, whatever
            // the query returns for taxes.
            var imp = System.Array.Empty<ImpuestoTrasladado>();
            var sp = System.Array.Empty<ImpuestoTrasladado>();
            // A database null cost stays null, not zero.
            var costo = dr["CostoUnitario"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dr["CostoUnitario"]);
            lineas.Add(new RenglonVendido(idA, cant, baseRe, imp, sp, costo, default(IxriZo.Core.Contabilidad.ClaseIvaVenta)));
        }

        public void LeerComponente(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            var idV = Convert.ToInt32(dr["IdVenta"]);
            if (!componentes.TryGetValue(idV, out var lineas))
                componentes[idV] = lineas = new System.Collections.Generic.List<IxriZo.Core.Contabilidad.ComponenteVendido>();
            // Components are grouped by sale id, like renglones, so Ticket can fetch both with the
            // same key.
            lineas.Add(new ComponenteVendido(Convert.ToInt32(dr["IdCompuesto"]), Convert.ToInt32(dr["IdArticulo"]), Convert.ToDecimal(dr["Cantidad"])));
        }

        public string SqlMercancia(string l)
        {
            return IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.MercanciaDeNotas(od, l);
        }

        public void LeerMercancia(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            // Goods rows are keyed by the note id parsed from Observaciones, and rows that yield
            // no id are dropped. Each entry keeps its own sale id, which is how Ticket later
            // groups a note's pieces by sale.
            var idNota = NotaDelTexto(dr["Observaciones"]?.ToString());
            if (idNota == null) return;
            if (!mercancia.TryGetValue(idNota.Value, out var lineas))
                mercancia[idNota.Value] = lineas = new System.Collections.Generic.List<(int IdVenta, IxriZo.Core.Contabilidad.PiezaDevuelta Pieza, int? IdAlmacen)>();
            lineas.Add((Convert.ToInt32(dr["IdVenta"]), new IxriZo.Core.Contabilidad.PiezaDevuelta(Int(dr["IdArticulo"]) ?? 0, Int(dr["IdCompuesto"]), Convert.ToDecimal(dr["Cantidad"])), Int(dr["IdAlmacen"])));
        }

        public string SqlLibro(string l)
        {
            return IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.LibroDeVentas(od, l);
        }

        public void LeerLibro(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            var idV = Convert.ToInt32(dr["IdVenta"]);
            if (!libro.TryGetValue(idV, out var lineas))
                libro[idV] = lineas = new System.Collections.Generic.List<IxriZo.Core.Contabilidad.MovimientoCuentaVenta>();
            // A null concept becomes an empty string, and every other column is converted without
            // a null check.
            lineas.Add(new IxriZo.Core.Contabilidad.MovimientoCuentaVenta(Convert.ToBoolean(dr["EsCargo"]), dr["Concepto"]?.ToString() ?? "", Convert.ToDecimal(dr["Monto"]), Convert.ToDateTime(dr["Fecha"])));
        }

        public string SqlAbonos(string l)
        {
            // Unlike the other builders in this context, this one passes o instead of od.
            return IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.AbonosDeNotas(o, l);
        }

        public void LeerAbono(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            // As in LeerMercancia, an abono whose Observaciones yields no note id is ignored.
            var idNota = NotaDelTexto(dr["Observaciones"]?.ToString());
            if (idNota == null) return;
            // For example, rows of 100 and 40 for one note leave 140 with the earlier of the two
            // dates, whichever row is read first.
            var monto = Convert.ToDecimal(dr["Monto"]);
            var fecha = Convert.ToDateTime(dr["Fecha"]);

            // Varios abonos a la misma nota: se suman, y se toma la
            // fecha del primero.
            abono[idNota.Value] = abono.TryGetValue(idNota.Value, out var previo)
                ? (previo.Item1 + monto, fecha < previo.Item2 ? fecha : previo.Item2)
                : (monto, fecha);
        }

        public bool SinLiga((int Id, string, string, int, DateTime, decimal, int?, int?, bool, int?) x)
        {
            // True only when the tuple's ninth element is false and its Id is not in ligas.
            return !x.Item9 && !ligas.Contains(x.Id);
        }

        public (IxriZo.Core.Contabilidad.CuentasIngresos, IxriZo.Core.Contabilidad.CuentasCosto) Cuentas(int? tienda)
        {
            // A null store and store 0 share one cache slot.
            var key = tienda ?? 0;
            if (cache.TryGetValue(key, out var cachedTuple)) return cachedTuple;

            var cuentas = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var avisos);
            // Warnings are added only if not already present, so repeated stores or shared
            // warnings are listed once.
            foreach (var a in avisos) if (!r.Avisos.Contains(a)) r.Avisos.Add(a);

            var roles = new System.Collections.Generic.List<string>();
            var devV = PolizaPeriodoService.Cuenta(cuentas, "DEVOLUCIONES_VENTAS");
            // The same roles list goes to CuentasIngresosDesde and CuentasCostoDesde, and every
            // entry gathered is copied into r.RolesFaltantes. Because the result is cached
            // afterwards, missing roles are reported once per store per context.
            if (devV.Length == 0) roles.Add("DEVOLUCIONES_VENTAS");
            // The income accounts are built normally, and then Ventas, VentasTasa0 and
            // VentasExentas are replaced with the sales-returns accounts, so a note posts against
            // returns instead of sales.
            cachedTuple = (PolizaPeriodoService.CuentasIngresosDesde(cuentas, tasasIva, tasasIeps, roles) with
            {
                Ventas = devV,
                VentasTasa0 = PolizaPeriodoService.NuloSiVacio(PolizaPeriodoService.Cuenta(cuentas, "DEVOLUCIONES_VENTAS_TASA_0")),
                VentasExentas = PolizaPeriodoService.NuloSiVacio(PolizaPeriodoService.Cuenta(cuentas, "DEVOLUCIONES_VENTAS_EXENTAS")),
            }, PolizaPeriodoService.CuentasCostoDesde(cuentas, roles));
            foreach (var rol in roles) r.RolesFaltantes.Add(rol);
            cache[key] = cachedTuple;
            return cachedTuple;
        }

        public bool SinVenta(int t)
        {
            return !venta.ContainsKey(t);
        }

        public string FolioDeVenta(int t)
        {
            // Throws if the sale was not loaded, so callers check SinVenta first.
            return venta[t].Item1;
        }

        public IxriZo.Core.Inventario.TicketDeNota Ticket(IGrouping<int, (int IdVenta, IxriZo.Core.Contabilidad.PiezaDevuelta Pieza, int? IdAlmacen)> g)
        {
            var idVenta = g.Key;
            // If the sale is not loaded, the folio falls back to the sale id written in invariant
            // culture.
            var folio = venta.TryGetValue(g.Key, out var v) ? v.Item1 : g.Key.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var piezas = g.Select(x => x.Pieza).ToList();
            // Missing lines or components give empty lists, so the ticket is never built with
            // nulls here.
            var lineas = renglones.TryGetValue(g.Key, out var ls) ? ls : new System.Collections.Generic.List<IxriZo.Core.Contabilidad.RenglonVendido>();
            var comps = componentes.TryGetValue(g.Key, out var cs) ? cs : new System.Collections.Generic.List<IxriZo.Core.Contabilidad.ComponenteVendido>();

            // El almacén del ticket: el de sus piezas, si todas son del mismo.
            int? idAlmacen = g.Select(x => x.IdAlmacen).Distinct().Count() == 1
                ? g.First().IdAlmacen : null;

            return new IxriZo.Core.Inventario.TicketDeNota(idVenta, folio, piezas, lineas, comps, idAlmacen);
        }
    }

    private sealed class ContextoNota
    {
        public string folioNota;

        public decimal abonado;

        public DateTime momento;

        public ContabilizacionAutomaticaService.ContextoNotasCredito notas;

        public void Renglon(IxriZo.Core.Contabilidad.ResultadoRenglon res, string motivo, [System.Runtime.InteropServices.Optional] int? idPoliza, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string? folio, [System.Runtime.InteropServices.Optional] int? tienda, ref ContabilizacionAutomaticaService.LocalesNota a)
        {
            // Each row is recorded as a single "NotaCreditoCliente" document for the amount
            // abonado, dated on the day of a.n.Item5. Folio defaults to folioNota and store to
            // a.n.Item8 when the caller omits them.
            notas.r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote("NotaCreditoCliente", a.n.Item1, folio ?? folioNota, a.n.Item5.Date, abonado, res, motivo, idPoliza, 1, tienda ?? a.n.Item8));
        }

        public decimal CreditoVivo(int t)
        {
            // A sale with no ledger movements has zero live credit. Otherwise the credit is
            // computed from its movements as of momento.
            return notas.libro.TryGetValue(t, out var m) ? IxriZo.Core.Contabilidad.PolizaDevolucionVentaPlan.CreditoVivo(m, momento) : decimal.Zero;
        }
    }

    private sealed class ContextoCortes
    {
        public Microsoft.Data.SqlClient.SqlConnection cnn;

        public System.Collections.Generic.Dictionary<int, IxriZo.Core.Contabilidad.CuentasCorteCaja> cache;

        public Resultado r;

        public IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.OpcionesCortes o;

        public System.Collections.Generic.List<(int Id, int IdCorte, decimal Monto, string Tipo, string Origen, string Motivo, int? IdFormaPago, bool? EsCobranza, bool? EsAnticipo, bool? EsMonedero, bool LigadoAGasto, bool ConRepartidor, DateTime? FechaTraspaso, bool TraspasoConPoliza, int? TraspasoTiendaOrigen, int? TraspasoTiendaDestino, DateTime? FechaDevolucionProveedor, bool DevolucionProveedorConPoliza)> leidos;

        public IxriZo.Core.Contabilidad.CuentasCorteCaja Cuentas(int? tienda)
        {
            // Store lookup and caching are done by the shared CuentasCajaDeTienda, using this
            // context's connection, cache and result.
            return ContabilizacionAutomaticaService.CuentasCajaDeTienda(cnn, tienda, cache, r);
        }

        public string SqlMovimientos(string ids)
        {
            return IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.MovimientosDeCortes(o, ids);
        }

        public void LeerMovimiento(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            // Origen and Motivo turn database nulls into null. Tipo goes through ToString, so a
            // database null becomes an empty string instead.
            leidos.Add((Convert.ToInt32(dr["Id"]), Convert.ToInt32(dr["IdCorte"]), Convert.ToDecimal(dr["Monto"]),
                dr["Tipo"]?.ToString(),
                dr["Origen"] == DBNull.Value ? null : dr["Origen"].ToString(),
                dr["Motivo"] == DBNull.Value ? null : dr["Motivo"].ToString(),
                Int(dr["IdFormaPago"]), B(dr["EsCobranza"]), B(dr["EsAnticipo"]), B(dr["EsMonedero"]),
                Convert.ToBoolean(dr["LigadoAGasto"]), Convert.ToBoolean(dr["ConRepartidor"]),
                dr["FechaTraspaso"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["FechaTraspaso"]),
                B(dr["TraspasoConPoliza"]).GetValueOrDefault(),
                Int(dr["TraspasoTiendaOrigen"]), Int(dr["TraspasoTiendaDestino"]),
                dr["FechaDevolucionProveedor"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["FechaDevolucionProveedor"]),
                B(dr["DevolucionProveedorConPoliza"]).GetValueOrDefault()));
        }
    }

    private sealed class ContextoCreditosProveedor
    {
        public System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<(int IdVenta, decimal Monto)>> apsNotas;

        public System.Collections.Generic.Dictionary<int, IxriZo.Core.Contabilidad.CuentasCreditoProveedor> cache;

        public Microsoft.Data.SqlClient.SqlConnection cnn;

        public ContabilizacionAutomaticaService.Resultado r;

        public System.DateTime? inicioCompras;

        public RazonSocialDeDocumentos rc;

        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<LineaFiscalCompra>> lineas;

        public System.Func<long, bool> filtroSinNotas;

        public System.Func<int, System.Collections.Generic.IEnumerable<LineaFiscalCompra>> lineasDeCompra;

        public bool SinNotas(long id)
        {
            return !apsNotas.ContainsKey(id);
        }

        public IxriZo.Core.Contabilidad.CuentasCreditoProveedor Cuentas(int? tienda)
        {
            var key = tienda ?? 0;
            // Cached per store, with null sharing key 0, in the same way as the credit-note
            // accounts.
            if (cache.TryGetValue(key, out var cta)) return cta;

            var cuentas = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var avisos);
            foreach (var a in avisos) if (!r.Avisos.Contains(a)) r.Avisos.Add(a);
            // Each of the eight roles is looked up by name and passed through NuloSiVacio. No
            // missing roles are collected here. RolesDelMotivo recognizes them later from failure
            // messages.
            string Cta(string rol) => PolizaPeriodoService.NuloSiVacio(PolizaPeriodoService.Cuenta(cuentas, rol));
            cta = new IxriZo.Core.Contabilidad.CuentasCreditoProveedor(Cta("PROVEEDORES"), Cta("INVENTARIOS"),
                Cta("DESCUENTOS_COMPRAS"), Cta("IVA_ACREDITABLE"),
                Cta("IVA_PENDIENTE_ACREDITAR"), Cta("IEPS_ACREDITABLE"), Cta("CAJA"), Cta("BANCOS"));
            cache[key] = cta; return cta;
        }

        public void RolesDelMotivo(string motivo)
        {
            // El rol faltante se reconoce por el texto del motivo.
            foreach (var rol in new (string, string)[]{
                ("PROVEEDORES","PROVEEDORES"),("INVENTARIOS","INVENTARIOS"),("DESCUENTOS_COMPRAS","DESCUENTOS SOBRE COMPRAS"),
                ("IVA_ACREDITABLE","IVA ACREDITABLE"),("IVA_PENDIENTE_ACREDITAR","IVA PENDIENTE"),("CAJA","CAJA"),("BANCOS","BANCOS")})
                if (motivo.Contains("cuenta contable de " + rol.Item2, System.StringComparison.Ordinal)) r.RolesFaltantes.Add(rol.Item1);
        }

        public string MotivoCompra(CreditosProveedorContables.CompraCredito c, int idCompra)
        {
            // A null result means the purchase may be posted. Any text is the reason it is not.
            if (c == null) return $"No se encontró la compra {idCompra}.";

            // Una compra cancelada no se asienta: su poliza se revierte entera.
            if (c.Cancelada)
                return $"La compra {c.Folio} está CANCELADA: el contra-asiento de su póliza la revierte entera, así que su crédito no se asienta aparte.";

            // A purchase without a policy is held back only when inicioCompras is set and the
            // purchase date falls on or after it. Earlier purchases, or any purchase when
            // inicioCompras is null, pass this check.
            if (c.IdPoliza == null && inicioCompras is { } d && c.Fecha.Date >= d.Date)
                return $"La compra {c.Folio} todavía no tiene su póliza: se asienta después de ella (su IVA pendiente sale de ahí).";

            return null;
        }

        public int? RazonSocial(int idCompra, int? tienda, DateTime fecha, string tipo, int? idDoc, string folio, decimal importe)
        {
            // The company from the purchase's own policy wins. Only when it is absent is the
            // company resolved from store and date.
            var idRs = rc.DePoliza(cnn, "Compras", "Compra", idCompra, null);
            if (idRs != null) return idRs.Value;
            var res = rc.Rs.DeDocumento(null, null, tienda, fecha);
            RazonSocialDeDocumentos.Avisar(r.Avisos, res);
            if (res.Resuelta) return res.IdRazonSocial;

            // When nothing resolves, a failed row carrying the resolver's error is recorded here.
            r.Renglones.Add(new IxriZo.Core.Contabilidad.RenglonLote(tipo, idDoc, folio, fecha.Date, importe,
                IxriZo.Core.Contabilidad.ResultadoRenglon.Fallido, res.Error, null, 1, tienda));
            // int.MinValue marks that failure apart from any real id, and the failed row is
            // already in r.Renglones when callers see it.
            return int.MinValue;
        }

        public System.Collections.Generic.IEnumerable<LineaFiscalCompra> Lineas(int id)
        {
            // Returns null, not an empty sequence, when the purchase has no loaded lines.
            return lineas.TryGetValue(id, out var ln) ? ln : null;
        }
    }

    private sealed partial class ContextoPuntos
    {
        public bool activo;
        public bool conTienda;
        public bool conCaja;

        public System.Collections.Generic.List<(IxriZo.Core.Contabilidad.MovimientoPuntos mp, bool Ya)> libro;

        public System.DateTime hasta;

        public System.DateTime? inicio;

        public System.Func<int, IxriZo.Core.Contabilidad.MetodoPuntos> metodo;

        public System.Collections.Generic.Dictionary<int, IxriZo.Core.Contabilidad.CuentasPuntos> cache;

        public Microsoft.Data.SqlClient.SqlConnection cnn;

        public Resultado r;

        public string SqlLibro(string ids)
        {
            // The three flags go to LibroPuntos as they are, together with the id list.
            return IxriZo.Core.Contabilidad.ContabilizacionAutomaticaSql.LibroPuntos(activo, conTienda, conCaja, ids);
        }

        public void LeerMovimiento(Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            // Each movement is paired with the Ya flag from its row. IdVenta, IdTienda and IdCaja
            // come through Int, and a null Referencia stays null.
            libro.Add((new IxriZo.Core.Contabilidad.MovimientoPuntos(System.Convert.ToInt32(dr["Id"]), System.Convert.ToDateTime(dr["Fecha"]), System.Convert.ToInt32(dr["IdCliente"]), dr["Concepto"]?.ToString() ?? "", System.Convert.ToDecimal(dr["Puntos"]), Int(dr["IdVenta"]), dr["Referencia"] == System.DBNull.Value ? null : dr["Referencia"].ToString(), Int(dr["IdTienda"]), Int(dr["IdCaja"])), System.Convert.ToBoolean(dr["Ya"])));
        }

        public void Parametros(Microsoft.Data.SqlClient.SqlCommand cmd)
        {
            cmd.Parameters.AddWithValue("@t", "PuntosLealtad");
            // The cutoff is typed as a SQL date and truncated to its day, so any time part of
            // hasta is ignored.
            cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = hasta.Date;
        }

        public bool SeAsienta(System.DateTime f)
        {
            // Whether a date is posted depends on inicio and the per-id method selector, and is
            // decided by PolizaPuntosLealtadPlan.SeAsienta.
            return IxriZo.Core.Contabilidad.PolizaPuntosLealtadPlan.SeAsienta(inicio, metodo, f);
        }
    }
}
