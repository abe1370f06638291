using System;

namespace IxriZo.Core.Security;

/// <summary>
/// La exigencia de un movimiento del estado de cuenta: el permiso, la acción y si el movimiento baja la deuda.
/// </summary>
public readonly record struct ExigenciaMovimiento(string Permiso, string Accion, bool BajaLaDeuda);

/// <summary>
/// Los permisos de los movimientos de los estados de cuenta de clientes y de proveedores.
/// </summary>
public static class PermisoMovimientoManual
{
    /// <summary>FUNC_CXC_REGISTRAR_ABONO.</summary>
    public const string CxcRegistrarAbono = "FUNC_CXC_REGISTRAR_ABONO";

    /// <summary>FUNC_CXC_DESCUENTO.</summary>
    public const string CxcDescuento = "FUNC_CXC_DESCUENTO";

    /// <summary>FUNC_CXP_REGISTRAR_PAGO.</summary>
    public const string CxpRegistrarPago = "FUNC_CXP_REGISTRAR_PAGO";

    /// <summary>FUNC_CXP_DESCUENTO.</summary>
    public const string CxpDescuento = "FUNC_CXP_DESCUENTO";

    /// <summary>
    /// Lo que se exige al guardar un movimiento del estado de cuenta.
    ///
    /// <para>El concepto "Pago" (sin importar mayúsculas) exige el permiso de registrar el abono o el pago; cualquier otro
    /// concepto exige el del descuento, y si baja la deuda lo decide la clasificación del libro correspondiente.</para>
    /// </summary>
    public static ExigenciaMovimiento Requerido(LibroManual libro, string concepto)
    {
        // Null concept is treated as empty, and trimming makes " pago " count as Pago.
        var texto = (concepto ?? string.Empty).Trim();
        var esAbono = texto.Equals("Pago", StringComparison.OrdinalIgnoreCase);

        // BajaLaDeuda for non-payment concepts comes from the book's own classifier, so the same
        // concept can lower debt in one book and not the other.
        var baja = libro == LibroManual.Cobranza
            ? Cobranza.CobranzaSaldoCalculo.Clasificar(texto) == Cobranza.CobranzaSaldoCalculo.Naturaleza.Abono
            : Compras.CuentasPagarSaldoCalculo.Clasificar(texto) == Compras.CuentasPagarSaldoCalculo.Naturaleza.Abono;

        // Any book other than Cobranza falls through to the supplier permissions.
        if (libro == LibroManual.Cobranza)
        {
            // A Pago always reports BajaLaDeuda true regardless of what the classifier returned
            // for it.
            return esAbono
                ? new ExigenciaMovimiento(CxcRegistrarAbono, "Registrar un abono del cliente", BajaLaDeuda: true)
                : new ExigenciaMovimiento(CxcDescuento, baja ? "Bajar lo que el cliente debe" : "Cargarle un importe al cliente", baja);
        }

        // Every non-Pago concept, whether it lowers or raises the debt, demands the discount
        // permission; only the action text changes.
        return esAbono
            ? new ExigenciaMovimiento(CxpRegistrarPago, "Registrar un pago al proveedor", BajaLaDeuda: true)
            : new ExigenciaMovimiento(CxpDescuento, baja ? "Bajar lo que se le debe al proveedor" : "Cargar un importe a la cuenta del proveedor", baja);
    }

    /// <summary>
    /// Si basta con el permiso de consulta para el movimiento. Siempre <c>false</c>.
    /// </summary>
    public static bool BastaConConsultar(LibroManual libro, string concepto) => false;

    /// <summary>
    /// El permiso de revisar el estado de cuenta del libro.
    /// </summary>
    public static string PermisoDeConsulta(LibroManual libro)
        => libro == LibroManual.Cobranza ? "FUNC_CXC_VER_ESTADOS" : "FUNC_CXP_VER_ESTADOS";
}
