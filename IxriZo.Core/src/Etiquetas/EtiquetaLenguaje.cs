namespace IxriZo.Core.Etiquetas;

/// <summary>Cómo se manda la etiqueta a la impresora (en el orden del combo del diseñador).</summary>
public enum EtiquetaLenguaje
{
    /// <summary>Por el driver de Windows.</summary>
    WindowsDriver,
    /// <summary>Comandos ZPL (Zebra y compatibles).</summary>
    ZPL,
    /// <summary>Comandos EPL (Zebra/Eltron de escritorio).</summary>
    Epl,
}
