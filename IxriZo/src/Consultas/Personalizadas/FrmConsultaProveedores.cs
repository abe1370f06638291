namespace IxriZo.Consultas.Personalizadas
{
    /// <summary>
    /// Catálogo de proveedores del menú (Compras y Proveedores › Proveedores): la consulta de
    /// proveedores.
    /// </summary>
    public sealed class FrmConsultaProveedores : Consultas.Compras.ProveedoresFrm
    {
    }
}
