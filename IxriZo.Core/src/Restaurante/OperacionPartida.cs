namespace IxriZo.Core.Restaurante;

/// <summary>Qué se le hace a una partida de la comanda (para pedir el motivo).</summary>
public enum OperacionPartida
{
    Cancelar,
    Eliminar,
    /// <summary>Devolver un platillo ya entregado.</summary>
    Devolver,
}
