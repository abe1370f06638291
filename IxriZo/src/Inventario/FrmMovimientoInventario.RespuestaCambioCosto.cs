/*
 * Adds a private three-value enum to the partial FrmMovimientoInventario form class, so every
 * partial file of the form can use it.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Compras.CfdiXml;
using IxriZo.Core;
using IxriZo.Core.Compras;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Datos;
using IxriZo.Core.Devoluciones;
using IxriZo.Core.Etiquetas;
using IxriZo.Core.Inventario;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Pagos;
using IxriZo.Pagos.NetPay;
using IxriZo.Trazabilidad;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace IxriZo.Inventario;


public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
{
    private enum RespuestaCambioCosto
    {
        /// <summary>
        /// As the first member with no explicit value, No equals 0, which is also the value of any
        /// unassigned field of this type.
        /// </summary>
        No,
        Actualizado,
        OmitirTodos
    }
}
