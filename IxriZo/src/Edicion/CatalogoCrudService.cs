using System.Data;
using IxriZo.Core.Catalogos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Edicion;

/// <summary>
/// CRUD mínimo sobre la tabla descubierta (<see cref="CatalogoEsquema"/>).
/// id = INT (PK del esquema). Las operaciones devuelven <c>null</c>/<c>false</c> cuando el motor o
/// la capa de datos fallan; cada operación abre su propia conexión y la captura es acotada.
/// </summary>
public sealed class CatalogoCrudService
{
    /// <summary>
    /// Always non-null; the constructor throws on a null schema, so every method can read it
    /// without a check.
    /// </summary>
    public CatalogoEsquema Esquema { get; }
    /// <summary>
    /// Replaced as a whole list on each reload and never mutated in place, so a reader holding the
    /// old list sees a consistent snapshot.
    /// </summary>
    public IReadOnlyList<int> Ids { get; private set; } = Array.Empty<int>();

    /// <summary>Último motivo legible de una falla (mensaje corto para mostrar al operador).</summary>
    public string? UltimoError { get; private set; }

    /// <summary>Última excepción completa (para el reporte técnico).</summary>
    public Exception? UltimaExcepcion { get; private set; }

    public CatalogoCrudService(CatalogoEsquema esquema)
    {
        Esquema = esquema ?? throw new ArgumentNullException(nameof(esquema));
        // Loaded eagerly so Anterior/Siguiente work right away; a failed load leaves Ids empty
        // instead of throwing out of the constructor.
        RecargarIds();
    }

    /// <summary>Recalcula la lista de ids respetando el ORDER BY derivado del esquema.</summary>
    public void RecargarIds()
    {
        List<int> list = new();
        try
        {
            string order = Esquema.ColumnaDescriptiva;
            // When the descriptive column is the key itself, ordering by it twice would be
            // redundant; otherwise the key breaks ties between equal descriptions so the order
            // stays stable between reloads.
            string ordenar = order.Equals(Esquema.Pk, StringComparison.OrdinalIgnoreCase)
                ? $"[{Esquema.Pk}]"
                : $"[{order}], [{Esquema.Pk}]";
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(RecargarIds), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new($"SELECT [{Esquema.Pk}] FROM [dbo].[{Esquema.Tabla}] ORDER BY {ordenar}", conn);
            using SqlDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // NULL keys are skipped so Convert.ToInt32 never sees DBNull.
                if (rd[0] != DBNull.Value)
                    list.Add(Convert.ToInt32(rd[0]));
            }
        }
        catch (Exception ex)
        {
            // A failed read is only logged: the list ends up empty or partial, and navigation then
            // returns null instead of reporting an error.
            AppLogger.Debug($"[CatalogoCrudService] ids de {Esquema.Tabla}: {ex.Message}");
        }
        // Assigned after the try so a failure still replaces the previous list with whatever was
        // read.
        Ids = list;
    }

    /// <summary>Anterior al id indicado; con <c>null</c> devuelve el último (alta→último). null si no hay.</summary>
    public int? Anterior(int? idActual)
    {
        if (Ids.Count == 0) return null;
        // With no current id (an add in progress), "previous" means the last record in the order.
        if (idActual is null) return Ids[^1];
        int idx = IndiceDe(idActual.Value);
        // An id missing from the list (deleted elsewhere, or added after the last reload) falls
        // back to the last record instead of getting stuck.
        if (idx < 0) return Ids[^1];
        // At the first record there is nothing before it, so null tells the caller to disable
        // going back.
        return idx > 0 ? Ids[idx - 1] : null;
    }

    /// <summary>Siguiente al id indicado; con <c>null</c> devuelve el primero. null si no hay.</summary>
    public int? Siguiente(int? idActual)
    {
        if (Ids.Count == 0) return null;
        if (idActual is null) return Ids[0];
        int idx = IndiceDe(idActual.Value);
        // As in Anterior, an unknown id restarts at the first record.
        if (idx < 0) return Ids[0];
        return idx < Ids.Count - 1 ? Ids[idx + 1] : null;
    }

    /// <summary>Posición del id dentro de la lista (1-based), o 0 si no está.</summary>
    public int Posicion(int? idActual) => idActual is null ? 0 : IndiceDe(idActual.Value) + 1;

    /// <summary>Tabla (Id, Descripcion) ordenada según el ORDER BY del esquema — para catálogos cortos.</summary>
    public DataTable ListaDescriptiva()
    {
        DataTable tabla = new();
        try
        {
            string order = Esquema.ColumnaDescriptiva;
            string ordenar = order.Equals(Esquema.Pk, StringComparison.OrdinalIgnoreCase)
                ? $"[{Esquema.Pk}]"
                : $"[{order}], [{Esquema.Pk}]";
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(ListaDescriptiva), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new(
                $"SELECT [{Esquema.Pk}] AS Id, CAST([{order}] AS NVARCHAR(300)) AS Descripcion " +
                $"FROM [dbo].[{Esquema.Tabla}] ORDER BY {ordenar}", conn);
            using SqlDataAdapter da = new(cmd);
            // On failure the table comes back empty, or with whatever had been filled, and is
            // never null.
            da.Fill(tabla);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogoCrudService] lista de {Esquema.Tabla}: {ex.Message}");
        }
        return tabla;
    }

    /// <summary>
    /// Linear search; the list is rebuilt from the table on each reload, so the lookup stays
    /// proportional to the catalog size.
    /// </summary>
    private int IndiceDe(int id)
    {
        for (int i = 0; i < Ids.Count; i++)
        {
            if (Ids[i] == id)
                return i;
        }
        return -1;
    }

    /// <summary>Lee la fila del registro por id; null si no existe.</summary>
    public DataRow? Leer(int id)
    {
        UltimoError = null;
        UltimaExcepcion = null;
        try
        {
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(Leer), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new($"SELECT * FROM [dbo].[{Esquema.Tabla}] WHERE [{Esquema.Pk}] = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            DataTable tabla = new();
            using SqlDataAdapter da = new(cmd);
            da.Fill(tabla);
            return tabla.Rows.Count > 0 ? tabla.Rows[0] : null;
        }
        catch (Exception ex)
        {
            // Leer fills in the exception; a missing row returns null with UltimaExcepcion still
            // null, and that is how callers tell "not found" apart from "failed".
            UltimoError = ex.Message;
            UltimaExcepcion = ex;
            AppLogger.Debug($"[CatalogoCrudService] leer {Esquema.Tabla}#{id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Guarda capturables editables en base al esquema. Devuelve el id del registro o null si falla.
    /// </summary>
    public int? Guardar(int? id, IReadOnlyList<CatalogoCampo> campos)
    {
        UltimoError = null;
        UltimaExcepcion = null;
        try
        {
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(Guardar), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new() { Connection = conn };
            List<string> asignaciones = new();
            int i = 0;
            foreach (CatalogoCampo campo in campos)
            {
                // Parameters are numbered in the same order as the fields, so the INSERT column
                // list built later from the same sequence lines up one to one with @p0, @p1, ...
                string nombre = "@p" + i++;
                // On insert each entry is just the parameter name for VALUES; on update it becomes
                // a "column = parameter" assignment.
                asignaciones.Add(id is null
                    ? nombre
                    : $"[{campo.Columna.Nombre}] = {nombre}");
                SqlParameter prm = cmd.Parameters.Add(nombre, campo.TipoParametro());
                // A length of 0 leaves Size unset so the provider derives it from the value.
                if (campo.Columna.Longitud != 0)
                    prm.Size = campo.Columna.Longitud;
                prm.Value = campo.Valor();
            }

            // Checked after the loop so an empty field list never produces "SET " or "() VALUES
            // ()" SQL.
            if (asignaciones.Count == 0)
            {
                UltimoError = "La tabla no tiene columnas capturables.";
                return null;
            }

            if (id is not null)
            {
                // @id is added after the @pN parameters, so it never clashes with their numbering.
                cmd.Parameters.AddWithValue("@id", id.Value);
                cmd.CommandText =
                    $"UPDATE [dbo].[{Esquema.Tabla}] SET {string.Join(", ", asignaciones)} WHERE [{Esquema.Pk}] = @id";
                cmd.ExecuteNonQuery();
                return id.Value;
            }

            string columnas = string.Join(", ", campos.Select(c => $"[{c.Columna.Nombre}]"));
            cmd.CommandText =
                $"INSERT INTO [dbo].[{Esquema.Tabla}] ({columnas}) VALUES ({string.Join(", ", asignaciones)});" +
                $"SELECT CAST(SCOPE_IDENTITY() AS INT);";
            object? nuevo = cmd.ExecuteScalar();
            // A table without an identity column returns NULL here and the method reports null,
            // the same as a failure.
            return nuevo is null || nuevo is DBNull ? null : Convert.ToInt32(nuevo);
        }
        catch (SqlException ex)
        {
            UltimoError = MensajeLegible(ex);
            // Only errors outside EsLegible keep the exception; the form uses a non-null
            // UltimaExcepcion to choose the technical report over a plain message.
            if (!EsLegible(ex)) // Infra/permisos → reporte técnico; errores de datos → mensaje propio
                UltimaExcepcion = ex;
            AppLogger.Debug("[CatalogoCrudService] guardar " + Esquema.Tabla + ": " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            UltimoError = ex.Message;
            // Exceptions that are not SqlException carry no translatable number, so they always go
            // to the technical report.
            UltimaExcepcion = ex;
            return null;
        }
    }

    /// <summary>Verifica el uso del registro ANTES de borrar.</summary>
    public BorradoCatalogoPlan.Resultado VerificarBorrado(int id) =>
        CatalogoUsoService.Verificar(Esquema, id, DescripcionDe(id));

    /// <summary>
    /// Elimina verificando el uso primero. La FK sigue siendo el respaldo final. El
    /// <paramref name="veredicto"/> puede venir ya calculado por la vista (el aviso previo y el
    /// rechazo al borrar no se pueden contradecir); si no, se calcula aquí.
    /// </summary>
    public bool Eliminar(int id, BorradoCatalogoPlan.Resultado? veredicto = null)
    {
        UltimoError = null;
        UltimaExcepcion = null;
        // A verdict passed in by the view is reused so the warning the operator saw and the
        // refusal here come from the same check.
        BorradoCatalogoPlan.Resultado uso = veredicto ?? VerificarBorrado(id);
        if (!uso.PuedeBorrar)
        {
            // The alternative, when present, goes after a blank line below the reason in the same
            // message.
            UltimoError = string.IsNullOrWhiteSpace(uso.Alternativa)
                ? uso.Motivo
                : uso.Motivo + "\n\n" + uso.Alternativa;
            return false;
        }
        try
        {
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(Eliminar), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new($"DELETE FROM [dbo].[{Esquema.Tabla}] WHERE [{Esquema.Pk}] = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // Ids is reloaded only after a successful delete so navigation no longer points to the
            // removed id.
            RecargarIds();
            return true;
        }
        catch (SqlException ex) when (EsLegible(ex))
        {
            // No se pudo borrar (FK → está en uso): mensaje legible, sin reporte técnico.
            UltimoError = MensajeLegible(ex);
            AppLogger.Debug($"[CatalogoCrudService] eliminar {Esquema.Tabla}#{id}: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            UltimoError = ex.Message;
            UltimaExcepcion = ex;
            AppLogger.Debug($"[CatalogoCrudService] eliminar {Esquema.Tabla}#{id}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Baja segura para catálogos referenciados por movimientos: pone <c>Activo = 0</c> en
    /// vez de borrar. Solo aplica a tablas con columna Activo (BIT); el llamador decide el mensaje si
    /// el catálogo no la tiene.
    /// </summary>
    public bool Desactivar(int id)
    {
        UltimoError = null;
        UltimaExcepcion = null;
        // A column named Activo that is not BIT does not count, because the UPDATE writes 0 into
        // it.
        bool tieneActivo = Esquema.Columnas.Any(c =>
            c.Nombre.Equals("Activo", StringComparison.OrdinalIgnoreCase) && c.EsBit);
        if (!tieneActivo)
        {
            UltimoError = "Este catálogo no tiene casilla «Activo», así que no se puede dar de baja sin borrar.";
            return false;
        }
        try
        {
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(Desactivar), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new($"UPDATE [dbo].[{Esquema.Tabla}] SET [Activo] = 0 WHERE [{Esquema.Pk}] = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // Returns true even if no row matched the id; the number of affected rows is not
            // checked.
            return true;
        }
        catch (SqlException ex)
        {
            UltimoError = MensajeLegible(ex);
            if (!EsLegible(ex)) // Infra/permisos → reporte técnico; errores de datos → mensaje propio
                UltimaExcepcion = ex;
            AppLogger.Debug($"[CatalogoCrudService] desactivar {Esquema.Tabla}#{id}: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            UltimoError = ex.Message;
            UltimaExcepcion = ex;
            AppLogger.Debug($"[CatalogoCrudService] desactivar {Esquema.Tabla}#{id}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Descripción del registro para el mensaje; no afecta al borrado si falla.</summary>
    private string? DescripcionDe(int id)
    {
        try
        {
            string order = Esquema.ColumnaDescriptiva;
            // When the descriptive column is the key, the description would only repeat the id, so
            // none is returned.
            if (order.Equals(Esquema.Pk, StringComparison.OrdinalIgnoreCase))
                return null;
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(DescripcionDe), "Edicion/CatalogoCrudService.cs");
            using SqlCommand cmd = new($"SELECT [{order}] FROM [dbo].[{Esquema.Tabla}] WHERE [{Esquema.Pk}] = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteScalar()?.ToString();
        }
        catch
        {
            // Any failure gives null; the description is only decoration for the delete message.
            return null;
        }
    }

    /// <summary>
    /// Errores que SÍ se muestran al operador (UNIQUE/duplicado, FK por uso, dato demasiado largo, NOT
    /// NULL). Cualquier otro SqlException (infra/permisos) conserva el reporte técnico.
    /// </summary>
    private static bool EsLegible(SqlException ex) => ex.Number is
        2601 or 2627 or 2628 or 547 or 515 or 8152;

    /// <summary>
    /// Numbers not listed fall back to the raw server message; EsLegible decides separately whether
    /// a technical report is attached.
    /// </summary>
    private static string MensajeLegible(SqlException ex) => ex.Number switch
    {
        2601 or 2627 => "Ya existe otro registro con esa clave o nombre.",
        547 => "El registro está en uso por otros movimientos.",
        2628 or 8152 => "Un dato es más largo de lo que acepta su campo.",
        515 => "Falta capturar un dato obligatorio.",
        _ => ex.Message,
    };
}
