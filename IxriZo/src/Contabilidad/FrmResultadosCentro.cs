using System;
using System.Data;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Estado de resultados repartido por centro de costo (tienda): una columna por tienda y una del total
/// de la empresa. La suma de las tiendas más la columna «Sin centro» da el total: lo que no es de
/// ninguna tienda se ve aparte.
/// </summary>
public sealed class FrmResultadosCentro : FrmReporteContableBase
{
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    private ResultadosPorCentro? _ultimo;
    private System.ComponentModel.IContainer? components = null;

    public FrmResultadosCentro() => InitializeComponent();

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        // Keeps the last split so MotivoDelVacio and ResumenDe read the same data the grid shows;
        // each query replaces it.
        _ultimo = CentrosCostoService.Resultados(ejercicio, desde, hasta, RazonSocialElegida);
        return Tabla(_ultimo);
    }

    /// <summary>Pasa el reparto a la grilla: un renglón por cuenta con una columna por centro y el total
    /// de la empresa; después, los resultados (ingresos, costos, utilidad bruta, gastos y la neta) de cada
    /// centro y el de la empresa. Sin centros, la tabla va sin renglones.</summary>
    internal static DataTable Tabla(ResultadosPorCentro r)
    {
        var dt = new DataTable();
        dt.Columns.Add("Rubro", typeof(string));
        dt.Columns.Add("Cuenta", typeof(string));
        dt.Columns.Add("Nombre", typeof(string));
        // Una columna por centro y la del total de la empresa. Los nombres se desambiguan por las
        // tiendas homónimas.
        var cols = r.Centros.Select(c => UnicoColumna(dt, c.Nombre)).ToList();
        dt.Columns.Add("Total de la empresa", typeof(decimal));
        // With no cost centers the grid gets only the columns and no rows, so the empty-report
        // message from MotivoDelVacio shows instead.
        if (r.Centros.Count == 0) return dt;

        // Rows follow the company total's accounts, so an account that only exists in some center
        // still gets a row, and a center without that account shows 0 (Sum of nothing).
        foreach (var renglon in r.Total.Renglones)
        {
            var fila = dt.NewRow();
            fila["Rubro"] = EstadosFinancieros.NombreRubro(renglon.Rubro);
            fila["Cuenta"] = renglon.Cuenta;
            fila["Nombre"] = renglon.Nombre;
            for (var i = 0; i < r.Centros.Count; i++)
            {
                var (_, _, e) = r.Centros[i];
                // Adds every line of that account in the center; if a center repeats an account,
                // the cell holds the sum, not the first line.
                fila[cols[i]] = e.Renglones.Where(x => x.Cuenta == renglon.Cuenta).Sum(x => x.Importe);
            }
            // The company column is the total's own amount, not the sum of the centers, so any
            // mismatch stays visible instead of being absorbed.
            fila["Total de la empresa"] = renglon.Importe;
            dt.Rows.Add(fila);
        }

        // The result rows go after all account rows and reuse the same column names from cols, so
        // a renamed homonymous store still lines up.
        void Resultado(string nombre, Func<EstadoResultados, decimal> f)
        {
            var fila = dt.NewRow();
            fila["Rubro"] = "── RESULTADO ──";
            fila["Nombre"] = nombre;
            for (var i = 0; i < r.Centros.Count; i++) fila[cols[i]] = f(r.Centros[i].Resultado);
            fila["Total de la empresa"] = f(r.Total);
            dt.Rows.Add(fila);
        }

        Resultado("Ingresos", e => e.Ingresos);
        Resultado("Costos", e => e.Costos);
        Resultado("Utilidad bruta", e => e.UtilidadBruta);
        Resultado("Gastos", e => e.Gastos);
        Resultado("UTILIDAD NETA", e => e.UtilidadNeta);
        return dt;
    }

    /// <summary>Un nombre de columna que no exista aún en la tabla —si dos tiendas comparten nombre,
    /// el DataTable no acepta repetidos—.</summary>
    private static string UnicoColumna(DataTable dt, string nombre)
    {
        var basico = nombre;
        var n = 2;
        while (dt.Columns.Contains(nombre)) nombre = $"{basico} ({n++})";
        dt.Columns.Add(nombre, typeof(decimal));
        return nombre;
    }

    /// <summary>Si el reparto trae su propio motivo del vacío, ese; si no, el de la base.</summary>
    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
        => _ultimo?.Motivo is { Length: > 0 } m ? m : base.MotivoDelVacio(desde, hasta);

    /// <summary>Lee en pesos la utilidad neta de cada centro y si el reparto cuadra con la utilidad
    /// neta de la empresa; si no cuadra, no disimula la diferencia.</summary>
    protected override string ResumenDe(DataTable dt)
    {
        // With no split or no centers, the base summary is used and none of the per-center text is
        // built.
        if (_ultimo is not { Centros.Count: > 0 } r) return base.ResumenDe(dt);
        var lector = Mx;
        var porCentro = string.Join(" · ", r.Centros.Select(c
            => c.Nombre + ": " + c.Resultado.UtilidadNeta.ToString("C2", lector)));
        // Only an exact difference of zero counts as balanced; a single cent of difference shows
        // the warning with that amount.
        var cuadre = r.Diferencia == 0m
            ? "El reparto SUMA la utilidad de la empresa (" + r.Total.UtilidadNeta.ToString("C2", lector) + ")."
            : "ATENCIÓN: los centros suman " + r.Diferencia.ToString("C2", lector) + " distinto de la utilidad de la empresa. "
              + "Revise las cuentas sin código agrupador o las partidas fuera del catálogo.";
        // Lists at most five of the accounts that could not be placed; with none, nothing is
        // added.
        var quehacer = r.Total.Problemas.Count > 0
            ? $" {r.Total.Problemas.Count} cuenta(s) no se pudieron colocar: {EstadosFinancieros.ListaDeFuera(r.Total.Problemas, 5)}"
            : "";
        return $"Utilidad neta por centro — {porCentro}. {cuadre}{quehacer} "
               + "Lo contabilizado antes de los centros se lee en el centro de la tienda de su póliza; "
               + "lo de toda la empresa (sin tienda ni centro elegido) va en «Sin centro».";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        ClientSize = new System.Drawing.Size(980, 600);
        Name = "FrmResultadosCentro";
        Text = "Resultados por centro de costo";
        ResumeLayout(false);
        PerformLayout();
    }
}
