namespace IxriZo.Core.Restaurante;

/// <summary>
/// Qué pasa con una partida de una comanda cuando se cancela.
/// <para>
/// Es un paquete puro: sin UI, sin SQL. Así la decisión puede probarse aparte.
/// </para>
/// <para>
/// La decisión se toma del <b>status</b> de la partida: 1 nunca salió, 2 y 6 salen del almacén en el
/// cobro, y 3 y 4 ya se usaron.
/// </para>
/// </summary>
public static class CancelacionPartida
{
    /// <summary>No se ha enviado a cocina.</summary>
    public const int Pendiente = 1;
    /// <summary>Enviada a cocina y todavía sin terminar — sus insumos siguen en el almacén.</summary>
    public const int EnCocina = 2;
    /// <summary>Terminada por cocina — los insumos ya se usaron.</summary>
    public const int Listo = 3;
    /// <summary>Entregada en la mesa — los insumos ya se usaron.</summary>
    public const int Entregado = 4;
    /// <summary>Ya cancelada.</summary>
    public const int Cancelado = 5;
    /// <summary>Tomada por el cocinero pero sin terminar — sus insumos siguen en el almacén.</summary>
    public const int EnPreparacion = 6;

    /// <summary>El origen del movimiento de merma de una cancelación.</summary>
    public const string OrigenMerma = "CancelacionComanda";
    /// <summary>La serie de los movimientos de merma.</summary>
    public const string SerieFolioMerma = "M";
    /// <summary>
    /// El texto con el que se muestran las mermas de cancelación, y el inicio de la observación de una
    /// partida cancelada.
    /// </summary>
    public const string EtiquetaCausa = "Cancelación de producto";
    /// <summary>La columna de la causa cuando el movimiento no tiene una.</summary>
    public const string SinClasificar = "(sin clasificar)";
    /// <summary>El mesero cuando la comanda no anda a su nombre.</summary>
    public const string SinMesero = "(sin mesero)";
    /// <summary>El usuario que canceló cuando no se pudo identificar.</summary>
    public const string SinUsuario = "(sin usuario)";
    /// <summary>
    /// Largo máximo de cada nombre en la observación, para que la observación no se pase de su tope.
    /// </summary>
    public const int LargoMaximoNombre = 80;
    /// <summary>
    /// Largo máximo de la observación que escribe <see cref="Observacion"/>, con el tope de cada nombre
    /// aplicado. Si algún día se cambia el formato o el tope, este número hay que moverlo con ellos.
    /// </summary>
    public static readonly int LargoMaximoObservacion =
        EtiquetaCausa.Length + " — Mesero: ".Length + LargoMaximoNombre + " · Canceló: ".Length + LargoMaximoNombre;

    /// <summary>
    /// La decisión de una partida según su status en <c>ComandaParticion</c>.
    /// </summary>
    public static Decision Decidir(int status) => status switch
    {
        Pendiente => new Decision(Destino.Eliminar,
            "Todavía no se envía a cocina: se quita de la cuenta y no toca el almacén."),
        EnCocina => new Decision(Destino.CancelarSinSalida,
            "Ya se envió a cocina pero no está listo: se cancela y sus insumos se quedan en el almacén (salen solo al cobrar)."),
        EnPreparacion => new Decision(Destino.CancelarSinSalida,
            "El cocinero lo tomó pero no está listo: se cancela y sus insumos se quedan en el almacén."),
        Listo => new Decision(Destino.CancelarConMerma,
            "La cocina ya lo terminó: sus insumos ya se usaron y salen del almacén como merma."),
        Entregado => new Decision(Destino.CancelarConMerma,
            "Ya se entregó en la mesa: sus insumos salen del almacén como merma."),
        Cancelado => new Decision(Destino.YaCancelada, "La partida ya está cancelada."),
        _ => new Decision(Destino.Desconocido,
            $"La partida trae un estado que el sistema no reconoce ({status}): no se cancela, para no dejar el almacén sin rastro. Vuelva a cargar la comanda."),
    };

    /// <summary>
    /// El texto de observación de una partida cancelada: <c>Cancelación de producto — Mesero: … ·
    /// Canceló: …</c>. Los nombres pasan por <see cref="Nombre"/>, así que el tope de la observación ya
    /// está fijado en <see cref="LargoMaximoObservacion"/> — hay que moverlos juntos, no uno sin el otro.
    /// </summary>
    public static string Observacion(string? mesero, string? cancelo) =>
        $"{EtiquetaCausa} — Mesero: {Nombre(mesero, SinMesero)} · Canceló: {Nombre(cancelo, SinUsuario)}";

    /// <summary>
    /// Un nombre ya listo: sin espacios sobrantes ni caracteres de control, y sin pasarse de
    /// <see cref="LargoMaximoNombre"/> — si se pasa, se corta y termina en «…».
    /// </summary>
    public static string Nombre(string? texto, string siVacio)
    {
        // Null, empty or whitespace-only input gets the caller's fallback text.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return siVacio;
        }
        var de_un_espacio = new System.Text.StringBuilder(texto.Length);
        var espacio_pendiente = false;
        foreach (var caracter in texto)
        {
            // Control characters count as whitespace, so line breaks or tabs in a name cannot
            // split the observation.
            if (char.IsWhiteSpace(caracter) || char.IsControl(caracter))
            {
                // The pending space is only set once something has been written, so leading
                // whitespace is dropped. It is only written before the next visible character, so
                // trailing whitespace is dropped too. Runs of whitespace collapse to a single
                // space.
                espacio_pendiente = de_un_espacio.Length > 0;
                continue;
            }
            if (espacio_pendiente)
            {
                de_un_espacio.Append(' ');
                espacio_pendiente = false;
            }
            de_un_espacio.Append(caracter);
        }
        var limpio = de_un_espacio.ToString();
        // Input made only of control characters ends up empty after cleaning and also gets the
        // fallback.
        if (limpio.Length == 0)
        {
            return siVacio;
        }
        if (limpio.Length <= LargoMaximoNombre)
        {
            return limpio;
        }
        // This keeps 79 characters plus "…", so the result never exceeds LargoMaximoNombre (80).
        var corte = LargoMaximoNombre - 1;
        // If index 78 is a high surrogate, its low half at index 79 would be cut off. Dropping one
        // more character keeps the pair whole.
        if (char.IsHighSurrogate(limpio[corte - 1]))
        {
            corte--; // que no corte a la mitad de un emoji
        }
        // TrimEnd stops a space from sitting just before the ellipsis. The result can therefore be
        // shorter than 80.
        return limpio[..corte].TrimEnd() + "…";
    }

    /// <summary>
    /// ¿Este movimiento de almacén es una merma de cancelación? Lo es si es de la serie de merma y su
    /// origen es <see cref="OrigenMerma"/>.
    /// </summary>
    public static bool EsMermaDeCancelacion(string? tipoMovimiento, string? origenDocumento) =>
        string.Equals(tipoMovimiento, SerieFolioMerma, StringComparison.Ordinal)
        && string.Equals(origenDocumento, OrigenMerma, StringComparison.Ordinal);

    /// <summary>
    /// La expresión T-SQL para «la causa de un movimiento»: si la merma es de un pedido cancelado, pone
    /// <see cref="EtiquetaCausa"/> — si no, hace el <c>CASE WHEN ac.Nombre IS NOT NULL THEN ac.Nombre ELSE
    /// N'(sin clasificar)'</c> de siempre.
    /// <para>
    /// Los nombres de alias NO se parametrizan (no son literales): entran a la cadena tal cual, así que
    /// se validan.
    /// </para>
    /// </summary>
    public static string CausaSql(string aliasMovimiento, string aliasCausa)
    {
        // Aliases are validated before being interpolated into the SQL. The constants placed
        // inside the quoted literals must never contain an apostrophe.
        var am = Alias(aliasMovimiento, nameof(aliasMovimiento));
        var causa = Alias(aliasCausa, nameof(aliasCausa));
        // This test has to match EsMermaDeCancelacion: same series and same origin. Otherwise the
        // report and the code would classify the same movement differently.
        return $"CASE WHEN {am}.tipo_movimiento = '{SerieFolioMerma}' AND {am}.origen_documento = N'{OrigenMerma}' THEN N'{EtiquetaCausa}' "
               + $"WHEN {causa}.Nombre IS NOT NULL THEN {causa}.Nombre ELSE N'{SinClasificar}' END";
    }

    /// <summary>
    /// Only an ASCII identifier is accepted: a letter or underscore, then letters, digits or
    /// underscores. Anything else, including dots, spaces or brackets, throws ArgumentException
    /// naming the caller's parameter.
    /// </summary>
    private static string Alias(string alias, string parametro)
    {
        if (string.IsNullOrWhiteSpace(alias))
        {
            throw new ArgumentException("El alias es obligatorio.", parametro);
        }
        // The surrounding spaces are trimmed before the checks, and the trimmed form is what gets
        // interpolated.
        var limpio = alias.Trim();
        // After the blank check, the trimmed text has at least one character, so index 0 exists.
        if (!(char.IsAsciiLetter(limpio[0]) || limpio[0] == '_'))
        {
            throw new ArgumentException($"«{alias}» no es un alias válido.", parametro);
        }
        foreach (var letra in limpio)
        {
            if (!(char.IsAsciiLetterOrDigit(letra) || letra == '_'))
            {
                throw new ArgumentException($"«{alias}» no es un alias válido.", parametro);
            }
        }
        return limpio;
    }

    /// <summary>Lo que se le hace a una partida.</summary>
    public enum Destino
    {
        /// <summary>Se quita de la cuenta (pendiente, status 1).</summary>
        Eliminar,
        /// <summary>Se cancela (status 2 o 6) sin tocar el almacén.</summary>
        CancelarSinSalida,
        /// <summary>Se cancela (status 3 o 4) y sus insumos salen del almacén como merma.</summary>
        CancelarConMerma,
        /// <summary>La partida ya venía cancelada — no hay nada que hacer.</summary>
        YaCancelada,
        /// <summary>El status no es uno que el sistema conozca — no se toca nada hasta saber por qué.</summary>
        Desconocido,
    }

    /// <summary>
    /// Lo que pasa con una partida y por qué: el destino y el motivo — un diagnóstico y el mensaje que
    /// le muestra la cuenta.
    /// </summary>
    /// <param name="Destino">Qué se le hace.</param>
    /// <param name="Motivo">Por qué, en una oración completa — para el mensaje de la cuenta.</param>
    public readonly record struct Decision(Destino Destino, string Motivo)
    {
        /// <summary>¿Se cancela y sale del almacén?</summary>
        public bool RegistraMerma => Destino == Destino.CancelarConMerma;

        /// <summary>¿Se le cambia el status a cancelada?</summary>
        public bool SePuedeCancelar => Destino is Destino.CancelarSinSalida or Destino.CancelarConMerma;
    }
}
