using System.Globalization;

namespace IxriZo.Core.Estadisticas;

// Qué meta vale para un periodo que terminó, dado cuándo se daba por buena
   // esa meta.
   //
   // La pregunta para atrás es "qué meta valía". Las metas dadas de baja
   // quedan en la base con Activo = 0. Hoy se guarda FechaBaja; esta clase la
   // lee, y para las bajas viejas, que no la guardaban, toma la decisión
   // honesta: no la adivina.
public static class MetaVentasVigencia
{
        /// <summary>
        /// The moment a period is judged at: the last tick of its end day, or `ahora` if that tick
        /// has not come yet. For example, fin 31/03 at 10:00 gives 31/03 23:59:59.9999999. The time
        /// part of `fin` is dropped and `inicio` is not read.
        /// </summary>
        public static DateTime MomentoDelPeriodo(DateTime inicio, DateTime fin, DateTime ahora)
    {
        var finDelPeriodo = fin.Date.AddDays(1).AddTicks(-1);
        return finDelPeriodo < ahora ? finDelPeriodo : ahora;
    }

        // La meta que valía en `momento` para este tipo de periodo. De entre las
    // que para entonces ya se habían capturado, la que entró en vigor más
    // tarde; si se capturaron varias al mismo tiempo, la última de ellas.
    public static MetaResuelta DeUna(
        IEnumerable<MetaRegistrada> metas, int? idTienda, string tipoPeriodo, DateTime momento)
    {
        // A null `idTienda` matches only goals whose IdTienda is also null, because int? equality
        // treats null == null. A store id never picks up a chain goal. A missing TipoPeriodo
        // counts as empty. When FechaAlta ties, the higher IdMeta wins.
        var meta = metas
            .Where(m => m.IdTienda == idTienda
                        && string.Equals((m.TipoPeriodo ?? "").Trim(), tipoPeriodo,
                                         StringComparison.OrdinalIgnoreCase)
                        && m.FechaAlta <= momento)
            .OrderByDescending(m => m.FechaAlta)
            .ThenByDescending(m => m.IdMeta)
            .FirstOrDefault();

        if (meta is null)
            return new MetaResuelta(EstadoMeta.SinMeta, 0m, "no tenía meta capturada");

        // A recorded FechaBaja decides the answer whatever Activo says. The goal held only if it
        // was dropped strictly after `momento`, so a drop at that exact tick means no goal.
        if (meta.FechaBaja is { } baja)
            return baja > momento
                ? new MetaResuelta(EstadoMeta.Hay, meta.Monto, string.Empty)
                : new MetaResuelta(EstadoMeta.SinMeta, 0m, "su meta se dio de baja el " + Fecha(baja));

        // Sin fecha de baja y aún Activa: la de hoy es la que había.
        if (meta.Activo)
            return new MetaResuelta(EstadoMeta.Hay, meta.Monto, string.Empty);

        // Sin fecha de baja y dada de baja: fue antes de guardarse la fecha y no quedó dicho
        // cuándo. No se adivina.
        return new MetaResuelta(
            EstadoMeta.NoSeSabe, 0m,
            "su meta del " + Fecha(meta.FechaAlta)
            + " se desactivó antes de octubre de 2026, cuando no se guardaba la fecha de baja");
    }

        // La meta de una consulta completa, para el periodo que terminó en
    // `momento` y para las tiendas que la consulta veía.
    //
    // Todas las tiendas usan la meta de la cadena. Si no, se suman las de cada
    // tienda; una sin meta hace que no se sume ninguna y la consulta diga por qué.
    public static MetaResuelta DeLaConsulta(
        IEnumerable<MetaRegistrada> metas, IReadOnlyCollection<int> tiendas, bool todasLasTiendas,
        string tipoPeriodo, DateTime momento, Func<int, string> nombreTienda)
    {
        // The goals are turned into a list once, because DeUna walks them again for every store.
        var lista = metas as IReadOnlyCollection<MetaRegistrada> ?? metas.ToList();

        if (todasLasTiendas)
        {
            var propia = DeUna(lista, null, tipoPeriodo, momento);
            // The reason gets a prefix so the message reads as being about the chain. A goal that
            // was found is returned unchanged.
            return propia.Hay ? propia : propia with { Motivo = "la cadena " + propia.Motivo };
        }

        if (tiendas.Count == 0)
            return new MetaResuelta(EstadoMeta.SinMeta, 0m, "la consulta no tiene tiendas a su alcance");

        var total = 0m;
        var faltan = new List<string>();
        var noSeSabe = new List<string>();

        // Distinct keeps a store listed twice from being summed twice. Sorting by id keeps the
        // order of the joined reasons stable from run to run.
        foreach (var idTienda in tiendas.Distinct().OrderBy(x => x))
        {
            var meta = DeUna(lista, idTienda, tipoPeriodo, momento);
            if (meta.Estado == EstadoMeta.Hay) total += meta.Monto;
            else if (meta.Estado == EstadoMeta.NoSeSabe) noSeSabe.Add(nombreTienda(idTienda) + " (" + meta.Motivo + ")");
            else faltan.Add(nombreTienda(idTienda) + " (" + meta.Motivo + ")");
        }

        // Una tienda de la que no se sabe si tuvo meta hace que la suma no sea
        // exacta, y eso se dice antes que el resto.
        if (noSeSabe.Count > 0)
            return new MetaResuelta(EstadoMeta.NoSeSabe, 0m, string.Join("; ", noSeSabe.Concat(faltan)));

        // One store without a goal makes the result zero. A partial sum is never returned as if it
        // were the full one.
        return faltan.Count > 0
            ? new MetaResuelta(EstadoMeta.SinMeta, 0m, string.Join("; ", faltan))
            : new MetaResuelta(EstadoMeta.Hay, total, string.Empty);
    }

        // El periodo de un renglón: el tipo viene del renglón y la clave de sus
    // columnas.
    public static (DateTime Inicio, DateTime Fin) PeriodoDelRenglon(string tipoPeriodo, DateTime clave)
        => MetaVentasCalculo.ResolverPeriodo(tipoPeriodo, clave);

        // De una mezcla de renglones con meta y renglones sin ella:
    // cuánto facturaron los que tienen meta —para el cumplimiento—, cuánto
    // sumaron las metas y cuántos no tenían.
    public static (decimal MetaTotal, decimal FacturadoConMeta, int SinMeta)
        Acumular(IEnumerable<(decimal Facturado, MetaResuelta Meta)> renglones)
    {
        var meta = 0m;
        var facturado = 0m;
        var sinMeta = 0;

        // Rows without a goal leave their billing out, so compliance compares money against goals
        // for the same rows. Example: (100, goal 80) and (50, no goal) give (80, 100, 1).
        foreach (var (fact, m) in renglones)
            if (m.Hay) { meta += m.Monto; facturado += fact; }
            else sinMeta++;

        return (meta, facturado, sinMeta);
    }

    /// <summary>
    /// The invariant culture keeps the slashes and digits the same whatever the machine's culture
    /// is.
    /// </summary>
    private static string Fecha(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
