using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Utilidades de geometría y normalización para plantillas de etiqueta:
/// alto de línea por punto tipográfico, normalización de elementos/plantillas
/// (acotar a márgenes, límites de tamaño/fuente), migración desde el
/// formato pre-v2 y localización de la celda en modo hoja.
/// </summary>
public static class EtiquetaLayout
{
    /// <summary>
    /// Orden vertical histórico de los campos del lienzo pre-v2: clave,
    /// nombre, familia, proveedor, precio, precio de mayoreo (nivel 2) y, al
    /// final, el código de barras (ver <see cref="Migrar"/>).
    /// </summary>
    public static IReadOnlyList<EtiquetaCampo> OrdenLegacy { get; } =
    [
        EtiquetaCampo.Clave,
        EtiquetaCampo.Nombre,
        EtiquetaCampo.Familia,
        EtiquetaCampo.Proveedor,
        EtiquetaCampo.Precio,
        EtiquetaCampo.PrecioNivel,
        EtiquetaCampo.CodigoBarras,
    ];

    /// <summary>Alto aproximado de ocupación vertical (mm) de una línea de texto de <paramref name="pts"/> puntos (1 pt = 25.4/72 mm) con un interlineado de 1.15.</summary>
    public static float AltoLineaMm(float pts)
        => Math.Max(0.5f, pts * 25.4f / 72f * 1.15f);

    /// <summary>
    /// Área "usable" de una plantilla: su tamaño de etiqueta menos un margen
    /// interno (offset) por lado — los elementos se posicionan respecto a esta
    /// área, igual que hoja "prn".
    /// </summary>
    public static (float AnchoMm, float AltoMm) AreaUtil(EtiquetaPlantilla p)
        => (Math.Max(1f, p.AnchoMm - (2f * p.OffsetXMm)), Math.Max(1f, p.AltoMm - (2f * p.OffsetYMm)));
    /// <summary>
    /// Width and height are clamped before position, because the largest allowed X and Y depend on
    /// the final size. Mutates and returns the same element.
    /// </summary>
    public static EtiquetaElemento Normalizar(EtiquetaElemento el, EtiquetaPlantilla p)
    {
        var (areaW, areaH) = AreaUtil(p);
        el.AnchoMm = Math.Clamp(el.AnchoMm, 1f, areaW);
        el.AltoMm = Math.Clamp(el.AltoMm, 0.2f, areaH);
        el.XMm = Math.Clamp(el.XMm, 0f, areaW - el.AnchoMm);
        el.YMm = Math.Clamp(el.YMm, 0f, areaH - el.AltoMm);
        el.FuentePts = Math.Clamp(el.FuentePts, 3f, 72f);
        el.Nivel = Math.Max(1, el.Nivel);
        el.Decimales = Math.Clamp(el.Decimales, 0, 4);
        el.GrosorMm = Math.Clamp(el.GrosorMm, 0.05f, 5f);
        // Normalizes any angle into 0..359 and rounds down to a quarter turn, e.g. -90 gives 270
        // and 100 gives 90.
        el.Rotacion = ((el.Rotacion % 360) + 360) % 360 / 90 * 90;
        if (string.IsNullOrWhiteSpace(el.Fuente)) el.Fuente = "Arial";
        return el;
    }

    /// <summary>
    /// Acota todos los elementos a los márgenes de la plantilla (útil tras
    /// cambiar AnchoMm/AltoMm/Offset desde la UI). Devuelve la misma
    /// <paramref name="p"/> con sus valores corregidos .
    /// </summary>
    public static EtiquetaPlantilla NormalizarTodos(EtiquetaPlantilla p)
    {
        p.AnchoMm = Math.Clamp(p.AnchoMm, 5f, 500f);
        p.AltoMm = Math.Clamp(p.AltoMm, 5f, 500f);
        // The offset is kept below half the size, so the usable area stays at least about 1 mm
        // wide and high.
        p.OffsetXMm = Math.Clamp(p.OffsetXMm, 0f, (p.AnchoMm / 2f) - 0.5f);
        p.OffsetYMm = Math.Clamp(p.OffsetYMm, 0f, (p.AltoMm / 2f) - 0.5f);

        // The template size and offsets are clamped first so each element is bounded by the final
        // usable area.
        foreach (EtiquetaElemento el in p.Elementos)
        {
            Normalizar(el, p);
        }

        return p;
    }

    /// <summary>
    /// Convierte la configuración pre-v2 a elementos absolutos de la
    /// plantilla, conservando el mismo orden vertical
    /// (<see cref="OrdenLegacy"/>) que el lienzo antiguo apilaba línea por
    /// línea.
    /// </summary>
    public static EtiquetaPlantilla Migrar(EtiquetaLegacy v)
    {
        // A missing legacy object migrates as the legacy defaults instead of failing.
        if (v == null) v = new EtiquetaLegacy();

        var p = new EtiquetaPlantilla
        {
            Nombre = "Predeterminada",
            AnchoMm = v.AnchoMm,
            AltoMm = v.AltoMm,
            OffsetXMm = v.OffsetXMm,
            OffsetYMm = v.OffsetYMm,
            Impresora = v.Impresora ?? string.Empty,
            CantidadDef = v.CantidadDef > 0 ? v.CantidadDef : 1,
            ModoHoja = v.ModoHoja,
            TamanoHoja = string.IsNullOrWhiteSpace(v.TamanoHoja) ? "Carta" : v.TamanoHoja,
            MargenSupMm = v.MargenSupMm,
            MargenIzqMm = v.MargenIzqMm,
            EspacioHMm = v.EspacioHMm,
            EspacioVMm = v.EspacioVMm,
            Columnas = v.Columnas,
            Filas = v.Filas,
        };

        var (areaW, _) = AreaUtil(p);
        // Running top edge; each added line pushes the next one down by its height plus 1 mm.
        float y = 0f;

        void Texto(EtiquetaCampo campo, float pts, bool negrita, Action<EtiquetaElemento> extra)
        {
            var el = EtiquetaElemento.Nuevo(campo, 0f, y, areaW);
            el.FuentePts = pts;
            el.Negrita = negrita;
            // Height comes from the font size, e.g. 8 pt gives about 3.25 mm, replacing the
            // per-field default from Nuevo.
            el.AltoMm = AltoLineaMm(pts);
            extra(el);
            p.Elementos.Add(el);
            y += el.AltoMm + 1f; // separación entre líneas
        }

        if (v.MostrarClave)
            Texto(EtiquetaCampo.Clave, v.FuenteClave, false, e => { e.Prefijo = "Clave: "; });

        if (v.MostrarNombre)
            Texto(EtiquetaCampo.Nombre, v.FuenteNombre, false, e => { e.Prefijo = string.Empty; });

        if (v.MostrarFamilia)
            Texto(EtiquetaCampo.Familia, v.FuenteFamilia, false, e => { e.Prefijo = "Fam: "; });

        if (v.MostrarProveedor)
            Texto(EtiquetaCampo.Proveedor, v.FuenteProveedor, false, e => { e.Prefijo = "Prov: "; });

        if (v.MostrarPrecio)
            Texto(EtiquetaCampo.Precio, v.FuentePrecio, true, _ => { });

        if (v.MostrarPrecioMayoreo)
            Texto(EtiquetaCampo.PrecioNivel, v.FuentePrecioMayoreo, false, e =>
            {
                e.Nivel = 2;
                e.Prefijo = "Mayoreo: ";
                e.MostrarCantidad = true;
                e.SoloNivelExacto = true;
            });

        if (v.MostrarCodigoBarras)
        {
            var cb = EtiquetaElemento.Nuevo(EtiquetaCampo.CodigoBarras, 0f, y, areaW);
            cb.FuentePts = v.FuenteCodigoBarras;
            // The barcode takes whatever usable height is left below the text, with a 6 mm
            // minimum; NormalizarTodos then pulls it back inside if it overflows.
            cb.AltoMm = Math.Max(6f, strip_referencial(p.AltoMm - (2f * p.OffsetYMm), y));
            p.Elementos.Add(cb);
        }

        // Old settings may hold out-of-range sizes, so the result is clamped like any template
        // edited in the UI.
        return NormalizarTodos(p);

        static float strip_referencial(float usable, float ySuperior) => Math.Max(0f, usable - ySuperior);
    }

    /// <summary>
    /// Localiza la hoja (índice 0-based) y las coordenadas reales de página
    /// de la etiqueta con índice global <paramref name="indice"/>. Con
    /// <c>ModoHoja=false</c> cada etiqueta va en su propia hoja
    /// (Hoja = índice), en el origen.
    /// </summary>
    public static (int Hoja, float LeftMm, float TopMm) PosicionCelda(int indice, EtiquetaPlantilla p)
    {
        // Negative indices are treated as the first label.
        if (indice < 0) indice = 0;
        if (!p.ModoHoja)
            return (indice, 0f, 0f);

        var (cols, filas) = p.CalcularColumnasFilas();
        // cols and filas are always at least 1 from CalcularColumnasFilas, so the divisions below
        // cannot be by zero.
        int porHoja = Math.Max(1, cols * filas);
        int hoja = indice / porHoja;
        int enHoja = indice % porHoja;
        // Cells are filled row by row: with 3 columns, index 4 is row 1, column 1.
        int fila = enHoja / cols;
        int col = enHoja % cols;

        float left = p.MargenIzqMm + (col * (p.AnchoMm + p.EspacioHMm));
        float top = p.MargenSupMm + (fila * (p.AltoMm + p.EspacioVMm));
        return (hoja, left, top);
    }

    /// <summary>
    /// Ajuste de impresión: si la línea necesita más ancho que el disponible
    /// (<paramref name="anchoNecesarioMm"/> &gt; <paramref name="anchoDisponibleMm"/>),
    /// se reduce el tamaño de fuente EN el despacho (no en la plantilla) para
    /// que quepa, respetando un mínimo de <paramref name="minPts"/>
    /// (default 4). Devuelve el tamaño en puntos a usar. Si cabe, devuelve la
    /// fuente original sin cambios; si no se reporta medición
    /// (anchoNecesarioMm = 0), devuelve la fuente acotada al mínimo.
    /// </summary>
    public static float PuntosAjustados(float pts, float anchoNecesarioMm, float anchoDisponibleMm, float minPts = 4f)
    {
        // Without a usable measurement the size is only raised to the minimum, never scaled.
        if (pts <= 0f || anchoNecesarioMm <= 0f || anchoDisponibleMm <= 0f)
            return Math.Max(minPts, pts);
        if (anchoNecesarioMm <= anchoDisponibleMm)
            return pts;

        // Font size scales linearly with width, e.g. 10 pt needing 50 mm in 40 mm gives 8 pt.
        float escala = anchoDisponibleMm / anchoNecesarioMm;
        float ajustada = pts * escala;
        return Math.Max(minPts, ajustada);
    }
}
