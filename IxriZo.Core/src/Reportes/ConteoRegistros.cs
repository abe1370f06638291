/*
 * Builds the Spanish record-count caption for a report, with thousands separators and a filtered
 * form when fewer rows are shown than exist.
 */
using System.Globalization;

namespace IxriZo.Core.Reportes;

public static class ConteoRegistros
{
    public static string Texto(int visibles, int totales)
    {
        if (visibles < 0) visibles = 0;
        if (totales < visibles) totales = visibles;
        string v = visibles.ToString("#,##0", CultureInfo.InvariantCulture);
        // Texto(1200, 5000) gives "1,200 de 5,000 registros (filtrados)"; in this form the plural
        // follows the total.
        if (totales > visibles)
        {
            string t = totales.ToString("#,##0", CultureInfo.InvariantCulture);
            return $"{v} de {t} {Palabra(totales)} (filtrados)";
        }
        return v + " " + Palabra(visibles);
    }

    private static string Palabra(int n) => n == 1 ? "registro" : "registros";
}
