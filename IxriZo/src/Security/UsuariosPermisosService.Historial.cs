/*
 * Reads a user's authorization history from BitacoraAutorizaciones and holds the table and column
 * lists that Decidir passes to CatalogoUsoService.Verificar. Historial probes the schema first and
 * then builds an OR of conditions that depends on whether the IdUsuarioAfectado column exists and
 * whether the user has a login. Decidir picks the Verificar overload by whether the Arrancada
 * carries an open connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Datos;
using IxriZo.Core.Security;
using IxriZo.Edicion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security;

public static partial class UsuariosPermisosService
{
    /// Historial de apps del propio usuario: las autorizaciones de permiso
    /// cuyo Clave es su Usuario, lo asignado a su persona
    /// (BitacoraAutorizaciones.IdUsuarioAfectado) y las autorizaciones de su
    /// PIN de supervisor PROPIO (TiposAutorizacionSupervisor con
    /// IdUsuarioSolicita o IdUsuarioAutoriza = él), entre @desde y @hasta.
    /// Tolerante a BDs sin IdUsuarioAfectado y sin la tabla: sin ellos, esa
    /// parte del historial se omite.
    internal static IReadOnlyList<RenglonHistorial> Historial(
        SqlConnection cnn, SqlTransaction? tx,
        int idUsuario, DateTime desde, DateTime hasta)
    {
        var historial = new List<RenglonHistorial>();
        bool tablaBitacora;
        bool columnaAfectado;
        // The probe uses the same connection and transaction as the main query and returns one row
        // with two 0/1 flags.
        using (var probe = new SqlCommand(
            "\r\nSELECT CASE WHEN OBJECT_ID('dbo.BitacoraAutorizaciones','U') IS NULL THEN 0 ELSE 1 END,\r\n" +
            "       CASE WHEN COL_LENGTH('dbo.BitacoraAutorizaciones','IdUsuarioAfectado') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
        using (var l0 = probe.ExecuteReader())
        {
            l0.Read();
            tablaBitacora = l0.GetInt32(0) == 1;
            columnaAfectado = l0.GetInt32(1) == 1;
        }
        // Without the table the result is an empty list, and Usuarios is never queried.
        if (!tablaBitacora) return historial;

        string? login = null;
        using (var cmd = new SqlCommand("SELECT Usuario FROM dbo.Usuarios WHERE IdUsuario = @id;", cnn, tx))
        {
            _ = cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idUsuario;
            // A missing row or a NULL Usuario leaves login null, which drops the permission-key
            // branch below.
            login = cmd.ExecuteScalar() as string;
        }

        // The branches are joined with OR. The supervisor branch is always added, so the WHERE
        // never ends with an empty "AND ()".
        var ramas = new List<string>();
        if (columnaAfectado)
            ramas.Add("b.IdUsuarioAfectado = @id");
        IReadOnlyList<string> tiposSup = AutorizacionAuditoria.TiposAutorizacionSupervisor;
        // One parameter is made per supervisor type. For example, two types give "@tSup0, @tSup1",
        // which are bound in the loop further down.
        string tiposSupSql = string.Join(", ", tiposSup.Select((_, i) => "@tSup" + i));
        ramas.Add($"(b.Tipo IN ({tiposSupSql}) AND (b.IdUsuarioSolicita = @id OR b.IdUsuarioAutoriza = @id))");
        // When the column exists, a permission row matches by key only if it has no affected user.
        // Rows naming an affected person therefore match only through the IdUsuarioAfectado
        // branch.
        if (!string.IsNullOrWhiteSpace(login))
            ramas.Add("(" + (columnaAfectado ? "b.IdUsuarioAfectado IS NULL AND " : string.Empty) +
                      "b.Tipo = @tPermiso AND (b.Clave = @login OR b.Clave LIKE @prefijo))");

        // The range includes @desde and excludes @hasta. Rows come newest first, and Id breaks
        // ties between equal Fecha values.
        using var q = new SqlCommand(@"
SELECT b.Fecha, b.Tipo, b.Operacion, b.UsuarioSolicita, b.UsuarioAutoriza, b.IdCaja, b.IdTienda
FROM dbo.BitacoraAutorizaciones b
WHERE b.Fecha >= @desde AND b.Fecha < @hasta
  AND (" + string.Join(" OR ", ramas) + ")\r\nORDER BY b.Fecha DESC, b.Id DESC;", cnn, tx);
        // The single @id parameter serves every branch that references it.
        _ = q.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idUsuario;
        _ = q.Parameters.Add("@desde", System.Data.SqlDbType.DateTime).Value = desde;
        _ = q.Parameters.Add("@hasta", System.Data.SqlDbType.DateTime).Value = hasta;
        for (int i = 0; i < tiposSup.Count; i++)
            _ = q.Parameters.Add("@tSup" + i, System.Data.SqlDbType.NVarChar, 20).Value = tiposSup[i];
        if (!string.IsNullOrWhiteSpace(login))
        {
            _ = q.Parameters.AddWithValue("@tPermiso", "PERMISO_USUARIO");
            _ = q.Parameters.AddWithValue("@login", login);
            // The login is escaped so its wildcard characters stay literal. A login "ana" matches
            // the key "ana" exactly, or keys such as "ana - caja 3".
            _ = q.Parameters.AddWithValue("@prefijo", TextoBusqueda.EscaparLikeSql(login) + " - %");
        }
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            // Tipo is read without a null check. Operacion maps NULL to an empty string, and the
            // user and location columns keep NULL as null.
            historial.Add(new RenglonHistorial(
                r.GetDateTime(0), r.GetString(1),
                r.IsDBNull(2) ? string.Empty : r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? (int?)null : r.GetInt32(5),
                r.IsDBNull(6) ? (int?)null : r.GetInt32(6)));
        }
        return historial;
    }

    /// <summary>
    /// The array sets the listed order, and the set built from it compares names
    /// case-insensitively.
    /// </summary>
    private static readonly string[] TablasPropiasEnOrden = { "Autorizaciones", "UsuarioCajas", "UsuariosRoles", "Meseros" };

    internal static readonly IReadOnlySet<string> TablasPropiasBaja =
        new HashSet<string>(TablasPropiasEnOrden, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These prefixes and the column set below are passed only when the entity belongs to the user
    /// family.
    /// </summary>
    internal static readonly IReadOnlyList<string> PrefijosColumnaUsuarioBaja = new[] { "IdUsuario", "id_usuario", "usuario_id" };

    internal static readonly IReadOnlySet<string> ColumnasSobreLaPersonaBaja =
        new HashSet<string>(new[] { "BitacoraAutorizaciones.IdUsuarioAfectado" }, StringComparer.OrdinalIgnoreCase);

    private static BorradoCatalogoPlan.Resultado Decidir(
        CatalogoEsquema? esquema, int id, IReadOnlySet<string> propias, bool familiaDeUsuario,
        ref Arrancada arrancada)
    {
        // With no schema, nothing is checked and the plan gets an empty decision.
        if (esquema is null)
            return BorradoCatalogoPlan.Decidir(null, false, false, null);
        IReadOnlyList<string>? prefijos = familiaDeUsuario ? PrefijosColumnaUsuarioBaja : null;
        IReadOnlySet<string>? columnas = familiaDeUsuario ? ColumnasSobreLaPersonaBaja : null;
        // A live connection in Arrancada keeps the check inside its transaction. Otherwise the
        // standalone overload is used.
        return arrancada.cnn is not null
            ? CatalogoUsoService.Verificar(arrancada.cnn, arrancada.tx, esquema, id, null, propias, prefijos, columnas)
            : CatalogoUsoService.Verificar(esquema, id, null, propias, prefijos, columnas);
    }

    /// <summary>
    /// These are the shapes the service returns for user lists, per-user till assignment and the
    /// full user record.
    /// </summary>
    public sealed record UsuarioResumen(int IdUsuario, string Usuario, string Nombre, string? Puesto, string Tienda, bool Activo);
    public sealed record CajaUsuario(int IdCaja, string Caja, bool Asignada);
    public sealed partial record FichaUsuario(
        int IdUsuario, string Usuario, string Nombre, bool Activo, bool CambioContrasenaPendiente,
        string Tienda, bool EsAdmin,
        IReadOnlyList<AsignacionRolPersona.RolAsignado> Roles, AsignacionRolPersona.RolAsignado? Puesto,
        IReadOnlyList<string> OtrosPuestos, bool AtiendeMesas,
        IReadOnlySet<string> PorPuesto, IReadOnlyDictionary<string, bool> Explicitos,
        IReadOnlyList<CajaUsuario> Cajas, int? IdFranquiciatario,
        ReglasUsuarios.FotoUsuario Foto, DatosFicha Datos);
}
