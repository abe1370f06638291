namespace IxriZo.Core.Inventario;

/// <summary>
/// Una categoría ligada al artículo genérico, con el almacén desde el que se convierte
/// (<c>null</c>: desde cualquiera).
/// </summary>
public readonly record struct CategoriaLigada(
    int IdCategoria,
    int? IdAlmacenOrigen,
    string NombreCategoria,
    string NombreAlmacen)
{
    /// <summary>La liga sólo se convierte desde un almacén.</summary>
    public bool Restringida => IdAlmacenOrigen.HasValue;

    /// <summary>La liga admite convertir desde <paramref name="idAlmacen"/>.</summary>
    public bool PermiteOrigen(int idAlmacen) => !Restringida || IdAlmacenOrigen == idAlmacen;
}
