using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La póliza de un traspaso de efectivo entre dos cajas. Decide si el traspaso se asienta y arma sus renglones: el debe a la cuenta de Caja de la que
/// recibe y el haber a la de la que envía. Cuando no se puede o no hace falta asentar, da el motivo en un texto para quien lleva el libro.
/// </summary>
public static class PolizaTraspasoCajaPlan
{
    static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>¿Es la misma cuenta contable? Sin distinguir mayúsculas ni los espacios de los extremos.</summary>
    public static bool MismaCuenta(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Comparten las dos cajas la misma cuenta de Caja? Sí cuando son de la misma tienda, o cuando las dos cuentas están capturadas y son la misma.
    /// </summary>
    public static bool MismaCajaContable(int tiendaOrigen, int tiendaDestino, string? cuentaOrigen, string? cuentaDestino)
        => tiendaOrigen == tiendaDestino || (!string.IsNullOrWhiteSpace(cuentaOrigen) && !string.IsNullOrWhiteSpace(cuentaDestino) && MismaCuenta(cuentaOrigen, cuentaDestino));

    /// <summary>El folio con que se identifica el traspaso en la póliza: el suyo si lo tiene, y si no «TC#» con su identificador.</summary>
    public static string Folio(string? folioTraspaso, int id)
        => string.IsNullOrWhiteSpace(folioTraspaso) ? "TC#" + id.ToString(CultureInfo.InvariantCulture) : folioTraspaso.Trim();

    /// <summary>
    /// Los renglones del asiento: cuenta, concepto y debe/haber por separado, cada uno con la cifra positiva y el otro lado en cero. El debe va a la caja que
    /// recibe y el haber a la que envía. Si las dos cuentas son la misma, no hay renglones.
    /// </summary>
    public static IReadOnlyList<PartidaIngreso> Construir(string cuentaOrigen, string cuentaDestino, decimal monto, string folio)
    {
        if (string.IsNullOrWhiteSpace(cuentaOrigen)) throw new ArgumentException("Falta la cuenta de la caja que envía.", nameof(cuentaOrigen));
        if (string.IsNullOrWhiteSpace(cuentaDestino)) throw new ArgumentException("Falta la cuenta de la caja que recibe.", nameof(cuentaDestino));
        var mon = R(monto);
        if (mon <= 0) throw new ArgumentOutOfRangeException(nameof(monto), "El monto de un traspaso es positivo.");

        if (MismaCuenta(cuentaOrigen, cuentaDestino)) return Array.Empty<PartidaIngreso>();

        var d = (folio ?? "").Trim();
        return new[]
        {
            new PartidaIngreso(cuentaDestino.Trim(), "Efectivo recibido de otra caja (traspaso " + d + ")", mon, 0m),
            new PartidaIngreso(cuentaOrigen.Trim(), "Efectivo enviado a otra caja (traspaso " + d + ")", 0m, mon),
        };
    }

    /// <summary>
    /// ¿Necesita cuentas este traspaso? Sólo un traspaso en efectivo entre cajas de tiendas distintas necesita las cuentas de Caja de las dos tiendas.
    /// </summary>
    public static bool NecesitaCuentas(TraspasoContable t)
        => t != null && t.FormaEsEfectivo && !MismaTienda(t);

    /// <summary>¿Son de la misma tienda las dos cajas del traspaso?</summary>
    public static bool MismaTienda(TraspasoContable t)
        => t.IdTiendaOrigen == t.IdTiendaDestino;

    /// <summary>
    /// La descripción del traspaso en la póliza: su folio, la fecha y las cajas y tiendas de origen y de destino.
    /// </summary>
    public static string Concepto(TraspasoContable t)
        => "Traspaso entre cajas " + Folio(t.Folio, t.Id)
           + " del " + t.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
           + ": de la caja " + t.IdCajaOrigen + " (tienda " + t.IdTiendaOrigen + ") a la caja "
           + t.IdCajaDestino + " (tienda " + t.IdTiendaDestino + ")";

    /// <summary>
    /// El plan de la póliza de un traspaso entre dos cajas: los renglones que se asientan, o el motivo por el que no se asienta. Si las dos cajas son de
    /// razones sociales distintas, el traspaso cruza libros y no se asienta.
    /// </summary>
    public static PlanPolizaTraspaso Planear(TraspasoContable t, int? razonOrigen, int? razonDestino,
                                             string nombreRazonOrigen, string nombreRazonDestino,
                                             string cuentaOrigen, string cuentaDestino)
    {
        if (t == null) return PlanVacio("");
        if (!t.FormaEsEfectivo) return PlanVacio(MotivoNoEsEfectivo(t.FormaPago), true);
        if (R(t.Monto) <= 0m) return PlanVacio("El traspaso " + Folio(t.Folio, t.Id) + " no tiene importe: no hay nada que asentar ni se adivina.");
        if (razonOrigen != razonDestino) return PlanVacio(MotivoRazonesDistintas(t, nombreRazonOrigen ?? "", nombreRazonDestino ?? ""));
        if (MismaTienda(t)) return PlanVacio(MotivoMismaTienda(t.IdTiendaOrigen), true);

        // Las cuentas se devuelven enteras o no se devuelve nada: una sin la otra es un asiento a medias, y el libro no admite medias.
        if (string.IsNullOrWhiteSpace(cuentaOrigen)) return PlanVacio(MotivoSinCuenta(t.IdTiendaOrigen));
        if (string.IsNullOrWhiteSpace(cuentaDestino)) return PlanVacio(MotivoSinCuenta(t.IdTiendaDestino));

        var partidas = Construir(cuentaOrigen, cuentaDestino, t.Monto, Folio(t.Folio, t.Id));
        return partidas.Count == 0 ? PlanVacio(MotivoMismaCuenta(cuentaDestino.Trim()), true) : new PlanPolizaTraspaso(partidas, "", false);
    }

    public static string MotivoNoEsEfectivo(string forma)
        => "La forma de pago «" + (string.IsNullOrWhiteSpace(forma) ? "sin nombre" : forma.Trim())
           + "» no es efectivo: el traspaso no se asienta solo (la póliza del corte tampoco lleva a Caja lo que no es efectivo)."
           + " Si es un cheque, regístrelo a mano entre las cuentas de Caja de las dos tiendas cuando sean distintas.";

    /// <summary>Las dos cajas son de la misma tienda: no hay nada que asentar.</summary>
    public static string MotivoMismaTienda(int tienda)
        => "Las dos cajas son de la misma tienda (tienda " + tienda.ToString(CultureInfo.InvariantCulture)
           + "): su efectivo está en la misma cuenta de Caja y el traspaso no mueve nada en el libro.";

    /// <summary>El debe y el haber en la misma cuenta se cancelan: no hay nada que asentar.</summary>
    public static string MotivoMismaCuenta(string cuenta)
        => "Las dos cajas asientan su efectivo en la misma cuenta contable (" + cuenta
           + "): el traspaso no mueve nada en el libro.";

    public static string MotivoSinCuenta(int tienda)
        => "Falta la cuenta contable de Caja (rol CAJA) de la tienda " + tienda.ToString(CultureInfo.InvariantCulture)
           + ": captúrela en el catálogo de cuentas o en la categoría de la tienda y vuelva a contabilizar.";

    /// <summary>
    /// Las dos cajas son de razones sociales distintas y el traspaso cruza los libros: no se asienta en ninguno y se pide registrarlo a mano en los dos.
    /// </summary>
    public static string MotivoRazonesDistintas(TraspasoContable t, string razonOrigen, string razonDestino)
    {
        string Nombre(string n) => string.IsNullOrWhiteSpace(n) ? "otra razón social" : "«" + n.Trim() + "»";
        return $"La caja {t.IdCajaOrigen} (tienda {t.IdTiendaOrigen}), que envió, es de {Nombre(razonOrigen)} "
               + $"y la caja {t.IdCajaDestino} (tienda {t.IdTiendaDestino}), que recibió, es de {Nombre(razonDestino)}: "
               + "el traspaso cruza dos razones sociales, algo que se niega al enviar y al aceptar"
               + " (viene de datos anteriores o de una fecha de separación capturada después)."
               + " No se asienta en un solo libro ni en la principal: regístrelo a mano en los dos libros.";
    }

    // El «sin nada» y el «no se puede aquí» son el mismo plan vacío con un texto.
    internal static PlanPolizaTraspaso PlanVacio(string m, bool nada = false) => new(Array.Empty<PartidaIngreso>(), m, nada);
}
