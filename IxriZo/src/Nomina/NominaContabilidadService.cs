using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Nomina;

/// <summary>La póliza de nómina: al pagar un período se asienta el impacto contable de sus recibos
/// contra las cuentas que capturó el contador. Cada período recibe su propia póliza.</summary>
public static class NominaContabilidadService
{
    public const string CfgHabilitado = "CONT_NOMINA_HABILITADO";
    public const string CfgCuentaSueldos = "CONT_NOMINA_CUENTA_SUELDOS";
    public const string CfgCuentaIsr = "CONT_NOMINA_CUENTA_ISR";
    public const string CfgCuentaImss = "CONT_NOMINA_CUENTA_IMSS";
    public const string CfgCuentaOtras = "CONT_NOMINA_CUENTA_OTRAS_DEDUCCIONES";
    public const string CfgCuentaAcreedores = "CONT_NOMINA_CUENTA_ACREEDORES";

    // Los parámetros de la póliza patronal: la prima de riesgo, la tasa de ISN, las claves que
    // no pagan ISN, los días de aguinaldo y la prima vacacional de la empresa.
    public const string CfgPrimaRiesgo = "CONT_NOMINA_PRIMA_RIESGO";
    public const string CfgTasaIsn = "CONT_NOMINA_TASA_ISN";
    public const string CfgIsnExcluir = "CONT_NOMINA_ISN_EXCLUIR";
    public const string CfgDiasAguinaldo = "CONT_NOMINA_DIAS_AGUINALDO";
    public const string CfgPrimaVacacionalPct = "CONT_NOMINA_PRIMA_VACACIONAL_PCT";

    public const int DiasAguinaldoLey = 15;
    public static readonly decimal PrimaVacacionalLey = 25;

    /// <summary>Los parámetros patronales de la empresa. Prima de riesgo y tasa de ISN van como se
    /// capturaron (un campo en blanco, null); los días de aguinaldo y el % de prima vacacional
    /// caen al mínimo de la ley si no se pusieron.</summary>
    public static ParametrosPatronales LeerParametros()
    {
        var cfg = new ConfigService();
        // A blank or non-numeric value, or one below the legal 15 days, falls to 15; e.g. "12"
        // gives 15 and "20" gives 20.
        int diasAguinaldo = int.TryParse(cfg.GetGlobal(CfgDiasAguinaldo).Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int d)
            ? Math.Max(DiasAguinaldoLey, d) : DiasAguinaldoLey;
        // The same floor applies to the vacation premium: a blank value or one under 25 becomes
        // 25.
        decimal primaVacacional = Math.Max(PrimaVacacionalLey,
            PolizaNominaPatronalPlan.Porcentaje(cfg.GetGlobal(CfgPrimaVacacionalPct)) ?? PrimaVacacionalLey);
        return new ParametrosPatronales(
            PolizaNominaPatronalPlan.Porcentaje(cfg.GetGlobal(CfgPrimaRiesgo)),
            PolizaNominaPatronalPlan.Porcentaje(cfg.GetGlobal(CfgTasaIsn)),
            string.Join(", ", PolizaNominaPatronalPlan.ClavesExcluidas(cfg.GetGlobal(CfgIsnExcluir))),
            diasAguinaldo, primaVacacional);
    }

    /// <summary>Guarda los parámetros patronales y deja el rastro de qué cambió.
    /// <paramref name="nuevos"/> trae prima y tasa como el contador las dejó (null = en blanco).</summary>
    public static void GuardarParametros(ParametrosPatronales nuevos)
    {
        if (nuevos is null) throw new ArgumentNullException(nameof(nuevos));
        // The previous values are read through LeerParametros, so already floored; comparing them
        // with floored new values keeps unchanged fields from being written or logged.
        var anterior = LeerParametros();
        var cambios = new List<string>();
        var cfg = new ConfigService();
        void Pon(string clave, string nombre, string viejo, string nuevo)
        {
            // Values are compared as formatted text, so 5 and 5.0 both print as "5" and count as
            // no change.
            if (string.Equals(viejo, nuevo, StringComparison.Ordinal)) return;
            cfg.SetGlobal(clave, nuevo);
            // An empty string is shown as "sin capturar" in the audit trail.
            cambios.Add($"{nombre}: «{(viejo.Length == 0 ? "sin capturar" : viejo)}» → «{(nuevo.Length == 0 ? "sin capturar" : nuevo)}»");
        }
        // InvariantCulture and up to five decimals keep a stored value readable no matter the
        // machine culture; null becomes an empty string, the blank field.
        string Pct(decimal? v) => v?.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // The keys go through the same normalising as LeerParametros, so a different spacing or
        // order of the same keys is not seen as a change.
        string clavesNuevas = string.Join(", ", PolizaNominaPatronalPlan.ClavesExcluidas(nuevos.IsnExcluir));
        Pon(CfgPrimaRiesgo, "prima de riesgo de trabajo (%)", Pct(anterior.PrimaRiesgoPct), Pct(nuevos.PrimaRiesgoPct));
        Pon(CfgTasaIsn, "tasa del impuesto sobre nóminas (%)", Pct(anterior.TasaIsnPct), Pct(nuevos.TasaIsnPct));
        Pon(CfgIsnExcluir, "claves que no pagan impuesto sobre nóminas", anterior.IsnExcluir, clavesNuevas);
        Pon(CfgDiasAguinaldo, "días de aguinaldo",
            anterior.DiasAguinaldo.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Math.Max(DiasAguinaldoLey, nuevos.DiasAguinaldo).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Pon(CfgPrimaVacacionalPct, "prima vacacional (%)", Pct(anterior.PctPrimaVacacional), Pct(Math.Max(PrimaVacacionalLey, nuevos.PctPrimaVacacional)));
        // The audit entry is written only when at least one field changed, and lists all the
        // changes in one line.
        if (cambios.Count > 0)
            AuditLogService.Log("Contabilidad", "NominaParametrosPatronales",
                "Parámetros de la póliza patronal de nómina: " + string.Join("; ", cambios) + ".",
                "Configuracion", CfgPrimaRiesgo);
    }

    public static bool Habilitada()
    {
        // La gente escribe "TRUE" o usa el checkbox; un valor desconocido cuenta como encendido,
        // pero "FALSE" o "0" explícitos apagan.
        string v = new ConfigService().GetGlobal(CfgHabilitado);
        // Only an exact FALSE (any case) or 0, ignoring spaces, turns it off; blank counts as on.
        return !string.Equals(v.Trim(), "FALSE", StringComparison.OrdinalIgnoreCase) && v.Trim() != "0";
    }

    /// <summary>Las cuentas de la póliza; con al menos «Sueldos y Salarios» y «Acreedores diversos»
    /// capturadas se puede asentar.</summary>
    public static CuentasNomina LeerCuentas()
    {
        var cfg = new ConfigService();
        return new CuentasNomina(
            cfg.GetGlobal(CfgCuentaSueldos).Trim(),
            cfg.GetGlobal(CfgCuentaIsr).Trim(),
            cfg.GetGlobal(CfgCuentaImss).Trim(),
            cfg.GetGlobal(CfgCuentaOtras).Trim(),
            cfg.GetGlobal(CfgCuentaAcreedores).Trim());
    }

    public static void GuardarConfiguracion(bool habilitada, CuentasNomina cuentas)
    {
        var cfg = new ConfigService();
        // Stored as TRUE/FALSE, which Habilitada reads back, and blank accounts are stored as
        // empty strings.
        cfg.SetGlobal(CfgHabilitado, habilitada ? "TRUE" : "FALSE");
        cfg.SetGlobal(CfgCuentaSueldos, cuentas.SueldosSalarios ?? "");
        cfg.SetGlobal(CfgCuentaIsr, cuentas.IsrPorPagar ?? "");
        cfg.SetGlobal(CfgCuentaImss, cuentas.ImssPorPagar ?? "");
        cfg.SetGlobal(CfgCuentaOtras, cuentas.OtrasDeduccionesPorPagar ?? "");
        cfg.SetGlobal(CfgCuentaAcreedores, cuentas.AcreedoresDiversos ?? "");
    }

    /// <summary>
    /// Only these two accounts are required; ISR, IMSS and other deductions may be blank.
    /// </summary>
    public static bool CuentasMinimasOk(CuentasNomina c) =>
        !string.IsNullOrWhiteSpace(c.SueldosSalarios) && !string.IsNullOrWhiteSpace(c.AcreedoresDiversos);

    /// <summary>Registra las pólizas del período y devuelve la de los recibos.
    /// <paramref name="motivo"/> explica por qué no se asentó (desactivada, faltan cuentas, mes
    /// cerrado…); está vacío cuando la póliza quedó registrada y cuando ya estaba.</summary>
    public static int? RegistrarPoliza(int idPeriodo, string folio, out string motivo)
    {
        var r = RegistrarPolizas(idPeriodo, folio);
        // This wrapper drops the patronal ID and the notice; call RegistrarPolizas to get them.
        motivo = r.Motivo;
        return r.IdPoliza;
    }

    /// <summary>Registra la póliza del sueldo y, además, la de cuotas patronales, impuesto sobre
    /// nóminas y provisiones si el período ya cae en la fecha de inicio de ese rol.</summary>
    public static ResultadoPolizas RegistrarPolizas(int idPeriodo, string folio)
    {
        // A null folio becomes empty so the text concatenations below never print a null.
        folio ??= "";
        if (!Habilitada())
            return new ResultadoPolizas(null, null,
                "La póliza de nómina está deshabilitada: actívela con el botón «Cuentas...».", "");
        var cuentas = LeerCuentas();
        if (!CuentasMinimasOk(cuentas))
            return new ResultadoPolizas(null, null,
                "Faltan las cuentas «Sueldos y Salarios» y «Acreedores diversos»: captúrelas con el botón «Cuentas...».", "");

        var renglones = NominaReporteService.ResumenPorPeriodo(idPeriodo);
        // Los recibos en Borrador no tienen sus importes calculados: asentar la póliza sobre ellos
        // la dejaría en cero, así que se pide calcularlos antes.
        var pendientesCalcular = renglones
            .Where(r => string.Equals(r.Estado, "Borrador", StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Empleado)
            .ToList();
        // Up to five names are listed; e.g. eight pending gives five names plus " y 3 más".
        if (pendientesCalcular.Count > 0)
            return new ResultadoPolizas(null, null,
                "Hay recibos sin calcular (" + string.Join(", ", pendientesCalcular.Take(5)) +
                (pendientesCalcular.Count > 5 ? $" y {pendientesCalcular.Count - 5} más" : "") +
                "): calcúlelos antes de generar la póliza; sus importes son los de antes de su último cambio.", "");

        var totales = NominaPoliza.Acumular(renglones.ConvertAll(r =>
            (r.TotalPercepciones, r.IsrRetenido, r.ImssCuotaObrera, r.OtrasDeducciones, r.Neto)));

        var periodo = NominaPeriodoService.ListarPeriodos().FirstOrDefault(p => p.IdPeriodo == idPeriodo);
        // The posting date starts from the period end; if that month is closed it moves to an open
        // one (Movida), and with none open SinDonde stops everything before any póliza is
        // asentada.
        var fa = FechaAsientoContable.Resolver(periodo?.FechaFin,
            ContabilidadService.LeerPeriodos(), HorarioSistema.Ahora());
        // Si la fecha se movió porque el mes del devengo estaba cerrado, la descripción de la
        // póliza lo dice con la fecha original.
        string aviso = !fa.Movida ? ""
            : " (devengada el " + (periodo?.FechaFin ?? fa.Fecha).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
              + ", su periodo estaba cerrado)";
        if (fa.SinDonde)
        {
            string motivoFecha = "El mes en que se devengó el período y el mes actual están CERRADOS en " +
                                 "Contabilidad: reabra uno o capture la póliza a mano.";
            AppLogger.Warn("[NominaContabilidad] Período " + folio + ": " + motivoFecha);
            return new ResultadoPolizas(null, null, motivoFecha, "");
        }

        int? polizaRecibos = null;
        string avisoPatronal = "";
        ProvisionesNomina provisionesPagadas = default;
        CuentasNominaPatronal ctasPat = null;

        // --- Póliza patronal: cuotas del IMSS/INFONAVIT, ISN y provisiones. Se asienta desde la
        // --- fecha de inicio de su rol; sin esa fecha, o en un período anterior a ella, sólo se
        // --- asienta la póliza de los recibos.
        DateTime? inicioPatronal = FechasInicioContables.Leer("NOMINA_PATRONAL");
        if (inicioPatronal == null)
        {
            avisoPatronal = "Las cuotas patronales, el impuesto sobre nóminas y las provisiones no se asientan: " +
                            "su fecha de inicio está vacía (Contabilidad → Contabilización automática → «Fechas por tipo…»).";
        }
        else if (periodo == null || periodo.FechaFin.Date < inicioPatronal.Value.Date)
        {
            avisoPatronal = "Las cuotas patronales, el impuesto sobre nóminas y las provisiones se asientan desde los períodos que " +
                            $"terminan el {inicioPatronal.Value:dd/MM/yyyy}; éste no.";
        }
        else
        {
            ParametrosPatronales emp = LeerParametros();
            bool extraordinario = ImssCalculo.PeriodoExtraordinario(periodo.IdPeriodicidadPago);
            List<ReciboPatronal> recibos;
            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                var mapa = PolizaPeriodoService.LeerCuentasPorRol(cnn);
                string Cta(string rol) => PolizaPeriodoService.NuloSiVacio(PolizaPeriodoService.Cuenta(mapa, rol));
                ctasPat = new CuentasNominaPatronal(
                    Cta("NOMINA_IMSS_PATRONAL"),
                    Cta("NOMINA_IMSS_POR_PAGAR"),
                    Cta("NOMINA_SAR"),
                    Cta("NOMINA_SAR_POR_PAGAR"),
                    Cta("NOMINA_INFONAVIT"),
                    Cta("NOMINA_INFONAVIT_POR_PAGAR"),
                    Cta("NOMINA_ISN"),
                    Cta("NOMINA_ISN_POR_PAGAR"),
                    Cta("NOMINA_AGUINALDO"),
                    Cta("NOMINA_PROVISION_AGUINALDO"),
                    Cta("NOMINA_VACACIONES"),
                    Cta("NOMINA_PROVISION_VACACIONES"),
                    Cta("NOMINA_PRIMA_VACACIONAL"),
                    Cta("NOMINA_PROVISION_PRIMA_VACACIONAL"));
                recibos = LeerRecibosPatronales(cnn, idPeriodo, emp);
            }
            // Los días de aguinaldo y la prima vacacional vienen de los parámetros de la empresa
            // (mínimos de ley si no los capturó); la UMA y el salario mínimo, de las tablas fiscales.
            var param = new ParametrosNominaPatronal(periodo.FechaFin, extraordinario,
                NominaTablasFiscalesService.ObtenerValorNumerico("NOMINA_UMA_VIGENTE", 0m),
                NominaTablasFiscalesService.ObtenerValorNumerico("NOMINA_SALARIO_MINIMO_GENERAL", 0m),
                emp.DiasAguinaldo, emp.PctPrimaVacacional);
            var resultado = PolizaNominaPatronalPlan.Construir(recibos, param, ctasPat);
            if (resultado.Emite)
            {
                // The patronal póliza reuses polizaRecibos to hold its ID, and that value comes
                // back as the second field of ResultadoPolizas, the patronal one.
                polizaRecibos = PolizaLibro.Registrar("Nomina", "PeriodoNominaPatronal", idPeriodo, folio,
                    "Cuotas patronales, impuesto sobre nóminas y provisiones del período " + folio + aviso,
                    resultado.Poliza.Partidas.Select(x => new PolizaLibro.Partida(
                        x.Cuenta ?? "", x.Concepto ?? "", x.Cargo, x.Abono)).ToList(),
                    out string motivoP, fecha: fa.Fecha);
                // When the patronal póliza fails, the whole call stops before the recibos póliza,
                // so neither one is asentada in that run.
                if (polizaRecibos == null)
                {
                    AppLogger.Warn("[NominaContabilidad] Período " + folio + ", póliza patronal: " + motivoP);
                    return new ResultadoPolizas(null, null, "La póliza patronal no se registró: " + motivoP, "");
                }
            }
            else if (resultado.Poliza.Partidas.Count == 0 && resultado.Motivo.StartsWith("El periodo no devenga", StringComparison.Ordinal))
            {
                // Nada que devengar, pero puede haber algo pagado.
                avisoPatronal = resultado.Motivo;
            }
            else
            {
                return new ResultadoPolizas(null, null, "No se generó ninguna póliza. " + resultado.Motivo, "");
            }
            // Paid aguinaldo, vacations and vacation premium are charged against the provision
            // balances as they stand after the posting date; SaldoAlInicio of the next day gives
            // the balance including that day.
            var pagado = PolizaNominaPatronalPlan.Pagado(recibos);
            if (pagado.Total > 0m)
            {
                // An empty provision account counts as zero balance instead of querying the
                // ledger.
                decimal Saldo(string cta) => string.IsNullOrWhiteSpace(cta) ? 0m
                    : ContabilidadService.SaldoAlInicio(cta, fa.Fecha.Year, fa.Fecha.Date.AddDays(1), null);
                var cta = new ProvisionesNomina(
                    Saldo(ctasPat.AguinaldoProvision),
                    Saldo(ctasPat.VacacionesProvision),
                    Saldo(ctasPat.PrimaVacacionalProvision));
                provisionesPagadas = PolizaNominaPatronalPlan.Aplicar(pagado, cta);
            }
        }

        // ctasPat and provisionesPagadas keep their defaults (null and default) when the patronal
        // part was skipped; the recibos póliza must accept that.
        var partidas = NominaPoliza.Construir(totales, cuentas, provisionesPagadas, ctasPat);
        if (partidas.Partidas.Count == 0)
            return new ResultadoPolizas(null, polizaRecibos, "Los recibos del período no tienen importes: no hay nada que asentar.", avisoPatronal);
        int? lineas = PolizaLibro.Registrar("Nomina", "PeriodoNomina", idPeriodo, folio,
            "Nómina período " + folio + aviso,
            partidas.Partidas.Select(p => new PolizaLibro.Partida(
                p.Cuenta ?? "", p.Concepto ?? "", p.Cargo, p.Abono)).ToList(),
            out string motivo, fecha: fa.Fecha);
        // Only logged when there is a reason; a null result with an empty reason is not logged.
        if (lineas == null && !string.IsNullOrWhiteSpace(motivo))
            AppLogger.Warn("[NominaContabilidad] Período " + folio + ": " + motivo);
        // Si la póliza no se registró porque ya estaba, no es aviso (YaEstaba lo distingue).
        if (PolizaLibro.YaEstaba(motivo)) motivo = "";
        return new ResultadoPolizas(lineas, polizaRecibos, lineas == null ? motivo : "", avisoPatronal);
    }

    /// <summary>Lee, por recibo, lo que la póliza patronal necesita: el salario base de cotización
    /// y el diario integrado del empleado, los días de falta, de incapacidad y de vacaciones, la
    /// base de ISN y las percepciones por su clave en el catálogo del SAT, la prima de riesgo y la
    /// tasa de ISN del registro patronal del empleado (con los de la empresa como respaldo). Las
    /// vacaciones pagadas salen aparte del sueldo.</summary>
    internal static List<ReciboPatronal> LeerRecibosPatronales(SqlConnection cnn, int idPeriodo,
        ParametrosPatronales emp)
    {
        // La base de datos puede no tener todavía todas las columnas: la lectura prueba cuáles hay.
        bool Col(string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", tabla);
            // COL_LENGTH returns NULL when the table or the column does not exist, so each probe
            // answers 1 only when both are there and the query below can name that column.
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
        bool tieneRegistro = Col("dbo.Empleados", "IdRegistroPatronal") && Col("dbo.NominaRegistrosPatronales", "IdRegistroPatronal");
        bool pRiesgo = tieneRegistro && Col("dbo.NominaRegistrosPatronales", "PrimaRiesgoTrabajo");
        bool pIsn = tieneRegistro && Col("dbo.NominaRegistrosPatronales", "TasaIsn");
        string diasVacaciones = "c.ClaveSistema = N'VACACIONES'";
        bool tieneClaveSistema = Col("dbo.NominaConceptos", "ClaveSistema");

        // Las claves que la empresa exceptuó del ISN quedan fuera de esa base; van como parámetros.
        var excluidasIsn = PolizaNominaPatronalPlan.ClavesExcluidas(emp.IsnExcluir);
        // Each excluded key becomes its own parameter @x0, @x1…, bound in the same order further
        // down; with no keys the filter is empty and the ISN base takes every perception.
        string filtroIsn = excluidasIsn.Count == 0 ? "" :
            " AND ISNULL(c.IdTipoPercepcionSat, N'') NOT IN (" +
            string.Join(", ", excluidasIsn.Select((_, i) => "@x" + i)) + ")";

        string Suma(string condicion) =>
            "ISNULL((SELECT SUM(ISNULL(d.ImporteGravado, 0) + ISNULL(d.ImporteExento, 0))\r\n" +
            "                         FROM dbo.NominaReciboDetalle d\r\n" +
            "                         JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto\r\n" +
            "                        WHERE d.IdRecibo = r.IdRecibo AND c.EsPercepcion = 1" + condicion + "), 0)";

        var sql =
            $"\r\nSELECT r.IdRecibo, e.Nombre + N' ' + ISNULL(e.Apellidos, N'') AS Empleado,\r\n" +
            $"       ISNULL(e.SalarioBaseCotiz, 0) AS Sbc, ISNULL(e.SalarioDiarioIntegrado, 0) AS Sdi, e.FechaIngreso,\r\n" +
            $"       p.FechaInicio, p.FechaFin,\r\n" +
            $"       {(pRiesgo ? "rp.PrimaRiesgoTrabajo" : "CAST(NULL AS DECIMAL(9,5))")} AS PrimaRegistro,\r\n" +
            $"       {(pIsn ? "rp.TasaIsn" : "CAST(NULL AS DECIMAL(9,4))")} AS TasaRegistro,\r\n" +
            $"       ISNULL((SELECT SUM(f.Dias) FROM dbo.NominaFaltasPermisos f\r\n" +
            $"                WHERE f.IdRecibo = r.IdRecibo AND f.Tipo IN (N'Falta', N'PermisoSinGoce')), 0) AS NoPagados,\r\n" +
            $"       ISNULL((SELECT SUM(i.Dias) FROM dbo.NominaIncapacidades i WHERE i.IdRecibo = r.IdRecibo), 0) AS Incapacidad,\r\n" +
            $"       ISNULL((SELECT SUM(f.Dias) FROM dbo.NominaFaltasPermisos f\r\n" +
            $"                WHERE f.IdRecibo = r.IdRecibo AND f.Tipo = N'Vacaciones'), 0) AS Vacaciones,\r\n" +
            $"       {Suma(filtroIsn)} AS BaseIsn,\r\n" +
            $"       {Suma(" AND c.IdTipoPercepcionSat = N'002'")} AS Aguinaldo,\r\n" +
            $"       {Suma(" AND c.IdTipoPercepcionSat = N'021'")} AS Prima,\r\n" +
            $"       {Suma(" AND c.IdTipoPercepcionSat = N'001'" + (tieneClaveSistema ? " AND ISNULL(c.ClaveSistema, N'') <> N'VACACIONES'" : ""))} AS Sueldo,\r\n" +
            $"       {(tieneClaveSistema ? Suma(" AND " + diasVacaciones) : "CAST(0 AS DECIMAL(18,2))")} AS VacacionesPagadas\r\n" +
            "  FROM dbo.NominaRecibos r\r\n" +
            "  JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo\r\n" +
            "  JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado\r\n" +
            $"  {(tieneRegistro ? "LEFT JOIN dbo.NominaRegistrosPatronales rp ON rp.IdRegistroPatronal = e.IdRegistroPatronal" : "")}\r\n" +
            " WHERE r.IdPeriodo = @p\r\n" +
            " ORDER BY r.IdRecibo";
        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.AddWithValue("@p", idPeriodo);
        // These names must match the placeholders built for filtroIsn: same count, same index
        // order.
        for (int i = 0; i < excluidasIsn.Count; i++) cmd.Parameters.AddWithValue("@x" + i, excluidasIsn[i]);
        var lista = new List<ReciboPatronal>();
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            int dias = SueldoBaseCalculo.DiasPeriodo(Convert.ToDateTime(dr["FechaInicio"]), Convert.ToDateTime(dr["FechaFin"]));
            lista.Add(new ReciboPatronal(Convert.ToInt32(dr["IdRecibo"]),
                (dr["Empleado"]?.ToString() ?? "").Trim(),
                Convert.ToDecimal(dr["Sbc"]), Convert.ToDecimal(dr["Sdi"]),
                dr["FechaIngreso"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaIngreso"]),
                dias, Convert.ToInt32(dr["NoPagados"]), Convert.ToInt32(dr["Incapacidad"]), Convert.ToInt32(dr["Vacaciones"]),
                Dec("PrimaRegistro") ?? emp.PrimaRiesgoPct, Dec("TasaRegistro") ?? emp.TasaIsnPct,
                Convert.ToDecimal(dr["BaseIsn"]), Convert.ToDecimal(dr["Aguinaldo"]), Convert.ToDecimal(dr["Prima"]),
                Convert.ToDecimal(dr["Sueldo"]) > 0m, Convert.ToDecimal(dr["VacacionesPagadas"])));
        }
        return lista;

        // Declared after the return but captured by the loop above; it reads the current row of
        // dr, so it is only valid while the reader sits on that row.
        decimal? Dec(string col) => dr[col] == DBNull.Value ? null : Convert.ToDecimal(dr[col]);
    }

    /// <summary>Los parámetros de la empresa que arman la parte patronal, tal como los capturó el
    /// contador. Los días de aguinaldo y la prima vacacional caen al mínimo de la ley si no los puso.</summary>
    public sealed record ParametrosPatronales(decimal? PrimaRiesgoPct, decimal? TasaIsnPct,
        string IsnExcluir, int DiasAguinaldo, decimal PctPrimaVacacional);

    /// <summary>Resultado de generar las pólizas del período: el ID de la póliza de los recibos y
    /// el de la póliza patronal. Cualquiera de los dos puede ser null si no se registró; el motivo
    /// y el aviso explican qué faltó.</summary>
    public sealed record ResultadoPolizas(int? IdPoliza, int? IdPolizaPatronal, string Motivo, string Aviso);

    /// <summary>Las pólizas patronales registradas para el período.</summary>
    public static DataTable ObtenerPolizasPatronales(int idPeriodo) =>
        PolizaLibro.ObtenerPorDocumento("Nomina", "PeriodoNominaPatronal", idPeriodo);

    public static DataTable ObtenerPolizas(int idPeriodo) =>
        PolizaLibro.ObtenerPorDocumento("Nomina", "PeriodoNomina", idPeriodo);

    public static DataTable ObtenerPartidas(int idPoliza) =>
        PolizaLibro.ObtenerPartidas(idPoliza);
}
