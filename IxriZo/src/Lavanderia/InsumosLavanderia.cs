using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Lavanderia;

/// <summary>
/// <b>Descontar insumos</b> (DESCONTAR-INSUMOS-LAVANDERIA).
///
/// <para>En una lavandería, lo que se cobra como "lavado" en realidad gasta detergente,
/// suavizante y blanqueador. Sin este descuento, el dueño ve lo que facturó pero no cuánto
/// detergente se le está yendo, ni sabe cuándo reordenar, porque el stock no baja nunca.</para>
///
/// <para><b>Se modela sacándola de los artículos:</b> el renglón del servicio lleva, en la
/// ficha, qué insumo consume y cuánto por pieza. Los insumos son artículos de venta como
/// cualquier otro y viven en su página de artículos; el servicio los jala solo.</para>
///
/// <para>Con eso no hay tabla nueva: se usa el motor de inventario con <c>Tipo = 'V'</c>
/// (consumo/venta), igual que una venta de restaurante, y aparece en Inventario → Kardex con su
/// referencia al folio de la orden. El almacén se toma de la caja. Sin almacén, la orden se
/// cobra igual y queda el aviso.</para>
///
/// <para>Todo va en la transacción del cobro a propósito: se guarda el cobro o no se guarda
/// nada. Un insumo a medias es peor que ninguno —inventario dice una cosa y la caja otra—.</para>
/// </summary>
internal static class InsumosLavanderia
{
    /// <summary>Clave en la configuración. TRUE/FALSE.</summary>
    public const string ClaveActivo = "LAV_DESCUENTA_INSUMOS";

    /// <summary>Aviso al cobrar sin almacén.</summary>
    internal const string AvisoSinAlmacen =
        "Los insumos NO se descontaron ni se costearon: esta caja no tiene almacén configurado.";

    /// <summary>Switch encendido/apagado. Apagado por omisión.</summary>
    public static bool Activo()
    {
        try
        {
            // A missing key becomes an empty string, which matches none of the accepted values, so
            // the feature stays off.
            var v = (new ConfigService().Get(ClaveActivo) ?? "").Trim();
            // Accepts TRUE or SI in any case, or exactly 1; any other value counts as off.
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1" ||
                   v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[InsumosLavanderia] config: " + ex.Message);
            // A configuration read failure counts as off, so a charge never fails for this reason.
            return false;
        }
    }

    /// <summary>
    /// Guarda el switch sin preguntarle nada al dueño: se escribe desde un diálogo que ya es de
    /// configuración, y encerrar un clic dentro de otro es un diálogo de más.
    /// </summary>
    public static void Guardar(bool activo)
    {
        // Always writes at terminal scope, without going through the scope dialog.
        ConfigAlcanceService.GuardarSinPreguntar(
            new[] { new KeyValuePair<string, string>(ClaveActivo, activo ? "TRUE" : "FALSE") },
            AlcanceConfiguracion.Alcance.EstaCaja, "InsumosLavanderia");
    }

    /// <summary>Versión con confirmación, para un llamado que no viene de un diálogo propio.</summary>
    public static bool Guardar(System.Windows.Forms.IWin32Window? dueno, bool activo,
        AlcanceConfiguracion.Alcance alcance) =>
        AlcanceConfigUi.Guardar(dueno,
            new[] { new KeyValuePair<string, string>(ClaveActivo, activo ? "TRUE" : "FALSE") },
            alcance, "Lavandería → Configuración", null, out _);

    /// <summary>Un renglón de la orden tal como hay que descontarlo.</summary>
    internal readonly struct RenglonConsumo
    {
        internal RenglonConsumo(int idArticulo, string descripcion,
            decimal cantidadCobrada, decimal cantidadReal, bool esRecargoExpress)
        {
            IdArticulo = idArticulo;
            // Null description becomes empty so the struct never carries null text.
            Descripcion = descripcion ?? string.Empty;
            CantidadCobrada = cantidadCobrada;
            CantidadReal = cantidadReal;
            EsRecargoExpress = esRecargoExpress;
        }

        internal int IdArticulo { get; }
        internal string Descripcion { get; }

        /// <summary>Piezas que entraron al cobro.</summary>
        internal decimal CantidadCobrada { get; }

        /// <summary>Piezas reales contadas en el recibido. 0 si no se capturaron.</summary>
        internal decimal CantidadReal { get; }

        internal bool EsRecargoExpress { get; }

        /// <summary>Lo que se descuenta: lo contado en el recibido si se capturó, si no lo
        /// cobrado. El recargo express no toca el inventario.</summary>
        internal decimal ParaInsumos => EsRecargoExpress
            ? 0m : (CantidadReal > 0 ? CantidadReal : CantidadCobrada);
    }

    /// <summary>
    /// Descuenta los insumos de los artículos del servicio con
    /// <see cref="InventarioService"/> (<c>Tipo = 'V'</c>, venta/consumo — igual que
    /// la salida de una venta de restaurante) y junta el consumo ocurrido.
    /// Va dentro de la transacción del cobro.
    ///
    /// <para>Vacío si todo quedó bien; si no, el aviso para el ticket/la ventana.</para>
    /// </summary>
    internal static string Descontar(SqlTransaction trx,
        IReadOnlyList<RenglonConsumo> renglones, int idAlmacen,
        int idVenta, int idUsuario)
    {
        // Switched off, or nothing to deduct, returns the empty string, which callers read as
        // success; the switch is checked before the warehouse so a till without a warehouse raises
        // no warning while the feature is off.
        if (!Activo() || renglones == null || renglones.Count == 0) return string.Empty;
        // A charge without a warehouse still goes through: only the warning text comes back and no
        // inventory movement is written.
        if (idAlmacen <= 0)
            return AvisoSinAlmacen;

        var consumo = new ConsumoOcurrido();
        foreach (var rg in renglones)
        {
            // Prefers the pieces counted at intake over the pieces charged, and an express
            // surcharge yields 0; for example 5 charged and 6 counted deducts 6, while 5 charged
            // and 0 counted deducts 5.
            var cant = rg.ParaInsumos;
            // Skips rows with no article or a zero or negative quantity, so a surcharge row never
            // reaches the inventory service.
            if (rg.IdArticulo <= 0 || cant <= 0m) continue;

            // Every movement shares the payment's transaction, so a rollback of the charge also
            // undoes the supply deductions already written in this loop.
            InventarioService.RegistrarMovimiento(
                tipoMovimiento: 'V',
                idArticulo: rg.IdArticulo,
                idAlmacen: idAlmacen,
                cantidad: cant,
                idDocumento: idVenta,
                origenDocumento: "NotaVenta",
                idUsuario: idUsuario > 0 ? idUsuario : null,
                observaciones: "Insumos por servicio de lavandería",
                trx: trx,
                consumoOcurrido: consumo);
        }

        // The warning is built from the consumption gathered across all rows, after the loop, on
        // the same transaction.
        var aviso = consumo.Aviso(trx, "El cobro de la orden");
        if (aviso.Length > 0)
            AppLogger.Warn($"[InsumosLavanderia] venta {idVenta}: "
                + aviso.Replace(Environment.NewLine, " "));
        return aviso;
    }
}
