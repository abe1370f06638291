using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Franquicias;

/// <summary>
/// Traspaso de fábrica a franquicia y venta a franquicia.
/// </summary>
public sealed partial class FrmTraspasoFranquicia : XtraForm
{
    private const string Titulo = "Traspaso";

    public FrmTraspasoFranquicia()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private readonly DataTable _dt = new DataTable();

    // Llave de idempotencia de ESTA captura: nace al escribirse el primer renglón y se manda del mismo modo en cada registro. Un reintento
    // tras un fallo de red devuelve el mismo traspaso en vez de generar un duplicado, mientras origen, destino y renglones no cambien.
    private string? _idemKey;

    // Contenido (origen, destino y renglones) con el que se mandó _idemKey la última vez.
    private string? _idemFirma;

    private void ConfigurarUi()
    {
        _dt.Columns.Add("IdArticulo", typeof(int));
        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Cantidad", typeof(decimal));
        _dt.Columns.Add("TasaIvaPct", typeof(decimal));   // % IVA del artículo
        grid.DataSource = _dt;
        colCantidad.DisplayFormat.FormatType = FormatType.Numeric;
        colCantidad.DisplayFormat.FormatString = "#,##0.###";
        IxriZo.Ventas.TemaTouch.AccionPrincipal(btnRegistrar);   // la acción que cierra la operación
    }

    private void FrmTraspasoFranquicia_Load(object? sender, EventArgs e) => CargarAlmacenes();

    private void txtClave_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        AgregarArticulo();
        // Marking the key as handled stops Enter from being processed any further by the control.
        e.Handled = true;
    }

    private void btnAgregar_Click(object? sender, EventArgs e) => AgregarArticulo();

    private void btnQuitar_Click(object? sender, EventArgs e)
    {
        // The pending edit is closed first so that removing the focused row does not leave an
        // editor bound to a deleted row.
        view.CloseEditor();
        if (view.GetFocusedDataRow() is { } dr) _dt.Rows.Remove(dr);
    }

    private void btnRegistrar_Click(object? sender, EventArgs e) => Registrar();

    private void CargarAlmacenes()
    {
        // Ambos combos cargan la misma lista. Cada renglón termina en " [TIPO]" para que el tipo de almacén sea visible de un vistazo.
        // Si la consulta falla, la catch avisa y los combos quedan vacíos.
        try
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Texto", typeof(string));
            using var conn = SqlConnectionFactory.OpenNew(nameof(CargarAlmacenes));
            using var cmd = new SqlCommand("SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre, ISNULL(Tipo,'TIENDA_PROPIA') AS Tipo FROM dbo.Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", conn);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                dt.Rows.Add(Convert.ToInt32(dr["IdAlmacen"]), $"{dr["Nombre"]}  [{dr["Tipo"]}]");
            // Each lookup gets its own copy of the table, so the two combos do not share a data
            // source.
            lkpOrigen.Properties.DataSource = dt.Copy();
            lkpDestino.Properties.DataSource = dt.Copy();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmTraspasoFranquicia) + "." + nameof(CargarAlmacenes),
                "No se pudo cargar la lista de almacenes. Sin ella no se puede elegir el origen ni el destino: cierre la ventana y vuelva a abrirla.",
                ex, null);
        }
    }

    private void AgregarArticulo()
    {
        string clave = txtClave.Text.Trim();
        if (string.IsNullOrWhiteSpace(clave)) return;
        try
        {
            // La clave se resuelve con ArticuloBuscadorPos: un código alterno también encuentra su artículo.
            Articulos.ArticuloBuscadorPos.Resultado res = Articulos.ArticuloBuscadorPos.Resolver(clave);
            if (!res.Encontrado)
            {
                XtraMessageBox.Show(this, res.NoEncontradoTexto($"No se encontró un artículo con la clave «{clave}»."), Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Tasa y exento siempre del artículo raíz (res.IdArticulo), NUNCA del alterno.
            using var conn = SqlConnectionFactory.OpenNew(nameof(AgregarArticulo));
            // The Exento column is checked with COL_LENGTH first, and the query that uses it runs
            // through sp_executesql. This lets the batch compile on databases where that column
            // does not exist.
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Articulos','Exento') IS NULL
    SELECT ISNULL(TasaIVA,0) FROM dbo.Articulos WHERE IdArticulo=@id
ELSE
    EXEC sp_executesql N'SELECT CASE WHEN ISNULL(Exento,0)=1 THEN 0 ELSE ISNULL(TasaIVA,0) END FROM dbo.Articulos WHERE IdArticulo=@id',
                       N'@id INT', @id=@id", conn);
            cmd.Parameters.AddWithValue("@id", res.IdArticulo);
            object? tasaRaw = cmd.ExecuteScalar();
            // If no row matches the id, ExecuteScalar returns null and the rate is taken as 0.
            decimal tasaRaw2 = tasaRaw is null or DBNull ? 0m : Convert.ToDecimal(tasaRaw);
            // Fracción 0–1 convertida a %; ≥1 ya es %.
            decimal tasa = tasaRaw2 > 0m && tasaRaw2 < 1m ? tasaRaw2 * 100m : tasaRaw2;
            // El equivalente (presentación multipack) multiplica la cantidad por su FactorEquivalente.
            decimal cant = res.CantidadEmbebida > 0 ? res.CantidadEmbebida : 1m;
            // The factor multiplies the embedded quantity, or 1 if there is none. With no embedded
            // quantity and a factor of 12 the row gets 12; with an embedded 2 and a factor of 6 it
            // also gets 12.
            if (res.FactorEquivalente != 1m) cant = (res.CantidadEmbebida > 0 ? res.CantidadEmbebida : 1m) * res.FactorEquivalente;
            // The key is created only when the grid goes from empty to its first row. Removing
            // rows with Quitar never touches it, so a retry after a failure sends the same key as
            // the first attempt.
            if (_dt.Rows.Count == 0) _idemKey = Guid.NewGuid().ToString("N");
            _dt.Rows.Add(res.IdArticulo, res.Clave, res.Nombre, cant, tasa);
            txtClave.Text = "";
            txtClave.Focus();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmTraspasoFranquicia) + "." + nameof(AgregarArticulo), $"No se pudo agregar el artículo «{clave}» al traspaso.", ex, $"Clave={clave}");
        }
    }

    private void Registrar()
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_FRANQUICIAS", "Traspaso a franquicia")) return;
        // Closing the editor and updating the row commits any quantity still being typed into _dt
        // before the rows are read.
        view.CloseEditor();
        view.UpdateCurrentRow();
        // EditValue is not an int while nothing is chosen, so this check also covers an empty
        // lookup.
        if (lkpOrigen.EditValue is not int idOrigen || idOrigen <= 0 || lkpDestino.EditValue is not int idDestino || idDestino <= 0)
        { XtraMessageBox.Show(this, "Elija el almacén de origen y el de destino.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (idOrigen == idDestino)
        { XtraMessageBox.Show(this, "El almacén de origen y el de destino no pueden ser el mismo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (_dt.Rows.Count == 0)
        { XtraMessageBox.Show(this, "Agregue al menos un artículo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // Each line carries the rate as a fraction: a grid value of 16 is sent as 0.16.
        var lineas = new List<TraspasoFranquiciaService.Linea>();
        foreach (DataRow dr in _dt.Rows)
        {
            decimal cant = dr["Cantidad"] is DBNull ? 0m : Convert.ToDecimal(dr["Cantidad"]);
            // Because rows with zero quantity are skipped, the list can end up empty even when the
            // grid has rows; the check below handles that case.
            if (cant <= 0) continue;   // renglón sin cantidad no se manda
            decimal tasa = dr["TasaIvaPct"] is DBNull ? 0m : Convert.ToDecimal(dr["TasaIvaPct"]);   // % del artículo capturada al agregarlo
            // CostoRealUnit va en cero: la pantalla no captura costo real.
            lineas.Add(new TraspasoFranquiciaService.Linea
            {
                IdArticulo = Convert.ToInt32(dr["IdArticulo"]), Clave = dr["Clave"]?.ToString() ?? "", Nombre = dr["Nombre"]?.ToString() ?? "",
                Cantidad = cant, CostoRealUnit = 0m, TasaIva = tasa / 100m
            });
        }
        if (lineas.Count == 0)
        { XtraMessageBox.Show(this, "Capture cantidades mayores que cero.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        string firma = $"{idOrigen}|{idDestino}|" + string.Join(";", lineas.ConvertAll(l => $"{l.IdArticulo}:{l.Cantidad}:{l.TasaIva}"));
        if (_idemFirma is not null && _idemFirma != firma) _idemKey = Guid.NewGuid().ToString("N");
        _idemFirma = firma;
        TraspasoFranquiciaService.Resultado res;
        // On failure the method returns before the rows are cleared, so the grid and the key both
        // stay in place for the retry.
        try { res = TraspasoFranquiciaService.RegistrarTraspaso(idOrigen, idDestino, lineas, null, _idemKey); }
        catch (Exception ex)
        {
            // Reintentable: la llave guardada hace que un segundo intento devuelva el traspaso ya creado en vez de uno nuevo.
            ErroresUi.Mostrar(this, nameof(FrmTraspasoFranquicia) + "." + nameof(Registrar),
                "No se pudo registrar el traspaso. Si el detalle es de conexión, vuelva a presionar «Registrar traspaso»: si ya había quedado registrado, el sistema lo reconoce y no lo duplica.",
                ex, $"Origen={idOrigen} Destino={idDestino} Renglones={lineas.Count} Llave={_idemKey}");
            return;
        }

        string tipoTxt = res.Tipo.ToString();
        // Un traspaso interno va a costo: no se muestran totales de transferencia ni IVA.
        string montos = res.Tipo == Core.Franquicias.TraspasoPoliza.TipoTraspaso.TraspasoInterno
            ? "(traspaso interno, a costo)"
            : $"Transferencia: {Pesos(res.TotalTransferencia)}  ·  IVA: {Pesos(res.TotalIva)}  ·  Total: {Pesos(res.TotalConIva)}  ·  Utilidad: {Pesos(res.Utilidad)}" + (res.PolizaCuadra ? "" : "  ·  (la póliza NO cuadró: revise las cuentas contables)");
        // Si hay aviso contable, se muestra abiertamente en vez de fingir éxito.
        string aviso = string.IsNullOrWhiteSpace(res.AvisoContable) ? "" : "\n\n" + res.AvisoContable;
        XtraMessageBox.Show(this, $"Traspaso {res.Folio} registrado — {tipoTxt}\nCosto real: {Pesos(res.TotalCostoReal)}\n{montos}{aviso}",
            Titulo, MessageBoxButtons.OK, aviso.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        // Clearing happens only after a successful registration.
        _dt.Rows.Clear();
        _idemKey = null;   // este traspaso ya quedó cerrado: el siguiente parte una llave nueva
        _idemFirma = null;
    }

    /// <summary>
    /// For example, 1234.5 is shown as $1,234.50.
    /// </summary>
    private static string Pesos(decimal v) => v.ToString("$#,##0.00");
}
