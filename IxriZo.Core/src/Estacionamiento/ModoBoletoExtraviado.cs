namespace IxriZo.Core.Estacionamiento;

/// <summary>Cómo se cobra un boleto extraviado (se guarda como número).</summary>
public enum ModoBoletoExtraviado
{
    /// <summary>Se cobra el importe fijo y ya.</summary>
    TarifaFija = 1,
    /// <summary>El mayor entre el tiempo real y el importe fijo.</summary>
    Mayor = 2,
    /// <summary>El tiempo real más el importe fijo.</summary>
    TiempoMasCargo = 3,
}
