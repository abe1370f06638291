using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Copia la <i>configuración de ruteo</i> de una caja a otras: sus categorías, sus artículos
/// forzados y la impresora de su cuenta.
/// </summary>
/// <remarks>
/// <para>
/// Cada caja tiene su propia configuración de ruteo: para preparar una operación nueva se
/// configura una caja piloto y se copia a las demás.
/// </para>
/// <para>
/// <b>Solo copia ruteo.</b> Qué artículos hay en la carta, sus precios y sus recetas no se tocan.
/// </para>
/// <para>
/// <b>Es una función pura</b>: toma la foto de las cajas y devuelve una lista de
/// cambios (<see cref="PlanCopiaRuteo"/>). Así se puede probar sin la base de datos y el aviso
/// que muestra coincide <i>exactamente</i> con lo que se aplica.
/// </para>
/// <para>
/// <b>La regla central: que cada caja quede igual que la de origen.</b> Después de copiar,
/// cualquier caja destino se comporta igual que la de origen; y como un destino que no tiene
/// configuración propia se comporta por herencia, copiar una caja VACÍA sobre uno configurado le
/// <i>devuelve</i> la herencia — la operación es reversible copiando hacia atrás.
/// </para>
/// </remarks>
public static class CopiaRuteoCajas
{
    /// <summary>Calcula el plan SIN tocar nada.</summary>
    /// <param name="cajaOrigen">de la que se copia; la que ya está configurada.</param>
    /// <param name="cajasDestino">a las que se le copia; se ignoran las repetidas y la de origen.</param>
    /// <param name="partes">qué se copia de la caja de origen</param>
    /// <param name="estado">el ruteo y la cuenta de cada caja HOY (de donde sale la diferencia).</param>
    /// <param name="puntosVivos">
    /// puntos de impresión que hoy están ACTIVOS. Opcional, no cambia el cálculo: solo permite
    /// avisar que lo que se copia se queda apuntando a un punto desactivado.
    /// </param>
    /// <param name="tiendaDe">
    /// de qué tienda es cada caja. Opcional: cuando se da, avisa que alguna destino está en OTRA
    /// tienda que la de origen — sus categorías y cuenta saldrían en las MISMAS estaciones e
    /// impresoras que las de origen.
    /// </param>
    /// <param name="nombreCaja">
    /// cómo se muestra cada caja en los avisos. Opcional, no cambia el cálculo.
    /// </param>
    /// <returns>El plan; si no hay nada que copiar o no hay con qué, sale explicado en <see cref="PlanCopiaRuteo.Motivo"/> con la lista vacía.</returns>
    public static PlanCopiaRuteo Planear(
        int cajaOrigen,
        IEnumerable<int> cajasDestino,
        PartesRuteo partes,
        EstadoRuteo estado,
        IReadOnlyCollection<int>? puntosVivos = null,
        Func<int, int?>? tiendaDe = null,
        Func<int, string>? nombreCaja = null)
    {
        // A null state is read as having no rules, no forced items and no check printers. Every
        // destination then compares against empty.
        estado ??= new EstadoRuteo(null, null, null);
        // Cómo se NOMBRA cada caja en los avisos. Por defecto, «la caja N».
        nombreCaja ??= static id => "la caja " + id.ToString(CultureInfo.InvariantCulture);
        var partesCopiadas = partes & PartesRuteo.Todo;

        var avisos = new List<string>();
        // Non-positive ids and duplicates are dropped. Sorting makes the loop, and so the plan,
        // come out in the same order for the same input.
        var destinos = (cajasDestino ?? Array.Empty<int>()).Where(d => d > 0).Distinct().OrderBy(d => d).ToList();

        // Ninguna parte marcada: no hay nada propuesto. Lo que falta es la DECISIÓN de qué se
        // copia, no la elección de cajas.
        if (partesCopiadas == PartesRuteo.Ninguna)
            return Vacio(cajaOrigen, Array.Empty<int>(), partesCopiadas, avisos,
                "Elija qué se copia: las categorías, los artículos forzados o la cuenta del cliente.");

        if (cajaOrigen <= 0)
            return Vacio(cajaOrigen, Array.Empty<int>(), partesCopiadas, avisos, "Elija la caja de la que se copia.");

        // La de origen se quita de los destinos sin frenar: copiarse a uno mismo no cambia nada.
        if (destinos.Remove(cajaOrigen))
            avisos.Add(Mayuscula(nombreCaja(cajaOrigen)) + " es la de origen: no se copia sobre sí misma, y se quitó de las cajas destino.");

        if (destinos.Count == 0)
            return Vacio(cajaOrigen, destinos, partesCopiadas, avisos, "Elija al menos una caja destino distinta de la de origen.");

        var altas = new List<ReglaRuteo>();            // categorías que se ponen
        var bajas = new List<ReglaRuteo>();            // categorías que se quitan
        var forzados = new List<CambioForzadoCaja>();  // artículos forzados
        var cuentas = new List<CambioCuentaCaja>();    // cuenta
        var filas = new List<CambioCopiaRuteo>();      // el detalle de todo, en lo que se narra

        // Lo que hay que poner es UNA vez: las reglas y los forzados de la de origen no dependen
        // del destino, así que se calculan fuera del ciclo.
        var reglasOrigen = estado.Reglas.Where(r => r.Activo && r.IdPuntoImpresion > 0).ToList();
        // Source rules come from `reglasOrigen`, so inactive rules and rules with a non-positive
        // point are never copied or compared.
        var deOrigen = ReglasDe(reglasOrigen, cajaOrigen);
        var forzadosOrigen = ForzadosDe(estado.Forzados, cajaOrigen);
        var cuentaOrigen = CuentaDe(estado.Cuenta, cajaOrigen);

        foreach (var destino in destinos)
        {
            // --- Categorías ---------------------------------------------------------------
            if ((partesCopiadas & PartesRuteo.Categorias) != 0)
            {
                // Destination rules use the same filtered list. An inactive rule on the
                // destination counts as absent, so it is neither removed nor kept from being
                // added.
                var deDestino = ReglasDe(reglasOrigen, destino);

                foreach (var idCategoria in deOrigen.Keys.Union(deDestino.Keys).OrderBy(c => c))
                {
                    // A category present on only one side is compared against an empty set. One
                    // only on the destination produces only removals, and one only on the source
                    // only additions.
                    var quiere = deOrigen.TryGetValue(idCategoria, out var q) ? q : new SortedSet<int>();
                    var tiene = deDestino.TryGetValue(idCategoria, out var t) ? t : new SortedSet<int>();

                    // Lo que la de destino no tiene se PONE; lo que tiene y la de origen no, se
                    // QUITA. Copiar es igualar, no sumar: si solo se sumara, copiar sobre una caja
                    // ya configurada dejaría basura de la anterior, y «revertir» —copiar una caja
                    // vacía sobre otra configurada para devolverle la herencia— no serviría.
                    if (quiere.SetEquals(tiene))
                        continue;

                    foreach (var punto in quiere.Where(p => !tiene.Contains(p)))
                        altas.Add(new ReglaRuteo(punto, idCategoria, destino, true));

                    foreach (var punto in tiene.Where(p => !quiere.Contains(p)))
                        bajas.Add(new ReglaRuteo(punto, idCategoria, destino, true));

                    // There is one narrated row per category, even when several points are added
                    // and removed in it. The row holds the full before and after sets.
                    filas.Add(new CambioCopiaRuteo(QueSeCopia.Categoria, destino, idCategoria,
                        tiene.ToList(), quiere.ToList()));
                }
            }

            // --- Artículos forzados -------------------------------------------------------
            // Misma idea: el forzado es «de esta caja», así que se copia igual — poner si falta,
            // actualizar si cambió de punto, quitar si sobra.
            if ((partesCopiadas & PartesRuteo.Forzados) != 0)
            {
                var esDestino = ForzadosDe(estado.Forzados, destino);

                foreach (var idArticulo in forzadosOrigen.Keys.Union(esDestino.Keys).OrderBy(a => a))
                {
                    // Null means no forced point for that item on that side. Equal nulls never
                    // reach here because the key comes from one of the two dictionaries.
                    var quierePunto = forzadosOrigen.TryGetValue(idArticulo, out var qp) ? (int?)qp : null;
                    var tienePunto = esDestino.TryGetValue(idArticulo, out var tp) ? (int?)tp : null;

                    if (quierePunto == tienePunto)
                        continue;

                    // En UN cambio aunque son dos pasos (quitar + poner): la columna «De → A»
                    // muestra el salto entero de una vez, en vez de obligar a leer dos filas
                    // sueltas y preguntarse cómo se llega de la una a la otra.
                    forzados.Add(new CambioForzadoCaja(idArticulo, destino, quierePunto));

                    filas.Add(new CambioCopiaRuteo(QueSeCopia.Articulo, destino, idArticulo,
                        Lista(tienePunto), Lista(quierePunto)));
                }
            }

            // --- Cuenta del cliente -------------------------------------------------------
            // La impresora de la CUENTA es de la caja: cada caja tiene la suya. Si no se copiara,
            // la copia dejaría a las cajas destino sacando el ticket al cliente por una impresora
            // distinta de la de origen.
            if ((partesCopiadas & PartesRuteo.Cuenta) != 0)
            {
                var contigo = CuentaDe(estado.Cuenta, destino);
                // Null on either side is a value of its own here. A source with no check printer
                // clears a destination that has one, and the reverse adds it.
                if (contigo != cuentaOrigen)
                {
                    cuentas.Add(new CambioCuentaCaja(destino, cuentaOrigen));
                    filas.Add(new CambioCopiaRuteo(QueSeCopia.Cuenta, destino, 0, Lista(contigo), Lista(cuentaOrigen)));
                }
            }
        }

        // Rows are ordered by register, then section in `QueSeCopia` order, then element id. The
        // preview is therefore stable no matter how the loops added them.
        filas = filas.OrderBy(r => r.IdCaja).ThenBy(r => r.Que).ThenBy(r => r.IdElemento).ToList();

        var quita = filas.Count(r => r.QuitaLoPropio);
        if (quita > 0)
            avisos.Add((quita == 1 ? "1 ajuste propio de las cajas destino se QUITA" : $"{quita} ajustes propios de las cajas destino se QUITAN")
                + " porque la caja de origen no los tiene: desde esas cajas saldrán como en «todas las cajas».");

        if (puntosVivos is not null)
        {
            // Only things the plan adds or points to are counted. Removals and cleared entries
            // (null point) never count, even if their point is inactive.
            int hueco = altas.Count(r => !Contiene(puntosVivos, r.IdPuntoImpresion))
                + forzados.Count(cf => cf.IdPuntoImpresion is { } p && !Contiene(puntosVivos, p))
                + cuentas.Count(cc => cc.IdPuntoImpresion is { } p && !Contiene(puntosVivos, p));

            if (hueco > 0)
                avisos.Add((hueco == 1 ? "1 cosa de las que se copian apunta" : $"{hueco} cosas de las que se copian apuntan")
                    + " a un punto DESACTIVADO: no imprime hasta que el punto se reactive, igual que hoy en la caja de origen.");
        }

        // Se avisa cuando alguna caja destino es de otra tienda: se copian las estaciones tal
        // cual están, así que el operador debe revisar las impresoras.
        if (tiendaDe is not null && tiendaDe(cajaOrigen) is { } tiendaOrigen)
        {
            // Destinations whose store is unknown (null) are not reported. If the source store is
            // unknown, the whole warning is skipped.
            var deOtraTienda = destinos.Where(d => tiendaDe(d) is { } tiendaD && tiendaD != tiendaOrigen).ToList();

            // No warning is given when nothing changes, because then nothing would print through
            // the other store's printers.
            if (deOtraTienda.Count > 0 && filas.Count > 0)
                avisos.Add(Mayuscula(string.Join(", ", deOtraTienda.Select(nombreCaja)))
                    + (deOtraTienda.Count == 1 ? " es de OTRA tienda" : " son de OTRA tienda")
                    + " que la caja de origen: sus comandas saldrían en las MISMAS estaciones e impresoras que las de "
                    + nombreCaja(cajaOrigen) + ". Revise que esas impresoras estén en esa tienda.");
        }

        // An empty `Motivo` means there is at least one change. Callers tell a real plan from an
        // explanation this way.
        var motivo = (altas.Count + bajas.Count + forzados.Count + cuentas.Count) == 0
            ? "Las cajas destino ya tienen, en lo elegido, la misma configuración que la caja de origen: no hay nada que copiar."
            : string.Empty;

        return new PlanCopiaRuteo(cajaOrigen, destinos, partesCopiadas,
            altas.OrderBy(r => r.IdCaja).ThenBy(r => r.IdCategoria).ThenBy(r => r.IdPuntoImpresion).ToList(),
            bajas.OrderBy(r => r.IdCaja).ThenBy(r => r.IdCategoria).ThenBy(r => r.IdPuntoImpresion).ToList(),
            forzados.OrderBy(f => f.IdCaja).ThenBy(f => f.IdArticulo).ToList(),
            cuentas.OrderBy(c => c.IdCaja).ToList(),
            filas,
            avisos,
            motivo);
    }

    /// <summary>
    /// Aplica el plan: devuelve lo que hay que GUARDAR respecto del estado actual.
    /// </summary>
    /// <remarks>
    /// Las reglas activas que el plan quita salen de la lista; las que pone se añaden si no
    /// estaban ya activas.
    /// </remarks>
    public static EstadoRuteo Aplicar(PlanCopiaRuteo plan, EstadoRuteo estado)
    {
        // A missing plan is a caller error, but a missing state is read as empty, the same as in
        // `Planear`.
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        estado ??= new EstadoRuteo(null, null, null);

        // The key includes the register as nullable, so a rule without a register never matches a
        // removal built for a specific register.
        var quitar = new HashSet<(int, int, int?)>(
            plan.ReglasBaja.Select(r => (r.IdPuntoImpresion, r.IdCategoria, r.IdCaja)));

        // Las reglas que ya existen SE QUEDAN —la copia las IGUALA, no las borra todas. Lo que se
        // quita son las activas que el plan mandó quitar; las que ya estaban apagadas se quedan
        // como están. Las que se ponen de nuevo se añaden si no están ya activas.
        var reglas = new List<ReglaRuteo>(estado.Reglas.Count + plan.ReglasAlta.Count);
        var vivas = new HashSet<(int, int, int?)>();

        foreach (var r in estado.Reglas)
        {
            var clave = (r.IdPuntoImpresion, r.IdCategoria, r.IdCaja);
            // Only active rules are removed. An inactive rule with the same key survives, and an
            // addition for that key is still appended below, so both can coexist.
            if (r.Activo && quitar.Contains(clave))
                continue; // se quita

            reglas.Add(r);
            // Only active rules block an addition. This keeps an addition from duplicating a rule
            // that is already live.
            if (r.Activo) vivas.Add(clave);
        }

        foreach (var r in plan.ReglasAlta)
        {
            // `Add` returning false means the key is already live, so repeated additions in the
            // plan also collapse to one.
            if (vivas.Add((r.IdPuntoImpresion, r.IdCategoria, r.IdCaja)))
                reglas.Add(r);
        }

        // El forzado es un PUNTO por combinación (art, caja), así que «copiar el forzado»
        // es dejarlo en el punto que queda —o quitarlo—, no acumular un punto más. Si ya había un
        // favorito y la copia pone otro, el resultado es UN forzado con el nuevo punto. Un
        // favorito repetido en el estado se resuelve en favor del menor.
        var forzados = new SortedDictionary<(int idArticulo, int idCaja), int>();

        foreach (var f in estado.Forzados)
        {
            // Forced entries with a non-positive point are dropped from the result, not carried
            // over.
            if (f.IdPuntoImpresion <= 0) continue;
            var clave = (f.IdArticulo, f.IdCaja);
            // This uses the same tie rule as `ForzadosDe` (smallest point wins), so what `Planear`
            // compared against is what this rewrites.
            if (!forzados.TryGetValue(clave, out var actual) || f.IdPuntoImpresion < actual)
                forzados[clave] = f.IdPuntoImpresion;
        }

        // The plan is applied after the existing state, so its point overrides. A null point
        // removes the pair even if it only existed as a duplicate.
        foreach (var f in plan.Forzados)
        {
            if (f.IdPuntoImpresion is { } punto)
                forzados[(f.IdArticulo, f.IdCaja)] = punto;
            else
                forzados.Remove((f.IdArticulo, f.IdCaja));
        }

        // La cuenta: a lo sumo UNA fila por caja; la copia deja la de la caja destino apuntando a
        // la impresora de la de origen (o la quita).
        var cuenta = new List<AsignacionCuenta>(estado.Cuenta);
        foreach (var c in plan.Cuenta)
        {
            // This removes every row for the register, duplicates included. A null point then
            // leaves the register with no check printer.
            cuenta.RemoveAll(a => a.IdCaja == c.IdCaja);
            if (c.IdPuntoImpresion is { } punto)
                cuenta.Add(new AsignacionCuenta(c.IdCaja, punto));
        }

        return new EstadoRuteo(
            reglas,
            forzados.Select(kv => new ForzadoCaja(kv.Key.idArticulo, kv.Key.idCaja, kv.Value)).ToList(),
            cuenta);
    }

    /// <summary>
    /// The caller passes rules already filtered to active ones with a positive point. This only
    /// groups them: category to sorted set of points.
    /// </summary>
    private static Dictionary<int, SortedSet<int>> ReglasDe(List<ReglaRuteo> reglas, int caja)
    {
        var d = new Dictionary<int, SortedSet<int>>();

        foreach (var r in reglas)
        {
            if (r.IdCaja != caja)
                continue;

            if (!d.TryGetValue(r.IdCategoria, out var puntos))
                d[r.IdCategoria] = puntos = new SortedSet<int>();

            puntos.Add(r.IdPuntoImpresion);
        }

        return d;
    }

    private static Dictionary<int, int> ForzadosDe(IReadOnlyList<ForzadoCaja> forzados, int caja)
    {
        var d = new Dictionary<int, int>();

        foreach (var f in forzados)
        {
            // Non-positive points mean no forced item and are skipped, so they never show up as a
            // difference.
            if (f.IdCaja != caja || f.IdPuntoImpresion <= 0)
                continue;

            // Si el catálogo trae dos favoritos para el mismo artículo, gana el menor para que
            // sea determinista.
            if (!d.TryGetValue(f.IdArticulo, out var actual) || f.IdPuntoImpresion < actual)
                d[f.IdArticulo] = f.IdPuntoImpresion;
        }

        return d;
    }

    /// <summary>
    /// This returns the smallest positive point among the register's rows, or null if it has none.
    /// `Aplicar` leaves exactly one row, so later plans see the same value.
    /// </summary>
    private static int? CuentaDe(IReadOnlyList<AsignacionCuenta> cuenta, int caja)
    {
        int? mejor = null;

        foreach (var asignacion in cuenta)
        {
            if (asignacion.IdCaja != caja || asignacion.IdPuntoImpresion <= 0)
                continue;

            if (mejor is null || asignacion.IdPuntoImpresion < mejor) mejor = asignacion.IdPuntoImpresion;
        }

        return mejor;
    }

    private static IReadOnlyList<int> Lista(int? punto) => punto is { } p ? new[] { p } : Array.Empty<int>();

    private static bool Contiene(IReadOnlyCollection<int> puntos, int id)
    {
        // Sets and lists use their own `Contains`. Other collections fall back to a linear scan.
        if (puntos is ICollection<int> c)
            return c.Contains(id);

        foreach (var p in puntos) if (p == id) return true;
        return false;
    }

    // Pone en mayúscula la primera letra del nombre que entrega `nombreCaja`.
    private static string Mayuscula(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The lists are empty, but warnings gathered so far (such as the source being removed from the
    /// destinations) are still returned with the reason.
    /// </summary>
    private static PlanCopiaRuteo Vacio(int origen, IReadOnlyList<int> destinos, PartesRuteo partes, List<string> avisos, string motivo) =>
        new(origen, destinos, partes, Array.Empty<ReglaRuteo>(), Array.Empty<ReglaRuteo>(), Array.Empty<CambioForzadoCaja>(),
            Array.Empty<CambioCuentaCaja>(), Array.Empty<CambioCopiaRuteo>(), avisos, motivo);
}
