/*
 * Edits one row of dbo.VistasPersonalizadas, or adds a new one, through a modal form. The
 * constructor builds a two-column table of labels and editors. Load then runs Cargar, which fills
 * the editors from the row with the given id, or only checks "Activa" for a new view. Guardar
 * requires a name and SQL, runs an UPDATE or an INSERT, and sets DialogResult to OK, which closes
 * the form. Database errors are shown through ErroresUi and leave the form open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Alta y edición de una vista del menú con la forma anterior (dbo.VistasPersonalizadas con
    /// IdVista): nombre, descripción, módulo, tipo, SQL y si está activa. Guardar cierra con OK.
    /// </summary>
    public sealed class EditorVistasFrm : XtraForm
    {
        /// <summary>
        /// Passed to the connection factory and to the error display to identify where calls come
        /// from.
        /// </summary>
        private const string Origen = "EditorVistasFrm";
        /// <summary>
        /// Null means a new view; it decides the title, whether Cargar reads anything, and whether
        /// Guardar runs UPDATE or INSERT.
        /// </summary>
        private readonly int? _idVista;
        private readonly TextEdit _txtNombre = new();
        private readonly TextEdit _txtDescripcion = new();
        private readonly TextEdit _txtModulo = new();
        private readonly TextEdit _txtTipo = new();
        private readonly MemoEdit _txtSql = new();
        private readonly CheckEdit _chkActiva = new() { Text = "Activa" };

        /// <summary>Vista nueva.</summary>
        public EditorVistasFrm() : this(null) { }

        /// <summary>Vista existente.</summary>
        public EditorVistasFrm(int? idVista)
        {
            _idVista = idVista;
            Text = idVista.HasValue ? "Editar vista" : "Nueva vista";
            Size = new Size(640, 520);
            StartPosition = FormStartPosition.CenterParent;

            // The first column is a fixed 100 px for labels, and the second takes the remaining
            // width.
            var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The table places cells left to right, so each label and its control share a row. The
            // height value only matters for Percent rows: the SQL memo takes the spare height,
            // while AutoSize rows ignore it.
            void Fila(string rotulo, Control c, SizeType tipo = SizeType.AutoSize)
            {
                tabla.RowStyles.Add(new RowStyle(tipo, 100));
                tabla.Controls.Add(new Label { Text = rotulo, AutoSize = true, Anchor = AnchorStyles.Left });
                c.Dock = DockStyle.Fill;
                tabla.Controls.Add(c);
            }
            Fila("Nombre:", _txtNombre);
            Fila("Descripción:", _txtDescripcion);
            Fila("Módulo:", _txtModulo);
            Fila("Tipo:", _txtTipo);
            Fila("Consulta SQL:", _txtSql, SizeType.Percent);
            // The empty label keeps the checkbox in the second column.
            Fila("", _chkActiva);

            var btnGuardar = new SimpleButton { Text = "Guardar", Width = 100 };
            // Cancel closes through its DialogResult. Guardar has none, so the form closes only
            // when the save succeeds.
            var btnCancelar = new SimpleButton { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
            btnGuardar.Click += (_, __) => Guardar();
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            // With RightToLeft flow, Cancel sits at the far right and Guardar to its left.
            botones.Controls.AddRange(new Control[] { btnCancelar, btnGuardar });
            Controls.Add(tabla);
            Controls.Add(botones);
            CancelButton = btnCancelar;

            Load += (_, __) => Cargar();
        }

        private void Cargar()
        {
            // A new view starts out active.
            if (!_idVista.HasValue) { _chkActiva.Checked = true; return; }
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(Origen);
                using var cmd = new SqlCommand(
                    "SELECT NombreVista, Descripcion, Modulo, TipoVista, ConsultaSQL, Activa FROM dbo.VistasPersonalizadas WHERE IdVista = @Id;", cnn);
                cmd.Parameters.AddWithValue("@Id", _idVista.Value);
                using var rd = cmd.ExecuteReader();
                // If no row has this id, the editors stay empty.
                if (!rd.Read()) return;
                _txtNombre.Text = Convert.ToString(rd[0]);
                _txtDescripcion.Text = Convert.ToString(rd[1]);
                _txtModulo.Text = Convert.ToString(rd[2]);
                _txtTipo.Text = Convert.ToString(rd[3]);
                _txtSql.Text = Convert.ToString(rd[4]);
                // Only a boolean true checks the box; DBNull or any other type leaves it
                // unchecked.
                _chkActiva.Checked = rd[5] is bool activa && activa;
            }
            catch (Exception ex) { ErroresUi.Mostrar(this, Origen, "No se pudo leer la vista.", ex); }
        }

        private void Guardar()
        {
            // A name or SQL that is only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(_txtNombre.Text) || string.IsNullOrWhiteSpace(_txtSql.Text))
            {
                XtraMessageBox.Show(this, "La vista necesita nombre y consulta SQL.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(Origen);
                // An insert also stores EsEditable 1, EsEstandar 0 and the creator's user name.
                using var cmd = new SqlCommand(_idVista.HasValue
                    ? @"UPDATE dbo.VistasPersonalizadas SET NombreVista = @Nombre, Descripcion = @Descripcion, Modulo = @Modulo,
       TipoVista = @Tipo, ConsultaSQL = @Sql, Activa = @Activa WHERE IdVista = @Id;"
                    : @"INSERT INTO dbo.VistasPersonalizadas (NombreVista, Descripcion, Modulo, TipoVista, ConsultaSQL, Activa, EsEditable, EsEstandar, UsuarioCreador)
VALUES (@Nombre, @Descripcion, @Modulo, @Tipo, @Sql, @Activa, 1, 0, @U);", cnn);
                cmd.Parameters.AddWithValue("@Nombre", _txtNombre.Text.Trim());
                cmd.Parameters.AddWithValue("@Descripcion", _txtDescripcion.Text ?? string.Empty);
                cmd.Parameters.AddWithValue("@Modulo", _txtModulo.Text ?? string.Empty);
                cmd.Parameters.AddWithValue("@Tipo", _txtTipo.Text ?? string.Empty);
                cmd.Parameters.AddWithValue("@Sql", _txtSql.Text);
                cmd.Parameters.AddWithValue("@Activa", _chkActiva.Checked);
                if (_idVista.HasValue) cmd.Parameters.AddWithValue("@Id", _idVista.Value);
                else cmd.Parameters.AddWithValue("@U", Program.UsuarioActual?.Usuario ?? "admin");
                cmd.ExecuteNonQuery();
                // On a modal form, setting DialogResult closes it; an exception above skips this
                // line, so the form stays open.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { ErroresUi.Mostrar(this, Origen, "No se pudo guardar la vista.", ex); }
        }
    }
}
