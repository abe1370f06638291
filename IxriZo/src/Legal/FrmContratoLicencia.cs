/*
 * Shows the licence contract in a read-only memo, with a line describing the acceptance recorded
 * on this computer, and lets the user save a copy as a text file. On Load, the text comes from an
 * embedded resource or, failing that, from a file beside the executable. The acceptance comes from
 * the LocalMachine registry. Both are passed to ContratoLicencia, which derives the version and
 * the description. Read failures are only logged, so the form still opens and shows a fallback
 * notice.
 */
using DevExpress.XtraEditors;
using IxriZo.Core.Licencias;
using IxriZo.Helpers;
using Microsoft.Win32;
using System.Text;

namespace IxriZo.Legal
{
    /// <summary>
    /// Muestra al usuario el contrato al que aceptó obligarse.
    /// </summary>
    public sealed class FrmContratoLicencia : XtraForm
    {
        private System.ComponentModel.IContainer? components;
        private TableLayoutPanel tlpCuerpo;
        private LabelControl lblAceptacion;
        private MemoEdit memContrato;
        private FlowLayoutPanel pnlBotones;
        /// <summary>
        /// Has no Click handler: its DialogResult.Cancel closes the form, and because it is the
        /// CancelButton, Esc does the same.
        /// </summary>
        private SimpleButton btnCerrar;
        private SimpleButton btnGuardarCopia;

        public FrmContratoLicencia()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // ───────────────────────────── carga ──────────────────────────────────

        private void ConfigurarUi()
        {
            Load += FrmContratoLicencia_Load;

            // El memo arranca seleccionando todo su texto (DevExpress).
            Shown += (_, _) =>
            {
                // Runs on Shown rather than Load so it takes effect once the memo is on screen: no
                // selection, caret at position 0, scrolled to the top, and focus on Cerrar.
                memContrato.SelectionStart = 0;
                memContrato.SelectionLength = 0;
                memContrato.ScrollToCaret();
                btnCerrar.Focus();
            };
        }

        private void FrmContratoLicencia_Load(object? sender, EventArgs e)
        {
            string? texto = LeerTexto();
            string? version = ContratoLicencia.Version(texto);

            // Normalises LF, CR or mixed line endings to CRLF, the ending the Windows edit control
            // breaks lines on.
            memContrato.Text = texto?.ReplaceLineEndings("\r\n")
                ?? "No se encontró el texto del contrato en esta versión del programa. Puede consultarlo en el archivo LICENCIA.txt de la carpeta donde está instalado IxriZo, o solicitarlo a soporte de Zenlabex.";

            lblAceptacion.Text = ContratoLicencia.DescribirAceptacion(LeerAceptacion(), version);
            // Without text the memo holds only the fallback notice, so saving is disabled rather
            // than writing that notice out as the contract.
            btnGuardarCopia.Enabled = texto != null;
        }

        /// <summary>
        /// Lee el contrato: primero el recurso incrustado, y si no está, la copia
        /// que queda en la carpeta de la aplicación.
        /// </summary>
        private static string? LeerTexto()
        {
            // Each source has its own try, so a failing resource read is logged and the disk copy
            // is still tried. GetManifestResourceStream returns null when the resource is absent,
            // which also falls through to the disk copy.
            try
            {
                using Stream? recurso = typeof(FrmContratoLicencia).Assembly
                    .GetManifestResourceStream("IxriZo.Legal.LICENCIA.txt");
                if (recurso != null)
                {
                    using StreamReader lector = new(recurso, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    return lector.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmContratoLicencia] recurso: " + ex.Message);
            }

            try
            {
                string archivo = Path.Combine(AppContext.BaseDirectory, "LICENCIA.txt");
                if (File.Exists(archivo))
                    return File.ReadAllText(archivo, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmContratoLicencia] copia en disco: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// La aceptación registrada en esta computadora, leyendo las dos vistas
        /// del registro.
        /// </summary>
        private static AceptacionContrato? LeerAceptacion()
        {
            // The 64-bit view is tried first. The first view where the key opens wins, even if
            // some values are missing or are not strings, because the as-cast yields null for
            // them. An exception in one view is logged and the other view is tried.
            foreach (RegistryView vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using RegistryKey bases = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
                    using RegistryKey? clave = bases.OpenSubKey("SOFTWARE\\Zenlabex\\IxriZo\\ContratoLicencia");
                    if (clave == null)
                        continue;

                    return new AceptacionContrato(
                        Version: clave.GetValue("Version") as string,
                        Fecha: clave.GetValue("Fecha") as string,
                        Usuario: clave.GetValue("Usuario") as string,
                        Equipo: clave.GetValue("Equipo") as string,
                        Modo: clave.GetValue("Modo") as string);
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[FrmContratoLicencia] registro ({vista}): {ex.Message}");
                }
            }

            return null;
        }

        // ───────────────────────────── acciones ───────────────────────────────

        private void BtnGuardarCopia_Click(object? sender, EventArgs e)
        {
            using SaveFileDialog dialogo = new()
            {
                Title = "Guardar una copia del contrato",
                Filter = "Texto (*.txt)|*.txt",
                FileName = "Contrato de licencia IxriZo.txt",
                OverwritePrompt = true
            };

            // Cancelling the dialog writes nothing.
            if (dialogo.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // UTF-8 con BOM, para que el Bloc de notas y demás programas lo
                // lean con la letra que corresponde.
                File.WriteAllText(dialogo.FileName, memContrato.Text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                XtraMessageBox.Show(this,
                    "Se guardó la copia del contrato en:\n" + dialogo.FileName,
                    "Contrato de licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmContratoLicencia] guardar copia: {ex}");
                // Only UnauthorizedAccessException gets the permissions message; any other failure
                // is reported as a locked file or an unavailable folder.
                string motivo = ex is UnauthorizedAccessException
                    ? "Windows no permite escribir en esa carpeta con este usuario."
                    : "El archivo está abierto en otro programa o la carpeta no está disponible.";

                XtraMessageBox.Show(this,
                    "No se pudo guardar la copia del contrato. " + motivo + "\n\nElija otra carpeta, por ejemplo Documentos.",
                    "Contrato de licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ───────────────────────────── diseño ─────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Properties are set between BeginInit/SuspendLayout and EndInit/ResumeLayout so layout
        /// runs once at the end. The three rows are the label sized to its content, the memo taking
        /// the remaining height, and the buttons sized to their content. The RightToLeft flow puts
        /// Cerrar, which is added first, at the right edge.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCuerpo = new TableLayoutPanel();
            lblAceptacion = new LabelControl();
            memContrato = new MemoEdit();
            pnlBotones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            btnGuardarCopia = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)memContrato.Properties).BeginInit();
            tlpCuerpo.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();

            // tlpCuerpo
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCuerpo.Controls.Add(lblAceptacion, 0, 0);
            tlpCuerpo.Controls.Add(memContrato, 0, 1);
            tlpCuerpo.Controls.Add(pnlBotones, 0, 2);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Location = new Point(0, 0);
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new Padding(12, 10, 12, 8);
            tlpCuerpo.RowCount = 3;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.Size = new Size(760, 560);
            tlpCuerpo.TabIndex = 0;

            // lblAceptacion
            lblAceptacion.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblAceptacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAceptacion.Location = new Point(15, 13);
            lblAceptacion.Margin = new Padding(3, 3, 3, 8);
            lblAceptacion.Name = "lblAceptacion";
            lblAceptacion.Size = new Size(730, 16);
            lblAceptacion.Text = "Aceptación del contrato en esta computadora.";

            // memContrato
            memContrato.Dock = DockStyle.Fill;
            memContrato.Location = new Point(15, 40);
            memContrato.Name = "memContrato";
            memContrato.Properties.ReadOnly = true;
            memContrato.Properties.ScrollBars = ScrollBars.Vertical;
            memContrato.Properties.WordWrap = true;
            memContrato.Size = new Size(730, 457);
            memContrato.TabIndex = 0;

            // pnlBotones
            pnlBotones.AutoSize = true;
            pnlBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlBotones.Controls.Add(btnCerrar);
            pnlBotones.Controls.Add(btnGuardarCopia);
            pnlBotones.Dock = DockStyle.Fill;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(12, 506);
            pnlBotones.Margin = new Padding(0, 8, 0, 0);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Size = new Size(736, 46);
            pnlBotones.TabIndex = 1;
            pnlBotones.WrapContents = true;

            // btnCerrar
            btnCerrar.AutoSize = true;
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Location = new Point(633, 3);
            btnCerrar.MinimumSize = new Size(100, 32);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 32);
            btnCerrar.TabIndex = 2;
            btnCerrar.Text = "Cerrar";

            // btnGuardarCopia
            btnGuardarCopia.AutoSize = true;
            btnGuardarCopia.Location = new Point(487, 3);
            btnGuardarCopia.MinimumSize = new Size(140, 32);
            btnGuardarCopia.Name = "btnGuardarCopia";
            btnGuardarCopia.Size = new Size(140, 32);
            btnGuardarCopia.TabIndex = 1;
            btnGuardarCopia.Text = "Guardar una copia...";
            btnGuardarCopia.Click += BtnGuardarCopia_Click;

            // FrmContratoLicencia
            CancelButton = btnCerrar;
            ClientSize = new Size(760, 560);
            Controls.Add(tlpCuerpo);
            MinimizeBox = false;
            MinimumSize = new Size(520, 380);
            Name = "FrmContratoLicencia";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Contrato de licencia de uso de IxriZo";

            ((System.ComponentModel.ISupportInitialize)memContrato.Properties).EndInit();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            pnlBotones.ResumeLayout(false);
            pnlBotones.PerformLayout();
            ResumeLayout(false);
        }
    }
}
