namespace IxriZo.Core.Crm
{
    /// <summary>La señal con que la pantalla pinta un dato del CRM.</summary>
    public enum SenalCrm
    {
        Ninguna,
        Informativa,
        Alerta,
        Malo
    }
}
