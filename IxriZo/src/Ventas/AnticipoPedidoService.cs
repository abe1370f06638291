using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Servicios;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Anticipo de un pedido: el dinero que el cliente deja a cuenta del total.
    /// Se registra con su movimiento de caja, se abona al cobrar el pedido y el
    /// sobrante puede devolverse.
    /// </summary>
    public static class AnticipoPedidoService
    {
        /// <summary>
        /// Upper length of the stored reference; longer text is truncated in Recibir rather than
        /// rejected.
        /// </summary>
        internal const int LargoReferencia = 100;

        /// <summary>
        /// Any failure while probing the schema reads as "not available", so callers fall back to
        /// behaving as if there were no advances.
        /// </summary>
        public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction trx = null)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.Anticipos','U') IS NULL "
                    + "          OR COL_LENGTH('dbo.Anticipos','IdPedido') IS NULL "
                    + "        THEN 0 ELSE 1 END", cnn, trx);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>Si esta base ya trae la reversa del anticipo (V662). Antes de
        /// ella no hay forma de devolverlo.</summary>
        public static bool TieneDevolucion(SqlConnection cnn, SqlTransaction trx = null)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Anticipos','MontoDevuelto') IS NULL "
                    + "              OR COL_LENGTH('dbo.Anticipos','IdMovimientoCajaDevolucion') IS NULL "
                    + "        THEN 0 ELSE 1 END", cnn, trx);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>Anticipos del pedido (vigentes y cancelados) — no lanza: si la
        /// base no tiene la migración, vuelve vacío y el pedido sigue como hasta
        /// ahora, sin anticipos.</summary>
        public static List<Core.Ventas.AnticipoRecibido> Anticipos(int idPedido,
            SqlConnection cnnExterna = null, SqlTransaction trx = null)
        {
            var lista = new List<Core.Ventas.AnticipoRecibido>();
            SqlConnection propia = null;
            try
            {
                var cnn = cnnExterna ?? (propia = SqlConnectionFactory.OpenNew("Anticipos"));
                if (!EsquemaDisponible(cnn, trx)) return lista;

                // Al cobrar también se necesita lo ya devuelto: la devolución es
                // reversa del anticipo y no de la aplicación, y si el cobro se
                // guiara sólo por el aplicado se podría volver a aplicar dinero que
                // salió a un reembolso.
                var conDevolucion = TieneDevolucion(cnn, trx);
                using var cmd = new SqlCommand(
                    "SELECT IdAnticipo, ISNULL(IdFormaPago,0), Monto, ISNULL(Cancelado,0), "
                    + "       ISNULL(MontoAplicado,0), "
                    + (conDevolucion ? "ISNULL(MontoDevuelto,0)" : "CAST(0 AS DECIMAL(18,2))")
                    + " FROM dbo.Anticipos WHERE IdPedido = @p ORDER BY IdAnticipo", cnn, trx);
                cmd.Parameters.AddWithValue("@p", idPedido);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    lista.Add(new Core.Ventas.AnticipoRecibido(
                        rd.GetInt32(0), rd.GetInt32(1), rd.GetDecimal(2),
                        !Convert.ToBoolean(rd.GetValue(3)), rd.GetDecimal(4),
                        rd.GetDecimal(5)));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[AnticipoPedidoService.Anticipos] " + ex.Message);
            }
            finally { propia?.Dispose(); }
            return lista;
        }

        /// <summary>
        /// Registra un anticipo con su movimiento de caja, completo y atómico: si
        /// no se puede dejar escrito en los dos lados no queda escrito en ninguno.
        /// </summary>
        public static int Recibir(int idPedido, int idCliente, decimal totalPedido,
            decimal monto, int idFormaPago, string referencia, out string motivo)
        {
            motivo = string.Empty;

            if (idFormaPago <= 0)
            {
                motivo = "Elija la forma de pago con la que el cliente entrega el anticipo. "
                       + "Sin ella el corte no puede contarlo en su cuenta y el arqueo saldría corto.";
                return 0;
            }

            // Misma puerta que el cobro de un pedido: un anticipo en puntos son
            // puntos gastados contra dinero que todavía no entró.
            var sinPuntos = FormasPagoFlags.MotivoSinPuntos(
                Core.Cajas.OperacionSinPuntos.Anticipo, idFormaPago);
            if (sinPuntos != null) { motivo = sinPuntos; return 0; }
            if (idCliente <= 0)
            {
                motivo = "El pedido no tiene cliente: el anticipo es dinero que se le debe a alguien. "
                       + "Asígnele el cliente al pedido y vuelva a intentarlo.";
                return 0;
            }

            var ctx = Program.ContextoEfectivo();
            if (ctx.Estado != Core.Configuracion.EstadoCaja.Usable)
            {
                motivo = ctx.Motivo;
                return 0;
            }

            using var cnn = SqlConnectionFactory.OpenNew("Recibir");

            if (!EsquemaDisponible(cnn))
            {
                motivo = "Esta base todavía no tiene las columnas del anticipo (migración V510). "
                       + "Corra Administración → Verificar y reparar tablas.";
                return 0;
            }

            using var trx = cnn.BeginTransaction();
            try
            {
                // Bajo la transacción: dos cajas no pueden recibir a la vez y pasarse del total.
                var anticipos = Anticipos(idPedido, cnn, trx);
                // The check runs on the rows read inside this transaction, so the limit against
                // the order total is judged on data this transaction has already seen.
                var falta = Core.Ventas.AnticipoPlan.PuedeAnticipar(totalPedido, anticipos, monto);
                if (falta != null)
                {
                    trx.Rollback();
                    motivo = falta;
                    return 0;
                }

                // These values are dereferenced without checks; the Operando state checked above
                // is what the code relies on for them being set.
                int idTienda = ctx.IdTienda!.Value;
                int idCaja = ctx.IdCaja!.Value;
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
                // The opening and the "A" folio come from the same transaction, so a rollback also
                // discards what was done here.
                var idApertura = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
                var folio = new FolioService().GenerarFolioEnTx(cnn, trx, "A", idCaja);

                // La referencia se capa sola: el anticipo no puede rechazarse porque
                // el cajero describió de más.
                string? refLimpia = string.IsNullOrWhiteSpace(referencia)
                    ? null : referencia.Trim();
                if (refLimpia != null && refLimpia.Length > LargoReferencia)
                    refLimpia = refLimpia.Substring(0, LargoReferencia);

                // Hora del servidor, leída dentro de la transacción.
                var ahora = IxriZo.Configuracion.HorarioSistema
                    .AhoraServidor(cnn, trx);

                // The cash movement is written before the advance row because the advance stores
                // its id; both commit or roll back together.
                int idMov = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                    "Incremento", monto,
                    $"Anticipo {folio} del pedido {idPedido}"
                    + (refLimpia != null ? " (ref. " + refLimpia + ")" : ""),
                    idTienda, idCaja, idApertura, idUsuario, ahora, idFormaPago, idPedido,
                    "AnticipoPedido").Item1;

                // ImporteMXN acompaña al monto y Referencia lo aclara — los dos se
                // escriben sólo donde los crea la migración reciente.
                bool conMxn = ColumnaAnticipos(cnn, trx, "ImporteMXN");
                bool conRef = ColumnaAnticipos(cnn, trx, "Referencia");
                // Optional columns are appended to the column list and the values list in the same
                // order, so both lists keep matching in length.
                using var cmd = new SqlCommand($@"
INSERT INTO dbo.Anticipos
    (Folio, IdCliente, IdFormaPago, IdUsuario, Fecha, Monto, MontoAplicado,
     IdPedido, IdMovimientoCaja, IdTienda, IdCaja, Cancelado{(conMxn ? ", ImporteMXN" : "")}{(conRef ? ", Referencia" : "")})
OUTPUT INSERTED.IdAnticipo
VALUES (@fol, @cli, @fp, @usu, @fec, @mon, 0, @ped, @mov, @tie, @caj, 0{(conMxn ? ", @mon" : "")}{(conRef ? ", @ref" : "")})", cnn, trx);
                cmd.Parameters.AddWithValue("@fol", folio);
                if (conRef) cmd.Parameters.AddWithValue("@ref", (object?)refLimpia ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cli", idCliente);
                cmd.Parameters.AddWithValue("@fp", idFormaPago);
                // With no current user, 0 is stored as NULL rather than as a user id.
                cmd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                cmd.Parameters.AddWithValue("@fec", ahora);
                cmd.Parameters.AddWithValue("@mon", monto);
                cmd.Parameters.AddWithValue("@ped", idPedido);
                cmd.Parameters.AddWithValue("@mov", idMov);
                cmd.Parameters.AddWithValue("@tie", idTienda);
                cmd.Parameters.AddWithValue("@caj", idCaja);
                int idAnticipo = Convert.ToInt32(cmd.ExecuteScalar());

                trx.Commit();
                return idAnticipo;
            }
            catch (Exception ex)
            {
                try { trx.Rollback(); } catch { }
                AppLogger.Warn("[AnticipoPedidoService.Recibir] " + ex.Message);
                motivo = "No se pudo registrar el anticipo: " + ex.Message;
                return 0;
            }
        }

        /// <summary>Si la base ya trae el campo Referencia.</summary>
        internal static bool TieneReferencia(SqlConnection cnn)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Anticipos','Referencia') IS NULL THEN 0 ELSE 1 END",
                cnn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Si la tabla Anticipos tiene la columna indicada.</summary>
        private static bool ColumnaAnticipos(SqlConnection cnn, SqlTransaction trx, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Anticipos', @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Lo que el pedido debe poner en la caja al cobrarse: el total que falta
        /// y las entradas «a cuenta» de los anticipos.
        /// </summary>
        public static Core.Ventas.PlanCobroAnticipo PlanearCobro(int idPedido, decimal total,
            IEnumerable<Core.Ventas.RenglonPagoAnticipo>? pagosDeHoy)
        {
            // The application payment method is considered cash only when an id is configured; 0
            // or less means it is never treated as cash.
            int idAplicacion = FormasPagoFlags.IdFormaAplicacionAnticipo();
            bool idEsEfectivo = idAplicacion > 0 && FormasPagoFlags.EsEfectivo(idAplicacion);
            return Core.Ventas.AnticipoPlan.PlanearCobro(total,
                Anticipos(idPedido), pagosDeHoy, idAplicacion, idEsEfectivo);
        }

        /// <summary>Marca como aplicado el monto repartido entre los anticipos del
        /// pedido; el UPDATE no deja que lo aplicado exceda el monto.</summary>
        public static void MarcarAplicados(SqlConnection cnn, SqlTransaction trx,
            int idPedido, int idVenta, decimal montoAplicado)
        {
            // The UPDATE guard skips, without error, any share that would push the applied amount
            // past Monto or that touches a cancelled advance; those shares are never added to
            // MontoAplicado.
            if (!EsquemaDisponible(cnn, trx) || montoAplicado <= 0) return;
            var reparto = Core.Ventas.AnticipoPlan.RepartirAplicacion(
                Anticipos(idPedido, cnn, trx), montoAplicado);
            foreach (var ap in reparto)
            {
                using var cmd = new SqlCommand(@"
UPDATE dbo.Anticipos
SET    MontoAplicado = ISNULL(MontoAplicado,0) + @m
WHERE  IdAnticipo = @id AND ISNULL(Cancelado,0) = 0
       AND ISNULL(MontoAplicado,0) + @m <= Monto", cnn, trx);
                cmd.Parameters.AddWithValue("@m", ap.Monto);
                cmd.Parameters.AddWithValue("@id", ap.IdAnticipo);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Devuelve al cliente el sobrante de un anticipo. La contraparte de
        /// <see cref="Recibir"/>: una salida de caja como <c>Retiro</c>, para que
        /// el corte de hoy encaje.
        /// </summary>
        /// <param name="idFormaPago">
        /// Forma de pago con la que sale el dinero de la caja.
        /// </param>
        public static bool Devolver(int idAnticipo, int idFormaPago, string motivoDevolucion,
            out string mensaje)
        {
            mensaje = string.Empty;

            var ctx = Program.ContextoEfectivo();
            if (ctx.Estado != Core.Configuracion.EstadoCaja.Usable)
            {
                mensaje = ctx.Motivo;
                return false;
            }

            // La rama contable depende de DÓNDE se reembolsa: el destino de la
            // forma de pago decide si el dinero estaba en el negocio.
            var fp = idFormaPago > 0 ? FormasPagoFlags.Catalogo().FirstOrDefault(f => f.Id == idFormaPago) : null;
            // Refunds through an inactive or unknown payment method count as money that was not in
            // the business.
            bool dineroEnNegocio = fp != null && fp.Activo
                && Core.Contabilidad.NaturalezaFormaPago.Destino(
                    FormasPagoFlags.Casillas(fp),
                    Core.Contabilidad.MetodoPuntos.Descuento)
                   is Core.Contabilidad.DestinoCobro.Caja
                   or Core.Contabilidad.DestinoCobro.Banco
                   or Core.Contabilidad.DestinoCobro.AnticiposClientes;

            string motivo = (motivoDevolucion ?? "").Trim();
            // The reason is capped at 200 characters; a null reason becomes empty, and it is left
            // to the plan to decide whether that is allowed.
            if (motivo.Length > 200) motivo = motivo[..200];

            using var cnn = SqlConnectionFactory.OpenNew("Devolver");
            if (!EsquemaDisponible(cnn) || !TieneDevolucion(cnn))
            {
                mensaje = "Esta base todavía no tiene las columnas de la devolución del anticipo "
                        + "(migración V662). Corra Administración → Verificar y reparar tablas.";
                return false;
            }
            using var trx = cnn.BeginTransaction();
            try
            {
                // UPDLOCK: dos cajas no pueden devolver el mismo anticipo a la vez.
                const string SqlLeer = @"
SELECT IdAnticipo, ISNULL(IdFormaPago,0), Monto, ISNULL(Cancelado,0), ISNULL(MontoAplicado,0), ISNULL(MontoDevuelto,0),
       ISNULL(IdPedido,0), ISNULL(Folio,'')
  FROM dbo.Anticipos WITH (UPDLOCK, HOLDLOCK) WHERE IdAnticipo = @id";
                Core.Ventas.AnticipoRecibido ant;
                int idPedido;
                string folio;
                using (var cmd = new SqlCommand(SqlLeer, cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idAnticipo);
                    using var rd = cmd.ExecuteReader();
                    if (!rd.Read())
                    {
                        rd.Close();
                        trx.Rollback();
                        mensaje = "No se encontró el anticipo.";
                        return false;
                    }
                    ant = new Core.Ventas.AnticipoRecibido(
                        rd.GetInt32(0), rd.GetInt32(1), rd.GetDecimal(2),
                        !Convert.ToBoolean(rd.GetValue(3)), rd.GetDecimal(4), rd.GetDecimal(5));
                    idPedido = Convert.ToInt32(rd.GetValue(6));
                    folio = rd.GetString(7);
                }

                var plan = Core.Ventas.AnticipoPlan.PlanearDevolucion(ant, dineroEnNegocio, motivo);
                if (!plan.Procede)
                {
                    trx.Rollback();
                    mensaje = plan.Motivo;
                    return false;
                }

                int idTienda = ctx.IdTienda!.Value;
                int idCaja = ctx.IdCaja!.Value;
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
                // Unlike Recibir, the refund refuses to go ahead without an open cash register.
                var idApertura = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
                if (idApertura == null)
                {
                    trx.Rollback();
                    mensaje = "La caja no está abierta: el dinero no puede salir de un corte que no existe. "
                            + "Habilite la caja y vuelva a intentarlo.";
                    return false;
                }

                // La salida de dinero lleva la fecha de hoy: así el corte de HOY la
                // encuentra por su propia fecha.
                int idMov = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                    "Retiro", plan.Monto,
                    $"Devolución del anticipo {folio} del pedido {idPedido}: {motivo}",
                    idTienda, idCaja, idApertura.Value, idUsuario,
                    IxriZo.Configuracion.HorarioSistema.Ahora(),
                    idFormaPago, idPedido, "AnticipoPedido").Item1;
                if (idMov <= 0)
                    throw new InvalidOperationException(
                        "No se pudo escribir la salida de caja; no se registró nada.");

                // El WHERE exige que lo devuelto no haya cambiado desde la lectura:
                // una devolución no se registra dos veces.
                using var upd = new SqlCommand(@"
UPDATE dbo.Anticipos
   SET MontoDevuelto = ISNULL(MontoDevuelto,0) + @m,
       Cancelado = CASE WHEN @cancela = 1 THEN 1 ELSE Cancelado END,
       FechaDevolucion = " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @",
       MotivoDevolucion = @mot, IdMovimientoCajaDevolucion = @mov, IdUsuarioDevolucion = @usu
 WHERE IdAnticipo = @id AND ISNULL(MontoDevuelto,0) = @antes", cnn, trx);
                upd.Parameters.AddWithValue("@m", plan.Monto);
                upd.Parameters.AddWithValue("@cancela", plan.Cancela ? 1 : 0);
                upd.Parameters.AddWithValue("@mot", motivo);
                upd.Parameters.AddWithValue("@mov", idMov);
                upd.Parameters.AddWithValue("@usu", idUsuario > 0 ? (object)idUsuario : DBNull.Value);
                upd.Parameters.AddWithValue("@id", idAnticipo);
                upd.Parameters.AddWithValue("@antes", ant.Devuelto);
                if (upd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "El anticipo cambió mientras se devolvía; vuelva a consultarlo.");

                // The audit text uses invariant formatting so the log stays the same regardless of
                // the machine's culture; the message shown to the user uses the current culture.
                var cu = System.Globalization.CultureInfo.InvariantCulture;
                AuditLogService.LogEnTrx(cnn, trx, "Ventas", "AnticipoDevuelto",
                    $"Anticipo {folio} del pedido {idPedido}: se devolvieron {plan.Monto.ToString("N2", cu)} de {ant.Monto.ToString("N2", cu)} "
                    + $"(aplicado {ant.Aplicado.ToString("N2", cu)}){(plan.Cancela ? "; el anticipo queda CANCELADO" : "")}. Motivo: {motivo}",
                    "Anticipo", idAnticipo.ToString(cu), "Warning", "FrmAnticipoPedido");

                trx.Commit();
                mensaje = $"Se devolvieron {plan.Monto:N2} al cliente."
                        + Environment.NewLine
                        + (plan.Cancela ? "El anticipo quedó cancelado. " : "Era el sobrante de la venta. ")
                        + "El dinero sale de la caja en el corte de hoy.";
                return true;
            }
            catch (Exception ex)
            {
                try { trx.Rollback(); } catch { }
                AppLogger.Warn("[AnticipoPedidoService.Devolver] " + ex.Message);
                mensaje = "No se pudo devolver el anticipo: " + ex.Message;
                return false;
            }
        }
    }
}
