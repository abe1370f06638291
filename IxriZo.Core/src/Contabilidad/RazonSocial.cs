namespace IxriZo.Core.Contabilidad
{
    /// <summary>Una razón social declarante.</summary>
    public readonly record struct RazonSocial(int IdRazonSocial, string Rfc, string Nombre, bool EsPrincipal, bool Activa);
}
