using System;
using IxriZo.Contabilidad;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace IxriZo.Franquicias;

public static class CuentasContablesService
{
    /// <summary>Una fila del catálogo de cuentas visible al usuario.</summary>
    public sealed class Cuenta
    {
        public int IdCuenta { get; set; }
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string? Tipo { get; set; }
        public string? Rol { get; set; }
        public bool Activo { get; set; } = true;
    }

    /// <summary>Cuentas contables del traspaso a franquicia. Cada campo sale de su ROL en la tienda que lo mueve: mercancía,
    /// venta, costo y cuentas por cobrar son del ORIGEN; el inventario que entra sale del DESTINO. Un rol que la tienda
    /// no trae se toma de su cuenta legada (dbo.CuentasContables).</summary>
    public static TraspasoPoliza.Cuentas ObtenerCuentas(SqlConnection cnn, SqlTransaction? trx, int? idTiendaOrigen, int? idTiendaDestino,
        IEnumerable<decimal>? tasas = null)
    {
        // A missing role returns "", which G treats as "not configured" and falls back to the
        // legacy catalog.
        string R(Dictionary<string, string> m, string rol) => m.TryGetValue(rol, out var v) ? v : "";
        Dictionary<string, string> legado;
        string G(Dictionary<string, string> m, string rol, string rolLegado)
        {
            var o = R(m, rol);
            return string.IsNullOrEmpty(o) ? R(legado, rolLegado) : o;
        }

        Dictionary<string, string> p, c;
        try
        {
            p = IxriZo.Contabilidad.PolizaPeriodoService.LeerCuentasDeTienda(cnn, trx, idTiendaOrigen);
            // When origin and destination are the same store, or both are null, the roles are read
            // once and reused.
            c = (idTiendaDestino == idTiendaOrigen) ? p : IxriZo.Contabilidad.PolizaPeriodoService.LeerCuentasDeTienda(cnn, trx, idTiendaDestino);
            // The legacy catalog is read even if the stores bring every role, because
            // IVA_TRASLADADO, VENTAS_RESERVA and UTILIDAD_DIFERIDA come only from it.
            legado = RolesLegados(cnn, trx);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[CuentasContables.ObtenerCuentas] " + ex.Message, null);
            // Any read failure aborts the whole transfer. It does not continue with empty
            // accounts.
            throw new InvalidOperationException("No se pudieron leer las cuentas contables del traspaso a franquicia, así que no se movió nada: " + ex.Message, ex);
        }
        // Por TASA de IVA: la existencia de una tienda puede mezclar tasas.
        var noCobrado = new Dictionary<decimal, string>();
        var trasladadoPorTasa = new Dictionary<decimal, string>();
        // The 16% and 8% rates are always added to those passed in, so their accounts come out
        // even when tasas is null or empty. Duplicates are removed.
        foreach (var t in System.Linq.Enumerable.Distinct((tasas ?? Array.Empty<decimal>()).Concat(new[] { 0.16m, 0.08m })))
        {
            if (t <= 0) continue;   // 0% y exentos no llevan cuenta de IVA por tasa
            var nc = R(p, RolesCuenta.IvaNoCobrado(t));
            // A rate with no account configured is left out of the dictionary rather than stored
            // with an empty value.
            if (!string.IsNullOrEmpty(nc)) noCobrado[t] = nc;
            var tr = R(p, RolesCuenta.IvaTrasladado(t));
            if (!string.IsNullOrEmpty(tr)) trasladadoPorTasa[t] = tr;
        }
        return new TraspasoPoliza.Cuentas(
            G(p, "INVENTARIOS", "INV_FABRICA"),
            G(c, "INVENTARIOS", "INV_TIENDA"),
            G(p, "CLIENTES", "CXC_FRANQ"),
            R(legado, "IVA_TRASLADADO"), G(p, "VENTAS", "VENTAS"), G(p, "COSTO_VENTAS", "COSTO_VENTAS"),
            R(legado, "VENTAS_RESERVA"), R(legado, "UTILIDAD_DIFERIDA"))
            { MercanciasEnTerceros = R(p, "MERCANCIAS_EN_TERCEROS"),
              VentasTasa0 = R(p, "VENTAS_TASA_0"), VentasExentas = R(p, "VENTAS_EXENTAS"),
              IvaNoCobrado = (IReadOnlyDictionary<decimal, string>)noCobrado,
              IvaTrasladadoPorTasa = (IReadOnlyDictionary<decimal, string>)trasladadoPorTasa };
    }

    /// <summary>Roles del catálogo legado. Si un rol tiene varias cuentas, se toma la primera por IdCuenta.</summary>
    private static Dictionary<string, string> RolesLegados(SqlConnection cnn, SqlTransaction? trx)
    {
        // Roles are compared without regard to case, because they come from the database with
        // free-form spelling.
        var legado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var c = new SqlCommand(
            @"SELECT Rol, ISNULL(Codigo,'') AS Codigo FROM dbo.CuentasContables
               WHERE Rol IS NOT NULL AND ISNULL(Activo,1) = 1
               ORDER BY IdCuenta", cnn, trx);
        using var rd = c.ExecuteReader();
        while (rd.Read())
        {
            // TrimEnd removes the padding an NCHAR column would add. A blank role is skipped.
            var rol = (rd["Rol"]?.ToString() ?? "").TrimEnd();
            // Since the query is ordered by IdCuenta, the first account found for each role wins
            // and later duplicates are ignored.
            if (rol.Length > 0 && !legado.ContainsKey(rol)) legado[rol] = rd["Codigo"]?.ToString() ?? "";
        }
        return legado;
    }
}
