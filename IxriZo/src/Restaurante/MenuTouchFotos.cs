using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>Fotos de los botones del menú táctil (comanda y kiosko).</summary>
internal static class MenuTouchFotos
{
    /// <summary>
    /// Lee de una vez las fotos de los ids dados y las deja en la caché por id. Los ids sin foto
    /// o con una imagen que no se puede leer quedan fuera.
    /// </summary>
    internal static void Precargar(SqlConnection cnn, string tabla, string colId, string colImg,
        IEnumerable<int> ids, Dictionary<int, Image> cache, string extraWhere = "")
    {
        var lista = ids.Distinct().ToList();
        if (lista.Count == 0) return;
        using var cmd = new SqlCommand { Connection = cnn };
        var nombres = new List<string>();
        for (int i = 0; i < lista.Count; i++)
        {
            nombres.Add("@i" + i);
            cmd.Parameters.AddWithValue("@i" + i, lista[i]);
        }
        cmd.CommandText = $"SELECT {colId}, {colImg} FROM dbo.{tabla} WHERE {colId} IN ({string.Join(",", nombres)})"
            + (string.IsNullOrWhiteSpace(extraWhere) ? "" : " AND " + extraWhere);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            if (rd.IsDBNull(1) || rd.GetValue(1) is not byte[] bytes || bytes.Length == 0) continue;
            try
            {
                // Copia desligada del stream, para que la imagen viva sin él.
                using var ms = new MemoryStream(bytes);
                using var leida = Image.FromStream(ms);
                cache[Convert.ToInt32(rd.GetValue(0))] = new Bitmap(leida);
            }
            catch (Exception ex) { AppLogger.Debug("[MenuTouchFotos] " + ex.Message); }
        }
    }

    /// <summary>Copia nueva de la foto, encajada sin deformar en ancho × alto.</summary>
    internal static Image Encajada(Image foto, int ancho, int alto)
    {
        var copia = new Bitmap(Math.Max(1, ancho), Math.Max(1, alto));
        float escala = Math.Min((float)ancho / foto.Width, (float)alto / foto.Height);
        float w = foto.Width * escala, h = foto.Height * escala;
        using var g = Graphics.FromImage(copia);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(foto, (ancho - w) / 2f, (alto - h) / 2f, w, h);
        return copia;
    }
}
