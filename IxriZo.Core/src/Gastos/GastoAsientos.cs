namespace IxriZo.Core.Gastos;

/// <summary>Los datos de un gasto que se va a grabar: sus importes, su forma de pago y su categoría.</summary>
public sealed class GastoEntrada
{
    /// <summary>El total del gasto.</summary>
    public decimal Total { get; init; }

    /// <summary>El IVA del gasto; 0 si la compra no lo lleva.</summary>
    public decimal Iva { get; init; }

    /// <summary>La forma de pago del gasto.</summary>
    public FormaPagoGasto Pago { get; init; }

    /// <summary>Si la caja del gasto tiene un corte abierto.</summary>
    public bool HayCajaAbierta { get; init; }

    /// <summary>El proveedor del gasto, si lo hay.</summary>
    public int? IdProveedor { get; init; }

    /// <summary>El IVA retenido del gasto, en pesos.</summary>
    public decimal IvaRetenido { get; init; }

    /// <summary>El ISR retenido del gasto, en pesos.</summary>
    public decimal IsrRetenido { get; init; }

    /// <summary>Los impuestos locales retenidos del gasto (ISH...), en pesos.</summary>
    public decimal LocalRetenido { get; init; }

    /// <summary>El tipo de operación para las retenciones del gasto; null si no lo tiene.</summary>
    public string TipoOperacionDiot { get; init; }

    /// <summary>Si la categoría del gasto afecta la utilidad; verdadero si no se indica.</summary>
    public bool CategoriaAfectaUtilidad { get; init; } = true;
}

/// <summary>Los movimientos que genera un gasto: en la caja, en la cuenta por pagar al proveedor y en el libro.</summary>
public sealed class GastoAsientos
{
    /// <summary>Por qué el gasto no se puede grabar; null si se puede.</summary>
    public string? Rechazo { get; init; }

    /// <summary>Si el gasto se puede grabar.</summary>
    public bool EsValido => Rechazo is null;

    /// <summary>El tipo de movimiento de caja del gasto.</summary>
    public string TipoMovimientoCaja { get; init; } = string.Empty;

    /// <summary>Si el gasto mueve la caja.</summary>
    public bool AsientaCaja { get; init; }

    /// <summary>El monto del movimiento de caja.</summary>
    public decimal MontoCaja { get; init; }

    /// <summary>Si el gasto deja una cuenta por pagar al proveedor.</summary>
    public bool AsientaCxp { get; init; }

    /// <summary>El monto de la cuenta por pagar al proveedor.</summary>
    public decimal MontoCxp { get; init; }

    /// <summary>El total del gasto que se lleva al libro.</summary>
    public decimal MontoLibro { get; init; }

    /// <summary>El IVA retenido del gasto, en pesos; 0 si la compra no lo lleva.</summary>
    public decimal IvaRetenido { get; init; }

    /// <summary>El ISR retenido del gasto, en pesos; 0 si la compra no lo lleva.</summary>
    public decimal IsrRetenido { get; init; }

    /// <summary>Los impuestos locales retenidos del gasto, en pesos; 0 si la compra no los lleva.</summary>
    public decimal LocalRetenido { get; init; }

    /// <summary>Lo que el gasto saca del efectivo: el total del libro menos el IVA, el ISR y los locales retenidos.</summary>
    public decimal MontoPagado => MontoLibro - IvaRetenido - IsrRetenido - LocalRetenido;

    /// <summary>Si el gasto afecta la utilidad.</summary>
    public bool AfectaUtilidad { get; init; }

    /// <summary>El concepto de la cuenta por pagar.</summary>
    public string ConceptoCxp { get; init; } = string.Empty;
}
