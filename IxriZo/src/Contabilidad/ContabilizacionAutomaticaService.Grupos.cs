using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    public sealed partial class Resultado
    {
        /// <summary>Anota un renglón de nota de crédito de cliente que no lleva documento ni importe.</summary>
        public void Anotar(ResultadoRenglon resultado, string mensaje, string? detalle = null, int? tienda = null,
            string? origen = null, int? idPoliza = null)
            => Renglones.Add(new RenglonLote("NotaCreditoCliente", null, origen ?? detalle ?? "", null, 0m,
                resultado, mensaje, idPoliza, 1, tienda));
    }

    /// <summary>Renglón de una devolución de venta que no se asienta (o ya estaba), con su motivo.</summary>
    private static void Avisar(Resultado r, bool escribir, long idMovimiento, int? idTienda, int? idPoliza,
        DateTime? fecha, ResultadoRenglon resultado, string mensaje, string folio)
        => r.Renglones.Add(new RenglonLote("DevolucionVenta", idMovimiento <= int.MaxValue ? (int)idMovimiento : null,
            folio, fecha, 0m, resultado, mensaje, idPoliza, 1, idTienda));

    /// <summary>Liga la póliza con el documento que asentó (<c>PolizaDocumentos</c>).</summary>
    private static void InsertarLiga(SqlConnection cnn, SqlTransaction trx, int idPoliza, string tipoDocumento,
        int idDocumento, string folio, decimal importe, string asiento, int? idLote)
    {
        using var cmd = new SqlCommand(@"
INSERT INTO dbo.PolizaDocumentos (IdPoliza, TipoDocumento, IdDocumento, Folio, Importe, Asiento, IdLote)
VALUES (@p, @t, @d, @f, @i, @a, @l)", cnn, trx);
        cmd.Parameters.AddWithValue("@p", idPoliza);
        cmd.Parameters.AddWithValue("@t", tipoDocumento);
        cmd.Parameters.AddWithValue("@d", idDocumento);
        cmd.Parameters.AddWithValue("@f", (object?)folio ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@i", importe);
        cmd.Parameters.AddWithValue("@a", (object?)asiento ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@l", (object?)idLote ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Una póliza para un grupo de documentos (del día, de la tienda, de la razón social): en
    /// simulación solo se anota; al escribir, la póliza y la liga de cada documento van en una
    /// transacción. El renglón del lote dice cuántos documentos cubre y cómo terminó.
    /// </summary>
    private static void RegistrarGrupo(Resultado r, bool escribir, string tipoDocumento, string modulo, string origen,
        TipoPoliza tipo, string folio, string concepto, IReadOnlyList<PartidaIngreso> partidas, DateTime fecha,
        int? tienda, IEnumerable<(int, string, decimal, string)> documentos, Action alEscribir, int? idRazonSocial)
    {
        var docs = documentos.ToList();
        int? idDoc = docs.Count == 1 ? docs[0].Item1 : null;
        decimal importe = ContabilizacionAutomatica.Importe(partidas);
        if (!escribir)
        {
            r.Renglones.Add(new RenglonLote(tipoDocumento, idDoc, folio, fecha, importe, ResultadoRenglon.PorContabilizar,
                concepto, null, docs.Count, tienda));
            return;
        }
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("RegistrarGrupo");
            using var trx = cnn.BeginTransaction();
            var id = PolizaLibro.RegistrarEnTrx(cnn, trx, modulo, origen, idDoc, folio, concepto,
                partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                out string motivo, idTienda: tienda, fecha: fecha, tipo: tipo, idRazonSocial: idRazonSocial);
            if (id is null)
            {
                trx.Rollback();
                r.Renglones.Add(new RenglonLote(tipoDocumento, idDoc, folio, fecha, importe, ResultadoRenglon.Fallido, motivo,
                    null, docs.Count, tienda));
                return;
            }
            bool yaEstaba = PolizaLibro.YaEstaba(motivo);
            if (!yaEstaba)
                foreach (var (d, f, i, a) in docs)
                    InsertarLiga(cnn, trx, id.Value, tipoDocumento, d, f, i, a, r.IdLote);
            trx.Commit();
            if (!yaEstaba) alEscribir();
            r.Renglones.Add(new RenglonLote(tipoDocumento, idDoc, folio, fecha, importe,
                yaEstaba ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado, concepto, id, docs.Count, tienda));
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[ContabilizacionAutomatica] {tipoDocumento} {folio}: {ex.Message}");
            r.Renglones.Add(new RenglonLote(tipoDocumento, idDoc, folio, fecha, importe, ResultadoRenglon.Fallido, ex.Message,
                null, docs.Count, tienda));
        }
    }
}
