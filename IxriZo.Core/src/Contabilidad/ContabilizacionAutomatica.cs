using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Lógica pura de la contabilización automática: clasifica qué documentos del libro
/// fiscal no tienen póliza, decide cuándo una cancelación produce o revierte un
/// asiento, consolida las partidas, arma los conceptos y los folios por día. Sin base
/// de datos ni reloj: todo se prueba con entradas fijas.
/// </summary>
public static class ContabilizacionAutomatica
{
    // Tipos de asiento automático. Invariante venta: TipoVenta + "Costo" = TipoVentaCosto,
    // y la cancelación empieza por "CancelacionVenta".
    public const string TipoVenta = "Venta";
    /// <summary>
    /// This must stay equal to TipoVenta followed by "Costo", as the invariant above states.
    /// </summary>
    public const string TipoVentaCosto = "VentaCosto";
    public const string TipoCancelacionVenta = "CancelacionVenta";
    public const string TipoCobroCliente = "CobroCliente";
    public const string TipoCancelacionCobro = "CancelacionCobro";
    public const string TipoCompra = "Compra";
    public const string TipoPagoProveedor = "PagoProveedor";
    public const string TipoDocumentoCancelado = "DocumentoCancelado";
    public const string TipoGasto = "Gasto";
    public const string TipoDevolucionVenta = "DevolucionVenta";
    public const string TipoDevolucionVentaCosto = "DevolucionVentaCosto";
    public const string TipoNotaCreditoCliente = "NotaCreditoCliente";
    public const string TipoNotaCreditoClienteCosto = "NotaCreditoClienteCosto";
    public const string TipoDescuentoPactado = "DescuentoPactadoCliente";
    public const string TipoRebajaCliente = "RebajaCliente";
    public const string TipoRebajaProveedor = "RebajaProveedor";
    public const string TipoRecargaMonedero = "RecargaMonedero";
    public const string TipoPuntosLealtad = "PuntosLealtad";
    public const string TipoCorteCaja = "CorteCaja";
    public const string TipoDevolucionSaldo = "DevolucionSaldoCliente";
    public const string TipoCancelacionDevolucionSaldo = "CancelacionDevolucionSaldo";
    public const string TipoAnticipoCliente = "AnticipoCliente";
    public const string TipoDevolucionAnticipo = "DevolucionAnticipo";
    public const string TipoMovimientoInventario = "MovimientoInventario";
    public const string TipoDevolucionProveedor = "DevolucionProveedor";
    public const string TipoCancelacionDevolucionProveedor = "CancelacionDevolucionProveedor";
    public const string TipoNotaCreditoProveedor = "NotaCreditoProveedor";
    public const string TipoCreditoProveedorAplicado = "CreditoProveedorAplicado";
    public const string TipoRepartoPropina = "RepartoPropina";
    public const string TipoDepositoBanco = "DepositoBanco";
    public const string TipoCompraSaldo = "CompraSaldoRecargas";
    public const string TipoFacturaDirecta = "FacturaDirecta";
    public const string TipoFacturaDirectaCosto = "FacturaDirectaCosto";
    public const string TipoRevaluacionCambiaria = "RevaluacionCambiaria";
    public const string TipoReversionRevaluacion = "ReversionRevaluacionCambiaria";
    public const string TipoTraspasoCaja = "TraspasoCaja";
    public const string TipoTraspasoAlmacen = "TraspasoAlmacen";
    public const string TipoTraspasoAlmacenOrigen = "TraspasoAlmacenOrigen";
    public const string TipoPerdidaTraspaso = "PerdidaTraspaso";
    public const string TipoAperturaInventario = "AperturaInventario";
    public const string TipoCargoClienteIva = "CargoClienteIva";
    public const string TipoCargoProveedorIva = "CargoProveedorIva";
    /// <summary>
    /// Origin names form a separate set from the entry types. Several share the same text as a
    /// type, but the two sets are not interchangeable.
    /// </summary>
    public const string OrigenVentasDia = "VentasDia";
    public const string OrigenCostoVentasDia = "CostoVentasDia";
    public const string OrigenCancelacionVenta = "CancelacionVenta";
    public const string OrigenCancelacionVentaCosto = "CancelacionVentaCosto";
    public const string OrigenCobroCliente = "CobroCliente";
    public const string OrigenDevolucionVenta = "DevolucionVenta";
    public const string OrigenNotaCreditoCliente = "NotaCreditoCliente";
    public const string OrigenCancelacionNotaCreditoCliente = "CancelacionNotaCreditoCliente";
    public const string OrigenDescuentoPactado = "DescuentoPactadoCliente";
    public const string OrigenCancelacionDescuentoPactado = "CancelacionDescuentoPactado";
    public const string OrigenRebajaCliente = "RebajaCliente";
    public const string OrigenCancelacionRebajaCliente = "CancelacionRebajaCliente";
    public const string OrigenRebajaProveedor = "RebajaProveedor";
    public const string OrigenCreditoProveedorAplicado = "CreditoProveedorAplicado";
    public const string OrigenRecargasMonederoDia = "RecargasMonederoDia";
    public const string OrigenPuntosLealtadDia = "PuntosLealtadDia";
    public const string OrigenCorteCaja = "CorteCaja";
    public const string OrigenDevolucionSaldo = "DevolucionSaldoCliente";
    public const string OrigenCancelacionDevolucionSaldo = "CancelacionDevolucionSaldo";
    public const string OrigenAnticipoCliente = "AnticipoCliente";
    public const string OrigenDevolucionAnticipo = "DevolucionAnticipo";
    public const string OrigenInventarioDia = "InventarioDia";
    public const string OrigenDevolucionProveedor = "DevolucionProveedor";
    public const string OrigenCancelacionDevolucionProveedor = "CancelacionDevolucionProveedor";
    public const string OrigenNotaCreditoProveedor = "NotaCreditoProveedor";
    public const string OrigenRepartoPropina = "RepartoPropina";
    public const string OrigenFacturaDirecta = "FacturaDirecta";
    public const string OrigenCancelacionFacturaDirecta = "CancelacionFacturaDirecta";
    public const string OrigenRevaluacionCambiaria = "RevaluacionCambiaria";
    public const string OrigenReversionRevaluacion = "ReversionRevaluacionCambiaria";
    public const string OrigenTraspasoCaja = "TraspasoCaja";
    public const string OrigenTraspasoAlmacen = "TraspasoAlmacen";
    public const string OrigenTraspasoAlmacenOrigen = "TraspasoAlmacenOrigen";
    public const string OrigenPerdidaTraspaso = "PerdidaTraspaso";
    public const string OrigenAperturaInventarioDia = "AperturaInventarioDia";
    public const string OrigenCargoClienteIva = "CargoClienteIva";
    public const string OrigenCancelacionCargoClienteIva = "CancelacionCargoClienteIva";
    public const string OrigenCargoProveedorIva = "CargoProveedorIva";
    public const string OrigenCancelacionCargoProveedorIva = "CancelacionCargoProveedorIva";
    // Longitud máxima del concepto de un asiento.
    public const int LargoConcepto = 200;

    // Nombre del documento en pantallas y reportes.
    public static string NombreTipo(string tipo) => tipo switch
    {
        TipoVenta => "Venta (ingresos)",
        TipoVentaCosto => "Venta (costo)",
        TipoCancelacionVenta => "Cancelación de venta",
        TipoCobroCliente => "Cobro a cliente",
        TipoCancelacionCobro => "Cobro cancelado",
        TipoCompra => TipoCompra,
        TipoPagoProveedor => "Pago a proveedor",
        TipoDocumentoCancelado => "Compra o pago cancelado",
        TipoGasto => TipoGasto,
        TipoDevolucionVenta => "Devolución de venta",
        TipoDevolucionVentaCosto => "Devolución de venta (costo)",
        TipoNotaCreditoCliente => "Nota de crédito a cliente",
        TipoNotaCreditoClienteCosto => "Nota de crédito a cliente (costo)",
        TipoRecargaMonedero => "Recarga de monedero",
        TipoPuntosLealtad => "Puntos de lealtad",
        TipoCorteCaja => "Corte de caja",
        TipoDevolucionSaldo => "Devolución de saldo a favor",
        TipoCancelacionDevolucionSaldo => "Devolución de saldo a favor cancelada",
        TipoAnticipoCliente => "Anticipo de cliente",
        TipoDevolucionAnticipo => "Devolución de anticipo",
        TipoMovimientoInventario => "Merma o diferencia de inventario",
        TipoDevolucionProveedor => "Devolución a proveedor",
        TipoCancelacionDevolucionProveedor => "Devolución a proveedor cancelada",
        TipoNotaCreditoProveedor => "Nota de crédito de proveedor",
        TipoCreditoProveedorAplicado => "Crédito de devolución aplicado a una compra",
        TipoRepartoPropina => "Reparto de propinas",
        TipoDepositoBanco => "Depósito al banco",
        TipoCompraSaldo => "Compra de saldo de recargas",
        TipoRevaluacionCambiaria => "Revaluación de proveedores en otra moneda",
        TipoReversionRevaluacion => "Reversa de la revaluación",
        TipoFacturaDirecta => "Factura directa",
        TipoFacturaDirectaCosto => "Factura directa (costo)",
        TipoTraspasoCaja => "Traspaso entre cajas",
        TipoTraspasoAlmacen => "Traspaso de mercancía entre tiendas",
        TipoTraspasoAlmacenOrigen => "Traspaso de mercancía entre tiendas (la que envía)",
        TipoPerdidaTraspaso => "Pérdida en el camino de un traspaso",
        TipoAperturaInventario => "Existencia inicial o carga masiva de inventario",
        TipoCargoClienteIva => "Otro cargo a cliente con IVA",
        TipoCargoProveedorIva => "Nota de débito u otro cargo de proveedor con IVA",
        _ => tipo ?? ""
    };

    /// <summary>
    /// Clasifica un documento del libro respecto de su póliza y del punto de inicio
    /// (y, opcionalmente, los rangos ya cubiertos por pólizas de periodo). Sin
    /// <paramref name="inicio"/> no hay referencia y no se puede contabilizar nada.
    /// </summary>
    /// <param name="fechaDocumento">Fecha usada para comparar con el inicio.</param>
    /// <param name="cancelado">El documento se canceló.</param>
    /// <param name="yaContabilizado">Ya existe su póliza.</param>
    /// <param name="inicio">Inicio de operaciones; null si no se fijó.</param>
    /// <param name="cubiertos">Rangos de pólizas existentes (opcional).</param>
    public static EstadoContable Clasificar(
        DateTime fechaDocumento,
        bool cancelado,
        bool yaContabilizado,
        DateTime? inicio,
        IEnumerable<RangoCubierto>? cubiertos = null)
    {
        // The start check runs before every other test, so a missing start date, or a document
        // dated before it, reports AnteriorAlInicio even when the document is already posted or
        // cancelled. Only the calendar day is compared: a document at 23:59 on the start day still
        // counts as on or after the start.
        if (inicio is null || fechaDocumento.Date < inicio.Value.Date)
        {
            return EstadoContable.AnteriorAlInicio;
        }
        // This runs before the cancellation test, so a posted document that was later cancelled
        // reports YaContabilizado. Its reversal is decided separately by DecidirCancelacion.
        if (yaContabilizado)
        {
            return EstadoContable.YaContabilizado;
        }
        // No procesa un documento cancelado sin póliza previa.
        if (cancelado)
        {
            return EstadoContable.CanceladoSinContabilizar;
        }
        // Un documento dentro de un rango que otra póliza ya cubrió se contabilizaría
        // dos veces.
        if (cubiertos is not null && cubiertos.Any(c => c.Contiene(fechaDocumento)))
        {
            return EstadoContable.CubiertoPorPeriodo;
        }
        return EstadoContable.Pendiente;
    }

    /// <summary>Qué hacer cuando un documento ya contabilizado se cancela.</summary>
    /// <param name="cancelada">El documento está cancelado ahora.</param>
    /// <param name="contabilizada">Existe una póliza de su origen.</param>
    /// <param name="conContraAsiento">Ya existe su contra-asiento.</param>
    public static AccionCancelacion DecidirCancelacion(bool cancelada, bool contabilizada, bool conContraAsiento) =>
        conContraAsiento && !contabilizada
            ? AccionCancelacion.AnularContraAsientoHuerfano
            : cancelada && contabilizada && !conContraAsiento
                ? AccionCancelacion.EmitirContraAsiento
                : AccionCancelacion.Ninguna;


    /// <summary>
    /// Rango cubierto por una póliza de periodo. El inicio se toma del documento
    /// origen leído como yyyyMMdd; el fin, del rango "dd/MM/yyyy a dd/MM/yyyy" del
    /// concepto cuando empieza ese mismo día, y si no, de la fecha de la póliza
    /// (nunca antes del inicio). Null si el documento no es una fecha.
    /// </summary>
    /// <param name="idDocumento">Documento origen (yyyyMMdd).</param>
    /// <param name="fecha">Fecha de la póliza.</param>
    /// <param name="concepto">Concepto de la póliza (opcional).</param>
    public static RangoCubierto? RangoDePolizaDePeriodo(
        int? idDocumento,
        DateTime fecha,
        string concepto,
        int idPoliza = 0,
        string folio = "")
    {
        // The id is printed with invariant digits and must read as a real yyyyMMdd date. 20240315
        // gives March 15, 2024, while 2024, 20241340 or a negative id give null.
        if (idDocumento is null ||
            !DateTime.TryParseExact(
                idDocumento.Value.ToString(CultureInfo.InvariantCulture),
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var desde))
        {
            return null;
        }

        // By default the range ends on the policy's own day.
        var hasta = fecha.Date;

        // Cierre del rango según el patrón "dd/MM/yyyy a dd/MM/yyyy" del concepto. Un
        // intervalo que no empieza en el día del documento no extiende el rango.
        var m = RangoEnConcepto.Match(concepto ?? "");
        // The concept's range extends the end only if both dates parse, the first date equals the
        // document's day and the second is not earlier. For document 20240301, "01/03/2024 a
        // 31/03/2024" gives an end of March 31. "02/03/2024 a 31/03/2024" is ignored, and the end
        // stays at the policy date.
        if (m.Success &&
            DateTime.TryParseExact(m.Groups[1].Value, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var inicio) &&
            DateTime.TryParseExact(m.Groups[2].Value, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fin) &&
            inicio.Date == desde.Date &&
            fin >= inicio)
        {
            hasta = fin.Date;
        }

        // A policy dated before its source day would give an inverted range. It is clamped to a
        // single day so that Desde <= Hasta always holds.
        if (hasta < desde)
        {
            hasta = desde;
        }

        // A null folio is stored as an empty string.
        return new RangoCubierto(desde.Date, hasta, idPoliza, folio ?? "");
    }

    /// <summary>
    /// Only the first match in the concept is used. The word "a" must have at least one whitespace
    /// character on each side.
    /// </summary>
    private static readonly Regex RangoEnConcepto = new(
        @"(\d{2}/\d{2}/\d{4})\s+a\s+(\d{2}/\d{2}/\d{4})",
        RegexOptions.CultureInvariant);

    /// <summary>Primer rango de la colección que cruza (por días) el intervalo
    /// dado, o null si no cruza ninguno.</summary>
    public static RangoCubierto? Sobrepuesto(
        DateTime desde,
        DateTime hasta,
        IEnumerable<RangoCubierto>? cubiertos) =>
        (cubiertos ?? [])
            .Where(c => c.Desde.Date <= hasta.Date && desde.Date <= c.Hasta.Date)
            .OrderBy(c => c.Desde)
            .Cast<RangoCubierto?>()
            .FirstOrDefault();

    /// <summary>
    /// Monto que queda a crédito del cliente: cargo del libro menos lo pagado al
    /// momento del documento, en dos decimales y sin negativos.
    /// </summary>
    public static decimal CreditoDeVenta(decimal cargoDelLibro, decimal pagadoAlMomento) =>
        Math.Round(Math.Max(0m, cargoDelLibro - Math.Max(0m, pagadoAlMomento)), 2);

    /// <summary>Un cargo a crédito del libro: su movimiento, su monto y si sigue
    /// activo.</summary>
    public readonly record struct CargoCredito(long IdMovimiento, decimal Monto, bool Activo);

    /// <summary>Crédito de la venta: suma de los cargos activos con monto positivo.
    /// Si ninguno está activo, el monto del de mayor id.</summary>
    public static decimal ImporteCredito(IEnumerable<CargoCredito>? cargos)
    {
        // Zero and negative charges are ignored, and an empty or null input gives 0. For example,
        // active 100 and 50 with an inactive 30 give 150. With none active, ids 5 (80) and 9 (60)
        // give 60, the amount of the highest id.
        var todos = (cargos ?? []).Where(c => c.Monto > 0m).ToList();
        if (todos.Count == 0)
        {
            return 0m;
        }
        return Math.Round(todos.Any(c => c.Activo)
            ? todos.Where(c => c.Activo).Sum(c => c.Monto)
            : todos.OrderByDescending(c => c.IdMovimiento).First().Monto, 2);
    }

    // ---------- Asientos persistidos ----------

    /// <summary>
    /// Serializa partidas: una fila "cuenta TAB concepto TAB cargo TAB abono" por
    /// partida, separadas por LF, con punto decimal y al menos dos decimales.
    /// </summary>
    public static string Serializar(IEnumerable<PartidaIngreso> partidas)
    {
        var sb = new StringBuilder();
        foreach (var p in partidas ?? [])
        {
            // The line feed goes only between rows, so there is no trailing separator, and an
            // empty input gives "".
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
            // Limpio turns tabs and line breaks into spaces, so each row always splits back into
            // exactly four fields. The "0.00##" format keeps two to four decimals: 5 becomes
            // "5.00", and 1.23456 is rounded to "1.2346".
            sb.Append(Limpio(p.Cuenta)).Append('\t')
              .Append(Limpio(p.Concepto)).Append('\t')
              .Append(p.Cargo.ToString("0.00##", CultureInfo.InvariantCulture)).Append('\t')
              .Append(p.Abono.ToString("0.00##", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Inverso de Serializar; vacío si el texto está vacío o mal formado.</summary>
    public static IReadOnlyList<PartidaIngreso> Deserializar(string? texto)
    {
        var partidas = new List<PartidaIngreso>();
        // Null, empty or whitespace-only text gives an empty list.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return partidas;
        }
        foreach (var linea in texto.Split('\n'))
        {
            // Empty lines, such as those left by a trailing LF, are skipped rather than treated as
            // malformed.
            if (linea.Length == 0)
            {
                continue;
            }
            // A trailing CR is dropped, so CRLF text also parses. The split is not trimmed, so the
            // account and concept are kept exactly as written.
            var campos = linea.TrimEnd('\r').Split('\t');
            // Any single bad row, whether it has the wrong field count, an unparsable amount or a
            // negative amount, discards the whole list rather than returning a partial entry.
            // NumberStyles.Number also accepts a leading sign and thousands separators, which is
            // why negatives are checked separately.
            if (campos.Length != 4 ||
                !decimal.TryParse(campos[2], NumberStyles.Number, CultureInfo.InvariantCulture, out var cargo) ||
                !decimal.TryParse(campos[3], NumberStyles.Number, CultureInfo.InvariantCulture, out var abono) ||
                cargo < 0m || abono < 0m)
            {
                return Array.Empty<PartidaIngreso>();
            }
            partidas.Add(new PartidaIngreso(campos[0], campos[1], cargo, abono));
        }
        return partidas;
    }

    /// <summary>
    /// Intercambia cargo y abono partida por partida: cuentas y conceptos quedan
    /// idénticos.
    /// </summary>
    public static IReadOnlyList<PartidaIngreso> Invertir(IEnumerable<PartidaIngreso>? partidas) =>
        (partidas ?? []).Select(p => new PartidaIngreso(p.Cuenta, p.Concepto, p.Abono, p.Cargo)).ToList();

    /// <summary>
    /// Saldo por cuenta y concepto de varios asientos — cargo menos abono —, sólo
    /// los distintos de cero, redondeados a 2 decimales: cargos antes que abonos,
    /// cada grupo por cuenta y concepto ordinales.
    /// </summary>
    public static IReadOnlyList<PartidaIngreso> Sumar(IEnumerable<IEnumerable<PartidaIngreso>>? asientos)
    {
        var saldos = new Dictionary<(string Cuenta, string Concepto), decimal>();
        foreach (var asiento in asientos ?? [])
        {
            foreach (var p in asiento ?? [])
            {
                // A null account or concept is grouped with the empty string under the same key.
                var clave = (p.Cuenta ?? "", p.Concepto ?? "");
                saldos.TryGetValue(clave, out var acumulado);
                // Lines with the same account and concept net against each other across all
                // entries. A charge of 100 and a credit of 30 on the same key leave a single
                // charge line of 70.
                saldos[clave] = acumulado + p.Cargo - p.Abono;
            }
        }
        // Rounding happens once, after the netting, and away from zero: a net of 0.005 becomes
        // 0.01. Keys whose net rounds to 0.00 are dropped entirely.
        var netos = saldos
            .Select(kv => (kv.Key.Cuenta, kv.Key.Concepto,
                           Saldo: Math.Round(kv.Value, 2, MidpointRounding.AwayFromZero)))
            .Where(x => x.Saldo != 0m)
            .ToList();
        // Ordinal ordering makes the output independent of the current culture, so the same input
        // always gives the same line order.
        return netos
            .Where(x => x.Saldo > 0m)
            .OrderBy(x => x.Cuenta, StringComparer.Ordinal)
            .ThenBy(x => x.Concepto, StringComparer.Ordinal)
            .Select(x => new PartidaIngreso(x.Cuenta, x.Concepto, x.Saldo, 0m))
            .Concat(netos.Where(x => x.Saldo < 0m)
                .OrderBy(x => x.Cuenta, StringComparer.Ordinal)
                .ThenBy(x => x.Concepto, StringComparer.Ordinal)
                .Select(x => new PartidaIngreso(x.Cuenta, x.Concepto, 0m, -x.Saldo)))
            .ToList();
    }

    /// <summary>Cargos y abonos difieren en menos de un centavo y el asiento no está
    /// vacío.</summary>
    public static bool Cuadra(IEnumerable<PartidaIngreso>? partidas)
    {
        var todas = (partidas ?? []).ToList();
        // The difference is rounded to four places and must be under one cent. Totals of 100.00
        // against 99.995 still balance, while an empty entry never balances.
        return todas.Count > 0
            && Math.Abs(Math.Round(todas.Sum(p => p.Cargo) - todas.Sum(p => p.Abono), 4)) < 0.01m;
    }

    /// <summary>Total de cargo de un asiento.</summary>
    public static decimal Importe(IEnumerable<PartidaIngreso>? partidas) =>
        Math.Round((partidas ?? []).Sum(p => p.Cargo), 2);

    // ---------- Conceptos ----------

    /// <summary>
    /// Arma un concepto de póliza con prefijo, variable y sufijo opcional sin rebasar
    /// <see cref="LargoConcepto"/>: la variable se recorta. Si prefijo y sufijo no
    /// caben juntos, se recorta su unión.
    /// </summary>
    public static string Concepto(
        string prefijo,
        string variable,
        string? sufijo = null)
    {
        var p = prefijo ?? string.Empty;
        var v = (variable ?? string.Empty).Trim();
        var s = sufijo ?? string.Empty;
        // This is the room left for the variable part. With a 20-character prefix and a
        // 10-character suffix, the variable gets up to 170 characters.
        var disponible = LargoConcepto - p.Length - s.Length;
        // When prefix and suffix alone exceed the limit, the variable is dropped and the joined
        // text is cut. The suffix may then be lost partly or entirely.
        if (disponible < 0)
        {
            return Corte(p + s, LargoConcepto);
        }
        if (v.Length > disponible)
        {
            // Trailing spaces exposed by the cut are removed, so the result can be shorter than
            // the limit.
            v = Corte(v, disponible).TrimEnd();
        }
        return p + v + s;
    }

    // Corta respetando los pares sustitutos UTF-16: si el límite caería entre los dos, se
    // retrocede al primero para no partir el texto.
    private static string Corte(string s, int largo)
    {
        if (s.Length <= largo)
        {
            return s;
        }
        // When the last kept character is a high surrogate, one fewer character is kept and the
        // result is one below the limit. A limit of 0 gives an empty string.
        var corte = largo > 0 && char.IsHighSurrogate(s[largo - 1]) ? largo - 1 : largo;
        return s[..corte];
    }

    /// <summary>
    /// Agrupa documentos por día y tienda. Orden: fecha y tienda, con la tienda nula
    /// primero.
    /// </summary>
    public static IReadOnlyList<(
        DateTime Dia,
        int? TiendaId,
        IReadOnlyList<T> Items)> AgruparPorDia<T>(
        IEnumerable<T>? documentos,
        Func<T, DateTime> fecha,
        Func<T, int?> tienda) =>
        (documentos ?? [])
            .GroupBy(d => (fecha(d).Date, tienda(d)))
            .OrderBy(g => g.Key.Date)
            .ThenBy(g => g.Key.Item2 ?? int.MinValue)
            .Select(g => (g.Key.Date, g.Key.Item2, (IReadOnlyList<T>)g.ToList()))
            .ToList();

    /// <summary>Folio de la póliza de un día: prefijo-yyyyMMdd, con -Tn cuando se
    /// indica la tienda.</summary>
    public static string FolioDia(string prefijo, DateTime dia, int? idTienda) =>
        $"{prefijo}-{dia:yyyyMMdd}{(idTienda is { } t ? $"-T{t}" : "")}";

    /// <summary>
    /// This is used only for account and concept when serializing. It also trims the text, so
    /// leading or trailing spaces do not survive a round trip.
    /// </summary>
    private static string Limpio(string? s) =>
        (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}
