/*
 * Turns the direct invoices in a date range into accounting entries, one per stamped invoice. It
 * probes which sources exist and reads every invoice in the range. Invoices already posted are
 * only counted, while cancelled or unstamped ones become failed rows. For stamped invoices it
 * loads cash receipts and stock outputs in batches, reads each stamped XML for its VAT and IEPS,
 * resolves the legal entity and builds a plan, then either previews it or registers the entry. All
 * rows, warnings and missing roles go into `r`, and ids whose income or cost gets posted are added
 * to the two sets the caller passes in.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
	/// <summary>Facturas directas: una póliza por factura timbrada con su ingreso,
	/// su cobro o su CxC, los impuestos de su XML y el costo de sus salidas.</summary>
	private static void FacturasDirectas(DateTime desde, DateTime hasta, bool escribir,
		Resultado r, RazonSocialDeDocumentos rc,
		HashSet<int> ingresoListo, HashSet<int> costoListo)
	{
		// One connection serves every read in the method: the invoice query, the batch loads, the
		// store accounts and the SAT map.
		using var cnn = SqlConnectionFactory.OpenNew();
		var o = SondearFacturasDirectas(cnn);
		// When the probe reports the sources unavailable, the method returns without adding any
		// row.
		if (!o.Disponible) return;

		var facturas = new List<(int Id, string Serie, string Folio, DateTime Fecha,
			decimal Total, int? Tienda, bool Cancelada,
			bool Timbrada, string MetodoPago, string FormaPago, bool Ya)>();
		using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.FacturasDirectas(o), cnn) { CommandTimeout = 120 })
		{
			Rango(cmd, desde, hasta);
			// `@t` carries the same type key, "FacturaDirecta", that every row below uses.
			cmd.Parameters.AddWithValue("@t", "FacturaDirecta");
			using var rd = cmd.ExecuteReader();
			while (rd.Read())
				facturas.Add((Convert.ToInt32(rd["IdFactura"]), rd["Serie"]?.ToString()?.Trim() ?? "",
					rd["Folio"]?.ToString()?.Trim() ?? "", Convert.ToDateTime(rd["Fecha"]),
					Convert.ToDecimal(rd["Total"]), Int(rd["IdTienda"]),
					Convert.ToBoolean(rd["Cancelada"]), Convert.ToBoolean(rd["Timbrada"]),
					rd["MetodoPago"]?.ToString()?.Trim() ?? "",
					rd["FormaPago"]?.ToString()?.Trim() ?? "",
					Convert.ToBoolean(rd["Ya"])));
		}
		// With no invoices there are no rows at all, not even the summary row.
		if (facturas.Count == 0) return;

		int ya = 0;
		// Sólo las timbradas se contabilizan; las demás quedan anotadas.
		var timbradas = new List<(int Id, string Serie, string Folio, DateTime Fecha,
			decimal Total, int? Tienda, bool Cancelada,
			bool Timbrada, string MetodoPago, string FormaPago, bool Ya)>();
		foreach (var f in facturas)
		{
			// Serie "A" and Folio "123" give "A123"; an empty Serie leaves just the folio.
			var folio = (f.Serie + f.Folio).Trim();
			// Already posted invoices write nothing, but they are marked income-done and counted
			// for the single summary row at the end.
			if (f.Ya) { ya++; ingresoListo.Add(f.Id); continue; }
			// Cancellation is checked before stamping, so a cancelled unstamped invoice gets the
			// cancellation message.
			if (f.Cancelada)
				// se canceló antes de contabilizar: no hay nada que asentar.
				r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id,
					folio, f.Fecha.Date, f.Total, ResultadoRenglon.Fallido,
					"La factura se canceló antes de contabilizarse: su mercancía regresó al almacén y su dinero salió de la caja; no hay nada que asentar.",
					null, 1, f.Tienda));
			else if (!f.Timbrada)
				r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id,
					folio, f.Fecha.Date, f.Total, ResultadoRenglon.Fallido,
					"La factura no se ha timbrado: su póliza lleva el IVA de su XML y se asienta al timbrarla. Mientras tanto el dinero y la mercancía que movió no están en el libro: timbre la factura (o cancélela) y vuelva a contabilizar ese día.",
					null, 1, f.Tienda));
			else timbradas.Add(f);
		}
		if (timbradas.Count > 0)
		{
			var ids = timbradas.Select(x => x.Id).ToList();

			// Los cobros de caja y las salidas se leen por lotes para todas las
			// facturas a la vez.
			var caja = new Dictionary<int, List<(int? Forma, int? Tienda, int? Caja, decimal Monto)>>();
			// Cash receipts are read only when the probe reports the cash source; otherwise every
			// invoice is treated as having no POS receipts.
			if (o.Caja)
				PorLotes(cnn, ids, id => $"factura_{id}",
					rd =>
					{
						var idFactura = Convert.ToInt32(rd["IdFactura"]);
						// Receipt rows are grouped by invoice, and a list is created the first
						// time an id appears.
						if (!caja.TryGetValue(idFactura, out var lista))
							caja[idFactura] = lista = new List<(int? Forma, int? Tienda, int? Caja, decimal Monto)>();
						lista.Add((Int(rd["IdFormaPago"]), Int(rd["IdTienda"]),
							Int(rd["IdCaja"]),
							Convert.ToDecimal(rd["Importe"])));
					}, null);
			var salidasPorFactura = LeerSalidasDeFacturas(cnn, o, ids);

			var imps = new Dictionary<int, (IxriZo.Fiscal.CfdiImpreso Xml,
				IReadOnlyList<ImpuestoTrasladado> Iva, IReadOnlyList<ImpuestoTrasladado> Ieps, string AvisoXml)>();
			// Las tasas de IVA e IEPS de las facturas del lote.
			var tasasIva = new SortedSet<decimal>();
			var tasasIeps = new SortedSet<decimal>();
			// The XML is read one invoice at a time. The rates from all invoices are gathered
			// before any store accounts are read, because `Cuentas` passes the whole set to
			// `CuentasIngresosDesde`.
			foreach (var f in timbradas)
			{
				var xml = IxriZo.Fiscal.CfdiRepresentacionImpresa.Leer(IxriZo.Fiscal.CFDIService.LeerXmlTimbradoFactura(f.Id));
				(IReadOnlyList<ImpuestoTrasladado> Iva, IReadOnlyList<ImpuestoTrasladado> Ieps, string Aviso) im = xml == null
					? ((IReadOnlyList<ImpuestoTrasladado>)Array.Empty<ImpuestoTrasladado>(),
						(IReadOnlyList<ImpuestoTrasladado>)Array.Empty<ImpuestoTrasladado>(),
						"No se encontró el XML timbrado de la factura: no se sabe a qué tasa partir su IVA. Capture su póliza a mano.")
					: PolizaNotaCreditoClientePlan.ImpuestosDelComprobante(xml, "la factura");
				imps[f.Id] = (xml, im.Iva, im.Ieps, im.Aviso);
				foreach (var t in im.Iva) tasasIva.Add(t.Tasa);
				foreach (var t in im.Ieps) tasasIeps.Add(t.Tasa);
			}

			// The key is the store id, with 0 standing for no store, so each store's accounts are
			// read once per call.
			var cache = new Dictionary<int, (CuentasIngresos, CuentasCosto)>();
			var formas = FormasPagoFlags.Catalogo().ToDictionary(f => f.Id, f => f);
			var cuentasBancarias = PolizaPeriodoService.CuentasBancariasContables(cnn);
			// El método de puntos y el canje de cada ejercicio.
			var metodos = ContabilidadPuntosConfig.Lector();
			var canjes = ContabilidadPuntosConfig.LectorCanje();
			// The SAT form map is loaded on first need and then reused for the rest of the batch.
			Dictionary<string, int>? formasSat = null;
			foreach (var f in timbradas)
			{
				var folio = (f.Serie + f.Folio).Trim();
				var im = imps[f.Id];
				var cobros = caja.TryGetValue(f.Id, out var enCaja) ? enCaja : new List<(int? Forma, int? Tienda, int? Caja, decimal Monto)>();
				var salidas = salidasPorFactura.TryGetValue(f.Id, out var deSalidas) ? deSalidas : new List<(SalidaFacturaDirecta, int?)>();

				// Store fallback order: the invoice's own store, then the first receipt that has
				// one, then the first stock output that has one.
				var tienda = f.Tienda
					?? cobros.Select(c => c.Tienda).FirstOrDefault(t => t.HasValue)
					?? salidas.Select(s => s.Item2).FirstOrDefault(t => t.HasValue);

				// El renglón de la factura en el lote: con el folio de su póliza cuando ya lo tiene.
				void Fin(ResultadoRenglon res, string motivo, int? idPoliza, string? folioPoliza) =>
					r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id, folioPoliza ?? folio, f.Fecha.Date,
						f.Total, res, motivo, idPoliza, 1, tienda));

				// Las cuentas de ingresos y costo de la tienda, leídas una vez por tienda.
				(CuentasIngresos, CuentasCosto) Cuentas(int? idTienda)
				{
					var clave = idTienda ?? 0;
					if (cache.TryGetValue(clave, out var leidas)) return leidas;
					var mapa = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, idTienda, out var avisos);
					// Duplicate warnings are skipped so that a warning shared by several stores
					// appears once.
					foreach (var a in avisos) if (!r.Avisos.Contains(a)) r.Avisos.Add(a);
					var roles = new List<string>();
					leidas = (PolizaPeriodoService.CuentasIngresosDesde(mapa, tasasIva, tasasIeps, roles),
						PolizaPeriodoService.CuentasCostoDesde(mapa, roles));
					foreach (var rol in roles) r.RolesFaltantes.Add(rol);
					return cache[clave] = leidas;
				}

				// Sin CFDI no hay de dónde saber el IVA: la factura queda anotada.
				if (im.AvisoXml.Length > 0 || im.Xml == null)
				{
					Fin(ResultadoRenglon.Fallido, im.AvisoXml, null, null);
					continue;
				}
				var m = im.Xml;
				// Method and form from the XML win when they are non-empty; the database values
				// only fill blanks.
				var metodo = m.MetodoPago.Length > 0 ? m.MetodoPago : f.MetodoPago;
				var formaPago = m.FormaPago.Length > 0 ? m.FormaPago : f.FormaPago;
				var credito = FacturaDirectaPlan.EsCredito(metodo, formaPago);

				// Los cobros, del POS: partidos por su forma de pago; sin destino, a CxC.
				var cobrosT = new List<Cobro>();
				// Receipts are summed per payment form. For example, 100 and 50 in form 3 give one
				// 150 charge before the redemption split. A form with no nature goes to Clientes.
				foreach (var destino in cobros.GroupBy(c => c.Forma))
				{
					var (nat, _, cuenta, sub, det) = DestinoDe(destino.Key, formas, cuentasBancarias, metodos(f.Fecha.Year));
					var monto = destino.Sum(y => y.Monto);
					cobrosT.AddRange(nat.HasValue
						? NaturalezaFormaPago.PartirCanje(new Cobro(nat.Value, monto, cuenta, sub, det), canjes(f.Fecha.Year))
						: [new Cobro(DestinoCobro.Clientes, monto, cuenta, null, null)]);
				}
				// De contado y sin cobros en caja: el destino de la forma de pago del SAT.
				Cobro? canjePorTarjeta = null;
				// This applies only to cash sales with no POS receipts; the SAT form is mapped to
				// a catalog form, and only its destination is kept, with a zero amount.
				if (!credito && cobrosT.Count == 0 && formaPago.Length > 0)
				{
					formasSat ??= IxriZo.CFDI.FormaPagoSat.Mapa(cnn, null);
					if (formasSat.TryGetValue(formaPago, out var idForma))
					{
						var (natForma, _, cuentaForma, subForma, detForma) = DestinoDe(idForma, formas, cuentasBancarias, metodos(f.Fecha.Year));
						if (natForma.HasValue)
							canjePorTarjeta = new Cobro(natForma.Value, 0m, cuentaForma, subForma, detForma);
					}
				}

				// The emitter RFC on the CFDI decides the legal entity. When it is blank, the
				// entity is taken from the first register, the first warehouse and the store.
				var resuelta = m.Emisor.Rfc.Trim().Length > 0
					? rc.Rs.DeRfc(m.Emisor.Rfc, f.Fecha, "la factura " + folio)
					: rc.Rs.DeDocumento(
						cobros.Select(c => c.Caja).FirstOrDefault(c => c.HasValue),
						salidas.Select(s => s.Item1.IdAlmacen).FirstOrDefault(a => a.HasValue),
						tienda, f.Fecha);
				RazonSocialDeDocumentos.Avisar(r.Avisos, resuelta);
				// An unresolved entity fails the row before any store accounts are read.
				if (!resuelta.Resuelta)
				{
					Fin(ResultadoRenglon.Fallido, resuelta.Error, null, null);
					continue;
				}

				var cuentas = Cuentas(tienda);

				var plan = PolizaFacturaDirectaPlan.Construir(
					new FacturaDirectaContable(f.Id, folio, f.Fecha.Date, tienda, credito,
						m.SubTotal, m.Descuento, m.Total, im.Iva, im.Ieps, cobrosT, canjePorTarjeta, formaPago,
						IxriZo.Core.Contabilidad.ClasificacionIvaVenta.DelComprobante(m)),
					cuentas.Item1, cuentas.Item2, salidas.Select(s => s.Item1));
				foreach (var a in plan.Avisos) if (!r.Avisos.Contains(a)) r.Avisos.Add(a);
				// A plan that does not emit fails the row with the plan's own reason.
				if (!plan.Emite) { Fin(ResultadoRenglon.Fallido, plan.Motivo, null, null); continue; }

				// `resuelta.IdRazonSocial`, no la activa: el RFC del CFDI decide.
				var folioPoliza = PolizaFacturaDirectaPlan.Folio(f.Serie, f.Folio) + rc.Sufijo(resuelta.IdRazonSocial, f.Fecha);
				// Example: "Factura directa A123 (de contado), tienda 4", followed by the entity
				// text.
				var concepto = $"Factura directa {folio} ({(credito ? "a crédito, PPD" : "de contado")})"
					+ (tienda is { } tn ? $", tienda {tn}" : "")
					+ rc.EnConcepto(resuelta.IdRazonSocial, f.Fecha);
				// In preview mode the row carries the concept as its reason and the entry folio,
				// but nothing is written.
				if (!escribir)
				{
					Fin(ResultadoRenglon.PorContabilizar, concepto, null, folioPoliza);
					continue;
				}

				// Credit sales post as Ingreso and cash sales as Diario; the income and cost lines
				// are linked under separate keys.
				var id = RegistrarConLigas("FacturaDirecta", f.Id, folioPoliza, concepto,
					plan.Partidas, "FacturaDirecta", plan.Ingreso, "FacturaDirectaCosto", plan.Costo,
					f.Fecha.Date, tienda, credito ? TipoPoliza.Ingreso : TipoPoliza.Diario, r.IdLote, out var soporte, resuelta.IdRazonSocial);
				// When no id comes back, the support text becomes the failure reason; otherwise it
				// tells a new entry apart from one already there.
				Fin(id == null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(soporte) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
					id == null ? soporte : concepto, id, folioPoliza);
				if (id != null)
				{
					// Ingreso y costo quedan marcados para no asentarse otra vez.
					ingresoListo.Add(f.Id);
					// Cost is marked done only when the plan produced cost lines.
					if (plan.Costo.Count > 0) costoListo.Add(f.Id);
				}
			}
		}
		// One summary row, dated at the range end with amount 0, stands for every already posted
		// invoice, carrying their count.
		if (ya > 0)
			r.Renglones.Add(new RenglonLote("FacturaDirecta", null, "FD", hasta,
				0m, ResultadoRenglon.YaEstaba,
				$"{ya} factura(s) directa(s) ya contabilizada(s).", null, ya, null));
	}
}
