namespace IxriZo.Core.Inventario;

/// <summary>Cómo quedó el plan del traspaso por artículo genérico.</summary>
public enum ResultadoTraspasoGenerico
{
    /// <summary>Todo lo escaneado entra.</summary>
    Ok,
    /// <summary>Algo se descartó o se recortó.</summary>
    Parcial,
    /// <summary>No quedó ningún renglón.</summary>
    NadaQueMandar,
    /// <summary>Apagado o sin artículo genérico o categoría.</summary>
    SinConfiguracion,
    /// <summary>Origen y destino son el mismo.</summary>
    AlmacenInvalido,
    /// <summary>Ninguna categoría ligada sale de ese almacén.</summary>
    OrigenNoPermitido,
}
