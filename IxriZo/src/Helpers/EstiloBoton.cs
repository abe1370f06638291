namespace IxriZo.Helpers;

/// <summary>Los estilos de botón que aplica <see cref="Diseno.Boton"/>.</summary>
public enum EstiloBoton
{
    /// <summary>Bloque lleno del color de acento, letra blanca: la acción principal.</summary>
    Relleno = 0,
    /// <summary>Fondo claro teñido del color, letra del mismo color oscurecido.</summary>
    Tinte = 1,
    /// <summary>Superficie blanca, letra de texto y borde de separador.</summary>
    Neutro = 2,
    /// <summary>Acción peligrosa: letra roja sobre tono neutro, nunca bloque rojo lleno.</summary>
    Destructivo = 3,
    /// <summary>Superficie blanca con letra y borde del color.</summary>
    Borde = 4,
    /// <summary>Como el neutro pero con letra secundaria, para acciones de menor peso.</summary>
    Secundario = 5,
}
