using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Produccion;

/// <summary>
/// Advertencia y autorización de supervisor para consumir en producción insumos de lotes vencidos.
/// </summary>
internal static class LoteCaducadoProduccionUi
{
    /// <summary>
    /// Si la orden necesita sacar insumos de lotes vencidos, pregunta y, con «Sí», pide
    /// autorización. Devuelve <c>false</c> si el operador no acepta o no se autoriza.
    /// Devuelve en <paramref name="autorizados"/> lo autorizado por insumo
    /// (idArticulo → autorizante y cantidad).
    /// </summary>
    public static bool Autorizar(Form owner, int idOrden, decimal producida, string folio,
        out Dictionary<int, (int IdUsuario, decimal PorAutorizar)> autorizados)
    {
        autorizados = new Dictionary<int, (int, decimal)>();
        List<ProduccionOrdenService.InsumoLoteCaducado> faltan;
        try
        { faltan = ProduccionOrdenService.RevisarLotesCaducados(idOrden, producida); }
        catch (Exception ex)
        {
            // Sin poder revisar, el movimiento no se bloquea.
            AppLogger.Warn($"[Produccion] revisión de lotes vencidos de la orden {folio}: {ex.Message}", ex);
            // A failed check lets the movement through: the operator gets no warning, and the
            // caller gets an empty authorization map.
            return true;
        }

        // If the check finds no expired lots, Preguntar returns true with an empty map and shows
        // no dialog.
        return Preguntar(owner, $"la orden {folio}", $"la orden no se aplica", faltan, out autorizados);
    }

    /// <summary>
    /// Misma advertencia cuando los insumos que salen de lotes vencidos ya se conocen.
    /// </summary>
    public static bool Autorizar(Form owner, string referencia,
        IReadOnlyList<ProduccionOrdenService.InsumoLoteCaducado> faltan,
        out Dictionary<int, (int IdUsuario, decimal PorAutorizar)> autorizados)
    {
        return Preguntar(owner, referencia, $"{referencia} no se registra", faltan, out autorizados);
    }

    private static bool Preguntar(
        Form owner,
        string sujeto,
        string siNo,
        IReadOnlyList<ProduccionOrdenService.InsumoLoteCaducado> faltan,
        out Dictionary<int, (int IdUsuario, decimal PorAutorizar)> autorizados)
    {
        // The map is created before any early return so the out parameter is always a usable,
        // never null, dictionary.
        autorizados = new Dictionary<int, (int, decimal)>();
        if (faltan == null || faltan.Count == 0) return true;

        var hoy = HorarioSistema.Ahora();
        var detalle = new StringBuilder();
        detalle.AppendLine($"{Mayuscula(sujeto)} necesita insumos que solo alcanzan sacando de lotes VENCIDOS:");
        detalle.AppendLine();
        foreach (var f in faltan)
        {
            string lotes = LoteCaducado.DescripcionAutorizacion(
                f.Nombre, f.PorAutorizar, f.Vencidos, TipoSalidaLote.Produccion, hoy);
            detalle.AppendLine($"• {lotes}. Los lotes vigentes cubren {f.DeVigentes:#,##0.####} de {f.Consumida:#,##0.####}.");
        }
        detalle.AppendLine();
        detalle.AppendLine(
            "Sí: se pide la autorización de un supervisor (FUNC_TRZ_LOTE_CADUCADO) para consumirlos.");
        detalle.Append(
            $"No: {siNo}. Dé de baja el vencido con una merma y capture la entrada de un lote vigente, o corrija la fecha del lote si se capturó mal.");

        // The default button is "No", so pressing Enter rejects consuming expired lots.
        if (XtraMessageBox.Show(owner, detalle.ToString(), "Insumos de lotes vencidos",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;

        // A single input gets the detailed lot description as the authorization reason; several
        // inputs get a short summary with their count.
        string motivo = faltan.Count == 1
            ? LoteCaducado.DescripcionAutorizacion(
                faltan[0].Nombre, faltan[0].PorAutorizar, faltan[0].Vencidos, TipoSalidaLote.Produccion, hoy)
            : $"consumir en producción insumos de lotes vencidos en {sujeto} ({faltan.Count} insumos)";
        var (permitido, idAutorizante) = RoleGuard.RequirePermissionConAutorizante(
            owner, "FUNC_TRZ_LOTE_CADUCADO", motivo);
        if (!permitido) return false;
        // Falls back to the current user when the guard returns no authorizer, and to 0 when there
        // is no current user either.
        int idAut = idAutorizante ?? Program.UsuarioActual?.IdUsuario ?? 0;
        // Every listed input is authorized by the same person; a repeated IdArticulo keeps only
        // its last quantity.
        foreach (var f in faltan)
            autorizados[f.IdArticulo] = (idAut, f.PorAutorizar);
        return true;
    }

    /// <summary>Pone en mayúscula la primera letra: «la orden…» -> «La orden…».</summary>
    private static string Mayuscula(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}
