using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxriZo.Core.Plataformas
{
    // ========================================================================
    // Menú completo para Deliverect — PARTE 1: ARMADO
    //
    // Pasivo y sin I/O: del catálogo del POS arma el menú de modelo plano de
    // Deliverect. Contiene los platillos, los grupos Quitar/Agregar y las
    // ranuras de kit. Cada modificador entra como producto hoja.
    //
    // Reglas:
    //   - Sin precio en la lista de la tienda, el platillo se queda fuera: no se
    //     publica en cero.
    //   - Modificadores inactivos o sin nombre quedan fuera.
    //   - Quitar siempre gratis: solo el modificador de cobro lleva precio.
    //   - Un modificador en dos platillos se declara UNA vez. Su tasa de
    //     impuesto es la mayor de los platillos que lo usan.
    //   - Tasa de impuesto: decimal(5,4) en el POS → entero ×100 000 en el menú.
    // ========================================================================

    public static class MenuDeliverect
    {
        /// <summary>Tipo de producto de platillo y de opción de kit.</summary>
        public const int TipoProducto = 1;
        /// <summary>Tipo de producto de modificador.</summary>
        public const int TipoModificador = 2;
        /// <summary>Tipo de producto de grupo Quitar/Agregar y de ranura de kit.</summary>
        public const int TipoGrupo = 3;
        /// <summary>Tipo de producto de platillo kit.</summary>
        public const int TipoBundle = 4;

        private const byte ModificadorQuitar = 1;
        private const byte ModificadorCambio = 2;
        private const byte ModificadorCobro = 3;

        /// <summary>
        /// Clave del nivel de precio de una plataforma: «P» seguida de su id.
        /// </summary>
        public static string NivelDe(int idPlataforma) =>
            "P" + idPlataforma.ToString(CultureInfo.InvariantCulture);

        /// <summary>Pesos (decimal) → centavos (long), redondeo alejado de cero.</summary>
        public static long Centavos(decimal pesos) =>
            (long)Math.Round(pesos * 100m, 0, MidpointRounding.AwayFromZero);

        /// <summary>Fracción (decimal(5,4), 0.16 → 16000) → entero ×100 000 (int).</summary>
        public static int Tasa(decimal fraccion) =>
            (int)Math.Round(fraccion * 100_000m, 0, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Arma el menú de modelo plano: platillos, grupos Quitar/Agregar,
        /// ranuras de kit y cada modificador como producto hoja.
        /// Un modificador puede compartirse entre platillos.
        /// Puro: lee las listas, no toca disco ni red.
        /// </summary>
        public static MenuArmado Armar(
            IEnumerable<MenuPlatillo> platillos,
            IEnumerable<MenuModificador> modificadores,
            IEnumerable<MenuCategoria> categorias,
            IEnumerable<MenuNivelPrecio> niveles)
        {
            var advertencias = new List<string>();
            var notas = new List<string>();
            var productos = new Dictionary<string, ProductoDeliverect>(StringComparer.Ordinal);
            // Duplicate ids keep the first occurrence, so lookups below never throw on repeated
            // keys.
            var porId = (modificadores ?? Array.Empty<MenuModificador>())
                .GroupBy(m => m.IdModificador).ToDictionary(g => g.Key, g => g.First());
            var categoriasPorId = (categorias ?? Array.Empty<MenuCategoria>())
                .GroupBy(c => c.IdCategoria).ToDictionary(g => g.Key, g => g.First());
            // One price level per platform, ordered by id, so the JSON output is stable between
            // runs.
            var listas = (niveles ?? Array.Empty<MenuNivelPrecio>())
                .GroupBy(n => n.IdPlataforma).Select(g => g.First()).OrderBy(n => n.IdPlataforma).ToList();
            var usadas = new SortedDictionary<int, MenuCategoria>();
            var tasaPorModificador = new Dictionary<int, HashSet<int>>();

            // Processing in article order keeps "first wins" for clashing kit keys deterministic.
            foreach (var platillo in (platillos ?? Array.Empty<MenuPlatillo>()).OrderBy(p => p.IdArticulo))
            {
                var nombre = (platillo.Nombre ?? string.Empty).Trim();
                if (platillo.IdArticulo <= 0) { advertencias.Add($"Un platillo sin clave («{nombre}»)."); continue; }
                if (nombre.Length == 0) { advertencias.Add($"El artículo {platillo.IdArticulo} no tiene nombre."); continue; }
                // A missing or non-positive price excludes the dish rather than publishing it at
                // zero.
                if (platillo.Precio is not decimal precio || precio <= 0m)
                {
                    advertencias.Add($"«{nombre}» ({platillo.IdArticulo}) no tiene precio en la lista de la tienda: no se publica en cero.");
                    continue;
                }
                // Rates must lie in [0, 1) so Tasa stays within int and a valid percentage.
                // Example: 0.16 → 16000.
                if (platillo.TasaImpuesto < 0m || platillo.TasaImpuesto >= 1m)
                { advertencias.Add($"«{nombre}» ({platillo.IdArticulo}) tiene una tasa de impuesto que no se puede declarar ({platillo.TasaImpuesto})."); continue; }

                var tasaPlatillo = Tasa(platillo.TasaImpuesto);

                // Kits: cada ranura es un grupo; cada opción es el artículo
                // con el cargo más bajo entre sus repeticiones.
                var gruposHoja = new List<string>();
                var gruposProducto = new List<ProductoDeliverect>();
                if (platillo.EsKit)
                {
                    if (platillo.Ranuras.Count == 0)
                    { advertencias.Add($"El kit «{nombre}» ({platillo.IdArticulo}) no tiene ranuras: no se publica."); continue; }
                    var kitListo = true;
                    foreach (var ranura in platillo.Ranuras.OrderBy(r => r.IdKitSlot))
                    {
                        // Options with no id or a negative charge are dropped; repeats of one
                        // article keep the lowest charge. Example: charges 15 and 10 for article
                        // 42 → one option at 1000 centavos.
                        var opciones = ranura.Opciones.Where(o => o.IdArticulo > 0 && o.Cargo >= 0m)
                            .GroupBy(o => o.IdArticulo).Select(g => g.OrderBy(o => o.Cargo).First())
                            .OrderBy(o => o.IdArticulo).ToList();
                        // One empty or zero-quantity slot rejects the whole kit, and its already
                        // built options are discarded with it.
                        if (opciones.Count == 0 || ranura.Cantidad <= 0)
                        {
                            advertencias.Add($"El kit «{nombre}» ({platillo.IdArticulo}) tiene la ranura «{ranura.Etiqueta}» sin opciones: no se publica.");
                            kitListo = false; break;
                        }
                        var plusOpciones = new List<string>();
                        foreach (var o in opciones)
                        {
                            var plu = PluDeliverect.OpcionKit(ranura.IdKitSlot, o.IdArticulo);
                            plusOpciones.Add(plu);
                            gruposProducto.Add(new ProductoDeliverect(TipoProducto,
                                plu, (o.Nombre ?? string.Empty).Trim(), Centavos(o.Cargo),
                                tasaPlatillo, Array.Empty<string>(), Array.Empty<string>(), new Dictionary<string, long>(),
                                null, null, null));
                        }
                        var plu2 = PluDeliverect.RanuraKit(ranura.IdKitSlot);
                        gruposProducto.Add(new ProductoDeliverect(TipoGrupo, plu2,
                            string.IsNullOrWhiteSpace(ranura.Etiqueta) ? "Elija" : ranura.Etiqueta.Trim(), 0,
                            tasaPlatillo, Array.Empty<string>(), plusOpciones, new Dictionary<string, long>(),
                            ranura.Obligatoria ? ranura.Cantidad : 0,
                            ranura.Cantidad, ranura.Cantidad));
                        gruposHoja.Add(plu2);
                    }
                    // Skipping here happens before any product is stored, so a rejected kit leaves
                    // nothing behind.
                    if (!kitListo) continue;
                }

                // Modificadores del platillo, en orden de clave: los de quitar
                // van al grupo Quitar; los de cambio y cobro, al grupo Agregar.
                var quitar = new List<string>();
                var agregar = new List<string>();
                // Distinct prevents a modifier from appearing twice in the same group.
                foreach (var idMod in platillo.Modificadores.Distinct().OrderBy(x => x))
                {
                    if (!porId.TryGetValue(idMod, out var mod) || !mod.Activo || string.IsNullOrWhiteSpace(mod.Nombre)) continue;
                    // Other modifier types are ignored and never reach the menu.
                    if (mod.Tipo is ModificadorQuitar or ModificadorCambio or ModificadorCobro)
                    {
                        // A charge modifier without price is still published, at $0.00, with a
                        // note.
                        if (mod.Tipo == ModificadorCobro && mod.PrecioExtra <= 0m)
                        {
                            // Modificador de cobro sin precio: se publica en $0.00 y se avisa.
                            notas.Add($"El modificador «{mod.Nombre.Trim()}» cobra y no tiene precio: sale en $0.00.");
                        }
                        var idGrupo = PluDeliverect.Modificador(mod.IdModificador);
                        (mod.Tipo == ModificadorQuitar ? quitar : agregar).Add(idGrupo);
                        // Rates are gathered across all dishes, so a shared modifier is declared
                        // once after the loop instead of per dish.
                        if (!tasaPorModificador.TryGetValue(mod.IdModificador, out var tasas)) tasaPorModificador[mod.IdModificador] = tasas = new HashSet<int>();
                        tasas.Add(tasaPlatillo);
                    }
                }
                if (quitar.Count > 0)
                {
                    var plu = PluDeliverect.GrupoQuitar(platillo.IdArticulo);
                    productos[plu] = new ProductoDeliverect(TipoGrupo, plu, "Quitar", 0, tasaPlatillo, Array.Empty<string>(),
                        quitar, new Dictionary<string, long>(), 0, quitar.Count, 1);
                    gruposHoja.Add(plu);
                }
                if (agregar.Count > 0)
                {
                    var plu = PluDeliverect.GrupoAgregar(platillo.IdArticulo);
                    productos[plu] = new ProductoDeliverect(TipoGrupo, plu, "Agregar", 0, tasaPlatillo, Array.Empty<string>(),
                        agregar, new Dictionary<string, long>(), 0, agregar.Count, 1);
                    gruposHoja.Add(plu);
                }
                foreach (var grupoProducto in gruposProducto)
                {
                    // Si una clave de kit ya existe con otro contenido, se
                    // publica la primera.
                    if (productos.TryGetValue(grupoProducto.Plu, out var previo) && previo != grupoProducto)
                        notas.Add("El código " + grupoProducto.Plu + " se arma dos veces; se publica el primero.");
                    else
                        productos[grupoProducto.Plu] = grupoProducto;
                }
                var precios = new SortedDictionary<string, long>(StringComparer.Ordinal);
                foreach (var lista in listas)
                {
                    decimal precioLista;
                    // A platform price applies only when present and above zero; otherwise the
                    // store price is used. Example: store 89.50, platform missing or 0 → level
                    // "P7" gets 8950 centavos.
                    precioLista = platillo.PreciosPorPlataforma.TryGetValue(lista.IdPlataforma, out var espec)
                        && espec > 0m
                        ? espec
                        : precio;
                    precios[NivelDe(lista.IdPlataforma)] = Centavos(precioLista);
                }
                var categoriasProducto = new List<string>();
                // A dish with no category, or one whose id is unknown, is published without
                // categories; only referenced categories are emitted.
                if (platillo.IdCategoria is int idCategoria && categoriasPorId.TryGetValue(idCategoria, out var categoria))
                {
                    usadas[idCategoria] = categoria;
                    categoriasProducto.Add(idCategoria.ToString(CultureInfo.InvariantCulture));
                }
                else notas.Add($"«{nombre}» ({platillo.IdArticulo}) no tiene categoría: se publica sin categoría.");

                var pluPlatillo = PluDeliverect.Articulo(platillo.IdArticulo);
                // Kits are published as bundle type; their subproducts are slot groups followed by
                // the Remove and Add groups.
                productos[pluPlatillo] = new ProductoDeliverect(platillo.EsKit ? TipoBundle : TipoProducto, pluPlatillo,
                    nombre, Centavos(precio), tasaPlatillo, categoriasProducto, gruposHoja, precios);
            }

            // Cada modificador usado se declara una vez; su tasa es la mayor de
            // los platillos que lo usan. Los que ningún platillo usa no entran.
            foreach (var (idMod, tasas) in tasaPorModificador.OrderBy(t => t.Key))
            {
                // Every key here was added after a successful lookup in porId, so this indexer
                // cannot miss.
                var mod = porId[idMod];
                if (tasas.Count > 1) notas.Add($"El modificador «{mod.Nombre.Trim()}» lo usan platillos con tasas distintas; se declara la mayor.");
                var plu = PluDeliverect.Modificador(idMod);
                // Only charge modifiers carry a price, clamped at zero so a negative extra becomes
                // 0; remove and swap modifiers are always declared at 0.
                productos[plu] = new ProductoDeliverect(TipoModificador, plu, mod.Nombre.Trim(), mod.Tipo == ModificadorCobro ? Centavos(Math.Max(0m, mod.PrecioExtra)) : 0,
                    tasas.Max(), Array.Empty<string>(), Array.Empty<string>(), new Dictionary<string, long>(),
                    null, null, null);
            }

            // Checks the decoded PLU type so modifiers and groups alone do not count as
            // publishable dishes.
            if (!productos.Values.Any(p => PluDeliverect.Interpretar(p.Plu).Tipo == TipoPlu.Articulo))
                notas.Add("No hay ningún platillo que publicar: marque los artículos como platillo y deles precio en la lista de la tienda.");

            return new MenuArmado(
                productos.Values.OrderBy(p => p.TipoProducto).ThenBy(p => p.Plu, StringComparer.Ordinal).ToList(),
                usadas.Values.ToList(),
                listas,
                advertencias,
                notas.Distinct().ToList());
        }

        // ---------------------- Parte 2: JSON del menú -----------------------

        public static string Json(MenuArmado menu, string idCuenta, string idUbicacion)
        {
            if (menu is null) throw new ArgumentNullException(nameof(menu));
            var productos = new JsonArray();
            foreach (var p in menu.Productos)
            {
                var o = new JsonObject
                {
                    ["productType"] = p.TipoProducto, ["plu"] = p.Plu, ["name"] = p.Nombre,
                    ["price"] = p.Precio, ["deliveryTax"] = p.Impuesto, ["takeawayTax"] = p.Impuesto, ["eatInTax"] = p.Impuesto,
                };
                // Empty collections are omitted rather than written as empty arrays or objects.
                if (p.Categorias.Count > 0) o["posCategoryIds"] = new JsonArray(p.Categorias.Select(c => (JsonNode?)c).ToArray());
                if (p.Subproductos.Count > 0) o["subProducts"] = new JsonArray(p.Subproductos.Select(c => (JsonNode?)c).ToArray());
                if (p.NivelesPrecio.Count > 0)
                {
                    var niveles = new JsonObject();
                    foreach (var (pos, precio) in p.NivelesPrecio) niveles[pos] = precio;
                    o["priceLevels"] = niveles;
                }
                // min, max and multiMax are written only for groups; leaves and dishes carry null.
                if (p.Minimo is int min) o["min"] = min;
                if (p.Maximo is int max) o["max"] = max;
                if (p.MaximoPorOpcion is int maxPorOpcion) o["multiMax"] = maxPorOpcion;
                productos.Add(o);
            }
            var categorias = new JsonArray(menu.Categorias.Select(c => (JsonNode?)new JsonObject
            {
                ["name"] = c.Nombre.Trim(), ["posCategoryId"] = c.IdCategoria.ToString(CultureInfo.InvariantCulture),
            }).ToArray());
            var root = new JsonObject
            {
                ["accountId"] = idCuenta ?? string.Empty, ["locationId"] = idUbicacion ?? string.Empty,
                ["products"] = productos, ["categories"] = categorias,
            };
            // Level keys here use NivelDe, matching the per-product priceLevels keys built in
            // Armar.
            if (menu.Niveles.Count > 0)
                root["priceLevels"] = new JsonArray(menu.Niveles.Select(n => (JsonNode?)new JsonObject
                {
                    ["name"] = n.Nombre.Trim(), ["posId"] = NivelDe(n.IdPlataforma),
                }).ToArray());
            return root.ToJsonString();
        }
    }
}
