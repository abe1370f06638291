// Stand-in for DevExpress (not served by any registry here): members that the query files of IxriZo call.
namespace DevExpress.Data
{
    /// <summary>Controlador de datos de una vista: cuenta las filas del origen sin filtro.</summary>
    public partial class BaseListSourceDataController
    {
        private readonly System.Func<int> _conteo;
        internal BaseListSourceDataController(System.Func<int> conteo) { _conteo = conteo; }
        /// <summary>Filas del origen de datos, sin filtro.</summary>
        public int ListSourceRowCount => _conteo();
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public partial class ColumnView
    {
        /// <summary>Controlador de datos de la vista.</summary>
        public DevExpress.Data.BaseListSourceDataController DataController => new(() => Lista()?.Count ?? 0);
    }
}

namespace DevExpress.XtraCharts
{
    public partial class ValueDataMemberCollection
    {
        /// <summary>Agrega los miembros de valor de la serie.</summary>
        public void AddRange(params string[] members) => base.AddRange(members);
    }
}
