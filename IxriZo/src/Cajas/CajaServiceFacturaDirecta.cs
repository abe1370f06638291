using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Asienta en el corte de caja los ingresos de una Factura Directa, por forma de pago.
    /// </summary>
    /// <remarks>
    /// <para>Los movimientos quedan marcados con <c>origen_documento = 'FacturaDirecta'</c> y el id
    /// de la factura; la cancelación no los borra, registra retiros.</para>
    /// <para>No hace su propio <c>BEGIN TRAN</c>: siempre se llama desde la transacción del
    /// guardado de la factura directa.</para>
    /// </remarks>
    internal static class CajaServiceFacturaDirecta
    {
        internal const string OrigenDocumento = "FacturaDirecta";

        /// <summary>
        /// Registra el ingreso de la venta en la forma de pago cobrada. Si no hay apertura de caja
        /// abierta, no asienta nada.
        /// </summary>
        internal static void Asentar(int idTienda, int? idCaja, int idFactura, decimal total,
                                    int idFormaPago, string referencia, SqlTransaction trx)
        {
            if (trx?.Connection == null || total <= 0 || idFormaPago <= 0) return;

            SqlConnection cnn = trx.Connection;
            int? idCorte = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            if (!idCorte.HasValue) return;

            string concepto = string.IsNullOrWhiteSpace(referencia)
                ? $"Factura directa #{idFactura}"
                : $"Factura directa {referencia.Trim()}";

            CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                tipoMovimiento: "Incremento",
                monto: total,
                motivo: concepto,
                tienda: idTienda,
                caja: idCaja,
                aperturaId: idCorte,
                idUsuario: Program.UsuarioActual?.IdUsuario ?? 1,
                fechaMovimiento: Configuracion.HorarioSistema.AhoraServidor(cnn, trx),
                idFormaPago: idFormaPago,
                idDocumento: idFactura,
                origenDocumento: OrigenDocumento);
        }

        /// <summary>
        /// Lee los ingresos asentados de la factura y los netea con sus devoluciones (el concepto
        /// canónico y el anterior "Devuelto"), por forma de pago.
        /// </summary>
        internal static List<FacturaDirectaPlan.IngresoEnCaja> LeerIngresos(SqlConnection cnn, SqlTransaction trx, int idFactura)
        {
            const string nuevaReversa = @"
SELECT CASE WHEN COL_LENGTH('dbo.movimientos_caja', @c) IS NULL THEN 0 ELSE 1 END";
            static bool Col(SqlConnection c, SqlTransaction t, string nombre)
            {
                using var chk = new SqlCommand(nuevaReversa, c, t);
                chk.Parameters.AddWithValue("@c", nombre);
                // An empty result counts as the column being absent, so the caller gets no rows
                // instead of an error.
                return Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
            }

            var ingresos = new List<FacturaDirectaPlan.IngresoEnCaja>();
            if (idFactura <= 0) return ingresos;

            // Without both columns no movement can be tied to an invoice, so an empty list is
            // returned and the reversal plans nothing.
            if (!Col(cnn, trx, "id_documento") || !Col(cnn, trx, "origen_documento")) return ingresos;

            bool hayFp = Col(cnn, trx, "id_forma_pago");
            // If id_forma_pago is missing, every movement of the invoice falls into one group with
            // payment method 0 and an empty name.
            string selectFp = hayFp ? "mc.id_forma_pago" : "CAST(NULL AS INT)";
            string nombreFp = hayFp ? "LTRIM(RTRIM(ISNULL(fp.Nombre, '')))" : "''";
            string joinFp = hayFp ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago" : string.Empty;
            string groupFp = hayFp ? $"{selectFp}, {nombreFp}" : "mc.origen_documento";
            // Neteo de ingresos y devoluciones en SQL, por forma de pago.
            string sqlIngresos = $@"
SELECT {selectFp} AS IdFormaPago, {nombreFp} AS Nombre,
       SUM(CASE WHEN mc.tipo_movimiento = 'Incremento' THEN mc.monto ELSE 0 END) AS Ingreso,
       SUM(CASE WHEN mc.tipo_movimiento IN (@reversa, @reversaAnterior) THEN mc.monto ELSE 0 END) AS Devuelto
FROM dbo.movimientos_caja mc
{joinFp}
WHERE mc.id_documento = @f AND mc.origen_documento = @o
GROUP BY {groupFp}";

            using var cmd = new SqlCommand(sqlIngresos, cnn, trx);
            cmd.Parameters.AddWithValue("@f", idFactura);
            cmd.Parameters.AddWithValue("@o", OrigenDocumento);
            cmd.Parameters.AddWithValue("@reversa", "Retiro");
            cmd.Parameters.AddWithValue("@reversaAnterior", "Devuelto");
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                ingresos.Add(new FacturaDirectaPlan.IngresoEnCaja(
                    dr["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdFormaPago"]),
                    dr["Nombre"]?.ToString() ?? string.Empty,
                    dr["Ingreso"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Ingreso"]),
                    dr["Devuelto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Devuelto"])));
            }
            return ingresos;
        }

        /// <summary>
        /// Turno en que se asentó el ingreso de la factura, para elegir dónde va la devolución.
        /// </summary>
        internal static (FacturaDirectaPlan.TurnoDeCaja turno, bool abierto)? LeerTurnoOrigen(
            SqlConnection cnn, SqlTransaction trx, int idFactura)
        {
            static bool Col(SqlConnection c, SqlTransaction t, string tabla, string columna)
            {
                using var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", c, t);
                chk.Parameters.AddWithValue("@t", tabla);
                chk.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
            }

            if (idFactura <= 0) return null;
            // apertura_id is required because the source shift is found through it; without it
            // there is no source and the choice depends only on the open register.
            if (!Col(cnn, trx, "dbo.movimientos_caja", "id_documento")
                || !Col(cnn, trx, "dbo.movimientos_caja", "origen_documento")
                || !Col(cnn, trx, "dbo.movimientos_caja", "apertura_id")) return null;

            bool hayCajaMov = Col(cnn, trx, "dbo.movimientos_caja", "id_caja");
            bool hayTiendaMov = Col(cnn, trx, "dbo.movimientos_caja", "id_tienda");
            string selectCaja = hayCajaMov ? "mc.id_caja" : "CAST(NULL AS INT)";
            string selectTienda = hayTiendaMov ? "mc.id_tienda" : "CAST(NULL AS INT)";
            // Se prefiere la caja asentada en el propio corte (CorteCaja.IdCaja); si el corte no la
            // trae, se cae al id_caja del movimiento.
            string idCajaPreferida = Col(cnn, trx, "dbo.CorteCaja", "IdCaja")
                ? $"COALESCE(cc.IdCaja, {selectCaja})" : selectCaja;

            // The {0} and {1} placeholders are filled by string.Format with fixed SQL fragments
            // built above, never with user data.
            const string sql = @"
SELECT TOP 1 mc.apertura_id AS Apertura,
       COALESCE(cc.IdTienda, {0}) AS IdTienda,
       {1} AS IdCaja,
       CASE WHEN cc.Estatus = 'Abierta' THEN 1 ELSE 0 END AS Abierto
FROM dbo.movimientos_caja mc
LEFT JOIN dbo.CorteCaja cc ON cc.IdCorteCaja = mc.apertura_id
WHERE mc.id_documento = @f AND mc.origen_documento = @o AND mc.tipo_movimiento = 'Incremento'
  AND mc.apertura_id IS NOT NULL
ORDER BY mc.id DESC";
            using var cmd = new SqlCommand(string.Format(sql, selectTienda, idCajaPreferida), cnn, trx);
            cmd.Parameters.AddWithValue("@f", idFactura);
            cmd.Parameters.AddWithValue("@o", OrigenDocumento);
            using var dr = cmd.ExecuteReader();
            // A row with no store, from either the cash cut or the movement, is treated as if
            // there were no source shift.
            if (!dr.Read() || dr["IdTienda"] == DBNull.Value) return null;

            int idApertura = Convert.ToInt32(dr["Apertura"]);
            int idTienda = Convert.ToInt32(dr["IdTienda"]);
            int? idCaja = dr["IdCaja"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdCaja"]);
            return (new FacturaDirectaPlan.TurnoDeCaja(idApertura, idTienda, idCaja),
                    Convert.ToInt32(dr["Abierto"]) == 1);
        }

        /// <summary>Decide el turno de la devolución, entre el de origen y la caja abierta de la tienda.</summary>
        internal static FacturaDirectaPlan.DestinoDevolucion ElegirTurno(SqlConnection cnn, SqlTransaction trx,
                                                                          int idFactura, int idTienda, int? idCaja)
        {
            var origen = LeerTurnoOrigen(cnn, trx, idFactura);
            // The open cash session of the store and register running the cancellation is the
            // alternative destination when the source shift is already closed.
            int? abierta = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            FacturaDirectaPlan.TurnoDeCaja? aqui = abierta.HasValue
                ? new FacturaDirectaPlan.TurnoDeCaja(abierta.Value, idTienda, idCaja)
                : null;
            return FacturaDirectaPlan.ElegirTurnoDevolucion(origen?.turno, origen?.abierto ?? false, aqui);
        }

        /// <summary>
        /// Cancela el asiento de la factura: registra un movimiento de retiro por cada forma de pago
        /// con saldo pendiente. No remueve el de alta; no se pierde la trazabilidad. Si no hay turno
        /// donde asentar la devolución, devuelve un aviso por cada forma de pago.
        /// </summary>
        internal static List<string> Revertir(SqlTransaction trx, int idFactura, string referencia,
                                               int idTienda, int? idCaja)
        {
            var avisos = new List<string>();
            if (trx?.Connection == null || idFactura <= 0) return avisos;

            SqlConnection cnn = trx.Connection;
            // The plan is built from the net balance, so a repeated cancellation finds nothing
            // left to return and inserts no second withdrawal.
            var plan = FacturaDirectaPlan.PlanearReversa(LeerIngresos(cnn, trx, idFactura));
            avisos.AddRange(plan.Omitidos);
            if (plan.Devoluciones.Count == 0) return avisos;

            var destino = ElegirTurno(cnn, trx, idFactura, idTienda, idCaja);
            // With no shift to book it to, nothing is inserted; each amount is returned as a
            // warning with the reason, formatted as currency in the current culture.
            if (destino.Turno is not FacturaDirectaPlan.TurnoDeCaja turno)
            {
                foreach (var d in plan.Devoluciones)
                {
                    string forma = string.IsNullOrWhiteSpace(d.NombreForma) ? $"Forma {d.IdFormaPago}" : d.NombreForma;
                    avisos.Add($"{forma}: {d.Monto:C2} ({destino.Motivo})");
                }
                return avisos;
            }

            string refDoc = string.IsNullOrWhiteSpace(referencia) ? $"#{idFactura}" : referencia.Trim();

            foreach (var d in plan.Devoluciones)
            {
                // El concepto recuerda que la caja del corte no es donde se cobró.
                string concepto = $"Cancelación de factura directa {refDoc}"
                                 + (string.IsNullOrWhiteSpace(d.NombreForma) ? string.Empty : $" — {d.NombreForma}")
                                 + (destino.Nota.Length == 0 ? string.Empty : $" ({destino.Nota})");
                // The concept is cut to 300 characters, presumably the width of the column.
                if (concepto.Length > 300) concepto = concepto[..300];

                CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                    tipoMovimiento: "Retiro",
                    monto: d.Monto,
                    motivo: concepto,
                    tienda: turno.IdTienda,
                    caja: turno.IdCaja,
                    aperturaId: turno.IdApertura,
                    idUsuario: Program.UsuarioActual?.IdUsuario ?? 1,
                    fechaMovimiento: Configuracion.HorarioSistema.AhoraServidor(cnn, trx),
                    idFormaPago: d.IdFormaPago,
                    idDocumento: idFactura,
                    origenDocumento: OrigenDocumento);
            }
            return avisos;
        }

        internal static bool YaAsentadoPublico(SqlConnection cnn, SqlTransaction trx, int idFactura)
            => YaAsentado(cnn, trx, idFactura);

        private static bool YaAsentado(SqlConnection cnn, SqlTransaction trx, int idFactura)
        {
            try
            {
                const string sql = @"
IF COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL
BEGIN
    DECLARE @q NVARCHAR(MAX) = N'
SELECT TOP 1 1 FROM dbo.movimientos_caja
WHERE id_documento = @d AND origen_documento = @o';
    EXEC sp_executesql @q, N'@d INT, @o NVARCHAR(50)', @d = @doc, @o = @origen;
END";
                using var cmd = new SqlCommand(sql, cnn, trx);
                cmd.Parameters.AddWithValue("@doc", idFactura);
                cmd.Parameters.AddWithValue("@origen", OrigenDocumento);
                return cmd.ExecuteScalar() != null;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaServiceFacturaDirecta] " + ex.Message);
                // On a failure it reports "already booked", so an income is never duplicated, at
                // the cost of possibly booking nothing.
                return true; // ante la duda, no duplicar
            }
        }

    }
}
