// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraRichEdit;

namespace DevExpress.XtraRichEdit.API.Native
{
    /// <summary>Documento del editor: su texto y sus campos de combinación («Campo»).</summary>
    public partial class Document
    {
        readonly RichEditControl _control;
        internal Document(RichEditControl control) { _control = control; Fields = new FieldCollection(this); }

        public string Text { get => _control.Text; set => _control.Text = value ?? string.Empty; }
        public int Length => _control.TextLength + 1;
        public DocumentRange Range => new DocumentRange(new DocumentPosition(0), new DocumentPosition(_control.TextLength));
        public DocumentPosition CaretPosition { get; set; }
        public FieldCollection Fields { get; }
        public CharacterProperties DefaultCharacterProperties { get; } = new CharacterProperties();

        public void BeginUpdate() => _control.SuspendLayout();
        public void EndUpdate() => _control.ResumeLayout();

        public DocumentRange AppendText(string text)
        {
            int ini = _control.TextLength;
            _control.AppendText(text);
            return new DocumentRange(new DocumentPosition(ini), new DocumentPosition(_control.TextLength));
        }

        public DocumentRange InsertText(DocumentPosition pos, string text)
        {
            int p = System.Math.Min(pos.ToInt(), _control.TextLength);
            _control.Select(p, 0);
            _control.SelectedText = text;
            return new DocumentRange(pos, new DocumentPosition(p + text.Length));
        }

        public MailMergeOptions CreateMailMergeOptions() => new MailMergeOptions { DataSource = _control.Options.MailMerge.DataSource };

        /// <summary>Combina: una copia del texto por renglón del origen, con cada «Campo» por su valor.</summary>
        public void MailMerge(MailMergeOptions options, Document target)
        {
            // Merging here is plain text. Each «name» marker in Text becomes the row's value,
            // records are joined by CR LF and a form feed, and the result is appended to target.
            // DataMember and MergeMode are ignored, whereas the library keeps formatting and
            // starts a new section for each record.
            var sb = new StringBuilder();
            foreach (var fila in Filas(options.DataSource))
            {
                if (sb.Length > 0) sb.Append("\r\n\f");
                string t = Text;
                foreach (var campo in Fields.Nombres) t = t.Replace("«" + campo + "»", System.Convert.ToString(fila(campo)));
                sb.Append(t);
            }
            target.Text = target.Text + sb;
        }

        static IEnumerable<System.Func<string, object>> Filas(object origen)
        {
            if (origen is DataTable dt) origen = dt.DefaultView;
            if (origen is DataView dv)
            {
                foreach (DataRowView r in dv)
                {
                    var fila = r;
                    yield return c => fila.Row.Table.Columns.Contains(c) ? fila[c] : null;
                }
            }
            else if (origen is IEnumerable lista)
                foreach (var o in lista)
                {
                    var obj = o;
                    yield return c => obj?.GetType().GetProperty(c)?.GetValue(obj);
                }
        }
    }

    /// <summary>Campos del documento.</summary>
    public partial class FieldCollection
    {
        readonly Document _doc;
        internal readonly List<string> Nombres = new List<string>();
        internal FieldCollection(Document doc) { _doc = doc; }
        public int Count => Nombres.Count;

        /// <summary>Crea el campo; un MERGEFIELD se muestra como «Nombre».</summary>
        public Field Create(DocumentPosition pos, string code)
        {
            // No field object enters the document. Only the «name» text is inserted, and the name
            // is kept for MailMerge, whereas the library inserts a real field built from the code.
            var partes = code.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string nombre = partes.Length > 1 ? partes[1] : code;
            if (!Nombres.Contains(nombre)) Nombres.Add(nombre);
            _doc.InsertText(pos, "«" + nombre + "»");
            return new Field { Code = code };
        }
    }

    public partial class Field
    {
        public string Code { get; set; }
    }

    /// <summary>Posición en el documento.</summary>
    public partial class DocumentPosition
    {
        readonly int _pos;
        public DocumentPosition(int pos) { _pos = pos; }
        public int ToInt() => _pos;
    }

    /// <summary>Rango del documento.</summary>
    public partial class DocumentRange
    {
        public DocumentRange(DocumentPosition start, DocumentPosition end) { Start = start; End = end; }
        public DocumentPosition Start { get; }
        public DocumentPosition End { get; }
        public int Length => End.ToInt() - Start.ToInt();
    }

    public partial class CharacterProperties
    {
        public string FontName { get; set; }
        public float? FontSize { get; set; }
    }

    /// <summary>Opciones de la combinación.</summary>
    public partial class MailMergeOptions
    {
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public MergeMode MergeMode { get; set; }
    }

    public enum MergeMode { NewSection }

    /// <summary>Hipervínculo del documento.</summary>
    public partial class Hyperlink
    {
        public string NavigateUri { get; set; }
        public string ToolTip { get; set; }
    }
}
