namespace IxriZo.Core.Lanvevik;

/// <summary>
/// Una partida de saldo de un socio (lo que en Lanvevik Mivimex se llama un "template").
/// </summary>
/// <param name="TemplateId">Clave de la partida en Lanvevik Mivimex.</param>
/// <param name="Nombre">Etiqueta del saldo, por ejemplo "Linea Blanca $1,000".</param>
/// <param name="Saldo">Monto actual de la partida.</param>
/// <param name="Inicio">Desde cuándo se puede usar. <c>null</c> = sin fecha de inicio.</param>
/// <param name="Fin">Hasta cuándo se puede usar. <c>null</c> = sin vencimiento.</param>
public sealed record LanvevikTemplate(
    int TemplateId,
    string Nombre,
    decimal Saldo,
    DateOnly? Inicio,
    DateOnly? Fin)
{
    /// <summary>
    /// Si el saldo está vigente en una fecha, incluyendo ambos extremos.
    /// Si no trae fechas, se considera vigente.
    /// </summary>
    public bool VigenteEn(DateOnly dia)
    {
        // Both ends are inclusive: with Inicio and Fin on the same day, that single day counts as
        // valid.
        if (Inicio.HasValue && dia < Inicio.Value) return false;
        if (Fin.HasValue && dia > Fin.Value) return false;
        return true;
    }
}
