using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Transformación "artículo normal → artículo genérico". Las piezas escaneadas de las
/// categorías ligadas al genérico se agrupan por artículo, se revisan contra la existencia
/// del almacén de origen y se valúan con su costo unitario.
/// <para>
/// El artículo genérico trae sus categorías ligadas (<see cref="CategoriaLigada"/>); cada
/// una puede restringir el almacén desde el que se convierte.
/// </para>
/// Si algún artículo no trae costo, se avisa que el costo del genérico se queda corto.
/// </summary>
public static class TraspasoGenericoPlan
{
    /// <summary>
    /// Decimales con los que se guarda la cantidad de un renglón. Una cantidad que no
    /// alcanza a registrarse se descarta con el motivo <see cref="MotivoDescarte.MenorQuePrecision"/>.
    /// </summary>
    public const int DecimalesCantidad = 4;

    /// <summary>Cantidad mínima de un renglón: <c>0.0001</c>.</summary>
    public static readonly decimal PrecisionMinima = 0.0001m;

    /// <summary>
    /// Planea el traspaso con una sola categoría ligada, sin restricción de almacén de origen.
    /// <paramref name="idCategoriaLigada"/> igual a <c>0</c> significa que el genérico no trae
    /// categoría.
    /// </summary>
    public static PlanTraspasoGenerico Planear(
        IEnumerable<AporteGenerico> aportes,
        int idArticuloGenerico,
        int idCategoriaLigada,
        int idAlmacenOrigen,
        int idAlmacenDestino,
        OpcionesTraspasoGenerico? opciones = null)
    {
        // The single category carries no origin restriction and empty names, so messages built
        // from names come out with empty quotes.
        var categorias = idCategoriaLigada > 0
            ? new[] { new CategoriaLigada(idCategoriaLigada, null, string.Empty, string.Empty) }
            : Array.Empty<CategoriaLigada>();
        return Planear(aportes, idArticuloGenerico, categorias, idAlmacenOrigen, idAlmacenDestino, opciones);
    }

    /// <summary>
    /// Planea el traspaso por CATEGORÍAS ligadas (varias, cada una con su restricción de
    /// origen opcional). Devuelve el plan completo —salidas agrupadas, descartes con su
    /// motivo, resultado y avisos— sin escribir nada.
    /// </summary>
    /// <param name="aportes">Lo escaneado.</param>
    /// <param name="idArticuloGenerico">Artículo al que entra la mercancía.</param>
    /// <param name="categorias">Categorías enlazadas al artículo genérico.</param>
    /// <param name="idAlmacenOrigen">Almacén del que sale la mercancía.</param>
    /// <param name="idAlmacenDestino">Almacén al que entra la mercancía.</param>
    public static PlanTraspasoGenerico Planear(
        IEnumerable<AporteGenerico> aportes,
        int idArticuloGenerico,
        IEnumerable<CategoriaLigada> categorias,
        int idAlmacenOrigen,
        int idAlmacenDestino,
        OpcionesTraspasoGenerico? opciones = null)
    {
        var o = opciones ?? new OpcionesTraspasoGenerico();
        var plan = new PlanTraspasoGenerico { IdArticuloGenerico = idArticuloGenerico };

        // Checked before anything else, so a disabled or unconfigured plan lists no discards even
        // for bad scans.
        if (!o.Activo || idArticuloGenerico <= 0)
        {
            plan.Resultado = ResultadoTraspasoGenerico.SinConfiguracion;
            plan.Avisos.Add(idArticuloGenerico <= 0
                ? "No se ha configurado el artículo genérico al que entra la mercancía."
                : "El traspaso por artículo genérico está apagado en esta caja.");
            return plan;
        }

        var ligadas = Ligadas(categorias);
        // With ExigeCategoria off, an empty set of links is accepted and pieces are not filtered
        // by category.
        if (o.ExigeCategoria && ligadas.Count == 0)
        {
            plan.Resultado = ResultadoTraspasoGenerico.SinConfiguracion;
            plan.Avisos.Add(
                "El artículo genérico no tiene una categoría ligada: no se sabe de qué artículos puede salir.");
            return plan;
        }

        // An origin of 0 or less skips this check, so equal ids are only rejected when the origin
        // is a real warehouse.
        if (idAlmacenOrigen > 0 && idAlmacenOrigen == idAlmacenDestino)
        {
            plan.Resultado = ResultadoTraspasoGenerico.AlmacenInvalido;
            plan.Avisos.Add("El almacén de origen y el de destino son el mismo.");
            return plan;
        }

        // Escanear en un almacén equivocado: se avisa de una vez, antes de revisar
        // artículo por artículo.
        var motivoOrigen = MotivoOrigen(ligadas, idAlmacenOrigen);
        // A single warning stops the whole plan, so no piece is grouped or discarded when no
        // linked category accepts this origin.
        if (motivoOrigen.Length > 0)
        {
            plan.Resultado = ResultadoTraspasoGenerico.OrigenNoPermitido;
            plan.Avisos.Add(motivoOrigen);
            return plan;
        }

        var idsCategorias = new HashSet<int>(ligadas.Select(c => c.IdCategoria));
        // Las que además admiten el origen del escaneo: sólo éstas son convertibles.
        var convertiblesAqui = new HashSet<int>(
            ligadas.Where(c => c.PermiteOrigen(idAlmacenOrigen)).Select(c => c.IdCategoria));

        // A null scan list is treated as empty.
        var escaneados = (aportes ?? Enumerable.Empty<AporteGenerico>()).ToList();
        var corregius = false; // se recortó alguna cantidad a lo que hay en existencia

        // key: IdArticulo. Respeta el orden en que aparece por primera vez en el escaneo.
        var acumularMaterial = new Dictionary<int, Acumulador>();
        var ordenMaterial = new List<int>();

        foreach (var a in escaneados)
        {
            if (a.IdArticulo <= 0)
            {
                plan.Descartes.Add(new DescarteGenerico(a.IdArticulo, a.Descripcion, a.Cantidad,
                    MotivoDescarte.ArticuloDesconocido,
                    "No se reconoció el artículo del código escaneado. Verifique que esté dado de alta."));
                continue;
            }

            if (a.IdArticulo == idArticuloGenerico)
            {
                plan.Descartes.Add(new DescarteGenerico(a.IdArticulo, a.Descripcion, a.Cantidad,
                    MotivoDescarte.EsElGenerico,
                    "Se escaneó el propio artículo genérico. Escanee las piezas reales que se están mandando."));
                continue;
            }

            // Lo que no pertenece a las categorías ligadas se descarta con su explicación.
            if (o.ExigeCategoria && !idsCategorias.Contains(a.IdCategoria))
            {
                plan.Descartes.Add(new DescarteGenerico(a.IdArticulo, a.Descripcion, a.Cantidad,
                    MotivoDescarte.FueraDeCategoria,
                    ExplicarFueraDeCategoria(a, ligadas)));
                continue;
            }

            // Only reached when the category is linked but none of its links accept this origin;
            // with ExigeCategoria off, category and origin are not checked per piece.
            if (o.ExigeCategoria && !convertiblesAqui.Contains(a.IdCategoria))
            {
                // El material es de una categoría ligada, pero esa liga sólo se convierte
                // desde otros almacenes.
                var sola = ligadas.Where(c => c.IdCategoria == a.IdCategoria).ToList();
                plan.Descartes.Add(new DescarteGenerico(a.IdArticulo, a.Descripcion, a.Cantidad,
                    MotivoDescarte.OrigenNoPermitido,
                    $"'{NombreDe(a)}' es de «{sola[0].NombreCategoria}», que sólo se convierte " +
                    $"saliendo de {ListaAlmacenes(sola)}."));
                continue;
            }

            // Checked after the category filters, so a zero-weight piece from a wrong category is
            // reported for its category, not for its weight.
            if (a.Cantidad <= 0)
            {
                // Pieza escaneada sin peso: se descarta y se APUNTA, no se infla a 1.
                plan.Descartes.Add(new DescarteGenerico(a.IdArticulo, a.Descripcion, a.Cantidad,
                    MotivoDescarte.CantidadNoPositiva,
                    $"'{NombreDe(a)}' se escaneó con cantidad {a.Cantidad:N4}. Vuelva a pesar la pieza."));
                continue;
            }

            if (!acumularMaterial.TryGetValue(a.IdArticulo, out var acum))
            {
                acum = new Acumulador
                {
                    IdArticulo = a.IdArticulo,
                    Descripcion = NombreDe(a),
                    Disponible = a.DisponibleOrigen > 0 ? a.DisponibleOrigen : 0m,
                    Costo = a.CostoUnitario > 0 ? a.CostoUnitario : 0m,
                };
                acumularMaterial[a.IdArticulo] = acum;
                ordenMaterial.Add(a.IdArticulo);
            }

            acum.Cantidad += a.Cantidad;
            acum.Escaneos++;
            // One scan allowing it is enough for the whole grouped article.
            acum.PermiteSinExistencia |= a.PermiteSinExistencia;
            // Si los escaneos anteriores no traían disponible ni costo, se toma el de éste.
            if (acum.Disponible <= 0 && a.DisponibleOrigen > 0) acum.Disponible = a.DisponibleOrigen;
            if (acum.Costo <= 0 && a.CostoUnitario > 0) acum.Costo = a.CostoUnitario;
        }

        // ---- Construir las salidas + chequeo contra existencia
        decimal totalGenerico = 0m, importeTotal = 0m;

        foreach (var id in ordenMaterial)
        {
            var acum = acumularMaterial[id];

            // Lines over the limit are discarded in first-scan order, so the articles scanned last
            // are the ones left out; zero or less means no limit.
            if (o.MaxRenglones > 0 && plan.Salidas.Count >= o.MaxRenglones)
            {
                plan.Descartes.Add(new DescarteGenerico(acum.IdArticulo, acum.Descripcion,
                    acum.Cantidad, MotivoDescarte.TopeDeRenglones,
                    $"'{acum.Descripcion}' no entró: el traspaso ya llegó al tope de {o.MaxRenglones} renglones."));
                continue;
            }

            var aMandar = acum.Cantidad;

            // El artículo permite sacar sin existencia: se avisa y se manda lo escaneado.
            if (aMandar > acum.Disponible && acum.PermiteSinExistencia)
            {
                plan.Avisos.Add($"'{acum.Descripcion}': se escanearon {aMandar:N4} y el sistema " +
                                $"solo tiene {acum.Disponible:N4} en el origen. Se manda lo escaneado " +
                                "porque esta caja permite sacar sin existencia; el origen quedará en " +
                                "negativo hasta que se capture su entrada.");
            }
            else if (aMandar > acum.Disponible)
            {
                // With nothing available there is nothing to trim to, so the article is discarded
                // even when trimming is allowed.
                if (acum.Disponible <= 0)
                {
                    plan.Descartes.Add(new DescarteGenerico(acum.IdArticulo, acum.Descripcion,
                        aMandar, MotivoDescarte.SinExistencia,
                        $"'{acum.Descripcion}' no tiene existencia en el almacén de origen."));
                    continue;
                }

                if (!o.RecortaADisponible)
                {
                    plan.Descartes.Add(new DescarteGenerico(acum.IdArticulo, acum.Descripcion,
                        aMandar, MotivoDescarte.SinExistencia,
                        $"'{acum.Descripcion}': se escanearon {aMandar:N4} y en el origen hay {acum.Disponible:N4}."));
                    continue;
                }

                // The discard records only the excess (scanned minus available), e.g. 12.5 scanned
                // with 10 available discards 2.5 and sends 10.
                plan.Descartes.Add(new DescarteGenerico(acum.IdArticulo, acum.Descripcion,
                    aMandar - acum.Disponible, MotivoDescarte.RecortadoADisponible,
                    $"'{acum.Descripcion}': se escanearon {aMandar:N4} y sólo hay {acum.Disponible:N4}. Se manda lo que hay."));
                aMandar = acum.Disponible;
                corregius = true;
            }

            // Una cantidad más chica que la precisión del almacén (4 decimales) no es una
            // unidad real.
            var redondeada = Math.Round(aMandar, DecimalesCantidad, MidpointRounding.AwayFromZero);
            // Rounds half away from zero to 4 decimals, so 0.00005 becomes 0.0001 and is kept,
            // while 0.00004 becomes 0 and is discarded; the comparison uses the rounded value, not
            // the raw one.
            if (redondeada < PrecisionMinima)
            {
                plan.Descartes.Add(new DescarteGenerico(acum.IdArticulo, acum.Descripcion, aMandar,
                    MotivoDescarte.MenorQuePrecision,
                    $"'{acum.Descripcion}': {aMandar:N6} es menor que lo que el inventario puede registrar."));
                continue;
            }

            var importe = redondeada * acum.Costo;
            // An article without cost still goes out with a zero amount, which leaves the total
            // amount short.
            if (acum.Costo <= 0) plan.TieneCostoIncompleto = true;

            // Marks that the line takes everything available at the origin; an article with no
            // recorded availability is never marked, even when sent without stock.
            var yaCompleta = acum.Disponible > 0 && redondeada >= acum.Disponible;
            plan.Salidas.Add(new SalidaGenerico(
                acum.IdArticulo,
                acum.Descripcion,
                redondeada,
                acum.Costo,
                importe,
                yaCompleta,
                acum.Escaneos));

            totalGenerico += redondeada;
            importeTotal  += importe;
        }

        plan.TotalGenerico = totalGenerico;
        plan.ImporteTotal  = importeTotal;

        // ---- Veredicto
        if (plan.Salidas.Count == 0)
        {
            plan.Resultado = ResultadoTraspasoGenerico.NadaQueMandar;
            // The warning is added only when nothing was scanned at all; otherwise the discard
            // explanations already say why.
            if (plan.Descartes.Count == 0) plan.Avisos.Add("No se ha escaneado ninguna pieza.");
        }
        else if (plan.Descartes.Count > 0 || corregius)
        {
            // Algo se descartó o se recortó: Parcial, nunca un Ok engañoso.
            plan.Resultado = ResultadoTraspasoGenerico.Parcial;
        }
        else
        {
            plan.Resultado = ResultadoTraspasoGenerico.Ok;
        }

        if (plan.TieneCostoIncompleto && plan.Salidas.Count > 0)
        {
            plan.Avisos.Add("Hay artículos SIN costo capturado: el costo del genérico va a quedar " +
                            "corto y la utilidad de lo que se venda saldrá mayor que la real.");
        }

        // Cada descarte lleva su explicación; se suma al listado general de avisos.
        foreach (var d in plan.Descartes)
        {
            if (!string.IsNullOrWhiteSpace(d.Explicacion))
            {
                plan.Avisos.Add(d.Explicacion!);
            }
        }

        return plan;
    }

    /// <summary>
    /// Mensaje de por qué el escaneo está en un almacén desde el que no se puede
    /// convertir, o cadena vacía si el almacén es válido. Nombra los almacenes desde los
    /// que SÍ se puede convertir, leídos de la propia configuración.
    /// </summary>
    public static string MotivoOrigen(IEnumerable<CategoriaLigada> categorias, int idAlmacenOrigen)
    {
        var ligadas = Ligadas(categorias);
        // With no origin or no valid links there is nothing to restrict, so the empty string means
        // allowed.
        if (idAlmacenOrigen <= 0 || ligadas.Count == 0) return string.Empty;

        // One link accepting the origin is enough, even if the other links are restricted
        // elsewhere.
        if (ligadas.Any(c => c.PermiteOrigen(idAlmacenOrigen))) return string.Empty;

        var soloUna = ligadas.Select(c => c.IdCategoria).Distinct().Count() == 1;
        return $"Desde este almacén no se puede convertir a este genérico: {ListaCategorias(ligadas)} " +
               $"{(soloUna ? "sólo se convierte" : "sólo se convierten")} saliendo de {ListaAlmacenes(ligadas)}.";
    }

    /// <summary>
    /// Almacén de origen común a todas las categorías ligadas cuando todas están
    /// restringidas al mismo; 0 si no hay uno solo.
    /// </summary>
    public static int OrigenUnico(IEnumerable<CategoriaLigada> categorias)
    {
        var ligadas = Ligadas(categorias);
        // A single unrestricted link means the article can leave from anywhere, so there is no
        // single origin.
        if (ligadas.Count == 0 || ligadas.Any(c => !c.Restringida)) return 0;

        // Todas las que restringen deben apuntar al mismo almacén: si no, no hay uno solo.
        var tiendas = ligadas.Select(c => c.IdAlmacenOrigen!.Value).Distinct().ToList();
        return tiendas.Count == 1 ? tiendas[0] : 0;
    }

    /// <summary>Lista legible de las categorías enlazadas, con su restricción ya marcada.</summary>
    public static string DescribirCategorias(IEnumerable<CategoriaLigada> categorias)
    {
        var ligadas = Ligadas(categorias);
        var partes = new List<string>();

        foreach (var grupo in ligadas.GroupBy(c => c.IdCategoria))
        {
            var lote = grupo.ToList();
            // A category with at least one unrestricted link is shown without any warehouse, even
            // if other links of it are restricted.
            var libre = lote.Any(c => !c.Restringida);
            partes.Add(libre
                ? lote[0].NombreCategoria
                : $"{lote[0].NombreCategoria} (sólo sale de {string.Join(" o ", lote.Select(c => c.NombreAlmacen).Distinct())})");
        }

        return string.Join(", ", partes);
    }

    /// <summary>
    /// Links with category id 0 or less are dropped, which is how the no-category case of the
    /// single-category overload ends up empty.
    /// </summary>
    private static List<CategoriaLigada> Ligadas(IEnumerable<CategoriaLigada> categorias) =>
        (categorias ?? Enumerable.Empty<CategoriaLigada>()).Where(c => c.IdCategoria > 0).ToList();

    /// <summary>Almacenes de las categorías restringidas, entre comillas y unidos con «o».</summary>
    private static string ListaAlmacenes(IEnumerable<CategoriaLigada> ligadas)
    {
        var nombres = ligadas.Where(c => c.Restringida)
                             .Select(c => $"«{c.NombreAlmacen}»").Distinct();
        return string.Join(" o ", nombres);
    }

    /// <summary>Nombres de las categorías entre comillas, separados por coma.</summary>
    private static string ListaCategorias(IEnumerable<CategoriaLigada> ligadas)
    {
        var nombres = ligadas.Select(c => $"«{c.NombreCategoria}»").Distinct();
        return string.Join(", ", nombres);
    }

    /// <summary>
    /// El mensaje del descarte cuando el artículo no es de ninguna categoría ligada.
    /// Distingue si el artículo no tiene categoría capturada y si hay una o varias
    /// categorías ligadas.
    /// </summary>
    private static string ExplicarFueraDeCategoria(
        AporteGenerico a, List<CategoriaLigada> ligadas)
    {
        var nombre = NombreDe(a);
        var distintas = ligadas.Select(c => c.IdCategoria).Distinct().Count();
        // Checks whether any link has a category name; without one the message avoids listing
        // empty names.
        var conNombre = ligadas.Any(c => c.NombreCategoria.Length > 0);

        if (a.IdCategoria <= 0)
        {
            return !conNombre
                ? $"'{nombre}' no tiene categoría capturada en su ficha, y sólo entra lo de la categoría ligada al artículo genérico."
                : $"'{nombre}' no tiene categoría capturada en su ficha: sólo entra lo de {ListaCategorias(ligadas)}.";
        }

        if (!conNombre && distintas == 1)
        {
            return $"'{nombre}' no pertenece a la categoría ligada al artículo genérico.";
        }

        return distintas != 1
            ? $"'{nombre}' no pertenece a ninguna de las categorías ligadas al artículo genérico ({ListaCategorias(ligadas)})."
            : $"'{nombre}' no pertenece a la categoría ligada al artículo genérico ({ListaCategorias(ligadas)}).";
    }

    private static string NombreDe(AporteGenerico a) =>
        string.IsNullOrWhiteSpace(a.Descripcion) ? $"Artículo {a.IdArticulo}" : a.Descripcion;

    private sealed class Acumulador
    {
        public int IdArticulo;
        public string Descripcion = string.Empty;
        public decimal Cantidad;
        public decimal Disponible;
        public decimal Costo;
        public int Escaneos;
        public bool PermiteSinExistencia;
    }
}
