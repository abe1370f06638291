namespace IxriZo.Restaurante.Models
{
    /// <summary>Estado de la mesa (<c>Mesas.Status</c>).</summary>
    public enum StatusMesa
    {
        Libre = 1,
        Ocupada = 2,
        Reservada = 3,
        Cuenta = 4,
        Limpieza = 5,
    }
}
