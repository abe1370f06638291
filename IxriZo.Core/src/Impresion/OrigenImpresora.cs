namespace IxriZo.Core.Impresion
{
    /// <summary>De dónde salió la impresora elegida.</summary>
    public enum OrigenImpresora
    {
        Predeterminada,
        Documento,
        Papel,
        ComoAntes,
    }
}
