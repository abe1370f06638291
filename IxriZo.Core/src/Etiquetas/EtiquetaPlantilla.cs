using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Una plantilla de etiqueta: tamaño de la etiqueta física, posición en hoja
/// y la lista de elementos colocados en su lienzo.
/// Las coordenadas de cada <see cref="EtiquetaElemento"/> se miden en
/// milímetros desde la esquina superior-izquierda del área útil (la que
/// queda dentro de <see cref="OffsetXMm"/>/<see cref="OffsetYMm"/> del
/// perímetro de la etiqueta).
/// </summary>
public sealed class EtiquetaPlantilla
{
    /// <summary>Nombre de la plantilla predeterminada.</summary>
    public const string NombrePredeterminado = "Predeterminada";

    public string Nombre { get; set; } = "Predeterminada";

    /// <summary>Lenguaje de la plantilla de etiqueta</summary>
    public EtiquetaLenguaje Lenguaje { get; set; }

    /// <summary>Indica si se imprimen varias etiquetas por hoja (columnas × filas)</summary>
    public bool ModoHoja { get; set; }

    /// <summary>Número de columnas por hoja en modo hoja. Si es 0 o menor, se infiere del ancho de la etiqueta</summary>
    public int Columnas { get; set; }

    /// <summary>Número de filas por hoja en modo hoja. Si es 0 o menor, se infiere del alto de la etiqueta</summary>
    public int Filas { get; set; }

    /// <summary>Marco/Rectángulo del tamaño de la etiqueta</summary>
    public bool MarcoEtiqueta { get; set; }

    public float AnchoMm { get; set; } = 60f;
    public float AltoMm { get; set; } = 30f;
    public float OffsetXMm { get; set; } = 2f;
    public float OffsetYMm { get; set; } = 2f;

    public string Impresora { get; set; } = string.Empty;
    public int Dpi { get; set; } = 203;
    public float SeparacionMm { get; set; } = 3f;
    public int CantidadDef { get; set; } = 1;

    /// <summary>"Carta", "A4", "Oficio" o "Legal" (modo hoja)</summary>
    public string TamanoHoja { get; set; } = "Carta";

    public float MargenSupMm { get; set; } = 10f;
    public float MargenIzqMm { get; set; } = 6f;
    public float EspacioHMm { get; set; } = 2f;
    public float EspacioVMm { get; set; } = 2f;

    public List<EtiquetaElemento> Elementos { get; set; } = [];

    /// <summary>Dimensiones (mm) de la hoja según <see cref="TamanoHoja"/>.</summary>
    public (float AnchoMm, float AltoMm) TamanoHojaMm()
    {
        // Matching ignores case and surrounding spaces; any unknown or null name falls back to
        // letter size.
        return (TamanoHoja ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "A4" => (210f, 297f),
            "OFICIO" => (215.9f, 355.6f), // 8.5 × 14 in
            "LEGAL" => (215.9f, 355.6f), // 8.5 x 14 in
            _ => (215.9f, 279.4f), // "Carta" (8.5 × 11 in) por defecto
        };
    }

    /// <summary>
    /// Columnas y filas por hoja según <see cref="TamanoHoja"/>, tamaño de
    /// etiqueta, márgenes y espacios. Usa los valores persistidos de
    /// <see cref="Columnas"/> / <see cref="Filas"/> si son mayores a 0; si
    /// no, los infiere.
    /// </summary>
    public (int Columnas, int Filas) CalcularColumnasFilas()
    {
        var (pageW, pageH) = TamanoHojaMm();
        // A zero or negative label size is replaced by 1 mm so the division below stays finite.
        float etiW = AnchoMm > 0f ? AnchoMm : 1f;
        float etiH = AltoMm > 0f ? AltoMm : 1f;

        int columnas = Columnas > 0
            ? Columnas
            : Math.Max(1, (int)Math.Floor((pageW - MargenIzqMm + EspacioHMm) / (etiW + EspacioHMm)));

        int filas = Filas > 0
            ? Filas
            : Math.Max(1, (int)Math.Floor((pageH - MargenSupMm + EspacioVMm) / (etiH + EspacioVMm)));

        return (columnas, filas);
    }

    /// <summary>Cuántas etiquetas caben en una hoja con estos márgenes/espacios (al menos 1).</summary>
    public int EtiquetasPorHoja()
    {
        var (c, f) = CalcularColumnasFilas();
        return Math.Max(1, c * f);
    }

    public EtiquetaPlantilla Clonar()
    {
        // The element list is replaced after the shallow copy so the clone's elements are not
        // shared with the original.
        var copia = (EtiquetaPlantilla)MemberwiseClone();
        copia.Elementos = Elementos.Select(e => e.Clonar()).ToList();
        return copia;
    }

    /// <summary>Elementos con <see cref="EtiquetaElemento.Visible"/> activo, en orden de dibujado.</summary>
    public IEnumerable<EtiquetaElemento> Dibujables()
        => Elementos.Where(e => e is { Visible: true });

    /// <summary>
    /// Plantilla nueva para una credencial de personal: etiqueta 54×86 mm
    /// vertical, con empresa + foto centradas arriba, nombre encima de
    /// puesto, "No. " + clave, código de barras de la clave y franja
    /// inferior de vigencia.
    /// </summary>
    public static EtiquetaPlantilla NuevaCredencial(string nombre)
    {
        var p = new EtiquetaPlantilla { Nombre = nombre, AnchoMm = 54f, AltoMm = 86f };
        // Element coordinates are relative to the usable area, so the full row width is the label
        // width minus both offsets.
        float w = p.AnchoMm - (2f * p.OffsetXMm);

        p.Elementos.Add(Banda(EtiquetaCampo.Empresa, 0f, 5f, 8f, negrita: true, w));

        var foto = EtiquetaElemento.Nuevo(EtiquetaCampo.Foto, 0f, 7f, w);
        foto.AnchoMm = 25f;
        foto.AltoMm = 33f;
        // Centers the photo horizontally in the usable width, e.g. (50 - 25) / 2 = 12.5 mm.
        foto.XMm = (w - foto.AnchoMm) / 2f;
        foto.Alineacion = EtiquetaAlineacion.Centro;
        p.Elementos.Add(foto);

        p.Elementos.Add(Banda(EtiquetaCampo.Nombre, 42f, 6f, 10f, negrita: true, w));
        p.Elementos.Add(Banda(EtiquetaCampo.Puesto, 49f, 4.5f, 8f, negrita: false, w));

        var clave = EtiquetaElemento.Nuevo(EtiquetaCampo.Clave, 0f, 54.5f, w);
        clave.AltoMm = 4f;
        clave.FuentePts = 7f;
        clave.Negrita = false;
        clave.Alineacion = EtiquetaAlineacion.Centro;
        clave.Prefijo = "No. ";
        p.Elementos.Add(clave);

        // The barcode is inset 5 mm on each side, hence the width reduced by 10 mm.
        var cb = EtiquetaElemento.Nuevo(EtiquetaCampo.CodigoBarras, 5f, 60f, w - 10f);
        cb.AltoMm = 14f;
        cb.OrigenCodigo = EtiquetaOrigenCodigo.Clave;
        cb.Simbologia = EtiquetaSimbologia.Code128;
        cb.Alineacion = EtiquetaAlineacion.Centro;
        p.Elementos.Add(cb);

        p.Elementos.Add(Banda(EtiquetaCampo.Vigencia, 76f, 4f, 7f, negrita: false, w));

        return p;
    }

    /// <summary>
    /// Plantilla para diseñar libremente: un título de texto centrado arriba
    /// y, debajo, la fecha a la izquierda y el folio a la derecha.
    /// </summary>
    public static EtiquetaPlantilla NuevaLibre(string nombre, float anchoMm = 60f, float altoMm = 30f)
    {
        var p = new EtiquetaPlantilla
        {
            Nombre = nombre,
            AnchoMm = anchoMm,
            AltoMm = altoMm
        };

        // The row width never drops below 10 mm, even if the label is smaller than its offsets.
        float w = Math.Max(10f, anchoMm - (2f * p.OffsetXMm));

        var titulo = EtiquetaElemento.Nuevo(EtiquetaCampo.Texto, 0f, 0f, w);
        titulo.AltoMm = 10f;
        titulo.FuentePts = 14f;
        titulo.Negrita = true;
        titulo.Alineacion = EtiquetaAlineacion.Centro;

        var fecha = EtiquetaElemento.Nuevo(EtiquetaCampo.Fecha, 0f, 12f, w / 2f);

        // Date and folio split the width in two halves starting at the same Y.
        var folio = EtiquetaElemento.Nuevo(EtiquetaCampo.Folio, w / 2f, 12f, w / 2f);
        folio.Alineacion = EtiquetaAlineacion.Derecha;

        p.Elementos.Add(titulo);
        p.Elementos.Add(fecha);
        p.Elementos.Add(folio);

        return p;
    }

    /// <summary>
    /// Plantilla nueva con un diseño sugerido (nombre + precio + código de
    /// barras), en lugar de un lienzo en blanco — útil como punto de partida
    /// al usar el editor por primera vez.
    /// </summary>
    public static EtiquetaPlantilla Nueva(string nombre, float anchoMm = 60f, float altoMm = 30f)
    {
        var p = new EtiquetaPlantilla
        {
            Nombre = nombre,
            AnchoMm = anchoMm,
            AltoMm = altoMm
        };

        float w = Math.Max(5f, anchoMm - 2f * p.OffsetXMm);
        float y = 0f;

        var nombreEl = EtiquetaElemento.Nuevo(EtiquetaCampo.Nombre, 0f, y, w);
        y += nombreEl.AltoMm + 0.5f;

        var precioEl = EtiquetaElemento.Nuevo(EtiquetaCampo.Precio, 0f, y, w);
        y += precioEl.AltoMm + 0.5f;

        var cb = EtiquetaElemento.Nuevo(EtiquetaCampo.CodigoBarras, 0f, y, w);
        // The barcode fills the rest of the usable height, but never less than 6 mm, even if that
        // overflows a short label.
        float altoRestante = altoMm - 2f * p.OffsetYMm - y;
        cb.AltoMm = Math.Max(6f, altoRestante);

        p.Elementos.Add(nombreEl);
        p.Elementos.Add(precioEl);
        p.Elementos.Add(cb);

        return p;
    }

    /// <summary>
    /// Renglón centrado de la credencial, a todo el ancho, con la altura,
    /// fuente y negrita indicadas.
    /// </summary>
    private static EtiquetaElemento Banda(EtiquetaCampo campo, float y, float alto, float pts, bool negrita, float anchoMm)
    {
        var el = EtiquetaElemento.Nuevo(campo, 0f, y, anchoMm);
        el.AltoMm = alto;
        el.FuentePts = pts;
        el.Negrita = negrita;
        el.Alineacion = EtiquetaAlineacion.Centro;
        return el;
    }
}
