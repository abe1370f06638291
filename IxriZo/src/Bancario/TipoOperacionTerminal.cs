namespace IxriZo.Bancario;

/// <summary>Operación hecha en la terminal bancaria; se guarda en mayúsculas en la bitácora de transacciones.</summary>
public enum TipoOperacionTerminal
{
    Venta,
    Cancelacion,
    Devolucion
}
