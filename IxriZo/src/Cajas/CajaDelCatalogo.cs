namespace IxriZo.Cajas;

/// <summary>
/// Una caja registrada en el catálogo de la empresa (dbo.IxriZoCaja), ligada a una tienda.
///
/// Los valores llegan del backend, que ya trae materializado el número y el nombre de la
/// tienda: el POS acepta varias versiones del contrato de cajas y no debe interpretarlo.
/// </summary>
/// <param name="IdCaja">Identificador de la caja en el catálogo.</param>
/// <param name="Numero">Número de caja.</param>
/// <param name="Descripcion">Descripción de la caja, sin normalizar. Quien presenta aplica <see cref="Nombre"/>.</param>
/// <param name="IdTienda">Tienda de la caja. <see langword="null"/> cuando el catálogo no trae las tiendas.</param>
/// <param name="Tienda">Nombre legible de la tienda, o <see langword="null"/> si no se pudo resolver.</param>
/// <param name="Activa">Si la caja está habilitada en el catálogo.</param>
/// <param name="IdAlmacen">Almacén donde registra el stock esta caja. <see langword="null"/> cuando el catálogo no lo guarda.</param>
/// <param name="TiendaDelAlmacen">Tienda a la que pertenece ese almacén. <see langword="null"/> si el catálogo no la trae.</param>
/// <param name="PermiteAlmacenOtraTienda">Señal de política trasladada al POS, sin interpretación local.</param>
public sealed record CajaDelCatalogo(int IdCaja, int Numero, string Descripcion, int? IdTienda, string Tienda,
    bool Activa, int? IdAlmacen = null, int? TiendaDelAlmacen = null, bool PermiteAlmacenOtraTienda = false)
{
    /// <summary>Nombre para presentar: <c>Caja {Numero}</c>, con descripción si aporta algo más.</summary>
    public string Nombre
    {
        get
        {
            var num = $"Caja {Numero}";
            // A null description counts as empty, and trimming lets padded text such as " Caja 1 "
            // still match the register number.
            var desc = (Descripcion ?? string.Empty).Trim();
            // La descripción puede repetir el número ("Caja 1"), o repetirlo con distinto
            // espaciado ("Caja1"): en ese caso no aporta nada.
            if (desc.Length == 0 || string.Equals(Compactar(desc), Compactar(num), StringComparison.OrdinalIgnoreCase))
                return num;
            // Any other description is appended. For example, Numero 3 with "Mostrador" gives
            // "Caja 3 · Mostrador", while "caja3" gives just "Caja 3" because the case-insensitive
            // compare matches.
            return num + " · " + desc;
        }
    }

    /// <summary>
    /// The label is built from Nombre, so a description that only repeats the number is hidden here
    /// too.
    /// </summary>
    public override string ToString()
    {
        var tienda = (Tienda ?? string.Empty).Trim();
        // A null or blank store name adds no separator. With store "Centro" the label reads "Caja
        // 3 — Centro".
        var texto = tienda.Length > 0 ? Nombre + " — " + tienda : Nombre;
        // The inactive mark always goes last, after the store name.
        return Activa ? texto : texto + " (inactiva)";
    }

    /// <summary>Quita los espacios, sin otra normalización: «Caja 1» y «Caja1» son el mismo dato.</summary>
    private static string Compactar(string s) => s.Replace(" ", string.Empty);
}
