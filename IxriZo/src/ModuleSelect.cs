/*
 * Module chooser shown after login, with one button per module that passes the licence,
 * configuration and permission checks. On the first Shown of a session, DecidirEntrada starts
 * background notices and may open the kiosk or the restaurant directly; the static
 * _entradaDecidida keeps later selectors from repeating this until ReiniciarEntrada clears it.
 * Abrir creates the module window and hooks its closing to either the login or a new selector. It
 * then sets _abrioModulo so that closing this selector does not return to the login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Security;
using IxriZo.Security;
using Modulo = IxriZo.Core.Security.EntradaModulos.Modulo;

namespace IxriZo
{
    /// <summary>
    /// Selector de módulos tras el inicio de sesión: un botón por módulo visible (licencia
    /// vigente, módulo encendido y permiso FUNC_MODULO_*). Las reglas de la entrada viven en
    /// <see cref="EntradaModulos"/>: el mesero sin otro módulo entra directo al restaurante y,
    /// abierto con --kiosko, se entra directo al kiosko.
    /// </summary>
    public sealed class ModuleSelect : XtraForm
    {
        /// <summary>La primera entrada de la sesión ya se decidió; las siguientes muestran el selector.</summary>
        private static bool _entradaDecidida;

        /// <summary>
        /// Computed once in the constructor, in enum declaration order; the buttons and the entry
        /// decision both use it.
        /// </summary>
        private readonly List<Modulo> _visibles;
        /// <summary>
        /// Stays false when the selector is closed with "Cerrar sesión" or the window box, which
        /// sends the user back to the login.
        /// </summary>
        private bool _abrioModulo;

        /// <summary>La sesión nueva vuelve a decidir su entrada.</summary>
        public static void ReiniciarEntrada() => _entradaDecidida = false;

        public ModuleSelect()
        {
            Text = "IxriZo - Módulos";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(460, 420);

            // Enum.GetValues lists members in value order, which fixes the button order.
            _visibles = Enum.GetValues(typeof(Modulo)).Cast<Modulo>().Where(Visible).ToList();

            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), AutoScroll = true };
            var usuario = Program.UsuarioActual;
            panel.Controls.Add(new LabelControl { Text = "Bienvenido, " + (usuario?.NombreCompleto ?? string.Empty) });
            foreach (var m in _visibles)
            {
                var b = new SimpleButton { Text = Titulo(m), Width = 400, Height = 36, Tag = m };
                // The module is read back from Tag when clicked, not captured from the loop
                // variable.
                b.Click += (_, _) => Abrir((Modulo)b.Tag);
                panel.Controls.Add(b);
            }
            var salir = new SimpleButton { Text = "Cerrar sesión", Width = 400, Height = 30 };
            salir.Click += (_, _) => Close();
            panel.Controls.Add(salir);
            Controls.Add(panel);

            // Every new selector hooks Shown, but only the first one in a session gets past the
            // static flag in DecidirEntrada.
            Shown += (_, _) => DecidirEntrada();
            FormClosed += (_, _) => { if (!_abrioModulo) IxriZoLogin.VolverAlLogin(); };
        }

        private void DecidirEntrada()
        {
            if (_entradaDecidida) return;
            // The flag is set before anything that can open a window, so a selector reopened after
            // a module closes only shows its buttons.
            _entradaDecidida = true;

            // Avisos del inicio de sesión, en segundo plano; avisan sobre el Login (oculto), que dura toda la sesión.
            Control dueno = Application.OpenForms.OfType<IxriZoLogin>().FirstOrDefault() ?? (Control)this;
            IxriZo.Actualizacion.LicenciaAviso.AvisoVencimientoEnSegundoPlano(dueno);
            HoraCajaAviso.VerificarEnSegundoPlano(dueno);
            IxriZo.Actualizacion.AlmacenOtraTiendaAviso.VerificarEnSegundoPlano(dueno);
            IxriZo.Actualizacion.CajasRepetidasAviso.VerificarEnSegundoPlano(dueno);
            IxriZo.Actualizacion.CajaIniDiferenciaAviso.VerificarEnSegundoPlano(dueno);
            IxriZo.Actualizacion.UsuariosRepetidosAviso.VerificarEnSegundoPlano(dueno);

            // Starting with --kiosko opens the kiosk only if that module is visible; otherwise the
            // normal decision follows.
            if (Program.ArranqueKiosko && _visibles.Contains(Modulo.Kiosko)) { Abrir(Modulo.Kiosko); return; }

            var usuario = Program.UsuarioActual;
            bool esMesero = false;
            // If the waiter check fails, it is logged and the user is treated as not a waiter.
            try { esMesero = usuario != null && IxriZo.Restaurante.MeserosService.EsMesero(usuario.IdUsuario); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ModuleSelect] mesero: " + ex.Message); }
            // SelectorVacio shows the reason and keeps the selector open, RestauranteDirecto opens
            // the restaurant, and any other result just leaves the buttons showing.
            var decision = EntradaModulos.Decidir(esMesero, RoleGuard.EsAdmin(), _visibles);
            if (decision.Destino == EntradaModulos.Destino.SelectorVacio)
                XtraMessageBox.Show(this, decision.Motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (decision.Destino == EntradaModulos.Destino.RestauranteDirecto)
                Abrir(Modulo.Restaurante, volverAlLogin: EntradaModulos.VuelveAlLoginAlCerrar(decision));
        }

        private static bool Visible(Modulo m)
        {
            // Evaluated once per module, but with the same licence state, so every module receives
            // the same value.
            bool licencia = !RenraVan.Licenciamiento.LicenseManager.HayInvalidacionPendiente(out _);
            // The discard arm maps every unlisted module to the CRM flag and permission.
            var (encendido, permiso) = m switch
            {
                Modulo.Administracion => (true, Permisos.ModuloAdmin),
                Modulo.PuntoVenta => (ModulosConfig.UsaPuntoVenta, Permisos.ModuloPos),
                Modulo.Configuracion => (true, Permisos.ModuloConfig),
                Modulo.Restaurante => (ModulosConfig.UsaRestaurante, Permisos.ModuloRestaurante),
                Modulo.Kiosko => (ModulosConfig.UsaRestaurante && ModulosConfig.ManejaAutoservicio, Permisos.ModuloRestaurante),
                Modulo.Produccion => (ModulosConfig.ManejaProduccion, Permisos.ModuloProduccion),
                Modulo.Nomina => (ModulosConfig.ManejaNomina, Permisos.ModuloNomina),
                Modulo.Estacionamiento => (ModulosConfig.ManejaEstacionamiento, Permisos.ModuloEstacionamiento),
                Modulo.Lavanderia => (ModulosConfig.ManejaLavanderia, Permisos.ModuloLavanderia),
                Modulo.Verificador => (true, Permisos.ModuloVerificador),
                _ => (ModulosConfig.UsaCrm, Permisos.ModuloCrm),
            };
            return EntradaModulos.Visible(licencia, encendido, RoleGuard.HasPermission(permiso));
        }

        /// <summary>
        /// Any module not listed here gets the title "CRM".
        /// </summary>
        private static string Titulo(Modulo m) => m switch
        {
            Modulo.Administracion => "Administración",
            Modulo.PuntoVenta => "Punto de Venta",
            Modulo.Configuracion => "Configuración",
            Modulo.Restaurante => "Restaurante",
            Modulo.Kiosko => "Kiosko (autoservicio)",
            Modulo.Produccion => "Producción",
            Modulo.Nomina => "Nómina",
            Modulo.Estacionamiento => "Estacionamiento",
            Modulo.Lavanderia => "Lavandería",
            Modulo.Verificador => "Verificador de precios",
            _ => "CRM",
        };

        /// <summary>
        /// Abre la ventana del módulo y cierra el selector. Al cerrar la ventana vuelve el selector
        /// (Punto de Venta lo reabre por sí mismo) o, si se entró directo, el inicio de sesión.
        /// </summary>
        private void Abrir(Modulo m, bool volverAlLogin = false)
        {
            // Only the CrearFormulario branch can produce null, since each `new` expression yields
            // an instance.
            Form ventana = m switch
            {
                Modulo.Administracion => new AccordionShellForm(),
                Modulo.PuntoVenta => new MainVentasFrm(),
                Modulo.Configuracion => new ConfiguracionFrm(),
                Modulo.Restaurante => AccordionShellForm.CrearFormulario("FrmMesas"),
                Modulo.Kiosko => new IxriZo.Restaurante.FrmKiosko(),
                Modulo.Produccion => new IxriZo.Produccion.FrmProduccionShell(),
                Modulo.Nomina => new IxriZo.Nomina.FrmNominaShell(),
                Modulo.Estacionamiento => new IxriZo.Estacionamiento.FrmEstacionamientoShell(),
                Modulo.Lavanderia => new IxriZo.Lavanderia.FrmLavanderiaShell(),
                Modulo.Verificador => new IxriZo.Ventas.FrmVerificadorPrecios(),
                _ => new IxriZo.Crm.FrmCrmShell(),
            };
            // A null window leaves the selector open and _abrioModulo unchanged.
            if (ventana == null)
            {
                XtraMessageBox.Show(this, "La ventana de " + Titulo(m) + " no está disponible en esta versión.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Point of Sale gets no close handler here, so this code neither reopens the selector
            // nor returns to the login when it closes.
            if (m != Modulo.PuntoVenta)
                ventana.FormClosed += (_, _) =>
                {
                    // volverAlLogin is true only on the direct restaurant entry when
                    // EntradaModulos asks for it; otherwise a fresh selector opens and skips
                    // DecidirEntrada because of the static flag.
                    if (volverAlLogin) IxriZoLogin.VolverAlLogin();
                    else new ModuleSelect().Show();
                };
            // Must be set before Close, because the FormClosed handler reads it to decide whether
            // to return to the login.
            _abrioModulo = true;
            ventana.Show();
            Close();
        }
    }
}
