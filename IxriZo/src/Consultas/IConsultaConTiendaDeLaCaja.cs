namespace IxriZo.Consultas;

/// <summary>Consulta que puede fijarse a la tienda de la caja (se pide antes de cargar el formulario).</summary>
public interface IConsultaConTiendaDeLaCaja
{
    /// <summary>Al cargar, fija el filtro de tienda en la de la caja.</summary>
    void UsarTiendaDeLaCaja();
}
