using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Pólizas de puntos de lealtad: reconstrucción del LIBRO de puntos del tenant y
/// armado de los asientos. El ingreso devengado de los puntos otorgados va a
/// contra-ventas, el pasivo con el cliente queda en «puntos por redimir», lo caducado
/// sale del pasivo a su cuenta y el canje de otro ejercicio se corrige contra la
/// cuenta de canjeados.
/// </summary>
public static class PolizaPuntosLealtadPlan
{
    // Operaciones, en el vocabulario de MOVIMIENTOSPUNTOS.
    public const string Acumulacion = "Acumulacion";
    public const string Canje = "Canje";
    public const string Reversa = "Reversa";
    public const string Ajuste = "Ajuste";
    public const string Expiracion = "Expiracion";

    /// <summary>
    /// Prefijo de la REFERENCIA del movimiento que revierte una VENTA. Con él, la
    /// reversa quita del pasivo lo que se otorgó por esa venta.
    /// </summary>
    public const string PrefijoCancelacion = "REV-";

    /// <summary>
    /// Prefijo de la referencia del movimiento que REGRESA el canje de un ticket
    /// devuelto. Mueve los lotes del cliente sin tocar lo otorgado por la venta.
    /// </summary>
    public const string PrefijoRegresoCanje = "DEVCANJE-";

    public const string ConceptoOtorgados = "Puntos de lealtad otorgados";
    public const string ConceptoLiberados = "Puntos de lealtad que se quitaron (venta cancelada o devuelta)";
    public const string ConceptoCaducados = "Puntos de lealtad caducados";
    public const string ConceptoCorreccionCanje =
        "Canje de puntos de otro ejercicio (porcentaje de canje esperado distinto)";

    /// <summary>Folio de una póliza de puntos, a partir de su movimiento contable.</summary>
    public static string Folio(int idMovimiento) => "PTS-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// All money amounts round to cents with halves away from zero, so 0.005 becomes 0.01.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static bool Es(string? concepto, string c) => string.Equals((concepto ?? "").Trim(), c, StringComparison.OrdinalIgnoreCase);

    private static bool Empieza(string? referencia, string prefijo) =>
        (referencia ?? "").TrimStart().StartsWith(prefijo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clasifica cada movimiento del LIBRO de puntos de cada cliente y reconstruye,
    /// mientras reparte la contraparte entre lotes del más viejo al más nuevo, cuánto
    /// pasivo creó, cuánto se quita por cancelación y cuánto quedó caduco. Dentro de
    /// cada cliente los movimientos se procesan ordenados por (Fecha, Id).
    ///
    /// Las convenciones de signo son las de MOVIMIENTOSPUNTOS:
    /// Acumulacion +/−, Expiracion +/−, Canje −/+, Reversa +/−.
    /// </summary>
    public static IReadOnlyList<EfectoPuntos> Clasificar(IEnumerable<MovimientoPuntos> libro)
    {
        var efectos = new List<EfectoPuntos>();

        // Lots and per-sale grants are rebuilt per client, so points from one client never cover
        // another client's movements. A null libro yields an empty list.
        foreach (var delCliente in (libro ?? Enumerable.Empty<MovimientoPuntos>()).GroupBy(m => m.IdCliente))
        {
            var lotes = new List<Lote>();

            // Reparte puntos de lote en lote (FIFO, con la tienda y caja de cada lote).
            List<PorcionPuntos> Consumir(decimal puntos)
            {
                var partes = new List<PorcionPuntos>();
                var falta = puntos;
                foreach (var lote in lotes)
                {
                    if (falta <= 0) break;
                    if (lote.Puntos <= 0) continue;
                    var de = Math.Min(lote.Puntos, falta);
                    lote.Puntos -= de;
                    falta -= de;
                    partes.Add(new PorcionPuntos(de, lote.Fecha, lote.IdTienda, lote.IdCaja));
                }
                // Emptied lots are dropped here, so later calls never revisit them. The loop above
                // also skips lots at zero or below, so a lot left non-positive by an earlier step
                // gives nothing.
                lotes.RemoveAll(dt => dt.Puntos <= 0);
                // Any shortfall becomes a portion with no date, store or register. In Construir,
                // caducados like this are returned apart as sinValorNuevo instead of being valued.
                if (falta > 0) partes.Add(new PorcionPuntos(falta, null, null, null));
                return partes;
            }

            void Agregar(MovimientoPuntos m, decimal puntos) =>
                lotes.Add(new Lote { Puntos = puntos, Fecha = m.Fecha, IdTienda = m.IdTienda, IdCaja = m.IdCaja });

            // Puntos otorgados por cada venta: lo que una reversa de esa venta todavía
            // puede quitar del pasivo.
            var otorgadosPorVenta = new Dictionary<int, Lote>();

            // Lots are consumed in this order, so FIFO depends on it. Ties on Fecha fall back to
            // Id, which makes the replay repeatable for movements with the same timestamp.
            foreach (var m in delCliente.OrderBy(x => x.Fecha).ThenBy(x => x.Id))
            {
                var puntos = m.Puntos;
                decimal pOtorgados = 0, pLiberados = 0;
                var pCaducados = new List<PorcionPuntos>();
                var pQuitados = new List<PorcionPuntos>();
                var pCanjeados = new List<PorcionPuntos>();

                if (Es(m.Concepto, Acumulacion))
                {
                    if (puntos > 0) { pOtorgados = puntos; Agregar(m, puntos);
                        if (m.IdVenta is int iv)
                        {
                            // Several accumulations for the same sale add into one entry, which
                            // keeps the date, store and register of the first.
                            if (otorgadosPorVenta.TryGetValue(iv, out var ot)) ot.Puntos += puntos;
                            else otorgadosPorVenta[iv] = new Lote { Puntos = puntos, Fecha = m.Fecha, IdTienda = m.IdTienda, IdCaja = m.IdCaja };
                        }
                    }
                    else if (puntos < 0) { pLiberados = puntos; Consumir(-puntos); }
                }
                else if (Es(m.Concepto, Expiracion))
                {
                    if (puntos < 0) pCaducados.AddRange(Consumir(-puntos));
                    else if (puntos > 0) { pLiberados = puntos; Agregar(m, puntos); }
                }
                else if (Es(m.Concepto, Reversa))
                {
                    // La REFERENCIA decide: el regreso de un canje solo mueve lotes; la
                    // cancelación de una venta quita lo que se otorgó por ella.
                    if (Empieza(m.Referencia, PrefijoRegresoCanje))
                    {
                        if (puntos > 0) Agregar(m, puntos);
                        else if (puntos < 0) Consumir(-puntos);
                    }
                    else if (Empieza(m.Referencia, PrefijoCancelacion))
                    {
                        // La cancelación quita del pasivo todo lo que quedaba otorgado
                        // por la venta; los lotes siguen el signo del movimiento.
                        if (m.IdVenta is int ivVenta && otorgadosPorVenta.TryGetValue(ivVenta, out var otCel) && otCel.Puntos > 0)
                        {
                            pQuitados.Add(new PorcionPuntos(otCel.Puntos, otCel.Fecha, otCel.IdTienda, otCel.IdCaja));
                            // Zeroing the grant makes a second cancellation of the same sale
                            // remove nothing more from the liability. Its lots still move by the
                            // movement's sign.
                            otCel.Puntos = 0;
                        }
                        if (puntos < 0) Consumir(-puntos);
                        else if (puntos > 0) Agregar(m, puntos);
                    }
                    else if (puntos < 0)
                    {
                        // Lo que se retira se toma primero de lo otorgado por la MISMA
                        // venta; el resto queda sin lote de origen.
                        var pasivoARetirar = -puntos;
                        if (m.IdVenta is int ivP && otorgadosPorVenta.TryGetValue(ivP, out var otP) && otP.Puntos > 0)
                        {
                            // Only what the same sale still has granted is taken from it. Example:
                            // the sale granted 100 and the reversal is −150, so 100 go to
                            // pQuitados with the sale's origin and −50 go to pLiberados.
                            var queSale = Math.Min(pasivoARetirar, otP.Puntos);
                            pQuitados.Add(new PorcionPuntos(queSale, otP.Fecha, otP.IdTienda, otP.IdCaja));
                            otP.Puntos -= queSale;
                            pasivoARetirar -= queSale;
                        }
                        if (pasivoARetirar > 0) pLiberados = -pasivoARetirar;
                        // Lots are consumed by the full amount regardless of the split above, so
                        // the ledger balance follows the movement itself.
                        Consumir(-puntos);                  // el libro sigue su curso: FIFO entre lotes
                    }
                    else if (puntos > 0) { pLiberados = puntos; Agregar(m, puntos); }
                }
                else if (Es(m.Concepto, Canje))
                {
                    // El débito consume lotes (lo canjeado); el crédito regresa puntos
                    // como un lote nuevo.
                    if (puntos < 0) pCanjeados.AddRange(Consumir(-puntos));
                    else if (puntos > 0) Agregar(m, puntos);
                }
                else
                {
                    // Cualquier otra operación se toma por su signo.
                    pLiberados = puntos;
                    if (puntos > 0) Agregar(m, puntos);
                    else if (puntos < 0) Consumir(-puntos);
                    // Y ajusta lo otorgado por la venta a la que esté ligado.
                    if (m.IdVenta is int ivD)
                    {
                        if (puntos > 0)
                        {
                            if (otorgadosPorVenta.TryGetValue(ivD, out var otD)) otD.Puntos += puntos;
                            else otorgadosPorVenta[ivD] = new Lote { Puntos = puntos, Fecha = m.Fecha, IdTienda = m.IdTienda, IdCaja = m.IdCaja };
                        }
                        else if (puntos < 0 && otorgadosPorVenta.TryGetValue(ivD, out var otN))
                        {
                            // A negative adjustment can lower the sale's grant to zero at most. A
                            // later cancellation then removes nothing.
                            otN.Puntos = Math.Max(0m, otN.Puntos + puntos);
                        }
                    }
                }

                int? iTienda = m.IdTienda, iCaja = m.IdCaja;
                // The store and register are taken from the movement when it has them. Only when
                // both are null and something expired do they come from the largest expired
                // portion; on a tie, the first of those in lot order wins.
                if (iTienda is null && iCaja is null && pCaducados.Count > 0)
                {
                    var principal = pCaducados.OrderByDescending(c => c.Puntos).First();
                    iTienda = principal.IdTienda;
                    iCaja = principal.IdCaja;
                }

                efectos.Add(new EfectoPuntos(m, pOtorgados, pQuitados, pCaducados, pLiberados, iTienda, iCaja, pCanjeados));
            }
        }

        return efectos;
    }

    /// <summary>
    /// Construye las partidas de la póliza de puntos de un evento y regresa, aparte,
    /// los puntos caducados que no tienen lote de origen.
    ///
    /// Cada porción se valúa con el factor de canje del año de su origen según
    /// <paramref name="factorCanje"/> (acotado entre 0 y 1; sin tabla, 1), y solo
    /// cuenta si <paramref name="seAsienta"/> acepta la fecha de su origen. El canje
    /// se corrige por la diferencia entre el factor de su origen y el del evento.
    /// </summary>
    public static (IReadOnlyList<PartidaIngreso> Partidas, decimal Caducados, string Nota) Construir(
        EfectoPuntos e, Func<DateTime, bool> seAsienta, decimal valorPunto, CuentasPuntos cuentas,
        Func<int, decimal>? factorCanje = null)
    {
        var vacias = Array.Empty<PartidaIngreso>();
        if (e is null) return (vacias, 0m, "No se recibió el renglón de puntos.");
        if (seAsienta is null) return (vacias, 0m, "No se recibió la regla de qué puntos crearon pasivo.");

        // Factor de canje del año de una fecha, acotado a [0, 1]; sin fecha o sin tabla, 1.
        decimal VNuevo(DateTime? fecha) =>
            fecha is { } f && factorCanje is not null ? Math.Clamp(factorCanje(f.Year), 0m, 1m) : 1m;

        // Negative Otorgados count as zero. The event's own date decides both whether it posts and
        // which year's factor applies.
        var pOtorgados = seAsienta(e.Mov.Fecha) ? Math.Max(0m, e.Otorgados) * VNuevo(e.Mov.Fecha) : 0m;
        var pLiberados = e.Liberados.Where(x => x.FechaOrigen is { } f && seAsienta(f)).Sum(x => x.Puntos * VNuevo(x.FechaOrigen));
        var pCaducados = e.Caducados.Where(x => x.FechaOrigen is { } f && seAsienta(f)).Sum(x => x.Puntos * VNuevo(x.FechaOrigen));
        // Expired points with no origin lot are summed raw, without factor or seAsienta, and
        // always go back in the result, even when no lines are built.
        var sinValorNuevo = e.Caducados.Where(x => x.FechaOrigen is null).Sum(x => x.Puntos);
        var pCanjeados = (e.Canjeados ?? Array.Empty<PorcionPuntos>())
            .Where(x => x.FechaOrigen is { } f && seAsienta(f))
            .Sum(x => x.Puntos * (VNuevo(x.FechaOrigen) - VNuevo(e.Mov.Fecha)));

        // With nothing to value there is no error message, so the missing price or accounts below
        // only matter when some amount is nonzero.
        if (pOtorgados == 0 && pLiberados == 0 && pCaducados == 0 && pCanjeados == 0)
            return (vacias, sinValorNuevo, "");
        if (valorPunto <= 0)
            return (vacias, sinValorNuevo, "No hay valor del punto al canjear: captúrelo en Catálogos → Formas de pago, en la forma marcada «Por puntos».");
        if (cuentas is null || string.IsNullOrWhiteSpace(cuentas.PorRedimir))
            return (vacias, sinValorNuevo, "Falta la cuenta contable de puntos de lealtad por redimir (el pasivo con el cliente). Captúrela en el catálogo.");

        var partidas = new List<PartidaIngreso>();

        // Neto del par contra-venta (cuenta Otorgados) y pasivo (cuenta PorRedimir):
        // lo otorgado menos lo que se quitó del pasivo. Si se quitó más de lo
        // otorgado, el neto va al contrario.
        var pasivo = R(pOtorgados * valorPunto) - R(pLiberados * valorPunto);
        if (pasivo != 0)
        {
            // A missing account returns no lines at all, including pairs already added, so a
            // journal entry is never left partial.
            if (string.IsNullOrWhiteSpace(cuentas.Otorgados))
                return (vacias, sinValorNuevo, "Falta la cuenta contable de puntos de lealtad otorgados (contra-ventas). Captúrela en el catálogo.");

            // A positive net debits contra-sales and credits the liability. A negative net
            // reverses both sides, so each pair balances.
            partidas.Add(pasivo > 0
                ? new PartidaIngreso(cuentas.Otorgados, ConceptoOtorgados, Cargo: pasivo, Abono: 0)
                : new PartidaIngreso(cuentas.Otorgados, ConceptoLiberados, Cargo: 0, Abono: -pasivo));
            partidas.Add(pasivo > 0
                ? new PartidaIngreso(cuentas.PorRedimir, ConceptoOtorgados, Cargo: 0, Abono: pasivo)
                : new PartidaIngreso(cuentas.PorRedimir, ConceptoLiberados, Cargo: -pasivo, Abono: 0));
        }

        // Lo caducado sale del pasivo a la cuenta de puntos caducados.
        var caducados = R(pCaducados * valorPunto);
        if (caducados != 0)
        {
            if (string.IsNullOrWhiteSpace(cuentas.Caducados))
                return (vacias, sinValorNuevo,
                    "Falta la cuenta contable de puntos de lealtad caducados (ventas). Captúrela en el catálogo.");

            // Debit the liability and credit the expired account for the same rounded amount.
            partidas.Add(new PartidaIngreso(cuentas.PorRedimir, ConceptoCaducados, caducados, 0));
            partidas.Add(new PartidaIngreso(cuentas.Caducados, ConceptoCaducados, 0, caducados));
        }

        // El canje de puntos de otro ejercicio se corrige contra la cuenta de canjeados.
        var correccion = R(pCanjeados * valorPunto);
        if (correccion != 0)
        {
            if (string.IsNullOrWhiteSpace(cuentas.Canjeados))
                return (vacias, sinValorNuevo,
                    "Falta la cuenta contable de descuentos por canje de puntos (rol PUNTOS_CANJEADOS): el canje de puntos de otro ejercicio, con otro porcentaje de canje esperado, se corrige contra ella. Captúrela en el catálogo.");

            // A positive correction debits PorRedimir and credits Canjeados. A negative one swaps
            // the sides, and both lines always carry the same amount.
            partidas.Add(correccion > 0
                ? new PartidaIngreso(cuentas.PorRedimir, ConceptoCorreccionCanje, correccion, 0)
                : new PartidaIngreso(cuentas.PorRedimir, ConceptoCorreccionCanje, 0, -correccion));
            partidas.Add(correccion > 0
                ? new PartidaIngreso(cuentas.Canjeados, ConceptoCorreccionCanje, 0, correccion)
                : new PartidaIngreso(cuentas.Canjeados, ConceptoCorreccionCanje, -correccion, 0));
        }

        return (partidas, sinValorNuevo, "");
    }

    /// <summary>
    /// Política de póliza: un evento crea pasivo si cae dentro del inicio de
    /// contabilización y el método de puntos de su año es el de pasivo.
    /// </summary>
    public static bool SeAsienta(DateTime? inicio, Func<int, MetodoPuntos> metodo, DateTime fechaOtorgamiento) =>
        InicioContabilizacion.Contabiliza(inicio, fechaOtorgamiento) && metodo(fechaOtorgamiento.Year) == MetodoPuntos.Pasivo;

    private sealed class Lote
    {
        public decimal Puntos;
        public DateTime? Fecha;
        public int? IdTienda;
        public int? IdCaja;
    }
}
