namespace IxriZo.Core.Clientes;

/// <summary>
/// Un vale leído para cobrar.
///
/// <para>Lleva el titular que tiene en <c>Monederos.IdCliente</c> (puede ser nulo) y
/// su estado <c>Activo</c>.</para>
/// </summary>
public readonly record struct ValeLeido(
    int     IdMonedero,
    string  Codigo,
    decimal Saldo,
    bool    Activo,
    int?    IdCliente,
    string  NombreCliente);
