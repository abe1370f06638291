namespace IxriZo.Core.Cajas;

/// <summary>
/// Casilla que dice si ESTA caja opera con reparto a domicilio.
///
/// <para>Si está activa, el movimiento de caja pregunta a qué repartidor se le
/// entrega o de quién viene el dinero, y el corte agrega el apartado
/// «Por repartidor».</para>
///
/// <para><b>Es pura</b>: la llave y los rótulos son constantes.</para>
/// </summary>
public static class CasillaRepartoCaja
{
    /// <summary>CLAVE de configuración. Activa -> "1"; inactiva -> "0".</summary>
    public static readonly string Clave = "CORTE_DESGLOSA_REPARTIDOR";

    /// <summary>Pestaña donde vive la casilla.</summary>
    public static readonly string Pestana = "Caja";

    /// <summary>Grupo de la casilla.</summary>
    public static readonly string Grupo = "Reparto a domicilio";

    /// <summary>Rótulo de la casilla.</summary>
    public static readonly string Rotulo = "Esta caja opera con REPARTO a domicilio";

    /// <summary>Explicación visible bajo la casilla.</summary>
    public static readonly string Explicacion =
        "(si se activa, el movimiento de caja pregunta a qué repartidor se le entrega o de quién viene el dinero, " +
        "y el corte agrega el apartado «Por repartidor»; si se desactiva —predeterminado—, todo queda como está)";

    /// <summary>Rótulo y explicación juntos, como se pintan.</summary>
    public static readonly string TextoCasilla = $"{Rotulo} {Explicacion}";

    /// <summary>Dónde queda en Configuración (sin casilla).</summary>
    public static readonly string Ruta = $"Configuración → {Pestana} → «{Grupo}»";

    /// <summary>
    /// Ruta con la casilla al final, para los avisos al usuario.
    /// </summary>
    public static readonly string RutaConCasilla = $"{Ruta} → casilla «{Rotulo}»";
}
