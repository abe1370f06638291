using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Precios;

/// <summary>
/// Tope por cantidad de las promociones (V602): lo que cada venta consume de una oferta ('O'), una
/// promoción A×B ('A') o un paquete ('K') queda en dbo.PromocionesConsumo y en el contador de la
/// promoción, DENTRO de la transacción de la venta; la cancelación o la devolución lo liberan.
/// </summary>
public static class PromocionesConsumoService
{
    /// <summary>Lo que una venta consume de una promoción: unidades (ofertas), usos (A×B) o juegos (paquetes).</summary>
    public sealed record Consumo(char Tipo, int IdPromocion, int IdArticulo, decimal Unidades);

    /// <summary>La venta pide más de lo que le queda al tope de la promoción: la venta no se guarda.</summary>
    public sealed class TopeAgotadoException : InvalidOperationException
    {
        public TopeAgotadoException(string mensaje) : base(mensaje) { }
    }

    // Tabla, id, contador y condición de cada tipo de promoción.
    private static (string Tabla, string Id, string Contador, string Filtro) Datos(char tipo) => tipo switch
    {
        'O' => ("dbo.Ofertas", "IdOferta", "CantidadVendida", "TipoVigencia = 'C'"),
        'A' => ("dbo.PromocionesAxB", "IdPromocion", "VecesUsada", "TipoVigencia = 'C'"),
        'K' => ("dbo.Combos", "IdCombo", "VecesUsada", "Modo = 'K'"),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo)),
    };

    /// <summary>Los artículos del paquete con sus piezas por juego.</summary>
    public static List<MiembroPaquete> MiembrosPaquete(SqlConnection cnn, SqlTransaction? tx, int idPaquete)
    {
        var r = new List<MiembroPaquete>();
        using var cmd = new SqlCommand("SELECT IdArticulo, ISNULL(Cantidad, 0), ISNULL(PrecioConImpuestos, 0) " +
                                       "FROM dbo.CombosDetalle WHERE IdCombo = @id ORDER BY IdComboDetalle", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idPaquete);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
            r.Add(new MiembroPaquete(Convert.ToInt32(dr.GetValue(0)), Convert.ToDecimal(dr.GetValue(1)), Convert.ToDecimal(dr.GetValue(2))));
        return r;
    }

    /// <summary>Nombre de la promoción; si no se puede leer, «#id».</summary>
    public static string Nombre(char tipo, int id)
    {
        try
        {
            var (tabla, col, _, _) = Datos(tipo);
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand($"SELECT Nombre FROM {tabla} WHERE {col} = @id", cnn);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteScalar() as string is { Length: > 0 } n ? n : "#" + id;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[PromocionesConsumoService.Nombre] " + ex.Message);
            return "#" + id;
        }
    }

    /// <summary>
    /// Lo que les queda a las promociones con tope por cantidad de entre <paramref name="ids"/>; las que no
    /// tienen tope no vienen. <paramref name="fallo"/> dice que no se pudo leer (diccionario vacío).
    /// </summary>
    private static Dictionary<int, decimal> Disponible(char tipo, IEnumerable<int> ids, out bool fallo)
    {
        var r = new Dictionary<int, decimal>();
        var lista = ids.Where(i => i > 0).Distinct().ToList();
        fallo = false;
        if (lista.Count == 0) return r;
        try
        {
            var (tabla, col, contador, filtro) = Datos(tipo);
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand { Connection = cnn };
            var nombres = lista.Select((id, i) => { cmd.Parameters.AddWithValue("@p" + i, id); return "@p" + i; });
            cmd.CommandText = $"SELECT {col}, CantidadLimite - ISNULL({contador}, 0) FROM {tabla} " +
                              $"WHERE {col} IN ({string.Join(",", nombres)}) AND CantidadLimite IS NOT NULL AND {filtro}";
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) r[Convert.ToInt32(dr.GetValue(0))] = Math.Max(0m, Convert.ToDecimal(dr.GetValue(1)));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[PromocionesConsumoService] no se pudo leer lo disponible: " + ex.Message);
            fallo = true;
            r.Clear();
        }
        return r;
    }

    /// <summary>Unidades que les quedan a las ofertas con tope.</summary>
    public static Dictionary<int, decimal> DisponibleOfertas(IEnumerable<int> ids, out bool fallo)
        => Disponible('O', ids, out fallo);

    /// <summary>Usos que les quedan a las promociones A×B con tope.</summary>
    public static Dictionary<int, int> DisponibleAxB(IEnumerable<int> ids, out bool fallo)
        => Disponible('A', ids, out fallo).ToDictionary(x => x.Key, x => (int)Math.Floor(x.Value));

    /// <summary>
    /// Registra lo consumido por la venta y lo suma al contador de cada promoción sin pasar de su tope;
    /// si alguna ya no alcanza, lanza <see cref="TopeAgotadoException"/> y la venta entera se revierte.
    /// </summary>
    public static void ConsumirEnTx(SqlTransaction tx, int idVenta, IEnumerable<Consumo> consumos, string referencia, int? idUsuario)
    {
        var lista = consumos.Where(c => c.Unidades > 0).ToList();
        if (lista.Count == 0) return;
        var cnn = tx.Connection!;
        foreach (var g in lista.GroupBy(c => (c.Tipo, c.IdPromocion)))
        {
            var (tabla, col, contador, _) = Datos(g.Key.Tipo);
            decimal total = g.Sum(c => c.Unidades);
            using var up = new SqlCommand(
                $"UPDATE {tabla} SET {contador} = ISNULL({contador}, 0) + @u WHERE {col} = @id " +
                $"AND (CantidadLimite IS NULL OR ISNULL({contador}, 0) + @u <= CantidadLimite); " +
                $"SELECT CASE WHEN @@ROWCOUNT > 0 THEN -1 ELSE (SELECT CantidadLimite - ISNULL({contador}, 0) FROM {tabla} WHERE {col} = @id) END;",
                cnn, tx);
            up.Parameters.AddWithValue("@u", total);
            up.Parameters.AddWithValue("@id", g.Key.IdPromocion);
            var quedan = up.ExecuteScalar();
            if (quedan is not null and not DBNull && Convert.ToDecimal(quedan) >= 0)
                throw new TopeAgotadoException(
                    $"La promoción «{Nombre(g.Key.Tipo, g.Key.IdPromocion)}» llegó a su tope: le quedan {Convert.ToDecimal(quedan):0.##} " +
                    $"y esta venta pide {total:0.##}. Quite la promoción de la venta o ajuste la cantidad.");
        }
        foreach (var c in lista)
            Insertar(cnn, tx, idVenta, c.Tipo, c.IdPromocion, c.IdArticulo, c.Unidades, referencia, idUsuario);
    }

    private static void Insertar(SqlConnection cnn, SqlTransaction tx, int idVenta, char tipo, int idPromocion, int idArticulo,
        decimal unidades, string referencia, int? idUsuario)
    {
        using var ins = new SqlCommand(
            "INSERT INTO dbo.PromocionesConsumo (IdVenta, Tipo, IdPromocion, IdArticulo, Unidades, Referencia, IdUsuario) " +
            "VALUES (@v, @t, @p, @a, @u, @r, @usr)", cnn, tx);
        ins.Parameters.AddWithValue("@v", idVenta);
        ins.Parameters.AddWithValue("@t", tipo.ToString());
        ins.Parameters.AddWithValue("@p", idPromocion);
        ins.Parameters.AddWithValue("@a", idArticulo);
        ins.Parameters.AddWithValue("@u", unidades);
        ins.Parameters.AddWithValue("@r", (object?)referencia ?? DBNull.Value);
        ins.Parameters.AddWithValue("@usr", (object?)idUsuario ?? DBNull.Value);
        ins.ExecuteNonQuery();
    }

    /// <summary>
    /// Libera lo que la venta todavía tiene consumido: asienta el renglón en negativo y lo resta del
    /// contador. Liberar dos veces no resta de nuevo.
    /// </summary>
    private static void LiberarEnTx(SqlTransaction tx, int idVenta, string referencia, int? idUsuario)
    {
        var cnn = tx.Connection!;
        var netos = new List<(char Tipo, int IdPromocion, int IdArticulo, decimal Unidades)>();
        using (var sel = new SqlCommand(
                   "IF OBJECT_ID(N'dbo.PromocionesConsumo', N'U') IS NOT NULL " +
                   "SELECT Tipo, IdPromocion, IdArticulo, SUM(Unidades) FROM dbo.PromocionesConsumo WHERE IdVenta = @v " +
                   "GROUP BY Tipo, IdPromocion, IdArticulo HAVING SUM(Unidades) > 0", cnn, tx))
        {
            sel.Parameters.AddWithValue("@v", idVenta);
            using var dr = sel.ExecuteReader();
            while (dr.Read())
                netos.Add((Convert.ToString(dr.GetValue(0))![0], dr.GetInt32(1), dr.GetInt32(2), dr.GetDecimal(3)));
        }
        foreach (var n in netos)
        {
            var (tabla, col, contador, _) = Datos(n.Tipo);
            using var up = new SqlCommand(
                $"UPDATE {tabla} SET {contador} = CASE WHEN ISNULL({contador}, 0) > @u THEN {contador} - @u ELSE 0 END WHERE {col} = @id",
                cnn, tx);
            up.Parameters.AddWithValue("@u", n.Unidades);
            up.Parameters.AddWithValue("@id", n.IdPromocion);
            up.ExecuteNonQuery();
            Insertar(cnn, tx, idVenta, n.Tipo, n.IdPromocion, n.IdArticulo, -n.Unidades, referencia, idUsuario);
        }
    }

    /// <summary>Al cancelar la venta se libera todo lo que consumió de los topes.</summary>
    public static void LiberarPorCancelacionEnTx(SqlTransaction tx, int idVenta, string referencia, int? idUsuario)
        => LiberarEnTx(tx, idVenta, referencia, idUsuario);

    /// <summary>Al devolver con ticket se liberan las reservas de promociones de la venta devuelta.</summary>
    public static void LiberarPorDevolucionEnTx(SqlTransaction tx, int idVenta, string referencia, int? idUsuario)
        => LiberarEnTx(tx, idVenta, referencia, idUsuario);
}
