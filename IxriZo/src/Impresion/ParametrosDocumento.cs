/*
 * Publicar passes each name-value pair to Fijar. Fijar finds the report parameter by name,
 * ignoring case, or adds one typed from the value (string when the value is null). It then hides
 * the parameter and sets its value through ReportParamGuard.ValorSeguro. A failure on one
 * parameter is logged, and the others are still set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Publica parámetros calculados desde la aplicación en un reporte. Si el formato no los
/// declara, se agregan como parámetros ocultos; si los declara, se ocultan y se les fija
/// el valor.
/// </summary>
public static class ParametrosDocumento
{
    public static void Publicar(XtraReport? report, IEnumerable<KeyValuePair<string, object?>>? valores)
    {
        // A null report or null pair list changes nothing.
        if (report == null || valores == null) return;
        foreach (var par in valores) Fijar(report, par.Key, par.Value);
    }

    public static void Fijar(XtraReport? report, string nombre, object? valor)
    {
        if (report == null || string.IsNullOrWhiteSpace(nombre)) return;
        try
        {
            // "clienterfc" matches a declared "ClienteRFC", so the declared type is kept.
            var parametro = report.Parameters.Cast<Parameter>().FirstOrDefault(
                x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (parametro == null)
            {
                parametro = new Parameter { Name = nombre, Type = valor?.GetType() ?? typeof(string) };
                report.Parameters.Add(parametro);
            }
            parametro.Visible = false;
            // A null value becomes ValorVacio's default for the parameter type: zero, false,
            // today's date, or otherwise an empty string.
            parametro.Value = ReportParamGuard.ValorSeguro(parametro, valor ?? ValorVacio(parametro.Type));
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[ParametrosDocumento] no se pudo fijar el parámetro '{nombre}'.", ex);
        }
    }

    private static object ValorVacio(Type tipo)
    {
        if (tipo == typeof(string)) return string.Empty;
        if (tipo == typeof(decimal)) return 0m;
        if (tipo == typeof(int)) return 0;
        if (tipo == typeof(bool)) return false;
        if (tipo == typeof(DateTime)) return HorarioSistema.Ahora().Date;
        return string.Empty;
    }
}
