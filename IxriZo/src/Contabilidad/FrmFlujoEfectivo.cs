using System;
using System.Data;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad
{
    /// <summary>Estado de flujos de efectivo, método <b>indirecto</b>.</summary>
    public sealed partial class FrmFlujoEfectivo : FrmReporteContableBase
    {
        // Se guarda para el resumen y para el motivo del reporte vacío; sin esto el usuario
        // no sabría por qué.
        private EstadoFlujoEfectivo? _ultimo;

        public FrmFlujoEfectivo() => InitializeComponent();

        /// <summary>
        /// Accounts closed in the balance are excluded from the trial balance. The statement is
        /// kept in _ultimo so the summary and the empty-report reason can be built from this same
        /// run.
        /// </summary>
        protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
        {
            var balanza = ContabilidadService.ArmarBalanza(ejercicio, desde, hasta,
                CierreEnBalanza.Excluir, RazonSocialElegida);

            var f = FlujoEfectivoIndirecto.Construir(balanza, ContabilidadService.LeerArbol(true));
            _ultimo = f;
            return Tabla(f);
        }

        /// <summary>El estado entero, incluido el saldo final.</summary>
        internal static DataTable Tabla(EstadoFlujoEfectivo f)
        {
            var tabla = new DataTable();
            tabla.Columns.Add("Seccion", typeof(string));
            tabla.Columns.Add("Cuenta", typeof(string));
            tabla.Columns.Add("Nombre", typeof(string));
            tabla.Columns.Add("Importe", typeof(decimal));

            // When Emite is false the table has columns but no rows, and MotivoDelVacio supplies
            // the reason.
            if (!f.Emite) return tabla; // vacío → el reporte dice el motivo

            // Indirect method: it starts from the net profit, and the detail rows that follow
            // adjust it.
            tabla.Rows.Add("Actividades de operación", "",
                "Utilidad (pérdida) neta del periodo", f.UtilidadNeta);

            foreach (var r in f.Renglones)
                tabla.Rows.Add(FlujoEfectivoIndirecto.NombreSeccion(r.Seccion),
                    r.Cuenta, r.Nombre, r.Importe);

            tabla.Rows.Add("── TOTALES ──", "", "Flujo neto de actividades de operación", f.FlujoOperacion);
            tabla.Rows.Add("── TOTALES ──", "", "Flujo neto de actividades de inversión", f.Inversion);
            tabla.Rows.Add("── TOTALES ──", "", "Flujo neto de actividades de financiamiento", f.Financiamiento);

            // If SinClasificar is nonzero, the three section totals alone will not add up to the
            // net increase, so this row makes that gap visible.
            if (f.SinClasificar != 0m) // solo si existe: no se inventa un renglón vacío
                tabla.Rows.Add("── TOTALES ──", "", "Partidas sin clasificar", f.SinClasificar);

            tabla.Rows.Add("── TOTALES ──", "", "Incremento (disminución) neto de efectivo", f.IncrementoNeto);
            tabla.Rows.Add("── TOTALES ──", "", "Efectivo al inicio del periodo", f.EfectivoInicial);
            tabla.Rows.Add("── TOTALES ──", "", "Efectivo al final del periodo", f.EfectivoFinal);
            return tabla;
        }

        protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
        {
            string motivo = base.MotivoDelVacio(desde, hasta);
            // The base reason takes priority. The statement's own reason is used only when the
            // base gives none, and an empty string means there is no reason.
            return motivo.Length > 0 ? motivo : _ultimo?.Motivo ?? "";
        }

        protected override string ResumenDe(DataTable dt)
        {
            // Con un estado ya calculado, el resumen es su diagnóstico.
            return _ultimo != null
                ? FlujoEfectivoIndirecto.Diagnostico(_ultimo)
                : base.ResumenDe(dt);
        }
    }
}
