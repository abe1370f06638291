using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Restaurante;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Monederos electrónicos, saldos y movimientos. Solo datos y reglas puras (sin UI).
    /// </summary>
    public static class MonederoService
    {
        /// <summary>
        /// The alphabet has 32 symbols, with I, O, 0 and 1 left out; the even division in
        /// GenerarCodigoVale depends on that length.
        /// </summary>
        private const string FolioAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>Crea un monedero con saldo inicial 0. El código debe ser único.</summary>
        public static int Alta(string codigo, int? idCliente = null, SqlTransaction? trx = null)
        {
            // A null code is treated like an empty one; surrounding spaces are trimmed before the
            // uniqueness check, so " A1 " and "A1" clash.
            codigo = (codigo ?? "").Trim();
            if (codigo.Length == 0)
                throw new ArgumentException("El código del monedero no puede estar vacío.", nameof(codigo));

            var ownConn = trx == null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();

            try
            {
                using var cmd = new SqlCommand(@"
INSERT INTO dbo.Monederos (Codigo, IdCliente, Saldo, Activo)
OUTPUT INSERTED.IdMonedero
VALUES (@c, @cli, 0, 1)", cnn, trx);
                cmd.Parameters.AddWithValue("@c", codigo);
                cmd.Parameters.AddWithValue("@cli", (object?)idCliente ?? DBNull.Value);

                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                throw new InvalidOperationException("Ya existe un monedero con el código '" + codigo + "'.");
            }
            finally
            {
                // The connection is disposed only when this method opened it; a caller's
                // connection stays open for its transaction.
                if (ownConn) cnn.Dispose();
            }
        }

        /// <summary>
        /// Emite el vale de devolución dentro de la transacción de la propia devolución,
        /// de modo que vale y venta de devolución se confirman juntos o no se confirma ninguno.
        /// Si no se indica código, genera uno único y legible. Devuelve id y código.
        /// </summary>
        public static (int IdMonedero, string Codigo) CrearValeDevolucion(
            decimal importe, int? idCliente, string? referencia, string? observaciones, int? idUsuario,
            SqlTransaction? trx = null,
            string? codigo = null,
            // La venta de devolución que "da forma" al crédito; queda a la vista en el movimiento.
            int? idVentaDevolucion = null,
            // V444 — id de la fila de ventas.DevolucionesVenta; queda vinculado al movimiento del monedero.
            long? idDevolucion = null)
        {
            // Un id de venta no positivo se trata como ausente.
            int? idVentaDev = idVentaDevolucion.HasValue && idVentaDevolucion.Value > 0 ? idVentaDevolucion : null;

            // Zero or negative amounts are rejected before any wallet row is created, so no empty
            // voucher is left behind.
            if (importe <= 0m)
                throw new ArgumentException("El vale debe tener un importe mayor a cero.", nameof(importe));

            var manual = (codigo ?? "").Trim();
            if (manual.Length > 0)
            {
                // A code the user typed is tried once; a duplicate is reported as a folio clash,
                // not retried with a generated one.
                try
                {
                    var idmon = Alta(manual, idCliente, trx);
                    Recargar(idmon, importe, idUsuario, referencia, observaciones, trx, idFormaPago: null, idVentaDevolucion: idVentaDev, idDevolucion: idDevolucion);
                    return (idmon, manual);
                }
                catch (InvalidOperationException ex)
                {
                    throw new InvalidOperationException(
                        $"Ya existe un vale con el folio '{manual}', así que no se puede emitir otro con ese mismo código. Revise el folio de la devolución antes de continuar.",
                        ex);
                }
            }

            // V436 — los folios generados llevan un sufijo aleatorio criptográfico, no secuencial,
            // para que dos emisiones simultáneas no compartan folio. Si un folio ya existe se
            // reintenta con otro; tras los reintentos se lanza InvalidOperationException.
            var ahora = trx == null ? HorarioSistema.AhoraServidor() : HorarioSistema.AhoraServidor(trx!.Connection!, trx);
            // Each failed attempt means the generated folio already existed; with 4 random
            // characters from a 32-symbol alphabet there are about one million suffixes per day,
            // so six collisions in a row are unlikely.
            const int intentos = 6;
            for (int i = 0; i < intentos; i++)
            {
                // The date part is computed once, from server time, so every retry keeps the same
                // prefix and only the random suffix changes.
                var cod = GenerarCodigoVale(ahora);
                try
                {
                    var idmon = Alta(cod, idCliente, trx);
                    Recargar(idmon, importe, idUsuario, referencia, observaciones, trx, idFormaPago: null, idVentaDevolucion: idVentaDev, idDevolucion: idDevolucion);
                    return (idmon, cod);
                }
                catch (InvalidOperationException) { /* folio ya usado: el siguiente intento genera uno nuevo */ }
            }
            throw new InvalidOperationException("No se pudo generar un código de vale disponible. Intente de nuevo.");
        }

        /// <summary>Folio "V{yyMMdd}-{4 caracteres}" con un sufijo criptográfico NO secuencial (RNG real). Alfabeto
        /// sin caracteres ambiguos (I/O/0/1): dictarlo o copiarlo desde la pantalla no provoca error.</summary>
        private static string GenerarCodigoVale(DateTime ahora)
        {
            var sb = new System.Text.StringBuilder("V");
            // With a date of 2024-03-05 and a suffix of "K7QZ", the result is "V240305-K7QZ",
            // which is 12 characters long.
            sb.Append(ahora.ToString("yyMMdd"));
            sb.Append('-');
            foreach (var b in System.Security.Cryptography.RandomNumberGenerator.GetBytes(4))
                sb.Append(FolioAlphabet[b % FolioAlphabet.Length]);
            return sb.ToString();
        }

        /// <summary>
        /// This opens its own connection and is not part of any caller's transaction.
        /// </summary>
        public static void Activar(int idMonedero, bool activo)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("UPDATE dbo.Monederos SET Activo = @a WHERE IdMonedero = @id", cnn);
            cmd.Parameters.AddWithValue("@a", activo);
            cmd.Parameters.AddWithValue("@id", idMonedero);
            cmd.ExecuteNonQuery();
        }

        public static DataTable ObtenerCatalogo()
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
SELECT m.IdMonedero, m.Codigo, m.Saldo, m.Activo, m.FechaAlta,
       m.IdCliente, ISNULL(cl.Nombre, '') AS Cliente
FROM   dbo.Monederos m
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = m.IdCliente
ORDER  BY m.FechaAlta DESC", cnn);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        public static DataTable ObtenerMovimientos(int idMonedero)
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
SELECT Fecha, Concepto, Importe, SaldoAnterior, SaldoNuevo, Referencia, Observaciones
FROM   dbo.MovimientosMonedero
WHERE  IdMonedero = @id
ORDER  BY Fecha DESC, IdMovimiento DESC", cnn);
            cmd.Parameters.AddWithValue("@id", idMonedero);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        public static MonederoRow? BuscarPorCodigo(string codigo, SqlTransaction? trx = null)
        {
            codigo = (codigo ?? "").Trim();
            if (codigo.Length == 0) return null;

            var ownConn = trx == null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();

            try
            {
                using var cmd = new SqlCommand("SELECT IdMonedero, Codigo, IdCliente, Saldo, Activo, FechaAlta FROM dbo.Monederos WHERE Codigo = @c", cnn, trx);
                cmd.Parameters.AddWithValue("@c", codigo);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return null;
                return new MonederoRow(
                    Convert.ToInt32(rd["IdMonedero"]),
                    rd["Codigo"]?.ToString() ?? "",
                    rd["IdCliente"] is DBNull ? null : Convert.ToInt32(rd["IdCliente"]),
                    Convert.ToDecimal(rd["Saldo"]),
                    Convert.ToBoolean(rd["Activo"]),
                    Convert.ToDateTime(rd["FechaAlta"])
                );
            }
            finally { if (ownConn) cnn.Dispose(); }
        }

        /// <summary>
        /// Monederos de un cliente. En modo tolerante ante el esquema aún no actualizado;
        /// el fallo se comunica al llamador para no ocultar que el listado puede estar incompleto.
        /// </summary>
        public static System.Collections.Generic.List<MonederoRow> BuscarPorCliente(int idCliente, out bool falloConsulta, SqlTransaction? trx = null)
        {
            falloConsulta = false;
            var lista = new System.Collections.Generic.List<MonederoRow>();
            // A customer id of zero or less returns an empty list without querying the database.
            if (idCliente <= 0) return lista;

            var ownConn = trx == null;
            SqlConnection? cnn = null;
            try
            {
                cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
                // Verificar existencia de la tabla sin disparar excepción.
                using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.Monederos', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    // If the table is missing, an empty list is returned with falloConsulta still
                    // false, so the caller sees no failure.
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return lista;
                }

                using var cmd = new SqlCommand("SELECT IdMonedero, Codigo, IdCliente, ISNULL(Saldo,0) AS Saldo, Activo, FechaAlta FROM dbo.Monederos WHERE IdCliente = @c ORDER BY IdMonedero", cnn, trx);
                cmd.Parameters.AddWithValue("@c", idCliente);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    lista.Add(new MonederoRow(
                        Convert.ToInt32(rd["IdMonedero"]),
                        rd["Codigo"]?.ToString() ?? "",
                        rd["IdCliente"] is DBNull ? null : Convert.ToInt32(rd["IdCliente"]),
                        Convert.ToDecimal(rd["Saldo"]),           // ISNULL(Saldo,0) en SQL, así que nunca es NULL acá.
                        Convert.ToBoolean(rd["Activo"]),
                        Convert.ToDateTime(rd["FechaAlta"])
                    ));
                }
            }
            catch (Exception ex)
            {
                // Tabla no existe o error de DB: se loggea, se reporta y se devuelve lo leído. Nunca es fatal.
                falloConsulta = true;
                AppLogger.Debug("[MonederoService.BuscarPorCliente] " + ex.Message);
            }
            finally { if (ownConn) cnn?.Dispose(); }
            // After a failure mid-read the list may hold only the rows read so far; falloConsulta
            // tells the caller it may be incomplete.
            return lista;
        }

        public static decimal ObtenerSaldo(int idMonedero, SqlTransaction? trx = null)
        {
            var ownConn = trx == null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            try
            {
                using var cmd = new SqlCommand("SELECT ISNULL(Saldo,0) FROM dbo.Monederos WHERE IdMonedero=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idMonedero);
                // An unknown wallet gives a balance of 0, not an error.
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
            finally { if (ownConn) cnn.Dispose(); }
        }

        /// <summary>Recarga un monedero existente (suma importe) y registra el movimiento. Devuelve el nuevo saldo.</summary>
        public static decimal Recargar(int idMonedero, decimal importe, int? idUsuario = null, string? referencia = null, string? observaciones = null, SqlTransaction? trx = null, int? idFormaPago = null)
            => Recargar(idMonedero, importe, idUsuario, referencia, observaciones, trx, idFormaPago, null, null);

        // Variante interna que además vincula el movimiento a la venta y a la devolución de origen.
        private static decimal Recargar(int idMonedero, decimal importe, int? idUsuario, string? referencia, string? observaciones, SqlTransaction? trx, int? idFormaPago, int? idVentaDevolucion, long? idDevolucion)
        {
            if (importe <= 0m)
                throw new ArgumentException("El importe a recargar debe ser mayor a cero.", nameof(importe));

            // A payment method that cannot be used for top-ups is rejected before any connection
            // is opened or any balance changes.
            var motivoNoAbono = IxriZo.Cajas.FormasPagoFlags.MotivoSinPuntos(
                IxriZo.Core.Cajas.OperacionSinPuntos.RecargaMonedero, idFormaPago);
            if (motivoNoAbono != null)
                throw new InvalidOperationException(motivoNoAbono);

            // Solo lo que el plan asienta entra a la caja. El contexto de caja se exige
            // antes de abrir la transacción y solo si hay algo que asentar, para no exigir
            // un turno que ningún movimiento de caja necesita.
            var planCaja = IxriZo.Core.Cajas.MonederoCaja.Planear(importe, idFormaPago, hayCatalogoFormas: true);
            // The cash context is required only when the plan records something in the till, and
            // it is fetched before the transaction opens, so a recharge that moves no cash does
            // not need an open shift.
            var cajaCtx = planCaja.Asienta ? IxriZo.Configuracion.ContextoCaja.EfectivoRequerido() : null;

            var ownConn = trx == null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            var tx = trx ?? cnn.BeginTransaction();
            try
            {
                var saldoNuevo = AplicarMovimiento(idMonedero, "Recarga", importe, idVentaDevolucion, referencia, observaciones, idUsuario, tx, validarNoNegativo: false,
                                                   idMovimientoCliente: null, idDevolucion: idDevolucion);

                // El plan se repite dentro de la transacción para decidir el asiento en caja.
                var plan = IxriZo.Core.Cajas.MonederoCaja.Planear(importe, idFormaPago, hayCatalogoFormas: true);
                if (plan.Asienta)
                {
                    // If the plans disagree and no context was fetched, it is requested here,
                    // inside the transaction; a failure then rolls back the balance change too.
                    var ctx = cajaCtx ?? IxriZo.Configuracion.ContextoCaja.EfectivoRequerido();
                    var idTienda = ctx.IdTienda!.Value;
                    var idCaja = ctx.IdCaja!.Value;
                    var idApertura = IxriZo.Cajas.CajaService.ObtenerAperturaEnTrx(cnn, tx, idTienda, idCaja);
                    // La recarga de monedero es un ingreso de efectivo a la caja; se registra
                    // como 'Incremento' con el origen 'MonederoRecarga'.
                    IxriZo.Cajas.CajaService.InsertarMovimientoCajaEnTrx(
                        cnn, tx,
                        "Incremento", plan.Importe,
                        $"Recarga de monedero {idMonedero}" + (string.IsNullOrWhiteSpace(referencia) ? "" : " - " + referencia),
                        idTienda, idCaja, idApertura, idUsuario ?? 0,
                        IxriZo.Configuracion.HorarioSistema.AhoraServidor(cnn, tx),
                        plan.IdFormaPago,
                        idDocumento: idMonedero, origenDocumento: "MonederoRecarga");
                }

                // When the caller supplies the transaction, commit and rollback belong to the
                // caller; this method only enlists in it.
                if (ownConn) tx.Commit();
                return saldoNuevo;
            }
            catch
            {
                // Errors from the rollback itself are swallowed so that the original exception is
                // the one that propagates.
                if (ownConn) { try { tx.Rollback(); } catch { } }
                throw;
            }
            finally
            {
                if (ownConn) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>Consume saldo al cobrar una venta con monedero. La venta debe ser parcial si el saldo no alcanza.</summary>
        public static decimal Consumir(int idMonedero, decimal importe, int? idVenta, int? idUsuario = null, string? referencia = null, string? observaciones = null, SqlTransaction? trx = null)
        {
            if (importe <= 0m)
                throw new ArgumentException("El importe a consumir debe ser mayor a cero.", nameof(importe));
            // A retry for a sale that already has a 'Consumo' movement on this wallet returns the
            // current balance without charging twice; without an id, or with an id of zero or
            // less, every call charges again.
            if (idVenta.HasValue && idVenta.Value > 0 && YaConsumido(idMonedero, idVenta.Value, trx))
                return ObtenerSaldo(idMonedero, trx); // Consumo idempotente por venta ya aplicada.
            return AplicarMovimiento(idMonedero, "Consumo", -importe, idVenta, referencia, observaciones, idUsuario, trx, validarNoNegativo: true);
        }

        /// <summary>
        /// Lectura de un vale para cobrarlo como método de pago. SOLO lectura: no modifica el saldo.
        /// Null si el código no existe; el motivo lo informa el llamador.
        /// </summary>
        public static IxriZo.Core.Clientes.ValeLeido? LeerParaPago(string? codigo)
        {
            codigo = (codigo ?? "").Trim();
            if (codigo.Length == 0) return null;

            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
SELECT m.IdMonedero, m.Codigo, ISNULL(m.Saldo, 0) AS Saldo, ISNULL(m.Activo, 0) AS Activo, m.IdCliente,
       ISNULL(cl.Nombre, '') AS Cliente
FROM   dbo.Monederos m
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = m.IdCliente
WHERE  m.Codigo = @c", cnn);
            cmd.Parameters.AddWithValue("@c", codigo);
            using var rd = cmd.ExecuteReader();
            // Null means the code does not exist; an inactive voucher or one with no balance is
            // still returned, and the caller decides whether it can be used.
            if (!rd.Read()) return null;
            return LeerVale(rd);
        }

        /// <summary>
        /// Descuenta de un vale lo cobrado de la deuda de la cuenta corriente, dentro de la
        /// transacción del abono. El vale se lee bajo bloqueo y se valida con ValeAbonoPlan;
        /// si no procede, se lanza excepción y el llamador revierte la transacción entera.
        /// </summary>
        public static decimal ConsumirPorAbonoEnTx(int idMonedero, decimal importe, long idMovimientoCliente,
            string? codigoVale, int? idUsuario, SqlTransaction trx)
        {
            // This method always runs inside the payment transaction; it never opens or commits
            // one of its own.
            ArgumentNullException.ThrowIfNull(trx);

            // 168: la aplicación del saldo a la deuda valida contra el saldo vigente del vale y el
            // cargo usa exactamente el monto validado.
            IxriZo.Core.Clientes.ValeLeido? vale = null;
            // The wallet is read under UPDLOCK/HOLDLOCK inside the caller's transaction, so the
            // balance validated here cannot change before the charge is applied.
            using (var cmd = new SqlCommand(@"
SELECT m.IdMonedero, m.Codigo, ISNULL(m.Saldo, 0) AS Saldo, ISNULL(m.Activo, 0) AS Activo, m.IdCliente,
       CAST(N'' AS NVARCHAR(1)) AS Cliente
FROM   dbo.Monederos m WITH (UPDLOCK, HOLDLOCK)
WHERE  m.IdMonedero = @id", trx.Connection!, trx))
            {
                cmd.Parameters.AddWithValue("@id", idMonedero);
                using var rd = cmd.ExecuteReader();
                if (rd.Read()) vale = LeerVale(rd);
            }

            // The validated amount check.Monto, not the requested importe, is what gets charged
            // below, so the charge matches what ValeAbonoPlan approved against the locked balance.
            var check = IxriZo.Core.Clientes.ValeAbonoPlan.Validar(vale, vale?.Codigo ?? codigoVale, importe, decimal.MaxValue);
            if (!check.Procede)
                throw new ValeNoAplicableException("No se registró el pago: " + check.Motivo);

            // The reference and description carry the abono id only when it is positive; otherwise
            // both the link and the id are left empty.
            return AplicarMovimiento(idMonedero, "Consumo", -check.Monto, null,
                idMovimientoCliente > 0 ? $"COB-{idMovimientoCliente}" : null,
                idMovimientoCliente > 0 ? $"Pago de la deuda del cliente (abono {idMovimientoCliente} de su estado de cuenta)" : "Pago de la deuda del cliente",
                idUsuario, trx, validarNoNegativo: true, idMovimientoCliente: idMovimientoCliente > 0 ? idMovimientoCliente : null);
        }

        private static IxriZo.Core.Clientes.ValeLeido LeerVale(SqlDataReader dr) => new(
            Convert.ToInt32(dr["IdMonedero"]),
            dr["Codigo"]?.ToString() ?? "",
            Convert.ToDecimal(dr["Saldo"]),
            Convert.ToBoolean(dr["Activo"]),
            dr["IdCliente"] is DBNull ? null : Convert.ToInt32(dr["IdCliente"]),
            dr["Cliente"]?.ToString() ?? "");

        /// <summary>
        /// Restituye saldo al monedero cuando se cancela la venta que lo aplicó.
        /// Siempre se ejecuta dentro de la transacción del flujo de cancelación.
        /// </summary>
        internal static decimal RestituirPorCancelacion(int idMonedero, decimal importe, int idVenta, string folio, int? idUsuario, SqlTransaction trx)
        {
            if (importe <= 0m)
                throw new ArgumentException("El importe a restituir debe ser mayor a cero.", nameof(importe));
            ArgumentNullException.ThrowIfNull(trx);
            // Restoring credit skips the non-negative check because it only adds to the balance.
            return AplicarMovimiento(idMonedero, "Cancelacion", importe, idVenta, $"Cancelación de la venta {folio}",
                observaciones: null, idUsuario: idUsuario, trx: trx, validarNoNegativo: false);
        }

        /// <summary>Ajuste manual de saldo (positivo o negativo). Por defecto no valida fondos para permitir ajustes a campo.</summary>
        public static void Ajustar(int idMonedero, decimal importeDelta, int? idUsuario = null, string? observaciones = null, bool permitirNegativo = true)
        {
            // By default the funds check is turned off, so a manual adjustment can leave the
            // balance below zero.
            AplicarMovimiento(idMonedero, "Ajuste", importeDelta, null, null, observaciones, idUsuario, null, validarNoNegativo: !permitirNegativo);
        }

        /// <summary>Transfiere saldo entre dos monederos. Crédito+débito atómicos en una sola transacción.
        /// Si el origen no tiene fondos suficientes, lanza excepción y no aplica ninguno de los movimientos.</summary>
        public static void Transferir(int idOrigen, int idDestino, decimal importe, int? idUsuario = null, string? observaciones = null)
        {
            if (importe <= 0m)
                throw new ArgumentException("El importe a transferir debe ser mayor a cero.", nameof(importe));
            // The same wallet on both sides is rejected; otherwise the two movements would cancel
            // out and still leave two records.
            if (idOrigen == idDestino)
                throw new ArgumentException("El monedero de origen y destino no pueden ser el mismo.");

            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                var refOrigen = $"Transferencia a monedero #{idDestino}";
                var refDestino = $"Transferencia de monedero #{idOrigen}";
                // The debit runs first with the funds check, so a short origin balance throws
                // before the destination is credited, and the whole transaction rolls back.
                AplicarMovimiento(idOrigen, "Transferencia", -importe, null, refOrigen, observaciones, idUsuario, tx, validarNoNegativo: true, idMonederoContraparte: idDestino);
                AplicarMovimiento(idDestino, "Transferencia", importe, null, refDestino, observaciones, idUsuario, tx, validarNoNegativo: false, idMonederoContraparte: idOrigen);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Aplica el movimiento al saldo del monedero de forma atómica y registra la fila en MovimientosMonedero.
        /// Lee + escribe bajo UPDLOCK/HOLDLOCK para evitar race conditions entre llamadas concurrentes.
        /// </summary>
        internal static decimal AplicarMovimiento(
            int idMonedero,
            string concepto,
            decimal importe,
            int? idVenta,
            string? referencia,
            string? observaciones,
            int? idUsuario,
            SqlTransaction? trx,
            bool validarNoNegativo = false,
            int? idMonederoContraparte = null,
            // Vínculo opcional al abono de cliente que originó el crédito/cargo del monedero.
            long? idMovimientoCliente = null,
            // V444: vínculo opcional a ventas.DevolucionesVenta.IdDevolucion.
            long? idDevolucion = null)
        {
            var ownConn = trx == null;
            var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            var tx = trx ?? cnn.BeginTransaction();

            try
            {
                decimal saldoAnterior;
                // UPDLOCK with HOLDLOCK keeps the wallet row locked until the transaction ends, so
                // two concurrent movements cannot both read the same previous balance and
                // overwrite each other's result.
                using (var selectCmd = new SqlCommand("SELECT ISNULL(Saldo,0) FROM dbo.Monederos WITH (UPDLOCK, HOLDLOCK) WHERE IdMonedero=@id", cnn, tx))
                {
                    selectCmd.Parameters.AddWithValue("@id", idMonedero);
                    var escalar = selectCmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches, so a missing wallet is
                    // reported here instead of being treated as a zero balance.
                    if (escalar == null) throw new InvalidOperationException("El monedero no existe.");
                    saldoAnterior = Convert.ToDecimal(escalar);
                }

                // Validación + saldo nuevo + redondeo, delegados en la regla pura MonederoCalculo.
                var calculo = IxriZo.Core.Restaurante.MonederoCalculo.Aplicar(saldoAnterior, importe, !validarNoNegativo);

                // Las columnas IdMovimientoCliente e IdDevolucion llegaron en lotes de despliegue
                // distintos. El INSERT se adapta a su presencia para no impedir cobros/devoluciones.
                bool tieneColAbono = idMovimientoCliente.HasValue && ColumnaAbonoExiste(cnn, tx);
                // The devolución link is written only for a positive id and only when the column
                // exists; otherwise the movement is still recorded without it, so a refund is
                // never blocked by an older schema.
                bool tieneColDevolucion = idDevolucion.HasValue && idDevolucion.Value > 0 && ColumnaDevolucionExiste(cnn, tx);
                // The movement row is inserted before the balance update, both in the same
                // transaction; if either fails, neither is kept when this method owns the
                // transaction.
                using (var ins = new SqlCommand($@"
INSERT INTO dbo.MovimientosMonedero
    (IdMonedero, Fecha, Concepto, Importe, SaldoAnterior, SaldoNuevo, IdVenta, IdMonederoDestino, Referencia, Observaciones, IdUsuario{(tieneColAbono ? ", IdMovimientoCliente" : "")}{(tieneColDevolucion ? ", IdDevolucion" : "")})
VALUES
    (@IdMonedero, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, @Concepto, @Importe, @Ant, @Nue, @IdVenta, @IdDestino, @Ref, @Obs, @IdUsuario{(tieneColAbono ? ", @IdMovCliente" : "")}{(tieneColDevolucion ? ", @IdDevolucion" : "")})", cnn, tx))
                {
                    if (tieneColAbono) ins.Parameters.AddWithValue("@IdMovCliente", idMovimientoCliente!.Value);
                    if (tieneColDevolucion) ins.Parameters.AddWithValue("@IdDevolucion", idDevolucion!.Value);
                    ins.Parameters.AddWithValue("@IdMonedero", idMonedero);
                    ins.Parameters.AddWithValue("@Concepto", concepto);
                    ins.Parameters.AddWithValue("@Importe", calculo.Importe);
                    ins.Parameters.AddWithValue("@Ant", calculo.SaldoAnterior);
                    ins.Parameters.AddWithValue("@Nue", calculo.SaldoNuevo);
                    ins.Parameters.AddWithValue("@IdVenta", (object?)idVenta ?? DBNull.Value);
                    ins.Parameters.AddWithValue("@IdDestino", (object?)idMonederoContraparte ?? DBNull.Value);
                    ins.Parameters.AddWithValue("@Ref", string.IsNullOrWhiteSpace(referencia) ? (object)DBNull.Value : referencia);
                    ins.Parameters.AddWithValue("@Obs", string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones);
                    ins.Parameters.AddWithValue("@IdUsuario", (object?)idUsuario ?? DBNull.Value);
                    ins.ExecuteNonQuery();
                }

                // The stored balance is set to the calculated value, not incremented in SQL, so it
                // always matches the SaldoNuevo written in the movement row.
                using (var upd = new SqlCommand("UPDATE dbo.Monederos SET Saldo=@nue WHERE IdMonedero=@id", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@nue", calculo.SaldoNuevo);
                    upd.Parameters.AddWithValue("@id", idMonedero);
                    upd.ExecuteNonQuery();
                }

                if (ownConn) tx.Commit();
                return calculo.SaldoNuevo;
            }
            catch
            {
                if (ownConn) { try { tx.Rollback(); } catch (Exception ex) { AppLogger.Debug("[MonederoService] " + ex.Message); } }
                throw;
            }
            finally
            {
                if (ownConn) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        private static bool ColumnaAbonoExiste(SqlConnection cnn, SqlTransaction tx)
        {
            using var abono = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.MovimientosMonedero','IdMovimientoCliente') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            return Convert.ToInt32(abono.ExecuteScalar() ?? 0) == 1;
        }

        private static bool ColumnaDevolucionExiste(SqlConnection cnn, SqlTransaction tx)
        {
            using var dev = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.MovimientosMonedero','IdDevolucion') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            return Convert.ToInt32(dev.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Comprueba si ya existe un consumo registrado para la misma venta (idempotencia ante reintentos).</summary>
        private static bool YaConsumido(int idMonedero, int idVenta, SqlTransaction? trx)
        {
            // Any error while checking is read as "not yet consumed", so the charge goes ahead and
            // the funds check in AplicarMovimiento still applies.
            try
            {
                var ownConn = trx == null;
                var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
                try
                {
                    using var cmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.MovimientosMonedero WHERE IdMonedero=@m AND IdVenta=@v AND Concepto='Consumo'", cnn, trx);
                    cmd.Parameters.AddWithValue("@m", idMonedero);
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    return cmd.ExecuteScalar() != null;
                }
                finally { if (ownConn) cnn.Dispose(); }
            }
            catch { return false; }
        }

    }
}
