using System;
using System.Collections.Generic;
using IxriZo.Core.Security;
using static IxriZo.Core.Security.AsignacionRolPersona;
using static IxriZo.Core.Security.PermisosPorArea;
using static IxriZo.Core.Security.ReglasUsuarios;

namespace IxriZo.Security;

/// <summary>
/// Capa de datos de Usuarios y permisos.
/// </summary>
public static partial class UsuariosPermisosService
{
    // Segunda declaración de FichaUsuario: la completa está en UsuariosPermisosService.Historial.cs; esta queda fuera de la compilación.
#if COPIA_REPETIDA
    /// <summary>
    /// Una ficha completa de un usuario: datos generales, roles, puesto,
    /// permisos, cajas, franquicia, foto y demás datos.
    /// </summary>
    public sealed record FichaUsuario(int IdUsuario, string Usuario, string Nombre,
        bool Activo, bool CambioContrasenaPendiente, string Tienda, bool EsAdmin,
        IReadOnlyList<RolAsignado> Roles, RolAsignado Puesto, IReadOnlyList<string> OtrosPuestos,
        bool AtiendeMesas, IReadOnlySet<string> PorPuesto, IReadOnlyDictionary<string, bool> Explicitos,
        IReadOnlyList<CajaUsuario> Cajas, int? IdFranquiciatario, FotoUsuario Foto, DatosFicha Datos);
#endif

    /// <summary>Datos, foto e indicadores de campos junto a los demás datos de la ficha.</summary>
    public sealed record DatosFicha(DatosUsuario Datos, DatosFoto Foto, int LargoUsuario,
        int LargoNombre, bool TieneIdCaja, bool TieneIdVendedor, bool TieneEsRepartidor,
        bool AdmiteContrasenaCifrada);

    /// <summary>Una línea del historial de cambios de permisos.</summary>
    public sealed record RenglonHistorial(DateTime Fecha, string Tipo, string Operacion,
        string Solicito, string Autorizo, int? IdCaja, int? IdTienda);

    /// <summary>
    /// Lo que el editor mandó para guardar: el puesto, el plan de permisos,
    /// las cajas, la franquicia, los datos, la contraseña nueva y las demás
    /// piezas de la pestaña Otros datos. Al convertirse en texto la
    /// contraseña nunca se muestra.
    /// </summary>
    public sealed partial record CambiosUsuario(int? IdPuestoElegido, bool AtiendeMesas,
        PlanUsuario Plan, IReadOnlySet<int> CajasElegidas, IReadOnlySet<int> CajasOfrecidas,
        int? IdFranquiciatario, bool FranquiciaEnPantalla,
        IReadOnlyDictionary<string, EstadoUsuario> Elegidos = null,
        IReadOnlySet<string> Presentadas = null,
        int? IdPuestoMostrado = default,
        DatosUsuario Datos = null,
        string ContrasenaNueva = null,
        bool ExigirCambioContrasena = true,
        IReadOnlyList<string> PiezasOtrosDatos = null)
    {
        /// <summary>
        /// Replaces the record's generated member listing, so ToString never writes the new
        /// password. A new property added to the record is left out of the text unless it is
        /// appended here too.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder sb)
        {
            sb.Append("IdPuestoElegido = ").Append(IdPuestoElegido);
            sb.Append(", AtiendeMesas = ").Append(AtiendeMesas);
            sb.Append(", Plan = ").Append(Plan);
            // Collections print their Count instead of their contents, so the text stays short. A
            // null collection appends nothing after the "=".
            sb.Append(", CajasElegidas = ").Append(CajasElegidas?.Count);
            sb.Append(", CajasOfrecidas = ").Append(CajasOfrecidas?.Count);
            sb.Append(", IdFranquiciatario = ").Append(IdFranquiciatario);
            sb.Append(", FranquiciaEnPantalla = ").Append(FranquiciaEnPantalla);
            sb.Append(", Elegidos = ").Append(Elegidos?.Count);
            sb.Append(", Presentadas = ").Append(Presentadas?.Count);
            sb.Append(", IdPuestoMostrado = ").Append(IdPuestoMostrado);
            // Datos goes through its own ToString, so anything that type prints shows up here as
            // written.
            sb.Append(", Datos = ").Append(Datos);
            // Only reports whether a password was sent: null or empty gives "(sin cambio)", any
            // other value gives "(oculta)". The value itself is never appended.
            sb.Append(", ContrasenaNueva = ").Append(string.IsNullOrEmpty(ContrasenaNueva) ? "(sin cambio)" : "(oculta)");
            sb.Append(", ExigirCambioContrasena = ").Append(ExigirCambioContrasena);
            sb.Append(", PiezasOtrosDatos = ").Append(PiezasOtrosDatos?.Count);
            // Returning true tells the generated ToString that members were written, so it adds
            // the space before the closing brace.
            return true;
        }
    }
}
