using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Produccion;

// Importar recetas de productos terminados: convierte los componentes que la
// ficha del artículo ya trae en una receta de producción. Según lo que haya,
// propone CREAR la receta, CREAR una versión nueva o NO CAMBIAR nada.
//
// Es determinístico y sin ningún estado de interfaz, para que la clasificación
// se pueda probar aparte de la pantalla.
public static class ImportacionRecetasPT
{
    // El nombre de la acción con el que la bitácora registra la importación.
    public const string AccionBitacora = "RecetaProduccionImportacion";

    // La nota con que nacen la receta y su versión importadas, para distinguirlas
    // de las que se escribieron a mano.
    public const string NotaBitacora = "Importada de la ficha del artículo («Importar recetas de productos terminados»).";

    // El producto terminado candidato: su ficha y, si la tiene, su receta vigente.
    public sealed record Candidato(int IdArticuloPT, string Clave, string Nombre,
        IReadOnlyList<Componente> Ficha, Receta? Vigente);

    // Un renglón de la ficha del artículo.
    public readonly record struct Componente(int IdArticulo, string Clave, string Nombre, decimal Cantidad, bool Activo, bool EsProductoTerminado);

    // Un renglón de receta: de la vigente o de la propuesta que se compara con ella.
    public readonly record struct Linea(int IdArticuloInsumo, int IdRecetaSub, int IdArticuloSub, int IdEtapa, decimal Cantidad, decimal MermaPct, string Clave, string Nombre)
    {
        // El artículo del renglón: el insumo o, si no lo hay, el de la sub-receta.
        public int Articulo => IdArticuloInsumo > 0 ? IdArticuloInsumo : IdArticuloSub;
    }

    // La receta vigente del producto terminado candidato, si todavía no tiene
    // ninguna no hay nada que comparar y queda nula.
    public sealed record Receta(int IdReceta, int Version, string Nombre, decimal Rendimiento, IReadOnlyList<Linea> Lineas);

    // Lo que se propone para un producto terminado: el estado, si se puede
    // importar, si va marcada por omisión, y la receta que resultaría.
    public sealed record Propuesta(Candidato Origen, Estado Estado, bool SePuedeImportar, bool MarcadaPorOmision,
        string NombreReceta, decimal Rendimiento, IReadOnlyList<Linea> Lineas, string Explicacion, IReadOnlyList<string> Avisos);

    public enum Estado
    {
        // El artículo todavía no tiene receta de producción: se crea con los
        // renglones de la ficha, por pieza.
        SinReceta = 0,
        // La receta vigente ya consume lo que la ficha dice consumir por pieza:
        // no se escribe nada, importar otra vez no cambia ni una coma.
        Coincide = 1,
        // Hay ficha y hay receta, y no se parecen: nace una versión nueva con lo
        // de la ficha. La anterior queda intacta.
        Distinta = 2,
        // La ficha no trae componentes con cantidad que se puedan llevar: no hay
        // nada que importar.
        SinComponentes = 3,
    }

    // La diferencia por pieza bajo la cual la cantidad de la ficha se da por
    // igual a la de la receta vigente.
    public const decimal ToleranciaPorPieza = 0.00005m;

    public static decimal Normalizar(decimal v) => RecetaVersion.Normalizar(v);

    // El juicio con que se muestra cada estado: Coincide es lo único verde,
    // Distinta el aviso, y sin componentes un faltante.
    public static JuicioEstado Juicio(Estado e) => e switch
    {
        Estado.Coincide => JuicioEstado.Bueno,
        Estado.Distinta => JuicioEstado.Alerta,
        Estado.SinComponentes => JuicioEstado.Malo,
        _ => JuicioEstado.Neutro,
    };

    // Clasifica un producto terminado. Nunca lanza por un renglón: un componente
    // que no cumple aparece en Avisos y el resto se importa igual.
    public static Propuesta Clasificar(Candidato c)
    {
        if (c is null) throw new ArgumentNullException(nameof(c));

        var avisos = new List<string>();
        var validos = new List<Componente>();
        // A null sheet is treated as empty and ends in SinComponentes instead of throwing an
        // exception.
        foreach (var x in c.Ficha ?? [])
        {
            // Rows with no article are skipped without a warning. Only rows that point to the
            // product itself, or that have a quantity of zero or less, produce a warning.
            if (x.IdArticulo <= 0) continue;
            if (x.IdArticulo == c.IdArticuloPT)
            {
                avisos.Add("la ficha se incluye a sí misma como componente: ese renglón no se importa");
                continue;
            }
            // A negative quantity is also left out, with the same message that is used for zero.
            if (x.Cantidad <= 0) { avisos.Add($"{Nombre(x.Clave, x.Nombre)} tiene cantidad 0 en la ficha: no se importa"); continue; }
            validos.Add(x);
        }

        // La ficha puede dar dos veces el mismo artículo: se suman sus
        // cantidades en un solo renglón.
        var ficha = validos.GroupBy(x => x.IdArticulo).Select(g =>
        {
            // The merged row takes its key, name, active flag and finished-product flag from the
            // first occurrence. Only the quantity is summed.
            var uno = g.First();
            return uno with { Cantidad = g.Sum(y => y.Cantidad) };
        }).ToList();

        // These are taken after merging, so an inactive article produces a single warning even if
        // the sheet repeats it.
        var inactivos = ficha.Where(x => !x.Activo).ToList();
        foreach (var x in inactivos.OrderBy(x => x.Nombre, StringComparer.CurrentCulture))
            avisos.Add($"{Nombre(x.Clave, x.Nombre)} está INACTIVO: la orden lo pedirá igual; revise la ficha antes de importar");

        // Un componente que también es producto terminado entra como insumo: la
        // orden lo toma de su existencia.
        foreach (var x in ficha.Where(x => x.EsProductoTerminado && x.Activo).OrderBy(x => x.Nombre, StringComparer.CurrentCulture))
            avisos.Add($"{Nombre(x.Clave, x.Nombre)} también es producto terminado: entra como insumo y la orden lo toma de su existencia (para producirlo junto, cámbielo a sub-receta en Recetas / escandallos)");

        bool hayInactivos = inactivos.Count > 0;

        // This check comes after the duplicate rows are merged and the invalid ones are filtered
        // out. A sheet that contained only itself, or only zero quantities, ends up here.
        if (ficha.Count == 0)
            return new Propuesta(c, Estado.SinComponentes, false, false, c.Vigente?.Nombre ?? NombrePorOmision(c), 1m, [],
                "La ficha no trae componentes con cantidad: se capturan en la ficha del artículo, pestaña Componentes.", avisos);

        // With no current recipe, the sheet quantities are written per piece with a batch size of
        // 1, so they are not scaled.
        if (c.Vigente is null)
        {
            var plantilla = ficha.OrderBy(x => x.Nombre, StringComparer.CurrentCulture)
                .Select(x => new Linea(x.IdArticulo, 0, 0, default, Normalizar(x.Cantidad), 0m, x.Clave, x.Nombre))
                .ToList();
            // Sin receta todavía: la plantilla de la ficha va marcada por omisión,
            // salvo que traiga componentes inactivos.
            return new Propuesta(c, Estado.SinReceta, true, !hayInactivos, NombrePorOmision(c), 1m, plantilla,
                $"Sin receta de producción: se crea con {Renglones(plantilla.Count)} de la ficha, por pieza.", avisos);
        }

        var r = c.Vigente;
        // A batch size of zero or less is treated as 1, so the scaling and the tolerance are never
        // multiplied by zero.
        decimal lote = r.Rendimiento > 0 ? r.Rendimiento : 1m;
        var nuevas = new List<Linea>();
        foreach (var x in ficha.OrderBy(x => x.Nombre, StringComparer.CurrentCulture))
        {
            // The item sheet gives quantities per piece, while the current recipe's rows are per
            // batch. The sheet quantity is scaled by the batch before comparing, for example 0.25
            // per piece times 4 pieces gives 1.
            decimal porLote = Normalizar(x.Cantidad * lote);

            // La receta vigente puede traer varios renglones del mismo artículo
            // (uno por etapa): se comparan por su suma.
            var enVigente = r.Lineas.Where(l => l.Articulo == x.IdArticulo && l.Cantidad > 0).ToList();
            // This article is on the sheet but not in the current recipe, so it goes in as a new
            // input with no stage and no waste.
            if (enVigente.Count == 0)
            {
                nuevas.Add(new Linea(x.IdArticulo, 0, 0, default, porLote, 0m, x.Clave, x.Nombre));
                continue;
            }
            decimal suma = enVigente.Sum(l => l.Cantidad);
            // The tolerance is per piece, so it scales with the batch: with Rendimiento 12 and a
            // tolerance of 0.00005, a per-batch difference of up to 0.0006 still counts as equal.
            // Comparing against the bare constant would flag rounding noise on large batches as a
            // change.
            if (Math.Abs(porLote - suma) <= ToleranciaPorPieza * lote)
            {
                // Misma cantidad que la ficha: cada renglón vigente va tal cual,
                // merma y etapa intactas.
                foreach (var l in enVigente)
                    nuevas.Add(l with
                    {
                        Clave = string.IsNullOrWhiteSpace(l.Clave) ? x.Clave : l.Clave,
                        Nombre = string.IsNullOrWhiteSpace(l.Nombre) ? x.Nombre : l.Nombre,
                    });
                continue;
            }
            // Cantidad distinta: la ficha manda el total y se reparte en
            // proporción a lo vigente.
            var origenes = enVigente.Select(l => l.Cantidad).ToList();
            // Repartir returns one share per weight, in the same order, so reparto[k] belongs to
            // enVigente[k].
            IReadOnlyList<decimal> reparto = Repartir(porLote, origenes);
            for (int k = 0; k < enVigente.Count; k++)
            {
                Linea l = enVigente[k];
                nuevas.Add(l with
                {
                    Cantidad = reparto[k],
                    Clave = string.IsNullOrWhiteSpace(l.Clave) ? x.Clave : l.Clave,
                    Nombre = string.IsNullOrWhiteSpace(l.Nombre) ? x.Nombre : l.Nombre,
                });
            }
        }

        // Los renglones de la vigente que la ficha no pide quedan fuera de la
        // propuesta y aparecen entre las diferencias.
        IReadOnlyList<string> diferencias = RecetaVersion.Cambios(Contenido(r.Nombre, lote, r.Lineas),
                                                                  Contenido(r.Nombre, lote, nuevas));


        // The comparison runs under the current recipe's name and batch size on both sides.
        // Because of that, only the rows can produce differences.
        if (diferencias.Count == 0)
            return new Propuesta(c, Estado.Coincide, false, false, r.Nombre, lote, nuevas,
                $"La receta vigente (versión {r.Version}) ya consume por pieza lo que dice la ficha.", avisos);
        // Only a different recipe is left unmarked by default even though it can be imported,
        // because importing it creates a new version.
        return new Propuesta(c, Estado.Distinta, true, false, r.Nombre, lote, nuevas,
            $"La receta vigente (versión {r.Version}) es distinta a la ficha. Si se importa, nace la versión {r.Version + 1}: {string.Join("; ", diferencias)}.", avisos);
    }

    // Reparte `total` entre `pesos` en proporción a sus pesos: el residuo del
    // redondeo cae en el último. Si alguna parte no queda positiva, o no hay
    // suma de pesos positiva, el total se deja todo en el mayor.
    public static IReadOnlyList<decimal> Repartir(decimal total, IReadOnlyList<decimal> pesos)
    {
        if (pesos is null || pesos.Count == 0) return [];
        decimal suma = pesos.Sum();
        var reparto = new decimal[pesos.Count];
        if (suma > 0)
        {
            decimal acumulado = 0m;
            for (int k = 0; k < pesos.Count; k++)
            {
                // Every share except the last is rounded. The last one takes total minus what has
                // been handed out, so the shares always add up to exactly the total. For example,
                // 10 over weights 1, 1, 1 gives 3.3333…, 3.3333… and the remainder.
                reparto[k] = k == pesos.Count - 1 ? total - acumulado : Normalizar(total * pesos[k] / suma);
                acumulado += reparto[k];
            }
            // A share can come out zero or negative, for example when rounding a tiny total or
            // with negative weights. In that case the proportional split is dropped rather than
            // leaving rows with no consumption.
            if (reparto.All(p => p > 0)) return reparto;
        }
        // Fallback: the whole total goes to the row with the largest weight. On a tie, the first
        // one wins, because only a strictly greater weight replaces it.
        Array.Clear(reparto, 0, reparto.Length);
        int mayor = 0;
        for (int k = 1; k < pesos.Count; k++) if (pesos[k] > pesos[mayor]) mayor = k;
        reparto[mayor] = total;
        return reparto;
    }

    // El contenido que se compara: solo los renglones con cantidad y con insumo
    // o sub-receta; en un renglón de sub-receta va el artículo de la sub-receta.
    public static RecetaVersion.Contenido Contenido(string nombre, decimal rendimiento, IEnumerable<Linea> lineas)
        => new(nombre ?? string.Empty, rendimiento,
               [.. lineas.Where(l => l.Cantidad > 0 && (l.IdArticuloInsumo > 0 || l.IdRecetaSub > 0))
                    .Select(l => new RecetaVersion.Renglon(l.IdRecetaSub > 0 ? 0 : l.IdArticuloInsumo,
                                                           l.IdRecetaSub > 0 ? l.IdArticuloSub : 0,
                                                           l.IdEtapa, l.Cantidad, l.MermaPct, l.Nombre))]);

    // El nombre que la receta nueva lleva por omisión: el del producto
    // terminado o, si no lo tiene, su clave.
    public static string NombrePorOmision(Candidato c)
        => !string.IsNullOrWhiteSpace(c.Nombre) ? c.Nombre.Trim() : (c.Clave ?? string.Empty).Trim();

    // Para los totales de la ventana: cuántos artículos quedaron en cada estado.
    public static IReadOnlyDictionary<Estado, int> Contar(IEnumerable<Propuesta> propuestas)
    {
        // Every state starts at zero, so the totals also show the states that no product reached.
        var cuenta = Enum.GetValues(typeof(Estado)).Cast<Estado>().ToDictionary(e => e, _ => 0);
        foreach (Propuesta p in propuestas) cuenta[p.Estado]++;
        return cuenta;
    }

    // El rótulo en la forma en que aparece en la columna Estado de la grid (y, en
    // plural, en el resumen de los encabezados).
    public static string Rotulo(Estado e, bool plural = false) => e switch
    {
        Estado.SinReceta => plural ? "Sin receta" : "Sin receta",
        Estado.Coincide => plural ? "Ya coinciden" : "Ya coincide",
        Estado.Distinta => plural ? "Distintas a la ficha" : "Distinta a la ficha",
        Estado.SinComponentes => plural ? "Sin componentes": "Sin componentes",
        _ => e.ToString(),
    };

    // La línea de la bitácora con los contadores de lo que se hizo.
    public static string DetalleBitacora(int creadas, int versionesNuevas, int sinCambios, int fallidas)
        => $"Importación de recetas desde la ficha de los productos terminados: {creadas} receta(s) nueva(s), {versionesNuevas} versión(es) nueva(s), {sinCambios} sin cambios y {fallidas} que no se importaron.";

    /// <summary>
    /// The invariant culture keeps the digit format fixed in the explanation text.
    /// </summary>
    private static string Renglones(int n) => n == 1 ? "1 renglón" : n.ToString(CultureInfo.InvariantCulture) + " renglones";

    private static string Nombre(string clave, string nombre)
    {
        // If there is no name, the key is shown instead, and a null key shows as empty quotation
        // marks.
        string n = string.IsNullOrWhiteSpace(nombre) ? (clave ?? string.Empty).Trim() : nombre.Trim();
        return "«" + n + "»";
    }
}
