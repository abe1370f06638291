namespace IxriZo.Core.Lavanderia;

/// <summary>Anticipo (apartado) de una orden: forma de pago, monto y si sigue vigente.</summary>
public readonly struct AnticipoOrden
{
    /// <summary>Folio de la línea de anticipo en la orden. 0 = todavía no guardado.</summary>
    public int Id { get; }
    /// <summary>Forma de pago con que se cobró el anticipo.</summary>
    public int IdFormaPago { get; }
    /// <summary>Monto cobrado al dejar el anticipo.</summary>
    public decimal Monto { get; }
    /// <summary>True = vigente; false = ya aplicado.</summary>
    public bool Activo { get; }

    /// <param name="id">Folio de la línea de anticipo; 0 = todavía no guardado.</param>
    /// <param name="idFormaPago">Forma de pago con que se cobró el anticipo.</param>
    /// <param name="monto">Monto cobrado.</param>
    /// <param name="activo">True = vigente; false = ya aplicado.</param>
    public AnticipoOrden(int id, int idFormaPago, decimal monto, bool activo = true)
    {
        // Id 0 marks a deposit line not yet saved; activo defaults to true, so a new deposit
        // starts as still pending to apply.
        Id = id;
        IdFormaPago = idFormaPago;
        Monto = monto;
        Activo = activo;
    }
}
