namespace IxriZo.Crm;

/// <summary>Por qué se agrupa el reporte del embudo.</summary>
public enum AgrupacionCrm
{
    Etapa,
    Vendedor,
    Giro,
    Origen,
    MotivoPerdida,
}
