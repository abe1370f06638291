using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Calcula la póliza contable de un libro auxiliar de Clientes o Proveedores.
///
/// Un movimiento del libro no es por sí mismo ni un cargo ni un abono: depende
/// DEL LIBRO donde aparece. Una venta XML en el libro de CLIENTES es un CARGO
/// (crece la cuenta por cobrar); en el libro de PROVEEDORES la misma clave es
/// una COMPRA y es un ABONO (crece lo que se debe). «Nota de crédito» es un
/// ABONO para el cliente y un CARGO para el proveedor. Por eso el signo se
/// invierte según el libro.
///
/// La contrapartida sale del concepto solo cuando el concepto ya la trae:
/// «Saldo inicial» existe en los dos libros con signos distintos, así que no se
/// puede mirar un solo libro y saber de qué lado está.
/// </summary>
public static class PolizaTercerosPlan
{
    /// <summary>
    /// Calcular compares concepts ordinally after Trim, so stored values must match these constants
    /// exactly, including case.
    /// </summary>
    public const string Venta = "Venta";
    public const string VentaContado = "VentaContado";
    public const string Compra = "Compra";
    public const string CompraContado = "CompraContado";
    public const string Pago = "Pago";
    // El renglón de dinero de una operación de contado: neutro de contabilidad,
    // lo asientan la póliza de ingresos o las de compras y pagos, no este motor.
    public const string PagoContado = "PagoContado";
    public const string ComplementoPago = "ComplementoPago";
    public const string SaldoInicial = "SaldoInicial";
    public const string NotaCredito = "NotaCredito";
    public const string NotaDebito = "NotaDebito";
    public const string Devolucion = "Devolucion";
    public const string Bonificacion = "Bonificacion";
    public const string Descuento = "Descuento";
    public const string OtrosCargos = "OtrosCargos";
    public const string OtrosAbonos = "OtrosAbonos";

    /// <summary>
    /// AsentadoPor de los movimientos de proveedor que escribe el motor de
    /// gastos, que ya tiene su póliza (el gasto contra Proveedores): este motor
    /// no los vuelve a registrar.
    /// </summary>
    public const string AsentadoPorGasto = "Gasto";
    /// <summary>
    /// AsentadoPor de los movimientos que escribe el traspaso a franquicia, que
    /// ya tiene su póliza (CxC de la franquicia contra ventas e IVA).
    /// </summary>
    public const string AsentadoPorTraspaso = "Traspaso";

    /// <summary>
    /// El descuento pactado de una factura de varios tickets lo asienta la
    /// contabilización automática (Descuentos sobre ventas contra Clientes),
    /// con su IVA por tasa, desde la fecha de inicio de las notas de crédito.
    /// </summary>
    public const string AsentadoPorDescuentoPactado = "DescuentoPactado";
    /// <summary>
    /// La rebaja capturada contra su ticket la asienta la contabilización
    /// automática con el IVA de ese ticket, desde la fecha de inicio de las
    /// notas de crédito a clientes.
    /// </summary>
    public const string AsentadoPorRebajaCliente = "RebajaCliente";
    /// <summary>
    /// Lo escribe la nota de crédito de un gasto (o su cancelación), que ya
    /// tiene su póliza (Proveedores contra el gasto y su IVA).
    /// </summary>
    public const string AsentadoPorNotaGasto = "NotaGasto";
    /// <summary>
    /// Otros cargos capturados con IVA: desde la fecha de inicio de ese tipo
    /// los asienta la contabilización automática separando su IVA; los
    /// anteriores a esa fecha (o sin fecha de inicio) los asienta este motor.
    /// </summary>
    public const string AsentadoPorCargoIva = "CargoIva";
    /// <summary>
    /// El reembolso en dinero de una devolución a proveedor y su reversa: los
    /// asienta la contabilización automática con su desglose, no este motor.
    /// </summary>
    public const string AsentadoPorDevolucionProveedor = "DevolucionProveedor";
    public const string DevolucionMercancia = "DevolucionMercancia";
    public const string CancelacionDevolucion = "CancelacionDevolucion";
    public const string CancelacionNotaCredito = "CancelacionNotaCredito";

    public const string CancelacionPago = "CancelacionPago";
    public const string CancelacionCompra = "CancelacionCompra";

    /// <summary>
    /// El saldo a favor lo escriben el pago (el exceso) y la nota de crédito generados con «Aplicar
    /// a otra factura» (previsualización en «Saldo a favor»). El par de renglones se cancela
    /// SOLO en el saldo del proveedor y no movió dinero ni deuda: el pago o la nota que lo
    /// originó ya se asentaron con su propio tipo. Asentarlo ahora inflaría Compras e IVA
    /// acreditable otra vez por aplicaciones que no son del mes. Van SIN cuenta.
    /// </summary>
    public const string SaldoFavorEnviado = "SaldoFavorEnviado";
    /// <summary>
    /// The receiving half of the saldo-a-favor pair. Contracuenta rejects both halves with the same
    /// message.
    /// </summary>
    public const string SaldoFavorRecibido = "SaldoFavorRecibido";

    public const string LoAsientaCreditosProveedor =
        "la CONTABILIZACIÓN AUTOMÁTICA (tipo «Devoluciones y notas de crédito de proveedores»), que lee la devolución y la nota con su desglose, desde la fecha de inicio que capture el contador; lo anterior a esa fecha se captura a mano.";

    /// <summary>
    /// The three messages differ only in what crossed companies; Calcular picks one by ledger and
    /// concept.
    /// </summary>
    public static string MotivoPagoEntreRazones(string concepto, string referencia) =>
        $"«{concepto}» ({referencia}) no se asienta: el pago se registró en una razón social y paga una compra de OTRA, y " +
        "entre dos RFC se asienta contra las cuentas de partes relacionadas (roles DEUDORES_PARTES_RELACIONADAS, 107.03, y " +
        "ACREEDORES_PARTES_RELACIONADAS, 205.04), que el catálogo no tiene. Agréguelas con «Sembrar catálogo base».";

    public static string MotivoCobroEntreRazones(string concepto, string referencia) =>
        $"«{concepto}» ({referencia}) no se asienta: el cobro entró en una caja de una razón social y paga una venta de OTRA, " +
        "y entre dos RFC se asienta contra las cuentas de partes relacionadas (roles DEUDORES_PARTES_RELACIONADAS, 107.03, y " +
        "ACREEDORES_PARTES_RELACIONADAS, 205.04), que el catálogo no tiene. Agréguelas con «Sembrar catálogo base».";

    public static string MotivoParEntreRazones(string concepto, string referencia) =>
        $"«{concepto}» ({referencia}) no se asienta: el saldo a favor pasó a una compra de OTRA razón social, y entre dos " +
        "RFC se asienta contra las cuentas de partes relacionadas (roles DEUDORES_PARTES_RELACIONADAS, 107.03, y " +
        "ACREEDORES_PARTES_RELACIONADAS, 205.04), que el catálogo no tiene. Agréguelas con «Sembrar catálogo base».";
    /// <summary>
    /// Applies only to OtrosCargos and OtrosAbonos in Clientes.
    /// </summary>
    public static bool EsTraspasoDeDeudaEntreClientes(LibroTercero libro, string concepto, string referencia)
    {
        if (libro != LibroTercero.Clientes || (concepto != OtrosCargos && concepto != OtrosAbonos))
            return false;
        // Trimmed and upper-cased first, so " ces-12 " matches, while "CESAR" and a bare "CES-" do
        // not.
        var r = (referencia ?? "").Trim().ToUpperInvariant();
        // Every character after the prefix must be a digit. char.IsDigit also accepts Unicode
        // decimal digits outside ASCII.
        return EmpiezaConNumero(r, "CES-") || EmpiezaConNumero(r, "REA-V") || EmpiezaConNumero(r, "REA-C");
    }

    /// <summary>
    /// La liga de la póliza con el renglón del libro que la originó y con su reversa.
    /// </summary>
    public static string LigaRenglon(LibroTercero libro) => libro == LibroTercero.Proveedores ? "LibroProveedoresRenglon" : "LibroClientesRenglon";
    public static string LigaReversa(LibroTercero libro) => libro == LibroTercero.Proveedores ? "LibroProveedoresReversa" : "LibroClientesReversa";

    /// <summary>
    /// Otros cargos u otros abonos de clientes con la referencia «AJUSTE SALDO INICIAL»:
    /// ajustan el saldo inicial del cliente y van contra la cuenta de saldos iniciales.
    /// </summary>
    public static bool EsAjusteDeSaldoInicial(LibroTercero libro, string concepto, string referencia)
    {
        if (libro != LibroTercero.Clientes) return false;
        if (concepto != OtrosCargos && concepto != OtrosAbonos) return false;
        // Trimmed and case-insensitive, unlike the concept test before it, which must match
        // exactly.
        return string.Equals((referencia ?? "").Trim(), "AJUSTE SALDO INICIAL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Una referencia que empieza con la clave del flujo y sigue con dígitos. No basta StartsWith: «CESAR» o «REACTIVACION» empiezan con esas letras y no son el flujo, y el plan perdería un movimiento de dinero legítimo en silencio.
    /// </summary>
    static bool EmpiezaConNumero(string referencia, string prefijo) =>
        referencia.StartsWith(prefijo, StringComparison.Ordinal)
        && referencia.Length > prefijo.Length
        && referencia.Skip(prefijo.Length).All(char.IsDigit);

    /// <summary>
    /// Si la contabilización automática asienta esta devolución de saldo a favor
    /// (o su cancelación): solo en Clientes, con fecha de inicio y desde ella.
    /// </summary>
    public static bool LoAsientaLaPolizaDeDevolucionSaldo(LibroTercero libro, MovimientoTercero m, DateTime? desde)
    {
        // Dates are compared by day, so time of day is ignored and a row on the start day itself
        // goes to the automatic engine. With no start date, this engine keeps the row.
        if (libro != LibroTercero.Clientes || desde is null || m.Fecha.Date < desde.Value.Date) return false;
        return PolizaDevolucionSaldoPlan.EsDevolucion(m.Concepto, m.Referencia)
            || PolizaDevolucionSaldoPlan.DevolucionQueCancela(m.Concepto, m.Referencia).HasValue;
    }

    /// <summary>
    /// El cobro a clientes lo lleva la contabilización automática: una póliza
    /// por cobro, desde su fecha de inicio. Sin fecha de inicio no se asienta
    /// en automático.
    /// </summary>
    public static bool LoAsientaLaPolizaDeCobros(LibroTercero libro, MovimientoTercero m, DateTime? cobrosPorDocumentoDesde)
    {
        // Without a start date no cobro is taken by the automatic engine here.
        if (libro != LibroTercero.Clientes || cobrosPorDocumentoDesde is null) return false;
        var c = (m.Concepto ?? "").Trim();
        if (c != Pago && c != ComplementoPago) return false;
        // The start day itself is included.
        return m.Fecha.Date >= cobrosPorDocumentoDesde.Value.Date;
    }

    /// <summary>
    /// Un abono de pago o de complemento de pago: el cobro a un cliente.
    /// </summary>
    public static bool EsCobroDeCliente(MovimientoTercero m)
    {
        var c = (m.Concepto ?? "").Trim();
        // Only the Abono side counts, so a Pago recorded as Cargo is not treated as a cobro.
        return m.Direccion == DireccionLibro.Abono && (c == Pago || c == ComplementoPago);
    }

    /// <summary>
    /// Lado de Clientes: la venta sube con CARGO. En Proveedores la MISMA
    /// clave es una Compra y sube con ABONO.
    /// </summary>
    public static bool SubeConCargoContable(LibroTercero libro) => libro == LibroTercero.Clientes;

    /// <summary>
    /// Compra y su reversa: las asienta la póliza de compras.
    /// </summary>
    public static bool LoAsientaLaPolizaDeCompras(string concepto)
        => concepto is Compra or CompraContado or CancelacionCompra;

    /// <summary>
    /// Devoluciones y notas de crédito de proveedores y sus cancelaciones: las asienta la
    /// contabilización automática con su desglose.
    /// </summary>
    public static bool LoAsientaLaPolizaDeCreditosProveedor(string concepto)
        => concepto is DevolucionMercancia or CancelacionDevolucion or NotaCredito or CancelacionNotaCredito;

    /// <summary>
    /// Periodo mensual completo (día 1 al último): el perímetro de una póliza
    /// de pagos, porque los válidos se reclasifican todos juntos al final del
    /// mes. Cualquier otro rango vería solo la parte de la reclasificación.
    /// </summary>
    public static bool EsMesCompleto(DateTime desde, DateTime hasta) =>
        desde.Date.Day == 1
        && desde.Date.Year == hasta.Date.Year && desde.Date.Month == hasta.Date.Month
        && hasta.Date == desde.Date.AddMonths(1).AddDays(-1);
    /// <summary>
    /// El pago a proveedores (y su cancelación) lo lleva su póliza de egresos desde su
    /// fecha de inicio, tomada de la fecha del documento o, sin ella, de la del movimiento.
    /// </summary>
    public static bool LoAsientaLaPolizaDePagos(LibroTercero libro, MovimientoTercero m, DateTime? pagosPorDocumentoDesde)
    {
        if (libro != LibroTercero.Proveedores || pagosPorDocumentoDesde is null) return false;
        var c = (m.Concepto ?? "").Trim();
        if (c != Pago && c != CancelacionPago) return false;
        // Uses FechaDocumento when present and Fecha otherwise, compared by day with the start day
        // included.
        return ((DateTime?)m.FechaDocumento ?? m.Fecha).Date >= pagosPorDocumentoDesde.Value.Date;
    }

    /// <summary>
    /// El cobro a clientes (pago o complemento de pago), que con el alcance de
    /// fábrica se deja a la contabilización automática.
    /// </summary>
    public static bool LoAsientaOtroMotor(LibroTercero libro, string concepto)
        => (concepto is Pago or ComplementoPago) && libro == LibroTercero.Clientes;

    /// <summary>
    /// Los renglones neutros de una operación de contado: este libro los trae
    /// en ambos lados y uno nunca se asienta — la venta de contado la escribe la
    /// póliza de ingresos; la compra de contado la asientan la póliza de COMPRAS
    /// y la de PAGOS — y el contado NETEA el saldo de su tercero con su cobro o
    /// con su pago. Asentar este renglón aparte movería la cuenta por cobrar (o
    /// por pagar) por lo que la contabilidad no debe llevarse como tal.
    /// </summary>
    public static bool EsRenglonNeutroDeContado(string concepto)
        => concepto is VentaContado or CompraContado or PagoContado;

    /// <summary>
    /// Conceptos cuyo monto este libro guarda TOTAL, sin el desglose del
    /// documento. Cargarlos contra la cuenta puente subiría el ingreso o el
    /// inventario por el IVA y dejaría el IVA trasladado o acreditable sin
    /// asiento — que es la cifra con la que se declara. Un asiento que cuadra
    /// y está mal es peor que el que no sale.
    /// </summary>
    public static bool LlevaImpuestosQueEsteLibroNoSabe(string concepto)
        => concepto is Venta or VentaContado or Bonificacion or Compra or CompraContado or NotaCredito
            or Devolucion or Descuento or CancelacionCompra or DevolucionMercancia or CancelacionDevolucion or CancelacionNotaCredito;

    /// <summary>
    /// Dónde se asienta cada concepto con impuestos del lado de Clientes.
    /// </summary>
    public static string DondeSeAsientaEnClientes(string concepto) => concepto switch
    {
        NotaCredito => "la CONTABILIZACIÓN AUTOMÁTICA (tipo «Notas de crédito a clientes»), que lee la nota con el IVA de su XML, desde la fecha de inicio que capture el contador.",
        Devolucion => "la CONTABILIZACIÓN AUTOMÁTICA (tipo «Devoluciones de venta»), que lee la devolución renglón por renglón contra su ticket, desde la fecha de inicio que capture el contador. La devolución SIN ticket también la lee, con la tasa que su artículo tiene al contabilizarse, cuando su dinero quedó ligado a ella (desde la V736); la registrada antes se captura a mano.",
        Bonificacion or Descuento => "la CONTABILIZACIÓN AUTOMÁTICA cuando se capturó CONTRA SU TICKET (desde la versión 1.9.357; toma el IVA de ese ticket). Éste se capturó sin ticket, antes de esa versión: no se sabe qué parte es IVA y ninguna póliza lo asienta; se captura a mano.",
        _ => "la póliza de INGRESOS, que lee la venta renglón por renglón.",
    };

    /// <summary>
    /// Cuenta de contrapartida de un concepto en este libro, o null con el motivo
    /// por el que no se asienta.
    /// </summary>
    public static string? Contracuenta(LibroTercero libro, string concepto, CuentasTerceros c, out string motivo)
        => Contracuenta(libro, concepto, c, null, out motivo);

    /// <summary>
    /// The neutral check runs first, so CompraContado, which is also a taxed concept, gets the
    /// cash-operation message. Saldo-a-favor and taxed concepts are rejected before any account is
    /// looked up.
    /// </summary>
    public static string? Contracuenta(LibroTercero libro, string concepto, CuentasTerceros c, DestinoPagoProveedor? destino, out string motivo)
    {
        // Stays empty whenever an account is returned.
        motivo = "";

        // Contado: neutro de contabilidad — lo asientan la póliza de ingresos (venta) y la de
        // cobros (cobro). Asentarlo aquí movería la cuenta del tercero por algo que no es cuenta
        // por cobrar.
        if (EsRenglonNeutroDeContado(concepto))
        {
            motivo =
                $"«{concepto}» es el renglón que NETEA a su gemelo en una operación de CONTADO: los dos juntos dejan el " +
                $"saldo del tercero igual que antes. Su gemelo trae impuestos y este libro no lo sabe asentar, así que asentar " +
                $"este solo escribiría el movimiento de dinero sin {(libro == LibroTercero.Clientes ? "la venta" : "la compra")} " +
                $"que lo explica — y el asiento cuadraría igual. " +
                (libro == LibroTercero.Clientes
                    ? "La venta de contado y su cobro los asienta la póliza de INGRESOS del día."
                    : "La compra de contado la asientan la póliza de COMPRAS y la de su PAGO " +
                      "(Contabilidad → Pólizas de compras y pagos) desde la fecha de inicio; lo anterior se captura a mano.");
            return null;
        }
        if (concepto is SaldoFavorEnviado or SaldoFavorRecibido)
        {
            motivo = $"«{concepto}» no se asienta: el saldo a favor que ya se asentó con su pago o su nota de crédito se aplicó a la factura de otra tienda. El par de renglones se cancela solo en el saldo del proveedor y no movió dinero ni deuda.";
            return null;
        }
        // In Proveedores the message names the purchase poliza for purchases, the supplier-credit
        // posting for returns and notes, and manual capture for everything else.
        if (LlevaImpuestosQueEsteLibroNoSabe(concepto))
        {
            motivo = $"«{concepto}» trae impuestos y este libro guarda solo el importe TOTAL, sin el desglose del documento. " +
                     $"Asentarlo completo inflaría {(libro == LibroTercero.Clientes ? "el ingreso" : "el inventario")} por el IVA " +
                     $"y dejaría sin registrar el IVA {(libro == LibroTercero.Clientes ? "trasladado" : "acreditable")}, que es la cifra con la que se declara — " +
                     "y el asiento cuadraría igual. Eso lo genera " +
                     (libro == LibroTercero.Clientes
                         ? DondeSeAsientaEnClientes(concepto)
                         : LoAsientaLaPolizaDeCompras(concepto)
                             ? "la póliza de COMPRAS (Contabilidad → Pólizas de compras y pagos), que lee el documento renglón por renglón, desde la fecha de inicio que capture el contador; lo anterior a esa fecha se captura a mano."
                             : LoAsientaLaPolizaDeCreditosProveedor(concepto)
                                 ? LoAsientaCreditosProveedor
                                 : "la captura a mano: este renglón no trae su compra (se capturó antes de la versión 1.9.357, que la exige), así que no se sabe qué parte es IVA y ningún motor lo lee; su IVA acreditable se ajusta como póliza propia.");
            return null;
        }

        string? cuenta;
        string falta;
        switch (concepto)
        {
            case SaldoInicial:
                cuenta = c.SaldosIniciales;
                falta = "el saldo inicial del tercero necesita una cuenta de contrapartida (capital o saldos iniciales) capturada en el catálogo";
                break;

            case Pago or PagoContado or ComplementoPago or CancelacionPago:
                // El pago se contabiliza por su DESTINO: efectivo a caja, el resto a
                // bancos. Sin destino se toma la cuenta que haya declarada.
                if (destino == DestinoPagoProveedor.Caja)
                {
                    cuenta = c.Caja;
                    falta = "el pago se hizo con una forma de EFECTIVO y falta la cuenta de CAJA";
                }
                else if (destino == DestinoPagoProveedor.Bancos)
                {
                    cuenta = c.Bancos;
                    falta = "el pago se hizo con una forma que NO es efectivo (transferencia, cheque, tarjeta) y falta la cuenta de BANCOS; no se manda a Caja";
                }
                else if (destino == DestinoPagoProveedor.NoEsDinero)
                {
                    motivo = $"«{concepto}» se registró con una forma de crédito o de aplicación de anticipo: no salió dinero, así que no hay movimiento que asentar.";
                    return null;
                }
                else if (destino == DestinoPagoProveedor.SinForma)
                {
                    motivo = $"«{concepto}» no tiene forma de pago: no se sabe si salió del cajón o del banco. Asentarlo contra cualquiera movería una cuenta que nadie eligió; captúrelo a mano.";
                    return null;
                }
                else
                {
                    // Used when destino is null or any value not handled above. Caja is preferred
                    // over Bancos when both are set.
                    cuenta = c.Caja ?? c.Bancos;
                    falta = "el movimiento de dinero necesita la cuenta de caja o la de bancos";
                }
                break;

            case OtrosCargos:
                cuenta = c.OtrosCargosDe(libro);
                falta = "«Otros cargos» es el cajón de sastre del libro: no hay forma de saber contra qué cuenta va. Declárele una en el catálogo o capture ese movimiento con un concepto propio";
                break;

            case OtrosAbonos:
                cuenta = c.OtrosAbonosDe(libro);
                falta = "«Otros abonos» es el cajón de sastre del libro: no hay forma de saber contra qué cuenta va. Declárele una en el catálogo o capture ese movimiento con un concepto propio";
                break;

            case NotaDebito:
                // Cargo al tercero (interés, flete): la misma cuenta que OtrosCargos.
                cuenta = c.OtrosCargosDe(libro);
                falta = "una nota de débito del proveedor (intereses, fletes) necesita una cuenta declarada: puede ser gasto o costo y el libro no lo dice";
                break;

            // Comparison is ordinal, so a concept with different casing or surrounding spaces also
            // ends here.
            default:
                motivo = $"El concepto «{concepto}» no tiene asiento definido en este motor.";
                return null;
        }

        // A blank or whitespace account counts as missing. falta is read only here.
        if (string.IsNullOrWhiteSpace(cuenta))
        {
            motivo = $"No se asienta: {falta}.";
            return null;
        }
        return cuenta;
    }

    /// <summary>
    /// Acumula el cargo y el abono de una cuenta.
    /// </summary>
    private static void Sumar(Dictionary<string, (decimal cargo, decimal abono)> d, string cuenta, decimal cargo, decimal abono)
    {
        // An account not yet in the dictionary starts at zero, so the first call creates its
        // entry.
        var (c, a) = d.TryGetValue(cuenta, out var v) ? v : (0m, 0m);
        d[cuenta] = (c + cargo, a + abono);
    }

    /// <summary>
    /// Calcula la póliza. No escribe nada: la persistencia y la auditoría salen
    /// aparte.
    /// </summary>
    public static PlanPolizaTerceros Calcular(
        LibroTercero libro,
        IReadOnlyList<MovimientoTercero> movimientos,
        CuentasTerceros cuentas,
        AlcanceTerceros alcance = AlcanceTerceros.SoloLoNoContabilizado,
        DateTime? pagosPorDocumentoDesde = null, DateTime? cobrosPorDocumentoDesde = null,
        DateTime? devolucionesSaldoDesde = null,
        IReadOnlyList<ReversaTercero>? reversas = null,
        DateTime? cargosIvaDesde = null,
        DateTime? devolucionesProveedorDesde = null)
    {
        var descartes = new List<DescarteTercero>();
        var vacio = Array.Empty<PartidaIngreso>();
        // Null lists are treated as empty.
        reversas ??= Array.Empty<ReversaTercero>();
        movimientos ??= Array.Empty<MovimientoTercero>();

        var labelTercero = libro == LibroTercero.Clientes ? "Clientes (cuentas por cobrar)" : "Proveedores (cuentas por pagar)";
        var cuenta = libro == LibroTercero.Clientes ? cuentas.Clientes : cuentas.Proveedores;

        // Checked before the empty-range test. Without the third-party account nothing is
        // evaluated and no movement receives a discard.
        if (string.IsNullOrWhiteSpace(cuenta))
            return new PlanPolizaTerceros(vacio, 0, 0, descartes,
                $"Falta capturar la cuenta de {(libro == LibroTercero.Clientes ? "CLIENTES" : "PROVEEDORES")} en el catálogo. " +
                "Sin ella no hay contra qué asentar este libro.");

        // Reversals alone are enough to build a poliza, so both lists must be empty to stop here.
        if (movimientos.Count == 0 && reversas.Count == 0)
            return new PlanPolizaTerceros(vacio, 0, 0, descartes,
                "No hay movimientos en el rango. El asiento sale vacío porque no hubo qué asentar, no porque algo haya fallado.");

        var poliza = new List<PartidaIngreso>();
        var incluidos = new List<(long idmov, decimal iva, IReadOnlyList<PartidaIngreso> partidas)>();
        var cobrosAmparados = new List<(long idmov, decimal iva)>();
        var etiquetaCc = libro == LibroTercero.Clientes ? "Clientes (cuentas por cobrar)" : "Proveedores (cuentas por pagar)";
        var totalDinero = 0m;
        // Contrapartidas acumuladas por cuenta; se cuelgan de la póliza al final, netas.
        var netoTercero = new Dictionary<string, (decimal cargo, decimal abono)>(StringComparer.Ordinal);

        decimal cargosPoliza = 0, abonosPoliza = 0;

        var subeConCargo = SubeConCargoContable(libro);

        foreach (var m in movimientos.OrderBy(x => x.Fecha).ThenBy(x => x.IdMovimiento))
        {
            // The sign of Monto is dropped and the side comes only from Direccion. Math.Round on a
            // decimal rounds half to even, so 10.125 becomes 10.12 and -3.455 becomes 3.46.
            var monto = Math.Round(Math.Abs(m.Monto), 2);
            var concepto = (m.Concepto ?? "").Trim();

            // A tiny amount such as 0.004 rounds to zero and is discarded here. This discard keeps
            // the original Monto; every later one keeps the rounded amount.
            if (monto == 0)
            {
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, m.Monto, "Importe en cero: no hay nada que asentar."));
                continue;
            }

            // Only the extended scope drops cash-operation rows this early, ahead of the
            // AsentadoPor checks; with the default scope they continue through the checks below.
            // The message is the one Contracuenta builds, since it returns null for every neutral
            // concept.
            if (alcance == AlcanceTerceros.IncluyeCobroDeClientes && EsRenglonNeutroDeContado(concepto))
            {
                var motivoNeutro = Contracuenta(libro, concepto, cuentas, out var motivoContado) is null ? motivoContado : "Renglón neutro de una operación de contado.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoNeutro));
                continue;
            }

            // A CargoIva row stays with this engine only when it is dated before cargosIvaDesde or
            // that date is null. From that day on it is discarded below like any other AsentadoPor
            // value.
            var cargoAutomatico = m.AsentadoPor == AsentadoPorCargoIva
                && (cargosIvaDesde is null || m.Fecha.Date < cargosIvaDesde.Value.Date);

            // This only chooses the wording of the discard message. The row is discarded either
            // way because its AsentadoPor is not empty.
            var devolucionIvaAutomatica = m.AsentadoPor == AsentadoPorDevolucionProveedor
                && (m.YaLigado || (devolucionesProveedorDesde is not null && m.Fecha.Date >= devolucionesProveedorDesde.Value.Date));

            // Every non-empty AsentadoPor is discarded here, except the CargoIva rows this engine
            // still owns. A value not named in the chain below gets the expense message.
            if (!string.IsNullOrWhiteSpace(m.AsentadoPor) && !cargoAutomatico)
            {
                var motivoGasto = m.AsentadoPor == AsentadoPorTraspaso
                    ? $"Lo escribió el traspaso a franquicia {m.Referencia}, que ya tiene su póliza (CxC de la franquicia contra ventas e IVA). Incluirlo aquí lo registraría dos veces."
                    : m.AsentadoPor == AsentadoPorDescuentoPactado
                    ? "Es el descuento pactado de una factura de varios tickets: lo asienta la contabilización automática con su IVA por tasa (Descuentos sobre ventas contra Clientes), con la fecha de inicio de las notas de crédito. Incluirlo aquí lo registraría dos veces."
                    : m.AsentadoPor == AsentadoPorRebajaCliente
                    ? $"«{concepto}» capturado contra su ticket: lo asienta la contabilización automática con el IVA de ese ticket, con la fecha de inicio de las notas de crédito a clientes. Incluirlo aquí lo registraría dos veces."
                    : m.AsentadoPor == AsentadoPorCargoIva
                    ? $"«{concepto}» capturado con IVA: lo asienta la contabilización automática separando su IVA (no cobrado o pendiente de acreditar), desde la fecha de inicio de los otros cargos con IVA. Incluirlo aquí lo registraría dos veces."
                    : m.AsentadoPor == AsentadoPorNotaGasto
                    ? $"Lo escribió la nota de crédito del gasto {m.Referencia} (o su cancelación), que ya tiene su póliza (Proveedores contra el gasto y su IVA). Incluirlo aquí lo registraría dos veces."
                    : m.AsentadoPor == AsentadoPorDevolucionProveedor && m.Direccion == DireccionLibro.Abono
                    ? $"Es la reversa del reembolso en dinero de la devolución {m.Referencia}: al cancelarla, ese dinero salió del cajón y se le regresó al proveedor. Su cargo de " +
                       "cancelación tampoco se asienta en este libro (trae impuestos y aquí solo está el importe total). Los dos los asienta la CONTABILIZACIÓN AUTOMÁTICA " +
                       "(tipo «Devoluciones y notas de crédito de proveedores»), que lee la devolución y la nota con su desglose, desde la fecha de inicio que capture el contador; " +
                       "lo anterior a esa fecha se captura a mano. Con ese cargo deja el saldo del proveedor igual, así que incluirlo aquí movería Proveedores " +
                       "y los abonos de proveedores por un hecho que no existe."
                    : m.AsentadoPor == AsentadoPorDevolucionProveedor
                    ? $"Es el contra-asiento del reembolso en dinero de la devolución {m.Referencia}," +
                       (m.YaLigado ? " que YA TIENE su póliza vigente (Caja o Bancos contra Inventarios y su IVA). "
                        : devolucionIvaAutomatica ? " que asienta la contabilización automática (tipo «Devoluciones y notas de crédito de proveedores») cargando Caja o Bancos contra Inventarios y su IVA, desde la fecha de inicio de ese tipo. "
                        : " cuyo abono tampoco se asienta en este libro (trae impuestos y aquí solo está el importe total). Los dos los asienta la CONTABILIZACIÓN AUTOMÁTICA (tipo «Devoluciones y notas de crédito de proveedores»), que lee la devolución y la nota con su desglose, desde la fecha de inicio que capture el contador; lo anterior a esa fecha se captura a mano. ") +
                       "Con su abono deja el saldo del proveedor igual, así que incluirlo aquí movería Proveedores y los cargos de proveedores por un hecho que no existe."
                    : $"Lo escribió el gasto {m.Referencia}, que ya tiene su póliza (el gasto contra Proveedores). Incluirlo aquí lo registraría dos veces.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoGasto));
                continue;
            }
            if (libro == LibroTercero.Clientes
                && EsTraspasoDeDeudaEntreClientes(libro, concepto, m.Referencia))
            {
                var motivoTraspaso =
                    $"«{concepto}» ({m.Referencia}) pasa la deuda de un cliente a otro (cesión de la factura a su receptor o " +
                    "reasignación del documento): el cargo a uno y el abono al otro dejan la cuenta de Clientes igual. Asentarlo " +
                    "movería otros productos y otros abonos por una venta que ya está en el libro.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoTraspaso));
                continue;
            }
            // A cobro already linked to a poliza is dropped in every scope and before any
            // start-date test, so the extended scope never posts it a second time.
            if (libro == LibroTercero.Clientes && m.YaLigado && EsCobroDeCliente(m))
            {
                var motivoCobro = "Cobro que ya tiene su póliza (de la contabilización automática o de un libro registrado antes). Incluirlo aquí lo registraría dos veces.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoCobro));
                continue;
            }
            if (LoAsientaLaPolizaDeDevolucionSaldo(libro, m, devolucionesSaldoDesde))
            {
                var motivoDev = $"Devolución de saldo a favor del {m.Fecha:dd/MM/yyyy} (o su cancelación): la asienta la CONTABILIZACIÓN " +
                                "AUTOMÁTICA, una póliza por devolución contra la caja o el banco por donde salió el dinero. Incluirla " +
                                "aquí la registraría dos veces.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoDev));
                continue;
            }
            if (LoAsientaLaPolizaDeCobros(libro, m, cobrosPorDocumentoDesde))
            {
                var motivoCob = $"Cobro del {m.Fecha:dd/MM/yyyy}: lo asienta la CONTABILIZACIÓN AUTOMÁTICA (Contabilidad → " +
                                "Contabilización automática), una póliza por cobro. Incluirlo aquí lo registraría dos veces.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoCob));
                continue;
            }
            if (LoAsientaLaPolizaDePagos(libro, m, pagosPorDocumentoDesde))
            {
                var motivoPago = $"Pago del {(m.FechaDocumento ?? m.Fecha):dd/MM/yyyy}: lo asienta su póliza de EGRESOS " +
                                 "(Contabilidad → Pólizas de compras y pagos), una por pago. Incluirlo aquí lo registraría dos veces.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoPago));
                continue;
            }
            // Only cobros the automatic engine does not take get here: those dated before its
            // start day, or all of them when that date is null. The extended scope skips this
            // discard and posts them in this poliza.
            if (alcance == AlcanceTerceros.SoloLoNoContabilizado && LoAsientaOtroMotor(libro, concepto))
            {
                var motivoCobroClientes = cobrosPorDocumentoDesde is not null
                    ? $"Cobro anterior al {cobrosPorDocumentoDesde:dd/MM/yyyy}, en que empezó la contabilización " +
                      "automática: con el alcance de fábrica no se asienta. Para asentarlo aquí, elija «incluir el cobro a clientes»."
                    : "El cobro a clientes no se asienta con el alcance de fábrica: actívelo en Contabilidad → " +
                      "Contabilización automática (una póliza por cobro) o, para un mes anterior, elija «incluir el cobro a " +
                      "clientes». Las dos cosas a la vez lo registrarían dos veces.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoCobroClientes));
                continue;
            }

            // Entre dos razones sociales la contracuenta es la de partes relacionadas.
            string? cuentaCruzada = null;
            // Both related-party accounts must exist, even though each row uses only one of them.
            if (m.CruzaRazonSocial)
            {
                var deudores = cuentas.DeudoresPartesRelacionadas;
                var acreedores = cuentas.AcreedoresPartesRelacionadas;
                if (string.IsNullOrWhiteSpace(deudores) || string.IsNullOrWhiteSpace(acreedores))
                {
                    // In Clientes the crossing is always described as a cobro. In Proveedores the
                    // saldo-a-favor pair gets its own message, and everything else is described as
                    // a payment.
                    var motivoCruce = libro == LibroTercero.Clientes
                        ? MotivoCobroEntreRazones(concepto, m.Referencia)
                        : concepto is SaldoFavorEnviado or SaldoFavorRecibido
                            ? MotivoParEntreRazones(concepto, m.Referencia)
                            : MotivoPagoEntreRazones(concepto, m.Referencia);
                    descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoCruce));
                    continue;
                }

                // True for a Cargo in the Clientes book or an Abono in the Proveedores book. This
                // is where the book's sign is inverted per ledger. The esCargo test below is the
                // same, so both paths agree on which side the third party takes.
                var alTercero = (m.Direccion == DireccionLibro.Cargo) == subeConCargo;
                if (m.SoloDinero)
                {
                    var cuentaDinero = Contracuenta(libro, concepto, cuentas, m.Destino, out var motivoDinero);
                    if (cuentaDinero is null)
                    {
                        descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivoDinero));
                        continue;
                    }
                    // Example: a 500.00 row with abonaTercero true debits the cash or bank account
                    // 500.00 and credits the creditors related-party account 500.00. Otherwise
                    // cash is credited and the debtors account is debited.
                    var abonaTercero = !alTercero;
                    var relacionada = abonaTercero ? acreedores : deudores;
                    Sumar(netoTercero, cuentaDinero, abonaTercero ? monto : 0m, abonaTercero ? 0m : monto);
                    Sumar(netoTercero, relacionada, abonaTercero ? 0m : monto, abonaTercero ? monto : 0m);
                    // Money rows between two companies never touch the third-party account or
                    // cargosPoliza/abonosPoliza; only the cash or bank account and the
                    // related-party account move. totalDinero keeps a plan made only of such rows
                    // from being returned empty after the loop.
                    totalDinero += monto;
                    incluidos.Add((m.IdMovimiento, monto, new[]
                    {
                        new PartidaIngreso(cuentaDinero, "Contrapartida", abonaTercero ? monto : 0m, abonaTercero ? 0m : monto),
                        new PartidaIngreso(relacionada, "Contrapartida", abonaTercero ? 0m : monto, abonaTercero ? monto : 0m),
                    }));
                    continue;
                }
                // For a crossing row that is not money-only, the related-party account replaces
                // the concept rules below. Contracuenta is not consulted for it.
                cuentaCruzada = alTercero ? acreedores : deudores;
            }

            var motivo = "";
            string? contracuenta;
            if (cuentaCruzada != null)
            {
                contracuenta = cuentaCruzada;
            }
            else if (libro == LibroTercero.Clientes && m.EsPropinaHabitacion && concepto == OtrosCargos)
            {
                // Propina que el huésped cargó a su habitación: va a «Propinas por pagar».
                contracuenta = string.IsNullOrWhiteSpace(cuentas.PropinasPorPagar) ? null : cuentas.PropinasPorPagar;
                motivo = "No se asienta: es la propina que el huésped cargó a su habitación y va a «Propinas por pagar» (PROPINAS_POR_PAGAR, 218-03), que el catálogo no tiene. Siembre el catálogo base o asigne el rol.";
            }
            else if (EsAjusteDeSaldoInicial(libro, concepto, m.Referencia))
            {
                // The adjustment is resolved as SaldoInicial, so it needs the opening-balance
                // account, not the otros cargos/abonos accounts.
                contracuenta = Contracuenta(libro, SaldoInicial, cuentas, m.Destino, out motivo);
                if (contracuenta == null)
                    motivo = $"«{concepto}» ({m.Referencia}) ajusta el saldo inicial del cliente y va contra la cuenta de saldos " +
                             "iniciales, que el catálogo no tiene: " + motivo;
            }
            else
            {
                contracuenta = Contracuenta(libro, concepto, cuentas, m.Destino, out motivo);
            }

            if (contracuenta == null)
            {
                // Replaces the Contracuenta message for supplier discounts and bonuses tied to a
                // purchase document. The row is discarded all the same.
                if (libro == LibroTercero.Proveedores && (concepto == Descuento || concepto == Bonificacion) && m.IdDocumentoOrigen is int)
                    motivo = $"«{concepto}» con su compra: lo asienta la CONTABILIZACIÓN AUTOMÁTICA (tipo «Devoluciones y notas de crédito de proveedores») contra Descuentos sobre compras, con el IVA de esa compra, desde la fecha de inicio que capture el contador; lo anterior a esa fecha se captura a mano.";
                descartes.Add(new DescarteTercero(m.IdMovimiento, concepto, monto, motivo));
                continue;
            }

            // Same test as alTercero. When true, the third-party account takes the debit and the
            // counter-account the credit.
            var esCargo = (m.Direccion == DireccionLibro.Cargo) == subeConCargo;
            if (esCargo)
                cargosPoliza += monto;
            else
                abonosPoliza += monto;

            // Only cobros that actually entered the poliza are recorded as covered.
            if (libro == LibroTercero.Clientes && EsCobroDeCliente(m))
                cobrosAmparados.Add((m.IdMovimiento, monto));

            // The counter-account is accumulated per account and netted later. The per-movement
            // pair below keeps the gross amounts.
            Sumar(netoTercero, contracuenta, esCargo ? 0m : monto, esCargo ? monto : 0m);
            incluidos.Add((m.IdMovimiento, monto, new[]
            {
                new PartidaIngreso(cuenta, etiquetaCc, esCargo ? monto : 0m, esCargo ? 0m : monto),
                new PartidaIngreso(contracuenta, "Contrapartida", esCargo ? 0m : monto, esCargo ? monto : 0m),
            }));
        }

        // Las reversas de un mes ya registrado entran con su asiento invertido.
        var totalReversas = 0m;
        // Each reversal enters with debit and credit swapped. Lines on the third-party account
        // feed its totals; every other line joins the netted counter-accounts.
        foreach (var reversa in reversas)
        {
            foreach (var p in reversa.Asiento ?? Array.Empty<PartidaIngreso>())
            {
                // The match is trimmed and ordinal, so a code that differs only in case is treated
                // as a counter-account.
                if (string.Equals((p.Cuenta ?? "").Trim(), cuenta.Trim(), StringComparison.Ordinal))
                {
                    cargosPoliza += p.Abono;
                    abonosPoliza += p.Cargo;
                }
                else
                {
                    Sumar(netoTercero, p.Cuenta ?? "", p.Abono, p.Cargo);
                }
                // Only the debits are summed. The value is read only by the empty-plan test below,
                // where it stops a plan made only of reversals from coming back empty.
                totalReversas += p.Cargo;
            }
        }

        if (cargosPoliza == 0 && abonosPoliza == 0 && totalDinero == 0 && totalReversas == 0)
            return new PlanPolizaTerceros(vacio, 0, 0, descartes,
                descartes.Count == 0
                    ? "No hubo movimientos que asentar en el rango."
                    : $"Ninguno de los {descartes.Count} movimiento(s) del rango entró al asiento. " +
                      "El detalle de abajo dice por qué, uno por uno.");

        // Asiento: el tercero cubre por el importe neto; la contrapartida lleva el
        // lado contrario, también neto. Sale cuadrado por construcción.
        var netoCargo = Math.Round(cargosPoliza - abonosPoliza, 2);
        if (netoCargo > 0)
            poliza.Add(new PartidaIngreso(cuenta, labelTercero, netoCargo, 0));
        else if (netoCargo < 0)
            poliza.Add(new PartidaIngreso(cuenta, labelTercero, 0, -netoCargo));

        // Ordinal key order gives the same line order on every run.
        foreach (var par in netoTercero.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // An account debited and credited by the same amount drops out of the poliza.
            var neto = Math.Round(par.Value.cargo - par.Value.abono, 2);
            if (neto > 0)
                poliza.Add(new PartidaIngreso(par.Key, "Contrapartida", neto, 0));
            else if (neto < 0)
                poliza.Add(new PartidaIngreso(par.Key, "Contrapartida", 0, -neto));
        }

        // Both sums are already rounded to cents, so under the 0.005 tolerance any one-cent
        // difference rejects the poliza. A rejected plan still reports both sums, but no lines.
        var sumaCargos = Math.Round(poliza.Sum(p => p.Cargo), 2);
        var sumaAbonos = Math.Round(poliza.Sum(p => p.Abono), 2);

        // Tolerancia de centavos: la que el diario acepta como cuadrado.
        if (Math.Abs(sumaCargos - sumaAbonos) >= 0.005m)
            return new PlanPolizaTerceros(Array.Empty<PartidaIngreso>(), sumaCargos, sumaAbonos, descartes,
                $"El asiento NO cuadra: cargos {sumaCargos:N2} contra abonos {sumaAbonos:N2}. No se emite.");

        var siHayRiesgo = alcance == AlcanceTerceros.IncluyeCobroDeClientes
            ? "Incluye el COBRO a clientes anterior a la contabilización automática (desde su fecha de inicio cada cobro " +
              "lleva su propia póliza y aquí se descarta). Si ese cobro ya se asentó por otro lado, quedaría registrado dos veces."
            : "Ampara solo lo que ningún otro motor asienta: el cobro a clientes lo lleva la contabilización automática " +
              "desde su fecha de inicio.";

        // Incluidos keeps each posted movement with its own gross pair of lines, and Revertidos
        // passes the reversals through as given. The poliza itself holds only net lines.
        return new PlanPolizaTerceros(poliza, sumaCargos, sumaAbonos, descartes,
            $"{poliza.Count} renglón(es) por {sumaCargos:N2}. {siHayRiesgo}" +
            (descartes.Count > 0 ? $" {descartes.Count} movimiento(s) quedaron fuera, con motivo." : "")
            + (reversas.Count > 0 ? $" Revierte {reversas.Count} movimiento(s) de un mes ya registrado que se desactivaron después." : ""))
        {
            CobrosAmparados = cobrosAmparados,
            Incluidos = incluidos,
            Revertidos = reversas,
        };
    }
}
