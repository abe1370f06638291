/*
 * Records and classes that carry CRM data between the screens and the service layer: dashboard
 * indicators, the current user's visibility context, catalog combo entries, and editable records
 * for prospects, interactions and opportunities. CrmContexto.Actual reads the session user, the
 * store and role permissions again on every call, and falls back to user id 0 when nobody is
 * logged in. Visibilidad turns that context into an SQL condition. ProspectoRegistro passes only
 * part of its fields to the domain layer through ADatos.
 */
using IxriZo.Core.Crm;

namespace IxriZo.Crm;

/// <summary>Indicadores del tablero CRM.</summary>
public sealed record IndicadoresCrm(
    int Hoy, int Vencidos, int SinActividad, int Umbral,
    decimal MontoAbierto, decimal Ponderado, int Abiertas);

/// <summary>Identidad del usuario para la visibilidad (vendedor / ver todos).</summary>
public sealed record CrmContexto(
    int IdUsuario, int? IdVendedor, bool VerTodos, int IdTienda)
{
    /// <summary>
    /// La resuelve siempre del login vigente.
    /// </summary>
    public static CrmContexto Actual() => new(
        IdUsuario: Program.UsuarioActual?.IdUsuario ?? 0,
        IdVendedor: Program.UsuarioActual?.IdVendedor,
        VerTodos: Security.RoleGuard.EsAdmin()
                  || Security.RoleGuard.HasPermission("FUNC_CRM_VER_TODOS"),
        IdTienda: Program.IdTienda);

    /// <summary>
    /// Hands the vendor id and the see-all flag to VisibilidadCrm.CondicionSql, together with the
    /// vendor column name the caller supplies. The same context can therefore filter queries whose
    /// vendor column has different names.
    /// </summary>
    public string Visibilidad(string columnaVendedor)
        => VisibilidadCrm.CondicionSql(columnaVendedor, IdVendedor, VerTodos);
}

/// <summary>Entrada de un combo de catálogo.</summary>
public sealed record CrmOpcion(int Id, string Nombre)
{
    /// <summary>
    /// Any list or control that shows this object through ToString displays the name instead of the
    /// record's default text.
    /// </summary>
    public override string ToString() => Nombre;
}

/// <summary>
/// Registro de la pantalla de prospectos.
/// </summary>
public sealed class ProspectoRegistro
{
    /// <summary>
    /// A value of 0 means a new prospect: AbrirProspecto passes 0 when it gets no id.
    /// </summary>
    public int IdProspecto { get; set; }
    public string NombreComercial { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public string? Rfc { get; set; }
    public string? ContactoPrincipal { get; set; }
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public int? IdGiro { get; set; }
    public string? CodigoPostal { get; set; }
    public string? Colonia { get; set; }
    public string? Municipio { get; set; }
    public string? Estado { get; set; }
    public int? IdOrigen { get; set; }
    public int? NumSucursales { get; set; }
    public int? NumCajas { get; set; }
    public int? IdVendedor { get; set; }
    public int IdEtapa { get; set; }
    public int? IdCliente { get; set; }
    public int? IdTienda { get; set; }
    public string? Notas { get; set; }
    /// <summary>
    /// Defaults to true, so a newly created record starts out active.
    /// </summary>
    public bool Activo { get; set; } = true;
    public DateTime FechaAlta { get; set; }
    public DateTime? FechaUltimaActividad { get; set; }

    /// <summary>
    /// Fills ProspectoCrm.Datos by position with eleven fields, so their order must match that
    /// constructor. Giro, colonia, municipio, estado, etapa, cliente, tienda, notas, Activo and the
    /// dates are left out.
    /// </summary>
    public ProspectoCrm.Datos ADatos() => new(
        NombreComercial, RazonSocial, Rfc, ContactoPrincipal, Telefono,
        Correo, IdOrigen, IdVendedor, CodigoPostal, NumSucursales, NumCajas);
}

/// <summary>Datos capturados de una interacción por el vendedor.</summary>
public sealed class InteraccionRegistro
{
    public int IdProspecto { get; set; }
    public int? IdOportunidad { get; set; }
    public int IdTipoInteraccion { get; set; }
    public int IdCanal { get; set; }
    public DateTime Fecha { get; set; }
    public string? Notas { get; set; }
    public string? Resultado { get; set; }
    public DateTime? FechaProximoSeguimiento { get; set; }
}

/// <summary>Datos capturados de una oportunidad por el vendedor.</summary>
public sealed class OportunidadRegistro
{
    public int IdOportunidad { get; set; }
    public int IdProspecto { get; set; }
    public string Descripcion { get; set; } = "";
    public decimal MontoEstimado { get; set; }
    public int IdEtapa { get; set; }
    public decimal Probabilidad { get; set; }
    public DateTime? FechaCierreEsperada { get; set; }
    public DateTime? FechaCierreReal { get; set; }
    public int? IdMotivoPerdida { get; set; }
    public int? IdVendedor { get; set; }
    // Cotización ligada.
    public decimal? TotalCotizacion { get; set; }
    public string? FolioCotizacion { get; set; }
}
