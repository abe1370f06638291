using System.Data;
using System.Data.Common;
using System.Globalization;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// Acceso al catálogo de <i>Razones sociales</i>, la fecha de separación, y la resolución
/// de qué razón social le corresponde a cada caja. Cada póliza y cada documento viaja con la razón social
/// que le corresponde — y <b>sin mezclarse</b> con la otra.
///
/// La contabilidad no se reescribe: la póliza histórica se queda con la razón social que ya tiene; solo
/// lo nuevo, a partir de la fecha de separación, se resuelve por caja.
/// </summary>
public static class RazonesSocialesService
{
    /// <summary>
    /// Pregunta si el catálogo de razones sociales existe en esta base.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
        => SondaEsquema.Preguntar(
            "RazonesSocialesService",
            "SELECT CASE WHEN OBJECT_ID(N'dbo.RazonesSociales','U') IS NULL THEN 0 ELSE 1 END");

    /// <summary>
    /// Si el catálogo existe, o sea que su migración se instaló en esta base. El formulario lo consulta antes
    /// que nada, porque las bases se migran en escalera y este módulo no es el primero ni el último.
    /// </summary>
    public static bool EsquemaDisponible()
        => SondearEsquema().Disponible;

    private static bool HayTabla(SqlConnection cnn, SqlTransaction? trx)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.RazonesSociales','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    private static bool HayColumna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    public static List<RazonSocial> Leer(SqlConnection cnn, SqlTransaction? trx = null)
    {
        var lista = new List<RazonSocial>();
        // A database without this module returns an empty list instead of failing, so callers can
        // run before the migration.
        if (!HayTabla(cnn, trx))
        {
            return lista;
        }
        using var cmd = new SqlCommand("""
            SELECT IdRazonSocial, Rfc, Nombre, EsPrincipal, Activo
              FROM dbo.RazonesSociales
             ORDER BY EsPrincipal DESC, Orden, Nombre, IdRazonSocial
            """, cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            lista.Add(new RazonSocial(
                rd.GetInt32(0),
                rd.IsDBNull(1) ? null : rd.GetString(1),
                rd.GetString(2),
                rd.GetBoolean(3),
                rd.GetBoolean(4)));
        }
        return lista;
    }

    /// <summary>El catálogo, para la grilla, con el uso que tiene: cuántas pólizas y activos lo apuntan.</summary>
    public static DataTable Listar()
    {
        using var cnn = SqlConnectionFactory.OpenNew();

        // El uso se cuenta SOLO donde la columna existe. En una base sin esa migración no había esta
        // columna en Pólizas, y la grilla no abría — y con ella, no se podía correr la migración.
        bool hayPolizas = HayColumna(cnn, null, "Polizas", "IdRazonSocial");
        bool hayActivos = HayColumna(cnn, null, "ActivosFijos", "IdRazonSocial");
        // Without the column, every policy counts against the principal entity. The subquery
        // checks separately that Polizas exists, because this fallback also runs on databases that
        // lack that table.
        string polizas = hayPolizas ? "(SELECT COUNT(*) FROM dbo.Polizas p WHERE p.IdRazonSocial = r.IdRazonSocial)"
            : "CASE WHEN r.EsPrincipal = 1 AND OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL "
            + "THEN (SELECT COUNT(*) FROM dbo.Polizas) ELSE 0 END";
        string activos = hayActivos ? "(SELECT COUNT(*) FROM dbo.ActivosFijos a WHERE a.IdRazonSocial = r.IdRazonSocial)"
            : "0";

        using var cmd = new SqlCommand($"""
            SELECT r.IdRazonSocial, r.Rfc, r.Nombre, r.EsPrincipal, r.Orden, r.Activo,
                   {polizas} AS Polizas, {activos} AS ActivosFijos
              FROM dbo.RazonesSociales r
             ORDER BY r.EsPrincipal DESC, r.Orden, r.Nombre, r.IdRazonSocial
            """, cnn);
        var tabla = new DataTable();
        using var da = new SqlDataAdapter(cmd);
        da.Fill(tabla);
        return tabla;
    }

    // --- Fecha de separación -----------------------------------------------------------------------

    public static DateTime? LeerSeparacion(SqlConnection cnn, SqlTransaction? trx)
    {
        // If the table does not exist the batch returns no result set, ExecuteScalar gives null,
        // and the null is passed on for LeerSeparacion to interpret.
        using var cmd = new SqlCommand("""
            IF OBJECT_ID(N'dbo.ConfiguracionSistema','U') IS NOT NULL
                SELECT TOP 1 Valor FROM dbo.ConfiguracionSistema WHERE Clave = @c;
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@c", "CONT_SEPARACION_RAZONES_DESDE");
        return RazonSocialContable.LeerSeparacion(cmd.ExecuteScalar()?.ToString());
    }

    public static DateTime? LeerSeparacion()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return LeerSeparacion(cnn, null);
    }

    /// <summary>
    /// Cuántas pólizas <b>registradas</b> cayeron en la principal a partir de la fecha dada — es el número que
    /// el formulario le muestra a quien mueve la separación. Si dice «0», no hay nada que revisar.
    /// </summary>
    public static int PolizasDeLaPrincipalDesde(DateTime desde)
    {
        using var cnn = SqlConnectionFactory.OpenNew();

        using (var existe = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.Polizas','U') IS NULL THEN 0 ELSE 1 END", cnn))
        {
            if (Convert.ToInt32(existe.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                return 0;
            }
        }

        // Sin la columna de razón social, TODAS caen en la principal — que es exactamente el punto.
        string cols = HayColumna(cnn, null, "Polizas", "IdRazonSocial") && HayTabla(cnn, null)
            ? " AND p.IdRazonSocial = (SELECT TOP 1 IdRazonSocial FROM dbo.RazonesSociales WHERE EsPrincipal = 1)"
            : "";

        using var cmd = new SqlCommand($"""
            SELECT COUNT(*) FROM dbo.Polizas p
             WHERE p.Fecha >= @d AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'{cols}
            """, cnn);
        // Only the day is used, so a policy dated at any time on the given day is counted.
        cmd.Parameters.Add("@d", SqlDbType.DateTime).Value = desde.Date;
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Guarda la fecha de separación, y <b>queda en la bitácora</b>: mover el día cambia qué razón social
    /// le toca a cada caja desde entonces, así que queda el rastro de quién lo movió y de qué día a cuál.
    /// </summary>
    public static void GuardarSeparacion(DateTime? desde, DateTime? antes)
    {
        // Sin fecha se muestra «(sin separar)».
        static string Texto(DateTime? f) => f.HasValue ? f.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "(sin separar)";

        // The configuration is written in its own operation, not in a transaction shared with the
        // audit log. If the log fails, the new date has already been saved.
        new ConfigService().SetGlobal("CONT_SEPARACION_RAZONES_DESDE",
            RazonSocialContable.EscribirSeparacion(desde));

        AuditLogService.Log(
            categoria: "Contabilidad",
            accion: "SeparacionRazonesSociales",
            detalle: $"Fecha de separación por razón social: {Texto(antes)} → {Texto(desde)}.",
            entidadTipo: "ConfiguracionSistema",
            entidadId: "CONT_SEPARACION_RAZONES_DESDE",
            severidad: "Advertencia",
            origen: "FrmRazonesSociales");
    }

    /// <summary>
    /// Returns the final Id. On insert, that Id comes from SCOPE_IDENTITY within the same batch.
    /// Validation, writes and audit log all happen in one transaction, so a failure anywhere leaves
    /// no partial change.
    /// </summary>
    public static int Guardar(int? id, string rfc, string nombre, bool esPrincipal, int orden, bool activa)
    {
        // The normalized RFC is used for validation, for storage and for the log. An empty result
        // is saved as NULL and logged as "sin RFC".
        var r = RazonSocialContable.NormalizarRfc(rfc);

        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();

        // Se toman TODAS las filas con bloqueo, y la validación se hace contra lo que hay en la base dentro
        // de esta misma transacción, no contra lo que la grilla tenía al abrirse.
        var antes = new List<RazonSocial>();
        // UPDLOCK together with HOLDLOCK keeps these rows, and the range, locked until the commit.
        // Two concurrent saves cannot both pass validation against the same snapshot, for example
        // by both becoming principal.
        using (var cmdRead = new SqlCommand(
            "\nSELECT IdRazonSocial, Rfc, Nombre, EsPrincipal, Activo FROM dbo.RazonesSociales WITH (UPDLOCK, HOLDLOCK)", cnn, trx))
        using (var rd = cmdRead.ExecuteReader())
        {
            while (rd.Read())
            {
                antes.Add(new RazonSocial(
                    rd.GetInt32(0),
                    rd.IsDBNull(1) ? null : rd.GetString(1),
                    rd.GetString(2),
                    rd.GetBoolean(3),
                    rd.GetBoolean(4)));
            }
        }

        // La fila debe seguir existiendo: otra computadora podría haberla borrado entre que se abrió la
        // grilla y le dieron guardar.
        if (id is int editandoId && antes.All(e => e.IdRazonSocial != editandoId))
        {
            throw new InvalidOperationException(
                "Esa razón social ya no existe: otra computadora la borró. Vuelva a consultar la lista.");
        }

        string? error = RazonSocialContable.Validar(antes, new RazonSocialContable.Propuesta(id, r, nombre, esPrincipal, activa));
        if (error != null)
        {
            throw new InvalidOperationException(error);
        }

        // El estado anterior, tomado de los MISMOS datos que ya validaron: aquí no hay una segunda lectura
        // que pudiera decir otra cosa que lo que la regla vio.
        RazonSocial? estabaAntes = id.HasValue ? antes.First(e => e.IdRazonSocial == id.Value) : null;
        // This is read before the UPDATE that clears the flag, so it still holds the entity that
        // was principal before the save.
        RazonSocial principalAntes = antes.FirstOrDefault(e => e.EsPrincipal);

        if (esPrincipal)
        {
            // Only one entity may be principal. The others lose the flag first, inside the same
            // transaction, so the table never ends up with two principals. When inserting, @id is
            // null, so every current principal is cleared.
            using var des = new SqlCommand(
                "UPDATE dbo.RazonesSociales SET EsPrincipal = 0 WHERE EsPrincipal = 1 AND (@id IS NULL OR IdRazonSocial <> @id)",
                cnn, trx);
            des.Parameters.Add("@id", SqlDbType.Int).Value = (object?)id ?? DBNull.Value;
            des.ExecuteNonQuery();
        }

        int idFinal;
        if (id.HasValue)
        {
            int edit = id.Value;
            using var cmd = new SqlCommand("""
                UPDATE dbo.RazonesSociales
                   SET Rfc = @rfc, Nombre = @n, EsPrincipal = @p, Orden = @o, Activo = @a
                 WHERE IdRazonSocial = @id
                """, cnn, trx);
            Llenar(cmd);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = edit;
            cmd.ExecuteNonQuery();
            idFinal = edit;
        }
        else
        {
            using var cmd = new SqlCommand("""
                INSERT INTO dbo.RazonesSociales (Rfc, Nombre, EsPrincipal, Orden, Activo) VALUES (@rfc, @n, @p, @o, @a);
                SELECT CAST(SCOPE_IDENTITY() AS INT);
                """, cnn, trx);
            Llenar(cmd);
            idFinal = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // La bitácora registra qué cambió, no «Guardado» — y dice QUÉ era la principal antes.
        string cambios = estabaAntes == null
            ? $"Alta de la razón social #{idFinal}: «{nombre.Trim()}» ({(r.Length > 0 ? r : "sin RFC")})"
              + (esPrincipal ? ", principal" : "") + "."
            : $"Razón social #{idFinal}: «{estabaAntes.Value.Nombre}» ({estabaAntes.Value.Rfc ?? "sin RFC"}) → «{nombre.Trim()}» ({(r.Length > 0 ? r : "sin RFC")})"
              + (estabaAntes.Value.EsPrincipal != esPrincipal ? (esPrincipal ? ", ahora es la principal" : ", deja de ser la principal") : "")
              + (estabaAntes.Value.Activa != activa ? (activa ? ", reactivada" : ", desactivada") : "") + ".";

        // RazonSocial is a struct. When there is no principal, FirstOrDefault returns the default
        // value with Id 0, so that case is left out of the note. It is also left out when the
        // saved entity was already the principal.
        if (esPrincipal && principalAntes.IdRazonSocial != 0 && principalAntes.IdRazonSocial != idFinal)
        {
            cambios += $" La principal era «{principalAntes.Nombre}».";
        }

        AuditLogService.LogEnTrx(cnn, trx,
            categoria: "Contabilidad",
            accion: estabaAntes == null ? "AltaRazonSocial" : "EditarRazonSocial",
            detalle: cambios,
            entidadTipo: "RazonesSociales",
            entidadId: idFinal.ToString(CultureInfo.InvariantCulture),
            severidad: "Info",
            origen: "FrmRazonesSociales");

        trx.Commit();
        return idFinal;

        void Llenar(SqlCommand c)
        {
            c.Parameters.Add("@rfc", SqlDbType.NVarChar, 13).Value = r.Length > 0 ? r : DBNull.Value;
            c.Parameters.Add("@n", SqlDbType.NVarChar, 250).Value = nombre.Trim();
            c.Parameters.Add("@p", SqlDbType.Bit).Value = esPrincipal;
            c.Parameters.Add("@o", SqlDbType.Int).Value = orden;
            c.Parameters.Add("@a", SqlDbType.Bit).Value = activa;
        }
    }

    /// <summary>
    /// El mensaje por el que la fila NO se puede borrar, consultando uso y catálogo en la conexión dada — y
    /// <c>null</c> si se puede.
    /// </summary>
    public static string? VerificarBorrado(int id)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return VerificarBorrado(cnn, null, id);
    }

    private static string? VerificarBorrado(SqlConnection cnn, SqlTransaction? trx, int id)
    {
        // Leer returns an empty list when the table is missing. A missing row then shows up as a
        // default struct with Id 0. For id 0 itself, that comparison does not catch it.
        RazonSocial actual = Leer(cnn, trx).FirstOrDefault(x => x.IdRazonSocial == id);
        if (actual.IdRazonSocial != id)
        {
            return "Esa razón social ya no existe: otra computadora la borró.";
        }

        int polizas = Contar(cnn, trx, "Polizas", id);
        int activos = Contar(cnn, trx, "ActivosFijos", id);
        return RazonSocialContable.ValidarBorrado(actual, polizas, activos);
    }

    private static int Contar(SqlConnection cnn, SqlTransaction? trx, string tabla, int id)
    {
        if (!HayColumna(cnn, trx, tabla, "IdRazonSocial"))
        {
            return 0;
        }
        using var cmd = new SqlCommand($"SELECT COUNT(*) FROM dbo.{tabla} WHERE IdRazonSocial = @id", cnn, trx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public static void Eliminar(int id)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();

        // Se verifica EN ESTA TRANSACCIÓN, no contra el estado que tenía la grilla cuando se abrió: otra
        // computadora puede haber cargado activos o pólizas en esa ventana.
        string? mensaje = VerificarBorrado(cnn, trx, id);
        if (mensaje != null)
        {
            throw new InvalidOperationException(mensaje);
        }

        // This is read after the check, inside the same transaction, so the name written to the
        // log belongs to the row that is about to be deleted.
        string nombre = Leer(cnn, trx).First(x => x.IdRazonSocial == id).Nombre;

        // The EsPrincipal = 0 guard means the principal is never deleted by this statement,
        // whatever the validation decided.
        using var cmd = new SqlCommand(
            "DELETE FROM dbo.RazonesSociales WHERE IdRazonSocial = @id AND EsPrincipal = 0", cnn, trx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
        cmd.ExecuteNonQuery();

        AuditLogService.LogEnTrx(cnn, trx,
            categoria: "Contabilidad",
            accion: "BorrarRazonSocial",
            detalle: $"Se borró la razón social #{id} «{nombre}», que nunca se usó.",
            entidadTipo: "RazonesSociales",
            entidadId: id.ToString(CultureInfo.InvariantCulture),
            severidad: "Advertencia",
            origen: "FrmRazonesSociales");

        trx.Commit();
    }

    // --- Resolución --------------------------------------------------------------------------------

    /// <summary>
    /// El resolutor de razón social por caja, leído con la misma conexión y transacción que lo va a usar.
    ///
    /// <b>Las cajas se leen aquí, no por separado.</b> Si el catálogo de cajas no se pudo leer, se lanza un
    /// error en vez de regresar una lista vacía: sin él no se sabe a qué razón social pertenece cada documento.
    ///
    /// <paramref name="siempreConCajas"/> obliga a leer las cajas aunque no haya nada que decidir.
    /// </summary>
    public static ResolutorRazonSocial Resolutor(SqlConnection cnn, SqlTransaction? trx, bool siempreConCajas = false)
    {
        if (!HayTabla(cnn, trx))
        {
            return ResolutorRazonSocial.SinCatalogo();
        }

        var lista = Leer(cnn, trx);
        DateTime? separacion = LeerSeparacion(cnn, trx);

        // Con UNA sola razón social o sin fecha de separación no hay nada que decidir — las pólizas caen en la
        // principal de todos modos — y no se leen las cajas.
        if (!(lista.Count > 1 && separacion != null) && !siempreConCajas)
        {
            return new ResolutorRazonSocial(lista, separacion, Array.Empty<CajaRazonSocial>(),
                new Dictionary<int, string>(), "");
        }

        // El lector de cajas vive en Cajas, pero lee con la MISMA conexión y transacción de éste.
        IReadOnlyList<CajaDelCatalogo> cajas = CatalogoCajas.Listar(cnn, trx, false, out bool falloLectura);
        if (falloLectura)
        {
            throw new InvalidOperationException(
                "No se pudo leer el catálogo de cajas, y sin él no se sabe a qué razón social pertenece cada documento.");
        }

        var cajasDeRazon = cajas.Select(c => new CajaRazonSocial(c.IdCaja, c.Nombre, c.IdTienda, c.IdAlmacen, c.Activa)).ToList();

        var (emisorGlobal, emisorCaja) = LeerCfdi(cnn, trx);

        // La resolución en cascada del sistema — caja, tienda y luego global — con el RFC de cada entrada
        // (ConfiguracionSistemaScope), y después lo heredado de configuracion_sistema.
        ConfigSistemaRfc sistema = LeerSistema(cnn, trx);

        var emisorResuelto = new Dictionary<int, string?>();
        // Resolves every register in the catalogue, plus any register that has its own CFDI
        // settings but is not in the catalogue. For those, tienda is null, because a default
        // struct is returned.
        foreach (int idCaja in cajasDeRazon.Select(c => c.IdCaja).Concat(emisorCaja.Keys).Distinct())
        {
            int? tienda = cajasDeRazon.FirstOrDefault(c => c.IdCaja == idCaja).IdTienda;
            emisorCaja.TryGetValue(idCaja, out var porCaja);
            // The per-register CFDI setting comes first, then the global CFDI setting, and after
            // those the system cascade for that register and store, as RfcDeCaja combines them.
            emisorResuelto[idCaja] = RazonSocialContable.RfcDeCaja(porCaja, emisorGlobal,
                clave => sistema.Valor(clave, idCaja, tienda));
        }

        string? emisorGlobalResuelto = RazonSocialContable.RfcDeCaja(null, emisorGlobal, clave => sistema.Valor(clave, null, null));

        return new ResolutorRazonSocial(lista, separacion, cajasDeRazon, emisorResuelto, emisorGlobalResuelto);
    }

    /// <summary>
    /// El mismo resolutor, abriendo su propia conexión.
    /// </summary>
    public static ResolutorRazonSocial Resolutor(bool siempreConCajas = false)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Resolutor(cnn, null, siempreConCajas);
    }

    // (emisor del catálogo global, emisor del catálogo por caja). Se lee de <c>configuracion_sistema</c>
    // (modulo = 'CFDI' o 'CFDI_CAJA_n'); si la tabla no existe, ambos quedan vacíos.
    private static (Dictionary<string, string?> Global, Dictionary<int, Dictionary<string, string?>> PorCaja) LeerCfdi(
        SqlConnection cnn, SqlTransaction? trx)
    {
        const string Prefijo = "CFDI_CAJA_";

        // Keys are compared ignoring case, so EMISOR_RFC and emisor_rfc end up in the same entry.
        var global = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var porCaja = new Dictionary<int, Dictionary<string, string?>>();

        using var cmd = new SqlCommand("""
            IF OBJECT_ID(N'dbo.configuracion_sistema','U') IS NOT NULL
                SELECT modulo, clave, CAST(valor AS NVARCHAR(400))
                  FROM dbo.configuracion_sistema
                 WHERE clave IN (N'EMISOR_RFC', N'RFC')
                   AND (modulo = N'CFDI' OR modulo LIKE N'CFDI[_]CAJA[_]%');
            """, cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            string modulo = rd.GetString(0);
            string clave = rd.GetString(1);
            string? valor = rd.IsDBNull(2) ? null : rd.GetString(2);

            if (modulo.Equals("CFDI", StringComparison.OrdinalIgnoreCase))
            {
                global[clave] = valor;
                continue;
            }

            // The LIKE filter guarantees the CFDI_CAJA_ prefix is present. A suffix that is not an
            // integer is skipped silently.
            if (int.TryParse(modulo.Substring(Prefijo.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int idCaja))
            {
                if (!porCaja.TryGetValue(idCaja, out var dict))
                {
                    porCaja[idCaja] = dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                }
                dict[clave] = valor;
            }
        }

        return (global, porCaja);
    }

    // El RFC del sistema: primero las entradas con alcance (ConfiguracionSistemaScope, la más reciente
    // primero), y luego lo heredado de configuracion_sistema (modulo = 'SISTEMA' o 'SISTEMA_CAJA_n').
    private static ConfigSistemaRfc LeerSistema(SqlConnection cnn, SqlTransaction? trx)
    {
        var sistema = new ConfigSistemaRfc();

        using (var cmd = new SqlCommand("""
            IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope','U') IS NOT NULL
                SELECT Clave, IdTienda, IdCaja, CAST(Valor AS NVARCHAR(400))
                  FROM dbo.ConfiguracionSistemaScope
                 WHERE Clave IN (N'EMISOR_RFC', N'RFC')
                 ORDER BY IdConfiguracionScope DESC;
            """, cnn, trx))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                sistema.Alcance.Add((
                    rd.GetString(0),
                    rd.IsDBNull(1) ? null : rd.GetInt32(1),
                    rd.IsDBNull(2) ? null : rd.GetInt32(2),
                    rd.IsDBNull(3) ? null : rd.GetString(3)));
            }
        }

        using (var cmd = new SqlCommand("""
            IF OBJECT_ID(N'dbo.configuracion_sistema','U') IS NOT NULL
                SELECT modulo, clave, CAST(valor AS NVARCHAR(400))
                  FROM dbo.configuracion_sistema
                 WHERE clave IN (N'EMISOR_RFC', N'RFC') AND (modulo = N'SISTEMA' OR modulo LIKE N'SISTEMA[_]CAJA[_]%');
            """, cnn, trx))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                // Each module gets its own dictionary. When a module repeats a key, the last row
                // read overwrites the earlier one.
                if (!sistema.Heredado.TryGetValue(rd.GetString(0), out var dict))
                {
                    sistema.Heredado[rd.GetString(0)] = dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                }
                dict[rd.GetString(1)] = rd.IsDBNull(2) ? null : rd.GetString(2);
            }
        }

        return sistema;
    }

    private sealed class ConfigSistemaRfc
    {
        public readonly List<(string Clave, int? IdTienda, int? IdCaja, string? Valor)> Alcance = new();

        public readonly Dictionary<string, Dictionary<string, string?>> Heredado = new(StringComparer.OrdinalIgnoreCase);

        public string? Valor(string clave, int? idCaja, int? idTienda)
        {
            bool EsClave(string c) => c.Equals(clave, StringComparison.OrdinalIgnoreCase);

            // Scoped rows were read newest first, so FirstOrDefault returns the most recent entry
            // for each level. A default tuple has a null Clave, which is how the code tells "no
            // entry found" apart from an entry whose Valor is null.
            var deCaja = Alcance.FirstOrDefault(a => EsClave(a.Clave) && idCaja.HasValue && a.IdCaja == idCaja);
            if (deCaja.Clave != null)
            {
                return deCaja.Valor;
            }

            // The store level only matches rows without a register, so a row that names both a
            // store and a register is used only for that register.
            var deTienda = Alcance.FirstOrDefault(a => EsClave(a.Clave) && !a.IdCaja.HasValue && idTienda.HasValue && a.IdTienda == idTienda);
            if (deTienda.Clave != null)
            {
                return deTienda.Valor;
            }

            var deGlobal = Alcance.FirstOrDefault(a => EsClave(a.Clave) && !a.IdCaja.HasValue && !a.IdTienda.HasValue);
            if (deGlobal.Clave != null)
            {
                return deGlobal.Valor;
            }

            // Scoped entries, even if they only hold a null value, take precedence over all
            // inherited settings. The inherited per-register module is checked before the
            // inherited SISTEMA one, and the key must match exactly what the caller asked for: a
            // register with only RFC does not answer a request for EMISOR_RFC.
            if (idCaja.HasValue
                && Heredado.TryGetValue($"SISTEMA_CAJA_{idCaja}", out var heredadoCaja)
                && heredadoCaja.TryGetValue(clave, out var valorCaja))
            {
                return valorCaja;
            }

            if (!Heredado.TryGetValue("SISTEMA", out var heredadoGlobal) || !heredadoGlobal.TryGetValue(clave, out var valorGlobal))
            {
                return null;
            }
            return valorGlobal;
        }
    }
}
