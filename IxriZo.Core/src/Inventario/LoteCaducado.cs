using System.Globalization;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Lotes y caducidad: clasificación de un lote por los días que le faltan,
/// reparto de una salida entre lotes (primero los vigentes cuando la salida
/// lo exige) y los mensajes de autorización y avisos de lotes vencidos.
/// </summary>
public static class LoteCaducado
{
    /// <summary>El permiso que autoriza sacar mercancía de un lote vencido.</summary>
    public const string ClavePermiso = "FUNC_TRZ_LOTE_CADUCADO";

    /// <summary>Estado con el que se marca a un lote que ya pasó su caducidad.</summary>
    public const string EstadoCaducado = "CADUCADO";

    /// <summary>
    /// Solo la venta y la producción exigen lotes vigentes. Una merma, un
    /// desperdicio o un ajuste de salida pueden tomar lotes vencidos sin
    /// pedir autorización.
    /// </summary>
    public static bool ExigeVigente(TipoSalidaLote tipo)
        => tipo is TipoSalidaLote.Venta or TipoSalidaLote.Produccion;

    // ---- caducidad del lote -------------------------------------------------

    /// <summary>Días que faltan para caducar; negativos si ya pasó. Null si no tiene fecha.</summary>
    public static int? DiasRestantes(DateTime? fechaCaducidad, DateTime hoy)
        => fechaCaducidad is null ? null : (int)(fechaCaducidad.Value.Date - hoy.Date).TotalDays;

    /// <summary>True si el lote está marcado como caducado.</summary>
    public static bool EsEstadoCaducado(string? estado)
        => string.Equals((estado ?? string.Empty).Trim(), EstadoCaducado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True si el lote ya pasó su caducidad: o está marcado como caducado, o
    /// la fecha quedó atrás.
    /// </summary>
    public static bool EstaCaducado(DateTime? fechaCaducidad, string? estado, DateTime hoy)
        => EsEstadoCaducado(estado) || (fechaCaducidad is not null && fechaCaducidad.Value.Date < hoy.Date);

    /// <summary>
    /// Condición SQL sobre el estado del lote para el alias de tabla dado.
    /// El alias debe ser un identificador simple; si no, se rechaza.
    /// </summary>
    public static string CondicionEstadoEnCaducidadSql(string alias)
    {
        // A null or blank alias trims to empty and fails the check below, so it is rejected rather
        // than producing ".Estado".
        var a = (alias ?? string.Empty).Trim();
        // The alias is concatenated straight into SQL, so only a letter or underscore followed by
        // letters, digits or underscores is accepted.
        var valido = a.Length > 0 && (char.IsLetter(a[0]) || a[0] == '_')
                     && a.All(c => char.IsLetterOrDigit(c) || c == '_');
        if (!valido)
            throw new ArgumentException("«" + alias + "» no es un alias de tabla válido.", nameof(alias));
        // Both states are kept so expired lots still show up in expiry queries; other states are
        // excluded.
        return a + ".Estado IN ('ACTIVO','CADUCADO')";
    }

    /// <summary>Clasifica un lote por sus días restantes.</summary>
    public static NivelCaducidad Clasificar(int? diasRestantes, int diasCritico = 7, int diasProximo = 30)
    {
        // A lot without an expiry date is never classified as expired here.
        if (diasRestantes is null)
            return NivelCaducidad.SinFecha;

        // Negative thresholds are clamped: critico is at least 0 and proximo is never below
        // critico. Example: (-3, 5) becomes critico 0, proximo 5; (10, 4) becomes 10 and 10.
        var critico = diasCritico < 0 ? 0 : diasCritico;
        var proximo = diasProximo < critico ? critico : diasProximo;
        var dias = diasRestantes.Value;

        // Day 0 (expires today) is still Critico, not Caducado, which matches EstaCaducado using a
        // strict "<" on the date.
        if (dias < 0)   return NivelCaducidad.Caducado;
        if (dias <= critico) return NivelCaducidad.Critico;
        if (dias <= proximo) return NivelCaducidad.Proximo;
        return NivelCaducidad.Vigente;
    }

    /// <summary>
    /// Igual que <see cref="Clasificar(int?, int, int)"/>, pero el estado
    /// manda: un lote marcado como caducado es Caducado aunque aún no
    /// cumpla su fecha.
    /// </summary>
    public static NivelCaducidad Clasificar(DateTime? fechaCaducidad, string? estado, DateTime hoy,
        int diasCritico = 7, int diasProximo = 30)
        => EsEstadoCaducado(estado)
            ? NivelCaducidad.Caducado
            : Clasificar(DiasRestantes(fechaCaducidad, hoy), diasCritico, diasProximo);

    /// <summary>Texto corto para la columna: "vence hoy", "vence mañana", "vence en 12 días", "venció hace 3 días".</summary>
    public static string Etiqueta(int? diasRestantes) => diasRestantes switch
    {
        null => "Sin caducidad",
        -1   => "Venció ayer",
        0    => "Vence hoy",
        1    => "Vence mañana",
        var d when d < 0 => $"Venció hace {-d} días",
        var d            => $"Vence en {d} días",
    };

    // ---- cómo se parten lotes y caducidad en una salida ---------------------

    /// <summary>Tolerancia de lo que se acepta como "ya está".</summary>
    public const decimal Tolerancia = 0.00005m;

    /// <summary>
    /// Parte una cantidad de un artículo entre sus lotes, en el orden en que
    /// vienen (ya ordenados por el que llama).
    /// <para/>
    /// Si la salida no exige vigente, se toman los lotes en orden, vencidos
    /// incluidos. Si lo exige, primero los vigentes y lo que falte sale de los
    /// vencidos solo hasta lo autorizado (<paramref name="caducadoAutorizado"/>);
    /// lo que los vencidos podrían cubrir sin autorización queda como
    /// caducado sin tomar.
    /// </summary>
    public static PlanSalidaLotes Planear(IEnumerable<LoteParaSalida> lotesEnOrden, decimal requerido,
        DateTime hoy, TipoSalidaLote tipo, decimal caducadoAutorizado = 0)
    {
        // Null entries and lots with nothing available are dropped, so lotes.Count counts only
        // lots with stock.
        var lotes     = (lotesEnOrden ?? Array.Empty<LoteParaSalida>()).Where(l => l is not null && l.Disponible > 0).Select(l => l!).ToList();
        // A zero or negative request is treated as 0 and no lot is consumed.
        var restante  = requerido > 0 ? requerido : 0m;
        var pedido    = restante;
        // A negative authorised amount counts as no authorisation.
        var autorizar = caducadoAutorizado > 0 ? caducadoAutorizado : 0m;
        var exigeVigente = ExigeVigente(tipo);

        // Cuánto tiene cada grupo de lotes: vigentes y vencidos.
        var disponibleVigente  = lotes.Where(l => !EstaCaducado(l.FechaCaducidad, l.Estado, hoy)).Sum(l => l.Disponible);
        // Computed before anything is consumed, so these are the totals before the exit.
        var disponibleCaducado = lotes.Where(l =>  EstaCaducado(l.FechaCaducidad, l.Estado, hoy)).Sum(l => l.Disponible);

        var tomas = new List<TomaDeLote>();
        decimal deCad = 0m, deVig = 0m;
        decimal caducadoSinTomar = 0m;

        // Takes at most tope from the lot and books it as expired or current according to the
        // lot's state on hoy.
        void Consumir(LoteParaSalida lote, decimal tope)
        {
            var parte = Math.Min(tope, lote.Disponible);
            if (parte <= 0)
                return;
            var caducado = EstaCaducado(lote.FechaCaducidad, lote.Estado, hoy);
            tomas.Add(new TomaDeLote(lote.IdLote, lote.NumeroLote ?? string.Empty, parte, caducado));
            if (caducado) deCad += parte; else deVig += parte;
            restante -= parte;
        }

        if (restante > 0)
        {
            if (!exigeVigente)
            {
                foreach (var lote in lotes)
                {
                    if (restante <= 0) break;
                    Consumir(lote, restante);
                }
            }
            else
            {
                // Vigentes primero...
                foreach (var lote in lotes.Where(l => !EstaCaducado(l.FechaCaducidad, l.Estado, hoy)))
                {
                    if (restante <= 0) break;
                    Consumir(lote, restante);
                }

                // ...y lo que falta sale de los vencidos, hasta donde alcance la autorización.
                if (restante > 0)
                {
                    // Example: needs 10, current lots give 6, expired lots hold 5, 3 authorised:
                    // supervisable 4, 3 are taken and caducadoSinTomar is 1.
                    var supervisable = Math.Min(restante, disponibleCaducado);
                    var toleradoHasta = Math.Min(supervisable, autorizar);
                    var topeVencidos = toleradoHasta;
                    foreach (var lote in lotes.Where(l => EstaCaducado(l.FechaCaducidad, l.Estado, hoy)))
                    {
                        if (topeVencidos <= 0) break;
                        var antes = restante;
                        Consumir(lote, topeVencidos);
                        // tope drops by what was actually taken, which can be less than tope when
                        // a lot holds less.
                        topeVencidos -= antes - restante;
                    }
                    // Only the part expired lots could cover counts here; what no lot covers ends
                    // up in faltante instead.
                    caducadoSinTomar = supervisable - toleradoHasta;
                }
            }
        }

        var solicitado      = deVig + deCad;
        var faltante        = pedido - solicitado;
        // Only exits that require current stock ever ask for authorisation; the tolerance absorbs
        // decimal rounding remainders.
        var requiere        = exigeVigente && caducadoSinTomar > Tolerancia;
        var motivo          = MotivoDelPlan(tipo, exigeVigente, pedido, lotes.Count,
                                            solicitado, deVig, deCad, faltante, caducadoSinTomar, requiere);

        return new PlanSalidaLotes(tipo, pedido, tomas, solicitado, deVig, deCad,
                                   disponibleVigente, disponibleCaducado, autorizar,
                                   caducadoSinTomar, requiere, faltante, motivo);
    }

    /// <summary>
    /// Ordena los lotes para una salida. Si la salida no exige vigente, se
    /// conserva el orden recibido; si lo exige, van primero los vigentes y
    /// después los vencidos, cada grupo en su orden original.
    /// </summary>
    public static List<T> OrdenarParaSalida<T>(IEnumerable<T>? lotes,
        Func<T, DateTime?> fecha, Func<T, string?> estado, DateTime hoy, TipoSalidaLote tipo)
    {
        // The grouping is a stable filter, so each group keeps the order it arrived in.
        var ordenados = (lotes ?? Array.Empty<T>()).ToList();
        if (!ExigeVigente(tipo))
            return ordenados;

        return ordenados
            .Where(l => !EstaCaducado(fecha(l), estado(l), hoy))
            .Concat(ordenados.Where(l => EstaCaducado(fecha(l), estado(l), hoy)))
            .ToList();
    }

    // ---- mensajes de la autorización y los avisos ---------------------------

    /// <summary>
    /// Lo que se le presenta al supervisor. <paramref name="lotesVencidos"/>
    /// son los lotes de los que va a salir la mercancía, en el orden en que
    /// salen; cada uno se nombra con su caducidad.
    /// </summary>
    public static string DescripcionAutorizacion(string articulo, decimal cantidad,
        IEnumerable<LoteParaSalida>? lotesVencidos, TipoSalidaLote tipo, DateTime hoy)
    {
        var lotes = (lotesVencidos ?? Array.Empty<LoteParaSalida>()).Where(l => l is not null).Select(l => l!).ToList();
        // With no lots there is nothing to name, so the text stays generic.
        var enQue = lotes.Count switch
        {
            0 => "de un lote vencido",
            1 => $"del lote vencido {NumeroDe(lotes[0])} ({Vencio(lotes[0].FechaCaducidad, lotes[0].Estado, hoy)})",
            _ => "de los lotes vencidos " + string.Join("; ",
                 lotes.Select(l => NumeroDe(l) + " (" + Vencio(l.FechaCaducidad, l.Estado, hoy) + ")")),
        };

        return $"{Verbo(tipo)} {Num(cantidad)} de «{Nombre(articulo)}» {enQue}";
    }

    /// <summary>La misma descripción para un solo lote.</summary>
    public static string DescripcionAutorizacion(string articulo, decimal cantidad,
        string? numeroLote, DateTime? fechaCaducidad, string? estado, TipoSalidaLote tipo, DateTime hoy)
        => DescripcionAutorizacion(articulo, cantidad, new[]
        {
            new LoteParaSalida(0, numeroLote, fechaCaducidad, estado, cantidad)
        }, tipo, hoy);

    /// <summary>
    /// Pregunta al que captura si se pide la autorización para sacar lo que
    /// falta de los lotes vencidos.
    /// </summary>
    public static string PreguntaCaducado(string articulo, PlanSalidaLotes plan,
        IEnumerable<LoteParaSalida> lotesVencidos, DateTime hoy)
    {
        var lotes = (lotesVencidos ?? Array.Empty<LoteParaSalida>()).Where(l => l is not null).Select(l => l!).ToList();
        var sb = new System.Text.StringBuilder();

        sb.Append($"«{Nombre(articulo)}»: los lotes vigentes cubren {Num(plan.DeVigentes)} de {Num(plan.Requerido)}. ");
        // Singular wording only for exactly 1; any other amount, decimals included, uses the
        // plural.
        sb.Append(plan.CaducadoSinTomar == 1
            ? "Queda 1 "
            : "Quedan " + Num(plan.CaducadoSinTomar) + " ");
        // Zero lots also takes the plural branch and gives an empty list after the colon.
        sb.Append(lotes.Count == 1
            ? $"en el lote vencido {NumeroDe(lotes[0])} ({Vencio(lotes[0].FechaCaducidad, lotes[0].Estado, hoy)})."
            : "en lotes vencidos: " + string.Join("; ", lotes.Select(l => NumeroDe(l) + " (" + Vencio(l.FechaCaducidad, l.Estado, hoy) + ")")) + ".");

        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine($"Sí: se pide la autorización de un supervisor ({ClavePermiso}) para sacarlo del lote vencido.");
        // Says what the "No" answer leaves: the line is reduced to the current-lot amount, or not
        // added when that is zero.
        sb.Append(plan.DeVigentes > Tolerancia
            ? "No: la partida se queda en " + Num(plan.DeVigentes) + ", que es lo que cubren los lotes vigentes."
            : "No: la partida no se agrega; no hay lote vigente de dónde sacarla.");

        return sb.ToString();
    }

    /// <summary>
    /// Aviso cuando un renglón no pudo cubrirse porque lo que quedaba estaba
    /// en un lote vencido que no se autorizó sacar.
    /// </summary>
    public static string AvisoCaducadoSinTomar(int idArticulo, string? descripcion,
        decimal requerido, decimal cubierto, decimal sinTomar, TipoSalidaLote tipo)
    {
        var cubo = cubierto > 0 ? cubierto : 0m;
        // Negative covered amounts count as 0 and the shortfall never goes below 0.
        var faltante = requerido - cubo > 0 ? requerido - cubo : 0m;
        return $"«{Nombre(idArticulo, descripcion)}»: los lotes vigentes cubrieron {Num(cubo)} de {Num(requerido)}. " +
               $"Quedaban {Num(sinTomar)} en un lote vencido que no se tomó porque sacarlo no estaba autorizado, " +
               $"así que {Num(faltante)} salieron del almacén sin lote. Si la mercancía era de ese lote, dé de baja el vencido con una merma; si no, capture la entrada del lote vigente.";
    }

    /// <summary>
    /// Aviso cuando salió mercancía de un lote que ya estaba caducado sin
    /// una autorización registrada.
    /// </summary>
    public static string AvisoCaducadoSinAutorizacion(string? descripcion, string numeroLote,
        decimal cantidad, DateTime? fechaCaducidad, string? estado, DateTime hoy)
        => $"«{Nombre(descripcion)}»: salieron {Num(cantidad)} del lote {NumeroDe(numeroLote)}, que {Vencio(fechaCaducidad, estado, hoy)}, sin una autorización registrada. Revise la venta.";

    // ---- helpers de los mensajes -------------------------------------------

    /// <summary>Explica en una frase cómo quedó cubierta la salida.</summary>
    private static string MotivoDelPlan(TipoSalidaLote tipo, bool exige, decimal pedido,
        int lotesConExistencia, decimal cubierto, decimal deVig, decimal deCad, decimal faltante,
        decimal sinTomar, bool requiere)
    {
        // Checked in order: nothing requested, then no stock, then the exit type; each return ends
        // the explanation.
        if (pedido <= 0)
            return "No se pide nada: no sale de ningún lote.";
        if (lotesConExistencia == 0)
            return "El artículo no tiene lotes con existencia: los " + Num(pedido) + " salen sin lote.";

        if (!exige)
        {
            var salida = "Salida por " + NombreSalida(tipo) + ": los lotes se toman en orden de caducidad, vencidos incluidos";
            if (faltante > Tolerancia) return $"{salida}; cubren {Num(cubierto)} de {Num(pedido)} y faltan {Num(faltante)}.";
            if (deCad > 0)             return $"{salida}; {Num(deCad)} salen de lotes vencidos.";
            return salida + "; cubren lo pedido.";
        }

        // Pending authorisation wins over a plain shortfall, since the missing part does exist in
        // an expired lot.
        if (requiere)
        {
            return "Los lotes vigentes cubren " + Num(deVig) + " de " + Num(pedido)
                + (deCad > 0 ? " y " + Num(deCad) + " salen de lotes vencidos con autorización" : string.Empty)
                + $"; {Num(sinTomar)} solo los cubre un lote vencido, y sacarlo pide autorización ({ClavePermiso}).";
        }

        if (faltante > Tolerancia)
        {
            return "Los lotes con existencia cubren " + Num(cubierto) + " de " + Num(pedido)
                + (deCad > 0 ? " (" + Num(deCad) + " de lotes vencidos con autorización)" : string.Empty)
                + ": faltan " + Num(faltante) + " y no hay lote vencido que los cubra.";
        }

        return deCad > 0
            ? "Los lotes vigentes cubren " + Num(deVig) + " y " + Num(deCad) + " salen de lotes vencidos con autorización."
            : "Los lotes vigentes cubren los " + Num(pedido) + ".";
    }

    private static string Verbo(TipoSalidaLote tipo) => tipo switch
    {
        TipoSalidaLote.Venta      => "vender",
        TipoSalidaLote.Produccion => "consumir en producción",
        _                         => "sacar",
    };

    private static string NombreSalida(TipoSalidaLote tipo) => tipo switch
    {
        TipoSalidaLote.Venta        => "venta",
        TipoSalidaLote.Produccion   => "producción",
        TipoSalidaLote.Merma        => "merma",
        TipoSalidaLote.Desperdicio  => "desperdicio",
        TipoSalidaLote.AjusteSalida => "ajuste de salida",
        TipoSalidaLote.Traspaso     => "traspaso",
        TipoSalidaLote.ConteoFisico => "conteo físico",
        _                           => "salida",
    };

    /// <summary>
    /// A past date takes precedence over the state flag, so the message gives the actual date and
    /// how many days ago.
    /// </summary>
    private static string Vencio(DateTime? fecha, string? estado, DateTime hoy)
    {
        if (fecha.HasValue && fecha.Value.Date < hoy.Date)
        {
            var dias = (int)(hoy.Date - fecha.Value.Date).TotalDays;
            var hace = dias == 1 ? "ayer" : $"hace {dias} días";
            return "venció el " + fecha.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ", " + hace;
        }
        if (EsEstadoCaducado(estado))
            return "está marcado como caducado";
        return fecha is null
            ? "no tiene fecha de caducidad"
            : "vence el " + fecha.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    private static string NumeroDe(LoteParaSalida l) => NumeroDe(l.NumeroLote, l.IdLote);

    /// <summary>
    /// Falls back to the lot id, and to a fixed text when there is no id (0) either.
    /// </summary>
    private static string NumeroDe(string? numero, int idLote = 0)
        => string.IsNullOrWhiteSpace(numero)
            ? (idLote > 0 ? $"#{idLote}" : "(sin número)")
            : numero.Trim();

    private static string Nombre(string? descripcion)
        => string.IsNullOrWhiteSpace(descripcion) ? "el artículo" : descripcion.Trim();
    private static string Nombre(int idArticulo, string? descripcion)
        => string.IsNullOrWhiteSpace(descripcion) ? $"Artículo {idArticulo}" : descripcion.Trim();

    /// <summary>
    /// Invariant culture with up to four decimals: 1234.5 shows as "1,234.5".
    /// </summary>
    private static string Num(decimal v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);
}
