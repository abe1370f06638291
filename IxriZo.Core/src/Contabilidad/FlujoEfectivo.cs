using System.Globalization;

namespace IxriZo.Core.Contabilidad;
// Flujo de efectivo por método indirecto: dada la balanza con cierre y el
// catálogo de cuentas, clasifica cada movimiento en Operación, Inversión o
// Financiamiento.
//
// Todo cuadra por construcción: el efectivo final es el inicial más la suma de
// los renglones, y por eso el periodo de cierre hay que excluirlo (su utilidad
// se clasifica aparte y eso fabrica un incremento que no entró en efectivo).

/// <summary>Sección del estado de flujos de efectivo a la que se asigna un movimiento.</summary>
public enum SeccionFlujo
{
    Efectivo,
    Operacion,
    Inversion,
    Financiamiento,
    /// <summary>Cuentas que no alteran el efectivo: se listan aparte.</summary>
    PartidasSinFlujo,
    /// <summary>Utilidad (pérdida) neta del periodo: cuentas 4xx a 7xx.</summary>
    Resultados,
    /// <summary>Cuentas de orden 8xx: no alteran el efectivo.</summary>
    Orden,
    /// <summary>No se pudo ubicar: cuenta inexistente en el catálogo o agrupador sin código SAT.</summary>
    SinClasificar,
}

/// <summary>
/// Clasificación de los movimientos del periodo por sección del estado de flujos.
/// </summary>
public static class FlujoEfectivoIndirecto
{
    /// <summary>
    /// Códigos agrupadores que <b>reasignan</b> una subcuenta entera a otra sección, por encima
    /// de la clasificación por su cuenta de tres dígitos.
    /// </summary>
    private static readonly (string Prefijo, SeccionFlujo Seccion)[] PorSubcuenta =
    {
        ("205.01", SeccionFlujo.Financiamiento),
    };

    /// <summary>Cuentas que no alteran el efectivo: se listan aparte.</summary>
    private static readonly int[] SinFlujo =
    {
        108, 116,
        171, 172, 183, 185,
        187, 189,
        257, 259,
    };

    /// <summary>Cuentas fuera de los rangos de inversión que también se clasifican como inversión.</summary>
    private static readonly int[] InversionLarga = { 184, 186, 188, 190, 191 };

    /// <summary>Pasivos que se clasifican como financiamiento aunque su rango caiga en operación.</summary>
    private static readonly int[] FinanciamientoPasivo = { 204, 214, 251, 252, 254, 256, 258 };

    /// <summary>Sección del flujo para un código agrupador del SAT: primero las reasignaciones por
    /// subcuenta, después por la cuenta de tres dígitos con que empieza el código.</summary>
    public static SeccionFlujo SeccionDe(string codigoAgrupador)
    {
        var codigo = (codigoAgrupador ?? "").Trim();
        if (codigo.Length == 0) return SeccionFlujo.SinClasificar;

        // Reasignación por subcuenta: primera en aplicarse, y por igualdad o prefijo de punto,
        // para que la regla no arrastre a otra cuenta por el parecido de las cifras.
        foreach (var (prefijo, seccion) in PorSubcuenta)
            if (codigo == prefijo || codigo.StartsWith(prefijo + ".", StringComparison.Ordinal))
                return seccion;

        // Only the part before the first dot counts: "102.01" gives 102. A code without a dot must
        // itself be exactly three digits. NumberStyles.None rejects signs and spaces inside the
        // code.
        var subcuenta = codigo.Split('.')[0];
        if (subcuenta.Length != 3
            || !int.TryParse(subcuenta, NumberStyles.None, CultureInfo.InvariantCulture, out var valor))
            return SeccionFlujo.SinClasificar;

        // Accounts 4xx to 7xx are checked before any other rule, so income and expense never reach
        // the table lists; 800 to 899 are memorandum accounts.
        if (valor >= 400 && valor < 800) return SeccionFlujo.Resultados;
        if (valor >= 800 && valor < 900) return SeccionFlujo.Orden;
        if (valor is 101 or 102 or 103) return SeccionFlujo.Efectivo;
        // SinFlujo is tested before the 104–121 operating range, so 108 and 116 become non-cash
        // items even though they fall inside it.
        if (Array.IndexOf(SinFlujo, valor) >= 0) return SeccionFlujo.PartidasSinFlujo;
        if (valor >= 104 && valor <= 121) return SeccionFlujo.Operacion;
        // The ranges 151–170 and 173–182 skip 171 and 172, which SinFlujo has already caught; 184,
        // 186, 188, 190 and 191 lie outside both ranges and are listed on their own.
        if (valor is >= 173 and <= 182 or >= 151 and <= 170 || Array.IndexOf(InversionLarga, valor) >= 0)
            return SeccionFlujo.Inversion;
        // This must run before the 201–218 operating range; otherwise 204 and 214 would be classed
        // as working capital.
        if (Array.IndexOf(FinanciamientoPasivo, valor) >= 0)
            return SeccionFlujo.Financiamiento;
        // Any three-digit code that no rule matches, for example 219 or 307, falls through to
        // SinClasificar.
        if (valor is >= 201 and <= 218 or 253 or 255 or 260)
            return SeccionFlujo.Operacion;
        if (valor is >= 301 and <= 306) return SeccionFlujo.Financiamiento;

        return SeccionFlujo.SinClasificar;
    }

    /// <summary>
    /// Any member not listed, that is Orden, falls to the default text.
    /// </summary>
    public static string NombreSeccion(SeccionFlujo s) => s switch
    {
        SeccionFlujo.Operacion => "Cambios en el capital de trabajo",
        SeccionFlujo.PartidasSinFlujo => "Partidas que no requieren efectivo",
        SeccionFlujo.Inversion => "Actividades de inversión",
        SeccionFlujo.Financiamiento => "Actividades de financiamiento",
        SeccionFlujo.Resultados => "Utilidad (pérdida) neta del periodo",
        SeccionFlujo.SinClasificar => "Partidas sin clasificar",
        SeccionFlujo.Efectivo => "Efectivo y equivalentes",
        _ => "Cuentas de orden",
    };

    public static EstadoFlujoEfectivo Construir(Balanza balanzaSinCierre, ArbolCuentas arbol)
    {
        List<ProblemaCatalogo> problemas = new();
        List<RenglonFlujo> filas = new();
        if (balanzaSinCierre is null || !balanzaSinCierre.Emite)
            return new EstadoFlujoEfectivo(0, filas, 0, 0, problemas,
                string.IsNullOrWhiteSpace(balanzaSinCierre?.Motivo) ? "Sin balanza del periodo." : balanzaSinCierre.Motivo);
        if (arbol is null || arbol.Cuentas.Count == 0)
            return new EstadoFlujoEfectivo(0, filas, 0, 0, problemas, "El catálogo de cuentas está vacío.");

        // Un código puede repetirse en el catálogo: se toma la primera cuenta.
        Dictionary<string, CuentaEnArbol> cuentas = arbol.Cuentas
            .GroupBy(c => c.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        decimal utilidad = 0, efIni = 0, efFin = 0, orden = 0;
        List<string> ordenTocadas = new();

        foreach (var r in balanzaSinCierre.Renglones)
        {
            // Accumulated rows belong to the closing period; counting them would add its profit a
            // second time and the statement would no longer reconcile with cash.
            if (r.Acumulada) continue;                       // el periodo de cierre, aparte
            var seccion = SeccionDe(r.CodigoAgrupador);

            if (seccion == SeccionFlujo.Efectivo)
            {
                // Cash accounts are only added up as opening and closing balances. They never
                // become rows, because the rows must explain exactly their change.
                efIni += Deudor(r.Naturaleza, r.SaldoInicial);
                efFin += Deudor(r.Naturaleza, r.SaldoFinal);
                continue;
            }

            // Variación del saldo deudor del periodo; signo = efecto en efectivo (inversa).
            decimal deltaDeudor = Deudor(r.Naturaleza, r.SaldoFinal) - Deudor(r.Naturaleza, r.SaldoInicial);
            // Accounts with no change produce no row and are not checked against the catalogue.
            if (deltaDeudor == 0) continue;
            // A higher debit balance means cash went out. For example, receivables going from 100
            // to 150 give deltaDeudor 50 and an effect of -50.
            decimal efecto = -deltaDeudor;

            // A missing code leaves enArbol null, and that row is reported as a problem instead of
            // being classified.
            cuentas.TryGetValue(r.Cuenta.Trim(), out var enArbol);
            string? motivo =
                enArbol is null ? "No está entre las cuentas ACTIVAS del catálogo y se movió en el periodo: reactívela o pase su saldo a otra cuenta."
                : !enArbol.Afectable ? $"Es cuenta de mayor ({enArbol.Hijas} subcuentas) y TIENE movimientos propios: reclasifíquelos a una subcuenta."
                : seccion == SeccionFlujo.SinClasificar
                    ? (string.IsNullOrWhiteSpace(r.CodigoAgrupador)
                        ? "Sin código agrupador del SAT: no se sabe si es de operación, de inversión o de financiamiento."
                        : $"El código agrupador {r.CodigoAgrupador.Trim()} no corresponde a una cuenta de detalle de activo, pasivo, capital o resultados.")
                    : null;

            // Cuenta que el flujo no puede ubicar con certeza: el monto se separa en partidas
            // sin clasificar (no se pierde ni se disfraza) y el problema se declara.
            if (motivo is not null)
            {
                problemas.Add(new ProblemaCatalogo(r.Cuenta, motivo));
                // The amount is still put into the rows so the reconciliation with cash holds even
                // when the account is flawed.
                filas.Add(new RenglonFlujo(SeccionFlujo.SinClasificar, r.Cuenta, r.Nombre, R(efecto)));
                continue;
            }

            switch (seccion)
            {
                // Income and expense are summed into a single net-profit figure and produce no row
                // of their own.
                case SeccionFlujo.Resultados: utilidad += efecto; break;
                case SeccionFlujo.Orden: orden += efecto; ordenTocadas.Add(r.Cuenta); break;
                default: filas.Add(new RenglonFlujo(seccion, r.Cuenta, r.Nombre, R(efecto))); break;
            }
        }

        // Las cuentas de orden deben cancelarse entre sí en el periodo. Si no lo hacen es una
        // alerta, y el monto se muestra aparte, como partida sin clasificar.
        if (Math.Round(orden, 2) != 0)
        {
            problemas.Add(new ProblemaCatalogo(string.Join(", ", ordenTocadas),
                "Las cuentas de ORDEN no se cancelan entre sí en el periodo: alguna se registró sin su contrapartida."));
            filas.Add(new RenglonFlujo(SeccionFlujo.SinClasificar, "8xx", "Cuentas de orden que no se cancelan entre sí", R(orden)));
        }

        // Lo que la balanza no metió (cuenta fuera del catálogo): se declara, no se pierde.
        foreach (var d in balanzaSinCierre.Descartes)
            problemas.Add(new ProblemaCatalogo(d.Cuenta, $"Movimiento a una cuenta que no está en el catálogo: no entra a ningún saldo ({d.Motivo})"));

        // Rows are sorted by the enum's numeric value, so the order of the enum members fixes the
        // order of the sections; within a section they are ordered by account code.
        var ordenados = filas.OrderBy(x => (int)x.Seccion).ThenBy(x => x.Cuenta, StringComparer.Ordinal).ToList();
        return new EstadoFlujoEfectivo(R(utilidad), ordenados, R(efIni), R(efFin), problemas, "");
    }

    /// <summary>Para la bitácora del contador: ¿el libro se explica solo?</summary>
    public static string Diagnostico(EstadoFlujoEfectivo e)
    {
        // A null statement and a statement that is not issued both return text without checking
        // whether it reconciles.
        if (e is null) return "Sin estado.";
        if (!e.Emite) return e.Motivo;
        var texto = e.Cuadra
            ? $"El estado cuadra con el libro: efectivo inicial {M(e.EfectivoInicial)} + incremento neto {M(e.IncrementoNeto)} = efectivo final {M(e.EfectivoFinal)}."
            : $"El estado NO cuadra con el libro por {M(e.Diferencia)}: el efectivo pasó de {M(e.EfectivoInicial)} a {M(e.EfectivoFinal)} " +
              $"y el estado explica {M(e.IncrementoNeto)}. Revise la balanza: hay movimientos descartados o saldos iniciales descuadrados.";
        if (e.Problemas.Count > 0)
            texto += $" {e.Problemas.Count} cuenta(s) no se pudieron clasificar y se presentan aparte: "
                + EstadosFinancieros.ListaDeFuera(e.Problemas, 5);
        return texto;
    }

    // Saldo expresado en sentido deudor: las cuentas acreedoras cambian de signo.
    private static decimal Deudor(NaturalezaCuenta n, decimal saldo) => n == NaturalezaCuenta.Acreedora ? -saldo : saldo;
    /// <summary>
    /// Away-from-zero rounding sends 2.345 to 2.35, not to the 2.34 that banker's rounding would
    /// give.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

}
