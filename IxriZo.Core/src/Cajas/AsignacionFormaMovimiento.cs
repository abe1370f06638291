namespace IxriZo.Core.Cajas;

/// <summary>
/// Reglas de ASIGNAR o CORREGIR la forma de pago de un movimiento de caja que
/// todavía no la tiene.
///
/// <para><b>Es pura</b>: no toca BD ni UI. Los tipos de movimiento se leen sin
/// importar mayúsculas.</para>
/// </summary>
public static class AsignacionFormaMovimiento
{
    /// <summary>Retiro de efectivo.</summary>
    public const string TipoRetiro = "Retiro";

    /// <summary>Incremento de efectivo.</summary>
    public const string TipoIncremento = "Incremento";

    /// <summary>Devolución desde caja. Aquí solo cuenta que SALE de caja.</summary>
    public const string TipoDevuelto = "Devuelto";

    /// <summary>
    /// Cuánto cambia el efectivo ESPERADO del corte porque el movimiento pasó a
    /// llevar forma EFECTIVO: un incremento suma, un retiro o una devolución
    /// restan; cualquier otra forma no cambia nada.
    /// </summary>
    public static decimal ImpactoEnEfectivoEsperado(string tipoMovimiento, decimal monto, bool formaEsEfectivo)
    {
        // When the payment method is not cash, the expected cash does not change, whatever the
        // movement type.
        if (!formaEsEfectivo)
        {
            return 0m;
        }

        string tipo = (tipoMovimiento ?? string.Empty).Trim();
        if (tipo.Equals(TipoIncremento, StringComparison.OrdinalIgnoreCase))
        {
            return monto;
        }

        if (tipo.Equals(TipoRetiro, StringComparison.OrdinalIgnoreCase))
        {
            return -monto;
        }

        // A refund counts like a withdrawal: money leaves the till.
        if (tipo.Equals(TipoDevuelto, StringComparison.OrdinalIgnoreCase))
        {
            return -monto;
        }

        return 0m;
    }

    /// <summary>
    /// Si la corrección se puede guardar. Motivo del rechazo en lenguaje de
    /// usuario, no un mensaje técnico.
    /// </summary>
    public static (bool Ok, string Motivo) Validar(
        int idMovimiento,
        int idFormaPago,
        bool formaExisteEnCatalogo,
        string tipoMovimiento)
    {
        // The checks run in this order, so the user only sees the first reason a save is refused.
        if (idMovimiento <= 0)
        {
            return (false, "El movimiento no tiene un identificador válido.");
        }

        if (idFormaPago <= 0)
        {
            return (false, "Elija la forma de pago con la que se movió ese dinero.");
        }

        if (!formaExisteEnCatalogo)
        {
            return (false, "Esa forma de pago ya no está en el catálogo. Elija una vigente.");
        }

        string tipo = (tipoMovimiento ?? string.Empty).Trim();
        bool conocido = tipo.Equals(TipoRetiro, StringComparison.OrdinalIgnoreCase)
            || tipo.Equals(TipoIncremento, StringComparison.OrdinalIgnoreCase)
            || tipo.Equals(TipoDevuelto, StringComparison.OrdinalIgnoreCase);

        // Other movement types, such as sales, are refused because they would not show up in the
        // cash-count breakdown.
        if (!conocido)
        {
            return (
                false,
                $"El movimiento es de tipo «{tipo}», que el corte no reconoce. " +
                "Asignarle forma no lo haría aparecer en el desglose.");
        }

        return (true, string.Empty);
    }
}
