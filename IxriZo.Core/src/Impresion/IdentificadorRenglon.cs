namespace IxriZo.Core.Impresion;

/// <summary>Qué identifica a cada partida del ticket (POS_TICKET_IDENTIFICADOR).</summary>
public enum IdentificadorRenglon
{
    /// <summary>Sin configurar: lo que pone el diseño (la clave antepuesta a la descripción).</summary>
    Automatico,
    /// <summary>La clave del artículo.</summary>
    Clave,
    /// <summary>El código de barras.</summary>
    Codigo,
    /// <summary>Solo la descripción.</summary>
    Ninguno,
}
