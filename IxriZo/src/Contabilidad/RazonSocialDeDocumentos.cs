using IxriZo.Core.Contabilidad;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// La razón social de cada documento que se asienta: el resolutor del catálogo más lo que ya dicen
/// las pólizas y las ligas. Lo ya asentado conserva su libro; lo nuevo se resuelve por caja y tienda.
/// </summary>
public sealed class RazonSocialDeDocumentos
{
    private RazonSocialDeDocumentos(ResolutorRazonSocial rs) => Rs = rs;

    /// <summary>El resolutor del catálogo de razones sociales.</summary>
    public ResolutorRazonSocial Rs { get; }

    /// <summary>Lee el catálogo con su propia conexión.</summary>
    public static RazonSocialDeDocumentos Leer() => new(RazonesSocialesService.Resolutor());

    /// <summary>Lee el catálogo con la conexión (y transacción) del llamador.</summary>
    public static RazonSocialDeDocumentos Leer(SqlConnection cnn, SqlTransaction? trx = null)
        => new(RazonesSocialesService.Resolutor(cnn, trx));

    /// <summary>Deja el aviso de la resolución en la lista, una sola vez.</summary>
    public static void Avisar(List<string> avisos, ResolucionRazonSocial r)
    {
        if (!string.IsNullOrWhiteSpace(r.Aviso) && !avisos.Contains(r.Aviso!)) avisos.Add(r.Aviso!);
    }

    /// <summary>Sufijo del folio de la póliza: solo separa las de una razón que no es la principal.</summary>
    public string Sufijo(int? idRazonSocial, DateTime fecha)
        => Rs.Separa(fecha) && idRazonSocial is int id && id != Rs.Principal ? "-RS" + id : "";

    /// <summary>Texto que se agrega al concepto con el nombre de la razón social, si se separa.</summary>
    public string EnConcepto(int? idRazonSocial, DateTime fecha)
    {
        var nombre = Rs.Separa(fecha) ? Rs.NombreDe(idRazonSocial) : "";
        return nombre.Length > 0 ? " — " + nombre : "";
    }

    /// <summary>La razón social de una caja (y tienda) en la fecha.</summary>
    public ResolucionRazonSocial DeCaja(int? idCaja, int? idTienda, DateTime fecha)
        => Rs.DeDocumento(idCaja, null, idTienda, fecha);

    /// <summary>
    /// La razón social de una venta: la de su caja (leída de la venta si no se da) en la fecha.
    /// </summary>
    public ResolucionRazonSocial DeVenta(SqlConnection cnn, int idVenta, int? idCaja, int? idTienda, DateTime fecha,
        SqlTransaction? trx = null)
    {
        if (!Rs.Separa(fecha)) return new ResolucionRazonSocial(Rs.Principal);
        if (idCaja is null)
        {
            using var cmd = new SqlCommand("SELECT IdCaja FROM dbo.Ventas WHERE IdVenta = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idVenta);
            var v = cmd.ExecuteScalar();
            idCaja = v is null or DBNull ? null : Convert.ToInt32(v);
        }
        return Rs.DeDocumento(idCaja, null, idTienda, fecha);
    }

    /// <summary>
    /// La razón social de una compra: la de su póliza si ya se asentó; si no, la de su almacén y tienda.
    /// </summary>
    public ResolucionRazonSocial DeCompra(SqlConnection cnn, int idCompra, int? idTienda, DateTime fecha,
        SqlTransaction? trx = null)
    {
        if (DePoliza(cnn, "Compras", "Compra", idCompra, trx) is int id) return new ResolucionRazonSocial(id);
        if (!Rs.Separa(fecha)) return new ResolucionRazonSocial(Rs.Principal);
        using var cmd = new SqlCommand("SELECT IdAlmacen, IdTienda FROM dbo.Compras WHERE IdCompra = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idCompra);
        using var rd = cmd.ExecuteReader();
        int? almacen = null;
        if (rd.Read())
        {
            almacen = rd.IsDBNull(0) ? null : Convert.ToInt32(rd.GetValue(0));
            if (!rd.IsDBNull(1)) idTienda ??= Convert.ToInt32(rd.GetValue(1));
        }
        return Rs.DeDocumento(null, almacen, idTienda, fecha);
    }

    /// <summary>La razón social del documento de un renglón del libro de proveedores (su compra).</summary>
    public ResolucionRazonSocial DeCompraDelRenglon(SqlConnection cnn, int idCompra, int? idTienda, DateTime fecha,
        SqlTransaction? trx = null)
        => DeCompra(cnn, idCompra, idTienda, fecha, trx);

    /// <summary>La razón social de la póliza registrada de un documento; null si no la tiene.</summary>
    public int? DePoliza(SqlConnection cnn, string modulo, string origen, int idDocumento, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NOT NULL
    EXEC sp_executesql N'SELECT TOP 1 IdRazonSocial FROM dbo.Polizas
        WHERE Modulo = @m AND Origen = @o AND IdDocumento = @id AND ISNULL(Estatus, N''Registrada'') = N''Registrada''
        ORDER BY IdPoliza DESC', N'@m NVARCHAR(30), @o NVARCHAR(40), @id INT', @m, @o, @id;", cnn, trx);
        cmd.Parameters.AddWithValue("@m", modulo);
        cmd.Parameters.AddWithValue("@o", origen);
        cmd.Parameters.AddWithValue("@id", idDocumento);
        var v = cmd.ExecuteScalar();
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>La razón social de la póliza ligada (vigente) a un documento; null si no hay liga.</summary>
    public int? DeLiga(SqlConnection cnn, string tipoDocumento, int idDocumento, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NOT NULL AND COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NOT NULL
    EXEC sp_executesql N'SELECT TOP 1 p.IdRazonSocial FROM dbo.PolizaDocumentos d
        JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
        WHERE d.TipoDocumento = @t AND d.IdDocumento = @id AND d.Vigente = 1
        ORDER BY d.IdPolizaDocumento DESC', N'@t NVARCHAR(30), @id INT', @t, @id;", cnn, trx);
        cmd.Parameters.AddWithValue("@t", tipoDocumento);
        cmd.Parameters.AddWithValue("@id", idDocumento);
        var v = cmd.ExecuteScalar();
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }
}
