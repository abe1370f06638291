/*
 * Checks on a background task whether dbo.Usuarios has login names shared by several rows, or
 * lacks a unique index on Usuario, and shows one warning on the UI thread. VerificarEnSegundoPlano
 * runs Censo and HayLlave on one connection, and Decidir turns both results into the warning text
 * or null. The text goes through BeginInvoke to Mostrar, which checks the user's permission and
 * shows the dialog. Three interlocked flags hold the shared state: _enCurso prevents overlapping
 * checks, _registrado limits the log line to once per process, and _mostrado stops all later
 * checks once the dialog has appeared.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Actualizacion;

/// <summary>
/// Censo de usuarios con el mismo nombre de acceso. Si los hay, o si la base todavía no
/// tiene la llave única que impide repetirlos, se avisa una vez por sesión a quien tiene
/// permiso sobre los usuarios.
/// </summary>
internal static class UsuariosRepetidosAviso
{
    /// <summary>
    /// Set to 1 only in Mostrar, just before the dialog opens. After that, VerificarEnSegundoPlano
    /// returns immediately.
    /// </summary>
    private static int _mostrado;
    /// <summary>
    /// Is 1 while a check task runs. The task's finally clears it, so early returns and exceptions
    /// also free it.
    /// </summary>
    private static int _enCurso;
    private static int _registrado;

    /// <summary>
    /// No hay repetidos, pero la base todavía no tiene la llave que impide que se repitan.
    /// </summary>
    internal const string TextoFaltaActivar = "Ya no hay usuarios con el mismo nombre, pero la base todavía no impide que se repitan. " +
        "Debe ejecutarse «Verificar/Reparar tablas» en Administración POS → cintilla Configuración para activar esa protección.";

    /// <summary>
    /// Activo is null when the column does not exist. It is not null just because the row stored
    /// NULL.
    /// </summary>
    internal sealed record UsuarioRepetido(string Grupo, int IdUsuario, string Usuario, string? Nombre, bool? Activo);

    internal static IReadOnlyList<UsuarioRepetido> Censo(SqlConnection cnn, SqlTransaction? tx)
    {
        var repetidos = new List<UsuarioRepetido>();
        bool columnaNombre;
        bool columnaActivo;
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.Usuarios', N'U') IS NOT NULL AND COL_LENGTH('dbo.Usuarios', 'Usuario') IS NOT NULL
                 AND COL_LENGTH('dbo.Usuarios', 'IdUsuario') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Usuarios', 'Nombre') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Usuarios', 'Activo') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
        using (var rdr = cmd.ExecuteReader())
        {
            // If the table, Usuario or IdUsuario is missing, the result is an empty list. HayLlave
            // also reports 1 for those cases, so Decidir returns null and nothing is shown.
            if (!rdr.Read() || rdr.GetInt32(0) == 0) return repetidos;
            columnaNombre = rdr.GetInt32(1) == 1;
            columnaActivo = rdr.GetInt32(2) == 1;
        }

        // Missing optional columns become typed NULLs, so the reader always sees five columns. The
        // NULL branch of the join is needed because GROUP BY puts NULL logins in one group, but =
        // never matches NULL. The ORDER BY keeps each group together, ordered by id.
        using (var cmd = new SqlCommand($@"
;WITH g AS (SELECT Usuario AS Grupo FROM dbo.Usuarios GROUP BY Usuario HAVING COUNT(*) > 1)
SELECT g.Grupo, u.IdUsuario, u.Usuario,
       {(columnaNombre ? "CONVERT(NVARCHAR(400), u.Nombre)" : "CONVERT(NVARCHAR(400), NULL)")} AS Nombre,
       {(columnaActivo ? "CONVERT(INT, u.Activo)" : "CONVERT(INT, NULL)")} AS Activo
  FROM dbo.Usuarios u
  JOIN g ON g.Grupo = u.Usuario OR (g.Grupo IS NULL AND u.Usuario IS NULL)
 ORDER BY g.Grupo, u.IdUsuario;", cnn, tx))
        using (var rdr = cmd.ExecuteReader())
            while (rdr.Read())
                repetidos.Add(new UsuarioRepetido(
                    rdr.IsDBNull(0) ? "" : Convert.ToString(rdr.GetValue(0)) ?? "",
                    Convert.ToInt32(rdr.GetValue(1)),
                    rdr.IsDBNull(2) ? "" : Convert.ToString(rdr.GetValue(2)) ?? "",
                    rdr.IsDBNull(3) ? null : rdr.GetString(3),
                    rdr.IsDBNull(4) ? (bool?)null : rdr.GetInt32(4) != 0));
        return repetidos;
    }

    internal static string Lista(IReadOnlyList<UsuarioRepetido> repetidos)
    {
        static string Persona(UsuarioRepetido r)
        {
            // Label example: Nombre " Ana " and Activo true give «ana» [Ana, activo]. A blank name
            // gives [Id 7].
            var datos = new List<string> { string.IsNullOrWhiteSpace(r.Nombre) ? $"Id {r.IdUsuario}" : r.Nombre!.Trim() };
            if (r.Activo != null) datos.Add(r.Activo.Value ? "activo" : "inactivo");
            return $"«{r.Usuario}» [{string.Join(", ", datos)}]";
        }
        var partes = new List<string>();
        foreach (var grupo in repetidos.GroupBy(r => r.Grupo, StringComparer.Ordinal))
        {
            var personas = grupo.Select(Persona).ToList();
            // Within a group, two people become "A y B" and three become "A, B y C". Groups are
            // joined with "; ".
            partes.Add(personas.Count == 1
                ? personas[0]
                : string.Join(", ", personas.Take(personas.Count - 1)) + " y " + personas[^1]);
        }
        return string.Join("; ", partes);
    }

    internal static string Texto(IReadOnlyList<UsuarioRepetido> repetidos) =>
        "Hay usuarios con el mismo nombre (" + Lista(repetidos) + "). Debe renombrarse uno de cada par en " +
        "Usuarios y permisos; mientras tanto el sistema no puede impedir otro repetido.";

    /// <summary>
    /// ¿Hay una llave única sobre la columna Usuario (o no hay dónde ponerla)?
    /// Comprueba la forma del índice, no los datos.
    /// </summary>
    internal static bool HayLlave(SqlConnection cnn, SqlTransaction? tx)
    {
        // Returns 1 when no index can be placed: the table or column is missing, or the column
        // length is outside 1..1700 bytes (for example, nvarchar(max) reports -1). Otherwise 1
        // requires an enabled, unfiltered unique index whose only key column is Usuario. Included
        // columns have key_ordinal 0 and are not counted.
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.Usuarios', N'U') IS NULL OR COL_LENGTH('dbo.Usuarios', 'Usuario') IS NULL THEN 1
            WHEN COL_LENGTH('dbo.Usuarios', 'Usuario') NOT BETWEEN 1 AND 1700 THEN 1
            WHEN " + @"
EXISTS (SELECT 1 FROM sys.indexes i
         WHERE i.object_id = OBJECT_ID(N'dbo.Usuarios') AND i.is_unique = 1 AND i.has_filter = 0 AND i.is_disabled = 0
           AND EXISTS (SELECT 1 FROM sys.index_columns ic
                         JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                        WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1 AND c.name = N'Usuario')
           AND (SELECT COUNT(*) FROM sys.index_columns x
                 WHERE x.object_id = i.object_id AND x.index_id = i.index_id AND x.key_ordinal > 0) = 1)".Trim() +
            " THEN 1 ELSE 0 END;", cnn, tx))
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Texto del aviso: los repetidos si los hay; si no, la falta de llave; <c>null</c> si no hay nada que avisar.
    /// </summary>
    internal static string? Decidir(IReadOnlyList<UsuarioRepetido> repetidos, bool hayLlave)
    {
        if (repetidos.Count > 0) return Texto(repetidos);
        return hayLlave ? null : TextoFaltaActivar;
    }

    internal static void VerificarEnSegundoPlano(Control owner)
    {
        // Checked before claiming _enCurso so no task starts once the dialog has been shown.
        if (Volatile.Read(ref _mostrado) == 1) return;
        if (Interlocked.Exchange(ref _enCurso, 1) == 1) return;
        Task.Run(() =>
        {
            try
            {
                if (ConexionRouter.EnModoLocal) return;
                string? texto;
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    texto = Decidir(Censo(cnn, null), HayLlave(cnn, null));
                }
                if (texto is null) return;
                // Logged at most once, even though later checks may still run and reach Mostrar
                // when the dialog could not be shown yet.
                if (Interlocked.Exchange(ref _registrado, 1) == 0) AppLogger.Warn("[UsuariosRepetidos] " + texto);
                // Without a handle nothing is queued. _mostrado stays 0, so a later call runs the
                // queries again.
                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                owner.BeginInvoke(() => Mostrar(owner, texto));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[UsuariosRepetidosAviso] " + ex.Message);
            }
            finally { Volatile.Write(ref _enCurso, 0); }
        });
    }

    private static void Mostrar(Control owner, string texto)
    {
        try
        {
            if (owner.IsDisposed) return;
            // Returning here leaves _mostrado at 0, so a later check can still show the warning,
            // for example to a user who has the permission.
            if (!RoleGuard.HasPermission("FUNC_CFG_USUARIOS")) return;
            var dueno = Form.ActiveForm ?? owner.FindForm();
            if (dueno is null) return;
            // Placed after every other check. Two queued calls from consecutive checks therefore
            // still show only one dialog.
            if (Interlocked.Exchange(ref _mostrado, 1) == 1) return;
            XtraMessageBox.Show(dueno, texto, "Usuarios con el mismo nombre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) { AppLogger.Debug("[UsuariosRepetidosAviso.Mostrar] " + ex.Message); }
    }
}
