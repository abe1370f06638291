namespace IxriZo.Inventario
{
    /// <summary>Un renglón del tránsito.</summary>
    public sealed class RenglonTransito
    {
        public int IdDetalle { get; set; }
        public int IdArticulo { get; set; }
        public string Clave { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;

        /// <summary>
        /// Quantities are decimal, so fractional units are allowed.
        /// </summary>
        public decimal Enviado { get; set; }
        public decimal Recibido { get; set; }
        public decimal Merma { get; set; }

        /// <summary>
        /// Devuelto DECIDIDO al despachar el destino en una sesión anterior.
        /// Dura lo que el traspaso y baja el tránsito — sin esto la segunda
        /// vez que el destino entra al traspaso, el que no recibió reaparecería.
        /// </summary>
        public decimal Devuelto { get; set; }

        /// <summary>Cuánto sigue viniendo: LO QUE SALIÓ, menos lo recibido, menos la merma y lo devuelto.</summary>
        public decimal EnTransito => Core.Inventario.TransitoTraspaso.EnTransito(
            Enviado, Recibido, Merma, Devuelto);
        /// <summary>
        /// Lo que este destino RECIBE ahora. Null desmarcado: no recibe nada y
        /// su mercancía vuelve al origen. Número (aun 0): sí recibe.
        /// </summary>
        public decimal? RecibeAhora { get; set; }

        /// <summary>
        /// Loss recorded in the current closing, separate from Merma from earlier sessions.
        /// </summary>
        public decimal MermaAhora { get; set; }

        /// <summary>
        /// Lo que este destino DEVUELVE al origen en este cierre.
        ///
        /// No se calcula: lo teclea quien recibe. Sobre todo cuando no
        /// recibe NADA — ahí el destino no decide «entró todo» sino «no
        /// llegó tu mercancía, tráela de vuelta» — y aun en el parcial:
        /// lo recibido y lo devuelto pueden no sumar lo que salió (hay
        /// merma), y solo quien está frente a la mercancía sabe qué devolvió.
        /// </summary>
        public decimal DevueltoAhora { get; set; }
    }
}
