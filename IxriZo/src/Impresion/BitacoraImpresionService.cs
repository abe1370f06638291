using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Cuántas veces se ha impreso cada documento. La marca de copia sale del número de copia, y
/// ese número sale de aquí.
/// </summary>
internal static class BitacoraImpresionService
{
    private const int TimeoutSegundos = 5;
    private const int MaxFolio = 60;
    private const int MaxImpresora = 150;

    // Veredicto del esquema, memorizado solo cuando la consulta tuvo respuesta. Si el SELECT no
    // tiene respuesta (red floja), la siguiente impresión vuelve a preguntar.
    private static bool? _esquema;
    private static readonly object _candado = new();

    // Se avisa fuerte una vez y el resto en Debug, para no inundar el log de cada impresión.
    private static bool _yaSeAviso;

    /// <summary>
    /// Veredicto real del esquema de la bitácora. Solo la pregunta directa (SondaEsquema) lo
    /// escribe; las consultas normales —Registrar, VecesImpreso— nunca cuentan un no, porque un
    /// no que nazca de una red lenta dejaría la bitácora apagada hasta reiniciar. Si esta misma
    /// consulta tropieza no se reintenta en línea: el reintento lo hace la siguiente llamada.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
    {
        lock (_candado)
        {
            // Checked under the lock so concurrent printings ask the database at most once per
            // answered probe.
            if (_esquema is bool memorizado)
                return memorizado ? ResultadoSonda.Si : ResultadoSonda.No;

            // Only a SinRespuesta result leaves the verdict unset; a clear yes or no is kept for
            // the life of the process, so a table created later is not seen until restart.
            var r = SondaEsquema.Preguntar("BitacoraImpresionService",
                "SELECT CASE WHEN OBJECT_ID(N'dbo.BitacoraImpresion', N'U') IS NULL THEN 0 ELSE 1 END",
                null, TimeoutSegundos);
            if (r.Estado != EstadoEsquema.SinRespuesta) _esquema = r.Disponible;
            return r;
        }
    }

    public static bool EsquemaDisponible() => SondearEsquema().Disponible;

    /// <summary>
    /// Anota una impresión y devuelve el número de copia. Con 0 no se sabe (no hay esquema o el
    /// INSERT falló) y el llamador tiene que asumir el caso más inútil: marcar COPIA.
    /// </summary>
    public static int Registrar(RegistroImpresion registro, string? impresora, int copias, bool esPrevia)
    {
        // An empty document id or a null record yields 0, which callers read as unknown and so
        // treat the printing as a copy.
        if (registro is null || string.IsNullOrWhiteSpace(registro.IdDocumento)) return 0;
        // Without the table nothing is written and the copy number is 0, the same as a failed
        // insert.
        if (!EsquemaDisponible()) return 0;

        try
        {
            // The folio is trimmed and cut to 60 characters; a blank folio becomes null, which
            // makes the copy number always 1 because nothing is counted.
            var folio = Recortar(registro.Folio, MaxFolio);

            using var cn = SqlConnectionFactory.OpenNew();
            // OUTPUT devuelve el número que se asignó. UPDLOCK/HOLDLOCK impide que dos impresiones
            // simultáneas del mismo documento lean el mismo conteo.
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.BitacoraImpresion
    (IdDocumento, Folio, NumeroCopia, Copias, EsPrevia, Fecha, IdUsuario, IdTienda, IdCaja, Impresora)
OUTPUT INSERTED.NumeroCopia
SELECT @doc, @folio,
       CASE WHEN @folio IS NULL THEN 1
            ELSE 1 + (SELECT COUNT(*)
                        FROM dbo.BitacoraImpresion WITH (UPDLOCK, HOLDLOCK)
                       WHERE IdDocumento = @doc AND Folio = @folio) END,
       @copias, @previa, @fecha, @usuario, @tienda, @caja, @impresora;", cn);

            cmd.CommandTimeout = TimeoutSegundos;
            // The id is trimmed here and in VecesImpreso alike, so both count against the same
            // stored value.
            cmd.Parameters.Add("@doc", SqlDbType.VarChar, 30).Value = registro.IdDocumento.Trim();
            cmd.Parameters.Add("@folio", SqlDbType.NVarChar, MaxFolio).Value = (object?)folio ?? DBNull.Value;
            // A negative copy count is stored as 0 rather than rejected.
            cmd.Parameters.AddWithValue("@copias", copias < 0 ? 0 : copias);
            cmd.Parameters.AddWithValue("@previa", esPrevia);
            cmd.Parameters.AddWithValue("@fecha", HorarioSistema.Ahora());
            // Ids of zero or less, or missing, are stored as NULL through Valor.
            cmd.Parameters.AddWithValue("@usuario", Valor(Program.UsuarioActual?.IdUsuario));
            cmd.Parameters.AddWithValue("@tienda", Valor(Program.IdTienda));
            cmd.Parameters.AddWithValue("@caja", Valor(Program.IdCaja));
            cmd.Parameters.Add("@impresora", SqlDbType.NVarChar, MaxImpresora).Value =
                (object?)Recortar(impresora, MaxImpresora) ?? DBNull.Value;

            var r = cmd.ExecuteScalar();
            // No row back, or a NULL, maps to 0 so the caller falls into the copy case.
            return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
        }
        catch (Exception ex)
        {
            // Si el INSERT revienta, el documento ya salió por la impresora: lo que se pierde es el
            // rastro, no la impresión. Pero hay que decir por qué.
            if (!_yaSeAviso)
            {
                // The flag is not under the lock, so two simultaneous first failures may both log
                // at error level.
                _yaSeAviso = true;
                AppLogger.Error("[BitacoraImpresion] no se pudo registrar la impresión de " +
                    $"{registro.IdDocumento}/{registro.Folio}. El documento SÍ se imprimió; lo que se " +
                    "pierde es el rastro de auditoría. Los siguientes fallos van en Debug.", ex);
            }
            else
            {
                AppLogger.Debug($"[BitacoraImpresion] no se registró {registro.IdDocumento}/{registro.Folio}: " +
                    ex.Message);
            }
            return 0;
        }
    }

    public static int VecesImpreso(string idDocumento, string folio)
        => VecesImpreso(idDocumento, folio, null, false);

    /// <summary>
    /// Cuántas veces se ha impreso este documento, contando los renglones de la bitácora. Se puede
    /// acotar a lo impreso en papel (sin vistas previas) y a lo impreso desde una fecha.
    /// </summary>
    public static int VecesImpreso(string idDocumento, string folio, DateTime? desde, bool soloPapel)
    {
        // A blank folio counts as never printed, unlike Registrar, which still records it.
        if (string.IsNullOrWhiteSpace(idDocumento) || string.IsNullOrWhiteSpace(folio)) return 0;

        if (!EsquemaDisponible()) return 0;

        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.BitacoraImpresion WHERE IdDocumento = @doc AND Folio = @folio" +
                (soloPapel ? " AND EsPrevia = 0" : "") +
                (desde.HasValue ? " AND Fecha >= @desde" : ""), cn)
            { CommandTimeout = TimeoutSegundos };

            cmd.Parameters.Add("@doc", SqlDbType.VarChar, 30).Value = idDocumento.Trim();
            // Same trimming and 60-character cut as Registrar, so a long folio matches the row
            // written for it.
            cmd.Parameters.Add("@folio", SqlDbType.NVarChar, MaxFolio).Value = (object?)Recortar(folio, MaxFolio) ?? DBNull.Value;
            // Only added when filtering by date, matching the clause appended to the text above.
            if (desde.HasValue) cmd.Parameters.Add("@desde", SqlDbType.DateTime).Value = desde.Value;

            // Any failure, including a missing table or timeout, reads as zero printings.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[BitacoraImpresion] VecesImpreso: " + ex.Message);
            return 0;
        }
    }

    private static object Valor(int? id) => id is > 0 ? (object)id.Value : DBNull.Value;

    private static string? Recortar(string? texto, int max)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        texto = texto.Trim();
        // Example: with max 60, a trimmed 75-character folio keeps its first 60 characters.
        return texto.Length > max ? texto[..max] : texto;
    }
}
