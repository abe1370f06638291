using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Produccion;

namespace IxriZo.Core.Documentos;

/// <summary>
/// Lo que vio el lector de un tipo de documento: de dónde a dónde va la mercancía, qué hizo
/// con el dinero y si se blindó frente a la Hacienda.
/// </summary>
public sealed record HechosDocumento
{
    /// <summary>Tipo ya resuelto con su clasificación.</summary>
    public TipoDocumento Tipo { get; init; } = new();

    /// <summary>Folio como lo conoce el cajero.</summary>
    public string Folio { get; init; } = string.Empty;

    public EstadoDocumento Estado { get; init; }

    /// <summary>Monto del movimiento.</summary>
    public decimal? Total { get; init; }

    /// <summary>Renglones que entraron al almacén.</summary>
    public int Entradas { get; init; }

    /// <summary>Renglones que salieron del almacén.</summary>
    public int Salidas { get; init; }

    /// <summary>Reverso de una cancelación: la mercancía regresó al almacén.</summary>
    public bool ReversoDeCancelacion { get; init; }

    /// <summary>Almacenes de un traspaso interno.</summary>
    public string? AlmacenOrigen { get; init; }
    public string? AlmacenDestino { get; init; }

    /// <summary>Pagos del documento con su naturaleza.</summary>
    public IReadOnlyList<PagoHecho> Pagos { get; init; } = Array.Empty<PagoHecho>();

    /// <summary>Saldo que queda por cobrar o por pagar. Null = sin dato.</summary>
    public decimal? SaldoPendiente { get; init; }

    public EstadoFiscal Fiscal { get; init; }

    /// <summary>Folio del documento fiscal que ampara al documento. Vacío = sin dato.</summary>
    public string? DocumentoFiscal { get; init; }

    /// <summary>
    /// Si es false, no se conoce el movimiento de almacén y la línea no afirma nada sobre la mercancía.
    /// </summary>
    public bool AlmacenConocido { get; init; } = true;

    /// <summary>Lo mismo para los pagos: si no se conocen, la frase de dinero de un cobro se omite.</summary>
    public bool PagosConocidos { get; init; } = true;

    /// <summary>Texto del estatus tal cual, mostrado cuando el estado es Otro.</summary>
    public string? EstatusTexto { get; init; }
}

/// <summary>
/// Un documento en lenguaje de negocio: su título, una línea con lo que movió, su estado y el juicio de ese estado.
/// </summary>
public sealed record EtiquetaDocumento(string Titulo, string Linea, string Estado, JuicioEstado Juicio);

/// <summary>
/// Traductor puro: recibe los hechos que leyó el lector y devuelve la etiqueta del documento en una línea.
/// </summary>
public static class MovimientoDocumento
{
    /// <summary>Tipos de documento cuyo estatus se da por vigente.</summary>
    private static readonly System.Collections.Generic.HashSet<string> EstatusDePago =
        new(StringComparer.Ordinal) { "Venta", "Compra", "Gasto" };

    /// <summary>Estatus que se leen como vigentes.</summary>
    private static readonly System.Collections.Generic.HashSet<string> EstatusVivos =
        new(StringComparer.Ordinal)
        {
            "vigente", "activa", "activo", "aplicada", "aplicado", "recibida", "recibido",
            "cerrada", "cerrado", "timbrada", "timbrado", "completada", "completado",
            "terminada", "terminado", "entregada", "entregado", "cobrada", "cobrado",
            "pagada", "pagado", "aceptada", "aceptado", "autorizada", "autorizado",
            "surtida", "surtido", "procesada", "procesado", "emitida", "emitido",
            "registrada", "registrado", "confirmada", "confirmado", "liquidada",
            "liquidado", "parcial", "facturada", "facturado",
        };

    public static EtiquetaDocumento Describir(HechosDocumento h)
    {
        TipoDocumento tipo = h.Tipo;
        string titulo = tipo.Nombre + " · " + h.Folio;

        // Precedence rule: a document whose own status reads as current but whose tax status is
        // cancellation-in-progress is shown as in process of cancellation, so the fiscal state
        // overrides a plain current status only; any other status is kept as is.
        EstadoDocumento estado = h.Estado == EstadoDocumento.Vigente
                                 && h.Fiscal == EstadoFiscal.CancelacionEnProceso
            ? EstadoDocumento.CancelacionEnProceso : h.Estado;
        (string estadoTexto, JuicioEstado juicio) = estado switch
        {
            EstadoDocumento.Cancelada => ("Cancelada", JuicioEstado.Malo),
            EstadoDocumento.CancelacionEnProceso => ("En proceso de cancelación", JuicioEstado.Alerta),
            EstadoDocumento.Pendiente => ("Pendiente", JuicioEstado.Alerta),
            EstadoDocumento.Abierta => ("Abierta", JuicioEstado.Neutro),
            EstadoDocumento.EnCamino => ("En camino", JuicioEstado.Neutro),
            EstadoDocumento.Rechazada => ("Rechazada", JuicioEstado.Malo),
            EstadoDocumento.Otro => (string.IsNullOrWhiteSpace(h.EstatusTexto)
                    ? "Sin estatus" : h.EstatusTexto!.Trim(),
                SinAcentos(h.EstatusTexto).ToLowerInvariant().Contains("error")
                    ? JuicioEstado.Alerta : JuicioEstado.Neutro),
            _ => ("Vigente", JuicioEstado.Bueno),
        };

        // Un asiento sin renglones que muevan almacén no lleva frase de mercancía:
        // el documento es contable y solo tiene dinero que decir.
        if (tipo.Dinero == DineroDocumento.Asiento && h.Entradas == 0 && h.Salidas == 0)
            return new EtiquetaDocumento(titulo, "Asiento contable", estadoTexto, juicio);

        List<string?> partes =
        [
            h.AlmacenConocido ? Almacen(h) : null,
            Dinero(h),
            Fiscal(h),
        ];
        // Null and empty phrases drop out, so an unknown warehouse, an unknown collection or an
        // unknown fiscal state leaves no empty separator. If all three are missing, the fallback
        // sentence is shown.
        List<string> frases = partes.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
        string linea = frases.Count > 0 ? string.Join(" · ", frases) : "Este documento no registra lo que movió";

        return new EtiquetaDocumento(titulo, linea, estadoTexto, juicio);
    }

    /// <summary>
    /// This reads the raw h.Estado, not the state adjusted in Describir. Only a real cancellation
    /// with a reversal gets the "returned" sentence.
    /// </summary>
    private static string Almacen(HechosDocumento h)
    {
        // Una cancelación con reverso: la mercancía regresó al almacén.
        if (h.Estado == EstadoDocumento.Cancelada && h.ReversoDeCancelacion)
            return "Cancelada: la mercancía regresó al almacén";
        // With no lines in either direction, this result takes precedence over every warehouse
        // kind, including Conteo.
        if (h.Entradas == 0 && h.Salidas == 0) return "Sin movimiento de almacén";

        TipoDocumento tipo = h.Tipo;
        switch (tipo.Almacen)
        {
            case AlmacenDocumento.Traspaso:
                // A transfer with no origin or destination name falls through to the generic
                // sentence below instead of printing blank names.
                if (!string.IsNullOrWhiteSpace(h.AlmacenOrigen) &&
                    !string.IsNullOrWhiteSpace(h.AlmacenDestino))
                {
                    // Any entry lines mean the goods have already arrived at the destination.
                    // Exits alone mean the goods are still on the way.
                    return h.Entradas > 0
                        ? $"Salida de {h.AlmacenOrigen} → Entrada a {h.AlmacenDestino}"
                        : $"Salida de {h.AlmacenOrigen} → en camino a {h.AlmacenDestino}";
                }
                break;
            case AlmacenDocumento.Produccion:
                // Production gets its own sentence only when it both consumes and produces.
                // Otherwise it falls through to the generic sentence.
                if (h.Entradas > 0 && h.Salidas > 0)
                    return "Salida de insumos · Entrada de producto terminado";
                break;
            case AlmacenDocumento.Conteo:
                return "Ajuste por conteo físico";
        }

        // An empty VerboAlmacen adds no trailing space.
        string sufijo = tipo.VerboAlmacen.Length > 0 ? " " + tipo.VerboAlmacen : string.Empty;
        if (h.Entradas > 0 && h.Salidas > 0) return "Entradas y salidas de almacén" + sufijo;
        // Reached only when at least one count is nonzero, so "no exits" here means entries only.
        return h.Salidas > 0 ? "Salida de almacén" + sufijo : "Entrada al almacén" + sufijo;
    }

    private static string? Dinero(HechosDocumento h)
    {
        // A rejected document moved no money, whatever its payments or balance say.
        if (h.Estado == EstadoDocumento.Rechazada) return "Sin movimiento de dinero";
        // A missing balance counts as zero, so credit sentences appear only when there is a
        // positive known balance.
        decimal saldo = h.SaldoPendiente ?? 0m;

        switch (h.Tipo.Dinero)
        {
            case DineroDocumento.CobroCliente:
                // Sin los pagos la mitad de la verdad está ausente: callar antes que errar.
                return h.PagosConocidos ? Cobro(h) : null;
            case DineroDocumento.CompraProveedor:
                return saldo > 0m ? $"A crédito con el proveedor, se debe {Pesos(saldo)}" : "Pagada al proveedor";
            case DineroDocumento.SalidaCaja:
                return SalidaCaja(h, saldo);
            case DineroDocumento.DevolucionCliente:
                // Adds up every payment, including zero or negative amounts. Example: 150 and -20
                // give $130.00 returned.
                decimal devuelto = h.Pagos.Sum(p => p.Importe);
                return devuelto > 0m
                    ? $"Se devolvieron {Pesos(devuelto)} al cliente"
                    : "Sin dinero devuelto en caja";
            case DineroDocumento.PagoAProveedor: return "Pago al proveedor";
            case DineroDocumento.EntradaCaja: return "Entrada de dinero a la caja";
            case DineroDocumento.CajaABanco: return "Salida de la caja al banco";
            case DineroDocumento.EntreCajas: return "Dinero de una caja a otra";
            case DineroDocumento.Asiento: return "Asiento contable";
            case DineroDocumento.CierreCaja: return "Cierre de caja";
            case DineroDocumento.DeudaDocumentada: return "Deuda documentada del cliente";
            case DineroDocumento.AbonoCliente: return "Abono a la cuenta del cliente";
            case DineroDocumento.CreditoAFavor: return "Crédito a favor del negocio";
            case DineroDocumento.CompraSaldo: return "Compra de saldo para recargas";
            case DineroDocumento.CobroFacturas: return "Cobro de facturas a crédito";
            default: return "Sin movimiento de dinero";
        }
    }

    /// <summary>
    /// Salida de caja: lo que queda por pagar decide primero, después la forma de los pagos.
    /// </summary>
    private static string SalidaCaja(HechosDocumento h, decimal saldo)
    {
        // A balance still owed overrides the payment methods. Example: a balance of 1234.5 gives
        // "se debe $1,234.50".
        if (saldo > 0m) return $"A crédito con el proveedor, se debe {Pesos(saldo)}";

        // Zero-amount payments are ignored, and repeated methods count once, so two card payments
        // still read as a single method.
        List<NaturalezaPago> naturalezas = h.Pagos
            .Where(p => p.Importe != 0m)
            .Select(p => p.Naturaleza)
            .Distinct()
            .ToList();

        // Any supplier-credit payment marks the whole exit as credit, even if other methods are
        // mixed in.
        if (naturalezas.Contains(NaturalezaPago.CreditoProveedor)) return "A crédito con el proveedor";
        if (naturalezas.Count == 1)
            return naturalezas[0] switch
            {
                NaturalezaPago.Transferencia => "Pagado por transferencia",
                NaturalezaPago.Tarjeta => "Pagado con tarjeta",
                NaturalezaPago.Cheque => "Pagado con cheque",
                _ => "Salida de dinero de la caja",
            };
        return "Salida de dinero de la caja";
    }

    private static string Cobro(HechosDocumento h)
    {
        List<NaturalezaPago> naturalezas = h.Pagos
            .Where(p => p.Importe != 0m)
            .Select(p => p.Naturaleza)
            .Distinct()
            .ToList();

        // Credit is reported with the amount owed only when a balance is pending. A
        // customer-credit payment with no balance left falls through to "ya pagada" or "Cobro
        // mixto". A null balance compares as false here.
        if (naturalezas.Contains(NaturalezaPago.CreditoCliente) && h.SaldoPendiente > 0m)
            return $"A crédito, debe {Pesos(h.SaldoPendiente!.Value)}";
        // No payments, or only zero-amount ones, gives this sentence.
        if (naturalezas.Count == 0) return "Sin cobro registrado";
        if (naturalezas.Count > 1) return "Cobro mixto";
        return naturalezas[0] switch
        {
            NaturalezaPago.Efectivo => "Cobrada de contado",
            NaturalezaPago.Tarjeta => "Cobrada con tarjeta",
            NaturalezaPago.Transferencia => "Cobrada con transferencia",
            NaturalezaPago.Cheque => "Cobrada con cheque",
            NaturalezaPago.CreditoCliente => "A crédito, ya pagada",
            NaturalezaPago.Monedero => "Cobrada con monedero",
            NaturalezaPago.Puntos => "Cobrada con puntos",
            NaturalezaPago.Anticipo => "Cobrada con anticipo",
            NaturalezaPago.Plataforma => "Cobrada por plataforma",
            _ => "Cobrada",
        };
    }

    /// <summary>Ticket no facturado / Facturada F-XXXX / En la factura global. / Cancelada.</summary>
    private static string? Fiscal(HechosDocumento h) => h.Fiscal switch
    {
        EstadoFiscal.SinFactura => "Ticket no facturado",
        EstadoFiscal.Facturada => ("Facturada " + h.DocumentoFiscal).TrimEnd(),
        EstadoFiscal.EnGlobal => ("En la factura global " + h.DocumentoFiscal).TrimEnd(),
        EstadoFiscal.CancelacionEnProceso => "Cancelación de factura en proceso",
        EstadoFiscal.ConCfdiProveedor =>
            string.IsNullOrWhiteSpace(h.DocumentoFiscal)
                ? "Con su CFDI" : "Con su CFDI (UUID " + h.DocumentoFiscal + ")",
        EstadoFiscal.SinCfdiProveedor => "Sin folio fiscal",
        _ => null,
    };

    /// <summary>Moneda de la misma forma que el resto del estado del documento: 1,234.50.</summary>
    public static string Pesos(decimal importe)
        => "$" + importe.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Estado canónico de una cabecera: la cancelación derrota al estatus y ninguna variante de
    /// escritura puede esconderla; un estatus vacío se lee como vigente.
    /// </summary>
    public static EstadoDocumento EstadoDe(
        string? estatus, bool cancelada, TipoDocumento tipo, string? estatusCancelacion = null)
    {
        // Order matters: the cancelled flag wins over everything, then a pending cancellation, and
        // only then is the free-text status read, so no spelling of the status can hide a
        // cancellation.
        if (cancelada) return EstadoDocumento.Cancelada;
        if (string.Equals((estatusCancelacion ?? string.Empty).Trim(), "EnProceso",
                StringComparison.OrdinalIgnoreCase))
            return EstadoDocumento.CancelacionEnProceso;
        // The status is compared without accents, trimmed and in lower case, so "Cancelación", "
        // cancelacion " and "CANCELADA" all land on the same checks below.
        string s = SinAcentos(estatus).Trim().ToLowerInvariant();
        // An empty or missing status counts as current.
        if (s.Length == 0) return EstadoDocumento.Vigente;
        // Substring checks catch every spelling variant, so "cancel" matches both "cancelada" and
        // "cancelación".
        if (s.Contains("cancel")) return EstadoDocumento.Cancelada;
        if (s.Contains("rechaz")) return EstadoDocumento.Rechazada;
        if (s == "enviada" || s == "enviado" || s.Contains("transito") || s.Contains("camino"))
            return EstadoDocumento.EnCamino;
        if (s == "abierta" || s == "abierto") return EstadoDocumento.Abierta;
        // For types whose key is in EstatusDePago, any status left after the cancelled, rejected,
        // in-transit and open checks is read as current, even "pendiente" or "borrador". That is
        // why this check comes before the pending rule.
        if (EstatusDePago.Contains(tipo.Clave)) return EstadoDocumento.Vigente;
        if (s == "pendiente" || s == "borrador" || s == "en proceso" || s == "preliminar")
            return EstadoDocumento.Pendiente;
        // Anything not matched by the rules above or by EstatusVivos becomes Otro, and Describir
        // then shows the raw text.
        if (EstatusVivos.Contains(s)) return EstadoDocumento.Vigente;
        return EstadoDocumento.Otro;
    }

    /// <summary>
    /// Casillas de una forma de pago → naturaleza del pago, por reglas en orden de prioridad.
    /// </summary>
    public static NaturalezaPago NaturalezaDe(CasillasFormaPago? casillas)
    {
        // Null boxes give Otra. The checks that follow go by priority, so a form with both a card
        // flag and a customer-credit flag counts as customer credit.
        if (casillas is not { } c) return NaturalezaPago.Otra;
        if (c.CreditoClientes || c.EsHabitacion) return NaturalezaPago.CreditoCliente;
        if (c.EsLanvevikEjad) return NaturalezaPago.Plataforma;
        if (c.EsAplicacionAnticipo) return NaturalezaPago.Anticipo;
        if (c.EsMonedero) return NaturalezaPago.Monedero;
        if (c.PorPuntos) return NaturalezaPago.Puntos;
        if (c.EsTarjeta) return NaturalezaPago.Tarjeta;
        if (c.EsTransferencia) return NaturalezaPago.Transferencia;
        if (c.EsCheque) return NaturalezaPago.Cheque;
        if (c.EsEfectivo) return NaturalezaPago.Efectivo;
        return NaturalezaPago.Otra;
    }

    /// <summary>Quita acentos para comparar estatus escritos con o sin ellos.</summary>
    private static string SinAcentos(string? texto)
    {
        // FormD splits each accented letter into a base letter plus a combining mark. Dropping the
        // marks turns "tránsito" into "transito". FormC then recombines whatever is left.
        string descompuesto = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
        StringBuilder sb = new(descompuesto.Length);
        foreach (char ch in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
