using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Franquicias;
using IxriZo.Franquicias;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IxriZo.Precios;

/// <summary>
/// Acceso al alcance de las promociones: el UsuarioPromociones de la sesión
/// en curso y la lectura y escritura de las tablas de alcance por tiendas, almacenes y niveles de precio.
///
/// En una base anterior a las migraciones el escribir exige que la tabla exista cuando el documento
/// está restringido; sin restricción se guarda como aplicable a toda la cadena.
/// </summary>
public static class AlcancePromocionesRepo
{
    /// <summary>El usuario con el que esta sesion abre las promociones, tal cual ya lo resuelve la
    /// autorizacion de informes: el de tienda restringida con sus tiendas y almacenes, o el que no esta
    /// limitado por nada.
    /// </summary>
    public static UsuarioPromociones UsuarioActual()
    {
        FranquiciaReportGuard.Alcance a = FranquiciaReportGuard.AlcanceTiendas();
        if (!a.Restringido)
        {
            return UsuarioPromociones.SinRestriccion;
        }
        var (_, almacenes) = FranquiciaReportGuard.AlcanceAlmacenes();
        return new UsuarioPromociones(true, a.Tiendas, almacenes, a.SinLectura);
    }

    /// <summary>Si existe la tabla indicada en el esquema dbo.</summary>
    internal static bool TablaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla)
    {
        // OBJECT_ID with type 'U' only matches user tables, so a view or procedure with the same
        // name counts as missing.
        using var q = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        // The name is passed as a parameter and always qualified with dbo, so tables in other
        // schemas are never found.
        q.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>El identificador entre corchetes, seguro para meter el nombre en el texto del SQL.</summary>
    private static string QN(string ident) => "[" + (ident ?? string.Empty).Replace("]", "]]") + "]";

    /// <summary>Lee el alcance guardado de un documento. Sin detalle y sin almacen significa
    /// que se usa en toda la cadena.</summary>
    public static (List<int> Tiendas, List<int> Almacenes) Leer(SqlConnection cnn,
        SqlTransaction? tx, TablaAlcance t, int id, bool bloquear = false)
    {
        var tiendas = new List<int>();
        var almacenes = new List<int>();
        // A missing table or a non-positive id reads as no detail rows, which callers treat as the
        // whole chain.
        if (id <= 0 || !TablaExiste(cnn, tx, t.Alcance))
        {
            return (tiendas, almacenes);
        }
        // Tables with no store-warehouse column still return a second column, always null, so the
        // reader below has one shape.
        string col = t.ColAlmacen == null ? "CAST(NULL AS INT)" : QN(t.ColAlmacen);
        // With UPDLOCK and HOLDLOCK the rows read, and the range they cover, stay locked until the
        // transaction ends, so another save can't change the scope between the check and the
        // write.
        string hint = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : "";
        using var q = new SqlCommand($"SELECT IdTienda, {col} AS IdAlmacen " +
                                     $"FROM dbo.{QN(t.Alcance)}{hint} WHERE " +
                                     $"{QN(t.ColId)} = @Id", cnn, tx);
        q.Parameters.AddWithValue("@Id", id);
        using var rd = q.ExecuteReader();
        while (rd.Read())
        {
            // A row may carry a store or a warehouse; each non-null value goes to its own list, so
            // one row can add to both.
            if (!rd.IsDBNull(0))
            {
                tiendas.Add(Convert.ToInt32(rd.GetValue(0)));
            }
            if (!rd.IsDBNull(1))
            {
                almacenes.Add(Convert.ToInt32(rd.GetValue(1)));
            }
        }
        return (tiendas, almacenes);
    }

    /// <summary>Alcance directo. SOLO lectura para presentar.</summary>
    public static (List<int> Tiendas, List<int> Almacenes) Leer(TablaAlcance t, int id)
    {
        using SqlConnection cnn = SqlConnectionFactory.OpenNew();
        return Leer(cnn, null, t, id);
    }

    /// <summary>
    /// Reemplaza el alcance de un documento.
    /// El caller ya debe haber verificado <see cref="ExigirPuedeGuardar"/> dentro de la transaccion.
    /// </summary>
    public static void Escribir(SqlConnection cnn, SqlTransaction? tx, TablaAlcance t, int id,
        IEnumerable<int>? tiendas, IEnumerable<int>? almacenes = null)
    {
        // Ids of zero or less are dropped and duplicates removed, so [3, 0, 3, -1] writes only
        // store 3.
        List<int> ts = (tiendas ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        List<int> als = (almacenes ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        // This is checked before anything is deleted, so a rejected call leaves the stored scope
        // unchanged.
        if (als.Count > 0 && t.ColAlmacen == null)
        {
            throw new InvalidOperationException("Este documento solo se limita por tiendas, no por almacenes.");
        }
        // Without the table, an empty choice is stored implicitly as the whole chain; any real
        // limit must fail, or it would silently widen to every store.
        if (!TablaExiste(cnn, tx, t.Alcance))
        {
            // Base anterior sin las migraciones: se guarda solo si lo que se escogio es lo de siempre,
            // la cadena entera.
            if (ts.Count == 0 && als.Count == 0)
            {
                return;
            }
            throw new InvalidOperationException(
                "Esta base de datos todavía no puede limitar este documento a ciertas tiendas o almacenes, " +
                "así que aplicaría en toda la cadena: no se guardó. Aplique las migraciones " +
                "(Administración → Verificar tablas) y vuelva a intentarlo.");
        }
        // The old scope is deleted before the new one is inserted. With no transaction, a failed
        // insert leaves the document with fewer rows, and possibly chain-wide.
        using (var del = new SqlCommand($"DELETE FROM dbo.{QN(t.Alcance)} WHERE {QN(t.ColId)} = @Id",
                                        cnn, tx))
        {
            del.Parameters.AddWithValue("@Id", id);
            del.ExecuteNonQuery();
        }
        foreach (int idTienda in ts)
        {
            using var ins = new SqlCommand(
                $"INSERT INTO dbo.{QN(t.Alcance)} ({QN(t.ColId)}, IdTienda) VALUES (@Id, @V)", cnn, tx);
            ins.Parameters.AddWithValue("@Id", id);
            ins.Parameters.AddWithValue("@V", idTienda);
            ins.ExecuteNonQuery();
        }
        // Warehouses go in separate rows from stores, with IdTienda left unset, so each row holds
        // one kind of limit.
        foreach (int idAlmacen in als)
        {
            using var ins = new SqlCommand(
                $"INSERT INTO dbo.{QN(t.Alcance)} ({QN(t.ColId)}, {QN(t.ColAlmacen!)}) VALUES (@Id, @V)",
                cnn, tx);
            ins.Parameters.AddWithValue("@Id", id);
            ins.Parameters.AddWithValue("@V", idAlmacen);
            ins.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reemplaza los niveles de precio a los que aplica un documento. Va por
    /// separado del alcance de tiendas. Vacio = todos los niveles. El caller verifica
    /// <see cref="ExigirPuedeGuardar"/> dentro de la transaccion.
    /// </summary>
    public static void EscribirNiveles(SqlConnection cnn, SqlTransaction? tx, string tabla,
        string colId, int id, IEnumerable<int>? niveles)
    {
        // Levels are cleaned like stores: [2, 2, 0] writes only level 2, and an empty result means
        // every level.
        List<int> ns = (niveles ?? Enumerable.Empty<int>()).Where(n => n > 0).Distinct().ToList();
        if (!TablaExiste(cnn, tx, tabla))
        {
            // Base anterior sin las migraciones: se guarda solo si no eligieron ninguno (todos los niveles).
            if (ns.Count == 0)
            {
                return;
            }
            throw new InvalidOperationException(
                "Esta base de datos todavía no puede limitar este documento a ciertos niveles de precio, así que aplicaría en " +
                "todos: no se guardó. Aplique las migraciones (Administración → Verificar tablas) y vuelva a intentarlo.");
        }
        using (var del = new SqlCommand($"DELETE FROM dbo.{QN(tabla)} WHERE {QN(colId)} = @Id", cnn, tx))
        {
            del.Parameters.AddWithValue("@Id", id);
            del.ExecuteNonQuery();
        }
        foreach (int nivel in ns)
        {
            using var ins = new SqlCommand(
                $"INSERT INTO dbo.{QN(tabla)} ({QN(colId)}, NivelPrecio) VALUES (@Id, @V)", cnn, tx);
            ins.Parameters.AddWithValue("@Id", id);
            ins.Parameters.AddWithValue("@V", nivel);
            ins.ExecuteNonQuery();
        }
    }

    // ---------------- Verificación al guardar ----------------

    /// <summary>
    /// Verifica, dentro de la transacción del guardado, que este usuario puede tocar el registro y que su
    /// alcance final es admisible. Cubre el alta (registro nuevo) y la modificación.
    /// </summary>
    public static void ExigirPuedeGuardar(SqlConnection cnn, SqlTransaction? tx, TablaAlcance t, int? id,
        UsuarioPromociones usuario, TextoPromocion texto,
        IEnumerable<int>? tiendasNuevas, IEnumerable<int>? almacenesNuevos = null)
    {
        // An existing id is checked against its stored scope; a null, zero or negative id is taken
        // as a new record.
        if (id is int i && i > 0)
        {
            ExigirPuedeCambiar(cnn, tx, t, i, usuario, texto);
        }
        else if (AlcancePromocion.MotivoParaCrear(usuario, texto) is string mc)
        {
            throw new PromocionNegadaException(mc);
        }

        // This runs for both new and existing records, so a user allowed to touch a record still
        // can't save a final scope outside their reach.
        if (AlcancePromocion.MotivoParaGuardar(usuario, texto, tiendasNuevas, almacenesNuevos) is string m)
        {
            throw new PromocionNegadaException(m);
        }
    }

    /// <summary>
    /// Checks that an existing record may be changed, locking the parent row so a concurrent delete
    /// or edit waits until this transaction ends.
    /// </summary>
    public static void ExigirPuedeCambiar(SqlConnection cnn, SqlTransaction? tx, TablaAlcance t, int id,
        UsuarioPromociones usuario, TextoPromocion texto)
    {
        // Comprueba que exista y toma candado sobre el registro.
        using (var ex = new SqlCommand($"SELECT COUNT(*) FROM dbo.{QN(t.Padre)} WITH (UPDLOCK, HOLDLOCK) " +
                                       $"WHERE {QN(t.ColId)} = @Id", cnn, tx))
        {
            ex.Parameters.AddWithValue("@Id", id);
            if (Convert.ToInt32(ex.ExecuteScalar() ?? 0) == 0)
            {
                throw new PromocionNegadaException(texto.ConArticulo +
                    " ya no existe en la base: se eliminó desde otra caja. Cierre la pantalla y vuelva a abrirla.");
            }
        }

        // An unrestricted user still gets the existence check and lock above, but skips the scope
        // check.
        if (!usuario.Restringido)
        {
            return;
        }

        // El alcance se lee con candado (UPDLOCK, HOLDLOCK) para que dos cajas que guardan la misma
        // promoción no se salten la comprobación.
        (List<int> tiendas, List<int> almacenes) = Leer(cnn, tx, t, id, bloquear: true);
        PropiedadPromocion prop = AlcancePromocion.Clasificar(usuario, tiendas, almacenes);
        if (AlcancePromocion.MotivoParaCambiar(usuario, texto, prop) is string m)
        {
            throw new PromocionNegadaException(m);
        }
    }

    // ---------------- Lo que ve cada tienda ----------------

    /// <summary>
    /// Propiedad de cada registro de una tabla para el usuario (qué ve cada tienda).
    /// Devuelve null si la sesion no tiene restriccion.
    /// </summary>
    public static Dictionary<int, PropiedadPromocion>? Propiedades(TablaAlcance t, UsuarioPromociones usuario)
    {
        // Null means no filtering; callers such as AcotarLista leave the list untouched in that
        // case.
        if (usuario is null || !usuario.Restringido)
        {
            return null;
        }
        using SqlConnection cnn = SqlConnectionFactory.OpenNew();
        var ids = new List<int>();
        // Every parent id is listed first so records with no scope rows still get a
        // classification, as chain-wide.
        using (var q0 = new SqlCommand("SELECT " + QN(t.ColId) + " FROM dbo." + QN(t.Padre), cnn))
        using (var rd0 = q0.ExecuteReader())
        {
            while (rd0.Read())
            {
                ids.Add(Convert.ToInt32(rd0.GetValue(0)));
            }
        }
        var tiendas = new Dictionary<int, List<int>>();
        var almacenes = new Dictionary<int, List<int>>();
        if (TablaExiste(cnn, null, t.Alcance))
        {
            string colA = t.ColAlmacen == null ? "CAST(NULL AS INT)" : QN(t.ColAlmacen);
            using var q = new SqlCommand($"SELECT {QN(t.ColId)}, IdTienda, {colA} FROM dbo.{QN(t.Alcance)}", cnn);
            using var rd = q.ExecuteReader();
            while (rd.Read())
            {
                int id = Convert.ToInt32(rd.GetValue(0));
                if (!rd.IsDBNull(1))
                {
                    Lista(tiendas, id).Add(Convert.ToInt32(rd.GetValue(1)));
                }
                if (!rd.IsDBNull(2))
                {
                    Lista(almacenes, id).Add(Convert.ToInt32(rd.GetValue(2)));
                }
            }
        }

        // Missing ids are passed as null lists, not empty ones, so Clasificar sees a record with
        // no scope rows.
        return ids.ToDictionary(id => id, id => AlcancePromocion.Clasificar(usuario,
            tiendas.TryGetValue(id, out List<int>? ts) ? ts : null,
            almacenes.TryGetValue(id, out List<int>? als) ? als : null));
    }

    /// <summary>
    /// Acota una lista en memoria: lo que no se ensena al usuario se quita, y lo que no es propio lleva
    /// <c>SoloLectura</c> prendido.
    /// </summary>
    public static void AcotarLista(DataTable dt, string colId,
        Dictionary<int, PropiedadPromocion>? propiedades)
    {
        // With no properties, a missing table or a missing id column, the list is returned
        // untouched.
        if (propiedades is null || dt is null || !dt.Columns.Contains(colId))
        {
            return;
        }
        if (!dt.Columns.Contains("SoloLectura"))
        {
            dt.Columns.Add("SoloLectura", typeof(bool)).DefaultValue = false;
        }
        // Rows are walked from the end so RemoveAt doesn't shift rows still to be visited.
        for (int i = dt.Rows.Count - 1; i >= 0; i--)
        {
            DataRow r = dt.Rows[i];
            // A row with no id can't be classified and is removed, not shown.
            if (r[colId] == System.DBNull.Value)
            {
                dt.Rows.RemoveAt(i);
                continue;
            }
            int id = Convert.ToInt32(r[colId]);
            // An id absent from the map, such as a record created after it was built, is treated
            // as Incompleta, not shown as owned.
            PropiedadPromocion prop = propiedades.TryGetValue(id, out PropiedadPromocion p)
                ? p : PropiedadPromocion.Incompleta;
            if (!AlcancePromocion.SeEnsena(prop))
            {
                dt.Rows.RemoveAt(i);
                continue;
            }
            r["SoloLectura"] = prop != PropiedadPromocion.Propia;
        }
        // Accepting changes makes the removals and the SoloLectura values the new baseline, so the
        // filtering isn't later seen as user edits.
        dt.AcceptChanges();
    }

    /// <summary>
    /// Acota el resultado de una consulta al alcance del usuario: quita las filas que no se le ensenan,
    /// usando las propiedades de toda la tabla, y despues retira la columna <c>SoloLectura</c>.
    /// </summary>
    /// <returns>
    /// <c>true</c> si la lista quedo acotada o no hacia falta; <c>false</c> si la consulta no trae
    /// la columna del identificador y la lista se vacio a proposito.
    /// </returns>
    public static bool AcotarConsulta(DataTable dt, string colId, TablaAlcance t,
        UsuarioPromociones usuario)
    {
        if (usuario is null || !usuario.Restringido || dt is null)
        {
            return true;
        }
        // Without the id column nothing can be classified, so every row is hidden rather than
        // shown unchecked.
        if (!dt.Columns.Contains(colId))
        {
            // Una consulta sin la columna del identificador. La lista queda vacia a proposito.
            dt.Rows.Clear();
            return false;
        }
        AcotarLista(dt, colId, Propiedades(t, usuario));
        if (dt.Columns.Contains("SoloLectura"))
        {
            dt.Columns.Remove("SoloLectura");
        }
        return true;
    }

    // ---------------- Textos ----------------

    /// <summary>Versión de solo vista: qué tiendas o almacenes trae un documento.
    /// Vacío = toda la cadena, y se dice.</summary>
    public static string Describir(IEnumerable<int>? tiendas, IEnumerable<int>? almacenes = null)
    {
        // Cleaned like Escribir and sorted, so the same scope always reads the same, e.g. stores
        // [5, 2, 5] give "tiendas 2, 5".
        List<int> ts = (tiendas ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
        List<int> als = (almacenes ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
        if (ts.Count == 0 && als.Count == 0)
        {
            return "alcance: toda la cadena";
        }
        return $"alcance: tiendas {(ts.Count == 0 ? "todas" : string.Join(", ", ts))}; " +
               $"almacenes {(als.Count == 0 ? "todos" : string.Join(", ", als))}";
    }

    /// <summary>
    /// Returns the list for id, creating and storing an empty one the first time.
    /// </summary>
    private static List<int> Lista(Dictionary<int, List<int>> d, int id)
    {
        if (!d.TryGetValue(id, out List<int>? l))
        {
            d[id] = l = new List<int>();
        }
        return l;
    }
}
