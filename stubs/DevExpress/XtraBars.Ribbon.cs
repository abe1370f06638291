// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.XtraBars.Ribbon
{
    /// <summary>Formulario con cinta: un <see cref="DevExpress.XtraEditors.XtraForm"/>.</summary>
    public partial class RibbonForm : DevExpress.XtraEditors.XtraForm { }
}
