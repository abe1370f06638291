namespace IxriZo.Core.Clientes;

/// <summary>Lista y nivel de precio que aplican al cliente, con el origen de donde salieron.</summary>
public readonly record struct ListaNivelResuelto(int? IdLista, int Nivel, OrigenListaCliente Origen);

/// <summary>Estado del cliente relevante para resolver lista y nivel. <see cref="Resuelto"/> resuelve con la ficha y la
/// asignación de cobro; <see cref="Vacio"/> no trae ningún dato.</summary>
public sealed record EstadoListaCliente(
    int? ListaFicha,
    int? NivelFicha,
    int? ListaAsignacionCobro,
    int? NivelAsignacionCobro,
    int? ListaAsignacionGuardada,
    int? NivelAsignacionGuardada)
{
    /// <summary>
    /// A single shared instance; as a record with only nulls it compares equal to any other
    /// all-null state.
    /// </summary>
    public static EstadoListaCliente Vacio { get; } = new(null, null, null, null, null, null);

    /// <summary>
    /// Recomputed on each read and uses only ficha and cobro values; the Guardada pair never takes
    /// part in resolving.
    /// </summary>
    public ListaNivelResuelto Resuelto => ListaNivelCliente.Resolver(
        ListaFicha, NivelFicha, ListaAsignacionCobro, NivelAsignacionCobro);
}
