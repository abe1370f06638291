namespace IxriZo.Core.Restaurante;

/// <summary>
/// Qué área mostrar según el <b>modo configurado</b>; las mesas abiertas tienen VETO sobre el modo.
///
/// <para>Con el modo en mostrador y mesas aún abiertas, el plano se muestra igual: una mesa
/// sin cerrar es VENTA y el plano es el camino para cobrarla.</para>
/// </summary>
public readonly struct VistaModo
{
    public VistaModo(bool muestraMesas, bool muestraFastFood, bool mesasForzadas, string? aviso)
    {
        MuestraMesas = muestraMesas;
        MuestraFastFood = muestraFastFood;
        MesasForzadas = mesasForzadas;
        Aviso = aviso ?? string.Empty;
    }

    /// <summary>Se muestra el plano de mesas.</summary>
    public bool MuestraMesas { get; }

    /// <summary>Se muestra el mostrador de artículos.</summary>
    public bool MuestraFastFood { get; }

    /// <summary>
    /// El plano se muestra PORQUE hay cuentas abiertas, contra el modo elegido: la ventana lo
    /// anuncia en lugar de que el cambio pase callado.
    /// </summary>
    public bool MesasForzadas { get; }

    public string Aviso { get; }
}

/// <summary>
/// El modo de operación de la caja: restaurante, mostrador o ambos.
/// </summary>
public static class ModoOperacion
{
    public const ModoOperacionRestaurante PorOmision = ModoOperacionRestaurante.Restaurante;

    /// <summary>
    /// El valor llega como número o como texto; se aceptan los dos. Lo vacío o no reconocido
    /// es restaurante.
    /// </summary>
    public static ModoOperacionRestaurante Desde(string? valor)
    {
        var v = (valor ?? string.Empty).Trim();
        if (v.Length == 0)
        {
            return ModoOperacionRestaurante.Restaurante;
        }
        // Un número desconocido se toma por restaurante, y una palabra no reconocida TAMBIÉN.
        if (int.TryParse(v, out var n))
        {
            // Only 2 and 3 have meaning. Any other number, including 1 and 0, is Restaurante.
            return n switch
            {
                2 => ModoOperacionRestaurante.FastFood,
                3 => ModoOperacionRestaurante.FastFoodConMesas,
                _ => ModoOperacionRestaurante.Restaurante,
            };
        }
        if (v.Equals("FASTFOOD", StringComparison.OrdinalIgnoreCase)
            || v.Equals("FAST_FOOD", StringComparison.OrdinalIgnoreCase))
        {
            return ModoOperacionRestaurante.FastFood;
        }
        // Underscores and spaces are removed first, so "Fast Food Con Mesas" and
        // "FAST_FOOD_CON_MESAS" both match.
        if (v.Replace("_", string.Empty).Replace(" ", string.Empty).Equals("FASTFOODCONMESAS", StringComparison.OrdinalIgnoreCase)
            || v.Equals("MIXTO", StringComparison.OrdinalIgnoreCase))
        {
            return ModoOperacionRestaurante.FastFoodConMesas;
        }
        return ModoOperacionRestaurante.Restaurante;
    }

    /// <summary>
    /// Qué mostrar para un modo y para cuántas mesas hay abiertas; se prueba solo, sin interfaz.
    ///
    /// <para>El plano se muestra si el modo lo pide (<c>Restaurante</c> o
    /// <c>FastFoodConMesas</c>) O si hay alguna mesa abierta; en ese caso se anuncia.
    /// Con <paramref name="mesasOcupadas"/> en 0 (o negativo) manda solo el modo.</para>
    /// </summary>
    public static VistaModo Resolver(ModoOperacionRestaurante modo, int mesasOcupadas)
    {
        var conMesas = modo == ModoOperacionRestaurante.Restaurante || modo == ModoOperacionRestaurante.FastFoodConMesas;
        var vendeAlMostrador = modo is ModoOperacionRestaurante.FastFood or ModoOperacionRestaurante.FastFoodConMesas;
        // A negative count is clamped to 0 so it counts as having no open tables.
        if (mesasOcupadas < 0)
        {
            mesasOcupadas = 0;
        }
        // Veto: el modo manda la POSTURA, las mesas abiertas fuerzan el plano.
        if (!conMesas && mesasOcupadas > 0)
        {
            return new VistaModo(
                muestraMesas: true,
                muestraFastFood: vendeAlMostrador,
                mesasForzadas: true,
                aviso: "Esta caja opera en modo mostrador, pero hay "
                       + mesasOcupadas + (mesasOcupadas == 1 ? " cuenta abierta" : " cuentas abiertas")
                       + " en mesa. El plano se muestra para poder cobrarlas; se ocultará cuando no quede ninguna.");
        }
        // Only an enum value outside the three known modes gets here, for example a cast integer.
        if (!conMesas && !vendeAlMostrador)
        {
            // Un valor sin reconocer no debe dejar la caja sin nada que mostrar: se trata como
            // restaurante.
            return new VistaModo(muestraMesas: true, muestraFastFood: false, mesasForzadas: false,
                aviso: "Modo de operación no reconocido: se abre el plano de mesas.");
        }
        // Example: FastFoodConMesas shows both the floor plan and the counter, with no notice.
        return new VistaModo(muestraMesas: conMesas, muestraFastFood: vendeAlMostrador, mesasForzadas: false,
            aviso: string.Empty);
    }

    public static string Nombre(ModoOperacionRestaurante modo)
    {
        return modo switch
        {
            ModoOperacionRestaurante.FastFood => "Mostrador (FastFood)",
            ModoOperacionRestaurante.FastFoodConMesas => "Mostrador y mesas",
            _ => "Restaurante (servicio a la mesa)",
        };
    }
}
