using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraCharts;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace IxriZo.Restaurante
{
}
