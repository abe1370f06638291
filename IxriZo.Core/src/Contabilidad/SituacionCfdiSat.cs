namespace IxriZo.Core.Contabilidad;

/// <summary>Cómo queda un CFDI del SAT al cruzarlo con lo registrado en el sistema.</summary>
public enum SituacionCfdiSat
{
    Conciliado,
    RecibidoSinRegistrar,
    NotaCreditoRecibidaSinRegistrar,
    PagoRecibidoSinLigar,
    CanceladoEnSatVivoAqui,
    EmitidoFueraDelSistema,
    CanceladoSinRegistro,
    AjenoALaEmpresa
}
