namespace IxriZo.Core.Cobranza;

/// <summary>Si el texto de búsqueda sirve para buscar una compra.</summary>
public enum CalidadBusqueda
{
    Vacia,
    Relleno,
    Corta,
    Buena,
}
