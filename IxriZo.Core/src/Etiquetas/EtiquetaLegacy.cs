namespace IxriZo.Core.Etiquetas;

/// <summary>
/// DTO del JSON pre-v2 (single-template), usado únicamente por
/// <see cref="EtiquetaLayout.Migrar"/> para convertir la configuración
/// antigua en una <see cref="EtiquetaPlantilla"/>. Solo deserializa, no se
/// vuelve a escribir.
/// </summary>
public sealed class EtiquetaLegacy
{
    /// <summary>
    /// Public fields rather than properties; the serializer reading the old JSON must bind to these
    /// field names.
    /// </summary>
    public bool MostrarFamilia,
        MostrarProveedor,
        MostrarPrecioMayoreo;

    public bool ModoHoja;
    public int Columnas,
        Filas;
    /// <summary>
    /// These defaults apply when the old JSON omits a key, and match the defaults of
    /// EtiquetaPlantilla.
    /// </summary>
    public float AnchoMm = 60f, AltoMm = 30f, OffsetXMm = 2f, OffsetYMm = 2f;

    public string Impresora = string.Empty;
    public int CantidadDef = 1;
    public bool MostrarClave = true;
    public bool MostrarNombre = true;
    public bool MostrarPrecio = true;
    public bool MostrarCodigoBarras = true;

    public float FuenteClave = 7f;
    public float FuenteNombre = 8f;
    public float FuentePrecio = 10f;
    public float FuenteCodigoBarras = 6f;
    public float FuenteFamilia = 7f;
    public float FuenteProveedor = 7f;
    public float FuentePrecioMayoreo = 7f;

    public string TamanoHoja = "Carta";
    public float MargenSupMm = 10f;
    public float MargenIzqMm = 6f;
    public float EspacioHMm = 2f;
    public float EspacioVMm = 2f;
}
