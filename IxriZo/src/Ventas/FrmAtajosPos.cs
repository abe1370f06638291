using DevExpress.XtraEditors;
using IxriZo.Core.Ventas;

namespace IxriZo.Ventas;

/// <summary>Lista de teclas del punto de venta, en una pantalla propia.
/// La lista viene de <see cref="AtajosPos"/>.</summary>
public partial class FrmAtajosPos : XtraForm
{
    public FrmAtajosPos()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates gridAtajos; earlier it would still be
        // null.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Designer columns bind to "Tecla" and "Accion", so each item needs those property names.
        gridAtajos.DataSource = AtajosPos.Todos;
    }
}
