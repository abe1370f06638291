namespace IxriZo.Core.Restaurante;

/// <summary>Forma de la mesa en el plano (se guarda como número).</summary>
public enum FormaMesa
{
    Rectangular = 1,
    Redonda = 2,
    Cuadrada = 3,
    /// <summary>Barra o desayunador.</summary>
    Barra = 4,
}
