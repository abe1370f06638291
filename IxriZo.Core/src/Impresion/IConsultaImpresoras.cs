namespace IxriZo.Core.Impresion
{
    /// <summary>
    /// Dónde buscar la impresora asignada a una clave: por la clave exacta o sin acentos.
    /// Ambas devuelven null cuando ninguna fila coincide.
    /// </summary>
    public interface IConsultaImpresoras
    {
        AsignacionImpresora Exacta(string clave);
        AsignacionImpresora SinAcentos(string clave);
    }
}
