namespace IxriZo.Core.Clientes;

/// <summary>De dónde sale la lista de precios del cliente.</summary>
public enum OrigenListaCliente
{
    SinLista,
    Ficha,
    Asignacion,
}
