namespace IxriZo.Consultas;

/// <summary>
/// Inventario a una fecha por artículo: la variante por artículo de <see cref="FrmInventarioAFecha"/>.
/// </summary>
public sealed class FrmInventarioAFechaArticulo : FrmInventarioAFecha
{
    private System.ComponentModel.IContainer components;

    public FrmInventarioAFechaArticulo() : base(true)
    {
        // InitializeComponent runs after the base constructor, so the Name and caption it sets
        // replace any the base class set.
        InitializeComponent();
    }

    // Disposición estándar de cualquier formulario con componentes propios.
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Código generado por el Diseñador de Windows Forms

    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // FrmInventarioAFechaArticulo
        // 
        Name = "FrmInventarioAFechaArticulo";
        Text = "Inventario a una fecha por artículo";
        ResumeLayout(false);

    }

    #endregion
}
