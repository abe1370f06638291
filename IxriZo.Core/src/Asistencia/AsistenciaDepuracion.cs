namespace IxriZo.Core.Asistencia;

public static class AsistenciaDepuracion
{
    /// <summary>El motivo de una marca descartada por estar demasiado cerca de la anterior.</summary>
    private static string MotivoDuplicada(int minutosDuplicado) =>
        FormattableString.Invariant($"Duplicada: a menos de {minutosDuplicado} min de la anterior.");

    /// <summary>La marca truncada al minuto: descarta los segundos y también las décimas.</summary>
    public static DateTime AlMinuto(this DateTime t) => t.AddTicks(-(t.Ticks % TimeSpan.TicksPerMinute));

    /// <summary>
    /// Lo que dice vigente la bitácora de ajustes de un empleado: lo que se agregó, lo que está anulado,
    /// y los comentarios de cada día. El resto del reloj (cuántas marcas entran de verdad) se decide
    /// después, en <see cref="Depurar"/>, que también necesita las checadas del reloj.
    /// </summary>
    public static AjustesVigentes Vigentes(IReadOnlyList<Ajuste> ajustes, IReadOnlyList<Checada> checadas, string numeroChecador)
    {
        // los ajustes por Id, que es como un Revertir encuentra a lo que deshace
        var porId = new Dictionary<int, Ajuste>();
        // Duplicate IdAjuste values keep the first one seen; later ones with the same Id are
        // dropped entirely, not just from the lookup.
        foreach (var a in ajustes) porId.TryAdd(a.IdAjuste, a);

        // los Revertir que no se pueden entrar: porque lo que revierten no se cargó, o porque dos
        // Revertir se apuntan el uno al otro
        var irrevertibles = new HashSet<int>();
        var revertidoPor = new Dictionary<int, List<int>>();
        foreach (var r in porId.Values)
            if (r.Tipo == TipoAjuste.Revertir && r.IdAjusteRevertido is int revertido)
            {
                // A Revertir whose target was not loaded, or that sits on a loop of Revertir,
                // reverts nothing; it still counts itself and only yields an observation.
                if (!porId.ContainsKey(revertido) || CierraUnCiclo(r)) irrevertibles.Add(r.IdAjuste);
                else
                {
                    if (!revertidoPor.TryGetValue(revertido, out var hijos))
                        revertidoPor[revertido] = hijos = [];
                    hijos.Add(r.IdAjuste);
                }
            }

        // un ajuste cuenta si nadie lo deshace, y lo que él deshace tampoco cuenta
        var memo = new Dictionary<int, bool>();
        var enCurso = new HashSet<int>();
        // A Revertir undoes its target only if the Revertir itself counts, so a chain alternates:
        // A reverted by B reverted by C leaves A counting, because C cancels B.
        bool Cuenta(int id)
        {
            if (memo.TryGetValue(id, out var ya)) return ya;
            // Returning true on re-entry keeps recursion finite even if revertidoPor somehow held
            // a loop.
            if (!enCurso.Add(id)) return true; // un ciclo no llega aquí, pero que no se cuelgue
            var valor = true;
            if (revertidoPor.TryGetValue(id, out var hijos))
                foreach (var h in hijos)
                    if (Cuenta(h)) { valor = false; break; }
            enCurso.Remove(id);
            return memo[id] = valor;
        }

        // Ordering by FechaRegistro, with unregistered ones first as DateTime.MinValue and ties
        // broken by Id, makes later Justificar and AutorizarHorasExtra on the same day overwrite
        // earlier ones deterministically.
        var ajustesOrdenados = ajustes.Where(a => Cuenta(a.IdAjuste))
            .OrderBy(a => a.FechaRegistro ?? DateTime.MinValue).ThenBy(a => a.IdAjuste).ToList();

        // Despite the name, this starts as every checada id belonging to this employee; it is used
        // only to reject annulments of someone else's checadas.
        var anuladas = new HashSet<long>(checadas.Where(c => EsDe(c.NumeroChecador, numeroChecador)).Select(c => c.IdChecada));
        var agregadas = new List<Ajuste>();
        var anuladasVigentes = new HashSet<long>();
        var motivosAnulacion = new Dictionary<long, string>();
        var justificaciones = new Dictionary<DateOnly, Ajuste>();
        var autorizaciones = new Dictionary<DateOnly, Ajuste>();
        var observaciones = new List<string>();
        foreach (var a in ajustesOrdenados)
            switch (a.Tipo)
            {
                case TipoAjuste.AgregarChecada:
                    if (a.FechaHora is null) AgregarObservacion(FormattableString.Invariant($"El ajuste {a.IdAjuste} agrega una checada pero no trae fecha y hora; se ignora."));
                    else agregadas.Add(a);
                    break;
                case TipoAjuste.AnularChecada:
                    if (a.IdChecadaAnulada is not long idAnulada) { AgregarObservacion(FormattableString.Invariant($"El ajuste {a.IdAjuste} anula una checada pero no dice cuál; se ignora.")); break; }
                    if (!anuladas.Contains(idAnulada)) { AgregarObservacion(FormattableString.Invariant($"La checada {idAnulada} no es de este empleado; se ignora su anulación.")); break; }
                    anuladasVigentes.Add(idAnulada);
                    // With several annulments of the same checada, the motivo of the last one in
                    // order wins.
                    motivosAnulacion[idAnulada] = a.Motivo;
                    break;
                case TipoAjuste.Justificar: justificaciones[a.Fecha] = a; break;
                case TipoAjuste.AutorizarHorasExtra: autorizaciones[a.Fecha] = a; break;
                case TipoAjuste.Revertir:
                    if (irrevertibles.Contains(a.IdAjuste) && a.IdAjusteRevertido is int sinAjuste)
                        AgregarObservacion(FormattableString.Invariant($"El ajuste {a.IdAjuste} revierte al ajuste {sinAjuste}, que no se cargó o no existe; no revierte nada."));
                    break;
            }
        return new AjustesVigentes(agregadas, anuladasVigentes, justificaciones, autorizaciones, observaciones)
        { MotivosAnulacion = motivosAnulacion };

        // si siguiendo la cadena de Revertir se vuelve al mismo ajuste
        bool CierraUnCiclo(Ajuste r)
        {
            var vistos = new HashSet<int>();
            var actual = r;
            while (actual.Tipo == TipoAjuste.Revertir && actual.IdAjusteRevertido is int siguiente
                && porId.TryGetValue(siguiente, out var anterior))
            {
                // Returns true only when the chain comes back to r itself; a loop elsewhere
                // further along ends the walk with false via vistos.
                if (siguiente == r.IdAjuste) return true;
                if (!vistos.Add(siguiente)) return false;
                actual = anterior;
            }
            return false;
        }

        // Identical texts are recorded once, keeping the observation list free of repeats.
        void AgregarObservacion(string texto) { if (!observaciones.Contains(texto)) observaciones.Add(texto); }
    }

    /// <summary>
    /// Las marcas que entran de verdad y las que no.
    /// </summary>
    public static (IReadOnlyList<MarcaDepurada> Marcas, IReadOnlyList<MarcaDescartada> Descartadas) Depurar(
        IReadOnlyList<Checada> checadas, AjustesVigentes vigentes, string numeroChecador, int minutosDuplicado)
    {
        var descartadas = new List<MarcaDescartada>();
        var candidatas = new List<Candidata>();

        foreach (var c in checadas)
        {
            // Discarded marks are reported at the truncated minute too, so both lists share the
            // same resolution.
            var minuto = AlMinuto(c.FechaHora);
            if (!EsDe(c.NumeroChecador, numeroChecador))
                descartadas.Add(new MarcaDescartada(minuto, c.IdChecada, null, "Es de otro número de checador (" + c.NumeroChecador + ")."));
            else if (vigentes.Anuladas.Contains(c.IdChecada))
                descartadas.Add(new MarcaDescartada(minuto, c.IdChecada, null, "Anulada: " + (vigentes.MotivosAnulacion.TryGetValue(c.IdChecada, out var motivo) ? motivo : "sin motivo registrado.")));
            else candidatas.Add(new(minuto, c.FechaHora, 0, c.IdChecada, null));
        }
        foreach (var a in vigentes.Agregadas)
            if (a.FechaHora is DateTime agregada) candidatas.Add(new(AlMinuto(agregada), agregada, 1, null, a.IdAjuste));

        // en orden: dentro de la misma ventana gana la primera que apareció
        var marcas = new List<MarcaDepurada>();
        DateTime? ultima = null;
        // Ordering keys: minute, then origin, then exact time with seconds, then ids with nulls
        // last; the result is stable for the same input.
        foreach (var c in candidatas.OrderBy(x => x.Minuto).ThenBy(x => x.Origen).ThenBy(x => x.Real).ThenBy(x => x.IdChecada ?? long.MaxValue).ThenBy(x => x.IdAjuste ?? int.MaxValue))
        {
            // The window is measured from the last kept mark, not the last seen one: with a 5
            // minute window, marks at 8:00, 8:03 and 8:06 keep 8:00 and 8:06. A window of zero or
            // less keeps everything.
            if (ultima is DateTime ant && (c.Minuto - ant).TotalMinutes < minutosDuplicado)
            {
                descartadas.Add(new MarcaDescartada(c.Minuto, c.IdChecada, c.IdAjuste, MotivoDuplicada(minutosDuplicado)));
                continue;
            }
            marcas.Add(new MarcaDepurada(c.Minuto, c.IdChecada, c.IdAjuste));
            ultima = c.Minuto;
        }

        // Discards are regrouped by time so the explanation reads chronologically regardless of
        // which rule discarded each mark.
        var descartadasOrdenadas = descartadas.OrderBy(x => x.FechaHora)
            .ThenBy(x => x.IdChecada ?? long.MaxValue).ThenBy(x => x.IdAjuste ?? int.MaxValue).ToList();
        return (marcas, descartadasOrdenadas);
    }

    // El número que identifica a un checador: sensible a mayúsculas. Centralizado por si ese criterio cambia.
    private static bool EsDe(string numeroDeLaChecada, string numeroChecador) => string.Equals(numeroDeLaChecada, numeroChecador, StringComparison.Ordinal);

    private sealed record Candidata(DateTime Minuto, DateTime Real, int Origen, long? IdChecada, int? IdAjuste);
}
