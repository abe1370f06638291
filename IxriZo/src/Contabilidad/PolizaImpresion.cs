using System.Globalization;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Los textos de la póliza impresa: título, identificador, periodo, estatus, estampa, leyendas de
/// anulación, avisos y los importes con formato.
/// </summary>
internal static class PolizaImpresion
{
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Cargos, abonos y si cuadran (al centavo).</summary>
    internal readonly record struct Sumas(decimal Cargos, decimal Abonos)
    {
        public decimal Diferencia => Cargos - Abonos;
        public bool Cuadra => Math.Round(Diferencia, 2) == 0m;
    }

    internal static Sumas Totales(IReadOnlyList<PartidaPolizaImpresa> partidas)
        => new(partidas.Sum(p => p.Cargo), partidas.Sum(p => p.Abono));

    internal static string Titulo(int? tipo) => tipo switch
    {
        (int)TipoPoliza.Ingreso => "Póliza de ingresos",
        (int)TipoPoliza.Egresos => "Póliza de egresos",
        null => "Póliza contable",
        _ => "Póliza de diario",
    };

    private static string NombreTipo(int? tipo) => tipo switch
    {
        (int)TipoPoliza.Ingreso => "Ingresos",
        (int)TipoPoliza.Egresos => "Egresos",
        _ => "Diario",
    };

    /// <summary>«Diario 15 · 03/2025»; sin número, el interno.</summary>
    internal static string Identificador(EncabezadoPolizaImpresa e)
        => e.Numero is int n
            ? $"{NombreTipo(e.Tipo)} {n} · {e.Fecha:MM/yyyy}"
            : $"{NombreTipo(e.Tipo)} sin número (#{e.IdPoliza})";

    internal static string Periodo(DateTime fecha, bool enAjuste)
        => enAjuste
            ? $"Periodo de ajuste {fecha.Year}"
            : Mx.TextInfo.ToTitleCase(fecha.ToString("MMMM yyyy", Mx));

    internal static string Origen(EncabezadoPolizaImpresa e)
    {
        var partes = new[] { e.Modulo, e.Origen }.Where(s => !string.IsNullOrWhiteSpace(s));
        var texto = string.Join(" · ", partes);
        return e.IdDocumento is int d ? $"{texto} #{d}" : texto;
    }

    private static bool EsPreliminar(EncabezadoPolizaImpresa e)
        => string.Equals(e.Estatus, PolizaLibro.EstatusBorrador, StringComparison.OrdinalIgnoreCase);

    internal static string Estatus(EncabezadoPolizaImpresa e)
        => e.ContraAsiento is not null ? "Anulada"
           : EsPreliminar(e) ? "Preliminar"
           : string.IsNullOrWhiteSpace(e.Estatus) ? "Registrada" : e.Estatus;

    /// <summary>La estampa del encabezado y su tono; vacía si no hay nada que señalar.</summary>
    internal static (string Texto, TonoEstampa Tono) Estampa(EncabezadoPolizaImpresa e)
        => e.ContraAsiento is not null ? ("ANULADA", TonoEstampa.Advertencia)
           : e.AnulaA is not null ? ("CONTRA-PÓLIZA", TonoEstampa.Atencion)
           : EsPreliminar(e) ? ("PRELIMINAR", TonoEstampa.Atencion)
           : e.EnAjuste ? ("PERIODO DE AJUSTE", TonoEstampa.Informativo)
           : ("", TonoEstampa.Ninguno);

    /// <summary>La marca de agua del documento: PRELIMINAR si alguna lo es, ANULADA si todas lo están.</summary>
    internal static string MarcaDelDocumento(IEnumerable<EncabezadoPolizaImpresa> encabezados)
    {
        var lista = encabezados.ToList();
        if (lista.Any(EsPreliminar)) return "PRELIMINAR";
        return lista.Count > 0 && lista.All(e => e.ContraAsiento is not null) ? "ANULADA" : "";
    }

    /// <summary>Las leyendas de anulación (quién, cuándo, por qué y con qué contra-póliza).</summary>
    internal static IEnumerable<string> Leyendas(EncabezadoPolizaImpresa e)
    {
        if (e.ContraAsiento is int contra)
        {
            var quien = string.IsNullOrWhiteSpace(e.AnuladaPor) ? "" : " por " + e.AnuladaPor;
            var cuando = e.FechaAnulacion is DateTime f ? $" el {f:dd/MM/yyyy}" : "";
            var motivo = string.IsNullOrWhiteSpace(e.MotivoAnulacion) ? "" : ": " + e.MotivoAnulacion.Trim();
            yield return $"Anulada{cuando}{quien}{motivo}. La contra-póliza es la #{contra}.";
        }
        if (e.AnulaA is int anula)
            yield return $"Esta póliza anula la #{anula}.";
    }

    /// <summary>Los avisos de la póliza: sin partidas o que no cuadra.</summary>
    internal static IEnumerable<string> Avisos(PolizaImpresa p)
    {
        if (p.Partidas.Count == 0)
        {
            yield return "La póliza no tiene partidas.";
            yield break;
        }
        var t = Totales(p.Partidas);
        if (!t.Cuadra)
            yield return $"Los cargos y los abonos difieren por {Pesos(Math.Abs(t.Diferencia))}.";
    }

    internal static string Pesos(decimal importe) => importe.ToString("C2", Mx);

    /// <summary>El importe de una columna de cargo o abono; en blanco si es cero.</summary>
    internal static string Importe(decimal importe) => importe == 0m ? "" : importe.ToString("N2", Mx);
}
