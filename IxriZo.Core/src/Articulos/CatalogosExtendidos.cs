using System.Globalization;
using System.Text;

namespace IxriZo.Core.Articulos;

/// <summary>Reglas de los campos extendidos de artículo, sin UI ni base de datos.</summary>
public static class CatalogosExtendidos
{
    /// <summary>Largo máximo de la clave de un catálogo o de un valor.</summary>
    public const int LargoClave = 20;

    /// <summary>Largo máximo de la descripción de un catálogo, lo que se muestra en la ficha.</summary>
    public const int LargoDescripcionCatalogo = 60;

    /// <summary>Largo máximo de la descripción de un valor, lo que se elige en la ficha.</summary>
    public const int LargoDescripcionValor = 100;

    /// <summary>Lo que se guarda como clave: recortado y en mayúsculas. <c>Linea</c>, <c>linea</c> y <c> LINEA </c> son la misma.</summary>
    public static string NormalizarClave(string clave) => (clave ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Cómo se comparan los nombres: sin mayúsculas, sin acentos ni dobles espacios. <c>Línea</c> y <c>LINEA</c> son el mismo nombre.</summary>
    public static string Llave(string? texto)
    {
        var sinAcentos = (texto ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(sinAcentos.Length);
        var huboEspacio = false;
        foreach (var ch in sinAcentos)
        {
            // After FormD decomposition, accents are separate non-spacing marks. Skipping them
            // takes the accents off the base letters, so "Línea" and "Linea" become the same key.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Runs of whitespace collapse into a single space. Leading spaces are never added,
            // because huboEspacio is only set once something has been written. Trailing spaces are
            // never added, because a space is only written before the next character. Example: "
            // Línea   dos " gives "LINEA DOS".
            if (char.IsWhiteSpace(ch)) { huboEspacio = sb.Length > 0; continue; }
            if (huboEspacio) { sb.Append(' '); huboEspacio = false; }
            sb.Append(char.ToUpperInvariant(ch));
        }
        // Recomposes whatever is left, such as characters with no plain base, so equal keys
        // compare as equal ordinal strings.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Si el nombre choca con un encabezado del importador de artículos: <see cref="NombresReservados"/>.</summary>
    public static bool EsReservado(string nombre) => _reservados.Contains(Llave(nombre));

    /// <summary>
    /// Si un catálogo puede crearse o guardarse.
    /// <paramref name="todos"/> son los catálogos <b>activos e inactivos</b>: los inactivos también reservan su clave.
    /// </summary>
    public static DictamenExt RevisarCatalogo(CatalogoExt propuesto, IReadOnlyCollection<CatalogoExt> todos, int valoresCapturados)
    {
        if (propuesto is null) return No("No se recibió el catálogo.");
        todos ??= Array.Empty<CatalogoExt>();

        var clave = RevisarClave(propuesto.Clave, "El catálogo");
        if (!clave.Valido) return clave;
        var normalizada = NormalizarClave(propuesto.Clave);

        // Un encabezado reservado no puede ser clave ni descripción: lo confundiría con una columna del archivo.
        if (EsReservado(normalizada)) return No(MotivoReservado(normalizada));

        // Keys are compared through Llave, so a key differing only by accent or case from an
        // existing one, active or not, counts as a duplicate. Excluding its own Id lets a catalog
        // be saved again with its own key.
        var duplicada = todos.FirstOrDefault(o => o.Id != propuesto.Id && Llave(o.Clave) == Llave(normalizada));
        if (duplicada != null)
            return No($"Ya existe un catálogo con la clave «{duplicada.Clave}»" +
                      (duplicada.Activo ? "." : ", y está desactivado: reactívelo en vez de crear otro."));

        var descripcion = (propuesto.Descripcion ?? string.Empty).Trim();
        if (descripcion.Length == 0) return No("El catálogo necesita una descripción: es lo que aparece en la ficha del artículo.");
        if (descripcion.Length > LargoDescripcionCatalogo)
            return No($"La descripción no puede pasar de {LargoDescripcionCatalogo} caracteres (se teclearon {descripcion.Length}).");
        if (EsReservado(descripcion)) return No(MotivoReservado(descripcion));

        // An inactive catalog may share a name. Only names among active catalogs must be unique,
        // and only when the proposed catalog is itself active.
        var nombreRepetido = propuesto.Activo && todos.Any(o => o.Id != propuesto.Id && o.Activo
                                                                && Llave(o.Descripcion) == Llave(descripcion));
        if (nombreRepetido) return No($"Ya existe un catálogo activo llamado «{descripcion}».");

        var guardado = propuesto.Id > 0 ? todos.FirstOrDefault(o => o.Id == propuesto.Id) : null;

        // La dependencia no se puede cambiar si el catálogo ya tiene valores capturados.
        if (guardado != null && guardado.IdPadre != propuesto.IdPadre && valoresCapturados > 0)
            return No(MotivoDependenciaConValores(valoresCapturados));

        if (propuesto.IdPadre is { } idPadre)
        {
            // Self-dependence is checked only once the catalog has an Id. A new catalog cannot
            // name itself yet.
            if (propuesto.Id > 0 && idPadre == propuesto.Id)
                return No("Un catálogo no puede depender de sí mismo.");

            // El padre se busca entre todos: uno desactivado se rechaza por desactivado y no como inexistente.
            var padre = todos.FirstOrDefault(o => o.Id == idPadre);
            if (padre is null) return No("El catálogo padre elegido ya no existe. Elija otro.");
            if (!padre.Activo) return No($"«{padre.Descripcion}» está desactivado: no puede ser el padre de otro catálogo.");

            // No puede depender de uno que ya depende de él.
            // El recorrido se corta al dar una vuelta: aunque un dato antiguo la tenga, no se cuelga en bucle.
            if (propuesto.Id > 0)
            {
                var visitados = new HashSet<int>();
                // Walks up the parent chain from the chosen parent. The set stops the walk once an
                // Id repeats, so a cycle already in stored data ends the loop. Example: if A has
                // parent B, B has parent A, and the chosen parent is A, the walk visits A and B,
                // then meets A again and stops.
                for (CatalogoExt? arriba = padre; arriba != null && visitados.Add(arriba.Id); arriba = todos.FirstOrDefault(o => o.Id == arriba.IdPadre))
                {
                    // A cycle is found when some ancestor's parent is the catalog being edited.
                    // New catalogs (Id 0 or less) skip the check, because nothing can point to
                    // them yet.
                    if (arriba.IdPadre == propuesto.Id)
                        return No($"«{descripcion}» no puede depender de «{padre.Descripcion}»: «{padre.Descripcion}» ya depende de «{descripcion}».");
                }
            }
        }
        return Si();
    }

    /// <summary>
    /// Si un catálogo puede desactivarse: no, si hay un catálogo activo que cuelga de él.
    /// </summary>
    public static DictamenExt RevisarDesactivarCatalogo(CatalogoExt catalogo, IReadOnlyCollection<CatalogoExt> todos)
    {
        if (catalogo is null) return No("No se recibió el catálogo.");
        var hijo = (todos ?? Array.Empty<CatalogoExt>()).FirstOrDefault(c => c.Id != catalogo.Id && c.Activo && c.IdPadre == catalogo.Id);
        if (hijo != null) return No(MotivoEsPadre(catalogo.Descripcion, hijo.Descripcion));
        return Si();
    }

    /// <summary>
    /// Si un catálogo puede <b>borrarse para siempre</b> &mdash;desactivar es <see cref="RevisarDesactivarCatalogo"/>&mdash;.
    /// No puede estar en uso en ningún artículo ni ser el padre de otro catálogo, activo o no.
    /// </summary>
    /// <param name="articulosQueLoUsan">Cuántos artículos tienen ese catálogo asignado.</param>
    public static DictamenExt RevisarBorradoCatalogo(CatalogoExt catalogo, IReadOnlyCollection<CatalogoExt> todos, int articulosQueLoUsan)
    {
        if (catalogo is null) return No("No se recibió el catálogo.");
        // Aquí cuenta cualquier hijo, activo o no; si hay uno activo, es el que se nombra.
        if (articulosQueLoUsan > 0) return No(MotivoEnUso(catalogo.Descripcion, articulosQueLoUsan));
        // Active children sort first (true before false), so the message names an active child
        // when there is one.
        var hijo = (todos ?? Array.Empty<CatalogoExt>()).Where(c => c.Id != catalogo.Id && c.IdPadre == catalogo.Id)
                                                        .OrderByDescending(c => c.Activo)
                                                        .FirstOrDefault();
        if (hijo != null) return No(MotivoEsPadre(catalogo.Descripcion, hijo.Descripcion));
        return Si();
    }

    /// <summary>
    /// Si un valor puede guardarse. <paramref name="delCatalogo"/> son los valores de <paramref name="catalogo"/>,
    /// <b>activos e inactivos</b> (un inactivo reserva su clave). <paramref name="delCatalogoPadre"/> son los del
    /// catálogo padre, o ninguno.
    /// </summary>
    public static DictamenExt RevisarValor(ValorExt propuesto, CatalogoExt catalogo, CatalogoExt? catalogoPadre,
                                           IReadOnlyCollection<ValorExt> delCatalogo, IReadOnlyCollection<ValorExt> delCatalogoPadre,
                                           int articulosQueLoUsan = 0)
    {
        if (propuesto is null) return No("No se recibió el valor.");
        if (catalogo is null) return No("No se recibió el catálogo del valor.");
        delCatalogo ??= Array.Empty<ValorExt>();
        delCatalogoPadre ??= Array.Empty<ValorExt>();

        var clave = RevisarClave(propuesto.Clave, "El valor");
        if (!clave.Valido) return clave;
        var normalizada = NormalizarClave(propuesto.Clave);

        // Se busca entre todos los del catálogo: un inactivo también reserva su clave.
        var duplicada = delCatalogo.FirstOrDefault(o => o.Id != propuesto.Id && Llave(o.Clave) == Llave(normalizada));
        if (duplicada != null)
            return No($"Ya existe la clave «{duplicada.Clave}» en «{catalogo.Descripcion}»" +
                      (duplicada.Activo ? "." : ", y está desactivada: reactívela en vez de crear otra."));

        var descripcion = (propuesto.Descripcion ?? string.Empty).Trim();
        if (descripcion.Length == 0) return No("El valor necesita una descripción: es lo que se elige en la ficha del artículo.");
        if (descripcion.Length > LargoDescripcionValor)
            return No($"La descripción no puede pasar de {LargoDescripcionValor} caracteres (se teclearon {descripcion.Length}).");

        ValorExt? padre = null;
        if (catalogo.IdPadre is null)
        {
            if (propuesto.IdValorPadre != null)
                return No($"«{catalogo.Descripcion}» no depende de otro catálogo: sus valores no llevan valor padre.");
        }
        else
        {
            var nombrePadre = catalogoPadre?.Descripcion ?? "su catálogo padre";
            if (propuesto.IdValorPadre is not { } idValorPadre)
                return No($"«{catalogo.Descripcion}» depende de «{nombrePadre}»: elija de qué valor de «{nombrePadre}» es hijo.");
            padre = delCatalogoPadre.FirstOrDefault(o => o.Id == idValorPadre);
            if (padre is null) return No($"El valor padre elegido no es de «{nombrePadre}». Elija uno de ese catálogo.");

            // Un valor ya guardado puede seguir colgando de uno desactivado.
            var guardado = propuesto.Id > 0 ? delCatalogo.FirstOrDefault(o => o.Id == propuesto.Id) : null;
            // A saved value that keeps the same parent stays valid even if that parent was
            // deactivated since. Only a new parent link has to point to an active value.
            var sinCambiarDePadre = guardado != null && guardado.IdValorPadre == idValorPadre;
            if (!padre.Activo && !sinCambiarDePadre)
                return No($"«{padre.Descripcion}» está desactivado: elija otro valor de «{nombrePadre}».");

            // Mientras tenga artículos, no se cambia de padre.
            if (guardado != null && !sinCambiarDePadre && articulosQueLoUsan > 0)
            {
                // Names the old parent value if it is still among the parent catalog's values.
                // Otherwise it falls back to the parent catalog's name.
                var anterior = delCatalogoPadre.FirstOrDefault(o => o.Id == guardado.IdValorPadre)?.Descripcion ?? nombrePadre;
                return No($"«{guardado.Descripcion}» ya está asignado en {articulosQueLoUsan} " +
                          $"{(articulosQueLoUsan == 1 ? "artículo" : "artículos")} como hijo de «{anterior}»: no se puede cambiar de padre. " +
                          $"Desactívelo y dé de alta el valor bajo «{padre.Descripcion}».");
            }
        }

        // Names must be unique only among active values under the same parent value. The same name
        // may appear under different parents.
        var nombreRepetido = propuesto.Activo && delCatalogo.Any(o => o.Id != propuesto.Id && o.Activo
                                                                      && o.IdValorPadre == propuesto.IdValorPadre
                                                                      && Llave(o.Descripcion) == Llave(descripcion));
        if (nombreRepetido)
            return No(padre is null
                ? $"Ya existe un valor activo llamado «{descripcion}» en «{catalogo.Descripcion}»."
                : $"Ya existe un valor activo llamado «{descripcion}» bajo «{padre.Descripcion}».");

        return Si();
    }

    /// <summary>
    /// Si un valor puede <b>borrarse para siempre</b> &mdash;desactivar es <see cref="RevisarValor"/>&mdash;.
    /// No puede estar en uso en ningún artículo ni ser el valor padre de otros valores.
    /// </summary>
    /// <param name="articulosQueLoUsan">Cuántos artículos lo tienen asignado.</param>
    /// <param name="valoresHijos">Cuántos valores de otro catálogo dependen de él.</param>
    public static DictamenExt RevisarBorradoValor(ValorExt valor, int articulosQueLoUsan, int valoresHijos)
    {
        if (valor is null) return No("No se recibió el valor.");
        if (articulosQueLoUsan > 0) return No(MotivoEnUso(valor.Descripcion, articulosQueLoUsan));
        if (valoresHijos > 0)
            return No($"«{valor.Descripcion}» es el valor padre de {valoresHijos} " +
                      $"{(valoresHijos == 1 ? "valor" : "valores")}. Desactívelo en vez de borrarlo: deja de ofrecerse y sus hijos se conservan.");
        return Si();
    }

    private static DictamenExt Si() => new(true, string.Empty);
    private static DictamenExt No(string motivo) => new(false, motivo);

    /// <summary>La clave no puede quedar vacía, pasar del largo ni llevar más que letras, números, guion y guion bajo.</summary>
    private static DictamenExt RevisarClave(string? clave, string sujeto)
    {
        var normalizada = NormalizarClave(clave);
        if (normalizada.Length == 0) return No(sujeto + " necesita una clave.");
        if (normalizada.Length > LargoClave)
            return No($"La clave no puede pasar de {LargoClave} caracteres (se teclearon {normalizada.Length}).");
        if (normalizada.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
            return No("La clave solo admite letras, números, guion y guion bajo, sin espacios.");
        return Si();
    }

    private static string MotivoReservado(string nombre)
        => $"«{nombre}» es un encabezado del importador de artículos y no puede usarse como clave ni como descripción de un catálogo.";

    private static string MotivoDependenciaConValores(int n)
        => $"Este catálogo ya tiene {n} {(n == 1 ? "valor" : "valores")}: la dependencia no se puede cambiar.";

    private static string MotivoEsPadre(string padre, string hijo)
        => $"«{padre}» es el catálogo padre de «{hijo}». Cambie primero la dependencia de «{hijo}».";

    private static string MotivoEnUso(string nombre, int n)
        => $"«{nombre}» ya está asignado en {n} {(n == 1 ? "artículo" : "artículos")}. " +
           "Desactívelo en vez de borrarlo: deja de ofrecerse y lo capturado se conserva.";

    /// <summary>
    /// Qué columna del archivo es de cada catálogo activo: el encabezado es la <b>descripción</b>
    /// (<c>Línea</c>) o la clave (<c>Linea</c>).
    /// </summary>
    /// <returns>Columna del encabezado → <c>IdCatalogo</c>. <paramref name="avisos"/> dice por qué sobró una.</returns>
    public static IReadOnlyDictionary<int, int> ColumnasDelArchivo(
        IReadOnlyList<string>? encabezados,
        IReadOnlyCollection<CatalogoExt> activos,
        out IReadOnlyList<string> avisos)
    {
        var columnas = new Dictionary<int, int>();
        var notas = new List<string>();
        avisos = notas;
        if (encabezados is null) return columnas;

        // En el mismo orden que se teclea.
        var enOrden = OrdenDeCaptura(activos);
        var tomados = new HashSet<int>();
        for (var i = 0; i < encabezados.Count; i++)
        {
            var llave = Llave(encabezados[i]);
            // Empty headers and reserved importer headers are never mapped to a catalog.
            if (llave.Length == 0 || _reservados.Contains(llave)) continue;
            // La descripción manda sobre la clave.
            var porDescripcion = enOrden.FirstOrDefault(c => Llave(c.Descripcion) == llave);
            var porClave = enOrden.FirstOrDefault(c => Llave(c.Clave) == llave);
            // A header can match one catalog's description and another catalog's key. The
            // description wins, and a note records which catalog was passed over.
            if (porDescripcion is { } elegido && porClave is { } ignorado && porClave.Id != elegido.Id)
                notas.Add($"El encabezado «{encabezados[i]?.Trim()}» es la descripción de " +
                          $"«{elegido.Descripcion}» y también la clave de «{ignorado.Descripcion}»; " +
                          $"se tomó «{elegido.Descripcion}».");
            if ((porDescripcion ?? porClave) is not { } coincidencia) continue;
            // Only the first column for a catalog is mapped. Later columns that match it only add
            // a note.
            if (!tomados.Add(coincidencia.Id))
                notas.Add($"El catálogo «{coincidencia.Descripcion}» viene en dos columnas; se tomó la primera.");
            else
                columnas[i + 1] = coincidencia.Id;
        }
        return columnas;
    }

    /// <summary>
    /// Resuelve lo tecleado en cada catálogo contra sus valores y deja solo los que cuelgan del valor elegido
    /// en su catálogo padre; si el padre no se tecleó, se toma el del valor elegido.
    /// </summary>
    /// <param name="celdasPorCatalogo">Catálogo → lo que se tecleó en su combo. Vacío/ausente = no se eligió.</param>
    public static FilaResuelta ResolverFila(IReadOnlyCollection<CatalogoExt> activos,
                                             IReadOnlyCollection<ValorExt> valores,
                                             IReadOnlyDictionary<int, string?> celdasPorCatalogo)
        => ResolverFila(activos, Indexar(valores), celdasPorCatalogo);

    /// <summary>El índice de valores que usa <see cref="ResolverFila(IReadOnlyCollection{CatalogoExt}, IndiceValoresExt, IReadOnlyDictionary{int, string?})"/>.</summary>
    public static IndiceValoresExt Indexar(IReadOnlyCollection<ValorExt> valores) => new(valores);

    /// <summary>
    /// <see cref="ResolverFila"/> sobre un índice ya hecho, para no rehacerlo en cada fila.
    /// </summary>
    public static FilaResuelta ResolverFila(IReadOnlyCollection<CatalogoExt> activos,
                                             IndiceValoresExt indice,
                                             IReadOnlyDictionary<int, string?> celdasPorCatalogo)
    {
        var motivos = new List<string>();
        var resueltos = new Dictionary<int, ValorExt>();
        // With no cells, the result is empty with no reasons. A null index is treated as having no
        // values, so every typed text is reported as not found.
        if (celdasPorCatalogo is null || celdasPorCatalogo.Count == 0) return new(new Dictionary<int, int>(), motivos);
        indice ??= Indexar(Array.Empty<ValorExt>());

        var orden = OrdenDeCaptura(activos);
        var porId = orden.ToDictionary(c => c.Id);
        var visibles = indice.PorId;

        foreach (var catalogo in orden)
        {
            // Only active catalogs in capture order are resolved. Cells for other catalog ids are
            // ignored without comment.
            if (!celdasPorCatalogo.TryGetValue(catalogo.Id, out var celda)) continue;
            var tecleado = (celda ?? string.Empty).Trim();
            if (tecleado.Length == 0) continue;

            var encontrado = indice.Buscar(catalogo.Id, tecleado);
            if (encontrado is null) motivos.Add($"«{tecleado}» no es una clave de {catalogo.Descripcion}.");
            else if (!encontrado.Activo) motivos.Add(MotivoDesactivado(encontrado, catalogo));
            else resueltos[catalogo.Id] = encontrado;
        }

        // Se recorre de la hoja a la raíz: si un valor no corresponde al elegido arriba, no se asigna ninguno de
        // los dos; si arriba no se eligió nada, se toma el padre del valor.
        var padreElegido = new Dictionary<int, ValorExt>(resueltos);
        var padreYaValido = new Dictionary<int, int>();
        // Goes from leaf to root, so a value filled in for a middle level can in turn be checked
        // against, or used to fill in, the level above it.
        foreach (var catalogo in orden.Reverse())
        {
            if (!resueltos.TryGetValue(catalogo.Id, out var valor)) continue;
            if (catalogo.IdPadre is not { } idPadre || !porId.TryGetValue(idPadre, out var padre)) continue;

            // "prevaleciente" is the catalog whose row the error message should name. When a
            // parent was filled in from a child further down, padreYaValido maps the parent back
            // to that child. The message then names the child the user actually typed, not the
            // filled-in parent.
            var prevaleciente = padreYaValido.TryGetValue(catalogo.Id, out var d) ? d : catalogo.Id;
            if (resueltos.TryGetValue(padre.Id, out var vPadre))
            {
                // Both levels were typed but don't match. Both entries are dropped, not just the
                // child, so a pair that contradicts itself assigns nothing.
                if (vPadre.Id != valor.IdValorPadre)
                {
                    var mandado = porId[prevaleciente];
                    // padreElegido is a copy taken before this pass. It still holds the value
                    // originally typed for "prevaleciente", even after resueltos has been filled
                    // in or changed.
                    var chico = padreElegido.TryGetValue(prevaleciente, out var pch) ? pch : valor;
                    motivos.Add($"{mandado.Descripcion} «{chico.Clave}» no corresponde a {padre.Descripcion} «{vPadre.Clave}»; no se asignó ninguno.");
                    resueltos.Remove(catalogo.Id);
                    resueltos.Remove(padre.Id);
                }
            }
            else if (valor.IdValorPadre is { } idVPadre && visibles.TryGetValue(idVPadre, out var vPropio) && vPropio.IdCatalogo == padre.Id)
            {
                if (!vPropio.Activo) { motivos.Add(MotivoDesactivado(vPropio, padre)); resueltos.Remove(catalogo.Id); }
                else { resueltos[padre.Id] = vPropio; padreYaValido[padre.Id] = prevaleciente; }
            }
            else resueltos.Remove(catalogo.Id);
        }

        // Al final, el hijo cuyo padre no quedó resuelto tampoco se asigna.
        foreach (var catalogo in orden)
        {
            if (!resueltos.TryGetValue(catalogo.Id, out var valor) || catalogo.IdPadre is not { } idPadre) continue;
            // A parent that is inactive or not in the list is not in porId. That link is ignored,
            // and the child is kept on its own.
            if (!porId.ContainsKey(idPadre)) continue;
            if (!resueltos.TryGetValue(idPadre, out var padre) || padre.Id != valor.IdValorPadre) resueltos.Remove(catalogo.Id);
        }

        return new(resueltos.ToDictionary(kv => kv.Key, kv => kv.Value.Id), motivos);
    }

    /// <summary>Aplica una asignación sobre la guardada, limpia los descendientes de lo que cambió y dice qué se quitó de lo guardado.</summary>
    public static AsignacionResuelta AlAsignar(IReadOnlyDictionary<int, int>? guardada, IReadOnlyDictionary<int, int>? asignar,
                                               IReadOnlyCollection<CatalogoExt> catalogos, IReadOnlyDictionary<int, ValorExt>? valoresPorId)
    {
        var final = new Dictionary<int, int>();
        if (guardada != null) foreach (var kv in guardada) final[kv.Key] = kv.Value;

        // Primero se aplica todo lo asignado y después se limpian los descendientes de lo que cambió.
        var aRevisar = new List<int>();
        if (asignar != null)
            foreach (var kv in asignar) { var yaEstaba = final.TryGetValue(kv.Key, out var e) && e == kv.Value; final[kv.Key] = kv.Value; if (!yaEstaba) aRevisar.Add(kv.Key); }

        IReadOnlyDictionary<int, int> final2 = final;
        // Cleanup runs after every assignment has been applied. That way, a child assigned in the
        // same batch is checked against the new parent value, not the stored one.
        foreach (var idCatalogo in aRevisar) final2 = AlCambiar(final2, idCatalogo, catalogos, valoresPorId);
        // Reports only catalogs that were in the stored assignment and are now gone, ordered by
        // catalog Id.
        var borradas = guardada == null ? new List<KeyValuePair<int, int>>()
            : guardada.Where(kv => !final2.ContainsKey(kv.Key)).OrderBy(kv => kv.Key).ToList();
        return new(final2, borradas);
    }

    private static string MotivoDesactivado(ValorExt valor, CatalogoExt catalogo)
        => $"«{valor.Clave}» de {catalogo.Descripcion} está desactivado; no se asignó.";

    /// <summary>En el orden en que van los combos del artículo: cada raíz seguida de sus hijos, por orden y descripción. Solo los activos.</summary>
    public static IReadOnlyList<CatalogoExt> OrdenDeCaptura(IEnumerable<CatalogoExt> catalogos)
    {
        // Un catálogo repetido no crea un combo duplicado.
        var lista = (catalogos ?? Array.Empty<CatalogoExt>())
                    .Where(c => c != null && c.Activo)
                    .GroupBy(c => c.Id).Select(g => g.First()).ToList();
        var ids = new HashSet<int>(lista.Select(c => c.Id));
        // A catalog that is its own parent is not listed as its own child. It is handled as a root
        // instead.
        var hijosDe = lista.Where(c => c.IdPadre is { } p && p != c.Id && ids.Contains(p))
                           .GroupBy(c => c.IdPadre!.Value)
                           .ToDictionary(g => g.Key, g => EnOrden(g).ToList());

        var res = new List<CatalogoExt>(lista.Count);
        var vistos = new HashSet<int>();
        void Bajar(CatalogoExt c)
        {
            // vistos stops a catalog from being emitted twice and cuts off recursion around a
            // cycle.
            if (!vistos.Add(c.Id)) return;
            res.Add(c);
            if (hijosDe.TryGetValue(c.Id, out var h)) foreach (var x in h) Bajar(x);
        }
        // Roots are catalogs with no parent, a parent equal to themselves, or a parent that is
        // inactive or missing. They are ordered by Orden, then by name key, then by Id.
        foreach (var c in EnOrden(lista.Where(c => c.IdPadre is not { } p || p == c.Id || !ids.Contains(p)))) Bajar(c);
        // Catalogs only reachable through a cycle have no root. They are still added, in Id order,
        // so each active catalog shows up exactly once.
        foreach (var c in lista.Where(c => !vistos.Contains(c.Id)).OrderBy(c => c.Id)) Bajar(c);
        return res;
    }

    /// <summary>Los catálogos que cuelgan de <paramref name="idCatalogo"/>, en cualquier grado: si el nivel de arriba cambia, cambian los suyos.</summary>
    public static IReadOnlyList<int> Descendientes(int idCatalogo, IReadOnlyCollection<CatalogoExt> catalogos)
    {
        var res = new List<int>();
        // The start catalog is seeded as seen, so a cycle that returns to it is not reported as
        // its own descendant.
        var vistos = new HashSet<int> { idCatalogo };
        var cola = new Queue<int>();
        cola.Enqueue(idCatalogo);
        while (cola.Count > 0)
        {
            var actual = cola.Dequeue();
            // Inactive catalogs are included here, since the filter only checks the parent link.
            // Children at each level are queued in Id order.
            foreach (var hijo in (catalogos ?? Array.Empty<CatalogoExt>()).Where(c => c != null && c.IdPadre == actual).OrderBy(c => c.Id))
            {
                if (!vistos.Add(hijo.Id)) continue;
                res.Add(hijo.Id);
                cola.Enqueue(hijo.Id);
            }
        }
        return res;
    }

    /// <summary>
    /// Lo que se puede elegir en el combo de un catálogo: sus valores <b>activos</b>, y si cuelga de
    /// otro, los de la rama de su padre. <c>null</c> en el padre = no se ha elegido, y entonces no se ofrece nada.
    /// </summary>
    public static IReadOnlyList<ValorExt> OpcionesDe(CatalogoExt? catalogo, IReadOnlyCollection<ValorExt> delCatalogo, int? idValorPadreElegido)
    {
        if (catalogo is null) return Array.Empty<ValorExt>();
        var opciones = (delCatalogo ?? Array.Empty<ValorExt>()).Where(v => v != null && v.Activo && v.IdCatalogo == catalogo.Id);
        if (catalogo.IdPadre != null)
        {
            // A dependent catalog offers nothing until its parent value is chosen, even if it has
            // active values.
            if (idValorPadreElegido is not { } idPadre) return Array.Empty<ValorExt>();
            opciones = opciones.Where(v => v.IdValorPadre == idPadre);
        }
        return opciones.OrderBy(v => v.Orden).ThenBy(v => Llave(v.Descripcion), StringComparer.Ordinal).ThenBy(v => v.Id).ToList();
    }

    /// <summary>Si el catálogo tiene algún valor activo que elegir; si depende de otro y ya se eligió el padre, de la rama de ese padre.</summary>
    public static bool SePuedeElegir(CatalogoExt catalogo, IEnumerable<ValorExt> valores, int? idValorPadreElegido)
    {
        if (catalogo is null || valores is null) return false;
        var activos = valores.Where(v => v != null && v.Activo && v.IdCatalogo == catalogo.Id);
        // Unlike OpcionesDe, a dependent catalog with no parent chosen yet counts as selectable if
        // it has any active value at all.
        if (catalogo.IdPadre == null || idValorPadreElegido is not { } idPadre) return activos.Any();
        return activos.Any(v => v.IdValorPadre == idPadre);
    }

    /// <summary>
    /// Qué pasa con la selección al cambiar un catálogo: de sus descendientes se queda solo el que cuelga del
    /// valor elegido en su catálogo padre; los demás se limpian.
    /// </summary>
    public static IReadOnlyDictionary<int, int> AlCambiar(IReadOnlyDictionary<int, int>? seleccion, int idCatalogoCambiado,
                                                          IReadOnlyCollection<CatalogoExt> catalogos, IReadOnlyDictionary<int, ValorExt>? valoresPorId)
    {
        var final = new Dictionary<int, int>();
        if (seleccion != null) foreach (var kv in seleccion) final[kv.Key] = kv.Value;

        catalogos ??= Array.Empty<CatalogoExt>();
        foreach (var idDescendiente in Descendientes(idCatalogoCambiado, catalogos))
        {
            if (!final.TryGetValue(idDescendiente, out var guardada)) continue;
            // A descendant keeps its value only if its parent's current value is exactly that
            // value's IdValorPadre. If the parent was cleared earlier in this same loop,
            // TryGetValue fails and the child is cleared too. This works because Descendientes
            // lists parents before their children.
            if (catalogos.FirstOrDefault(c => c.Id == idDescendiente)?.IdPadre is { } idPadre
                && final.TryGetValue(idPadre, out var elegido)
                && valoresPorId != null && valoresPorId.TryGetValue(guardada, out var v)
                && v.IdValorPadre == elegido)
                continue;

            final.Remove(idDescendiente);
        }
        return final;
    }

    /// <summary>
    /// Si la selección se puede guardar: los <b>obligatorios</b> llenos, todo activo o ya guardado, y cada
    /// valor hijo colgado del de <b>arriba</b> elegido en pantalla.
    /// </summary>
    public static DictamenSeleccion RevisarSeleccion(IReadOnlyCollection<CatalogoExt> activos, IReadOnlyDictionary<int, ValorExt> valoresPorId,
                                                     IReadOnlyDictionary<int, int>? seleccion, IReadOnlyDictionary<int, int>? guardada)
    {
        var orden = OrdenDeCaptura(activos);
        var porId = orden.ToDictionary(c => c.Id);
        foreach (var catalogo in orden)
        {
            if (seleccion == null || !seleccion.TryGetValue(catalogo.Id, out var valor))
            {
                // Un obligatorio sin nada que elegir en la rama del padre elegido no se exige.
                if (!catalogo.Obligatorio || valoresPorId == null) continue;
                // The parent's value is only used when the parent is in the active list. Otherwise
                // the branch check is skipped.
                int? idPadreDelHijo = catalogo.IdPadre is { } idPadre && porId.ContainsKey(idPadre) && seleccion != null && seleccion.TryGetValue(idPadre, out var elDePadre)
                    ? elDePadre : (int?)null;
                // If the parent is not active, the catalog is checked as if it were a root. Its
                // requirement then depends on any active value, not on one branch.
                var catalogoSinPadre = porId.ContainsKey(catalogo.IdPadre ?? 0) ? catalogo : catalogo with { IdPadre = null };
                // A required catalog is not demanded if the chosen parent's branch has no active
                // values to pick from.
                if (!SePuedeElegir(catalogoSinPadre, valoresPorId.Values, idPadreDelHijo)) continue;
                return new(false, catalogo.Id, $"«{catalogo.Descripcion}» es obligatorio: elíjalo antes de guardar.");
            }
            if (valoresPorId == null || !valoresPorId.TryGetValue(valor, out var v) || v.IdCatalogo != catalogo.Id)
                return new(false, catalogo.Id, $"El valor elegido en «{catalogo.Descripcion}» ya no existe. Elija otro.");
            // An inactive value is accepted only if it is the exact value already stored for this
            // catalog.
            var guardado = guardada != null && guardada.TryGetValue(catalogo.Id, out var g) && g == valor;
            if (!v.Activo && !guardado) return new(false, catalogo.Id, $"«{v.Descripcion}» está desactivado: elija otro valor de «{catalogo.Descripcion}».");
            if (catalogo.IdPadre is not { } idP || !porId.TryGetValue(idP, out var padre)) continue;
            // seleccion is not null here, since a null selection took the missing-value branch
            // above and moved on.
            if (!seleccion.TryGetValue(idP, out var elegidoDelPadre))
                return new(false, catalogo.Id, $"«{catalogo.Descripcion}» depende de «{padre.Descripcion}»: elija primero «{padre.Descripcion}».");
            if (v.IdValorPadre != elegidoDelPadre)
            {
                var delPadre = valoresPorId.TryGetValue(elegidoDelPadre, out var vp) ? vp.Descripcion : padre.Descripcion;
                return new(false, catalogo.Id, $"«{v.Descripcion}» no corresponde a «{delPadre}».");
            }
        }
        return new(true, 0, string.Empty);
    }

    /// <summary>Avisos sobre los valores <b>guardados</b> que no se muestran o no corresponden a su padre: así el aviso se escribe al cargar y no al guardar.</summary>
    public static IReadOnlyList<string> AvisosAlCargar(IReadOnlyCollection<CatalogoExt> enPantalla, IReadOnlyDictionary<int, ValorExt> valoresPorId, IReadOnlyDictionary<int, int>? guardada)
    {
        var avisos = new List<string>();
        if (guardada == null || guardada.Count == 0 || valoresPorId == null) return avisos;
        var orden = OrdenDeCaptura(enPantalla);
        var porId = orden.ToDictionary(c => c.Id);
        var conservados = new Dictionary<int, int>();
        foreach (var catalogo in orden)
        {
            if (!guardada.TryGetValue(catalogo.Id, out var valorId) || !valoresPorId.TryGetValue(valorId, out var valor)) continue;
            if (catalogo.IdPadre is { } idPadre && porId.TryGetValue(idPadre, out var padre))
            {
                // conservados only holds values kept for catalogs earlier in capture order. A
                // child whose parent has no kept value is warned about and not kept, so its own
                // children are warned about the same way.
                if (!conservados.TryGetValue(idPadre, out var valorPadre))
                {
                    avisos.Add($"«{catalogo.Descripcion}» tenía guardado «{valor.Descripcion}», pero el artículo no tiene " +
                               $"«{padre.Descripcion}», del que depende: no se muestra, y al guardar se quita. " +
                               $"Para conservarlo, elija «{padre.Descripcion}» y vuelva a elegirlo.");
                    continue;
                }
                else if (valor.IdValorPadre != valorPadre)
                    avisos.Add($"«{valor.Descripcion}» no corresponde a «{(valoresPorId.TryGetValue(valorPadre, out var vp) ? vp.Descripcion : padre.Descripcion)}»: " +
                               $"elija otro valor de «{catalogo.Descripcion}» o déjelo vacío. Así el artículo no se puede guardar.");
            }
            // A value that doesn't match its parent is still kept, after its warning. Its children
            // are then checked against it.
            conservados[catalogo.Id] = valorId;
        }
        return avisos;
    }

    private static IEnumerable<CatalogoExt> EnOrden(IEnumerable<CatalogoExt> catalogos)
        => catalogos.OrderBy(c => c.Orden).ThenBy(c => Llave(c.Descripcion), StringComparer.Ordinal).ThenBy(c => c.Id);

    /// <summary>
    /// Los encabezados del importador de artículos, que <b>no</b> pueden usarse como clave ni como
    /// <b>descripción</b> de un catálogo.
    /// </summary>
    public static IReadOnlyCollection<string> NombresReservados { get; } = new[]
    {
        "Clave", "Codigo", "ClaveArticulo", "Nombre", "Descripcion Corta", "Descripcion",
        "Familia", "Subfamilia", "Categoria",
        "Unidad", "Unidad de Medida", "UnidadMedida",
        "IVA", "% IVA", "IVA %", "TasaIVA",
        "IEPS", "% IEPS", "IEPS %", "TasaIEPS",
        "CodigoBarras", "Codigo Barras", "Codigo de Barras", "CodBarra",
        "Costo", "CostoUltimo", "PrecioVenta", "Precio Venta", "Precio",
        "Almacen", "IdAlmacen", "ClaveAlmacen",
    };

    public static IReadOnlyCollection<string> AliasCedibles { get; } = new[] { "Linea", "Sublinea" };

    /// <summary>
    /// Reserved names are stored as Llave keys, so "Código", "codigo" and "CODIGO" all match the
    /// same entry.
    /// </summary>
    private static readonly HashSet<string> _reservados =
        new(NombresReservados.Select(Llave), StringComparer.Ordinal);
}
