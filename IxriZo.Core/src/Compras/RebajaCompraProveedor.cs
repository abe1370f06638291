using System;
using System.Globalization;

namespace IxriZo.Core.Compras;

// ==================================================================================
//  REBAJA QUE SE LE HACE A UNA COMPRA DE GRANO CRUDO
// ----------------------------------------------------------------------------------
//  Un descuento o una bonificación que el proveedor da DESPUÉS sobre una compra de
//  grano crudo, ya capturada, es una NOTA DE CRÉDITO sobre esa MISMA compra. En el
//  sistema padre SIIE son exactamente eso: en <c>opt_proveedores_notas_credito_000N</c>
//  el renglón lleva concepto_producto=98 ("Descuentos otorgados"), una <c>factura</c>
//  en cero y un <c>idfactura</c> del '9%' que es la facturita interna
//  (9+sie+año+mes+secuencia) donde queda el asiento. El número de serie no se usa
//  ahí: la que manda es esa factura '9%'.
//
//  La deuda baja en VALOR, NO en kilos. El grano es de peso fijo — ese contrato de
//  escotilla es el del classifier y no se toca acá — así que la rebaja es plata al
//  proveedor y el inventario no es de su incumbencia.
//
//  Que esté ligada a UNA compra no es un detalle: esa compra es la que guarda cada
//  peso de IVA (<c>lote_30701</c> sale de sus líneas) y la que carga la devolución le
//  restará al año el IVA que deja de acreditarse. Sin la compra, el descuento va
//  huérfano — y sin la devolución la rebaja queda completa PERO el IVA que sí se le
//  dio ya a la declaración de ISR; las dos se capturan o no se guarda nada.
//
//  Esto es la aritmética, el mismo lado que <c>RebajaCompraAdmin</c>: un servicio
//  WinForms no puede probarse fuera de IxriZo, y la prueba atrapó dos cosas que
//  se habrían encontrado hasta el archivo abierto.
// ==================================================================================

/// <summary>Por qué no se puede —o por qué sí— capturar una rebaja a una compra.</summary>
public enum VeredictoRebajaProveedor
{
    /// <summary>Hay a qué compra ligarla: se captura la NC.</summary>
    Procede,
    /// <summary>El importe no es positivo. Sin él no se mueve nada.</summary>
    MontoInvalido,
    /// <summary>
    /// El descuento se quiso capturar sin decir de qué compra es. En el negocio la rebaja
    /// ES de una compra: de sus renglones sale el IVA que deja de acreditarse, y sin la
    /// compra la contabilidad no se lo puede asentar. Captura por lo que se sabe, no por lo
    /// que pide el sistema.
    /// </summary>
    SinCompra,
    /// <summary>La compra ligada ya no está en la base.</summary>
    CompraInexistente,
    /// <summary>La compra ligada es de OTRO proveedor.</summary>
    CompraDeOtroProveedor,
    /// <summary>La compra ligada está cancelada: ya no tiene deuda que acreditar.</summary>
    CompraCancelada,
    /// <summary>La compra ligada es en otra moneda: su deuda se lleva también en esa moneda.</summary>
    CompraEnOtraMoneda,
    /// <summary>
    /// Ya se acreditó todo lo que se debía por esa compra: una rebaja más la dejaría a
    /// favor del PROVEEDOR y se descuadraría del estado de cuenta. Ese caso es lo que es.
    /// </summary>
    ExcedeDisponible
}

/// <summary>El resultado de decidir una rebaja.</summary>
/// <param name="Veredicto">Procede o el motivo por el que no.</param>
/// <param name="Disponible">Lo que todavía se le puede acreditar a esa compra.</param>
/// <param name="Reducido">Lo que SÍ se va a rebajar, ya topado al saldo vivo.</param>
/// <param name="Motivo">La línea que se lee.</param>
public sealed record DecisionRebajaProveedor(
    VeredictoRebajaProveedor Veredicto,
    decimal Disponible,
    decimal Reducido,
    string  Motivo)
{
    /// <summary>
    /// Only Procede counts as success; every other veredicto carries Reducido = 0 through No.
    /// </summary>
    public bool Procede => Veredicto == VeredictoRebajaProveedor.Procede;
}

/// <summary>
/// La regla del descuento y la bonificación ligados a una compra de proveedor. Pura y
/// sin base: el servicio sólo la llama.
/// </summary>
public static class RebajaCompraProveedor
{
    /// <summary>
    /// El descuento y la bonificación de un proveedor son rebajas de una compra; el abono,
    /// las notas sueltas y los otros cargos son del estado de cuenta — no necesitan compra.
    /// </summary>
    public static bool ExigeCompra(string concepto)
    {
        var c = (concepto ?? string.Empty).Trim();
        // The comparison is exact and case sensitive after Trim, so "descuento" or "Bonificación"
        // with an accent do not require a purchase.
        return c == "Descuento" || c == "Bonificacion";
    }

    /// <summary>
    /// Lo que todavía se le puede acreditar a la compra: su total menos todo lo que ya se le
    /// acreditó capturando descuentos, bonificaciones y devoluciones con ella. SÍ incluye lo
    /// que las rebajas PASADAS quitaron ante hacienda: al capturar otra se debe al proveedor
    /// el registro a la baja que aquellas implicaban, así que el tope no se afloja por eso.
    /// </summary>
    public static decimal Disponible(decimal totalCompra, decimal yaAcreditado)
        => R(Math.Max(0m, totalCompra - Math.Max(0m, yaAcreditado)));

    /// <summary>
    /// La rebaja NO PUEDE DEJARLO A UNO A FAVOR: lo que se rebaja se topa al saldo VIVO de
    /// la compra, leído en el mismo corte de datos en que se escribe. Sin saldo, no se
    /// rebaja nada. El tope tiene que estar ANTES del INSERT.
    /// </summary>
    public static decimal Reducido(decimal monto, decimal? saldoPendiente)
        => R(Math.Max(0m, Math.Min(Math.Max(0m, monto), saldoPendiente ?? 0m)));

    /// <summary>
    /// El veredicto para una rebaja ligada a una compra. Cada cosa que se niega lleva su
    /// motivo: quien captura necesita saber por qué su descuento no entra, no un "no se pudo".
    /// </summary>
    /// <param name="concepto">"Descuento" o "Bonificacion".</param>
    /// <param name="monto">El valor bruto de la rebaja.</param>
    /// <param name="idCompra">La compra a la que se liga; <c>null</c> si no se capturó.</param>
    /// <param name="existe">Si esa compra está en la base.</param>
    /// <param name="folio">El folio de la compra, para el mensaje.</param>
    /// <param name="idProveedorCompra">De quién es la compra.</param>
    /// <param name="idProveedor">El proveedor que captura la rebaja.</param>
    /// <param name="cancelada">Si la compra está cancelada.</param>
    /// <param name="enOtraMoneda">Si la compra no es en pesos.</param>
    /// <param name="totalCompra">El total de la compra.</param>
    /// <param name="yaAcreditado">Lo ya acreditado contra esa compra con descuentos, bonificaciones y devoluciones.</param>
    /// <param name="saldoPendiente">El saldo VIVO de la compra leído en el corte mismo.</param>
    public static DecisionRebajaProveedor Decidir(
        string concepto, decimal monto, int? idCompra, bool existe,
        string folio, int idProveedorCompra, int idProveedor,
        bool cancelada, bool enOtraMoneda,
        decimal totalCompra, decimal yaAcreditado, decimal? saldoPendiente)
    {
        string que = Nombre(concepto);
        if (monto <= 0m)
            return No(VeredictoRebajaProveedor.MontoInvalido, 0m,
                "El importe " + que + " tiene que ser mayor que cero.");

        // This check rejects a null id and also zero or negative ids.
        if (idCompra is not > 0)
            return No(VeredictoRebajaProveedor.SinCompra, 0m,
                "Elija la compra a la que corresponde " + que
              + ": de sus renglones sale el IVA que deja de acreditarse, y sin ella "
              + "la contabilidad no lo puede asentar.");

        // When there is no folio, the message shows the id, e.g. "#42".
        string quien = string.IsNullOrWhiteSpace(folio) ? $"#{idCompra}" : folio.Trim();

        if (!existe)
            return No(VeredictoRebajaProveedor.CompraInexistente, 0m,
                "La compra " + quien + " ya no está en la base: elija otra.");

        if (idProveedorCompra != idProveedor)
            return No(VeredictoRebajaProveedor.CompraDeOtroProveedor, 0m,
                $"La compra {quien} es de otro proveedor: {que} solo se aplica a una "
              + "compra de este proveedor.");

        if (cancelada)
            return No(VeredictoRebajaProveedor.CompraCancelada, 0m,
                "La compra " + quien + " está cancelada: ya no hay deuda que acreditar.");

        if (enOtraMoneda)
            return No(VeredictoRebajaProveedor.CompraEnOtraMoneda, 0m,
                $"La compra {quien} es en otra moneda: su deuda se lleva también en "
              + $"esa moneda. Capture {que} como nota de crédito "
              + "del proveedor (Movimientos de Proveedores → botón «Nota de crédito»), "
              + "en su moneda.");

        decimal disponible = Disponible(totalCompra, yaAcreditado);
        // Order matters. The monto is compared to the cap of total minus what was already credited
        // before it is trimmed to the live balance, so a request over the cap is rejected and not
        // silently reduced.
        if (R(monto) > disponible)
            return No(VeredictoRebajaProveedor.ExcedeDisponible, disponible,
                $"A la compra {quien} le quedan {F(disponible)} por acreditar (su total "
              + $"{F(totalCompra)} menos lo ya acreditado {F(Math.Max(0m, yaAcreditado))}): "
              + $"{que} de {F(monto)} lo pasaría.");

        // After passing the cap check, the amount is still limited to saldoPendiente. A null
        // balance gives 0, so Procede can come out with Reducido = 0.
        decimal reducido = Reducido(monto, saldoPendiente);
        // The difference between the requested and the reduced amount is reported, not lost. For
        // example, a 500.00 request against a balance of 320.00 reduces 320.00 and reports 180.00
        // in favor of the business.
        string pico = R(monto) - reducido > 0m
            ? " " + F(R(monto) - reducido) + " quedan a favor del negocio con el proveedor."
            : string.Empty;

        return new DecisionRebajaProveedor(
            VeredictoRebajaProveedor.Procede, disponible, reducido,
            $"Baja {F(reducido)} de lo que se debe por la compra {quien}.{pico}");
    }

    /// <summary>
    /// Any concepto other than exactly "Bonificacion" reads as "el descuento" in the messages.
    /// </summary>
    public static string Nombre(string concepto)
        => (concepto ?? string.Empty).Trim() == "Bonificacion" ? "la bonificación" : "el descuento";

    private static DecisionRebajaProveedor No(
        VeredictoRebajaProveedor v, decimal disp, string motivo)
        => new(v, disp, 0m, motivo);

    /// <summary>
    /// Halves round away from zero, so 0.005 becomes 0.01, matching the cent rounding used in the
    /// apportioning.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The invariant culture always gives a comma for thousands and a dot for decimals, e.g. 1234.5
    /// becomes "$1,234.50", whatever the machine's locale.
    /// </summary>
    public static string F(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);
}
