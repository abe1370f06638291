/*
 * Checks once a minute on a WinForms timer whether to offer the POS user today's cyclic count.
 * Each tick first makes cheap checks: the owner form is alive, no question is on screen, the
 * feature is on, the day is not yet resolved, no sale is in progress, the register is open and a
 * warehouse is set. It then counts the proposed articles and lets
 * SugerenciaConteoCiclicoPos.Evaluar apply the configured days and hours. If a count is suggested,
 * the question is queued on the owner form; any answer resolves the day, and Yes opens
 * FrmConteoCiclicoRapido behind a permission check.
 */
using System;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Sugerencia de conteo cíclico en el POS. Mientras la caja está abierta en
    /// el día y la hora configurados, revisa la señal de forma periódica (no al
    /// arranque, por si la caja se abre después) y, una vez por día, avisa que toca
    /// contar. Al aceptar abre la ventana de captura rápida.
    /// </summary>
    public static class ConteoCiclicoPosSugerenciaService
    {
        private static Timer _timer;
        private static Form _ownerForm;
        /// <summary>
        /// Together with _resueltoHoy, this limits the question to one answer per date; both are
        /// static, so they survive Stop and Start.
        /// </summary>
        private static DateTime _diaEstado = DateTime.MinValue;
        private static bool _resueltoHoy;
        private static bool _mostrandose;

        /// <summary>Se llama al abrir el POS, una vez cargada la sesión.</summary>
        public static void Start(Form ownerForm)
        {
            // The owner form is replaced even when the timer already runs, so calling Start again
            // moves the dialog to the new form without creating a second timer.
            _ownerForm = ownerForm;
            if (_timer != null) return;

            // 60000 ms gives one check per minute.
            _timer = new Timer { Interval = 60000 };
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
        }

        public static void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        private static void Tick()
        {
            try
            {
                if (_ownerForm == null || _ownerForm.IsDisposed) return;
                if (_mostrandose) return;
                if (!ConteoCiclicoPosConfig.Habilitado) return;

                var ahora = HorarioSistema.Ahora();
                // On the first tick of a new date the day flag is cleared.
                if (_diaEstado.Date != ahora.Date)
                {
                    _diaEstado = ahora.Date;
                    _resueltoHoy = false;
                }
                if (_resueltoHoy) return;
                if (OperacionEnCurso.HayVentaEnCurso) return;
                if (!SafeValidarCajaAbierta()) return;

                var sesion = Program.IdAlmacen;
                if (!sesion.HasValue || sesion.Value <= 0) return;

                int articulos = 0;
                bool cicloHabilitado = ConteoCiclicoService.Habilitado;
                if (cicloHabilitado)
                {
                    // Proponer runs on every tick until the day is resolved; a failure counts as 0
                    // articles and leaves the verdict to Evaluar.
                    var propuestos = ConteoCiclicoService.Proponer(sesion.Value, out bool fallo);
                    articulos = fallo ? 0 : propuestos.Count;
                }

                var veredicto = SugerenciaConteoCiclicoPos.Evaluar(
                    habilitadoEnEstaCaja: true,
                    cicloConfigurado: cicloHabilitado,
                    dias: ConteoCiclicoPosConfig.Dias,
                    horaDesde: ConteoCiclicoPosConfig.HoraDesde,
                    horaHasta: ConteoCiclicoPosConfig.HoraHasta,
                    ahora: ahora,
                    yaResueltoHoy: false,    // la bandera de dia la lleva este servicio
                    ventaEnCurso: false,  // lo verifica este servicio antes
                    articulosPorContar: articulos);

                if (!veredicto.Sugiere) return;

                MostrarDialogo(sesion.Value, articulos);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConteoCiclicoPosSugerenciaService.Tick", ex);
            }
        }

        private static void MostrarDialogo(int idAlmacen, int articulos)
        {
            if (_ownerForm == null || _ownerForm.IsDisposed) return;
            // BeginInvoke only queues the dialog and returns; _mostrandose is checked again inside
            // because several calls may be queued before the first one runs.
            _ownerForm.BeginInvoke(new Action(() =>
            {
                if (_mostrandose) return;
                _mostrandose = true;

                try
                {
                    var mensaje = articulos == 1
                        ? "Hoy toca contar 1 artículo del inventario cíclico.\n\n¿Desea capturarlo ahora?"
                        : $"Hoy tocan contar {articulos} artículos del inventario cíclico.\n\n¿Desea capturarlos ahora?";

                    var resultado = XtraMessageBox.Show(
                        _ownerForm, mensaje, "Conteo cíclico",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                    // Set after either answer, so choosing No also stops suggestions until the
                    // date changes.
                    _resueltoHoy = true;

                    if (resultado == DialogResult.Yes)
                        AbrirVentana(idAlmacen);
                }
                finally
                {
                    _mostrandose = false;
                }
            }));
        }

        private static void AbrirVentana(int idAlmacen)
        {
            if (_ownerForm == null || _ownerForm.IsDisposed) return;
            // Without the permission the window is not opened, and the day stays resolved.
            if (!RoleGuard.RequirePermission(_ownerForm, "FUNC_INV_CONTEO_CICLICO_POS")) return;

            using (var dlg = new FrmConteoCiclicoRapido(idAlmacen))
            {
                dlg.ShowDialog(_ownerForm);
            }
        }

        // Nunca throw desde aqui: el caller necesita un bool defensivo.
        private static bool SafeValidarCajaAbierta()
        {
            try { return CajaService.ValidarCajaAbierta(null, null); }
            catch { return false; }
        }
    }
}
