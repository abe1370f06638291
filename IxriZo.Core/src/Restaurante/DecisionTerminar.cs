namespace IxriZo.Core.Restaurante;

/// <summary>Qué toca al terminar la comanda con lo que quedó sin enviar a cocina.</summary>
public enum DecisionTerminar
{
    /// <summary>No queda nada pendiente.</summary>
    Nada,
    /// <summary>Se ofrece mandar lo llamado.</summary>
    PreguntarEnviarPendientes,
    /// <summary>Se pregunta si se mandan todos los tiempos retenidos.</summary>
    PreguntarEnviarTodosLosTiempos,
}
