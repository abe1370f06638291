namespace IxriZo.Core.Lavanderia;

/// <summary>Cómo se cobra la cantidad que no completa un escalón (se guarda como número).</summary>
public enum ModoRedondeoCantidad
{
    /// <summary>Todo escalón empezado se cobra completo.</summary>
    EscalonIniciado = 1,
    /// <summary>Se cobra lo capturado.</summary>
    Exacto = 2,
    /// <summary>Al escalón más cercano.</summary>
    Cercano = 3,
}
