namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Los textos de la casilla de configuración que decide si las compras y sus devoluciones mueven el dinero
    /// de la caja abierta; el predefinido es NO.
    /// </summary>
    public static class CasillaComprasCaja
    {
        /// <summary>La pestaña de configuración donde se marca la casilla.</summary>
        public static readonly string Pestana = "Caja";

        /// <summary>El cuadro que agrupa la casilla.</summary>
        public static readonly string Grupo = "Compras pagadas de la caja";

        /// <summary>La línea corta de la casilla.</summary>
        public static readonly string Rotulo = "Las compras y sus devoluciones mueven el dinero de la caja";

        /// <summary>La explicación que acompaña a la casilla.</summary>
        public static readonly string Explicacion = "(si se activa, lo que se paga al proveedor se asienta como RETIRO de la caja abierta y lo que el proveedor regresa por una devolución entra como INCREMENTO, cada uno por su forma de pago; si se desactiva —predeterminado—, ni la compra ni su devolución tocan la caja, porque ese dinero se mueve por el banco o por la caja chica)";

        /// <summary>
        /// El texto completo de la casilla: la línea corta y la explicación.
        /// </summary>
        public static readonly string TextoCasilla = string.Concat(CasillaComprasCaja.Rotulo, " ", CasillaComprasCaja.Explicacion);

        /// <summary>
        /// La ruta con la que se le indica al cajero dónde activarla.
        /// </summary>
        public static readonly string Ruta = string.Concat("Configuración → ", CasillaComprasCaja.Pestana, " → «", CasillaComprasCaja.Grupo, "»");

        /// <summary>
        /// La misma ruta con la casilla nombrada.
        /// </summary>
        public static readonly string RutaConCasilla = string.Concat(CasillaComprasCaja.Ruta, " → casilla «", CasillaComprasCaja.Rotulo, "»");
    }
}
