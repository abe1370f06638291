using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Contabilidad;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Desde qué día se contabiliza solo cada TIPO contable: una fecha propia por cada tipo.
    /// <para>
    /// ★ Una tabla editable: CADA tipo sale en una FILA, tenga o no fecha (sin fecha = no se
    /// contabiliza). La columna "Qué asienta" muestra la descripción del tipo.
    /// </para>
    /// <para>
    /// Guardar avisa antes de cada cambio con <see cref="InicioContabilizacion.AvisoCambio"/>.
    /// </para>
    /// </summary>
    public sealed partial class FrmFechasInicioContables : XtraForm
    {
        /// <summary>Si se cambió alguna.</summary>
        public bool Cambio { get; private set; }

        // La fecha TAL CUAL estaba al abrir la ventana, por clave. Es lo que el aviso tiene que
        // comparar: si la comparación va contra lo mostrado en la grilla, que ya lleva lo tecleado,
        // jamás detecta nada.
        private readonly Dictionary<string, DateTime?> _leido = new();
        /// <summary>
        /// Backs the grid. The hidden "Clave" column keys each row back to _leido, so it must keep
        /// the same value as the key stored at load.
        /// </summary>
        private readonly DataTable _tabla = new();

        public FrmFechasInicioContables()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Column names here must match the FieldName values set in the designer ("Tipo",
            // "Desde", "Asienta"), or the grid shows empty cells.
            _tabla.Columns.Add("Clave", typeof(string));
            _tabla.Columns.Add("Tipo", typeof(string));
            _tabla.Columns.Add("Desde", typeof(DateTime));
            _tabla.Columns.Add("Asienta", typeof(string));
            _grid.DataSource = _tabla;
            _vista.AplicarTodasMejoras();
            _vista.OptionsBehavior.Editable = true;
        }

        /// <summary>
        /// When CerrarSiFranquicia returns true, nothing is loaded and the grid stays empty.
        /// </summary>
        private void FrmFechasInicioContables_Load(object? sender, EventArgs e)
        {
            if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;
            Cargar();
        }

        private void Cargar()
        {
            // Both are cleared together so that a reload after saving compares against what is
            // stored now, not against the values from when the window first opened.
            _tabla.Rows.Clear();
            _leido.Clear();

            // Una fila por TIPO, lea o no una fecha.
            foreach (var (tipo, fecha) in FechasInicioContables.LeerTodas())
            {
                _leido[tipo.Clave] = fecha;
                _tabla.Rows.Add(tipo.Clave, tipo.Nombre,
                    (object?)fecha ?? DBNull.Value, tipo.Descripcion);
            }
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            // Closing the editor and committing the current row pushes a date still being typed
            // into _tabla; without this, that last edit would not count as a change.
            _vista.CloseEditor();
            _vista.UpdateCurrentRow();

            // Solo lo que cambió: así el aviso sobre las fechas ya guardadas no sale sin que se
            // tocara ninguna.
            var cambios = new List<(TipoContabilizable Tipo, DateTime? Antes, DateTime? Ahora)>();

            foreach (DataRow row in _tabla.Rows)
            {
                string clave = row["Clave"]?.ToString() ?? "";

                // An emptied cell comes back as DBNull and means "do not post automatically". Only
                // the day is kept, so a time part left by the editor does not count as a change.
                DateTime? ahora = row["Desde"] == DBNull.Value
                    ? null
                    : Convert.ToDateTime(row["Desde"]).Date;

                // A key missing from _leido is treated as having had no date.
                DateTime? antes = _leido.TryGetValue(clave, out var a) ? a : null;

                // Comparing nullable dates: null against null is equal, so a row that stays empty
                // is skipped.
                if (ahora != antes)
                    cambios.Add((InicioContabilizacion.De(clave), antes, ahora));
            }

            if (cambios.Count == 0)
            {
                XtraMessageBox.Show(this, "No cambió ninguna fecha.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ★ Ver las fechas de inicio no pide permiso; cambiarlas sí. Se protege aquí mismo,
            // donde se confirma el cambio.
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CONT_FECHA_INICIO",
                    "Cambiar las fechas de inicio de la contabilización automática"))
                return;

            // Cada cambio va con su aviso sobre las pólizas ya hechas: ajustar no puede ser a
            // escondidas.
            string resumen = string.Join("\n\n— — —\n\n",
                cambios.Select(c => InicioContabilizacion.AvisoCambio(
                    c.Tipo, c.Antes, c.Ahora))) + "\n\n¿Guardar?";

            if (XtraMessageBox.Show(this, resumen, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
                return;

            // Each failure is kept with the type's name so the final message can list exactly
            // which ones were not saved.
            var fallas = new List<string>();

            foreach (var c in cambios)
            {
                // Uno por uno: si uno falla, los demás siguen y la falla queda señalada.
                try
                {
                    FechasInicioContables.Guardar(c.Tipo.Clave, c.Ahora);
                    // Set as soon as any single save succeeds, even if later ones fail.
                    Cambio = true;
                }
                catch (Exception ex)
                {
                    fallas.Add($"{c.Tipo.Nombre}: {ex.Message}");
                    Helpers.AppLogger.Error(
                        $"[FrmFechasInicioContables] {c.Tipo.Clave}: {ex.Message}", ex);
                }
            }

            // Reloading after a partial failure shows what was actually stored.
            Cargar();

            XtraMessageBox.Show(this,
                fallas.Count == 0
                    ? $"Se guardó la fecha de {cambios.Count} tipo(s)."
                    : "No se pudo guardar la fecha de:\n"
                      + string.Join("\n", fallas)
                      + "\n\nLo demás sí se guardó.",
                Text, MessageBoxButtons.OK,
                fallas.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}
