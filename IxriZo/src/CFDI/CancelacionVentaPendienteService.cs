using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI
{
    /// <summary>
    /// La cola de ventas por cancelar (<c>dbo.CancelacionVentaPendiente</c>): las ventas que se pidió
    /// cancelar junto con su factura mientras el SAT resolvía. Cuando la factura queda cancelada, cada
    /// venta se cancela sola o la termina una persona; si el SAT la rechaza, se descartan.
    /// </summary>
    internal static class CancelacionVentaPendienteService
    {
        /// <summary>Las ventas que se piden cancelar con la factura, y quién y dónde lo pidió.</summary>
        internal sealed record Solicitud(IReadOnlyList<int> IdsVenta, int? IdUsuarioSolicito, int? IdUsuarioAutorizo,
            int? IdTienda, int? IdCaja);

        /// <summary>Un renglón de la cola, con su factura y su venta.</summary>
        internal sealed record Pendiente(int Id, int IdFactura, string Factura, bool FacturaCancelada, int IdVenta,
            string? FolioVenta, DateTime FechaSolicitud, string Motivo, string Estado, string? Solicito);

        /// <summary>Lo que hizo la pasada automática: ventas canceladas y las que esperan a una persona.</summary>
        internal sealed record Automaticas(List<string> Canceladas, List<string> Esperando);

        private const string Select = @"
SELECT p.IdCancelacionVentaPendiente AS Id, p.IdFactura,
       ISNULL(f.Serie, N'') + ISNULL(CAST(f.Folio AS NVARCHAR(30)), N'') AS Factura,
       CAST(CASE WHEN ISNULL(f.Cancelada, 0) = 1 THEN 1 ELSE 0 END AS BIT) AS FacturaCancelada,
       p.IdVenta, v.Folio AS FolioVenta, v.Total, p.FechaSolicitud, p.Motivo, p.Estado,
       u.Usuario AS Solicito
  FROM dbo.CancelacionVentaPendiente p
  LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
  LEFT JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
  LEFT JOIN dbo.Usuarios u ON u.IdUsuario = p.IdUsuarioSolicito";

        internal static bool TablaExiste(SqlConnection cnn, SqlTransaction? trx = null)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.CancelacionVentaPendiente', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// El estado de la venta para las búsquedas: «Cancelada», «Por cancelar» si espera en la
        /// cola, o «Activa».
        /// </summary>
        internal static string EstadoVentaSql(SqlConnection cnn, string alias)
        {
            var pendiente = TablaExiste(cnn)
                ? $" WHEN EXISTS (SELECT 1 FROM dbo.CancelacionVentaPendiente cvp WHERE cvp.IdVenta = {alias}.IdVenta AND cvp.Estado = N'Pendiente') THEN N'Por cancelar'"
                : "";
            return $"CASE WHEN ISNULL({alias}.Cancelada, 0) = 1 THEN N'Cancelada'{pendiente} ELSE N'Activa' END";
        }

        /// <summary>Guarda en la cola las ventas de la solicitud; regresa cuántas quedaron.</summary>
        internal static int RegistrarEnTx(SqlConnection cnn, SqlTransaction trx, int idFactura, string motivo, Solicitud s)
        {
            int n = 0;
            foreach (var idVenta in s.IdsVenta.Distinct())
            {
                using var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.CancelacionVentaPendiente WHERE IdFactura = @f AND IdVenta = @v AND Estado = N'Pendiente')
    INSERT INTO dbo.CancelacionVentaPendiente (IdFactura, IdVenta, IdUsuarioSolicito, IdUsuarioAutorizo, IdTienda, IdCaja, Motivo)
    VALUES (@f, @v, @us, @ua, @t, @c, @m);", cnn, trx);
                cmd.Parameters.AddWithValue("@f", idFactura);
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@us", (object?)s.IdUsuarioSolicito ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ua", (object?)s.IdUsuarioAutorizo ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@t", (object?)s.IdTienda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@c", (object?)s.IdCaja ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@m", motivo ?? "");
                if (cmd.ExecuteNonQuery() > 0) n++;
            }
            return n;
        }

        /// <summary>El SAT rechazó la cancelación: las ventas pendientes de la factura se descartan.</summary>
        internal static void DescartarPorRechazoEnTx(SqlConnection cnn, SqlTransaction trx, int idFactura, string detalle)
            => Resolver(cnn, trx, "IdFactura = @id", idFactura, CancelacionDiferida.EstadoDescartada, detalle, null);

        /// <summary>La venta se canceló (por quien sea): su pendiente queda cerrado como cancelado.</summary>
        internal static void CerrarPorVentaCanceladaEnTx(SqlConnection cnn, SqlTransaction trx, int idVenta, string motivo, int? idUsuario)
        {
            if (!TablaExiste(cnn, trx)) return;
            Resolver(cnn, trx, "IdVenta = @id", idVenta, CancelacionDiferida.EstadoCancelada, motivo, idUsuario);
        }

        /// <summary>Cierra un pendiente con su estado y resultado; false si ya no estaba pendiente.</summary>
        internal static bool Cerrar(int id, string estado, string resultado, int? idUsuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return Resolver(cnn, null, "IdCancelacionVentaPendiente = @id", id, estado, resultado, idUsuario) > 0;
        }

        private static int Resolver(SqlConnection cnn, SqlTransaction? trx, string donde, int id, string estado,
            string resultado, int? idUsuario)
        {
            using var cmd = new SqlCommand($@"
UPDATE dbo.CancelacionVentaPendiente
   SET Estado = @e, Resultado = @r, FechaResuelta = {HorarioSistema.SqlAhora()}, IdUsuarioResolvio = @u
 WHERE {donde} AND Estado = N'Pendiente'", cnn, trx);
            cmd.Parameters.AddWithValue("@e", estado);
            cmd.Parameters.AddWithValue("@r", resultado.Length > 1000 ? resultado.Substring(0, 1000) : resultado);
            cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>Los pendientes de una factura.</summary>
        internal static IReadOnlyList<Pendiente> DeFactura(int idFactura)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!TablaExiste(cnn)) return Array.Empty<Pendiente>();
            using var da = new SqlDataAdapter(Select + " WHERE p.IdFactura = @f AND p.Estado = N'Pendiente'", cnn);
            da.SelectCommand.Parameters.AddWithValue("@f", idFactura);
            var dt = new DataTable();
            da.Fill(dt);
            return dt.Rows.Cast<DataRow>().Select(Renglon).ToList();
        }

        /// <summary>La bandeja: los pendientes, con el filtro de tiendas (« AND …» sobre v.IdTienda).</summary>
        internal static DataTable Listar(string filtroTienda)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var dt = new DataTable();
            if (!TablaExiste(cnn)) return dt;
            using var da = new SqlDataAdapter(Select + " WHERE p.Estado = N'Pendiente'" + filtroTienda
                + " ORDER BY p.FechaSolicitud", cnn);
            da.Fill(dt);
            return dt;
        }

        internal static Pendiente Renglon(DataRow r) => new(
            Convert.ToInt32(r["Id"]), Convert.ToInt32(r["IdFactura"]), Convert.ToString(r["Factura"]) ?? "",
            r["FacturaCancelada"] is bool b && b, Convert.ToInt32(r["IdVenta"]),
            r["FolioVenta"] is DBNull ? null : Convert.ToString(r["FolioVenta"]),
            Convert.ToDateTime(r["FechaSolicitud"]), Convert.ToString(r["Motivo"]) ?? "",
            Convert.ToString(r["Estado"]) ?? "", r["Solicito"] is DBNull ? null : Convert.ToString(r["Solicito"]));

        /// <summary>Cuántas ventas esperan a una persona: su factura ya está cancelada.</summary>
        internal static int ContarPorTerminar()
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return ContarPorTerminar(cnn, "");
        }

        internal static int ContarPorTerminar(SqlConnection cnn, string filtroTienda)
        {
            if (!TablaExiste(cnn)) return 0;
            using var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.CancelacionVentaPendiente p
  JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
  LEFT JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
 WHERE p.Estado = N'Pendiente' AND ISNULL(f.Cancelada, 0) = 1" + filtroTienda, cnn);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>Quién pidió la cancelación, para los avisos.</summary>
        internal static string Quien(Pendiente p) => string.IsNullOrWhiteSpace(p.Solicito) ? "un usuario" : p.Solicito!.Trim();

        /// <summary>La situación de la venta para decidir (la consulta de cancelación, en los términos de IxriZo.Core).</summary>
        internal static (CancelacionDiferida.Situacion, CancelacionVentaConsulta?) LeerSituacion(int idVenta)
        {
            var c = CancelacionVentaService.Consultar(idVenta);
            var situacion = new CancelacionDiferida.Situacion(c.Existe, c.YaCancelada, c.Folio, c.MotivoFacturaVigente,
                c.MotivoNoSeCancelaCompleta,
                c.ReintegroPrevisto.Select(r => new CancelacionDiferida.Reintegro(r.FormaPago, r.Monto)).ToList(),
                c.SaldoPendiente, c.AbonadoALaVenta);
            return (situacion, c.Existe ? c : null);
        }

        /// <summary>
        /// Confirmada la cancelación de la factura: cada venta que no le quita nada a una caja se
        /// cancela sola; las que ya no aplican se cierran como omitidas; el resto espera a una persona.
        /// </summary>
        internal static Automaticas AplicarAutomaticas(int idFactura)
        {
            var r = new Automaticas(new List<string>(), new List<string>());
            foreach (var p in DeFactura(idFactura))
            {
                var (situacion, _) = LeerSituacion(p.IdVenta);
                var d = CancelacionDiferida.Decidir(situacion);
                var folio = string.IsNullOrWhiteSpace(p.FolioVenta) ? "Id " + p.IdVenta : p.FolioVenta!;
                switch (d.Accion)
                {
                    case CancelacionDiferida.Accion.CancelarSola:
                        CancelacionVentaService.Cancelar(p.IdVenta, $"Cancelada con su factura {p.Factura}: {p.Motivo}");
                        r.Canceladas.Add(folio);
                        break;
                    case CancelacionDiferida.Accion.Omitir:
                        Cerrar(p.Id, CancelacionDiferida.EstadoOmitida, d.Motivo, null);
                        break;
                    default:
                        r.Esperando.Add($"{folio}: {d.Motivo}");
                        break;
                }
            }
            return r;
        }
    }
}
