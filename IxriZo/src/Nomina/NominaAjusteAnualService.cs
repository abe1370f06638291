/*
 * Computes an employee's annual ISR adjustment for one tax year and applies it to payroll
 * receipts. ObtenerAcumuladosEjercicio totals the year's perceptions, taxable amounts and withheld
 * ISR (deduction concepts with SAT code 002). Calcular feeds those totals and the ANUAL tariff and
 * subsidy tables into the core calculation, then inserts one adjustment row whose pending balance
 * is the absolute difference. AplicarARecibo later uses that balance on one receipt in a single
 * transaction, changing its ISR deduction line and logging the application. Listar reads stored
 * rows back as Ajuste objects, and AplicarARecibo needs an IdAjuste that Calcular returned.
 */
namespace IxriZo.Nomina;

/// <summary>
/// Ajuste anual (Art. 97 LISR). Acumula el ejercicio fiscal desde <c>NominaRecibos</c>,
/// calcula el ISR anual con tarifa/subsidio anual y deja un <see cref="Ajuste"/> para
/// aplicar en un recibo de nómina del empleado.
/// El cálculo de montos es **pura función** en <c>IxriZo.Core.Nomina.AjusteAnualCalculo</c>.
/// </summary>
public static class NominaAjusteAnualService
{
    /// <summary>Periodicidad anual en las tablas ISR/Subsidio (reutilizadas).</summary>
    public const string PeriodicidadAnual = "ANUAL";

    /// <summary>Acumula percepciones y ISR retenido del empleado en el ejercicio.</summary>
    public static (decimal TotalPercepciones, decimal TotalGravado, decimal IsrRetenido)
        ObtenerAcumuladosEjercicio(int idEmpleado, int ejercicio)
    {
        // The three queries share this connection and filter by YEAR of the period's FechaPago, so
        // a receipt counts toward the year it was paid in, whatever dates the period covers.
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

        // 1) Total de percepciones percibidas en el ejercicio.
        decimal totalPercepciones;
        // ISNULL turns an empty year into 0, so Convert.ToDecimal never receives DBNull when the
        // employee has no receipts.
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT ISNULL(SUM(r.TotalPercepciones), 0)
                FROM dbo.NominaRecibos r JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdEmpleado=@e AND YEAR(p.FechaPago)=@a", cnn))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            totalPercepciones = Convert.ToDecimal(cmd.ExecuteScalar());
        }

        // 2) Importe gravado de los conceptos percepción del ejercicio.
        decimal totalGravado;
        // Only lines whose concept has EsPercepcion=1 are summed, and only their ImporteGravado
        // part, so exempt portions stay out of the taxable base.
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT ISNULL(SUM(d.ImporteGravado), 0)
                FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                JOIN dbo.NominaRecibos r ON r.IdRecibo = d.IdRecibo
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdEmpleado=@e AND YEAR(p.FechaPago)=@a AND c.EsPercepcion=1", cnn))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            totalGravado = Convert.ToDecimal(cmd.ExecuteScalar());
        }

        // 3) ISR retenido = suma de deducciones con clave SAT "002" (ISR) del ejercicio.
        decimal isrRetenido;
        // AplicarARecibo edits this same 002 deduction line, so any adjustment it applies is
        // counted here for the year of the receipt it was applied to.
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT ISNULL(SUM(d.Importe), 0)
                FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                JOIN dbo.NominaRecibos r ON r.IdRecibo = d.IdRecibo
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdEmpleado=@e AND YEAR(p.FechaPago)=@a AND c.EsPercepcion=0 AND c.IdTipoDeduccionSat=N'002'", cnn))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            isrRetenido = Convert.ToDecimal(cmd.ExecuteScalar());
        }

        return (totalPercepciones, totalGravado, isrRetenido);
    }

    /// <summary>
    /// Calcula y graba el ajuste anual del empleado para el ejercicio.
    /// Si el empleado no aplica al cálculo anual, inserta un ajuste
    /// neutro para que el reporte quede completo. Devuelve el IdAjuste.
    /// </summary>
    public static int Calcular(int idEmpleado, int ejercicio, bool comunicoDeclaracionPropia)
    {
        // The lookup passes soloActivos: true and throws when the id is not in the returned list.
        var empleado = EmpleadosService.Listar(soloActivos: true)
            .Find(e => e.IdEmpleado == idEmpleado)
            ?? throw new InvalidOperationException("Empleado no encontrado.");

        var (totalPercepciones, totalGravado, isrRetenido) = ObtenerAcumuladosEjercicio(idEmpleado, ejercicio);
        // Whether the annual calculation applies depends only on hire date, termination date,
        // year, total perceptions and the declaration flag. Taxable and withheld totals are not
        // passed in.
        bool aplica = IxriZo.Core.Nomina.AjusteAnualCalculo.AplicaCalculoAnual(
            empleado.FechaIngreso, empleado.FechaBaja, ejercicio, totalPercepciones, comunicoDeclaracionPropia);

        // Both stay 0 when the employee does not qualify, so the neutral row gets Diferencia 0 and
        // a pending balance of 0, and AplicarARecibo returns 0 for it at once.
        decimal isrAnualCausado = 0m, diferencia = 0m;
        if (aplica)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Tables are matched by Vigencia, which is the year as its plain decimal string,
            // together with periodicity ANUAL.
            var tarifa = CargarTarifaAnual(cnn, ejercicio.ToString());
            var subsidio = CargarSubsidioAnual(cnn, ejercicio.ToString());
            // Only the tariff must exist. An empty subsidy list is passed through to the
            // calculation unchanged.
            if (tarifa.Count == 0)
                throw new InvalidOperationException(
                    $"No hay tarifa ANUAL de ISR capturada para {ejercicio} (Nóminas → Tablas fiscales, periodicidad \"{PeriodicidadAnual}\").");

            var res = IxriZo.Core.Nomina.AjusteAnualCalculo.Calcular(totalGravado, isrRetenido, tarifa, subsidio);
            isrAnualCausado = res.IsrAnualCausado;
            diferencia = res.Diferencia;
        }

        // A fresh connection is opened because the one from the if block is disposed when that
        // block ends. OUTPUT INSERTED.IdAjuste lets ExecuteScalar return the new key.
        using var cnn2 = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var ins = new Microsoft.Data.SqlClient.SqlCommand(@"
                INSERT INTO dbo.NominaAjustesAnuales
                    (IdEmpleado, Ejercicio, AplicaCalculoAnual, ComunicoDeclaracionPropia, TotalGravado, IsrRetenidoAcumulado, IsrAnualCausado, Diferencia, SaldoPendienteAplicar)
                OUTPUT INSERTED.IdAjuste
                VALUES (@e, @a, @ap, @c, @tg, @ir, @ic, @d, @sp)", cnn2);
        ins.Parameters.AddWithValue("@e", idEmpleado);
        ins.Parameters.AddWithValue("@a", ejercicio);
        ins.Parameters.AddWithValue("@ap", aplica);
        ins.Parameters.AddWithValue("@c", comunicoDeclaracionPropia);
        ins.Parameters.AddWithValue("@tg", totalGravado);
        ins.Parameters.AddWithValue("@ir", isrRetenido);
        ins.Parameters.AddWithValue("@ic", isrAnualCausado);
        ins.Parameters.AddWithValue("@d", diferencia);
        // The balance is stored without sign, and AplicarARecibo reads the sign from Diferencia.
        // For example, Diferencia -1,500 stores a balance of 1,500 that is treated as a refund.
        ins.Parameters.AddWithValue("@sp", Math.Abs(diferencia));
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    /// <summary>
    /// Returns every stored adjustment, or only one employee's when idEmpleado is given, newest
    /// year first and then by name.
    /// </summary>
    public static List<Ajuste> Listar(int? idEmpleado = null)
    {
        var lista = new List<Ajuste>();
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        // ISNULL on Apellidos keeps the concatenated name from becoming NULL. The WHERE clause and
        // its @e parameter are added only together.
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT a.IdAjuste, a.IdEmpleado, e.Nombre + ' ' + ISNULL(e.Apellidos,'') AS EmpleadoNombre,
                       a.Ejercicio, a.AplicaCalculoAnual, a.ComunicoDeclaracionPropia,
                       a.TotalGravado, a.IsrRetenidoAcumulado, a.IsrAnualCausado, a.Diferencia, a.SaldoPendienteAplicar
                FROM dbo.NominaAjustesAnuales a JOIN dbo.Empleados e ON e.IdEmpleado = a.IdEmpleado"
                + (idEmpleado.HasValue ? " WHERE a.IdEmpleado=@e" : "") + " ORDER BY a.Ejercicio DESC, EmpleadoNombre", cnn);
        if (idEmpleado.HasValue) cmd.Parameters.AddWithValue("@e", idEmpleado.Value);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new Ajuste
            {
                IdAjuste = Convert.ToInt32(rd["IdAjuste"]),
                IdEmpleado = Convert.ToInt32(rd["IdEmpleado"]),
                EmpleadoNombre = rd["EmpleadoNombre"]?.ToString() ?? "",
                Ejercicio = Convert.ToInt32(rd["Ejercicio"]),
                AplicaCalculoAnual = Convert.ToBoolean(rd["AplicaCalculoAnual"]),
                ComunicoDeclaracionPropia = Convert.ToBoolean(rd["ComunicoDeclaracionPropia"]),
                TotalGravado = Convert.ToDecimal(rd["TotalGravado"]),
                IsrRetenidoAcumulado = Convert.ToDecimal(rd["IsrRetenidoAcumulado"]),
                IsrAnualCausado = Convert.ToDecimal(rd["IsrAnualCausado"]),
                Diferencia = Convert.ToDecimal(rd["Diferencia"]),
                SaldoPendienteAplicar = Convert.ToDecimal(rd["SaldoPendienteAplicar"]),
            });
        return lista;
    }

    /// <summary>
    /// Aplica hasta <c>SaldoPendienteAplicar</c> sobre el recibo del empleado.
    /// Si <c>Diferencia &gt; 0</c> (cobro): suma a deducción ISR (clave SAT 002).
    /// Si <c>Diferencia &lt;= 0</c> (devolución): resta del detalle ISR existente
    /// (clamp ≥ 0; el residual queda como SaldoPendienteAplicar para otro recibo).
    /// Idempotente: si ya estaba aplicado en este recibo, no duplica.
    /// </summary>
    public static decimal AplicarARecibo(int idAjuste, int idRecibo)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        int idEmpleado; decimal saldo; bool esCobro;
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT IdEmpleado, SaldoPendienteAplicar, Diferencia FROM dbo.NominaAjustesAnuales WHERE IdAjuste=@id", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idAjuste);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) throw new InvalidOperationException("Ajuste anual no encontrado.");
            idEmpleado = Convert.ToInt32(rd["IdEmpleado"]);
            saldo = Convert.ToDecimal(rd["SaldoPendienteAplicar"]);
            // A positive Diferencia means more ISR is owed, which is a charge. Zero or negative
            // takes the refund branch.
            esCobro = Convert.ToDecimal(rd["Diferencia"]) > 0m;
        }
        // This first check happens before the receipt is read, so an exhausted or neutral
        // adjustment returns 0 without validating anything.
        if (saldo <= 0) return 0m;

        int idEmpleadoRecibo; string estado;
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT IdEmpleado, Estado FROM dbo.NominaRecibos WHERE IdRecibo=@r", cnn))
        {
            cmd.Parameters.AddWithValue("@r", idRecibo);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) throw new InvalidOperationException("Recibo no encontrado.");
            idEmpleadoRecibo = Convert.ToInt32(rd["IdEmpleado"]);
            // A NULL Estado is read as Borrador. Only the exact value Timbrado blocks the
            // application.
            estado = rd["Estado"]?.ToString() ?? "Borrador";
        }
        if (idEmpleadoRecibo != idEmpleado) throw new InvalidOperationException("El recibo seleccionado no es de este empleado.");
        if (estado == "Timbrado") throw new InvalidOperationException("El recibo ya está timbrado; no se puede aplicar el ajuste anual (usar cancelación + sustitución).");

        // Every write below happens inside this transaction. An exception before Commit disposes
        // it uncommitted, so no partial change to the receipt or the balance remains.
        using var tx = cnn.BeginTransaction();
        NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cnn, tx, idRecibo);
        // The balance is read again under a row lock, so concurrent applications of the same
        // adjustment are serialized and each one sees the balance left by the previous one.
        using (var lk = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT SaldoPendienteAplicar FROM dbo.NominaAjustesAnuales WITH (UPDLOCK, ROWLOCK) WHERE IdAjuste=@id", cnn, tx))
        {
            lk.Parameters.AddWithValue("@id", idAjuste);
            saldo = Convert.ToDecimal(lk.ExecuteScalar());
        }
        // This second check catches a balance used up by another call while the first read was
        // unlocked. Commit also releases the row lock.
        if (saldo <= 0) { tx.Commit(); return 0m; }
        // Idempotencia: ya se aplicó este ajuste a este recibo.
        using (var chk = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT 1 FROM dbo.NominaAjustesAnualesAplicaciones WHERE IdAjuste=@a AND IdRecibo=@r", cnn, tx))
        {
            chk.Parameters.AddWithValue("@a", idAjuste);
            chk.Parameters.AddWithValue("@r", idRecibo);
            // The check is per receipt, so one adjustment can still be split across several
            // different receipts.
            if (chk.ExecuteScalar() != null)
            {
                tx.Commit();
                return 0m;
            }
        }

        // Concepto deducción ISR (SAT 002) — debe estar capturado previamente en Conceptos de nómina.
        int idConcepto;
        // This uses the same concept filter as the withheld-ISR total, so changes here feed next
        // year's accumulation through that query.
        using (var q = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT TOP 1 IdConcepto FROM dbo.NominaConceptos WHERE EsPercepcion=0 AND IdTipoDeduccionSat=N'002'", cnn, tx))
        {
            var v = q.ExecuteScalar();
            if (v == null)
                throw new InvalidOperationException("No existe el concepto de deducción ISR (clave SAT 002) — captúrelo en Conceptos de nómina.");
            idConcepto = Convert.ToInt32(v);
        }

        // Importe actual del detalle ISR en este recibo.
        decimal actual = 0m;
        // With no ISR line on the receipt, actual stays 0.
        using (var q = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT ISNULL(Importe,0) FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r AND IdConcepto=@c", cnn, tx))
        {
            q.Parameters.AddWithValue("@r", idRecibo);
            q.Parameters.AddWithValue("@c", idConcepto);
            var v = q.ExecuteScalar();
            if (v != null) actual = Convert.ToDecimal(v);
        }

        decimal nuevo, montoAplicado;
        // Example charge: a balance of 800 on a receipt with ISR 1,200 gives nuevo 2,000 and
        // applies the full 800. Example refund: a balance of 1,500 against ISR 1,000 applies
        // 1,000, sets nuevo to 0 and leaves 500 for another receipt.
        if (esCobro)
        {
            montoAplicado = saldo;
            nuevo = actual + montoAplicado;
        }
        else
        {
            montoAplicado = Math.Min(saldo, actual);
            nuevo = actual - montoAplicado;
        }
        // With no ISR line and nothing to apply, no detail row is written. The history row below
        // is still inserted with Monto 0, so later calls for this receipt stop at the idempotency
        // check.
        if (actual > 0m || montoAplicado > 0m)
        {
            // This is an upsert: it updates the existing ISR line or creates it when the receipt
            // had none.
            using var up = new Microsoft.Data.SqlClient.SqlCommand(@"
                    IF EXISTS (SELECT 1 FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r AND IdConcepto=@c)
                        UPDATE dbo.NominaReciboDetalle SET Importe=@i WHERE IdRecibo=@r AND IdConcepto=@c
                    ELSE
                        INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, Importe) VALUES (@r, @c, @i)", cnn, tx);
            up.Parameters.AddWithValue("@r", idRecibo);
            up.Parameters.AddWithValue("@c", idConcepto);
            up.Parameters.AddWithValue("@i", nuevo);
            up.ExecuteNonQuery();
        }

        // The decrement is relative and runs under the UPDLOCK taken above, so concurrent calls
        // cannot both subtract from the same starting balance.
        using (var s = new Microsoft.Data.SqlClient.SqlCommand(
            "UPDATE dbo.NominaAjustesAnuales SET SaldoPendienteAplicar = SaldoPendienteAplicar - @m WHERE IdAjuste=@id", cnn, tx))
        {
            s.Parameters.AddWithValue("@m", montoAplicado);
            s.Parameters.AddWithValue("@id", idAjuste);
            s.ExecuteNonQuery();
        }
        // This is the row the idempotency query looks for on later calls with the same adjustment
        // and receipt.
        using (var h = new Microsoft.Data.SqlClient.SqlCommand(
            "INSERT INTO dbo.NominaAjustesAnualesAplicaciones (IdAjuste, IdRecibo, Monto) VALUES (@a, @r, @m)", cnn, tx))
        {
            h.Parameters.AddWithValue("@a", idAjuste);
            h.Parameters.AddWithValue("@r", idRecibo);
            h.Parameters.AddWithValue("@m", montoAplicado);
            h.ExecuteNonQuery();
        }
        tx.Commit();
        // Early exits return 0. Otherwise the result is the amount moved onto the receipt, which
        // in refund mode can be less than the balance.
        return montoAplicado;
    }

    /// <summary>
    /// Rows come ordered by LimiteInferior. A NULL LimiteSuperior becomes null, which marks an
    /// open-ended top bracket. This runs on the caller's connection without a transaction.
    /// </summary>
    private static List<IxriZo.Core.Nomina.IsrCalculo.Rango> CargarTarifaAnual(Microsoft.Data.SqlClient.SqlConnection cnn, string vigencia)
    {
        var lista = new List<IxriZo.Core.Nomina.IsrCalculo.Rango>();
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente
                FROM dbo.NominaTablaIsr WHERE Vigencia=@v AND Periodicidad=@p ORDER BY LimiteInferior", cnn);
        cmd.Parameters.AddWithValue("@v", vigencia);
        cmd.Parameters.AddWithValue("@p", PeriodicidadAnual);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new IxriZo.Core.Nomina.IsrCalculo.Rango(
                Convert.ToDecimal(rd["LimiteInferior"]),
                rd["LimiteSuperior"] == DBNull.Value ? null : Convert.ToDecimal(rd["LimiteSuperior"]),
                Convert.ToDecimal(rd["CuotaFija"]),
                Convert.ToDecimal(rd["PorcentajeExcedente"])));
        return lista;
    }

    /// <summary>
    /// Mirrors CargarTarifaAnual for the employment subsidy table: same ordering, same null upper
    /// limit for the last range, same ANUAL periodicity.
    /// </summary>
    private static List<IxriZo.Core.Nomina.IsrCalculo.RangoSubsidio> CargarSubsidioAnual(Microsoft.Data.SqlClient.SqlConnection cnn, string vigencia)
    {
        var lista = new List<IxriZo.Core.Nomina.IsrCalculo.RangoSubsidio>();
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT LimiteInferior, LimiteSuperior, Subsidio
                FROM dbo.NominaTablaSubsidioEmpleo WHERE Vigencia=@v AND Periodicidad=@p ORDER BY LimiteInferior", cnn);
        cmd.Parameters.AddWithValue("@v", vigencia);
        cmd.Parameters.AddWithValue("@p", PeriodicidadAnual);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new IxriZo.Core.Nomina.IsrCalculo.RangoSubsidio(
                Convert.ToDecimal(rd["LimiteInferior"]),
                rd["LimiteSuperior"] == DBNull.Value ? null : Convert.ToDecimal(rd["LimiteSuperior"]),
                Convert.ToDecimal(rd["Subsidio"])));
        return lista;
    }

    /// <summary>Renglón del ajuste persistido.</summary>
    public sealed class Ajuste
    {
        public int IdAjuste { get; set; }
        public int IdEmpleado { get; set; }
        public string EmpleadoNombre { get; set; } = "";
        public int Ejercicio { get; set; }
        public bool AplicaCalculoAnual { get; set; }
        public bool ComunicoDeclaracionPropia { get; set; }
        public decimal TotalGravado { get; set; }
        public decimal IsrRetenidoAcumulado { get; set; }
        public decimal IsrAnualCausado { get; set; }
        /// <summary>
        /// Signed result of the calculation. Positive is a charge and zero or negative a refund,
        /// and it is 0 when AplicaCalculoAnual is false.
        /// </summary>
        public decimal Diferencia { get; set; }
        /// <summary>
        /// Starts as the absolute value of Diferencia and shrinks with each application until it
        /// reaches 0.
        /// </summary>
        public decimal SaldoPendienteAplicar { get; set; }
    }
}
