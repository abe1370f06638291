using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Clave del SAT (c_FormaPago) de las formas de pago. La POS guarda su ID propio en la tabla
/// FormasPago y el SAT exige su catálogo c_FormaPago al timbrar el complemento de pago.
/// Todo acceso tolera la ausencia de la columna: sin ella, la lista sale sin clave hasta que
/// un operador capture la clave del SAT.
/// </summary>
internal static class FormaPagoSat
{
    /// <summary>
    /// c_FormaPago takes precedence over ClaveSAT. A null result means the base stores no SAT key.
    /// </summary>
    private static string? ColumnaClave(SqlConnection cnn, SqlTransaction? trx)
    {
        if (Columna(cnn, trx, "FormasPago", "c_FormaPago")) return "c_FormaPago";
        if (Columna(cnn, trx, "FormasPago", "ClaveSAT")) return "ClaveSAT";
        return null;
    }

    /// <summary>
    /// COL_LENGTH gives NULL for a missing column. Any error is logged and treated as the column
    /// being absent.
    /// </summary>
    private static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        try
        {
            using var cmd = trx == null
                ? new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn)
                : new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            var r = cmd.ExecuteScalar();
            return r != null && r != DBNull.Value;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FormaPagoSat] " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Forma de pago del catálogo, con su clave del SAT si la tiene.
    /// </summary>
    internal sealed class FormaCatalogo
    {
        public int Id { get; init; }
        public string Nombre { get; init; } = string.Empty;
        public string ClaveSat { get; init; } = string.Empty;
        public bool TieneClaveSat => !string.IsNullOrWhiteSpace(ClaveSat);

        public override string ToString() => TieneClaveSat
            ? Nombre + "  (" + ClaveSat + ")"
            : Nombre + "  (sin clave SAT)";
    }

    /// <summary>
    /// Mapa clave c_FormaPago → IdFormaPago. Incluye solo formas ACTIVAS y, en bases con
    /// CreditoClientes, NO-crédito. Si más de una forma comparte la clave, gana la de
    /// IdFormaPago menor.
    /// </summary>
    public static Dictionary<string, int> Mapa(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // Lookups ignore case, so "01" and a lower-case variant of the same key resolve alike.
        var mapa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var colClave = ColumnaClave(cnn, trx);
            // Callers receive an empty map rather than an error.
            if (colClave == null) return mapa;   // sin columna de clave en esta base
            var soloNoCredito = Columna(cnn, trx, "FormasPago", "CreditoClientes")
                ? " AND ISNULL(CreditoClientes, 0) = 0" : string.Empty;
            var soloActivas = Columna(cnn, trx, "FormasPago", "Activo") ? " AND ISNULL(Activo, 1) = 1" : string.Empty;
            // Grouping on the trimmed key merges " 03" and "03". MIN then picks the lowest id, so
            // ids 4 and 9 give 4.
            var sql =
                "\r\nSELECT LTRIM(RTRIM([" + colClave + "])) AS Clave, MIN(IdFormaPago) AS IdFormaPago\r\n" +
                "FROM dbo.FormasPago\r\nWHERE ISNULL(LTRIM(RTRIM([" + colClave + "])), '') <> ''" + soloActivas + soloNoCredito + "\r\n" +
                "GROUP BY LTRIM(RTRIM([" + colClave + "]))";
            using var cmd = trx == null ? new SqlCommand(sql, cnn) : new SqlCommand(sql, cnn, trx);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var clave = rd.GetString(0);
                if (!string.IsNullOrWhiteSpace(clave)) mapa[clave] = Convert.ToInt32(rd.GetValue(1));
            }
        }
        catch (Exception ex)
        {
            // On failure the map comes back empty or holding only the rows read before the error.
            AppLogger.Debug("[FormaPagoSat.Mapa] " + ex.Message);
        }
        return mapa;
    }

    /// <summary>
    /// Catálogo entero de formas de pago (ACTIVAS y no-crédito) para el combo del editor:
    /// IdFormaPago + descripción + clave del SAT si ya la trae.
    /// </summary>
    public static List<FormaCatalogo> Listar()
    {
        var lista = new List<FormaCatalogo>();
        try
        {
            using var cnnL = SqlConnectionFactory.OpenNew(nameof(Listar));
            return Listar(cnnL, null);
        }
        catch (Exception ex) { AppLogger.Debug("[FormaPagoSat.Listar] " + ex.Message); }

        // Reached only when opening the connection fails, so the caller gets an empty list.
        return lista;
    }

    public static List<FormaCatalogo> Listar(SqlConnection cnn, SqlTransaction? trx)
    {
        var lista = new List<FormaCatalogo>();
        try
        {
            var colClave = ColumnaClave(cnn, trx);
            // Without a key column every entry has an empty ClaveSat, so TieneClaveSat is false.
            var proyClave = colClave == null ? "''" : "ISNULL(LTRIM(RTRIM([" + colClave + "])), '')";
            // The credit and active filters are only added when those columns exist.
            var soloNoCredito = Columna(cnn, trx, "FormasPago", "CreditoClientes")
                ? " AND ISNULL(CreditoClientes, 0) = 0" : string.Empty;
            // Solo formas ACTIVAS: una inactiva no se ofrece como válida.
            var soloActivas = Columna(cnn, trx, "FormasPago", "Activo") ? " AND ISNULL(Activo, 1) = 1" : string.Empty;
            var sql =
                "\r\nSELECT IdFormaPago, ISNULL(Nombre, '') AS Nombre, " + proyClave + " AS ClaveSat\r\n" +
                "FROM dbo.FormasPago\r\nWHERE 1 = 1" + soloActivas + soloNoCredito + "\r\n" +
                "ORDER BY Nombre, IdFormaPago";
            using var cmd = trx == null ? new SqlCommand(sql, cnn) : new SqlCommand(sql, cnn, trx);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var nom = rd[1]?.ToString()?.Trim() ?? string.Empty;
                // A blank name is replaced by the id, for example "Forma 12", so the combo never
                // shows an empty item.
                if (nom.Length == 0) nom = "Forma " + rd[0];
                lista.Add(new FormaCatalogo
                {
                    Id = Convert.ToInt32(rd[0]),
                    Nombre = nom,
                    ClaveSat = rd[2]?.ToString()?.Trim() ?? string.Empty
                });
            }
        }
        catch (Exception ex) { AppLogger.Debug("[FormaPagoSat.Listar] " + ex.Message); }

        return lista;
    }

    /// <summary>
    /// Captura desde el complemento de pago la clave del SAT de una forma que jamás la
    /// tuvo. Solo entra si la clave actual está VACÍA (nunca pisa una capturada). Devuelve
    /// null si se guardó, o el motivo breve si no, para que el llamador lo explique.
    /// </summary>
    public static string? GuardarClaveSat(int idFormaPago, string claveSat)
    {
        // Input is checked before any connection is opened.
        if (idFormaPago <= 0) return "forma de pago inválida";
        if (string.IsNullOrWhiteSpace(claveSat)) return "clave del SAT vacía";
        try
        {
            using var cnnL = SqlConnectionFactory.OpenNew(nameof(GuardarClaveSat));
            var colClave = ColumnaClave(cnnL, null);
            if (colClave == null) return "esta base no tiene columna de clave del SAT en Formas de Pago";
            // The empty-key condition sits in the WHERE clause, so the check and the write happen
            // in one statement and an existing key is never overwritten.
            using var cmd = new SqlCommand(
                "UPDATE dbo.FormasPago\r\n                          SET [" + colClave + "] = @clave\r\n" +
                "                        WHERE IdFormaPago = @id\r\n" +
                "                          AND ISNULL(LTRIM(RTRIM([" + colClave + "])), '') = ''", cnnL);
            cmd.Parameters.AddWithValue("@clave", claveSat.Trim());
            cmd.Parameters.AddWithValue("@id", idFormaPago);
            // A non-existent id also affects zero rows and gets this same message.
            if (cmd.ExecuteNonQuery() == 0) return "la forma ya tenía una clave capturada (no se pisó)";
            // The cache is invalidated only after a row was actually updated.
            Cajas.FormasPagoFlags.Invalidar();   // la caché de formas conoce la clave recién capturada
            AppLogger.Info("[FormaPagoSat.GuardarClaveSat] Forma " + idFormaPago + ": clave del SAT '" +
                           claveSat.Trim() + "' capturada desde el complemento de pago.");
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[FormaPagoSat.GuardarClaveSat] " + ex.Message);
            // The exception text is passed back as the reason for the caller to show.
            return ex.Message;
        }
    }

    /// <summary>
    /// IdFormaPago para la clave del SAT resuelta; null si no hay forma equivalente capturada.
    /// </summary>
    public static int? ResolverId(string claveSat)
    {
        if (string.IsNullOrWhiteSpace(claveSat)) return null;
        try
        {
            using var cnnL = SqlConnectionFactory.OpenNew(nameof(ResolverId));
            // Each call opens its own connection and rebuilds the full map. The key is trimmed to
            // match the trimmed keys in the map.
            return Mapa(cnnL).TryGetValue(claveSat.Trim(), out var id) ? id : (int?)null;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FormaPagoSat.ResolverId] " + ex.Message);
            return null;
        }
    }
}
