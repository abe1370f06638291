/*
 * Runs a step-by-step dialog that collects the component choices for one kit. On load, Iniciar
 * reads the kit's slots and passes them to KitFijos.Completar. Slots that are not asked are only
 * shown by name. Each asked slot becomes one step, with a button per article in its category plus
 * any change options that carry an extra amount. Each click records a ComponenteElegido and counts
 * down the picks left in that slot. When the count reaches zero, or the slot is skipped, the next
 * step loads. After the last step, Finalizar merges the picks with the fixed components and closes
 * with OK, leaving Seleccionados and ImporteExtraCambios for the caller.
 */
using System.ComponentModel;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Sincronizacion;
using static IxriZo.Helpers.Diseno;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Permite al mesero elegir los componentes de un kit (combo).
    /// Recorre los huecos que se preguntan y, por cada uno, muestra los artículos de la categoría
    /// indicada y los cambios con importe extra configurados para ese hueco.
    /// </summary>
    public sealed partial class FrmSeleccionarComponentesKit : XtraForm
    {
        private readonly int _idKit;
        private readonly string _nombreKit;
        /// <summary>
        /// Index into _pasos of the step on screen. When it reaches _pasos.Count, CargarSlotActual
        /// finishes the dialog.
        /// </summary>
        private int _slotActual;
        /// <summary>
        /// Picks still needed in the current step. It is reset to the slot's Cantidad on each load
        /// and goes down by one per click.
        /// </summary>
        private int _restanteEnSlot;

        /// <summary>
        /// Muestra un aviso al usuario. Por omisión, un cuadro de mensaje sobre el dueño del diálogo.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal Action<string>? MostrarAviso { get; set; }

        /// <summary>
        /// Read-only views of the label texts, so the current step can be checked without touching
        /// the controls.
        /// </summary>
        internal string TextoPaso => _lblPaso.Text;

        internal string TextoYaElegidos => _lblYaElegidos.Text;

        /// <summary>
        /// Set by Iniciar when every slot is fixed. In that case the first CargarSlotActual goes
        /// straight to Finalizar.
        /// </summary>
        internal bool SinNadaQueElegir { get; private set; }

        /// <summary>
        /// Holds only the user's picks while the steps run. Finalizar replaces it with the full
        /// component list, fixed slots included.
        /// </summary>
        public List<ComponenteElegido> Seleccionados { get; } = new List<ComponenteElegido>();

        /// <summary>
        /// _huecos keeps every slot of the kit for Completar. _pasos keeps only the asked ones, in
        /// the order they were read. _nombresFijos keeps the display names of the fixed components.
        /// </summary>
        private List<HuecoKit> _huecos = new List<HuecoKit>();
        private List<HuecoKit> _pasos = new List<HuecoKit>();
        private List<string> _nombresFijos = new List<string>();

        public FrmSeleccionarComponentesKit(int idKit, string nombreKit)
        {
            InitializeComponent();
            _idKit = idKit;
            _nombreKit = nombreKit;
            _lblTitulo.Text = "Kit: " + nombreKit;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Rotulo(_lblTitulo, Tipo.Titulo3, null);
            Rotulo(_lblPaso, Tipo.Cuerpo, Paleta.TextoSecundario);
            Rotulo(_lblSlotEt, Tipo.Titulo3, Paleta.Azul);
            Rotulo(_lblYaElegidos, Tipo.Nota, Paleta.Verde);
            _flowOpciones.BackColor = Paleta.Fondo;
            Boton(_btnOmitir, EstiloBoton.Neutro, null, null);
            Boton(_btnCancelar, EstiloBoton.Destructivo, null, null);
            // Assigned in the constructor, so any replacement for MostrarAviso has to be set after
            // construction.
            MostrarAviso = AvisarEnCuadro;
        }

        private void AvisarEnCuadro(string texto)
        {
            // Uses the owner as the message box parent when there is one, and falls back to the
            // dialog itself.
            IWin32Window dueno = Owner ?? (IWin32Window)this;
            XtraMessageBox.Show(dueno, texto, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void FrmSeleccionarComponentesKit_Load(object? sender, EventArgs e)
        {
            Iniciar();
        }

        private void _btnOmitir_Click(object? sender, EventArgs e)
        {
            SaltarSlot();
        }

        /// <summary>
        /// Called from Load. It opens its own connection only to read the slots and closes it
        /// before any UI work.
        /// </summary>
        internal void Iniciar()
        {
            using (var cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
            {
                cnn.Open();
                _huecos = KitHuecosRepo.Leer(cnn, null, _idKit);
            }

            // A kit with no slots has nothing to complete and is accepted as is.
            if (_huecos.Count == 0)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Completar is run with no picks first, only to find slots that cannot be used. Only
            // the first such slot is reported, and the kit is cancelled.
            KitCompleto completo = KitFijos.Completar(_huecos, Array.Empty<ComponenteKit>());
            if (completo.NoUsables.Count > 0)
            {
                MostrarAviso?.Invoke(KitFijos.Mensaje(_nombreKit, completo.NoUsables[0]));
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            // Keeps the names of the fixed slots' components so RefrescarTextos can list them
            // ahead of the user's picks.
            var fijos = new HashSet<int>(_huecos.Where(h => !h.SePregunta).Select(h => h.IdKitSlot));
            _nombresFijos = completo.Componentes
                .Where(c => fijos.Contains(c.IdKitSlot))
                .Select(c => c.Nombre)
                .ToList();
            _pasos = _huecos.Where(h => h.SePregunta).ToList();
            SinNadaQueElegir = _pasos.Count == 0;
            _slotActual = 0;
            CargarSlotActual();
        }

        private void CargarSlotActual()
        {
            if (_slotActual >= _pasos.Count)
            {
                Finalizar();
                return;
            }

            HuecoKit hueco = _pasos[_slotActual];
            _restanteEnSlot = hueco.Cantidad;
            // Omitir is enabled only for optional slots, so a required slot can be left only by
            // making its picks or by cancelling the kit.
            _btnOmitir.Enabled = !hueco.Obligatorio;
            RefrescarTextos();
            CargarOpcionesCategoria(hueco.IdCategoria);
        }

        private void RefrescarTextos()
        {
            HuecoKit hueco = _pasos[_slotActual];
            // Example: step 2 of 3, with Cantidad 2 and one pick made, reads "Paso 2 de 3  ·
            // faltan 1 de 2". When Cantidad is 1, the suffix is left out.
            _lblPaso.Text = $"Paso {_slotActual + 1} de {_pasos.Count}"
                + (hueco.Cantidad > 1 ? $"  ·  faltan {_restanteEnSlot} de {hueco.Cantidad}" : "");
            _lblSlotEt.Text = !string.IsNullOrEmpty(hueco.Etiqueta)
                ? "Elija " + hueco.Etiqueta + ":"
                : "Elija una opción:";

            // Copies the fixed names so the user's picks are appended without changing
            // _nombresFijos.
            var nombres = new List<string>(_nombresFijos);
            foreach (ComponenteElegido elegido in Seleccionados)
                nombres.Add(elegido.NombreArticulo);

            _lblYaElegidos.Text = nombres.Count == 0 ? "" : "Ya elegidos: " + string.Join(", ", nombres);
        }

        /// <summary>
        /// Rebuilds the buttons from scratch on every step. Layout is suspended during the rebuild,
        /// and ResumeLayout sits after the catch so it still runs when a query fails.
        /// </summary>
        private void CargarOpcionesCategoria(int idCategoria)
        {
            _flowOpciones.SuspendLayout();
            _flowOpciones.Controls.Clear();
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                // The price expression comes back as SQL text for alias "a" and is spliced into
                // both queries, so the base articles and the change options are priced the same
                // way.
                string precioSql = PrecioVigenteSql.DeEstaCaja(cnn, "a", null, true);

                using (var cmd = new SqlCommand(@"
                    SELECT a.IdArticulo, a.Clave, a.Nombre, " + precioSql + @" AS PrecioVenta
                    FROM   dbo.Articulos a
                    WHERE  a.IdCategoria = @id AND ISNULL(a.Activo,1) = 1
                       AND ISNULL(a.EsKit,0) = 0
                    ORDER  BY a.Nombre", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idCategoria);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        int id = Convert.ToInt32(rd["IdArticulo"]);
                        string nombre = rd["Nombre"]?.ToString() ?? "";
                        decimal precio = rd["PrecioVenta"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PrecioVenta"]);
                        _flowOpciones.Controls.Add(CrearBoton(id, nombre, precio, 0m));
                    }
                }

                // Counts base articles and change options together, so the empty-category label
                // appears only when both queries return nothing.
                int opciones = _flowOpciones.Controls.Count;
                HuecoKit hueco = _pasos[_slotActual];

                // Change options are read only when the KitSlotCambios table exists. Each one
                // lists every active, non-kit article in the destination category, ordered by
                // extra amount and then by name.
                if (TablaExisteKit(cnn, "KitSlotCambios"))
                {
                    using var cmdCambios = new SqlCommand(@"
                        SELECT a.IdArticulo, a.Nombre, " + precioSql + @" AS PrecioVenta, k.ImporteExtra
                        FROM   dbo.KitSlotCambios k
                        INNER  JOIN dbo.Articulos a ON a.IdCategoria = k.IdCategoriaDestino
                        WHERE  k.IdKitSlot = @slot AND ISNULL(k.Activo,1) = 1
                           AND ISNULL(a.Activo,1) = 1 AND ISNULL(a.EsKit,0) = 0
                        ORDER  BY k.ImporteExtra, a.Nombre", cnn);
                    cmdCambios.Parameters.AddWithValue("@slot", hueco.IdKitSlot);
                    using var rd = cmdCambios.ExecuteReader();
                    while (rd.Read())
                    {
                        int id = Convert.ToInt32(rd["IdArticulo"]);
                        string nombre = rd["Nombre"]?.ToString() ?? "";
                        decimal precio = rd["PrecioVenta"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PrecioVenta"]);
                        decimal extra = rd["ImporteExtra"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ImporteExtra"]);
                        _flowOpciones.Controls.Add(CrearBoton(id, nombre, precio, extra));
                        opciones++;
                    }
                }

                if (opciones == 0)
                {
                    var vacio = new Label
                    {
                        Text = "(no hay artículos en esta categoría)",
                        ForeColor = Paleta.TextoSecundario,
                        Font = Tipo.Tactil,
                        AutoSize = true,
                        Margin = new Padding(10)
                    };
                    _flowOpciones.Controls.Add(vacio);
                }
            }
            catch (Exception ex)
            {
                // Any error is shown to the user and the dialog stays open with whatever buttons
                // were added before the failure.
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            _flowOpciones.ResumeLayout();
        }

        private Button CrearBoton(int idArticulo, string nombre, decimal precio, decimal importeExtra)
        {
            // Tag stores id, name and extra at fixed positions, and BtnOpcion_Click reads them
            // back in that order. Example caption: an extra of 15 shows "+$15.00"; with no extra,
            // a price of 80 shows "$80.00"; with neither, only the name.
            var btn = new Button
            {
                Tag = new object[] { idArticulo, nombre, importeExtra },
                Size = new Size(180, 92),
                FlatStyle = FlatStyle.Flat,
                BackColor = Paleta.Superficie,
                ForeColor = Paleta.Texto,
                Cursor = Cursors.Hand,
                Margin = new Padding(6),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(6),
                Font = Tipo.Realce,
                Text = importeExtra > 0m
                    ? $"{nombre}\n+${importeExtra:N2}"
                    : precio > 0m ? $"{nombre}\n${precio:N2}" : nombre
            };
            btn.FlatAppearance.BorderSize = 2;
            btn.FlatAppearance.BorderColor = Paleta.Separador;

            if (importeExtra > 0m)
            {
                btn.BackColor = Tinte(Paleta.AmbarVivo, 0.14f);
                btn.FlatAppearance.BorderColor = Paleta.AmbarVivo;
            }

            btn.MouseEnter += (_, __) => btn.FlatAppearance.BorderColor = Paleta.Azul;
            // The resting border is captured after the amber override, so MouseLeave restores
            // amber on extra-cost buttons and the separator colour on the others.
            Color bordeReposo = btn.FlatAppearance.BorderColor;
            btn.MouseLeave += (_, __) => btn.FlatAppearance.BorderColor = bordeReposo;
            btn.Click += BtnOpcion_Click;
            return btn;
        }

        private void BtnOpcion_Click(object? sender, EventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not object[] datos)
                return;

            int id = (int)datos[0];
            string nombre = (string)datos[1];
            // Falls back to zero when the tag has no third item or that item is not a decimal.
            decimal extra = datos.Length > 2 && datos[2] is decimal importe ? importe : 0m;
            ElegirOpcion(id, nombre, extra);
        }

        /// <summary>
        /// Each click adds a separate entry with quantity 1, so the same article can fill several
        /// picks in one slot. The stored per-component extra is clamped at zero, while the running
        /// total adds the value as received.
        /// </summary>
        internal void ElegirOpcion(int id, string nom, decimal extra)
        {
            HuecoKit hueco = _pasos[_slotActual];
            Seleccionados.Add(new ComponenteElegido
            {
                IdKitSlot = hueco.IdKitSlot,
                IdArticulo = id,
                NombreArticulo = nom,
                Cantidad = 1m,
                EtiquetaSlot = hueco.Etiqueta,
                ImporteExtra = Math.Max(0m, extra)
            });
            ImporteExtraCambios += extra;
            _restanteEnSlot--;

            // Moves on once the slot's Cantidad is reached. Example: Cantidad 2 needs two clicks,
            // and the second click loads the next step.
            if (_restanteEnSlot <= 0)
            {
                _slotActual++;
                CargarSlotActual();
                return;
            }
            RefrescarTextos();
        }

        /// <summary>
        /// Skipping adds no entry for the slot, and any picks still owed in it are dropped.
        /// </summary>
        private void SaltarSlot()
        {
            _slotActual++;
            CargarSlotActual();
        }

        private void Finalizar()
        {
            // Each pick is turned into a ComponenteKit with a zero extra. Its real extra is
            // remembered by instance, so two picks of the same article keep separate entries.
            var extras = new Dictionary<ComponenteKit, decimal>(ReferenceEqualityComparer.Instance);
            var elegidos = new List<ComponenteKit>();
            foreach (ComponenteElegido sel in Seleccionados)
            {
                var comp = new ComponenteKit(sel.IdKitSlot, sel.IdArticulo, sel.NombreArticulo ?? string.Empty,
                    sel.Cantidad, sel.EtiquetaSlot ?? string.Empty, 0m);
                elegidos.Add(comp);
                extras[comp] = sel.ImporteExtra;
            }

            // Components that Completar returns as the same instances recover their extra through
            // the dictionary. Any other component gets zero.
            KitCompleto completo = KitFijos.Completar(_huecos, elegidos);
            Seleccionados.Clear();
            foreach (ComponenteKit comp in completo.Componentes)
            {
                Seleccionados.Add(new ComponenteElegido
                {
                    IdKitSlot = comp.IdKitSlot,
                    IdArticulo = comp.IdArticulo,
                    NombreArticulo = comp.Nombre,
                    Cantidad = comp.Cantidad,
                    EtiquetaSlot = comp.EtiquetaSlot,
                    ImporteExtra = extras.TryGetValue(comp, out decimal extra) ? extra : 0m
                });
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Running sum of the extras from every click, including picks made before the last step.
        /// </summary>
        public decimal ImporteExtraCambios { get; private set; }

        private static bool TablaExisteKit(SqlConnection cnn, string tabla)
        {
            try
            {
                // OBJECT_ID with type 'U' tests for a user table, so a view or other object with
                // the same name counts as missing.
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                // A failed check only logs and reports the table as absent, so change options are
                // left out rather than stopping the step.
                AppLogger.Debug("[KitCambios] " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// The result row handed to the caller. Cantidad defaults to 1, and the text fields default
        /// to empty.
        /// </summary>
        public sealed class ComponenteElegido
        {
            public int IdKitSlot;
            public int IdArticulo;
            public decimal ImporteExtra;
            public string NombreArticulo = "";
            public decimal Cantidad = 1m;
            public string EtiquetaSlot = "";
        }
    }
}
