/*
 * Finds payment complements (PagosCFDI rows) that are stamped but never credited to the customer's
 * balance, and credits them through the same step the live stamping flow uses. Before each query,
 * the code checks which tables and columns exist using Tabla and Columna, then builds the SQL to
 * match. Diagnosticar returns the candidate list, and Reparar processes that list one item at a
 * time. ContarFueraDeAlcance separately counts and sums the unstamped complements that this
 * process leaves out.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Reparador de los complementos de pago que se TIMBRARON pero nunca se
    /// abonaron al saldo del cliente.
    ///
    /// Itera los PagosCFDI timbrados sin MovimientosClientes y les corre el
    /// MISMO paso que usa el timbrado de hoy, así que la conducta es idéntica.
    /// </summary>
    internal static class ComplementoAbonoReparador
    {
        /// <summary>
        /// One row read by Diagnosticar; each property comes from the column of the same name.
        /// </summary>
        internal sealed class ComplementoSinAbono
        {
            public int IdPagoCFDI { get; init; }
            public string Serie { get; init; } = string.Empty;
            public string Folio { get; init; } = string.Empty;
            public DateTime? FechaPago { get; init; }
            /// <summary>
            /// Taken from the invoice's debtor when that is nonzero, otherwise from the invoice's
            /// client. It is 0 when no invoice matches the LEFT JOIN, which makes SinCliente true.
            /// </summary>
            public int IdCliente { get; init; }
            public string Cliente { get; init; } = string.Empty;
            /// <summary>
            /// The query rounds the amount to two decimals with DECIMAL(18,2); a null amount reads
            /// as 0.
            /// </summary>
            public decimal Monto { get; init; }
            public string Uuid { get; init; } = string.Empty;
            /// <summary>
            /// Number of PagosCFDIDetalle rows for this payment; 0 when that table does not exist.
            /// </summary>
            public int Facturas { get; init; }

            /// <summary>
            /// El complemento no trae cliente.
            /// </summary>
            public bool SinCliente => IdCliente <= 0;

            /// <summary>
            /// Por qué NO se puede aplicar — para que el botón no prometa algo
            /// que no va a pasar. Cadena vacía si sí se puede.
            /// </summary>
            public string NoSePuede => SinCliente
                ? "la factura que ampara este complemento no tiene CLIENTE capturado, y el abono no se puede atribuir a nadie. Corrija el cliente en la factura y vuelva a buscar."
                : string.Empty;

            /// <summary>
            /// <c>false</c> = no arranca nada.
            /// </summary>
            public bool SePuedeAplicar => !SinCliente;

            /// <summary>Serie+Folio del CFDI de pago, como se le muestra al usuario.</summary>
            public string Comprobante => string.IsNullOrWhiteSpace(Serie)
                ? Folio
                : Serie + Folio;
        }

        /// <summary>
        /// Reparados and Fallidos together count the items Reparar attempted. Null items and items
        /// with a non-positive id appear in neither count.
        /// </summary>
        internal sealed class ResultadoReparacion
        {
            public int Reparados { get; set; }
            public int Fallidos { get; set; }
            /// <summary>
            /// Adds only the totals of successful credits.
            /// </summary>
            public decimal TotalAbonado { get; set; }
            public List<string> Mensajes { get; } = new List<string>();
        }

        internal sealed class FueraDeAlcance
        {
            public int SinTimbrar { get; set; }
            public decimal ImporteSinTimbrar { get; set; }
        }

        /// <summary>
        /// Cuenta los complementos que quedan <b>fuera</b> del rescate porque
        /// aún no están timbrados (sin UUID o con UUID pendiente).
        /// </summary>
        public static FueraDeAlcance ContarFueraDeAlcance()
        {
            // Stays at zero when the table is missing or the query fails.
            var r = new FueraDeAlcance();
            // Errors are logged at debug level and swallowed, so the caller cannot tell a failure
            // from an empty result.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (!Tabla(cnn, "PagosCFDI")) return r;

                // The cancelled filter is added only when the column exists; a NULL Cancelada
                // counts as active.
                bool cancelada = Columna(cnn, "PagosCFDI", "Cancelada");
                string activa = cancelada ? " AND ISNULL(p.Cancelada, 0) = 0" : string.Empty;

                // Unstamped means the UUID is null, empty or starts with 'PEND-'. This is the
                // exact complement of the stamped filter in Diagnosticar.
                using var cmd = new SqlCommand(@"
SELECT COUNT(1), ISNULL(SUM(CONVERT(DECIMAL(18,2), ISNULL(p.Monto,0))), 0)
FROM dbo.PagosCFDI p
WHERE (ISNULL(p.UUID,'') = '' OR p.UUID LIKE 'PEND-%')" + activa, cnn)
                { CommandTimeout = 60 };

                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    // COUNT never returns NULL, but SUM over an empty set does; the ISNULL in the
                    // query and the guard here both cover that case.
                    r.SinTimbrar = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd[0]);
                    r.ImporteSinTimbrar = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd[1]);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ComplementoAbonoReparador.ContarFueraDeAlcance] " + ex.Message);
            }
            return r;
        }

        /// <summary>Cuenta y lista los complementos timbrados sin abono.</summary>
        public static List<ComplementoSinAbono> Diagnosticar()
        {
            var res = new List<ComplementoSinAbono>();
            // Unlike ContarFueraDeAlcance, this method has no try, so connection and query errors
            // reach the caller.
            using var cnn = SqlConnectionFactory.OpenNew();

            // Both tables are needed to compare payments with movements; if either is missing, the
            // list is empty.
            if (!Tabla(cnn, "PagosCFDI") || !Tabla(cnn, "MovimientosClientes")) return res;

            bool tieneSerie = Columna(cnn, "PagosCFDI", "Serie");
            bool tieneFolio = Columna(cnn, "PagosCFDI", "Folio");
            bool idPagoMov  = Columna(cnn, "MovimientosClientes", "IdPago");
            bool conceptoOk = Columna(cnn, "MovimientosClientes", "Concepto");
            bool tienePagosDet = Tabla(cnn, "PagosCFDIDetalle");
            // COL_LENGTH also returns NULL when the Clientes table is missing, so the client join
            // is simply left out.
            bool tieneNombre = Columna(cnn, "Clientes", "Nombre");

            string canceladaMov = Columna(cnn, "PagosCFDI", "Cancelada") ? "\n  AND ISNULL(p.Cancelada, 0) = 0" : string.Empty;
            string selSerie = tieneSerie ? "ISNULL(p.Serie,'')" : "''";
            string selFolio = tieneFolio ? "ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')" : "''";
            // The Referencia text expected on the movement is the trimmed Folio, or 'CP-' plus the
            // id when the folio is blank. For example, folio ' 123 ' gives '123', and a null folio
            // with IdPagoCFDI 45 gives 'CP-45'.
            string refTipica = tieneFolio
                ? "ISNULL(NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(30), p.Folio))),''), CONCAT('CP-', p.IdPagoCFDI))"
                : "CONCAT('CP-', p.IdPagoCFDI)";
            // The concept and active filters go into both existence checks. Inactive movements do
            // not count as a credit, and a NULL Activo counts as active.
            string conceptoCond = conceptoOk ? " AND ISNULL(m.Concepto,'') = 'ComplementoPago'" : string.Empty;
            string activaMov = Columna(cnn, "MovimientosClientes", "Activo") ? " AND ISNULL(m.Activo, 1) = 1" : string.Empty;

            // Un PagosCFDI ligado directo a su movimiento se encuentra por
            // IdPago sin importar la referencia. Los demás solo se pueden
            // reconocer por el texto de la Referencia con que se capturaron.
            string enMov = idPagoMov
                ? $"EXISTS (SELECT 1 FROM dbo.MovimientosClientes m WHERE ISNULL(m.IdPago,0) = p.IdPagoCFDI{conceptoCond}{activaMov})"
                : "0 = 1";

            // El cliente es el deudor de la factura si lo hay; si no, el
            // cliente de la factura.
            string fIdCliente = Columna(cnn, "Facturas", "IdClienteDeudor")
                ? "COALESCE(NULLIF(f.IdClienteDeudor, 0), f.IdCliente, 0)"
                : "ISNULL(f.IdCliente, 0)";

            // A stamped, non-cancelled complement is listed only if neither check finds a
            // movement: none by IdPago, and none for the same client with the expected reference.
            using var cmd = new SqlCommand($@"
SELECT p.IdPagoCFDI,
       {selSerie} AS Serie,
       {selFolio} AS Folio,
       p.FechaPago,
       {fIdCliente} AS IdCliente,
       {(tieneNombre ? "ISNULL(c.Nombre,'')" : "''")} AS Cliente,
       CONVERT(DECIMAL(18,2), ISNULL(p.Monto,0)) AS Monto,
       ISNULL(p.UUID,'') AS Uuid,
       {(tienePagosDet ? "(SELECT COUNT(*) FROM dbo.PagosCFDIDetalle d WHERE d.IdPagoCFDI = p.IdPagoCFDI)" : "0")} AS Facturas
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
{(tieneNombre ? $"LEFT JOIN dbo.Clientes c ON c.IdCliente = {fIdCliente}" : string.Empty)}
WHERE ISNULL(p.UUID,'') <> ''
  AND p.UUID NOT LIKE 'PEND-%'{canceladaMov}
  AND NOT ({enMov})
  AND NOT EXISTS (
        SELECT 1 FROM dbo.MovimientosClientes m
        WHERE m.IdCliente = {fIdCliente}
          AND ISNULL(m.Referencia,'') = {refTipica}{conceptoCond}{activaMov})
ORDER BY p.IdPagoCFDI", cnn)
            { CommandTimeout = 120 };

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Text columns come back as '' instead of NULL, because the SELECT wraps them in
                // ISNULL.
                res.Add(new ComplementoSinAbono
                {
                    IdPagoCFDI = Convert.ToInt32(rd["IdPagoCFDI"]),
                    Serie = rd["Serie"]?.ToString() ?? string.Empty,
                    Folio = rd["Folio"]?.ToString() ?? string.Empty,
                    FechaPago = rd["FechaPago"] == DBNull.Value
                        ? (DateTime?)null : Convert.ToDateTime(rd["FechaPago"]),
                    IdCliente = Convert.ToInt32(rd["IdCliente"]),
                    Cliente = rd["Cliente"]?.ToString() ?? string.Empty,
                    Monto = rd["Monto"] == DBNull.Value
                        ? 0m : Convert.ToDecimal(rd["Monto"]),
                    Uuid = rd["Uuid"]?.ToString() ?? string.Empty,
                    Facturas = rd["Facturas"] == DBNull.Value
                        ? 0 : Convert.ToInt32(rd["Facturas"])
                });
            }
            return res;
        }

        /// <summary>
        /// Entra cada complemento por el mismo camino que el timbrado de hoy
        /// y reporta lo que se abonó y lo que no.
        /// </summary>
        public static ResultadoReparacion Reparar(IEnumerable<ComplementoSinAbono> complementos)
        {
            var r = new ResultadoReparacion();
            // A null list returns an empty result with zero counts.
            if (complementos == null) return r;

            foreach (var c in complementos)
            {
                // Items that cannot be identified are skipped without any message.
                if (c == null || c.IdPagoCFDI <= 0) continue;
                // Each item has its own try, so one failure does not stop the others.
                try
                {
                    // The result carries the number of credits (Abonos), the amount credited
                    // (Total) and a text detail that goes into the message.
                    var ab = IxriZo.CFDI.CfdiService.AplicarComplementoEnCobranza(c.IdPagoCFDI);

                    // Zero credits counts as a failure even when no exception was thrown.
                    if (ab.Abonos > 0)
                    {
                        r.Reparados++;
                        r.TotalAbonado += ab.Total;
                        r.Mensajes.Add($"Complemento {c.Comprobante}: {ab.Detalle}.");
                        AppLogger.Info(
                            $"[ComplementoAbonoReparador] Complemento {c.IdPagoCFDI} " +
                            $"({c.Comprobante}) reparado: {ab.Detalle}.");
                    }
                    else
                    {
                        r.Fallidos++;
                        r.Mensajes.Add($"Complemento {c.Comprobante}: SIN abonar — {ab.Detalle}.");
                        AppLogger.Warn(
                            $"[ComplementoAbonoReparador] Complemento {c.IdPagoCFDI} " +
                            $"({c.Comprobante}) no se pudo abonar: {ab.Detalle}.");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions count as failures, and the message records the exception text.
                    r.Fallidos++;
                    r.Mensajes.Add($"Complemento {c.Comprobante}: ERROR — {ex.Message}");
                    AppLogger.Error(
                        $"[ComplementoAbonoReparador] Falló la reparación del " +
                        $"complemento {c.IdPagoCFDI}.", ex);
                }
            }
            return r;
        }

        /// <summary>
        /// Returns true only for a user table in the dbo schema, because OBJECT_ID uses type 'U'.
        /// The name is passed as a parameter.
        /// </summary>
        private static bool Tabla(SqlConnection cnn, string tabla)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            // A null scalar counts as 0, so the table is reported as absent.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// read as false.
        /// </summary>
        private static bool Columna(SqlConnection cnn, string tabla, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
