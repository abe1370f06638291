// Stand-in for DevExpress: miembros que usa la venta (FrmDocumentoVentaBase).
namespace DevExpress.XtraEditors
{
    public partial class TextEdit
    {
        /// <summary>Vacía el texto del editor.</summary>
        public void Clear() => Text = string.Empty;
    }
}
