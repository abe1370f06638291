/*
 * Records, inside the caller's SQL transaction, how a point-of-sale sale fills medical
 * prescriptions, and undoes that record when the sale is cancelled or items are returned.
 * PersistirEnTrx checks the sale-detail rows and groups them by prescription folio and doctor. For
 * each group it asks SurtidoReceta.Planear for a plan, then creates or reuses the prescription
 * header and lines, writes a dispensing header with one detail row per sale row, and logs
 * controlled items. It then raises the filled quantities and the fill count, and each of those
 * updates is guarded so that a change made by another sale fails the whole operation.
 * Previsualizar runs the same grouping and planning with no locks and no writes. The reversal
 * methods read the sale's dispensing rows under update locks, get a Reversa from SurtidoReceta,
 * and Aplicar writes it and then recalculates the states. Any exception thrown part-way leaves
 * earlier writes in the transaction, and only a rollback undoes them.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Farmacia;
using static IxriZo.Core.Farmacia.SurtidoReceta;
using IxriZo.Farmacia;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Stateless helper class. Every method works through the connection and transaction it is
    /// given and keeps nothing between calls.
    /// </summary>
    internal static class RecetasPosPersistence
    {
        /// <summary>
        /// Names of optional columns in the sale-detail DataTable. PlanearGrupo reads them through
        /// Fecha, DecNull and IntNull, so a missing column or a DBNull value arrives as null
        /// instead of failing.
        /// </summary>
        internal const string ColFechaReceta = "RecetaFechaEmisionPos";
        internal const string ColCantidadRecetada = "RecetaCantidadRecetadaPos";
        internal const string ColDiasTratamiento = "RecetaDiasTratamientoPos";

        /// <summary>
        /// Returns how many prescription groups were filled for the sale. It returns 0 without
        /// touching the database when the transaction or sale id is invalid, the table is empty, or
        /// no row carries both RequiereReceta and a doctor.
        /// </summary>
        public static int PersistirEnTrx(SqlTransaction trx, int idVenta, int idCliente,
                                         DataTable dtDetalle, string usuario)
        {
            // A transaction whose connection is null has already been committed or rolled back, so
            // nothing can be written through it.
            if (trx == null || trx.Connection == null || idVenta <= 0) return 0;
            if (dtDetalle == null || dtDetalle.Rows.Count == 0) return 0;

            // Deleted rows are dropped first because reading the current values of a deleted
            // DataRow throws.
            List<DataRow> filas = dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted).ToList();

            // A row that requires a prescription, is not marked exempt, and has no doctor stops
            // the whole sale before any write. An exempt row without a doctor is not dispensed,
            // because FilasConReceta also needs a doctor.
            DataRow sinReceta = filas.FirstOrDefault(r =>
                Bool(r, "RequiereReceta") && !Bool(r, "RecetaExenta") && Int(r, "IdMedicoPos") <= 0);
            if (sinReceta != null)
                throw new InvalidOperationException(
                    "«" + Texto(sinReceta, "Descripcion") + "» requiere receta y no se capturó. " +
                    "Vuelva a cobrar: el punto de venta la pide antes.");

            // FilasConReceta ignores RecetaExenta, so an exempt row that does carry a doctor is
            // still recorded against a prescription.
            List<DataRow> dispensables = FilasConReceta(filas);
            if (dispensables.Count == 0) return 0;

            SqlConnection cnn = trx.Connection;
            // The schema checks run inside the transaction. The error messages tell the operator
            // which screen creates or repairs the missing tables or columns.
            if (!TablasFarmaciaDisponibles(cnn, trx))
                throw new InvalidOperationException(
                    "No existen las tablas de recetas de Farmacia en esta base. " +
                    "Abra Farmacia → Recetas una vez (las crea) y vuelva a cobrar.");

            if (!ColumnasSurtidoDisponibles(cnn, trx))
                throw new InvalidOperationException(
                    "Las tablas de recetas no tienen las columnas del surtido por partes. " +
                    "Corra Administración → Verificar/Reparar tablas (o abra Farmacia → Recetas) y vuelva a cobrar.");

            // Time is dropped so that planning compares dates only, using the application's clock
            // and not the database server's.
            DateTime hoy = HorarioSistema.Ahora().Date;
            int surtidas = 0;

            // Passing idVenta lets rows with a blank folio get a folio built from the sale and the
            // doctor.
            foreach (GrupoReceta grupo in Agrupar(dispensables, idVenta))
            {
                // With bloquear set, BuscarReceta reads the existing prescription and its lines
                // under UPDLOCK and HOLDLOCK. The values the plan is built on stay held until the
                // transaction ends.
                PlanDeGrupo plan = PlanearGrupo(cnn, trx, grupo, hoy, bloquear: true);
                Plan planReceta = plan.Plan;
                // A plan the core rules reject aborts the sale, and its Motivo is shown to the
                // cashier.
                if (!planReceta.Permitido)
                    throw new InvalidOperationException($"No se puede surtir la receta {grupo.Folio}:\n{planReceta.Motivo}");

                // Patient data comes only from the first row of the group. The patient columns of
                // any other row in the same group are ignored.
                DataRow cabeza = grupo.Filas[0];
                string paciente = Texto(cabeza, "NombrePacientePos");
                if (string.IsNullOrWhiteSpace(paciente)) paciente = "Público en general";
                string domicilio = Texto(cabeza, "DomicilioPacientePos");

                // A new header is inserted only when no stored prescription matched this folio and
                // doctor, and it uses the plan's emission and expiry dates. Otherwise the stored
                // IdReceta is reused, and its type and dates are not changed.
                int idReceta = plan.Encontrada == null
                    ? InsertarReceta(trx, grupo.Folio, grupo.IdMedico, idCliente, paciente,
                                     IntNull(cabeza, "EdadPacientePos"),
                                     Texto(cabeza, "SexoPacientePos"),
                                     plan.IdTipoReceta, planReceta.FechaEmision, planReceta.Vence,
                                     plan.MaxSurtidosTipo, domicilio,
                                     Texto(cabeza, "ObservacionesRecetaPos"), usuario)
                    : plan.Encontrada.Receta.IdReceta;
                // The patient address on an existing prescription is filled only when the stored
                // value is blank. An address already on file is never overwritten.
                if (plan.Encontrada != null && !string.IsNullOrWhiteSpace(domicilio)
                    && string.IsNullOrWhiteSpace(plan.Encontrada.Domicilio))
                    Ejecutar(trx, "UPDATE dbo.Recetas SET DomicilioPaciente = @d WHERE IdReceta = @id",
                             ("@d", domicilio, SqlDbType.VarChar), ("@id", idReceta, SqlDbType.Int));

                // Maps each article to the RecetaDetalle id used for it. Both the detail inserts
                // and the quantity updates below read this map, so it must be complete before they
                // run. If two plan lines name the same article, the later one wins.
                Dictionary<int, int> idDetallePorArticulo = new Dictionary<int, int>();
                foreach (PlanLinea linea in planReceta.Lineas)
                {
                    int idDetalleLinea;
                    // A Nueva line is inserted, a Recapturada line gets its prescribed quantity
                    // and days rewritten, and any other origin reuses its stored IdDetalle, which
                    // becomes 0 when it is null.
                    switch (linea.Origen)
                    {
                        case OrigenLinea.Nueva:
                            // The indications come from the first sale row of that article. First
                            // throws if no row in the group has the plan line's article.
                            idDetalleLinea = InsertarRecetaDetalle(trx, idReceta, linea.IdArticulo,
                                linea.CantidadRecetada, linea.DiasTratamiento,
                                Texto(grupo.Filas.First(r => Int(r, "ArticuloId") == linea.IdArticulo), "IndicacionesPos"));
                            break;
                        case OrigenLinea.Recapturada:
                            idDetalleLinea = Recapturar(trx, linea, grupo.Folio);
                            break;
                        default:
                            idDetalleLinea = linea.IdDetalle.GetValueOrDefault();
                            break;
                    }
                    idDetallePorArticulo[linea.IdArticulo] = idDetalleLinea;
                }

                // One dispensing header is written for each prescription group in this sale, and
                // every sale row of the group hangs from it.
                int idSurtido = InsertarRecetaSurtido(trx, idReceta, idVenta, idCliente, usuario);
                string cedula = Texto(cabeza, "RecetaCedula");

                // Each sale row gets its own dispensing detail and its own controlled-substance
                // log entry, so two rows of one article produce two entries.
                foreach (DataRow fila in grupo.Filas)
                {
                    int idArticulo = Int(fila, "ArticuloId");
                    decimal cantidad = Dec(fila, "Cantidad");
                    // Throws KeyNotFoundException if the plan produced no line for an article
                    // present in the group.
                    int idDetalle = idDetallePorArticulo[idArticulo];

                    InsertarRecetaSurtidoDetalle(trx, idSurtido, idDetalle, idArticulo, cantidad,
                                                 Dec(fila, "PrecioUnitario"), Dec(fila, "Total"));
                    RegistrarLogCofeprisSiControlado(trx, idArticulo, cantidad, idVenta, idReceta,
                                                     grupo.Folio, grupo.IdMedico, cedula, paciente,
                                                     domicilio, usuario);
                }

                // Each plan line adds its Surtir amount only while the new total stays within
                // CantidadRecetada. For example, with 10 prescribed and 6 already filled, a Surtir
                // of 5 gives 11, the WHERE matches no row, and the sale is aborted.
                foreach (PlanLinea linea in planReceta.Lineas)
                {
                    int afectadas = Ejecutar(trx, @"
UPDATE dbo.RecetaDetalle
   SET CantidadSurtida = ISNULL(CantidadSurtida, 0) + @c,
       Estado = @estado
 WHERE IdDetalle = @id
   AND ISNULL(CantidadSurtida, 0) + @c <= CantidadRecetada",
                        ("@c", linea.Surtir, SqlDbType.Decimal),
                        ("@estado", linea.Estado, SqlDbType.VarChar),
                        ("@id", idDetallePorArticulo[linea.IdArticulo], SqlDbType.Int));
                    // Zero affected rows means the quantity changed after planning, such as
                    // another register filling the same line, so the sale cannot continue.
                    if (afectadas != 1)
                        throw new InvalidOperationException(
                            $"La receta {grupo.Folio} ya no ampara {linea.Surtir:0.####} de «{linea.Articulo}»: otra venta la surtió mientras se " +
                            "cobraba. Vuelva a capturar la receta.");
                }

                // Optimistic check on the fill count. The increment only applies if
                // SurtidosRealizados still equals the value the plan read. For example, if the
                // plan read 1 and another sale has since committed 2, no row matches and the sale
                // is aborted.
                int recetaActualizada = Ejecutar(trx, @"
UPDATE dbo.Recetas
   SET SurtidosRealizados = ISNULL(SurtidosRealizados, 0) + 1,
       Estado = @estado
 WHERE IdReceta = @id
   AND ISNULL(SurtidosRealizados, 0) = @antes",
                    ("@estado", planReceta.EstadoReceta, SqlDbType.VarChar),
                    ("@id", idReceta, SqlDbType.Int),
                    ("@antes", planReceta.SurtidosAntes, SqlDbType.Int));
                if (recetaActualizada != 1)
                    throw new InvalidOperationException(
                        "La receta " + grupo.Folio + " cambió mientras se cobraba (otro surtido). Vuelva a capturar la receta.");

                surtidas++;
            }

            return surtidas;
        }

        /// <summary>
        /// Returns the plan each prescription group would get, for display before charging, without
        /// writing or locking. It returns an empty list when there is no connection or table, no
        /// dispensable rows, or the schema is missing. Unlike PersistirEnTrx it does not reject
        /// rows that need a prescription but lack a doctor.
        /// </summary>
        internal static IReadOnlyList<(string Folio, Plan Plan)> Previsualizar(
            SqlConnection cnn, SqlTransaction trx, DataTable dtDetalle, DateTime hoy)
        {
            if (cnn == null || dtDetalle == null) return Array.Empty<(string, Plan)>();
            List<DataRow> filas = dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted).ToList();
            List<DataRow> dispensables = FilasConReceta(filas);
            if (dispensables.Count == 0) return Array.Empty<(string, Plan)>();
            // Missing tables or columns yield an empty preview instead of the exceptions that
            // PersistirEnTrx throws.
            if (!TablasFarmaciaDisponibles(cnn, trx) || !ColumnasSurtidoDisponibles(cnn, trx))
                return Array.Empty<(string, Plan)>();
            // Sale id 0 is passed, so a blank folio is shown as "POS-V0-M" followed by the doctor
            // id, not the folio the real sale will get.
            return Agrupar(dispensables, 0)
                .Select(g => (g.Folio, PlanearGrupo(cnn, trx, g, hoy.Date, bloquear: false).Plan))
                .ToList();
        }

        /// <summary>
        /// Keeps only rows that require a prescription and name a doctor id above 0. The
        /// RecetaExenta flag is not consulted here.
        /// </summary>
        private static List<DataRow> FilasConReceta(IEnumerable<DataRow> filas)
            => filas.Where(r => Bool(r, "RequiereReceta") && Int(r, "IdMedicoPos") > 0).ToList();

        /// <summary>
        /// Groups rows by the upper-cased folio and the doctor, keeping groups in the order their
        /// first row appears. For example, "ab1" and "AB1" with the same doctor become one group
        /// under the folio "ab1" taken from the first row. All blank-folio rows of one doctor share
        /// one group.
        /// </summary>
        private static List<GrupoReceta> Agrupar(List<DataRow> filas, int idVenta)
        {
            List<GrupoReceta> grupos = new List<GrupoReceta>();
            Dictionary<(string, int), GrupoReceta> porClave = new Dictionary<(string, int), GrupoReceta>();
            foreach (DataRow fila in filas)
            {
                string folio = Texto(fila, "RecetaNumero");
                int idMedico = Int(fila, "IdMedicoPos");
                (string, int) clave = (folio.ToUpperInvariant(), idMedico);
                if (!porClave.TryGetValue(clave, out GrupoReceta grupo))
                {
                    // Folios are trimmed by Texto, so a folio of spaces counts as blank and gets
                    // the fallback folio.
                    grupo = new GrupoReceta(
                        string.IsNullOrWhiteSpace(folio) ? GenerarFolioFallback(idVenta, idMedico) : folio,
                        idMedico, new List<DataRow>());
                    porClave[clave] = grupo;
                    grupos.Add(grupo);
                }
                grupo.Filas.Add(fila);
            }
            return grupos;
        }

        /// <summary>
        /// One prescription as it appears in the sale: display folio, doctor, and the sale rows
        /// that belong to it.
        /// </summary>
        private sealed record GrupoReceta(string Folio, int IdMedico, List<DataRow> Filas);

        /// <summary>
        /// The planning result plus the values PersistirEnTrx needs to insert a new header: the
        /// resolved type and its maximum fills.
        /// </summary>
        private sealed record PlanDeGrupo(
            int IdTipoReceta, int MaxSurtidosTipo, RecetaEncontrada Encontrada, Plan Plan);

        /// <summary>
        /// Builds the plan for one group from the stored prescription, if any, and one Pedido per
        /// sale row. Used by both PersistirEnTrx (locked) and Previsualizar (unlocked).
        /// </summary>
        private static PlanDeGrupo PlanearGrupo(SqlConnection cnn, SqlTransaction trx, GrupoReceta g,
                                                DateTime hoy, bool bloquear)
        {
            DataRow cabeza = g.Filas[0];
            // A missing or non-positive type falls back to the catalog type with key ORDINARIA. If
            // that is also missing, the group cannot be planned.
            int idTipoReceta = Int(cabeza, "IdTipoRecetaPos");
            if (idTipoReceta <= 0) idTipoReceta = ResolverTipoOrdinario(cnn, trx);
            if (idTipoReceta <= 0)
                throw new InvalidOperationException(
                    "La receta " + g.Folio + " no trae su tipo de receta. Vuelva a capturarla.");

            (int diasVigencia, int maxSurtidosTipo) = LeerTipo(cnn, trx, idTipoReceta, g.Folio);
            // Null when the prescription is new, in which case Planear receives null for both the
            // stored header and its lines.
            RecetaEncontrada encontrada = BuscarReceta(cnn, trx, g.Folio, g.IdMedico, bloquear);

            // Caches control data per article so that repeated rows of one article query
            // ArticulosControlados once.
            Dictionary<int, ControlArticulo> controles = new Dictionary<int, ControlArticulo>();
            List<Pedido> pedidos = new List<Pedido>();
            foreach (DataRow fila in g.Filas)
            {
                int idArticulo = Int(fila, "ArticuloId");
                if (!controles.TryGetValue(idArticulo, out ControlArticulo c))
                    controles[idArticulo] = c = LeerControl(cnn, trx, idArticulo);
                // Prescribed quantity and treatment days may be null when the register did not
                // capture them.
                pedidos.Add(new Pedido(idArticulo, Dec(fila, "Cantidad"), DecNull(fila, ColCantidadRecetada),
                    IntNull(fila, ColDiasTratamiento), c.EsControlado, c.Tope, Texto(fila, "Descripcion")));
            }

            // The emission date comes from the first row. When absent, the prescription is treated
            // as issued today.
            Plan plan = IxriZo.Core.Farmacia.SurtidoReceta.Planear(
                encontrada?.Receta, encontrada?.Lineas, pedidos,
                Fecha(cabeza, ColFechaReceta) ?? hoy, diasVigencia, maxSurtidosTipo, hoy);
            return new PlanDeGrupo(idTipoReceta, maxSurtidosTipo, encontrada, plan);
        }

        /// <summary>
        /// A stored prescription as read by BuscarReceta: header, lines, article names by id, type,
        /// and patient data.
        /// </summary>
        internal sealed record RecetaEncontrada(RecetaGuardada Receta, IReadOnlyList<LineaGuardada> Lineas,
            IReadOnlyDictionary<int, string> Articulos, int IdTipoReceta, string NombreTipo,
            string Paciente, int? Edad, string Sexo, string Domicilio, string FolioInterno, string Observaciones);

        /// <summary>
        /// Returns null for a blank folio, a doctor id of 0 or less, or when no stored prescription
        /// matches. Open prescriptions (PENDIENTE or SURTIDA_PARCIAL) are preferred, and then the
        /// highest id wins. For example, with id 40 SURTIDA and id 35 PENDIENTE, id 35 is returned.
        /// </summary>
        internal static RecetaEncontrada BuscarReceta(SqlConnection cnn, SqlTransaction trx, string folio,
                                                      int idMedico, bool bloquear)
        {
            if (string.IsNullOrWhiteSpace(folio) || idMedico <= 0) return null;
            // Lock hints are only added for the charging path. The preview reads without blocking
            // other registers.
            string hints = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;

            RecetaGuardada receta;
            int idTipo;
            string nombreTipo, paciente, sexo, domicilio, folioInterno, observaciones;
            int? edad;

            using (SqlCommand cmd = new SqlCommand($@"
SELECT TOP 1 r.IdReceta, ISNULL(r.FechaEmision, CAST(r.FechaRegistro AS DATE)), r.FechaVencimiento, ISNULL(r.Estado, ''),
       ISNULL(r.MaxSurtidos, 1), ISNULL(r.SurtidosRealizados, 0), ISNULL(r.Retenida, 0),
       ISNULL(r.IdTipoReceta, 0), ISNULL(t.Nombre, ''), ISNULL(r.NombrePaciente, ''), r.EdadPaciente,
       ISNULL(r.SexoPaciente, 'M'), ISNULL(r.DomicilioPaciente, ''), ISNULL(r.FolioInterno, ''), ISNULL(r.Observaciones, '')
  FROM dbo.Recetas r{hints}
  LEFT JOIN dbo.TiposReceta t ON t.IdTipo = r.IdTipoReceta
 WHERE r.IdMedico = @m AND r.FolioReceta = @f
 ORDER BY CASE WHEN r.Estado IN ('PENDIENTE', 'SURTIDA_PARCIAL') THEN 0 ELSE 1 END,
          r.IdReceta DESC", cnn, trx))
            {
                cmd.Parameters.Add("@m", SqlDbType.Int).Value = idMedico;
                // The folio is trimmed before matching. Case matching is left to the column's
                // collation.
                cmd.Parameters.Add("@f", SqlDbType.VarChar, 50).Value = folio.Trim();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) return null;
                    int idReceta = dr.GetInt32(0);
                    // A prescription with no emission date is dated by the date part of its
                    // registration time.
                    DateTime fEmision = dr.GetDateTime(1);
                    DateTime? fVence = dr.IsDBNull(2) ? (DateTime?)null : dr.GetDateTime(2);
                    receta = new RecetaGuardada(idReceta, fEmision, fVence, dr.GetString(3),
                        dr.GetInt32(4), dr.GetInt32(5), dr.GetBoolean(6));
                    idTipo = dr.GetInt32(7);
                    nombreTipo = dr.GetString(8);
                    paciente = dr.GetString(9);
                    edad = dr.IsDBNull(10) ? (int?)null : dr.GetInt32(10);
                    sexo = dr.GetString(11);
                    domicilio = dr.GetString(12);
                    folioInterno = dr.GetString(13);
                    observaciones = dr.GetString(14);
                }
            }

            List<LineaGuardada> lineas = new List<LineaGuardada>();
            Dictionary<int, string> articulos = new Dictionary<int, string>();
            // The same lock hint is applied to the lines, so both the quantities and the header
            // used by the plan stay held.
            string sqlLineas = $@"
SELECT rd.IdDetalle, rd.IdArticulo, rd.CantidadRecetada, ISNULL(rd.CantidadSurtida, 0), rd.DiasTratamiento,
       CAST(CASE WHEN ac.IdArticuloControlado IS NULL THEN 0 ELSE 1 END AS BIT),
       ISNULL(a.Nombre, ISNULL(a.Descripcion, ''))
  FROM dbo.RecetaDetalle rd{hints}
  LEFT JOIN dbo.ArticulosControlados ac ON ac.IdArticulo = rd.IdArticulo AND {GruposControlSanitario.CondicionArticuloControladoDeLeySql("ac")}
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = rd.IdArticulo
 WHERE rd.IdReceta = @id
 ORDER BY rd.IdDetalle";
            using (SqlCommand cmd = new SqlCommand(sqlLineas, cnn, trx))
            {
                // receta is set at this point because the method has already returned when no
                // header row was read.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = receta.IdReceta;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        int idArticulo = dr.GetInt32(1);
                        lineas.Add(new LineaGuardada(dr.GetInt32(0), idArticulo, dr.GetDecimal(2),
                            dr.GetDecimal(3), dr.IsDBNull(4) ? (int?)null : dr.GetInt32(4), dr.GetBoolean(5)));
                        // Article names are kept by id for display. A second line of the same
                        // article overwrites the name with the same value.
                        articulos[idArticulo] = dr.GetString(6);
                    }
                }
            }

            return new RecetaEncontrada(receta, lineas, articulos, idTipo, nombreTipo, paciente, edad,
                                        sexo, domicilio, folioInterno, observaciones);
        }

        /// <summary>
        /// Whether an article is a legally controlled item, and its per-prescription unit limit
        /// (null when none applies).
        /// </summary>
        internal sealed record ControlArticulo(bool EsControlado, int? Tope);

        /// <summary>
        /// Returns not-controlled when no qualifying ArticulosControlados row exists. Otherwise
        /// ReglaRecetaControlado.TopeUnidades combines the article's own limit with its category's
        /// limit, either of which may be null.
        /// </summary>
        internal static ControlArticulo LeerControl(SqlConnection cnn, SqlTransaction trx, int idArticulo)
        {
            using (SqlCommand cmd = new SqlCommand(@"
SELECT ac.MaxUnidadesReceta, c.MaxUnidadesPorReceta
  FROM dbo.ArticulosControlados ac
  JOIN dbo.ClasificacionControlados c ON c.IdClasificacion = ac.IdClasificacion
 WHERE ac.IdArticulo = @id AND " + GruposControlSanitario.CondicionArticuloControladoDeLeySql("ac"), cnn, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idArticulo;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) return new ControlArticulo(false, null);
                    int? unidadesArticulo = dr.IsDBNull(0) ? (int?)null : dr.GetInt32(0);
                    int? topeCategoria = dr.IsDBNull(1) ? (int?)null : dr.GetInt32(1);
                    int? tope = ReglaRecetaControlado.TopeUnidades(unidadesArticulo, topeCategoria);
                    return new ControlArticulo(true, tope);
                }
            }
        }

        /// <summary>
        /// Undoes every fill recorded for a cancelled sale. It does nothing when the sale recorded
        /// none.
        /// </summary>
        public static void RevertirPorCancelacionEnTrx(SqlTransaction trx, int idVenta)
        {
            List<FilaSurtida> surtidos = LeerSurtidosDeVenta(trx, idVenta);
            if (surtidos == null || surtidos.Count == 0) return;
            Aplicar(trx, IxriZo.Core.Farmacia.SurtidoReceta.PlanearCancelacion(surtidos));
        }

        /// <summary>
        /// Returns null when the sale recorded no fill. Otherwise it returns the Reversa that was
        /// applied for the quantities returned now, keyed by article.
        /// </summary>
        public static Reversa RevertirPorDevolucionEnTrx(SqlTransaction trx, int idVenta,
                                                         IReadOnlyDictionary<int, decimal> devueltoAhoraPorArticulo)
        {
            List<FilaSurtida> surtidos = LeerSurtidosDeVenta(trx, idVenta);
            if (surtidos == null || surtidos.Count == 0) return null;
            Reversa reversa = IxriZo.Core.Farmacia.SurtidoReceta.PlanearDevolucion(surtidos, devueltoAhoraPorArticulo);
            Aplicar(trx, reversa);
            return reversa;
        }

        /// <summary>
        /// Returns null when there is no usable transaction, the sale id is invalid, the pharmacy
        /// tables are missing, or the sale recorded no fill. The rows read stay under update locks
        /// until the transaction ends.
        /// </summary>
        internal static List<FilaSurtida> LeerSurtidosDeVenta(SqlTransaction trx, int idVenta)
        {
            if (trx?.Connection == null || idVenta <= 0) return null;
            if (!TablasFarmaciaDisponibles(trx.Connection, trx)) return null;

            using (SqlCommand cmd = new SqlCommand(
                "SELECT COUNT(1) FROM dbo.RecetaSurtidos WHERE IdVenta = @v", trx.Connection, trx))
            {
                cmd.Parameters.Add("@v", SqlDbType.Int).Value = idVenta;
                // The sale's fills are counted before the column check, so an old schema only
                // raises an error for a sale that actually filled a prescription.
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return null;
            }

            // Reversing needs the cancellation and returned-quantity columns.
            if (!ColumnasSurtidoDisponibles(trx.Connection, trx))
                throw new InvalidOperationException(
                    "Esta venta surtió una receta y las tablas de recetas no tienen las columnas para deshacerlo. " +
                    "Corra Administración → Verificar/Reparar tablas y vuelva a intentarlo.");

            List<FilaSurtida> filas = new List<FilaSurtida>();
            const string sql = @"
SELECT sd.IdSurtidoDetalle, s.IdSurtido, s.IdReceta, sd.IdDetalle, sd.IdArticulo, sd.CantidadSurtida,
       ISNULL(sd.CantidadDevuelta, 0), ISNULL(s.Cancelado, 0)
  FROM dbo.RecetaSurtidos s WITH (UPDLOCK, HOLDLOCK)
  JOIN dbo.RecetaSurtidoDetalle sd WITH (UPDLOCK, HOLDLOCK) ON sd.IdSurtido = s.IdSurtido
 WHERE s.IdVenta = @v
 ORDER BY sd.IdSurtidoDetalle";
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.Add("@v", SqlDbType.Int).Value = idVenta;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        filas.Add(new FilaSurtida(dr.GetInt32(0), dr.GetInt32(1), dr.GetInt32(2), dr.GetInt32(3),
                            dr.GetInt32(4), dr.GetDecimal(5), dr.GetDecimal(6), dr.GetBoolean(7)));
                    }
                }
            }
            return filas;
        }

        /// <summary>
        /// Writes a Reversa in a fixed order: returned amounts, cancelled headers, reduced line
        /// quantities, reduced fill counts, and then state recalculation. The states are derived
        /// from the quantities and counts written just before, so that last step must come after
        /// them.
        /// </summary>
        private static void Aplicar(SqlTransaction trx, Reversa r)
        {
            if (!r.HayCambios) return;

            // CantidadDevuelta is overwritten with the value in the Reversa, not added to the
            // stored value.
            foreach ((int idSurtidoDetalle, decimal devuelto) in r.Devoluciones)
                Ejecutar(trx, "UPDATE dbo.RecetaSurtidoDetalle SET CantidadDevuelta = @d WHERE IdSurtidoDetalle = @id",
                         ("@d", devuelto, SqlDbType.Decimal), ("@id", idSurtidoDetalle, SqlDbType.Int));

            // Only headers not yet cancelled are stamped, so a repeated reversal keeps the first
            // cancellation time. The time comes from HorarioSistema as an SQL expression.
            foreach (int idSurtido in r.SurtidosCancelados)
                Ejecutar(trx, @"
UPDATE dbo.RecetaSurtidos
   SET Cancelado = 1, FechaCancelacion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdSurtido = @id AND ISNULL(Cancelado, 0) = 0",
                         ("@id", idSurtido, SqlDbType.Int));

            // The filled quantity is floored at zero. For example, 3 filled minus 5 leaves 0
            // instead of -2.
            foreach ((int idDetalle, decimal restar) in r.RestarSurtido)
                Ejecutar(trx, @"
UPDATE dbo.RecetaDetalle
   SET CantidadSurtida = CASE WHEN ISNULL(CantidadSurtida, 0) - @r < 0 THEN 0 ELSE ISNULL(CantidadSurtida, 0) - @r END
 WHERE IdDetalle = @id",
                         ("@r", restar, SqlDbType.Decimal), ("@id", idDetalle, SqlDbType.Int));

            // The fill count is floored at zero in the same way.
            foreach ((int idReceta, int surtidos) in r.RestarSurtidos)
                Ejecutar(trx, @"
UPDATE dbo.Recetas
   SET SurtidosRealizados = CASE WHEN ISNULL(SurtidosRealizados, 0) - @n < 0 THEN 0 ELSE ISNULL(SurtidosRealizados, 0) - @n END
 WHERE IdReceta = @id",
                         ("@n", surtidos, SqlDbType.Int), ("@id", idReceta, SqlDbType.Int));

            foreach (int idReceta in r.RecetasAfectadas)
                RecalcularEstado(trx, idReceta);
        }

        /// <summary>
        /// Re-derives the line states and the header state of one prescription from its stored
        /// quantities. It returns silently when the prescription no longer exists.
        /// </summary>
        private static void RecalcularEstado(SqlTransaction trx, int idReceta)
        {
            string estadoActual;
            int maxSurtidos, surtidosRealizados;
            using (SqlCommand cmd = new SqlCommand(
                "SELECT ISNULL(Estado, ''), ISNULL(MaxSurtidos, 1), ISNULL(SurtidosRealizados, 0) FROM dbo.Recetas WHERE IdReceta = @id",
                trx.Connection, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idReceta;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) return;
                    estadoActual = dr.GetString(0);
                    maxSurtidos = dr.GetInt32(1);
                    surtidosRealizados = dr.GetInt32(2);
                }
            }

            List<(int IdDetalle, decimal Recetada, decimal Surtida, string Estado)> lineas =
                new List<(int IdDetalle, decimal Recetada, decimal Surtida, string Estado)>();
            // Becomes true if any line's article is a controlled item, and is passed to the core
            // state rule.
            bool hayControlado = false;
            using (SqlCommand cmd = new SqlCommand(@"
SELECT rd.IdDetalle, rd.CantidadRecetada, ISNULL(rd.CantidadSurtida, 0), ISNULL(rd.Estado, ''),
       CAST(CASE WHEN ac.IdArticuloControlado IS NULL THEN 0 ELSE 1 END AS BIT)
  FROM dbo.RecetaDetalle rd
  LEFT JOIN dbo.ArticulosControlados ac ON ac.IdArticulo = rd.IdArticulo AND " + GruposControlSanitario.CondicionArticuloControladoDeLeySql("ac") + @"
 WHERE rd.IdReceta = @id", trx.Connection, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idReceta;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        lineas.Add((dr.GetInt32(0), dr.GetDecimal(1), dr.GetDecimal(2), dr.GetString(3)));
                        hayControlado |= dr.GetBoolean(4);
                    }
                }
            }

            // A line state is only written when it differs from the stored one, ignoring case and
            // surrounding spaces.
            foreach ((int IdDetalle, decimal Recetada, decimal Surtida, string Estado) linea in lineas)
            {
                string estadoLinea = IxriZo.Core.Farmacia.SurtidoReceta.EstadoLinea(linea.Recetada, linea.Surtida);
                if (!string.Equals(estadoLinea, linea.Estado.Trim(), StringComparison.OrdinalIgnoreCase))
                    Ejecutar(trx, "UPDATE dbo.RecetaDetalle SET Estado = @e WHERE IdDetalle = @id",
                             ("@e", estadoLinea, SqlDbType.VarChar), ("@id", linea.IdDetalle, SqlDbType.Int));
            }

            // Header states other than PENDIENTE, SURTIDA_PARCIAL and SURTIDA are left as they
            // are, although the line states above were still refreshed.
            string actual = estadoActual.Trim().ToUpperInvariant();
            if (actual != "PENDIENTE" && actual != "SURTIDA_PARCIAL" && actual != "SURTIDA") return;

            string nuevo = IxriZo.Core.Farmacia.SurtidoReceta.Estado(
                lineas.Select(l => (l.Recetada, l.Surtida)), surtidosRealizados, maxSurtidos, hayControlado);
            // The stored state was upper-cased above, so this comparison is case-sensitive against
            // that normalized value.
            if (nuevo != actual)
                Ejecutar(trx, "UPDATE dbo.Recetas SET Estado = @e WHERE IdReceta = @id",
                         ("@e", nuevo, SqlDbType.VarChar), ("@id", idReceta, SqlDbType.Int));
        }

        /// <summary>
        /// Inserts a new header as PENDIENTE with zero fills and not retained, and returns its
        /// identity. The guarded increment in PersistirEnTrx only succeeds if the plan's
        /// SurtidosAntes matches that starting 0.
        /// </summary>
        private static int InsertarReceta(SqlTransaction trx, string folio, int idMedico, int idCliente,
                                          string paciente, int? edad, string sexo, int idTipoReceta,
                                          DateTime fechaEmision, DateTime? vencimiento, int maxSurtidos,
                                          string domicilio, string observaciones, string usuario)
        {
            // The internal folio is generated through RecetasService within the same transaction.
            string folioInterno = GenerarFolioInterno(trx);
            const string sql = @"
INSERT INTO dbo.Recetas
    (FolioReceta, FolioInterno, IdMedico, IdCliente, NombrePaciente,
     EdadPaciente, SexoPaciente, IdTipoReceta, FechaEmision, FechaVencimiento,
     Estado, MaxSurtidos, SurtidosRealizados, Retenida, Observaciones, UsuarioRegistro, DomicilioPaciente)
VALUES
    (@folio, @fi, @idMed, @idCli, @pac, @edad, @sex, @idTipo,
     @fEm, @fVenc, 'PENDIENTE', @maxSurt, 0, 0, @obs, @usr, @dom);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.Add("@folio", SqlDbType.VarChar, 50).Value = folio;
                cmd.Parameters.Add("@fi", SqlDbType.VarChar, 30).Value = folioInterno;
                cmd.Parameters.Add("@idMed", SqlDbType.Int).Value = idMedico;
                // A client id of 0 or less is stored as NULL.
                cmd.Parameters.Add("@idCli", SqlDbType.Int).Value = idCliente > 0 ? (object)idCliente : DBNull.Value;
                cmd.Parameters.Add("@pac", SqlDbType.VarChar, 200).Value = paciente;
                cmd.Parameters.Add("@edad", SqlDbType.Int).Value = edad.HasValue ? (object)edad.Value : DBNull.Value;
                // Only the first character of the sex field is stored, and blank defaults to "M".
                cmd.Parameters.Add("@sex", SqlDbType.Char, 1).Value = string.IsNullOrEmpty(sexo) ? "M" : sexo.Substring(0, 1);
                cmd.Parameters.Add("@idTipo", SqlDbType.Int).Value = idTipoReceta;
                cmd.Parameters.Add("@fEm", SqlDbType.Date).Value = fechaEmision.Date;
                cmd.Parameters.Add("@fVenc", SqlDbType.Date).Value = vencimiento.HasValue ? (object)vencimiento.Value.Date : DBNull.Value;
                // At least one fill is allowed even when the type reports 0 or less.
                cmd.Parameters.Add("@maxSurt", SqlDbType.Int).Value = Math.Max(1, maxSurtidos);
                cmd.Parameters.Add("@obs", SqlDbType.VarChar, 500).Value = observaciones ?? string.Empty;
                cmd.Parameters.Add("@usr", SqlDbType.VarChar, 50).Value = usuario ?? string.Empty;
                // A blank address is stored as NULL, which lets a later sale fill it in through
                // the update in PersistirEnTrx.
                cmd.Parameters.Add("@dom", SqlDbType.VarChar, 300).Value =
                    string.IsNullOrWhiteSpace(domicilio) ? (object)DBNull.Value : domicilio;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Inserts a line with nothing filled and PENDIENTE state and returns its id. The filled
        /// amount is added afterwards by the guarded update in PersistirEnTrx.
        /// </summary>
        private static int InsertarRecetaDetalle(SqlTransaction trx, int idReceta, int idArticulo,
                                                 decimal cantidadRecetada, int diasTratamiento, string indicaciones)
        {
            const string sql = @"
INSERT INTO dbo.RecetaDetalle
    (IdReceta, IdArticulo, CantidadRecetada, Indicaciones, CantidadSurtida, Estado, DiasTratamiento)
VALUES (@idRec, @idArt, @cant, @ind, 0, 'PENDIENTE', @dias);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.Add("@idRec", SqlDbType.Int).Value = idReceta;
                cmd.Parameters.Add("@idArt", SqlDbType.Int).Value = idArticulo;
                // Goes through the Decimal helper so the quantity is sent with precision 18 and
                // scale 4.
                cmd.Parameters.Add(Decimal("@cant", cantidadRecetada));
                cmd.Parameters.Add("@ind", SqlDbType.VarChar, 500).Value = indicaciones ?? string.Empty;
                cmd.Parameters.Add("@dias", SqlDbType.Int).Value = diasTratamiento;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Rewrites the prescribed quantity and days of a stored line, but only while its days are
        /// still unset and what was already filled fits the new quantity. For example, 4 filled and
        /// a new quantity of 3 matches no row and aborts. So does a line that another register has
        /// already recaptured.
        /// </summary>
        private static int Recapturar(SqlTransaction trx, PlanLinea l, string folio)
        {
            int id = l.IdDetalle.GetValueOrDefault();
            const string sql = @"
UPDATE dbo.RecetaDetalle
   SET CantidadRecetada = @r, DiasTratamiento = @d
 WHERE IdDetalle = @id AND DiasTratamiento IS NULL AND ISNULL(CantidadSurtida, 0) <= @r";
            int n = Ejecutar(trx, sql, ("@r", l.CantidadRecetada, SqlDbType.Decimal),
                                       ("@d", l.DiasTratamiento, SqlDbType.Int),
                                       ("@id", id, SqlDbType.Int));
            if (n != 1)
                throw new InvalidOperationException(
                    $"La receta {folio} cambió mientras se cobraba («{l.Articulo}» ya se recapturó en otra caja). " +
                    "Vuelva a capturar la receta.");
            return id;
        }

        /// <summary>
        /// The fill number is one more than the highest for this prescription. For example,
        /// existing fills 1 and 2 give 3, and the first fill gets 1.
        /// </summary>
        private static int InsertarRecetaSurtido(SqlTransaction trx, int idReceta, int idVenta,
                                                 int idCliente, string usuario)
        {
            int numero;
            using (SqlCommand cmd = new SqlCommand(
                "SELECT ISNULL(MAX(NumeroSurtido),0)+1 FROM dbo.RecetaSurtidos WHERE IdReceta=@id", trx.Connection, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idReceta;
                numero = Convert.ToInt32(cmd.ExecuteScalar());
            }
            const string sql = @"
INSERT INTO dbo.RecetaSurtidos
    (IdReceta, NumeroSurtido, IdVenta, IdCliente, UsuarioSurtio, Observaciones)
VALUES (@idR, @num, @idV, @idC, @usr, @obs);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.Add("@idR", SqlDbType.Int).Value = idReceta;
                cmd.Parameters.Add("@num", SqlDbType.Int).Value = numero;
                cmd.Parameters.Add("@idV", SqlDbType.Int).Value = idVenta;
                cmd.Parameters.Add("@idC", SqlDbType.Int).Value = idCliente > 0 ? (object)idCliente : DBNull.Value;
                cmd.Parameters.Add("@usr", SqlDbType.VarChar, 50).Value = usuario ?? string.Empty;
                cmd.Parameters.Add("@obs", SqlDbType.VarChar, 300).Value = "Surtido en POS";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// One row per sale row, linking the fill to the prescription line and the article with the
        /// quantity, unit price and line total charged.
        /// </summary>
        private static void InsertarRecetaSurtidoDetalle(SqlTransaction trx, int idSurtido, int idDetalle,
                                                         int idArticulo, decimal cantidad, decimal precio,
                                                         decimal importe)
        {
            const string sql = @"
INSERT INTO dbo.RecetaSurtidoDetalle
    (IdSurtido, IdDetalle, IdArticulo, CantidadSurtida, PrecioUnitario, Importe)
VALUES (@ids, @idd, @idArt, @cant, @pu, @imp);";
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.Add("@ids", SqlDbType.Int).Value = idSurtido;
                cmd.Parameters.Add("@idd", SqlDbType.Int).Value = idDetalle;
                cmd.Parameters.Add("@idArt", SqlDbType.Int).Value = idArticulo;
                cmd.Parameters.Add(Decimal("@cant", cantidad));
                cmd.Parameters.Add(Decimal("@pu", precio));
                cmd.Parameters.Add(Decimal("@imp", importe));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Delegates to LibroControlCofepris.RegistrarSiControlado as an outgoing movement of type
        /// VENTA, carrying the prescription, doctor, licence and patient data. That method decides
        /// whether the article is logged.
        /// </summary>
        private static void RegistrarLogCofeprisSiControlado(SqlTransaction trx, int idArticulo,
                                                             decimal cantidad, int idVenta, int idReceta,
                                                             string folio, int idMedico, string cedula,
                                                             string paciente, string domicilio, string usuario)
        {
            LibroControlCofepris.RegistrarSiControlado(trx, "SALIDA", idArticulo, cantidad, "VENTA",
                idVenta, usuario, "Salida por venta POS (receta)",
                idReceta, folio, idMedico, cedula, paciente, domicilio);
        }

        /// <summary>
        /// True only when all eight pharmacy tables exist. A null scalar counts as 0.
        /// </summary>
        internal static bool TablasFarmaciaDisponibles(SqlConnection cnn, SqlTransaction trx)
        {
            const string sql = @"
SELECT CASE WHEN OBJECT_ID('dbo.Recetas','U')                  IS NOT NULL
              AND OBJECT_ID('dbo.RecetaDetalle','U')            IS NOT NULL
              AND OBJECT_ID('dbo.RecetaSurtidos','U')           IS NOT NULL
              AND OBJECT_ID('dbo.RecetaSurtidoDetalle','U')     IS NOT NULL
              AND OBJECT_ID('dbo.Medicos','U')                  IS NOT NULL
              AND OBJECT_ID('dbo.TiposReceta','U')              IS NOT NULL
              AND OBJECT_ID('dbo.ArticulosControlados','U')     IS NOT NULL
              AND OBJECT_ID('dbo.ClasificacionControlados','U') IS NOT NULL
            THEN 1 ELSE 0 END";
            using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// True only when all five columns needed for partial fills, reversals and the patient
        /// address exist.
        /// </summary>
        internal static bool ColumnasSurtidoDisponibles(SqlConnection cnn, SqlTransaction trx)
        {
            const string sql = @"
SELECT CASE WHEN COL_LENGTH('dbo.RecetaDetalle','DiasTratamiento')          IS NOT NULL
              AND COL_LENGTH('dbo.RecetaSurtidos','Cancelado')              IS NOT NULL
              AND COL_LENGTH('dbo.RecetaSurtidos','FechaCancelacion')       IS NOT NULL
              AND COL_LENGTH('dbo.RecetaSurtidoDetalle','CantidadDevuelta') IS NOT NULL
              AND COL_LENGTH('dbo.Recetas','DomicilioPaciente')             IS NOT NULL
            THEN 1 ELSE 0 END";
            using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// A null validity period becomes 0 days and a null maximum becomes 1 fill. A type id
        /// absent from the catalog aborts with a message naming the folio.
        /// </summary>
        private static (int DiasVigencia, int MaxSurtidos) LeerTipo(SqlConnection cnn, SqlTransaction trx,
                                                                    int idTipoReceta, string folio)
        {
            using (SqlCommand cmd = new SqlCommand(
                "SELECT DiasVigencia, MaxSurtidos FROM dbo.TiposReceta WHERE IdTipo = @id", cnn, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idTipoReceta;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                        throw new InvalidOperationException(
                            "El tipo de receta de la receta " + folio + " ya no existe en el catálogo. Vuelva a capturarla.");
                    return (dr.IsDBNull(0) ? 0 : dr.GetInt32(0), dr.IsDBNull(1) ? 1 : dr.GetInt32(1));
                }
            }
        }

        /// <summary>
        /// Returns the id of the first type with key ORDINARIA, or 0 when none exists, which
        /// PlanearGrupo then rejects.
        /// </summary>
        private static int ResolverTipoOrdinario(SqlConnection cnn, SqlTransaction trx)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 IdTipo FROM dbo.TiposReceta WHERE Clave='ORDINARIA'", cnn, trx))
            {
                object id = cmd.ExecuteScalar();
                return id != null && id != DBNull.Value ? Convert.ToInt32(id) : 0;
            }
        }

        private static string GenerarFolioInterno(SqlTransaction trx) => RecetasService.GenerarFolioInterno(trx);

        /// <summary>
        /// For example, sale 120 and doctor 7 give "POS-V120-M7".
        /// </summary>
        private static string GenerarFolioFallback(int idVenta, int idMedico) => $"POS-V{idVenta}-M{idMedico}";

        /// <summary>
        /// Runs a statement in the transaction and returns the affected row count, which callers
        /// use as their concurrency guard. Decimal values go through the Decimal helper, and null
        /// values are sent as DBNull.
        /// </summary>
        private static int Ejecutar(SqlTransaction trx, string sql, params (string Nombre, object Valor, SqlDbType Tipo)[] parametros)
        {
            using (SqlCommand cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                foreach ((string nombre, object valor, SqlDbType tipo) in parametros)
                {
                    if (tipo == SqlDbType.Decimal)
                        cmd.Parameters.Add(Decimal(nombre, Convert.ToDecimal(valor)));
                    else
                        cmd.Parameters.Add(nombre, tipo).Value = valor ?? DBNull.Value;
                }
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Decimal parameters share precision 18 and scale 4, so values with more than four
        /// decimals are rounded when sent.
        /// </summary>
        private static SqlParameter Decimal(string nombre, decimal valor) =>
            new SqlParameter(nombre, SqlDbType.Decimal) { Precision = 18, Scale = 4, Value = valor };

        /// <summary>
        /// These readers return a default (false, 0, null or empty text) when the column is absent
        /// or holds DBNull. This lets the DataTable omit optional columns.
        /// </summary>
        private static bool Bool(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value && Convert.ToBoolean(r[col]);

        private static int Int(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value ? Convert.ToInt32(r[col]) : 0;

        private static int? IntNull(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value ? Convert.ToInt32(r[col]) : (int?)null;

        private static decimal Dec(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value ? Convert.ToDecimal(r[col]) : 0m;

        private static decimal? DecNull(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value ? Convert.ToDecimal(r[col]) : (decimal?)null;

        /// <summary>
        /// Keeps only the date part, so planning never sees a time of day.
        /// </summary>
        private static DateTime? Fecha(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value
                ? Convert.ToDateTime(r[col]).Date : (DateTime?)null;

        /// <summary>
        /// Text is trimmed, which makes a folio or name made only of spaces count as empty.
        /// </summary>
        private static string Texto(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != null && r[col] != DBNull.Value
                ? (r[col].ToString() ?? string.Empty).Trim() : string.Empty;
    }
}
