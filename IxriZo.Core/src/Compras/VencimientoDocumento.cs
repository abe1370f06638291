namespace IxriZo.Core.Compras;

using System.Globalization;

/// <summary>
/// Control del vencimiento de los DOCUMENTOS de compra por PROVEEDOR. La fecha compromiso
/// capturada GANA. Si el documento no traía fecha, el vencimiento se deriva de la fecha de la
/// compra más los días de crédito de la condición de pago del proveedor. Si no hay ninguna de
/// las dos, el documento NO se clasifica (NO vence).
///
/// Núcleo puro (sin BD) con su espejo en SQL. Cuenta días ENTEROS contra la fecha natural del
/// documento y da las etiquetas en español.
/// </summary>
public static class VencimientoDocumento
{
    /// <summary>Días de holgura para marcar un documento POR VENCER.</summary>
    public const int DiasUrgente = 7;

    /// <summary>
    /// VENCIMIENTO EFECTIVO de una COMPRA. <paramref name="capturado"/> (la fecha compromiso
    /// escrita a mano) GANA. Si es NULL, vale <paramref name="fechaCompra"/> más los días de
    /// crédito del proveedor (<paramref name="diasCreditoProveedor"/>, null si no hay condición
    /// de pago). Si no hay ninguna de las dos → null (no vence). Los días de crédito negativos
    /// cuentan como 0. Espejo de <see cref="VencimientoCompraSql"/>.
    /// </summary>
    public static DateTime? VencimientoDeCompra(DateTime? capturado, DateTime fechaCompra,
        int? diasCreditoProveedor)
    {
        // A captured date wins even if it falls before the purchase date; only its time of day is
        // dropped.
        if (capturado is { } v) return v.Date;
        // A null credit term means the supplier has no payment condition, so the document never
        // falls due.
        if (diasCreditoProveedor is not { } dias) return null;
        // Negative credit days are clamped to zero, so the due date is never earlier than the
        // purchase day.
        return fechaCompra.Date.AddDays(Math.Max(0, dias));
    }

    /// <summary>
    /// Expresión SQL del vencimiento EFECTIVO de una COMPRA. La fecha compromiso
    /// <paramref name="colCapturado"/> GANA. Si es NULL, se usa <paramref name="colFecha"/> más
    /// los días de crédito de la condición de pago del proveedor con mayor IdCondicion, siempre
    /// que <paramref name="hayCondiciones"/>. Los días negativos cuentan como 0, igual que en
    /// <see cref="VencimientoDeCompra"/>. Si no hay ninguna de las dos → NULL (no vence).
    /// Con <paramref name="colCapturado"/> = null se devuelve sólo la derivación.
    /// </summary>
    public static string VencimientoCompraSql(string? colCapturado, string colFecha,
        string colProveedor, bool hayCondiciones)
    {
        // The subquery picks the condition with the highest IdCondicion; the CASE clamps negative
        // days just as the C# version does.
        var derivado = hayCondiciones
            ? $"(SELECT TOP (1) DATEADD(DAY, CASE WHEN vcp.DiasCredito < 0 THEN 0 "
              + $"ELSE vcp.DiasCredito END, CAST({colFecha} AS DATE)) FROM dbo.CondicionesPagoProveedor vcp "
              + $"WHERE vcp.IdProveedor = {colProveedor} ORDER BY vcp.IdCondicion DESC)"
            : "CAST(NULL AS DATE)";
        // COALESCE lets the captured date win and falls back to the derived one, so both paths
        // give the same date.
        return colCapturado is null ? derivado : $"COALESCE(CAST({colCapturado} AS DATE), {derivado})";
    }

    /// <summary>
    /// Saldo VIVO de la COMPRA: <c>SaldoPendiente</c>, con el <c>Total</c> como respaldo.
    /// <paramref name="alias"/> es el alias de la tabla de COMPRA. Es distinto de
    /// <see cref="VencimientoCompraSql"/>, que da la FECHA de la compra.
    /// </summary>
    public static string SaldoCompraSql(string? alias) => $"ISNULL({alias}.SaldoPendiente, {alias}.Total)";

    /// <summary>Días que faltan para el vencimiento: negativo = vencido hace N; 0 = hoy. Día entero.</summary>
    public static int? DiasRestantes(DateTime? vencimiento, DateTime hoy) =>
        vencimiento is null ? null : (int)(vencimiento.Value.Date - hoy.Date).TotalDays;

    /// <summary>
    /// Situación del documento para su semáforo. Con <paramref name="diasHorizonte"/>, lo que
    /// vence más allá del horizonte es <see cref="SituacionVencimiento.Vigente"/>. Sin horizonte,
    /// toda fecha futura es <see cref="SituacionVencimiento.PorVencer"/>.
    /// </summary>
    public static SituacionVencimiento Clasificar(DateTime? vencimiento, DateTime hoy, int? diasHorizonte = null)
    {
        // The count is in whole days, so a due date later today still counts as 0 (due today), not
        // overdue.
        var dias = DiasRestantes(vencimiento, hoy);
        if (dias is null) return SituacionVencimiento.SinVencimiento;
        if (dias < 0) return SituacionVencimiento.Vencido;
        // A negative horizon is treated as 0, so every future date becomes Vigente and only today
        // stays PorVencer.
        if (diasHorizonte is { } h && dias > Math.Max(0, h)) return SituacionVencimiento.Vigente;
        return SituacionVencimiento.PorVencer;
    }

    /// <summary>
    /// No horizon is passed here, because only the overdue test matters and the horizon never turns
    /// a date overdue.
    /// </summary>
    public static bool EsVencido(DateTime? vencimiento, DateTime hoy) =>
        Clasificar(vencimiento, hoy) == SituacionVencimiento.Vencido;

    /// <summary>
    /// Por vencer en los próximos <see cref="DiasUrgente"/> días (hoy incluido). Un documento
    /// vencido es «vencido», no «por vencer».
    /// </summary>
    public static bool EsUrgente(DateTime? vencimiento, DateTime hoy)
    {
        // Due today counts as urgent, and so does exactly seven days ahead: the range 0..7 is
        // inclusive at both ends.
        var dias = DiasRestantes(vencimiento, hoy);
        return dias is not null && dias >= 0 && dias <= DiasUrgente;
    }

    /// <summary>
    /// El documento cae en el rango del filtro. Sin filtro pasa todo; con filtro, un documento
    /// sin fecha no pasa. Un rango invertido deja vacía la lista.
    /// </summary>
    public static bool EnFiltro(DateTime? vencimiento, DateTime? desde, DateTime? hasta)
    {
        // With no filter, undated documents pass too; once either end is set they are left out.
        if (desde is null && hasta is null) return true;
        if (vencimiento is not { } v) return false;
        if (desde is { } d && v.Date < d.Date) return false;
        if (hasta is { } h && v.Date > h.Date) return false;
        return true;
    }

    /// <summary>Etiqueta del semáforo.</summary>
    public static string Texto(DateTime? vencimiento, DateTime hoy)
    {
        var dias = DiasRestantes(vencimiento, hoy);
        if (dias is null) return "Sin vencimiento";
        // Overdue by one day says "Vencido hace 1 día"; any other count takes the plural "días".
        if (dias < 0) return "Vencido hace " + (-dias.Value).ToString(CultureInfo.InvariantCulture)
                             + (dias == -1 ? " día" : " días");
        if (dias == 0) return "Vence hoy";
        if (dias == 1) return "Vence mañana";
        return "Vence en " + dias.Value.ToString(CultureInfo.InvariantCulture) + " días";
    }

    /// <summary>
    /// Número y saldo de las cuatro situaciones sobre pares (vencimiento, saldo), más el número
    /// de documentos urgentes.
    /// </summary>
    public static Resumen Resumir(
        IEnumerable<(DateTime? Vencimiento, decimal Saldo)> documentos, DateTime hoy,
        int? diasHorizonte = null)
    {
        decimal vencido = 0, porVencer = 0, vigente = 0, sinVencimiento = 0;
        int docVencidos = 0, docPorVencer = 0, docVigentes = 0, docSinVencimiento = 0, docUrgentes = 0;
        foreach (var (fecha, saldo) in documentos)
        {
            // The horizon only splits PorVencer from Vigente; a null date goes to the default
            // branch as SinVencimiento.
            switch (Clasificar(fecha, hoy, diasHorizonte))
            {
                case SituacionVencimiento.Vencido: vencido += saldo; docVencidos++; break;
                case SituacionVencimiento.PorVencer: porVencer += saldo; docPorVencer++; break;
                case SituacionVencimiento.Vigente: vigente += saldo; docVigentes++; break;
                default: sinVencimiento += saldo; docSinVencimiento++; break;
            }
            // Urgency is counted apart from the situation, so an urgent document also stays in its
            // own bucket (PorVencer or Vigente).
            if (EsUrgente(fecha, hoy)) docUrgentes++;
        }
        return new Resumen(vencido, docVencidos, porVencer, docPorVencer, vigente, docVigentes,
            sinVencimiento, docSinVencimiento, docUrgentes);
    }

    /// <summary>El saldo y el número de documentos de las cuatro situaciones, y los urgentes.</summary>
    public sealed record Resumen(decimal Vencido, int DocumentosVencidos, decimal PorVencer,
        int DocumentosPorVencer, decimal Vigente, int DocumentosVigentes,
        decimal SinVencimiento, int DocumentosSinVencimiento, int Urgentes)
    {
        /// <summary>
        /// The four buckets cover every document with no overlap, so Total is the sum of all
        /// balances given.
        /// </summary>
        public decimal Total => Vencido + PorVencer + Vigente + SinVencimiento;

        public int Documentos => DocumentosVencidos + DocumentosPorVencer
                                 + DocumentosVigentes + DocumentosSinVencimiento;
    }
}
