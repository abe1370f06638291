namespace IxriZo.Core.Security;

/// <summary>El valor explícito de un permiso para un usuario.</summary>
public enum PermisoExplicito
{
    Ninguno,
    Concede,
    Deniega,
}
