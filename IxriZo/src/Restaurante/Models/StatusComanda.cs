namespace IxriZo.Restaurante.Models
{
    /// <summary>Estado de la comanda (<c>MaestroComandas.Status</c>).</summary>
    public enum StatusComanda
    {
        Abierta = 1,
        Cobrada = 5,
        Cancelada = 6,
    }
}
