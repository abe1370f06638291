namespace IxriZo.Core.Configuracion;

/// <summary>La respuesta del cajero al aviso de que la base no se alcanza.</summary>
public enum RespuestaSinBase
{
    Salir,
    Reintentar,
    ConfigurarConexion,
}
