namespace IxriZo.Bancario;

/// <summary>Qué hace la ventana de espera de la terminal: cobrar, cancelar o reimprimir el voucher.</summary>
public enum OperacionTerminalModal
{
    Venta,
    Cancelacion,
    Reimpresion
}
