/*
 * Shows which users hold a post: after construction, Mostrar sets a title and binds one grid row
 * per user.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Security
{
    // Lista los usuarios que tienen asignado un puesto. Solo consulta.
    public partial class FrmUsuariosDePuesto : DevExpress.XtraEditors.XtraForm
    {
        public FrmUsuariosDePuesto()
        {
            InitializeComponent();
        }

        internal void Mostrar(string puesto, IReadOnlyList<PuestosService.UsuarioDePuesto> usuarios)
        {
            // An empty list gets its own message instead of a count of 0.
            lblTitulo.Text = usuarios.Count == 0
                ? $"Ningún usuario tiene asignado el puesto «{puesto}»."
                : $"Usuarios que tienen asignado el puesto «{puesto}»: {usuarios.Count}.";

            // The property names must match the designer columns' FieldName values to fill them.
            // Activo becomes readable text.
            gridUsuarios.DataSource = usuarios
                .Select(u => new { u.Usuario, u.Nombre, Estado = u.Activo ? "Activo" : "Inactivo" })
                .ToList();
        }
    }
}
