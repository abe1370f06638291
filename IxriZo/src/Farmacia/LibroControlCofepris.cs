using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Registra de forma automática todos los movimientos de entrada, salida
    /// y ajuste de inventario sobre los artículos marcados como controlados,
    /// alimentando la tabla LogCOFEPRIS que sustenta el Libro de Control
    /// Especial.
    ///
    /// Se invoca DENTRO de las transacciones existentes en los flujos de
    /// ventas, compras y ajustes para garantizar consistencia (todo se
    /// revierte junto si el movimiento falla, y viceversa).
    /// </summary>
    public static class LibroControlCofepris
    {
        /// <summary>
        /// Columnas nuevas de LogCOFEPRIS (CedulaMedico, DomicilioPaciente, Lote,
        /// FechaCaducidad y RegistroSanitario) se incorporaron con una migración.
        /// Si la BD aún no ha corrido esa migración, el INSERT debe
        /// caer al set anterior de columnas en lugar de fallar entero.
        /// </summary>
        private static HashSet<string>? _colsOpcionales;

        /// <summary>
        /// Appends one row to LogCOFEPRIS for a movement on a controlled article, using the
        /// caller's transaction so the row commits or rolls back with the sale, purchase or
        /// adjustment. Every failure is swallowed and logged, so callers never see an exception
        /// from here.
        /// </summary>
        public static void RegistrarSiControlado(
            SqlTransaction trx,
            string tipoMovimiento,
            int idArticulo,
            decimal cantidad,
            string tipoDocumento,
            int? idDocumento,
            string usuario,
            string observaciones,
            int? idReceta = null,
            string folioReceta = "",
            int? idMedico = null,
            string cedulaMedico = "",
            string paciente = "",
            string domicilioPaciente = "",
            string lote = "",
            DateTime? caducidad = null,
            string registroSanitario = "")
        {
            // Negative quantities are never logged, and zero is logged only for an AJUSTE, so a
            // SALIDA must be passed as a positive amount. A null transaction or connection also
            // makes this a silent no-op.
            if (trx?.Connection == null || idArticulo <= 0 || cantidad < 0 || (cantidad == 0 && tipoMovimiento != "AJUSTE")) return;
            if (!IxriZo.Configuracion.ModulosConfig.ManejaFarmacia) return;

            try
            {
                // If either the log table or the controlled-articles catalog is missing, nothing
                // is written and no error is raised.
                if (!TablaDisponible(trx)) return;

                int? idClasificacion = ObtenerClasificacion(trx, idArticulo);
                if (!idClasificacion.HasValue) return; // artículo no controlado

                // The previous balance is the SaldoActual of the highest IdLog for the article, or
                // 0 when there is no row yet. Because this read and the INSERT are separate
                // statements, the chain of balances depends on movements for one article being
                // serialized by the caller's transaction.
                decimal saldoAnterior = ObtenerSaldoAnterior(trx, idArticulo);
                // Worked example: with a previous balance of 10, ENTRADA 5 gives 15, SALIDA 3
                // gives 7, and AJUSTE 4 gives 4. An AJUSTE carries the new absolute balance, not a
                // delta. Any other type leaves the balance unchanged.
                decimal saldoActual = tipoMovimiento switch
                {
                    "ENTRADA" => saldoAnterior + cantidad,
                    "SALIDA" => saldoAnterior - cantidad,
                    "AJUSTE" => cantidad, // un AJUSTE se registra con el SALDO ACTUAL
                    _ => saldoAnterior
                };

                // The report period is taken from the system clock as "yyyy-MM" in invariant
                // culture, for example "2024-03", so it does not depend on the machine's locale.
                string periodo = IxriZo.Configuracion.HorarioSistema.Ahora().ToString("yyyy-MM", CultureInfo.InvariantCulture);

                // Columnas obligatorias/siempre presentes + opcionales nuevas
                // que se añaden solo si la BD ya tiene su migración,
                // para no romper el INSERT en BDs aún sin actualizar.
                var opc = ColumnasOpcionales(trx);
                // The cols and vals lists are kept position-aligned. Each optional column appends
                // its name and its placeholder together, which keeps the INSERT well formed.
                var cols = new List<string> {
                    "TipoMovimiento", "IdArticulo", "IdClasificacion", "CantidadMovimiento",
                    "SaldoAnterior", "SaldoActual", "TipoDocumento", "IdDocumento", "IdReceta",
                    "FolioReceta", "IdMedico", "NombrePaciente", "Usuario", "Observaciones",
                    "PeriodoReporte"
                };
                var vals = new List<string> {
                    "@tipo", "@idArt", "@idClas", "@cant", "@sAnt", "@sAct", "@tipDoc",
                    "@idDoc", "@idRec", "@folio", "@idMed", "@pac", "@usr", "@obs", "@per"
                };

                using var cmd = new SqlCommand { Connection = trx.Connection, Transaction = trx };
                cmd.Parameters.AddWithValue("@tipo", tipoMovimiento);
                cmd.Parameters.AddWithValue("@idArt", idArticulo);
                cmd.Parameters.AddWithValue("@idClas", idClasificacion.Value);
                cmd.Parameters.AddWithValue("@cant", cantidad);
                cmd.Parameters.AddWithValue("@sAnt", saldoAnterior);
                cmd.Parameters.AddWithValue("@sAct", saldoActual);
                cmd.Parameters.AddWithValue("@tipDoc", tipoDocumento == null ? (object)DBNull.Value : tipoDocumento);
                cmd.Parameters.AddWithValue("@idDoc", (object?)idDocumento ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@idRec", (object?)idReceta ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@folio", folioReceta ?? string.Empty);
                cmd.Parameters.AddWithValue("@idMed", (object?)idMedico ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@pac", paciente ?? string.Empty);
                cmd.Parameters.AddWithValue("@usr", usuario ?? string.Empty);
                cmd.Parameters.AddWithValue("@obs", observaciones ?? string.Empty);
                cmd.Parameters.AddWithValue("@per", periodo);
                // Blank optional text is stored as NULL rather than an empty string, and values
                // are trimmed. Columns absent from the schema are skipped entirely.
                AgregarSiOpcional(ref cols, ref vals, cmd, opc, "CedulaMedico", "@ced", string.IsNullOrWhiteSpace(cedulaMedico) ? null : cedulaMedico.Trim());
                AgregarSiOpcional(ref cols, ref vals, cmd, opc, "DomicilioPaciente", "@dom", string.IsNullOrWhiteSpace(domicilioPaciente) ? null : domicilioPaciente.Trim());
                AgregarSiOpcional(ref cols, ref vals, cmd, opc, "Lote", "@lote", string.IsNullOrWhiteSpace(lote) ? null : lote.Trim());
                AgregarSiOpcional(ref cols, ref vals, cmd, opc, "FechaCaducidad", "@cad", caducidad.HasValue ? (object)caducidad.Value : null);
                AgregarSiOpcional(ref cols, ref vals, cmd, opc, "RegistroSanitario", "@rs", string.IsNullOrWhiteSpace(registroSanitario) ? null : registroSanitario.Trim());

                // Only fixed column names and parameter placeholders are interpolated here, and
                // every value goes through parameters.
                cmd.CommandText =
                    $"INSERT INTO dbo.LogCOFEPRIS ({string.Join(",", cols)}) " +
                    $"VALUES ({string.Join(",", vals)});";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // No rompe la operación principal (la venta/compra/ajuste); solo
                // registra la incidencia.
                AppLogger.Warn("[LibroControlCofepris] No se registró el movimiento de controlado: " + ex.Message);
            }
        }

        /// <summary>
        /// Si a un artículo marcado como controlado ya tenía existencia antes
        /// de que el libro existiera (o se marcó como controlado después de
        /// haberse surtido), siembra UN solo movimiento de tipo "AJUSTE" con
        /// la existencia actual. Así el libro cuadra de inmediato, sin tener
        /// que esperar a que ocurra la primera venta/compra/ajuste real.
        ///
        /// Solo se ejecuta cuando el artículo NO tiene ningún movimiento
        /// previo en LogCOFEPRIS: una vez sembrado, los siguientes cambios
        /// salen por los flujos normales (venta, compra, etc.).
        /// </summary>
        public static void RegistrarAjusteSaldoInicial(int idArticulo, string usuario)
        {
            if (idArticulo <= 0) return;
            try
            {
                // Uses its own connection and transaction, so this must not be called from inside
                // another open transaction that holds locks on these tables.
                using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var trx = conn.BeginTransaction();
                try
                {
                    if (!TablaDisponible(trx)) { trx.Rollback(); return; }
                    if (ObtenerClasificacion(trx, idArticulo) is null) { trx.Rollback(); return; }

                    // Solo si todavía no hay NADA registrado para este artículo.
                    using (var q = new SqlCommand("SELECT TOP 1 1 FROM dbo.LogCOFEPRIS WHERE IdArticulo=@id", conn, trx))
                    {
                        q.Parameters.AddWithValue("@id", idArticulo);
                        // Any existing row for the article means it has already been seeded or has
                        // real movements, so seeding is skipped.
                        if (q.ExecuteScalar() != null) { trx.Rollback(); return; }
                    }

                    decimal existencia = ObtenerExistenciaFisica(trx, idArticulo);
                    // Zero or negative stock is not seeded.
                    if (existencia <= 0) { trx.Rollback(); return; }

                    // The AJUSTE records the whole physical stock as the new balance, which opens
                    // the book at that figure.
                    RegistrarSiControlado(trx, "AJUSTE", idArticulo, existencia, "INVENTARIO_INICIAL", null,
                        usuario, "Existencia inicial del libro de control");
                    trx.Commit();
                }
                catch
                {
                    // Rollback can itself fail on a broken connection. That error is ignored so
                    // the original exception is the one logged.
                    try { trx.Rollback(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[LibroControlCofepris] No se sembró el saldo inicial: " + ex.Message);
            }
        }

        private static decimal ObtenerExistenciaFisica(SqlTransaction trx, int idArticulo)
        {
            try
            {
                // Suma toda la existencia física del artículo.
                using var exT = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.Existencias','U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                // When the stock table does not exist, this returns 0, which stops the seeding.
                if (Convert.ToInt32(exT.ExecuteScalar() ?? 0) == 0) return 0m;
                using var cmd = new SqlCommand("SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias WHERE IdArticulo=@id", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                var val = cmd.ExecuteScalar();
                return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
            }
            catch { return 0m; }
        }

        // ===================================================================
        // Helpers internos
        // ===================================================================

        private static bool TablaDisponible(SqlTransaction trx)
        {
            // Verifica TANTO la tabla del historial como el catálogo de
            // artículos controlados. Si alguna no existe, el registro se
            // desactiva de forma segura (sin romper la operación).
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.LogCOFEPRIS','U') IS NOT NULL " +
                "            AND OBJECT_ID('dbo.ArticulosControlados','U') IS NOT NULL " +
                "       THEN 1 ELSE 0 END", trx.Connection, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Returns the article's classification only if it counts as going into the book. A null
        /// result means the article is not logged.
        /// </summary>
        private static int? ObtenerClasificacion(SqlTransaction trx, int idArticulo)
        {
            // Si el catálogo de grupos existe, el artículo es controlado SOLO
            // cuando su clasificación cumple la condición del libro por grupo.
            bool soportaGrupos;
            // When the groups table and the IdGrupo column both exist, the group condition further
            // restricts which classifications are logged. Otherwise every row in
            // ArticulosControlados qualifies.
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.GruposControlSanitario', N'U') IS NOT NULL " +
                "     AND COL_LENGTH('dbo.ClasificacionControlados', 'IdGrupo') IS NOT NULL THEN 1 ELSE 0 END", trx.Connection, trx))
                soportaGrupos = Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;

            using var cmd = new SqlCommand(soportaGrupos
                ? "SELECT ac.IdClasificacion FROM dbo.ArticulosControlados ac " +
                  "JOIN dbo.ClasificacionControlados c ON c.IdClasificacion = ac.IdClasificacion " +
                  "WHERE ac.IdArticulo=@id AND " + IxriZo.Core.Farmacia.GruposControlSanitario.CondicionVaAlLibroSql("c")
                : "SELECT IdClasificacion FROM dbo.ArticulosControlados WHERE IdArticulo=@id", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            var val = cmd.ExecuteScalar();
            return val == null || val == DBNull.Value ? (int?)null : Convert.ToInt32(val);
        }

        private static decimal ObtenerSaldoAnterior(SqlTransaction trx, int idArticulo)
        {
            using var cmd = new SqlCommand(
                "SELECT TOP 1 SaldoActual FROM dbo.LogCOFEPRIS WHERE IdArticulo=@id ORDER BY IdLog DESC", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            var val = cmd.ExecuteScalar();
            return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
        }

        /// <summary>
        /// Determina en una sola vez qué columnas de enriquecimiento existen en
        /// LogCOFEPRIS (migración aplicada). El resultado se cachea: la
        /// estructura de la tabla no cambia en caliente, y así se evita una
        /// consulta por columna en cada movimiento.
        /// </summary>
        private static HashSet<string> ColumnasOpcionales(SqlTransaction trx)
        {
            // The cache is process-wide and never refreshed. A migration applied while the app is
            // running only takes effect after a restart. Concurrent first calls may each build the
            // set, and the last one wins, which is harmless.
            if (_colsOpcionales != null) return _colsOpcionales;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] candidatas = { "CedulaMedico", "DomicilioPaciente", "Lote", "FechaCaducidad", "RegistroSanitario" };
            foreach (var c in candidatas)
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.LogCOFEPRIS',@c) IS NULL THEN 0 ELSE 1 END", trx.Connection!, trx);
                cmd.Parameters.AddWithValue("@c", c);
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) set.Add(c);
            }
            _colsOpcionales = set;
            return set;
        }

        private static void AgregarSiOpcional(ref List<string> cols, ref List<string> vals, SqlCommand cmd, HashSet<string> opc, string col, string par, object? value)
        {
            // Only columns found by ColumnasOpcionales are added. A null value is sent as DBNull.
            if (!opc.Contains(col)) return;
            cols.Add(col);
            vals.Add(par);
            cmd.Parameters.AddWithValue(par, value ?? DBNull.Value);
        }
    }
}
