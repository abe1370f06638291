namespace IxriZo.Bancario;

/// <summary>Por dónde va el cobro con tarjeta: sin terminal, NetPay configurado en el INI o la terminal del proveedor activo.</summary>
public enum RutaCobroTerminal
{
    Ninguna,
    NetPayDelIni,
    Terminal
}
