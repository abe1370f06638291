using System;

namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Un elemento colocado en el lienzo de una plantilla de etiqueta. Todas las
/// medidas (X, Y, ancho, alto) se expresan en milímetros desde la esquina
/// superior-izquierda del área útil de la plantilla (la que queda dentro de
/// los márgenes OffsetXMm/OffsetYMm, igual que hoja "prn").
/// </summary>
public sealed class EtiquetaElemento
{
    /// <summary>
    /// Selects how every other property is read: text fields use the typography, code fields use
    /// Simbologia/OrigenCodigo, lines and boxes use GrosorMm, images use ImagenBase64.
    /// </summary>
    public EtiquetaCampo Campo { get; set; }

    /// <summary>
    /// Texto fijo del elemento cuando <see cref="Campo"/> es
    /// <see cref="EtiquetaCampo.Texto"/>, o un formato .NET opcional (p. ej.
    /// "dd/MM/yyyy") cuando el campo es <see cref="EtiquetaCampo.Fecha"/>.
    /// </summary>
    public string Texto { get; set; } = string.Empty;

    /// <summary>Prefijo opcional antes del valor (p. ej. "Existencia: ").</summary>
    public string Prefijo { get; set; } = string.Empty;

    /// <summary>Sufijo opcional después del valor (p. ej. " pz").</summary>
    public string Sufijo { get; set; } = string.Empty;

    // --- Posición y tamaño (mm) ---
    public float XMm { get; set; }
    public float YMm { get; set; }
    /// <summary>
    /// Default width and height only; Nuevo overwrites them per field, and Normalizar later clamps
    /// them to the usable area of the template.
    /// </summary>
    public float AnchoMm { get; set; } = 40f;
    public float AltoMm { get; set; } = 5f;

    // --- Tipografía ---
    public string Fuente { get; set; } = "Arial";
    public float FuentePts { get; set; } = 8f;
    public bool Negrita { get; set; }
    public bool Cursiva { get; set; }
    public EtiquetaAlineacion Alineacion { get; set; } = EtiquetaAlineacion.Izquierda;

    /// <summary>Ajustar el texto a <see cref="AnchoMm"/> (recorta si no cabe en contexto de impresión).</summary>
    public bool AjustarTexto { get; set; } = true;

    // --- Formatos ---
    /// <summary>Decimales a mostrar cuando el campo es numérico (precio, existencia).</summary>
    public int Decimales { get; set; } = 2;

    /// <summary>Rotación en grados: 0, 90, 180 o 270.</summary>
    public int Rotacion { get; set; }

    /// <summary>
    /// Si es <c>true</c> y el campo es <see cref="EtiquetaCampo.Precio"/>,
    /// se usa el precio antes de impuestos/IVA.
    /// </summary>
    public bool PrecioSinImpuestos { get; set; }

    /// <summary>
    /// Nivel de precio (1..N) para <see cref="EtiquetaCampo.PrecioNivel"/>
    /// (antes "mayoreo": ahora cualquier nivel configurable).
    /// </summary>
    public int Nivel { get; set; } = 1;

    /// <summary>
    /// Si es <c>true</c>, <see cref="EtiquetaCampo.PrecioNivel"/> solo se
    /// imprime cuando la cantidad capturada coincide EXACTO con el mínimo de
    /// ese nivel (escala).
    /// </summary>
    public bool SoloNivelExacto { get; set; }

    /// <summary>
    /// Si es <c>true</c> y <see cref="Campo"/> es <see cref="EtiquetaCampo.EscalaPrecios"/>,
    /// se imprime también la cantidad mínima de cada escala (p. ej. "10+ pz").
    /// </summary>
    public bool MostrarCantidad { get; set; } = true;

    // --- Códigos ---
    public EtiquetaSimbologia Simbologia { get; set; } = EtiquetaSimbologia.Code128;

    /// <summary>Mostrar el texto humano debajo/encima del código, además del mismo código.</summary>
    public bool MostrarTextoCodigo { get; set; } = true;

    /// <summary>Qué valor genera el código de barras/QR.</summary>
    public EtiquetaOrigenCodigo OrigenCodigo { get; set; } = EtiquetaOrigenCodigo.Codigo;

    // --- Línea ---
    public float GrosorMm { get; set; } = 0.3f;

    // --- Imagen (Foto/ImagenFija) ---
    /// <summary>Imagen en formato base64 (jpg/png/bmp) que se imprime en el campo de tipo imagen.</summary>
    public string ImagenBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Hidden elements stay in the template but are left out of Dibujables, so they are not drawn
    /// and do not count for UsaFolio or UsaVigencia.
    /// </summary>
    public bool Visible { get; set; } = true;

    /// <summary>Copia superficial del elemento (los campos son value/string/enum).</summary>
    public EtiquetaElemento Clonar() => (EtiquetaElemento)MemberwiseClone();

    /// <summary>Nombre corto y legible para listas de elementos.</summary>
    public string Descripcion()
    {
        string baseDesc = Campo switch
        {
            EtiquetaCampo.Texto => string.IsNullOrWhiteSpace(Texto) ? "Texto libre" : $"\"{Texto}\"",
            EtiquetaCampo.PrecioNivel => $"Precio nivel {Nivel}",
            EtiquetaCampo.EscalaPrecios => "Escala de precios",
            EtiquetaCampo.CodigoBarras => "Código de barras",
            EtiquetaCampo.CodigoQR => "Código QR",
            EtiquetaCampo.Existencia => "Existencia",
            EtiquetaCampo.Almacen => "Almacén",
            EtiquetaCampo.Empresa => "Empresa",
            EtiquetaCampo.Linea => "Línea",
            EtiquetaCampo.Recuadro => "Recuadro",
            EtiquetaCampo.Foto => "Foto",
            EtiquetaCampo.ImagenFija => "Imagen",
            EtiquetaCampo.Rfc => "RFC",
            EtiquetaCampo.Curp => "CURP",
            EtiquetaCampo.Nss => "NSS",
            EtiquetaCampo.FechaIngreso => "Fecha de ingreso",
            _ => Campo.ToString()
        };

        // The two spaces before the marker keep it visually apart from the quoted text in element
        // lists.
        return Visible ? baseDesc : $"{baseDesc}  (oculto)";
    }

    /// <summary>
    /// <c>true</c> si el campo lleva texto (con Prefijo, Sufijo, Fuente,
    /// tamaño de fuente, etc.). <c>false</c> para códigos (que generan su
    /// propio contenido), para líneas/recuadros (que no llevan texto) y para
    /// imágenes.
    /// </summary>
    public bool EsTexto() => Campo
        is not (EtiquetaCampo.CodigoBarras
        or EtiquetaCampo.CodigoQR
        or EtiquetaCampo.Linea
        or EtiquetaCampo.Recuadro
        or EtiquetaCampo.Foto
        or EtiquetaCampo.ImagenFija);

    /// <summary>
    /// <c>true</c> si este elemento guarda una imagen base64 (campos
    /// <see cref="EtiquetaCampo.Foto"/> e <see cref="EtiquetaCampo.ImagenFija"/>).
    /// </summary>
    public bool EsImagen() => Campo
        is EtiquetaCampo.Foto
        or EtiquetaCampo.ImagenFija;

    /// <summary>
    /// Crea un elemento nuevo de un campo, con medidas e opciones por
    /// defecto sensatas según el tipo (código, texto, línea, etc.). Las
    /// coordenadas (<paramref name="xMm"/>, <paramref name="yMm"/>) se fijan
    /// tal cual; el llamador es responsable de respetar los límites del
    /// lienzo (normalmente vía <see cref="EtiquetaLayout.Normalizar"/>).
    /// </summary>
    public static EtiquetaElemento Nuevo(EtiquetaCampo campo, float xMm, float yMm, float anchoMm)
    {
        // Width is set from the argument first so that the Foto and ImagenFija cases can cap it
        // against the requested width.
        var el = new EtiquetaElemento
        {
            Campo = campo,
            XMm = xMm,
            YMm = yMm,
            AnchoMm = anchoMm
        };

        switch (campo)
        {
            case EtiquetaCampo.Nombre:
                el.FuentePts = 8f;
                el.AltoMm = 4.5f;
                break;

            case EtiquetaCampo.Precio:
                el.FuentePts = 14f;
                el.Negrita = true;
                el.AltoMm = 7f;
                break;

            case EtiquetaCampo.PrecioNivel:
                el.FuentePts = 8f;
                el.AltoMm = 4.5f;
                // Level 2 matches the old "mayoreo" price that the legacy settings migrate into.
                el.Nivel = 2;
                el.Prefijo = "Mayoreo: ";
                break;

            case EtiquetaCampo.EscalaPrecios:
                el.FuentePts = 7f;
                el.AltoMm = 12f;
                break;

            case EtiquetaCampo.CodigoBarras:
                el.FuentePts = 6f;
                el.AltoMm = 12f;
                break;

            case EtiquetaCampo.CodigoQR:
                el.FuentePts = 6f;
                el.AltoMm = 15f;
                el.AnchoMm = 15f;
                el.Simbologia = EtiquetaSimbologia.QR;
                el.MostrarTextoCodigo = false;
                break;

            case EtiquetaCampo.Existencia:
                el.FuentePts = 7f;
                el.AltoMm = 4f;
                el.Prefijo = "Exist: ";
                // Stock is shown as a whole number by default; Decimales is the only place the
                // number of digits comes from.
                el.Decimales = 0;
                break;

            case EtiquetaCampo.Almacen:
                el.FuentePts = 7f;
                el.AltoMm = 4f;
                el.Prefijo = "Alm: ";
                break;

            case EtiquetaCampo.Clave:
                el.FuentePts = 7f;
                el.AltoMm = 4f;
                el.Prefijo = "Clave: ";
                break;

            case EtiquetaCampo.Fecha:
                el.FuentePts = 6f;
                el.AltoMm = 3.5f;
                // For date fields Texto is the .NET format string, not literal text.
                el.Texto = "dd/MM/yyyy";
                break;

            case EtiquetaCampo.Linea:
                // A line's height equals its stroke, so it occupies one thin band rather than a
                // box.
                el.AltoMm = 0.3f;
                el.GrosorMm = 0.3f;
                break;

            case EtiquetaCampo.Recuadro:
                el.AltoMm = 10f;
                el.GrosorMm = 0.3f;
                break;

            case EtiquetaCampo.Texto:
                el.FuentePts = 9f;
                el.AltoMm = 5f;
                el.Texto = "TEXTO";
                break;

            case EtiquetaCampo.Foto:
                // Foto de credencial por defecto: vertical (3:4).
                el.AnchoMm = Math.Min(anchoMm, 20f);
                // Height follows the capped width at 3:4, e.g. a 20 mm width gives about 26.7 mm.
                el.AltoMm = el.AnchoMm * 4f / 3f;
                break;

            case EtiquetaCampo.ImagenFija:
                // Only the width is capped; the height stays at 15 mm whatever width was
                // requested.
                el.AnchoMm = Math.Min(anchoMm, 15f);
                el.AltoMm = 15f;
                break;

            case EtiquetaCampo.FechaIngreso:
                el.FuentePts = 7f;
                el.AltoMm = 4f;
                el.Prefijo = "Ingreso: ";
                el.Texto = "dd/MM/yyyy";
                break;

            case EtiquetaCampo.Vigencia:
                el.FuentePts = 7f;
                el.AltoMm = 4f;
                el.Prefijo = "Vigencia: ";
                el.Texto = "dd/MM/yyyy";
                break;

            case EtiquetaCampo.Folio:
                // Número de serie consecutivo, asignado por etiqueta al lote
                // (ver EtiquetaFolio.Asignar).
                el.FuentePts = 8f;
                el.AltoMm = 4.5f;
                el.Prefijo = "Folio: ";
                break;

            default:
                // Any field without its own case, such as Familia, Proveedor or Puesto, gets a
                // small single-line text size.
                el.FuentePts = 7f;
                el.AltoMm = 4f;
                break;
        }

        return el;
    }
}
