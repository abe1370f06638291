namespace IxriZo.Proveedores
{
    /// <summary>
    /// Rechazo de un pago a proveedor por una regla de negocio. Lleva como mensaje el motivo del
    /// rechazo, para mostrarlo tal cual.
    /// </summary>
    public sealed class PagoProveedorRechazadoException : System.InvalidOperationException
    {
        /// <summary>
        /// The reason is passed straight to the base message, so callers can display it as it
        /// stands.
        /// </summary>
        public PagoProveedorRechazadoException(string motivo) : base(motivo) { }
    }
}
