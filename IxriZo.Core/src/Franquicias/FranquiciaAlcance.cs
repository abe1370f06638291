using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Franquicias;

/// <summary>
/// Alcance de una franquicia: las tiendas y almacenes cuyas cifras puede ver.
///
/// Estructura pura: para que un consumidor sepa si está acotado, cuáles tiendas ve y
/// cómo plasmárselo como filtro, sin acoplarse a la consulta concreta.
///
/// Una lista vacía cuando hay restricción jamás se traduce a «ninguna», sino a las
/// tiendas <b>permitidas</b>.
/// </summary>
public static class FranquiciaAlcance
{
    /// <summary>
    /// Las tiendas que una pantalla puede enseñarle a la franquicia. Sin restricción es
    /// la elección tal cual. Con los permisos acotados es la elección hecha
    /// <b>dentro</b> de las permitidas; si esa intersección se queda <b>vacía</b> se le
    /// dan las <b>permitidas</b>, no ninguna.
    /// </summary>
    public static List<int> Efectivos(bool restringido, IReadOnlyCollection<int>? permitido, IEnumerable<int>? seleccion)
    {
        // The selection is materialized once so it can be returned as-is and filtered without
        // enumerating the source twice; a null selection becomes an empty list.
        var sel = (seleccion ?? Enumerable.Empty<int>()).ToList();
        if (!restringido)
        {
            return sel;
        }

        // An ISet is reused for lookups; any other collection is copied into a HashSet so each
        // Contains is constant time. A null permitted list counts as no stores at all.
        var lim = permitido as ISet<int> ?? new HashSet<int>(permitido ?? Enumerable.Empty<int>());
        // The intersection keeps the selection's order and duplicates: selecting 3,3,9 with 3 and
        // 5 permitted yields 3,3.
        var visibles = sel.Where(lim.Contains).ToList();
        // An empty intersection falls back to every permitted store, never to none; with selection
        // 9 and permitted 3,5 the result is 3,5, in the set's order.
        return visibles.Count > 0 ? visibles : lim.ToList();
    }

    /// <summary>
    /// Cláusula sobre la columna de tienda. Sin restricción y sin selección devuelve
    /// <c>string.Empty</c>. Acotado devuelve las tiendas que le dejan ver en esa
    /// pantalla, y solo devuelve <c>1=0</c> cuando no tiene ninguna tienda permitida.
    /// </summary>
    public static string ClausulaIn(string col, bool restringido, IReadOnlyCollection<int>? permitido, IEnumerable<int>? seleccion)
    {
        if (!restringido)
        {
            // Without restriction an empty or null selection adds no filter, so the query covers
            // the whole chain.
            var solo = seleccion != null ? seleccion.ToList() : new List<int>();
            return solo.Count == 0 ? string.Empty : $" AND {col} IN ({string.Join(",", solo)})";
        }
        // Going through Efectivos means a restricted user whose selection misses every permitted
        // store still sees all permitted stores rather than an empty result.
        var vis = Efectivos(true, permitido, seleccion);
        // The only way to reach 1=0 here is an empty permitted list, because Efectivos already
        // fell back to it. The ids are ints, so joining them into the text adds only digits, minus
        // signs and commas.
        return vis.Count == 0 ? " AND 1=0" : $" AND {col} IN ({string.Join(",", vis)})";
    }

    /// <summary>Una dimensión que no aporta nada al alcance: con restricción se vacía, sin ella no se filtra.</summary>
    public static string SinDimension(bool restringido) => restringido ? " AND 1=0" : string.Empty;

    /// <summary>
    /// Qué le falta a la base esa franquicia para enseñarle <b>las ventas</b>. Sin
    /// restricción no le falta nada; con ella, <i>sin la columna de tienda</i> y
    /// <i>sin tiendas</i> no significan lo mismo.
    /// </summary>
    public static MotivoSinCifras SinVentas(bool restringido, int tiendasEfectivas, bool hayColumnaTienda)
    {
        if (!restringido)
        {
            return MotivoSinCifras.Ninguno;
        }
        // The missing column is checked before the store count, so a base without the column
        // reports that, even if the franchise has stores.
        if (!hayColumnaTienda)
        {
            return MotivoSinCifras.SinColumnaTienda;
        }
        return tiendasEfectivas > 0 ? MotivoSinCifras.Ninguno : MotivoSinCifras.SinTiendas;
    }

    /// <summary>
    /// El motivo según la fuente de la cifra: con columna de tienda manda el suyo; sin
    /// ella, si hay almacén en el movimiento no falta nada, y si no, el motivo de la
    /// fuente sin columna de tienda.
    /// </summary>
    public static MotivoSinCifras ElegirSinVentas(
        MotivoSinCifras conColumnaTienda, MotivoSinCifras sinColumnaTienda,
        bool hayColumnaTienda, bool hayAlmacenMovimiento) =>
        hayColumnaTienda ? conColumnaTienda
        : hayAlmacenMovimiento ? MotivoSinCifras.Ninguno
        : sinColumnaTienda;

    /// <summary>Inventario, igual que <see cref="SinVentas"/> pero con los almacenes.</summary>
    public static MotivoSinCifras SinInventario(bool restringido, int almacenesPermitidos, bool hayColumnaAlmacen)
    {
        if (!restringido)
        {
            return MotivoSinCifras.Ninguno;
        }
        if (!hayColumnaAlmacen)
        {
            return MotivoSinCifras.SinColumnaAlmacen;
        }
        return almacenesPermitidos > 0
            ? MotivoSinCifras.Ninguno
            : MotivoSinCifras.SinAlmacenes;
    }

    /// <summary>
    /// Existencias, con sus propios motivos: como <see cref="SinInventario"/>, pero el
    /// aviso habla de las existencias y no del valor del inventario.
    /// </summary>
    public static MotivoSinCifras SinExistencias(bool restringido, int almacenesPermitidos, bool hayColumnaAlmacen)
    {
        if (!restringido)
        {
            return MotivoSinCifras.Ninguno;
        }
        if (!hayColumnaAlmacen)
        {
            return MotivoSinCifras.SinColumnaAlmacenExistencias;
        }
        return almacenesPermitidos > 0
            ? MotivoSinCifras.Ninguno
            : MotivoSinCifras.SinAlmacenesExistencias;
    }

    /// <summary>Lotes por caducar: su almacén es una fuente aparte de la del inventario.</summary>
    public static MotivoSinCifras SinLotes(bool restringido, int almacenesPermitidos, bool hayAlmacenLote)
    {
        if (!restringido)
        {
            return MotivoSinCifras.Ninguno;
        }
        if (!hayAlmacenLote)
        {
            return MotivoSinCifras.SinAlmacenLote;
        }
        return almacenesPermitidos > 0
            ? MotivoSinCifras.Ninguno
            : MotivoSinCifras.SinAlmacenesLotes;
    }

    /// <summary>
    /// Notas de crédito en una franquicia. Primero valen los motivos de
    /// <see cref="SinVentas"/>; si no hay ninguno y la factura no guarda su venta, no
    /// hay cómo saber de qué tienda es cada nota
    /// (<see cref="MotivoSinCifras.SinPuenteNotaCredito"/>).
    /// </summary>
    public static MotivoSinCifras SinNotasCredito(bool restringido, int tiendasEfectivas, bool hayColumnaTienda, bool hayPuenteVenta)
    {
        // Sales reasons take priority: a missing store column or no stores is reported before the
        // missing invoice-to-sale link.
        var posiblesTotales = SinVentas(restringido, tiendasEfectivas, hayColumnaTienda);
        if (posiblesTotales != MotivoSinCifras.Ninguno)
        {
            return posiblesTotales;
        }
        // The restringido check is needed because SinVentas also returns Ninguno when
        // unrestricted; without it an unrestricted user would get a reason whenever the link is
        // missing.
        return restringido && !hayPuenteVenta ? MotivoSinCifras.SinPuenteNotaCredito : MotivoSinCifras.Ninguno;
    }

    /// <summary>
    /// El aviso que le muestra la pantalla a quien no tiene su cifra; vacío cuando no
    /// falta nada.
    /// </summary>
    public static string Aviso(MotivoSinCifras motivo) => motivo switch
    {
        MotivoSinCifras.SinColumnaTienda =>
            "Esta base no guarda en qué tienda se hizo cada venta, así que no hay cómo acotar las cifras " +
            "a sus tiendas. Para no enseñarle las de toda la cadena, no se le enseña ninguna. La matriz " +
            "puede consultarlas completas.",
        MotivoSinCifras.SinTiendas =>
            "Su usuario está ligado a una franquicia que no tiene ninguna tienda a su alcance (ni " +
            "asignada a la franquicia ni la de la caja de esta computadora), por lo que no hay cifras que " +
            "enseñarle. Pida a la matriz que le asigne sus tiendas.",
        MotivoSinCifras.SinColumnaAlmacen =>
            "Esta base no guarda en qué almacén está cada existencia, así que no hay cómo acotar el valor " +
            "del inventario a sus almacenes. Para no enseñarle el de toda la cadena, no se le enseña, ni " +
            "la rotación, que se calcula con él. La matriz puede consultarlos completos.",
        MotivoSinCifras.SinAlmacenes =>
            "Su usuario está ligado a una franquicia que no tiene ningún almacén a su alcance, por lo que " +
            "no hay existencias que valuar: no se le enseña el valor del inventario ni la rotación, que se " +
            "calcula con él. Pida a la matriz que le asigne sus almacenes.",
        MotivoSinCifras.SinPuenteNotaCredito =>
            "Esta base no guarda de qué venta es cada factura, así que no hay cómo saber de qué tienda es " +
            "cada nota de crédito. Para no enseñarle las de toda la cadena, no se le enseña ninguna. La " +
            "matriz puede consultarlas completas.",
        MotivoSinCifras.SinAlmacenLote =>
            "Esta base no guarda en qué almacén está cada lote, así que no hay cómo acotar las caducidades " +
            "a sus almacenes. Para no enseñarle los lotes de toda la cadena, no se le enseña ninguno. La " +
            "matriz puede consultarlos completos.",
        MotivoSinCifras.SinAlmacenesLotes =>
            "Su usuario está ligado a una franquicia que no tiene ningún almacén a su alcance, por lo que " +
            "no hay lotes por caducar que enseñarle. Pida a la matriz que le asigne sus almacenes.",
        MotivoSinCifras.SinColumnaAlmacenExistencias =>
            "Esta base no guarda en qué almacén está cada existencia, así que no hay cómo acotar las " +
            "existencias a sus almacenes. Para no enseñarle las de toda la cadena, no se le enseña ninguna. " +
            "La matriz puede consultarlas completas.",
        MotivoSinCifras.SinAlmacenesExistencias =>
            "Su usuario está ligado a una franquicia que no tiene ningún almacén a su alcance, por lo que " +
            "no hay existencias que enseñarle. Pida a la matriz que le asigne sus almacenes.",
        _ => string.Empty,
    };

    /// <summary>
    /// Varios motivos en un solo aviso, sin repetir ninguno.
    /// </summary>
    public static string Avisos(params MotivoSinCifras[] motivos)
    {
        // Duplicates are detected by text, so two reasons sharing one warning would appear once;
        // reasons with an empty warning, such as Ninguno, are skipped.
        var avisos = new List<string>();
        foreach (var m in motivos ?? Array.Empty<MotivoSinCifras>())
        {
            var a = Aviso(m);
            if (a.Length > 0 && !avisos.Contains(a))
            {
                avisos.Add(a);
            }
        }
        // With no reasons, or only ones without a warning, the result is an empty string.
        return string.Join(" ", avisos);
    }
}
