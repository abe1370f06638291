namespace IxriZo.Restaurante;

/// <summary>
/// Una categoría del catálogo para la pantalla de ruteo.
/// </summary>
internal readonly record struct CategoriaRuteo(
    int IdCategoria, string Nombre, bool Activa);

/// <summary>
/// Artículo para la pantalla de ruteo.
/// </summary>
internal readonly record struct ArticuloRuteo(
    int IdArticulo, string Clave, string Nombre, int IdCategoria, int? PuntoTodas);
