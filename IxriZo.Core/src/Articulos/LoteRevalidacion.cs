namespace IxriZo.Core.Articulos;

/// <summary>El lote de una pasada: los artículos que se cotejan con la base y los que se desalojan.</summary>
public readonly record struct LoteRevalidacion(System.Collections.Generic.IReadOnlyList<int> Revalidar, System.Collections.Generic.IReadOnlyList<int> Desalojar);
