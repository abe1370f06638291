namespace IxriZo.Core.Cajas
{
    /// <summary>
    /// La regla de arranque de una caja: si se puede declarar abierta con el fondo inicial capturado.
    ///
    /// Un fondo negativo nunca se acepta. Con la casilla del sistema que permite habilitar la caja en
    /// cero, cualquier fondo no negativo basta. Sin ella, el fondo tiene que ser efectivo y mayor a cero,
    /// y tiene que existir alguna forma de pago marcada como efectivo con que capturarlo.
    /// </summary>
    public static class FondoAperturaCaja
    {
        /// <summary>La leyenda de la casilla del sistema y su ruta, en un solo lugar del copy.</summary>
        public const string Casilla = "Permitir habilitar la caja en cero";
        public const string DondeSeEnciende = "Configuración del sistema → Caja";

        /// <summary>
        /// Evalua si el cajon esta listo para declararse abierto.
        /// </summary>
        /// <param name="habilitaEnCero">La casilla del sistema que permite habilitar la caja en cero.</param>
        /// <param name="monto">El fondo inicial que se va a declarar al arrancar la caja.</param>
        /// <param name="formaEsEfectivo">Si la forma de pago elegida para el fondo es efectivo.</param>
        /// <param name="hayFormaEfectivo">Si el catalogo trae alguna forma de pago marcada como efectivo.</param>
        public static Veredicto Evaluar(bool habilitaEnCero, decimal monto, bool formaEsEfectivo, bool hayFormaEfectivo)
        {
            // Un monto negativo no es un fondo, es un error de captura: rebota antes de leer la casilla.
            if (monto < 0m)
            {
                return new Veredicto(false,
                    "El fondo inicial no puede ser negativo: capture el dinero con el que de verdad arranca la caja.");
            }

            if (habilitaEnCero)
            {
                // Con la casilla la puerta abre con cualquier monto no negativo.
                return new Veredicto(true, string.Empty);
            }

            // Sin la casilla el fondo tiene que ser efectivo de verdad.
            const string Cuerda = "\n\nSi esta caja abre sin fondo, encienda la casilla "
                                + "«" + Casilla + "» en " + DondeSeEnciende + ".";

            // The order sets which message is shown: first no cash form exists in the catalog,
            // then a non-cash form was chosen, and only last an amount of zero.
            if (!hayFormaEfectivo)
            {
                return new Veredicto(false,
                    "Esta caja no se abre sin fondo, y no hay ninguna forma de pago marcada como EFECTIVO con qué capturarlo: "
                    + "márquela en Catálogos → Formas de Pago." + Cuerda);
            }

            if (!formaEsEfectivo)
            {
                return new Veredicto(false,
                    "Esta caja no se abre sin fondo, y el fondo es el EFECTIVO con el que arranca el cajón: "
                    + "elija la forma de pago de efectivo y capture su desglose." + Cuerda);
            }

            // At this point the amount is already known not to be negative, so this only rejects
            // exactly zero.
            if (monto <= 0m)
            {
                return new Veredicto(false,
                    "Esta caja no se abre sin fondo: capture el fondo en efectivo con su desglose (doble clic en el monto)." + Cuerda);
            }

            // The Motivo text is empty only when Permite is true; every refusal carries its
            // reason.
            return new Veredicto(true, string.Empty);
        }

        /// <summary>
        /// Si se declara o no el fondo, con EL MOTIVO cuando no se permite.
        /// </summary>
        public readonly record struct Veredicto(bool Permite, string Motivo);
    }
}
