namespace IxriZo.Core.Recargas;

/// <summary>De dónde viene el cobro de una recarga.</summary>
public enum OrigenCobroRecarga
{
    Terminal,
    EnviadaAlProveedor,
    EntregadaSinCobrar,
}
