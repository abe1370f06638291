namespace IxriZo.Core.Restaurante;

/// <summary>Color del tiempo de preparación frente a su meta.</summary>
public enum SemaforoPreparacion
{
    /// <summary>No hay meta con qué comparar.</summary>
    SinMeta,
    /// <summary>Dentro del tiempo.</summary>
    Buena,
    /// <summary>Pasó el umbral ámbar.</summary>
    Atencion,
    /// <summary>Pasó el umbral rojo.</summary>
    Mala,
}
