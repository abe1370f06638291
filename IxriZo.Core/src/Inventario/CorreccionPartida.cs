using System;

namespace IxriZo.Core.Inventario;

/// <summary>
/// CORRECCIÓN DE UNA PARTIDA DE UN MOVIMIENTO, SIN RECAPTURAR NADA.
///
/// Cuando una partida de un movimiento se había tecleado mal (la cantidad, el costo o
/// el lote), al volver a capturar el artículo se decide qué se conserva y qué se
/// pregunta de nuevo. La regla:
///  - la talla se conserva;
///  - el lote es el dato sensible. En una ENTRADA no mueve saldo, se conserva; en una
///    salida o un traspaso se vuelve a elegir, porque ahí se valida su saldo;
///  - si se capturó otro artículo, o la partida venía pendiente de asignar, no se
///    conserva nada.
///
/// Esta clase es de reglas puras para poder probarla: lo que conserva y lo que pregunta
/// se decide en un método, y quien la llama sólo aplica la decisión.
/// </summary>
public static class CorreccionPartida
{
    /// <summary>Prefijo del aviso de la barra cuando se está corrigiendo una partida.</summary>
    public const string PrefijoAviso = "Corrigiendo";

    /// <summary>Atajo para corregir la partida seleccionada.</summary>
    public const string Atajo = "F2";

    /// <summary>
    /// Qué se conserva y qué se vuelve a preguntar al corregir una partida.
    ///  - ConservaTalla / ConservaLote: el valor capturado se arranca ya puesto;
    ///  - Motivo: para el mensaje de la barra, en plata.
    /// </summary>
    public readonly record struct Decision(bool ConservaTalla, bool ConservaLote, string Motivo);

    /// <summary>
    /// Decide qué conserva una partida al corregirla.
    /// </summary>
    /// <param name="partida">La partida del movimiento, tal como está en el detalle.</param>
    /// <param name="idArticuloCapturado">
    /// El artículo que quedó capturado al volver a escogerlo. Si no es el mismo de la
    /// partida, no se conserva nada.
    /// </param>
    /// <param name="tipoMovimiento">El tipo de movimiento, del que se deduce su sentido.</param>
    public static Decision Decidir(Partida partida, int idArticuloCapturado, string? tipoMovimiento)
    {
        // An id of zero or less never matches, so a partida with no article never keeps anything
        // even if the captured id is also zero.
        if (partida.IdArticulo <= 0 || partida.IdArticulo != idArticuloCapturado)
        {
            return new Decision(false, false,
                "se capturó otro artículo: no se conserva nada de la partida");
        }

        // Partida que vino de una transferencia o un importador sin talla ni lote de origen:
        // no había nada capturado que conservar, así que se pregunta todo como en cualquier
        // captura.
        if (partida.PendienteAsignar)
        {
            // Checked before talla and lote, so a pending partida keeps nothing even when it
            // happens to carry a talla or a lote.
            return new Decision(false, false,
                "la partida importada no traía talla ni lote: se preguntan como en cualquier captura");
        }

        // Talla counts only when both the talla id is positive and the text is not blank; either
        // alone is not enough.
        bool conservaTalla = partida.TieneTalla;

        // Without a fixed lote the direction of the movement does not matter, so it is never
        // looked up here.
        if (!partida.TieneLote)
        {
            return new Decision(conservaTalla, false,
                conservaTalla ? "se conserva la talla" : "no traía talla ni lote fijo");
        }

        // Una entrada no valida saldo de lote, así que no hay nada que se pueda extraviar
        // al conservarlo.
        var sentido = DireccionMovimiento.De(tipoMovimiento);
        // Only an incoming movement keeps the lote; outgoing, transfer and any unrecognized type
        // all fall through to re-asking it.
        if (sentido == DireccionMovimiento.Sentido.Entra)
        {
            return new Decision(conservaTalla, true,
                "entrada: se conserva el lote, sin saldo que validar");
        }

        // Partida con lote fijo en una salida o un traspaso: se reabre el diálogo del lote,
        // que es el que valida su saldo.
        bool abreDialogo = conservaTalla;
        // The switch only chooses the message; every branch below returns the same decision.
        string motivo = sentido switch
        {
            DireccionMovimiento.Sentido.Sale    => "salida: el lote se vuelve a elegir, ahí se valida su saldo",
            DireccionMovimiento.Sentido.Pasa    => "traspaso: el lote se vuelve a elegir, ahí se valida su saldo",
            _                                    => "tipo de movimiento no reconocido: el lote se vuelve a preguntar",
        };
        // The lote is never kept on this path, and the talla is kept exactly when the partida had
        // one.
        return new Decision(abreDialogo, false, motivo);
    }

    /// <summary>
    /// La partida del movimiento que origina la corrección.
    ///  - IdArticuloTalla > 0 es un artículo con talla; 0 o null es que no hay talla.
    ///  - PendienteAsignar: la partida vino de una transferencia o de un importador sin
    ///    talla ni lote de origen.
    /// </summary>
    public readonly record struct Partida(
        int IdArticulo,
        int? IdArticuloTalla,
        string? Talla,
        string? Lote,
        DateTime? Caducidad,
        bool LotePeps,
        bool EsPieza,
        bool PendienteAsignar)
    {
        public bool TieneTalla => IdArticuloTalla is > 0 && !string.IsNullOrWhiteSpace(Talla);

        /// <summary>
        /// Si la partida trae un lote fijo: un lote capturado, una caducidad o una pieza,
        /// siempre que no sea un lote PEPS.
        /// </summary>
        public bool TieneLote =>
            !LotePeps && (!string.IsNullOrWhiteSpace(Lote) || Caducidad.HasValue || EsPieza);
    }

    /// <summary>
    /// Aviso de la barra mientras la partida está en la captura por corregirse: deja ver
    /// qué va a regresar y, si hay lote fijo, que se va a volver a elegir.
    /// </summary>
    public static string Aviso(Partida partida, string clave, string nombre, string? tipoMovimiento)
    {
        // Blank clave and nombre become "(sin clave)", so the notice never shows empty quotes.
        string articulo = Articulo(clave, nombre);
        string cosas = string.Empty;

        // Talla and lote are trimmed because the conditions that admit them ignore surrounding
        // whitespace.
        if (partida.TieneTalla) cosas += $" · talla {partida.Talla!.Trim()}";

        // A PEPS lote is not shown at all, because TieneLote is false for it even when Lote has
        // text.
        if (partida.TieneLote)
        {
            // A typed lote wins over the expiry date; a piece with neither adds no text.
            if (!string.IsNullOrWhiteSpace(partida.Lote))
            {
                cosas += $" · lote {partida.Lote!.Trim()}";
            }
            else if (partida.Caducidad is { } caducidad)
            {
                // Invariant culture with an explicit pattern keeps the date as day/month/year
                // whatever the machine's regional settings are.
                cosas += $" · caducidad {caducidad.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)}";
            }
        }

        // It decides against the partida's own article, so only the pending flag and the movement
        // direction can make the lote come back.
        var decision = Decidir(partida, partida.IdArticulo, tipoMovimiento);
        // The "chosen again" note appears only when a fixed lote is not kept, for example a lote
        // in an outgoing movement.
        string regreso = partida.TieneLote && !decision.ConservaLote
            ? " (el lote se vuelve a elegir)"
            : string.Empty;

        return $"{PrefijoAviso} «{articulo}»{cosas}. Agregar la regresa al movimiento{regreso}; Esc la deja como estaba.";
    }

    /// <summary>Aviso de regreso sin cambios.</summary>
    public static string AvisoRegresoSinCambios(string? clave, string? nombre) =>
        $"«{Articulo(clave, nombre)}» regresó al movimiento sin cambios.";

    /// <summary>Aviso de regreso corregido (cantidad, costo, lote o talla distintos).</summary>
    public static string AvisoCorregida(string? clave, string? nombre) =>
        $"«{Articulo(clave, nombre)}» se corrigió y regresó al movimiento.";

    /// <summary>
    /// Aviso de regreso cuando el artículo capturado al final es otro: dice qué se fue y
    /// qué entró en su lugar.
    /// </summary>
    public static string AvisoSustituida(string? clave, string? nombre, string? claveNueva, string? nombreNueva) =>
        $"«{Articulo(clave, nombre)}» se sustituyó por «{Articulo(claveNueva, nombreNueva)}».";

    /// <summary>
    /// Pregunta cuando, con una partida en corrección, se va a agregar otro artículo.
    ///
    /// Los tres desenlaces de la pregunta:
    ///  - Sí: SUSTITUIR, la corrección asume el artículo nuevo y el original sale del
    ///    movimiento;
    ///  - No: la corrección regresa sin cambios y el artículo nuevo se agrega aparte;
    ///  - Cancelar: no se agrega nada.
    /// </summary>
    public static string PreguntaOtroArticulo(string? clave, string? nombre, string? claveNueva, string? nombreNueva)
    {
        // Both names go through the same fallback so a missing clave or nombre still reads
        // naturally in all three options.
        string articulo = Articulo(clave, nombre);
        string otro = Articulo(claveNueva, nombreNueva);

        return $"La partida «{articulo}» está en la captura para corregirla, y se va a agregar «{otro}».\n\n" +
               $"¿Sustituir «{articulo}» por «{otro}»?\n\n" +
               $"Sí: «{articulo}» sale del movimiento y entra «{otro}».\n" +
               $"No: «{articulo}» regresa sin cambios y «{otro}» se agrega aparte.\n" +
               "Cancelar: no se agrega nada.";
    }

    /// <summary>
    /// Qué hace el doble clic sobre el renglón de un documento.
    ///
    ///  - Lo que no es compra: la ventana de edición de renglón.
    ///  - Compra de un artículo real del catálogo: RECAPTURA, se jala la partida de
    ///    vuelta a la captura con su talla, su lote y su caducidad.
    ///  - Artículo libre, sin clave o kit: la ventana de edición de renglón.
    /// </summary>
    public static DobleClicDocumento DobleClicEnDocumento(bool esCompra, int idArticulo,
        string? clave, bool esArticuloLibre, bool esKit)
    {
        // Any movement that is not a purchase goes to the window, whatever the article is.
        if (!esCompra) return DobleClicDocumento.EditarEnVentana;

        // All four conditions are required; one failing, such as a kit with a valid id and clave,
        // sends the row to the window.
        bool articuloReal = idArticulo > 0
                             && !string.IsNullOrWhiteSpace(clave)
                             && !esArticuloLibre
                             && !esKit;

        return articuloReal
            ? DobleClicDocumento.Recapturar
            : DobleClicDocumento.EditarEnVentana;
    }

    /// <summary>Qué acción le toca al doble clic sobre el renglón de un documento.</summary>
    public enum DobleClicDocumento
    {
        /// <summary>La ventana de edición de renglón (venta, artículo libre, kit).</summary>
        EditarEnVentana,
        /// <summary>Jalar la partida a la captura para corregirla (talla/lote conservados).</summary>
        Recapturar
    }

    /// <summary>
    /// Por qué Corregir partida no aplica, en plata, o null si sí se puede.
    /// </summary>
    /// <param name="consultaSoloLectura">Está viendo un documento consultado.</param>
    /// <param name="renglonesEnDetalle">Partidas del movimiento al momento de pedirlo.</param>
    /// <param name="hayPartidaSeleccionada">Hay una partida marcada en el detalle.</param>
    /// <param name="hayPartidaEnCaptura">Ya se está corrigiendo una partida.</param>
    public static string? AtajoNoAplica(bool consultaSoloLectura, int renglonesEnDetalle,
        bool hayPartidaSeleccionada, bool hayPartidaEnCaptura)
    {
        // Read-only is checked first, so a consulted document gives that reason even when it has
        // no rows.
        if (consultaSoloLectura)
            return "Está viendo un movimiento consultado (solo lectura): sus partidas no se corrigen.";

        // Sin renglones en el detalle y con una partida en la captura: ésa es la única, y
        // lo que falta es Agregar.
        if (renglonesEnDetalle <= 0)
        {
            // With zero rows and a partida in capture, the only step left is Agregar or Esc, not
            // selecting a row.
            if (hayPartidaEnCaptura)
                return "La única partida ya está en la captura: Agregar la regresa al movimiento; Esc la deja como estaba.";

            return "No hay partidas en el detalle para corregir.";
        }

        // Null is returned only with rows present, no read-only view, and a row selected; a
        // partida already in capture does not block it here.
        if (!hayPartidaSeleccionada)
            return "Seleccione en el detalle la partida que va a corregir y presione F2.";

        return null;
    }

    /// <summary>
    /// Mensaje del guardado cuando la partida todavía está en la captura: guardar el
    /// documento así la dejaría fuera del movimiento.
    /// </summary>
    public static string MensajeGuardarConPartidaEnCaptura(string? clave, string? nombre) =>
        "La partida «" + Articulo(clave, nombre) + "» está en la captura para corregirla y todavía NO forma parte del movimiento.\n\n" +
        "Presione Agregar para regresarla con sus cambios, o Esc para dejarla como estaba; después guarde.";

    /// <summary>
    /// Renglón del detalle donde cae la partida traída de regreso: su posición original,
    /// acotada a los renglones que hay; un índice negativo cae en el primero.
    /// </summary>
    /// <param name="indiceOriginal">Posición que ocupaba la partida, 0-based.</param>
    /// <param name="renglonesEnDetalle">Los renglones que están pintados.</param>
    public static int IndiceDeRegreso(int indiceOriginal, int renglonesEnDetalle)
    {
        // A negative row count is treated as zero so the clamp below cannot return a negative
        // index.
        if (renglonesEnDetalle < 0) renglonesEnDetalle = 0;
        if (indiceOriginal < 0) return 0;

        // The index may equal the row count, meaning one past the last row: with 3 rows, index 5
        // becomes 3, so the partida goes at the end.
        return indiceOriginal <= renglonesEnDetalle ? indiceOriginal : renglonesEnDetalle;
    }

    // Cuando no hay clave (o nombre) el aviso no debe quedar raro.
    private static string Articulo(string? clave, string? nombre)
    {
        // Null and whitespace are handled the same way, so a clave of only spaces counts as
        // absent.
        string k = (clave ?? string.Empty).Trim();
        string n = (nombre ?? string.Empty).Trim();
        if (k.Length > 0 && n.Length > 0) return $"{k} — {n}";
        return k.Length > 0 ? k : (n.Length > 0 ? n : "(sin clave)");
    }
}
