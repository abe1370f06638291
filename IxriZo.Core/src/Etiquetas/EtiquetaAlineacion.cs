namespace IxriZo.Core.Etiquetas;

/// <summary>Alineación horizontal de un elemento dentro de su caja (en el orden del combo del diseñador).</summary>
public enum EtiquetaAlineacion
{
    Izquierda,
    Centro,
    Derecha,
}
