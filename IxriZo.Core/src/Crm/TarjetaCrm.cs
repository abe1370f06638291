namespace IxriZo.Core.Crm
{
    /// <summary>
    /// Una tarjeta del tablero del embudo: título, valor, nota y la señal con que se pinta.
    /// La pantalla la pinta y el cálculo la decide, como en todo el CRM.
    /// </summary>
    public sealed record TarjetaCrm(string Titulo, string Valor, string Nota, SenalCrm Senal);
}
