namespace IxriZo.Core.Contabilidad;

/// <summary>Contra qué se compara un estado financiero.</summary>
public enum Comparacion
{
    Ninguna,
    PeriodoAnterior,
    MismoPeriodoAnioAnterior,
    AcumuladoDelAnio,
    Ninguno = Ninguna
}
