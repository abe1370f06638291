/*
 * Holds the date window for a waiter report and probes the SQL Server database for which tables
 * and columns exist, so later queries can adapt to the schema. Sondear runs one scalar query per
 * check through ReporteMeseroService.Escalar on the given connection and transaction, then packs
 * the answers into the record.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>Ventana de fechas del reporte del mesero.</summary>
internal sealed record VentanaReporteMesero(DateTime Desde, DateTime Hasta, bool ConHora);

/// <summary>Qué columnas y tablas tiene la base para el reporte del mesero.</summary>
internal sealed record EsquemaReporteMesero(
    bool HayTienda,
    bool LigaPorComanda,
    bool HayCancelada,
    bool HayPropina,
    bool HayTipoPago,
    bool HayApellidos,
    bool HayBitacora,
    bool HayComisiones,
    bool HayReglasComision,
    (string, string, string)? Categoria,
    bool HayEsCobranza = false,
    string? ColMonto = "Monto",
    bool HayPropinaPorForma = false)
{
    /// <summary>Consulta la base para saber qué columnas y tablas existen.</summary>
    internal static EsquemaReporteMesero Sondear(SqlConnection cnn, SqlTransaction? tx)
    {
        // COL_LENGTH returns NULL when either the table or the column is missing, so the CASE
        // yields 0 or 1 and the check compares with 1.
        bool HayColumna(string tabla, string columna)
            => ReporteMeseroService.Escalar(cnn, tx, $"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END") == 1;

        // OBJECT_ID with type 'U' matches only user tables, so a view with that name counts as
        // absent.
        bool HayTabla(string tabla)
            => ReporteMeseroService.Escalar(cnn, tx, "SELECT CASE WHEN OBJECT_ID('dbo." + tabla + "','U') IS NULL THEN 0 ELSE 1 END") == 1;

        (string, string, string)? categoria = null;
        // Categoria stays null when Articulos lacks IdCategoria; the last argument tells
        // ExpresionAgrupador whether Categorias has both IdCategoria and Nombre.
        if (HayColumna("Articulos", "IdCategoria"))
        {
            categoria = ReportesRestauranteFrm.ExpresionAgrupador(
                "IdCategoria",
                "Categorias",
                "Categoría",
                "(sin categoría)",
                HayColumna("Categorias", "IdCategoria") && HayColumna("Categorias", "Nombre"));
        }

        // Arguments are positional and must follow the record's parameter order. The comisiones
        // flag needs the table plus all three columns; ColMonto prefers Monto, falls back to
        // Importe, and is null when Pagos has neither.
        return new EsquemaReporteMesero(
            HayColumna("MaestroComandas", "IdTienda"),
            HayColumna("Ventas", "IdComanda"),
            HayColumna("Ventas", "Cancelada"),
            HayColumna("Pagos", "Propina"),
            HayColumna("Pagos", "Tipo"),
            HayColumna("Meseros", "Apellidos"),
            HayTabla("BitacoraComandaAcciones"),
            HayTabla("ComisionesDevengadas")
                && HayColumna("ComisionesDevengadas", "OrigenDocumento")
                && HayColumna("ComisionesDevengadas", "IdDocumento")
                && HayColumna("ComisionesDevengadas", "Activo"),
            HayTabla("ComisionReglas") && HayColumna("ComisionReglas", "Activo"),
            categoria,
            HayColumna("Pagos", "EsCobranza"),
            HayColumna("Pagos", "Monto") ? "Monto" : HayColumna("Pagos", "Importe") ? "Importe" : null,
            HayColumna("Pagos", "PropinaPorForma"));
    }
}
