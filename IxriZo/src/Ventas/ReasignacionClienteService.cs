/*
 * Moves a sale or a quote from one customer to another and carries the linked debt and points
 * along with it. LeerContexto opens its own connection and builds a read-only snapshot of the
 * document. Aplicar opens a connection and a transaction, reads the document again under that
 * transaction and asks ReasignacionClientePlan.Planear for a plan. It then applies the plan in a
 * fixed order: document customer, pending invoice receiver, cession entries, debtor mark, points
 * transfer, audit entry, and finally commits. The schema helpers probe optional tables and columns
 * on the same connection and transaction, so the SQL adapts when a database lacks them. Any
 * exception rolls the whole change back and is rethrown; only a failed audit write is tolerated
 * and logged.
 */
using IxriZo.Cobranza;
using IxriZo.Clientes;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Cambio de cliente de una venta o cotizacion (plan puro en
    /// IxriZo.Core.Ventas.ReasignacionClientePlan). <c>Aplicar</c> es transaccional
    /// de punta a punta: mueve la deuda usando la cesion de cobranza y los puntos por
    /// sus servicios publicos, o simplemente reescribe el cliente del documento.
    /// </summary>
    internal static class ReasignacionClienteService
    {
        // ------------------------------------------------------------------
        //  Lectura del documento antes de planear
        // ------------------------------------------------------------------

        internal sealed class Contexto
        {
            /// <summary>
            /// For a quote only Id, Tipo and IdClienteActual are filled in; the debt, invoice,
            /// points and wallet fields keep their defaults, so the plan sees a quote as having
            /// nothing to move.
            /// </summary>
            public ReasignacionClientePlan.Documento Documento { get; init; } = new();
            public string Folio { get; init; } = string.Empty;
            /// <summary>
            /// Customer name taken from Clientes through a LEFT JOIN; it is empty when the document
            /// has no customer or the customer row is missing.
            /// </summary>
            public string ClienteActual { get; init; } = string.Empty;
            /// <summary>
            /// Null when the stored date is NULL, and also for quotes whose table has no Fecha
            /// column.
            /// </summary>
            public DateTime? Fecha { get; init; }
            /// <summary>Total del documento.</summary>
            public decimal Total { get; init; }
        }

        /// <summary>
        /// Preview read on its own connection with no transaction. Aplicar does not reuse this
        /// result; it reads the document again inside its transaction, so the plan it executes
        /// reflects the data as it stands at write time.
        /// </summary>
        internal static Contexto LeerContexto(ReasignacionClientePlan.TipoDocumento tipo, int idDocumento)
        {
            using var cnn = SqlConnectionFactory.OpenNew("LeerContexto");
            return tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion
                ? LeerCotizacion(idDocumento, cnn)
                : LeerVenta(idDocumento, cnn);
        }

        /// <summary>
        /// Gathers everything the plan needs for a sale: the header row, the invoice counts, the
        /// current customer's net debt and points on this sale, that customer's points balance, and
        /// whether the wallet paid part of it. Every query takes trx so the same method can run
        /// inside Aplicar's transaction.
        /// </summary>
        private static Contexto LeerVenta(int idVenta, SqlConnection cnn, SqlTransaction? trx = null)
        {
            int idCliente = 0;
            string folio = string.Empty, cliente = string.Empty;
            DateTime? fecha = null;
            decimal total = 0m;
            bool cancelada = false;

            // Folio and Cancelada are optional columns; when one is missing the SELECT substitutes
            // a constant, so the sale reads as having an empty folio or as not cancelled.
            bool tieneCancelada = Columna(cnn, "Ventas", "Cancelada", trx);
            bool tieneFolio = Columna(cnn, "Ventas", "Folio", trx);

            using (var q = new SqlCommand($@"
SELECT TOP 1 ISNULL(v.IdCliente, 0)                                   AS IdCliente,
       {(tieneFolio ? "ISNULL(CAST(v.Folio AS NVARCHAR(30)),'')" : "''")} AS Folio,
       v.Fecha                                                        AS Fecha,
       ISNULL(v.Total, 0)                                             AS Total,
       {(tieneCancelada ? "ISNULL(v.Cancelada, 0)" : "CAST(0 AS BIT)")}   AS Cancelada,
       ISNULL(c.Nombre, '')                                           AS Cliente
FROM dbo.Ventas v
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE v.IdVenta = @id", cnn, trx))
            {
                q.Parameters.AddWithValue("@id", idVenta);
                using var r = q.ExecuteReader();
                // If no sale matches the id, the defaults stay in place and the result describes a
                // document with customer 0 and total 0.
                if (r.Read())
                {
                    idCliente = Convert.ToInt32(r["IdCliente"]);
                    folio     = r["Folio"]?.ToString() ?? string.Empty;
                    if (r["Fecha"] != DBNull.Value) fecha = Convert.ToDateTime(r["Fecha"]);
                    total     = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
                    cancelada = r["Cancelada"] != DBNull.Value && Convert.ToBoolean(r["Cancelada"]);
                    cliente   = r["Cliente"]?.ToString() ?? string.Empty;
                }
            }

            // Facturas vigentes timbradas, canceladas y pendientes (sin UUID o con UUID PEND-).
            var (vigentes, canceladas, pendientes) = ContarFacturas(idVenta, cnn, trx);

            decimal neto = CesionFacturaService.NetoDeClienteEnDocumento(idVenta, idCliente, cnn, trx);
            decimal puntos = PuntosClientesService.NetoDeVenta(idVenta, idCliente, trx);
            // The balance is queried only for a real customer; a sale without a customer (id 0)
            // reports a balance of 0.
            decimal saldoPuntos = idCliente > 0 ? PuntosClientesService.ObtenerSaldo(idCliente, trx) : 0m;

            return new Contexto
            {
                Folio = folio,
                ClienteActual = cliente,
                Fecha = fecha,
                Total = total,
                Documento = new ReasignacionClientePlan.Documento
                {
                    Id = idVenta,
                    Tipo = ReasignacionClientePlan.TipoDocumento.Venta,
                    IdClienteActual = idCliente,
                    NetoDelClienteActual = neto,
                    FacturasTimbradasVigentes = vigentes,
                    FacturasTimbradasCanceladas = canceladas,
                    FacturasPendientes = pendientes,
                    Cancelado = cancelada,
                    PuntosDelDocumento = puntos,
                    PuntosSaldoActual = saldoPuntos,
                    PagadoConMonedero = PagoConMonedero(idVenta, cnn, trx)
                }
            };
        }

        /// <summary>
        /// Quote counterpart of LeerVenta. It reads only the header, because quotes have no
        /// invoices, debt or points in this flow. Folio, Fecha and Total are each optional columns,
        /// replaced by an empty string, NULL or 0 when missing.
        /// </summary>
        private static Contexto LeerCotizacion(int idCotizacion, SqlConnection cnn, SqlTransaction? trx = null)
        {
            int idCliente = 0;
            string folio = string.Empty, cliente = string.Empty;
            DateTime? fecha = null;
            decimal total = 0m;

            bool tieneFolio = Columna(cnn, "Cotizaciones", "Folio", trx);
            bool tieneTotal = Columna(cnn, "Cotizaciones", "Total", trx);
            bool tieneFecha = Columna(cnn, "Cotizaciones", "Fecha", trx);

            using (var q = new SqlCommand($@"
SELECT TOP 1 ISNULL(q.IdCliente, 0)                                   AS IdCliente,
       {(tieneFolio ? "ISNULL(CAST(q.Folio AS NVARCHAR(30)),'')" : "''")} AS Folio,
       {(tieneFecha ? "q.Fecha" : "CAST(NULL AS DATETIME)")}             AS Fecha,
       {(tieneTotal ? "ISNULL(q.Total, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS Total,
       ISNULL(c.Nombre, '')                                           AS Cliente
FROM dbo.Cotizaciones q
LEFT JOIN dbo.Clientes c ON c.IdCliente = q.IdCliente
WHERE q.IdCotizacion = @id", cnn, trx))
            {
                q.Parameters.AddWithValue("@id", idCotizacion);
                using var r = q.ExecuteReader();
                if (r.Read())
                {
                    idCliente = Convert.ToInt32(r["IdCliente"]);
                    folio     = r["Folio"]?.ToString() ?? string.Empty;
                    if (r["Fecha"] != DBNull.Value) fecha = Convert.ToDateTime(r["Fecha"]);
                    total     = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
                    cliente   = r["Cliente"]?.ToString() ?? string.Empty;
                }
            }

            return new Contexto
            {
                Folio = folio,
                ClienteActual = cliente,
                Fecha = fecha,
                Total = total,
                Documento = new ReasignacionClientePlan.Documento
                {
                    Id = idCotizacion,
                    Tipo = ReasignacionClientePlan.TipoDocumento.Cotizacion,
                    IdClienteActual = idCliente
                }
            };
        }

        /// <summary>
        /// Classifies the invoices linked to a sale by UUID. A non-empty UUID not starting with
        /// PEND- counts as stamped, split into vigente and cancelled by Cancelada. An empty or NULL
        /// UUID, or one starting with PEND-, counts as pending. Example: one stamped active
        /// invoice, one with UUID PEND-x and one with a NULL UUID give (1, 0, 2).
        /// </summary>
        private static (int Vigentes, int Canceladas, int Pendientes) ContarFacturas(
            int idVenta, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // FacturaVentaLiga decides how invoices are tied to a sale and builds that condition
            // for alias f and parameter @id. A null clause means no link can be expressed, so
            // every count is zero.
            string? clausula = FacturaVentaLiga.Clausula(FacturaVentaLiga.Detectar(cnn, trx), "f", "@id");
            if (clausula == null) return (0, 0, 0);

            // Without a Cancelada column every stamped invoice is treated as active and Canceladas
            // stays 0.
            string cancelada = Columna(cnn, "Facturas", "Cancelada", trx) ? "ISNULL(f.Cancelada, 0)" : "CAST(0 AS BIT)";

            using var q = new SqlCommand($@"
SELECT
    SUM(CASE WHEN ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%' AND {cancelada} = 0 THEN 1 ELSE 0 END) AS Vigentes,
    SUM(CASE WHEN ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%' AND {cancelada} = 1 THEN 1 ELSE 0 END) AS Canceladas,
    SUM(CASE WHEN ISNULL(f.UUID,'')  = '' OR  f.UUID LIKE 'PEND-%' THEN 1 ELSE 0 END)                           AS Pendientes
FROM dbo.Facturas f
WHERE {clausula}", cnn, trx);
            q.Parameters.AddWithValue("@id", idVenta);

            using var r = q.ExecuteReader();
            // SUM over zero matching rows still returns one row, but with NULLs; the DBNull checks
            // below turn those NULLs into 0.
            if (!r.Read()) return (0, 0, 0);

            return (r["Vigentes"] == DBNull.Value ? 0 : Convert.ToInt32(r["Vigentes"]),
                    r["Canceladas"] == DBNull.Value ? 0 : Convert.ToInt32(r["Canceladas"]),
                    r["Pendientes"] == DBNull.Value ? 0 : Convert.ToInt32(r["Pendientes"]));
        }

        /// <summary>
        /// Indica si parte del pago salio del monedero del cliente: un movimiento de
        /// consumo ligado a la venta.
        /// </summary>
        private static bool PagoConMonedero(int idVenta, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Without the wallet movements table the sale is treated as not paid from the wallet.
            if (!Tabla(cnn, "MovimientosMonedero", trx)) return false;
            using var q = new SqlCommand(
                "SELECT TOP 1 1 FROM dbo.MovimientosMonedero WHERE IdVenta = @id AND Concepto = @consumo", cnn, trx);
            q.Parameters.AddWithValue("@id", idVenta);
            q.Parameters.AddWithValue("@consumo", "Consumo");
            // ExecuteScalar returns null when no Consumo movement exists, which the ?? 0 maps to
            // false.
            return Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
        }

        // ------------------------------------------------------------------
        //  Aplicar
        // ------------------------------------------------------------------

        internal readonly struct Resultado
        {
            /// <summary>
            /// When the plan is refused, Aplicar returns Aplicado false with zero amounts and the
            /// impediment text in Detalle.
            /// </summary>
            public Resultado(bool aplicado, decimal saldoMovido, decimal puntosMovidos, string detalle)
            {
                Aplicado = aplicado;
                SaldoMovido = saldoMovido;
                PuntosMovidos = puntosMovidos;
                Detalle = detalle;
            }

            public bool Aplicado { get; }
            public decimal SaldoMovido { get; }
            public decimal PuntosMovidos { get; }
            public string Detalle { get; }
        }

        /// <summary>
        /// Runs the whole reassignment as one transaction and returns what it moved. The customer,
        /// cession, debtor mark and points steps depend only on the plan's flags and lists, so this
        /// method carries out the decisions rather than making them. motivo is appended to the
        /// cession notes and to the audit text when it is not blank.
        /// </summary>
        internal static Resultado Aplicar(ReasignacionClientePlan.TipoDocumento tipo,
                                          int idDocumento,
                                          int idClienteDestino,
                                          ReasignacionClientePlan.Alcance alcance,
                                          string motivo,
                                          int? idUsuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew("Aplicar");
            // Every read and write below is enlisted in this transaction, so the plan is built
            // from the same data that is then modified.
            using var trx = cnn.BeginTransaction();
            try
            {
                var ctx = tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion
                    ? LeerCotizacion(idDocumento, cnn, trx)
                    : LeerVenta(idDocumento, cnn, trx);

                bool destinoActivo = ClienteActivo(idClienteDestino, cnn, trx);
                var plan = ReasignacionClientePlan.Planear(ctx.Documento, idClienteDestino, alcance, destinoActivo);
                // A refused plan is rolled back explicitly before any write; the null-forgiving
                // access assumes Planear sets Impedimento whenever SePuede is false.
                if (!plan.SePuede)
                {
                    trx.Rollback();
                    return new Resultado(false, 0m, 0m,
                        ReasignacionClientePlan.Describir(plan.Impedimento!.Value));
                }

                // The previous customer is taken from the snapshot read before step 1. It is used
                // as the source of the points and as the former customer in the audit entry.
                int idClienteAnterior = ctx.Documento.IdClienteActual;

                // 1) El documento apunta al cliente nuevo. Si el plan lo indica tambien
                //    se cambia el RECEPTOR de las facturas pendientes, para que se
                //    timbren a nombre del cliente que ahora debe.
                if (plan.CambiaClienteDelDocumento)
                {
                    CambiarClienteDelDocumento(tipo, idDocumento, idClienteDestino, cnn, trx);

                    if (plan.ActualizaReceptorPendiente)
                        CambiarReceptorDeFacturasPendientes(idDocumento, idClienteDestino, cnn, trx);
                }

                // 2) Los asientos de la cesion: cada uno es un cargo o un abono en la
                //    cuenta del cliente correspondiente.
                foreach (var a in plan.Asientos)
                {
                    // Each entry goes to one of two accounts: OtrosCargos for a charge and
                    // OtrosAbonos for a credit, on the customer named by the entry itself.
                    string cuenta = a.EsCargo ? "OtrosCargos"
                                              : "OtrosAbonos";

                    MovimientosClientesService.RegistrarMovimiento(
                        a.IdCliente,
                        cuenta,
                        a.Monto,
                        tipo == ReasignacionClientePlan.TipoDocumento.Venta ? idDocumento : (int?)null,
                        null, null,
                        a.Referencia,
                        a.Observaciones + (string.IsNullOrWhiteSpace(motivo) ? string.Empty : " | " + motivo),
                        idUsuario, trx);
                }

                // 2b) En una venta con asientos se marca al cliente deudor en sus facturas.
                if (tipo == ReasignacionClientePlan.TipoDocumento.Venta && plan.Asientos.Count > 0)
                    MarcarDeudorEnFacturasDeLaVenta(idDocumento, idClienteDestino, cnn, trx);

                // 3) Puntos: salen de uno a otro en los dos servicios publicos.
                //    NO se crean puntos ni se borran.
                if (plan.PuntosAMover > 0m && idClienteAnterior > 0)
                {
                    string referencia = ReasignacionClientePlan.ReferenciaDe(tipo, idDocumento);
                    string obs = $"Reasignacion del documento {idDocumento}: los puntos pasan al cliente {idClienteDestino}";

                    PuntosClientesService.Ajustar(idClienteAnterior, -plan.PuntosAMover,
                        idDocumento, referencia, obs, idUsuario, trx);

                    PuntosClientesService.Ajustar(idClienteDestino, plan.PuntosAMover,
                        idDocumento, referencia,
                        $"Reasignacion del documento {idDocumento}: puntos que venian del cliente {idClienteAnterior}",
                        idUsuario, trx);
                }

                // 4) Bitacora.
                RegistrarBitacora(tipo, idDocumento, idClienteAnterior, idClienteDestino,
                                  alcance, plan, motivo, idUsuario, cnn, trx);

                // Nothing is committed until the points and the audit step have run; an exception
                // thrown before this line undoes every earlier write.
                trx.Commit();

                // The summary uses the N2 format. Example: SaldoAMover 1500 and PuntosAMover 0
                // give "se movieron $1,500.00 de cuenta por cobrar" under a culture that uses
                // comma grouping, with no points suffix.
                string saldoTxt = plan.SaldoAMover > 0m
                    ? $"se movieron ${plan.SaldoAMover:N2} de cuenta por cobrar" : "no habia saldo que mover";
                string puntosTxt = plan.PuntosAMover > 0m
                    ? $" y {plan.PuntosAMover:N2} puntos" : "";

                return new Resultado(true, plan.SaldoAMover, plan.PuntosAMover, saldoTxt + puntosTxt);
            }
            catch
            {
                // Rollback can itself throw, for example when the transaction was already
                // completed. That error is swallowed so that throw rethrows the original exception
                // with its stack trace.
                try { trx.Rollback(); } catch { /* ya estaba cerrada */ }
                throw;
            }
        }

        private static void CambiarClienteDelDocumento(ReasignacionClientePlan.TipoDocumento tipo,
                                                       int idDocumento, int idClienteDestino,
                                                       SqlConnection cnn, SqlTransaction trx)
        {
            // Any type other than Cotizacion updates the Ventas table, keyed by IdVenta. Only the
            // id values are parameters; the table and key names come from these two fixed choices.
            string tabla = tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion ? "Cotizaciones" : "Ventas";
            string clave = tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion ? "IdCotizacion" : "IdVenta";

            using var cmd = new SqlCommand(
                $"UPDATE dbo.[{tabla}] SET IdCliente = @cli WHERE [{clave}] = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@cli", idClienteDestino);
            cmd.Parameters.AddWithValue("@id", idDocumento);
            cmd.ExecuteNonQuery();
        }

        private static void CambiarReceptorDeFacturasPendientes(int idVenta, int idClienteDestino,
                                                                SqlConnection cnn, SqlTransaction trx)
        {
            // Uses the same sale-invoice link as ContarFacturas; with no link there is nothing to
            // update.
            string? clausula = FacturaVentaLiga.Clausula(FacturaVentaLiga.Detectar(cnn, trx), "f", "@id");
            if (clausula == null) return;

            using var cmd = new SqlCommand($@"
UPDATE f
SET f.IdCliente = @cli
FROM dbo.Facturas f
WHERE {clausula}
  AND (ISNULL(f.UUID,'') = '' OR f.UUID LIKE 'PEND-%')", cnn, trx);
            cmd.Parameters.AddWithValue("@cli", idClienteDestino);
            cmd.Parameters.AddWithValue("@id", idVenta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marca al cliente deudor en las facturas ligadas a la venta, si la tabla
        /// tiene la columna IdClienteDeudor.
        /// </summary>
        private static void MarcarDeudorEnFacturasDeLaVenta(int idVenta, int idClienteDeudor,
                                                            SqlConnection cnn, SqlTransaction trx)
        {
            // Unlike the receiver update, this marks every linked invoice, stamped ones included.
            // It does nothing for non-positive ids or when the column is missing.
            if (idVenta <= 0 || idClienteDeudor <= 0) return;
            if (!Columna(cnn, "Facturas", "IdClienteDeudor", trx)) return;

            string? clausula = FacturaVentaLiga.Clausula(FacturaVentaLiga.Detectar(cnn, trx), "f", "@id");
            if (clausula == null) return;

            using var cmd = new SqlCommand($@"
UPDATE f
SET f.IdClienteDeudor = @cli
FROM dbo.Facturas f
WHERE {clausula}", cnn, trx);
            cmd.Parameters.AddWithValue("@cli", idClienteDeudor);
            cmd.Parameters.AddWithValue("@id", idVenta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deja constancia del cambio con el cliente anterior, el destino, lo movido
        /// y el motivo escrito.
        /// </summary>
        private static void RegistrarBitacora(ReasignacionClientePlan.TipoDocumento tipo,
                                              int idDocumento, int idAnterior, int idDestino,
                                              ReasignacionClientePlan.Alcance alcance,
                                              ReasignacionClientePlan.Plan plan, string motivo,
                                              int? idUsuario, SqlConnection cnn, SqlTransaction trx)
        {
            // The wording depends only on the scope: SoloCobranza is recorded as a collection
            // cession and any other scope as a customer change.
            string queMovio = alcance == ReasignacionClientePlan.Alcance.SoloCobranza ? "Cesion de cobranza" : "Cambio de cliente";
            string documento = tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion ? "Cotizacion" : "Venta";

            string texto = $"{queMovio}. Saldo movido ${plan.SaldoAMover:N2}, puntos {plan.PuntosAMover:N2}."
                         + (string.IsNullOrWhiteSpace(motivo) ? string.Empty : " Motivo: " + motivo);

            // This is the only failure Aplicar tolerates. The exception is caught here, so it
            // never reaches Aplicar's catch and never rolls the reassignment back; the full text
            // goes to the warning log instead.
            try
            {
                IxriZo.Helpers.AuditLogService.ReasignacionCliente(
                    documento, idDocumento, idAnterior, idDestino, texto);
            }
            catch (Exception ex)
            {
                // Un fallo de la bitacora no revierte el cambio: queda el aviso en el log.
                AppLogger.Warn($"[ReasignacionCliente] no se pudo escribir la bitacora: {ex.Message}. {texto}");
            }
        }

        // ------------------------------------------------------------------
        //  Helpers de esquema, con la MISMA conexion y transaccion
        // ------------------------------------------------------------------

        private static bool ClienteActivo(int idCliente, SqlConnection cnn, SqlTransaction trx)
        {
            // Ids of 0 or less are never active, so the plan receives false for a missing
            // destination. The probe below passes trx because, in SqlClient, a command on a
            // connection with a pending local transaction must carry that transaction.
            if (idCliente <= 0) return false;
            // When Clientes has no Activo column, every customer counts as active.
            if (!Columna(cnn, "Clientes", "Activo", trx)) return true;

            using var q = new SqlCommand(
                "SELECT TOP 1 CASE WHEN ISNULL(Activo, 1) = 1 THEN 1 ELSE 0 END FROM dbo.Clientes WHERE IdCliente = @id",
                cnn, trx);
            q.Parameters.AddWithValue("@id", idCliente);
            object? o = q.ExecuteScalar();
            // A NULL Activo counts as active through the ISNULL. A customer id with no row makes
            // ExecuteScalar return null, which counts as inactive.
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }

        private static bool Tabla(SqlConnection cnn, string tabla, SqlTransaction? trx = null)
        {
            // OBJECT_ID with type 'U' detects only user tables in the dbo schema, because the name
            // is prefixed with dbo.
            using var q = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            q.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Columna(SqlConnection cnn, string tabla, string columna, SqlTransaction? trx = null)
        {
            // COL_LENGTH returns NULL both when the column is missing and when the table itself is
            // missing, so a missing table also reports false.
            using var q = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            q.Parameters.AddWithValue("@t", "dbo." + tabla);
            q.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
        }
    }
}
