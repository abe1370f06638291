using System.Globalization;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Resolución de los valores de la tabla <c>Configuracion</c> (caja → tienda → global)
/// y planeación/auditoría de su alcance.
/// <para>
/// Las filas pueden ser de una caja (<c>IdCaja</c>), de una tienda (<c>IdTienda</c> sin caja) o globales
/// (<c>IdCaja IS NULL AND IdTienda IS NULL</c>). La cobertura resuelta (<see cref="Resolver"/>) considera las tres.
/// Pura: no lee archivos ni BD.
/// </para>
/// </summary>
public static class AlcanceConfiguracion
{
    /// <summary>
    /// Opciones que van juntas: si alguna opción capturada de un grupo cambia respecto de lo que se resuelve
    /// ahora, todas las opciones capturadas del grupo se escriben, aunque alguna quede igual.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> GruposUnidos = new[]
    {
        new[] { "AZURE_SERVIDOR_HABILITADO", "AZURE_OFFSET_HORAS", "TimeOffsetMinutes", "TimeZoneId" },
    };

    /// <summary>Largo máximo de un valor dentro del rastro.</summary>
    public const int LargoValorEnRastro = 120;

    /// <summary>Cobertura simple de una clave sobre todas las filas de Configuracion.</summary>
    /// <param name="clave">La clave a resolver.</param>
    /// <param name="filas">Las filas existentes de Configuracion.</param>
    /// <param name="valoresBase">Respaldo (p.ej. el valor que sirve la app).</param>
    /// <param name="idTienda">Tienda de la computadora.</param>
    /// <param name="idCaja">Caja de la computadora.</param>
    public static Resolucion Resolver(
        string clave,
        IEnumerable<Fila> filas,
        IReadOnlyDictionary<string, string> valoresBase,
        int? idTienda,
        int? idCaja)
    {
        // Zero or negative ids become null, so an unconfigured 0 behaves like "no caja" or "no
        // tienda".
        idTienda = Positivo(idTienda);
        idCaja = Positivo(idCaja);

        var delaClave = (filas ?? Enumerable.Empty<Fila>())
            .Where(f => MismaClave(f.Clave, clave))
            .ToList();

        // Precedence is caja, then tienda, then global. Within a level, the highest Id wins when
        // duplicate rows exist for the same key.
        Fila? gana = idCaja is { } c
            ? delaClave.Where(f => f.IdCaja == c).OrderByDescending(f => f.Id).FirstOrDefault()
            : null;

        // A caja row wins even if its IdTienda differs from idTienda. The tienda level only
        // matches rows without a caja.
        gana ??= idTienda is { } t
            ? delaClave.Where(f => f.EsDeTienda && f.IdTienda == t).OrderByDescending(f => f.Id).FirstOrDefault()
            : null;

        gana ??= delaClave.Where(f => f.EsDeTodas).OrderByDescending(f => f.Id).FirstOrDefault();

        // A winning row whose Valor is null does not count as a value: it falls back to
        // valoresBase. IdFila still reports that row's Id, so the caller can tell a row exists.
        if (gana is { Valor: not null } hallada)
        {
            var origen = hallada.EsDeCaja ? Origen.Caja : hallada.EsDeTienda ? Origen.Tienda : Origen.TodasLasCajas;
            return new Resolucion(hallada.Valor, origen, hallada.Id);
        }

        var respaldo = BuscarBase(valoresBase, clave);
        return respaldo == null
            ? new Resolucion(string.Empty, Origen.SinCapturar, gana?.Id)
            : new Resolucion(respaldo, Origen.Base, gana?.Id);
    }

    /// <summary>
    /// Planea qué filas escribir y cuáles retirar para aplicar la captura con <paramref name="alcance"/>.
    /// <para>
    /// «Esta caja» escribe en la caja de esta computadora; «Esta tienda» escribe en cada caja de la tienda y en
    /// el renglón de la tienda; «Todas las cajas» escribe en cada caja conocida, en los renglones de tienda
    /// existentes y en el global. Sólo se retiran renglones de caja, nunca de tienda ni globales.
    /// </para>
    /// </summary>
    /// <param name="captura">Valor tal como está capturado (clave, valor).</param>
    /// <param name="idTienda">Tienda de esta caja; null desde BD de prueba.</param>
    /// <param name="idCaja">Caja de esta terminal.</param>
    /// <param name="alcance">Tanda elegida.</param>
    /// <param name="filas">Todas las filas existentes de Configuracion.</param>
    /// <param name="valoresBase">Respaldo por clave (p.ej. valor que ya sirve la app).</param>
    /// <param name="tiendaDeCaja">IdCaja → IdTienda de las cajas.</param>
    /// <param name="cajas">IdCaja del catálogo; valida la caja de esta computadora y amplía «Todas las cajas».</param>
    public static Plan Planear(
        IEnumerable<KeyValuePair<string, string>> captura,
        int? idTienda,
        int? idCaja,
        Alcance alcance,
        IEnumerable<Fila> filas,
        IReadOnlyDictionary<string, string> valoresBase,
        IReadOnlyDictionary<int, int> tiendaDeCaja,
        IEnumerable<int>? cajas = null)
    {
        idTienda = Positivo(idTienda);
        idCaja = Positivo(idCaja);

        if (alcance == Alcance.EstaCaja && idCaja == null)
        {
            return Rechazar(alcance, idTienda, idCaja,
                "Eligió aplicar a «Esta caja», pero esta computadora no tiene caja en su conexion.ini ([General] IdCaja). "
                + "Configure la caja de esta computadora o elija «Esta tienda» o «Todas las cajas».");
        }

        if (alcance == Alcance.EstaTienda && idTienda == null)
        {
            return Rechazar(alcance, idTienda, idCaja,
                "Eligió aplicar a «Esta tienda», pero esta computadora no tiene tienda en su conexion.ini ([General] IdTienda). "
                + "Configúrela o elija «Todas las cajas».");
        }

        // This check runs after the two scope checks. Those only compare against named values, so
        // an undefined value reaches here and is rejected.
        if (!Enum.IsDefined(typeof(Alcance), alcance))
        {
            return Rechazar(alcance, idTienda, idCaja, "El alcance elegido no se reconoce: no se guardó nada.");
        }

        // Una caja que no es del catálogo Cajas rechaza la tanda.
        if (idCaja is { } cajaAlta && cajas != null && !cajas.Contains(cajaAlta))
        {
            return Rechazar(alcance, idTienda, idCaja,
                "La caja de esta computadora (IdCaja " + Num(cajaAlta) + " en su conexion.ini) no existe en el catálogo de Cajas: no se guardó nada. "
                + "Corrija el IdCaja del conexion.ini o dé de alta esa caja en Catálogos → Cajas.");
        }

        // Keys are trimmed and compared case-insensitively. A later duplicate key overwrites an
        // earlier one, and blank keys are dropped.
        var capturado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in captura ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var llave = (par.Key ?? string.Empty).Trim();
            if (llave.Length > 0)
            {
                capturado[llave] = par.Value ?? string.Empty;
            }
        }

        var todas = (filas ?? Enumerable.Empty<Fila>()).ToList();

        // Cajas destino: la de esta computadora y, según el alcance, las del catálogo o las de esta tienda.
        var destinosCaja = new SortedDictionary<int, int?>(); // IdCaja → IdTienda de la caja
        if (idCaja is { } c)
        {
            // This computer's own idTienda takes precedence over the catalog mapping for its caja.
            destinosCaja[c] = idTienda ?? TiendaDe(c, tiendaDeCaja);
        }
        // The caja list comes only from tiendaDeCaja and cajas. A caja in neither list, even one
        // with existing rows, is not a target.
        if (alcance == Alcance.TodasLasCajas)
        {
            foreach (var par in tiendaDeCaja ?? new Dictionary<int, int>())
            {
                AñadirDestino(par.Key, par.Value);
            }

            foreach (var caja in cajas ?? Enumerable.Empty<int>())
            {
                AñadirDestino(caja, TiendaDe(caja, tiendaDeCaja));
            }
        }
        else if (alcance == Alcance.EstaTienda)
        {
            foreach (var par in (tiendaDeCaja ?? new Dictionary<int, int>()).Where(p => p.Value == idTienda))
            {
                AñadirDestino(par.Key, par.Value);
            }
        }

        void AñadirDestino(int c, int? t)
        {
            // The first entry for a caja wins. Ids from tiendaDeCaja are added before bare catalog
            // ids, and this computer's caja before both. Non-positive ids are ignored.
            if (c > 0 && !destinosCaja.ContainsKey(c))
            {
                destinosCaja[c] = Positivo(t);
            }
        }

        var escrituras = new List<Escritura>();
        var retiros = new List<Retiro>();
        var sinCambio = new List<string>();

        // Si una opción capturada de un grupo (GruposUnidos) cambia respecto de lo resuelto ahora,
        // todas las capturadas del grupo se escriben.
        var unidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var grupo in GruposUnidos)
        {
            var capturadosDelGrupo = grupo.Where(capturado.ContainsKey).ToList();
            // The group check resolves with this computer's tienda and caja. If one captured
            // member differs, every captured member of the group is written, even one that already
            // matches.
            if (capturadosDelGrupo.Any(k => !MismoValor(capturado[k], Resolver(k, todas, valoresBase, idTienda, idCaja).Valor)))
            {
                foreach (var k in capturadosDelGrupo)
                {
                    unidos.Add(k);
                }
            }
        }

        // Keys are processed in case-insensitive order, so escrituras come out in a deterministic
        // order.
        foreach (var clave in capturado.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            var nuevo = capturado[clave];
            if (!unidos.Contains(clave))
            {
                var actual = Resolver(clave, todas, valoresBase, idTienda, idCaja);
                if (MismoValor(nuevo, actual.Valor))
                {
                    sinCambio.Add(clave);
                    continue;
                }
            }

            var delaClave = todas.Where(f => MismaClave(f.Clave, clave)).OrderBy(f => f.Id).ToList();

            // Por cada caja destino: si ya tiene su renglón con esa tienda y todos valen lo capturado, no se toca;
            // si no, se escribe y se retiran los renglones de la caja con otra tienda que no valgan lo capturado.
            foreach (var (caja, tienda) in destinosCaja)
            {
                var deEstaCaja = delaClave.Where(f => f.IdCaja == caja).ToList();
                // The caja is skipped only if it already has a row for its own tienda and every
                // row it has for this key holds the captured value. A stray row with another
                // tienda and a different value forces a write, so that row gets retired below.
                if (deEstaCaja.Any(f => f.IdTienda == tienda) && deEstaCaja.All(f => f.Valor != null && MismoValor(f.Valor, nuevo)))
                {
                    continue;
                }

                // ValorAnterior is resolved as the target caja sees it, using that caja's own
                // tienda, not this computer's. With «Todas las cajas» each caja can show a
                // different previous value.
                var alcanzada = Resolver(clave, todas, valoresBase, tienda ?? TiendaDe(caja, tiendaDeCaja), caja);
                var anterior = alcanzada.Valor;

                escrituras.Add(new Escritura(clave, nuevo, tienda, caja, anterior));

                foreach (var origen in deEstaCaja.Where(f => f.IdTienda != tienda))
                {
                    // Rows of this caja under another tienda that already hold the captured value
                    // are kept, not retired. Only those that disagree go into the retiros list.
                    if (origen.Valor != null && MismoValor(origen.Valor, nuevo))
                    {
                        continue;
                    }

                    // The flag is true only when the retired row belongs to this computer's caja.
                    // PlanearCopia always overrides it to false.
                    retiros.Add(new Retiro(origen, origen.IdCaja == idCaja));
                }
            }

            // Renglones de tienda («Esta tienda»: la suya; «Todas las cajas»: las que ya tienen renglón y la global)
            // que aún no valen lo capturado.
            var gruposTienda = new List<(int? tienda, int? caja)>();
            if (alcance == Alcance.EstaTienda)
            {
                gruposTienda.Add((idTienda, null));
            }

            if (alcance == Alcance.TodasLasCajas)
            {
                // With «Todas las cajas», only tiendas that already have a row for this key are
                // rewritten. The global row (null, null) is always written unless it already
                // matches.
                gruposTienda.AddRange(delaClave.Where(f => f.EsDeTienda).Select(f => f.IdTienda).Distinct().OrderBy(x => x)
                    .Select(x => (x, (int?)null)));
                gruposTienda.Add((null, null));
            }

            foreach (var (tienda, _) in gruposTienda)
            {
                // EsDeCaja == false with tienda null selects the global rows. With a tienda id it
                // selects that tienda's rows.
                var deEstaTienda = delaClave.Where(f => f.EsDeCaja == false && f.IdTienda == tienda).ToList();
                // An empty deEstaTienda never counts as "already equal", so a missing tienda or
                // global row is always created.
                if (deEstaTienda.Count > 0 && deEstaTienda.All(f => f.Valor != null && MismoValor(f.Valor, nuevo)))
                {
                    continue; // ya vale lo mismo aquí arriba
                }

                // The previous value recorded for a tienda or global write is the newest such row.
                // Failing that it is the base value, and failing both it is empty. Caja rows are
                // ignored here.
                var prevalece = deEstaTienda.OrderByDescending(f => f.Id).FirstOrDefault()?.Valor
                    ?? BuscarBase(valoresBase, clave)
                    ?? string.Empty;

                escrituras.Add(new Escritura(clave, nuevo, tienda, null, prevalece));
            }
        }

        return new Plan(alcance, idTienda, idCaja, string.Empty, escrituras, retiros, sinCambio);
    }

    /// <summary>
    /// Copia la captura a cada caja destino: compone <see cref="Planear"/> con <see cref="Alcance.EstaCaja"/>
    /// sobre cada una y junta sus escrituras y retiros. Quedan «sin cambio» sólo las claves que ninguna caja
    /// destino tuvo que escribir. Puro.
    /// </summary>
    public static Plan PlanearCopia(
        IEnumerable<KeyValuePair<string, string>> valores,
        IEnumerable<int> cajasDestino,
        IEnumerable<Fila> filas,
        IReadOnlyDictionary<string, string> valoresBase,
        IReadOnlyDictionary<int, int> tiendaDeCaja)
    {
        var captura = (valores ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
        var todas = (filas ?? Enumerable.Empty<Fila>()).ToList();

        var escrituras = new List<Escritura>();
        var retiros = new List<Retiro>();
        var alcanzadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // claves sin cambio en alguna caja destino

        foreach (var caja in (cajasDestino ?? Enumerable.Empty<int>()).Where(idc => idc > 0).Distinct().OrderBy(c => c))
        {
            // Each target caja is planned with its own tienda from tiendaDeCaja. A caja not in the
            // map plans with a null tienda.
            var plan = Planear(captura, TiendaDe(caja, tiendaDeCaja), caja, Alcance.EstaCaja, todas, valoresBase, tiendaDeCaja, null);
            escrituras.AddRange(plan.Escrituras);
            // Copy retiros never count as this computer's, whatever Planear flagged.
            retiros.AddRange(plan.Retiros.Select(r => new Retiro(r.Fila, false)));
            foreach (var clave in plan.SinCambio)
            {
                alcanzadas.Add(clave);
            }
        }

        // Una clave escrita en alguna caja destino no cuenta como sin cambio.
        foreach (var escritura in escrituras)
        {
            alcanzadas.Remove(escritura.Clave);
        }

        // The copy plan carries no tienda or caja of its own. It is labelled EstaCaja even though
        // it spans several cajas.
        return new Plan(Alcance.EstaCaja, null, null, string.Empty, escrituras, retiros,
            alcanzadas.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>Cuántas opciones distintas escribe el plan en cada caja.</summary>
    public static IReadOnlyList<(int IdCaja, int Opciones)> OpcionesPorCaja(Plan plan)
    {
        return plan.Escrituras
            .Where(e => e.IdCaja.HasValue)
            .GroupBy(e => e.IdCaja!.Value)
            .OrderBy(g => g.Key)
            .Select(g => (g.Key, g.Select(e => e.Clave).Distinct(StringComparer.OrdinalIgnoreCase).Count()))
            .ToList();
    }

    /// <summary>
    /// Aplica <paramref name="plan"/> a <paramref name="filas"/> sin BD: quita las retiradas y actualiza o agrega
    /// las escritas. Un plan <see cref="Plan.Rechazado"/> no produce cambios.
    /// </summary>
    public static List<Fila> Simular(IEnumerable<Fila> filas, Plan plan)
    {
        if (plan.Rechazado)
        {
            return (filas ?? Enumerable.Empty<Fila>()).ToList();
        }

        // Retiros are matched by Id alone.
        var retirados = new HashSet<int>(plan.Retiros.Select(r => r.Fila.Id));
        var vivas = (filas ?? Enumerable.Empty<Fila>()).Where(f => !retirados.Contains(f.Id)).ToList();
        // New rows get ids after the highest id among surviving rows. Example: survivors with ids
        // 3 and 7 mean new rows get 8, 9 and so on.
        var próximoId = vivas.Count == 0 ? 1 : vivas.Max(f => f.Id) + 1;

        foreach (var escritura in plan.Escrituras)
        {
            var actualizada = false;
            for (var i = 0; i < vivas.Count; i++)
            {
                var f = vivas[i];
                // Every matching row is updated rather than just the first, so duplicates with the
                // same composite key all take the new value.
                if (MismaClave(f.Clave, escritura.Clave) && f.IdTienda == escritura.IdTienda && f.IdCaja == escritura.IdCaja)
                {
                    vivas[i] = new Fila(f.Id, f.Clave, escritura.Valor, f.IdTienda, f.IdCaja);
                    actualizada = true;
                }
            }

            // A write is added as a new row only when no surviving row has the same key, tienda
            // and caja.
            if (!actualizada)
            {
                vivas.Add(new Fila(próximoId++, escritura.Clave, escritura.Valor, escritura.IdTienda, escritura.IdCaja));
            }
        }

        return vivas;
    }

    /// <summary>Descripción corta del alcance para el botón y el rastro.</summary>
    public static string DescribirAlcance(Alcance alcance, int? idTienda, int? idCaja,
        string? nombreTienda = null, string? nombreCaja = null)
    {
        return alcance switch
        {
            Alcance.EstaTienda => string.IsNullOrWhiteSpace(nombreTienda)
                ? (idTienda is > 0 ? "la tienda " + Num(idTienda.Value) : "esta tienda")
                : "la tienda «" + nombreTienda.Trim() + "»",
            Alcance.EstaCaja => string.IsNullOrWhiteSpace(nombreCaja)
                ? (idCaja is > 0 ? "la caja " + Num(idCaja.Value) : "esta caja")
                : "la caja «" + nombreCaja.Trim() + "»",
            _ => "todas las cajas",
        };
    }

    /// <summary>Dónde vive un valor: caja, tienda o global.</summary>
    public static string Lugar(Fila f)
    {
        return f.EsDeCaja ? "caja " + Num(f.IdCaja!.Value)
            : f.EsDeTienda ? "tienda " + Num(f.IdTienda!.Value)
            : "todas las cajas";
    }

    /// <summary>Dónde se escribe una <see cref="Escritura"/>; null = cajas nuevas.</summary>
    public static string Lugar(Escritura e)
    {
        if (e.IdCaja is { } c)
        {
            return "caja " + Num(c);
        }

        return e.IdTienda is { } t ? "tienda " + Num(t) + " (cajas nuevas)" : "todas las cajas (cajas nuevas)";
    }

    /// <summary>
    /// Rastro de una escritura para la auditoría: clave, valor anterior → nuevo, dónde vive y a qué alcance se
    /// aplicó. <paramref name="plan"/> aporta los renglones de la misma caja retirados en la misma pasada.
    /// </summary>
    public static string TextoAuditoria(Escritura e, Plan plan, string descripcionAlcance, bool ocultarValores = false)
    {
        // With ocultarValores every value, including the previous one and removed ones, is shown
        // as the same placeholder.
        string Cifra(string? s) => ocultarValores ? "(secreto)" : "«" + Recortar(s) + "»";

        // Lo que se retiró de la misma caja en la misma pasada.
        string Tachado(Retiro r) => Lugar(r.Fila) + " (" + (r.Fila.IdTienda is { } t ? "tienda " + Num(t) : "sin tienda") + ") " + Cifra(r.Fila.Valor);

        // Only retiros of the same key in the same caja are listed. Tienda and global writes never
        // show removed rows.
        var quitados = e.IdCaja is { } c
            ? plan.Retiros.Where(r => MismaClave(r.Fila.Clave, e.Clave) && r.Fila.IdCaja == c).Select(Tachado).ToList()
            : new List<string>();

        var rastro = e.Clave + ": " + Cifra(e.ValorAnterior) + " → " + Cifra(e.Valor)
            + " · en " + Lugar(e) + " · aplicado a " + descripcionAlcance;
        if (quitados.Count > 0)
        {
            rastro += " · quitó el renglón duplicado de " + string.Join(", ", quitados);
        }

        return rastro;
    }

    /// <summary>Resumen para el título del aviso tras guardar.</summary>
    public static string ResumenGuardado(Plan plan, string descripcionAlcance)
    {
        // The option count is distinct keys case-insensitively, so one key written to many cajas
        // counts once.
        var opciones = plan.Escrituras.Select(e => e.Clave).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (opciones == 0)
        {
            return "No había cambios que guardar: lo que muestra la pantalla es lo que esta caja ya usa.";
        }

        // For EstaCaja the description alone is used. Otherwise the text shows how many distinct
        // cajas got writes, and tienda or global rows are not counted.
        var donde = plan.Alcance == Alcance.EstaCaja
            ? "en " + descripcionAlcance
            : "en " + (plan.CajasAlcanzadas == 1 ? "1 caja" : Num(plan.CajasAlcanzadas) + " cajas") + " (" + descripcionAlcance + ")";

        return "Configuración guardada: " + (opciones == 1 ? "1 opción" : Num(opciones) + " opciones") + " " + donde + ".";
    }

    /// <summary>Igualdad del texto tal como se guarda (sin interpretar número ni booleano).</summary>
    public static bool MismoValor(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.Ordinal);

    /// <summary>Igualdad de clave sin distinguir mayúsculas.</summary>
    public static bool MismaClave(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    private static Plan Rechazar(Alcance alcance, int? tienda, int? caja, string motivo) =>
        new(alcance, tienda, caja, motivo, Array.Empty<Escritura>(), Array.Empty<Retiro>(), Array.Empty<string>());

    private static string? BuscarBase(IReadOnlyDictionary<string, string> valoresBase, string clave)
    {
        if (valoresBase is null)
        {
            return null;
        }

        // An exact lookup is tried first. Otherwise the first case-insensitive match in
        // enumeration order is returned. A null stored value becomes empty, which still counts as
        // found.
        if (valoresBase.TryGetValue(clave, out var exacto))
        {
            return exacto ?? string.Empty;
        }

        foreach (var par in valoresBase)
        {
            if (MismaClave(par.Key, clave))
            {
                return par.Value ?? string.Empty;
            }
        }

        return null;
    }

    private static int? TiendaDe(int? idCaja, IReadOnlyDictionary<int, int> tiendaDeCaja)
    {
        // A mapped tienda of 0 or less is treated as unknown.
        return idCaja is { } c && tiendaDeCaja != null && tiendaDeCaja.TryGetValue(c, out var t) && t > 0
            ? t
            : null;
    }

    private static int? Positivo(int? n) => n is > 0 ? n : null;

    private static string Recortar(string? s)
    {
        var limpio = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces before cutting. Example: a 130-character value becomes its
        // first 120 characters followed by "…".
        return limpio.Length <= LargoValorEnRastro ? limpio : limpio[..LargoValorEnRastro] + "…";
    }

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>Una fila de <c>Configuracion</c>; null en tienda/caja = global.</summary>
    public sealed class Fila
    {
        public Fila(int id, string clave, string? valor, int? idTienda, int? idCaja)
        {
            Id = id;
            Clave = (clave ?? string.Empty).Trim();
            Valor = valor;
            // Non-positive ids are stored as null, so a row with caja 0 and tienda 0 is global.
            IdTienda = idTienda is > 0 ? idTienda : null;
            IdCaja = idCaja is > 0 ? idCaja : null;
        }

        public int Id { get; }

        public string Clave { get; }

        public string? Valor { get; }

        public int? IdTienda { get; }

        public int? IdCaja { get; }

        public bool EsDeCaja => IdCaja != null;

        /// <summary>
        /// A row with both ids is a caja row, never a tienda row.
        /// </summary>
        public bool EsDeTienda => IdCaja == null && IdTienda != null;

        /// <summary>Renglón abierto (sin tienda ni caja): vale para todas las cajas.</summary>
        public bool EsDeTodas => IdCaja == null && IdTienda == null;
    }

    /// <summary>A qué cajas se aplica una captura.</summary>
    public enum Alcance
    {
        /// <summary>Todas las cajas.</summary>
        TodasLasCajas = 0,

        /// <summary>Las cajas de la tienda de esta computadora.</summary>
        EstaTienda = 1,

        /// <summary>Sólo la caja de esta computadora.</summary>
        EstaCaja = 2,
    }

    /// <summary>Quién resuelve en la computadora actual.</summary>
    public enum Origen
    {
        /// <summary>El valor de esta caja.</summary>
        Caja,

        /// <summary>El de esta tienda.</summary>
        Tienda,

        /// <summary>El abierto (aplica a todas las cajas nuevas).</summary>
        TodasLasCajas,

        /// <summary>Respaldo (valoresBase), no es una fila de la tabla.</summary>
        Base,

        /// <summary>No hay ningún valor.</summary>
        SinCapturar,
    }

    /// <summary>Resultado de <see cref="Resolver"/>.</summary>
    public readonly struct Resolucion
    {
        public Resolucion(string valor, Origen origen, int? idFila)
        {
            Valor = valor ?? string.Empty;
            Origen = origen;
            IdFila = idFila;
        }

        public string Valor { get; }

        public Origen Origen { get; }

        public int? IdFila { get; }
    }

    /// <summary>Una fila a (re)escribir; actualiza la existente con la misma llave compuesta.</summary>
    public sealed class Escritura
    {
        public Escritura(string clave, string valor, int? idTienda, int? idCaja, string? valorAnterior)
        {
            Clave = clave;
            Valor = valor;
            IdTienda = idTienda;
            IdCaja = idCaja;
            ValorAnterior = valorAnterior;
        }

        public string Clave { get; }

        public string Valor { get; }

        public int? IdTienda { get; }

        public int? IdCaja { get; }

        /// <summary>Lo que resolvía la clave en el destino antes de la captura.</summary>
        public string? ValorAnterior { get; }

        public bool EsDeCaja => IdCaja != null;
    }

    /// <summary>Un renglón de caja que sobra tras la tanda.</summary>
    public sealed class Retiro
    {
        public Retiro(AlcanceConfiguracion.Fila fila, bool deEstaCajaOTienda)
        {
            Fila = fila;
            DeEstaCajaOTienda = deEstaCajaOTienda;
        }

        public AlcanceConfiguracion.Fila Fila { get; }

        /// <summary>El renglón es de la caja de esta computadora.</summary>
        public bool DeEstaCajaOTienda { get; }
    }

    /// <summary>Resultado de <see cref="Planear"/>: qué escribir, qué retirar y qué no cambia.</summary>
    public sealed class Plan
    {
        internal Plan(
            Alcance alcance,
            int? idTienda,
            int? idCaja,
            string rechazo,
            IReadOnlyList<Escritura> escrituras,
            IReadOnlyList<Retiro> retiros,
            IReadOnlyList<string> sinCambio)
        {
            Alcance = alcance;
            IdTienda = idTienda;
            IdCaja = idCaja;
            Rechazo = rechazo ?? string.Empty;
            Escrituras = escrituras;
            Retiros = retiros;
            SinCambio = sinCambio;
        }

        public Alcance Alcance { get; }

        public int? IdTienda { get; }

        public int? IdCaja { get; }

        /// <summary>Motivo del rechazo; vacío si el plan es válido.</summary>
        public string Rechazo { get; }

        /// <summary>
        /// Any non-empty reason marks the plan as rejected. Rechazar always supplies text and
        /// leaves all lists empty.
        /// </summary>
        public bool Rechazado => Rechazo.Length > 0;

        public IReadOnlyList<Escritura> Escrituras { get; }

        public IReadOnlyList<Retiro> Retiros { get; }

        public IReadOnlyList<string> SinCambio { get; }

        /// <summary>Cajas distintas en las que se escribe.</summary>
        public int CajasAlcanzadas => Escrituras.Where(e => e.IdCaja.HasValue).Select(e => e.IdCaja!.Value).Distinct().Count();

        /// <summary>
        /// HayCambios can be true with no escrituras if only retiros exist, although Planear only
        /// retires alongside a write to the same caja.
        /// </summary>
        public bool HayCambios => Escrituras.Count > 0 || Retiros.Count > 0;
    }
}
