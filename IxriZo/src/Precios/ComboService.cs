/*
 * Saves, loads and deletes price combos kept in dbo.Combos and its child tables (CombosDetalle,
 * CombosTienda, CombosNivel), and looks up which combo benefit or fixed-price package applies to
 * the articles of a ticket. Each save or delete runs in one transaction: a permission check
 * through AlcancePromocionesRepo, rejection of rows whose Modo is 'K', the header write, the child
 * lists, the audit entry and then the commit; any exception rolls back and is rethrown. Ticket
 * lookups first call Esquema, which finds out which tables and columns exist and caches the answer
 * in a static field only when the schema is complete. They then build SQL whose filters depend on
 * that answer. Lookup failures are swallowed: the caller gets empty results plus an out flag,
 * while ListarCombos and CargarCombo only log the error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
    /// <summary>
    /// Combos nativos: alta, baja y cambio, y consulta del beneficio que aplica a
    /// los artículos de un ticket.
    /// </summary>
    public static class ComboService
    {
        /// <summary>Cache del esquema COMPLETO. A diferencia de un bool suelto, no puede
        /// quedar pegada en true (ni en false) a media migración de despliegue.</summary>
        private static EsquemaCombos _esquemaCompleto;

        // ====================================================
        // LISTAR / CARGAR / GUARDAR / ELIMINAR (CRUD)
        // ====================================================

        public static DataTable ListarCombos()
        {
            // Errors are only logged, so a caller sees a missing table or a dropped connection as
            // a list with no rows rather than as an exception.
            var dt = new DataTable();
            try
            {
                ComboSchemaHelper.AsegurarTablas();
                using var cnn = SqlConnectionFactory.OpenNew("ListarCombos");
                // Sólo los de precio: un paquete vive en «Paquetes».
                using var da = new SqlDataAdapter(
                    "SELECT IdCombo, Nombre FROM dbo.Combos WHERE ISNULL(Modo, 'D') = 'D' ORDER BY Nombre", cnn);
                // ISNULL(Modo, 'D') also lists rows whose Modo is null, which lets rows created
                // before the Modo column existed still appear here.
                da.Fill(dt);
            }
            catch (Exception ex) { AppLogger.Debug("[ComboService.Listar] " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// Returns the combo's id. An IdCombo of zero or less means insert, and the new identity
        /// value is returned.
        /// </summary>
        public static int GuardarCombo(ComboInfo c, IxriZo.Core.Franquicias.UsuarioPromociones usuario = null)
        {
            ComboSchemaHelper.AsegurarTablas();
            using var cnn = SqlConnectionFactory.OpenNew("GuardarCombo");
            using var tx = cnn.BeginTransaction();
            try
            {
                // The permission check runs inside the transaction before any write, so a refusal
                // throws and the rollback leaves nothing changed.
                AlcancePromocionesRepo.ExigirPuedeGuardar(
                    cnn, tx, TablaAlcance.Combos,
                    (int?)c.IdCombo,
                    usuario, IxriZo.Core.Franquicias.TextoPromocion.Combo, c.Tiendas);

                // esAlta is captured before id is overwritten by the insert, because the audit
                // text further down still needs to know which case ran.
                bool esAlta = c.IdCombo <= 0; int id = c.IdCombo;
                // Only existing rows are checked. A row whose Modo is 'K' throws here, so this
                // form cannot overwrite a package's header or members.
                if (!esAlta) ExigirEsCombo(cnn, tx, id);
                if (id <= 0)
                {
                    using var ins = new SqlCommand(@"
INSERT INTO dbo.Combos (Nombre, IdArticuloDisparador, CantidadDisparador, TipoBeneficio, ValorBeneficio,
                        TieneVigencia, FechaInicio, FechaFin, LimiteArticulos, Activo)
VALUES (@n,@disp,@cant,@tipo,@val,@tv,@fi,@ff,@lim,@act);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx);
                    // SCOPE_IDENTITY returns the identity created by this INSERT, and that id is
                    // then used for every child table below.
                    BindHeader(ins, c); id = Convert.ToInt32(ins.ExecuteScalar());
                }
                else
                {
                    using var upd = new SqlCommand(@"
UPDATE dbo.Combos SET Nombre=@n, IdArticuloDisparador=@disp, CantidadDisparador=@cant,
       TipoBeneficio=@tipo, ValorBeneficio=@val, TieneVigencia=@tv, FechaInicio=@fi,
       FechaFin=@ff, LimiteArticulos=@lim, Activo=@act
WHERE IdCombo=@id;", cnn, tx);
                    BindHeader(upd, c); upd.Parameters.AddWithValue("@id", id); upd.ExecuteNonQuery();
                }

                // Each child list is replaced as a whole: all rows for the combo are deleted and
                // the filtered values are inserted again. A null list therefore leaves the combo
                // with no rows in that table.
                ReemplazarLista(cnn, tx, "CombosDetalle", "IdArticulo", id, c.Objetivos);
                ReemplazarLista(cnn, tx, "CombosTienda", "IdTienda", id, c.Tiendas);
                ReemplazarLista(cnn, tx, "CombosNivel", "NivelPrecio", id, c.Niveles);
                // The audit row is written in the same transaction, so it disappears if the commit
                // never happens. Numbers use the invariant culture: a trigger quantity of 2.5
                // prints "2.5", and 2 prints "2".
                AuditLogService.LogEnTrx(cnn, tx, "Precios", esAlta ? "Alta de combo" : "Cambio de combo",
                    $"«{c.Nombre}»: disparador {c.IdArticuloDisparador} ×{c.CantidadDisparador.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"beneficio {c.TipoBeneficio} {c.ValorBeneficio.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}; " +
                    $"{c.Objetivos?.Count ?? 0} artículo(s); {AlcancePromocionesRepo.Describir(c.Tiendas, null)}; " +
                    $"{(c.Activo ? "activo" : "inactivo")}.",
                    "Combos", id.ToString(System.Globalization.CultureInfo.InvariantCulture), "Info", "FrmCombos");
                tx.Commit(); return id;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Returns null in three cases: no row for the id, the row is a package, or any exception
        /// (which is logged).
        /// </summary>
        public static ComboInfo CargarCombo(int idCombo)
        {
            try
            {
                ComboSchemaHelper.AsegurarTablas();
                using var cnn = SqlConnectionFactory.OpenNew("CargarCombo");
                ComboInfo c = null;
                using (var cmd = new SqlCommand("SELECT * FROM dbo.Combos WHERE IdCombo=@id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idCombo);
                    using var dr = cmd.ExecuteReader();
                    // Null columns get defaults here: trigger quantity 1, benefit value 0, no
                    // validity period, and Activo true. Together with BindHeader, this means a
                    // null or non-positive trigger quantity always means 1.
                    if (dr.Read() && !EsPaquete(dr))
                        c = new ComboInfo
                        {
                            IdCombo = idCombo, Nombre = dr["Nombre"]?.ToString() ?? "",
                            IdArticuloDisparador = ToInt(dr["IdArticuloDisparador"]),
                            CantidadDisparador = ToDec(dr["CantidadDisparador"], 1m),
                            TipoBeneficio = TipoDeTexto(dr["TipoBeneficio"]),
                            ValorBeneficio = ToDec(dr["ValorBeneficio"], 0m),
                            TieneVigencia = dr["TieneVigencia"] != DBNull.Value && Convert.ToBoolean(dr["TieneVigencia"]),
                            FechaInicio = dr["FechaInicio"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["FechaInicio"]) : null,
                            FechaFin = dr["FechaFin"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["FechaFin"]) : null,
                            LimiteArticulos = dr["LimiteArticulos"] != DBNull.Value ? (int?)Convert.ToInt32(dr["LimiteArticulos"]) : null,
                            Activo = dr["Activo"] == DBNull.Value || Convert.ToBoolean(dr["Activo"])
                        };
                }
                // The reader's using block has already closed it at this point. That matters
                // because the list reads below issue new commands on the same connection.
                if (c == null) return null;
                c.Objetivos = LeerLista(cnn, "CombosDetalle", "IdArticulo", idCombo);
                c.Tiendas = LeerLista(cnn, "CombosTienda", "IdTienda", idCombo);
                c.Niveles = LeerLista(cnn, "CombosNivel", "NivelPrecio", idCombo);
                return c;
            }
            catch (Exception ex) { AppLogger.Debug("[ComboService.Cargar] " + ex.Message); return null; }
        }

        /// <summary>
        /// The permission check comes first, then the package check, so a package id cannot be
        /// deleted from this form.
        /// </summary>
        public static void EliminarCombo(int idCombo, IxriZo.Core.Franquicias.UsuarioPromociones usuario = null)
        {
            ComboSchemaHelper.AsegurarTablas();
            using var cnn = SqlConnectionFactory.OpenNew("EliminarCombo");
            using var tx = cnn.BeginTransaction();
            try
            {
                AlcancePromocionesRepo.ExigirPuedeCambiar(
                    cnn, tx, TablaAlcance.Combos, idCombo,
                    usuario, IxriZo.Core.Franquicias.TextoPromocion.Combo);
                ExigirEsCombo(cnn, tx, idCombo);
                // The name and stores are read before the deletes so that the audit entry can
                // describe what is being removed.
                string nombre; List<int> tiendas;
                using (var cn = new SqlCommand("SELECT Nombre FROM dbo.Combos WHERE IdCombo=@id", cnn, tx))
                { cn.Parameters.AddWithValue("@id", idCombo); nombre = Convert.ToString(cn.ExecuteScalar()) ?? string.Empty; }
                tiendas = AlcancePromocionesRepo.Leer(
                    cnn, tx, TablaAlcance.Combos, idCombo).Tiendas;
                AuditLogService.LogEnTrx(cnn, tx, "Precios", "Baja de combo",
                    $"«{nombre}»; {AlcancePromocionesRepo.Describir(tiendas, null)}.",
                    "Combos", idCombo.ToString(System.Globalization.CultureInfo.InvariantCulture), "Info", "FrmCombos");
                // Child tables are emptied before the header row. The table names come from this
                // fixed array, so the concatenated SQL only ever names these four tables.
                foreach (var tabla in new[] { "CombosDetalle", "CombosTienda", "CombosNivel", "Combos" })
                {
                    using var cmd = new SqlCommand("DELETE FROM dbo." + tabla + " WHERE IdCombo=@id", cnn, tx);
                    cmd.Parameters.AddWithValue("@id", idCombo); cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        // ====================================================
        // CONSULTA POR ÍTEM
        // ====================================================

        /// <summary>El beneficio que un artículo aporta al carrito, o null.</summary>
        public static ComboBeneficio ObtenerBeneficio(int idArticuloObjetivo,
            IReadOnlyDictionary<int, decimal> cantidadesEnCarrito, int idTienda, int nivelPrecio)
        {
            // A non-positive id returns null without touching the database.
            if (idArticuloObjetivo <= 0) return null;
            // Delegates to the batch lookup with a one-element list and picks this id's entry out
            // of the returned map.
            var lote = ObtenerBeneficios(new[] { idArticuloObjetivo }, cantidadesEnCarrito, idTienda, nivelPrecio);
            return lote.TryGetValue(idArticuloObjetivo, out var b) ? b : null;
        }

        /// <summary>
        /// El beneficio de TODOS los artículos dados en UNA consulta. Solo entran los
        /// disparadores que están en el carrito y con la cantidad mínima cumplida; de
        /// varias promociones posibles gana la más reciente. Consulta defensiva: sin red
        /// o sin las tablas, el ticket sigue calculándose sin combo. Llamar FUERA del
        /// ciclo del cálculo.
        /// </summary>
        public static Dictionary<int, ComboBeneficio> ObtenerBeneficios(
            IEnumerable<int> idsObjetivo, IReadOnlyDictionary<int, decimal> cantidadesEnCarrito,
            int idTienda, int nivelPrecio)
        => ObtenerBeneficios(idsObjetivo, cantidadesEnCarrito, idTienda, nivelPrecio, out _);

        /// <summary>
        /// Igual que la anterior, pero deja ENTERADO al llamador de si la consulta
        /// FALLÓ (red, permisos, tablas). Con el mapa vacío de fábula ambos casos son
        /// «nadie tiene promo»; sin esta bandera, una caída de red abriría la caja con
        /// el precio de lista y el operador no tendría manera de saberlo.
        /// </summary>
        public static Dictionary<int, ComboBeneficio> ObtenerBeneficios(
            IEnumerable<int> idsObjetivo, IReadOnlyDictionary<int, decimal> cantidadesEnCarrito,
            int idTienda, int nivelPrecio, out bool falloConsulta)
        {
            // The flag stays false on every early return, because empty input is not a failed
            // query.
            falloConsulta = false;
            var resultado = new Dictionary<int, ComboBeneficio>();
            // An empty cart returns an empty map without opening a connection, since no trigger
            // can be satisfied.
            if (idsObjetivo == null || cantidadesEnCarrito == null || cantidadesEnCarrito.Count == 0)
                return resultado;
            // Ids are reduced to distinct positive values. For example, targets {5, 5, 0, -1}
            // become [5].
            var objetivos = idsObjetivo.Where(x => x > 0).Distinct().ToList();
            var carrito = cantidadesEnCarrito.Keys.Where(x => x > 0).Distinct().ToList();
            if (objetivos.Count == 0 || carrito.Count == 0) return resultado;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerBeneficios");
                var esq = Esquema(cnn);
                // Missing tables give an empty map with falloConsulta still false, which differs
                // from the exception path below.
                if (!esq.Combos) return resultado;   // tablas no migradas: el ticket sigue sin combo
                // Both id lists are joined as integers straight into the IN clauses. Only the
                // store and price level are sent as parameters.
                using var cmd = new SqlCommand(SqlCombos(esq,
                    string.Join(",", objetivos), string.Join(",", carrito)), cnn);
                cmd.Parameters.AddWithValue("@tienda", idTienda);
                cmd.Parameters.AddWithValue("@nivel", nivelPrecio);
                using var dr = cmd.ExecuteReader();
                LeerCombos(dr, cantidadesEnCarrito, resultado);
            }
            catch (Exception ex)
            {
                // Any partial result is cleared so that a failure never leaves a half-filled map
                // that could look like real promotions.
                falloConsulta = true;
                resultado.Clear();
                AppLogger.Debug("[ComboService.ObtenerBeneficios] " + ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Una sola ida y vuelta a SQL: combos de precio (por disparador, como siempre) y,
        /// ADEMÁS, los paquetes de precio fijo vigentes con al menos un miembro en el
        /// carrito. El mapa de siempre se puebla igual: los paquetes no llegan ahí, así
        /// que un paquete y un combo de precio conviven sin estorbarse.
        /// </summary>
        public static (Dictionary<int, ComboBeneficio> Beneficios, IReadOnlyList<PaqueteVigente> Paquetes)
            ObtenerParaTicket(IReadOnlyDictionary<int, decimal> cantidadesEnCarrito,
                IEnumerable<int> idsCandidatos, int idTienda, int nivelPrecio, out bool falloConsulta)
        {
            falloConsulta = false;
            var beneficios = new Dictionary<int, ComboBeneficio>();
            var paquetes = new List<PaqueteVigente>();
            if (cantidadesEnCarrito == null || cantidadesEnCarrito.Count == 0)
                return (beneficios, paquetes);
            // Only positive, distinct cart ids are kept. They go into both the trigger IN list and
            // the package membership test.
            var carrito = cantidadesEnCarrito.Keys.Where(x => x > 0).Distinct().ToList();
            // TODOS los renglones del carrito, con o sin promo: un artículo que hace de
            // disparador y de objetivo a la vez (llevas dos, el segundo sale con regalo)
            // tiene que encontrar en este conjunto a su propio disparador.
            var candidatos = (idsCandidatos ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();
            // This check comes after candidates is built but before any connection is opened. An
            // empty cart means there are no combos and no packages.
            if (carrito.Count == 0) return (beneficios, paquetes);
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerParaTicket");
                var esq = Esquema(cnn);
                if (!esq.Combos) return (beneficios, paquetes);   // tablas no migradas
                // The batch always produces two result sets in a fixed order. When there are no
                // candidates, or the package columns are missing, a zero-row "SELECT TOP 0" stands
                // in, so the packages always sit in the second set.
                var sql = (candidatos.Count > 0
                    ? SqlCombos(esq, string.Join(",", candidatos), string.Join(",", carrito))
                    : "SELECT TOP 0 1 AS Nada") + ";\n" +
                    (esq.Paquetes ? SqlPaquetes(esq, string.Join(",", carrito)) : "SELECT TOP 0 1 AS Nada");
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@tienda", idTienda);
                cmd.Parameters.AddWithValue("@nivel", nivelPrecio);
                using var dr = cmd.ExecuteReader();
                // When there are no candidates, the first set is the zero-row placeholder and is
                // never read; NextResult below simply skips over it.
                if (candidatos.Count > 0) LeerCombos(dr, cantidadesEnCarrito, beneficios);
                // Packages are read only when the schema has the package columns; otherwise the
                // second set is the zero-row placeholder.
                if (dr.NextResult() && esq.Paquetes) LeerPaquetes(dr, paquetes);
            }
            catch (Exception ex)
            {
                falloConsulta = true;
                // Both collections are cleared together, so after a failure the caller never gets
                // combos without packages or packages without combos.
                beneficios.Clear(); paquetes.Clear();
                AppLogger.Debug("[ComboService.ObtenerParaTicket] " + ex.Message);
            }
            return (beneficios, paquetes);
        }

        // Qué tablas y columnas de combos y paquetes tiene la base.
        private sealed record EsquemaCombos(bool Combos, bool Tienda, bool Nivel, bool Modo, bool Paquetes)
        {
            /// <summary>
            /// Completo is true only when all five flags are true, and only then does Esquema store
            /// the record in the static cache.
            /// </summary>
            public bool Completo => Combos && Tienda && Nivel && Modo && Paquetes;
        }

        /// <summary>
        /// Reads the static field once into a local so the null check and the return use the same
        /// value. While the schema is incomplete, every call queries again, so the cache fills on
        /// the first call after the migration finishes.
        /// </summary>
        private static EsquemaCombos Esquema(SqlConnection cnn)
        {
            var cache = _esquemaCompleto;
            if (cache != null) return cache;
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.Combos','U') IS NULL OR OBJECT_ID('dbo.CombosDetalle','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.CombosTienda','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.CombosNivel','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Combos','Modo') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Combos','PaqueteActivo') IS NULL OR COL_LENGTH('dbo.Combos','CantidadLimite') IS NULL
                 OR COL_LENGTH('dbo.Combos','VecesUsada') IS NULL OR COL_LENGTH('dbo.CombosDetalle','Cantidad') IS NULL
                 OR COL_LENGTH('dbo.CombosDetalle','PrecioConImpuestos') IS NULL THEN 0 ELSE 1 END", cnn))
            using (var dr = cmd.ExecuteReader())
            {
                // A SELECT with no FROM always returns exactly one row, so this Read always has a
                // row to read. The first flag requires both dbo.Combos and dbo.CombosDetalle.
                dr.Read();
                var e = new EsquemaCombos(dr.GetInt32(0) == 1, dr.GetInt32(1) == 1, dr.GetInt32(2) == 1,
                    dr.GetInt32(3) == 1, dr.GetInt32(4) == 1);
                if (e.Completo) _esquemaCompleto = e;   // a medias NO se cacha
                return e;
            }
        }

        private static string CondAlcance(EsquemaCombos e) =>
            (e.Tienda ? @"
  AND ( NOT EXISTS (SELECT 1 FROM dbo.CombosTienda t WHERE t.IdCombo = c.IdCombo)
        OR EXISTS (SELECT 1 FROM dbo.CombosTienda t WHERE t.IdCombo = c.IdCombo AND t.IdTienda = @tienda) )" : "") +
            (e.Nivel ? @"
  AND ( NOT EXISTS (SELECT 1 FROM dbo.CombosNivel n WHERE n.IdCombo = c.IdCombo)
        OR EXISTS (SELECT 1 FROM dbo.CombosNivel n WHERE n.IdCombo = c.IdCombo AND n.NivelPrecio = @nivel) )" : "");

        /// <summary>
        /// With TieneVigencia = 0 the dates are ignored. Otherwise both bounds are inclusive and
        /// compared against the current moment from SqlAhora cast to DATE, and a null bound is
        /// open, so a FechaFin equal to today still matches.
        /// </summary>
        private static string CondVigencia() =>
            $@"
  AND ( c.TieneVigencia = 0
     OR ( (c.FechaInicio IS NULL OR c.FechaInicio <= CAST({Configuracion.HorarioSistema.SqlAhora()} AS DATE))
      AND (c.FechaFin    IS NULL OR c.FechaFin    >= CAST({Configuracion.HorarioSistema.SqlAhora()} AS DATE)) ) )";

        /// <summary>
        /// Produces one row per pair of target article and combo, ordered by target and then newest
        /// IdCombo first; LeerCombos depends on that order. Only combos whose trigger article is in
        /// the cart are returned, a null Activo counts as active, and the Modo filter is added only
        /// when the column exists.
        /// </summary>
        private static string SqlCombos(EsquemaCombos e, string csvObjetivos, string csvCarrito) => $@"
SELECT d.IdArticulo AS Objetivo,
       c.IdCombo, c.TipoBeneficio, c.ValorBeneficio, c.IdArticuloDisparador,
       ISNULL(c.CantidadDisparador,1) AS CantidadDisparador, c.LimiteArticulos
FROM dbo.Combos c
INNER JOIN dbo.CombosDetalle d ON d.IdCombo = c.IdCombo AND d.IdArticulo IN ({csvObjetivos})
WHERE ISNULL(c.Activo,1) = 1
  AND c.IdArticuloDisparador IN ({csvCarrito}){(e.Modo ? @"
  AND ISNULL(c.Modo, 'D') = 'D'" : "")}{CondVigencia()}{CondAlcance(e)}
ORDER BY d.IdArticulo, c.IdCombo DESC";

        /// <summary>
        /// Selects active packages (Modo 'K' with PaqueteActivo = 1) that have at least one member
        /// in the cart, and returns all of their members, not just the ones in the cart. Ordering
        /// by IdCombo keeps each package's rows next to each other, which LeerPaquetes relies on.
        /// </summary>
        private static string SqlPaquetes(EsquemaCombos e, string csvCarrito) => $@"
SELECT c.IdCombo, c.Nombre, c.LimiteArticulos, c.CantidadLimite, c.VecesUsada,
       d.IdArticulo, d.Cantidad, d.PrecioConImpuestos
FROM dbo.Combos c
INNER JOIN dbo.CombosDetalle d ON d.IdCombo = c.IdCombo
WHERE c.Modo = 'K' AND c.PaqueteActivo = 1
  AND EXISTS (SELECT 1 FROM dbo.CombosDetalle x WHERE x.IdCombo = c.IdCombo AND x.IdArticulo IN ({csvCarrito})){CondVigencia()}{CondAlcance(e)}
ORDER BY c.IdCombo DESC, d.IdComboDetalle";

        /// <summary>El primer disparador cumplido gana (más reciente primero).</summary>
        private static void LeerCombos(SqlDataReader dr,
            IReadOnlyDictionary<int, decimal> cantidadesEnCarrito, Dictionary<int, ComboBeneficio> resultado)
        {
            // Because rows come newest first, the first row that meets its trigger quantity claims
            // the target. A newer combo whose trigger falls short does not block an older one. For
            // example, if combo 9 needs 3 of article 4 and the cart holds 2, while combo 5 needs
            // 1, then combo 5 wins.
            while (dr.Read())
            {
                int objetivo = ToInt(dr["Objetivo"]);
                if (objetivo <= 0 || resultado.ContainsKey(objetivo)) continue;
                int disparador = ToInt(dr["IdArticuloDisparador"]);
                // A null, zero or negative trigger quantity is treated as 1.
                decimal cantMin = ToDec(dr["CantidadDisparador"], 1m); if (cantMin <= 0) cantMin = 1m;
                // A trigger missing from the cart leaves pedido at 0, which fails any minimum
                // quantity of at least 1.
                cantidadesEnCarrito.TryGetValue(disparador, out decimal pedido);
                if (pedido < cantMin) continue;
                resultado[objetivo] = new ComboBeneficio
                {
                    IdCombo = ToInt(dr["IdCombo"]),
                    Tipo = TipoDeTexto(dr["TipoBeneficio"]),
                    Valor = ToDec(dr["ValorBeneficio"], 0m),
                    CantidadDisparador = cantMin,
                    LimiteArticulos = dr["LimiteArticulos"] != DBNull.Value
                        ? (int?)Convert.ToInt32(dr["LimiteArticulos"]) : null
                };
            }
        }

        /// <summary>
        /// Groups consecutive rows by IdCombo into one PaqueteVigente each. Cerrar emits the group
        /// in progress; it does nothing while actual is still 0, which is why the first row adds
        /// nothing.
        /// </summary>
        private static void LeerPaquetes(SqlDataReader dr, List<PaqueteVigente> paquetes)
        {
            int actual = 0; string nombre = string.Empty; int? limite = null, disponible = null;
            var miembros = new List<MiembroPaquete>();
            // miembros.ToList() hands the package its own copy, so the Clear that follows does not
            // empty members that were already emitted.
            void Cerrar() { if (actual > 0) paquetes.Add(new PaqueteVigente(actual, nombre, limite, disponible, miembros.ToList())); miembros.Clear(); }
            while (dr.Read())
            {
                int id = ToInt(dr["IdCombo"]);
                if (id != actual)
                {
                    Cerrar();
                    actual = id;
                    nombre = Convert.ToString(dr["Nombre"]) ?? string.Empty;
                    limite = dr["LimiteArticulos"] != DBNull.Value ? (int?)Convert.ToInt32(dr["LimiteArticulos"]) : null;
                    // The remaining uses are CantidadLimite minus VecesUsada, floored at 0, with a
                    // null VecesUsada counted as 0. For example, 10 − 12 gives 0. A null
                    // CantidadLimite gives null.
                    disponible = dr["CantidadLimite"] != DBNull.Value
                        ? (int?)Math.Max(0, Convert.ToInt32(dr["CantidadLimite"]) -
                            (dr["VecesUsada"] == DBNull.Value ? 0 : Convert.ToInt32(dr["VecesUsada"]))) : null;
                }
                miembros.Add(new MiembroPaquete(ToInt(dr["IdArticulo"]), ToDec(dr["Cantidad"], 0m),
                    ToDec(dr["PrecioConImpuestos"], 0m)));
            }
            // The last package has no following row to trigger its Cerrar, so it is flushed here.
            Cerrar();
        }

        /// <summary>
        /// Looks up the column by name because SELECT * may not include Modo. Without that column
        /// the row is never a package, and padding around "K" is trimmed before the comparison.
        /// </summary>
        private static bool EsPaquete(SqlDataReader dr)
        {
            for (int i = 0; i < dr.FieldCount; i++)
                if (string.Equals(dr.GetName(i), "Modo", StringComparison.OrdinalIgnoreCase))
                    return (Convert.ToString(dr.GetValue(i)) ?? string.Empty).Trim() == "K";
            return false;
        }

        /// <summary>
        /// A missing row or a null Modo reads as "D", so only a row with Modo 'K' throws; an id
        /// with no row passes this check.
        /// </summary>
        private static void ExigirEsCombo(SqlConnection cnn, SqlTransaction tx, int id)
        {
            using var cmd = new SqlCommand("SELECT ISNULL(Modo, 'D') FROM dbo.Combos WHERE IdCombo = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", id);
            if ((Convert.ToString(cmd.ExecuteScalar()) ?? "D").Trim() == "K")
                throw new InvalidOperationException("Ese renglón es un paquete: se edita en «Paquetes», no en «Combos».");
        }

        /// <summary>
        /// Any character other than 'P' or 'N' is written as "D".
        /// </summary>
        internal static string TipoTexto(char tipo) =>
            tipo == 'P' ? "P" : (tipo == 'N' ? "N" : "D");

        /// <summary>
        /// Reading is case-insensitive and looks only at the first character after trimming: " p"
        /// gives 'P', "Nx" gives 'N', "x" gives 'D', and null gives 'D'.
        /// </summary>
        internal static char TipoDeTexto(object valor)
        {
            string t = (valor?.ToString() ?? "D").Trim().ToUpperInvariant();
            return t.FirstOrDefault() == 'P' ? 'P' : (t.FirstOrDefault() == 'N' ? 'N' : 'D');
        }

        /// <summary>
        /// Shared by the INSERT and the UPDATE so both write the same columns. A trigger quantity
        /// of zero or less is stored as 1, and null dates or limit become DBNull.
        /// </summary>
        private static void BindHeader(SqlCommand cmd, ComboInfo c)
        {
            cmd.Parameters.AddWithValue("@n", c.Nombre ?? "");
            cmd.Parameters.AddWithValue("@disp", c.IdArticuloDisparador);
            cmd.Parameters.AddWithValue("@cant", c.CantidadDisparador <= 0 ? 1m : c.CantidadDisparador);
            cmd.Parameters.AddWithValue("@tipo", TipoTexto(c.TipoBeneficio));
            cmd.Parameters.AddWithValue("@val", c.ValorBeneficio);
            cmd.Parameters.AddWithValue("@tv", c.TieneVigencia);
            cmd.Parameters.AddWithValue("@fi", (object)c.FechaInicio ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ff", (object)c.FechaFin ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lim", (object)c.LimiteArticulos ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@act", c.Activo);
        }

        /// <summary>
        /// Deletes all of the combo's rows in the table, then inserts one row per distinct positive
        /// value. For example, [4, 4, 0, 9] inserts 4 and 9.
        /// </summary>
        private static void ReemplazarLista(SqlConnection cnn, SqlTransaction tx,
            string tabla, string col, int idCombo, List<int> valores)
        {
            using (var del = new SqlCommand("DELETE FROM dbo." + tabla + " WHERE IdCombo=@id", cnn, tx))
            { del.Parameters.AddWithValue("@id", idCombo); del.ExecuteNonQuery(); }
            foreach (var v in (valores ?? new List<int>()).Where(x => x > 0).Distinct())
            {
                using var ins = new SqlCommand($"INSERT INTO dbo.{tabla} (IdCombo, {col}) VALUES (@id, @v)", cnn, tx);
                ins.Parameters.AddWithValue("@id", idCombo); ins.Parameters.AddWithValue("@v", v);
                ins.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null cells are skipped. There is no ORDER BY, so the list order is whatever the database
        /// returns.
        /// </summary>
        private static List<int> LeerLista(SqlConnection cnn, string tabla, string col, int idCombo)
        {
            var l = new List<int>();
            using var cmd = new SqlCommand($"SELECT {col} FROM dbo.{tabla} WHERE IdCombo=@id", cnn);
            cmd.Parameters.AddWithValue("@id", idCombo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) if (dr[0] != DBNull.Value) l.Add(Convert.ToInt32(dr[0]));
            return l;
        }

        /// <summary>
        /// Returns true only when a user table named dbo.&lt;tabla&gt; exists, and passes the name
        /// as a parameter to OBJECT_ID.
        /// </summary>
        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Null and DBNull become 0, and callers treat that as "no id" through their checks for
        /// values of zero or less.
        /// </summary>
        private static int ToInt(object o) => o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
        /// <summary>
        /// Returns the given default for null or DBNull instead of throwing, which lets each caller
        /// choose the fallback for a missing quantity or price.
        /// </summary>
        private static decimal ToDec(object o, decimal def) => o == null || o == DBNull.Value ? def : Convert.ToDecimal(o);
    }
}
