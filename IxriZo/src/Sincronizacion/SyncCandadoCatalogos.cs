using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion;

/// <summary>
/// El candado de los catálogos en la tienda: un disparador por cada catálogo de la banda
/// que solo deja a la tienda escribir las columnas que son suyas.
/// </summary>
public static class SyncCandadoCatalogos
{
    /// <summary>El candado sobre los catálogos de todas las tablas que la banda lleva.</summary>
    public static List<(string Tabla, string Error)> Encender(string csTienda)
    {
        // Refuses to run unless the connection is always local, before any trigger is touched.
        SyncVigiaCatalogos.ExigirSiempreLocal(csTienda, "encender el candado de los catálogos");
        var errores = new List<(string, string)>();
        using var cnn = new SqlConnection(csTienda);
        cnn.Open();
        var catalogos = SyncVigiaCatalogos.CatalogosEn(cnn);
        foreach (var t in catalogos)
        {
            try
            {
                using var cmd = new SqlCommand(
                    SyncCatalogoSql.SqlCandado(t, SyncClases.ColumnasQueEscribeLaTienda(t)), cnn)
                { CommandTimeout = 120 };
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                // A failure on one catalog is collected and logged so the remaining catalogs still
                // get their lock.
                errores.Add((t, ex.Message));
                AppLogger.Warn($"[SyncCandadoCatalogos.{t}] no se encendió el candado: {ex.Message}");
            }
        }

        // Los DEL ALCANCE anterior. Un catálogo que sale de la banda suelta su candado.
        foreach (var d in Disparadores(cnn).Where(d => !catalogos.Contains(d.Tabla, StringComparer.OrdinalIgnoreCase)))
            Quitar(cnn, d.Disparador);

        return errores;
    }

    /// <summary>
    /// Los quita TODOS, estén o no sus catálogos en la banda.
    /// </summary>
    public static int Apagar(string csTienda)
    {
        using var cnn = new SqlConnection(csTienda);
        cnn.Open();
        var disparadores = Disparadores(cnn);
        foreach (var d in disparadores) Quitar(cnn, d.Disparador);
        // Counts every lock trigger found, including ones whose catalog left the band.
        return disparadores.Count;  // los que había, NO los que había de la banda
    }

    public static Estado Leer(string csTienda)
    {
        using var cnn = new SqlConnection(csTienda);
        cnn.Open();
        var banda = SyncVigiaCatalogos.CatalogosEn(cnn);
        // Trigger parents are matched case-insensitively, the same comparison used for the band.
        var sellados = new HashSet<string>(Disparadores(cnn).Select(d => d.Tabla), StringComparer.OrdinalIgnoreCase);
        var e = new Estado();
        // Each catalog in the band lands in exactly one of Con or Sin.
        foreach (var t in banda) (sellados.Contains(t) ? e.Con : e.Sin).Add(t);
        // Un candado sobre un catálogo que ya no está en la banda se dice, en vez de callarlo.
        e.Sobrantes.AddRange(sellados.Where(t => !banda.Contains(t, StringComparer.OrdinalIgnoreCase))
                                     .OrderBy(t => t));
        return e;
    }

    private static List<(string Disparador, string Tabla)> Disparadores(SqlConnection cnn)
    {
        var r = new List<(string, string)>();
        using var cmd = new SqlCommand(
            "SELECT tr.name, OBJECT_NAME(tr.parent_id) FROM sys.triggers tr "
            + "WHERE tr.parent_class = 1 AND tr.name LIKE @p ESCAPE '\\'", cnn);
        // Underscores are escaped because LIKE treats "_" as a single-character wildcard; without
        // the escape, a trigger such as "TRXSyncCandado..." would also match.
        cmd.Parameters.AddWithValue("@p", "TR_SyncCandado_".Replace("_", "\\_") + "%");
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) r.Add((dr.GetString(0), dr.GetString(1)));
        return r;
    }

    private static void Quitar(SqlConnection cnn, string disparador)
    {
        using var cmd = new SqlCommand(
            $"DROP TRIGGER IF EXISTS dbo.[{disparador.Replace("]", "]]")}];", cnn)
        { CommandTimeout = 120 };
        cmd.ExecuteNonQuery();
    }

    public sealed class Estado
    {
        /// <summary>
        /// An empty band gives Encendido false, because at least one locked catalog is required.
        /// </summary>
        public bool Encendido => Con.Count > 0 && Sin.Count == 0;
        public List<string> Con { get; } = [];
        public List<string> Sin { get; } = [];

        /// <summary>Candados sellados sobre catálogos que ya no están en la banda.</summary>
        public List<string> Sobrantes { get; } = [];
    }
}
