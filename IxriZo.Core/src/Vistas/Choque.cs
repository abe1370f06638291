namespace IxriZo.Core.Vistas;

/// <summary>Describe un choque con un renglón del menú.</summary>
public sealed record Choque(ClaseChoque Clase, RenglonMenu Renglon);
