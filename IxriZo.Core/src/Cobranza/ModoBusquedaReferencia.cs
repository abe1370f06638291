namespace IxriZo.Core.Cobranza;

/// <summary>Cómo se busca una referencia de pago.</summary>
public enum ModoBusquedaReferencia
{
    Exacta,
    Contiene,
}
