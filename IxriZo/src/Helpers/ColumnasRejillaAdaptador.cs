using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using IxriZo.Core.Vistas;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Capa de compatibilidad para leer y aplicar la configuración PERSONAL
    /// de columnas. GridColumn y TreeListColumn exponen casi lo mismo;
    /// este adaptador unifica lectura del campo, encabezado, visibilidad e
    /// índices, y aplica orden y visibilidad dentro de
    /// <c>BeginUpdate</c>/<c>EndUpdate</c> de la rejilla.
    /// </summary>
    internal static class ColumnasRejillaAdaptador
    {
        // Encabezado ORIGINAL de cada columna, recordado la primera vez que se
        // lee una rejilla. Permite restaurarlo y evita acumular prefijos al
        // combinar visibilidad o guardar. Se asocia a la rejilla dueña de la
        // columna y se libera junto con ella.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Dictionary<string, string>> _originales
            = new();

        /// <summary>
        /// The owner is the key in the weak table: the GridView for grid columns and the TreeList
        /// for tree columns. Any other type gives null, and the public helpers then do nothing.
        /// </summary>
        private static object? Duenio(object columna) => columna switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => gc.View,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => tlc.TreeList,
            _ => null,
        };

        /// <summary>
        /// This is the key used to match columns everywhere. When FieldName is empty it falls back
        /// to Name, so unbound columns still get a key. Columns that share a key collapse into one
        /// entry in both Leer and Aplicar.
        /// </summary>
        private static string Campo(object columna) => columna switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => string.IsNullOrEmpty(gc.FieldName) ? gc.Name ?? string.Empty : gc.FieldName,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => string.IsNullOrEmpty(tlc.FieldName) ? tlc.Name ?? string.Empty : tlc.FieldName,
            _ => string.Empty,
        };

        /// <summary>
        /// For the grid, GetCaption already applies its own fallback. For the tree, FieldName is
        /// used when Caption is empty.
        /// </summary>
        private static string Mostrado(object columna) => columna switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => gc.GetCaption() ?? string.Empty,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => string.IsNullOrEmpty(tlc.Caption) ? tlc.FieldName ?? string.Empty : tlc.Caption,
            _ => string.Empty,
        };

        /// <summary>Pone el encabezado crudo. A diferencia de <see cref="Mostrado"/>, en
        /// TreeListColumn el Caption vacío se muestra con el FieldName como respaldo; esta
        /// asignación conserva el vacío tal cual está, porque restaurar un original en blanco
        /// con el campo crudo lo volvería no vacío.</summary>
        private static void PonerEncabezado(object columna, string texto)
        {
            // Any other column type is ignored.
            switch (columna)
            {
                case DevExpress.XtraGrid.Columns.GridColumn gc: gc.Caption = texto; break;
                case DevExpress.XtraTreeList.Columns.TreeListColumn tlc: tlc.Caption = texto; break;
            }
        }

        /// <summary>
        /// Only columns shown in the customization form can be edited. The rest are skipped by
        /// Leer, and in Aplicar they keep their visible position.
        /// </summary>
        private static bool EnSelector(object columna) => columna switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => gc.OptionsColumn.ShowInCustomizationForm,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => tlc.OptionsColumn.ShowInCustomizationForm,
            _ => false,
        };

        private static IEnumerable<object> Todas(object rejilla) => rejilla switch
        {
            DevExpress.XtraGrid.Views.Grid.GridView gv => gv.Columns.Cast<object>(),
            DevExpress.XtraTreeList.TreeList tl => tl.Columns.Cast<object>(),
            _ => Enumerable.Empty<object>(),
        };

        private static bool Visible(object c) => c switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => gc.Visible,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => tlc.Visible,
            _ => false,
        };

        private static int IndiceVisible(object c) => c switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => gc.VisibleIndex,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => tlc.VisibleIndex,
            _ => -1,
        };

        private static int IndiceAbsoluto(object c) => c switch
        {
            DevExpress.XtraGrid.Columns.GridColumn gc => gc.AbsoluteIndex,
            DevExpress.XtraTreeList.Columns.TreeListColumn tlc => tlc.AbsoluteIndex,
            _ => 0,
        };

        /// <summary>Anota el encabezado ORIGINAL de una columna la primera vez que se la lee.</summary>
        public static void RecordarOriginal(object columna)
        {
            var duenio = Duenio(columna);
            if (duenio is null) return;
            // GetOrCreateValue creates an empty map the first time an owner is seen. The map lives
            // only as long as that owner.
            var mapa = _originales.GetOrCreateValue(duenio);
            var campo = Campo(columna);
            // The first read wins. A caption changed later by Aplicar is therefore never recorded
            // as the original.
            if (!mapa.ContainsKey(campo))
            {
                mapa[campo] = Mostrado(columna);
            }
        }

        /// <summary>Campo de una columna, igual que lo usa <see cref="Leer"/> para clasificarla.</summary>
        public static string CampoDe(object columna) => Campo(columna);

        /// <summary>Fija explícitamente el encabezado ORIGINAL de una columna.
        /// Sobrescribe lo que se recordó antes.</summary>
        public static void FijarOriginal(object columna, string texto)
        {
            var duenio = Duenio(columna);
            if (duenio is null) return;
            // A null text is stored as empty, so the map never holds null.
            _originales.GetOrCreateValue(duenio)[Campo(columna)] = texto ?? string.Empty;
        }

        /// <summary>Encabezado tal como se muestra ahora.</summary>
        public static string EncabezadoMostrado(object columna) => Mostrado(columna);

        /// <summary>Encabezado original de la columna; si no se recordó, el que se muestra.</summary>
        public static string EncabezadoOriginal(object columna)
        {
            var duenio = Duenio(columna);
            if (duenio is not null && _originales.TryGetValue(duenio, out var mapa)
                && mapa.TryGetValue(Campo(columna), out var original))
            {
                return original;
            }
            // If no original was recorded, the current caption is treated as the original.
            return Mostrado(columna);
        }

        /// <summary>
        /// Lee el estado PERSONAL actual de la rejilla: las columnas del
        /// selector, visibles primero en orden de <c>VisibleIndex</c> y
        /// después las ocultas en orden de <c>AbsoluteIndex</c>, con una
        /// sola entrada por campo.
        /// </summary>
        public static IReadOnlyList<ColumnaEditable> Leer(object rejilla)
        {
            // Originals are recorded before entries are built, so EncabezadoOriginal below returns
            // the recorded value rather than its fallback.
            var columnas = Todas(rejilla).Where(EnSelector).ToList();
            foreach (var c in columnas)
            {
                RecordarOriginal(c);
            }
            // Example: visible A (VisibleIndex 1) and B (0), hidden C (AbsoluteIndex 2) and D (0),
            // give B, A, D, C.
            return columnas
                .Where(Visible).OrderBy(IndiceVisible)
                .Concat(columnas.Where(c => !Visible(c)).OrderBy(IndiceAbsoluto))
                .Select(c => new ColumnaEditable(Campo(c), EncabezadoOriginal(c), Mostrado(c), Visible(c)))
                // Defensivo: si algo repitiera un campo, queda una sola entrada.
                .GroupBy(c => c.Campo, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Aplica una configuración ya resuelta a las columnas REALES de la
        /// rejilla. Solo se cruzan columnas cuyo campo existe hoy en la
        /// rejilla; las demás quedan como están.
        /// </summary>
        public static void Aplicar(object rejilla, IReadOnlyList<ColumnaEditable> columnas)
        {
            // A null grid or list does nothing.
            if (rejilla is null || columnas is null) return;

            // When two columns share a key, the first one is kept.
            var porCampo = Todas(rejilla).Where(EnSelector)
                .GroupBy(Campo, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Saved entries whose key no longer exists in the grid are dropped. The saved order of
            // the others is kept.
            var editadas = columnas.Where(c => porCampo.ContainsKey(c.Campo))
                .Select(c => (c, columna: porCampo[c.Campo]))
                .ToList();

            // El despacho se define ANTES de la lambda, con la misma decisión
            // de tipo que Todas(...).
            Action<Action> enRejilla = rejilla switch
            {
                DevExpress.XtraGrid.Views.Grid.GridView gv => accion =>
                {
                    // EndUpdate runs in finally, so the grid is never left locked if the action
                    // throws.
                    gv.BeginUpdate();
                    try { accion(); }
                    finally { gv.EndUpdate(); }
                },
                DevExpress.XtraTreeList.TreeList tl => accion =>
                {
                    tl.BeginUpdate();
                    try { accion(); }
                    finally { tl.EndUpdate(); }
                },
                _ => a => a(),
            };

            enRejilla(() =>
            {
                // Antes de aplicar: anotar el encabezado ORIGINAL de cada columna real por
                // su campo y restaurarlo, para no acumular prefijos entre instancias.
                foreach (var (c, columna) in editadas)
                {
                    RecordarOriginal(columna);
                    // An empty saved caption means the original is put back rather than a blank
                    // caption.
                    PonerEncabezado(columna, string.IsNullOrEmpty(c.Encabezado)
                        ? EncabezadoOriginal(columna)
                        : c.Encabezado);
                }

                // Vista bandeada: se conserva el orden de la definición fuente y solo se
                // aplica la visibilidad.
                if (rejilla is DevExpress.XtraGrid.Views.BandedGrid.BandedGridView)
                {
                    // The cast holds because a BandedGridView is a GridView, whose columns are
                    // GridColumn.
                    foreach (var (c, columna) in editadas)
                    {
                        ((DevExpress.XtraGrid.Columns.GridColumn)columna).Visible = c.Visible;
                    }
                    return;
                }

                // ORDEN de las visibles: las columnas fuera del selector conservan su
                // sitio; los demás lugares se llenan con el orden deseado y lo que sobre
                // va al final.
                var ordenDeseado = editadas.Where(e => e.c.Visible).Select(e => e.columna).ToList();
                // This snapshot is taken before anything is hidden, so the number of slots matches
                // the current visible layout.
                var visibles = Todas(rejilla).Where(Visible).OrderBy(IndiceVisible).ToList();
                var ordenFinal = new List<object>();
                int usadas = 0;
                // Example: visible X (not in the selector), P, Q with the desired order R, P gives
                // X, R, P. With the desired order R, P, S it gives X, R, P, S, because S is
                // appended after the loop.
                foreach (var actual in visibles)
                {
                    if (!EnSelector(actual))
                    {
                        // No editable desde el selector: conserva su sitio.
                        ordenFinal.Add(actual);
                    }
                    else if (usadas < ordenDeseado.Count)
                    {
                        ordenFinal.Add(ordenDeseado[usadas++]);
                    }
                }
                while (usadas < ordenDeseado.Count) ordenFinal.Add(ordenDeseado[usadas++]);

                // Ocultar lo que el usuario dejó fuera.
                foreach (var (c, columna) in editadas)
                {
                    // Columns are hidden before indexes are assigned, so a hidden column never
                    // takes a position.
                    if (!c.Visible)
                    {
                        if (columna is DevExpress.XtraGrid.Columns.GridColumn cg) cg.Visible = false;
                        else if (columna is DevExpress.XtraTreeList.Columns.TreeListColumn ct) ct.Visible = false;
                    }
                }

                // Each column's VisibleIndex becomes its position in ordenFinal, assigned in
                // ascending order.
                for (int i = 0; i < ordenFinal.Count; i++)
                {
                    if (ordenFinal[i] is DevExpress.XtraGrid.Columns.GridColumn gc) gc.VisibleIndex = i;
                    else if (ordenFinal[i] is DevExpress.XtraTreeList.Columns.TreeListColumn tc) tc.VisibleIndex = i;
                }
            });
        }

        /// <summary>
        /// Ejecuta <paramref name="accion"/> —que normalmente regenera la cuadrícula—
        /// con el encabezado original puesto: las columnas cuyo encabezado se desvió
        /// del original se ponen en su original para la acción y, pase lo que pase,
        /// se restauran al texto que tenían al terminar.
        /// </summary>
        public static void DuranteConOriginales(object rejilla, Action accion)
        {
            if (accion is null) return;
            // The caption shown now is stored, so the restore returns exactly that text even when
            // it was not the original.
            var desviadas = new List<(object Columna, string TextoActual)>();
            // Only an owner that has already been read has a map. For any other owner the action
            // runs with no caption changes.
            if (rejilla is not null && _originales.TryGetValue(rejilla, out var mapa))
            {
                foreach (var c in Todas(rejilla))
                {
                    if (mapa.TryGetValue(Campo(c), out var original)
                        && !string.Equals(Mostrado(c), original, StringComparison.Ordinal))
                    {
                        desviadas.Add((c, Mostrado(c)));
                        PonerEncabezado(c, original);
                    }
                }
            }
            try
            {
                accion();
            }
            finally
            {
                // This runs even if the action throws, so deviated captions always come back.
                foreach (var (c, textoActual) in desviadas) PonerEncabezado(c, textoActual);
            }
        }
    }
}
