namespace IxriZo.Inventario
{
    /// <summary>
    /// Resultado de resolver un código de barras a un artículo del catálogo general.
    /// Devuelto por <c>InventarioApi.BuscarPorCodigoGenericoAsync</c> (incluye
    /// modo báscula cuando el código empieza con el prefijo de la sucursal).
    /// Usado por entradas/salidas/conteos para soportar escaneo de artículos
    /// genéricos (Tipo=2, sin producción ni serie), no solo telas cortadas
    /// o series. Si el código no corresponde a un genérico, <see cref="EsValido"/>
    /// es false y el caller puede seguir su flujo legacy de SeriesAPI.
    /// </summary>
    public sealed class EscaneoGenerico
    {
        /// <summary>
        /// Zero or negative makes EsValido false, so a result with no resolved item is never
        /// accepted even when Error is empty.
        /// </summary>
        public int IdArticulo { get; set; }
        public string Descripcion { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to empty rather than null so callers can display or compare these strings
        /// without a null check.
        /// </summary>
        public string Codigo { get; set; } = string.Empty;
        /// <summary>
        /// Not part of the EsValido check, so a valid result may still carry a zero category.
        /// </summary>
        public int IdCategoria { get; set; }

        /// <summary>
        /// Cantidad a registrar. Si <see cref="DesdeBascula"/> es true, viene
        /// extraída del código (kg o litros según el prefijo configurado).
        /// Si es false, el caller debe pedirle al operador que la capture
        /// (cero para "calcular", o valor conocido para precarga).
        /// </summary>
        public decimal Cantidad { get; set; }

        /// <summary>
        /// True si la cantidad vino de la báscula vía EtiquetaAPI cuando el código
        /// empezó con el prefijo (default "99997") y matchó un genérico existente.
        /// El caller no debe pedir cantidad manual en este caso.
        /// </summary>
        public bool DesdeBascula { get; set; }

        /// <summary>
        /// Factor de conversión por unidades auxiliares (Tarima=300, Diablo=100,
        /// Caja=10, Unidad=1). Multiplica <c>CostoUnitario</c> y
        /// <c>PrecioVentaInicial</c> al guardar la línea. Default 1.
        /// </summary>
        public decimal Factor { get; set; } = 1m;

        /// <summary>
        /// Recomendación o aviso para el operador, generado por EtiquetaAPI cuando
        /// el pedazo cortado es pequeño (cliente no cobra por pedazos pequeños,
        /// etc.). Ej: "Recomendable pasar a merma. Valor > mínimo: 0.12 m".
        /// Caller lo muestra en el dialogo aunque el escaneo se acepte.
        /// </summary>
        public string Advertencia { get; set; } = string.Empty;

        /// <summary>
        /// Mensaje de error cuando el código no pudo resolverse. Vacío si no hubo error.
        /// </summary>
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// True si el código es válido y se resolvió un artículo del catálogo.
        /// </summary>
        public bool EsValido => IdArticulo > 0 && string.IsNullOrEmpty(Error);

        /// <summary>
        /// IdLote cuando el código resolvió una etiqueta de lote (ExternalId "LOTE:{id}").
        /// En ese caso (etiqueta de lote) CodigoBarras ya trae la talla del lote
        /// (CodigoArticulo="G19RP"+talla) y `Cantidad` (campo x) = 1 pieza = 1 fila.
        /// 0 en flujos normales. Lo usa el Inventario LAN para guardar en IdLote.
        /// </summary>
        public int IdLoteEscaneado { get; set; }

        /// <summary>True si el artículo opera por lote (Articulo.ManejaLote=1).
        /// En el Inventario LAN obliga a escanear + asignar talla por fila.</summary>
        public bool ManejaLote { get; set; }

        /// <summary>
        /// True si el artículo maneja TELA POR ROLLO (tipo de artículo configurado
        /// como "Tela por rollo": inventario con cantidades de rollo + metros por
        /// rollo). Orthogonal a ManejaLote (lote por talla, ropa). Info para que el
        /// cliente de inventario LAN despliegue la UI de rollos — el websocket ya
        /// registra los metros por rollo en InventarioP si el cliente los manda.
        /// </summary>
        public bool PorRollo { get; set; }

        /// <summary>
        /// Piezas/tallas de un lote escaneado (EtiquetaAPI.DecodeLote), poblado por
        /// BuscarPorCodigoGenericoAsync cuando CodigoBarras es una etiqueta de lote. El
        /// Inventario LAN las materializa como TWIN-rows json (una por talla). Vacío en
        /// flujos no-lote. El Inventario WinForms las guarda 1x1 (IdLote + Piezas).
        /// </summary>
        public System.Collections.Generic.List<IxriZo.Core.Inventario.PiezaLote> Piezas { get; } = new();
    }
}
