namespace IxriZo.Core.Recargas;

/// <summary>Qué hacer con el vínculo entre una fila de recarga y una venta.</summary>
public enum AccionVinculoRecarga
{
    Ligar,
    YaLigada,
    Religar,
    Revertir,
    SinFila,
}
