namespace IxriZo.Core.Compras;

/// <summary>Lo que se dice de una compra por capturar frente a las ya registradas.</summary>
public readonly record struct DictamenCompra(VeredictoCompra Veredicto, string Motivo)
{
    /// <summary>Hay que preguntar antes de registrarla.</summary>
    public bool Preguntar => Veredicto != VeredictoCompra.Nueva;
}
