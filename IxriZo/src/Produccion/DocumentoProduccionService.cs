using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion;

/// <summary>
/// El documento de producción: lo que se produce junto de una vez. Un solo documento, con su folio, su
/// cabecera (almacén de los insumos, almacén del producto terminado, la caja donde se registra, quién lo
/// hizo y el estado), y debajo las órdenes de producción reales de cada producto —cada una con sus insumos
/// consumidos y sus costos— que se aplican en el orden calculado para el documento.
///
/// * <b>Al guardarlo</b> se crea una orden por producto y se le aplica, todo en una transacción; las
///   pólizas se registran después del commit.
/// * <b>Al cancelarlo</b> se cancelan sus órdenes (la cancelación de la orden revierte su consumo y su
///   entrada) y el documento queda cancelado con su motivo; la póliza de cada orden se reversa después.
///
/// Guardar, cancelar y regenerar pólizas exigen conexión con el servidor central.
/// </summary>
public static class DocumentoProduccionService
{
    private const int LargoObservaciones = 500;
    private const int LargoMotivo = 500;

    /// <summary>
    /// Invoked inside GuardarEnTx with the zero-based index of each product, after its order has
    /// been created and applied and before the next product starts. It runs inside the open
    /// transaction, so an exception thrown here rolls back the whole document.
    /// </summary>
    internal static Action<int>? TrasAplicarRenglon;

    /// <summary>
    /// Invoked inside the transaction right after the header row is inserted and before any order
    /// exists. An exception thrown here rolls back the header and the "PR" folio taken for it.
    /// </summary>
    internal static Action? TrasEncabezado;

    /// <summary>
    /// Las series de folio que usa el guardado: la del documento (PR y la genérica P) y las de los
    /// movimientos de ajuste de salida y de entrada del almacén.
    /// </summary>
    internal static IReadOnlyList<string> SeriesDelGuardado
    {
        get
        {
            // Distinct with OrdinalIgnoreCase keeps a series from being ensured or checked twice.
            // That matters if a movement type maps to "PR" or "P", or if both adjustment types
            // share one series.
            return
            new[]
            {
                "PR", "P",
                InventarioService.SerieFolioDeTipo("Ajuste Salida"),
                InventarioService.SerieFolioDeTipo("Ajuste Entrada")
            }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        }
    }

    /// <summary>
    /// Asegura que la caja tenga un contador de folio para cada serie del guardado, antes de abrir la
    /// transacción del documento.
    /// </summary>
    internal static void AsegurarContadores(int idCaja)
    {
        // This runs outside the document transaction, so a created counter persists even when the
        // save later fails. GuardarEnTx only verifies that the counters exist; it never creates
        // them.
        var folios = new FolioService();
        foreach (var serie in SeriesDelGuardado)
        {
            folios.AsegurarContador(serie, idCaja);
        }
    }

    /// <summary>
    /// Arma el documento a partir de las líneas capturadas: los insumos requeridos de cada producto según
    /// su ficha, el orden en que se deben producir (si un producto usa de insumo a otro del documento, el
    /// que se usa va antes) y el uso de las existencias del almacén de insumos. Señala los productos sin
    /// componentes, los que no son producto terminado y los ciclos.
    /// </summary>
    public static Preparacion Preparar(
        IReadOnlyList<LineaCaptura> lineas,
        int idAlmacenInsumos,
        int idAlmacenPT)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Preparar(cnn, null, lineas, idAlmacenInsumos, idAlmacenPT);
    }

    internal static Preparacion Preparar(
        SqlConnection cnn, SqlTransaction? trx,
        IReadOnlyList<LineaCaptura> lineas,
        int idAlmacenInsumos, int idAlmacenPT)
    {
        // Both warehouse ids are checked before any database read, so an unselected warehouse
        // fails with a prompt instead of an empty preparation.
        if (idAlmacenInsumos <= 0)
        {
            throw new InvalidOperationException("Seleccione el almacén de donde salen los insumos.");
        }

        if (idAlmacenPT <= 0)
        {
            throw new InvalidOperationException("Seleccione el almacén al que entra lo producido.");
        }

        // Captured lines are merged here, so repeated products are summed. A null list is treated
        // as empty, and every later step keys on IdArticuloPT being unique among the merged lines.
        var validas = DocumentoProduccion.Unificar(lineas ?? Array.Empty<LineaCaptura>());
        var avisos = new List<string>();
        var sinComponentes = new List<int>();
        var requeridos = new Dictionary<int, IReadOnlyList<InsumoRequerido>>();
        foreach (var renglon in validas)
        {
            // The recipe is read per product. Its warnings are collected whether or not the recipe
            // has a tree.
            var ficha = ProduccionOrdenService.RecetaDeFicha(cnn, trx, renglon.IdArticuloPT);
            avisos.AddRange(ficha.Avisos);
            // A product with no component tree still gets an empty entry in requeridos. Ordenar
            // and the product projection index requeridos[id] for every id, so skipping the entry
            // would throw KeyNotFoundException. The product is reported through SinComponentes
            // instead.
            if (ficha.Arbol is null)
            {
                sinComponentes.Add(renglon.IdArticuloPT);
                requeridos[renglon.IdArticuloPT] = Array.Empty<InsumoRequerido>();
                continue;
            }

            // Required quantities are rounded with the inventory rounding before they reach
            // existence checks and orders. Preview and save therefore compare the same figures.
            requeridos[renglon.IdArticuloPT] = ProduccionOrdenService
                .RequeridosDeLaOrden(cnn, trx, ficha.Arbol, renglon.Cantidad)
                .Select(r => new InsumoRequerido(r.IdArticulo, CantidadInventario.Redondear(r.CantidadRequerida)))
                .ToList();
        }

        var ids = validas.Select(l => l.IdArticuloPT).ToList();
        // A product that is an input of another product in the document must come first. The
        // producing order then adds stock that the consuming order takes from.
        var orden = DocumentoProduccion.Ordenar(ids, id => requeridos[id].Select(r => r.IdArticulo));

        // Sin orden calculado se usa el de captura.
        var idsOrdenados = orden.Orden.Count > 0 ? orden.Orden : ids;
        // Products and all their inputs are read in one query, so every label in the preparation
        // comes from a single lookup. An id missing from the catalog falls back to "Artículo
        // {id}".
        var idsALeer = ids.Concat(requeridos.Values.SelectMany(r => r.Select(x => x.IdArticulo))).Distinct().ToList();
        var fichas = LeerArticulos(cnn, trx, idsALeer);
        // Any id that is not both EsCompuesto and EsProductoTerminado ends up in noPT. If the
        // Articulos table lacks either column, ProductosTerminados returns an empty set and every
        // captured product is flagged.
        var terminados = ProductosTerminados(cnn, trx, ids);
        var noPT = ids.Where(id => !terminados.Contains(id)).ToList();
        foreach (var id in noPT)
        {
            var ficha = fichas.TryGetValue(id, out var f) ? f : ("", $"Artículo {id}", "");
            var rotulo = ProduccionOrdenService.Rotulo(ficha.Item1, ficha.Item2, " - ");
            avisos.Add(
                (rotulo.Length > 0 ? rotulo : $"Artículo {id}")
                + " no es un producto terminado: para registrar su producción, en su ficha deben estar marcados «Es compuesto» y «Es producto terminado».");
        }

        // ToDictionary would throw on a duplicate id. This relies on Unificar having merged
        // repeated products.
        var porId = validas.ToDictionary(l => l.IdArticuloPT);
        var productos = idsOrdenados.Select(id =>
        {
            var l = porId[id];
            var ficha = fichas.TryGetValue(id, out var f) ? f : ("", $"Artículo {id}", "");
            var insumos = requeridos[id].Select(r =>
            {
                var fr = fichas.TryGetValue(r.IdArticulo, out var x) ? x : ("", $"Artículo {r.IdArticulo}", "");
                // Cost fields start at zero in the preparation. Real costs exist only once an
                // order is applied.
                return new InsumoDocumento(
                    r.IdArticulo, fr.Item1, fr.Item2, fr.Item3,
                    r.CantidadRequerida, 0m, 0m);
            }).ToList();
            // An empty folio marks a product that has not been saved yet. Saved products carry
            // their order folio, as LeerProductos shows.
            return new ProductoDocumento(
                "",
                id, ficha.Item1, ficha.Item2, ficha.Item3,
                l.Cantidad, 0m, l.Caducidad,
                insumos);
        }).ToList();

        // Existences are read only for articles actually consumed, with duplicates removed across
        // products.
        var consumidos = productos.SelectMany(p => p.Insumos).Select(i => i.IdArticulo).Distinct().ToList();
        var existencias = LeerExistencias(cnn, trx, idAlmacenInsumos, consumidos, avisos);
        // The third argument tells Uso that inputs and output share one warehouse. In that case
        // what an earlier product produces can count toward a later product's inputs.
        var uso = DocumentoProduccion.Uso(productos, existencias, idAlmacenInsumos == idAlmacenPT);

        return new Preparacion(productos, uso, avisos, sinComponentes, orden.Ciclo)
        {
            NoSonProductoTerminado = noPT
        };
    }

    /// <summary>
    /// El motivo por el que el documento no se puede registrar, o <c>null</c> si sí se puede.
    /// </summary>
    public static string? MotivoNoSeGuarda(Preparacion p)
    {
        // This check comes before SePuedeGuardar so an empty document gets its own message.
        // SePuedeGuardar is also false when Productos is empty, which would otherwise produce an
        // empty joined message.
        if (p.Productos.Count == 0)
        {
            return "Capture al menos un producto terminado con una cantidad mayor que cero.";
        }

        if (p.SePuedeGuardar)
        {
            return null;
        }

        var partes = new List<string>();

        // All applicable reasons are joined in this fixed order, so one message reports every
        // blocker at once.
        if (p.NoSonProductoTerminado.Count > 0)
        {
            partes.Add("No son productos terminados y no se registra su producción: "
                       + Nombres(p.NoSonProductoTerminado)
                       + ". En su ficha deben estar marcados «Es compuesto» y «Es producto terminado».");
        }

        if (p.SinComponentes.Count > 0)
        {
            partes.Add("No tienen componentes en su ficha (pestaña Componentes), así que no se sabe qué insumos consumen: "
                       + Nombres(p.SinComponentes) + ".");
        }

        if (p.Ciclo.Count > 0)
        {
            partes.Add("Estos productos se usan uno al otro como insumo y no hay un orden en que se puedan producir: "
                       + Nombres(p.Ciclo) + ". Corrija sus fichas (pestaña Componentes).");
        }

        var faltan = DocumentoProduccion.AvisoFaltantes(p.Uso);
        if (faltan is not null)
        {
            partes.Add(faltan + " Registre la entrada o la compra de lo que falta en el almacén de insumos (Movimientos al almacén), elija otro almacén de insumos o baje la cantidad producida.");
        }

        return string.Join(" ", partes);

        string Nombres(IReadOnlyCollection<int> ids)
        {
            // Ids are labeled from the prepared products. An id not found there, or one with an
            // empty label, shows as "Artículo {id}".
            return string.Join(", ", ids.Select(id =>
            {
                var renglon = p.Productos.FirstOrDefault(x => x.IdArticulo == id);
                var rotulo = renglon is null ? "" : ProduccionOrdenService.Rotulo(renglon.Clave, renglon.Nombre, " - ");
                return rotulo.Length > 0 ? rotulo : $"Artículo {id}";
            }));
        }
    }

    /// <summary>
    /// Los insumos del documento que saldrían de lotes ya caducados en el almacén de insumos.
    /// </summary>
    public static List<ProduccionOrdenService.InsumoLoteCaducado> RevisarLotesCaducados(Preparacion p, int idAlmacenInsumos)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return RevisarLotesCaducados(cnn, null, p, idAlmacenInsumos);
    }

    internal static List<ProduccionOrdenService.InsumoLoteCaducado> RevisarLotesCaducados(
        SqlConnection cnn, SqlTransaction? trx, Preparacion p, int idAlmacenInsumos)
    {
        // Inputs are concentrated across all products, so an article used by several products is
        // checked once with its total quantity. Zero quantities are dropped.
        var insumos = DocumentoProduccion.Concentrar(p.Productos)
            .Where(i => i.Cantidad > 0)
            .Select(i => (i.IdArticulo, i.Cantidad, ProduccionOrdenService.Rotulo(i.Clave, i.Nombre, " - ")))
            .ToList();
        // With no positive quantities the caller gets an empty list and no query runs.
        if (insumos.Count == 0)
        {
            return new List<ProduccionOrdenService.InsumoLoteCaducado>();
        }

        return ProduccionOrdenService.RevisarLotesCaducados(cnn, trx, idAlmacenInsumos, insumos);
    }

    /// <summary>
    /// Registra el documento: una orden de producción real por cada producto —su consumo de insumos, su
    /// costo y su aplicación—, el documento que las agrupa con su folio, su cabecera y su estado; todo queda
    /// aplicado. Las pólizas se registran después del commit.
    /// </summary>
    /// <param name="lineas">Lo capturado: productos y cantidades (los renglones repetidos se suman).</param>
    /// <param name="idAlmacenInsumos">Almacén de donde salen los insumos.</param>
    /// <param name="idAlmacenPT">Almacén al que entra lo producido. Puede ser el mismo de donde salen los
    /// insumos.</param>
    /// <param name="observaciones">Observaciones de la cabecera (opcional).</param>
    /// <param name="caducadosAutorizados">Lo que se autorizó tomar de lotes caducados, por artículo. Nulo o
    /// vacío si no se autorizó nada.</param>
    /// <returns>El documento, su folio y los avisos de lotes y de pólizas.</returns>
    public static Resultado Guardar(
        IReadOnlyList<LineaCaptura> lineas,
        int idAlmacenInsumos,
        int idAlmacenPT,
        string? observaciones,
        IReadOnlyDictionary<int, (int IdAlmacenPT, decimal Cantidad)>? caducadosAutorizados)
    {
        // Offline mode is refused before any connection or counter work, so nothing is written
        // locally.
        ExigirCentral(TextoSinConexionGuardar);

        var idCaja = ContextoCaja.IdCajaRequerida;
        var idTienda = ContextoCaja.IdTiendaRequerida;
        // A missing session maps to 0 and is rejected here. GuardarEnTx repeats the check because
        // it can also be called directly with a transaction.
        int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
        if (idUsuario <= 0)
        {
            throw new InvalidOperationException("No hay un usuario con sesión iniciada: la producción no se registró.");
        }

        // Counters are created on a connection of their own, outside the transaction. GuardarEnTx
        // refuses to run if any counter is missing.
        AsegurarContadores(idCaja);

        (Resultado, IReadOnlyList<(int IdOrden, string Folio, CostoProduccion Costo)> Polizable) hecha;
        using (var cnn = SqlConnectionFactory.OpenNew())
        {
            // The factory may have handed out the store's local database. Writing the document
            // there is refused before the transaction starts.
            ExigirConexionCentral(cnn, "guardaba la producción");
            using var trx = cnn.BeginTransaction();
            try
            {
                hecha = GuardarEnTx(
                    cnn, trx, lineas, idAlmacenInsumos, idAlmacenPT, observaciones,
                    idCaja, idTienda, idUsuario, caducadosAutorizados);
                // This runs after all writes and before the commit. If the router switched to the
                // local database during the work, the exception rolls everything back instead of
                // committing.
                ExigirRouterEnLaCentral("guardaba la producción");
                trx.Commit();
            }
            catch
            {
                // A failed rollback is swallowed so that the rethrow carries the original
                // exception.
                try
                {
                    trx.Rollback();
                }
                catch
                {
                    // El original es el que importa.
                }
                throw;
            }
        }

        // Las pólizas se registran después del commit: si alguna falla, el documento queda guardado y se
        // regulariza con «Regenerar póliza».
        var avisosPoliza = new List<string>();
        // Policies are registered only after the commit, one per order, using Polizable. A failure
        // comes back as a warning string and never undoes the saved document.
        foreach (var (id, folio, costo) in hecha.Polizable)
        {
            // El folio de la orden, no el del documento.
            var aviso = ProduccionOrdenService.PolizaTrasAplicar(id, folio, costo, 0m);
            if (!string.IsNullOrWhiteSpace(aviso))
            {
                avisosPoliza.Add($"{folio}: {aviso}");
            }
        }

        // The post-commit policy warnings are attached to the result built inside the transaction.
        // The document id and folio stay the committed ones.
        return hecha.Item1 with { AvisosPoliza = avisosPoliza };
    }

    /// <summary>
    /// Guardar en firme, en la transacción que abre el caller. El documento se vuelve a preparar a partir
    /// de las líneas capturadas y de cada producto se crea una orden real y se le aplica, en el orden del
    /// documento: lo que descuenta cada renglón cuenta para el que le sigue. Devuelve el resultado y, por
    /// orden, lo necesario para registrar su póliza después del commit.
    /// </summary>
    /// <param name="caducadosAutorizados">Lo que se autorizó tomar de lotes caducados, por artículo; lo que
    /// toma cada orden se descuenta antes de pasar a la siguiente.</param>
    internal static (Resultado, IReadOnlyList<(int IdOrden, string Folio, CostoProduccion Costo)> Polizable)
        GuardarEnTx(
            SqlConnection cnn, SqlTransaction trx,
            IReadOnlyList<LineaCaptura> lineas,
            int idAlmacenInsumos, int idAlmacenPT,
            string? observaciones,
            int idCaja, int? idTienda, int idUsuario,
            IReadOnlyDictionary<int, (int IdAlmacenPT, decimal Cantidad)>?
                caducadosAutorizados)
    {
        // These guards repeat the public method's checks because GuardarEnTx can be called with a
        // caller-supplied transaction.
        if (idCaja <= 0)
        {
            throw new InvalidOperationException("No hay una caja con la cual foliar el documento: la producción no se registró.");
        }

        if (idUsuario <= 0)
        {
            throw new InvalidOperationException("No se sabe quién registra la producción: la producción no se registró.");
        }

        // Blank or whitespace-only observations are stored as NULL. Otherwise the value is trimmed
        // before its length is checked, so surrounding spaces do not count toward the limit.
        var obs = string.IsNullOrWhiteSpace(observaciones) ? null : observaciones.Trim();
        if (obs is not null && obs.Length > LargoObservaciones)
        {
            throw new InvalidOperationException(
                $"Las observaciones admiten hasta {LargoObservaciones} caracteres y se capturaron {obs.Length}.");
        }

        // The schema check runs before anything else touches DocumentosProduccion or
        // OrdenesProduccion. An old database gets a clear message instead of an SQL error.
        ExigirEsquema(cnn, trx);

        // This only verifies counters; it does not create them. Creating them inside the
        // transaction would be undone by any rollback.
        var faltantes = new FolioService().SeriesSinContador(cnn, trx, SeriesDelGuardado, idCaja);
        if (faltantes.Count > 0)
        {
            throw new InvalidOperationException(
                "Faltan los contadores de folio de la caja para las series " + string.Join(", ", faltantes)
                + ": se crean antes de abrir la transacción del documento y, sin ellos, los movimientos del almacén saldrían con folios fuera de serie. No se registró nada.");
        }

        // The document is prepared again inside the transaction. Existences are read under trx and
        // may have changed since the user's preview. Any blocker aborts before a folio is
        // consumed.
        var preparado = Preparar(cnn, trx, lineas, idAlmacenInsumos, idAlmacenPT);
        var motivo = MotivoNoSeGuarda(preparado);
        if (motivo is not null)
        {
            throw new InvalidOperationException(motivo);
        }

        // The document folio is taken only after validation passes. On rollback it goes back
        // together with everything else.
        var folio = new FolioService().GenerarFolioEnTx(cnn, trx, "PR", idCaja);

        int id;
        using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.DocumentosProduccion
                    (Folio, Fecha, IdTienda, IdCaja, IdAlmacenInsumos, IdAlmacenPT, IdUsuario, Estado, Observaciones)
                OUTPUT INSERTED.IdDocumentoProduccion
                VALUES (@folio, " + HorarioSistema.SqlAhora() + @", @tienda, @caja, @almIns, @almPT, @usr, N'Aplicado', @obs)", cnn, trx))
        {
            cmd.Parameters.Add("@folio", System.Data.SqlDbType.NVarChar, 30).Value = folio;
            // A store id of zero, a negative id or a null store is stored as NULL.
            cmd.Parameters.Add("@tienda", System.Data.SqlDbType.Int).Value = idTienda is > 0 ? idTienda.Value : DBNull.Value;
            cmd.Parameters.Add("@caja", System.Data.SqlDbType.Int).Value = idCaja;
            cmd.Parameters.Add("@almIns", System.Data.SqlDbType.Int).Value = idAlmacenInsumos;
            cmd.Parameters.Add("@almPT", System.Data.SqlDbType.Int).Value = idAlmacenPT;
            cmd.Parameters.Add("@usr", System.Data.SqlDbType.Int).Value = idUsuario;
            cmd.Parameters.Add("@obs", System.Data.SqlDbType.NVarChar, LargoObservaciones).Value = (object?)obs ?? DBNull.Value;
            id = Convert.ToInt32(cmd.ExecuteScalar());
        }

        TrasEncabezado?.Invoke();

        // Lo autorizado de los caducados se va descontando a medida que cada orden lo toma.
        var caducados = new Dictionary<int, (int IdAlmacenPT, decimal Cantidad)>();
        if (caducadosAutorizados is not null)
        {
            foreach (var kv in caducadosAutorizados)
            {
                caducados[kv.Key] = kv.Value;
            }
        }

        var polizable = new List<(int IdOrden, string Folio, CostoProduccion Costo)>();
        var avisosLotes = new List<string>();
        // Products are processed in the prepared order. Each order's consumption and output are
        // already applied when the next one checks stock.
        for (var i = 0; i < preparado.Productos.Count; i++)
        {
            var prod = preparado.Productos[i];

            // Each order receives the rounded quantities from the preparation instead of
            // recomputing them from the recipe.
            var requeridos = prod.Insumos
                .Select(x => new InsumoRequerido(x.IdArticulo, x.Cantidad))
                .ToList();

            // The last argument links the order to this document through IdDocumentoProduccion.
            // OrdenesDelDocumento, cancellation and detail all depend on that link.
            var creada = ProduccionOrdenService.CrearOrdenEnTx(
                cnn, trx,
                prod.IdArticulo, prod.Cantidad,
                idAlmacenInsumos, idAlmacenPT,
                idTienda, idUsuario, idCaja,
                0, requeridos, id);

            // The document folio is passed along with the order. Inventory movements from applying
            // this order reference the document.
            var (ap, costo) = ProduccionOrdenService.AplicarOrdenEnTx(
                cnn, trx, creada.IdOrden, prod.Cantidad, idUsuario, prod.Caducidad, caducados, folio);

            foreach (var kv in ap.TomadoDeCaducados)
            {
                if (caducados.TryGetValue(kv.Key, out var plan))
                {
                    // The remaining authorization is reduced by what this order took and never
                    // goes below zero. For example, 5 authorized and 7 taken leaves 0, not -2.
                    // Articles not in the authorization are ignored.
                    caducados[kv.Key] = (plan.IdAlmacenPT, Math.Max(0m, plan.Cantidad - kv.Value));
                }
            }

            // Lot warnings are prefixed with the product's label, so the combined list says which
            // product each warning belongs to.
            avisosLotes.AddRange(ap.AvisosLotes.Select(a => $"{ProduccionOrdenService.Rotulo(prod.Clave, prod.Nombre, " - ")}: {a}"));

            // La póliza la registra el caller después del commit.
            polizable.Add((creada.IdOrden, creada.Folio, costo));
            // The hook runs after the policy data is queued and before the next product.
            TrasAplicarRenglon?.Invoke(i);
        }

        // AvisosPoliza is empty here. Only the public Guardar fills it, after the commit.
        return (new Resultado(id, folio, avisosLotes, Array.Empty<string>()), polizable);
    }

    public const string TextoSinConexionGuardar =
        "La caja trabaja sin conexión con el servidor central, y la producción se registra solo con conexión: "
        + "el documento de producción todavía no viaja a la central con la sincronización, así que registrado "
        + "aquí sus movimientos de almacén quedarían sin su documento. Espere a que regrese la conexión y "
        + "vuelva a guardar; lo demás de la caja sigue funcionando.";

    public const string TextoSinConexionCancelar =
        "La caja trabaja sin conexión con el servidor central, y un documento de producción se cancela solo con conexión: "
        + "su cancelación todavía no viaja a la central con la sincronización, así que hecha aquí la central lo "
        + "seguiría viendo aplicado y se podría cancelar otra vez. Espere a que regrese la conexión y vuelva a "
        + "cancelarlo; lo demás de la caja sigue funcionando.";

    /// <summary>
    /// El aviso de que sin conexión con el servidor central no se regeneran las pólizas.
    /// </summary>
    public const string TextoSinConexionPolizas =
        "La caja trabaja sin conexión con el servidor central, y las pólizas de producción se registran solo "
        + "con conexión: el libro de pólizas no viaja a la central con la sincronización. Espere a que regrese "
        + "la conexión y vuelva a presionar «Regenerar póliza»; lo demás de la caja sigue funcionando.";

    /// <summary>
    /// Qué hacer cuando no alcanzan las existencias de los insumos.
    /// </summary>
    public const string CaminoFaltantes =
        "Registre la entrada o la compra de lo que falta en el almacén de insumos (Movimientos al almacén), "
        + "elija otro almacén de insumos o baje la cantidad producida.";

    /// <summary>
    /// This is shown when a cancellation fails for lack of stock: the produced goods have to be
    /// back in the warehouse before their entry can be reversed.
    /// </summary>
    internal const string CaminoFaltaAlCancelar =
        "Para cancelarlo, primero hay que reponer en ese almacén lo que falta: con una entrada del producto en "
        + "Inventarios › Movimientos al almacén, o volviendo a registrar su producción. Después se cancela el documento.";

    public const string CaminoRegenerarPoliza =
        "Se regulariza en Inventarios › Producción › Producción por documento: elija el documento y presione «Regenerar póliza».";

    public sealed record Preparacion(
        IReadOnlyList<ProductoDocumento> Productos,
        IReadOnlyList<RenglonUso> Uso,
        IReadOnlyList<string> Avisos,
        IReadOnlyList<int> SinComponentes,
        IReadOnlyList<int> Ciclo)
    {
        /// <summary>
        /// This list defaults to empty, so a Preparacion built without it does not block saving on
        /// this ground.
        /// </summary>
        public IReadOnlyList<int> NoSonProductoTerminado { get; init; } = Array.Empty<int>();

        /// <summary>Se guarda con al menos un producto, sin renglones sin componentes ni ciclos, sin
        /// productos que no sean producto terminado y sin faltantes de insumos.</summary>
        public bool SePuedeGuardar =>
            Productos.Count > 0
            && SinComponentes.Count == 0
            && Ciclo.Count == 0
            && NoSonProductoTerminado.Count == 0
            && !Uso.Any(u => u.Falta);
    }

    public sealed record Resultado(
        int IdDocumento,
        string Folio,
        IReadOnlyList<string> AvisosLotes,
        IReadOnlyList<string> AvisosPoliza);

    /// <summary>
    /// El mensaje de la cancelación y si quedó alguna póliza de reversa pendiente.
    /// </summary>
    public sealed record CancelacionHecha(string Mensaje, bool PolizaPendiente);

    public sealed record PolizaPorOrden(int IdOrden, string FolioOrden, VeredictoRegeneracionPoliza Veredicto);

    public sealed record PolizaRegenerada(int IdOrden, string FolioOrden, bool Registrada, string Mensaje);

    /// <summary>
    /// This returns only the message. The pending-policy flag from CancelarConResultado is dropped.
    /// </summary>
    public static string Cancelar(int idDocumento, string? motivo, int idUsuario)
    {
        return CancelarConResultado(idDocumento, motivo, idUsuario).Mensaje;
    }

    public static CancelacionHecha CancelarConResultado(int idDocumento, string? motivo, int idUsuario)
    {
        // Offline mode and the reason are both checked before a connection is opened.
        // CancelarNucleo checks the reason again because CancelarEnTx bypasses this method.
        ExigirCentral(TextoSinConexionCancelar);
        ExigirMotivo(motivo);
        (string folio, IReadOnlyList<(int IdOrden, string Folio)> ordenes) hecha;
        using (var cnn = SqlConnectionFactory.OpenNew())
        {
            ExigirConexionCentral(cnn, "cancelaba el documento");
            using var trx = cnn.BeginTransaction();
            try
            {
                hecha = CancelarNucleo(cnn, trx, idDocumento, motivo, idUsuario);
                // As in Guardar, a switch to the local database during the work rolls back the
                // whole cancellation.
                ExigirRouterEnLaCentral("cancelaba el documento");
                trx.Commit();
            }
            catch
            {
                try
                {
                    trx.Rollback();
                }
                catch
                {
                    // El original es el que importa.
                }
                throw;
            }
        }

        // La póliza de la reversa se registra fuera de la transacción: si falla, la cancelación de órdenes e
        // inventario ya quedó hecha y se regulariza con «Regenerar póliza».
        var casos = hecha.ordenes
            .Select(o => (o.Folio, Aviso: ProduccionContabilidadService.ReversarTrasCancelar(o.IdOrden, CaminoRegenerarPoliza)))
            .ToList();
        return new CancelacionHecha(
            MensajeCancelacion(hecha.folio, casos),
            casos.Any(c => ProduccionContabilidadService.PolizaDeCancelacionPendiente(c.Aviso)));
    }

    internal static IReadOnlyList<int> CancelarEnTx(SqlConnection cnn, SqlTransaction trx, int idDocumento, string? motivo, int idUsuario)
    {
        // The caller's transaction is used and no policy reversal happens. Reversing policies for
        // the returned order ids is left to the caller.
        return CancelarNucleo(cnn, trx, idDocumento, motivo, idUsuario).ordenes.Select(o => o.IdOrden).ToList();
    }

    private static (string folio, IReadOnlyList<(int IdOrden, string Folio)> ordenes) CancelarNucleo(
        SqlConnection cnn, SqlTransaction trx, int idDocumento, string? motivo, int idUsuario)
    {
        var mot = ExigirMotivo(motivo);

        if (idDocumento <= 0)
        {
            throw new NegativaProduccionException("Documento inválido.");
        }

        if (idUsuario <= 0)
        {
            throw new NegativaProduccionException("No se sabe quién cancela el documento: no se canceló nada.");
        }

        ExigirEsquema(cnn, trx);

        string folio;
        string estado;
        // UPDLOCK holds the header row until the end of the transaction, so two concurrent
        // cancellations of the same document serialize here.
        using (var cmd = new SqlCommand(@"
                SELECT Folio, Estado FROM dbo.DocumentosProduccion WITH (UPDLOCK, ROWLOCK)
                WHERE IdDocumentoProduccion = @id", cnn, trx))
        {
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
            using var r = cmd.ExecuteReader();
            if (!r.Read())
            {
                throw new NegativaProduccionException($"El documento de producción {idDocumento} no existe.");
            }

            // The folio is read before the state check so that error messages can name the
            // document.
            folio = r["Folio"]?.ToString() ?? "";
            estado = r["Estado"]?.ToString() ?? "";
        }

        // The comparison ignores case. Any state other than Cancelado proceeds, and the final
        // UPDATE still requires Aplicado.
        if (string.Equals(estado, "Cancelado", StringComparison.OrdinalIgnoreCase))
        {
            throw new NegativaProduccionException($"El documento {folio} ya está cancelado.");
        }

        var ordenes = new List<(int IdOrden, string Folio)>();
        // Orders that are already cancelled are skipped, so a document whose orders were all
        // cancelled individually still becomes Cancelado with nothing to revert. Descending
        // IdOrden undoes the last applied order first, so a product another order consumed is put
        // back before its own entry is reversed.
        using (var cmd = new SqlCommand(@"
                SELECT IdOrden, Folio FROM dbo.OrdenesProduccion WITH (UPDLOCK, ROWLOCK)
                WHERE IdDocumentoProduccion = @id AND ISNULL(Estado, N'') <> N'Cancelada'
                ORDER BY IdOrden DESC", cnn, trx))
        {
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                ordenes.Add((Convert.ToInt32(r["IdOrden"]), r["Folio"]?.ToString() ?? ""));
            }
        }

        // Se cancelan de la más reciente a la más antigua.
        foreach (var (idOrden, ordenFolio) in ordenes)
        {
            try
            {
                ProduccionOrdenService.CancelarOrdenEnTx(cnn, trx, idOrden, idUsuario, folio);
            }
            catch (System.InvalidOperationException ex) when (EsFaltaDeExistencia(ex))
            {
                throw ExplicarFaltaDeExistencia(cnn, trx, folio, idOrden, ex);
            }
        }

        // The Estado = N'Aplicado' condition is a second guard. Zero affected rows means the state
        // is not Aplicado, and the exception rolls back the order cancellations already done.
        using (var cmd = new SqlCommand(@"
                UPDATE dbo.DocumentosProduccion
                SET Estado = N'Cancelado', FechaCancelacion = " + HorarioSistema.SqlAhora() + @", IdUsuarioCancela = @usr, MotivoCancelacion = @mot
                WHERE IdDocumentoProduccion = @id AND Estado = N'Aplicado'", cnn, trx))
        {
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
            cmd.Parameters.Add("@usr", System.Data.SqlDbType.Int).Value = idUsuario;
            cmd.Parameters.Add("@mot", System.Data.SqlDbType.NVarChar, LargoMotivo).Value = mot;
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new NegativaProduccionException($"El documento {folio} cambió mientras se cancelaba: no se canceló nada.");
            }
        }

        return (folio, ordenes);
    }

    private static string ExigirMotivo(string? motivo)
    {
        // A null reason counts as empty. The reason is trimmed before the length check, and the
        // trimmed text is what gets stored.
        var mot = (motivo ?? "").Trim();
        if (mot.Length == 0)
        {
            throw new NegativaProduccionException("Escriba el motivo de la cancelación.");
        }

        if (mot.Length > LargoMotivo)
        {
            throw new NegativaProduccionException($"El motivo admite hasta {LargoMotivo} caracteres y se capturaron {mot.Length}.");
        }

        return mot;
    }

    internal static string MensajeCancelacion(string folioDocumento, IReadOnlyList<(string Folio, string Aviso)> ordenes)
    {
        // The wording depends on the order count. With zero orders the message says explicitly
        // that there was nothing to revert.
        var mensaje = ordenes.Count switch
        {
            0 => $"Documento {folioDocumento} cancelado. No tenía órdenes de producción vigentes, así que no hubo inventario que revertir.",
            1 => $"Documento {folioDocumento} cancelado. Se revirtió el inventario de su orden de producción {ordenes[0].Folio}: "
                 + "los insumos regresaron al almacén y el producto terminado salió de él.",
            _ => $"Documento {folioDocumento} cancelado. Se revirtió el inventario de sus {ordenes.Count} órdenes de producción "
                 + $"({string.Join(", ", ordenes.Select(o => o.Folio))}): "
                 + "los insumos regresaron al almacén y los productos terminados salieron de él."
        };

        // Only non-blank warnings are appended, each prefixed with its order folio and separated
        // by blank lines.
        var avisos = ordenes.Where(o => !string.IsNullOrWhiteSpace(o.Aviso)).Select(o => o.Folio + ": " + o.Aviso!.Trim()).ToList();
        return avisos.Count == 0 ? mensaje : mensaje + "\n\n" + string.Join("\n\n", avisos);
    }

    private static bool EsFaltaDeExistencia(InvalidOperationException ex)
    {
        // Besides the typed exception, a shortage is recognized by the exact ordinal prefix of its
        // message. Changing that text where it is thrown would stop this match.
        return ex is ExistenciaInsuficienteException
               || ex.Message.StartsWith("No hay stock suficiente", StringComparison.Ordinal);
    }

    internal static bool EsFaltaDeExistenciaAlCancelar(Exception ex)
    {
        // A shortage is recognized only when wrapped by ExplicarFaltaDeExistencia, which always
        // keeps the original as InnerException.
        return ex is NegativaProduccionException
               && ex.InnerException is InvalidOperationException falta
               && EsFaltaDeExistencia(falta);
    }

    private static NegativaProduccionException ExplicarFaltaDeExistencia(
        SqlConnection cnn, SqlTransaction trx, string folioDocumento,
        int idOrden, InvalidOperationException original)
    {
        // This basic message is the fallback for every path where the shortage cannot be measured.
        var basico = new NegativaProduccionException(
            $"No se puede cancelar {folioDocumento}: {original.Message}", original);
        try
        {
            // El faltante se mide en el almacén del producto terminado de la orden.
            int idAlmacenPT;
            using (var cmd = new SqlCommand(
                "SELECT IdAlmacenPT FROM dbo.OrdenesProduccion WHERE IdOrden = @id", cnn, trx))
            {
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrden;
                var escalar = cmd.ExecuteScalar();
                // If the order row or its warehouse is missing, the basic message is returned.
                if (escalar is null || escalar == DBNull.Value)
                {
                    return basico;
                }

                idAlmacenPT = Convert.ToInt32(escalar);
            }

            // Los resultados de la orden se suman por artículo, en un orden fijo para que el mensaje sea el
            // mismo cada vez.
            var producidos = new List<(int Art, decimal Cant)>();
            // Only articles with a positive total output are compared. MIN(IdArticulo) per group
            // is the article id itself, so the list is sorted by article.
            using (var cmd = new SqlCommand(@"
                SELECT IdArticulo, SUM(ISNULL(Cantidad, 0)) AS Cantidad
                FROM dbo.OrdenProduccionResultados WHERE IdOrden = @id
                GROUP BY IdArticulo HAVING SUM(ISNULL(Cantidad, 0)) > 0
                ORDER BY MIN(IdArticulo)", cnn, trx))
            {
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrden;
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    producidos.Add((Convert.ToInt32(r["IdArticulo"]), Convert.ToDecimal(r["Cantidad"])));
                }
            }

            var fichas = LeerArticulos(cnn, trx, producidos.Select(x => x.Art).ToList());
            var almacen = RotuloAlmacen(cnn, trx, idAlmacenPT);
            var partes = new List<string>();
            foreach (var (art, cant) in producidos)
            {
                // A null existence is turned into an exception. The outer catch then falls back to
                // the basic message.
                var hay = InventarioService.LeerExistencia(art, idAlmacenPT, trx) ?? throw new InvalidOperationException("no se pudo leer la existencia");
                // Articles still fully in stock are skipped. For example, 10 produced and 4 on
                // hand reports "Faltan 6".
                if (cant <= hay)
                {
                    continue;
                }

                var ficha = fichas.TryGetValue(art, out var f) ? f : ("", $"Artículo {art}", "");
                var producto = ProduccionOrdenService.Rotulo(ficha.Item1, ficha.Item2, " - ");
                var unidad = ficha.Item3.Trim();
                partes.Add($"No se puede cancelar {folioDocumento}: {(producto.Length > 0 ? producto : $"Artículo {art}")} ya no tiene "
                           + $"existencia suficiente en {almacen} (se vendió o se movió). Faltan {Num(cant - hay)}{(unidad.Length > 0 ? " " + unidad : "")}.");
            }

            return partes.Count == 0
                ? basico
                : new NegativaProduccionException(string.Join(" ", partes), original);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[DocumentoProduccion] no se pudo medir el faltante de {folioDocumento}: {ex.Message}");
            return basico;
        }
    }

    /// <summary>
    /// Invariant culture with up to four decimals: 1234.5 becomes "1,234.5" and 6.00000 becomes
    /// "6".
    /// </summary>
    private static string Num(decimal v) => v.ToString("#,##0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Si la caja trabaja en modo local, sin conexión con el servidor central.
    /// </summary>
    public static bool SinConexionCentral => IxriZo.Sincronizacion.ConexionRouter.EnModoLocal;

    internal static string TextoConexionPerdida(string queSeHacia) =>
        "La conexión con el servidor central se perdió mientras se " + queSeHacia
        + ": no se registró nada. Espere a que regrese la conexión y vuelva a intentarlo; lo demás de la caja sigue funcionando.";

    // Se niega de entrada si la caja está en modo local.
    private static void ExigirCentral(string texto)
    {
        if (SinConexionCentral)
        {
            throw new NegativaProduccionException(texto);
        }
    }

    // La conexión abierta no debe apuntar a la base local de la tienda.
    private static void ExigirConexionCentral(SqlConnection cnn, string queSeHacia)
    {
        // Only a connection that points at the store's local database is refused. Every other
        // connection passes.
        if (!IxriZo.Cajas.TraspasoCajaService.EsBaseLocal(cnn))
        {
            return;
        }

        AppLogger.Warn($"[DocumentoProduccion] la conexión quedó en la base LOCAL de la tienda " +
                       $"mientras se {queSeHacia}: no se registró.");
        throw new NegativaProduccionException(TextoConexionPerdida(queSeHacia));
    }

    // Antes del commit: si el router conmutó a la base local durante la transacción, se revierte.
    private static void ExigirRouterEnLaCentral(string queSeHacia)
    {
        // Two checks are made: the router's explicit local mode, and the active connection string
        // pointing at the same database as the configured local one. A blank local string counts
        // as no match.
        bool loDejoLocal = IxriZo.Sincronizacion.ConexionRouter.EnModoLocal;
        if (!loDejoLocal)
        {
            string local = IxriZo.Sincronizacion.ConexionRouter.CadenaLocalConfigurada();
            loDejoLocal = !string.IsNullOrWhiteSpace(local)
                && IxriZo.Sincronizacion.ConexionRouter.MismaBaseDeDatos(
                    IxriZo.Sincronizacion.ConexionRouter.CadenaActiva(), local);
        }

        if (!loDejoLocal) return;

        AppLogger.Warn($"[DocumentoProduccion] el modo híbrido conmutó a la base LOCAL mientras se {queSeHacia}: " +
                       "se revierte.");
        throw new NegativaProduccionException(TextoConexionPerdida(queSeHacia));
    }

    /// <summary>
    /// Las órdenes de producción ligadas a un documento, con su folio, de la más antigua a la más reciente.
    /// </summary>
    public static IReadOnlyList<(int IdOrden, string Folio)> OrdenesDelDocumento(int idDocumento)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return OrdenesDelDocumento(cnn, null, idDocumento);
    }

    internal static IReadOnlyList<(int IdOrden, string Folio)> OrdenesDelDocumento(
        SqlConnection cnn, SqlTransaction? trx, int idDocumento)
    {
        // Unlike the cancellation query, this list includes cancelled orders and takes no locks.
        ExigirEsquema(cnn, trx);

        var lista = new List<(int, string)>();
        using var cmd = new SqlCommand(
            "SELECT IdOrden, Folio FROM dbo.OrdenesProduccion WHERE IdDocumentoProduccion = @id ORDER BY IdOrden", cnn, trx);
        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add((Convert.ToInt32(r["IdOrden"]), r["Folio"]?.ToString() ?? ""));
        }

        return lista;
    }

    /// <summary>
    /// Qué pasaría con la póliza de cada orden del documento si se regenerara, sin registrar nada: eso lo
    /// hace <see cref="RegenerarPolizas(IReadOnlyList{PolizaPorOrden})" />.
    /// </summary>
    public static IReadOnlyList<PolizaPorOrden> PlanearPolizas(
        IReadOnlyList<(int IdOrden, string Folio)> ordenes)
    {
        // Accounting settings and the current time are read once, so every order in the plan is
        // judged against the same settings and moment.
        ExigirCentral(TextoSinConexionPolizas);

        var habilitada = ProduccionContabilidadService.Habilitada();
        var cuentas = ProduccionContabilidadService.LeerCuentas();
        var ahora = HorarioSistema.Ahora();

        using var cnn = SqlConnectionFactory.OpenNew();
        return PlanearPolizas(
            cnn, null, ordenes, habilitada, cuentas, ahora);
    }

    internal static IReadOnlyList<PolizaPorOrden> PlanearPolizas(
        SqlConnection cnn, SqlTransaction? trx,
        IReadOnlyList<(int IdOrden, string Folio)> ordenes,
        bool habilitada, CuentasProduccion cuentas, DateTime ahora)
    {
        var planes = new List<PolizaPorOrden>();
        // A verdict is computed per order from that order's own periods. Nothing is written.
        foreach (var (id, folio) in ordenes)
        {
            var periodos = ProduccionContabilidadService.PeriodosDeLaOrden(cnn, trx, id);
            var veredicto = ProduccionContabilidadService.PlanearRegeneracion(
                cnn, trx, id, habilitada, cuentas, periodos, ahora);
            planes.Add(new PolizaPorOrden(id, folio, veredicto));
        }

        return planes;
    }

    /// <summary>
    /// Registra cada póliza que el veredicto marcó como procedente y devuelve, por orden, si se registró y
    /// el mensaje correspondiente.
    /// </summary>
    public static IReadOnlyList<PolizaRegenerada> RegenerarPolizas(
        IReadOnlyList<PolizaPorOrden> planes)
    {
        // Offline mode is checked before each order's registration. If the connection drops
        // partway through, the remaining orders fail one by one as NegativaProduccionException
        // results instead of being written locally.
        return RegenerarPolizas(planes, (id, previsto) =>
        {
            ExigirCentral(TextoSinConexionPolizas);
            return ProduccionContabilidadService.Regenerar(id, previsto);
        });
    }

    internal static IReadOnlyList<PolizaRegenerada> RegenerarPolizas(
        IReadOnlyList<PolizaPorOrden> planes, Func<int, VeredictoRegeneracionPoliza, (bool Registrada, string Mensaje)> registrar)
    {
        var resultados = new List<PolizaRegenerada>();
        foreach (var plan in planes)
        {
            // Orders whose verdict does not allow regeneration are reported with the verdict's
            // message, and the registration delegate is never called for them.
            if (!plan.Veredicto.Procede)
            {
                resultados.Add(new PolizaRegenerada(plan.IdOrden, plan.FolioOrden, false, plan.Veredicto.Mensaje));
                continue;
            }

            try
            {
                var res = registrar(plan.IdOrden, plan.Veredicto);
                resultados.Add(new PolizaRegenerada(plan.IdOrden, plan.FolioOrden, res.Registrada, res.Mensaje));
            }
            catch (NegativaProduccionException ex)
            {
                resultados.Add(new PolizaRegenerada(plan.IdOrden, plan.FolioOrden, false, ex.Message));
            }
            catch (Exception ex)
            {
                var folio = IxriZo.Diagnostico.ErroresUi.Registrar(
                    "DocumentoProduccionService.RegenerarPolizas", ex,
                    $"IdOrden={plan.IdOrden}");
                resultados.Add(new PolizaRegenerada(
                    plan.IdOrden, plan.FolioOrden, false,
                    $"No se pudo registrar la póliza de la orden {plan.FolioOrden} (folio de incidente {folio}). "
                    + IxriZo.Diagnostico.ErroresUi.MotivoLegible(ex)));
            }
        }

        return resultados;
    }

    /// <summary>
    /// Documento de producción con su encabezado y sus productos; cada producto trae sus insumos consumidos.
    /// </summary>
    public static DocumentoProduccionDetalle ObtenerDetalle(int idDocumento)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return ObtenerDetalle(cnn, null, idDocumento);
    }

    internal static DocumentoProduccionDetalle ObtenerDetalle(SqlConnection cnn, SqlTransaction? trx, int idDocumento)
    {
        // The header is read with LEFT JOINs to Usuarios. A deleted user yields an empty name
        // instead of dropping the row.
        ExigirEsquema(cnn, trx);

        string folio, estado, elaboro, cancelo, observaciones, motivo;
        DateTime fecha;
        DateTime? fechaCancelacion;
        int? idTienda, idCaja;
        int almIns, almPT;
        using (var cmd = new SqlCommand(@"
                SELECT d.Folio, d.Fecha, d.Estado, d.IdTienda, d.IdCaja, d.IdAlmacenInsumos, d.IdAlmacenPT,
                       ISNULL(d.Observaciones, N'') AS Observaciones, d.FechaCancelacion, ISNULL(d.MotivoCancelacion, N'') AS Motivo,
                       ISNULL(NULLIF(LTRIM(RTRIM(u.Nombre)), N''), ISNULL(u.Usuario, N'')) AS Elaboro,
                       ISNULL(NULLIF(LTRIM(RTRIM(uc.Nombre)), N''), ISNULL(uc.Usuario, N'')) AS Cancelo
                FROM dbo.DocumentosProduccion d
                LEFT JOIN dbo.Usuarios u  ON u.IdUsuario  = d.IdUsuario
                LEFT JOIN dbo.Usuarios uc ON uc.IdUsuario = d.IdUsuarioCancela
                WHERE d.IdDocumentoProduccion = @id", cnn, trx))
        {
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
            using var r = cmd.ExecuteReader();
            if (!r.Read())
            {
                // A missing document throws InvalidOperationException here, while cancellation
                // uses NegativaProduccionException.
                throw new InvalidOperationException($"El documento de producción {idDocumento} no existe.");
            }

            folio = r["Folio"]?.ToString() ?? "";
            fecha = Convert.ToDateTime(r["Fecha"]);
            estado = r["Estado"]?.ToString() ?? "";
            idTienda = r["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(r["IdTienda"]);
            idCaja = r["IdCaja"] == DBNull.Value ? null : Convert.ToInt32(r["IdCaja"]);
            almIns = Convert.ToInt32(r["IdAlmacenInsumos"]);
            almPT = Convert.ToInt32(r["IdAlmacenPT"]);
            observaciones = r["Observaciones"]?.ToString() ?? "";
            fechaCancelacion = r["FechaCancelacion"] == DBNull.Value ? null : Convert.ToDateTime(r["FechaCancelacion"]);
            motivo = r["Motivo"]?.ToString() ?? "";
            elaboro = r["Elaboro"]?.ToString() ?? "";
            cancelo = r["Cancelo"]?.ToString() ?? "";
        }

        // Si la caja ya no está en el catálogo de cajas, se dice con su clave.
        string caja = "";
        // A failed catalog lookup is an error. A lookup that succeeds but finds no box shows the
        // box by its id.
        if (idCaja is int idc)
        {
            var c = IxriZo.Cajas.CatalogoCajas.Buscar(cnn, trx, idc, out var errBuscar);
            if (errBuscar)
            {
                throw new InvalidOperationException($"No se pudo leer la caja del documento {folio}.");
            }
            caja = c?.Nombre ?? $"Caja con clave {idc} (ya no está en el catálogo de cajas)";
        }

        var productos = LeerProductos(cnn, trx, idDocumento);

        return new DocumentoProduccionDetalle
        {
            IdDocumento = idDocumento,
            Folio = folio,
            Fecha = fecha,
            Estado = estado,
            Tienda = idTienda is int idt ? NombreTienda(cnn, trx, idt) : "",
            Caja = caja,
            AlmacenInsumos = RotuloAlmacen(cnn, trx, almIns),
            AlmacenPT = RotuloAlmacen(cnn, trx, almPT),
            Elaboro = elaboro,
            Observaciones = observaciones,
            FechaCancelacion = fechaCancelacion,
            CanceloPor = cancelo,
            MotivoCancelacion = motivo,
            Productos = productos
        };
    }

    private static IReadOnlyList<ProductoDocumento> LeerProductos(SqlConnection cnn, SqlTransaction? trx, int idDocumento)
    {
        var (expresionUnidad, joinUnidad) = ExpresionUnidad(cnn, trx, "a", "upt");

        // La caducidad vive en los lotes que la orden generó al guardarla; en el documento se muestra la más
        // avanzada del producto. Si OrdenProduccionResultados o el enlace al lote todavía no existen, la
        // columna queda vacía.
        var lotes = ColumnaExiste(cnn, trx, "OrdenProduccionResultados", "IdLoteGenerado")
                    && ColumnaExiste(cnn, trx, "Lotes", "IdLote")
                    && ColumnaExiste(cnn, trx, "Lotes", "FechaCaducidad")
            ? @"(SELECT MAX(l.FechaCaducidad) FROM dbo.OrdenProduccionResultados x JOIN dbo.Lotes l ON l.IdLote = x.IdLoteGenerado
                     WHERE x.IdOrden = o.IdOrden AND ISNULL(x.Tipo, N'PT') = N'PT')"
            : "CAST(NULL AS DATETIME)";

        // La cantidad es la producida, o la planeada si la orden todavía no registra producción; el costo es
        // el unitario del resultado de producto terminado.
        var expresionNombre = ExpresionNombre(cnn, trx, "a");
        // The quantity shown is the produced one when it is positive, otherwise the planned one.
        // Cost is the highest unit cost among the PT results.
        var renglones = new List<(int IdOrden, string Folio, int IdArticulo, string Clave, string Nombre, string Unidad,
            decimal Cantidad, decimal Costo, DateTime? Caducidad)>();
        using (var cmd = new SqlCommand($@"
                SELECT o.IdOrden, o.Folio, o.IdArticuloPT,
                       CASE WHEN ISNULL(o.CantidadProducida, 0) > 0 THEN o.CantidadProducida ELSE ISNULL(o.CantidadPlaneada, 0) END AS Cantidad,
                       ISNULL(a.Clave, N'') AS Clave, {expresionNombre} AS Nombre, {expresionUnidad} AS Unidad,
                       ISNULL((SELECT MAX(x.CostoUnitario) FROM dbo.OrdenProduccionResultados x
                               WHERE x.IdOrden = o.IdOrden AND ISNULL(x.Tipo, N'PT') = N'PT'), 0) AS Costo,
                       {lotes} AS Caducidad
                FROM dbo.OrdenesProduccion o
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT{joinUnidad}
                WHERE o.IdDocumentoProduccion = @id
                ORDER BY o.IdOrden", cnn, trx))
        {
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                renglones.Add((
                    Convert.ToInt32(r["IdOrden"]),
                    r["Folio"]?.ToString() ?? "",
                    Convert.ToInt32(r["IdArticuloPT"]),
                    r["Clave"]?.ToString() ?? "",
                    r["Nombre"]?.ToString() ?? "",
                    r["Unidad"]?.ToString() ?? "",
                    Convert.ToDecimal(r["Cantidad"]),
                    Convert.ToDecimal(r["Costo"]),
                    r["Caducidad"] == DBNull.Value ? null : Convert.ToDateTime(r["Caducidad"])));
            }
        }

        // Each query gets its own unit alias. Inputs are joined through OrdenesProduccion so that
        // only orders of this document are read.
        var (exprUnidadI, joinUnidadI) = ExpresionUnidad(cnn, trx, "a", "ui");
        var insumos = new Dictionary<int, List<InsumoDocumento>>();
        using (var cmd = new SqlCommand($@"
                SELECT i.IdOrden, i.IdArticuloInsumo, ISNULL(a.Clave, N'') AS Clave, {expresionNombre} AS Nombre, {exprUnidadI} AS Unidad,
                       ISNULL(i.CantidadConsumida, 0) AS Cantidad, ISNULL(i.CostoUnitario, 0) AS CostoUnitario, ISNULL(i.CostoTotal, 0) AS CostoTotal
                FROM dbo.OrdenProduccionInsumos i
                JOIN dbo.OrdenesProduccion o ON o.IdOrden = i.IdOrden
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = i.IdArticuloInsumo{joinUnidadI}
                WHERE o.IdDocumentoProduccion = @id
                ORDER BY i.IdOrden, i.IdArticuloInsumo", cnn, trx))
        {
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idDocumento;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var o = Convert.ToInt32(r["IdOrden"]);
                // Inputs are grouped by order. An order with no input rows gets an empty list,
                // never null.
                if (!insumos.TryGetValue(o, out var l))
                {
                    insumos[o] = l = new List<InsumoDocumento>();
                }

                l.Add(new InsumoDocumento(
                    Convert.ToInt32(r["IdArticuloInsumo"]),
                    r["Clave"]?.ToString() ?? "",
                    r["Nombre"]?.ToString() ?? "",
                    r["Unidad"]?.ToString() ?? "",
                    Convert.ToDecimal(r["Cantidad"]),
                    Convert.ToDecimal(r["CostoUnitario"]),
                    Convert.ToDecimal(r["CostoTotal"])));
            }
        }

        return renglones.Select(o => new ProductoDocumento(
            o.Folio, o.IdArticulo, o.Clave, o.Nombre, o.Unidad,
            o.Cantidad, o.Costo, o.Caducidad,
            insumos.TryGetValue(o.IdOrden, out var l) ? l : new List<InsumoDocumento>())).ToList();
    }

    /// <summary>
    /// Una base que todavía no tiene la tabla del documento avisa para que se actualice, en vez de fallar
    /// con un error raro.
    /// </summary>
    private static void ExigirEsquema(SqlConnection cnn, SqlTransaction? trx)
    {
        // The result is cached under the given key by EsquemaSabido. The query requires both the
        // table and the link column on OrdenesProduccion.
        if (!IxriZo.Helpers.EsquemaSabido.Si(cnn, trx,
                "DocumentosProduccion+OrdenesProduccion.IdDocumentoProduccion",
                @"
                SELECT CASE WHEN OBJECT_ID(N'dbo.DocumentosProduccion', N'U') IS NOT NULL
                             AND COL_LENGTH('dbo.OrdenesProduccion', 'IdDocumentoProduccion') IS NOT NULL THEN 1 ELSE 0 END"))
        {
            throw new NegativaProduccionException(
                "Esta base todavía no tiene el documento de producción: aplique las migraciones (Administración → Verificar y reparar tablas) y vuelva a intentarlo.");
        }
    }

    /// <summary>
    /// Si la tabla tiene la columna.
    /// </summary>
    private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        return IxriZo.Helpers.EsquemaSabido.Columna(cnn, trx, tabla, columna);
    }

    // El nombre del artículo, con la descripción de respaldo si la tabla la tiene.
    private static string ExpresionNombre(SqlConnection cnn, SqlTransaction? trx, string alias)
    {
        // Without a Descripcion column only Nombre is used. With it, an empty Nombre falls back to
        // Descripcion.
        if (!ColumnaExiste(cnn, trx, "Articulos", "Descripcion"))
        {
            return "ISNULL(" + alias + ".Nombre, N'')";
        }

        return $"ISNULL(NULLIF({alias}.Nombre, N''), ISNULL({alias}.Descripcion, N''))";
    }

    /// <summary>
    /// La expresión de la unidad del artículo y su JOIN, armados sobre las columnas que existen: la
    /// abreviatura si la hay, si no el nombre; sin unidades, texto vacío y sin JOIN.
    /// </summary>
    internal static (string Expresion, string Join) ExpresionUnidad(
        SqlConnection cnn, SqlTransaction? trx, string aliasArticulo, string aliasUnidad)
    {
        // Without a unit link on either side, an empty typed text with no JOIN is returned.
        // Callers can splice both pieces unconditionally.
        if (!ColumnaExiste(cnn, trx, "Articulos", "IdUnidad")
            || !ColumnaExiste(cnn, trx, "Unidades", "IdUnidad"))
        {
            return ("CAST(N'' AS NVARCHAR(50))", "");
        }

        var abreviatura = ColumnaExiste(cnn, trx, "Unidades", "Abreviatura");
        var nombre = ColumnaExiste(cnn, trx, "Unidades", "Nombre");
        // The abbreviation is preferred and the name is the fallback. Whichever columns are
        // missing are left out of the expression.
        var expresion = abreviatura && nombre
            ? $"ISNULL(NULLIF(LTRIM(RTRIM({aliasUnidad}.Abreviatura)), N''), ISNULL({aliasUnidad}.Nombre, N''))"
            : abreviatura
                ? $"ISNULL({aliasUnidad}.Abreviatura, N'')"
                : nombre
                    ? $"ISNULL({aliasUnidad}.Nombre, N'')"
                    : "CAST(N'' AS NVARCHAR(50))";
        // The JOIN text begins with a newline because callers append it directly after the
        // Articulos table alias.
        var join = $"\n                LEFT JOIN dbo.Unidades {aliasUnidad} ON {aliasUnidad}.IdUnidad = {aliasArticulo}.IdUnidad";
        return (expresion, join);
    }

    private static HashSet<int> ProductosTerminados(SqlConnection cnn, SqlTransaction? trx, IReadOnlyList<int> ids)
    {
        var ok = new HashSet<int>();
        // An empty id list, or a missing flag column, returns an empty set. Preparar then treats
        // every product as not finished.
        if (ids.Count == 0 || !ColumnaExiste(cnn, trx, "Articulos", "EsCompuesto")
            || !ColumnaExiste(cnn, trx, "Articulos", "EsProductoTerminado"))
        {
            return ok;
        }

        using var cmd = new SqlCommand("", cnn, trx);
        for (var i = 0; i < ids.Count; i++)
        {
            // One parameter per id keeps the IN list parameterized. A very large document could
            // reach the SQL Server parameter limit.
            cmd.Parameters.Add("@a" + i, System.Data.SqlDbType.Int).Value = ids[i];
        }

        cmd.CommandText = $@"
                SELECT IdArticulo FROM dbo.Articulos
                WHERE IdArticulo IN ({string.Join(", ", ids.Select((_, i) => "@a" + i))})
                  AND ISNULL(EsCompuesto, 0) = 1 AND ISNULL(EsProductoTerminado, 0) = 1";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            ok.Add(Convert.ToInt32(r[0]));
        }

        return ok;
    }

    private static Dictionary<int, (string Clave, string Nombre, string Unidad)> LeerArticulos(
        SqlConnection cnn, SqlTransaction? trx, IReadOnlyList<int> ids)
    {
        var fichas = new Dictionary<int, (string Clave, string Nombre, string Unidad)>();
        // No query runs for an empty list, since IN () would be invalid SQL.
        if (ids.Count == 0)
        {
            return fichas;
        }

        var (expresionUnidad, joinUnidad) = ExpresionUnidad(cnn, trx, "a", "u");

        using var cmd = new SqlCommand("", cnn, trx);
        for (var i = 0; i < ids.Count; i++)
        {
            cmd.Parameters.Add("@a" + i, System.Data.SqlDbType.Int).Value = ids[i];
        }

        cmd.CommandText = $@"
                SELECT a.IdArticulo, ISNULL(a.Clave, N'') AS Clave, {ExpresionNombre(cnn, trx, "a")} AS Nombre, {expresionUnidad} AS Unidad
                FROM dbo.Articulos a{joinUnidad}
                WHERE a.IdArticulo IN ({string.Join(", ", ids.Select((_, i) => "@a" + i))})";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            fichas[Convert.ToInt32(r["IdArticulo"])] = (
                r["Clave"]?.ToString() ?? "", r["Nombre"]?.ToString() ?? "", r["Unidad"]?.ToString() ?? "");
        }

        return fichas;
    }

    // La existencia de cada insumo en el almacén, sumada sobre Existencias; sin renglones cuenta como cero.
    // Fuera de una transacción, si la lectura falla, «Hay» y «Queda» se dejan en blanco con un aviso.
    private static Dictionary<int, ExistenciaInsumo> LeerExistencias(
        SqlConnection cnn, SqlTransaction? trx, int idAlmacen, IReadOnlyList<int> ids,
        List<string> avisos)
    {
        var salida = new Dictionary<int, ExistenciaInsumo>();
        if (ids.Count == 0)
        {
            return salida;
        }

        // Every id starts at zero, so an article with no Existencias rows in this warehouse counts
        // as zero stock.
        var hay = ids.ToDictionary(id => id, _ => (decimal?)0m);
        try
        {
            using var cmd = new SqlCommand("", cnn, trx);
            cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacen;
            for (var i = 0; i < ids.Count; i++)
            {
                cmd.Parameters.Add("@a" + i, System.Data.SqlDbType.Int).Value = ids[i];
            }

            cmd.CommandText = $@"
                    SELECT IdArticulo, ISNULL(SUM(Existencia), 0) AS Hay
                    FROM dbo.Existencias
                    WHERE IdAlmacen = @alm AND IdArticulo IN ({string.Join(", ", ids.Select((_, i) => "@a" + i))})
                    GROUP BY IdArticulo";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                hay[Convert.ToInt32(r["IdArticulo"])] = Convert.ToDecimal(r["Hay"]);
            }
        }
        catch (Exception ex) when (trx is null)
        {
            AppLogger.Warn($"[DocumentoProduccion] no se pudo leer la existencia del almacén {idAlmacen}: {ex.Message}");
            foreach (var id in ids)
            {
                hay[id] = null;
            }
            avisos.Add("No se pudo leer la existencia del almacén de insumos: «Hay» y «Queda» se dejan en blanco y al guardar se vuelve a revisar. " + IxriZo.Diagnostico.ErroresUi.MotivoLegible(ex));
        }

        foreach (var id in ids)
        {
            salida[id] = new ExistenciaInsumo(
                id, hay[id],
                ExistenciaSalidaConfig.Decidir(id, Core.Inventario.MomentoSalida.ConsumoOcurrido).Exige);
        }

        return salida;
    }

    private static string NombreTienda(SqlConnection cnn, SqlTransaction? trx, int idTienda)
    {
        // Without the expected store columns the id is shown. A store row that is missing, or has
        // a blank name, is labeled as no longer in the catalog.
        if (!ColumnaExiste(cnn, trx, "Tiendas", "IdTienda") || !ColumnaExiste(cnn, trx, "Tiendas", "Nombre"))
        {
            return $"Tienda {idTienda}";
        }

        using var cmd = new SqlCommand("SELECT Nombre FROM dbo.Tiendas WHERE IdTienda = @t", cnn, trx);
        cmd.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = idTienda;
        var nombre = (cmd.ExecuteScalar() is object o && o != DBNull.Value ? o.ToString() : "")?.Trim() ?? "";
        return nombre.Length > 0 ? nombre : $"Tienda {idTienda} (ya no está en el catálogo de tiendas)";
    }

    private static string RotuloAlmacen(SqlConnection cnn, SqlTransaction? trx, int idAlmacen)
    {
        // The warehouse table and its columns are discovered at runtime. Names are bracketed
        // because they come from the schema and not from input.
        var (tablaAlmacen, pk, campoDescripcion, _) = IxriZo.Cajas.CatalogoCajas.SondearAlmacenes(cnn, trx);
        if (tablaAlmacen is null || pk is null)
        {
            return $"Almacén {idAlmacen}";
        }

        // La clave y la descripción solo entran si la tabla de almacenes las tiene.
        var hayClave = ColumnaExiste(cnn, trx, tablaAlmacen, "Clave");
        var exprClave = hayClave ? "ISNULL(CAST(Clave AS NVARCHAR(100)), N'')" : "N''";
        // A description column that is itself Clave is not used, so the label does not repeat the
        // key twice.
        var exprTexto = campoDescripcion is not null
                        && !string.Equals(campoDescripcion, "Clave", StringComparison.OrdinalIgnoreCase)
            ? "ISNULL(CAST([" + campoDescripcion + "] AS NVARCHAR(200)), N'')"
            : "N''";
        using var cmd = new SqlCommand(
            $"SELECT {exprClave} AS Clave, {exprTexto} AS Texto FROM dbo.[{tablaAlmacen}] WHERE [{pk}] = @id", cnn, trx);
        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idAlmacen;
        using var r = cmd.ExecuteReader();
        // A warehouse id with no row is labeled as removed from the catalog.
        if (!r.Read())
        {
            return $"Almacén {idAlmacen} (ya no está en el catálogo de almacenes)";
        }

        var rotulo = ProduccionOrdenService.Rotulo(r["Clave"]?.ToString(), r["Texto"]?.ToString(), " · ");
        return rotulo.Length > 0 ? rotulo : $"Almacén {idAlmacen}";
    }
}
