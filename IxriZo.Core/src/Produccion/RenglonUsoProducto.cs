/*
 * Immutable record attaching a product id, Clave and Nombre to a RenglonUso.
 */
namespace IxriZo.Core.Produccion;
public sealed record RenglonUsoProducto(int IdProducto, string Clave, string Nombre, RenglonUso Renglon);
