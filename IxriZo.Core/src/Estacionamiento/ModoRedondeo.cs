namespace IxriZo.Core.Estacionamiento;

/// <summary>Cómo se cobran los minutos que no completan una fracción (se guarda como número).</summary>
public enum ModoRedondeo
{
    /// <summary>Toda fracción empezada se cobra completa.</summary>
    FraccionIniciada = 1,
    /// <summary>Se prorratea por minuto.</summary>
    Exacto = 2,
    /// <summary>A la fracción más cercana.</summary>
    Cercano = 3,
}
