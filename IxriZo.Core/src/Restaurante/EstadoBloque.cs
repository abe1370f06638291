namespace IxriZo.Core.Restaurante;

/// <summary>Cómo se leyó un bloque del reporte del mesero.</summary>
public enum EstadoBloque
{
    /// <summary>El bloque no aplica y no se imprime.</summary>
    NoLegible,
    /// <summary>Se leyó bien.</summary>
    Legible,
    /// <summary>Falló la lectura: se imprime el aviso.</summary>
    NoSePudoLeer,
}
