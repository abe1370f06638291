using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// El orquestador de la subida de datos de la sucursal a la central —el sentido inverso a la
    /// bajada— y de lo que tiene que estar puesto en la sucursal para hacerla.
    ///
    /// El plan no se escribe dos veces: sale del esquema de la central, y la sucursal sube lo que
    /// ese plan le deja, en orden de dependencias.
    /// </summary>
    public static class SyncSubidaLocal
    {
        /// <summary>
        /// Los días con que dura en la sucursal el marcado de los cambios que ella subirá a la
        /// central.
        /// </summary>
        public const int RetencionDias = 30;

        // ---------------------------------------------------------------- PLAN

        /// <summary>
        /// El plan de la subida contra la central —la sucursal no tiene plan propio: es lo que la
        /// central dice ser.
        /// </summary>
        public static PlanSync PlanDeLaCentral(string csCentral)
        {
            var d = SyncDescubrimiento.Descubrir(csCentral);
            // Deferred foreign-key edges are removed before the plan is resolved, so the
            // dependency order comes out without them. Those columns are projected separately
            // through ColumnasDiferidas when uploading.
            var plan = SyncEsquema.ResolverConClases(SyncTablas.SinAristasDiferidas(d));
            return plan;
        }

        /// <summary>
        /// Qué subiría desde esta sucursal a la central, en orden de dependencias.
        /// De aquí sale la lista que prepara <see cref="Aprovisionar"/>: nada de lo que sale aquí
        /// se escribe.
        /// </summary>
        public static IReadOnlyList<string> Planear(string csCentral)
            => SyncTablas.DeLaSubidaSiempreLocal(PlanDeLaCentral(csCentral));

        /// <summary>
        /// Deja lista esta sucursal para subir a la central: la banda de identidad de sus tablas y
        /// el marcado de cambios en el origen. La banda sale del número de la sucursal, que por eso
        /// es obligatorio.
        /// </summary>
        public static void Aprovisionar(string csTienda, string csCentral, int idTienda, IEnumerable<string> excluir = null)
        {
            // The identity band is derived from the store number, so zero or a negative number is
            // rejected before any schema work starts.
            if (idTienda <= 0)
                throw new ArgumentException(
                    "Aprovisionar una tienda necesita su número: de él sale su banda de identidad.",
                    nameof(idTienda));
            // If both connection strings point at the same database, provisioning would put store
            // bands and change tracking on the head office itself.
            if (ConexionRouter.MismaBaseDeDatos(csCentral, csTienda))
                throw new InvalidOperationException(
                    "La central y la tienda son la misma base de datos: no hay nada que aprovisionar.");

            var tablas = Planear(csCentral);
            // Lo que ya se aprovisionó queda fuera: las bandas y el marcado no se repiten.
            if (excluir != null)
            {
                var ya = new HashSet<string>(excluir, StringComparer.OrdinalIgnoreCase);
                // Comparison ignores case, matching how table names are compared elsewhere. An
                // exclusion list that ends up empty leaves the plan untouched.
                if (ya.Count > 0) tablas = tablas.Where(t => !ya.Contains(t)).ToList();
            }

            SyncProvision.AsegurarBandasIdentidadLocal(csTienda, idTienda, tablas);
            // El marcado de cambios se retiene RetencionDias días.
            SyncProvision.AsegurarChangeTrackingOrigen(csTienda, tablas, false, RetencionDias);
        }

        // ---------------------------------------------------------------- SUBIDA

        /// <summary>
        /// El ciclo de subida de esta sucursal a la central, en el orden del plan.
        /// </summary>
        public static List<SyncSubidaService.ResultadoTabla> Subir(string csTienda, string csCentral, Action<string> progreso = null)
        {
            if (ConexionRouter.MismaBaseDeDatos(csCentral, csTienda))
                throw new InvalidOperationException(
                    "La central y la tienda son la misma base de datos: no hay nada que subir.");

            var plan = PlanDeLaCentral(csCentral);
            var tablas = SyncTablas.DeLaSubidaSiempreLocal(plan);

            // Un ciclo de llaves foráneas la subida no sabe partirlo y mete a sus tablas al final en
            // orden alfabético: estos avisos son el rastro de por qué.
            if (plan.CiclosDetectados.Count > 0)
                AppLogger.Warn("[SyncSubidaLocal] ciclo de llaves foráneas que la subida no sabe partir: " +
                    string.Join(", ", plan.CiclosDetectados) + " (suben al final, en orden alfabético)");

            // The store uploads in the order the head office plan gives and applies the head
            // office's class filters, so the store keeps no upload plan of its own.
            var resultados = SyncSubidaService.Subir(
                csTienda, csCentral, progreso,
                soloTablas: SyncClases.FiltroSubida(ModoSync.SoloCentral),
                soloAltas: SyncClases.FiltroSoloAltas(ModoSync.SoloCentral),
                tablasEnOrden: tablas,
                columnasDiferidas: SyncTablas.ColumnasDiferidas,
                exigirColumnas: true);

            // Lo que corre de este lado y no salió del plan, con el motivo a la mano: sin esto se
            // daba como subido sin haberse mandado nunca.
            var barridas = SyncDescubrimiento.Descubrir(csTienda).Select(t => t.Nombre);
            var sinLlavePrimaria = new HashSet<string>(
                plan.Excluidas.Where(e => e.Motivo == MotivoExclusion.SinLlavePrimaria).Select(e => e.Nombre),
                StringComparer.OrdinalIgnoreCase);
            foreach (var tabla in SyncTablas.SubenSinSalirEnElPlan(plan, barridas))
            {
                // Tables excluded for having an empty primary key get their own reason. Every
                // other gap is read as the head office missing the table.
                string razon = sinLlavePrimaria.Contains(tabla)
                    ? "en la central esta tabla no tiene llave primaria: lo capturado aquí no puede subir renglón por renglón"
                    : "la central no tiene esta tabla: actualice la central antes de barrer esta tienda";
                resultados.Add(new SyncSubidaService.ResultadoTabla { Tabla = tabla, Error = razon });
                AppLogger.Warn($"[SyncSubidaLocal.{tabla}] {razon}");
                // A failure to write the log entry is only logged at debug level, so it cannot
                // stop the remaining tables from being reported.
                try
                {
                    SyncDb.RegistrarLog(csTienda, tabla, "subida", 0, 0L, razon);
                }
                catch (Exception exLog)
                {
                    AppLogger.Debug($"[SyncSubidaLocal.{tabla}] bitácora: {exLog.Message}");
                }
            }

            return resultados;
        }
    }
}
