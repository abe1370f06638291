namespace IxriZo.Cajas
{
    /// <summary>
    /// Lo que la cancelación de un pago a proveedor regresó al cajón (<see cref="Regresado"/>) y el
    /// aviso para el usuario; vacío si no hubo nada que regresar.
    /// </summary>
    public sealed record ReversaPagoCaja(decimal Regresado, string Aviso);
}
