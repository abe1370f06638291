namespace IxriZo.Core.Configuracion;

/// <summary>Qué hacer con la configuración de NetPay del ini cuando la base ya trae una.</summary>
public enum DecisionNetPay
{
    Automatica,
    ConservarLaDeLaBase,
    /// <summary>Migrar el bloque del ini aunque choque: lo del conexion.ini se escribe encima del de la base.</summary>
    UsarIni,
}
