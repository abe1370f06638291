using System;
using System.Collections.Generic;

namespace IxriZo.Core.Gastos;

/// <summary>Decisiones combinadas del gasto fiscal que quedaban repartidas entre
/// Presupuesto, Dinero y la pantalla de Gastos.</summary>
public static class GastoPlan
{
    /// <summary>Tipos que el corte de caja reconoce para no descuadrar.</summary>
    public static readonly IReadOnlyList<string> TiposQueElCorteReconoce = new[]
    {
        TipoRetiro, TipoIncremento, "Devuelto"
    };

    /// <summary>
    /// Only this type and TipoIncremento are emitted by the plans below; a new cash movement type
    /// must also be added to TiposQueElCorteReconoce or the cash count will not recognise it.
    /// </summary>
    public const string TipoRetiro = "Retiro";
    public const string TipoIncremento = "Incremento";
    public const string ConceptoCargoProveedor = "OtrosCargos";
    public const string ConceptoAbonoProveedor = "OtrosAbonos";
    public const string TipoHonorarios = "03";
    public const string TipoArrendamiento = "06";

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "retiro" is not recognised; null, empty and
    /// whitespace are rejected.
    /// </summary>
    public static bool TipoReconocidoPorElCorte(string? tipo)
    {
        if (string.IsNullOrWhiteSpace(tipo)) return false;
        foreach (var reconocido in TiposQueElCorteReconoce)
        {
            if (string.Equals(reconocido, tipo, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Decide qué asientos deja un gasto ya guardado.</summary>
    public static GastoAsientos Planear(GastoEntrada e)
    {
        if (e is null) return new GastoAsientos { Rechazo = "No hay datos del gasto." };
        if (e.Total <= 0m) return new GastoAsientos { Rechazo = "El importe del gasto debe ser mayor a cero." };
        if (e.Iva < 0m || e.Iva > e.Total) return new GastoAsientos { Rechazo = "El IVA del gasto no puede ser negativo ni mayor al total." };

        // Retenciones del pagador: cuelgan del gasto.
        if (e.IvaRetenido < 0m) return new GastoAsientos { Rechazo = "La retención de IVA no puede ser negativa." };
        if (e.IvaRetenido > 0m)
        {
            // IVA withheld cannot exceed the IVA charged. Example: IVA 160 allows at most 160
            // withheld.
            if (e.IvaRetenido > e.Iva)
                return new GastoAsientos { Rechazo = "La retención de IVA no puede ser mayor que el IVA del gasto." };
            if (e.IdProveedor is not > 0)
                return new GastoAsientos { Rechazo = "La retención de IVA necesita el proveedor: la DIOT la declara con su RFC y a él se le entrega la constancia de la retención." };
        }
        if (e.IsrRetenido < 0m) return new GastoAsientos { Rechazo = "La retención de ISR no puede ser negativa." };
        if (e.IsrRetenido > 0m)
        {
            // ISR is checked against the amount before IVA. Example: total 1160 with IVA 160
            // allows at most 1000.
            if (e.IsrRetenido > e.Total - e.Iva)
                return new GastoAsientos { Rechazo = "La retención de ISR no puede ser mayor que el importe del gasto sin IVA." };
            if (e.IdProveedor is not > 0)
                return new GastoAsientos { Rechazo = "La retención de ISR necesita el proveedor: a él se le entrega la constancia de la retención." };
        }
        if (e.LocalRetenido < 0m) return new GastoAsientos { Rechazo = "La retención de impuestos locales no puede ser negativa." };
        if (e.LocalRetenido > 0m)
        {
            // ISR and local withholdings share the same pre-IVA ceiling, so their sum is checked
            // together.
            if (e.IsrRetenido + e.LocalRetenido > e.Total - e.Iva)
                return new GastoAsientos { Rechazo = "Las retenciones de ISR e impuestos locales no pueden ser mayores que el importe del gasto sin IVA." };
            if (e.IdProveedor is not > 0)
                return new GastoAsientos { Rechazo = "La retención de impuestos locales necesita el proveedor: a él se le entrega la constancia de la retención." };
        }
        // At least something must remain payable after all withholdings. Example: 1160 − 106.67 −
        // 100 = 953.33 is accepted.
        if (e.Total - e.IvaRetenido - e.IsrRetenido - e.LocalRetenido <= 0m)
            return new GastoAsientos { Rechazo = "Con las retenciones capturadas no queda nada que pagarle al proveedor." };

        // Credit needs a supplier because the payable is recorded against one.
        if (e.Pago == FormaPagoGasto.Credito && e.IdProveedor is not > 0)
            return new GastoAsientos { Rechazo = "Un gasto a crédito necesita proveedor: es a quién se le queda debiendo." };

        // Cash from the till needs an open cash session to charge the withdrawal to.
        if (e.Pago == FormaPagoGasto.EfectivoCaja && !e.HayCajaAbierta)
            return new GastoAsientos { Rechazo = "No hay una caja abierta a la que cargar la salida de efectivo. Habilite la caja, o registre el gasto con otra forma de pago." };

        var sale = e.Pago == FormaPagoGasto.EfectivoCaja;
        var aCredito = e.Pago == FormaPagoGasto.Credito;
        // La salida de caja y las cuentas por pagar son el total MENOS las retenciones;
        // el libro lleva el total.
        decimal montoCaja = e.Total - e.IvaRetenido - e.IsrRetenido - e.LocalRetenido;

        // Cash and payable entries are mutually exclusive by payment method; other methods only
        // reach the ledger. Withholdings pass through so the cancellation can reverse them.
        return new GastoAsientos
        {
            AsientaCaja = sale,
            TipoMovimientoCaja = sale ? TipoRetiro : string.Empty,
            MontoCaja = sale ? montoCaja : 0m,
            AsientaCxp = aCredito,
            MontoCxp = aCredito ? montoCaja : 0m,
            ConceptoCxp = aCredito ? ConceptoCargoProveedor : string.Empty,
            MontoLibro = e.Total,
            IvaRetenido = e.IvaRetenido,
            IsrRetenido = e.IsrRetenido,
            LocalRetenido = e.LocalRetenido,
            AfectaUtilidad = e.CategoriaAfectaUtilidad,
        };
    }

    /// <summary>Qué asientos deja cancelar un gasto guardado: exactamente los de su alta, al revés.</summary>
    public static GastoAsientos PlanearCancelacion(decimal total, bool asentoCaja, bool asentoCxp,
        decimal ivaRetenido = 0m, decimal isrRetenido = 0m, decimal localRetenido = 0m)
    {
        if (total <= 0m) return new GastoAsientos { Rechazo = "El gasto a cancelar no tiene importe." };
        // Withholdings are clamped in order IVA, ISR, local so their sum never exceeds the total
        // and the reversed amount never goes negative, even with bad stored data.
        decimal retIva = Math.Max(0m, Math.Min(ivaRetenido, total));
        decimal retIsr = Math.Max(0m, Math.Min(isrRetenido, total - retIva));
        decimal retLocal = Math.Max(0m, Math.Min(localRetenido, total - retIva - retIsr));

        // The cancellation is the mirror of the original entry: a deposit instead of a withdrawal,
        // and a supplier credit instead of a charge. It uses the same net-of-withholding amount.
        return new GastoAsientos
        {
            AsientaCaja = asentoCaja,
            TipoMovimientoCaja = asentoCaja ? TipoIncremento : string.Empty,
            MontoCaja = asentoCaja ? total - retIva - retIsr - retLocal : 0m,
            AsientaCxp = asentoCxp,
            MontoCxp = asentoCxp ? total - retIva - retIsr - retLocal : 0m,
            ConceptoCxp = asentoCxp ? ConceptoAbonoProveedor : string.Empty,
            MontoLibro = total,
            IvaRetenido = retIva,
            IsrRetenido = retIsr,
            LocalRetenido = retLocal,
            // Cancelar un gasto lo saca de la utilidad.
            AfectaUtilidad = false,
        };
    }

    /// <summary>Salida neta de caja que dejan el alta y la cancelación juntas. La cancelación de un
    /// gasto pagado en efectivo la devuelve entera, y por eso ese neto es cero.</summary>
    public static decimal NetoCaja(GastoAsientos alta, GastoAsientos cancelacion)
    {
        // Only a withdrawal counts as cash out, and only an increment counts as cash in. Example:
        // 953.33 out plus 953.33 back gives 0.
        decimal salida = alta.AsientaCaja && alta.TipoMovimientoCaja == TipoRetiro ? alta.MontoCaja : 0m;
        decimal entrada = cancelacion.AsientaCaja && cancelacion.TipoMovimientoCaja == TipoIncremento
            ? cancelacion.MontoCaja
            : 0m;
        return entrada - salida;
    }

    /// <summary>Saldo neto que dejan el alta y la cancelación en las cuentas por pagar.</summary>
    public static decimal NetoCxp(GastoAsientos alta, GastoAsientos cancelacion)
    {
        // A zero result means the payable charge was fully credited back by the cancellation.
        decimal cargo = alta.AsientaCxp ? alta.MontoCxp : 0m;
        decimal abono = cancelacion.AsientaCxp ? cancelacion.MontoCxp : 0m;
        return cargo - abono;
    }

    // ───────── La utilidad bruta menos los gastos reales ──────

    /// <summary>Un gasto como se lo contabilizan a la utilidad.</summary>
    public readonly struct GastoRegistrado
    {
        public string Categoria { get; }
        public decimal Total { get; }
        /// <summary>Lo que dice la categoría: si sus gastos entran en la utilidad.</summary>
        public bool AfectaUtilidad { get; }
        /// <summary>Lo que dice el registro del gasto mismo: un gasto cancelado queda inactivo.</summary>
        public bool Activo { get; }

        public GastoRegistrado(string categoria, decimal total, bool afectaUtilidad = true, bool activo = true)
        {
            // A null category becomes empty, so PorCategoria groups it under «Sin categoría».
            Categoria = categoria ?? string.Empty;
            Total = total;
            AfectaUtilidad = afectaUtilidad;
            Activo = activo;
        }
    }

    /// <summary>¿Este gasto entra en la utilidad? Solo si está activo y su categoría afecta la utilidad.</summary>
    public static bool EntraEnUtilidad(GastoRegistrado g) => g.Activo && g.AfectaUtilidad;

    /// <summary>Todo el gasto que entra en la utilidad y se le resta al bruto.</summary>
    public static decimal TotalQueResta(IEnumerable<GastoRegistrado>? gastos)
    {
        // A null sequence counts as no expenses rather than an error.
        decimal total = 0m;
        if (gastos is null) return 0m;
        foreach (var g in gastos)
            if (EntraEnUtilidad(g)) total += g.Total;
        return total;
    }

    /// <summary>Los gastos de la utilidad, agrupados como se muestran: la categoría sin nombre
    /// es «Sin categoría», y las claves que solo difieren en mayúsculas/minúsculas son la misma
    /// categoría.</summary>
    public static IReadOnlyDictionary<string, decimal> PorCategoria(IEnumerable<GastoRegistrado>? gastos)
    {
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (gastos is null) return map;
        foreach (var g in gastos)
        {
            if (!EntraEnUtilidad(g)) continue;
            // Names are trimmed before grouping, so " Renta" and "renta" fall in one bucket. The
            // key shown is the spelling seen first.
            string cat = string.IsNullOrWhiteSpace(g.Categoria) ? "Sin categoría" : g.Categoria.Trim();
            map[cat] = (map.TryGetValue(cat, out decimal acc) ? acc : 0m) + g.Total;
        }
        return map;
    }

    /// <summary>La utilidad bruta menos los gastos que entran en la utilidad.</summary>
    public static decimal UtilidadNeta(decimal utilidadBruta, IEnumerable<GastoRegistrado>? gastos)
        => utilidadBruta - TotalQueResta(gastos);

    /// <summary>El margen neto sobre el total vendido, en porcentaje con dos decimales.</summary>
    public static decimal MargenNetoPct(decimal totalVendido, decimal utilidadNeta)
        => totalVendido == 0m ? 0m : Math.Round(utilidadNeta / totalVendido * 100m, 2, MidpointRounding.AwayFromZero);
}
