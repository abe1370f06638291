using System;
using IxriZo.Helpers;
using IxriZo.Shell;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Puerta del módulo Contabilidad: la chrome compartida
    /// (<see cref="ModuloShellForm"/>) con el grupo de menú y el espacio de
    /// nombres de formularios de Contabilidad.
    ///
    /// <b>Seguridad del rol</b>: el control estricto lo fija el gate
    /// <see cref="GateEstricto"/> sobre el CAP <c>FUNC_CONT_CIERRE</c>.
    /// </summary>
    public sealed class FrmContabilidadShell : ModuloShellForm
    {
        private System.ComponentModel.IContainer components;

        public FrmContabilidadShell()
        {
            InitializeComponent();
        }

        protected override string TituloModulo => "Contabilidad";

        protected override string GrupoMenu => "Contabilidad";

        protected override string NamespaceFormularios
            => "IxriZo";

        protected override string VersionMigracion => "1.9.316";

        // Sondeo del esquema sobre la BD del módulo.
        private protected override ResultadoSonda SondearEsquema()
            => ContabilidadService.SondearEsquema();

        /// <summary>
        /// Ordinal, case-sensitive match: only exactly "FUNC_CONT_CIERRE" returns true; null, empty
        /// or differently cased permissions return false.
        /// </summary>
        protected override bool GateEstricto(string permiso)
            => permiso == "FUNC_CONT_CIERRE";

        protected override string AvisoDelModulo()
            => ContabilidadService.AvisoDeSalud();

        /// <summary>
        /// Returning before base.OnLoad means the base load logic and any Load event handlers never
        /// run for a form closed by the access check, so nothing added to base.OnLoad reaches that
        /// path.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Si el acceso indica que debe cerrarse, se cierra sin mostrarse.
            if (ContabilidadAcceso.CerrarSiFranquicia(this))
                return; // no llega a pintar ni a arrancar la sonda
            base.OnLoad(e);
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null here unless designer
            // code creates it.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "FrmContabilidadShell";
            Text = "Contabilidad";
            ResumeLayout(false);
        }
    }
}
