namespace IxriZo.Restaurante;

/// <summary>Qué parte de lo pendiente se manda a cocina.</summary>
public enum AlcanceEnvioCocina
{
    /// <summary>«Enviar»: hasta el tiempo llamado.</summary>
    TiemposLlamados,
    /// <summary>Solo el siguiente tiempo con pendientes.</summary>
    SiguienteTiempo,
    /// <summary>Todos los tiempos, hasta el más tardío.</summary>
    TodosLosTiempos,
}
