using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using FiscalAgentHost;
using IxriZo.Compras.CfdiXml;
using IxriZo.Compras.Jobs;
using IxriZo.Compras.Oper;
using IxriZo.Core;
using IxriZo.Core.Auth;
using IxriZo.Core.Compras;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Conversiones;
using IxriZo.Core.Datos;
using IxriZo.Core.Devoluciones;
using IxriZo.Core.Empresa;
using IxriZo.Core.Etiquetas;
using IxriZo.Core.Importacion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Sat;
using IxriZo.Core.Ventas;
using IxriZo.Diagnostics;
using IxriZo.Distribucion;
using IxriZo.Distribucion.Auth;
using IxriZo.Helpers;
using IxriZo.Helpers.Idempotencia;
using IxriZo.Impuestos;
using IxriZo.Inventario;
using IxriZo.Matriz;
using IxriZo.Pagos;
using IxriZo.Pagos.NetPay;
using IxriZo.PostVenta.Poliza;
using IxriZo.Recepcion;
using IxriZo.Services.Impresion;
using IxriZo.Sesion;
using IxriZo.Setup;
using IxriZo.Sync;
using IxriZo.Trazabilidad;
using IxriZo.UI.Formularios;
using IxriZo.Ventas.Temporada;
using Microsoft.Data.SqlClient;
using Ventas;
using System.Data.Common;
using System.Reflection.Metadata;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace IxriZo.Inventario;


public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Answer the user gives when an entered purchase cost differs from the stored cost. The enum
    /// declares no explicit values, so the members are numbered by declaration order; reordering
    /// them changes any stored or compared integer value.
    /// </summary>
    private enum RespuestaCambioCosto
    {
        /// <summary>
        /// Keeps the stored cost for this line only.
        /// </summary>
        No,
        /// <summary>
        /// The stored cost is replaced with the entered one.
        /// </summary>
        Actualizado,
        /// <summary>
        /// Stops the cost question for every remaining line.
        /// </summary>
        OmitirTodos
    }
}
