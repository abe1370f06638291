using System;
using System.Data;
using System.Text;
using IxriZo.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Pone en el ticket de la venta lo que se recibió con la orden: folio, fechas, ubicación,
    /// quién recibió y defectos conocidos.
    ///
    /// Va en las observaciones que recibe el ticket, así que sale en cualquier impresión de la venta.
    /// </summary>
    public static class PapelLavanderiaService
    {
        /// <summary>
        /// Any error reading the settings falls back to the defaults, so printing never depends on
        /// the configuration being readable.
        /// </summary>
        public static PapelLavanderia.Opciones Opciones()
        {
            try
            {
                var cfg = new ConfigService();
                return PapelLavanderia.Leer(clave => cfg.Get(clave));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[PapelLavanderia] opciones: " + ex.Message);
                return PapelLavanderia.DeFabrica;
            }
        }

        /// <summary>Observaciones con el papel de lavandería al final; sin cambios si no aplica.</summary>
        public static string ObservacionesDelTicket(string observaciones, int idVenta)
        {
            var obs = observaciones ?? string.Empty;
            // A sale id of zero or less has no laundry order to look up.
            if (idVenta <= 0) return obs;
            try
            {
                // With the laundry module off, tickets print unchanged even if orders still point
                // at the sale.
                if (!ModuloEncendido()) return obs;
                var op = Opciones();
                if (!op.TicketLlevaAlgo) return obs;
                var datos = DatosDeLaVenta(idVenta);
                if (datos == null) return obs;     // la venta no es de lavandería: ticket normal
                return PapelLavanderia.AgregarAObservaciones(obs, PapelLavanderia.TextoTicket(op, datos));
            }
            catch (Exception ex)
            {
                // El ticket no se cancela por esto: se imprime como traía.
                AppLogger.Debug($"[PapelLavanderia] ticket de la venta {idVenta}: {ex.Message}");
                return obs;
            }
        }

        /// <summary>
        /// A module missing from the menu catalog counts as switched off.
        /// </summary>
        private static bool ModuloEncendido()
        {
            foreach (var m in ModulosMenu.Catalogo)
                if (string.Equals(m.Clave, "LAVANDERIA", StringComparison.OrdinalIgnoreCase))
                    return ModulosMenu.Habilitado(m);
            return false;
        }

        private static PapelLavanderia.DatosOrden DatosDeLaVenta(int idVenta)
        {
            // Si la venta cubre varias órdenes, el papel lleva la primera.
            int idPadre;
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.LavOrdenes','U') IS NOT NULL
    EXEC sp_executesql N'
SELECT TOP 1 o.IdOrden, o.Folio, o.FechaRecepcion, o.FechaPrometida, o.FechaEntrega, o.Observaciones,
       u.Nombre AS Ubicacion, us.Nombre AS Recibio
  FROM dbo.LavOrdenes o
  LEFT JOIN dbo.LavUbicaciones u  ON u.IdUbicacion = o.IdUbicacion
  LEFT JOIN dbo.Usuarios       us ON us.IdUsuario  = o.IdUsuarioRecibe
 WHERE o.IdVenta = @ven
 ORDER BY o.IdOrden', N'@ven INT', @ven;", cnn))
            {
                cmd.Parameters.AddWithValue("@ven", idVenta);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            // Null tells the caller the sale is not a laundry sale.
            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            idPadre = Convert.ToInt32(r["IdOrden"]);
            return new PapelLavanderia.DatosOrden(
                Folio:    Txt(r["Folio"]),
                FechaRecepcion: Fec(r["FechaRecepcion"]),
                FechaPrometida: Fec(r["FechaPrometida"]),
                FechaEntrega: Fec(r["FechaEntrega"]),
                Ubicacion: Txt(r["Ubicacion"]),
                Recibio: Txt(r["Recibio"]),
                EstadoPrendas: EstadoAlRecibir(idPadre, Txt(r["Observaciones"]))
            );
        }

        /// <summary>Cómo llegó la ropa — defectos conocidos y notas de recepción.</summary>
        public static string EstadoAlRecibir(int idOrden, string observaciones)
        {
            var sb = new StringBuilder();
            try
            {
                // A failure reading defects is only logged; the reception notes are still added
                // below.
                foreach (DataRow r in LavanderiaReclamoService.ObtenerDefectosDeOrden(idOrden).Rows)
                {
                    var prenda = Txt(r["Prenda"]);
                    var defecto = Txt(r["Defecto"]);
                    var nota = Txt(r["Nota"]);
                    // Rows without a defect are skipped even if they have a garment or a note.
                    // Example: garment "Saco", defect "Mancha", note "manga" gives "Saco: Mancha
                    // (manga)".
                    if (defecto.Length == 0) continue;
                    sb.Append(prenda.Length > 0 ? prenda + ": " + defecto : defecto);
                    if (nota.Length > 0) sb.Append($" ({nota})");
                    sb.AppendLine();
                }
            }
            catch (Exception ex) { AppLogger.Debug("[PapelLavanderia] defectos: " + ex.Message); }

            var obs = (observaciones ?? string.Empty).Trim();
            if (obs.Length > 0) sb.AppendLine(obs);
            // TrimEnd drops the last line break, so an order with nothing to report gives an empty
            // string.
            return sb.ToString().TrimEnd();
        }

        private static string Txt(object v) => v == null || v == DBNull.Value ? string.Empty : Convert.ToString(v)?.Trim() ?? string.Empty;
        private static DateTime? Fec(object v) => v == null || v == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(v);
    }
}
