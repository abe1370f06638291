// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections.Generic;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraPrintingLinks
{
    /// <summary>Link que junta otros links, en orden, en un documento.</summary>
    public partial class CompositeLink : LinkBase
    {
        public CompositeLink() { }
        public CompositeLink(PrintingSystemBase ps) : base(ps) { }
        public List<LinkBase> Links { get; } = new List<LinkBase>();

        public override void CreateDocument()
        {
            base.CreateDocument();
            foreach (var l in Links) l.CreateDocument();
        }
    }
}
