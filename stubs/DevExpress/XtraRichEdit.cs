// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
// The rich text editor is a RichTextBox; its document keeps text and merge fields.
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    /// <summary>Editor de texto enriquecido sobre <see cref="RichTextBox"/>.</summary>
    public partial class RichEditControl : RichTextBox
    {
        public RichEditControl()
        {
            Document = new Document(this);
            LinkClicked += (s, e) =>
                HyperlinkClick?.Invoke(this, new HyperlinkClickEventArgs(new Hyperlink { NavigateUri = e.LinkText }));
        }

        public Document Document { get; }
        public RichEditControlOptions Options { get; } = new RichEditControlOptions();
        public RichEditViewType ActiveViewType { get; set; }
        public bool ShowCaretInReadOnly { get; set; } = true;

        public event HyperlinkClickEventHandler HyperlinkClick;

        /// <summary>Lleva la vista a la posición del cursor del documento.</summary>
        public new void ScrollToCaret()
        {
            SelectionStart = System.Math.Min(Document.CaretPosition?.ToInt() ?? TextLength, TextLength);
            base.ScrollToCaret();
        }

        /// <summary>Guarda el documento: RTF tal cual, otro formato como texto.</summary>
        public void SaveDocument(string path, DocumentFormat format)
        {
            if (format == DocumentFormat.Rtf) SaveFile(path, RichTextBoxStreamType.RichText);
            else File.WriteAllText(path, Text);
        }

        public void ExportToPdf(string path) { File.WriteAllBytes(path, new byte[0]); }
    }

    /// <summary>Opciones del editor.</summary>
    public partial class RichEditControlOptions
    {
        public RulerOptions HorizontalRuler { get; } = new RulerOptions();
        public RulerOptions VerticalRuler { get; } = new RulerOptions();
        public HyperlinkOptions Hyperlinks { get; } = new HyperlinkOptions();
        public RichEditMailMergeOptions MailMerge { get; } = new RichEditMailMergeOptions();
    }

    public partial class RulerOptions
    {
        public RichEditRulerVisibility Visibility { get; set; }
    }

    public partial class HyperlinkOptions
    {
        public bool EnableUriCorrection { get; set; } = true;
        public DevExpress.Portable.Input.PortableKeys ModifierKeys { get; set; }
    }

    /// <summary>Origen de datos de la combinación de correspondencia.</summary>
    public partial class RichEditMailMergeOptions
    {
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public bool ViewMergedData { get; set; }
    }

    public enum RichEditViewType { Simple }

    public enum RichEditRulerVisibility { Auto, Hidden }

    public enum DocumentFormat { Rtf, OpenXml }

    /// <summary>Clic en un hipervínculo.</summary>
    public partial class HyperlinkClickEventArgs : System.EventArgs
    {
        public HyperlinkClickEventArgs(Hyperlink hyperlink) { Hyperlink = hyperlink; }
        public Hyperlink Hyperlink { get; }
        public bool Handled { get; set; }
    }

    public delegate void HyperlinkClickEventHandler(object sender, HyperlinkClickEventArgs e);
}
