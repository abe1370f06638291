/*
 * Holds a customer's address as separate text parts, each starting as an empty string; EstaVacio
 * is true only when all eleven parts are null, empty or whitespace.
 */
namespace IxriZo.Core.Clientes;

/// <summary>Domicilio de la persona en las partes que captura el sistema. Solo carga datos.</summary>
public sealed record DomicilioCliente
{
    public string Calle { get; init; } = "";
    public string NumeroExterior { get; init; } = "";
    public string NumeroInterior { get; init; } = "";
    public string Colonia { get; init; } = "";
    public string Municipio { get; init; } = "";
    public string Ciudad { get; init; } = "";
    public string Estado { get; init; } = "";
    public string Pais { get; init; } = "";
    public string CodigoPostal { get; init; } = "";
    /// <summary>
    /// Referencias and Telefono still count toward EstaVacio, while DomicilioTexto.TieneUbicacion
    /// ignores them and Pais, so an address with only these parts is not empty yet prints from the
    /// captured line.
    /// </summary>
    public string Referencias { get; init; } = "";
    public string Telefono { get; init; } = "";

    /// <summary>Sin ninguna parte capturada</summary>
    public bool EstaVacio => string.IsNullOrWhiteSpace(Calle) && string.IsNullOrWhiteSpace(NumeroExterior)
        && string.IsNullOrWhiteSpace(NumeroInterior) && string.IsNullOrWhiteSpace(Colonia)
        && string.IsNullOrWhiteSpace(Municipio) && string.IsNullOrWhiteSpace(Ciudad)
        && string.IsNullOrWhiteSpace(Estado) && string.IsNullOrWhiteSpace(Pais)
        && string.IsNullOrWhiteSpace(CodigoPostal) && string.IsNullOrWhiteSpace(Referencias)
        && string.IsNullOrWhiteSpace(Telefono);
}
