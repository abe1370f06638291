using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>Comensal activo, partidas por comensal y quién atiende.</summary>
public partial class FrmComanda
{
    /// <summary>Muestra en el encabezado el mesero que atiende la cuenta.</summary>
    private void PintarQuienAtiende()
        => lblAtiende.Text = "Atiende: " + (string.IsNullOrWhiteSpace(_nombreMesero) ? "?" : _nombreMesero);

    /// <summary>
    /// Lugar con el que se graba la partida: con el modo «preguntar» se le pregunta al mesero
    /// (cancelar no captura); si no, el comensal activo.
    /// </summary>
    private int? LugarParaCaptura(string nombreArticulo, out bool seguir)
    {
        seguir = true;
        int comensales = ComensalesDeLaCuenta();
        if (_modoComensal != ModoComensal.Preguntar)
            return ComensalesComanda.LugarParaCaptura(_modoComensal, _comensalActivo, comensales);

        var eleccion = FrmElegirComensal.Elegir(this, "¿Para quién es «" + nombreArticulo + "»?",
            comensales, _comensalActivo, PuedeAgregarComensal(comensales));
        if (eleccion == null) { seguir = false; return null; }
        int lugar = eleccion.Value.Agregar ? AgregarComensal() ?? 0 : eleccion.Value.Lugar;
        return ComensalesComanda.LugarParaCaptura(_modoComensal, lugar, ComensalesDeLaCuenta());
    }

    /// <summary>Elige el comensal al que van las siguientes capturas.</summary>
    private void OpElegirComensalActivo()
    {
        int comensales = ComensalesDeLaCuenta();
        var eleccion = FrmElegirComensal.Elegir(this, "¿Qué comensal está pidiendo?",
            comensales, _comensalActivo, PuedeAgregarComensal(comensales));
        if (eleccion == null) return;
        _comensalActivo = eleccion.Value.Agregar ? AgregarComensal() ?? _comensalActivo : eleccion.Value.Lugar;
        if (_btnComensal != null) _btnComensal.Text = RotuloBotonComensal();
    }

    /// <summary>Pasa la partida seleccionada a otro comensal (o al centro).</summary>
    private void OpMoverPartidaDeComensal()
    {
        int rfh = gridViewComanda.FocusedRowHandle;
        if (rfh < 0)
        {
            XtraMessageBox.Show("Toque primero el platillo que se pasará a otro comensal.",
                "Comensal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int idDetalle = Convert.ToInt32(gridViewComanda.GetRowCellValue(rfh, "IdDetalleComanda"));
        object actual = gridViewComanda.GetRowCellValue(rfh, "Lugar");
        int lugarActual = actual == null || actual == DBNull.Value ? 0 : Convert.ToInt32(actual);

        var eleccion = FrmElegirComensal.Elegir(this, "¿A qué comensal pasa el platillo?",
            ComensalesDeLaCuenta(), lugarActual, false);
        if (eleccion == null || eleccion.Value.Lugar == lugarActual) return;
        try
        {
            if (!_service.CambiarComensalPartida(idDetalle, eleccion.Value.Lugar))
                XtraMessageBox.Show("La partida ya no se puede cambiar (cancelada o cuenta cerrada).",
                    "Comensal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            CargarDetalleComanda();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Comensal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Muestra lo que le toca a cada comensal; lo de «al centro» se reparte entre todos.</summary>
    private void OpCuentaPorComensal()
    {
        var lineas = new List<(int lugar, int idDetalle, decimal importe)>();
        foreach (DataRow r in _dtDetalle.Rows)
        {
            if (r["Status"] != DBNull.Value && Convert.ToInt32(r["Status"]) == 5) continue;
            lineas.Add((r["Lugar"] == DBNull.Value ? 0 : Convert.ToInt32(r["Lugar"]),
                Convert.ToInt32(r["IdDetalleComanda"]),
                r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"])));
        }
        if (lineas.Count == 0)
        {
            XtraMessageBox.Show("La comanda está vacía.", "Cuenta por comensal",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var texto = string.Join("\n", ComensalesComanda.Repartir(lineas)
            .Select(p => $"{ComensalesComanda.Rotulo(p.Lugar)}: {p.Total:C2}"));
        XtraMessageBox.Show(texto, "Cuenta por comensal", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Texto de la columna de comensal: vacío sin corte, «C1», «Centro»...</summary>
    private void GridComanda_TextoLugar(object sender,
        DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
    {
        if (e.Column == null || e.Column.FieldName != "Lugar") return;
        e.DisplayText = e.Value == null || e.Value == DBNull.Value
            ? ""
            : ComensalesComanda.RotuloCorto(Convert.ToInt32(e.Value));
    }

    private bool PuedeAgregarComensal(int comensales)
        => _agregaComensales && ComensalesComanda.PuedeAgregar(true, comensales).puede;

    /// <summary>Agrega un comensal a la cuenta; devuelve su número o null si no se pudo.</summary>
    private int? AgregarComensal()
    {
        if (_idComanda <= 0) return null;
        try { return _service.AgregarComensal(_idComanda, _tasaIva); }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Comensal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }
}
