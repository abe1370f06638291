using IxriZo.Configuracion;

namespace IxriZo.Articulos
{
    // Interruptor de los catálogos extendidos del artículo.
    public static class CatalogosExtendidosConfig
    {
        public const string Clave = "ART_CATALOGOS_EXTENDIDOS";

        public const string AvisoApagado = "Los catálogos extendidos están apagados en esta caja. Se encienden en Configuración del Sistema → Artículos e inventario → Catálogos, con la casilla «Catálogos extendidos en artículos».";

        /// <summary>
        /// The on/off state comes from the menu module switch, not from the Clave setting declared
        /// above.
        /// </summary>
        public static bool Activo => ModulosMenu.Habilitado(ModulosMenu.CatalogosExtendidos);
    }

    // Se lanza cuando un catálogo extendido no puede cambiar.
    public sealed class CatalogoExtendidoCambioException : InvalidOperationException
    {
        /// <summary>
        /// The optional causa becomes the inner exception, keeping the underlying error.
        /// </summary>
        public CatalogoExtendidoCambioException(string mensaje, Exception? causa = null)
            : base(mensaje, causa) { }
    }
}
