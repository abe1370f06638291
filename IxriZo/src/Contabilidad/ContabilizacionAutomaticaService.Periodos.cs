using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

// Rangos de las pólizas de periodo y cuentas de caja por tienda.
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Los rangos de días que cubren las pólizas de periodo vigentes de un módulo y origen
    /// (p. ej. Ingresos/PeriodoVentas): lo que el lote ya no debe asentar documento a documento.
    /// </summary>
    private static List<RangoCubierto> LeerRangosDePeriodo(SqlConnection cnn, string modulo, string origen)
    {
        var rangos = new List<RangoCubierto>();
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.Polizas', N'U') IS NOT NULL
    SELECT p.IdPoliza, p.IdDocumento, p.Fecha, ISNULL(p.Concepto, N'') AS Concepto, ISNULL(p.Folio, N'') AS Folio
      FROM dbo.Polizas p
     WHERE p.Modulo = @m AND p.Origen = @o AND " + PolizaLibroSql.SinContraAsiento("p"), cnn);
        cmd.Parameters.AddWithValue("@m", modulo);
        cmd.Parameters.AddWithValue("@o", origen);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            if (ContabilizacionAutomatica.RangoDePolizaDePeriodo(Int(rd["IdDocumento"]), Convert.ToDateTime(rd["Fecha"]),
                    rd["Concepto"].ToString() ?? "", Convert.ToInt32(rd["IdPoliza"]), rd["Folio"].ToString() ?? "") is { } rango)
                rangos.Add(rango);
        return rangos;
    }

    /// <summary>
    /// El motivo por el que el periodo no puede registrarse porque se sobrepone con una póliza de
    /// periodo ya registrada, o vacío si no se sobrepone.
    /// </summary>
    public static string SobreposicionPeriodo(DateTime desde, DateTime hasta)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        foreach (var (modulo, origen) in new[] { ("Ingresos", "PeriodoVentas"), ("Costo", "PeriodoCosto") })
            if (ContabilizacionAutomatica.Sobrepuesto(desde, hasta, LeerRangosDePeriodo(cnn, modulo, origen)) is { } r)
                return $"El periodo se sobrepone con la póliza {r.Folio} ({modulo}), que cubre del " +
                       $"{r.Desde:dd/MM/yyyy} al {r.Hasta:dd/MM/yyyy}.";
        return "";
    }

    /// <summary>
    /// Las cuentas de efectivo de la tienda (caja, bóveda, sobrantes y faltantes), leídas una vez por
    /// tienda; los avisos y los roles que faltan van al resultado del lote.
    /// </summary>
    private static CuentasCorteCaja CuentasCajaDeTienda(SqlConnection cnn, int? tienda,
        Dictionary<int, CuentasCorteCaja> cache, Resultado r)
    {
        int clave = tienda ?? 0;
        if (cache.TryGetValue(clave, out var c)) return c;
        var mapa = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var avisos);
        foreach (var a in avisos) if (!r.Avisos.Contains(a)) r.Avisos.Add(a);
        c = CuentasCaja(mapa);
        if (c.Caja.Length == 0) r.RolesFaltantes.Add(RolesCuenta.Caja);
        return cache[clave] = c;
    }

    /// <summary>La cuenta de CAJA que manda para la tienda (vacía si el catálogo no la tiene).</summary>
    internal static string CuentaCajaDeTienda(SqlConnection cnn, int tienda)
        => CuentasCaja(PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda)).Caja;

    // Sin la cuenta de sobrantes por aclarar, el sobrante va directo a sobrantes de caja.
    private static CuentasCorteCaja CuentasCaja(Dictionary<string, string> mapa)
    {
        string sobrantes = PolizaPeriodoService.Cuenta(mapa, RolesCuenta.SobrantesPorAclarar);
        return new CuentasCorteCaja(PolizaPeriodoService.Cuenta(mapa, RolesCuenta.Caja),
            PolizaPeriodoService.Cuenta(mapa, RolesCuenta.Boveda),
            sobrantes.Length > 0 ? sobrantes : PolizaPeriodoService.Cuenta(mapa, RolesCuenta.SobrantesDeCaja),
            PolizaPeriodoService.Cuenta(mapa, RolesCuenta.FaltantesDeCaja));
    }

    /// <summary>El renglón de un traspaso entre cajas en el lote: va con la tienda destino, la que lleva la póliza.</summary>
    private static RenglonLote Renglon(ResultadoRenglon res, string motivo, int? idPoliza, TraspasoContable t,
        string folio, DateTime dia)
        => new("TraspasoCaja", t.Id, folio, dia, t.Monto, res, motivo, idPoliza, 1, t.IdTiendaDestino);
}
