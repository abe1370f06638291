using System.Drawing;
using DevExpress.XtraEditors;
using System.Windows.Forms;

namespace IxriZo.Ventas;

/// <summary>
/// Utilidades VISUALES para los puntos de venta táctiles (iPad / monitor touch).
/// NO altera funcionalidad: sólo entrega fuente, colores, botones con tamaño mínimo
/// táctil y el color guardado (ArgbColor) usado por artículos y grupos.
///
/// Se agrega una paleta FORMAL (azules serios + grises neutros) en lugar del
/// negro / verde neón / naranja saturado del tema oscuro anterior.
///  - Acento / Exito / Peligro mantienen semántica pero pasan a colores corporativos.
///  - El color GUARDADO de cada artículo y grupo (tile, línea de ticket, subtotal) NO
///    cambia: sigue leyéndose desde la BD vía ArgbColor. Sólo cambia el chrome global.
/// </summary>
public static class TemaTouch
{
    /// <summary>Alto mínimo recomendado para un botón táctil.</summary>
    public const int MinTarget = 48;

    // ============================================================================
    // PALETA "AZUL ZENLABEX".
    // Todos los colores de la aplicación Ventas devienen de este bloque. Así las
    // pantallas secundarias (Buscar, Devoluciones, etc.) heredan el mismo azul sin
    // tener que recablearlas una por una; si el dueño pide otro tono, se cambia en
    // un solo punto.
    // ============================================================================
    public static readonly Color Acento      = Color.FromArgb(0, 113, 179);   // azul corporativo
    /// <summary>
    /// Screens read these shared static colours, so a change here restyles every Ventas screen at
    /// once.
    /// </summary>
    public static readonly Color AzulFuerte  = Color.FromArgb(0, 90, 170);    // hover / rejilla
    public static readonly Color Exito       = Color.FromArgb(28, 125, 69);   // verde esmeralda
    public static readonly Color Peligro     = Color.FromArgb(192, 57, 43);   // rojo carmín
    public static readonly Color Naranja     = Color.FromArgb(161, 88, 24);   // ámbar grave
    public static readonly Color Seleccion   = Color.FromArgb(41, 128, 185);  // azul selección
    public static readonly Color Fondo       = Color.FromArgb(242, 242, 247);   // "systemGroupedBackground" iOS
    public static readonly Color Panel       = Color.FromArgb(255, 255, 255);   // blanco puro
    public static readonly Color Panel2      = Color.FromArgb(239, 239, 240);   // "secondarySystemGroupedBackground" gris cálido Apple — panel "de segundo nivel"
    public static readonly Color Separador   = Color.FromArgb(220, 220, 221);   // línea fina de iOS cálida
    public static readonly Color FilaAlterna = Color.FromArgb(252, 252, 255);   // zebra sutil
    public static readonly Color FilaSeleccionada = Color.FromArgb(153, 204, 255); // azul claro de fila seleccionada
    public static readonly Color Neutro      = Color.FromArgb(236, 240, 241);   // tile por defecto (neutral frío)
    public static readonly Color Borde       = Color.FromArgb(200, 200, 200);   // borde panel neutro
    public static readonly Color Texto       = Color.FromArgb(44, 62, 80);      // gris azulado profundo
    public static readonly Color TextoTenue  = Color.FromArgb(100, 105, 115);   // gris de iOS (labels, captions)

    /// <summary>
    /// Paleta de tonos sugerida al crear un grupo o artículo: nueve colores
    /// sobrios, cada uno en una posición distinta del círculo cromático.
    /// </summary>
    public static readonly Color[] Categorias = new[]
    {
        Color.FromArgb(39, 123, 178),   // Azul
        Color.FromArgb(30, 134, 74),    // Verde
        Color.FromArgb(198, 79, 0),     // Naranja
        Color.FromArgb(142, 68, 173),   // Morado
        Color.FromArgb(192, 57, 43),    // Rojo
        Color.FromArgb(18, 131, 109),   // Verde azulado
        Color.FromArgb(160, 103, 12),   // Ocre
        Color.FromArgb(52, 73, 94),     // Azul pizarra
        Color.FromArgb(108, 119, 120),  // Gris
    };

    /// <summary>Azul muy claro de resaltado para el tile SELECCIONADO (degradación de 3 planos).</summary>
    public static readonly Color SeleccionSuave = Color.FromArgb(232, 244, 253);

    /// <summary>Lavanda apagada para realces de estado (proveedor fijado en el ticket, aviso suave).</summary>
    public static readonly Color Violeta = Color.FromArgb(125, 95, 165);

    /// <summary>
    /// Par tinte + tono de forma de pago. Un solo tipo en vez de dos arreglos que
    /// había que mantener alineados por índice: si a futuro se agrega un cuarto
    /// token a cada forma de pago, el compilador obliga a actualizar el dato en
    /// la misma línea.
    /// </summary>
    public readonly record struct FamiliaPago(Color Suave, Color Solido);

    /// <summary>
    /// Píldoras de forma de pago: tinte suave en reposo y tono sólido al quedar
    /// seleccionada como destino. Son controles de interfaz, no etiquetas libres
    /// de colores, así que conviene que el operador las reconozca como parte del
    /// mismo sistema visual.
    /// </summary>
    public static readonly FamiliaPago PagoEfectivo      = new(Color.FromArgb(225, 245, 238), Exito);
    /// <summary>
    /// Each payment family pairs a light tint for the idle state with a solid tone for the selected
    /// state; Efectivo, Credito and Tarjeta reuse the semantic colours above.
    /// </summary>
    public static readonly FamiliaPago PagoCredito       = new(Color.FromArgb(250, 238, 218), Naranja);
    public static readonly FamiliaPago PagoTarjeta       = new(Color.FromArgb(230, 241, 251), Acento);
    public static readonly FamiliaPago PagoTransferencia = new(Color.FromArgb(224, 242, 241), Color.FromArgb(0, 105, 92));
    public static readonly FamiliaPago PagoVales         = new(Color.FromArgb(238, 237, 254), Color.FromArgb(60, 52, 137));
    public static readonly FamiliaPago PagoOtros         = new(Color.FromArgb(236, 239, 241), Color.FromArgb(69, 90, 104));

    /// <summary>Azul claro para el texto del ACENTO de un tile/botón (precio, bote en el punto).</summary>
    public static readonly Color TextoSobreAcento = Color.FromArgb(220, 240, 255);

    /// <summary>
    /// Color guardado (ArgbColor) de un artículo o grupo, tal cual se leyó de la BD.
    /// </summary>
    public static Color ColorGuardado(int argb) => Color.FromArgb(argb);

    /// <summary>
    /// Every font in the theme is Segoe UI; each call returns a new Font that the caller owns and
    /// must dispose.
    /// </summary>
    public static Font Fuente(float sz, bool bold = false)
        => new("Segoe UI", sz, bold ? FontStyle.Bold : FontStyle.Regular);

    public static Font Fuente(float sz, FontStyle estilo)
        => new("Segoe UI", sz, estilo);

    /// <summary>Deja un botón con estilo coherente, fuente legible y alto táctil.</summary>
    public static SimpleButton Estilo(SimpleButton b, Color fondo, Color fore,
                                      float sz = 12f, bool bold = true)
    {
        // The Use* flags must be set along with the colours: without UseBackColor/UseForeColor the
        // skin colour wins and the assigned value is ignored.
        b.Appearance.BackColor = fondo;
        b.Appearance.ForeColor = fore;
        b.Appearance.Options.UseBackColor = true;
        b.Appearance.Options.UseForeColor = true;
        // Each call builds a new Font from Fuente; the button does not share one instance across
        // calls.
        b.Appearance.Font = Fuente(sz, bold);
        b.Appearance.Options.UseFont = true;
        // Buttons shorter than MinTarget are raised to 48 px; taller ones keep their height, so
        // this only ever grows the button.
        if (b.Height < MinTarget) b.Height = MinTarget;
        b.Cursor = Cursors.Hand;
        return b;
    }

    /// <summary>Botón nuevo ya estilizado.</summary>
    public static SimpleButton Boton(string texto, Color fondo, Color fore,
                                     System.Drawing.Size size, float sz = 12f)
    {
        // The size is set before Estilo, so a requested height below 48 is still raised to
        // MinTarget.
        var b = new SimpleButton { Text = texto, Size = size };
        return Estilo(b, fondo, fore, sz);
    }

    // ------------------------------------------------------------------
    // Acciones del POS tradicional.
    //
    // Cobrar como acción principal, devolución con texto rojo-peligro y
    // botones neutros. Antes la gran mayoría usaba Estilo(...) con color FIJO,
    // así que no se podía "neutralizar" un botón (quitándole el BackColor) para
    // que tomara el color heredado. Estos helpers resuelven eso de forma
    // centralizada.
    // ------------------------------------------------------------------

    /// <summary>
    /// ÚNICA acción principal del POS: fondo azul + texto blanco, en negrita.
    /// Hace inequívoco el botón que avanza la venta.
    /// </summary>
    public static SimpleButton AccionPrincipal(SimpleButton b)
    {
        // Unlike Estilo, this does not enforce MinTarget height; the caller keeps whatever size
        // the button already has.
        b.Appearance.BackColor = Acento;
        b.Appearance.ForeColor = Color.White;
        b.Appearance.Options.UseBackColor = true;
        b.Appearance.Options.UseForeColor = true;
        // Keeps the button's current font size and only forces bold, unlike Estilo, which takes an
        // explicit size.
        b.Appearance.Font = Fuente(b.Font.Size, bold: true);
        b.Appearance.Options.UseFont = true;
        b.Cursor = Cursors.Hand;
        return b;
    }

    /// <summary>
    /// Acción peligrosa (devolución, baja, eliminar): texto rojo SOBRE tono neutro,
    /// nunca bloque rojo lleno, y conservando su texto. Un botón rojo relleno junto
    /// a "Cobrar" invita a pulsarlo por accidente.
    /// </summary>
    public static SimpleButton AccionPeligrosa(SimpleButton b)
    {
        // Turning off UseBackColor rather than assigning a neutral colour lets the button pick up
        // the panel or skin tone, so it follows any theme change.
        b.Appearance.Options.UseBackColor = false; // hereda el tono neutro del panel
        b.Appearance.ForeColor = Peligro;
        b.Appearance.Options.UseForeColor = true;
        return b;
    }

    /// <summary>
    /// Devuelve al botón a su aspecto por defecto (quita el color fijo y deja que
    /// tome el tono neutro heredado). Lo usa el estilo MONOCROMO: un solo tono
    /// coherente en lugar de múltiples pares de color peleados entre sí.
    /// </summary>
    public static SimpleButton AccionNeutra(SimpleButton b)
    {
        // Only the Use* flags are cleared; the stored BackColor/ForeColor stay in Appearance and
        // come back if a flag is turned on again.
        b.Appearance.Options.UseBackColor = false;
        b.Appearance.Options.UseForeColor = false;
        return b;
    }
}
