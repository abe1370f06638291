using IxriZo.Core.Articulos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace IxriZo.Articulos;

// Servicio de equivalentes. La primera vez que se usa, detecta las columnas de la tabla de
// equivalentes a partir de los nombres candidatos. Después resuelve un código leído en una línea
// de caja con una consulta en SQL. Si no hay tabla, degrada limpio: devuelve null y el llamador
// sigue con el comportamiento actual.

/// <summary>Equivalente resuelto: el artículo al que apunta el código de barras alterno.</summary>
public sealed class ResolucionEquivalente
{
    public int IdArticulo { get; set; }
    public decimal Factor { get; set; } = 1m;
    public string Clave { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Codigo { get; set; } = "";
    public bool Activo { get; set; } = true;

    /// <summary>Texto listo para mostrar si el código está DESACTIVADO; vacío si puede venderse.</summary>
    public string AvisoDesactivado(bool conCamino = true)
        => Activo ? "" : CodigoEquivalente.AvisoDesactivado(Codigo, Clave, Nombre, conCamino);
}

public static class EquivalentesService
{
    private static readonly object _lock = new();
    private static ColumnasEquivalente? _cols;
    private static bool _colsResueltas;

    /// <summary>
    /// Resuelve primero el código leído. Si no da un equivalente activo y hay un código alterno
    /// distinto, prueba también el alterno y se queda con el que esté activo.
    /// </summary>
    public static ResolucionEquivalente? BuscarPorCodigo(string codigo, string? alterno = null)
    {
        // The scanned code always wins when it resolves to an active equivalent; the alternate is
        // only tried otherwise.
        var res = Buscar(codigo);

        // A blank alternate, or one equal to the scanned code after trimming (ordinal,
        // case-sensitive), adds nothing, so the first result stands even if null or deactivated.
        if (res?.Activo == true || string.IsNullOrWhiteSpace(alterno)
            || string.Equals(alterno.Trim(), (codigo ?? "").Trim(), StringComparison.Ordinal))
            return res;

        var alt = Buscar(alterno);
        // An active alternate is preferred; a deactivated alternate is returned only when the
        // scanned code found nothing, so a deactivated hit on the scanned code beats one on the
        // alternate.
        if (alt?.Activo == true || res == null) return alt;
        return res;
    }

    private static ResolucionEquivalente? Buscar(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        var c = Columnas();
        // Null here means no table, or no answer yet from the schema probe.
        if (c == null) return null;   // sin tabla o sin respuesta: el llamador degrada al comportamiento actual

        try
        {
            // Conexión NUEVA a propósito, no la de sesión.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(CodigoEquivalente.Buscar(c), cnn);
            cmd.Parameters.AddWithValue("@c", codigo.Trim());

            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;

            // A missing factor counts as 1, and zero or negative is forced to 1 below, so callers
            // never multiply by 0 or a negative.
            var factor = rd["Factor"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["Factor"]);
            // A null flag counts as active; any value other than 1 counts as deactivated.
            var esActivo = rd["EsActivo"] == DBNull.Value || Convert.ToInt32(rd["EsActivo"]) == 1;

            return new ResolucionEquivalente
            {
                IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
                Factor = factor <= 0 ? 1m : factor,
                Clave = rd["Clave"]?.ToString() ?? "",
                Nombre = rd["Nombre"]?.ToString() ?? "",
                Codigo = codigo.Trim(),
                Activo = CodigoEquivalente.Clasificar(true, esActivo) == EstadoEquivalente.Resuelve,
            };
        }
        catch (Exception ex)
        {
            // Any failure becomes null, the same as "not found", so a sale is never blocked by
            // this lookup.
            AppLogger.Debug("[EquivalentesService.BuscarPorCodigo] " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Artículo al que pertenece un código equivalente. Si se indica idExcluir, ese artículo
    /// (el dueño del código canónico) queda fuera de la búsqueda.
    /// </summary>
    public static (int IdArticulo, string Clave, string Nombre)? CodigoEquivalenteDeOtro(string? codigo, int? idExcluir)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        var c = Columnas();
        if (c == null) return null;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // The query text depends on whether the exclusion applies, so @x is added only in that
            // case to keep parameters and SQL in step.
            using var cmd = new SqlCommand(CodigoEquivalente.DeOtro(c, idExcluir != null), cnn);
            cmd.Parameters.AddWithValue("@c", codigo.Trim());
            if (idExcluir != null) cmd.Parameters.AddWithValue("@x", idExcluir.Value);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            return (Convert.ToInt32(rd["IdArticulo"]),
                rd["Clave"]?.ToString() ?? "", rd["Nombre"]?.ToString() ?? "");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[EquivalentesService.CodigoEquivalenteDeOtro] " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sondea el esquema por su propia vía (SondaEsquema). Si ya hay un veredicto firme, lo devuelve
    /// sin volver a consultar. Sin tabla, el resultado es No.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
    {
        lock (_lock)
        {
            // Once a firm verdict is stored, the schema is never probed again until the process
            // restarts.
            if (_colsResueltas)
                return _cols != null ? ResultadoSonda.Si : ResultadoSonda.No;

            ColumnasEquivalente? halladas = null;
            var r = SondaEsquema.Preguntar("EquivalentesService",
                cnn => (halladas = Detectar(cnn)) != null);

            // Solo queda fijada una sonda con respuesta FIRME. Una SinRespuesta se reintenta en el
            // siguiente uso.
            if (r.Estado != EstadoEsquema.SinRespuesta)
            {
                // halladas is set inside the probe callback; if the callback never ran, a firm
                // answer stores null and the table is treated as absent.
                _cols = halladas;
                _colsResueltas = true;
            }
            return r;
        }
    }

    /// <summary>Columnas detectadas, si la sonda del esquema (SondearEsquema) dice que están
    /// disponibles; si no, null. Sin tabla → null.</summary>
    private static ColumnasEquivalente? Columnas()
    {
        // Probing goes first and takes the lock itself; reading _cols under the lock again sees
        // the value it stored.
        if (!SondearEsquema().Disponible) return null;
        lock (_lock) return _cols;
    }

    internal static ColumnasEquivalente? Detectar(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // Tables are tried in candidate order and the first one with both an article and a code
        // column wins; a table lacking either is skipped.
        foreach (var tabla in CodigoEquivalente.Tablas)
        {
            var t = tabla;
            if (!Existe(cnn, tx, CodigoEquivalente.SondaTabla(t)))
                continue;

            var articulo = PrimeraCol(cnn, tx, t, CodigoEquivalente.CandidatosArticulo);
            var codigo = PrimeraCol(cnn, tx, t, CodigoEquivalente.CandidatosCodigo);
            if (articulo == null || codigo == null) continue;

            var factor = PrimeraCol(cnn, tx, t, CodigoEquivalente.CandidatosFactor);
            // Factor and active columns are optional; null means the query falls back to defaults
            // for them.
            string? activo = null;
            foreach (var cand in CodigoEquivalente.CandidatosActivo)
                if (Existe(cnn, tx, CodigoEquivalente.SondaColumnaActivo(t, cand)))
                { activo = cand; break; }

            return new ColumnasEquivalente(t, articulo, codigo, factor, activo);
        }
        return null;
    }

    private static string? PrimeraCol(SqlConnection cnn, SqlTransaction? tx, string tabla, string[] candidatos)
    {
        foreach (var c in candidatos)
            if (Existe(cnn, tx, CodigoEquivalente.SondaColumna(tabla, c))) return c;
        return null;
    }

    private static bool Existe(SqlConnection cnn, SqlTransaction? tx, string sql)
    {
        using var cmd = new SqlCommand(sql, cnn, tx);
        // A null scalar counts as 0, so only an explicit 1 means the object exists.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
