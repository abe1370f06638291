namespace IxriZo.Core.Inventario;

/// <summary>
/// El mostrador vende por metros, pero el stock se lleva en rollos. Cortarle a un rollo cerrado
/// de fábrica hace que ya no se venda como pieza cerrada. Por eso el corte reparte por el rollo
/// y, cuando la venta trae varios rollos del mismo tono, lo resuelve SIN partir un rollo que
/// todavía servía entero si puede evitarlo.
///
/// <para>Es un calculin PURO, sin base de datos — la misma forma que <c>LoteCalculo</c>, para
/// que el orden, los empates y casos raros (un retazo, un empate, la tina que se acaba a la
/// mitad) se prueben aquí sin levantar todo el harness de BD.</para>
/// </summary>
public static class RolloCorteCalculo
{
    /// <summary>Decimales de la compañía: los mismos 4 que maneja el resto del programa.</summary>
    public const int Decimales = 4;

    /// <summary>Tope de cortes de un mismo pedido cuando las opciones no traen uno propio.</summary>
    public const int MaxCortesPorOmision = 10;

    /// <summary>Redondea a 4 decimales, que es la precisión de la columna y de todo el
    /// programa. Centralizado para que el plan y el descuento no se separen por un decimal.</summary>
    public static decimal Redondear(decimal metros)
        => Math.Round(metros, Decimales, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Si lo que queda de un rollo con lo que se corta es igual o menor al umbral, lo que
    /// queda ya no sale como pieza y se le llama retazo. Sin umbral (o sin cuánto queda)
    /// no hay retazo.
    /// </summary>
    public static bool EsRetazo(decimal remanente, decimal umbralRetazo)
        => umbralRetazo > 0m && remanente > 0m && remanente <= umbralRetazo;

    // ============================= Plan del corte =============================

    /// <summary>
    /// Arma el plan de cortes para <paramref name="solicitado"/> metros.
    /// </summary>
    /// <param name="solicitado">Metros pedidos. Debe ser mayor que cero.</param>
    /// <param name="rollos">TODOS los rollos vivos del artículo. No hace falta pasarlos ya
    /// ordenados ni filtrados por tono: la regla del
    /// <see cref="OpcionesCorte.ExigeMismoTono">mismo tono</see> la aplica este método.</param>
    /// <param name="opciones">Reglas del negocio.</param>
    /// <param name="idRolloPreferido">Rollo que el mostrador eligió a mano. Si trae lo pedido, el
    /// corte sale solo de él; si no, va primero y los demás completan. <c>0</c> o un id de un
    /// rollo que ya no tiene metros sigue la regla automática.</param>
    public static PlanCorte Planear(
        decimal solicitado, IReadOnlyList<RolloDisponible> rollos, OpcionesCorte opciones,
        int idRolloPreferido = 0)
    {
        // Rounding happens before the zero check. A request that rounds to 0.0000 is rejected,
        // while 0.00005 becomes 0.0001 and goes ahead.
        solicitado = Redondear(solicitado);
        var avisos = new List<string>();

        if (solicitado <= 0m)
            return Vacio(solicitado, ResultadoCorte.Rechazado, "La cantidad a cortar debe ser mayor que cero.");

        // A null list is treated as empty. Rolls with no metres are dropped up front, so every
        // later step sees only rolls with stock.
        var vivos = (rollos ?? Array.Empty<RolloDisponible>())
            .Where(r => r.Disponible > 0m).ToList();

        if (vivos.Count == 0)
            return Vacio(solicitado, ResultadoCorte.SinRollos, "No hay rollos con metros disponibles de este artículo.");

        // El rollo que el mostrador eligió a mano, si todavía trae metros. Si no (se acabó, o
        // el id es de otro artículo), se avisa y se sigue con la regla automática: nunca se
        // vende de un rollo que no es.
        RolloDisponible? preferido = null;
        if (idRolloPreferido > 0)
        {
            // The chosen roll is pulled out of the list so it is never counted twice in the
            // totals. It also stays outside the tone filter below, which is why it is used even
            // when its tone differs.
            var i = vivos.FindIndex(r => r.IdLote == idRolloPreferido);
            if (i >= 0)
            {
                preferido = vivos[i];
                vivos.RemoveAt(i);
            }
            else
                avisos.Add("El rollo elegido ya no tiene metros disponibles; se buscó en los demás.");
        }

        // Paso 0 — el tono. Un corte no se hace con metros de dos tinas distintas. Se prefiere
        // un tono en el que un solo rollo cubra el pedido; si ninguno da, se elige el que más
        // metros suma y los demás quedan FUERA de este pedido.
        if (opciones.ExigeMismoTono)
        {
            // Si ya hay un rollo elegido se manda SU tono: el mostrador pidió ESE rollo, no
            // una marca distinta que por casualidad venga antes en el orden.
            var tonoObjetivo = preferido?.Tono ?? ElegirTonoQueCubre(solicitado, vivos);
            if (!string.IsNullOrEmpty(tonoObjetivo))
            {
                // El rollo elegido a mano va AUNQUE el tono no cuadre: lo pidió el mostrador.
                var antes = vivos.Count;
                vivos = vivos.Where(r => TonoIgual(r.Tono, tonoObjetivo)).ToList();
                if (vivos.Count < antes)
                    avisos.Add($"Solo se consideraron rollos del tono \"{tonoObjetivo}\": el corte debe " +
                               "salir de una sola tina.");
            }
        }

        // This total is taken after the tone filter. So the "only X m in total" message counts
        // just the chosen roll plus the rolls of the kept tone, not every roll of the article.
        var disponibleTotal = (preferido?.Disponible ?? 0m)
            + vivos.Sum(r => r.Disponible);

        // Caso feliz del mostrador: el rollo ya elegido trae lo que se pide, y de ESE rollo sale
        // todo el corte.
        if (preferido is { Disponible: var dp } && dp >= solicitado)
            return UnSoloRollo(preferido.Value, solicitado, opciones, avisos);

        // Si no hay un rollo elegido, primero miramos si alguno de la misma tina cubre lo que
        // se pidió entero, porque partir cuando no hace falta es desperdiciar material.
        if (preferido is null)
        {
            // Only used when no roll was chosen. A chosen roll that falls short goes straight to
            // the split, or to the partial plan.
            var quePideCompleto = ElegirRolloQueAlcanza(solicitado, vivos, opciones);
            if (quePideCompleto is not null)
                return UnSoloRollo(quePideCompleto.Value, solicitado, opciones, avisos);
        }

        // Without split permission the result is Parcial even when several rolls together would be
        // enough.
        if (!opciones.PermiteMultiRollo)
        {
            // Sin permiso de partir en varios rollos, lo mejor que se puede ofrecer es el
            // rollo que MÁS cubre, con lo que tiene, y avisar por cuánto falta. El elegido
            // manda si trae algo.
            var mejor = preferido
                        ?? vivos.OrderByDescending(r => r.Disponible).ThenBy(r => r.IdLote).First();
            // The whole roll is cut, so this plan assigns its full stock and reports the rest as
            // missing.
            var corte = HacerCorte(mejor, mejor.Disponible, opciones);
            return new PlanCorte(new[] { corte }, solicitado,
                mejor.Disponible, Redondear(solicitado - mejor.Disponible), ResultadoCorte.Parcial,
                $"Ningún rollo alcanza para {solicitado:N2} m. El mayor disponible es el rollo " +
                $"{mejor.NumeroRollo} con {mejor.Disponible:N2} m.", avisos);
        }

        // Partiendo en varios rollos: empezar por el elegido si trae metros y completar con
        // los demás.

        return Repartir(solicitado, preferido, vivos, opciones, avisos, disponibleTotal);
    }

    /// <summary>
    /// El modo PICK: el mostrador MARCÓ a mano las piezas que se van, en orden. Cada pieza pone
    /// lo que necesita y las siguientes cubren lo que falta: con 4 rollos de 25 y un pedido de 30
    /// con 2 marcados sale corte de 25 del primero y 5 del segundo.
    ///
    /// <para><b>No adivina.</b> Si entre todas NO alcanzan, el plan queda <b>En parte</b> y dice
    /// por cuánto falta: el mostrador agrega más piezas o acepta cortar solo lo marcado.</para>
    ///
    /// <para>La regla del tono manda también aquí: marcar rollos de dos tinas se rechaza — marque
    /// el mismo tono, o cambie la configuración en Rollos / Telas. Lo que el mostrador MARCA y ya
    /// no hace falta por alcanzar con los anteriores no sale del rollo: se avisa.</para></summary>
    /// <param name="elegidosEnOrden">Las piezas que el mostrador MARCÓ, en orden. El orden aquí sí
    /// cuenta: es la prioridad de corte.</param>
    public static PlanCorte PlanearSeleccion(
        decimal solicitado, IReadOnlyList<RolloDisponible> elegidosEnOrden, OpcionesCorte opciones)
    {
        solicitado = Redondear(solicitado);
        var avisos = new List<string>();

        if (solicitado <= 0m)
            return Vacio(solicitado, ResultadoCorte.Rechazado, "La cantidad a cortar debe ser mayor que cero.");

        var elegidos = (elegidosEnOrden ?? Array.Empty<RolloDisponible>()).ToList();
        if (elegidos.Count == 0)
            return Vacio(solicitado, ResultadoCorte.SinRollos,
                "No se marcó ninguna pieza: marque con la palomita los rollos que se van.");

        // Un mismo id dos veces no parte el rollo dos veces: cada corte LE RESTA al lote en la base.
        var vistos = new HashSet<int>();
        var vivos = new List<RolloDisponible>();
        foreach (var r in elegidos)
        {
            // A repeated id keeps only its first position in the marked order.
            if (!vistos.Add(r.IdLote)) continue;
            if (r.Disponible <= 0m)
                avisos.Add($"El rollo {r.NumeroRollo} no tiene metros disponibles y se dejó fuera.");
            else
                vivos.Add(r);
        }
        if (vivos.Count == 0)
            return Vacio(solicitado, ResultadoCorte.SinRollos,
                "Ninguna de las piezas marcadas tiene metros disponibles.");

        // Tono: la selección manual TAMBIÉN es corte, y le rige el tono. Si se mezclan tonos se
        // RECHAZA en bloque nombrando los tonos: no se saca un corte mezclado.
        if (opciones.ExigeMismoTono)
        {
            // Blank tones are ignored here, so untoned pieces can be marked together with pieces
            // of one tone without being rejected.
            var tonos = vivos.Select(r => r.Tono.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (tonos.Count > 1)
                return Vacio(solicitado, ResultadoCorte.Rechazado,
                    "Las piezas marcadas mezclan tonos (" + string.Join(", ", tonos) + ") y el corte debe " +
                    "salir de una sola tina. Marque piezas del mismo tono o cambie la configuración " +
                    "(Rollos / Telas).");
        }

        // Se recorre lo marcado EN ORDEN: cada pieza pone lo que necesita y las siguientes cubren
        // lo que falta. Lo que ya no hace falta NO sale del rollo: se avisa.
        var cortes = new List<CorteRollo>();
        var sobrantes = new List<RolloDisponible>();
        var falta = solicitado;
        for (var i = 0; i < vivos.Count; i++)
        {
            var rollo = vivos[i];
            // Once the request is covered, the remaining marked pieces are listed as leftovers
            // instead of being cut.
            if (falta <= 0m)
            {
                sobrantes.Add(rollo);
                continue;
            }
            var aTomar = Math.Min(rollo.Disponible, falta);
            cortes.Add(HacerCorte(rollo, aTomar, opciones));
            // Rounding after each subtraction keeps the running shortfall at the same four
            // decimals as each cut.
            falta = Redondear(falta - aTomar);
        }

        // This is checked after walking the list, so only pieces that actually give metres count.
        // Extra marked pieces that are not needed do not trigger the rejection.
        if (cortes.Count > 1 && !opciones.PermiteMultiRollo)
            return Vacio(solicitado, ResultadoCorte.Rechazado,
                $"Se marcaron {cortes.Count} piezas y este negocio no permite repartir un corte " +
                "entre varios rollos (Configuración → Rollos / Telas).");

        // Lo que sobró en la última pieza y pasa a retazo y el abrir-entero: un solo método, el
        // mismo criterio que el plan automático.
        foreach (var s in sobrantes)
            avisos.Add($"El rollo {s.NumeroRollo} está marcado pero ya no hace falta: lo pedido se " +
                       $"cubre con los anteriores. NO sale.");
        AgregarAvisosDeRemanente(cortes, opciones, avisos);

        // The total is taken from the cuts themselves, not from the running shortfall, so it
        // matches exactly what will be deducted.
        var asignado = Redondear(cortes.Sum(c => c.Metros));
        var faltaTotal = Redondear(solicitado - asignado);
        if (faltaTotal > 0m)
            return new PlanCorte(cortes, solicitado, asignado, faltaTotal, ResultadoCorte.Parcial,
                $"Las piezas marcadas suman {asignado:N2} m de los {solicitado:N2} m pedidos: " +
                $"faltan {faltaTotal:N2} m. Marque otra pieza, o acepte para cortar solo lo marcado.", avisos);

        return new PlanCorte(cortes, solicitado, asignado, 0m, ResultadoCorte.Ok, "", avisos);
    }

    /// <summary>
    /// El corte de UN rollo que el mostrador eligió. Si el rollo trae lo pedido, todo sale de él;
    /// si no, se corta lo que tiene y el plan queda <b>En parte</b> diciendo cuánto falta.
    /// </summary>
    public static PlanCorte PlanearRolloElegido(decimal solicitado, RolloDisponible rollo, OpcionesCorte opciones)
    {
        solicitado = Redondear(solicitado);

        if (solicitado <= 0m)
            return Vacio(solicitado, ResultadoCorte.Rechazado, "La cantidad a cortar debe ser mayor que cero.");

        // An id of zero or less is handled the same way as a roll with no metres.
        if (rollo.IdLote <= 0 || rollo.Disponible <= 0m)
            return Vacio(solicitado, ResultadoCorte.SinRollos,
                $"El rollo {rollo.NumeroRollo} no tiene metros disponibles: elija otro.");

        var avisos = new List<string>();
        // When the roll has exactly the requested amount it is used up and the plan is Ok.
        if (rollo.Disponible >= solicitado)
            return UnSoloRollo(rollo, solicitado, opciones, avisos);

        var corte = HacerCorte(rollo, rollo.Disponible, opciones);
        var falta = Redondear(solicitado - rollo.Disponible);
        return new PlanCorte(new[] { corte }, solicitado, Redondear(rollo.Disponible), falta, ResultadoCorte.Parcial,
            $"El rollo {rollo.NumeroRollo} tiene {rollo.Disponible:N2} m y se piden {solicitado:N2} m: " +
            $"faltan {falta:N2} m. Elija otro rollo, marque varias piezas con la palomita, o cambie la cantidad.",
            avisos);
    }

    /// <summary>
    /// Corta el rollo COMPLETO: lo que le quede, entero. Para sacar la pieza entera sin
    /// tener que escribir el metraje. Si el rollo ya venía empezado se avisa que se está
    /// vendiendo el remanente y no una pieza cerrada de fábrica.
    /// </summary>
    public static PlanCorte PlanearRolloCompleto(RolloDisponible rollo, OpcionesCorte opciones)
    {
        // Rounded first, so a roll holding less than 0.00005 m counts as empty.
        var metros = Redondear(rollo.Disponible);
        if (metros <= 0m)
            return Vacio(decimal.Zero, ResultadoCorte.SinRollos,
                $"El rollo {rollo.NumeroRollo} no tiene metros disponibles.");

        var avisos = new List<string>();
        if (rollo.EsAbierto)
            avisos.Add($"El rollo {rollo.NumeroRollo} ya estaba EMPEZADO: se venden los {metros:N2} m que le " +
                       $"quedan, no una pieza cerrada de fábrica.");

        var corte = HacerCorte(rollo, metros, opciones);
        // The request equals what the roll holds, so the plan always comes out Ok with nothing
        // missing.
        return new PlanCorte(new[] { corte }, metros, metros, decimal.Zero,
            ResultadoCorte.Ok, string.Empty, avisos);
    }

    /// <summary>
    /// El plan de una <b>merma</b>: baja lo que se forzó y se dice cuánto queda. Este método no
    /// escribe nada y por eso se puede probar: la decisión de partir o tragarse un rollo vive aquí.
    ///
    /// <para>Capturar más de lo que trae el rollo NO es un error de captura al azar: es el caso de
    /// cuando de repente hay más merma que nunca — el rollo que ya iba a la mitad se pudre del
    /// todo. Se le DA DE BAJA COMPLETO, con una nota que lo dice, en vez de rechazar.</para></summary>
    public static PlanMerma PlanearMerma(RolloDisponible rollo, decimal metros, string? motivo)
    {
        // Every check below works on the rounded amount.
        metros = Redondear(metros);

        if (metros <= 0m)
            return new PlanMerma(rollo.IdLote, 0m, rollo.Disponible, false, false,
                "La merma debe ser mayor que cero.");
        // The reason is checked before the roll's stock. A write-off with no reason is rejected
        // even on an empty roll.
        if (string.IsNullOrWhiteSpace(motivo))
            return new PlanMerma(rollo.IdLote, 0m, rollo.Disponible, false, false,
                "Toda merma lleva motivo: sin él, los metros desaparecen sin quedar explicados.");
        if (rollo.Disponible <= 0m)
            return new PlanMerma(rollo.IdLote, 0m, 0m, false, false,
                "El rollo no tiene metros disponibles.");

        // Example: recording 8 m on a roll with 5 m writes off the 5 m, leaves 0, and sets the
        // flag that the whole roll was written off.
        if (metros > rollo.Disponible)
            return new PlanMerma(rollo.IdLote, rollo.Disponible, 0m, true, true,
                $"La merma capturada ({metros:N2} m) supera lo que queda en el rollo " +
                $"({rollo.Disponible:N2} m): se dio de baja el rollo completo.");

        // The trimmed reason goes in the message field when the write-off is within the roll's
        // stock.
        return new PlanMerma(rollo.IdLote, metros, Redondear(rollo.Disponible - metros), true, false,
            motivo.Trim());
    }

    /// <summary>
    /// Reparte los metros pedidos entre los rollos vivos. El reparto es voraz: cada rollo da lo
    /// que trae y solo al último le entra el partir.
    /// </summary>
    private static PlanCorte Repartir(
        decimal solicitado, RolloDisponible? preferido, List<RolloDisponible> vivos,
        OpcionesCorte opciones, List<string> avisos, decimal disponibleTotal)
    {
        // Orden por saldo: los abiertos primero si el negocio lo prefiere, y entre iguales el
        // lote de id menor.
        List<RolloDisponible> PorSaldo(bool descendente)
        {
            var ordenados = opciones.PrefiereRolloAbierto
                ? vivos.OrderByDescending(r => r.EsAbierto)
                : vivos.OrderBy(_ => 0);
            ordenados = descendente
                ? ordenados.ThenByDescending(r => r.Disponible)
                : ordenados.ThenBy(r => r.Disponible);
            return ordenados.ThenBy(r => r.IdLote).ToList();
        }

        // A cap of zero or less in the options falls back to the default of 10.
        var tope = opciones.MaxRollosPorCorte > 0 ? opciones.MaxRollosPorCorte : MaxCortesPorOmision;

        // Primero menos metros primero (más piezas cerradas sobrevivientes); si eso no entrega
        // todo, se prueba más metros primero (menos renglones) y gana el que entrega más, y a
        // igual entrega, el de menos renglones.
        var (cortes, saco) = TomarEnOrden(solicitado, preferido, PorSaldo(false), opciones, tope);
        // Example with rolls of 5, 5, 5 and 20 m, a request for 20 and a cap of 2. Smallest first
        // takes 5 + 5 = 10. Largest first takes the 20 in one cut, so the second pass wins.
        if (cortes.Count > tope || saco < solicitado)
        {
            var (cortesB, sacoB) = TomarEnOrden(solicitado, preferido, PorSaldo(true), opciones, tope);
            // The second pass only replaces the first if it delivers more, or delivers the same in
            // fewer cuts. On a full tie the smallest-first plan stays.
            if (sacoB > saco || sacoB == saco && cortesB.Count < cortes.Count)
            {
                (cortes, saco) = (cortesB, sacoB);
                avisos.Add("Se usaron los rollos más grandes para no partir el corte en demasiados renglones.");
            }
        }

        if (cortes.Count == 0)
            return Vacio(solicitado, ResultadoCorte.SinRollos, "No se pudo armar el corte con los rollos disponibles.");

        AgregarAvisosDeRemanente(cortes, opciones, avisos);

        if (cortes.Count > 1)
            avisos.Add($"El corte sale de {cortes.Count} rollos: " +
                       string.Join(" + ", cortes.Select(c => $"{c.Metros:N2} m del {c.NumeroRollo}")) + ".");

        var faltante = Redondear(solicitado - saco);
        if (faltante > 0m)
            return new PlanCorte(cortes, solicitado, saco, faltante, ResultadoCorte.Parcial,
                disponibleTotal < solicitado
                    ? $"Solo hay {disponibleTotal:N2} m en total: faltan {faltante:N2} m."
                    : $"Con un máximo de {tope} cortes solo se cubren {saco:N2} m; faltan {faltante:N2} m.",
                avisos);

        return new PlanCorte(cortes, solicitado, saco, 0m, ResultadoCorte.Ok, string.Empty, avisos);
    }

    /// <summary>
    /// Toma metros rollo por rollo siguiendo el orden dado, hasta llenar lo pedido o agotar
    /// el tope de renglones. El preferido siempre va primero.
    /// </summary>
    private static (List<CorteRollo> Cortes, decimal Asignado) TomarEnOrden(
        decimal solicitado, RolloDisponible? preferido, List<RolloDisponible> orden,
        OpcionesCorte opciones, int tope)
    {
        var cortes = new List<CorteRollo>();
        var falta = solicitado;

        if (preferido is { } elegido && elegido.Disponible > 0m)
        {
            var aTomar = Math.Min(elegido.Disponible, falta);
            cortes.Add(HacerCorte(elegido, aTomar, opciones));
            falta = Redondear(falta - aTomar);
        }

        foreach (var rollo in orden)
        {
            if (falta <= 0m) break;
            // The cap counts the chosen roll's cut too, so a chosen roll leaves one place fewer
            // for the rest.
            if (cortes.Count >= tope) break;

            var aTomar = Math.Min(rollo.Disponible, falta);
            if (aTomar <= 0m) continue;

            cortes.Add(HacerCorte(rollo, aTomar, opciones));
            falta = Redondear(falta - aTomar);
        }

        // Clamped at zero, so the amount reported never exceeds what was asked for.
        return (cortes, Redondear(solicitado - Math.Max(falta, 0m)));
    }

    /// <summary>
    /// Si hay un rollo de la tina que por sí solo cubre el pedido, se elige: los abiertos primero
    /// si el negocio lo prefiere; luego el que queda agotado exacto; luego, entre los que dejan un
    /// remanente útil, el de menos metros; y si no, el de menos metros. Entre iguales, el más
    /// viejo en el inventario.
    /// </summary>
    private static RolloDisponible? ElegirRolloQueAlcanza(
        decimal solicitado, List<RolloDisponible> vivos, OpcionesCorte opciones)
    {
        var quedaEntero = vivos.Where(r => r.Disponible >= solicitado).ToList();
        if (quedaEntero.Count == 0) return null;

        if (opciones.PrefiereRolloAbierto)
        {
            var abiertosQueAlcanzan = quedaEntero.Where(r => r.EsAbierto).ToList();
            if (abiertosQueAlcanzan.Count > 0) quedaEntero = abiertosQueAlcanzan;
        }

        // El que queda en cero después del corte gana siempre: dejarlo agotado es lo deseable.
        var agota = quedaEntero.Where(r => Redondear(r.Disponible - solicitado) == 0m).ToList();
        if (agota.Count > 0) return Desempatar(agota);

        // Entre los que quedan con REMANENTE ÚTIL, gana el que tenga MENOS: las ventas pequeñas
        // se llevan los rollos pequeños y el grande queda entero.
        if (opciones.RemanenteMinimoUtil > 0m)
        {
            // Example with a request of 12, a minimum useful remainder of 5, and rolls of 15 and
            // 40. The 15 would leave 3, which is below 5, so only the 40 qualifies. The smallest
            // roll is chosen only among those that leave a useful remainder.
            var utiles = quedaEntero
                .Where(r => Redondear(r.Disponible - solicitado) >= opciones.RemanenteMinimoUtil)
                .ToList();
            if (utiles.Count > 0)
                return Desempatar(utiles
                    .Where(r => r.Disponible == utiles.Min(x => x.Disponible)).ToList());
        }

        // Si ninguno deja un remanente útil, gana el de MENOS metros: los rollos grandes se
        // guardan para cortes mayores.
        var menor = quedaEntero.Min(r => r.Disponible);
        // Reached when no roll leaves a useful remainder, or when no minimum is configured.
        return Desempatar(quedaEntero.Where(r => r.Disponible == menor).ToList());
    }

    /// <summary>
    /// Oldest entry date first, then the lowest id, so the same input always picks the same roll.
    /// </summary>
    private static RolloDisponible Desempatar(List<RolloDisponible> candidatos)
        => candidatos.OrderBy(r => r.FechaEntrada).ThenBy(r => r.IdLote).First();

    /// <summary>
    /// De qué tono se saca el corte. Se prefiere un tono en el que algún rollo cubra solo el
    /// pedido; entre ellos, y si ninguno cubre, gana el que más metros acumula entre TODOS sus
    /// rollos. Los rollos de los otros tonos se quedan fuera del pedido.
    /// </summary>
    private static string ElegirTonoQueCubre(decimal solicitado, List<RolloDisponible> vivos)
    {
        // Rolls with an empty tone take no part in choosing a tone. They are then dropped by the
        // filter whenever a tone is chosen.
        var porTono = vivos.Where(r => !string.IsNullOrEmpty(r.Tono))
            .GroupBy(r => r.Tono, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Tono = g.Key,
                Total = g.Sum(r => r.Disponible),
                UnRollo = g.Any(r => r.Disponible >= solicitado),
            }).ToList();

        if (porTono.Count == 0) return string.Empty;

        var mejor = porTono
            .OrderByDescending(t => t.UnRollo)
            .ThenByDescending(t => t.Total)
            .ThenBy(t => t.Tono, StringComparer.OrdinalIgnoreCase)
            .First();

        // An empty tone tells the caller not to filter by tone.
        return mejor.Total > 0m ? mejor.Tono : string.Empty;
    }

    private static bool TonoIgual(string a, string b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static PlanCorte UnSoloRollo(
        RolloDisponible rollo, decimal solicitado, OpcionesCorte opciones, List<string> avisos)
    {
        var corte = HacerCorte(rollo, solicitado, opciones);
        AgregarAvisosDeRemanente(new[] { corte }, opciones, avisos);
        return new PlanCorte(new[] { corte }, solicitado, solicitado, 0m, ResultadoCorte.Ok, string.Empty, avisos);
    }

    private static PlanCorte Vacio(decimal solicitado, ResultadoCorte resultado, string motivo)
        => new(Array.Empty<CorteRollo>(), solicitado, 0m, solicitado, resultado, motivo, Array.Empty<string>());

    /// <summary>Parte un rollo y arma el corte con la cuenta de retazos y abiertos ya hecha.</summary>
    private static CorteRollo HacerCorte(RolloDisponible rollo, decimal metros, OpcionesCorte opciones)
    {
        // Clamped so a cut never asks for more than the roll holds. The remainder can therefore
        // never go negative.
        metros = Redondear(Math.Min(metros, rollo.Disponible));
        var remanente = Redondear(rollo.Disponible - metros);
        // A remainder of zero or less marks the roll as used up, and it then gets no offcut or
        // remainder warnings.
        var agota = remanente <= 0m;

        // Un rollo cerrado que no se agota se ABRE; si se agota, se vendió la pieza cerrada entera.
        var abreEntero = rollo.EsCerrado && !agota;
        // A closed roll either opens or sells whole. It cannot do both in the same cut.
        var vendeEntero = rollo.EsCerrado & agota;

        return new CorteRollo(
            rollo.IdLote, rollo.NumeroRollo, metros, remanente,
            EsRetazo(remanente, opciones.UmbralRetazo), agota, rollo.Tono,
            abreEntero, vendeEntero);
    }

    /// <summary>
    /// Deja un aviso en cada corte que se parte o que se abre, antes de hacerlo y no después.
    /// </summary>
    private static void AgregarAvisosDeRemanente(
        IReadOnlyList<CorteRollo> cortes, OpcionesCorte opciones, List<string> avisos)
    {
        foreach (var c in cortes)
        {
            // The "opening" warning is only given when the business prefers open rolls.
            if (c.AbrePieza && opciones.PrefiereRolloAbierto)
                // Se avisa antes para que el mostrador no se entere después.
                avisos.Add($"Se ABRE el rollo {c.NumeroRollo}, que estaba entero: " +
                           $"quedarán {c.RemanenteResultante:N2} m y ya no se podrá vender como pieza cerrada.");

            if (c.AgotaRollo)
                continue;

            // A remainder below the useful minimum takes precedence over the offcut warning, so a
            // cut gets at most one of the two.
            if (opciones.RemanenteMinimoUtil > 0m && c.RemanenteResultante < opciones.RemanenteMinimoUtil)
                avisos.Add($"El rollo {c.NumeroRollo} quedaría con {c.RemanenteResultante:N2} m, " +
                           "que ya no se vende. Conviene ofrecer el rollo completo o cortar de otra pieza.");
            else if (c.DejaRetazo)
                avisos.Add($"El rollo {c.NumeroRollo} queda en {c.RemanenteResultante:N2} m: pasa a retazo.");
        }
    }
}

public readonly record struct LineaSalida(decimal Cantidad, decimal CostoUnitario);
