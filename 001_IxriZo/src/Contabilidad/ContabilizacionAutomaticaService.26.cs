namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
    }
}
