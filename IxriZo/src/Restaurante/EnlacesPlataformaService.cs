using IxriZo.Core.Plataformas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using System.Data;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// El enlace por el que Deliverect entra a una sucursal, y los canales que Deliverect usa, que la sucursal liga a una plataforma de delivery del catálogo del POS.
/// </summary>
public sealed class EnlacesPlataformaService
{
    public const string ProveedorDeliverect = "DELIVERECT";

    /// <summary>
    /// Reports whether the three tables the service needs all exist; any one missing makes the
    /// schema unavailable.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
    {
        const string origen = nameof(EnlacesPlataformaService);
        const string sql = @"
SELECT CASE WHEN OBJECT_ID(N'dbo.PlataformaEnlaces', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.PlataformaCanales', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.PlataformasDelivery', N'U') IS NOT NULL
            THEN 1 ELSE 0 END";

        return SondaEsquema.Preguntar(origen, sql, Abrir);
    }

    public static bool EsquemaDisponible() => SondearEsquema().Disponible;


    /// <summary>
    /// El enlace de cada sucursal. Una sucursal tiene varios: está en alta el bueno, los dados de baja fueron los que se reemplazaron.
    /// </summary>
    public sealed record Enlace(
        int IdEnlace,
        int IdTienda,
        string Tienda,
        string Codigo,
        bool Activo,
        string? NombreExterno,
        string? IdUbicacionExterna,
        DateTime AltaUtc,
        DateTime? EnlazadoUtc,
        DateTime? BajaUtc)
    {
        public bool Enlazado => EnlazadoUtc.HasValue;
    }

    public IReadOnlyList<Enlace> Enlaces()
    {
        // Las sucursales se leen antes de abrir la conexión del lector.
        var tiendas = NivelesService.ObtenerTiendas().ToDictionary(t => t.Id, t => t.Nombre);

        var lista = new List<Enlace>();

        using var con = Abrir();
        using var cmd = new SqlCommand(@"
SELECT IdEnlace, IdTienda, Codigo, Activo, NombreExterno, IdUbicacionExterna, AltaUtc, EnlazadoUtc, BajaUtc
  FROM dbo.PlataformaEnlaces
 WHERE Proveedor = @p
 ORDER BY Activo DESC, IdTienda, IdEnlace DESC", con);
        cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);

        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            var idTienda = dr.GetInt32(1);
            lista.Add(new Enlace(
                dr.GetInt32(0), idTienda,
                tiendas.TryGetValue(idTienda, out var nombre) && nombre.Length > 0 ? nombre : $"Tienda {idTienda}",
                dr.GetString(2),
                dr.GetBoolean(3),
                dr.IsDBNull(4) ? null : dr.GetString(4),
                dr.IsDBNull(5) ? null : dr.GetString(5),
                dr.GetDateTime(6),
                dr.IsDBNull(7) ? null : dr.GetDateTime(7),
                dr.IsDBNull(8) ? null : dr.GetDateTime(8)));
        }
        return lista;
    }

    /// <summary>
    /// El enlace nuevo de una sucursal. El que ya tenía queda de baja, lo anterior no se pierde.
    /// </summary>
    public Enlace GenerarEnlace(int idTienda, int? idUsuario)
    {
        if (idTienda <= 0) throw new ArgumentException("Elija la sucursal que se va a enlazar.", nameof(idTienda));

        // Each pass draws a new code and token and retries the insert. A unique-key violation
        // (2601 or 2627) on passes 1 to 4 is logged and swallowed, and the loop goes on. On pass 5
        // the catch filter no longer matches, so the fifth collision propagates to the caller. No
        // other SqlException is retried.
        for (var intento = 1; ; intento++)
        {
            var codigo = CodigoEnlacePlataforma.Generar();
            var token = CodigoEnlacePlataforma.GenerarToken();

            // El índice único es el que decide: si el código repitió, la inserción falla y se genera otro.
            try
            {
                using var con = Abrir();
                using var cmd = new SqlCommand(@"
INSERT INTO dbo.PlataformaEnlaces (Proveedor, IdTienda, Codigo, Token, Activo, IdUsuarioAlta)
OUTPUT INSERTED.IdEnlace
VALUES (@p, @t, @c, @k, 1, @u)", con);
                cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
                cmd.Parameters.AddWithValue("@t", idTienda);
                cmd.Parameters.AddWithValue("@c", codigo);
                cmd.Parameters.AddWithValue("@k", token);
                cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);

                // OUTPUT INSERTED.IdEnlace returns the new key in the same round trip as the
                // insert, so no second query is needed to find it.
                var id = Convert.ToInt32(cmd.ExecuteScalar());
                // The record is reread through Enlaces() so it carries the branch name and the
                // server-side defaults for AltaUtc and the other columns.
                return Enlaces().First(e => e.IdEnlace == id);
            }
            catch (SqlException ex) when ((ex.Number == 2601 || ex.Number == 2627) && intento < 5)
            {
                AppLogger.Debug("[EnlacesPlataforma] código repetido, se genera otro: " + ex.Message);
            }
        }
    }

    public void DarDeBaja(int idEnlace, int? idUsuario)
    {
        using var con = Abrir();
        using var cmd = new SqlCommand(@"
UPDATE dbo.PlataformaEnlaces
   SET Activo = 0, BajaUtc = SYSUTCDATETIME(), IdUsuarioBaja = @u
 WHERE IdEnlace = @id AND Activo = 1", con);
        cmd.Parameters.AddWithValue("@id", idEnlace);
        cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }


    /// <summary>Los canales de Deliverect que la sucursal ya liga a una plataforma del POS.</summary>
    public sealed record Canal(int IdCanal, int NumeroCanal, int IdPlataforma, string Plataforma, bool PlataformaActiva, DateTime LigadoUtc);

    public IReadOnlyList<Canal> Canales()
    {
        var lista = new List<Canal>();

        using var con = Abrir();
        using var cmd = new SqlCommand(@"
SELECT c.IdCanal, c.Canal, c.IdPlataforma, ISNULL(p.Nombre, N''), CAST(ISNULL(p.Activo, 0) AS BIT), c.LigadoUtc
  FROM dbo.PlataformaCanales c
  LEFT JOIN dbo.PlataformasDelivery p ON p.IdPlataforma = c.IdPlataforma
 WHERE c.Proveedor = @p
 ORDER BY c.Canal", con);
        cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);

        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new Canal(
                dr.GetInt32(0), dr.GetInt32(1), dr.GetInt32(2), dr.GetString(3), dr.GetBoolean(4), dr.GetDateTime(5)));
        }
        return lista;
    }

    /// <summary>
    /// El catálogo de canales de Deliverect: el número de canal y su nombre.
    /// Está vacío mientras no exista la tabla del catálogo.
    /// </summary>
    public IReadOnlyDictionary<int, string> NombresDeCanales()
    {
        var nombres = new Dictionary<int, string>();

        using var con = Abrir();

        // Que no exista todavía la tabla no es un error.
        using (var revisar = new SqlCommand(
            @"SELECT CASE WHEN OBJECT_ID(N'dbo.PlataformaCanalesDeliverect', N'U') IS NULL THEN 0 ELSE 1 END", con))
        {
            // If the catalog table does not exist, the method returns an empty dictionary instead
            // of letting the next query fail.
            if (Convert.ToInt32(revisar.ExecuteScalar() ?? 0) == 0) return nombres;
        }

        using var cmd = new SqlCommand(
            "SELECT Canal, Nombre FROM dbo.PlataformaCanalesDeliverect WHERE Proveedor = @p", con);
        cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);

        using var dr = cmd.ExecuteReader();
        while (dr.Read()) nombres[dr.GetInt32(0)] = dr.GetString(1);
        return nombres;
    }

    /// <summary>Los canales que llegaron en órdenes de la plataforma pero que la sucursal no ha ligado.</summary>
    public IReadOnlyList<int> CanalesSinLigar()
    {
        var lista = new List<int>();

        using var con = Abrir();
        using var cmd = new SqlCommand(@"
SELECT DISTINCT o.Canal
  FROM dbo.PlataformaOrdenes o
 WHERE o.Proveedor = @p AND o.Canal IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.PlataformaCanales c WHERE c.Proveedor = o.Proveedor AND c.Canal = o.Canal)
 ORDER BY o.Canal", con);
        cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);

        using var dr = cmd.ExecuteReader();
        while (dr.Read()) lista.Add(dr.GetInt32(0));
        return lista;
    }

    /// <summary>Si el canal ya quedó ligado a otra plataforma, se cambia; no queda con dos al mismo tiempo.</summary>
    public void LigarCanal(int numeroCanal, int idPlataforma, int? idUsuario)
    {
        // Zero and negative values are rejected before a connection is opened.
        if (numeroCanal <= 0) throw new ArgumentException("El número de canal de Deliverect es un entero mayor que cero.", nameof(numeroCanal));
        if (idPlataforma <= 0) throw new ArgumentException("Elija la plataforma de delivery.", nameof(idPlataforma));

        using var con = Abrir();
        using var tx = con.BeginTransaction();

        try
        {
            // UPDLOCK with HOLDLOCK keeps the key range locked from the update through the
            // possible insert. Without it, two concurrent calls for the same channel could both
            // see zero rows and both insert.
            using var cmd = new SqlCommand(@"
UPDATE dbo.PlataformaCanales WITH (UPDLOCK, HOLDLOCK)
   SET IdPlataforma = @plat, LigadoUtc = SYSUTCDATETIME(), IdUsuarioLigo = @u
 WHERE Proveedor = @p AND Canal = @c;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.PlataformaCanales (Proveedor, Canal, IdPlataforma, IdUsuarioLigo) VALUES (@p, @c, @plat, @u);", con, tx);
            cmd.Parameters.AddWithValue("@p", ProveedorDeliverect);
            cmd.Parameters.AddWithValue("@c", numeroCanal);
            cmd.Parameters.AddWithValue("@plat", idPlataforma);
            cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        catch
        {
            // A rollback failure is swallowed so that the original exception is the one that
            // reaches the caller.
            try { tx.Rollback(); } catch { /* sin relevancia */ }
            throw;
        }
    }

    public void DesligarCanal(int idCanal)
    {
        using var con = Abrir();
        // The delete is by IdCanal, not by channel number. An unknown id deletes nothing and
        // raises no error.
        using var cmd = new SqlCommand("DELETE FROM dbo.PlataformaCanales WHERE IdCanal = @id", con);
        cmd.Parameters.AddWithValue("@id", idCanal);
        cmd.ExecuteNonQuery();
    }


    private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();
}
