using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Capa de aplicación del finiquito: lo que la forma llama. El cálculo es
    /// puro y vive en <c>IxriZo.Core.Nomina.FiniquitoCalculo</c>; aquí sólo se
    /// juntan los datos del empleado con las tablas fiscales, se valida y se
    /// escribe. El resultado es un recibo en BORRADOR dentro de su propio
    /// periodo, con bitácora.
    /// </summary>
    public static class NominaFiniquitoService
    {
        /// <summary>Clave del parámetro del salario mínimo general.</summary>
        public const string ClaveSalarioMinimoGeneral = "NOMINA_SALARIO_MINIMO_GENERAL";

        public sealed class DatosEntrada
        {
            public int IdEmpleado { get; set; }
            public DateTime FechaBaja { get; set; }
            public FiniquitoCalculo.TipoSeparacion Tipo { get; set; }
            public int DiasSueldoPendiente { get; set; }
            public int DiasSalariosVencidos { get; set; }
            public decimal DiasVacacionesPendientes { get; set; }
        }

        /// <summary>
        /// Calcula el finiquito de un empleado. El salario diario integrado sale
        /// de su ficha y la UMA vigente de las tablas fiscales; el contador no
        /// captura ninguno de los dos (si falta la UMA no se calcula).
        /// </summary>
        public static FiniquitoCalculo.Resultado Calcular(DatosEntrada datos)
        {
            // The lookup loads the whole employee list and filters in memory. The false argument
            // is passed through unchanged.
            var empleado = EmpleadosService.Listar(false).Find(e => e.IdEmpleado == datos.IdEmpleado)
                ?? throw new InvalidOperationException("Empleado no encontrado.");

            // A termination on the admission date itself is allowed. Only strictly earlier dates
            // are rejected.
            if (datos.FechaBaja < empleado.FechaIngreso)
                throw new InvalidOperationException("La fecha de baja no puede ser anterior a la fecha de ingreso.");

            // La UMA vigente es un dato del régimen fiscal, no del empleado:
            // sale de las tablas fiscales, no se captura.
            var valorUma = NominaTablasFiscalesService.ObtenerValorNumerico(
                "NOMINA_UMA_VIGENTE", 0m);
            // A zero or negative UMA aborts the calculation. The exemption cap depends on it, and
            // a missing value falls back to 0.
            if (valorUma <= 0m)
                throw new InvalidOperationException(
                    "Configure la UMA vigente en Nóminas → Tablas fiscales antes de calcular un finiquito.");

            // El salario mínimo se toma de las tablas fiscales y no se inventa.
            var salarioMinimo = NominaTablasFiscalesService.ObtenerValorNumerico(
                ClaveSalarioMinimoGeneral, 0m);

            var pctPrima = NominaContabilidadService.LeerParametros().PctPrimaVacacional;

            return FiniquitoCalculo.Calcular(
                empleado.FechaIngreso, datos.FechaBaja,
                datos.DiasSueldoPendiente, empleado.SalarioDiarioIntegrado,
                valorUma, salarioMinimo, datos.Tipo,
                datos.DiasSalariosVencidos, datos.DiasVacacionesPendientes,
                pctPrima);
        }

        /// <summary>
        /// La parte exenta de la prima de antigüedad y de la indemnización. Se
        /// recalcula de los mismos insumos que el finiquito: el tope exento por
        /// años de servicio se reparte entre los dos importes.
        /// </summary>
        public static Exencion CalcularExencion(DatosEntrada datos, FiniquitoCalculo.Resultado r)
        {
            var empleado = EmpleadosService.Listar(false).Find(e => e.IdEmpleado == datos.IdEmpleado)
                ?? throw new InvalidOperationException("Empleado no encontrado.");

            // Unlike Calcular, this does not reject a zero UMA. When called from GenerarRecibo,
            // Calcular has already rejected it.
            var valorUma = NominaTablasFiscalesService.ObtenerValorNumerico(
                "NOMINA_UMA_VIGENTE", 0m);

            var anios = IsrSeparacion.AniosServicio(empleado.FechaIngreso, datos.FechaBaja);
            var tope = IsrSeparacion.TopeExento(valorUma, anios);

            // An amount that does not apply contributes zero. This keeps it from claiming part of
            // the cap in the split.
            var minPrima = r.AplicaPrimaAntiguedad ? r.PrimaAntiguedad : 0m;
            var minInd = r.AplicaIndemnizacionPorDespido
                ? r.IndemnizacionConstitucional + r.Indemnizacion20DiasPorAnio + r.SalariosVencidos
                : 0m;

            // Index 0 of the result belongs to the seniority premium and index 1 to the indemnity,
            // following the order of the input array.
            var repartido = IsrSeparacion.RepartirExento(tope, new[] { minPrima, minInd });

            return new Exencion(anios, valorUma, tope, repartido[0], repartido[1]);
        }

        /// <summary>
        /// Las vacaciones que el empleado pidió y usó, para proponer las
        /// pendientes en la forma del finiquito. Se excluyen las de recibos
        /// cancelados.
        /// </summary>
        public static decimal ProponerVacacionesPendientes(int idEmpleado, DateTime fechaBaja)
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            var ingreso = LeerIngreso(cnn, null, idEmpleado, false)
                ?? throw new InvalidOperationException("Empleado no encontrado.");

            var gozadas = new List<VacacionesPendientes.Gozada>();
            const string sql = @"
                SELECT f.FechaInicio, ISNULL(f.Dias, 0) AS Dias
                FROM dbo.NominaFaltasPermisos f
                JOIN dbo.NominaRecibos r ON r.IdRecibo = f.IdRecibo
                WHERE r.IdEmpleado = @e AND f.Tipo = N'Vacaciones'
                  AND ISNULL(r.Estado, N'') <> N'Cancelado'";
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@e", idEmpleado);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    gozadas.Add(new VacacionesPendientes.Gozada(
                        Convert.ToDateTime(rd["FechaInicio"]),
                        Convert.ToDecimal(rd["Dias"])));
            }

            return VacacionesPendientes.Proponer(ingreso, fechaBaja, gozadas);
        }

        /// <summary>
        /// ¿Hay ya un finiquito de este empleado? Lo usa la forma al abrir.
        /// Manda el marcado; si no hay marcado, el indicador heurístico:
        /// el recibo único de su propio periodo de un día.
        /// </summary>
        public static DecisionFiniquito Revisar(int idEmpleado)
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            var ingreso = LeerIngreso(cnn, null, idEmpleado, false)
                ?? throw new InvalidOperationException("Empleado no encontrado.");

            var (marcado, heuristico) = LeerExistentes(cnn, null, idEmpleado, ingreso);

            return FiniquitoDuplicado.Decidir(marcado, heuristico);
        }

        /// <summary>
        /// Genera el recibo de finiquito y devuelve el <c>IdRecibo</c>, listo
        /// para el flujo CFDI. Crea su periodo propio (fin = baja) y el
        /// recibo en Borrador con las líneas del desglose.
        /// <para>
        /// Con <paramref name="reemplazarIdRecibo"/> se reutiliza ese recibo y
        /// su periodo mientras el periodo siga Abierto y el recibo no esté
        /// Timbrado. <paramref name="confirmoParecido"/> confirma el alta nueva
        /// cuando ya hay un recibo de finiquito semejante.
        /// </para>
        /// </summary>
        public static int GenerarRecibo(DatosEntrada datos, int? reemplazarIdRecibo = null,
                                        bool confirmoParecido = false)
        {
            var r = Calcular(datos);

            var lineas = new List<NominaPeriodoService.LineaDetalle>();
            var paraBitacora = new List<FiniquitoDuplicado.Linea>();

            void AgregarPercepcion(string nombreConcepto, string clave, decimal gravado, decimal exento)
            {
                // Lines whose taxed and exempt amounts are both zero or negative are skipped, so
                // concepts that do not apply leave no row and no audit entry.
                if (gravado <= 0m && exento <= 0m)
                    return;
                var idConcepto = ObtenerOCrearConceptoPercepcion(nombreConcepto, clave);
                lineas.Add(new NominaPeriodoService.LineaDetalle
                {
                    IdConcepto = idConcepto,
                    EsPercepcion = true,
                    ImporteGravado = gravado,
                    ImporteExento = exento
                });
                paraBitacora.Add(new FiniquitoDuplicado.Linea(clave, gravado, exento));
            }

            AgregarPercepcion("Sueldo pendiente (finiquito)", "001", r.SueldoPendiente, 0m);
            AgregarPercepcion("Aguinaldo proporcional", "002", r.AguinaldoProporcional.ImporteGravado, r.AguinaldoProporcional.ImporteExento);

            // Las vacaciones pendientes van con el concepto de clave sistema
            // VACACIONES, el mismo con el que se pagan en una nómina. Si no
            // existe hay que correr «Verificar/Reparar tablas», no fabricar el
            // concepto aquí.
            if (r.Vacaciones.Monto > 0m)
            {
                var conceptoVac = NominaConceptosService.PorClaveSistema("VACACIONES")
                    ?? throw new InvalidOperationException(
                        "Falta el concepto «Vacaciones (finiquito)» con el que se pagan las vacaciones. " +
                        "Corra «Verificar/Reparar tablas» (lo crea la versión 1.9.320.175) y vuelva a generar el finiquito.");
                lineas.Add(new NominaPeriodoService.LineaDetalle
                {
                    IdConcepto = conceptoVac.IdConcepto,
                    EsPercepcion = true,
                    ImporteGravado = r.Vacaciones.Monto,
                    ImporteExento = 0m
                });
                // The audit line is keyed by the concept's SAT type, or an empty key when it has
                // none.
                paraBitacora.Add(new FiniquitoDuplicado.Linea(conceptoVac.IdTipoPercepcionSat ?? "", r.Vacaciones.Monto, 0m));
            }

            AgregarPercepcion("Prima vacacional proporcional", "021", r.VacacionesProporcionales.ImporteGravado, r.VacacionesProporcionales.ImporteExento);

            // La exención se recalcula con los mismos insumos y se reparte entre
            // lo que lleva cada renglón.
            var exencion = CalcularExencion(datos, r);

            if (r.AplicaPrimaAntiguedad)
            {
                // The exempt share comes from the cap split, so gravado plus exento always equals
                // the full seniority premium.
                AgregarPercepcion("Prima de antigüedad", "022",
                    r.PrimaAntiguedad - exencion.ExentoPrimaAntiguedad, exencion.ExentoPrimaAntiguedad);
            }
            if (r.AplicaIndemnizacionPorDespido)
            {
                // Constitutional indemnity, 20 days per year and back wages share one SAT line.
                // Only the part above the exempt share allotted to indemnity is taxed.
                var gravado = r.IndemnizacionConstitucional + r.Indemnizacion20DiasPorAnio + r.SalariosVencidos;
                AgregarPercepcion("Pagos por separación (indemnización)", "023",
                    gravado - exencion.ExentoIndemnizacion, exencion.ExentoIndemnizacion);
            }

            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                // El ingreso se lee con bloqueo sobre el empleado para que dos
                // altas simultáneas no generen dos finiquitos.
                var ingreso = LeerIngreso(cnn, tx, datos.IdEmpleado, true)
                    ?? throw new InvalidOperationException("Empleado no encontrado.");

                var (marcado, heuristico) = LeerExistentes(cnn, tx, datos.IdEmpleado, ingreso);
                // The duplicate decision is taken again inside the transaction rather than
                // trusting the Revisar call made when the form opened. A non-null motivo means
                // generation must not proceed.
                var motivo = FiniquitoDuplicado.MotivoAlEscribir(
                    FiniquitoDuplicado.Decidir(marcado, heuristico), reemplazarIdRecibo, confirmoParecido);
                if (motivo != null) throw new FiniquitoNoProcedeException(motivo);

                int idRecibo;
                // With a replacement id, the existing receipt and its period are reused and no new
                // period is created.
                if (reemplazarIdRecibo is int idReemplazo)
                {
                    Reemplazar(cnn, tx, idReemplazo, datos, lineas, paraBitacora);
                    idRecibo = idReemplazo;
                }
                else
                {
                    // A fresh period runs from InicioPeriodo to the termination date, and its end
                    // and payment dates are both the termination date. With no periodicity, it is
                    // the one-day shape the heuristic detection recognises when there are no
                    // pending salary days.
                    var idPeriodo = NominaPeriodoService.CrearPeriodo(
                        cnn, tx, InicioPeriodo(datos), datos.FechaBaja, datos.FechaBaja, null);
                    idRecibo = CrearReciboVacio(cnn, tx, idPeriodo, datos.IdEmpleado);
                    NominaPeriodoService.GuardarDetalle(cnn, tx, idRecibo, lineas);

                    AuditLogService.LogEnTrx(cnn, tx, "Nomina", "NominaFiniquitoGenerado",
                        FiniquitoDuplicado.DetalleAlta(idRecibo, datos.FechaBaja, datos.Tipo.ToString(), paraBitacora),
                        "NominaRecibo", idRecibo.ToString(CultureInfo.InvariantCulture),
                        "Info", "FrmNominaFiniquito");
                }

                tx.Commit();
                return idRecibo;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Reemplaza el finiquito de un recibo ya guardado: exige el periodo
        /// Abierto y el recibo sin timbrar, borra las percepciones de finiquito,
        /// escribe las nuevas, regresa el recibo a Borrador, corre las fechas
        /// del periodo si es sólo suyo y deja constancia en la bitácora.
        /// </summary>
        private static void Reemplazar(SqlConnection cnn, SqlTransaction tx, int idRecibo,
                                       DatosEntrada datos, List<NominaPeriodoService.LineaDetalle> lineas,
                                       List<FiniquitoDuplicado.Linea> paraBitacora)
        {
            // This runs before any read or write, so a closed period aborts the replacement with
            // nothing changed.
            NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cnn, tx, idRecibo);

            int idPeriodo;
            DateTime fechaPagoPrevia;
            List<FiniquitoDuplicado.Linea> previo;
            // UPDLOCK and HOLDLOCK hold the receipt row until commit. Because of this, the
            // stamped-state check below cannot be overtaken by a concurrent stamping inside this
            // transaction.
            using (var cmdRec = new SqlCommand(@"
                SELECT r.Estado, r.IdPeriodo, p.FechaFin
                FROM dbo.NominaRecibos r WITH (UPDLOCK, HOLDLOCK)
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdRecibo = @r", cnn, tx))
            {
                cmdRec.Parameters.AddWithValue("@r", idRecibo);
                using var rd = cmdRec.ExecuteReader();
                if (!rd.Read())
                    throw new FiniquitoNoProcedeException("El recibo de finiquito ya no existe. Cierre esta ventana y vuelva a abrirla.");
                if (FiniquitoDuplicado.EsTimbrado(rd["Estado"]?.ToString()))
                    throw new FiniquitoNoProcedeException("El recibo de finiquito se timbró mientras se capturaba; ya no se puede reemplazar.");
                idPeriodo = Convert.ToInt32(rd["IdPeriodo"]);
                fechaPagoPrevia = Convert.ToDateTime(rd["FechaFin"]);
            }

            // The IN list is built from FiniquitoDuplicado.ClavesDelFiniquito values, not from
            // user input.
            var cond = string.Join(", ", FiniquitoDuplicado.ClavesDelFiniquito.Select(c => "N'" + c + "'"));
            // When the system-key column is present, vacation lines are also matched by
            // ClaveSistema. They carry the VACACIONES concept rather than one of the settlement
            // SAT keys, so without this they would survive a replacement and be counted twice.
            var vac = NominaConceptosService.TieneClaveSistema(cnn, tx)
                ? " OR c.ClaveSistema = N'VACACIONES'" : "";
            var joinPrevio = $@"FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                WHERE d.IdRecibo = @r AND c.EsPercepcion = 1 AND (c.IdTipoPercepcionSat IN ({cond}){vac})";
            previo = new List<FiniquitoDuplicado.Linea>();
            using (var cmdPrevio = new SqlCommand(
                "SELECT c.IdTipoPercepcionSat, ISNULL(d.ImporteGravado, 0), ISNULL(d.ImporteExento, 0) "
                + joinPrevio, cnn, tx))
            {
                cmdPrevio.Parameters.AddWithValue("@r", idRecibo);
                using var rd = cmdPrevio.ExecuteReader();
                while (rd.Read())
                    previo.Add(new FiniquitoDuplicado.Linea(
                        rd.IsDBNull(0) ? "" : rd.GetString(0), rd.GetDecimal(1), rd.GetDecimal(2)));
            }

            // This DELETE reuses the same FROM/WHERE as the read above. The audit snapshot in
            // previo therefore lists exactly the rows being removed.
            using (var cmd = new SqlCommand("DELETE d " + joinPrevio, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                cmd.ExecuteNonQuery();
            }
            foreach (var l in lineas)
            {
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, ImporteGravado, ImporteExento, Importe)
                    VALUES (@r, @c, @g, @e, NULL)", cnn, tx);
                cmd.Parameters.AddWithValue("@r", idRecibo);
                cmd.Parameters.AddWithValue("@c", l.IdConcepto);
                cmd.Parameters.AddWithValue("@g", l.ImporteGravado);
                cmd.Parameters.AddWithValue("@e", l.ImporteExento);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SqlCommand("UPDATE dbo.NominaRecibos SET Estado = N'Borrador' WHERE IdRecibo = @r", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                cmd.ExecuteNonQuery();
            }

            // Las fechas sólo se tocan si el periodo es SUYO, o sea, si este
            // recibo es el único que lleva: el reemplazo cambia el finiquito,
            // no el periodo de otros recibos.
            using (var cmd = new SqlCommand(@"
                UPDATE dbo.NominaPeriodos SET FechaInicio = @i, FechaFin = @b, FechaPago = @b
                WHERE IdPeriodo = @p AND (SELECT COUNT(*) FROM dbo.NominaRecibos x WHERE x.IdPeriodo = @p) = 1", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@i", InicioPeriodo(datos));
                cmd.Parameters.AddWithValue("@b", datos.FechaBaja.Date);
                cmd.Parameters.AddWithValue("@p", idPeriodo);
                cmd.ExecuteNonQuery();
            }

            AuditLogService.LogEnTrx(cnn, tx, "Nomina", "NominaFiniquitoReemplazado",
                FiniquitoDuplicado.DetalleReemplazo(idRecibo, fechaPagoPrevia, previo,
                    datos.FechaBaja, datos.Tipo.ToString(), paraBitacora),
                "NominaRecibo", idRecibo.ToString(CultureInfo.InvariantCulture),
                "Warning", "FrmNominaFiniquito");
        }

        /// <summary>
        /// Fecha de ingreso del empleado. Con tx y bloqueo se lee con candado
        /// sobre el empleado, como en el alta; sin tx es la lectura previa,
        /// sin bloqueo.
        /// </summary>
        private static DateTime? LeerIngreso(SqlConnection cnn, SqlTransaction? tx, int idEmpleado, bool bloquear)
        {
            using var cmd = new SqlCommand(
                "SELECT FechaIngreso FROM dbo.Empleados" + (bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : "")
                + " WHERE IdEmpleado = @e", cnn, tx);
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            var v = cmd.ExecuteScalar();
            // A null result means no employee row, or no admission date; callers treat both as
            // "employee not found".
            return v == null || v == DBNull.Value ? null : Convert.ToDateTime(v);
        }

        /// <summary>
        /// Los finiquitos existentes del empleado desde su ingreso: el marcado
        /// (entre los no cancelados) y, si no hay, el recibo único de un
        /// periodo de un día.
        /// </summary>
        private static (FiniquitoExistente Marcado, FiniquitoExistente Heuristico) LeerExistentes(
            SqlConnection cnn, SqlTransaction? tx, int idEmpleado, DateTime ingreso)
        {
            FiniquitoExistente? Sembrado(string condicion, bool marcado)
            {
                const string sql = @"
                    SELECT TOP (1) r.IdRecibo, p.FechaFin, r.Estado AS EstadoRecibo, p.Estado AS EstadoPeriodo, ISNULL(r.Neto, 0) AS Neto
                    FROM dbo.NominaRecibos r
                    JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                    WHERE r.IdEmpleado = @e AND p.FechaFin >= @ingreso AND ISNULL(r.Estado, N'') <> N'Cancelado' AND ";
                using var cmd = new SqlCommand(sql + condicion + @"
                    ORDER BY p.FechaFin DESC, r.IdRecibo DESC", cnn, tx);
                cmd.Parameters.AddWithValue("@e", idEmpleado);
                // Only periods ending on or after the admission date count, so receipts from an
                // earlier employment stint are not taken as this one's settlement.
                cmd.Parameters.AddWithValue("@ingreso", ingreso.Date);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return null;
                return new FiniquitoExistente(
                    Convert.ToInt32(rd["IdRecibo"]), Convert.ToDateTime(rd["FechaFin"]),
                    rd["EstadoRecibo"]?.ToString(), rd["EstadoPeriodo"]?.ToString(),
                    Convert.ToDecimal(rd["Neto"]), marcado);
            }

            // Si la columna EsFiniquito todavía no existe, sólo cuenta el
            // indicador heurístico.
            bool marcado;
            // COL_LENGTH is null when the column is absent. Both paths then work against schemas
            // without the settlement flag.
            using (var cmdC = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.NominaRecibos', 'EsFiniquito') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            {
                marcado = Convert.ToInt32(cmdC.ExecuteScalar()) == 1;
            }
            // The flagged settlement wins. The heuristic query runs only when there is no flagged
            // match or the column is missing, so at most one of the two results is non-null.
            var m = marcado ? Sembrado("r.EsFiniquito = 1", true) : null;
            if (m != null) return (m, null);

            const string condHeur = @"p.FechaInicio = p.FechaFin AND p.FechaPago = p.FechaFin AND p.IdPeriodicidadPago IS NULL
                         AND (SELECT COUNT(*) FROM dbo.NominaRecibos x WHERE x.IdPeriodo = p.IdPeriodo) = 1";
            // When the EsFiniquito column exists, the heuristic search skips receipts already
            // flagged, so a flagged receipt is never reported twice. The heuristic shape is a
            // one-day period with no pay periodicity, paid on its end date and holding a single
            // receipt.
            return (null, Sembrado(marcado ? condHeur + " AND r.EsFiniquito = 0" : condHeur, false));
        }

        private static int ObtenerOCrearConceptoPercepcion(string nombre, string claveSat)
        {
            // This reuses a percepción with the same SAT key that is not a system concept, so
            // repeated settlements share one concept per key. Otherwise it creates a manual one.
            // This runs before the transaction, so a created concept stays even if generation
            // later fails.
            var existente = NominaConceptosService.Listar(true)
                .Find(c => c.EsPercepcion && c.IdTipoPercepcionSat == claveSat && c.ClaveSistema == null);
            if (existente != null) return existente.IdConcepto;
            return NominaConceptosService.Guardar(new NominaConceptosService.Concepto
            {
                Nombre = nombre, EsPercepcion = true, IdTipoPercepcionSat = claveSat, FormulaTipo = "Manual"
            });
        }

        /// <summary>
        /// Crea el recibo en Borrador; si la columna existe, con EsFiniquito=1.
        /// </summary>
        private static int CrearReciboVacio(SqlConnection cnn, SqlTransaction tx, int idPeriodo, int idEmpleado)
        {
            // The same column probe is repeated here so the insert matches the schema found inside
            // this transaction.
            bool marcado;
            using (var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.NominaRecibos', 'EsFiniquito') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            {
                marcado = Convert.ToInt32(c.ExecuteScalar()) == 1;
            }
            using var cmd = new SqlCommand(
                marcado
                    ? @"INSERT INTO dbo.NominaRecibos (IdPeriodo, IdEmpleado, Estado, EsFiniquito)
                    OUTPUT INSERTED.IdRecibo
                    VALUES (@p, @e, N'Borrador', 1)"
                    : @"INSERT INTO dbo.NominaRecibos (IdPeriodo, IdEmpleado, Estado)
                    OUTPUT INSERTED.IdRecibo
                    VALUES (@p, @e, N'Borrador')", cnn, tx);
            cmd.Parameters.AddWithValue("@p", idPeriodo);
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            // OUTPUT INSERTED.IdRecibo returns the new identity within the same statement.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// La parte exenta de la separación: el tope por años de servicio y
        /// cómo se reparte entre la prima de antigüedad y la indemnización.
        /// </summary>
        public sealed record Exencion(int AniosServicio, decimal ValorUma, decimal Tope, decimal ExentoPrimaAntiguedad, decimal ExentoIndemnizacion);

        /// <summary>
        /// Inicio del periodo del finiquito: la fecha de baja menos los días de
        /// sueldo pendiente (más uno), o la misma fecha de baja si no hay sueldo
        /// pendiente. Se usa también al reemplazar.
        /// </summary>
        internal static DateTime InicioPeriodo(DatosEntrada datos)
            => datos.DiasSueldoPendiente <= 0
                ? datos.FechaBaja.Date
                : datos.FechaBaja.Date.AddDays(-(datos.DiasSueldoPendiente - 1));
    }
}
