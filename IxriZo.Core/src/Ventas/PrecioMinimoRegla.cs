namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// El precio mínimo del catálogo: red de seguridad contra el precio tecleado a mano. Un precio libre por debajo del mínimo del
    /// artículo pide autorización.
    /// </summary>
    public static class PrecioMinimoRegla
    {
        /// <summary>
        /// true si el precio neto es libre, la caja maneja el mínimo, el artículo tiene mínimo capturado y el precio queda por debajo.
        /// </summary>
        public static bool RequiereAutorizacion(decimal precioNeto, bool precioLibre, bool manejaMinimo, decimal minimoNeto)
        {
            // The order does not change the result; each guard returns false, so authorization is
            // asked only when all four conditions hold.
            if (!precioLibre) return false;       // precio que no se tecleó libre: no aplica
            if (!manejaMinimo) return false;      // la caja no activa la red
            if (minimoNeto <= 0m) return false;   // el artículo no tiene mínimo capturado
            // A price equal to the minimum is allowed; no rounding is done here, so 9.999 is below
            // a minimum of 10.
            return precioNeto < minimoNeto;       // estrictamente menor: "No se puede vender por abajo de su precio mínimo"
        }

        /// <summary>El motivo de la autorización.</summary>
        public static string Motivo(string descripcionArticulo, decimal precioNeto, decimal minimoNeto)
            => $"Vender \"{descripcionArticulo}\" en {precioNeto:C2}, por debajo de su precio mínimo de {minimoNeto:C2}";
    }
}
