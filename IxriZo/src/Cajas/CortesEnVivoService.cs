/*
 * Lists cash-register shifts from CorteCaja and builds the cash-count report for one of them.
 * ObtenerTurnos first checks which optional columns and tables exist on the connection. It then
 * assembles a single SELECT whose expressions fall back to NULL or empty constants where a column
 * is absent, and maps each row to a TurnoCorte. ConstruirReporte takes one of those TurnoCorte
 * values. A closed shift linked to a cierres_caja id is drawn from that stored row and its
 * denominations. Any other shift gets a synthetic row built from the shift itself. Every database
 * read opens its own connection, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Los cortes y cierres "como van": lista los turnos abiertos y genera el arqueo actual de
    /// uno de ellos.
    ///
    /// Si el turno ya cerró, el arqueo se DIBUJA desde la fila REAL del `cierres_caja` grabada
    /// al cerrar el turno, con sus denominaciones, y se le pasa a `CierreCajaReport`.
    ///
    /// Si el turno sigue ABIERTO no hay registro todavía: entonces sí se arma al vuelo, y se
    /// marca como "en curso" en el propio arqueo para que no se confunda con uno real.
    /// </summary>
    internal static class CortesEnVivoService
    {
        // ── Turnos ────────────────────────────────────────────────────────────

        internal sealed class TurnoCorte
        {
            /// <summary>
            /// IdCaja is null when CorteCaja has no IdCaja column or the row holds NULL there.
            /// </summary>
            public int       IdCorteCaja, IdTienda;
            public int?      IdCaja;
            /// <summary>
            /// When the opening expression yields NULL, ObtenerTurnos fills this with the current
            /// server-or-local time instead.
            /// </summary>
            public DateTime  FechaApertura;
            public DateTime? FechaCierre;
            /// <summary>
            /// True only when Estatus, trimmed and uppercased, equals ABIERTA; without an Estatus
            /// column every shift reads as closed.
            /// </summary>
            public bool      Abierto;
            public decimal   FondoInicial;
            public int?      IdFormaPagoFondo;
            /// <summary>
            /// Also null when cierres_caja or its apertura_id column is missing; if several rows
            /// point at the shift, the highest id wins.
            /// </summary>
            public int?      IdCierre;            // id en cierres_caja, si el turno ya se cerró
            public decimal   TotalVentas, EfectivoEsperado, Diferencia;
            public string    EstadoTexto => Abierto ? "ABIERTO" : "Cerrado";

            // Texto ya resuelto para la grilla.
            public string TiendaNombre = "", CajaNombre = "", NumeroCaja = "", Cajero = "";
        }

        /// <summary>
        /// An empty list adds no condition, so it means no restriction on that dimension.
        /// </summary>
        internal sealed class Filtros
        {
            /// <summary>
            /// Read only when SoloAbiertos is false; both are cut to whole days before being bound
            /// as parameters.
            /// </summary>
            public DateTime      Desde, Hasta;
            public List<int>     Tiendas   = new List<int>();
            public List<int>     Almacenes = new List<int>();
            /// <summary>
            /// Ignored unless CorteCaja has an IdCaja column.
            /// </summary>
            public List<int>     Cajas     = new List<int>();
            public List<int>     Cajeros   = new List<int>();
            /// <summary>Solo los ABIERTOS: lo vivo. De otro modo: los que ABRIERON en el rango.</summary>
            public bool          SoloAbiertos = true;
            /// <summary>Condición de alcance que se agrega al WHERE.</summary>
            public string        Candado = "";
        }

        /// <summary>
        /// Detects the schema, builds the WHERE and column expressions from the filters, and reads
        /// one TurnoCorte per row, ordered with open shifts first.
        /// </summary>
        internal static List<TurnoCorte> ObtenerTurnos(Filtros f)
        {
            var lista = new List<TurnoCorte>();
            using (var cnn = SqlConnectionFactory.OpenNew("ObtenerTurnos"))
            {
                // Each probe returns false on any error, so a failed check just drops the matching
                // filter or column to a constant.
                bool colCaja     = Col(cnn, "CorteCaja", "IdCaja");
                bool colFondoFP  = Col(cnn, "CorteCaja", "IdFormaPagoFondo");
                bool colEstatus  = Col(cnn, "CorteCaja", "Estatus");
                bool colAlmacen  = Col(cnn, "Cajas", "IdAlmacen");
                bool colAperturaId = Col(cnn, "cierres_caja", "apertura_id");
                bool hayCierres  = Tabla(cnn, "cierres_caja");

                // Both expressions use the cc alias and appear three times: in the column list, in
                // the date-range filter and in ORDER BY.
                var exAp = CajaService.ExprAperturaTurno("cc");
                var exCi = CajaService.ExprCierreTurno("cc");
                // Yields 1 or 0, which the reader maps to Abierto. The ORDER BY reuses it to put
                // open shifts on top.
                string estExpr = colEstatus
                    ? "CASE WHEN UPPER(LTRIM(RTRIM(ISNULL(cc.Estatus,'')))) = N'ABIERTA' THEN 1 ELSE 0 END"
                    : "CAST(0 AS INT)";

                // The "1 = 1" seed keeps the joined WHERE valid when no filter applies. Candado is
                // appended right after it with no separator, so a non-empty value must start with
                // its own connector, such as AND.
                var where = new List<string> { "1 = 1" };
                if (f.SoloAbiertos)
                {
                    // Open shifts cannot be told apart without Estatus, so an empty list is
                    // returned without querying.
                    if (!colEstatus) return lista;
                    where.Add("UPPER(LTRIM(RTRIM(ISNULL(cc.Estatus,'')))) = N'ABIERTA'");
                }
                else
                    where.Add($"{exAp} >= @Desde AND {exAp} < @Hasta");

                // IDs are written into the SQL text as a literal IN list. Empty lists are skipped,
                // since IN () would be invalid SQL.
                if (f.Tiendas.Count > 0) where.Add($"cc.IdTienda IN ({Ids(f.Tiendas)})");
                if (colCaja && f.Cajas.Count > 0) where.Add($"cc.IdCaja IN ({Ids(f.Cajas)})");
                if (f.Cajeros.Count > 0) where.Add($"cc.IdCajero IN ({Ids(f.Cajeros)})");
                // Needs both Cajas.IdAlmacen and CorteCaja.IdCaja, because the cj alias is only
                // joined when colCaja is true.
                if (colAlmacen && f.Almacenes.Count > 0 && colCaja)
                    where.Add($"cj.IdAlmacen IN ({Ids(f.Almacenes)})");

                string joinCaja = colCaja
                    ? "LEFT JOIN dbo.Cajas cj ON cj.IdCaja = cc.IdCaja"
                    : "";
                string exIdCaja = colCaja ? "cc.IdCaja" : "CAST(NULL AS INT)";
                // Uses the trimmed description, falling back to "Caja " plus the number. For
                // example, a blank Descripcion with NumeroCaja 3 gives "Caja 3". With NumeroCaja
                // NULL and IdCaja 12 it gives "Caja 12".
                string exCaja = colCaja
                    ? "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(cj.Descripcion,''))),''), 'Caja ' + CAST(ISNULL(cj.NumeroCaja, cc.IdCaja) AS NVARCHAR(20)))"
                    : "N''";
                string exNum = colCaja ? "CAST(ISNULL(cj.NumeroCaja, cc.IdCaja) AS NVARCHAR(20))" : "N''";
                string exFondoFP = colFondoFP ? "cc.IdFormaPagoFondo" : "CAST(NULL AS INT)";
                // Links the shift to its closing record through apertura_id. ORDER BY id DESC
                // picks the newest when there is more than one.
                string exCierreId = (hayCierres && colAperturaId)
                    ? "(SELECT TOP 1 ci.id FROM dbo.cierres_caja ci WHERE ci.apertura_id = cc.IdCorteCaja ORDER BY ci.id DESC)"
                    : "CAST(NULL AS INT)";

                // Ordering is open shifts first, then newest opening, then highest IdCorteCaja to
                // break ties.
                using (var cmd = new SqlCommand($@"
SELECT
    cc.IdCorteCaja,
    cc.IdTienda,
    {exIdCaja}          AS IdCaja,
    {exCaja}    AS CajaNombre,
    {exNum}    AS NumeroCaja,
    ISNULL(t.Nombre, N'') AS TiendaNombre,
    ISNULL(u.Nombre, N'') AS Cajero,
    {exAp}     AS FechaApertura,
    {exCi}       AS FechaCierre,
    {estExpr}      AS Abierto,
    ISNULL(cc.FondoInicial, 0)     AS FondoInicial,
    {exFondoFP}    AS IdFormaPagoFondo,
    {exCierreId}        AS IdCierre,
    ISNULL(cc.TotalVentas, 0)      AS TotalVentas,
    ISNULL(cc.EfectivoEsperado, 0) AS EfectivoEsperado,
    ISNULL(cc.Diferencia, 0)       AS Diferencia
FROM dbo.CorteCaja cc
{joinCaja}
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = cc.IdTienda
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = cc.IdCajero
WHERE {string.Join(" AND ", where)}{f.Candado}
ORDER BY {estExpr} DESC, {exAp} DESC, cc.IdCorteCaja DESC", cnn) { CommandTimeout = 60 })
                {
                    // The parameters are bound only when the date-range predicate was added, so
                    // the statement and its parameters always match.
                    if (!f.SoloAbiertos)
                    {
                        cmd.Parameters.Add("@Desde", SqlDbType.DateTime).Value = f.Desde.Date;
                        // Adding a day combined with the strict < makes the whole Hasta day
                        // inclusive. Desde at 10:30 on day D becomes 00:00 of D; Hasta at 09:00 on
                        // day E becomes 00:00 of E+1.
                        cmd.Parameters.Add("@Hasta", SqlDbType.DateTime).Value = f.Hasta.Date.AddDays(1);
                    }
                    // Nullable columns are mapped to null through the DBNull checks. The text
                    // columns were already wrapped in ISNULL by the SQL.
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            lista.Add(new TurnoCorte
                            {
                                IdCorteCaja      = Convert.ToInt32(rd["IdCorteCaja"]),
                                IdTienda         = Convert.ToInt32(rd["IdTienda"]),
                                IdCaja           = rd["IdCaja"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdCaja"]),
                                CajaNombre       = rd["CajaNombre"]?.ToString() ?? "",
                                NumeroCaja       = rd["NumeroCaja"]?.ToString() ?? "",
                                TiendaNombre     = rd["TiendaNombre"]?.ToString() ?? "",
                                Cajero           = rd["Cajero"]?.ToString() ?? "",
                                FechaApertura    = rd["FechaApertura"] == DBNull.Value ? HorarioSistema.AhoraDelServidorOLocal() : Convert.ToDateTime(rd["FechaApertura"]),
                                FechaCierre      = rd["FechaCierre"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rd["FechaCierre"]),
                                Abierto          = Convert.ToInt32(rd["Abierto"]) == 1,
                                FondoInicial     = Convert.ToDecimal(rd["FondoInicial"]),
                                IdFormaPagoFondo = rd["IdFormaPagoFondo"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdFormaPagoFondo"]),
                                IdCierre         = rd["IdCierre"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdCierre"]),
                                TotalVentas      = Convert.ToDecimal(rd["TotalVentas"]),
                                EfectivoEsperado = Convert.ToDecimal(rd["EfectivoEsperado"]),
                                Diferencia       = Convert.ToDecimal(rd["Diferencia"]),
                            });
                }
            }
            return lista;
        }

        // ── Arqueo ────────────────────────────────────────────────────────────

        /// <summary>
        /// El arqueo del turno, DIBUJADO: si el turno ya cerró, desde la fila real de su
        /// `cierres_caja`; si sigue abierto, armado al vuelo con los datos de su `CorteCaja`.
        /// Sin formato indicado se usa el térmico de 80 mm.
        /// </summary>
        internal static CierreCajaReport ConstruirReporte(TurnoCorte t)
            => ConstruirReporte(t, FormatoImpresion.De(TipoFormatoImpresion.Termico80));

        /// <summary>
        /// Prefers the stored closing record for a closed shift that has one. Any other case,
        /// including a failed read of that record, produces a synthetic row with an empty
        /// denominations table.
        /// </summary>
        internal static CierreCajaReport ConstruirReporte(TurnoCorte t, FormatoImpresion papel)
        {
            if (!t.Abierto && t.IdCierre.HasValue)
            {
                // Returns a null row when the id is not found or the read throws.
                var (fila, dens) = LeerCierreReal(t.IdCierre.Value);
                if (fila != null)
                    return new CierreCajaReport(fila, dens, false, papel);

                // Logs a warning and falls through to the synthetic row, so the user still gets a
                // report, just without the stored count.
                Helpers.AppLogger.Warn(
                    $"[CortesEnVivo] cierre {t.IdCierre} no legible; se dibuja recalculado desde el turno, sin su arqueo.");
            }
            return new CierreCajaReport(FilaSintetica(t), new DataTable(), true, papel);
        }

        /// <summary>El registro real del cierre + sus denominaciones. Fila null si no se pudo leer.</summary>
        private static (DataRow fila, DataTable dens) LeerCierreReal(int idCierre)
        {
            // Created before the try, so every return path, including the catch, hands back a
            // non-null table.
            var dens = new DataTable();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("LeerCierreReal"))
                {
                    var tabla = new DataTable();
                    using (var cmd = new SqlCommand("SELECT * FROM dbo.cierres_caja WHERE id = @id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idCierre);
                        new SqlDataAdapter(cmd).Fill(tabla);
                    }
                    // A missing row returns null, which ConstruirReporte treats the same as an
                    // unreadable record.
                    if (tabla.Rows.Count == 0)
                        return (null, dens);

                    // Se reacota la venta registrada a la ventana real del turno.
                    CierreCajaService.AjustarVentanaReal(cnn, tabla.Rows[0]);

                    // The denominations are read on the same connection, after the closing row has
                    // been adjusted, and ordered by their id.
                    using (var cmd = new SqlCommand(
                        "SELECT denominacion, cantidad, importe FROM dbo.cierres_caja_denominaciones " +
                        "WHERE cierre_id = @id ORDER BY id", cnn))
                    {
                        cmd.Parameters.AddWithValue("@id", idCierre);
                        new SqlDataAdapter(cmd).Fill(dens);
                    }
                    return (tabla.Rows[0], dens);
                }
            }
            catch (Exception ex)
            {
                // Any failure, in either query or in the adjustment, is logged and reported as a
                // null row rather than thrown.
                Helpers.AppLogger.Error("[CortesEnVivo.LeerCierreReal] no se pudo leer el cierre grabado", ex);
                return (null, dens);
            }
        }

        /// <summary>
        /// Fila tipo `cierres_caja` armada del turno ABIERTO (no hay registro todavía) o de los
        /// datos del `CorteCaja` si por alguna razón no se pudo leer el registro real.
        ///
        /// Los montos de venta y arqueo van en cero; solo se llenan los datos del turno y sus folios.
        /// </summary>
        internal static DataRow FilaSintetica(TurnoCorte t)
        {
            // Mirrors the cierres_caja column names, so the report can read a synthetic row and a
            // stored one alike. id is a string so it can carry the "(en curso)" suffix.
            var tabla = new DataTable("cierres_caja");
            tabla.Columns.Add("id",          typeof(string));
            tabla.Columns.Add("numero_caja", typeof(string));
            tabla.Columns.Add("usuario",     typeof(string));
            tabla.Columns.Add("fecha_apertura", typeof(DateTime));
            tabla.Columns.Add("fecha_cierre",   typeof(DateTime));
            tabla.Columns.Add("monto_inicial",        typeof(decimal));
            tabla.Columns.Add("ventas_efectivo",      typeof(decimal));
            tabla.Columns.Add("ventas_tarjeta",       typeof(decimal));
            tabla.Columns.Add("ventas_transferencia", typeof(decimal));
            tabla.Columns.Add("ventas_otros",         typeof(decimal));
            tabla.Columns.Add("total_ventas",         typeof(decimal));
            tabla.Columns.Add("efectivo_esperado",    typeof(decimal));
            tabla.Columns.Add("efectivo_contado",     typeof(decimal));
            tabla.Columns.Add("diferencia",           typeof(decimal));
            tabla.Columns.Add("retiros",              typeof(decimal));
            tabla.Columns.Add("incrementos",          typeof(decimal));
            tabla.Columns.Add("id_caja",              typeof(int));
            tabla.Columns.Add("id_tienda",            typeof(int));
            tabla.Columns.Add("id_forma_pago_fondo",  typeof(int));
            tabla.Columns.Add("apertura_id",          typeof(int));
            foreach (var k in new[] { "folio_venta_ini","folio_venta_fin","folio_factura_ini","folio_factura_fin",
                                       "folio_mov_ini","folio_mov_fin","folio_alm_ini","folio_alm_fin",
                                       "folio_pedido_ini","folio_pedido_fin","folio_cotiz_ini","folio_cotiz_fin" })
                tabla.Columns.Add(k, typeof(string));

            var r = tabla.NewRow();
            // For IdCorteCaja 57, an open shift gives "57 (en curso)" and a closed one gives "57".
            r["id"]          = t.Abierto ? $"{t.IdCorteCaja} (en curso)" : t.IdCorteCaja.ToString();
            r["numero_caja"] = t.NumeroCaja;
            r["usuario"]     = t.Cajero;
            r["fecha_apertura"] = t.FechaApertura;
            // An open shift is cut off at the current time. A closed shift with no recorded
            // FechaCierre also falls back to now.
            r["fecha_cierre"]   = t.Abierto
                ? HorarioSistema.AhoraDelServidorOLocal()
                : (t.FechaCierre ?? HorarioSistema.AhoraDelServidorOLocal());
            r["monto_inicial"]        = t.FondoInicial;
            // The chained assignment sets every amount column to zero; only monto_inicial carries
            // a real figure from the shift.
            r["ventas_efectivo"] = r["ventas_tarjeta"] = r["ventas_transferencia"] = r["ventas_otros"] =
            r["total_ventas"] = r["efectivo_esperado"] = r["efectivo_contado"] = r["diferencia"] =
            r["retiros"] = r["incrementos"] = 0m;
            r["id_tienda"]           = t.IdTienda;
            // The cast to object lets a null nullable become DBNull, which a DataRow requires for
            // empty values.
            r["id_caja"]             = (object)t.IdCaja ?? DBNull.Value;
            r["id_forma_pago_fondo"] = (object)t.IdFormaPagoFondo ?? DBNull.Value;
            r["apertura_id"]         = t.IdCorteCaja;

            // Los folios reales del turno, por la frontera del mismo corte.
            var f = LeerFolios(t);
            // Folios come from LeerFolios; on failure they come from a default FoliosDelTurno
            // instead.
            r["folio_venta_ini"]   = f.VentaIni;  r["folio_venta_fin"]   = f.VentaFin;
            r["folio_factura_ini"] = f.FactIni;   r["folio_factura_fin"] = f.FactFin;
            r["folio_mov_ini"]     = f.MovIni;    r["folio_mov_fin"]     = f.MovFin;
            r["folio_alm_ini"]     = f.AlmIni;    r["folio_alm_fin"]     = f.AlmFin;
            r["folio_pedido_ini"]  = f.PedIni;    r["folio_pedido_fin"]  = f.PedFin;
            r["folio_cotiz_ini"]   = f.CotIni;    r["folio_cotiz_fin"]   = f.CotFin;
            tabla.Rows.Add(r);
            return r;
        }

        /// <summary>
        /// Uses its own connection and passes null as the second argument. Any exception is logged
        /// only at debug level and replaced by a default FoliosDelTurno, so building the report
        /// never fails here.
        /// </summary>
        private static CajaService.FoliosDelTurno LeerFolios(TurnoCorte t)
        {
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("LeerFolios"))
                    return CajaService.FoliosDelTurnoPorFrontera(cnn, null, t.IdTienda, t.IdCaja, t.IdCorteCaja);
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[CortesEnVivo.LeerFolios] " + ex.Message); return new CajaService.FoliosDelTurno(); }
        }

        // ── helpers ───────────────────────────────────────────────────────────

        private static bool Col(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                // COL_LENGTH returns NULL when either the table or the column does not exist. The
                // table name is prefixed with dbo., matching the queries.
                using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    // The ?? 0 covers a null scalar, and the catch turns any error into false, so
                    // a missing column and a failed check look the same.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        private static bool Tabla(SqlConnection cnn, string tabla)
        {
            try
            {
                // The 'U' type limits the match to user tables, so a view or other object with
                // that name counts as absent.
                using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Joins the integers with commas, e.g. 1, 4 and 9 become "1,4,9". Callers only use it on
        /// non-empty lists.
        /// </summary>
        private static string Ids(List<int> ids) => string.Join(",", ids);
    }
}
