using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Ventas;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La póliza de la devolución sobre una venta: revierte el ingreso con la mezcla de tasas de IVA e
/// IEPS del ticket (o, sin ticket, con las tasas de cada pieza) y regresa al inventario el costo de
/// lo devuelto. Si lo que se le regresó al cliente no cuadra con lo que vale según el ticket, no se
/// asienta.
/// <para>Todo el cálculo es puro, sobre listas.</para>
/// </summary>
public static class PolizaDevolucionVentaPlan
{
    /// <summary>Concepto de los cargos a las cuentas de ventas.</summary>
    public const string ConceptoDevoluciones = "Devoluciones sobre ventas";

    /// <summary>Concepto del cargo a la cuenta de inventario.</summary>
    public const string ConceptoInventario = "Inventario que regresa por devolución";

    /// <summary>Concepto del abono a costo de ventas.</summary>
    public const string ConceptoCosto = "Costo de lo devuelto";

    public const string MotivoNadaQueAsentar = "La devolución no regresó dinero ni costo: no hay nada que asentar.";

    public const string ConceptoAbonoDevolucion = "Devolucion";

    public const string OrigenCajaSinTicket = "DevolucionSinTicket";

    /// <summary>Folio de la póliza de una devolución: el de la devolución, sin espacios, con el prefijo <c>DEV-</c>.</summary>
    public static string Folio(string folioDevolucion)
        => "DEV-" + (folioDevolucion ?? "").Trim();

    // ============================================================ forma de la devolución

    /// <summary>Una devolución es SIN TICKET cuando no trae la venta de la que sale (<c>IdVenta</c> ≤ 0).</summary>
    public static bool SinTicket(DevolucionVentaContable d) => d != null && d.IdVenta <= 0;

    /// <summary>Convierte una pieza sin ticket en un <see cref="RenglonVendido"/>: el bruto es
    /// <c>cantidad × precio unitario</c>, desglosado con las tasas de IVA e IEPS del artículo; el costo
    /// unitario es el promedio y, a falta de él, el último. <paramref name="motivo"/> explica el impuesto
    /// que no se pudo separar (una tasa de IVA que ningún artículo usa, o IEPS por cuota).</summary>
    public static RenglonVendido RenglonSinTicket(
        PiezaSinTicket p,
        IxriZo.Core.Ventas.PrecioAlCliente.Tasas tasas,
        bool exento,
        IReadOnlyCollection<decimal> tasasIvaConocidas,
        out string motivo)
    {
        motivo = null;

        // A null or non-positive average cost falls back to the last cost. If both are missing or
        // zero, the cost is null and the line marks the cost as incomplete later.
        decimal? costoUnitario = p.CostoPromedio is > 0m ? p.CostoPromedio : (p.CostoUltimo is > 0m ? p.CostoUltimo : (decimal?)null);

        // An exempt item always gets rate 0, whatever its article rate is.
        decimal tasaIva = exento ? 0m : Math.Round(Math.Max(0m, tasas.Iva), 4);

        // The quantity is taken as absolute and a missing or negative price as zero. A piece
        // without a price produces an empty line that still carries its cost.
        decimal bruto = R(Math.Abs(p.Cantidad) * Math.Max(0m, p.PrecioUnitario ?? 0m));

        ImpuestoTrasladado[] sinImpuestos = Array.Empty<ImpuestoTrasladado>();
        if (bruto <= 0m)
            return new RenglonVendido(p.IdArticulo, Math.Abs(p.Cantidad), 0m, sinImpuestos, sinImpuestos, costoUnitario,
                ClasificacionIvaVenta.DeRenglon(0m, exento, tasaIva));

        string tipoFactorIeps = tasas.IepsTipoFactor ?? "";
        bool cuota = string.Equals(tipoFactorIeps.Trim(), "Cuota", StringComparison.OrdinalIgnoreCase);
        // A fixed fee (cuota) keeps 6 decimals. A percentage rate keeps 4, the same as the IVA
        // rate.
        decimal tasaIeps = Math.Round(Math.Max(0m, tasas.Ieps), cuota ? 6 : 4);

        (decimal importe, decimal importeIva, decimal importeIeps) =
            VentaCalculo.ExtraerDeBruto(bruto, Math.Abs(p.Cantidad), tasaIva, tipoFactorIeps, tasaIeps);

        // tasaIva = 0 → no hay cuenta de IVA trasladado que reciba esa parte: se regresa al importe.
        if (tasaIva == 0m && importeIva != 0m)
        {
            // The extracted IVA folds back into the base. The total of the line does not change.
            importe += importeIva;
            importeIva = 0m;
        }

        var iva = new List<ImpuestoTrasladado>();
        if (importeIva != 0m)
        {
            // Known rates are compared after rounding to 4 decimals, the same rounding used for
            // tasaIva.
            if ((tasasIvaConocidas ?? Array.Empty<decimal>()).Any(t => Math.Round(t, 4) == tasaIva))
                iva.Add(new ImpuestoTrasladado(tasaIva, importeIva));
            else
                motivo = $"el artículo {p.IdArticulo} tiene una tasa de IVA de {(tasaIva*100m).ToString("0.##", CultureInfo.InvariantCulture)} % que ningún artículo del catálogo usa, así que no hay cuenta de IVA trasladado que la reciba";
        }

        var ieps = new List<ImpuestoTrasladado>();
        if (importeIeps != 0m)
        {
            if (cuota)
            {
                // Cuota fija: la parte de IEPS no se puede asociar a una tasa.
                if (motivo == null)
                    motivo = $"el artículo {p.IdArticulo} lleva IEPS por cuota y la póliza lo separa por tasa";
            }
            else
                ieps.Add(new ImpuestoTrasladado(tasaIeps, importeIeps));
        }

        // When the IVA or IEPS could not be separated, its amount is left out of importe and out
        // of the tax lists.
        return new RenglonVendido(p.IdArticulo, Math.Abs(p.Cantidad), importe, iva, ieps, costoUnitario,
            ClasificacionIvaVenta.DeRenglon(importeIva, exento, tasaIva));
    }

    /// <summary>Tolerancia: mínimo un peso, y un 2% del importe. Arriba de esto hay un problema real y
    /// va a revisión; bajo esto es redondeo y se asienta.</summary>
    public static decimal Tolerancia(decimal importe)
        => Math.Max(1.00m, Math.Round(0.02m * Math.Abs(importe), 2));

    /// <summary>Crédito que sigue vivo en el libro del cliente: los cargos hasta <paramref name="antesDe"/>
    /// inclusive, menos los abonos anteriores a esa fecha. Nunca negativo.</summary>
    public static decimal CreditoVivo(IEnumerable<MovimientoCuentaVenta> libro, DateTime antesDe)
    {
        decimal bolsa = 0m;
        foreach (MovimientoCuentaVenta m in libro ?? Enumerable.Empty<MovimientoCuentaVenta>())
        {
            // Zero and negative amounts are ignored in both directions.
            if (m.Monto <= 0m) continue;
            if (m.EsCargo == true)
            {
                // A charge dated exactly at antesDe counts, but a payment on that date does not. A
                // sale and its same-moment refund leave the credit alive.
                if (m.Fecha <= antesDe) bolsa += m.Monto;
            }
            else if (m.Fecha < antesDe) bolsa -= m.Monto;
        }

        return Math.Max(0m, R(bolsa));
    }

    /// <summary>
    /// A qué devolución toca un reintegro: el índice, dentro de <paramref name="inicios"/> (en el orden
    /// en que vienen), de la última cuyo arranque no pasa de <paramref name="momento"/>; <c>-1</c> si el
    /// reintegro es anterior a la primera.
    /// </summary>
    public static int DevolucionDelReintegro(IReadOnlyList<DateTime> inicios, DateTime momento)
    {
        int elegida = -1;
        for (int i = 0; i < (inicios?.Count ?? 0); i++)
        {
            // The scan stops at the first start later than momento. With starts out of order,
            // later entries are never looked at.
            if (inicios![i] > momento) break;
            elegida = i;
        }
        return elegida;
    }

    /// <summary>
    /// Qué hacer con la devolución según el estado contable de su venta: si la venta se canceló, nada
    /// que asentar por la devolución; si su ingreso aún no se contabiliza, espera a su venta; si no,
    /// se asienta, y se indica si el costo de la venta queda según su estado.</summary>
    public static (AccionDevolucion Accion, bool CostoQueda) Decidir(
        bool ventaCancelada, EstadoContable ingresoVenta, EstadoContable costoVenta)
    {
        // Cancellation is checked before pending, so a cancelled sale never waits.
        if (ventaCancelada || ingresoVenta == EstadoContable.CanceladoSinContabilizar)
            return (AccionDevolucion.VentaCancelada, false);
        if (ingresoVenta == EstadoContable.Pendiente)
            return (AccionDevolucion.EsperaSuVenta, false);
        // These cost states make CostoQueda true. Any other state of the sale's cost gives false.
        bool costoQueda = costoVenta is EstadoContable.SinMovimientos
            or EstadoContable.CanceladoSinContabilizar or EstadoContable.ReversaSinContabilizar;
        return (AccionDevolucion.Asentar, costoQueda);
    }

    /// <summary>
    /// Contraasiento de una venta cancelada: suma las partidas de la venta y las de sus devoluciones y
    /// las invierte.</summary>
    public static IReadOnlyList<PartidaIngreso> ContraDeCancelacion(
        IReadOnlyList<PartidaIngreso> venta,
        IEnumerable<IReadOnlyList<PartidaIngreso>> devoluciones)
    {
        var arboles = new List<IEnumerable<PartidaIngreso>> { venta ?? Array.Empty<PartidaIngreso>() };
        foreach (IReadOnlyList<PartidaIngreso> d in devoluciones ?? Enumerable.Empty<IReadOnlyList<PartidaIngreso>>())
            arboles.Add(d);
        // The sale and all its returns are summed first and then inverted as one. A null list of
        // returns leaves just the sale inverted.
        return ContabilizacionAutomatica.Invertir(ContabilizacionAutomatica.Sumar(arboles));
    }

    // ============================================================ la devolución en renglones

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Qué tanto de cada renglón del ticket de venta regresa el cliente: lo devuelto de cada artículo
    /// entre lo que se vendió de él, hasta 1. Las piezas que son componentes de un compuesto cuentan
    /// para el renglón del compuesto en la proporción de los componentes vendidos. Lo que no se
    /// encuentra en el ticket queda en cero.
    /// </summary>
    public static IReadOnlyList<decimal> Fracciones(DevolucionVentaContable d)
    {
        IReadOnlyList<RenglonVendido> venta = d.Venta ?? Array.Empty<RenglonVendido>();
        IReadOnlyList<PiezaDevuelta> piezas = d.Piezas ?? Array.Empty<PiezaDevuelta>();

        var f = new decimal[venta.Count];

        // Total devuelto por artículo del ticket; varias piezas del mismo artículo SUMAN.
        var porRenglon = new Dictionary<int, decimal>();
        // Pieces with no composite count directly against their own article. Repeated pieces of
        // the same article add up.
        foreach (PiezaDevuelta p in piezas.Where(p => p.IdCompuesto == null))
            porRenglon[p.IdArticulo] = porRenglon.TryGetValue(p.IdArticulo, out decimal cant) ? cant + p.Cantidad : p.Cantidad;
        foreach (int compuesto in piezas.Where(p => p.IdCompuesto is int).Select(p => p.IdCompuesto!.Value).Distinct())
        {
            decimal piezasCompuesto = piezas.Where(p => p.IdCompuesto == compuesto).Sum(p => p.Cantidad);
            decimal delCompuesto = (d.ComponentesVendidos ?? Array.Empty<ComponenteVendido>()).Where(x => x.IdCompuesto == compuesto).Sum(x => x.Cantidad);
            decimal delArticulo = venta.Where(v => v.IdArticulo == compuesto).Sum(v => v.Cantidad);
            if (delCompuesto > 0m && delArticulo > 0m)
                porRenglon[compuesto] = porRenglon.TryGetValue(compuesto, out decimal c) ? c + Math.Min(1m, piezasCompuesto / delCompuesto) * delArticulo : Math.Min(1m, piezasCompuesto / delCompuesto) * delArticulo;
        }

        foreach (KeyValuePair<int, decimal> kv in porRenglon)
        {
            var enTicket = Enumerable.Range(0, venta.Count).Where(i => venta[i].IdArticulo == kv.Key).ToList();
            decimal cantTicket = enTicket.Sum(i => venta[i].Cantidad);
            // An article that is not on the ticket, or has no quantity there, leaves its rows at
            // zero.
            if (cantTicket <= 0m) continue;
            // The same capped fraction goes to every ticket row of the article. Returning more
            // than was sold never reverses more than the rows hold.
            decimal fraccion = Math.Min(1m, kv.Value / cantTicket);
            foreach (int i in enTicket) f[i] = fraccion;
        }
        return f;
    }

    /// <summary>
    /// Arma el plan contable de la devolución: la reversión del ingreso y, despachada a otra
    /// función, la reversión del costo. Regresa el plan (<c>Falla</c> con el motivo si no hay a qué
    /// partir el monto o la póliza no cuadra).
    /// </summary>
    public static PlanPolizaDevolucion Construir(DevolucionVentaContable d, CuentasIngresos cuentas, CuentasCosto cuentasCosto)
    {
        var avisos = new List<string>();
        // A failure still carries the warnings gathered so far.
        PlanPolizaDevolucion Falla(string ef) => new PlanPolizaDevolucion(Array.Empty<PartidaIngreso>(), Array.Empty<PartidaIngreso>(), ef, avisos);

        if (d == null) return Falla("No se recibió la devolución.");
        if (cuentas == null) return Falla("No se recibió el catálogo de cuentas.");

        IReadOnlyList<RenglonVendido> venta = d.Venta ?? Array.Empty<RenglonVendido>();
        IReadOnlyList<decimal> fracciones = Fracciones(d);

        decimal baseTotal = 0m;
        decimal baseNeta = 0m;
        var clasesAprovechadas = new List<BaseClaseIva>();
        var ivaTot = new SortedDictionary<decimal, decimal>();
        var iepsTot = new SortedDictionary<decimal, decimal>();
        // No fraction found at all means the whole ticket's mix is used: every row counts with
        // fraction 1 in the loop below.
        bool totalPuro = fracciones.All(f => f == 0m);
        for (int i = 0; i < venta.Count; i++)
        {
            // When rows were located, rows with fraction zero are skipped entirely. They add
            // nothing to the base, the classes or the taxes.
            decimal f = totalPuro ? 1m : fracciones[i];
            if (f == 0m) continue;
            baseTotal += f * venta[i].Total;
            baseNeta += f * venta[i].Base;

            // Base clasificada: la misma fracción del renglón que ya se usa para bruto y tasas.
            if (venta[i].Clase != ClaseIvaVenta.Comun)
                clasesAprovechadas.Add(new BaseClaseIva(venta[i].Clase, f * venta[i].Base, 0m));

            foreach (ImpuestoTrasladado im in venta[i].Iva ?? Array.Empty<ImpuestoTrasladado>())
                ivaTot[im.Tasa] = (ivaTot.TryGetValue(im.Tasa, out decimal v0) ? v0 : 0m) + f * im.Importe;
            foreach (ImpuestoTrasladado im in venta[i].Ieps ?? Array.Empty<ImpuestoTrasladado>())
                iepsTot[im.Tasa] = (iepsTot.TryGetValue(im.Tasa, out decimal v0) ? v0 : 0m) + f * im.Importe;
        }

        var cobros = (d.Reintegros ?? Array.Empty<Cobro>()).Where(c => c.Importe != 0m).ToList();
        // Refunds of zero are dropped before summing. Refunds of opposite sign can net to zero,
        // and then only cost is posted.
        decimal devuelto = R(cobros.Sum(c => c.Importe));

        var partes = new List<PartidaIngreso>();
        bool sinTicket = SinTicket(d);
        if (devuelto != 0m)
        {
            // A refund with no base to split it by cannot be assigned to any rate and is refused.
            if (baseTotal <= 0m)
                return Falla(sinTicket
                    ? $"La devolución {d.Folio} (sin ticket) regresó {devuelto.ToString("N2", CultureInfo.InvariantCulture)} pero sus " +
                      $"renglones no traen el precio al que se le regresó cada pieza: no se sabe a qué tasa partirlo. Captúrela a mano."
                    : $"La devolución del ticket {d.FolioVenta} regresó {devuelto.ToString("N2", CultureInfo.InvariantCulture)} " +
                      $"pero ningún renglón del ticket con importe explica lo devuelto: no se sabe a qué tasa partirlo. Captúrela a mano.");
            if (totalPuro && !sinTicket)
                avisos.Add($"Devolución del ticket {d.FolioVenta}: lo que regresó no se encontró renglón por renglón en el ticket; se partió con la mezcla de tasas del ticket completo.");
            // The match against the refund applies only when the lines were located, or when there
            // is no ticket. When no line was found on a ticket, baseTotal is the whole ticket,
            // which cannot be compared with a partial refund, so only the warning on 271 is added.
            if (Math.Abs(R(baseTotal - devuelto)) > Tolerancia(devuelto) && (!totalPuro || sinTicket))
                return Falla(!sinTicket
                    ? $"Lo que regresó del ticket {d.FolioVenta} vale {R(baseTotal).ToString("N2", CultureInfo.InvariantCulture)} " +
                      $"según el ticket y al cliente se le regresaron {devuelto.ToString("N2", CultureInfo.InvariantCulture)}. " +
                      "Algún reintegro no se registró (o se registró de más): revise el corte y la cuenta del cliente de ese día. No se asienta para no descuadrar el IVA."
                    : $"Lo que regresó en la devolución {d.Folio} (sin ticket) vale {R(baseTotal).ToString("N2", CultureInfo.InvariantCulture)} " +
                      $"al precio capturado y al cliente se le regresaron {devuelto.ToString("N2", CultureInfo.InvariantCulture)}. " +
                      "Algún reintegro no se registró (o se registró de más): revise el corte y la cuenta del cliente de ese día. No se asienta para no descuadrar el IVA.");

            // Scales the ticket's taxes to what was actually refunded. With baseTotal 116.00, a
            // refund of 115.00 and IVA 16.00, kc ≈ 0.9914 and the IVA charged back is 15.86. The
            // guard on 265 keeps baseTotal above zero here.
            decimal kc = devuelto / baseTotal;
            var ivaC = ivaTot.ToDictionary(x => x.Key, x => R(x.Value * kc));
            var iepsC = iepsTot.ToDictionary(x => x.Key, x => R(x.Value * kc));

            var r = ReversaDeIngreso(d.IdDocumento, d.Folio, d.Fecha, d.IdTienda, d.IdCaja, devuelto,
                ivaC, iepsC, cobros, d.CreditoVivo, cuentas,
                ConceptoDevoluciones, ClasificacionIvaVenta.Escalar(clasesAprovechadas, kc));
            if (r.Falla.Length > 0) return Falla(r.Falla);
            partes.AddRange(r.Partidas);
        }

        // The cost part runs even when nothing was refunded. A return that gave back no money can
        // still post inventory.
        var cc = CostoQueRegresa(d, cuentasCosto);
        if (cc.Falla.Length > 0) return Falla(cc.Falla);
        IReadOnlyList<PartidaIngreso> partidasCosto = cc.Partidas;
        if (cc.CostoIncompleto)
            avisos.Add(sinTicket
                ? $"Devolución {d.Folio} (sin ticket): algún renglón no tenía costo en el almacén al registrarse; ese costo no regresa al inventario en la póliza."
                : $"Devolución del ticket {d.FolioVenta}: algún renglón no tiene costo congelado; ese costo no regresa al inventario en la póliza.");

        // This is reached only when there was neither money nor cost to post.
        if (partes.Count == 0 && partidasCosto.Count == 0)
            return Falla(MotivoNadaQueAsentar);

        return new PlanPolizaDevolucion(partes, partidasCosto, "", avisos);
    }

    // ============================================================ la reversión del asiento de ingreso

    /// <summary>
    /// Arma la reversión del asiento de ingreso: la parte de lo regresado a CLIENTES que cubre
    /// <paramref name="creditoVivo"/> se asienta como crédito del ticket, con su parte proporcional de
    /// IVA, IEPS y clases; el resto, con los demás cobros. Las partidas se suman, se invierten, y los
    /// cargos a las cuentas de ventas llevan <paramref name="conceptoCargo"/>.
    /// </summary>
    public static (IReadOnlyList<PartidaIngreso> Partidas, string Falla) ReversaDeIngreso(
        int idDocumento, string folio, DateTime fecha, int? idTienda, int? idCaja, decimal importe,
        IReadOnlyDictionary<decimal, decimal> ivaTot, IReadOnlyDictionary<decimal, decimal> iepsTot,
        IReadOnlyList<Cobro> reintegros, decimal creditoVivo, CuentasIngresos cuentas,
        string conceptoCargo, IReadOnlyList<BaseClaseIva> clases = null)
    {
        var vacias = Array.Empty<PartidaIngreso>();
        decimal importeRedondeado = R(importe);
        // A refund that rounds to zero produces no entries and no failure.
        if (importeRedondeado == 0m) return (vacias, "");

        var cobros = (reintegros ?? Array.Empty<Cobro>()).Where(c => c.Importe != 0m).ToList();

        // Lo regresado a CLIENTES, hasta el crédito que sigue vivo, baja como crédito del ticket.
        decimal deCaja = R(Math.Min(cobros.Where(c => c.Destino == DestinoCobro.Clientes).Sum(c => c.Importe), Math.Max(0m, creditoVivo)));
        var cobrosDoc = new List<Cobro>();
        // The cap is spent over the CLIENTES refunds in list order, so which refund gets cut
        // depends on that order.
        decimal porLimitarCliente = deCaja;
        foreach (Cobro c in cobros)
        {
            if (c.Destino == DestinoCobro.Clientes && porLimitarCliente > 0m)
            {
                decimal limitado = Math.Min(c.Importe, porLimitarCliente);
                porLimitarCliente -= limitado;
                // A CLIENTES refund larger than what is left to cap keeps only its excess for the
                // second document. One that is fully absorbed is dropped.
                if (c.Importe - limitado != 0m) cobrosDoc.Add(c with { Importe = c.Importe - limitado });
            }
            else cobrosDoc.Add(c);
        }

        // This is the share of the amount that cancels live credit. It is nonzero only when some
        // refund went to CLIENTES and creditoVivo is positive. The check on 323 keeps the divisor
        // from being zero.
        decimal kc = deCaja / importeRedondeado;

        var toCato = ivaTot.ToDictionary(x => x.Key, x => R(x.Value * kc));
        var toCato2 = iepsTot.ToDictionary(x => x.Key, x => R(x.Value * kc));

        var clasesD = ClasificacionIvaVenta.Escalar(clases, kc);
        var dePago = new List<IEnumerable<PartidaIngreso>>();
        if (deCaja > 0m)
        {
            PlanPolizaIngresos sobrePago = PolizaIngresosPlan.Construir(
                new[] { Documento(deCaja, toCato, toCato2, new[] { new Cobro(DestinoCobro.Clientes, deCaja, "Crédito del ticket", null, null) }, clasesD) },
                cuentas, AlcanceIngresos.TodoElPeriodo);
            if (!sobrePago.Emite) return (vacias, sobrePago.Motivo);
            dePago.Add(sobrePago.Partidas);
        }

        decimal porCliente = importeRedondeado - deCaja;
        if (porCliente != 0m)
        {
            // The remainder is the exact total minus the already rounded credit share, not a
            // second rounding of (1 − kc). This way the two documents add back to ivaTot and
            // iepsTot to the cent.
            var ivaSobre = ivaTot.ToDictionary(x => x.Key, x => x.Value - (toCato.TryGetValue(x.Key, out decimal v0) ? v0 : 0m));
            var iepsSobre = iepsTot.ToDictionary(x => x.Key, x => x.Value - (toCato2.TryGetValue(x.Key, out decimal v0) ? v0 : 0m));
            var clasesSobre = ClasificacionIvaVenta.Restar(clases, clasesD);
            PlanPolizaIngresos cliente = PolizaIngresosPlan.Construir(
                new[] { Documento(porCliente, ivaSobre, iepsSobre, cobrosDoc, clasesSobre) },
                cuentas with { IvaNoCobradoPorTasa = null }, AlcanceIngresos.TodoElPeriodo);
            if (!cliente.Emite) return (vacias, cliente.Motivo);
            dePago.Add(cliente.Partidas);
        }

        var partidas = new List<PartidaIngreso>();
        foreach (PartidaIngreso p in ContabilizacionAutomatica.Invertir(ContabilizacionAutomatica.Sumar(dePago)))
        {
            // After inversion, only the debits to the three sales accounts get the return concept,
            // plus the rate suffix. Credits and other accounts keep the concept that
            // PolizaIngresosPlan gave them.
            string concepto = p.Cargo == 0m ? p.Concepto
                : p.Cuenta == cuentas.Ventas ? conceptoCargo
                : p.Cuenta == cuentas.VentasTasa0 ? conceptoCargo + " a tasa 0%"
                : p.Cuenta == cuentas.VentasExentas ? conceptoCargo + " exentas"
                : p.Concepto;
            partidas.Add(new PartidaIngreso(p.Cuenta, concepto, p.Cargo, p.Abono));
        }

        return (partidas, "");

        // Documento de ingreso del monto dado: los impuestos en cero no entran y la base es el monto sin ellos.
        DocumentoIngreso Documento(decimal monto, IReadOnlyDictionary<decimal, decimal> ivaD, IReadOnlyDictionary<decimal, decimal> iepsD,
            IReadOnlyList<Cobro> cobrosD, IReadOnlyList<BaseClaseIva> clasesDoc)
        {
            // Zero tax amounts are left out, and the document base is the amount minus the taxes
            // kept. For example, 116.00 with IVA 16.00 gives a base of 100.00.
            List<ImpuestoTrasladado> iva = ivaD.Where(x => x.Value != 0m).Select(x => new ImpuestoTrasladado(x.Key, x.Value)).ToList();
            List<ImpuestoTrasladado> ieps = iepsD.Where(x => x.Value != 0m).Select(x => new ImpuestoTrasladado(x.Key, x.Value)).ToList();
            return new DocumentoIngreso(idDocumento, folio, fecha, false, false,
                monto - iva.Sum(x => x.Importe) - ieps.Sum(x => x.Importe), 0m,
                iva, ieps, cobrosD, idTienda, idCaja, null, 0m, null, clasesDoc);
        }
    }

    // ============================================================ la reversión del costo

    /// <summary>
    /// El costo que regresa al inventario y se le quita a costo de ventas: DEBE en la cuenta de
    /// inventario (la del almacén, si la tiene) y HABER en la de costo de ventas, por la fracción
    /// devuelta de cada renglón a su costo unitario. Un renglón sin costo marca el costo como
    /// incompleto.
    /// </summary>
    public static (IReadOnlyList<PartidaIngreso> Partidas, bool CostoIncompleto, string Falla) CostoQueRegresa(DevolucionVentaContable d, CuentasCosto cuentasCosto)
    {
        IReadOnlyList<RenglonVendido> venta = d.Venta ?? Array.Empty<RenglonVendido>();
        IReadOnlyList<decimal> fracciones = Fracciones(d);
        var partidas = new List<PartidaIngreso>();
        decimal costo = 0m;
        bool incompleto = false;
        for (int i = 0; i < venta.Count; i++)
        {
            // Rows with fraction zero neither add cost nor mark it incomplete.
            if (fracciones[i] == 0m) continue;
            if (venta[i].CostoUnitario is decimal cos) costo += fracciones[i] * venta[i].Cantidad * cos;
            else incompleto = true;
        }
        // El total se redondea una sola vez.
        costo = R(costo);

        if (costo != 0m)
        {
            // The accounts are required only when there is cost to post. A zero cost passes with
            // no accounts at all.
            if (cuentasCosto == null || string.IsNullOrWhiteSpace(cuentasCosto.Inventarios) || string.IsNullOrWhiteSpace(cuentasCosto.CostoDeVentas))
                return (Array.Empty<PartidaIngreso>(), incompleto, "Falta la cuenta contable de Inventarios o de Costo de ventas. Captúrela en el catálogo.");
            // Cuenta de inventario por almacén; si no la tiene capturada, sale la general.
            string cuentaInv = d.IdAlmacen is int a && cuentasCosto.InventarioPorAlmacen != null
                && cuentasCosto.InventarioPorAlmacen.TryGetValue(a, out string porAlmacen) && !string.IsNullOrWhiteSpace(porAlmacen)
                ? porAlmacen : cuentasCosto.Inventarios;
            partidas.Add(new PartidaIngreso(cuentaInv, ConceptoInventario, costo, 0m));
            partidas.Add(new PartidaIngreso(cuentasCosto.CostoDeVentas, ConceptoCosto, 0m, costo));
        }

        return (partidas, incompleto, "");
    }
}
