using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Datos;
using IxriZo.Helpers;
namespace IxriZo.Helpers
{
    /// <summary>
    ///   Teclear una letra en un combo de lista larga, o en su celda de rejilla, abre un buscador en vez de
    ///   saltar al elemento que empieza por ella. En los catálogos (LookUpEdit) activa el filtro por "contiene"
    /// </summary>
    /// <remarks>
    ///   Un filtro de mensajes de la aplicación, no un evento: así alcanza a todos los combos y rejillas
    ///   sin tocar cada pantalla
    /// </remarks>
    public sealed class DesplegablesBusqueda : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100;
        private const int WM_CHAR = 0x102;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_LBUTTONDOWN = 0x201;

        /// <summary>Con menos elementos que estos el combo no abre el buscador</summary>
        public const int RenglonesParaBuscador = 10;

        private static readonly StringBuilder _tecleado = new();
        private static bool _instalado;
        private static Control _abriendo;

        public static void Instalar()
        {

            // Only one filter is ever installed; a second call does nothing.
            if (_instalado)
            {

                return;
            }

            _instalado = true;
            Application.AddMessageFilter(new DesplegablesBusqueda());
        }

        public bool PreFilterMessage(ref Message m)
        {

            int msg = m.Msg;

            if (msg != WM_KEYDOWN && msg != WM_CHAR && msg != WM_SYSKEYDOWN && msg != WM_LBUTTONDOWN)
            {

                return false;
            }

            try
            {

                // Walk from the control that got the message up through its parents; the first
                // known kind decides, and a Form or another editor stops the walk.
                for (Control c = Control.FromChildHandle(m.HWnd); c != null; c = c.Parent)
                {

                    switch (c)
                    {

                        case LookUpEdit cbo:

                            // Keys and clicks, not the typed char itself, switch the lookup to
                            // Contains, so the change is made before the first letter is filtered.
                            if (msg != WM_CHAR)
                            {

                                AplicarContiene(cbo.Properties);
                            }
                            // El mensaje sigue su curso; el catálogo ya filtra por "contiene"
                            return false;

                        case ComboBoxEdit cbo:
                            // El mouse sigue desplegando como siempre; solo se intercepta una letra tecleada
                            return msg == WM_CHAR && Teclear(cbo, (char)m.WParam);

                        case GridControl gc:

                            return Rejilla(gc, msg, (char)m.WParam);

                        case BaseEdit:
                        case Form:
                            // Otro editor o el formulario: ya no es un desplegable
                            return false;

                    }
                }
            }
            catch (Exception ex)
            {

                AppLogger.Debug("[DesplegablesBusqueda] " + ex.Message);
            }

            return false;
        }

        /// <summary>
        ///   Activa el buscador con "contiene" de un catálogo: en vez de saltar al renglón de la letra,
        ///   filtra todos los que contengan lo tecleado. <b>true</b> si cambia algo
        /// </summary>
        public static bool AplicarContiene(RepositoryItemLookUpEdit p)
        {

            // A Standard text style lets the user type freely, so the search mode is left as is;
            // only AutoFilter and AutoComplete are changed.
            if (p == null || p.TextEditStyle == TextEditStyles.Standard)
            {

                return false;
            }

            if (p.SearchMode != DevExpress.XtraEditors.Controls.SearchMode.AutoFilter &&
                p.SearchMode != DevExpress.XtraEditors.Controls.SearchMode.AutoComplete)
            {

                return false;
            }

            bool cambio = false;

            if (p.SearchMode != DevExpress.XtraEditors.Controls.SearchMode.AutoFilter)
            {

                p.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
                cambio = true;
            }

            if (p.PopupFilterMode != PopupFilterMode.Contains)
            {

                p.PopupFilterMode = PopupFilterMode.Contains;
                cambio = true;
            }

            return cambio;
        }

        /// <summary>Si el combo tiene elementos suficientes para abrir el buscador</summary>
        public static bool AbreBuscador(RepositoryItemComboBox p)
        {

            return p != null
                && !p.ReadOnly
                && p.TextEditStyle != TextEditStyles.Standard
                && p.Items.Count >= RenglonesParaBuscador;
        }

        /// <summary>Las letras abren el buscador; el espacio, los controles y los atajos no</summary>
        private static bool EsLetra(char ch)
        {

            // Chars typed with Ctrl or Alt held are shortcuts, not search text.
            return !char.IsControl(ch)
                && ch != ' '
                && (Control.ModifierKeys & (Keys.Control | Keys.Alt)) == 0;
        }

        private static bool Teclear(ComboBoxEdit cbo, char ch)
        {

            if (!EsLetra(ch))
            {

                return false;
            }

            // Si el combo es el editor de una celda, se usa el repositorio de la columna
            if (cbo.Parent is GridControl gc && gc.FocusedView is ColumnView v && v.FocusedColumn != null)
            {

                var p = v.FocusedColumn.RealColumnEdit as RepositoryItemComboBox ?? cbo.Properties;

                return TeclearCelda(gc, v, p, ch);
            }

            // El buscador se está abriendo: la letra hace fila, no se manda a buscar otra vez ni se pierde
            if (ReferenceEquals(_abriendo, cbo))
            {

                Encolar(ch);
                return true;
            }

            if (!cbo.Enabled || !AbreBuscador(cbo.Properties))
            {

                return false;
            }

            Pedir(cbo, ch, () => AbrirCombo(cbo));
            return true;
        }

        /// <summary>Una celda de rejilla con combo: la misma tecla del combo de afuera</summary>
        private static bool TeclearCelda(GridControl gc, ColumnView v, RepositoryItemComboBox p, char ch)
        {

            if (ReferenceEquals(_abriendo, gc))
            {

                Encolar(ch);
                return true;
            }

            GridColumn col = v.FocusedColumn;
            int renglon = v.FocusedRowHandle;

            if (col == null || !AbreBuscador(p) || !v.Editable || !col.OptionsColumn.AllowEdit || col.OptionsColumn.ReadOnly)
            {

                return false;
            }

            Pedir(gc, ch, () => AbrirCelda(gc, v, renglon, col, p));

            return true;
        }

        /// <summary>
        ///   El buscador no se abre dentro del mismo mensaje: se pide con BeginInvoke para que la tecla termine
        ///   de procesarse, y mientras tanto las letras que lleguen se encolan
        /// </summary>
        private static void Pedir(Control quien, char ch, Action abrir)
        {

            // The static state means only one search can be pending at a time; the finally clears
            // it even if opening fails.
            _abriendo = quien;
            _tecleado.Clear().Append(ch);

            // Deferred so the current key message finishes first; opening a modal form inside the
            // filter would run during the keystroke.
            quien.BeginInvoke(() =>
            {

                try
                {

                    abrir();
                }
                catch (Exception ex)
                {

                    AppLogger.Debug("[DesplegablesBusqueda] abrir: " + ex.Message);
                }
                finally
                {

                    _abriendo = null;
                    _tecleado.Clear();
                }
            });
        }

        /// <summary>
        ///   Lo tecleado antes de que el buscador terminara de abrirse: si ya está abierto la letra va a su
        ///   caja de texto, que es lo que el usuario espera
        /// </summary>
        private static void Encolar(char ch)
        {

            if (FrmBuscarEnLista.Abierto is { } buscador)
            {

                buscador.Agregar(ch);

            }
            else
            {

                _tecleado.Append(ch);
            }
        }

        private static void AbrirCombo(ComboBoxEdit cbo)
        {

            if (cbo.IsDisposed || !cbo.Visible)
            {

                return;
            }

            if (cbo.IsPopupOpen)
            {

                cbo.CancelPopup();
            }

            RepositoryItemComboBox p = cbo.Properties;
            // Elegir receives every letter gathered so far, so fast typing before the form
            // appeared is not lost.
            int idx = FrmBuscarEnLista.Elegir(cbo, Textos(p), _tecleado.ToString(), TecladoDobleClic.RotuloDe(cbo), out bool siguiente);

            // The combo may be disposed while the search form is open.
            if (cbo.IsDisposed)
            {

                return;
            }

            // A negative index, or one out of range if the items changed, leaves the selection
            // untouched.
            if (idx >= 0 && idx < p.Items.Count)
            {

                cbo.SelectedIndex = idx;
            }

            cbo.Focus();

            // Moves focus to the next control in tab order after a choice when the search form
            // asks for it.
            if (siguiente)
            {

                cbo.FindForm()?.SelectNextControl(cbo, true, true, true, true);
            }
        }

        private static void AbrirCelda(GridControl gc, ColumnView v, int renglon, GridColumn col, RepositoryItemComboBox p)
        {

            if (gc.IsDisposed || !gc.Visible)
            {

                return;
            }

            // The cell editor is closed first so it does not write its own value over the one set
            // below.
            if (v.IsEditing)
            {

                v.HideEditor();
            }

            // The row and column are those focused when the letter was typed, captured before the
            // deferred call.
            int idx = FrmBuscarEnLista.Elegir(gc, BordesCelda(gc, v, renglon, col), Textos(p), _tecleado.ToString(), col.GetCaption(), out bool siguiente);

            if (idx >= 0 && idx < p.Items.Count && !gc.IsDisposed)
            {

                v.SetRowCellValue(renglon, col, p.Items[idx]);
            }

            if (!gc.IsDisposed)
            {

                gc.Focus();
            }
        }

        /// <summary>Dónde se está editando la celda, para abrir el buscador pegado a ella</summary>
        private static Rectangle BordesCelda(GridControl gc, ColumnView v, int renglon, GridColumn col)
        {

            try
            {

                if (v is GridView gv && gv.GetViewInfo() is GridViewInfo inf && inf.GetGridCellInfo(renglon, col) is { } celda)
                {

                    return gc.RectangleToScreen(celda.Bounds);
                }
            }
            catch (Exception ex)
            {

                AppLogger.Debug("[DesplegablesBusqueda] celda: " + ex.Message);
            }

            // Falls back to the whole grid when the cell's bounds cannot be found, e.g. the row is
            // scrolled out.
            return gc.RectangleToScreen(gc.ClientRectangle);
        }

        /// <summary>Los textos del combo tal como los pinta el popup (el buscador toma lo que muestra)</summary>
        private static string[] Textos(RepositoryItemComboBox p)
        {

            string[] textos = new string[p.Items.Count];

            for (int i = 0; i < textos.Length; i++)
            {

                object item = p.Items[i];
                // Image combo items show their Description, so the search uses that text rather
                // than ToString.
                textos[i] = item is ImageComboBoxItem img ? img.Description : item?.ToString() ?? string.Empty;
            }

            return textos;
        }

        private static bool Rejilla(GridControl gc, int msg, char ch)
        {

            if (gc.FocusedView is not ColumnView v || v.FocusedColumn == null)
            {

                return false;
            }

            RepositoryItem p = v.FocusedColumn.RealColumnEdit;

            if (p is RepositoryItemLookUpEdit lup)
            {

                // Las celdas de catálogo solo pasan a filtrar por "contiene"
                if (msg != WM_CHAR)
                {

                    AplicarContiene(lup);
                }

                return false;
            }

            // Only typed letters in combo cells open the search; other keys and editors pass
            // through.
            return msg == WM_CHAR && p is RepositoryItemComboBox cbo && EsLetra(ch) && TeclearCelda(gc, v, cbo, ch);
        }
    }
}
