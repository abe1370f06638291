using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Deja las expresiones de un reporte leyendo el valor actual del parámetro: reescribe
/// las referencias <c>[Parameters.X]</c> a parámetros declarados como <c>?X</c>.
/// </summary>
public static class ParametrosSinSombra
{
    /// <summary>
    /// Reescribe todo <c>[Parameters.X]</c> que sea un parámetro del reporte a <c>?X</c>, en
    /// el reporte y en todos sus controles.
    /// </summary>
    /// <returns>Cuántas expresiones se reescribieron.</returns>
    public static int Aplicar(XtraReport? report)
    {
        if (report == null) return 0;
        try
        {
            // The names are collected without regard to case. Only the first of two names that
            // differ only in case is kept, and its spelling is used in the rewrite.
            var parametros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter parametro in report.Parameters)
                if (!string.IsNullOrEmpty(parametro.Name) && !parametros.ContainsKey(parametro.Name))
                    parametros[parametro.Name] = parametro.Name;
            // A report with no parameters has nothing to rewrite.
            if (parametros.Count == 0) return 0;

            var reescritas = 0;
            // The report is included along with its controls, because it can also carry its own
            // expression bindings.
            foreach (var control in new[] { (XRControl)report }.Concat(report.AllControls<XRControl>()))
            foreach (ExpressionBinding enlace in control.ExpressionBindings)
            {
                var expresion = enlace.Expression;
                // This quick filter skips expressions without the "[Parameters." prefix so the
                // regex does not run on them.
                if (string.IsNullOrEmpty(expresion) || expresion.IndexOf(
                        "[Parameters.", StringComparison.OrdinalIgnoreCase) < 0) continue;

                var reescrita = Reescribir(expresion, parametros);
                // The binding is reassigned only when the text changed, so the counter reflects
                // real rewrites.
                if (string.Equals(reescrita, expresion, StringComparison.Ordinal)) continue;
                enlace.Expression = reescrita;
                reescritas++;
            }
            return reescritas;
        }
        catch (Exception ex)
        {
            // Any failure returns 0. Rewrites already applied to earlier bindings stay in place.
            AppLogger.Debug($"[ParametrosSinSombra] {report.GetType().Name}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Recorre la expresión y toca sólo lo que está fuera de comillas simples. Dentro de
    /// comillas la referencia es <i>texto</i> y se conserva tal cual. Una comilla sin cierre
    /// deja intacto el resto de la expresión.
    /// </summary>
    internal static string Reescribir(string expresion, IReadOnlyDictionary<string, string> parametros)
    {
        var salida = new StringBuilder(expresion.Length);
        var i = 0;
        while (i < expresion.Length)
        {
            // Tramo fuera de comillas: aquí sí se sustituyen las referencias.
            var comilla = expresion.IndexOf('\'', i);
            var tramo = comilla < 0 ? expresion.Substring(i) : expresion.Substring(i, comilla - i);
            // Only references to declared parameters are rewritten. An unknown name keeps its
            // original text. For example, [Parameters.Total] becomes ?Total when Total exists.
            tramo = Referencia.Replace(tramo, m =>
                parametros.TryGetValue(m.Groups[1].Value, out var como) ? $"?{como}" : m.Value);
            salida.Append(tramo);

            if (comilla < 0) break;
            var cierre = expresion.IndexOf('\'', comilla + 1);
            // With an unclosed quote, the rest is copied as text and nothing more is rewritten.
            if (cierre < 0) { salida.Append(expresion, comilla, expresion.Length - comilla); break; }

            // El texto entre comillas se copia sin cambios.
            salida.Append(expresion, comilla, cierre - comilla + 1);
            // Scanning resumes after the closing quote.
            i = cierre + 1;
        }
        return salida.ToString();
    }

    /// <summary>
    /// Names start with a letter or an underscore, with no dots or spaces. A reference in any other
    /// form is not touched.
    /// </summary>
    private static readonly Regex Referencia = new(@"\[Parameters\.([A-Za-z_][A-Za-z0-9_]*)\]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
