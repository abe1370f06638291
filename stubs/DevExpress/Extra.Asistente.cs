// Stand-in for DevExpress (not served by any registry here): members that the Asistente files of IxriZo call.
// Hyperlinks of the rich text editor: ranges of the text with their address; a click inside one raises HyperlinkClick.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    public partial class RichEditControl
    {
        /// <summary>Un clic sobre el texto de un hipervínculo del documento lo avisa.</summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = GetCharIndexFromPosition(e.Location);
            var h = Document.Hyperlinks.LastOrDefault(x => x.Range.Start.ToInt() <= i && i < x.Range.End.ToInt());
            if (h != null) HyperlinkClick?.Invoke(this, new HyperlinkClickEventArgs(h));
        }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public partial class Document
    {
        HyperlinkCollection _hyperlinks;
        public HyperlinkCollection Hyperlinks => _hyperlinks ??= new HyperlinkCollection();

        /// <summary>Borra el texto del rango y los hipervínculos que quedan desde su inicio.</summary>
        public void Delete(DocumentRange range)
        {
            int ini = range.Start.ToInt();
            _control.Select(ini, range.Length);
            _control.SelectedText = string.Empty;
            Hyperlinks.RemoveAll(h => h.Range.End.ToInt() > ini);
        }

        public CharacterProperties BeginUpdateCharacters(DocumentRange range) => new CharacterProperties { Rango = range };

        /// <summary>Aplica al rango el color, la negrita y el subrayado fijados.</summary>
        public void EndUpdateCharacters(CharacterProperties cp)
        {
            if (cp.Rango == null) return;
            _control.Select(cp.Rango.Start.ToInt(), cp.Rango.Length);
            if (cp.ForeColor.HasValue) _control.SelectionColor = cp.ForeColor.Value;
            var f = _control.SelectionFont ?? _control.Font;
            var estilo = f.Style;
            if (cp.Bold.HasValue) estilo = cp.Bold.Value ? estilo | FontStyle.Bold : estilo & ~FontStyle.Bold;
            if (cp.Underline.HasValue) estilo = cp.Underline.Value != UnderlineType.None ? estilo | FontStyle.Underline : estilo & ~FontStyle.Underline;
            if (estilo != f.Style) _control.SelectionFont = new Font(f, estilo);
            // Lo que se escriba después lleva otra vez el formato del editor.
            _control.Select(_control.TextLength, 0);
            _control.SelectionColor = _control.ForeColor;
            _control.SelectionFont = _control.Font;
        }
    }

    /// <summary>Hipervínculos del documento.</summary>
    public partial class HyperlinkCollection : List<Hyperlink>
    {
        public Hyperlink Create(DocumentRange range)
        {
            var h = new Hyperlink { Range = range };
            Add(h);
            return h;
        }
    }

    public partial class Hyperlink
    {
        public DocumentRange Range { get; set; }
    }

    public partial class CharacterProperties
    {
        internal DocumentRange Rango { get; set; }
        public Color? ForeColor { get; set; }
        public bool? Bold { get; set; }
        public UnderlineType? Underline { get; set; }
    }

    public enum UnderlineType { None, Single }
}
