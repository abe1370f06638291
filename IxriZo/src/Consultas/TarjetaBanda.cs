/*
 * Immutable card data: a title, a value text, an optional note and an optional judgement color.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using WinColor = System.Drawing.Color;
using WinGDI = System.Drawing;

namespace IxriZo.Consultas
{
    public sealed record TarjetaBanda(
        string Titulo,
        string Valor,
        string? Nota = null,
        WinColor? Juicio = null);
}
