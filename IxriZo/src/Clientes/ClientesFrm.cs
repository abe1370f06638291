namespace IxriZo.Clientes
{
    /// <summary>
    /// Catálogo de clientes del menú principal: la consulta de clientes, desde la que se
    /// dan de alta, consultan y editan.
    /// </summary>
    public sealed class ClientesFrm : Consultas.Clientes.FrmConsultaClientes
    {
    }
}
