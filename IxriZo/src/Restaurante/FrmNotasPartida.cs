using DevExpress.XtraEditors;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Diálogo de observaciones de un artículo del pedido: frases rápidas ("sin picante",
    /// "bien cocida"…) como botones que se marcan de un toque, más una línea libre. Las frases
    /// del artículo se leen al abrir; si no hay ninguna, solo se ve la línea libre.
    /// </summary>
    public sealed partial class FrmNotasPartida : XtraForm
    {
        /// <summary>
        /// This limit applies to both the free-text box and the joined result returned by Notas.
        /// </summary>
        private const int MaxNotas = 300;

        /// <summary>
        /// Si es true el artículo exige una observación — sea una de sus frases (tiene alguna
        /// creada) o por lo menos una línea libre escrita—: si no hay nada, no deja aceptar.
        /// </summary>
        private readonly bool _obligatoria;

        /// <summary>Artículo de la partida: del que se leen sus frases rápidas al abrir.</summary>
        private readonly int _idArticulo;

        /// <summary>Observaciones con las que llega la partida (para preseleccionar sus frases).</summary>
        private readonly string _notasActuales;

        /// <summary>Observaciones del pedido: los botones marcados + la línea libre, si la hay.</summary>
        public string Notas
        {
            get
            {
                // Checked phrases come first, in button order, and the free line comes last. For
                // example, "sin picante" plus "extra limón" gives "sin picante, extra limón".
                var partes = _botones.Where(b => b.Checked).Select(b => b.Text).ToList();
                string libre = (txtLibre.Text ?? "").Trim();
                if (libre.Length > 0) partes.Add(libre);
                string texto = string.Join(", ", partes);
                // The joined text can exceed the limit even when each part fits, so it is cut
                // here. For example, 250 characters of phrases plus a 100-character free line is
                // cut to 300.
                return texto.Length > MaxNotas ? texto.Substring(0, MaxNotas) : texto;
            }
        }

        private readonly List<CheckButton> _botones = new List<CheckButton>();

        public FrmNotasPartida(int idArticulo, string articulo, string notasActuales = null, bool obligatoria = false)
        {
            InitializeComponent();
            _obligatoria = obligatoria;
            _idArticulo = idArticulo;
            _notasActuales = notasActuales;
            Text = obligatoria ? "Observaciones (obligatorias) — " + articulo : "Observaciones — " + articulo;
            txtLibre.Properties.MaxLength = MaxNotas;
            Diseno.Boton(btnAceptar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmNotasPartida_Load(object sender, EventArgs e)
        {
            var frases = ObservacionesRapidasCache.Frases(_idArticulo);
            var yaEnLibre = new List<string>();
            var marcadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Existing notes are split on commas. A part that matches a phrase, ignoring case,
            // checks that phrase's button. Every other part goes back into the free line, so
            // reopening the dialog rebuilds the same text.
            foreach (var t in (_notasActuales ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string nota = t.Trim();
                if (nota.Length == 0) continue;
                if (frases.Any(f => string.Equals(f, nota, StringComparison.OrdinalIgnoreCase)))
                    marcadas.Add(nota);     // ya es una frase: su botón arranca marcado
                else
                    yaEnLibre.Add(nota);    // texto libre: se queda en la línea de abajo
            }
            // Layout is suspended so adding many buttons causes a single reflow.
            flpFrases.SuspendLayout();
            foreach (var frase in frases)
            {
                var b = new CheckButton
                {
                    Text = frase,
                    Checked = marcadas.Contains(frase),
                    Size = new Size(190, 38),
                    Margin = new Padding(0, 0, 8, 6)
                };
                b.Appearance.Font = Diseno.Tipo.Tactil;
                b.Appearance.Options.UseFont = true;
                _botones.Add(b);
                flpFrases.Controls.Add(b);
            }
            flpFrases.ResumeLayout();
            txtLibre.Text = string.Join(", ", yaEnLibre);

            // El alto de la zona de frases sigue a su contenido (dos por fila, como mucho 8 filas).
            int filas = Math.Min((frases.Count + 2 - 1) / 2, 8);
            int altoFrases = frases.Count == 0 ? 8 : flpFrases.Padding.Vertical + filas * 44;
            ClientSize = new Size(ClientSize.Width, altoFrases + tlpLibre.Height + flpBotones.Height);
            // The size changes after the dialog has been placed, so it is centred again over its
            // owner.
            if (Owner != null) CenterToParent();
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            // Observación obligatoria: si no se marcó ninguna frase ni se escribió nada en la línea
            // libre, el artículo no se puede aceptar. DialogResult=OK viene del diseñador; aquí se
            // anula para que el form no cierre y el cajero se entere del porqué.
            if (_obligatoria && Notas.Length == 0)
            {
                // This must run inside the click handler. The designer's OK result would otherwise
                // close the form before the warning is seen.
                DialogResult = DialogResult.None;
                XtraMessageBox.Show("Este artículo exige una observación: elija una frase o escriba cómo lo pidió el cliente.",
                    "Observación obligatoria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
