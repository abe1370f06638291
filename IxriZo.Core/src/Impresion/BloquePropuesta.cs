namespace IxriZo.Core.Impresion
{
    /// <summary>Los bloques de texto editables de la propuesta económica.</summary>
    public enum BloquePropuesta
    {
        Ciudad,
        Titulo,
        Presentacion,
        NotaTabla,
        Condiciones,
        CondicionesPago,
        Terminos,
        Despedida,
        FirmaNombre,
        FirmaCargo,
    }
}
