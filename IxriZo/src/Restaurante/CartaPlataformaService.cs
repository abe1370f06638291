/*
 * Builds a store's dish menu from the POS database and queues it, as one JSON row per registered
 * Deliverect link, in PlataformaCartas. Armar first probes which optional tables and columns exist
 * and adapts its SQL to them. It then reads dishes, delivery platforms with their price lists,
 * kits, tax data and modifiers, works out net prices and hands everything to MenuDeliverect.Armar.
 * Publicar runs PublicarEnTx inside one transaction, and PublicarEnTx checks the schema, the
 * links, list pauses and the dish count before inserting. The remaining public methods read or
 * stamp state on PlataformaEnlaces, and the internal helpers take an optional transaction so their
 * reads can join one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Consultas;
using IxriZo.Core.Plataformas;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    // Arma la carta de platillos de esta sucursal y la deja encolada para Deliverect.
    public sealed class CartaPlataformaService
    {
        /// <summary>
        /// Every PlataformaEnlaces query in this class filters on this provider value, so only
        /// Deliverect links are read, stamped or sent a menu.
        /// </summary>
        public const string ProveedorDeliverect = "DELIVERECT";

        /// <summary>
        /// Armar asks this instance for each dish's register price and for its price on every
        /// active platform list.
        /// </summary>
        private readonly PrecioService _precios = new PrecioService();

        /// <summary>
        /// Publicar commits or rolls back based on Procede. Motivo is the message shown to the
        /// user. Carta is null when publication stops before the menu is built, and CartasGuardadas
        /// is the number of rows inserted, one per link.
        /// </summary>
        public sealed record ResultadoPublicacion(bool Procede, string Motivo, MenuArmado Carta, int CartasGuardadas);

        /// <summary>
        /// One entry of EstadoPorEnlace. The times are marked as UTC, and the card fields are null
        /// when the link has no card yet.
        /// </summary>
        public sealed record EstadoCarta(int IdEnlace, DateTime? GeneradaUtc, int Platillos, DateTime? EnviadaUtc,
            string? Resultado, string? Error, DateTime? SolicitadaUtc);

        // Arma la carta con fiscalidad, listas de precio, modificadores y kits; un
        // platillo sin precio va sin precio neto.
        public MenuArmado Armar(int idTienda, int idCaja)
        {
            // Runs without a transaction on a connection of its own, which is disposed when the
            // method returns.
            using var cnn = Abrir();
            return Armar(cnn, null, idTienda, idCaja);
        }

        /// <summary>
        /// Each optional piece of schema is probed before it is used, and a missing column is
        /// replaced by a constant in the SQL. This lets the same query run on databases that lack
        /// those columns.
        /// </summary>
        internal MenuArmado Armar(SqlConnection cnn, SqlTransaction? tx, int idTienda, int idCaja)
        {
            // Without the EsPlatillo column no article can be marked as a dish, so an empty menu
            // is returned and the query is never run.
            if (!ColumnaExiste(cnn, tx, "Articulos", "EsPlatillo"))
                return MenuDeliverect.Armar([], [], [], []);

            var conActivo = ColumnaExiste(cnn, tx, "Articulos", "Activo");
            var conKit = ColumnaExiste(cnn, tx, "Articulos", "EsKit");
            var conCategoria = ColumnaExiste(cnn, tx, "Articulos", "IdCategoria");
            var conTienda = TablaExiste(cnn, tx, "ArticulosTienda");

            var platillos = new List<(int Id, string Nombre, int? Categoria, bool Kit)>();
            // The SQL is interpolated only from fixed fragments chosen by the probes. The store id
            // is always added as @t, but the query refers to it only when the ArticulosTienda
            // predicate is included.
            using (var cmd = new SqlCommand($@"
SELECT a.IdArticulo, ISNULL(a.Nombre, N''), {(conCategoria ? "a.IdCategoria" : "CAST(NULL AS INT)")},
       {(conKit ? "CAST(ISNULL(a.EsKit, 0) AS BIT)" : "CAST(0 AS BIT)")}
  FROM dbo.Articulos a
 WHERE ISNULL(a.EsPlatillo, 0) = 1 {(conActivo ? "AND ISNULL(a.Activo, 1) = 1" : string.Empty)}{(conTienda ? " AND " + Core.Articulos.CatalogoTienda.PredicadoSql("a", "@t") : string.Empty)}
 ORDER BY a.IdArticulo", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@t", idTienda);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    platillos.Add((dr.GetInt32(0), dr.GetString(1), dr.IsDBNull(2) ? null : dr.GetInt32(2), dr.GetBoolean(3)));
            }

            // The platform list is read once here and reused for the list prices and for the price
            // levels passed at the end.
            var plataformas = LeerPlataformas(cnn, tx);
            // Only the ids of dishes flagged as kits are passed on. LeerKits returns an empty
            // dictionary when there are none or when the category column is missing.
            var kits = LeerKits(cnn, tx, platillos.Where(a => a.Kit).Select(a => a.Id).ToList(), conActivo, conKit, conCategoria);

            // Fiscalidad de UNA consulta por lote.
            var fiscal = new Dictionary<int, (decimal Iva, decimal Ieps, decimal Retencion, bool Explicito)>();
            // Tax data is requested only when there is at least one dish. With none, the
            // dictionary stays empty and every net price falls back to plain rounding.
            if (platillos.Count > 0)
            {
                using var cnn0 = Abrir();
                fiscal = PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn0, platillos.Select(a => a.Id).ToList(), false, null);
            }
            // Con fiscalidad explícita el precio ya es el final; si no, el neto se
            // deriva de la base con IVA, IEPS y retención.
            decimal Neto(int idArticulo, decimal baseSinImp) =>
                fiscal.TryGetValue(idArticulo, out var f)
                    ? (f.Explicito ? Math.Round(baseSinImp, 2, MidpointRounding.AwayFromZero)
                                   : Articulos.CalculosPrecio.NetoDesdeBase(baseSinImp, f.Iva, f.Ieps, f.Retencion))
                    : Math.Round(baseSinImp, 2, MidpointRounding.AwayFromZero);
            // El extra del modificador también es base; el neto se deriva de la
            // fiscalidad del artículo al que se aplica.
            decimal NetoMod(int idArticulo, decimal extraBase) =>
                fiscal.TryGetValue(idArticulo, out var f)
                    ? Articulos.CalculosPrecio.NetoDesdeBase(extraBase, f.Iva, f.Ieps, 0m)
                    : Math.Round(extraBase, 2, MidpointRounding.AwayFromZero);

            // Gives each dish its modifier ids, resolved from direct assignments, category
            // assignments and per-article exclusions.
            var modificadoresDeArticulo = LeerModificadoresPorArticulo(cnn, tx,
                platillos.Select(a => (a.Id, a.Categoria)).ToList());
            // Reads the whole modifier catalogue, including inactive entries. Every entry reaches
            // the menu carrying its Activo flag.
            var catalogoModificadores = LeerCatalogoModificadores(cnn, tx);
            var productos = new List<MenuPlatillo>();
            // Filled across the whole dish loop and read only after it, so each modifier ends up
            // with its highest net price.
            var precioMod = new Dictionary<int, decimal>();

            foreach (var p in platillos)
            {
                // A price of zero or less counts as no price, so neto stays null. Example: with a
                // base of 100 and explicit tax data the neto is 100.00. Without explicit data it
                // is NetoDesdeBase(100, Iva, Ieps, Retencion).
                var precio = _precios.ObtenerPrecio(p.Id, null, idCaja, idTienda);
                decimal? neto = precio > 0m ? Neto(p.Id, precio) : null;

                var preciosPlataforma = new Dictionary<int, decimal>();
                // Only platforms that have an active list assigned count. A list price of zero or
                // less leaves that platform out of the dish's dictionary.
                foreach (var pl in plataformas.Where(v => v.ListaPrecio is int && v.ListaActiva))
                {
                    var bruto = _precios.ObtenerPrecioDeLista(p.Id, pl.ListaPrecio!.Value);
                    if (bruto > 0m)
                        preciosPlataforma[pl.Id] = Neto(p.Id, bruto);
                }

                // Cada modificador con precio lleva el MAYOR de sus netos entre los
                // platillos que lo usan.
                var modIds = modificadoresDeArticulo.TryGetValue(p.Id, out var deArticulo) ? deArticulo : [];
                // Every id in modIds still goes into the dish, but only catalogued modifiers whose
                // Tipo is 3 add a price here.
                foreach (var idMod in modIds)
                {
                    if (!catalogoModificadores.TryGetValue(idMod, out var meta) || meta.Tipo != 3) continue;
                    var neta = NetoMod(p.Id, meta.Extra);
                    // Each dish's tax data can differ, so the same extra can give different nets.
                    // Example: dish A gives 11.60 and dish B gives 12.00, so the modifier keeps
                    // 12.00. NetoMod always passes zero retention.
                    precioMod[idMod] = precioMod.TryGetValue(idMod, out var previo) ? Math.Max(previo, neta) : neta;
                }

                var ranuras = new List<MenuRanura>();
                // Only kit dishes with configured slots get ranuras. An option's extra is taxed
                // with the kit dish's own tax data, and an option with no extra carries 0.
                if (p.Kit && kits.TryGetValue(p.Id, out var slots))
                    foreach (var slot in slots)
                        ranuras.Add(new MenuRanura(slot.IdKitSlot, slot.Etiqueta, slot.Cantidad, slot.Obligatoria,
                            slot.Opciones.Select(o => new MenuOpcionKit(o.IdArticulo, o.Nombre,
                                o.ExtraBase > 0m ? NetoMod(p.Id, o.ExtraBase) : 0m)).ToList()));

                // The dish's IVA rate from the tax data, or 0 when the dish has no tax entry.
                var impuestos = fiscal.TryGetValue(p.Id, out var fp) ? fp.Iva : 0m;
                productos.Add(new MenuPlatillo(p.Id, p.Nombre, p.Categoria, neto, impuestos,
                    preciosPlataforma, modIds, p.Kit, ranuras));
            }

            // Built after the loop so precioMod already holds the maximum for each modifier.
            // Modifiers with no computed price, such as non-type-3 ones, are listed at 0.
            var modificadores = catalogoModificadores
                .Select(k => new MenuModificador(k.Key, k.Value.Nombre, k.Value.Tipo,
                    precioMod.TryGetValue(k.Key, out var pm) ? pm : 0m, k.Value.Activo))
                .ToList();

            // Uses the same platform filter as the price loop, so every key in a dish's
            // preciosPlataforma has a matching price level.
            return MenuDeliverect.Armar(productos, modificadores, LeerCategorias(cnn, tx),
                plataformas.Where(p => p.ListaPrecio is int && p.ListaActiva)
                           .Select(p => new MenuNivelPrecio(p.Id, p.Nombre)));
        }

        // Arma la carta y la deja encolada en una sola transacción: si no procede,
        // no queda nada guardado.
        public ResultadoPublicacion Publicar(int idTienda, int idCaja, int? idUsuario, string origen)
        {
            // The connection and transaction are disposed when the method returns. Nothing is
            // committed except through the branch below.
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            try
            {
                var resultado = PublicarEnTx(cnn, tx, idTienda, idCaja, idUsuario, origen);
                // Every refusal in PublicarEnTx returns before any insert, so the rollback only
                // closes the transaction without changes.
                if (resultado.Procede)
                    tx.Commit();
                else
                    tx.Rollback();
                return resultado;
            }
            catch
            {
                // A failing rollback is ignored so that the original exception is rethrown
                // unchanged.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // La carta se encola en la misma base del POS (PlataformaCartas), una por
        // cada enlace registrado; de ahí el servicio central la manda a Deliverect.
        internal ResultadoPublicacion PublicarEnTx(SqlConnection cnn, SqlTransaction tx, int idTienda, int idCaja,
            int? idUsuario, string origen)
        {
            // The checks run in this order: schema, links, paused lists, then dish count. Every
            // refusal except the last returns with a null Carta.
            if (!EsquemaDisponible(cnn, tx))
                return new ResultadoPublicacion(false,
                    "Esta base todavía no tiene la actualización de la carta de plataformas.", null, 0);

            // Only active links with a non-empty external location count, because Deliverect must
            // already have registered them.
            var enlaces = EnlacesRegistrados(cnn, tx, idTienda);
            if (enlaces.Count == 0)
                return new ResultadoPublicacion(false,
                    "Esta sucursal no tiene un enlace activo que Deliverect ya haya registrado: genere el código en «Enlace con Deliverect» y tecléelo en Deliverect antes de publicar la carta.", null, 0);

            // Looks at platforms whose assigned list is inactive or no longer exists, passing each
            // platform name and list name. A non-null reason stops publication.
            var motivoPausa = Core.Restaurante.CanalesPedido.MotivoNoPublicarCarta(
                LeerPlataformas(cnn, tx).Where(p => p.ListaPrecio is int && !p.ListaActiva).Select(p => (p.Nombre, p.Lista)));
            if (motivoPausa != null)
                return new ResultadoPublicacion(false, motivoPausa, null, 0);

            // The menu is built on the same connection and transaction, so its reads take part in
            // the publication.
            var carta = Armar(cnn, tx, idTienda, idCaja);
            // A menu with no dishes is refused, and the built menu is still returned so that
            // Detalle can explain what was left out.
            if (carta.Platillos == 0)
                return new ResultadoPublicacion(false,
                    "No hay ningún platillo que publicar: Deliverect borraría la carta entera. Marque los artículos como platillo y deles precio en la lista de la tienda." + Detalle(carta), carta, 0);

            foreach (var enlace in enlaces)
            {
                // Inserts one row per link. Each body is rendered with that link's account and
                // location, so the JSON differs between links.
                using var ins = new SqlCommand(@"
INSERT INTO dbo.PlataformaCartas (IdEnlace, Origen, Cuerpo, Platillos, Omitidos, Avisos, IdUsuario, IdCaja)
VALUES (@e, @o, @c, @p, @om, @av, @u, @caja)", cnn, tx);
                ins.Parameters.AddWithValue("@e", enlace.IdEnlace);
                // Origen takes only two values: "Deliverect" when the text matches exactly with a
                // case-sensitive comparison, and "Caja" for anything else, null included.
                ins.Parameters.AddWithValue("@o", string.Equals(origen, "Deliverect", StringComparison.Ordinal) ? "Deliverect" : "Caja");
                ins.Parameters.AddWithValue("@c", MenuDeliverect.Json(carta, enlace.IdCuenta, enlace.IdUbicacion));
                ins.Parameters.AddWithValue("@p", carta.Platillos);
                // An empty list is stored as NULL, otherwise the items are joined with newlines.
                // The warnings below follow the same rule.
                ins.Parameters.AddWithValue("@om", carta.Omitidos.Count == 0 ? DBNull.Value : string.Join("\n", carta.Omitidos));
                ins.Parameters.AddWithValue("@av", carta.Avisos.Count == 0 ? DBNull.Value : string.Join("\n", carta.Avisos));
                ins.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
                ins.Parameters.AddWithValue("@caja", idCaja);
                ins.ExecuteNonQuery();
            }

            // The count is formatted with the invariant culture, and Detalle appends any omitted
            // items and warnings to the message.
            return new ResultadoPublicacion(true,
                "Carta lista con " + carta.Platillos.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " platillos; el servicio central la manda a Deliverect en unos segundos." + Detalle(carta), carta, enlaces.Count);
        }

        // La hora más reciente en que se pidió reenviar la carta de esta sucursal y
        // que ninguna carta generada después ha atendido todavía.
        public DateTime? CartaSolicitadaPendiente(int idTienda)
        {
            // Returns null both when the schema is missing and when no request is pending.
            using var cnn = Abrir();
            if (!EsquemaDisponible(cnn, null)) return null;
            // A request is pending only if it is newer than the latest card generated for that
            // link. A link with no cards is compared against 1900-01-01, so any request it has
            // counts. MAX takes the newest across the store's active links.
            using var cmd = new SqlCommand(@"
SELECT MAX(e.CartaSolicitadaUtc) FROM dbo.PlataformaEnlaces e
 WHERE e.Proveedor = @p AND e.IdTienda = @t AND e.Activo = 1 AND e.CartaSolicitadaUtc IS NOT NULL
   AND e.CartaSolicitadaUtc > ISNULL((SELECT MAX(c.GeneradaUtc) FROM dbo.PlataformaCartas c WHERE c.IdEnlace = e.IdEnlace), '19000101')", cnn);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            cmd.Parameters.AddWithValue("@t", idTienda);
            var v = cmd.ExecuteScalar();
            // The value is marked as UTC without converting it.
            return v is null or DBNull ? null : DateTime.SpecifyKind((DateTime)v, DateTimeKind.Utc);
        }

        // La caja marca en sus enlaces activos la hora en que se supo en línea.
        public void SellarCajaEnLinea(int idTienda)
        {
            using var cnn = Abrir();
            // Does nothing when the schema is missing.
            if (!EsquemaDisponible(cnn, null)) return;
            // The server's UTC clock supplies the time, so the register's clock plays no part.
            // Every active Deliverect link of the store gets the same stamp.
            using var cmd = new SqlCommand(
                "UPDATE dbo.PlataformaEnlaces SET CajaEnLineaUtc = SYSUTCDATETIME() WHERE Proveedor = @p AND IdTienda = @t AND Activo = 1", cnn);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            cmd.Parameters.AddWithValue("@t", idTienda);
            cmd.ExecuteNonQuery();
        }

        // El estado de la última carta de cada enlace activo.
        public IReadOnlyDictionary<int, EstadoCarta> EstadoPorEnlace()
        {
            var resultado = new Dictionary<int, EstadoCarta>();
            using var cnn = Abrir();
            // Returns an empty dictionary when the schema is missing. Entries are keyed by
            // IdEnlace.
            if (!EsquemaDisponible(cnn, null)) return resultado;
            // Covers every active Deliverect link with no store filter. OUTER APPLY keeps links
            // that have no cards, giving them null card fields and 0 dishes. The latest card is
            // the one with the highest IdCarta.
            using var cmd = new SqlCommand(@"
SELECT e.IdEnlace, c.GeneradaUtc, ISNULL(c.Platillos, 0), c.EnviadaUtc, c.Resultado, c.Error, e.CartaSolicitadaUtc
  FROM dbo.PlataformaEnlaces e
  OUTER APPLY (SELECT TOP (1) GeneradaUtc, Platillos, EnviadaUtc, Resultado, Error
                 FROM dbo.PlataformaCartas WHERE IdEnlace = e.IdEnlace ORDER BY IdCarta DESC) c
 WHERE e.Proveedor = @p AND e.Activo = 1", cnn);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                resultado[dr.GetInt32(0)] = new EstadoCarta(dr.GetInt32(0), Utc(dr, 1), dr.GetInt32(2), Utc(dr, 3),
                    dr.IsDBNull(4) ? null : dr.GetString(4), dr.IsDBNull(5) ? null : dr.GetString(5), Utc(dr, 6));
            return resultado;
        }

        internal sealed record EnlaceRegistrado(int IdEnlace, string IdCuenta, string IdUbicacion);

        /// <summary>
        /// Ordered by IdEnlace so links are inserted in a fixed order. A null account becomes an
        /// empty string, and the WHERE clause guarantees the location is non-empty.
        /// </summary>
        internal static IReadOnlyList<EnlaceRegistrado> EnlacesRegistrados(
            SqlConnection cnn, SqlTransaction? tx, int idTienda)
        {
            var lista = new List<EnlaceRegistrado>();
            using var cmd = new SqlCommand(@"
SELECT IdEnlace, ISNULL(IdCuentaExterna, N''), IdUbicacionExterna
  FROM dbo.PlataformaEnlaces
 WHERE Proveedor = @p AND IdTienda = @t AND Activo = 1 AND ISNULL(IdUbicacionExterna, N'') <> N''
 ORDER BY IdEnlace", cnn, tx);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            cmd.Parameters.AddWithValue("@t", idTienda);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new EnlaceRegistrado(dr.GetInt32(0), dr.GetString(1), dr.GetString(2)));
            return lista;
        }

        /// <summary>
        /// All three objects are required. If any is missing, the public methods return without
        /// reading or writing the link tables.
        /// </summary>
        internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? tx)
        {
            return TablaExiste(cnn, tx, "PlataformaCartas") && TablaExiste(cnn, tx, "PlataformaPausas")
                && ColumnaExiste(cnn, tx, "PlataformaEnlaces", "CajaEnLineaUtc");
        }

        /// <summary>
        /// Lists up to 15 omitted items and 10 warnings as bullets, with "…" when there are more.
        /// Example: 20 omitted items give "Se dejaron fuera 20:", 15 bullets and "…". The result is
        /// empty when both lists are empty, otherwise it starts with a blank line so it can be
        /// appended to a message.
        /// </summary>
        private static string Detalle(MenuArmado carta)
        {
            var bloques = new List<string>();
            if (carta.Omitidos.Count > 0)
                bloques.Add((carta.Omitidos.Count == 1 ? "Se dejó fuera 1:" : $"Se dejaron fuera {carta.Omitidos.Count}:") + Environment.NewLine
                    + string.Join(Environment.NewLine, carta.Omitidos.Take(15).Select(o => "• " + o))
                    + (carta.Omitidos.Count > 15 ? Environment.NewLine + "…" : string.Empty));
            if (carta.Avisos.Count > 0)
                bloques.Add("Avisos:" + Environment.NewLine
                    + string.Join(Environment.NewLine, carta.Avisos.Take(10).Select(o => "• " + o))
                    + (carta.Avisos.Count > 10 ? Environment.NewLine + "…" : string.Empty));
            return bloques.Count == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, bloques);
        }

        // ---------------------------------------------------------------- lecturas

        private static List<(int Id, string Nombre, int? ListaPrecio, bool ListaActiva, string? Lista)> LeerPlataformas(
            SqlConnection cnn, SqlTransaction? tx)
        {
            var lista = new List<(int, string, int?, bool, string?)>();
            // Without the table there are no platforms, which means no list prices, no price
            // levels and no pause check.
            if (!TablaExiste(cnn, tx, "PlataformasDelivery")) return lista;
            // ListaActiva is true only when the joined list row exists and is not marked inactive,
            // so a platform that points to a missing list counts as inactive.
            var campoActiva = ColumnaExiste(cnn, tx, "ListasPrecios", "Activo")
                ? "CAST(CASE WHEN lp.IdListaPrecio IS NOT NULL AND ISNULL(lp.Activo, 1) = 1 THEN 1 ELSE 0 END AS BIT)"
                : "CAST(CASE WHEN lp.IdListaPrecio IS NOT NULL THEN 1 ELSE 0 END AS BIT)";
            // A null Activo counts as active, and the Lista name is null when the join finds no
            // list.
            using var cmd = new SqlCommand(@"
SELECT p.IdPlataforma, ISNULL(p.Nombre, N''), p.IdListaPrecio, " + campoActiva + @", lp.Nombre
  FROM dbo.PlataformasDelivery p
  LEFT JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = p.IdListaPrecio
 WHERE ISNULL(p.Activo, 1) = 1
 ORDER BY p.IdPlataforma", cnn, tx);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add((dr.GetInt32(0), dr.GetString(1), dr.IsDBNull(2) ? null : dr.GetInt32(2),
                    dr.GetBoolean(3), dr.IsDBNull(4) ? null : dr.GetString(4)));
            return lista;
        }

        private static List<MenuCategoria> LeerCategorias(SqlConnection cnn, SqlTransaction? tx)
        {
            var lista = new List<MenuCategoria>();
            // With no Categorias table the menu gets no categories. The Activo filter is applied
            // only when that column exists.
            if (!TablaExiste(cnn, tx, "Categorias")) return lista;
            var filtro = ColumnaExiste(cnn, tx, "Categorias", "Activo") ? "WHERE ISNULL(Activo, 1) = 1" : string.Empty;
            using var cmd = new SqlCommand("SELECT IdCategoria, ISNULL(Nombre, N'') FROM dbo.Categorias " + filtro, cnn, tx);
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) lista.Add(new MenuCategoria(dr.GetInt32(0), dr.GetString(1)));
            return lista;
        }

        private static Dictionary<int, (string Nombre, byte Tipo, decimal Extra, bool Activo)> LeerCatalogoModificadores(
            SqlConnection cnn, SqlTransaction? tx)
        {
            var lista = new Dictionary<int, (string, byte, decimal, bool)>();
            // Without the table the catalogue is empty, so no modifier is priced or listed.
            if (!TablaExiste(cnn, tx, "Modificadores")) return lista;
            // A null Tipo becomes 1, a null PrecioExtra becomes 0 and a null Activo becomes
            // active. Convert accepts whichever numeric type the columns return.
            using var cmd = new SqlCommand(
                "SELECT IdModificador, ISNULL(Nombre, N''), ISNULL(Tipo, 1), ISNULL(PrecioExtra, 0), CAST(ISNULL(Activo, 1) AS BIT) FROM dbo.Modificadores", cnn, tx);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista[dr.GetInt32(0)] = (dr.GetString(1), Convert.ToByte(dr.GetValue(2)), Convert.ToDecimal(dr.GetValue(3)), dr.GetBoolean(4));
            return lista;
        }

        private static Dictionary<int, List<int>> LeerModificadoresPorArticulo(
            SqlConnection cnn, SqlTransaction? tx, IReadOnlyList<(int Id, int? Categoria)> articulos)
        {
            // Loads a whole assignment table into a lookup. A missing table gives an empty lookup,
            // and indexing an empty lookup yields an empty sequence. Table and key names come only
            // from the literals below.
            ILookup<int, int> Pares(string tabla, string llave)
            {
                var pares = new List<(int A, int B)>();
                if (TablaExiste(cnn, tx, tabla))
                {
                    using var cmd = new SqlCommand("SELECT " + llave + ", IdModificador FROM dbo." + tabla, cnn, tx);
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read()) pares.Add((dr.GetInt32(0), dr.GetInt32(1)));
                }
                return pares.ToLookup(p => p.A, p => p.B);
            }

            var resultado = new Dictionary<int, List<int>>();
            // With no articles the three assignment tables are never read.
            if (articulos.Count == 0) return resultado;

            var asignadoDirecto = Pares("ArticulosModificadores", "IdArticulo");
            var asignadoPorCategoria = Pares("CategoriasModificadores", "IdCategoria");
            var excluido = Pares("ArticulosModificadoresExcluidos", "IdArticulo");

            foreach (var articulo in articulos)
            {
                var directo = asignadoDirecto[articulo.Id].ToList();
                // An article with no category passes null for its category modifiers, not an empty
                // list.
                var categoria = articulo.Categoria is int c ? asignadoPorCategoria[c].ToList() : null;
                // Los asignados directo y por categoría, menos los excluidos del artículo.
                var aplicables = Core.Restaurante.ModificadorResolucion.Resolver(directo, categoria, null, excluido[articulo.Id].ToHashSet());
                // Every article gets an entry, even an empty one, so Armar finds one for each dish
                // it read.
                resultado[articulo.Id] = aplicables.Select(m => m.IdModificador).ToList();
            }
            return resultado;
        }

        // Los kits configurados: platillo → ranuras → opciones, con los cambios de
        // concepto activos. El borrado lógico se respeta.
        internal static Dictionary<int, List<RanuraKit>> LeerKits(
            SqlConnection cnn, SqlTransaction? tx, IReadOnlyList<int> kits,
            bool conActivo, bool conKit, bool conCategoria)
        {
            var resultado = new Dictionary<int, List<RanuraKit>>();
            // Slot options are taken from Articulos by IdCategoria, so without that column,
            // without kits or without KitSlots no kit gets slots.
            if (kits.Count == 0 || !conCategoria || !TablaExiste(cnn, tx, "KitSlots")) return resultado;

            // When the column exists, slots that have a fixed article are left out of the query.
            var conFijo = ColumnaExiste(cnn, tx, "KitSlots", "IdArticuloFijo");
            var conActivoSlot = ColumnaExiste(cnn, tx, "KitSlots", "Activo");
            var slots = new List<(int Slot, int Kit, int Categoria, string Etiqueta, int Cantidad, bool Obligatorio)>();
            // The IN list is built from integers formatted with the invariant culture, so only
            // digits and commas enter the SQL. Rows are sorted by kit, then Orden with null as 0,
            // then slot id, which sets each kit's slot order.
            using (var cmd = new SqlCommand(@"
SELECT IdKitSlot, IdArticuloKit, IdCategoria, ISNULL(Etiqueta, N''), ISNULL(Cantidad, 1), CAST(ISNULL(Obligatorio, 1) AS BIT)
  FROM dbo.KitSlots WHERE IdArticuloKit IN (" + string.Join(",", kits.Select(k => k.ToString(System.Globalization.CultureInfo.InvariantCulture))) + @") "
                + (conFijo ? "AND IdArticuloFijo IS NULL " : string.Empty)
                + (conActivoSlot ? "AND Activo = 1 " : string.Empty)
                + "ORDER BY IdArticuloKit, ISNULL(Orden, 0), IdKitSlot", cnn, tx))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                    slots.Add((dr.GetInt32(0), dr.GetInt32(1), dr.GetInt32(2), dr.GetString(3),
                        Convert.ToInt32(dr.GetValue(4)), dr.GetBoolean(5)));

            // Las opciones se toman por CATEGORÍA y quedan memorizadas: varios slots
            // pueden apuntar a la misma.
            var porCategoria = new Dictionary<int, List<(int Id, string Nombre)>>();
            // The list is cached per category and shared between calls. Callers copy it through
            // Select and never change the cached list itself.
            List<(int Id, string Nombre)> ArticulosDe(int idCategoria)
            {
                if (porCategoria.TryGetValue(idCategoria, out var ya)) return ya;
                ya = new List<(int Id, string Nombre)>();
                // Options leave out inactive articles and kits, each filter applied only when its
                // column exists.
                var filtro = (conActivo ? " AND ISNULL(Activo, 1) = 1" : string.Empty)
                           + (conKit ? " AND ISNULL(EsKit, 0) = 0" : string.Empty);
                using var cmd = new SqlCommand(
                    "SELECT IdArticulo, ISNULL(Nombre, N'') FROM dbo.Articulos WHERE IdCategoria = @c" + filtro + " ORDER BY IdArticulo", cnn, tx);
                cmd.Parameters.AddWithValue("@c", idCategoria);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) ya.Add((dr.GetInt32(0), dr.GetString(1)));
                porCategoria[idCategoria] = ya;
                return ya;
            }

            // Cambios de concepto hacia otra categoría; su extra nunca queda negativo.
            var cambios = new List<(int Slot, int Dest, decimal Extra)>();
            // Changes are read once and matched to slots in memory.
            if (TablaExiste(cnn, tx, "KitSlotCambios"))
            {
                using var cmd = new SqlCommand("SELECT IdKitSlot, IdCategoriaDestino, ISNULL(ImporteExtra, 0) FROM dbo.KitSlotCambios WHERE ISNULL(Activo, 1) = 1", cnn, tx);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) cambios.Add((dr.GetInt32(0), dr.GetInt32(1), Convert.ToDecimal(dr.GetValue(2))));
            }

            foreach (var slot in slots)
            {
                var opciones = ArticulosDe(slot.Categoria)
                    .Select(a => new OpcionKit(a.Id, a.Nombre, 0m)).ToList();
                // A change pointing at the slot's own category is skipped so options are not
                // repeated, and a negative extra is clamped to 0.
                foreach (var c in cambios.Where(c => c.Slot == slot.Slot && c.Dest != slot.Categoria))
                    opciones.AddRange(ArticulosDe(c.Dest).Select(a => new OpcionKit(a.Id, a.Nombre, Math.Max(0m, c.Extra))));

                // Groups slots per kit dish, keeping the order of the query.
                if (!resultado.TryGetValue(slot.Kit, out var ranuras))
                    resultado[slot.Kit] = ranuras = new List<RanuraKit>();
                ranuras.Add(new RanuraKit(slot.Slot, slot.Etiqueta, slot.Cantidad, slot.Obligatorio, opciones));
            }
            return resultado;
        }

        internal sealed record RanuraKit(int IdKitSlot, string Etiqueta, int Cantidad, bool Obligatoria, List<OpcionKit> Opciones);

        /// <summary>
        /// ExtraBase is before tax. Armar converts it to a net price with the kit dish's tax data.
        /// </summary>
        internal sealed record OpcionKit(int IdArticulo, string Nombre, decimal ExtraBase);

        /// <summary>
        /// A null column gives null, otherwise the value is marked as UTC without conversion.
        /// </summary>
        private static DateTime? Utc(SqlDataReader dr, int i) =>
            dr.IsDBNull(i) ? (DateTime?)null : DateTime.SpecifyKind(dr.GetDateTime(i), DateTimeKind.Utc);

        /// <summary>
        /// OBJECT_ID with type N'U' finds only user tables, and the name is always looked up in the
        /// dbo schema.
        /// </summary>
        internal static bool TablaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        internal static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column does not exist, so both
            // cases give false.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Each call returns a new open connection, and the caller must dispose it.
        /// </summary>
        private static SqlConnection Abrir() => Helpers.SqlConnectionFactory.OpenNew();
    }
}
