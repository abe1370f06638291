namespace IxriZo.Core.Restaurante;

/// <summary>Por qué nivel del catálogo se agrupan los botones de la comanda.</summary>
public enum AgrupadorComanda
{
    Categorias,
    Familias,
    Subfamilias,
}
