namespace IxriZo.Contabilidad;

/// <summary>Qué hace la balanza con la póliza de cierre del ejercicio.</summary>
public enum CierreEnBalanza
{
    /// <summary>Corte puro: todos los movimientos, también los de cierre.</summary>
    Incluir,

    /// <summary>Sin la póliza de cierre (estados financieros, impuestos).</summary>
    Excluir,

    /// <summary>Todo lo demás como saldo inicial y solo el cierre como movimiento.</summary>
    SoloCierre,
}
