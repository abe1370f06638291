using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Revisión del libro contable.
    ///
    ///    Censar            – lista lo que hay que revisar o reparar, sin tocar nada.
    ///    Reclasificar      – lleva lo asentado en las cuentas de ejemplo a la de cada tienda, con vista previa.
    /// </summary>
    public static class RevisionLibroService
    {
        public const string TemaCuentasEjemplo = "Saldos en las cuentas de ejemplo de la instalación";
        public const string TemaSinTienda = "Pólizas sin tienda";
        public const string TemaGastoCredito = "Gastos a crédito con el IVA acreditado al registrarse";
        public const string TemaSobrantes = "Sobrantes de caja reconocidos como ingreso al instante";
        public const string TemaSaldosIniciales = "Saldos iniciales capturados con el ejercicio ya cerrado en parte";
        public const string TemaPagosFaltantesXml = "Compras PUE del XML guardadas sin su pago";
        public const string TemaContadoSinPago = "Compras de contado sin su pago que no se reparan desde aquí";

        /// <summary>Origen de lo que EMITIÓ la reclasificación (no de lo que se movió: esas pólizas conservan el suyo y
        /// se siguen leyendo en sus reportes de origen).</summary>
        public const string OrigenReclasificacion = "ReclasificacionCuentasEjemplo";

        /// <summary>Las pólizas sin estatus cuentan como registradas.</summary>
        private const string Registrada = "ISNULL(p.Estatus, N'Registrada') = N'Registrada'";

        /// <summary>Una sola línea de trabajo. <see cref="Reparable"/> define el botón que la atiende.</summary>
        public sealed record Hallazgo(string Tema, string Detalle, int Cantidad, decimal Importe,
            string QueHacer, bool Reparable);

        private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", tabla); cmd.Parameters.AddWithValue("@c", col);
            return System.Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
        private static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", tabla);
            return System.Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>El saldo que dejaron las cuentas de ejemplo, por razón social y tienda.</summary>
        internal static List<SaldoCuentaEjemplo> SaldosEjemplo(SqlConnection cnn, SqlTransaction? trx)
        {
            // Missing columns are replaced by NULL and left out of GROUP BY, so on older schemas
            // every balance of an account collapses into one row without store or razón social.
            bool conRz = Col(cnn, trx, "dbo.Polizas", "IdRazonSocial");
            bool conTd = Col(cnn, trx, "dbo.Polizas", "IdTienda");
            var ejemplo = ReclasificacionCuentasEjemplo.Todas;
            // One parameter per sample account; if the list were empty the IN clause would be
            // empty and the query would fail.
            string ph = string.Join(", ", ejemplo.Select((_, i) => "@c" + i));
            string sel = conRz ? "p.IdRazonSocial" : "CAST(NULL AS INT)";
            string selT = conTd ? "p.IdTienda" : "CAST(NULL AS INT)";
            string grp = (conRz ? "p.IdRazonSocial, " : "")
                       + (conTd ? "p.IdTienda, " : "")
                       + "LTRIM(RTRIM(d.Cuenta))";
            // Codes are trimmed on both sides of the comparison so codes stored with padding still
            // match.
            using var cmd = new SqlCommand(
                $@"
SELECT {sel} AS Rz, {selT} AS Td, LTRIM(RTRIM(d.Cuenta)) AS Cuenta,
       SUM(ISNULL(d.Cargo, 0)) AS Debe, SUM(ISNULL(d.Abono, 0)) AS Haber
  FROM dbo.PolizaPartidas d
  JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE LTRIM(RTRIM(d.Cuenta)) IN ({ph}) AND {Registrada}
 GROUP BY {grp}", cnn, trx);
            for (int i = 0; i < ejemplo.Count; i++) cmd.Parameters.AddWithValue("@c" + i, ejemplo[i]);
            var rows = new List<SaldoCuentaEjemplo>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add(new SaldoCuentaEjemplo(
                    r["Rz"] != System.DBNull.Value ? System.Convert.ToInt32(r["Rz"]) : (int?)null,
                    r["Td"] != System.DBNull.Value ? System.Convert.ToInt32(r["Td"]) : (int?)null,
                    r["Cuenta"]?.ToString() ?? "",
                    System.Convert.ToDecimal(r["Debe"]), System.Convert.ToDecimal(r["Haber"])));
            return rows;
        }
        public static List<Hallazgo> Censar()
        {
            var r = new List<Hallazgo>();
            using var cnn = SqlConnectionFactory.OpenNew("Censar");
            // On a database without the ledger tables the review returns an empty list rather than
            // failing.
            if (!Tabla(cnn, null, "dbo.Polizas") || !Tabla(cnn, null, "dbo.PolizaPartidas")) return r;

            // ── 1. Saldos en las cuentas de ejemplo, sumados por cuenta; las que quedan en ceros no se informan. ──
            foreach (var g in SaldosEjemplo(cnn, null).GroupBy(s => s.Cuenta, System.StringComparer.OrdinalIgnoreCase))
            {
                // Rounded to cents before comparing with zero, so sub-cent leftovers from summing
                // stores are not reported. Cantidad counts the store/razón-social groups holding
                // the account, not the entries.
                decimal neto = System.Math.Round(g.Sum(x => x.Neto), 2);
                if (neto == 0) continue;
                // An account in the sample list but absent from RolDe must be present in
                // NoSeReclasifican, otherwise the lookup below throws KeyNotFoundException.
                bool reparable = ReclasificacionCuentasEjemplo.RolDe.ContainsKey(g.Key);
                string queHacer = reparable
                    ? $"«Reclasificar cuentas de ejemplo…» la lleva a la cuenta del rol {ReclasificacionCuentasEjemplo.RolDe[g.Key]} de cada tienda, con vista previa."
                    : $"No se reclasifica sola: {ReclasificacionCuentasEjemplo.NoSeReclasifican[g.Key]}.";
                r.Add(new Hallazgo(TemaCuentasEjemplo, g.Key, g.Count(), neto, queHacer, reparable));
            }

            // ── 2. Pólizas sin tienda de los orígenes que la llevan. Los reportes por tienda no las cuentan;
            //       el libro no se edita y queda como se asentó. ──
            if (Col(cnn, null, "dbo.Polizas", "IdTienda"))
            {
                // The same empty-list rule as the sample accounts applies to this origin list.
                var porCuarentena = OrigenesConTienda;
                string phO = string.Join(", ", porCuarentena.Select((_, i) => "@o" + i));
                using var cmd = new SqlCommand(
                    $@"
SELECT p.Modulo, p.Origen, COUNT(*) AS N, SUM(ISNULL(p.TotalCargos, 0)) AS Importe
  FROM dbo.Polizas p
 WHERE p.IdTienda IS NULL AND {Registrada}
   AND p.Origen IN ({phO})
 GROUP BY p.Modulo, p.Origen
 ORDER BY p.Modulo, p.Origen", cnn);
                for (int i = 0; i < porCuarentena.Count; i++) cmd.Parameters.AddWithValue("@o" + i, porCuarentena[i]);
                using var r2 = cmd.ExecuteReader();
                while (r2.Read())
                    r.Add(new Hallazgo(TemaSinTienda,
                        $"{r2["Modulo"]} · {r2["Origen"]}",
                        System.Convert.ToInt32(r2["N"]), System.Convert.ToDecimal(r2["Importe"]),
                        "Se escribieron antes de que su póliza guardara la tienda: los reportes por tienda no las cuentan. " +
                        "El libro no se edita; si una importa, se anula y se vuelve a generar desde su documento.",
                        Reparable: false));
            }

            // ── 3. Gastos a crédito (con abono a Proveedores) que acreditaron el IVA al registrarse y que no
            //       se han cancelado ni tienen contra-asiento. ──
            using (var cmd = new SqlCommand(
                $@"
SELECT COUNT(DISTINCT p.IdPoliza) AS N, ISNULL(SUM(iva.Cargo), 0) AS Importe
  FROM dbo.Polizas p
  JOIN dbo.PolizaPartidas iva ON iva.IdPoliza = p.IdPoliza
                             AND iva.Concepto = N'IVA acreditable' AND ISNULL(iva.Cargo, 0) > 0
 WHERE p.Modulo = N'Gastos' AND p.Origen = N'Gasto' AND {Registrada}
   AND {PolizaLibroSql.SinContraAsiento("p")}
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas c WHERE c.Modulo = p.Modulo AND c.Origen = N'CancelacionGasto' AND c.IdDocumento = p.IdDocumento)
   AND EXISTS (SELECT 1 FROM dbo.PolizaPartidas pr
                 JOIN dbo.CuentasContables cc ON LTRIM(RTRIM(cc.Codigo)) = LTRIM(RTRIM(pr.Cuenta))
                WHERE pr.IdPoliza = p.IdPoliza AND ISNULL(pr.Abono, 0) > 0
                  AND LTRIM(RTRIM(ISNULL(cc.Rol, N''))) = N'PROVEEDORES')", cnn))
            using (var rd = cmd.ExecuteReader())
                if (rd.Read() && System.Convert.ToInt32(rd["N"]) > 0)
                    r.Add(new Hallazgo(TemaGastoCredito, "IVA acreditable",
                        System.Convert.ToInt32(rd["N"]), System.Convert.ToDecimal(rd["Importe"]),
                        "El IVA se acredita al PAGAR (art. 1-B LIVA). El de los que siguen sin pagarse se " +
                        "reclasifica a mano a IVA pendiente de acreditar; el de los ya pagados en el mismo " +
                        "mes no cambia la declaración.", Reparable: false));

            // ── 4. Sobrantes de caja reconocidos como ingreso al cerrar el corte. ──
            using (var cmd = new SqlCommand(
                $@"
SELECT COUNT(DISTINCT p.IdPoliza) AS N, ISNULL(SUM(d.Abono), 0) AS Importe
  FROM dbo.Polizas p
  JOIN dbo.PolizaPartidas d ON d.IdPoliza = p.IdPoliza AND d.Concepto = N'Sobrante de caja por aclarar' AND ISNULL(d.Abono, 0) > 0
  JOIN dbo.CuentasContables cc ON LTRIM(RTRIM(cc.Codigo)) = LTRIM(RTRIM(d.Cuenta))
 WHERE p.Origen = N'CorteCaja' AND {Registrada} AND {PolizaLibroSql.SinContraAsiento("p")}
   AND LTRIM(RTRIM(ISNULL(cc.Rol, N''))) = N'SOBRANTES_CAJA'", cnn))
            using (var rd = cmd.ExecuteReader())
                if (rd.Read() && System.Convert.ToInt32(rd["N"]) > 0)
                    r.Add(new Hallazgo(TemaSobrantes, "Sobrantes de caja aclarados",
                        System.Convert.ToInt32(rd["N"]), System.Convert.ToDecimal(rd["Importe"]),
                        "Se reconocieron como ingreso al cerrar el corte, sin pasar por «Sobrantes de caja " +
                        "por aclarar». Si alguno se le devolvió al cliente, su póliza se captura a mano contra " +
                        "otros productos.", Reparable: false));

            // ── 5. Saldos iniciales capturados cuando el ejercicio ya tenía periodos cerrados: cambian los
            //       estados de los meses ya cerrados de ese año. ──
            if (Tabla(cnn, null, "dbo.SaldosInicialesCuenta") && Tabla(cnn, null, "dbo.PeriodosContables")
                && Col(cnn, null, "dbo.SaldosInicialesCuenta", "FechaCreacion")
                && Col(cnn, null, "dbo.PeriodosContables", "FechaCierre"))
            using (var cmd = new SqlCommand(
                @"
SELECT COUNT(*) AS N, ISNULL(SUM(ABS(s.SaldoInicial)), 0) AS Importe
  FROM dbo.SaldosInicialesCuenta s
 WHERE EXISTS (SELECT 1 FROM dbo.PeriodosContables pc
                WHERE pc.Ejercicio = s.Ejercicio AND pc.Estado = N'Cerrado' AND pc.FechaCierre IS NOT NULL
                  AND s.FechaCreacion > pc.FechaCierre)", cnn))
            using (var rd = cmd.ExecuteReader())
                if (rd.Read() && System.Convert.ToInt32(rd["N"]) > 0)
                    r.Add(new Hallazgo(TemaSaldosIniciales, "Saldos iniciales",
                        System.Convert.ToInt32(rd["N"]), System.Convert.ToDecimal(rd["Importe"]),
                        "Cambian los estados de meses ya cerrados (y quizá declarados). Se comparan contra la " +
                        "balanza con que se cerró; desde la T28 ya no se pueden capturar así.", Reparable: false));

            // ── 6. Compras del XML guardadas sin su pago, según el plan de pagos faltantes. ──
            var plan = Compras.PagoFaltanteCfdiService.Planear(cnn, null);
            // Reported as repairable only when the plan has something to register.
            if (plan.Reparables > 0)
                r.Add(new Hallazgo(TemaPagosFaltantesXml, "Pagos a proveedores",
                    plan.Reparables, plan.Importe,
                    "«Registrar los pagos que faltan…» registra el pago de cada una con la fecha de su compra, con " +
                    "vista previa; después se vuelve a correr la contabilización de esos meses y ahí sale la póliza " +
                    "de cada pago.", Reparable: true));

            // ── 7. Compras sin su pago que no se reparan desde aquí. Se informa, no se repara: la póliza de su
            //       pago se captura a mano. ──
            var contado = plan.Renglones.Where(r => !r.Repara
                && r.Decision is not (Core.Compras.PagoFaltanteCfdi.Decision.AnteriorAlInicio
                              or Core.Compras.PagoFaltanteCfdi.Decision.SinFechaInicio))
                .ToList();
            if (contado.Count > 0)
                r.Add(new Hallazgo(TemaContadoSinPago, "Pagos a proveedores", contado.Count, contado.Sum(x => x.Total),
                    "Dejan Proveedores abierto igual, pero no se reparan solas: no vinieron del XML, o su forma " +
                    "de pago no es dinero. «Vista previa de los pagos que faltan» dice el motivo de cada una; " +
                    "la póliza de su pago se captura a mano.", Reparable: false));
            return r;
        }

        /// <summary>El resolutor que cada reclasificación lleva al destino. Las cuentas de cada tienda se leen una
        /// sola vez para todo el plan.</summary>
        private static System.Func<int?, string, string?> CuentaDeTienda(SqlConnection cnn, SqlTransaction? trx)
        {
            // Keyed by store with null folded into 0, so the entries without store are read once
            // and share one slot; a real store with id 0 would share it too. The connection and
            // transaction are captured, so the resolver is valid only while they are open.
            var cache = new Dictionary<int, Dictionary<string, string>>();
            return (idTienda, rol) =>
            {
                int t = idTienda ?? 0;
                // Reads with the original idTienda, not the folded key, so null still reaches the
                // reader as null.
                if (!cache.TryGetValue(t, out var por)) cache[t] = por = PolizaPeriodoService.LeerCuentasDeTienda(cnn, trx, idTienda);
                return PolizaPeriodoService.NuloSiVacio(PolizaPeriodoService.Cuenta(por, rol));
            };
        }

        /// <summary>Lo que haría la reclasificación y por qué se quedaría. Mismo plan que ejecuta <see cref="Reclasificar"/>.</summary>
        public static IReadOnlyList<PlanReclasificacionEjemplo> PrevisualizarReclasificacion()
        {
            using var cnn = SqlConnectionFactory.OpenNew("PrevisualizarReclasificacion");
            return ReclasificacionCuentasEjemplo.Construir(SaldosEjemplo(cnn, null), CuentaDeTienda(cnn, null));
        }

        /// <summary>
        /// Lleva lo asentado en las cuentas de ejemplo a la de su mismo rol de cada tienda. Una póliza por tienda:
        /// el destino de cada movimiento es la cuenta de la tienda de la POLIZA ORIGINAL, y una póliza no puede
        /// llevar dos tiendas.
        /// </summary>
        public static (int Polizas, decimal Importe, IReadOnlyList<string> Quedan) Reclasificar(string motivoUsuario)
        {
            // The reason is required before opening anything because it goes into each entry's
            // description and into the audit log.
            if (string.IsNullOrWhiteSpace(motivoUsuario))
                throw new System.InvalidOperationException(
                    "Escriba el motivo de la reclasificación: queda en la bitácora.");
            using var cnn = SqlConnectionFactory.OpenNew("Reclasificar");
            using var trx = cnn.BeginTransaction();
            try
            {
                // UN operador a la vez. El lote se PLANEA (una pasada de lecturas) y LUEGO se registra por tienda: entre
                // las dos, otra copia de la caja podía registrar la misma reclasificación por su lado y duplicar sobre la
                // cuenta de la tienda — no sobre la de ejemplo, así que ninguna lo vería. Se toma ANTES de leer.
                using (var lockCmd = new SqlCommand(
                    @"DECLARE @r INT; EXEC @r = sp_getapplock @Resource = N'IxriZo.ReclasificacionCuentasEjemplo',
                                                    @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 15000;
                                                 IF @r < 0 THROW 51000, N'Otra persona está reclasificando: espere y vuelva a intentarlo.', 1;",
                    cnn, trx))
                    lockCmd.ExecuteNonQuery();

                // Planned inside the transaction with the lock held, from the same builder the
                // preview uses, so what runs matches what the preview showed unless balances
                // changed in between.
                var plan = ReclasificacionCuentasEjemplo.Construir(SaldosEjemplo(cnn, trx), CuentaDeTienda(cnn, trx));
                var fecha = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
                int polizas = 0; decimal importe = 0;
                // Reasons from every plan entry are kept, including those that also emit, so the
                // caller and the audit log can see what stays in the sample accounts.
                var quedan = plan.SelectMany(p => p.Motivos).ToList();

                foreach (var p in plan.Where(x => x.Emite))
                {
                    // Any entry that fails to register throws, which rolls back the entries
                    // already registered in this loop: either every store's entry is posted or
                    // none is.
                    var id = PolizaLibro.RegistrarEnTrx(cnn, trx, "Manual",
                        OrigenReclasificacion, null, $"RCE-{fecha:yyyyMMdd}-T{p.IdTienda ?? 0}",
                        "Reclasificación de lo asentado en las cuentas de ejemplo de la instalación a las del " +
                        "catálogo (" + motivoUsuario.Trim() + ")",
                        p.Partidas.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
                        out var msg, idTienda: p.IdTienda, fecha: fecha,
                        tipo: Core.Contabilidad.TipoPoliza.Diario,
                        idRazonSocial: p.IdRazonSocial)
                        ?? throw new System.InvalidOperationException(
                        "La póliza de la tienda " + (p.IdTienda?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "sin tienda") + " no se registró: " + msg);
                    polizas++; importe += p.Total;
                }
                // The audit log is written only after commit, so a rollback leaves no log line; if
                // logging throws after commit, the catch attempts a rollback that fails silently
                // and the exception still propagates.
                trx.Commit();
                // Nothing is logged when no entry was emitted, even if some balances stayed.
                if (polizas > 0)
                    IxriZo.Helpers.AuditLogService.Log("Contabilidad", OrigenReclasificacion,
                        $"Reclasificación de las cuentas de ejemplo: {polizas} póliza(s) por {importe.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}. " +
                        $"Motivo: {motivoUsuario.Trim()}" + (quedan.Count > 0 ? ". Se quedan: " + string.Join("; ", quedan) : ""),
                        "Polizas", OrigenReclasificacion, "Info");
                return (polizas, importe, quedan);
            }
            catch { try { trx.Rollback(); } catch { /* ya revertida */ } throw; }
        }

        /// <summary>Los orígenes cuya póliza lleva la tienda.</summary>
        public static IReadOnlyList<string> OrigenesConTienda { get; } = new[]
        {
            "Compra", "PagoProveedor",
            "OrdenProduccion", "CancelacionOrdenProduccion",
            "Traspaso", "LiquidacionFranquicia",
            "DevolucionConsignacion",
            "Gasto", "CancelacionGasto",
        };
    }
}
