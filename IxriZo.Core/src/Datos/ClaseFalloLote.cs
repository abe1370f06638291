namespace IxriZo.Core.Datos;

/// <summary>Cómo terminó un lote de un script que falló.</summary>
public enum ClaseFalloLote
{
    /// <summary>No se pudo abrir la conexión: el lote no se ejecutó y la corrida se detiene.</summary>
    SinConexion,
    /// <summary>El lote excedió su tiempo de espera.</summary>
    TiempoAgotado,
    /// <summary>Lo que crea el lote ya existe en la base: cuenta como omitido.</summary>
    Ignorable,
    /// <summary>Cualquier otro error.</summary>
    Inesperado,
}
