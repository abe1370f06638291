using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Localization;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Datos;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace IxriZo.Helpers
{

    public static class DesplegableColumnasBusqueda
    {

        /// <summary>Columna sin esquema en la que se busca. Es invisible y su valor lo calcula <b>TextoBuscable</b></summary>
        public const string ColumnaBusqueda = "TextoBuscable";

        /// <summary>
        ///   Calcula la clave de búsqueda de un renglón con los <paramref name="campos"/>;
        ///   los pasa por <see cref="TextoBusqueda"/> para normalizarlos
        /// </summary>
        public static string TextoBuscable(params string[] campos)
        {

            // Null or no fields yields an empty key, which never contains a typed word.
            if (campos == null || campos.Length == 0)
            {

                return string.Empty;
            }

            // Blank fields are skipped so no double spaces are joined in; order of the fields does
            // not matter to the And filter.
            return TextoBusqueda.Normalizar(
                string.Join(" ", campos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())));
        }

        /// <summary>
        ///   El filtro para el popup: todas las palabras deben aparecer y su orden da igual. <b>null</b> si no se teclea nada
        /// </summary>
        public static CriteriaOperator Criterio(string tecleado, string columna = ColumnaBusqueda)
        {

            string[] partes = PartesNormalizadas(tecleado);

            // No words, or no column to search, means no filter at all: null lets the popup show
            // every row.
            if (partes.Length == 0 || string.IsNullOrWhiteSpace(columna))
            {

                return null;
            }

            // One Contains per word joined with And, so "rojo zapato" matches "zapato ROJO" in any
            // order; the column already holds normalized text, so no case or accent handling is
            // needed here.
            CriteriaOperator[] criterios = partes.Select(p => new FunctionOperator(
                FunctionOperatorType.Contains,
                new OperandProperty(columna),
                new OperandValue(p))).ToArray();

            // A single word needs no group.
            return criterios.Length == 1 ? criterios[0] : new GroupOperator(GroupOperatorType.And, criterios);
        }

        /// <summary>
        ///   Los tramos del texto que coinciden con lo tecleado (<see cref="DisplayTextHighlightRange"/>), para marcarlos
        ///   en la lista como hace DevExpress con <b>HighlightFindResults</b>
        /// </summary>
        public static DisplayTextHighlightRange[] Resaltado(string mostrado, string tecleado)
        {

            if (string.IsNullOrEmpty(mostrado))
            {

                return null;
            }

            string[] partes = PartesNormalizadas(tecleado);

            if (partes.Length == 0)
            {

                return null;
            }

            /*
              Normaliza el texto mostrado carácter a carácter, con un mapa hacia el índice de donde venía;
              los acentos sueltos no comparten índice, así que al pintar se les incluyen después
            */
            StringBuilder normalizado = new(mostrado.Length);
            List<int> datos = new(mostrado.Length);

            for (int idx = 0; idx < mostrado.Length; idx++)
            {

                // A surrogate half is copied as is, because normalizing half a pair on its own
                // would break it; it can never match a normalized letter anyway.
                string seccion = char.IsSurrogate(mostrado[idx])
                    ? mostrado[idx].ToString()
                    : TextoBusqueda.Normalizar(mostrado[idx].ToString());

                // A single source char may yield zero, one or several normalized chars; each gets
                // its source index so datos stays the same length as normalizado.
                foreach (char ch in seccion)
                {

                    normalizado.Append(ch);
                    datos.Add(idx);
                }
            }

            string buscado = normalizado.ToString();
            List<DisplayTextHighlightRange> rangos = new();

            foreach (string parte in partes)
            {

                // Ordinal search on already-normalized text; only the first occurrence of each
                // word is highlighted, even if it appears again later.
                int ini = buscado.IndexOf(parte, StringComparison.Ordinal);

                if (ini < 0)
                {

                    continue;
                }

                // Map the normalized match back to the displayed text: the start is the source
                // index of the first matched char, the end is one past the source of the last.
                // Example: "Café" normalized to "cafe"; the part "fe" at 2..3 maps to 2..4.
                int desde = datos[ini];
                int hasta = datos[ini + parte.Length - 1] + 1;

                // Los acentos sueltos van con el carácter que les precede
                while (hasta < mostrado.Length && char.GetUnicodeCategory(mostrado[hasta]) == UnicodeCategory.NonSpacingMark)
                {

                    hasta++;
                }

                // Guards against an empty range; a zero-length range is never added.
                if (hasta > desde)
                {

                    rangos.Add(new DisplayTextHighlightRange(desde, hasta - desde));
                }
            }

            if (rangos.Count == 0)
            {

                return null;
            }

            // Sin tramos empalmados ni repetidos
            List<DisplayTextHighlightRange> limpios = new(rangos.Count);
            int fin = -1;

            // Sorted by start, and for equal starts the longest first, so the kept range covers
            // the shorter ones. Any range that starts before the end of the last kept one is
            // dropped, even if it reaches further.
            foreach (DisplayTextHighlightRange rg in rangos.OrderBy(r => r.Start).ThenByDescending(r => r.Length))
            {

                if (rg.Start < fin)
                {

                    continue;
                }

                limpios.Add(rg);
                fin = rg.Start + rg.Length;
            }

            return limpios.ToArray();
        }

        /// <summary>
        ///   Las palabras de lo tecleado ya normalizadas, sin repetidas, sin las vacías
        /// </summary>
        private static string[] PartesNormalizadas(string tecleado)
        {

            // Duplicate words are removed because each would add the same Contains term and the
            // same highlight range twice. Words that normalize to empty are dropped.
            return TextoBusqueda.Partes(tecleado)
                .Select(TextoBusqueda.Normalizar)
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        ///   Arma un <see cref="RepositoryItemSearchLookUpEdit"/> con buscador y varias columnas en el popup
        /// </summary>
        /// <param name="repo">El repositorio a configurar</param>
        /// <param name="guia">
        ///   Texto de la caja del buscador <b>vacía</b>, que orienta de qué trata la busqueda; <b>null</b> o en blanco no pone ninguno
        /// </param>
        /// <remarks>
        ///   Las columnas se muestran en el orden del parámetro; la columna <see cref="ColumnaBusqueda"/> se agrega sola,
        ///   no visible, y con ella corren el filtro y el resaltado.
        ///   Las columnas se ponen en la vista del popup, <see cref="RepositoryItemGridLookUpEditBase.View"/>
        /// </remarks>
        public static void Configurar(RepositoryItemSearchLookUpEdit repo, string guia, params Columna[] columnas)
        {

            if (repo == null)
            {

                throw new System.ArgumentNullException(nameof(repo));
            }

            // Filtro del popup por omisión; el de las palabras lo pone AlBuscar
            repo.PopupFilterMode = PopupFilterMode.Default;

            // Con Enter se elige el primer renglón del popup
            repo.SelectFirstRowOnEnterKey = DevExpress.Utils.DefaultBoolean.True;

            // Sin el botón de "agregar"
            repo.ShowAddNewButton = false;

            // 40 extra pixels beyond the column widths; the popup is never narrower than 500.
            // Example: two columns of 150 and 200 give 390, which is raised to 500.
            int ancho = columnas.Sum(c => c.Ancho) + 40;
            repo.PopupFormSize = new Size(Math.Max(ancho, 500), 420);
            GridView vista = repo.View;
            // Columns are rebuilt from scratch, so calling Configurar again on the same repository
            // replaces the earlier ones.
            vista.Columns.Clear();

            foreach (Columna col in columnas)
            {

                GridColumn c = vista.Columns.AddVisible(col.Campo, col.Titulo);
                c.Width = col.Ancho;
                c.OptionsColumn.AllowEdit = false;
            }

            // Added with AddField, not AddVisible: it holds the search key and must stay hidden
            // and out of the customization form.
            GridColumn buscable = vista.Columns.AddField(ColumnaBusqueda);
            buscable.Visible = false;
            buscable.OptionsColumn.ShowInCustomizationForm = false;

            // Sin panel de agrupación ni columna indicadora
            vista.OptionsView.ShowGroupPanel = false;
            vista.OptionsView.ShowIndicator = false;

            // La celda enfocada no se pinta aparte; el foco se marca con el rectángulo de la celda
            vista.OptionsSelection.EnableAppearanceFocusedCell = false;
            vista.FocusRectStyle = DrawFocusRectStyle.CellFocus;

            // Al teclear se buscan todas las palabras, sin importar el orden, quitando acentos y mayúsculas
            vista.OptionsFind.HighlightFindResults = true;
            // Unsubscribe before subscribing so repeated configuration of the same view does not
            // run AlBuscar twice.
            vista.ParseFindPanelText -= AlBuscar;
            vista.ParseFindPanelText += AlBuscar;

            // Copy captured by the Popup handler. Each call adds another Popup handler, which is
            // not removed.
            string guiaLocal = guia;

            repo.Popup += (s, a) => TraducirBuscador((s as SearchLookUpEdit)?.GetPopupEditForm(), guiaLocal);
        }

        private static void AlBuscar(object sender, ParseFindPanelTextEventArgs e)
        {

            string tecleado = e.FindPanelText ?? string.Empty;

            // El resaltado se calcula sobre el texto que muestra cada celda
            Func<string, DisplayTextHighlightRange[]> resaltado = texto => Resaltado(texto, tecleado);

            // The criteria replace the default find-panel parsing; highlighting is computed from
            // the display text of each cell.
            e.SetFindCriteriaAndHighlightedRangesGetterFromDisplayText(Criterio(tecleado), resaltado);
        }

        /// <summary>
        ///   El popup trae los botones del buscador con los textos de la localización activa y la caja sin texto que
        ///   la explique; se cambian los títulos de "buscar" y "limpiar" y se pone la guía en la caja
        /// </summary>
        private static void TraducirBuscador(Control popup, string guia)
        {

            if (popup == null)
            {

                return;
            }

            try
            {

                string buscar = DevExpress.XtraGrid.Localization.GridLocalizer.Active
                    .GetLocalizedString(GridStringId.FindControlFindButton);
                string limpiar = DevExpress.XtraGrid.Localization.GridLocalizer.Active
                    .GetLocalizedString(GridStringId.FindControlClearButton);

                // Buttons are recognized by their current localized caption, so a button already
                // renamed is left alone on the next popup.
                foreach (Control hijo in Descendientes(popup))
                {

                    if (hijo is SimpleButton boton)
                    {

                        if (boton.Text == buscar)
                        {

                            boton.Text = "Buscar";

                        }
                        else if (boton.Text == limpiar)
                        {

                            boton.Text = "Limpiar";
                        }

                        continue;
                    }

                    // The prompt is only set when the box has none, so a prompt already in place
                    // is kept.
                    if (hijo is TextEdit caja && !string.IsNullOrWhiteSpace(guia) && string.IsNullOrEmpty(caja.Properties.NullValuePrompt))
                    {

                        caja.Properties.NullValuePrompt = guia;
                        caja.Properties.NullValuePromptShowForEmptyValue = true;
                        caja.Properties.ShowNullValuePromptWhenFocused = true;
                    }
                }
            }
            catch (Exception ex)
            {

                AppLogger.Debug("[DesplegableColumnasBusqueda] textos del buscador: " + ex.Message);
            }
        }

        private static IEnumerable<Control> Descendientes(Control raiz)
        {

            foreach (Control hijo in raiz.Controls)
            {

                yield return hijo;

                // The popup grid's own child controls are not walked.
                if (hijo is not GridControl)
                {

                    foreach (Control nieto in Descendientes(hijo))
                    {

                        yield return nieto;
                    }
                }
            }
        }

        /// <summary>Una columna del popup del buscador</summary>
        public readonly record struct Columna(string Campo, string Titulo, int Ancho);
    }
}
