using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Rastro de las partidas que se quitan o reducen en la pantalla de ventas
/// (<c>dbo.PartidasQuitadasVenta</c>): cada evento se anota con su captura y, al guardar,
/// la captura se liga a la venta o al documento que resultó.
/// </summary>
public static class PartidasQuitadasService
{
    /// <summary>
    /// Anota un evento de la captura con la tienda, caja, turno y usuario de la sesión.
    /// Devuelve <c>true</c> si quedó guardado (sin evento o sin tabla no se guarda nada).
    /// </summary>
    public static bool Registrar(Guid captura, PartidaQuitadaEvento? evento, int? idAutorizo)
    {
        if (evento == null || captura == Guid.Empty) return false;

        int? idTienda = ContextoOperacion.IdTienda;
        int? idCaja = ContextoOperacion.IdCaja;
        int? idCorte = CajaService.ObtenerIdCorteCajaActual(idTienda, idCaja);

        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NOT NULL
INSERT INTO dbo.PartidasQuitadasVenta
    (IdTienda, IdCaja, IdCorteCaja, IdUsuario, IdUsuarioAutorizo, Captura, Accion, IdArticulo,
     Clave, Descripcion, CantidadAntes, CantidadDespues, PrecioUnitario, Importe)
VALUES
    (@tienda, @caja, @corte, @usuario, @autorizo, @captura, @accion, @articulo,
     @clave, @descripcion, @antes, @despues, @precio, @importe);", cnn);
        cmd.Parameters.Add("@tienda", SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
        cmd.Parameters.Add("@caja", SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
        cmd.Parameters.Add("@corte", SqlDbType.Int).Value = (object?)idCorte ?? DBNull.Value;
        cmd.Parameters.Add("@usuario", SqlDbType.Int).Value = (object?)ContextoOperacion.IdUsuario ?? DBNull.Value;
        cmd.Parameters.Add("@autorizo", SqlDbType.Int).Value = (object?)idAutorizo ?? DBNull.Value;
        cmd.Parameters.Add("@captura", SqlDbType.UniqueIdentifier).Value = captura;
        cmd.Parameters.Add("@accion", SqlDbType.NVarChar, 20).Value = PartidaQuitada.Clave(evento.Accion);
        cmd.Parameters.Add("@articulo", SqlDbType.Int).Value = (object?)evento.IdArticulo ?? DBNull.Value;
        cmd.Parameters.Add("@clave", SqlDbType.NVarChar, 60).Value = evento.Clave ?? "";
        cmd.Parameters.Add("@descripcion", SqlDbType.NVarChar, 250).Value = evento.Descripcion ?? "";
        cmd.Parameters.Add("@antes", SqlDbType.Decimal).Value = evento.CantidadAntes;
        cmd.Parameters.Add("@despues", SqlDbType.Decimal).Value = evento.CantidadDespues;
        cmd.Parameters.Add("@precio", SqlDbType.Decimal).Value = evento.PrecioUnitario;
        cmd.Parameters.Add("@importe", SqlDbType.Decimal).Value = evento.Importe;
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Liga los eventos de la captura a la venta o al folio del documento, dentro de la
    /// transacción con que se guarda éste.
    /// </summary>
    public static void LigarEnTx(SqlConnection cnn, SqlTransaction? trx, Guid captura, int? idVenta, string? folio)
    {
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NOT NULL
UPDATE dbo.PartidasQuitadasVenta
   SET IdVenta = COALESCE(@venta, IdVenta),
       FolioDocumento = COALESCE(@folio, FolioDocumento)
 WHERE Captura = @captura;", cnn, trx);
        cmd.Parameters.Add("@venta", SqlDbType.Int).Value = idVenta is > 0 ? (object)idVenta.Value : DBNull.Value;
        cmd.Parameters.Add("@folio", SqlDbType.NVarChar, 30).Value =
            string.IsNullOrWhiteSpace(folio) ? DBNull.Value : (object)folio!.Trim();
        cmd.Parameters.Add("@captura", SqlDbType.UniqueIdentifier).Value = captura;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Liga la captura con una conexión propia (p. ej. a una cotización por su folio).</summary>
    public static void Ligar(Guid captura, int? idVenta, string? folio)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        LigarEnTx(cnn, null, captura, idVenta, folio);
    }

    /// <summary>
    /// Tras guardar la venta: si la liga dentro de la transacción no alcanzó a los eventos
    /// (quedaron sin venta ni folio), se ligan ahora. Un fallo solo se registra.
    /// </summary>
    public static void DespuesDeLigar(Guid captura, int? idVenta, string? folio)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var chk = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NULL THEN 0
            ELSE (SELECT COUNT(*) FROM dbo.PartidasQuitadasVenta
                   WHERE Captura = @captura AND IdVenta IS NULL AND FolioDocumento IS NULL) END;", cnn);
            chk.Parameters.Add("@captura", SqlDbType.UniqueIdentifier).Value = captura;
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) > 0)
                LigarEnTx(cnn, null, captura, idVenta, folio);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[PartidasQuitadas] no se ligó la captura {captura}: {ex.Message}");
        }
    }
}
