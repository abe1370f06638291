// Stand-in for DevExpress (not served by any registry here): the column and field chooser that GridView, TreeList and PivotGridControl open.
namespace DevExpress.Utils
{
    /// <summary>Lista de columnas (o campos) con su visibilidad: marcar o desmarcar una la muestra u oculta al momento.</summary>
    internal static class ElegirColumnas
    {
        public static void Abrir<T>(Control? dueno, string texto, IEnumerable<T> columnas, Func<T, string> titulo, Func<T, bool> visible, Action<T, bool> poner)
        {
            var lista = columnas.ToList();
            var casillas = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            foreach (var c in lista) casillas.Items.Add(titulo(c), visible(c));
            casillas.ItemCheck += (s, e) => poner(lista[e.Index], e.NewValue == CheckState.Checked);
            var ventana = new Form { Text = texto, ClientSize = new Size(240, 320), FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen };
            ventana.Controls.Add(casillas);
            ventana.Show(dueno?.FindForm());
        }
    }
}
