/*
 * Works out the selling price of an article by trying a fixed cascade of sources until one gives a
 * positive price. The order is: a forced price level, volume tiers, the customer's level, the
 * customer's list, the till's list, the store's list, legacy price tables, and finally the
 * article's own PrecioVenta. Each query opens its own connection. Before building its SQL, each
 * query checks whether the tables and columns it needs exist, and those checks are cached for the
 * whole process, so older schemas still get a price. Most lookups catch their exceptions and
 * return the default result, which lets the cascade move on to the next source. The chosen
 * result's tax flag is then pushed into the article cache.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Precios;

namespace IxriZo.Servicios
{
    public sealed class PrecioService
    {
        /// <summary>
        /// Shared by all instances and threads, keyed as "dbo.Table" and compared
        /// case-insensitively. It holds negative results as well as positive ones. A lookup that
        /// throws is not stored, so that table is queried again on the next call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _tablaCache =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Same rules as the table cache, keyed as "dbo.Table.Column". COL_LENGTH is null when
        /// either the table or the column is missing, so both cases are cached as false.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _columnaCache =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <param name="PrecioIncluyeImpuesto">
        /// Casilla del precio opcional: si viene (desde la lista de precios o el artículo) se confirma
        /// para que la UI pueda forzar IVA incluido/adicional; null cuando la casilla no vino o es
        /// indeterminable.
        /// </param>
        public readonly record struct PrecioResuelto(
            decimal Precio,
            int? IdListaPrecio,
            int? NivelPrecio,
            bool? PrecioIncluyeImpuesto = null)
        {
            /// <summary>
            /// A price of zero or less counts as not found, so default(PrecioResuelto), with Precio
            /// 0, is the "keep looking" signal that every lookup in the cascade returns.
            /// </summary>
            public bool Encontrado { get => Precio > 0; }
        }

        /// <summary>
        /// Returns only the amount. It still goes through ObtenerPrecioDetallado, so the tax flag
        /// is confirmed in the article cache as a side effect.
        /// </summary>
        public decimal ObtenerPrecio(
            int idArticulo,
            int? idCliente,
            int? idCaja,
            int? idTienda,
            decimal cantidad = 1,
            int? nivelForzado = null)
        {
            return ObtenerPrecioDetallado(idArticulo, idCliente, idCaja, idTienda, cantidad, nivelForzado).Precio;
        }

        // ------------------------------------------------------------------
        // CASILLA DEL PRECIO ("PrecioIncluyeImpuesto")
        // Se añade la columna SOLO si existe (sistemas viejos corren igual con
        // NULL = indeterminable). El valor se confirma en la caché del artículo.
        // ------------------------------------------------------------------
        private static string ColumnaCasilla(string parametroArticulo)
        {
            // Builds a fragment that is appended to a SELECT list. parametroArticulo is pasted
            // into the SQL text, so it must be the name of a parameter the caller binds, such as
            // "@IdArticulo". When the column is absent, a NULL column of the same name keeps the
            // result shape and makes LeerCasilla return null.
            if (!ColumnaExiste("Articulos", "PrecioIncluyeImpuesto"))
                return ", CAST(NULL AS INT) AS PrecioInc";
            // Any value other than 1, including NULL, maps to 0. When the column exists, the flag
            // is therefore null only if the subquery finds no Articulos row for that id.
            return ", (SELECT CAST(CASE WHEN ISNULL(ax.PrecioIncluyeImpuesto, 0) = 1 THEN 1 ELSE 0 END AS INT) FROM dbo.Articulos ax WHERE ax.IdArticulo = " + parametroArticulo + ") AS PrecioInc";
        }

        /// <summary>
        /// Finds the column by name rather than by position, so it works in every query shape that
        /// uses ColumnaCasilla. A reader without a PrecioInc column yields null.
        /// </summary>
        private static bool? LeerCasilla(SqlDataReader r)
        {
            for (int i = 0; i < r.FieldCount; i++)
            {
                if (string.Equals(r.GetName(i), "PrecioInc", StringComparison.OrdinalIgnoreCase))
                    return r.IsDBNull(i) ? (bool?)null : Convert.ToInt32(r.GetValue(i)) == 1;
            }
            return null;
        }

        /// <summary>
        /// Writes to the article cache only when the flag is known. A null flag leaves whatever the
        /// cache already holds and returns the result unchanged.
        /// </summary>
        private static PrecioResuelto ConCasillaConfirmada(int idArticulo, PrecioResuelto r)
        {
            if (r.PrecioIncluyeImpuesto.HasValue)
                IxriZo.Articulos.ArticuloCache.ConfirmarCasillaPrecio(idArticulo, r.PrecioIncluyeImpuesto.Value);
            return r;
        }

        /// <summary>
        /// Returns 1 in each of these cases: no customer, no level, a level of 1 or less, or any
        /// exception while resolving the customer's list.
        /// </summary>
        public int ObtenerNivelCliente(int? idCliente)
        {
            try
            {
                // Levels that reach this tuple come from ObtenerNivelClienteDirecto or from the
                // assignment row, and both only keep values above 1. Null therefore means the
                // basic level.
                var (_, _, nivel) = ObtenerInfoListaCliente(idCliente);
                return nivel.HasValue && nivel.Value > 0 ? nivel.Value : 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Resuelve el precio y devuelve también la lista de precio usada.
        /// Esto permite aplicar IVA incluido/adicional por lista cuando la empresa lo tenga habilitado.
        /// </summary>
        public PrecioResuelto ObtenerPrecioDetallado(int idArticulo, int? idCliente, int? idCaja, int? idTienda, decimal cantidad = 1,
                                                     int? nivelForzado = null)
            => ConCasillaConfirmada(idArticulo, ResolverDetallado(idArticulo, idCliente, idCaja, idTienda, cantidad, nivelForzado));

        /// <summary>
        /// Each source is tried in order and the first positive price wins. For example, with
        /// nivelForzado 3 and customer list 7, it first tries list 7 at levels up to 3, then any
        /// active list at levels up to 3. If both miss, it goes on to volume tiers and skips the
        /// customer-level step, then tries list 7, the till, the store, the legacy tables and the
        /// article base price.
        /// </summary>
        private PrecioResuelto ResolverDetallado(int idArticulo, int? idCliente, int? idCaja, int? idTienda, decimal cantidad,
                                                 int? nivelForzado)
        {
            var (idListaCliente, cantidadMinimaCliente, nivelCliente) = ObtenerInfoListaCliente(idCliente);

            // Cuando la línea ya usa un nivel forzado (> 1), se respeta ese mismo nivel.
            // nivelForzado == null → comportamiento original (null-safe).
            bool nivelForzadoPor_query = nivelForzado.GetValueOrDefault() > 1;
            if (nivelForzadoPor_query)
            {
                // nivelForzado has a value here, because the flag above required it to be greater
                // than 1.
                var porNivelForzado = ObtenerPrecioPorNivel(idArticulo, idListaCliente, nivelForzado!.Value);
                if (porNivelForzado.Encontrado) return porNivelForzado;
                var porNivelGlobal1 = ObtenerPrecioPorNivelGlobal(idArticulo, nivelForzado.Value);
                if (porNivelGlobal1.Encontrado) return porNivelGlobal1;
            }

            // Volume tiers rank above the customer's level and lists, but below a forced level
            // that found a price.
            var porVol = ObtenerPrecioVolumen(idArticulo, cantidad);
            if (porVol.Encontrado) return porVol;

            // Nivel del cliente (> 1): primero en su lista, luego en cualquier lista activa.
            if (!nivelForzadoPor_query && nivelCliente.HasValue && nivelCliente.Value > 1)
            {
                var porNivelPrincipal = ObtenerPrecioPorNivel(idArticulo, idListaCliente, nivelCliente.Value);
                if (porNivelPrincipal.Encontrado) return porNivelPrincipal;

                var porNivelGlobal = ObtenerPrecioPorNivelGlobal(idArticulo, nivelCliente.Value);
                if (porNivelGlobal.Encontrado) return porNivelGlobal;
            }

            // IMPORTANTE: la cantidad mínima del cliente nunca baja la cantidad efectiva: solo la aumenta.
            decimal cantidadEfectivaCliente =
                (cantidadMinimaCliente.HasValue && cantidadMinimaCliente.Value > cantidad)
                    ? cantidadMinimaCliente.Value
                    : cantidad;

            // Only this lookup uses the raised quantity. For example, quantity 2 with a customer
            // minimum of 6 queries the list as if for 6, while quantity 5 with a minimum of 3
            // stays at 5. The till and store lookups below use the raw quantity.
            var precioListaCliente = ObtenerPrecioPorListaCliente(idArticulo, idListaCliente, cantidadEfectivaCliente);
            if (precioListaCliente.Encontrado) return precioListaCliente;

            var precioListaCaja = ObtenerPrecioListaCaja(idArticulo, idCaja, cantidad);
            if (precioListaCaja.Encontrado) return precioListaCaja;

            var precioListaTienda = ObtenerPrecioListaTienda(idArticulo, idTienda, cantidad);
            if (precioListaTienda.Encontrado) return precioListaTienda;

            // idCliente is passed only when the customer resolved to a real, non-default list.
            // Otherwise it is passed as null, which turns off the customer branch of the legacy
            // COALESCE.
            var precioLegacy = ObtenerPrecioLegacy(
                idArticulo,
                idListaCliente.HasValue ? idCliente : null,
                idCaja,
                idTienda
            );
            if (precioLegacy.Encontrado) return precioLegacy;

            // This is the last resort, and it has no try/catch. It can return Precio 0, which is
            // not Encontrado; ObtenerPrecio then yields 0. A database error here propagates to the
            // caller.
            return ObtenerPrecioBaseArticulo(idArticulo);
        }

        /// <summary>
        /// Devuelve el precio (y la casilla IVA) de UN artículo dentro de UNA lista específica — respetando
        /// mínimos por corte (nivel ↔ cantidad). Si la lista no tiene precio
        /// para el artículo, devuelve NO encontrado (el llamador decide el fallback).
        /// </summary>
        public decimal ObtenerPrecioDeLista(int idArticulo, int idListaPrecio, decimal cantidad = 1)
            => ObtenerPrecioDeListaDetallado(idArticulo, idListaPrecio, cantidad).Precio;

        /// <summary>
        /// Looks in one list only, with no fallback. Ordering puts the lowest level first, then the
        /// highest CantidadMinima the quantity reaches, then the most recent change, then the
        /// shared tie-break. Invalid ids or a missing Precios table give a not-found result without
        /// querying.
        /// </summary>
        public PrecioResuelto ObtenerPrecioDeListaDetallado(int idArticulo, int idListaPrecio, decimal cantidad = 1)
        {
            if (idArticulo <= 0 || idListaPrecio <= 0 || !TablaExiste("Precios"))
                return new PrecioResuelto(0m, null, null);

            try
            {
                string colNivel = ColumnaExiste("Precios", "NivelPrecio") ? "ISNULL(p.NivelPrecio,1)" : "1";
                string ordenMin = ColumnaExiste("Precios", "CantidadMinima") ? ", ISNULL(p.CantidadMinima, 1) DESC" : "";
                string ordenReciente = ColumnaExiste("Precios", "FechaUltimaModificacion") ? ", p.FechaUltimaModificacion DESC" : "";
                string filtroCant = ConstruirFiltroCantidadPrecios("p");

                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioDeListaDetallado));
                // When NivelPrecio is absent, the level column is selected as NULL, so the
                // result's NivelPrecio comes back null instead of an invented 1.
                string selNivel = colNivel != "1" ? colNivel : "CAST(NULL AS INT)";
                using var cmd = new SqlCommand($@"
SELECT TOP 1 p.Precio, {selNivel} AS Nivel{ColumnaCasilla("@a")}
FROM Precios p
WHERE p.ListaPrecioId = @l AND p.ArticuloId = @a AND ISNULL(p.Activo, 1) = 1
  {filtroCant}
ORDER BY {colNivel} ASC{ordenMin}{ordenReciente}{Desempate(cnn)}", cnn);
                cmd.Parameters.AddWithValue("@l", idListaPrecio);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                // @Cantidad is always bound, even when the quantity filter is empty. A quantity of
                // zero or less is treated as 1, so a row with minimum 1 still matches.
                cmd.Parameters.AddWithValue("@Cantidad", cantidad <= 0 ? 1m : cantidad);

                using var rd = cmd.ExecuteReader();
                // Only a missing row or a NULL price short-circuits here. A stored 0 is returned
                // with its list id, but Encontrado reports false for it.
                if (!rd.Read() || rd.IsDBNull(0))
                    return new PrecioResuelto(0m, null, null);

                decimal precio = Convert.ToDecimal(rd.GetValue(0));
                int? nivel = rd.IsDBNull(1) ? (int?)null : Convert.ToInt32(rd.GetValue(1));
                // This public entry point does not go through ObtenerPrecioDetallado, so it
                // confirms the tax flag itself.
                return ConCasillaConfirmada(idArticulo, new PrecioResuelto(precio, idListaPrecio, nivel, LeerCasilla(rd)));
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level and turned into not-found, so callers always
                // get a value.
                AppLogger.Debug("[PrecioService.DeLista] " + ex.Message);
                return new PrecioResuelto(0m, null, null);
            }
        }

        /// <summary>
        /// Returns the highest level among active price rows, and never less than 1. A missing
        /// table or column, a NULL aggregate, or any error all give 1.
        /// </summary>
        public int MaxNivelDisponible()
        {
            try
            {
                if (!TablaExiste("Precios") || !ColumnaExiste("Precios", "NivelPrecio"))
                    return 1;

                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(MaxNivelDisponible));
                using var cmd = new SqlCommand(@"
SELECT ISNULL(MAX(ISNULL(NivelPrecio, 1)), 1)
FROM dbo.Precios
WHERE ISNULL(Activo, 1) = 1", cnn);
                object? v = cmd.ExecuteScalar();
                int n = v == null || v == DBNull.Value ? 1 : Convert.ToInt32(v);
                return n < 1 ? 1 : n;
            }
            catch
            {
                return 1;
            }
        }

        // ==========================================================
        // NIVELES: lista, cantidad mínima y nivel de precio del cliente
        // ==========================================================
        internal static (int? IdListaPrecio, decimal? CantidadEfectivaMinima, int? NivelPrecio) ObtenerInfoListaCliente(int? idCliente)
        {
            // Sources are checked in priority order. The list id stored on Clientes comes first;
            // if that field is not null, the assignment table is never read. The level from
            // Clientes.NivelPrecio always wins over an assignment's level. A minimum quantity can
            // only come from an assignment row; the Clientes path always returns a null minimum.
            if (!idCliente.HasValue || idCliente.Value <= 0)
                return (null, null, null);

            // Prioridad 1: lista principal de Clientes.
            int? nivelCliente = ObtenerNivelClienteDirecto(idCliente.Value);
            // Any non-null value ends the search here, including 0. Later lookups treat a list id
            // of 0 or less as no list.
            int? idListaDesdeCampo = ObtenerIdListaDesdeCampoCliente(idCliente.Value);
            if (idListaDesdeCampo.HasValue)
            {
                // A default list is reported as no list, so the cascade skips the customer-list
                // step, but the customer's level is still returned.
                if (EsListaDefault(idListaDesdeCampo.Value))
                    return (null, null, nivelCliente);

                return (idListaDesdeCampo.Value, null, nivelCliente);
            }

            // Without these tables, the level read from Clientes is the only information
            // available.
            if (!TablaExiste("AsignacionListaCliente") || !TablaExiste("ListasPrecios"))
                return (null, null, nivelCliente);

            try
            {
                bool hasCantMin = ColumnaExiste("AsignacionListaCliente", "CantidadEfectivaMinima");
                bool hasNivel = ColumnaExiste("AsignacionListaCliente", "NivelPrecio");

                // A missing CantidadEfectivaMinima column reads as NULL, and a missing NivelPrecio
                // reads as 1, which later counts as the basic level. The column positions stay the
                // same either way.
                string sqlCantMin = hasCantMin ? ", alc.CantidadEfectivaMinima" : ", NULL";
                string sqlNivel = hasNivel ? ", alc.NivelPrecio" : ", 1";

                // Prioridad 2: asignaciones puntuales (legado). Excluye SIEMPRE la lista "PUBLICO EN GENERAL" (default
                // interno), por si quedó una asignación/valor huérfano — sin tocar el shape del resultado.
                string sql = $@"
SELECT TOP 1 alc.IdListaPrecio{sqlCantMin}{sqlNivel}
FROM AsignacionListaCliente alc
INNER JOIN ListasPrecios lp ON lp.IdListaPrecio = alc.IdListaPrecio
WHERE alc.IdCliente = @IdCliente
  AND alc.Activo = 1
  AND ISNULL(lp.Activo, 1) = 1
  AND LTRIM(RTRIM(UPPER(ISNULL(lp.Nombre, '')))) <> 'PUBLICO EN GENERAL'
ORDER BY alc.IdAsignacionListaCliente DESC";

                // The newest active assignment wins, because rows are ordered by
                // IdAsignacionListaCliente descending.
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerInfoListaCliente));
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@IdCliente", idCliente.Value);

                int idLista;
                decimal? cantMin;
                int? nivel;

                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read())
                        return (null, null, nivelCliente);

                    // The typed getters require int and decimal SQL columns. A different type
                    // throws, and the catch turns that into the no-list result.
                    idLista  = rd.IsDBNull(0) ? 0 : rd.GetInt32(0);
                    cantMin  = rd.IsDBNull(1) ? (decimal?)null : rd.GetDecimal(1);
                    nivel    = rd.IsDBNull(2) ? 1 : rd.GetInt32(2);
                }

                if (idLista <= 0)
                    return (null, null, nivelCliente);

                // A minimum of zero or less is dropped, so it can never lower the effective
                // quantity computed in ResolverDetallado.
                if (cantMin.HasValue && cantMin.Value <= 0)
                    cantMin = null;

                // This fills in only when Clientes gave no level above 1. For example,
                // Clientes.NivelPrecio 1 plus an assignment level of 3 gives 3, while Clientes
                // level 2 stays 2.
                nivelCliente ??= (nivel.HasValue && nivel.Value > 1) ? nivel : null;

                // Checked again because the assigned list may be the lowest-id active list, which
                // EsListaDefault also treats as the default.
                return EsListaDefault(idLista)
                    ? (null, null, nivelCliente)
                    : (idLista, cantMin, nivelCliente);
            }
            catch
            {
                return (null, null, nivelCliente);
            }
        }

        /// <summary>
        /// Picks the highest level that does not exceed the requested one. For example, a request
        /// for 3 with rows at levels 1 and 2 returns the level-2 row; ties go to the newest change,
        /// then the shared tie-break. A non-positive stored price counts as not found, so a lower
        /// level can be reached only through other calls.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioPorNivel(
            int idArticulo,
            int? idListaPrecio,
            int nivel)
        {
            if (!idListaPrecio.HasValue || idListaPrecio.Value <= 0 || nivel <= 0)
                return default;

            // La columna NivelPrecio se agregó en una migración posterior.
            // Si la tabla o la columna no existen, devolvemos "no encontrado" para que el flujo
            // normal (lista del cliente / base) siga funcionando — no debe romper ventas.
            if (!TablaExiste("Precios")) return default;
            if (!ColumnaExiste("Precios", "NivelPrecio")) return default;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioPorNivel));
                using var cmd = new SqlCommand($@"
SELECT TOP 1 p.Precio, ISNULL(p.NivelPrecio, 1) AS Nivel{ColumnaCasilla("@IdArticulo")}
FROM Precios p
WHERE p.ListaPrecioId = @IdListaPrecio
  AND p.ArticuloId   = @IdArticulo
  AND ISNULL(p.Activo, 1) = 1
  AND ISNULL(p.NivelPrecio, 1) <= @Nivel
ORDER BY ISNULL(p.NivelPrecio, 1) DESC, p.FechaUltimaModificacion DESC" + Desempate(cnn), cnn);

                cmd.Parameters.AddWithValue("@IdListaPrecio", idListaPrecio.Value);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@Nivel", nivel);

                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return default;

                decimal precio = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
                if (precio <= 0m) return default;

                int nivelEncontrado = rd.IsDBNull(1) ? nivel : Convert.ToInt32(rd.GetValue(1));
                return new PrecioResuelto(precio, idListaPrecio.Value, nivelEncontrado, LeerCasilla(rd));
            }
            catch
            {
                return default;
            }
        }


        /// <summary>
        /// Same level rule as ObtenerPrecioPorNivel, but across every active list. The list id in
        /// the result is the one from the winning row.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioPorNivelGlobal(int idArticulo, int nivel)
        {
            if (nivel <= 0 || !TablaExiste("Precios") || !TablaExiste("ListasPrecios"))
                return default;

            if (!ColumnaExiste("Precios", "NivelPrecio"))
                return default;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioPorNivelGlobal));
                using var cmd = new SqlCommand($@"
SELECT TOP 1 p.Precio, p.ListaPrecioId, ISNULL(p.NivelPrecio, 1) AS Nivel{ColumnaCasilla("@IdArticulo")}
FROM Precios p
INNER JOIN ListasPrecios lp ON lp.IdListaPrecio = p.ListaPrecioId
WHERE p.ArticuloId              = @IdArticulo
  AND ISNULL(p.Activo,  1)     = 1
  AND ISNULL(lp.Activo, 1)     = 1
  AND ISNULL(p.NivelPrecio, 1) <= @Nivel
ORDER BY ISNULL(p.NivelPrecio, 1) DESC, p.FechaUltimaModificacion DESC" + Desempate(cnn), cnn);

                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@Nivel",      nivel);

                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return default;

                decimal precio = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
                if (precio <= 0m) return default;

                int? listaId     = rd.IsDBNull(1) ? (int?)null : Convert.ToInt32(rd.GetValue(1));
                int? nivelFinal  = rd.IsDBNull(2) ? nivel     : Convert.ToInt32(rd.GetValue(2));

                return new PrecioResuelto(precio, listaId, nivelFinal, LeerCasilla(rd));
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Returns only levels greater than 1. A level of 1, a NULL, a missing customer or an error
        /// all become null, which lets the assignment level fill in later.
        /// </summary>
        private static int? ObtenerNivelClienteDirecto(int idCliente)
        {
            if (!TablaExiste("Clientes") || !ColumnaExiste("Clientes", "NivelPrecio"))
                return null;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerNivelClienteDirecto));
                using var cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(NivelPrecio, 1)
FROM dbo.Clientes
WHERE IdCliente = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                object? v = cmd.ExecuteScalar();
                if (v == null || v == DBNull.Value) return null;
                int n = Convert.ToInt32(v);
                return n > 1 ? (int?)n : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the raw stored value, so 0 or a negative id comes back as is. NULL, no row or a
        /// conversion error give null.
        /// </summary>
        private static int? ObtenerIdListaDesdeCampoCliente(int idCliente)
        {
            if (!TablaExiste("Clientes") || !ColumnaExiste("Clientes", "IdListaPrecio"))
                return null;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerIdListaDesdeCampoCliente));

                const string sql = @"
SELECT TOP 1 IdListaPrecio
FROM dbo.Clientes
WHERE IdCliente = @IdCliente";

                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@IdCliente", idCliente);

                object? res = cmd.ExecuteScalar();
                if (res == null || res == DBNull.Value) return null;

                return Convert.ToInt32(res);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A list counts as the default if its trimmed, upper-cased name is PUBLICO EN GENERAL, or
        /// if it is the active list with the lowest id. For example, with active lists 2, 5 and 9,
        /// list 2 is the default even under another name. An inactive list matches neither query.
        /// </summary>
        private static bool EsListaDefault(int idListaPrecio)
        {
            if (idListaPrecio <= 0 || !TablaExiste("ListasPrecios"))
                return false;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(EsListaDefault));

                const string sqlNombre = @"
SELECT TOP 1 CASE
    WHEN LTRIM(RTRIM(UPPER(ISNULL(Nombre, '')))) = 'PUBLICO EN GENERAL' THEN 1
    ELSE 0
END
FROM dbo.ListasPrecios
WHERE IdListaPrecio = @IdListaPrecio
  AND ISNULL(Activo, 1) = 1";

                using var cmdNombre = new SqlCommand(sqlNombre, cnn);
                cmdNombre.Parameters.AddWithValue("@IdListaPrecio", idListaPrecio);

                object? resultNombre = cmdNombre.ExecuteScalar();
                if (resultNombre != null && resultNombre != DBNull.Value && Convert.ToInt32(resultNombre) == 1)
                    return true; // ancla interna => lista por defecto

                const string sqlId = @"
SELECT TOP 1 IdListaPrecio
FROM dbo.ListasPrecios
WHERE ISNULL(Activo, 1) = 1
ORDER BY IdListaPrecio";

                using var cmdId = new SqlCommand(sqlId, cnn);
                object? result = cmdId.ExecuteScalar();
                return result != null && result != DBNull.Value && Convert.ToInt32(result) == idListaPrecio;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the store's active list assignments and picks the best price row among them. Rows
        /// are ordered by level ascending, then by the highest reached minimum, then by the newest
        /// change, then by the shared tie-break. This order applies across all lists assigned to
        /// the store, not within one.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioListaTienda(int idArticulo, int? idTienda, decimal cantidad)
        {
            if (!idTienda.HasValue || idTienda.Value <= 0) return default;
            if (!TablaExiste("AsignacionListaTienda") || !TablaExiste("Precios")) return default;

            string filtroCantidad = ConstruirFiltroCantidadPrecios("p");
            string ordenCantidad = ConstruirOrdenCantidadPrecios("p");
            string colNivel = ColumnaExiste("Precios", "NivelPrecio") ? ", ISNULL(p.NivelPrecio,1)" : ", 1";

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioListaTienda));
                using var cmd = new SqlCommand(@"
SELECT TOP 1 p.Precio, p.ListaPrecioId" + colNivel + ColumnaCasilla("@IdArticulo") + @"
FROM AsignacionListaTienda alt
INNER JOIN Precios p ON p.ListaPrecioId = alt.IdListaPrecio
WHERE alt.IdTienda = @IdTienda
  AND alt.Activo = 1
  AND p.ArticuloId = @IdArticulo
  AND ISNULL(p.Activo, 1) = 1
  " + filtroCantidad + @"
ORDER BY " + OrdenNivelLista() + ordenCantidad + @" p.FechaUltimaModificacion DESC" + Desempate(cnn), cnn);

                cmd.Parameters.AddWithValue("@IdTienda", idTienda.Value);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                // Zero or negative quantities are treated as 1 so the minimum-quantity filter
                // still matches rows with no minimum.
                cmd.Parameters.AddWithValue("@Cantidad", cantidad <= 0 ? 1m : cantidad);

                return LeerPrecioListaNivel(cmd);
            }
            catch
            {
                // Evita romper el flujo completo
                return default;
            }
        }

        /// <summary>
        /// The quantity here is already raised to the customer's effective minimum. Ordering is the
        /// same as in the store and till lookups, so a level-1 row wins over higher levels in the
        /// same list.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioPorListaCliente(int idArticulo, int? idListaPrecio, decimal cantidad)
        {
            if (!idListaPrecio.HasValue || idListaPrecio.Value <= 0) return default;
            if (!TablaExiste("Precios")) return default;

            string filtroCantidad = ConstruirFiltroCantidadPrecios("p");
            string ordenCantidad = ConstruirOrdenCantidadPrecios("p");
            string colNivel = ColumnaExiste("Precios", "NivelPrecio") ? ", ISNULL(p.NivelPrecio,1)" : ", 1";

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioPorListaCliente));
                using var cmd = new SqlCommand(@"
SELECT TOP 1 p.Precio, p.ListaPrecioId" + colNivel + ColumnaCasilla("@IdArticulo") + @"
FROM Precios p
WHERE p.ListaPrecioId = @IdListaPrecio
  AND p.ArticuloId = @IdArticulo
  AND ISNULL(p.Activo, 1) = 1
  " + filtroCantidad + @"
ORDER BY " + OrdenNivelLista() + ordenCantidad + @" p.FechaUltimaModificacion DESC" + Desempate(cnn), cnn);

                cmd.Parameters.AddWithValue("@IdListaPrecio", idListaPrecio.Value);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@Cantidad", cantidad <= 0 ? 1m : cantidad);

                return LeerPrecioListaNivel(cmd);
            }
            catch
            {
                // Evita romper el flujo completo
                return default;
            }
        }

        /// <summary>
        /// Same shape as the store lookup, but keyed by the till's list assignments.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioListaCaja(int idArticulo, int? idCaja, decimal cantidad)
        {
            if (!idCaja.HasValue || idCaja.Value <= 0) return default;
            if (!TablaExiste("AsignacionListaCaja") || !TablaExiste("Precios")) return default;

            string filtroCantidad = ConstruirFiltroCantidadPrecios("p");
            string ordenCantidad = ConstruirOrdenCantidadPrecios("p");
            string colNivel = ColumnaExiste("Precios", "NivelPrecio") ? ", ISNULL(p.NivelPrecio,1)" : ", 1";

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioListaCaja));
                using var cmd = new SqlCommand(@"
SELECT TOP 1 p.Precio, p.ListaPrecioId" + colNivel + ColumnaCasilla("@IdArticulo") + @"
FROM AsignacionListaCaja alc
INNER JOIN Precios p ON p.ListaPrecioId = alc.IdListaPrecio
WHERE alc.IdCaja = @IdCaja
  AND alc.Activo = 1
  AND p.ArticuloId = @IdArticulo
  AND ISNULL(p.Activo, 1) = 1
  " + filtroCantidad + @"
ORDER BY " + OrdenNivelLista() + ordenCantidad + @" p.FechaUltimaModificacion DESC" + Desempate(cnn), cnn);

                cmd.Parameters.AddWithValue("@IdCaja", idCaja.Value);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@Cantidad", cantidad <= 0 ? 1m : cantidad);

                return LeerPrecioListaNivel(cmd);
            }
            catch
            {
                // Evita romper el flujo completo
                return default;
            }
        }

        /// <summary>
        /// COALESCE takes the first non-null among the customer, till and store subqueries, then
        /// the article's PrecioVenta, then 0. Passing a null id turns off its branch through the IS
        /// NOT NULL guard. The result carries no list id or level, only the price and the tax flag.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioLegacy(int idArticulo, int? idCliente, int? idCaja, int? idTienda)
        {
            if (!TablaExiste("PreciosArticulo")) return default;
            if (!TablaExiste("AsignacionListaCliente") && !TablaExiste("AsignacionListaCaja") && !TablaExiste("AsignacionListaTienda"))
                return default;

            string sql = @"
SELECT COALESCE(
    (
        SELECT TOP 1 pa.Precio
        FROM AsignacionListaCliente alc
        INNER JOIN PreciosArticulo pa ON pa.IdListaPrecio = alc.IdListaPrecio
        WHERE @IdCliente IS NOT NULL
          AND alc.IdCliente = @IdCliente
          AND alc.Activo = 1
          AND pa.IdArticulo = @IdArticulo
    ),
    (
        SELECT TOP 1 pa.Precio
        FROM AsignacionListaCaja alc
        INNER JOIN PreciosArticulo pa ON pa.IdListaPrecio = alc.IdListaPrecio
        WHERE @IdCaja IS NOT NULL
          AND alc.IdCaja = @IdCaja
          AND alc.Activo = 1
          AND pa.IdArticulo = @IdArticulo
    ),
    (
        SELECT TOP 1 pa.Precio
        FROM AsignacionListaTienda alt
        INNER JOIN PreciosArticulo pa ON pa.IdListaPrecio = alt.IdListaPrecio
        WHERE @IdTienda IS NOT NULL
          AND alt.IdTienda = @IdTienda
          AND alt.Activo = 1
          AND pa.IdArticulo = @IdArticulo
    ),
    (
        SELECT TOP 1 a.PrecioVenta
        FROM Articulos a
        WHERE a.IdArticulo = @IdArticulo
    ),
    0
) AS Precio" + ColumnaCasilla("@IdArticulo");

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ObtenerPrecioLegacy));
                using var cmd = new SqlCommand(sql, cnn);

                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@IdCliente", (object?)idCliente ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdCaja", (object?)idCaja ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdTienda", (object?)idTienda ?? DBNull.Value);

                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return default;

                decimal precio = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
                // A COALESCE that ends at 0, or a non-positive price, is reported as not found so
                // the base-price step still runs.
                return precio > 0m ? new PrecioResuelto(precio, null, null, LeerCasilla(rd)) : default;
            }
            catch
            {
                return default;
            }
        }

        // Sin cliente/lista: precio base + casilla (IVA incluido / más impuesto) definida en el artículo.
        private static PrecioResuelto ObtenerPrecioBaseArticulo(int idArticulo)
        {
            // No table check and no try/catch here, so failures reach the caller. A missing
            // article gives default; a NULL PrecioVenta gives a price of 0 that still carries the
            // tax flag.
            string sql = "SELECT TOP 1 ISNULL(a.PrecioVenta, 0)" + ColumnaCasilla("@IdArticulo")
                       + " FROM Articulos a WHERE a.IdArticulo = @IdArticulo";
            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerPrecioBaseArticulo));
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return default;
            return new PrecioResuelto(rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0)), null, null, LeerCasilla(rd));
        }

        /// <summary>
        /// Busca un precio por volumen (escala) para el artículo dado en la cantidad pedida.
        /// Entre los tramos activos cuya CantidadMinima alcanza la cantidad (sin pasar la CantidadMaxima),
        /// se elige el de mayor CantidadMinima.
        /// </summary>
        private static PrecioResuelto ObtenerPrecioVolumen(int idArticulo, decimal cantidad)
        {
            // A quantity of zero or less cannot fall in any tier, so the lookup is skipped without
            // opening a connection.
            if (cantidad <= 0m) return default;

            using var cnn = SqlConnectionFactory.OpenNew(
                nameof(ObtenerPrecioVolumen));

            // Unlike the other lookups, this checks the table directly on every call instead of
            // through the cached TablaExiste.
            using var cmdExiste = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.PreciosVolumen', 'U') IS NULL THEN 0 ELSE 1 END",
                cnn);
            int tablaExiste = Convert.ToInt32(cmdExiste.ExecuteScalar());
            if (tablaExiste == 0) return default;

            // Bounds are inclusive and a NULL maximum is open-ended. For example, with tiers 1–9
            // at 10 and 10–∞ at 8, quantity 12 gets 8 and quantity 5 gets 10. When tiers overlap,
            // the larger minimum wins.
            using var cmd = new SqlCommand(@"
SELECT TOP 1 pv.Precio" + ColumnaCasilla("@IdArticulo") + @"
FROM PreciosVolumen pv
WHERE pv.IdArticulo = @IdArticulo
  AND pv.Activo = 1
  AND @Cantidad >= pv.CantidadMinima
  AND (@Cantidad <= ISNULL(pv.CantidadMaxima, @Cantidad))
ORDER BY pv.CantidadMinima DESC" + IxriZo.Precios.PrecioVigenteSql.DesempateVolumen(cnn, null, "pv"), cnn);

            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
            cmd.Parameters.AddWithValue("@Cantidad", cantidad);

            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return default;

            decimal precio = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
            return precio > 0m ? new PrecioResuelto(precio, null, null, LeerCasilla(rd)) : default;
        }

        /// <summary>
        /// Reads the price, list id and level by position and the tax flag by name. The FieldCount
        /// guards let a narrower SELECT still work, leaving list id and level null.
        /// </summary>
        private static PrecioResuelto LeerPrecioListaNivel(SqlCommand cmd)
        {
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return default;

            decimal precio = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
            if (precio <= 0m) return default;

            int? listaId = rd.FieldCount > 1 && !rd.IsDBNull(1) ? Convert.ToInt32(rd.GetValue(1)) : (int?)null;
            int? nivel = rd.FieldCount > 2 && !rd.IsDBNull(2) ? Convert.ToInt32(rd.GetValue(2)) : (int?)null;
            return new PrecioResuelto(precio, listaId, nivel, LeerCasilla(rd));
        }

        /// <summary>
        /// Only user tables in the dbo schema are checked, because of the "dbo." prefix and the 'U'
        /// type. An exception returns false without caching, so a temporary connection failure does
        /// not hide a table for the rest of the process.
        /// </summary>
        private static bool TablaExiste(string tabla)
        {
            // Cacheamos positivos y negativos: estos checks se repiten en cada renglón al
            // agregar/validar/imprimir.
            string key = "dbo." + tabla;
            // Concurrent first calls may each query the database; TryAdd keeps whichever result
            // arrives first.
            if (_tablaCache.TryGetValue(key, out bool cached))
                return cached;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(TablaExiste));
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@obj", key);
                // The result is 1 when OBJECT_ID finds a user table with that name and 0
                // otherwise.
                bool result = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                // Siempre se cachea, incluso false (objeto aún no migrado): el resultado no
                // cambia sin redeploy/restart de la app.
                _tablaCache.TryAdd(key, result);
                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same caching rule as TablaExiste: both true and false are stored, and errors
        /// are returned as false without being stored.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            string key = "dbo." + tabla + "." + columna;
            if (_columnaCache.TryGetValue(key, out bool cached))
                return cached;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    nameof(ColumnaExiste));
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@obj, @col) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@col", columna);
                bool result = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                _columnaCache.TryAdd(key, result);
                return result;
            }
            catch
            {
                return false;
            }
        }

        private static string ConstruirFiltroCantidadPrecios(string alias)
        {
            bool hasMin = ColumnaExiste("Precios", "CantidadMinima");
            bool hasMax = ColumnaExiste("Precios", "CantidadMaxima");
            if (!hasMin && !hasMax) return string.Empty;

            string clause = string.Empty;
            if (hasMin)
                clause += $" AND @Cantidad >= ISNULL({alias}.CantidadMinima, 1)";
            if (hasMax)
                clause += $" AND @Cantidad <= ISNULL({alias}.CantidadMaxima, @Cantidad)";
            return clause;
        }

        // Desempate compartido: ver IxriZo.Precios.PrecioVigenteSql.
        private static string Desempate(SqlConnection cnn)
            => IxriZo.Precios.PrecioVigenteSql.DesempatePrecios(cnn, null, "p");

        // Ordena primero por nivel (el nivel 1 primero); sin columna, no agrega orden.
        private static string OrdenNivelLista()
        {
            // Returns text with a trailing comma, because the callers always append further ORDER
            // BY terms that end with FechaUltimaModificacion.
            if (!ColumnaExiste("Precios", "NivelPrecio"))
                return string.Empty;
            return "ISNULL(p.NivelPrecio, 1) ASC, ";
        }        private static string ConstruirOrdenCantidadPrecios(string alias)
        {
            // Within one level, the row with the largest minimum the quantity reaches wins. For
            // example, quantity 12 with rows at minimum 1 and minimum 10 picks the minimum-10 row.
            // The trailing comma is for the terms appended after it.
            if (ColumnaExiste("Precios", "CantidadMinima"))
                return $"ISNULL({alias}.CantidadMinima, 1) DESC, ";
            return string.Empty;
        }
    }
}
