/*
 * Posts journal entries for refunds of customer credit balances, and for cancellations of those
 * refunds, within a date range. DevolucionesSaldoFavor reads candidate movements from a query
 * built after probing the schema, and keeps the rows whose concept and reference mark them as a
 * refund or a cancellation. It processes refunds before cancellations, so a cancellation can find
 * its refund in the set of posted ones. Each candidate is recorded in the Resultado as omitted or
 * failed, or its plan is passed to RegistrarGrupo. FijarMetodoPuntos separately checks the points
 * table and calls FijarSiFalta for years that have points activity.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    // DEVOLUCIONES DE SALDO A FAVOR CONTRA LA CUENTA DE CLIENTE.
    private static void DevolucionesSaldoFavor(DateTime desde, DateTime hasta, bool escribir, Resultado r, RazonSocialDeDocumentos rc)
    {
        // Every command in the method runs on this one connection, and the finally block disposes
        // it even on an early return.
        var cnn = SqlConnectionFactory.OpenNew();
        try
        {
            string sql = ContabilizacionAutomaticaSql.DevolucionesSaldoFavor(SondearCobros(cnn));
            // An empty query string ends the run silently, with no result rows added.
            if (sql.Length == 0) return;
            // R pairs the movement's cash register id with Ya, the flag that marks the movement as
            // already posted.
            var candidatos = new List<(long IdMov, string Cliente, DateTime Fecha, decimal Monto, int? IdFormaPago, long? IdMovCancelado, int? IdTienda, (int? IdCaja, bool Ya) R)>();
            using (var cmd = new SqlCommand(sql, cnn))
            {
                Rango(cmd, desde, hasta);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        string concepto = rd["Concepto"]?.ToString() ?? "";
                        string referencia = rd["Referencia"]?.ToString() ?? "";
                        // A non-null value is the id of the earlier refund that this row cancels,
                        // so the row is kept even when EsDevolucion would reject it.
                        long? aCancelado = PolizaDevolucionSaldoPlan.DevolucionQueCancela(concepto, referencia);
                        bool esCancelacion = aCancelado.HasValue;
                        if (!esCancelacion && !PolizaDevolucionSaldoPlan.EsDevolucion(concepto, referencia)) continue;
                        // The amount is stored as its absolute value, so a source of -250.00 and
                        // one of 250.00 both become 250.00.
                        candidatos.Add((
                            Convert.ToInt64(rd["IdMov"]),
                            rd["Cliente"]?.ToString() ?? "",
                            Convert.ToDateTime(rd["Fecha"]),
                            Math.Abs(Convert.ToDecimal(rd["Monto"])),
                            Int(rd["IdFormaPago"]),
                            aCancelado,
                            Int(rd["IdTienda"]),
                            (Int(rd["IdCaja"]), Convert.ToBoolean(rd["Ya"]))));
                    }
            }
            if (candidatos.Count == 0) return;

            // El diario de la devolución original, para no asentar dos veces la misma.
            var asentadas = new HashSet<long>();
            // This reads current (Vigente = 1) refund documents with no date filter, so a
            // cancellation is accepted when its refund was posted in an earlier run.
            using (var diaroOriginal = new SqlCommand(@"
SELECT pd.IdDocumento AS IdMov
  FROM dbo.PolizaDocumentos pd
 WHERE pd.TipoDocumento = N'DevolucionSaldoCliente' AND pd.Vigente = 1", cnn))
            using (var od = diaroOriginal.ExecuteReader())
                while (od.Read()) asentadas.Add(Convert.ToInt64(od["IdMov"]));

            // ToDictionary throws if the payment form catalog repeats an id.
            var flag = FormasPagoFlags.Catalogo().ToDictionary(f => f.Id, f => f);
            var cuentasBancarias = PolizaPeriodoService.CuentasBancariasContables(cnn);
            // Both readers are later called with the movement's year to get that year's points and
            // redemption settings.
            var puntos = ContabilidadPuntosConfig.Lector();
            var canje = ContabilidadPuntosConfig.LectorCanje();
            // CuentasIngresosDe fills this cache, and it is shared by all candidates so repeated
            // lookups are avoided.
            var cache = new Dictionary<int, (CuentasIngresos, string)>();

            // false sorts before true, so refunds come first, then each group by date and id; a
            // cancellation in the same batch then sees its refund already added to asentadas.
            foreach (var d in candidatos.OrderBy(x => x.IdMovCancelado.HasValue).ThenBy(x => x.Fecha).ThenBy(x => x.IdMov))
            {
                bool esCancelacion = d.IdMovCancelado.HasValue;
                string tipo = esCancelacion ? "CancelacionDevolucionSaldo" : "DevolucionSaldoCliente";
                string origen = esCancelacion ? PolizaDevolucionSaldoPlan.FolioCancelacion(d.IdMov) : PolizaDevolucionSaldoPlan.Folio(d.IdMov);
                // An id above int.MaxValue gives null here, and that row is omitted further down
                // once it has a plan.
                int? aPoliza = d.IdMov <= int.MaxValue ? (int)d.IdMov : null;

                // DEVOLUCIÓN YA ASENTADA: no se copia.
                if (d.R.Ya)
                {
                    // An already posted refund still counts as being in the book for the
                    // cancellations that follow it.
                    if (!esCancelacion) asentadas.Add(d.IdMov);
                    r.Renglones.Add(new RenglonLote(tipo, aPoliza, origen, d.Fecha.Date, d.Monto, ResultadoRenglon.Omitido, "Ya está contabilizada.", null, 1, d.IdTienda));
                    continue;
                }
                // Es cancelación de una devolución que no está asentada (anterior al inicio del libro,
                // o capturada a mano): no se genera.
                if (esCancelacion && !asentadas.Contains(d.IdMovCancelado!.Value))
                {
                    // This is marked Fallido rather than Omitido, because the cancellation needs
                    // its refund to be posted first.
                    r.Renglones.Add(new RenglonLote(tipo, aPoliza, origen, d.Fecha.Date, d.Monto, ResultadoRenglon.Fallido,
                        $"Cancela la devolución {PolizaDevolucionSaldoPlan.Folio(d.IdMovCancelado.Value)}, que no está en el libro (anterior a la fecha de inicio, o se capturó a mano): la cancelación tampoco se asienta sola.", null, 1, d.IdTienda));
                    continue;
                }

                // A DÓNDE SALIÓ EL DINERO, según la forma de pago del movimiento.
                Cobro? salida = null;
                // Without a payment form, or when DestinoDe gives no destination, salida stays
                // null and Construir gets no money outflow.
                if (d.IdFormaPago is int fp)
                {
                    var (destino, permiteMonedero, nombre, origenCuenta, hint) = DestinoDe(fp, flag, cuentasBancarias, puntos(d.Fecha.Year));
                    if (destino is { } de) salida = new Cobro(de, d.Monto, nombre, origenCuenta, hint);
                }

                // CANJE PARCIAL: si aplica, se resuelve a mano.
                string? sinCanje = MotivoCanjeParcial(salida?.Destino, canje(d.Fecha.Year));
                // A non-null reason from MotivoCanjeParcial means the row is omitted, with that
                // reason as its message.
                if (sinCanje != null)
                {
                    r.Renglones.Add(new RenglonLote(tipo, aPoliza, origen, d.Fecha.Date, d.Monto, ResultadoRenglon.Omitido, sinCanje, null, 1, d.IdTienda));
                    continue;
                }

                // The legal entity is resolved from the register, store and date; Avisar adds any
                // warning before the check, so warnings are recorded even when the row goes on.
                var rzD = rc.Rs.DeDocumento(d.R.IdCaja, null, d.IdTienda, d.Fecha);
                RazonSocialDeDocumentos.Avisar(r.Avisos, rzD);
                if (!rzD.Resuelta)
                {
                    r.Renglones.Add(new RenglonLote(tipo, aPoliza, origen, d.Fecha.Date, d.Monto, ResultadoRenglon.Omitido, rzD.Error, null, 1, d.IdTienda));
                    continue;
                }

                var (cuentasVenta, razonVenta) = CuentasIngresosDe(d.IdTienda, r, cnn, cache);
                var plan = PolizaDevolucionSaldoPlan.Construir(
                    new DevolucionSaldoContable(d.IdMov, d.Fecha, d.Monto, esCancelacion, salida, d.IdTienda, d.R.IdCaja),
                    cuentasVenta, razonVenta);

                // Sin plan, o un número de movimiento fuera de int: se avisa y no se asienta.
                if (!plan.Emite || aPoliza is not int porNumero)
                {
                    // When both problems apply, the plan's own reason is the one reported.
                    r.Renglones.Add(new RenglonLote(tipo, aPoliza, origen, d.Fecha.Date, d.Monto, ResultadoRenglon.Omitido,
                        !plan.Emite ? plan.Motivo : "El número del movimiento no cabe en el libro de pólizas; capture su póliza a mano.", null, 1, d.IdTienda));
                    continue;
                }

                // The concept joins the refund text (naming the cancelled folio on cancellations),
                // the client when one is known, the date as dd/MM/yyyy, and the entity text from
                // EnConcepto.
                string concepto = (esCancelacion ? $"Cancelación de la devolución de saldo a favor {PolizaDevolucionSaldoPlan.Folio(d.IdMovCancelado!.Value)}" : "Devolución de saldo a favor")
                    + (d.Cliente.Length > 0 ? $" a {d.Cliente}" : "")
                    + $" ({d.Fecha:dd/MM/yyyy})"
                    + rc.EnConcepto(rzD.IdRazonSocial, d.Fecha);

                // One document row: the movement number, its folio, the total of the entries and
                // the serialized entries.
                var docDev = new List<(int, string, decimal, string)> { (porNumero, origen, ContabilizacionAutomatica.Importe(plan.Partidas),
                    ContabilizacionAutomatica.Serializar(plan.Partidas)) };
                // A cancellation is posted as a Diario entry and a refund as an Egreso, with a
                // folio suffixed by legal entity; no follow-up work is passed in the callback.
                RegistrarGrupo(r, escribir, tipo, "Clientes",
                    esCancelacion ? "CancelacionDevolucionSaldo" : "DevolucionSaldoCliente",
                    esCancelacion ? TipoPoliza.Diario : TipoPoliza.Egreso,
                    origen + rc.Sufijo(rzD.IdRazonSocial, d.Fecha), concepto, plan.Partidas, d.Fecha.Date, d.IdTienda, docDev,
                    () => { }, rzD.IdRazonSocial);
                // The refund is added even when escribir is false, so a preview judges later
                // cancellations the same way a real run would.
                if (!esCancelacion) asentadas.Add(d.IdMov);
            }
        }
        finally { cnn.Dispose(); }
    }

    private static void FijarMetodoPuntos(DateTime desde, DateTime hasta)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Only the first column, PC, is read; the method returns when the points table or any of
        // its three required columns is missing.
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.PuntosClientes','U') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','IdPuntoCliente') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','Referencia') IS NOT NULL THEN 1 ELSE 0 END AS PC,
       CASE WHEN COL_LENGTH('dbo.PuntosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END AS C", cnn))
        using (var rd = cmd.ExecuteReader())
            if (!rd.Read() || rd.GetInt32(0) != 1) return;
        // One query per year. With a range from 2022 to 2024, @anio takes 2022, 2023 and 2024, and
        // each query looks from January 1 of that year up to hasta.
        for (int a = desde.Year; a <= hasta.Year; a++)
        {
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.PuntosClientes
                          WHERE Fecha >= DATEFROMPARTS(@anio, 1, 1) AND CAST(Fecha AS DATE) <= @hasta) THEN 1 ELSE 0 END", cnn);
            cmd.Parameters.Add("@anio", SqlDbType.Int).Value = a;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
            // A null scalar counts as 0, so FijarSiFalta is called only for years where matching
            // points rows exist.
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) ContabilidadPuntosConfig.FijarSiFalta(a);
        }
    }
}
