namespace IxriZo.Core.Configuracion;

/// <summary>Qué hacer con la configuración de NetPay del ini cuando la base ya trae una.</summary>
public enum DecisionNetPay
{
    Automatica,
    ConservarLaDeLaBase,
}
