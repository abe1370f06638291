/*
 * Builds the cards of a Kanban board of open production orders from dbo.OrdenesProduccion and
 * OrdenOperacionesService. Each card's stage comes from the first operation not yet completed. The
 * start, finish and move actions work by starting or finishing operations through that service,
 * never by writing a stage directly. The board columns are the active stages listed by
 * EtapasProduccionService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Helpers;

//=============================================================================
// TrackerProduccionService
//
// Fuente de la vista tablero Kanban por órdenes. NO es servicio nuevo de control: CONSUME
// EtapasProduccionService y OrdenOperacionesService.
//
// Encadenamiento de etapas: EstadoOperacionActual se alimenta del avance de OPERACIONES
// (Iniciar/Terminar pasos). La "etapa actual" de la orden es la primera operación no completada.
// Mover a otra columna = terminar lo hecho y dejar en curso la del destino.
// =============================================================================
namespace IxriZo.Produccion
{
    public static class TrackerProduccionService
    {
        /// <summary>
        /// Both services must report their tables before the board can be shown.
        /// </summary>
        public static bool Disponible()
            => EtapasProduccionService.TablaExiste() && OrdenOperacionesService.TablaExiste();

        public static List<EtapasProduccionService.Etapa> Columnas()
            => EtapasProduccionService.Listar(soloActivas: true);

        /// <summary>Órdenes abiertas (no Terminada/Cancelada) con su etapa actual y costo.</summary>
        public static List<Tarjeta> Tarjetas(int idTienda = 0)
        {
            // A failed order query returns the cards read so far, with no operation data or cost.
            var lista = new List<Tarjeta>();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("Tarjetas");
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT o.IdOrden, ISNULL(o.Folio,'') AS Folio, ISNULL(a.Nombre,'') AS PT,
                           ISNULL(o.CantidadPlaneada,0) AS Cant, ISNULL(o.Estado,'') AS Estado
                    FROM dbo.OrdenesProduccion o
                    LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT
                    WHERE ISNULL(o.Estado,'') NOT IN (N'Terminada', N'Cancelada')"
                    + (idTienda > 0 ? " AND o.IdTienda = @ti" : "")
                    + " ORDER BY o.FechaPlan, o.IdOrden", cn);
                if (idTienda > 0) cmd.Parameters.AddWithValue("@ti", idTienda);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) lista.Add(new Tarjeta
                {
                    IdOrden = Convert.ToInt32(dr["IdOrden"]),
                    Folio = dr["Folio"]?.ToString() ?? "",
                    ProductoTerminado = dr["PT"]?.ToString() ?? "",
                    Cantidad = Convert.ToDecimal(dr["Cant"]),
                    Estado = dr["Estado"]?.ToString() ?? ""
                });
            }
            catch (Exception ex) { AppLogger.Debug("[Tracker.Tarjetas] " + ex.Message); return lista; }

            // Each card makes its own Obtener and MaterialBase calls, so the number of calls grows
            // with the number of open orders.
            foreach (var t in lista)
            {
                var ops = OrdenOperacionesService.Obtener(t.IdOrden);
                t.TieneOperaciones = ops.Count > 0;
                t.TodasTerminadas = ops.Count > 0 && ops.All(o => o.Completada);
                // The current operation is the first incomplete one, in the order Obtener returns
                // them.
                var actual = ops.FirstOrDefault(o => !o.Completada);
                if (actual != null)
                {
                    t.IdOperacionActual = actual.IdOrdenOperacion;
                    t.EstadoOperacionActual = actual.Estado;
                    // If the current operation has no stage, the card uses the next incomplete
                    // operation that has one.
                    t.IdEtapaActual = actual.IdEtapa
                        ?? ops.Where(o => !o.Completada && o.IdEtapa.HasValue).Select(o => o.IdEtapa).FirstOrDefault();
                }
                else if (ops.Count > 0)
                    t.IdEtapaActual = ops.Where(o => o.IdEtapa.HasValue).Select(o => o.IdEtapa).LastOrDefault();

                decimal mat = OrdenOperacionesService.MaterialBase(t.IdOrden);
                decimal mo = ops.Where(o => o.Completada).Sum(o => o.CostoMO);
                // Labor cost counts only completed operations. For example, material 100.5 plus
                // labor 20.004 rounds to 120.50.
                t.CostoAcumulado = decimal.Round(mat + mo, 2);
            }
            return lista;
        }

        /// <summary>Inicia la operación actual de la orden.</summary>
        public static void IniciarActual(int idOrden)
        {
            // Does nothing when every operation is completed or the order has none.
            var actual = OrdenOperacionesService.Obtener(idOrden).FirstOrDefault(o => !o.Completada);
            if (actual != null) OrdenOperacionesService.Iniciar(actual.IdOrdenOperacion);
        }

        public static void TerminarActual(int idOrden)
        {
            var actual = OrdenOperacionesService.Obtener(idOrden).FirstOrDefault(o => !o.Completada);
            if (actual != null) OrdenOperacionesService.Terminar(actual.IdOrdenOperacion); // CostoMO no manual aquí
        }

        /// <summary>Drag&drop a otra columna: terminar lo hecho y poner en Proceso la de destino.</summary>
        public static void MoverAEtapa(int idOrden, int idEtapaDestino)
        {
            // Inactive stages are included in the listing below, so their Orden still counts when
            // comparing positions.
            if (idOrden <= 0 || idEtapaDestino <= 0) return;
            var etapas = EtapasProduccionService.Listar();
            var destino = etapas.FirstOrDefault(e => e.IdEtapa == idEtapaDestino);
            // An unknown destination gets int.MaxValue, so every incomplete operation whose stage
            // is known gets finished.
            int ordenDestino = destino?.Orden ?? int.MaxValue;
            var porId = etapas.ToDictionary(e => e.IdEtapa, e => e.Orden);
            foreach (var op in OrdenOperacionesService.Obtener(idOrden))
            {
                if (!op.IdEtapa.HasValue) continue;
                // Operations whose stage is missing from the listing rank as int.MaxValue. They
                // are never finished by this rule.
                int ordEtapa = porId.TryGetValue(op.IdEtapa.Value, out int o) ? o : int.MaxValue;
                // For example, with stages Corte(1), Costura(2) and Empaque(3), moving to Empaque
                // finishes the incomplete Corte and Costura operations and starts Empaque's.
                // Moving backward reopens nothing that is already completed.
                if (ordEtapa < ordenDestino && !op.Completada)
                    OrdenOperacionesService.Terminar(op.IdOrdenOperacion);
                else if (op.IdEtapa.Value == idEtapaDestino && !op.Completada)
                    OrdenOperacionesService.Iniciar(op.IdOrdenOperacion);
            }
        }

        /// <summary>
        /// IdOperacionActual stays 0 and IdEtapaActual stays null when the order has no incomplete
        /// operation.
        /// </summary>
        public sealed class Tarjeta
        {
            public int IdOrden { get; set; }
            public string Folio { get; set; } = "";
            public string ProductoTerminado { get; set; } = "";
            public decimal Cantidad { get; set; }
            public string Estado { get; set; } = "";
            public int? IdEtapaActual { get; set; }
            public int IdOperacionActual { get; set; }
            public string EstadoOperacionActual { get; set; } = "";
            public bool TodasTerminadas { get; set; }
            public bool TieneOperaciones { get; set; }
            public decimal CostoAcumulado { get; set; }
        }
    }
}
