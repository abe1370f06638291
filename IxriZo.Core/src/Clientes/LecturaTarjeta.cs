namespace IxriZo.Core.Clientes;

/// <summary>
/// Qué hace el renglón de PRODUCTOS con una lectura del lector láser, ANTES de adivinar el artículo.
/// </summary>
/// <param name="BuscarCliente">
/// La clave es de una tarjeta de CLIENTE: la lectura no toca la parte de artículos y se pasa a la parte de clientes.
/// </param>
/// <param name="Clave">
/// La clave YA CON EL PREFIJO DEL LECTOR QUITADO.
/// </param>
public readonly record struct LecturaTarjeta(bool BuscarCliente, string Clave, string Motivo);
