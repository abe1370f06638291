/*
 * Quick client dialog that builds one labelled text box per entry of Campos and saves each one to
 * whichever matching dbo.Clientes column this installation has. With a client id above zero, it
 * loads the stored values on Load and later updates them. With 0, it inserts a new row and reads
 * the new id back through OUTPUT INSERTED. Loading and saving both ask sys.columns for the columns
 * first, so a field with no column on this database is shown but never read or written. Blank text
 * is saved as NULL.
 */
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Alta rápida de un cliente (o corrección de uno ya dado de alta) con sus datos básicos y de
    /// facturación. Al aceptar deja en <see cref="ClienteId"/> el id grabado.
    /// </summary>
    public sealed class AltaRapidaClienteFrm : XtraForm
    {
        /// <summary>Datos con los que se abre el alta ya llena (p. ej. los de un prospecto del CRM).</summary>
        public sealed record DatosPrellenado(
            string? Nombre, string? RazonSocial, string? Rfc, string? Telefono, string? Correo,
            string? CodigoPostal, string? Colonia, string? Municipio, string? Estado);

        // Campo del formulario → columnas de dbo.Clientes que lo pueden guardar, la primera que exista.
        private static readonly (string Campo, string Rotulo, string[] Columnas)[] Campos =
        {
            ("Nombre", "Nombre", new[] { "Nombre" }),
            ("RazonSocial", "Razón social", new[] { "RazonSocial" }),
            ("Rfc", "RFC", new[] { "RFC" }),
            ("Telefono", "Teléfono", new[] { "Telefono" }),
            ("Correo", "Correo", new[] { "Correo", "Email" }),
            ("CodigoPostal", "Código postal", new[] { "CodigoPostal", "CP", "CodigoPostalFiscal" }),
            ("Colonia", "Colonia", new[] { "Colonia" }),
            ("Municipio", "Municipio", new[] { "Municipio", "Ciudad" }),
            ("Estado", "Estado", new[] { "Estado" }),
            ("Codigo", "Código de puntos", new[] { "Codigo" }),
        };

        /// <summary>
        /// Keyed by Campo. The Codigo entry is missing when the form is built without the points
        /// code, which is why Cargar and Guardar filter columns through ContainsKey.
        /// </summary>
        private readonly Dictionary<string, TextEdit> _txt = new();
        /// <summary>
        /// 0 or less means a new client; a value above 0 is the row to edit.
        /// </summary>
        private readonly int _idCliente;

        /// <summary>Id del cliente grabado; 0 si se canceló.</summary>
        public int ClienteId { get; private set; }

        /// <summary>
        /// New client: id 0 selects insert on save.
        /// </summary>
        public AltaRapidaClienteFrm(bool incluirCodigoPunto = true) : this(0, incluirCodigoPunto) { }

        /// <summary>Abre la ficha del cliente <paramref name="idCliente"/> para corregirla.</summary>
        public AltaRapidaClienteFrm(int idCliente) : this(idCliente, true) { }

        private AltaRapidaClienteFrm(int idCliente, bool incluirCodigoPunto)
        {
            _idCliente = idCliente;
            Text = idCliente > 0 ? "Cliente" : "Alta rápida de cliente";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Two columns, so each label and the text box added after it share one row.
            var tlp = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(10) };
            foreach (var (campo, rotulo, _) in Campos)
            {
                // The points-code field is left out entirely, not just hidden.
                if (campo == "Codigo" && !incluirCodigoPunto) continue;
                var txt = new TextEdit { Width = 320 };
                _txt[campo] = txt;
                tlp.Controls.Add(new LabelControl { Text = rotulo, Anchor = AnchorStyles.Left });
                tlp.Controls.Add(txt);
            }
            var btnAceptar = new SimpleButton { Text = "Guardar" };
            var btnCancelar = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            // Save is wired to Click and the button has no DialogResult, so a failed validation or
            // save keeps the dialog open. Cancel closes with DialogResult.Cancel and leaves
            // ClienteId at 0.
            btnAceptar.Click += (_, _) => Guardar();
            var pie = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            pie.Controls.Add(btnCancelar);
            pie.Controls.Add(btnAceptar);
            tlp.Controls.Add(pie);
            // The button strip spans both columns below the fields.
            tlp.SetColumnSpan(pie, 2);
            Controls.Add(tlp);
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            // Loading waits for Load. For an existing client it therefore runs after any Prellenar
            // call made before showing, and the stored values overwrite the prefilled ones it
            // reads.
            Load += (_, _) => Cargar();
        }

        /// <summary>Llena el alta con los datos dados.</summary>
        public void Prellenar(DatosPrellenado d)
        {
            // Codigo is never set here, so this works whether or not that field was built.
            Poner("Nombre", d.Nombre); Poner("RazonSocial", d.RazonSocial); Poner("Rfc", d.Rfc);
            Poner("Telefono", d.Telefono); Poner("Correo", d.Correo); Poner("CodigoPostal", d.CodigoPostal);
            Poner("Colonia", d.Colonia); Poner("Municipio", d.Municipio); Poner("Estado", d.Estado);
        }

        /// <summary>
        /// A null value becomes an empty box.
        /// </summary>
        private void Poner(string campo, string? valor) => _txt[campo].Text = valor ?? "";

        /// <summary>Columna de dbo.Clientes de cada campo presente en la base de esta instalación.</summary>
        private static Dictionary<string, string> ColumnasDisponibles(SqlConnection cnn)
        {
            // Case-insensitive, so a column stored as cp still matches CP.
            var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.Clientes')", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) existentes.Add(rd.GetString(0));
            var r = new Dictionary<string, string>();
            foreach (var (campo, _, columnas) in Campos)
                if (columnas.FirstOrDefault(existentes.Contains) is { } col) r[campo] = col;
            return r;
        }

        private void Cargar()
        {
            // Nothing to load for a new client.
            if (_idCliente <= 0) return;
            using var cnn = SqlConnectionFactory.OpenNew();
            var cols = ColumnasDisponibles(cnn).Where(c => _txt.ContainsKey(c.Key)).ToList();
            // Column names come from Campos after matching against sys.columns; the id is passed
            // as a parameter.
            using var cmd = new SqlCommand("SELECT " + string.Join(", ", cols.Select(c => "[" + c.Value + "]")) +
                                           " FROM dbo.Clientes WHERE IdCliente = @id", cnn);
            cmd.Parameters.AddWithValue("@id", _idCliente);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return;
            // Reader ordinals follow the order of cols, which also built the SELECT list. NULL
            // values show as empty text.
            for (int i = 0; i < cols.Count; i++)
                _txt[cols[i].Key].Text = rd.IsDBNull(i) ? "" : Convert.ToString(rd.GetValue(i));
        }

        private void Guardar()
        {
            // The name is the only required field, and focus returns to it.
            if (string.IsNullOrWhiteSpace(_txt["Nombre"].Text))
            {
                XtraMessageBox.Show(this, "Escriba el nombre del cliente.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txt["Nombre"].Focus();
                return;
            }
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var cols = ColumnasDisponibles(cnn).Where(c => _txt.ContainsKey(c.Key)).ToList();
                using var cmd = new SqlCommand { Connection = cnn };
                foreach (var c in cols)
                {
                    var v = _txt[c.Key].Text.Trim();
                    // Parameters are named after the field, not the column. Trimmed empty text is
                    // stored as NULL, which clears the column on update.
                    cmd.Parameters.AddWithValue("@" + c.Key, v.Length == 0 ? DBNull.Value : v);
                }
                if (_idCliente > 0)
                {
                    cmd.CommandText = "UPDATE dbo.Clientes SET " + string.Join(", ", cols.Select(c => $"[{c.Value}] = @{c.Key}")) +
                                      " WHERE IdCliente = @id";
                    cmd.Parameters.AddWithValue("@id", _idCliente);
                    cmd.ExecuteNonQuery();
                    // Set only after the update ran without error.
                    ClienteId = _idCliente;
                }
                else
                {
                    cmd.CommandText = "INSERT INTO dbo.Clientes (" + string.Join(", ", cols.Select(c => "[" + c.Value + "]")) +
                                      ") OUTPUT INSERTED.IdCliente VALUES (" + string.Join(", ", cols.Select(c => "@" + c.Key)) + ")";
                    // OUTPUT INSERTED.IdCliente makes ExecuteScalar return the id of the new row.
                    ClienteId = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                // On failure the error is shown and the dialog stays open for another attempt.
                Diagnostico.ErroresUi.Mostrar(this, "AltaRapidaClienteFrm", "No se pudo guardar el cliente.", ex);
                return;
            }
            // Reached only after a successful save, so OK always comes with ClienteId set.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
