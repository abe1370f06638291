namespace IxriZo.Contabilidad;

/// <summary>
/// Lo que identifica un envío de contabilidad electrónica: el RFC, el ejercicio y el mes (13 = cierre),
/// si es normal o complementario (con su fecha de modificación, yyyy-MM-dd) y la razón social elegida.
/// </summary>
public sealed record EnvioContabilidad(string Rfc, int Anio, int Mes, TipoEnvioContabilidad Tipo,
    string? FechaModBal = null, int? RazonElegida = null)
{
    /// <summary>La razón social cuyos libros se leen (null = la principal).</summary>
    public int? IdRazonSocial => RazonElegida;
}
