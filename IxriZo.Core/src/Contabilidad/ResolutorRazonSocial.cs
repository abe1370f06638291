namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Resuelve la razón social a la que se imputa un documento al asentarlo. Solo separa desde la fecha de
/// separación; antes todo va al libro principal.
///
/// EL RFC MANDA: el RFC con el que timbra la caja se normaliza con
/// <see cref="RazonSocialContable.NormalizarRfc"/> y se busca entre las razones dadas de alta. Si ningún
/// alta coincide, el resolutor NO adivina: lo reporta.
///
/// La razón se compara normalizada, porque el RFC puede traer minúsculas o espacios.
/// </summary>
public sealed class ResolutorRazonSocial
{
    private readonly IReadOnlyList<RazonSocial> _razones;
    private readonly DateTime? _desde;
    private readonly IReadOnlyList<CajaRazonSocial> _cajas;
    private readonly IReadOnlyDictionary<int, string> _rfcPorCaja;
    private readonly string _rfcGlobal;

    /// <param name="razones">los libros dados de alta; si está vacío NUNCA se separa</param>
    /// <param name="separacionDesde">día desde el que se separa; null deja todo en la principal</param>
    /// <param name="cajas">para reconocer la del ticket; puede ir vacío</param>
    /// <param name="rfcPorCaja">RFC con el que timbra cada caja: CADA caja timbra su propio RFC.</param>
    /// <param name="rfcGlobal">RFC de respaldo para las cajas que no traen el suyo.</param>
    public ResolutorRazonSocial(
        IReadOnlyList<RazonSocial> razones,
        DateTime? separacionDesde,
        IReadOnlyList<CajaRazonSocial> cajas,
        IReadOnlyDictionary<int, string> rfcPorCaja,
        string rfcGlobal)
    {
        _razones = razones ?? Array.Empty<RazonSocial>();
        // Kept as a date only, so Separa compares whole days and any time of day on the separation
        // date already separates.
        _desde = separacionDesde?.Date;
        _cajas = cajas ?? Array.Empty<CajaRazonSocial>();
        _rfcPorCaja = rfcPorCaja ?? new Dictionary<int, string>();
        // The fallback RFC is normalized once here, because RfcDeCaja returns it unchanged and
        // callers compare it against normalized RFCs.
        _rfcGlobal = RazonSocialContable.NormalizarRfc(rfcGlobal);

        // La principal la marca el registro; si ninguno la marca, la de menor id (la primera dada de alta).
        var marcadas = _razones.Where(r => r.EsPrincipal).ToList();
        // An explicit flag wins over id order. If several rows carry the flag, the first in list
        // order is used. No rows leaves Principal null, so every resolution then returns a null
        // book.
        Principal = marcadas.Count > 0
            ? marcadas[0].IdRazonSocial
            : (_razones.Count > 0 ? _razones.Min(r => r.IdRazonSocial) : (int?)null);
    }

    /// <summary>Resolutor vacío: todo a la principal.</summary>
    public static ResolutorRazonSocial SinCatalogo() => new(Array.Empty<RazonSocial>(), null, Array.Empty<CajaRazonSocial>(), new Dictionary<int, string>(), "");

    /// <summary>La razón social a la que va todo lo que no es de otra.</summary>
    public int? Principal { get; }

    /// <summary>¿El catálogo tiene un libro más que el principal?</summary>
    public bool VariasRazones => _razones.Count > 1;

    /// <summary>
    /// Verdadero cuando hay algo que separar: varias razones
    /// <b>y</b> la fecha de separación ya quedó elegida. Varias razones SIN fecha NO separan.
    /// </summary>
    public bool HaySeparacion => _razones.Count > 1 && _desde.HasValue;

    /// <summary>¿El día cae desde la fecha de separación?</summary>
    public bool Separa(DateTime fecha) => HaySeparacion && fecha.Date >= _desde!.Value;

    /// <summary>
    /// La negativa de un LOTE cuyo rango llega a la fecha de separación: esa pantalla asienta el rango entero en
    /// UNA póliza y revolvería lo de dos libros.
    ///
    /// Null-object: sin separación activa no hay nada que decir.
    /// </summary>
    public string NegativaRangoSinDocumento(DateTime desde, DateTime hasta)
    {
        // A batch ending the day before the separation date is fine. Any range reaching that day
        // is refused, even one that starts earlier.
        if (!HaySeparacion || hasta.Date < _desde!.Value) return "";

        var aviso =
            $"Desde el {_desde!.Value:dd/MM/yyyy} la contabilidad está separada por razón social (Contabilidad → " +
            "Razones sociales), y esta pantalla asienta las ventas del rango en UNA sola póliza sin mirar con qué " +
            "RFC se timbró cada una: revolvería en un asiento lo de dos libros. Lo que va desde esa fecha se asienta " +
            "con Contabilidad → Contabilización automática, que pone cada ticket en el libro de su caja";
        // Example: with separation on 01/07, a range 20/06–05/07 is told to end by 30/06. A range
        // starting 01/07 or later only gets the redirect.
        return desde.Date >= _desde.Value
            ? aviso + "."
            : aviso + $"; aquí elija un rango que termine a más tardar el {_desde.Value.AddDays(-1):dd/MM/yyyy}.";
    }

    /// <summary>Nombre de la razón de un id; vacío si no existe (tabla sin razones, o id desconocido).</summary>
    public string NombreDe(int? id)
    {
        if (id is null) return "";
        var r = _razones.FirstOrDefault(x => x.IdRazonSocial == id);
        // A missing id is detected by the match reading as id 0 or less, so real ids must be
        // positive.
        return r.IdRazonSocial > 0 ? r.Nombre : "";
    }

    /// <summary>
    /// El RFC con el que timbra la caja <c>idCaja</c>: CADA caja lleva
    /// el suyo, y el global es solo el último respaldo.
    /// </summary>
    public string RfcDeCaja(int idCaja)
        => _rfcPorCaja.TryGetValue(idCaja, out var rfc) ? rfc : _rfcGlobal;

    /// <summary>
    /// Las cajas activas que timbran con un RFC que no está dado de alta como razón social.
    /// Sin separación no hay nada que avisar, salvo que se pida aun sin fecha y haya varias razones.
    /// </summary>
    public IReadOnlyList<string> CajasSinRazonSocial(bool aunSinFecha = false)
    {
        // With aunSinFecha, the check runs before a date is chosen, but only when there is more
        // than one book.
        if (!HaySeparacion && !(aunSinFecha && _razones.Count > 1)) return Array.Empty<string>();

        // Catalog RFCs are normalized so they compare with the per-register RFCs returned by
        // RfcDeCaja.
        var rfcsConocidos = _razones.Select(r => RazonSocialContable.NormalizarRfc(r.Rfc)).ToHashSet();
        var sin = new List<string>();
        foreach (var c in _cajas.Where(x => x.Activa))
        {
            // La que NO se va a saber su libro: la que timbra con un RFC que no está dado de alta. La que no timbra
            // (sin RFC) no se anota aquí — se irá con la principal.
            var rfc = RazonSocialContable.NormalizarRfc(RfcDeCaja(c.IdCaja));
            // An empty RFC is skipped: those registers fall to the principal book instead of being
            // reported.
            if (rfc.Length > 0 && !rfcsConocidos.Contains(rfc)) sin.Add($"{c.Nombre} timbra con {rfc}");
        }
        return sin;
    }

    /// <summary>El libro al que le toca cada caja: su id, y la lista de cajas por fila para mostrarlas.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<string>> CajasPorRazonSocial()
    {
        var bajoLibro = new Dictionary<int, List<string>>();
        foreach (var c in _cajas.Where(x => x.Activa))
        {
            // Ignores the date on purpose so the screen can show the assignment before separation
            // starts. Registers whose RFC matches no book or several books are left out.
            var idRz = DeRfcSinFecha(RfcDeCaja(c.IdCaja));
            if (idRz is null) continue;
            if (!bajoLibro.TryGetValue(idRz.Value, out var lista)) bajoLibro[idRz.Value] = lista = new List<string>();
            lista.Add(c.Nombre);
        }
        return bajoLibro.ToDictionary(k => k.Key, v => (IReadOnlyList<string>)v.Value);
    }

    /// <summary>A qué libro le toca un RFC, SIN mirar la fecha.</summary>
    private int? DeRfcSinFecha(string rfc)
    {
        if (_razones.Count <= 1) return Principal;
        rfc = RazonSocialContable.NormalizarRfc(rfc);
        if (rfc.Length == 0) return Principal;
        var libros = _razones.Where(x => RazonSocialContable.NormalizarRfc(x.Rfc) == rfc).ToList();
        // Two books sharing an RFC count as unknown, the same as no match.
        return libros.Count == 1 ? libros[0].IdRazonSocial : null;
    }

    public ResolucionRazonSocial DeRfc(string? rfc, DateTime fecha, string quien)
    {
        // Before the separation date, or without one, everything goes to the principal book with
        // no error or note.
        if (!Separa(fecha)) return new ResolucionRazonSocial(Principal, null, null); // antes de la separación todo va al principal
        var normalizado = RazonSocialContable.NormalizarRfc(rfc);
        // A register that does not stamp invoices stays in the principal book rather than being
        // reported.
        if (normalizado.Length == 0) return new ResolucionRazonSocial(Principal, null, null);

        var libros = _razones.Where(x => RazonSocialContable.NormalizarRfc(x.Rfc) == normalizado).ToList();
        // Zero matches and duplicate matches both end in the error below. The document is not
        // posted, so no book is guessed.
        if (libros.Count == 1) return new ResolucionRazonSocial(libros[0].IdRazonSocial, null, null);

        return new ResolucionRazonSocial(null, Mayuscula(quien) + " timbra con el RFC " + normalizado +
            ", que no está dado de alta en Contabilidad → Razones sociales. Dé de alta esa razón social " +
            "(o corrija el RFC de la caja en la factura electrónica) y vuelva a contabilizar. No se asienta: " +
            "adivinar el libro dejaría el IVA en la DIOT de otro RFC.", null);
    }

    public ResolucionRazonSocial DeCaja(int idCaja, DateTime fecha)
        => DeRfc(RfcDeCaja(idCaja), fecha, NombreCaja(idCaja));

    /// <summary>
    /// Caja -> almacén -> tienda, en ese orden. El primero que responda manda. El almacén y la tienda se reconocen
    /// por las cajas activas que los usan; si esas cajas se reparten entre libros, el documento va a la principal
    /// con una nota que lo dice.
    /// </summary>
    public ResolucionRazonSocial DeDocumento(int? idCaja, int? idAlmacen, int? idTienda, DateTime fecha)
    {
        if (!Separa(fecha)) return new ResolucionRazonSocial(Principal, null, null);

        // A register id decides on its own: its error is returned as is, with no fallback to the
        // warehouse or store.
        if (idCaja is > 0) return DeCaja(idCaja.Value, fecha);

        if (idAlmacen is > 0)
        {
            var pisoAlmacen = PorCajas(_cajas.Where(x => x.Activa && x.IdAlmacen == idAlmacen).ToList(), fecha, out var ambiguo);
            if (pisoAlmacen is not null) return pisoAlmacen.Value;
            // A warehouse with no active registers falls through to the store.
            if (ambiguo) return new ResolucionRazonSocial(Principal, null, $"El almacén {idAlmacen} lo usan cajas de más de una razón social; se contabilizó en la principal.");
        }

        if (idTienda is > 0)
        {
            var cajasTienda = _cajas.Where(x => x.Activa && x.IdTienda == idTienda).ToList();
            var porTienda = PorCajas(cajasTienda, fecha, out var ambiguoTienda);
            if (porTienda is not null) return porTienda.Value;
            // A store is the last level, so it always resolves here, either to one book or to the
            // principal book with a note.
            return new ResolucionRazonSocial(Principal, null, ambiguoTienda
                ? $"La tienda {idTienda} tiene cajas de más de una razón social y el documento no dice de cuál es; se contabilizó en la principal."
                : $"La tienda {idTienda} no tiene cajas activas con qué reconocer su razón social; se contabilizó en la principal.");
        }

        return new ResolucionRazonSocial(Principal, null, "El documento no tiene caja, almacén ni tienda con qué reconocer su razón social; se contabilizó en la principal.");
    }

    /// <summary>
    /// Resuelve por cajas de un mismo alcance. El RFC manda dentro de cada una; si las cajas del alcance se reparten entre
    /// los libros, el alcance es ambiguo y el llamador lo dice en la nota.
    /// </summary>
    private ResolucionRazonSocial? PorCajas(IReadOnlyList<CajaRazonSocial> cajas, DateTime fecha, out bool ambiguo)
    {
        ambiguo = false;
        if (cajas.Count == 0) return null;
        // Each register goes through DeRfc, so one unregistered RFC in the scope blocks the whole
        // document instead of making it ambiguous.
        var uno = cajas.Select(c => DeCaja(c.IdCaja, fecha)).ToList();
        var conflicto = uno.FirstOrDefault(r => !r.Resuelta);
        // An unresolved result with an error is returned before the book comparison, so the caller
        // sees the RFC error.
        if (conflicto.Error is not null) return conflicto;
        var libros = uno.Select(r => r.IdRazonSocial).Distinct().ToList();
        // All registers agreeing on one book, including the principal book, resolves the scope.
        if (libros.Count == 1) return new ResolucionRazonSocial(libros[0], null, null);
        ambiguo = true;
        return null;
    }

    private string NombreCaja(int idCaja)
    {
        var c = _cajas.FirstOrDefault(x => x.IdCaja == idCaja);
        // Checking that the id matches guards against the default value returned when no register
        // is found.
        return c.IdCaja == idCaja && !string.IsNullOrWhiteSpace(c.Nombre) ? "la " + c.Nombre : $"la caja {idCaja}";
    }

    /// <summary>
    /// Only the first character changes, so "la caja 3" becomes "La caja 3" at the start of the
    /// error sentence.
    /// </summary>
    private static string Mayuscula(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
