using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxriZo.Helpers;

namespace IxriZo.Servicios.Ecommerce
{
    /// <summary>Contrato para conectores de canales de venta en línea.
    /// Una implementación concreta por canal (Amazon, Mercado Libre, Shopify,
    /// etc.) traduce el inventario interno y los pedidos en línea al modelo
    /// que el canal exige. La clave es que la lógica del POS no sepa qué
    /// canal hay detrás.</summary>
    public interface IEcommerceConnector
    {
        string Nombre { get; }
        /// <summary>
        /// False means callers should treat the channel as not connected; the null connector always
        /// reports false.
        /// </summary>
        bool EstaConfigurado { get; }
        /// <summary>Empuja precio y existencia por SKU al canal.</summary>
        Task SincronizarInventarioAsync(IEnumerable<ProductoEcommerce> productos);

        /// <summary>Trae los pedidos en línea nuevos desde el canal.</summary>
        Task<IReadOnlyList<PedidoEcommerce>> ObtenerPedidosNuevosAsync(DateTime desde);
    }

    public sealed class ProductoEcommerce
    {
        public string Sku       { get; set; } = string.Empty;
        public string Nombre    { get; set; } = string.Empty;
        public decimal Precio   { get; set; }
        public decimal Existencia { get; set; }
    }

    public sealed class PedidoEcommerce
    {
        /// <summary>
        /// Key of the order on the channel, not an internal id.
        /// </summary>
        public string IdExterno { get; set; } = string.Empty; // ID del pedido en el canal
        public DateTime Fecha   { get; set; }
        public string Cliente   { get; set; } = string.Empty;
        public decimal Total    { get; set; }
        /// <summary>
        /// Each tuple is one line: SKU, quantity and unit price.
        /// </summary>
        public List<(string Sku, decimal Cantidad, decimal Precio)> Lineas { get; set; } = new();
    }

    /// <summary>Conector nulo: deja la firma lista y los puntos de llamada
    /// activos en ZALTANEX sin comportarse como un canal real. Registra en bitácora
    /// y no levanta excepciones, para que el resto del programa siga
    /// funcionando mientras ningún canal está contratado/configurado.
    ///
    /// Cuando se quiera encender un canal, crear una clase nueva que
    /// implemente <see cref="IEcommerceConnector"/> y registrar la instancia en
    /// <see cref="EcommerceConnectorFactory.Crear"/>.</summary>
    public sealed class NullEcommerceConnector : IEcommerceConnector
    {
        public string Nombre { get; }
        public bool EstaConfigurado => false;

        public NullEcommerceConnector(string nombre = "Ninguno") => Nombre = nombre;

        /// <summary>
        /// Only logs and completes; products are not enumerated.
        /// </summary>
        public Task SincronizarInventarioAsync(IEnumerable<ProductoEcommerce> productos)
        {
            AppLogger.Info($"E-commerce '{Nombre}' no configurado: se omite sincronización de inventario.");
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<PedidoEcommerce>> ObtenerPedidosNuevosAsync(DateTime desde)
            => Task.FromResult<IReadOnlyList<PedidoEcommerce>>(Array.Empty<PedidoEcommerce>());
    }

    /// <summary>Fábrica de conectores. Hoy devuelve un conector nulo
    /// parametrizado por canal.</summary>
    public static class EcommerceConnectorFactory
    {
        /// <summary>
        /// Blank or null channel is named "Ninguno"; any name still yields a connector that does
        /// nothing.
        /// </summary>
        public static IEcommerceConnector Crear(string? canal = null)
            => new NullEcommerceConnector(string.IsNullOrWhiteSpace(canal) ? "Ninguno" : canal);
    }
}
