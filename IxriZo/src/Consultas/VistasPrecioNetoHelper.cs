using IxriZo.Core.Datos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Consultas;

/// <summary>
/// Rearma el envoltorio de <c>PrecioNeto</c> de las vistas ya existentes.
/// </summary>
public static class VistasPrecioNetoHelper
{
    /// <summary>Estado con el que resolvió una vista.</summary>
    public enum EstadoVista
    {
        /// <summary>Se reescribió.</summary>
        Rehecha,
        /// <summary>Ya estaba con el orden propio.</summary>
        YaEstaba,
        /// <summary>Sin PrecioNeto o columna de precio: no se toca.</summary>
        SinImpuestos,
        /// <summary>Envoltorio desconocido: no se pisa.</summary>
        NoReconocida,
        /// <summary>Falló; se informa y se sigue con las demás.</summary>
        Error,
        /// <summary>Habría que rehacerla; sólo se informó.</summary>
        Pendiente,
    }

    /// <summary>Resultado por vista.</summary>
    public sealed record ResultadoVista(string Vista, EstadoVista Estado, string? Detalle = null);

    /// <summary>
    /// Recorre las vistas de la base que tienen <c>PrecioNeto</c>, se fija
    /// cuáles llevan el envoltorio con impuestos y las rehace. Devuelve el
    /// resultado de cada una.
    /// </summary>
    public static IReadOnlyList<ResultadoVista> RehacerEnvueltas()
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(RehacerEnvueltas));
            var res = RehacerEnvueltas(cnn, null, null, true);
            foreach (var r in res)
                if (r.Estado == EstadoVista.Error)
                    AppLogger.Warn($"[VistasPrecioNeto:{r.Vista}] no se pudo rearmar: {r.Detalle}");
            return res;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[VistasPrecioNeto] rearmar: {ex.Message}");
            // An exception here means the connection or the catalog read failed, not a single
            // view, so an empty list is returned and callers cannot tell it apart from a database
            // with no PrecioNeto views.
            return Array.Empty<ResultadoVista>();
        }
    }

    /// <summary>
    /// Versión sobre una conexión/transacción existente (dentro del DDL).
    /// </summary>
    /// <param name="filtro">
    /// Filtro opcional por nombre de vista; <c>null</c> es todas.
    /// </param>
    /// <param name="aplicar">
    /// <c>true</c> las reescribe; <c>false</c> sólo informa.
    /// </param>
    public static IReadOnlyList<ResultadoVista> RehacerEnvueltas(
        SqlConnection cnn, SqlTransaction? tx, Func<string, bool>? filtro, bool aplicar)
    {
        var vistas = new List<(string Nombre, string? Definicion)>();
        using (var cmd = new SqlCommand(
            @"
SELECT v.name, m.definition
FROM sys.views v
JOIN sys.sql_modules m ON m.object_id = v.object_id
WHERE v.schema_id = SCHEMA_ID('dbo')
  AND EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = v.object_id AND c.name = 'PrecioNeto')
ORDER BY v.name", cnn, tx)
        { CommandTimeout = 60 })
        using (var dr = cmd.ExecuteReader())
            while (dr.Read())
                vistas.Add((dr.GetString(0), dr.IsDBNull(1) ? null : dr.GetString(1)));

        var res = new List<ResultadoVista>();
        foreach (var (nombre, definicion) in vistas)
        {
            // The filter is applied after the catalog read, so the query always returns every dbo
            // view that has PrecioNeto.
            if (filtro is not null && !filtro(nombre)) continue;

            var env = EnvolturaPrecioNeto.Desarmar(definicion);
            if (env is null)
            {
                res.Add(new ResultadoVista(nombre, EstadoVista.NoReconocida));
                continue;
            }
            // Wrappers without taxes are left as they are; only the tax wrapper depends on the
            // current tax cascade and needs rebuilding.
            if (!env.ConImpuestos)
            {
                res.Add(new ResultadoVista(nombre, EstadoVista.SinImpuestos));
                continue;
            }

            var nueva = ArmarConImpuestos(cnn, tx, nombre, env.Cuerpo, env.ColumnaPrecio);
            // The generated text is compared with the stored definition before anything is
            // written, so running this again over views already rebuilt reports YaEstaba and does
            // not reissue the DDL or refresh dependents.
            if (EnvolturaPrecioNeto.MismaDefinicion(definicion, nueva))
            {
                res.Add(new ResultadoVista(nombre, EstadoVista.YaEstaba));
                continue;
            }
            if (!aplicar)
            {
                res.Add(new ResultadoVista(nombre, EstadoVista.Pendiente));
                continue;
            }

            try
            {
                // The new definition runs through EXEC with a parameter so the whole CREATE/ALTER
                // text travels as one batch, which the view DDL requires, on the caller's
                // transaction when there is one.
                using (var cmd = new SqlCommand("EXEC(@s)", cnn, tx) { CommandTimeout = 60 })
                {
                    cmd.Parameters.AddWithValue("@s", nueva);
                    cmd.ExecuteNonQuery();
                }

                // Las vistas que dependen de esta guardan la expansión
                // anterior: se refresca cada una aparte.
                RefrescarDependientes(cnn, tx, nombre);

                res.Add(new ResultadoVista(nombre, EstadoVista.Rehecha));
            }
            catch (Exception ex)
            {
                res.Add(new ResultadoVista(nombre, EstadoVista.Error, ex.Message));
            }
        }
        return res;
    }

    private static string ArmarConImpuestos(
        SqlConnection cnn, SqlTransaction? tx, string nombre, string cuerpo, string columnaPrecio)
    {
        var (impSel, join) = PrecioNetoSqlHelper.CascadaSobre(
            cnn, "art", EnvolturaPrecioNeto.ExprPrecio(columnaPrecio), tx);
        return EnvolturaPrecioNeto.Armar(nombre, cuerpo, impSel, join);
    }

    private static void RefrescarDependientes(SqlConnection cnn, SqlTransaction? tx, string nombre)
    {
        // Sólo las vistas que dependen directamente de esta; un fallo al
        // refrescar una no corta las demás.
        var dependientes = new List<string>();
        // DISTINCT is needed because a view that references this one several times yields one
        // dependency row per reference. Only views are kept; procedures and functions that
        // reference it are not refreshed.
        using (var cmd = new SqlCommand(
            @"
SELECT DISTINCT OBJECT_SCHEMA_NAME(d.referencing_id) + '.' + OBJECT_NAME(d.referencing_id)
FROM sys.sql_expression_dependencies d
JOIN sys.views v ON v.object_id = d.referencing_id
WHERE d.referenced_id = OBJECT_ID(@v)", cnn, tx))
        {
            // OBJECT_ID needs the schema-qualified name, and the catalog query that produced the
            // names only reads the dbo schema, so the prefix always matches.
            cmd.Parameters.AddWithValue("@v", "dbo." + nombre);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                if (!dr.IsDBNull(0)) dependientes.Add(dr.GetString(0));
        }

        // Each dependent is refreshed in its own try; a view that no longer compiles is only
        // logged at Debug level and the parent view still counts as Rehecha.
        foreach (var dep in dependientes)
        {
            try
            {
                using var cmd = new SqlCommand("EXEC sys.sp_refreshview @v", cnn, tx);
                cmd.Parameters.AddWithValue("@v", dep);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VistasPrecioNeto:{nombre}] refrescar {dep}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Agrega la envoltura de <c>PrecioNeto</c> a las vistas de venta de la
    /// base que todavía no la tienen.
    /// </summary>
    /// <returns>
    /// Cuántas vistas se reescribieron.
    /// </returns>
    public static int AplicarATodas()
    {
        var qtd = 0;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AplicarATodas));
            var vistas = new List<string>();
            using (var cmd = new SqlCommand(
                // Vistas de venta: traen IdArticulo y un precio, y todavía
                // no tienen PrecioNeto.
                @"
SELECT v.name
FROM sys.views v
WHERE EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = v.object_id AND c.name = 'IdArticulo')
  AND EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = v.object_id
                AND c.name IN ('PrecioVenta','PrecioBase','Precio','PrecioUnitario'))
  AND NOT EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = v.object_id AND c.name = 'PrecioNeto')", cnn)
            { CommandTimeout = 60 })
            using (var dr = cmd.ExecuteReader())
                while (dr.Read()) vistas.Add(dr.GetString(0));

            foreach (var vista in vistas)
            {
                try
                {
                    // Each view is altered on the same connection without a transaction; a failure
                    // is logged and does not undo the views already rewritten, and qtd counts only
                    // the successes.
                    if (Alterar(cnn, vista)) qtd++;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[VistasPrecioNeto:{vista}] {ex.Message}");
                }
            }
        }
        catch (Exception ex) { AppLogger.Debug($"[VistasPrecioNeto] {ex.Message}"); }
        return qtd;
    }

    /// <summary>
    /// Aplica el envoltorio a una vista puntual.
    /// </summary>
    /// <param name="nombre">Nombre de la vista.</param>
    /// <returns><c>true</c> si pudo reescribirla.</returns>
    public static bool AplicarA(string nombre)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AplicarA));
            using (var cmd = new SqlCommand(
                @"
SELECT CASE WHEN OBJECT_ID(@v, 'V') IS NOT NULL
             AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(@v) AND name = 'IdArticulo')
             AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(@v) AND name = 'PrecioNeto')
            THEN 1 ELSE 0 END", cnn))
            {
                cmd.Parameters.AddWithValue("@v", "dbo." + nombre);
                // A null scalar counts as 0, so a missing view, or one without IdArticulo or with
                // PrecioNeto already present, returns false without touching anything.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) != 1) return false;
            }
            return Alterar(cnn, nombre);
        }
        catch (Exception ex) { AppLogger.Debug($"[VistasPrecioNeto:{nombre}] {ex.Message}"); return false; }
    }

    private static bool Alterar(SqlConnection cnn, string nombre)
    {
        string? definicion;
        using (var cmd = new SqlCommand("SELECT OBJECT_DEFINITION(OBJECT_ID(@n))", cnn))
        {
            cmd.Parameters.AddWithValue("@n", "dbo." + nombre);
            definicion = cmd.ExecuteScalar() as string;
        }
        if (string.IsNullOrWhiteSpace(definicion)) return false;

        var select = IndexOfPalabra(definicion, "SELECT");
        if (select < 0) return false;
        // Un "WITH" antes del SELECT son las opciones de la vista
        // (SCHEMABINDING, VIEW_METADATA) o una CTE. Con una CTE la definición
        // no se puede recortar: se salta.
        var with = IndexOfPalabra(definicion, "WITH");
        // A WITH before the SELECT is accepted only when the prefix names SCHEMABINDING or
        // VIEW_METADATA; anything else before the SELECT is treated as a CTE and the view is left
        // untouched. The check looks only at text up to the first whole-word SELECT, so a WITH
        // later in the body does not count.
        if (with >= 0 && with < select && !definicion[..select].ToUpperInvariant()
            .Contains("SCHEMABINDING") && !definicion[..select].ToUpperInvariant().Contains("VIEW_METADATA"))
            return false;

        // The body starts at the first whole-word SELECT, so the CREATE VIEW header and any view
        // options are dropped and the wrapper rebuilds them. A trailing semicolon is removed
        // because the body is nested inside the new definition.
        var cuerpo = definicion[select..].TrimEnd().TrimEnd(';');
        // Candidates are tried in this order and the first column the view exposes wins, so a view
        // with both PrecioVenta and Precio is wrapped over PrecioVenta.
        var exprVista = ResolverColVista(cnn, nombre, "PrecioVenta", "PrecioBase", "Precio", "PrecioUnitario");
        if (exprVista is null) return false;

        // When taxes are disabled the net price is built from the price column alone and no join
        // is added; otherwise the same tax cascade as RehacerEnvueltas is used, outside any
        // transaction.
        var nueva = PrecioNetoSqlHelper.ImpuestosHabilitados()
            ? ArmarConImpuestos(cnn, null, nombre, cuerpo, exprVista)
            : EnvolturaPrecioNeto.Armar(nombre, cuerpo,
                EnvolturaPrecioNeto.ExprNetoSinImpuestos(exprVista), null);

        using var cmd2 = new SqlCommand("EXEC(@s)", cnn) { CommandTimeout = 60 };
        cmd2.Parameters.AddWithValue("@s", nueva);
        cmd2.ExecuteNonQuery();
        return true;
    }

    /// <summary>Índice de una palabra completa (no substring de otra).</summary>
    private static int IndexOfPalabra(string texto, string palabra)
    {
        // The word is inserted into the pattern unescaped; it must contain only word characters
        // for the \b boundaries to mean whole-word matching. The match is the first one in the
        // text, including inside comments or string literals.
        var m = System.Text.RegularExpressions.Regex.Match(
            texto, @"\b" + palabra + @"\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Index : -1;
    }

    /// <summary>
    /// La columna de precio que expone la vista, entre las candidatas, o
    /// <c>null</c>.
    /// </summary>
    private static string? ResolverColVista(SqlConnection cnn, string vista, params string[] candidatos)
    {
        foreach (var c in candidatos)
        {
            using var cmd = new SqlCommand(
                "SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(@v) AND name = @c", cnn);
            cmd.Parameters.AddWithValue("@v", "dbo." + vista);
            cmd.Parameters.AddWithValue("@c", c);
            if (cmd.ExecuteScalar() is not null)
                return c;
        }
        return null;
    }
}

/// <summary>
/// Los datos de una vista: columnas personales, todas las columnas y los
/// renombres de encabezado por alias.
/// </summary>
public sealed record PaqueteVista(
    IReadOnlyDictionary<string, string> Personales,
    IReadOnlyDictionary<string, string> Todos,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Encabezados)
{
    /// <summary>Los renombres del encabezado de un alias, o null.</summary>
    public IReadOnlyDictionary<string, string>? EncabezadosDe(string clave)
        => Encabezados.TryGetValue(clave, out var e) ? e : null;

    /// <summary>Pares (índice, nombre) de la vista.</summary>
    public IReadOnlyList<(int Indice, string Nombre)> Vistas { get; init; } =
        Array.Empty<(int, string)>();

    /// <summary>Vacío.</summary>
    public static readonly PaqueteVista Vacio =
        new(new Dictionary<string, string>(StringComparer.Ordinal),
            new Dictionary<string, string>(StringComparer.Ordinal),
            new Dictionary<string, IReadOnlyDictionary<string, string>>(
                StringComparer.Ordinal));
}

/// <summary>
/// Una vista que no se pudo armar sobre la base; el mensaje dice qué hace
/// falta.
/// </summary>
public sealed class VistaRechazadaException : InvalidOperationException
{
    /// <summary>Crea la excepción con el motivo.</summary>
    public VistaRechazadaException(string motivo) : base(motivo)
    {
    }
}

/// <summary>
/// Una pantalla conocida: su clave, título, cantidad de columnas, cuántas se
/// renombraron y la última vez que se vio.
/// </summary>
public sealed record PantallaConocida(
    string Clave, string Titulo, int Columnas, int Renombradas, DateTime UltimaVez);
