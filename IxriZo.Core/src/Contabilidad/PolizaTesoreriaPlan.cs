namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cuentas que maneja Tesorería, resueltas por ROL o capturadas en el catálogo (dinámicas).
/// Cada una por separado —sin reparto silencioso—; si falta una, el asiento no se arma.
/// </summary>
public sealed record CuentasTesoreria(string? Banco, string? Boveda, string? Caja, string? SaldoRecargas);

/// <summary>
/// Arma la póliza de Tesorería: depósito de efectivo al banco y compra de saldo de recargas
/// (pagada desde el banco o con efectivo de la bóveda / caja). Siempre un cargo y un abono por el mismo importe.
/// </summary>
public static class PolizaTesoreriaPlan
{
    public const string ConceptoDepositoBanco = "Depósito de efectivo al banco";
    public const string ConceptoSalidaBoveda = "Efectivo que salió de la tienda";
    public const string ConceptoCompraSaldo = "Saldo de recargas comprado al proveedor";
    public const string ConceptoPagoBanco = "Pagado desde el banco";

    /// <summary>
    /// Rounds to cents before validating, so an amount like 0.004 becomes 0 and is rejected as
    /// having no amount; 2.345 becomes 2.35 because midpoints round away from zero.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public static string Folio(string? folioDocumento) => (folioDocumento ?? "").Trim();

    /// <summary>
    /// A failed plan has no lines, zero totals and a non-empty message; a successful plan has an
    /// empty message, so callers can tell the two apart by the message.
    /// </summary>
    private static PlanPolizaIngresos Falla(string m) =>
        new PlanPolizaIngresos(Array.Empty<PartidaIngreso>(), 0m, 0m, Array.Empty<int>(), Array.Empty<DescarteIngreso>(), m);

    /// <summary>De dónde sale el efectivo: la bóveda si está capturada; si no, la caja.</summary>
    private static string? Efectivo(CuentasTesoreria c)
    {
        // The vault takes priority over the till; a blank or whitespace-only vault account falls
        // through to the till instead of producing an empty account.
        if (!string.IsNullOrWhiteSpace(c.Boveda)) return c.Boveda;
        if (!string.IsNullOrWhiteSpace(c.Caja)) return c.Caja;
        return null;
    }

    /// <summary>
    /// Builds a debit to the bank and a credit to the vault or till for the same rounded amount,
    /// for example 1500.005 gives 1500.01 on both lines.
    /// </summary>
    public static PlanPolizaIngresos Deposito(decimal importe, CuentasTesoreria? cuentas)
    {
        // The catalog check comes before the amount check, so a missing catalog is reported even
        // when the amount is also zero.
        if (cuentas is null) return Falla("No se recibió el catálogo de cuentas.");
        var monto = R(importe);
        if (monto <= 0m) return Falla("El depósito no tiene importe.");
        if (string.IsNullOrWhiteSpace(cuentas.Banco))
            return Falla("Falta la cuenta contable del BANCO: captúrela en la cuenta bancaria (Catálogos → Cuentas bancarias) o asigne el rol BANCOS en el catálogo de cuentas.");
        var efectivo = Efectivo(cuentas);
        if (efectivo is null)
            return Falla("Falta la cuenta contable de BÓVEDA (rol BOVEDA) o de CAJA: no se sabe de dónde salió el efectivo.");
        return Plan(new PartidaIngreso(cuentas.Banco, ConceptoDepositoBanco, monto, 0m),
                    new PartidaIngreso(efectivo, ConceptoSalidaBoveda, 0m, monto));
    }

    /// <summary>
    /// Always debits the recharge-credit account; the credit goes to the bank when desdeBanco is
    /// set, and otherwise to the vault or till.
    /// </summary>
    public static PlanPolizaIngresos CompraSaldo(decimal importe, bool desdeBanco, CuentasTesoreria? cuentas)
    {
        if (cuentas is null) return Falla("No se recibió el catálogo de cuentas.");
        var monto = R(importe);
        if (monto <= 0m) return Falla("La compra de saldo no tiene importe.");
        if (string.IsNullOrWhiteSpace(cuentas.SaldoRecargas))
            return Falla("Falta la cuenta contable del SALDO DE RECARGAS con el proveedor (rol SALDO_RECARGAS). Captúrela en el catálogo.");

        string? cuentaAbono;
        string conceptoAbono;
        if (desdeBanco)
        {
            // The bank account is only required when paying from the bank, so a missing bank
            // account does not block a cash purchase.
            if (string.IsNullOrWhiteSpace(cuentas.Banco))
                return Falla("Falta la cuenta contable del BANCO: captúrela en la cuenta bancaria (Catálogos → Cuentas bancarias) o asigne el rol BANCOS en el catálogo de cuentas.");
            cuentaAbono = cuentas.Banco;
            conceptoAbono = ConceptoPagoBanco;
        }
        else
        {
            cuentaAbono = Efectivo(cuentas);
            if (cuentaAbono is null)
                return Falla("Falta la cuenta contable de BÓVEDA (rol BOVEDA) o de CAJA: no se sabe de dónde salió el efectivo.");
            // A cash purchase reuses the deposit's cash-out wording, whether the account is the
            // vault or the till.
            conceptoAbono = ConceptoSalidaBoveda;
        }
        return Plan(new PartidaIngreso(cuentas.SaldoRecargas, ConceptoCompraSaldo, monto, 0m),
                    new PartidaIngreso(cuentaAbono, conceptoAbono, 0m, monto));
    }

    /// <summary>
    /// The plan totals come from the debit of the first line and the credit of the second, so both
    /// lines must carry the same rounded amount for the entry to balance.
    /// </summary>
    private static PlanPolizaIngresos Plan(PartidaIngreso cargo, PartidaIngreso abono) =>
        new PlanPolizaIngresos(new[] { cargo, abono }, cargo.Cargo, abono.Abono, Array.Empty<int>(), Array.Empty<DescarteIngreso>(), "");

    /// <summary>
    /// The bank account and reference are added only when they are not blank. The folio is used
    /// exactly as given, so callers pass it through Folio first to trim it and turn null into an
    /// empty string.
    /// </summary>
    public static string Concepto(bool esDeposito, string folio, string? cuentaBancaria, string? referencia)
    {
        var refTexto = string.IsNullOrWhiteSpace(referencia) ? "" : ", referencia " + referencia.Trim();
        var cuentaTexto = string.IsNullOrWhiteSpace(cuentaBancaria)
            ? ""
            : (esDeposito ? " a " + cuentaBancaria.Trim() : " desde " + cuentaBancaria.Trim());
        return (esDeposito ? "Depósito al banco " + folio : "Compra de saldo de recargas " + folio) + cuentaTexto + refTexto;
    }
}

/// <summary>
/// Encabezado contable de un traspaso entre tiendas. Es lo que ve el plan
/// contable: de dónde a dónde, cuánto, a qué valor de referencia.
/// </summary>
public sealed record TraspasoAlmacenContable(
    long Id, string Folio, DateTime Fecha,
    int IdAlmacenOrigen, int? IdTiendaOrigen,
    int IdAlmacenDestino, int? IdTiendaDestino,
    decimal Cantidad, decimal? CostoPromedio, decimal? CostoUltimo,
    /// <summary>
    /// True cuando el origen era "sin control de costo congelado" (perdida / accesorio / VSC
    /// recalculable): la excepcion es por-uso y aplica TANTO a la capa como a la salida del inventario.
    /// </summary>
    bool SinCostoCongelado = false,
    /// <summary>
    /// True cuando es una PÉRDIDA (baja de mercancía): la cantidad se pierde, no llega a
    /// una cuenta de inventario — el destino es la cuenta "deterioro, caducidad, obsolescencia y merma"
    /// (tag LMB_BAJA_MERMA). Va implícito sinCostoCongelado.
    /// </summary>
    bool EsPerdida = false,
    /// <summary>
    /// True cuando la mercancía llega pero NO sale del origen (reencuadre de renglones del Informático):
    /// entra al destino sin crear capa de salida.
    /// </summary>
    bool SinSalida = false);

/// <summary>Cuentas que maneja este plan, resueltas por ROL. Cada una por separado (sin reparto silencioso).</summary>
public sealed record CuentasTraspasoAlmacen(
    string? InventariosOrigen,          // inventario de la tienda de donde sale      — LMB_INV_TIENDAS
    string? InventariosDestino,         // inventario de la tienda a la que entra     — LMB_INV_TIENDAS
    string? MermasOrigen,               // Deterioro mercancía (gasto)                — LMB_BAJA_MERMA
    string? DeudoresPartesRelacionadas, // CxC hacia la tienda                        — LMB_CXC_TIENDA
    string? AcreedoresPartesRelacionadas); // Efectivo/bancos (Tesorería) y CxC hacia la bodega — LMB_EFECTIVO_TESORERIA / LMB_CXC_BODEGAL
