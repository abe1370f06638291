using System.ComponentModel;
using System.Windows.Forms;
using IxriZo.Core.Lavanderia;
using IxriZo.Helpers;
using IxriZo.Shell;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Shell del módulo Lavandería. La orquestación vive en <see cref="ModuloShellForm"/>.
    /// </summary>
    public sealed class FrmLavanderiaShell : ModuloShellForm
    {
        private IContainer components;

        /// <summary>
        /// Only the form's name and caption are set here; everything else comes from the overrides
        /// read by the base shell.
        /// </summary>
        public FrmLavanderiaShell() => InitializeComponent();

        protected override string TituloModulo => "Lavandería";
        /// <summary>
        /// Namespace in which the shell looks up this module's forms.
        /// </summary>
        protected override string NamespaceFormularios => "IxriZo.Lavanderia";

        /// <summary>Versión del esquema que requiere el módulo.</summary>
        protected override string VersionMigracion => "1.9.205";

        protected override string GrupoMenu => "Lavandería";

        /// <summary>
        /// Accordion width in pixels for the module menu.
        /// </summary>
        protected override int AnchoAcordeon => 220;

        /// <summary>
        /// Sonda del esquema: delega a la sonda propia de la capa servicio.
        /// </summary>
        private protected override ResultadoSonda SondearEsquema() => LavanderiaService.SondearEsquema();

        /// <summary>
        /// Aviso de insumos del módulo. Sin esquema no hay aviso.
        /// </summary>
        protected override string AvisoDelModulo()
            => LavanderiaService.EsquemaDisponible()
                ? AvisoInsumosLavanderia.Texto(
                    InsumosLavanderia.Activo(),
                    LavanderiaService.ServiciosParaAvisoInsumos())
                : null;

        protected override void Dispose(bool disposing)
        {
            // Release the owned container only on an explicit Dispose; on the finalizer path
            // (disposing false) managed members must not be touched. Null-check because
            // InitializeComponent never creates it.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "FrmLavanderiaShell";
            this.Text = "Lavandería";
            this.ResumeLayout(false);
        }
    }
}
