/*
 * Saves, loads, lists, deletes, validates, exports and stamps Carta Porte records kept in
 * dbo.CartaPorte and its child tables for locations, goods, vehicle with trailers, and transport
 * figures. Guardar writes the header and rebuilds every child row in one transaction. Cargar reads
 * them back into a CartaPorteFull, which the validators, the XML generator and TimbrarAsync all
 * start from. Validation has two layers: Validar checks structure without a database, then
 * ValidarCatalogos compares keys against catalog tables and skips any catalog that is empty.
 * Guardar's update and Eliminar act only on rows whose Estatus is 'Borrador', while MarcarTimbrada
 * moves a row to 'Timbrada'.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using IxriZo.Servicios;

namespace IxriZo.CartaPorte
{
    /// <summary>
    /// The class is static and has no fields, so nothing survives between calls. Every method that
    /// touches the database either receives a connection from its caller or opens its own through
    /// SqlConnectionFactory.OpenNew and disposes it before returning. The optional columns IdCCP,
    /// IdTienda and PesoBrutoVehicular are probed at run time instead of being assumed to exist.
    /// </summary>
    public static class CartaPorteService
    {
        // ── VALIDACIÓN PARA TIMBRAR ───────────────────────────────────────────
        // Se valida antes de llamar al PAC, para no gastar un timbre y para
        // decirle al cliente qué falta en vez de «un error técnico».
        public static string ValidarParaTimbrar(CartaPorteFull full)
        {
            // Primero la estructura (lo que falta o sobra), y ya con todo en su
            // sitio, los catálogos contra los valores que de verdad existen.
            return Validar(full) ?? ValidarCatalogos(full);
        }

        // ── VALIDACIÓN CONTRA LOS CATÁLOGOS DEL SAT ───────────────────────────
        // Claves de estado, códigos postales, claves de bienes y de unidad se
        // comparan con los catálogos guardados en la base. Si un catálogo está
        // vacío se salta esa comprobación.
        public static string ValidarCatalogos(CartaPorteFull full)
        {
            // Any exception inside this block goes to the catch below and makes the method return
            // null, the same value a clean check returns. That includes failing to open the
            // connection and a failing catalog query.
            try
            {
                // One connection serves all four catalog lookups and is disposed when the method
                // returns. The helpers run plain commands on it without a transaction.
                using var cnn = SqlConnectionFactory.OpenNew();

                // States are trimmed and upper-cased exactly as RevisarCatalogos normalises them,
                // so the strings looked up here are the strings tested there. The resulting set
                // also ignores case.
                var estados = Conjunto(cnn, "sat_estados", "clave",
                    full.Ubicaciones.Select(u => (u.Estado ?? "").Trim().ToUpperInvariant()));

                // Codes are only trimmed. Mapa then discards anything that is not exactly 5
                // characters before it queries.
                var cps = Mapa(cnn,
                    full.Ubicaciones.Select(u => (u.CodigoPostal ?? "").Trim()));

                // Product keys are trimmed but not upper-cased. Validar requires them to be digits
                // anyway.
                var claves = Conjunto(cnn, "sat_claves_prod_serv", "clave",
                    full.Mercancias.Select(m => (m.BienesTransp ?? "").Trim()));

                // Unit keys are upper-cased here, and RevisarCatalogos upper-cases them the same
                // way before testing membership.
                var unidades = Conjunto(cnn, "sat_unidades", "clave",
                    full.Mercancias.Select(m => (m.ClaveUnidad ?? "").Trim().ToUpperInvariant()));

                // Each catalog that came back null becomes a null delegate, which RevisarCatalogos
                // reads as "skip this check". Each lambda captures the set or map built above. The
                // postal-code delegate turns "not in the map" into null, which RevisarCatalogos
                // reports as an unknown code.
                return RevisarCatalogos(full,
                    estados == null ? null : e => estados.Contains(e),
                    cps == null ? null : (Func<string, string?>)(cp => cps.TryGetValue(cp, out var x) ? x : null),
                    claves == null ? null : c => claves.Contains(c),
                    unidades == null ? null : u => unidades.Contains(u));
            }
            catch (Exception ex)
            {
                // Si no se pudieron revisar los catálogos no se le niega el
                // timbre al cliente: se registra y se deja pasar.
                AppLogger.Warn("[CartaPorteService] No se pudieron revisar los catálogos del SAT: " + ex.Message);
                // Callers receive null both when the checks pass and when they could not run. Only
                // the warning log tells the two cases apart.
                return null;
            }
        }

        // Reglas puras, sin base de datos. Un delegado NULL = no hay catálogo y
        // esa comprobación se salta. «estadoDelCp» devuelve NULL cuando el
        // código postal no está en el catálogo.
        public static string RevisarCatalogos(CartaPorteFull full,
            Func<string, bool>? estadoExiste, Func<string, string?>? estadoDelCp,
            Func<string, bool>? claveExiste, Func<string, bool>? unidadExiste)
        {
            // Messages are collected rather than returned at the first problem, so the user sees
            // every catalog issue at once, up to the 15-line cap below.
            var pendientes = new List<string>();

            foreach (var u in full.Ubicaciones)
            {
                // A blank country counts as Mexico, which matches the 'MEX' default that
                // InsertarUbicacion writes. For example, Pais 'usa' skips the location, while Pais
                // null or ' mex ' gets checked.
                if (!string.IsNullOrWhiteSpace(u.Pais) && !u.Pais.Trim().Equals("MEX", StringComparison.OrdinalIgnoreCase))
                    continue; // fuera de México no va estado
                // The label is the location type, plus the sender or recipient name in parentheses
                // when there is one. For example, a Destino with name 'Bodega Norte' is labelled
                // 'Destino (Bodega Norte)'.
                var lugar = u.TipoUbicacion + (string.IsNullOrWhiteSpace(u.NombreRemitenteDestinatario)
                    ? "" : " (" + u.NombreRemitenteDestinatario + ")");
                string estado = (u.Estado ?? "").Trim().ToUpperInvariant();
                string cp = (u.CodigoPostal ?? "").Trim();

                // An empty state is not flagged here; Validar reports it as missing. This line
                // only flags a non-empty key that the catalog does not contain.
                if (estadoExiste != null && estado.Length > 0 && !estadoExiste(estado))
                    pendientes.Add($"{lugar}: «{estado}» no es una clave de estado del SAT " +
                        "(p. ej. JAL, NLE, CMX).");

                // Only 5-character codes are looked up, the same filter Mapa applies. A malformed
                // code is reported by Validar's format rule instead.
                if (estadoDelCp != null && cp.Length == 5)
                {
                    // null means the code is absent from the catalog, because Mapa leaves out
                    // codes it did not find. Any other value is the catalog's state for that code.
                    string? del = estadoDelCp(cp);
                    if (del == null)
                        pendientes.Add($"{lugar}: el C.P. {cp} no está en el catálogo del SAT.");
                    else if (estado.Length > 0 && !del.Trim().Equals(estado, StringComparison.OrdinalIgnoreCase))
                        pendientes.Add($"{lugar}: el C.P. {cp} es de {del.Trim()}, no de {estado}.");
                }
            }

            foreach (var m in full.Mercancias)
            {
                // The label for goods uses the description when present, otherwise a generic
                // phrase. It feeds both messages below.
                var bien = string.IsNullOrWhiteSpace(m.Descripcion) ? "Una mercancía" : "Mercancía «" + m.Descripcion + "»";
                string clave = (m.BienesTransp ?? "").Trim();
                // Keys that are not 8 characters are not looked up here. Validar already rejects
                // them by format.
                if (claveExiste != null && clave.Length == 8 && !claveExiste(clave))
                    pendientes.Add($"{bien}: la clave {clave} no está en el catálogo de productos y servicios del SAT.");

                string unidad = (m.ClaveUnidad ?? "").Trim().ToUpperInvariant();
                // Unknown unit keys are flagged only when the unit catalog has data and the key is
                // not empty. Validar reports an empty unit separately.
                if (unidadExiste != null && unidad.Length > 0 && !unidadExiste(unidad))
                    pendientes.Add($"{bien}: «{unidad}» no es una clave de unidad del SAT.");
            }

            // Distinct removes identical messages, for example two goods with the same description
            // and the same unknown key. At most 15 lines are returned, joined by newlines. Unlike
            // Validar, no ellipsis marks any lines that were dropped.
            var encontrados = pendientes.Distinct().ToList();
            return encontrados.Count == 0
                ? null
                : string.Join(Environment.NewLine, encontrados.Take(15));
        }

        // El conjunto de claves que el cliente usó y que EXISTEN en el catálogo.
        // null = catálogo vacío (no hay nada con qué comprobar).
        private static HashSet<string> Conjunto(SqlConnection cnn, string tabla, string columna,
            IEnumerable<string> valores)
        {
            // An empty or missing table gives null, which switches this check off in
            // RevisarCatalogos instead of failing every value.
            if (!CatalogoConDatos(cnn, tabla)) return null;

            // Blank values are dropped and duplicates removed, so each distinct value gets exactly
            // one parameter.
            var lista = valores.Where(v => v.Length > 0).Distinct().ToList();
            var encontrado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With nothing to look up, the method returns an empty set without querying. Unlike
            // null, an empty set still means the catalog exists and will be consulted.
            if (lista.Count == 0) return encontrado;

            // The IN list is built from numbered placeholders, one per distinct value; three
            // values give IN (@v0,@v1,@v2). The values themselves travel as parameters. The
            // selected key is trimmed, so it compares equal to the trimmed user value once it is
            // in the set.
            using var cmd = new SqlCommand(
                $"SELECT DISTINCT LTRIM(RTRIM({columna})) FROM dbo.{tabla} " +
                $"WHERE {columna} IN ({string.Join(",", lista.Select((_, i) => "@v" + i))})", cnn);
            for (int i = 0; i < lista.Count; i++) cmd.Parameters.AddWithValue("@v" + i, lista[i]);

            using var rd = cmd.ExecuteReader();
            // NULL keys are skipped. The set ignores case, so a user state 'jal' would still match
            // a catalog 'JAL'.
            while (rd.Read()) { if (!rd.IsDBNull(0)) encontrado.Add(rd.GetString(0)); }
            return encontrado;
        }

        // Código postal → clave del estado. null = catálogo vacío; un C.P. que
        // no está en el catálogo simplemente no aparece en el mapa.
        private static Dictionary<string, string> Mapa(SqlConnection cnn, IEnumerable<string> cps)
        {
            // An empty or missing postal-code table gives null, which disables both postal-code
            // checks in RevisarCatalogos.
            if (!CatalogoConDatos(cnn, "sat_codigo_postal")) return null;

            // Only 5-character codes are queried, and duplicates collapse so each code is one
            // parameter.
            var lista = cps.Where(c => c.Length == 5).Distinct().ToList();
            // An ordinal comparer is enough, because postal codes are compared as they were typed
            // after trimming.
            var mapa = new Dictionary<string, string>(StringComparer.Ordinal);
            if (lista.Count == 0) return mapa;

            // GROUP BY with MAX collapses a postal code that appears in several catalog rows into
            // one state. ISNULL turns a missing state into an empty string, so the code still
            // counts as present in the catalog.
            using var cmd = new SqlCommand(
                "SELECT codigo_postal, MAX(ISNULL(estado,'')) FROM dbo.sat_codigo_postal " +
                $"WHERE codigo_postal IN ({string.Join(",", lista.Select((_, i) => "@c" + i))}) " +
                "GROUP BY codigo_postal", cnn);
            for (int i = 0; i < lista.Count; i++) cmd.Parameters.AddWithValue("@c" + i, lista[i]);

            // Keys are trimmed so they match the trimmed input codes that RevisarCatalogos passes
            // to the delegate. A later row for the same key would overwrite an earlier one, but
            // GROUP BY returns each code once.
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) mapa[rd.GetString(0).Trim()] = rd.GetString(1);
            return mapa;
        }

        // Un catálogo vacío = comprobación saltada (no se inventa un error).
        private static bool CatalogoConDatos(SqlConnection cnn, string tabla)
        {
            // Rows are counted from sys.partitions for the heap or clustered index (index_id 0 or
            // 1) instead of scanning the table. For a missing table, OBJECT_ID gives NULL, no
            // partition matches and ISNULL yields 0, so an absent table is treated as an empty
            // one.
            using var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(p.rows), 0) FROM sys.partitions p
 WHERE p.object_id = OBJECT_ID(@t) AND p.index_id IN (0, 1)", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            // The scalar is a bigint sum. The ?? covers a null result, and any positive count
            // enables the check.
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0L;
        }

        // ── FOLIO ─────────────────────────────────────────────────────────────
        public static string GenerarFolio(SqlConnection cnn, SqlTransaction trx)
        {
            // The register id is read outside the try, so anything thrown while reading it reaches
            // the caller rather than the fallback below.
            int idCaja = IxriZo.Configuracion.ContextoCaja.IdCajaRequerida;
            try
            {
                // The folio is produced inside the caller's connection and transaction, passing
                // "CP" and the register id. If Guardar later rolls back, whatever this call wrote
                // rolls back with it.
                return new FolioService().GenerarFolioEnTx(cnn, trx, "CP", idCaja);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CartaPorteService] folio: " + ex.Message);
                // Fallback folio: 'CP' followed by 14 digits for year, month, day, hour, minute
                // and second of the system clock. It is used when the folio service throws, and
                // the failure is logged only at debug level.
                return $"CP{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMddHHmmss}";
            }
        }

        // ── GUARDAR (crear o actualizar) ──────────────────────────────────────
        public static int Guardar(CartaPorteFull data)
        {
            // One connection and one transaction cover the header, the IdCCP and every child row.
            // A failure anywhere rolls all of it back.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // An IdCartaPorte of 0 means a new record. Any other value updates that existing
                // row.
                int id = data.Header.IdCartaPorte;

                if (id == 0)
                {
                    // The folio is assigned only on insert. The UPDATE below does not touch Folio,
                    // so an existing record keeps its number. If a later step fails, the rollback
                    // undoes the rows, but data.Header still holds the folio, id and IdCCP set
                    // here.
                    data.Header.Folio = GenerarFolio(cnn, trx);

                    // An IdCCP the caller already supplied is kept. Only a blank one is generated.
                    if (string.IsNullOrWhiteSpace(data.Header.IdCCP))
                        data.Header.IdCCP = CartaPorteXmlBuilder.GenerarIdCCP();

                    // Estatus is written as 'Borrador', and FechaCreacion is whatever SQL
                    // expression HorarioSistema.SqlAhora returns, embedded in the text.
                    // SCOPE_IDENTITY in the same batch returns the new IdCartaPorte as the scalar.
                    using var cmd = new SqlCommand(@"
INSERT INTO dbo.CartaPorte
    (IdFactura, Folio, Version, TranspInternac, EntradaSalidaMerc, ViaTransporte,
     TotalDistRec, RegimenAduanero, IdEmisor, Estatus, Observaciones, FechaCreacion)
VALUES
    (@IdFactura, @Folio, @Version, @TranspInternac, @EntradaSalidaMerc, @ViaTransporte,
     @TotalDistRec, @RegimenAduanero, @IdEmisor, 'Borrador', @Observaciones, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
                    // All header parameters come from AgregarParamsHeader, including the Version
                    // constant and the folio set just above.
                    AgregarParamsHeader(cmd, data.Header);
                    // The new id is written back to the header, so the caller and the child
                    // inserts below use the same key.
                    id = Convert.ToInt32(cmd.ExecuteScalar());
                    data.Header.IdCartaPorte = id;

                    // IdCCP es una columna añadida después; si aún no existe,
                    // el valor sigue en memoria.
                    PersistirIdCCP(cnn, trx, id, data.Header.IdCCP);

                    // IdTienda is written in a second statement, and only when the column exists
                    // and Program.IdTienda is positive. Otherwise this code leaves the column
                    // unset.
                    if (ColumnaExiste(cnn, trx, "CartaPorte", "IdTienda") && Program.IdTienda > 0)
                    {
                        using var upIdT = new SqlCommand(
                            "UPDATE dbo.CartaPorte SET IdTienda = @t WHERE IdCartaPorte = @Id", cnn, trx);
                        upIdT.Parameters.AddWithValue("@t",  Program.IdTienda);
                        upIdT.Parameters.AddWithValue("@Id", id);
                        upIdT.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Se conserva el IdCCP ya guardado en vez de generar uno nuevo.
                    if (string.IsNullOrWhiteSpace(data.Header.IdCCP))
                        data.Header.IdCCP = CargarIdCCP(cnn, id) ?? CartaPorteXmlBuilder.GenerarIdCCP();

                    // The Estatus='Borrador' condition makes the update affect zero rows when the
                    // record is stamped or cancelled, and also when the id does not exist. Either
                    // case raises the exception below, and the catch rolls everything back.
                    using var cmd = new SqlCommand(@"
UPDATE dbo.CartaPorte SET
    IdFactura=@IdFactura, TranspInternac=@TranspInternac, EntradaSalidaMerc=@EntradaSalidaMerc,
    ViaTransporte=@ViaTransporte, TotalDistRec=@TotalDistRec, RegimenAduanero=@RegimenAduanero,
    Observaciones=@Observaciones
WHERE IdCartaPorte=@Id AND Estatus='Borrador';", cnn, trx);
                    AgregarParamsHeader(cmd, data.Header);
                    cmd.Parameters.AddWithValue("@Id", id);
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException(
                            "Esta Carta Porte ya no es un borrador (está timbrada o cancelada): no se puede modificar. " +
                            "Si hay que corregirla, cancélela y genere otra.");

                    // The IdCCP is written again on update. It is either the one the caller sent,
                    // the stored one, or a newly generated one.
                    PersistirIdCCP(cnn, trx, id, data.Header.IdCCP);

                    // Solo un borrador llega aquí: sus filas hijas se borran y se
                    // vuelven a insertar con los datos actuales.
                    string[] hijas = { "CartaPorteUbicacion", "CartaPorteMercancia", "CartaPorteFiguraTransporte" };
                    // Locations, goods and figures reference IdCartaPorte directly, so one DELETE
                    // per table clears them. The lists in data then replace them entirely.
                    foreach (var tabla in hijas)
                    {
                        using var del = new SqlCommand("DELETE FROM dbo." + tabla + " WHERE IdCartaPorte=@Id", cnn, trx);
                        del.Parameters.AddWithValue("@Id", id);
                        del.ExecuteNonQuery();
                    }
                    // Trailers point at the vehicle, not at the Carta Porte, so they are deleted
                    // first through a join on IdAutotransporte. The vehicle rows are deleted after
                    // them.
                    using var delVeh = new SqlCommand(@"DELETE r FROM dbo.CartaPorteRemolque r
                          INNER JOIN dbo.CartaPorteAutotransporte a ON a.IdAutotransporte=r.IdAutotransporte
                          WHERE a.IdCartaPorte=@Id;
                          DELETE FROM dbo.CartaPorteAutotransporte WHERE IdCartaPorte=@Id;", cnn, trx);
                    delVeh.Parameters.AddWithValue("@Id", id);
                    delVeh.ExecuteNonQuery();
                }

                // Both the insert and update paths end here. Children are inserted in the order of
                // the in-memory lists.
                foreach (var u in data.Ubicaciones)
                    InsertarUbicacion(cnn, trx, id, u);

                // Sequencia is renumbered 1, 2, 3… in list order on every save, overwriting what
                // the objects carried. Cargar's ORDER BY Sequencia therefore returns goods in the
                // order they were saved.
                int seq = 1;
                foreach (var m in data.Mercancias)
                {
                    m.Sequencia = seq++;
                    InsertarMercancia(cnn, trx, id, m);
                }

                // With no vehicle, none is inserted. On update the old one was already deleted, so
                // the record ends up with no vehicle.
                if (data.Autotransporte != null)
                    InsertarAutotransporte(cnn, trx, id, data.Autotransporte);

                // Figures are renumbered from 1 in the same way as the goods.
                seq = 1;
                foreach (var f in data.Figuras)
                {
                    f.Sequencia = seq++;
                    InsertarFigura(cnn, trx, id, f);
                }

                // The id is returned only after the commit succeeds.
                trx.Commit();
                return id;
            }
            catch
            {
                // A failed rollback is ignored, so the original exception is the one rethrown.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Shared by the INSERT and the UPDATE. Nullable fields become DBNull, a null Folio becomes
        /// an empty string, Version is always the literal "3.1", and a blank ViaTransporte is
        /// stored as "01".
        /// </summary>
        private static void AgregarParamsHeader(SqlCommand cmd, CartaPorteHeader h)
        {
            cmd.Parameters.AddWithValue("@IdFactura",          (object?)h.IdFactura       ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Folio",              (object?)h.Folio           ?? "");
            cmd.Parameters.AddWithValue("@Version",            "3.1");
            cmd.Parameters.AddWithValue("@TranspInternac",     h.TranspInternac);
            cmd.Parameters.AddWithValue("@EntradaSalidaMerc",  (object?)h.EntradaSalidaMerc ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ViaTransporte",      string.IsNullOrWhiteSpace(h.ViaTransporte) ? "01" : h.ViaTransporte);
            cmd.Parameters.AddWithValue("@TotalDistRec",       (object?)h.TotalDistRec    ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RegimenAduanero",    (object?)h.RegimenAduanero ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdEmisor",           (object?)h.IdEmisor        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Observaciones",      (object?)h.Observaciones   ?? DBNull.Value);
        }

        // Guarda el IdCCP en la columna añadida después. Si la columna aún no
        // existe o no se puede escribir, se ignora.
        private static void PersistirIdCCP(SqlConnection cnn, SqlTransaction trx, int idCP, string? idCCP)
        {
            // A blank id is never written, so this method cannot clear a value already stored.
            if (string.IsNullOrWhiteSpace(idCCP)) return;
            try
            {
                // COL_LENGTH is NULL when the column is absent, and the IF guards the UPDATE. Any
                // error from this command is discarded by the empty catch below, and the id then
                // exists only in memory.
                using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.CartaPorte', 'IdCCP') IS NOT NULL
    UPDATE dbo.CartaPorte SET IdCCP = @IdCCP WHERE IdCartaPorte = @Id;", cnn, trx);
                cmd.Parameters.AddWithValue("@Id",    idCP);
                cmd.Parameters.AddWithValue("@IdCCP", idCCP);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        // Lectura tolerante del IdCCP guardado (columna añadida después: puede no existir).
        private static string? CargarIdCCP(SqlConnection cnn, int idCP)
        {
            // Returns null when the column is missing, when the row has no value, or when anything
            // throws. Guardar then generates a fresh IdCCP.
            try
            {
                using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.CartaPorte', 'IdCCP') IS NOT NULL
    SELECT TOP 1 IdCCP FROM dbo.CartaPorte WHERE IdCartaPorte = @Id;", cnn);
                cmd.Parameters.AddWithValue("@Id", idCP);
                var o = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row is returned or the IF skipped the SELECT,
                // and DBNull when the stored value is NULL. Both cases become null.
                return o == null || o == DBNull.Value ? null : o.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Optional fields become DBNull, but Estado defaults to 'JAL', Pais to 'MEX' and
        /// CodigoPostal to an empty string when they are null. Values that are blank but not null
        /// are stored as given.
        /// </summary>
        private static void InsertarUbicacion(SqlConnection cnn, SqlTransaction trx, int idCP, CartaPorteUbicacion u)
        {
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.CartaPorteUbicacion
    (IdCartaPorte, TipoUbicacion, IdUbicacionSat, RFC, NombreRemitenteDestinatario, NumRegIdTrib,
     ResidenciaFiscal, FechaHoraSalidaLlegada, DistanciaRecorrida, Calle, NumeroExterior,
     NumeroInterior, Colonia, Localidad, Referencia, Municipio, Estado, Pais, CodigoPostal)
VALUES
    (@IdCP, @Tipo, @IDU, @RFC, @Nombre, @NumReg, @Resid, @Fecha, @Dist, @Calle, @NumExt,
     @NumInt, @Colonia, @Localidad, @Ref, @Muni, @Estado, @Pais, @CP);", cnn, trx);
            cmd.Parameters.AddWithValue("@IdCP",     idCP);
            cmd.Parameters.AddWithValue("@Tipo",     u.TipoUbicacion);
            // IDUbicacion, in capitals, is stored in the IdUbicacionSat column. It is separate
            // from IdUbicacion, the row key that Cargar reads back.
            cmd.Parameters.AddWithValue("@IDU",      (object?)u.IDUbicacion                ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RFC",      (object?)u.RFC                        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Nombre",   (object?)u.NombreRemitenteDestinatario?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NumReg",   (object?)u.NumRegIdTrib               ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Resid",    (object?)u.ResidenciaFiscal           ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Fecha",    (object?)u.FechaHoraSalidaLlegada     ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Dist",     (object?)u.DistanciaRecorrida         ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Calle",    (object?)u.Calle                      ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NumExt",   (object?)u.NumeroExterior             ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NumInt",   (object?)u.NumeroInterior             ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Colonia",  (object?)u.Colonia                    ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Localidad",(object?)u.Localidad                  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Ref",      (object?)u.Referencia                 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Muni",     (object?)u.Municipio                  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Estado",   (object?)u.Estado                     ?? "JAL");
            cmd.Parameters.AddWithValue("@Pais",     (object?)u.Pais                       ?? "MEX");
            cmd.Parameters.AddWithValue("@CP",       (object?)u.CodigoPostal               ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// BienesTransp, Descripcion, Cantidad, ClaveUnidad, MaterialPeligroso, PesoEnKg and
        /// Sequencia are passed as they are, with no null fallback. Moneda defaults to 'MXN'.
        /// Sequencia was assigned by Guardar just before this call.
        /// </summary>
        private static void InsertarMercancia(SqlConnection cnn, SqlTransaction trx, int idCP, CartaPorteMercancia m)
        {
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.CartaPorteMercancia
    (IdCartaPorte, BienesTransp, Descripcion, Cantidad, ClaveUnidad, Unidad, Dimensiones,
     MaterialPeligroso, CveMaterialPeligroso, Embalaje, DescEmbalaje, PesoEnKg, ValorMercancia,
     Moneda, FraccionArancelaria, UUIDComercioExt, Sequencia)
VALUES
    (@IdCP, @Bienes, @Desc, @Cant, @Unid, @UnidD, @Dim, @MatPel, @CveMat, @Emb, @DescEmb,
     @Peso, @Valor, @Moneda, @Fraccion, @UUIDCE, @Seq);", cnn, trx);
            cmd.Parameters.AddWithValue("@IdCP",     idCP);
            cmd.Parameters.AddWithValue("@Bienes",   m.BienesTransp);
            cmd.Parameters.AddWithValue("@Desc",     m.Descripcion);
            cmd.Parameters.AddWithValue("@Cant",     m.Cantidad);
            cmd.Parameters.AddWithValue("@Unid",     m.ClaveUnidad);
            cmd.Parameters.AddWithValue("@UnidD",    (object?)m.Unidad                ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Dim",      (object?)m.Dimensiones           ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@MatPel",   m.MaterialPeligroso);
            cmd.Parameters.AddWithValue("@CveMat",   (object?)m.CveMaterialPeligroso  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Emb",      (object?)m.Embalaje              ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DescEmb",  (object?)m.DescEmbalaje          ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Peso",     m.PesoEnKg);
            cmd.Parameters.AddWithValue("@Valor",    (object?)m.ValorMercancia        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Moneda",   (object?)m.Moneda                ?? "MXN");
            cmd.Parameters.AddWithValue("@Fraccion", (object?)m.FraccionArancelaria   ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@UUIDCE",   (object?)m.UUIDComercioExt       ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Seq",      m.Sequencia);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts the single vehicle row, then one row per trailer that references the new vehicle
        /// id. It runs inside Guardar's transaction.
        /// </summary>
        private static void InsertarAutotransporte(SqlConnection cnn, SqlTransaction trx, int idCP, CartaPorteAutotransporte a)
        {
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.CartaPorteAutotransporte
    (IdCartaPorte, PermSCT, NumPermisoSCT, NombreAseg, NumPolizaSegur, AseguraMedAmbiente,
     PolizaMedAmbiente, AseguraCarga, PolizaCarga, PrimaSeguro, ConfigVehicular, PlacaVM, AnioModeloVM)
VALUES
    (@IdCP, @Perm, @NumPerm, @NomAseg, @NumPol, @AsegMA, @PolMA, @AsegCarga, @PolCarga, @Prima,
     @Config, @Placa, @Anio);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);

            // El peso bruto vehicular se guarda solo si la tabla ya tiene la columna.
            if (ColumnaExiste(cnn, trx, "CartaPorteAutotransporte", "PesoBrutoVehicular"))
            {
                // The optional column is spliced into the INSERT by replacing the end of the
                // column list and the end of the value list. Both search strings must match the
                // SQL above character for character. If that SQL is edited and no longer matches,
                // Replace changes nothing and @PesoBV is sent without being used.
                cmd.CommandText = cmd.CommandText
                    .Replace("PlacaVM, AnioModeloVM)", "PlacaVM, AnioModeloVM, PesoBrutoVehicular)")
                    .Replace("@Placa, @Anio);", "@Placa, @Anio, @PesoBV);");
                cmd.Parameters.AddWithValue("@PesoBV", (object?)a.PesoBrutoVehicular ?? DBNull.Value);
            }

            cmd.Parameters.AddWithValue("@IdCP",     idCP);
            cmd.Parameters.AddWithValue("@Perm",     a.PermSCT);
            cmd.Parameters.AddWithValue("@NumPerm",  a.NumPermisoSCT);
            cmd.Parameters.AddWithValue("@NomAseg",  (object?)a.NombreAseg         ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@NumPol",   (object?)a.NumPolizaSegur     ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AsegMA",   (object?)a.AseguraMedAmbiente ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@PolMA",    (object?)a.PolizaMedAmbiente  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AsegCarga",(object?)a.AseguraCarga       ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@PolCarga", (object?)a.PolizaCarga        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Prima",    (object?)a.PrimaSeguro        ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Config",   a.ConfigVehicular);
            cmd.Parameters.AddWithValue("@Placa",    a.PlacaVM);
            cmd.Parameters.AddWithValue("@Anio",     (object?)a.AnioModeloVM ?? DBNull.Value);
            // SCOPE_IDENTITY in the batch returns the new IdAutotransporte, which every trailer
            // row below references.
            int idVeh = Convert.ToInt32(cmd.ExecuteScalar());

            // An empty trailer list inserts nothing. Trailers are not renumbered and carry only
            // subtype and plate.
            foreach (var rem in a.Remolques)
            {
                using var cmdRem = new SqlCommand(
                    "INSERT INTO dbo.CartaPorteRemolque (IdAutotransporte, SubTipoRem, Placa) VALUES (@Id, @Sub, @Placa)", cnn, trx);
                cmdRem.Parameters.AddWithValue("@Id",     idVeh);
                cmdRem.Parameters.AddWithValue("@Sub",    rem.SubTipoRem);
                cmdRem.Parameters.AddWithValue("@Placa",  rem.Placa);
                cmdRem.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one figure with the Sequencia that Guardar assigned. TipoFigura and NombreFigura
        /// are passed as they are, and the other fields become DBNull when null.
        /// </summary>
        private static void InsertarFigura(SqlConnection cnn, SqlTransaction trx, int idCP, CartaPorteFigura f)
        {
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.CartaPorteFiguraTransporte
    (IdCartaPorte, TipoFigura, RFCFigura, NumLicencia, NombreFigura, NumRegIdTribFigura,
     ResidenciaFiscalFigura, Sequencia, PartesTransporte)
VALUES
    (@IdCP, @Tipo, @RFC, @Lic, @Nombre, @NumReg, @Resid, @Seq, @Partes);", cnn, trx);
            cmd.Parameters.AddWithValue("@IdCP",   idCP);
            cmd.Parameters.AddWithValue("@Tipo",   f.TipoFigura);
            cmd.Parameters.AddWithValue("@RFC",    (object?)f.RFCFigura            ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Lic",    (object?)f.NumLicencia          ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Nombre", f.NombreFigura);
            cmd.Parameters.AddWithValue("@NumReg", (object?)f.NumRegIdTribFigura   ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Resid",  (object?)f.ResidenciaFiscalFigura?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Seq",    f.Sequencia);
            cmd.Parameters.AddWithValue("@Partes", (object?)f.PartesTransporte     ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // ── CARGAR COMPLETA ───────────────────────────────────────────────────
        public static CartaPorteFull? Cargar(int idCartaPorte)
        {
            // Each section runs its own query on this one connection. Each reader is closed at the
            // end of its block before the next command starts.
            using var cnn = SqlConnectionFactory.OpenNew();
            var full = new CartaPorteFull();

            // Header
            using (var cmd = new SqlCommand(@"
SELECT cp.IdCartaPorte, cp.IdFactura, cp.Folio, cp.Version, cp.TranspInternac, cp.EntradaSalidaMerc,
       cp.ViaTransporte, cp.TotalDistRec, cp.RegimenAduanero, cp.IdEmisor, cp.Estatus, cp.UUID,
       cp.FechaCreacion, cp.FechaTimbrado, cp.XmlTimbre, cp.Observaciones,
       ISNULL(f.Folio,'') AS FolioFactura,
       CASE WHEN COL_LENGTH('dbo.CartaPorte','IdCCP') IS NOT NULL
            THEN cp.IdCCP ELSE NULL END AS IdCCP
FROM dbo.CartaPorte cp
LEFT JOIN dbo.Facturas f ON f.IdFactura = cp.IdFactura
WHERE cp.IdCartaPorte=@Id", cnn))
            {
                // The header query joins the invoice only to read its folio, and the LEFT JOIN
                // keeps records that have no invoice.
                cmd.Parameters.AddWithValue("@Id", idCartaPorte);
                using var r = cmd.ExecuteReader();
                // No header row means no such Carta Porte. The method returns null before reading
                // any children.
                if (!r.Read()) return null;

                // Ordinals must stay in step with the SELECT list above. For example, ordinal 16
                // is FolioFactura, which ISNULL makes an empty string when no invoice is linked,
                // so GetString is safe there.
                full.Header = new CartaPorteHeader
                {
                    IdCartaPorte     = r.GetInt32(0),
                    IdFactura        = r.IsDBNull(1)  ? null : r.GetInt32(1),
                    Folio            = r.GetString(2),
                    Version          = r.GetString(3),
                    TranspInternac   = r.GetBoolean(4),
                    EntradaSalidaMerc= r.IsDBNull(5)  ? null : r.GetString(5),
                    ViaTransporte    = r.GetString(6),
                    TotalDistRec     = r.IsDBNull(7)  ? null : r.GetDecimal(7),
                    RegimenAduanero  = r.IsDBNull(8)  ? null : r.GetString(8),
                    IdEmisor         = r.IsDBNull(9)  ? null : r.GetInt32(9),
                    Estatus          = r.GetString(10),
                    UUID             = r.IsDBNull(11) ? null : r.GetString(11),
                    FechaCreacion    = r.GetDateTime(12),
                    FechaTimbrado    = r.IsDBNull(13) ? null : r.GetDateTime(13),
                    XmlTimbre        = r.IsDBNull(14) ? null : r.GetString(14),
                    Observaciones    = r.IsDBNull(15) ? null : r.GetString(15),
                    FolioFactura     = r.GetString(16),
                    IdCCP            = r.IsDBNull(17) ? null : r.GetString(17)
                };
            }

            // Ubicaciones
            using (var cmd = new SqlCommand("SELECT * FROM dbo.CartaPorteUbicacion WHERE IdCartaPorte=@Id ORDER BY IdUbicacion", cnn))
            {
                // Locations are ordered by the row key IdUbicacion.
                cmd.Parameters.AddWithValue("@Id", idCartaPorte);
                using var r = cmd.ExecuteReader();
                // For optional columns, `as` turns DBNull into null. For required ones, ToString()
                // turns DBNull into an empty string.
                while (r.Read())
                    full.Ubicaciones.Add(new CartaPorteUbicacion
                    {
                        IdUbicacion             = (int)r["IdUbicacion"],
                        IdCartaPorte            = idCartaPorte,
                        TipoUbicacion           = r["TipoUbicacion"].ToString() ?? "Origen",
                        IDUbicacion             = r["IdUbicacionSat"] as string,
                        RFC                     = r["RFC"] as string,
                        NombreRemitenteDestinatario = r["NombreRemitenteDestinatario"] as string,
                        NumRegIdTrib            = r["NumRegIdTrib"] as string,
                        ResidenciaFiscal        = r["ResidenciaFiscal"] as string,
                        FechaHoraSalidaLlegada  = r["FechaHoraSalidaLlegada"] as DateTime?,
                        DistanciaRecorrida      = r["DistanciaRecorrida"] as decimal?,
                        Calle                   = r["Calle"] as string,
                        NumeroExterior          = r["NumeroExterior"] as string,
                        NumeroInterior          = r["NumeroInterior"] as string,
                        Colonia                 = r["Colonia"] as string,
                        Localidad               = r["Localidad"] as string,
                        Referencia              = r["Referencia"] as string,
                        Municipio               = r["Municipio"] as string,
                        Estado                  = r["Estado"]?.ToString() ?? "",
                        Pais                    = r["Pais"]?.ToString() ?? "MEX",
                        CodigoPostal            = r["CodigoPostal"].ToString() ?? ""
                    });
            }

            // Mercancías
            using (var cmd = new SqlCommand("SELECT * FROM dbo.CartaPorteMercancia WHERE IdCartaPorte=@Id ORDER BY Sequencia", cnn))
            {
                // Goods come back ordered by Sequencia, the order Guardar numbered them in.
                cmd.Parameters.AddWithValue("@Id", idCartaPorte);
                using var r = cmd.ExecuteReader();
                // The direct casts for Cantidad, PesoEnKg, MaterialPeligroso and Sequencia expect
                // non-NULL values of exactly those SQL types in the row.
                while (r.Read())
                    full.Mercancias.Add(new CartaPorteMercancia
                    {
                        IdMercancia       = (int)r["IdMercancia"],
                        IdCartaPorte      = idCartaPorte,
                        BienesTransp      = r["BienesTransp"].ToString() ?? "",
                        Descripcion       = r["Descripcion"].ToString() ?? "",
                        Cantidad          = (decimal)r["Cantidad"],
                        ClaveUnidad       = r["ClaveUnidad"].ToString() ?? "KGM",
                        Unidad            = r["Unidad"] as string,
                        Dimensiones       = r["Dimensiones"] as string,
                        MaterialPeligroso = (bool)r["MaterialPeligroso"],
                        CveMaterialPeligroso = r["CveMaterialPeligroso"] as string,
                        Embalaje          = r["Embalaje"] as string,
                        DescEmbalaje      = r["DescEmbalaje"] as string,
                        PesoEnKg          = (decimal)r["PesoEnKg"],
                        ValorMercancia    = r["ValorMercancia"] as decimal?,
                        Moneda            = r["Moneda"] as string ?? "MXN",
                        FraccionArancelaria = r["FraccionArancelaria"] as string,
                        UUIDComercioExt   = r["UUIDComercioExt"] as string,
                        Sequencia         = (int)r["Sequencia"]
                    });
            }

            // Autotransporte
            int idVeh = 0;
            // Only the first vehicle row read is used. Guardar inserts at most one per Carta
            // Porte.
            using (var cmd = new SqlCommand("SELECT * FROM dbo.CartaPorteAutotransporte WHERE IdCartaPorte=@Id", cnn))
            {
                cmd.Parameters.AddWithValue("@Id", idCartaPorte);
                using var r = cmd.ExecuteReader();
                // SELECT * returns PesoBrutoVehicular only when the column exists, so TieneCampo
                // is checked before the value is read. Convert.ToDecimal accepts whatever numeric
                // type the column has.
                if (r.Read())
                {
                    idVeh = (int)r["IdAutotransporte"];
                    full.Autotransporte = new CartaPorteAutotransporte
                    {
                        IdAutotransporte  = idVeh,
                        IdCartaPorte      = idCartaPorte,
                        PermSCT           = r["PermSCT"].ToString() ?? "",
                        NumPermisoSCT     = r["NumPermisoSCT"].ToString() ?? "",
                        NombreAseg        = r["NombreAseg"] as string,
                        NumPolizaSegur    = r["NumPolizaSegur"] as string,
                        AseguraMedAmbiente= r["AseguraMedAmbiente"] as string,
                        PolizaMedAmbiente = r["PolizaMedAmbiente"] as string,
                        AseguraCarga      = r["AseguraCarga"] as string,
                        PolizaCarga       = r["PolizaCarga"] as string,
                        PrimaSeguro       = r["PrimaSeguro"] as decimal?,
                        ConfigVehicular   = r["ConfigVehicular"].ToString() ?? "",
                        PlacaVM           = r["PlacaVM"].ToString() ?? "",
                        AnioModeloVM      = r["AnioModeloVM"] as string,
                        PesoBrutoVehicular= TieneCampo(r, "PesoBrutoVehicular") && r["PesoBrutoVehicular"] != DBNull.Value
                                            ? Convert.ToDecimal(r["PesoBrutoVehicular"]) : (decimal?)null
                    };
                }
            }

            // Trailers are read only when a vehicle was found, using its IdAutotransporte.
            if (idVeh > 0 && full.Autotransporte != null)
            {
                using var cmd = new SqlCommand("SELECT * FROM dbo.CartaPorteRemolque WHERE IdAutotransporte=@Id", cnn);
                cmd.Parameters.AddWithValue("@Id", idVeh);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    full.Autotransporte.Remolques.Add(new CartaPorteRemolque
                    {
                        IdRemolque   = (int)r["IdRemolque"],
                        IdAutotransporte = idVeh,
                        SubTipoRem   = r["SubTipoRem"].ToString() ?? "",
                        Placa        = r["Placa"].ToString() ?? ""
                    });
            }

            // Figuras
            using (var cmd = new SqlCommand("SELECT * FROM dbo.CartaPorteFiguraTransporte WHERE IdCartaPorte=@Id ORDER BY Sequencia", cnn))
            {
                // Figures are ordered by Sequencia. A TipoFigura column that is NULL reads as an
                // empty string, not as "01".
                cmd.Parameters.AddWithValue("@Id", idCartaPorte);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    full.Figuras.Add(new CartaPorteFigura
                    {
                        IdFigura           = (int)r["IdFigura"],
                        IdCartaPorte       = idCartaPorte,
                        TipoFigura         = r["TipoFigura"].ToString() ?? "01",
                        RFCFigura          = r["RFCFigura"] as string,
                        NumLicencia        = r["NumLicencia"] as string,
                        NombreFigura       = r["NombreFigura"].ToString() ?? "",
                        NumRegIdTribFigura = r["NumRegIdTribFigura"] as string,
                        ResidenciaFiscalFigura = r["ResidenciaFiscalFigura"] as string,
                        Sequencia          = (int)r["Sequencia"],
                        PartesTransporte   = r["PartesTransporte"] as string
                    });
            }

            return full;
        }

        // ── LISTADO ───────────────────────────────────────────────────────────
        public static DataTable ObtenerLista(DateTime? desde, DateTime? hasta, string? estatus)
        {
            // Returns one row per Carta Porte, newest id first, with NULL UUID, invoice folio and
            // observations shown as empty strings.
            using var cnn = SqlConnectionFactory.OpenNew();
            // WHERE 1=1 lets each optional filter be appended as " AND …" without tracking whether
            // it is the first one.
            var sb = new StringBuilder(@"
SELECT cp.IdCartaPorte, cp.Folio, cp.FechaCreacion, cp.TotalDistRec, cp.Estatus,
       ISNULL(cp.UUID,'') AS UUID, ISNULL(f.Folio,'') AS FolioFactura,
       ISNULL(cp.Observaciones,'') AS Observaciones, cp.FechaTimbrado
FROM dbo.CartaPorte cp
LEFT JOIN dbo.Facturas f ON f.IdFactura = cp.IdFactura
WHERE 1=1");
            // Filtro de franquicia por tienda. COALESCE cubre los CP sin
            // factura ligada (cp.IdTienda) y los que sí la tienen.
            bool bdTienda  = ColumnaExiste(cnn, null, "CartaPorte", "IdTienda");
            bool factTienda = ColumnaExiste(cnn, null, "Facturas", "IdTienda");
            // Picks the store column. When both tables have IdTienda, COALESCE prefers the Carta
            // Porte's own value, then the invoice's. When neither has it, null is passed on.
            var colTienda  = (bdTienda && factTienda) ? "COALESCE(cp.IdTienda, f.IdTienda)"
                          : bdTienda                  ? "cp.IdTienda"
                          : factTienda                ? "f.IdTienda"
                          : null;
            // The restriction text comes from ReporteFiltros.CandadoFranquicia for the chosen
            // column expression, or for null when there is none.
            sb.Append(IxriZo.Consultas.ReporteFiltros.CandadoFranquicia(colTienda));
            if (desde.HasValue)                             sb.Append(" AND cp.FechaCreacion >= @desde");
            // The end date is exclusive at the next midnight. With hasta on day D, the query keeps
            // FechaCreacion < D+1 at 00:00, which includes all of day D. Both bounds are cut to
            // their dates.
            if (hasta.HasValue)                             sb.Append(" AND cp.FechaCreacion < @hasta");
            if (!string.IsNullOrWhiteSpace(estatus) &&
                estatus != "Todos")                         sb.Append(" AND cp.Estatus = @estatus");
            sb.Append(" ORDER BY cp.IdCartaPorte DESC");

            using var cmd = new SqlCommand(sb.ToString(), cnn);
            if (desde.HasValue)  cmd.Parameters.AddWithValue("@desde",  desde.Value.Date);
            if (hasta.HasValue)  cmd.Parameters.AddWithValue("@hasta",  hasta.Value.Date.AddDays(1));
            if (!string.IsNullOrWhiteSpace(estatus) && estatus != "Todos")
                cmd.Parameters.AddWithValue("@estatus", estatus);

            var dt = new DataTable();
            // The adapter fills the table on the already open connection. The using declarations
            // dispose the command and connection afterwards.
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        // ── ELIMINAR BORRADOR ─────────────────────────────────────────────────
        public static bool Eliminar(int idCartaPorte)
        {
            // Runs the status check and the deletes in one transaction, so a failure partway
            // leaves every row in place.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // Solo borradores
                using (var cmdEstatus = new SqlCommand(
                    "SELECT Estatus FROM dbo.CartaPorte WHERE IdCartaPorte=@Id", cnn, trx))
                {
                    cmdEstatus.Parameters.AddWithValue("@Id", idCartaPorte);
                    // A missing row gives null, which is not 'Borrador'. False is therefore
                    // returned for unknown ids as well as for stamped or cancelled ones, and
                    // nothing is deleted.
                    var est = cmdEstatus.ExecuteScalar()?.ToString();
                    if (est != "Borrador") { trx.Rollback(); return false; }
                }

                // Los remolques cuelgan del autotransporte vía IdAutotransporte
                using (var cmd = new SqlCommand(@"
DELETE r FROM dbo.CartaPorteRemolque r
  INNER JOIN dbo.CartaPorteAutotransporte a ON a.IdAutotransporte=r.IdAutotransporte WHERE a.IdCartaPorte=@Id;
DELETE FROM dbo.CartaPorteAutotransporte WHERE IdCartaPorte=@Id;
DELETE FROM dbo.CartaPorteUbicacion WHERE IdCartaPorte=@Id;
DELETE FROM dbo.CartaPorteMercancia WHERE IdCartaPorte=@Id;
DELETE FROM dbo.CartaPorteFiguraTransporte WHERE IdCartaPorte=@Id;
DELETE FROM dbo.CartaPorte WHERE IdCartaPorte=@Id;", cnn, trx))
                {
                    // The batch deletes trailers, then the vehicle, then locations, goods and
                    // figures, and the header last, so no child row outlives its parent.
                    cmd.Parameters.AddWithValue("@Id", idCartaPorte);
                    cmd.ExecuteNonQuery();
                }

                trx.Commit();
                return true;
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        // ── GENERAR XML (borrador / previsualización; sin timbrar) ───────
        // Comprobante de traslado CFDI 4.0 con el complemento Carta Porte.
        public static string GenerarXml(int idCartaPorte)
        {
            // Works from the saved data, so unsaved edits do not appear in the XML. An unknown id
            // throws.
            var full = Cargar(idCartaPorte) ?? throw new InvalidOperationException("Carta Porte no encontrada.");

            // Una Carta Porte ya timbrada no se regenera: se devuelve el XML
            // timbrado tal como se guardó.
            if (string.Equals(full.Header.Estatus, "Timbrada", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(full.Header.XmlTimbre))
                return full.Header.XmlTimbre;

            // Only the root Comprobante is built here, with fixed values: SubTotal and Total "0",
            // Moneda "XXX", TipoDeComprobante "T", Exportacion "01". Fecha is the system clock at
            // generation time, so two calls return different XML.
            XNamespace nsCfdi = "http://www.sat.gob.mx/cfd/4";
            var comprobante = new XElement(nsCfdi + "Comprobante",
                new XAttribute(XNamespace.Xmlns + "cfdi", "http://www.sat.gob.mx/cfd/4"),
                new XAttribute("Version",          "4.0"),
                new XAttribute("Fecha",            IxriZo.Configuracion.HorarioSistema.Ahora().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("Folio",            full.Header.Folio),
                new XAttribute("SubTotal",         "0"),
                new XAttribute("Moneda",           "XXX"),
                new XAttribute("Total",            "0"),
                new XAttribute("TipoDeComprobante","T"),
                new XAttribute("Exportacion",      "01"),
                new XAttribute("LugarExpedicion",  PrimerCpOrigen(full)));

            // The declaration says UTF-8, and the writer reports UTF-8, so Save keeps it.
            // ExportarXmlBytes is what actually produces UTF-8 bytes.
            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), comprobante);
            // The document is saved after this call, so whatever AgregarComplemento adds to doc is
            // part of the output.
            CartaPorteXmlBuilder.AgregarComplemento(doc, full);
            // Saving through this writer makes XDocument write encoding="utf-8" in the
            // declaration, not the UTF-16 a plain StringWriter reports.
            using var sw = new Utf8StringWriter();
            doc.Save(sw);
            return sw.ToString();
        }

        // ── EXPORTAR XML (UTF-8 sin BOM) ─────────────────────────────────
        public static byte[] ExportarXmlBytes(int idCartaPorte)
            => new UTF8Encoding(false).GetBytes(GenerarXml(idCartaPorte));

        // ── EXPORTAR XML A ARCHIVO ───────────────────────────────────────
        public static void DescargarXml(int idCartaPorte, string rutaArchivo)
            => File.WriteAllBytes(rutaArchivo, ExportarXmlBytes(idCartaPorte));

        // ── Lugar de expedición: el C.P. de la primera ubicación de ORIGEN.
        private static string PrimerCpOrigen(CartaPorteFull full)
        {
            // Returns the code of the first origin that has one, untrimmed. With no such origin,
            // the literal "00000" is used.
            foreach (var u in full.Ubicaciones)
                if (u.TipoUbicacion.Equals("Origen", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(u.CodigoPostal))
                    return u.CodigoPostal;
            return "00000";
        }

        // ── TIMBRAR ───────────────────────────────────────────────────────────
        // Con factura ligada, la Carta Porte se timbra dentro del CFDI de esa
        // factura; sin factura, como traslado de mercancía propia.
        public static async Task<CartaPorteResultado> TimbrarAsync(int idCartaPorte)
        {
            // Reloads from the database, so only saved data is stamped.
            var full = Cargar(idCartaPorte);
            if (full == null)
                return new CartaPorteResultado { Exitoso = false, Mensaje = "Carta Porte no encontrada." };
            // The comparison is exact and case-sensitive, unlike the one in GenerarXml.
            if (full.Header.Estatus == "Timbrada")
                return new CartaPorteResultado { Exitoso = false, Mensaje = "La Carta Porte ya está timbrada.", UUID = full.Header.UUID };

            // Only the structural checks run here. ValidarCatalogos is not called on this path.
            var error = Validar(full);
            if (error != null)
                return new CartaPorteResultado { Exitoso = false, Mensaje = "Validación: " + error };

            // ── YA TIENE FACTURA: se timbra DENTRO del CFDI que la lleva ──
            if (full.Header.IdFactura.HasValue && full.Header.IdFactura.Value > 0)
            {
                // A un CFDI ya sellado no se le puede agregar el complemento:
                // se avisa sin ir al PAC.
                string? sellada = UuidRealDeFactura(full.Header.IdFactura.Value);
                // A linked invoice whose UUID parses as a GUID counts as already sealed, and the
                // user is told how to proceed. An empty or non-GUID UUID falls through to stamping
                // the invoice.
                if (sellada != null)
                    return new CartaPorteResultado
                    {
                        Exitoso = false,
                        Mensaje = "La factura ligada ya está timbrada (UUID " + sellada + "): a un CFDI sellado ya no se le " +
                                  "puede agregar la Carta Porte. Quite la factura de esta Carta Porte y tímbrela como " +
                                  "traslado de mercancía propia, o cancele la factura y vuelva a emitirla con la Carta " +
                                  "Porte ligada antes de timbrar."
                    };

                try
                {
                    // Stamping goes through the invoice id. On success this Carta Porte is marked
                    // 'Timbrada' with the invoice's UUID and XML.
                    var svc = new IxriZo.CFDI.CfdiService();
                    var r = await svc.TimbrarFactura(full.Header.IdFactura.Value);
                    if (r.Exitoso)
                    {
                        // A null UUID or null XML from the service is stored as an empty string.
                        MarcarTimbrada(idCartaPorte, r.UUID ?? "", r.XmlTimbrado ?? "");
                        return new CartaPorteResultado
                        {
                            Exitoso = true, IdCartaPorte = idCartaPorte,
                            Folio   = full.Header.Folio, UUID = r.UUID,
                            Mensaje = "Carta Porte timbrada dentro de su factura."
                        };
                    }
                    // A failure without an error text is reported as an unknown error. The Carta
                    // Porte stays in its current status.
                    return new CartaPorteResultado { Exitoso = false, Mensaje = "No se timbró: " + (r.Error ?? "error desconocido") };
                }
                catch (Exception ex)
                {
                    return new CartaPorteResultado { Exitoso = false, Mensaje = "No se timbró: " + ex.Message };
                }
            }

            // ── SIN FACTURA: traslado de mercancía propia ──────────────────
            try
            {
                // This path does not call MarcarTimbrada. On success, a non-empty r.Error is
                // appended after a blank line as an extra note; on failure it becomes the message.
                var r = await new IxriZo.Fiscal.CFDIService().TimbrarTrasladoCartaPorte(idCartaPorte);
                return new CartaPorteResultado
                {
                    Exitoso = r.Exitoso, IdCartaPorte = idCartaPorte,
                    Folio = full.Header.Folio, UUID = r.UUID,
                    Mensaje = r.Exitoso ? "Traslado timbrado con su Carta Porte." + (string.IsNullOrEmpty(r.Error) ? "" : "\n\n" + r.Error)
                                       : "No se timbró: " + (r.Error ?? "error desconocido")
                };
            }
            catch (Exception ex)
            {
                return new CartaPorteResultado { Exitoso = false, Mensaje = "No se timbró: " + ex.Message };
            }
        }

        // ───────────────────────────────────────────────────────────────
        // UUID del timbrado de una factura: solo cuenta si tiene forma de GUID.
        // ───────────────────────────────────────────────────────────────
        private static string? UuidRealDeFactura(int idFactura)
        {
            // A missing invoice or a NULL UUID both end up as an empty string before trimming.
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT ISNULL(UUID,'') FROM dbo.Facturas WHERE IdFactura = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idFactura);
            string uuid = ((cmd.ExecuteScalar() as string) ?? "").Trim();
            // A hyphenated 36-character GUID is returned. An empty string or any text that does
            // not parse as a GUID gives null.
            return Guid.TryParse(uuid, out _) ? uuid : null;
        }

        // ── VALIDAR ANTES DE TIMBRAR ──────────────────────────────────────────
        // Lo que el SAT rechaza, avisado ANTES de gastar un timbre: ubicaciones,
        // fechas, distancias, mercancías, vehículo y figuras de transporte.
        public static string Validar(CartaPorteFull full)
        {
            // Every rule adds a message instead of stopping, so the user sees all problems
            // together.
            var errores = new List<string>();
            var header = full.Header;
            // Types are matched with EsTipo, ignoring case. A location of any other type counts as
            // neither an origin nor a destination, but the loop below still checks it and treats
            // it as a destination in its messages and in the distance rule.
            var origenes = full.Ubicaciones.Where(u => EsTipo(u, "Origen")).ToList();
            var destinos = full.Ubicaciones.Where(u => EsTipo(u, "Destino")).ToList();

            if (origenes.Count == 0) errores.Add("Falta la ubicación de Origen.");
            if (destinos.Count == 0) errores.Add("Falta la ubicación de Destino.");

            foreach (var u in full.Ubicaciones)
            {
                bool esOrigen = EsTipo(u, "Origen");
                var lugar = u.TipoUbicacion + (string.IsNullOrWhiteSpace(u.NombreRemitenteDestinatario)
                    ? "" : " (" + u.NombreRemitenteDestinatario + ")");
                string cp = (u.CodigoPostal ?? "").Trim();
                // The code is trimmed and must be exactly five digits: ' 12345 ' passes, while
                // '1234' and '12-45' fail.
                if (cp.Length != 5 || !cp.All(char.IsDigit))
                    errores.Add(lugar + ": el código postal debe tener 5 dígitos.");
                if (string.IsNullOrWhiteSpace(u.Estado))
                    errores.Add(lugar + ": falta el estado (clave del SAT, p. ej. JAL, NLE, CMX).");

                // RfcValidator decides the format. The literal 'XEXX010101000' is accepted even
                // when RfcValidator rejects it.
                string rfc = (u.RFC ?? "").Trim().ToUpperInvariant();
                if (rfc.Length == 0)
                    errores.Add(lugar + ": falta el RFC del " + (esOrigen ? "remitente" : "destinatario") + ".");
                else if (!RfcValidator.EsValido(rfc) && rfc != "XEXX010101000")
                    errores.Add(lugar + ": el RFC «" + rfc + "» no tiene forma de RFC.");

                if (!u.FechaHoraSalidaLlegada.HasValue)
                    errores.Add(lugar + ": falta la fecha y hora de " + (esOrigen ? "salida" : "llegada") + ".");

                // Every location that is not an origin needs a positive distance. A value of 0 or
                // a negative value counts as missing.
                if (!esOrigen && (!u.DistanciaRecorrida.HasValue || u.DistanciaRecorrida.Value <= 0))
                    errores.Add(lugar + ": falta la distancia recorrida hasta ese destino (km).");
            }

            // Ningún destino puede llegar antes de la salida del origen.
            var salidas = origenes.Where(o => o.FechaHoraSalidaLlegada.HasValue)
                                  .Select(o => o.FechaHoraSalidaLlegada.Value).ToList();
            // Destination times are compared with the earliest origin departure. Destinations
            // without a date are skipped here because the loop above already reported them. For
            // example, with the earliest departure at 08:00, a destination arriving at 07:30 the
            // same day is flagged.
            if (salidas.Count > 0)
            {
                DateTime salida = salidas.Min();
                foreach (var w in destinos.Where(d => d.FechaHoraSalidaLlegada.HasValue && d.FechaHoraSalidaLlegada.Value < salida))
                    errores.Add($"Destino {w.NombreRemitenteDestinatario}: llega ({w.FechaHoraSalidaLlegada:dd/MM/yyyy HH:mm}) antes de salir del origen ({salida:dd/MM/yyyy HH:mm}).");
            }

            // A total of null, zero or below is reported here, and the leg comparison is skipped.
            if (!header.TotalDistRec.HasValue || header.TotalDistRec.Value <= 0)
            {
                errores.Add("La distancia total recorrida debe ser mayor a 0.");
            }
            else
            {
                // Only positive destination distances are summed. Locations of other types do not
                // count as legs.
                decimal tramos = destinos.Where(u => u.DistanciaRecorrida.GetValueOrDefault() > 0 && u.DistanciaRecorrida.HasValue)
                                         .Sum(u => u.DistanciaRecorrida.Value);
                // With no positive legs, the total cannot be compared and passes.
                if (tramos > 0)
                {
                    // Tolerancia: 1 km o el 1 % del total, lo que sea mayor.
                    decimal tolerancia = Math.Max(1m, header.TotalDistRec.Value * 0.01m);
                    // For a total of 250 km, the tolerance is max(1, 2.5) = 2.5, so legs summing
                    // from 247.5 to 252.5 pass. For a total of 60 km, the tolerance is 1 km.
                    if (Math.Abs(header.TotalDistRec.Value - tramos) > tolerancia)
                        errores.Add($"La distancia total ({header.TotalDistRec.Value:N2} km) no cuadra con la suma de los tramos ({tramos:N2} km).");
                }
            }

            if (header.TranspInternac)
            {
                // Only the exact strings "Entrada" and "Salida" are accepted; case matters.
                if (header.EntradaSalidaMerc != "Entrada" && header.EntradaSalidaMerc != "Salida")
                    errores.Add("Transporte internacional: indique si la mercancía ENTRA o SALE del país.");
                // The number of keys that Claves yields for RegimenAduanero must be from 1 to 10.
                int regimenes = CartaPorteXmlBuilder.Claves(header.RegimenAduanero).Count();
                if (regimenes == 0)
                    errores.Add("Transporte internacional: falta al menos un régimen aduanero.");
                if (regimenes > 10)
                    errores.Add("Transporte internacional: el SAT admite hasta 10 regímenes aduaneros.");
            }

            if (full.Mercancias.Count == 0)
                errores.Add("Debe capturar al menos una mercancía.");

            foreach (var m in full.Mercancias)
            {
                // A missing description produces a generic message and also labels this good's
                // other messages as 'Una mercancía'.
                var bien = string.IsNullOrWhiteSpace(m.Descripcion) ? "Una mercancía" : "Mercancía «" + m.Descripcion + "»";
                if (string.IsNullOrWhiteSpace(m.Descripcion))
                    errores.Add("Una mercancía no tiene descripción.");
                string clave = (m.BienesTransp ?? "").Trim();
                // The trimmed key must be 8 digits and must not be the literal '01010101'.
                if (clave.Length != 8 || !clave.All(char.IsDigit) || clave == "01010101")
                    errores.Add(bien + ": la clave de bienes transportados debe ser una clave de 8 dígitos del catálogo Carta Porte (la 01010101 no se acepta).");
                if (m.Cantidad <= 0)
                    errores.Add(bien + ": la cantidad debe ser mayor a 0.");
                if (string.IsNullOrWhiteSpace(m.ClaveUnidad))
                    errores.Add(bien + ": falta la clave de unidad.");
                if (m.PesoEnKg <= 0)
                    errores.Add(bien + ": el peso debe ser mayor a 0.");
            }

            var veh = full.Autotransporte;
            if (veh == null)
            {
                errores.Add("Falta capturar el autotransporte (vehículo).");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(veh.PermSCT))
                    errores.Add("Vehículo: falta el tipo de permiso SCT.");
                if (string.IsNullOrWhiteSpace(veh.NumPermisoSCT))
                    errores.Add("Vehículo: falta el número de permiso SCT.");
                if (string.IsNullOrWhiteSpace(veh.ConfigVehicular))
                    errores.Add("Vehículo: falta la configuración vehicular.");

                string placa = (veh.PlacaVM ?? "").Trim();
                // After trimming, 'ABC1234' passes, 'ABC-123' fails because of the hyphen, and
                // 'AB12' fails on length. char.IsLetterOrDigit also accepts letters outside ASCII.
                if (placa.Length < 5 || placa.Length > 7 || placa.Any(c => !char.IsLetterOrDigit(c)))
                    errores.Add("Vehículo: la placa debe tener de 5 a 7 letras o números, sin guiones ni espacios.");

                string anio = (veh.AnioModeloVM ?? "").Trim();
                // The year must be four digits starting with 19 or 20: '2019' passes, while '2119'
                // and '19A5' fail.
                if (anio.Length != 4
                    || (!anio.StartsWith("19", StringComparison.Ordinal) && !anio.StartsWith("20", StringComparison.Ordinal))
                    || !anio.All(char.IsDigit))
                    errores.Add("Vehículo: falta el año del modelo (4 dígitos).");

                // Any positive value passes. There is no upper bound.
                if (!veh.PesoBrutoVehicular.HasValue || veh.PesoBrutoVehicular.Value <= 0)
                    errores.Add("Vehículo: falta el peso bruto vehicular (toneladas), obligatorio en Carta Porte 3.1.");

                if (string.IsNullOrWhiteSpace(veh.NombreAseg) || string.IsNullOrWhiteSpace(veh.NumPolizaSegur))
                    errores.Add("Vehículo: faltan la aseguradora y la póliza de responsabilidad civil.");

                // Each incomplete trailer adds the same message. The final Distinct collapses them
                // into one line.
                foreach (var rem in veh.Remolques)
                    if (string.IsNullOrWhiteSpace(rem.SubTipoRem) || string.IsNullOrWhiteSpace(rem.Placa))
                        errores.Add("Remolque: cada remolque necesita su subtipo y su placa.");
            }

            // The operator is identified by the exact TipoFigura "01".
            if (!full.Figuras.Any(f => f.TipoFigura == "01"))
                errores.Add("Falta el operador (figura de transporte 01).");

            foreach (var f in full.Figuras)
            {
                var quien = string.IsNullOrWhiteSpace(f.NombreFigura) ? "Figura " + f.TipoFigura : "Figura «" + f.NombreFigura + "»";
                if (string.IsNullOrWhiteSpace(f.NombreFigura))
                    errores.Add("Figura " + f.TipoFigura + ": falta el nombre.");

                string rfc = (f.RFCFigura ?? "").Trim().ToUpperInvariant();
                // A foreign tax id replaces the RFC requirement. When NumRegIdTribFigura is
                // present, the RFC is not checked at all.
                if (string.IsNullOrWhiteSpace(f.NumRegIdTribFigura))
                {
                    if (rfc.Length == 0)
                        errores.Add(quien + ": falta el RFC.");
                    else if (!RfcValidator.EsValido(rfc))
                        errores.Add(quien + ": el RFC «" + rfc + "» no tiene forma de RFC.");
                }

                // The trimmed licence must be 6 to 16 characters long.
                if (f.TipoFigura == "01")
                {
                    string licencia = (f.NumLicencia ?? "").Trim();
                    if (licencia.Length < 6 || licencia.Length > 16)
                        errores.Add(quien + ": el operador necesita su número de licencia (6 a 16 caracteres).");
                }
                else if ((f.TipoFigura == "02" || f.TipoFigura == "03" || f.TipoFigura == "04")
                         && !CartaPorteXmlBuilder.Claves(f.PartesTransporte).Any())
                {
                    // Types 02, 03 and 04 need at least one key from Claves over PartesTransporte.
                    // Other types have no extra rule.
                    errores.Add(quien + ": un propietario, arrendador o notificado necesita la parte del transporte (PT01…).");
                }
            }

            // Duplicates are removed and at most 15 lines are returned, with an ellipsis line when
            // there are more. For example, 18 distinct errors give 15 lines plus '…'.
            var encontrados = errores.Distinct().ToList();
            if (encontrados.Count == 0) return null;
            return string.Join(Environment.NewLine, encontrados.Take(15))
                + (encontrados.Count > 15 ? Environment.NewLine + "…" : "");
        }

        /// <summary>
        /// A null type is treated as an empty string, so it matches neither "Origen" nor "Destino".
        /// </summary>
        private static bool EsTipo(CartaPorteUbicacion u, string tipo)
            => (u.TipoUbicacion ?? "").Equals(tipo, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sets the status, UUID, XML and stamping time whatever the current Estatus is. It uses
        /// its own connection and no transaction.
        /// </summary>
        private static void MarcarTimbrada(int idCP, string uuid, string xml)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
UPDATE dbo.CartaPorte SET Estatus='Timbrada', UUID=@uuid, XmlTimbre=@xml, FechaTimbrado=" + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @"
WHERE IdCartaPorte=@Id", cnn);
            cmd.Parameters.AddWithValue("@Id",   idCP);
            // A null UUID or null XML is stored as NULL.
            cmd.Parameters.AddWithValue("@uuid", (object?)uuid ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@xml",  (object?)xml  ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // Garantiza un IdCCP persistido antes de timbrar.
        public static void AsegurarIdCCP(int idCartaPorte, string idCCP)
        {
            // PersistirIdCCP swallows its own errors, so the commit runs even when the id could
            // not be written. The catch here covers failures to connect, begin or commit.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try { PersistirIdCCP(cnn, trx, idCartaPorte, idCCP); trx.Commit(); }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        // Asienta el timbrado de la Carta Porte cuando se timbra DENTRO de su
        // factura, para que no quede en «Borrador».
        public static void MarcarTimbradaPorFactura(int idCartaPorte, string uuid, string xml)
            => MarcarTimbrada(idCartaPorte, uuid, xml);

        // ── HELPERS ───────────────────────────────────────────────────────────
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            // trx may be null for reads outside a transaction, as in ObtenerLista. Inside Guardar,
            // the open transaction is passed so the command can run on that connection.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            // The CASE returns 1 only when COL_LENGTH finds the column. A missing table also gives
            // 0.
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        // ¿El IDataReader trae esa columna? Para las que se añadieron después y
        // pueden no estar.
        private static bool TieneCampo(System.Data.IDataRecord rd, string nombre)
        {
            // Scans the reader's column names, ignoring case. It is used because SELECT * includes
            // optional columns only when they exist.
            for (int i = 0; i < rd.FieldCount; i++)
                if (string.Equals(rd.GetName(i), nombre, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // StringWriter que se anuncia como UTF-8.
        private sealed class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// A new UTF-8 encoding without a byte-order mark is returned on each access. This
            /// changes only what the writer reports, not how the string is stored.
            /// </summary>
            public override Encoding Encoding => new UTF8Encoding(false);
        }
    }
}
