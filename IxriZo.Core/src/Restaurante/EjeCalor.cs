namespace IxriZo.Core.Restaurante;

/// <summary>Qué va en las columnas del mapa de calor de mesas.</summary>
public enum EjeCalor
{
    Hora,
    DiaSemana,
    Categoria,
}
