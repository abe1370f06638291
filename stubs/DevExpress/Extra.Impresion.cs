// Stand-in for DevExpress (not served by any registry here): members that the printing and report files of IxriZo call.
namespace DevExpress.XtraReports.UI
{
    public partial class XtraReport
    {
        /// <summary>Versión del diseñador con que se guardó el informe; sólo se guarda.</summary>
        public string Version { get; set; }
    }
}
