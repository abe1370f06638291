namespace IxriZo.Core.Documentos;

/// <summary>La naturaleza de una forma de pago.</summary>
public enum NaturalezaPago
{
    Otra,
    Efectivo,
    Tarjeta,
    Transferencia,
    Cheque,
    CreditoCliente,
    CreditoProveedor,
    Monedero,
    Puntos,
    Anticipo,
    Plataforma,
}
