using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Core.Bancos;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Depósitos al banco y compras de saldo. Con la caja abierta, el documento y su póliza contable
    /// automática se registran en la MISMA transacción.
    ///
    /// La captura queda FIRME: la póliza es un efecto, no condición de guardarlo. Si no se registra (falta el
    /// catálogo mínimo, no procede el plan, no se resuelve la razón social), el documento se guarda igual y la
    /// razón queda en la Bitácora.
    /// </summary>
    public static class TesoreriaService
    {
        public const string OrigenDeposito = "DepositoBanco";
        public const string OrigenCompraSaldo = "CompraSaldoRecargas";
        public const string MotivoSinCatalogo =
            "El catálogo de cuentas no tiene ninguna cuenta con rol: no hay contra qué asentar.";

        /// <summary>Forma práctica del documento: tabla, columna id y ORIGEN del asiento.</summary>
        internal sealed record Forma(string Tabla, string ColId, string Origen);
        internal static Forma De(DocumentoTesoreria d)
            => d == DocumentoTesoreria.DepositoBanco
                ? new Forma("DepositosBanco", "IdDeposito", OrigenDeposito)
                : new Forma("ComprasSaldoRecargas", "IdCompraSaldo", OrigenCompraSaldo);

        /// <summary>Resultado del alta: id, folio y póliza (o el motivo por el que no se contabilizó).</summary>
        public sealed record Registrado(int Id, string Folio, int? IdPoliza, string MotivoSinPoliza);

        // ──────────────────────────────────────────────────────── ESQUEMA

        public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
        {
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.DepositosBanco', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.ComprasSaldoRecargas', N'U') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Sondea si la base tiene las tablas de depósitos y compras de saldo.</summary>
        internal static Helpers.ResultadoSonda SondearEsquema()
            => SondaEsquema.Preguntar("TesoreriaService", cnn => EsquemaDisponible(cnn));

        /// <summary>Da de alta un depósito al banco o una compra de saldo.</summary>
        public static Registrado Registrar(CapturaTesoreria c)
        {
            // Validated before demanding an open till or opening a connection, so an invalid
            // capture fails with no database work.
            string? motivo = TesoreriaReglas.Validar(c, HorarioSistema.Ahora().Date);
            if (motivo != null) throw new InvalidOperationException(motivo);

            // El depósito y la compra de saldo salen de DINERO YA COBRADO (efectivo de la tienda): se exige la
            // caja abierta.
            var efectivo = ContextoCaja.EfectivoRequerido();

            int usuario = Program.UsuarioActual?.IdUsuario ?? 0;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // IdCaja and IdTienda are taken as always present once EfectivoRequerido has
                // returned.
                var r = RegistrarEnTx(cnn, trx, c, efectivo.IdCaja!.Value, efectivo.IdTienda!.Value, usuario);
                trx.Commit();
                return r;
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Núcleo ALTA (folio con <see cref="FolioService.GenerarFolioEnTx"/> + INSERT + póliza en un SAVEPOINT),
        /// dentro de la transacción del llamador.
        /// </summary>
        internal static Registrado RegistrarEnTx(SqlConnection cnn, SqlTransaction trx, CapturaTesoreria c,
            int idCaja, int idTienda, int idUsuario)
        {
            // Validated again because this core can be called directly inside another transaction
            // without passing through Registrar.
            string? motivo = TesoreriaReglas.Validar(c, HorarioSistema.Ahora().Date);
            if (motivo != null) throw new InvalidOperationException(motivo);

            // Checked inside the transaction so the failure reads as a missing database update
            // rather than a SQL error about a missing table.
            if (!EsquemaDisponible(cnn, trx))
                throw new InvalidOperationException(
                    "Esta base todavía no tiene los depósitos al banco ni las compras de saldo: falta aplicarle la actualización de la base (V665).");

            // ── CUENTA BANCARIA ───────────────────────────────────────────────────────
            // Se exige que exista y esté ACTIVA: una cuenta dada de baja no recibe movimientos nuevos.
            if (c.IdCuentaBancaria is int cta)
            {
                // ISNULL(Activo, 1) treats an account with no value set as active; only an
                // explicit false blocks it. A missing row gives null and is reported as no longer
                // existing.
                using var cmdCta = new SqlCommand(
                    "SELECT CAST(ISNULL(Activo, 1) AS BIT) FROM dbo.CuentasBancarias WHERE IdCuentaBancaria = @c",
                    cnn, trx); cmdCta.Parameters.AddWithValue("@c", cta);
                object? activo = cmdCta.ExecuteScalar();
                if (activo == null || activo == DBNull.Value)
                    throw new InvalidOperationException("La cuenta bancaria elegida ya no existe.");
                if (!Convert.ToBoolean(activo))
                    throw new InvalidOperationException(
                        "La cuenta bancaria elegida está inactiva: actívela en Catálogos → Cuentas bancarias o elija otra.");
            }

            var f = De(c.Documento);
            // The folio is generated inside the transaction, so rolling back the registration also
            // undoes the folio taken.
            string folio = new FolioService().GenerarFolioEnTx(cnn, trx, TesoreriaReglas.Serie(c.Documento), idCaja);

            // ── INSERT del documento ─────────────────────────────────────────────────
            int id;
            // Table and column names come only from Forma, never from user input; the values all
            // go as parameters.
            using (var cmd = new SqlCommand($@"
INSERT INTO dbo.{f.Tabla} (Folio, Fecha, IdCuentaBancaria, Importe, Referencia, Observaciones, IdTienda, IdCaja, IdUsuario, FechaRegistro)
VALUES (@folio, @fecha, @cuenta, @importe, @ref, @obs, @tienda, @caja, @usuario, {HorarioSistema.SqlAhora()});
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@folio", folio);
                cmd.Parameters.Add("@fecha", SqlDbType.Date).Value = c.Fecha.Date;
                // NULL en una COMPRA DE SALDO: el dinero salió directo de la caja, no de una cuenta concreta.
                cmd.Parameters.AddWithValue("@cuenta", c.IdCuentaBancaria ?? (object)DBNull.Value);
                cmd.Parameters.Add("@importe", SqlDbType.Decimal).Value = c.Importe;
                // Fixed precision and scale so the amount is stored with two decimals and not
                // inferred from the decimal value.
                cmd.Parameters["@importe"].Precision = 18;
                cmd.Parameters["@importe"].Scale = 2;
                cmd.Parameters.AddWithValue("@ref", Texto(c.Referencia));
                cmd.Parameters.AddWithValue("@obs", Texto(c.Observaciones));
                cmd.Parameters.AddWithValue("@tienda", idTienda);
                cmd.Parameters.AddWithValue("@caja", idCaja);
                // A user id of zero, meaning no signed-in user, is stored as NULL instead of a
                // nonexistent id.
                cmd.Parameters.AddWithValue("@usuario", idUsuario > 0 ? idUsuario : DBNull.Value);
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }

            int? idPoliza = null;
            string motivoSin = "";
            // SAVEPOINT: el INSERT del documento NO se revierte si falla la póliza; sin póliza queda en la Bitácora.
            trx.Save("poliza");
            try
            {
                idPoliza = RegistrarPolizaEnTx(cnn, trx, c.Documento, id, out motivoSin);
                // A null result can come after writes inside the plan step, so the savepoint is
                // rolled back to leave no partial entry; the document row, inserted before the
                // savepoint, stays either way.
                if (idPoliza == null) trx.Rollback("poliza");
            }
            catch (Exception ex)
            {
                // Any exception from the entry is absorbed here: the transaction returns to the
                // savepoint, the reason is kept for the result, and the caller still commits the
                // document.
                trx.Rollback("poliza");
                motivoSin = "No se pudo registrar la póliza: " + ex.Message;
                AppLogger.Error("[Tesoreria] " + folio + ": " + ex.Message, ex);
            }

            if (idPoliza == null)
                AppLogger.Warn($"[Tesoreria] El {TesoreriaReglas.Nombre(c.Documento)} {folio} NO se contabilizó: {motivoSin}");

            // MotivoSinPoliza is empty whenever there is an entry, so the caller can rely on it
            // only when IdPoliza is null.
            return new Registrado(id, folio, idPoliza, idPoliza == null ? motivoSin : "");
        }

        /// <summary>
        /// Blank or whitespace-only text is stored as NULL; anything else is trimmed.
        /// </summary>
        static object Texto(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();

        /// <summary>
        /// PÓLIZA del depósito o la compra de saldo, en la MISMA transacción que el documento.
        /// Devuelve null con el motivo en out si no hay catálogo mínimo, el documento no existe o está cancelado,
        /// el plan no procede o no se resuelve la razón social.
        /// </summary>
        internal static int? RegistrarPolizaEnTx(SqlConnection cnn, SqlTransaction trx, DocumentoTesoreria d, int id,
            out string motivo)
        {
            motivo = "";
            var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
            // Without any account holding a role there is nothing to post against; this is the
            // earliest way out and touches no data.
            if (roles.Count == 0) { motivo = MotivoSinCatalogo; return null; }

            var f = De(d);
            string? IRv(string k) => roles.TryGetValue(k, out string? v) && !string.IsNullOrWhiteSpace(v) ? v : null;

            // ── Documento ─────────────────────────────────────────────────────────────
            // El CÓDIGO contable de la cuenta bancaria se resuelve en la MISMA transacción que arma la póliza.
            string folio;
            DateTime fecha;
            decimal importe;
            int? idCuentaBancaria;
            string referencia;
            int? idCaja;
            int? idTienda;
            string nombreBanco;
            string? codigoBanco;
            using (var cmd = new SqlCommand($@"
SELECT x.Folio, x.Fecha, x.Importe, x.IdCuentaBancaria, ISNULL(x.Referencia, N'') AS Referencia, x.IdCaja, x.IdTienda,
       CAST(x.Cancelado AS BIT) AS Cancelado, ISNULL(cb.Nombre, N'') AS Banco, cc.Codigo AS CodigoBanco
  FROM dbo.{f.Tabla} x
  LEFT JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = x.IdCuentaBancaria
  LEFT JOIN dbo.CuentasContables cc ON cc.IdCuenta = cb.IdCuentaContable
 WHERE x.{f.ColId} = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using var rd = cmd.ExecuteReader();
                // Reread by id inside the same transaction, so it sees the row just inserted and
                // still uncommitted.
                if (!rd.Read()) { motivo = "El documento ya no existe."; return null; }
                if (Convert.ToBoolean(rd["Cancelado"])) { motivo = "El documento está cancelado."; return null; }
                folio = rd["Folio"]?.ToString() ?? "";
                fecha = Convert.ToDateTime(rd["Fecha"]);
                importe = Convert.ToDecimal(rd["Importe"]);
                idCuentaBancaria = rd["IdCuentaBancaria"] == DBNull.Value ? null : Convert.ToInt32(rd["IdCuentaBancaria"]);
                referencia = rd["Referencia"]?.ToString() ?? "";
                idCaja = rd["IdCaja"] == DBNull.Value ? null : Convert.ToInt32(rd["IdCaja"]);
                idTienda = rd["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(rd["IdTienda"]);
                nombreBanco = rd["Banco"]?.ToString() ?? "";
                codigoBanco = rd["CodigoBanco"] == DBNull.Value ? null : rd["CodigoBanco"]?.ToString()?.Trim();
            }

            // ── Plan ─────────────────────────────────────────────────────────────────
            var c = new CuentasTesoreria(
                string.IsNullOrWhiteSpace(codigoBanco) ? IRv("BANCOS") : codigoBanco,
                IRv("BOVEDA"), IRv("CAJA"), IRv("SALDO_RECARGAS"));
            bool esDeposito = d == DocumentoTesoreria.DepositoBanco;
            PlanPolizaIngresos plan = esDeposito
                ? PolizaTesoreriaPlan.Deposito(importe, c)
                : PolizaTesoreriaPlan.CompraSaldo(importe, idCuentaBancaria.HasValue, c);
            if (!plan.Emite) { motivo = plan.Motivo; return null; }

            // The legal entity is resolved from till, store and document date; without a
            // resolution no entry is posted.
            var resolucion = RazonesSocialesService.Resolutor(cnn, trx).DeDocumento(idCaja, null, idTienda, fecha);
            if (!resolucion.Resuelta) { motivo = resolucion.Error; return null; }

            return PolizaLibro.RegistrarEnTrx(cnn, trx, "Bancos", f.Origen, id,
                PolizaTesoreriaPlan.Folio(folio),
                PolizaTesoreriaPlan.Concepto(esDeposito, folio, nombreBanco, referencia),
                plan.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                out motivo, idTienda, fecha,
                esDeposito ? TipoPoliza.Diario : TipoPoliza.Egresos, false, false, resolucion.IdRazonSocial);
        }

        /// <summary>
        /// PÓLIZA VIGENTE de un depósito o una compra de saldo.
        /// </summary>
        internal static int? PolizaVigente(SqlConnection cnn, SqlTransaction trx, DocumentoTesoreria d, int id)
        {
            // If the entries table does not exist yet, the IF runs no SELECT, ExecuteScalar
            // returns null and this reports no entry in force.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
    SELECT TOP 1 p.IdPoliza FROM dbo.Polizas p
     WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @id AND " + PolizaLibroSql.SinContraAsiento("p") + @"
     ORDER BY p.IdPoliza;", cnn, trx);
            cmd.Parameters.AddWithValue("@m", "Bancos");
            cmd.Parameters.AddWithValue("@o", De(d).Origen);
            cmd.Parameters.AddWithValue("@id", id);
            object? v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
        }

        // ──────────────────────────────────────────────────────── CANCELAR (soft delete)

        /// <summary>Cancela el depósito o la compra de saldo con motivo obligatorio, en una transacción corta.</summary>
        public static void Cancelar(DocumentoTesoreria d, int id, string motivo)
        {
            int usuario = Program.UsuarioActual?.IdUsuario ?? 0;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                CancelarEnTx(cnn, trx, d, id, motivo, usuario);
                trx.Commit();
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Núcleo CANCELACIÓN dentro de la transacción del llamador: marca el documento cancelado y anula su
        /// póliza vigente, si la tiene (<see cref="PolizaLibro.AnularEnTrx"/>).
        /// </summary>
        internal static void CancelarEnTx(SqlConnection cnn, SqlTransaction trx, DocumentoTesoreria d, int id,
            string motivo, int idUsuario)
        {
            var f = De(d);

            // 1) Lee folio y estado con UPDLOCK.
            string folio;
            bool ya;
            // UPDLOCK holds the row until commit, so two concurrent cancellations of the same
            // document are serialized and the second one sees it already cancelled.
            using (var cmd = new SqlCommand($"SELECT Folio, CAST(Cancelado AS BIT) FROM dbo.{f.Tabla} WITH (UPDLOCK, ROWLOCK) WHERE {f.ColId} = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("Ese " + TesoreriaReglas.Nombre(d) + " ya no existe.");
                folio = rd.GetString(0);
                ya = rd.GetBoolean(1);
            }

            // 2) Motivo obligatorio y no doble cancelación.
            string? err = TesoreriaReglas.ValidarCancelacion(d, ya, motivo);
            if (err != null) throw new InvalidOperationException(err);
            // Stored trimmed; the same text goes into the entry's void note.
            string motivoDb = motivo.Trim();

            // 3) UPDATE (soft delete).
            using (var cmdU = new SqlCommand($@"
UPDATE dbo.{f.Tabla}
   SET Cancelado = 1, FechaCancelacion = {HorarioSistema.SqlAhora()}, IdUsuarioCancela = @u, MotivoCancelacion = @m
 WHERE {f.ColId} = @id AND Cancelado = 0;", cnn, trx))
            {
                cmdU.Parameters.AddWithValue("@u", idUsuario > 0 ? idUsuario : DBNull.Value);
                cmdU.Parameters.AddWithValue("@m", motivoDb);
                cmdU.Parameters.AddWithValue("@id", id);
                // The WHERE clause also requires Cancelado = 0, so zero rows affected means
                // another cancellation got in between; with the UPDLOCK taken in step 1 this is a
                // second guard against cancelling twice.
                if (cmdU.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Ese " + TesoreriaReglas.Nombre(d) + " ya está cancelado.");
            }

            // 4) Se ANULA la póliza VIGENTE, si la hay, con el motivo que escribió el usuario; si no se puede
            //    anular, la cancelación no procede.
            int? idPolizaVigente = PolizaVigente(cnn, trx, d, id);
            if (idPolizaVigente is int pol)
            {
                var anuladaId = PolizaLibro.AnularEnTrx(cnn, trx, pol,
                    $"Cancelación del {TesoreriaReglas.Nombre(d)} {folio}: {motivoDb}",
                    out string anularMotivo, HorarioSistema.Ahora().Date);
                // Throwing here rolls back the whole caller transaction, including the UPDATE
                // above: a document is never left cancelled while its entry is still in force.
                if (anuladaId == null)
                    throw new InvalidOperationException($"No se canceló: su póliza #{pol} no se pudo anular. {anularMotivo}");
            }
        }

        // ──────────────────────────────────────────────────────── LECTURAS

        /// <summary>
        /// Depósitos o compras de saldo del rango, con el rastro de auditoría (captura + cancelación) y la póliza.
        /// </summary>
        public static DataTable Consultar(DocumentoTesoreria d, DateTime desde, DateTime hasta, int? idCuentaBancaria)
        {
            var f = De(d);
            bool esDeposito = d == DocumentoTesoreria.DepositoBanco;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand($@"
SELECT x.{f.ColId} AS Id, x.Folio, x.Fecha,
       {(esDeposito ? "ISNULL(cb.Nombre, N'')" : "CASE WHEN x.IdCuentaBancaria IS NULL THEN N'Efectivo de la tienda' ELSE ISNULL(cb.Nombre, N'') END")} AS CuentaBancaria,
       x.Importe, ISNULL(x.Referencia, N'') AS Referencia, ISNULL(x.Observaciones, N'') AS Observaciones,
       ISNULL(t.Nombre, N'') AS Tienda, x.IdCaja AS Caja, ISNULL(u.Usuario, N'') AS RegistradoPor, x.FechaRegistro AS RegistradoEl,
       CASE WHEN x.Cancelado = 1 THEN N'Cancelado' ELSE N'Vigente' END AS Estatus,
       x.FechaCancelacion AS CanceladoEl, ISNULL(uc.Usuario, N'') AS CanceladoPor, ISNULL(x.MotivoCancelacion, N'') AS MotivoCancelacion,
       pol.IdPoliza AS Poliza
  FROM dbo.{f.Tabla} x
  LEFT JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = x.IdCuentaBancaria
  LEFT JOIN dbo.Tiendas t ON t.IdTienda = x.IdTienda
  LEFT JOIN dbo.Usuarios u ON u.IdUsuario = x.IdUsuario
  LEFT JOIN dbo.Usuarios uc ON uc.IdUsuario = x.IdUsuarioCancela
  OUTER APPLY (SELECT TOP 1 p.IdPoliza FROM dbo.Polizas p
                WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = x.{f.ColId} AND {PolizaLibroSql.SinContraAsiento("p")}
                ORDER BY p.IdPoliza) pol
 WHERE x.Fecha BETWEEN @desde AND @hasta
   AND (@cuenta IS NULL OR x.IdCuentaBancaria = @cuenta)
 ORDER BY x.Fecha DESC, x.{f.ColId} DESC;", cnn);
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
            cmd.Parameters.AddWithValue("@cuenta", idCuentaBancaria ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@m", "Bancos");
            cmd.Parameters.AddWithValue("@o", f.Origen);
            var t = new DataTable();
            using var rd = cmd.ExecuteReader();
            t.Load(rd);
            return t;
        }

        // ──────────────────────────────────────────────────────── CATCH-UP

        /// <summary>Un depósito o una compra de saldo vigentes a los que aún no se les ha dado póliza.</summary>
        internal sealed record SinPolizaTesoreria(DocumentoTesoreria Documento, int Id, string Folio, DateTime Fecha, decimal Importe);

        /// <summary>
        /// Depósitos y compras de saldo vigentes del rango SIN póliza, para la lista del cierre de mes.
        /// </summary>
        internal static List<SinPolizaTesoreria> SinPoliza(SqlConnection cnn, DateTime desde, DateTime hasta)
        {
            var lista = new List<SinPolizaTesoreria>();
            if (!EsquemaDisponible(cnn)) return lista;
            // Without the entries table there is nothing to compare against, and the list comes
            // back empty instead of failing.
            using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.Polizas', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return lista;

            // Deposits are added first and purchases after, each ordered by date and id.
            foreach (DocumentoTesoreria d in new[] { DocumentoTesoreria.DepositoBanco, DocumentoTesoreria.CompraSaldoRecargas })
            {
                var f = De(d);
                using var cmd = new SqlCommand($@"
SELECT x.{f.ColId} AS Id, x.Folio, x.Fecha, x.Importe
  FROM dbo.{f.Tabla} x
 WHERE x.Cancelado = 0 AND x.Fecha BETWEEN @desde AND @hasta
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = x.{f.ColId} AND {PolizaLibroSql.SinContraAsiento("p")})
 ORDER BY x.Fecha, x.{f.ColId};", cnn);
                cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
                cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
                cmd.Parameters.AddWithValue("@m", "Bancos");
                cmd.Parameters.AddWithValue("@o", f.Origen);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    lista.Add(new SinPolizaTesoreria(d, Convert.ToInt32(rd["Id"]), rd["Folio"]?.ToString() ?? "",
                        Convert.ToDateTime(rd["Fecha"]), Convert.ToDecimal(rd["Importe"])));
            }
            return lista;
        }

        /// <summary>Contabiliza un depósito o una compra de saldo pendiente, en su propia transacción.</summary>
        internal static int? ContabilizarPendiente(DocumentoTesoreria d, int id, out string motivo, bool soloProbar = false)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                int? idPoliza = RegistrarPolizaEnTx(cnn, trx, d, id, out motivo);
                // With soloProbar the whole entry is written and then rolled back, so it tests
                // whether it would post without leaving anything; a null result is also rolled
                // back, since nothing is kept.
                if (idPoliza == null || soloProbar) { trx.Rollback(); return idPoliza; }   // soloProbar: se contabiliza para comprobar y se revierte
                trx.Commit();
                return idPoliza;
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }
    }
}
