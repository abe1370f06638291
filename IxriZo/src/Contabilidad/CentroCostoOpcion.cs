namespace IxriZo.Contabilidad;

/// <summary>
/// Un centro de costo ofrecido para elegir, con la tienda a la que pertenece.
/// </summary>
public sealed record CentroCostoOpcion(int IdCentroCosto, string Clave, string Nombre, int? IdTienda, bool Activo)
{
    /// <summary>
    /// Inactive options stay listed but are marked with a suffix, e.g. "A01 — Norte (inactivo)".
    /// </summary>
    public string Etiqueta => Clave + " — " + Nombre + (Activo ? "" : " (inactivo)");
}
