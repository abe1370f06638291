namespace IxriZo.Core.Etiquetas;

/// <summary>Un artículo a etiquetar con sus copias; <see cref="VariasTallas"/> avisa que sus etiquetas salen iguales aunque sean tallas distintas.</summary>
public readonly record struct RenglonEtiquetas(
    int IdArticulo,
    string Clave,
    string Nombre,
    int Copias,
    bool VariasTallas);
