// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.XtraPrinting.Preview
{
    /// <summary>Visor de documentos; guarda el documento y no dibuja nada.</summary>
    public partial class DocumentViewer : System.Windows.Forms.Control
    {
        public object DocumentSource { get; set; }
    }
}
