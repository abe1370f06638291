namespace IxriZo.Core.Security;

/// <summary>El libro de un movimiento manual: cuentas por cobrar o por pagar.</summary>
public enum LibroManual
{
    Cobranza,
    CuentasPorPagar,
}
