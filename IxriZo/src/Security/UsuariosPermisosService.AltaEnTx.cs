using System.Data;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Security;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security;

public static partial class UsuariosPermisosService
{
    /// <summary>El resumen del alta es una sola pieza que el instalado pinta con eco; lo que a él no le cabe se parte en piezas numeradas.</summary>
    internal static IReadOnlyList<string> PartirPiezasLargas(IReadOnlyList<string> piezas)
    {
        var resultado = new List<string>();
        foreach (var pieza in piezas)
        {
            // Pieces up to 150 characters pass unchanged. Longer ones are cut into chunks of at
            // most 130, so a 300-character piece becomes 130 + 130 + 40, stored as «[parte 1/3] …»
            // through «[parte 3/3] …».
            if (pieza.Length <= 150) { resultado.Add(pieza); continue; }

            var trozos = new List<string>();
            for (int i = 0; i < pieza.Length;)
            {
                // El tamaño TOTAL de la sección es lo que el eco del instalado parte en piezas
                // numeradas: el prefijo entra al mismo tope, y 130 deja margen para el hueco y
                // «[parte II/X]» sin llegar a la veintena de piezas por una sola cadena larga.
                int hasta = Math.Min(i + 130, pieza.Length);
                // The last chunk already ends at the string's end and is never shortened.
                if (hasta < pieza.Length)
                    while (hasta > i + 1 && (char.IsHighSurrogate(pieza[hasta - 1]) || char.IsWhiteSpace(pieza[hasta - 1])))
                        hasta--;
                trozos.Add(pieza[i..hasta]);
                i = hasta;
            }
            // Numbering starts only after all chunks are cut, because the total count is part of
            // every label.
            for (int i = 0; i < trozos.Count; i++)
                resultado.Add($"[parte {i + 1}/{trozos.Count}] {trozos[i]}");
        }
        return resultado;
    }

    /// <summary>Largo del parámetro; fuera de 1..4000 se usa -1 (MAX).</summary>
    private static int TamanoParametro(int largo) => largo is > 0 and <= 4000 ? largo : -1;

    /// <summary>Violación del índice único de <c>dbo.Usuarios</c>: el nombre de usuario ya está tomado.</summary>
    internal static bool EsUsuarioRepetido(SqlException ex)
        => ex.Number is 2601 or 2627
           && ex.Message.Contains("'dbo.Usuarios'", StringComparison.OrdinalIgnoreCase);

    /// <param name="llaveForanea">False cuando la escritura <em>no</em> lleva tienda ni caja ni vendedor:
    /// ahí un error 547 no se traduce como «la tienda ya no existe».</param>
    private static T TraducirErroresDeUsuarios<T>(Func<T> escritura, string usuario, bool llaveForanea = true)
    {
        try { return escritura(); }
        catch (SqlException ex) when (EsUsuarioRepetido(ex))
        { throw new UsuarioPermisosException(ReglasUsuarios.MensajeUsuarioRepetido(usuario), ex); }
        catch (SqlException ex) when (llaveForanea && ex.Number == 547)
        { throw new UsuarioPermisosException(MensajeLlaveForanea, ex); }
    }

    private static string NombreTienda(SqlConnection cnn, SqlTransaction tx, Esquema e, int? idTienda)
    {
        // With no IdTienda or no readable name, the summary shows «(ninguna)» or «#id» instead of
        // failing.
        if (idTienda is not int id) return "(ninguna)";
        if (e.Tiendas)
        {
            using var cmd = new SqlCommand("SELECT Nombre FROM dbo.Tiendas WHERE IdTienda = @id;", cnn, tx);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            if (cmd.ExecuteScalar() is string nom && nom.Trim() is { Length: > 0 } lim) return lim;
        }
        return "#" + id;
    }

    /// <summary>Mismo resumen para la caja: el nombre visible, como se lee en cualquier otro acceso al catálogo.</summary>
    private static string NombreCaja(SqlConnection cnn, SqlTransaction tx, int? idCaja)
    {
        if (idCaja is not int id) return string.Empty;
        var caja = CatalogoCajas.Buscar(cnn, tx, id, out bool _);
        return caja?.ToString() ?? "#" + id;
    }

    private static string NombreVendedor(SqlConnection cnn, SqlTransaction tx, int? idVendedor)
    {
        if (idVendedor is not int id) return string.Empty;
        try
        {
            // The existence check runs inside the same batch, so a missing table returns no row
            // and the fallback «#id» is used.
            using var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.Vendedores', N'U') IS NOT NULL SELECT Nombre FROM dbo.Vendedores WHERE IdVendedor = @id;", cnn, tx);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            if (cmd.ExecuteScalar() is string nom && nom.Trim() is { Length: > 0 } lim) return lim;
        }
        catch (SqlException ex)
        { AppLogger.Warn($"[UsuariosPermisosService] no se pudo leer el nombre del vendedor {id}: {ex.Message}"); }
        return "#" + id;
    }

    /// <summary>
    /// Da de alta un usuario dentro de la transacción recibida: valida los datos, lo inserta con
    /// la contraseña cifrada, registra el alta en la bitácora en una sola entrada y aplica los
    /// permisos capturados, todo en la misma transacción.
    /// </summary>
    internal static int CrearEnTx(SqlTransaction tx, ReglasUsuarios.DatosUsuario datos, string? contrasena,
        bool exigirCambio, CambiosUsuario permisos, int idSesion, Action<SqlTransaction, int>? otrosDatos = null)
    {
        if (tx?.Connection == null) throw new ArgumentNullException(nameof(tx));
        ArgumentNullException.ThrowIfNull(datos);
        ArgumentNullException.ThrowIfNull(permisos);
        var cnn = tx.Connection;
        // The probed schema decides both which columns are written and which maximum lengths are
        // validated.
        var esquema = Sondear(cnn, tx);

        string? error = ReglasUsuarios.ValidarDatos(datos, contrasena, esAlta: true,
            tienePuesto: permisos.IdPuestoElegido is > 0, esquema.LargoUsuario, esquema.LargoNombre);
        if (error != null) throw new UsuarioPermisosException(error);

        // El alta escribe usuario, nombre, contraseña cifrada, estado, tienda, y de existir las
        // columnas también caja, vendedor y repartidor; todo eso de un tirón, así que el esquema
        // entero debe estar. Se revisa antes de cifrar.
        if (!esquema.AdmiteContrasenaCifrada) throw new UsuarioPermisosException(MensajeSinContrasenaCifrada);
        if (!esquema.UsuariosNombre) throw new UsuarioPermisosException(MensajeSinColumna("nombre"));
        if (!esquema.UsuariosActivo) throw new UsuarioPermisosException(MensajeSinColumna("estado"));
        if (!esquema.UsuariosIdTienda) throw new UsuarioPermisosException(MensajeSinColumna("tienda"));
        if (datos.IdCaja is not null && !esquema.UsuariosIdCaja)
            throw new UsuarioPermisosException(MensajeSinColumna("caja predeterminada"));
        if (datos.IdVendedor is not null && !esquema.UsuariosIdVendedor)
            throw new UsuarioPermisosException(MensajeSinColumna("vendedor"));
        if (datos.EsRepartidor && !esquema.UsuariosEsRepartidor)
            throw new UsuarioPermisosException(MensajeSinColumna("entrega de cuenta propia en el corte"));

        string usuario = ReglasUsuarios.NormalizarUsuario(datos.Usuario)!;
        string nombre = (datos.Nombre ?? string.Empty).Trim();

        // El anti-carrera global vive en el índice único de Usuarios y se gana solo con el
        // INSERT. Esta búsqueda previa nada más anticipa el error legible.
        ExigirUsuarioLibre(cnn, tx, usuario, null);
        var (hash, salt) = PasswordHasher.HashPassword(contrasena!);

        var columnas = new List<string>();
        var valores = new List<string>();
        // One command gathers the parameters while the column list and value list are built in
        // step, and their order must match.
        using var ins = new SqlCommand { Connection = cnn, Transaction = tx };

        void Col(string col, string paramName, SqlDbType tipo, int tamano, object? valor)
        {
            columnas.Add(col);
            valores.Add(paramName);
            ins.Parameters.Add(paramName, tipo, tamano).Value = valor ?? DBNull.Value;
        }
        void Lit(string col, string literal)
        {
            columnas.Add(col);
            valores.Add(literal);
        }

        Col("Usuario", "@usuario", SqlDbType.NVarChar, TamanoParametro(esquema.LargoUsuario), usuario);
        Col("Nombre", "@nombre", SqlDbType.NVarChar, TamanoParametro(esquema.LargoNombre), nombre);
        // The Password column is filled with a literal only when the column exists, and the real
        // secret goes into hash and salt.
        if (esquema.UsuariosPassword) Lit("Password", "N''");
        Col("PasswordHash", "@hash", SqlDbType.VarBinary, hash.Length, hash);
        Col("PasswordSalt", "@salt", SqlDbType.VarBinary, salt.Length, salt);
        Lit("PasswordAlgo", "N'PBKDF2-SHA256'");
        Lit("PasswordResetRequired", exigirCambio ? "1" : "0");
        // El instante viene del reloj del sistema y no de GETDATE() ni de un DEFAULT de la columna.
        Lit("PasswordUpdatedAt", HorarioSistema.SqlAhora() ?? "");
        // Size 0 is fine for fixed-length types such as Bit and Int.
        Col("Activo", "@activo", SqlDbType.Bit, 0, datos.Activo);
        Col("IdTienda", "@tienda", SqlDbType.Int, 0, datos.IdTienda);
        if (esquema.UsuariosIdCaja) Col("IdCaja", "@caja", SqlDbType.Int, 0, datos.IdCaja);
        if (esquema.UsuariosIdVendedor) Col("IdVendedor", "@vendedor", SqlDbType.Int, 0, datos.IdVendedor);
        if (esquema.UsuariosEsRepartidor) Col("EsRepartidor", "@repartidor", SqlDbType.Bit, 0, datos.EsRepartidor);

        ins.CommandText = $"INSERT INTO dbo.Usuarios ({string.Join(", ", columnas)}) OUTPUT INSERTED.IdUsuario VALUES ({string.Join(", ", valores)});";

        // OUTPUT INSERTED.IdUsuario returns the new key in the same statement, so no second lookup
        // is needed. A race that beats the earlier check surfaces here as the duplicate-name
        // message.
        int idNuevo = TraducirErroresDeUsuarios(() => (int)ins.ExecuteScalar()!, usuario);

        // Una sola entrada de bitácora resume todo lo capturado en el alta.
        var piezasResumen = new List<string>
            {
                $"usuario «{usuario}»", $"nombre «{nombre}»",
                $"tienda «{NombreTienda(cnn, tx, esquema, datos.IdTienda)}»",
                exigirCambio ? "contraseña con cambio obligatorio al ingresar" : "contraseña definitiva"
            };
        // A null list counts as empty, and blank pieces are dropped so the summary has no empty
        // items.
        foreach (var pieza in permisos.PiezasOtrosDatos ?? [])
            if (!string.IsNullOrWhiteSpace(pieza)) piezasResumen.Add(pieza);
        string resumen = "alta: " + string.Join(", ", piezasResumen);
        // Las piezas que el eco del instalado partiría van como continuaciones con su nota «[parte n/t]».
        AutorizacionAuditoria.RegistrarConContinuacionesEnTx(tx, "USUARIO_ALTA", usuario,
            BitacoraPermisos.Unir(200, resumen) ?? resumen,
            BitacoraPermisos.Continuaciones(PartirPiezasLargas(piezasResumen),
                200, resumen),
            idNuevo);

        // Extra data runs after the insert, because it needs the new id, and before permissions
        // are applied, all within the same transaction.
        otrosDatos?.Invoke(tx, idNuevo);

        // Reads the row just inserted, with locks, so later steps work from the stored values.
        var fila = LeerConAviso(cnn, tx, idNuevo, null, bloquear: true);
        // Using an empty earlier state makes every captured role and permission count as a change,
        // while the user's data is taken from the stored row.
        var fotoVacia = new ReglasUsuarios.FotoUsuario(new HashSet<int>(), new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
            new HashSet<int>(), null, false, fila.Foto.Datos);
        // The user's data, password and summary pieces are cleared because the insert and audit
        // entry already covered them. Only permissions are applied.
        var soloPermisos = permisos with
        {
            Datos = null, ContrasenaNueva = null, IdPuestoMostrado = null, PiezasOtrosDatos = null,
        };
        // No store, register or seller is written here, so a 547 error is left untranslated.
        TraducirErroresDeUsuarios(
            () => GuardarEnTx(tx, idNuevo, soloPermisos, fotoVacia, idSesion),
            usuario, llaveForanea: false);
        return idNuevo;
    }

    /// <summary>
    /// Lee la ficha del usuario y convierte en aviso para el usuario los errores de usuario
    /// inexistente o de cajas que no se pudieron leer.
    /// </summary>
    private static FichaUsuario LeerConAviso(SqlConnection cnn, SqlTransaction tx, int idUsuario,
        int? puestoPreferido, bool bloquear = true)
    {
        try { return Leer(cnn, tx, idUsuario, bloquear, puestoPreferido); }
        catch (InvalidOperationException ex) when (ex.Message == NoExiste || ex.Message == NoSeLeyeronLasCajas)
        { throw new UsuarioPermisosException(ex.Message, ex); }
    }

    /// <summary>
    /// El anti-carrera global se gana con el INSERT o el UPDATE de quien cambia la columna; esta
    /// revisión previa <em>anticipa</em> el mensaje legible. <paramref name="idExcluido" /> es la
    /// fila de la escritura, que no debe chocar consigo misma.
    /// </summary>
    internal static void ExigirUsuarioLibre(SqlConnection cnn, SqlTransaction tx, string usuario,
        int? idExcluido)
    {
        using var cmd = new SqlCommand(
            "SELECT 1 FROM dbo.Usuarios WITH (UPDLOCK, HOLDLOCK) " +
            $"WHERE Usuario = @u{(idExcluido.HasValue ? " AND IdUsuario <> @id" : string.Empty)};", cnn, tx);
        cmd.Parameters.Add("@u", SqlDbType.NVarChar, 4000).Value = usuario;
        if (idExcluido.HasValue) cmd.Parameters.Add("@id", SqlDbType.Int).Value = idExcluido.Value;
        if (cmd.ExecuteScalar() != null)
            throw new UsuarioPermisosException(ReglasUsuarios.MensajeUsuarioRepetido(usuario));
    }

    private static bool? Explicito(IReadOnlyDictionary<string, bool> d, string clave)
        => d.TryGetValue(clave, out var valor) ? valor : null;

    /// <summary>
    /// Resuelve los puestos que le quedan al usuario: el elegido (o el actual si no se eligió
    /// ninguno) y, según atienda mesas, el puesto de mesero.
    /// </summary>
    private static PlanDePuestos PlanearPuestos(SqlConnection cnn, SqlTransaction tx, Esquema e,
        FichaUsuario actual, CambiosUsuario cambios)
    {
        int? puestoActual = actual.Puesto?.IdRol;
        // An id of 0 or less means nothing was chosen, so the current job role is kept.
        int? puestoElegido = cambios.IdPuestoElegido is > 0 ? cambios.IdPuestoElegido : puestoActual;
        // GroupBy tolerates a role that appears more than once in the user's list.
        var conocidos = actual.Roles.GroupBy(r => r.IdRol).ToDictionary(g => g.Key, g => g.First());

        AsignacionRolPersona.RolAsignado? puesto = null;
        if (puestoElegido is int idPuesto)
        {
            var leido = conocidos.TryGetValue(idPuesto, out var conocido) ? conocido : LeerPuesto(cnn, tx, e, idPuesto);
            if (leido is null) throw new UsuarioPermisosException(PuestoNoExiste);
            puesto = leido;
            // Caching the role here lets the lookup at the end resolve every id without querying
            // again.
            conocidos[idPuesto] = puesto;
        }

        var resultado = ReglasUsuarios.ResolverPuestos(actual.Roles.Select(r => r.IdRol), puestoActual, puestoElegido,
            id => conocidos.TryGetValue(id, out var rol) && EsPuestoMesero(rol),
            cambios.AtiendeMesas, actual.AtiendeMesas,
            () =>
            {
                var mesero = LeerPuestoMesero(cnn, tx, e);
                if (mesero == null) return null;
                conocidos[mesero.IdRol] = mesero;
                return mesero.IdRol;
            });

        // Every id in the result must already be in «conocidos», or the indexer throws.
        var roles = resultado.Roles.Select(id => conocidos[id]).ToList();
        // Set comparison ignores order and duplicates, so reordering alone does not count as a
        // change.
        bool sinCambio = resultado.Roles.ToHashSet().SetEquals(actual.Roles.Select(r => r.IdRol));
        return new PlanDePuestos(new AsignacionRolPersona.Plan(resultado.Quitar, resultado.Agregar), roles, sinCambio,
            resultado.AtiendeMesas, resultado.MesasCambio, resultado.EscribirMesero, puesto);
    }

    private static AsignacionRolPersona.RolAsignado? LeerPuesto(SqlConnection cnn, SqlTransaction tx, Esquema e, int idRol)
    {
        if (!e.Puestos) return null;
        using var cmd = new SqlCommand(@"
SELECT r.IdRol, r.Nombre, " + (e.RolesClave ? "r.Clave" : "CAST(NULL AS NVARCHAR(100))") + @" AS Clave
FROM dbo.Roles r
WHERE r.IdRol = @id;", cnn, tx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idRol;
        using var rd = cmd.ExecuteReader();
        return rd.Read()
            ? new AsignacionRolPersona.RolAsignado(rd.GetInt32(0), rd.GetString(1), rd.IsDBNull(2) ? null : rd.GetString(2))
            : null;
    }

    private static AsignacionRolPersona.RolAsignado? LeerPuestoMesero(SqlConnection cnn, SqlTransaction tx, Esquema e)
    {
        if (!e.Puestos) return null;
        using var cmd = new SqlCommand($@"
SELECT TOP 1 r.IdRol, r.Nombre, {(e.RolesClave ? "r.Clave" : "CAST(NULL AS NVARCHAR(100))")} AS Clave
FROM dbo.Roles r
WHERE {Roles.SqlClaveEfectiva("r", e.RolesClave)} COLLATE Latin1_General_CI_AI = N'MESERO'
ORDER BY r.IdRol;", cnn, tx);
        using var rd = cmd.ExecuteReader();
        return rd.Read()
            ? new AsignacionRolPersona.RolAsignado(rd.GetInt32(0), rd.GetString(1), rd.IsDBNull(2) ? null : rd.GetString(2))
            : null;
    }

    /// <summary>Permisos que otorgan los roles dados; vacío si no hay roles o no existe la tabla de permisos de rol.</summary>
    private static HashSet<string> LeerPermisosDeRoles(SqlConnection cnn, SqlTransaction tx, Esquema e, IReadOnlyList<int> idsRol)
    {
        var permisos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no role table or no ids, the result is empty and no query runs. An empty IN list
        // would not be valid SQL.
        if (!e.RolPermisos || idsRol.Count == 0) return permisos;

        using var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
        var nombres = new List<string>(idsRol.Count);
        for (int i = 0; i < idsRol.Count; i++)
        {
            // One parameter per id, so @r0, @r1 and so on, keeps values out of the SQL text.
            nombres.Add("@r" + i);
            cmd.Parameters.Add("@r" + i, SqlDbType.Int).Value = idsRol[i];
        }
        cmd.CommandText = "SELECT DISTINCT Permiso FROM dbo.RolPermisos WHERE IdRol IN (" + string.Join(", ", nombres) + ");";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            if (!rd.IsDBNull(0)) permisos.Add(rd.GetString(0).Trim());
        return permisos;
    }

    private static int ContarOtrosAdministradoresActivos(SqlConnection cnn, SqlTransaction tx, Esquema e, int idUsuario,
        bool bloquear = true)
    {
        if (!e.Puestos) return 0;
        // The locks keep the count valid until commit, so two transactions cannot both act as if
        // another administrator remains.
        string bloqueo = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
        using var cmd = new SqlCommand($@"
SELECT COUNT(DISTINCT ur.IdUsuario)
FROM dbo.UsuariosRoles ur{bloqueo}
INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
INNER JOIN dbo.Usuarios u{bloqueo} ON u.IdUsuario = ur.IdUsuario
WHERE ur.IdUsuario <> @id
  AND {(e.UsuariosActivo ? "ISNULL(u.Activo, 1) = 1" : "1 = 1")}
  AND {Roles.SqlEsAdmin("r", e.RolesClave)};", cnn, tx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static bool SesionEsAdministrador(SqlConnection cnn, SqlTransaction tx, Esquema e, int idSesion)
    {
        // Without role tables, or with a session id of 0 or less, the session is never treated as
        // administrator.
        if (!e.Puestos || idSesion <= 0) return false;
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.UsuariosRoles ur INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
                         WHERE ur.IdUsuario = @s AND " + Roles.SqlEsAdmin("r", e.RolesClave) + ") THEN 1 ELSE 0 END;", cnn, tx);
        cmd.Parameters.Add("@s", SqlDbType.Int).Value = idSesion;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Los usuarios operan las cajas por nombre; cuando dos cajas comparten nombre, ese nombre ya
    /// no identifica nada. Solo entonces se añade el número de la caja.
    /// </summary>
    private static Dictionary<int, string> EtiquetasDeCajas(IEnumerable<CajaUsuario> cajas)
    {
        var lista = cajas.ToList();
        // Names are compared trimmed and case-insensitively. Two «Caja 1» entries with ids 3 and 7
        // become «Caja 1 (#3)» and «Caja 1 (#7)».
        var repetidos = lista.GroupBy(c => c.Caja.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each IdCaja must appear only once, or ToDictionary throws.
        return lista.ToDictionary(c => c.IdCaja,
            c => repetidos.Contains(c.Caja.Trim()) ? $"{c.Caja} (#{c.IdCaja})" : c.Caja);
    }
}
