namespace IxriZo.Trazabilidad
{
    /// <summary>Filtro por estado de la pieza en la consulta de existencias por pieza (Todas: sin filtro).</summary>
    public enum EstadoPiezaFiltro
    {
        Todas,
        Cerradas,
        Abiertas,
        Retazos,
    }
}
