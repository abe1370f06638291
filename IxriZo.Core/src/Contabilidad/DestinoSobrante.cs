namespace IxriZo.Core.Contabilidad;

/// <summary>Cómo se aclara un sobrante de caja: es de la tienda o se devuelve a su dueño.</summary>
public enum DestinoSobrante
{
    /// <summary>Aclarado: es de la tienda (otros productos).</summary>
    Aclarado,
    /// <summary>Se devuelve a su dueño.</summary>
    DevueltoASuDueno,
    DeLaTienda = Aclarado
}
