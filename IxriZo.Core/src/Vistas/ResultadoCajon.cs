namespace IxriZo.Core.Vistas;

/// <summary>Resultado de la validación de un cajón.</summary>
public sealed record ResultadoCajon(
    bool Valido,
    string Cajon,
    string Motivo);
