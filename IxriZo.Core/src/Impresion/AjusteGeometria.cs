namespace IxriZo.Core.Impresion
{
    /// <summary>Qué se ajustó de la geometría del formato: nada, lo configurado, o qué se rechazó por no caber.</summary>
    public enum AjusteGeometria
    {
        Ninguno,
        Configurado,
        MargenRechazado,
        LetraRechazada,
        AmbosRechazados,
    }
}
