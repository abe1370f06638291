namespace IxriZo.Core.Recargas;

/// <summary>Si lo que se cobra es una recarga de tiempo aire o el pago de un servicio.</summary>
public enum CategoriaRecarga
{
    Recarga,
    Servicio,
    /// <summary>Ni recarga ni servicio (tarjetas de regalo, PINs digitales): cobra la comisión de "otro".</summary>
    Otro,
}
