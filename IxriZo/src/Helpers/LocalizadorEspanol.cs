/*
 * Replaces the standard interface texts of three DevExpress families with Spanish strings: the
 * grid, the editors and the pivot grid. Activar installs one nested subclass per family as that
 * family's active localizer. When asked for a text, each subclass looks up the identifier in its
 * own static dictionary and, if the identifier is absent, returns what the base localizer returns.
 * The three dictionaries are the only shared state; static field initialization builds them and
 * afterwards they are only read. Until Activar runs none of these subclasses is installed, so it
 * has to be called before the controls ask for their texts.
 */
using System.Collections.Generic;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Localization;
using DevExpress.XtraPivotGrid.Localization;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Traducción al español de los textos estándar de DevExpress (rejilla, editores
    /// y tabla dinámica). Se activa una sola vez al arrancar la aplicación y aplica
    /// en todo el programa.
    /// </summary>
    internal static class LocalizadorEspanol
    {
        /// <summary>Activa las tres traducciones. Llamar una vez al arrancar.</summary>
        public static void Activar()
        {
            // Active is a static property reached through the type name, so this one assignment
            // serves every grid in the process, not a single view. Whichever instance is assigned
            // last is the one used. A second call to Activar installs new instances that read the
            // same dictionaries, so the texts shown stay the same.
            GridLocalizer.Active = new Rejilla();
            // This localizer, from the editors namespace, covers message box buttons, the text box
            // context menu, the record navigator, tab headers and the filter editor clauses. Its
            // keys are StringId values, a separate enumeration from GridStringId. So the editors
            // table and the grid table never collide, even where both hold the same Spanish word.
            Localizer.Active = new Editores();
            // The three assignments are independent and may run in any order. If one were left
            // out, only that family would keep its base texts while the other two still appear in
            // Spanish.
            PivotGridLocalizer.Active = new TablaDinamica();
        }

        // Cada identificador devuelve siempre su propio texto. Así un texto nuevo
        // que agregue una actualización del kit sale en inglés hasta que alguien
        // lo añada aquí, y nunca sale con el español de otro botón.
        internal static readonly IReadOnlyDictionary<GridStringId, string> TextosRejilla =
            new Dictionary<GridStringId, string>
            {
                [GridStringId.GridGroupPanelText] = "Arrastre aquí el encabezado de una columna para agrupar por ella",
                [GridStringId.FindNullPrompt] = "Buscar…",
                [GridStringId.FindControlFindButton] = "Buscar",
                [GridStringId.FindControlClearButton] = "Limpiar",
                [GridStringId.FindControlNextButtonCaption] = "Siguiente",
                [GridStringId.FindControlPrevButtonCaption] = "Anterior",
                [GridStringId.FindControlFindNotFoundText] = "Sin resultados.",
                [GridStringId.GridNewRowText] = "Haga clic aquí para agregar un renglón",
                [GridStringId.CheckboxSelectorColumnCaption] = "Selección",
                [GridStringId.FindControlFindToolTip] = "Para ver todos los renglones, presione ENTER o haga clic en Buscar.",
                [GridStringId.FindControlFindMruItemCaption] = "Agregar",
                [GridStringId.MenuColumnSortAscending] = "Ordenar de menor a mayor",
                [GridStringId.MenuColumnSortDescending] = "Ordenar de mayor a menor",
                [GridStringId.MenuColumnClearSorting] = "Quitar orden",
                [GridStringId.MenuColumnClearAllSorting] = "Quitar todos los órdenes",
                [GridStringId.MenuColumnGroup] = "Agrupar por esta columna",
                [GridStringId.MenuColumnUnGroup] = "Desagrupar",
                [GridStringId.MenuColumnShowColumn] = "Mostrar esta columna",
                [GridStringId.MenuColumnRemoveColumn] = "Ocultar esta columna",
                [GridStringId.MenuColumnColumnCustomization] = "Elegir columnas",
                [GridStringId.MenuColumnBandCustomization] = "Elegir columnas y bandas",
                [GridStringId.MenuColumnBestFit] = "Ajustar ancho",
                [GridStringId.MenuColumnBestFitAllColumns] = "Ajustar ancho (todas las columnas)",
                [GridStringId.MenuColumnFilter] = "Permitir filtrar",
                [GridStringId.MenuColumnFilterMode] = "Mostrar filtro de columna",
                [GridStringId.MenuColumnClearFilter] = "Quitar filtro",
                [GridStringId.MenuColumnFilterEditor] = "Editor de filtros…",
                [GridStringId.MenuColumnAutoFilterRowHide] = "Ocultar renglón de filtro",
                [GridStringId.MenuColumnAutoFilterRowShow] = "Mostrar renglón de filtro",
                [GridStringId.MenuColumnFindFilterHide] = "Ocultar buscador",
                [GridStringId.MenuColumnFindFilterShow] = "Mostrar buscador",
                [GridStringId.MenuColumnGroupBox] = "Área para agrupar",
                [GridStringId.MenuColumnConditionalFormatting] = "Formato condicional",
                [GridStringId.MenuColumnExpressionEditor] = "Editor de expresiones…",
                [GridStringId.MenuColumnGroupSummaryEditor] = "Totales por grupo…",
                [GridStringId.MenuColumnGroupIntervalMenu] = "Intervalo del grupo",
                [GridStringId.MenuColumnGroupIntervalNone] = "Ninguno",
                [GridStringId.MenuColumnGroupIntervalDay] = "Día",
                [GridStringId.MenuColumnGroupIntervalMonth] = "Mes",
                [GridStringId.MenuColumnGroupIntervalYear] = "Año",
                [GridStringId.MenuColumnGroupIntervalSmart] = "Automático",
                [GridStringId.MenuColumnSortGroupBySummaryMenu] = "Ordenar por total",
                [GridStringId.MenuColumnResetGroupSummarySort] = "Quitar orden por total",
                [GridStringId.MenuGroupRowExpand] = "Expandir",
                [GridStringId.MenuGroupRowCollapse] = "Contraer",
                [GridStringId.MenuGroupPanelFullExpand] = "Expandir todo",
                [GridStringId.MenuGroupPanelFullCollapse] = "Contraer todo",
                [GridStringId.MenuGroupPanelClearGrouping] = "Quitar agrupación",
                [GridStringId.MenuGroupPanelShow] = "Mostrar área para agrupar",
                [GridStringId.MenuGroupPanelHide] = "Ocultar área para agrupar",
                [GridStringId.MenuFooterSum] = "Suma",
                [GridStringId.MenuFooterMin] = "Mínimo",
                [GridStringId.MenuFooterMax] = "Máximo",
                [GridStringId.MenuFooterCount] = "Conteo",
                [GridStringId.MenuFooterAverage] = "Promedio",
                [GridStringId.MenuFooterNone] = "Ninguno",
                [GridStringId.MenuFooterAddSummaryItem] = "Agregar total",
                [GridStringId.MenuFooterClearSummaryItems] = "Quitar totales",
                [GridStringId.MenuFooterTotalCustomization] = "Mostrar pie",
                [GridStringId.MenuFooterHideTotal] = "Ocultar pie",
                [GridStringId.MenuColumnSumSummaryTypeDescription] = "Suma",
                [GridStringId.MenuColumnMinSummaryTypeDescription] = "Mínimo",
                [GridStringId.MenuColumnMaxSummaryTypeDescription] = "Máximo",
                [GridStringId.MenuColumnCountSummaryTypeDescription] = "Conteo",
                [GridStringId.MenuColumnAverageSummaryTypeDescription] = "Promedio",
                [GridStringId.CustomizationCaption] = "Columnas",
                [GridStringId.CustomizationColumns] = "Columnas",
                [GridStringId.CustomizationBands] = "Bandas",
                [GridStringId.CustomizationFormColumnHint] = "Arrastre aquí las columnas que quiera ocultar",
                [GridStringId.FilterPanelCustomizeButton] = "Editar filtro",
                [GridStringId.PopupFilterAll] = "(Todos)",
                [GridStringId.PopupFilterCustom] = "(Personalizado)",
                [GridStringId.PopupFilterBlanks] = "(Vacíos)",
                [GridStringId.PopupFilterNonBlanks] = "(No vacíos)",
                [GridStringId.CustomFilterDialogFormCaption] = "Filtro personalizado",
                [GridStringId.CustomFilterDialogCaption] = "Mostrar renglones donde:",
                [GridStringId.CustomFilterDialogRadioAnd] = "&Y",
                [GridStringId.CustomFilterDialogRadioOr] = "&O",
                [GridStringId.CustomFilterDialogOkButton] = "&Aceptar",
                [GridStringId.CustomFilterDialogCancelButton] = "&Cancelar",
                [GridStringId.CustomFilterDialogClearFilter] = "&Quitar filtro",
                [GridStringId.CustomFilterDialogEmptyValue] = "(Capture un valor)",
                [GridStringId.CustomFilterDialogEmptyOperator] = "(Elija una condición)",
                [GridStringId.FilterBuilderCaption] = "Editor de filtros",
                [GridStringId.FilterBuilderOkButton] = "&Aceptar",
                [GridStringId.FilterBuilderCancelButton] = "&Cancelar",
                [GridStringId.FilterBuilderApplyButton] = "A&plicar",
                [GridStringId.WindowErrorCaption] = "Error",
                [GridStringId.WindowWarningCaption] = "Aviso",
                [GridStringId.ColumnViewExceptionMessage] = "¿Desea corregir el valor?",
                [GridStringId.EditFormUpdateButton] = "Guardar",
                [GridStringId.EditFormCancelButton] = "Cancelar",
                [GridStringId.EditFormCancelMessage] = "¿Desea cancelar la edición?",
                [GridStringId.EditFormSaveMessage] = "Hay cambios sin guardar. ¿Desea guardarlos?",
                [GridStringId.GroupSummaryEditorFormCaption] = "Totales por grupo",
                [GridStringId.GroupSummaryEditorFormOkButton] = "Aceptar",
                [GridStringId.GroupSummaryEditorFormCancelButton] = "Cancelar",
                [GridStringId.GroupSummaryEditorSummaryMin] = "Mínimo",
                [GridStringId.GroupSummaryEditorSummaryMax] = "Máximo",
                [GridStringId.GroupSummaryEditorSummaryAverage] = "Promedio",
                [GridStringId.GroupSummaryEditorSummarySum] = "Suma",
                [GridStringId.GroupSummaryEditorSummaryCount] = "Conteo",
            };

        /// <summary>
        /// Editor texts, keyed by StringId and read only by Editores below. All three tables use
        /// index initializers, so a repeated key does not throw: the later entry silently
        /// overwrites the earlier one, and a duplicate can hide a text without any error. An
        /// ampersand marks the next letter as the keyboard access key, so "&amp;Aceptar" shows
        /// "Aceptar" with A as the shortcut; a literal ampersand would need to be written twice.
        /// NavigatorTextStringFormat is a composite format string. Formatted with 3 and 10 it reads
        /// "Registro 3 de 10", so both placeholders must be kept and no stray brace added.
        /// </summary>
        internal static readonly IReadOnlyDictionary<StringId, string> TextosEditores =
            new Dictionary<StringId, string>
            {
                [StringId.XtraMessageBoxOkButtonText] = "&Aceptar",
                [StringId.XtraMessageBoxCancelButtonText] = "&Cancelar",
                [StringId.XtraMessageBoxYesButtonText] = "&Sí",
                [StringId.XtraMessageBoxNoButtonText] = "&No",
                [StringId.XtraMessageBoxAbortButtonText] = "A&bortar",
                [StringId.XtraMessageBoxRetryButtonText] = "&Reintentar",
                [StringId.XtraMessageBoxIgnoreButtonText] = "&Ignorar",
                [StringId.XtraMessageBoxDoNotShowAgainCheckBoxText] = "No volver a mostrar este mensaje",
                [StringId.OK] = "Aceptar",
                [StringId.Cancel] = "Cancelar",
                [StringId.ApplyButtonText] = "Aplicar",
                [StringId.LookUpEditValueIsNull] = "",
                [StringId.LookUpColumnDefaultName] = "Nombre",
                [StringId.InvalidValueText] = "Valor no válido",
                [StringId.CheckChecked] = "Marcado",
                [StringId.DateEditToday] = "Hoy",
                [StringId.DateEditClear] = "Limpiar",
                [StringId.PopupEditFindButtonCaption] = "Buscar…",
                [StringId.LookUpEditDefaultNullText] = "Cualquiera",
                [StringId.CheckedListBoxSelectAllItem] = "(Seleccionar todo)",
                [StringId.ImagePopupEmpty] = "(Vacío)",
                [StringId.DataEmpty] = "Sin imagen",
                [StringId.LoadingData] = "Cargando datos",
                [StringId.Loading] = "Cargando…",
                [StringId.TextEditMenuUndo] = "&Deshacer",
                [StringId.TextEditMenuCut] = "Cor&tar",
                [StringId.TextEditMenuCopy] = "&Copiar",
                [StringId.TextEditMenuPaste] = "&Pegar",
                [StringId.TextEditMenuDelete] = "&Eliminar",
                [StringId.TextEditMenuSelectAll] = "Seleccionar &todo",
                [StringId.PictureEditMenuCut] = "Cortar",
                [StringId.PictureEditMenuCopy] = "Copiar",
                [StringId.PictureEditMenuPaste] = "Pegar",
                [StringId.PictureEditMenuDelete] = "Quitar",
                [StringId.PictureEditMenuLoad] = "Cargar…",
                [StringId.PictureEditMenuSave] = "Guardar…",
                [StringId.PictureEditOpenFileTitle] = "Abrir imagen",
                [StringId.PictureEditSaveFileTitle] = "Guardar imagen",
                [StringId.PictureEditOpenFileError] = "El archivo no es una imagen válida",
                [StringId.PictureEditOpenFileErrorCaption] = "No se pudo abrir",
                [StringId.NavigatorFirstButtonHint] = "Primero",
                [StringId.NavigatorPreviousButtonHint] = "Anterior",
                [StringId.NavigatorNextButtonHint] = "Siguiente",
                [StringId.NavigatorLastButtonHint] = "Último",
                [StringId.NavigatorAppendButtonHint] = "Agregar",
                [StringId.NavigatorRemoveButtonHint] = "Eliminar",
                [StringId.NavigatorEditButtonHint] = "Editar",
                [StringId.NavigatorTextStringFormat] = "Registro {0} de {1}",
                [StringId.TabHeaderButtonClose] = "Cerrar",
                [StringId.TabHeaderButtonPrev] = "Desplazar a la izquierda",
                [StringId.TabHeaderButtonNext] = "Desplazar a la derecha",
                [StringId.TabHeaderSelectorButton] = "Lista de ventanas",
                [StringId.FilterEditorTabText] = "Texto",
                [StringId.FilterEditorTabVisual] = "Visual",
                [StringId.FilterGroupAnd] = "Y",
                [StringId.FilterGroupOr] = "O",
                [StringId.FilterGroupNotAnd] = "No Y",
                [StringId.FilterGroupNotOr] = "No O",
                [StringId.FilterClauseAnyOf] = "Es alguno de",
                [StringId.FilterClauseNoneOf] = "No es ninguno de",
                [StringId.FilterClauseBeginsWith] = "Empieza con",
                [StringId.FilterClauseEndsWith] = "Termina con",
                [StringId.FilterClauseContains] = "Contiene",
                [StringId.FilterClauseDoesNotContain] = "No contiene",
                [StringId.FilterClauseEquals] = "Es igual a",
                [StringId.FilterClauseDoesNotEqual] = "No es igual a",
                [StringId.FilterClauseGreater] = "Es mayor que",
                [StringId.FilterClauseGreaterOrEqual] = "Es mayor o igual que",
                [StringId.FilterClauseLess] = "Es menor que",
                [StringId.FilterClauseLessOrEqual] = "Es menor o igual que",
                [StringId.FilterClauseBetween] = "Está entre",
                [StringId.FilterClauseNotBetween] = "No está entre",
                [StringId.FilterClauseBetweenAnd] = "y",
                [StringId.FilterClauseIsNull] = "Está vacío",
                [StringId.FilterClauseIsNotNull] = "No está vacío",
                [StringId.FilterClauseIsNullOrEmpty] = "Está en blanco",
                [StringId.FilterClauseIsNotNullOrEmpty] = "No está en blanco",
                [StringId.FilterClauseLike] = "Se parece a",
                [StringId.FilterClauseNotLike] = "No se parece a",
                [StringId.FilterEmptyEnter] = "<capture un valor>",
                [StringId.FilterEmptyValue] = "<vacío>",
                [StringId.FilterMenuConditionAdd] = "Agregar condición",
                [StringId.FilterMenuGroupAdd] = "Agregar grupo",
                [StringId.FilterMenuClearAll] = "Quitar todo",
                [StringId.FilterMenuRowRemove] = "Quitar grupo",
                [StringId.FilterToolTipNodeAdd] = "Agrega una condición a este grupo",
                [StringId.FilterToolTipNodeRemove] = "Quita esta condición",
                [StringId.FilterToolTipNodeAction] = "Acciones",
                [StringId.FilterCriteriaToStringGroupOperatorAnd] = "Y",
                [StringId.FilterCriteriaToStringGroupOperatorOr] = "O",
                [StringId.FilterCriteriaToStringUnaryOperatorNot] = "No",
                [StringId.FilterCriteriaToStringUnaryOperatorIsNull] = "Está vacío",
                [StringId.FilterCriteriaToStringBinaryOperatorLike] = "Se parece a",
            };

        /// <summary>
        /// Pivot grid texts, read only by TablaDinamica below. Entries with {0} are composite
        /// format strings. For example, "Suma de {0}" formatted with a field named Ventas gives
        /// "Suma de Ventas", and "Ordenar «{0}» por esta columna" keeps the inserted name between
        /// guillemets. Some identifiers share a text, such as both undock-row entries or RowArea
        /// and the "Renglones" wording. Each still needs its own key, because lookup matches the
        /// exact identifier and never falls back to a similar one.
        /// </summary>
        internal static readonly IReadOnlyDictionary<PivotGridStringId, string> TextosTablaDinamica =
            new Dictionary<PivotGridStringId, string>
            {
                [PivotGridStringId.RowHeadersCustomization] = "Arrastre aquí los campos de renglón",
                [PivotGridStringId.ColumnHeadersCustomization] = "Arrastre aquí los campos de columna",
                [PivotGridStringId.FilterHeadersCustomization] = "Arrastre aquí los campos para filtrar",
                [PivotGridStringId.DataHeadersCustomization] = "Arrastre aquí los valores",
                [PivotGridStringId.RowArea] = "Renglones",
                [PivotGridStringId.ColumnArea] = "Columnas",
                [PivotGridStringId.FilterArea] = "Filtros",
                [PivotGridStringId.DataArea] = "Valores",
                [PivotGridStringId.DataFieldCaption] = "Valores",
                [PivotGridStringId.Total] = "Total",
                [PivotGridStringId.GrandTotal] = "Total general",
                [PivotGridStringId.TotalFormat] = "Total {0}",
                [PivotGridStringId.TotalFormatCount] = "Conteo de {0}",
                [PivotGridStringId.TotalFormatSum] = "Suma de {0}",
                [PivotGridStringId.TotalFormatMin] = "Mínimo de {0}",
                [PivotGridStringId.TotalFormatMax] = "Máximo de {0}",
                [PivotGridStringId.TotalFormatAverage] = "Promedio de {0}",
                [PivotGridStringId.TotalFormatCustom] = "Total {0}",
                [PivotGridStringId.TotalFormatCountDistinct] = "Distintos de {0}",
                [PivotGridStringId.TotalFormatMedian] = "Mediana de {0}",
                [PivotGridStringId.TotalFormatMode] = "Moda de {0}",
                [PivotGridStringId.TopValueOthersRow] = "Otros",
                [PivotGridStringId.DateTimeQuarterFormat] = "Trimestre {0}",
                [PivotGridStringId.CustomizationFormCaption] = "Lista de campos",
                [PivotGridStringId.CustomizationFormText] = "Arrastre aquí un campo para quitarlo de la tabla",
                [PivotGridStringId.FieldListNoFieldsToDisplay] = "Ningún campo coincide con la búsqueda",
                [PivotGridStringId.CustomizationFormAddTo] = "Agregar a",
                [PivotGridStringId.CustomizationFormHint] = "Arrastre los campos entre las áreas de abajo:",
                [PivotGridStringId.CustomizationFormDeferLayoutUpdate] = "Aplicar los cambios al presionar Actualizar",
                [PivotGridStringId.CustomizationFormUpdate] = "Actualizar",
                [PivotGridStringId.FieldListColumnAreaText] = "Arrastre aquí un campo para acomodar la tabla",
                [PivotGridStringId.CustomizationFormHiddenFields] = "Campos que no están en la tabla",
                [PivotGridStringId.CustomizationFormListBoxText] = "Marque los campos que va a usar:",
                [PivotGridStringId.CustomizationFormStackedDefault] = "Campos arriba y áreas abajo",
                [PivotGridStringId.CustomizationFormStackedSideBySide] = "Campos y áreas lado a lado",
                [PivotGridStringId.CustomizationFormTopPanelOnly] = "Solo los campos",
                [PivotGridStringId.CustomizationFormBottomPanelOnly2by2] = "Solo las áreas (2 × 2)",
                [PivotGridStringId.CustomizationFormBottomPanelOnly1by4] = "Solo las áreas (1 × 4)",
                [PivotGridStringId.CustomizationFormLayoutButtonTooltip] = "Acomodo de la lista de campos",
                [PivotGridStringId.SearchText] = "Buscar",
                [PivotGridStringId.SearchPopupEditNullValuePromt] = "Buscar un campo…",
                [PivotGridStringId.FilterShowAll] = "(Todos)",
                [PivotGridStringId.FilterOk] = "Aceptar",
                [PivotGridStringId.FilterCancel] = "Cancelar",
                [PivotGridStringId.FilterBlank] = "(En blanco)",
                [PivotGridStringId.FilterShowBlanks] = "(Mostrar en blanco)",
                [PivotGridStringId.FilterInvert] = "Invertir la selección",
                [PivotGridStringId.PrefilterFormCaption] = "Editor de filtros",
                [PivotGridStringId.EditPrefilter] = "Editar el filtro",
                [PivotGridStringId.PopupMenuRefreshData] = "Volver a calcular",
                [PivotGridStringId.PopupMenuSortAscending] = "Ordenar de la A a la Z",
                [PivotGridStringId.PopupMenuSortDescending] = "Ordenar de la Z a la A",
                [PivotGridStringId.PopupMenuClearSorting] = "Quitar el orden",
                [PivotGridStringId.PopupMenuHideField] = "Quitar este campo de la tabla",
                [PivotGridStringId.MenuBestFit] = "Ajustar ancho",
                [PivotGridStringId.PopupMenuSummaryType] = "Tipo de resumen",
                [PivotGridStringId.MenuSortBySummary] = "Ordenar por el total",
                [PivotGridStringId.PopupMenuShowFieldList] = "Mostrar la lista de campos",
                [PivotGridStringId.PopupMenuHideFieldList] = "Ocultar la lista de campos",
                [PivotGridStringId.PopupMenuFieldOrder] = "Orden",
                [PivotGridStringId.PopupMenuMovetoBeginning] = "Mover al principio",
                [PivotGridStringId.PopupMenuMovetoLeft] = "Mover a la izquierda",
                [PivotGridStringId.PopupMenuMovetoRight] = "Mover a la derecha",
                [PivotGridStringId.PopupMenuMovetoEnd] = "Mover al final",
                [PivotGridStringId.PopupMenuCollapse] = "Contraer",
                [PivotGridStringId.PopupMenuExpand] = "Expandir",
                [PivotGridStringId.PopupMenuCollapseAll] = "Contraer todo",
                [PivotGridStringId.PopupMenuExpandAll] = "Expandir todo",
                [PivotGridStringId.PopupMenuShowPrefilter] = "Mostrar el editor de filtros",
                [PivotGridStringId.PopupMenuHidePrefilter] = "Ocultar el filtro",
                [PivotGridStringId.PopupMenuSortFieldByColumn] = "Ordenar «{0}» por esta columna",
                [PivotGridStringId.PopupMenuSortFieldByRow] = "Ordenar «{0}» por este renglón",
                [PivotGridStringId.PopupMenuRemoveAllSortByColumn] = "Quitar todos los órdenes",
                [PivotGridStringId.MenuDockRowTop] = "Fijar este renglón arriba",
                [PivotGridStringId.MenuDockRowBottom] = "Fijar este renglón abajo",
                [PivotGridStringId.MenuDockColumnLeft] = "Fijar esta columna a la izquierda",
                [PivotGridStringId.MenuDockColumnRight] = "Fijar esta columna a la derecha",
                [PivotGridStringId.MenuUndockRow] = "Soltar este renglón",
                [PivotGridStringId.MenuUndockRowCustomDock] = "Soltar este renglón",
                [PivotGridStringId.MenuUndockColumn] = "Soltar esta columna",
                [PivotGridStringId.MenuUndockColumnCustomDock] = "Soltar esta columna",
                [PivotGridStringId.FieldListMoreLink] = "Más",
                [PivotGridStringId.SummaryCount] = "Conteo",
                [PivotGridStringId.SummarySum] = "Suma",
                [PivotGridStringId.SummaryMin] = "Mínimo",
                [PivotGridStringId.SummaryMax] = "Máximo",
                [PivotGridStringId.SummaryAverage] = "Promedio",
                [PivotGridStringId.SummaryCustom] = "Propio",
                [PivotGridStringId.SummaryCountDistinct] = "Conteo de distintos",
                [PivotGridStringId.SummaryMedian] = "Mediana",
                [PivotGridStringId.SummaryMode] = "Moda",
                [PivotGridStringId.GroupIntervalYear] = "Año",
                [PivotGridStringId.GroupIntervalQuarterAndYear] = "Trimestre y año",
                [PivotGridStringId.GroupIntervalMonthAndYear] = "Mes y año",
                [PivotGridStringId.GroupIntervalDateAndMonthAndYear] = "Día",
                [PivotGridStringId.GroupIntervalDateShortAndTime] = "Hora",
                [PivotGridStringId.GroupIntervalDayOfWeek] = "Día de la semana",
                [PivotGridStringId.GroupIntervalDayOfYear] = "Día del año",
                [PivotGridStringId.GroupIntervalWeekOfYear] = "Semana del año",
                [PivotGridStringId.GroupIntervalWeekOfMonth] = "Semana del mes",
                [PivotGridStringId.GroupIntervalMonthOnly] = "Mes",
                [PivotGridStringId.GroupIntervalQuarterOnly] = "Trimestre",
                [PivotGridStringId.GroupIntervalDateAndMonth] = "Día y mes",
                [PivotGridStringId.GroupIntervalDateOnly] = "Fecha exacta",
                [PivotGridStringId.CaptionErrorCaption] = "Error",
                [PivotGridStringId.ErrorCaption] = "Error",
                [PivotGridStringId.PCTooltipCellDetailValue] = "No se pudo obtener el detalle de la celda",
            };

        /// <summary>
        /// Private and sealed, so only Activar can create it and nothing else can subclass it.
        /// Deriving from the grid localizer is what lets the instance be assigned to
        /// GridLocalizer.Active above. It holds no state of its own: every answer comes from
        /// TextosRejilla or from the base class.
        /// </summary>
        private sealed class Rejilla : GridLocalizer
        {
            /// <summary>
            /// TryGetValue returns true and sets t only when the identifier is a key of
            /// TextosRejilla. In that case the Spanish text is returned exactly as stored.
            /// Otherwise t is null and unused, and base.GetLocalizedString(id) supplies the text
            /// the base localizer would have given. Example: MenuFooterAverage returns "Promedio",
            /// while an identifier missing from the table returns the base text unchanged. The
            /// fallback applies only to absent keys, never to keys whose stored text is empty or
            /// mistyped. Reading the static field here guarantees it was initialized before the
            /// first lookup.
            /// </summary>
            public override string GetLocalizedString(GridStringId id) =>
                TextosRejilla.TryGetValue(id, out string t) ? t : base.GetLocalizedString(id);
        }

        /// <summary>
        /// Same pattern as Rejilla but for the editors family. It derives from Localizer so it can
        /// be assigned to Localizer.Active, and it reads TextosEditores. Because it is private and
        /// sealed, Activar is the only place that creates one.
        /// </summary>
        private sealed class Editores : Localizer
        {
            /// <summary>
            /// Looks up the StringId in TextosEditores and returns the stored text on a hit, or
            /// base.GetLocalizedString(id) on a miss. Example: TextEditMenuCopy returns
            /// "&amp;Copiar", with C as the access key. An identifier not listed, such as one added
            /// by a newer kit, falls through to the base text. Editing the table therefore changes
            /// exactly one identifier's answer and leaves all others as they were.
            /// </summary>
            public override string GetLocalizedString(StringId id) =>
                TextosEditores.TryGetValue(id, out string t) ? t : base.GetLocalizedString(id);
        }

        /// <summary>
        /// Pivot grid counterpart of the two classes above. It derives from PivotGridLocalizer so
        /// Activar can assign it to PivotGridLocalizer.Active, and it answers from
        /// TextosTablaDinamica.
        /// </summary>
        private sealed class TablaDinamica : PivotGridLocalizer
        {
            /// <summary>
            /// Looks up the PivotGridStringId in TextosTablaDinamica. A hit returns the stored
            /// Spanish text, which may still contain {0} for the caller to fill; a miss delegates
            /// to base.GetLocalizedString(id). Example: GrandTotal returns "Total general", and
            /// SummaryMedian returns "Mediana". The override never formats the string itself, so
            /// any placeholder reaches the caller untouched.
            /// </summary>
            public override string GetLocalizedString(PivotGridStringId id) =>
                TextosTablaDinamica.TryGetValue(id, out string t) ? t : base.GetLocalizedString(id);
        }
    }
}
