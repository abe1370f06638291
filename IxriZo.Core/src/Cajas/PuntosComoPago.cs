namespace IxriZo.Core.Cajas;

/// <summary>
/// Las operaciones a las que no se les puede pagar con puntos: los puntos son un DESCUENTO que el cliente
/// aplica al comprar, no dinero que se convierta en saldo.
/// </summary>
public static class PuntosComoPago
{
    /// <summary>
    /// El motivo por el que se rechaza la operación, o <c>null</c> si la forma no es por puntos.
    /// </summary>
    public static string? Motivo(OperacionSinPuntos operacion, bool formaEsPorPuntos, string forma)
    {
        // Only point-based payment forms are refused; any other form returns null and the
        // operation goes on.
        if (!formaEsPorPuntos) return null;

        // A blank form name falls back to a generic phrase so the message still reads well.
        var nombre = string.IsNullOrWhiteSpace(forma)
            ? "una forma de pago por puntos"
            : "«" + forma.Trim() + "»";

        // Any value other than the two named cases, including values added later, gets the
        // balance-refund wording.
        var inicio = operacion switch
        {
            OperacionSinPuntos.RecargaMonedero => "No se puede cargar saldo a un monedero con " + nombre,
            OperacionSinPuntos.Anticipo => "No se puede recibir un anticipo con " + nombre,
            _ => "No se puede devolver el saldo a favor con " + nombre,
        };

        // In a refund the shop hands money out; in a top-up or advance it takes money in, so the
        // closing hint changes direction.
        var destino = operacion == OperacionSinPuntos.DevolucionSaldoFavor
            ? "le entrega el dinero."
            : "recibe el dinero.";

        // The message always ends by saying nothing was recorded, so callers must not save
        // anything when a reason comes back.
        return inicio +
            ": los puntos de lealtad son un descuento que el cliente usa al comprar, no dinero que se " +
            "convierta en saldo. Elija la forma con la que de verdad se " + destino + " No se registró nada.";
    }
}

public static class RubrosCorteCalculo
{
    public sealed class FormaCatalogo
    {
        public int Id;
        public string Nombre = "";
        public bool EsEfectivo;
        public bool Activo = true;
    }

    /// <summary>
    /// Calcula el rubro que representa el crédito otorgado a clientes en un turno de venta.
    ///
    /// Con AL MENOS una forma de pago marcada como crédito de clientes en el catálogo, el crédito
    /// otorgado se acumula en ESE rubro (su IdFormaPago y su nombre). Si hay varias formas marcadas,
    /// se toma la primera ACTIVA (o la primera del catálogo si ninguna está activa) y se avisa el empate.
    ///
    /// Sin ninguna forma marcada, el crédito otorgado se muestra en el rubro de respaldo y se avisa.
    /// </summary>
    public static (string Nombre, int? IdFormaPago, string? Aviso) RubroDelCredito(
        IEnumerable<FormaCatalogo> catalogo, IEnumerable<int> idsCredito, string respaldo = "Crédito")
    {
        // Duplicate ids collapse in the set; a null list means no form is marked.
        var ids = new HashSet<int>(idsCredito ?? Enumerable.Empty<int>());
        // Forms without a name are skipped so the category never shows blank. Active forms sort
        // first, then by id, so the choice is stable between runs.
        var candidatas = (catalogo ?? Enumerable.Empty<FormaCatalogo>())
            .Where(f => f != null && ids.Contains(f.Id) && !string.IsNullOrWhiteSpace(f.Nombre))
            .OrderBy(f => f.Activo ? 0 : 1).ThenBy(f => f.Id).ToList();

        // With no usable marked form, the fallback name is used with no payment form id, and a
        // warning is always given.
        if (candidatas.Count == 0)
            return (respaldo, null,
                "Ninguna forma de pago está marcada como crédito de clientes en el catálogo: el crédito otorgado " +
                "se muestra en el rubro «" + respaldo + "».");

        var elegida = candidatas[0];
        // A warning is only produced when more than one form qualifies; the chosen one is still
        // the first in the order above.
        string? aviso = candidatas.Count > 1
            ? $"Hay {candidatas.Count} formas marcadas como crédito de clientes; el crédito otorgado " +
              $"se acumula en «{elegida.Nombre.Trim()}»."
            : null;
        return (elegida.Nombre.Trim(), elegida.Id, aviso);
    }

    /// <summary>
    /// ¿Hubo algo que mostrar en el turno? Con que CUALQUIERA de estos importes sea distinto de cero
    /// (el fondo, lo cobrado, una cobranza, un incremento, un retiro, un devuelto, anticipos, monedero
    /// o traspasos), el corte los DEBE mostrar aunque su resultado sea $0.
    /// </summary>
    public static bool TuvoMovimiento(
        decimal saldoInicial, decimal cobrado, decimal cobranza,
        decimal incrementos, decimal retiros, decimal devuelto,
        decimal anticipos = 0m, decimal monedero = 0m,
        decimal traspasosEnviados = 0m, decimal traspasosRecibidos = 0m)
        => saldoInicial != 0 || cobrado != 0 || cobranza != 0 || incrementos != 0 || retiros != 0
            || devuelto != 0 || anticipos != 0 || monedero != 0
            || traspasosEnviados != 0 || traspasosRecibidos != 0;
}
