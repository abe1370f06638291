/*
 * Previews and runs a purge of the chosen modules, either of records before a cutoff date or of
 * everything they hold. Contar asks DepuracionService for per-table counts and shows them in the
 * grid. Ejecutar counts again, detects the database engine, asks for confirmation, backs up, runs
 * the selected mode, records the run and counts once more. The mode radio and the date editor feed
 * Modo and Corte, which every service call reads at the moment it is made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Newtonsoft.Json;

namespace IxriZo.Mantenimiento
{
    /// <summary>
    /// Cierre y depuración: borra la historia de los módulos elegidos anterior a una fecha de corte
    /// (los saldos quedan como apertura) o los reinicia por completo (<see cref="DepuracionService"/>).
    /// «Contar» dice cuánto se borraría; «Ejecutar» respalda la base antes y sin respaldo no borra
    /// nada. Cada ejecución queda anotada en dbo.CierresDepuracion. Los módulos fiscales (CFDI) no
    /// se ofrecen.
    /// </summary>
    public sealed class FrmDepuracionSistema : XtraForm
    {
        private readonly DepuracionService _servicio = new();
        /// <summary>
        /// Item values are ModoDepuracion members; Modo reads them back from EditValue.
        /// </summary>
        private readonly RadioGroup _rgModo = new();
        private readonly DateEdit _dtCorte = new();
        private readonly CheckedListBoxControl _lstModulos = new();
        private readonly GridControl _grid = new();
        private readonly GridView _view = new();

        public FrmDepuracionSistema()
        {
            Text = "Cierre y depuración";
            ClientSize = new Size(1000, 560);
            WindowState = FormWindowState.Maximized;

            var barra = new PanelControl { Dock = DockStyle.Top, Height = 84 };
            _rgModo.Location = new Point(10, 8);
            _rgModo.Size = new Size(420, 28);
            _rgModo.Properties.Columns = 2;
            _rgModo.Properties.Items.Add(new RadioGroupItem(ModoDepuracion.CierrePorFecha, "Cerrar lo anterior al corte"));
            _rgModo.Properties.Items.Add(new RadioGroupItem(ModoDepuracion.Reiniciar, "Reiniciar los módulos (borra todo)"));
            _rgModo.EditValue = ModoDepuracion.CierrePorFecha;
            // The date is editable only in CierrePorFecha mode; Corte ignores it in Reiniciar
            // mode.
            _rgModo.EditValueChanged += (_, _) => _dtCorte.Enabled = Modo == ModoDepuracion.CierrePorFecha;
            _dtCorte.Location = new Point(540, 10);
            _dtCorte.Width = 120;
            var hoy = HorarioSistema.Ahora().Date;
            // The default cutoff is January 1 of the current year, taken from HorarioSistema, so
            // any day in a year proposes that year's January 1.
            _dtCorte.DateTime = new DateTime(hoy.Year, 1, 1);
            var btnContar = new SimpleButton { Text = "Contar", Location = new Point(10, 46), Size = new Size(110, 28) };
            btnContar.Click += (_, _) => Contar();
            var btnEjecutar = new SimpleButton { Text = "Ejecutar", Location = new Point(130, 46), Size = new Size(110, 28) };
            btnEjecutar.Click += (_, _) => Ejecutar();
            barra.Controls.AddRange(new Control[]
            {
                _rgModo, new LabelControl { Text = "Fecha de corte:", Location = new Point(445, 14) }, _dtCorte,
                btnContar, btnEjecutar,
                new LabelControl { Text = "Los CFDI (facturas timbradas) no se depuran.", Location = new Point(260, 52) },
            });

            _lstModulos.Dock = DockStyle.Left;
            _lstModulos.Width = 260;
            // Fiscal modules never enter the list, so they cannot be selected; each item's value
            // is the module key, read back as a string.
            foreach (var m in DepuracionCatalogo.Modulos.Where(m => !m.Fiscal))
                _lstModulos.Items.Add(m.Clave, m.Nombre);

            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            Controls.Add(_grid);
            Controls.Add(_lstModulos);
            Controls.Add(barra);
        }

        /// <summary>
        /// Falls back to CierrePorFecha when EditValue is not a ModoDepuracion.
        /// </summary>
        private ModoDepuracion Modo => _rgModo.EditValue is ModoDepuracion m ? m : ModoDepuracion.CierrePorFecha;

        /// <summary>
        /// Passes only the date part, with no time; in Reiniciar mode it is null, and that null is
        /// what the service receives.
        /// </summary>
        private DateTime? Corte => Modo == ModoDepuracion.CierrePorFecha ? _dtCorte.DateTime.Date : null;

        /// <summary>Las claves de los módulos marcados; avisa si no hay ninguno.</summary>
        private List<string>? ModulosElegidos()
        {
            var claves = _lstModulos.Items.Where(i => i.Checked).Select(i => (string)i.Value).ToList();
            if (claves.Count > 0) return claves;
            XtraMessageBox.Show(this, "Marque al menos un módulo.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        /// <summary>
        /// Returns the counts that Ejecutar needs; null when no module is marked or counting
        /// failed, which stops Ejecutar.
        /// </summary>
        private List<ConteoTabla>? Contar()
        {
            var modulos = ModulosElegidos();
            if (modulos == null) return null;
            try
            {
                var conteos = _servicio.ContarAfectados(Modo, Corte, modulos);
                // Missing tables show "(no existe)", negative counts "no se pudo contar", and
                // others are formatted N0 (12345 becomes "12,345" or "12.345" depending on
                // culture).
                _grid.DataSource = conteos.Select(c => new
                {
                    c.Tabla,
                    Filas = !c.Existe ? "(no existe)" : c.Filas < 0 ? "no se pudo contar" : c.Filas.ToString("N0"),
                }).ToList();
                // Called after each new DataSource so the columns follow the anonymous type's
                // Tabla and Filas.
                _view.PopulateColumns();
                return conteos;
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmDepuracionSistema.Contar", "No se pudo contar lo que se depuraría.", ex);
                return null;
            }
        }

        private void Ejecutar()
        {
            var conteos = Contar();
            if (conteos == null) return;
            // Contar already ensured at least one module is checked, so this list is not empty.
            var modulos = _lstModulos.Items.Where(i => i.Checked).Select(i => (string)i.Value).ToList();

            // An unknown engine stops everything before confirmation or backup, with the detail
            // from detection.
            var motor = _servicio.DetectarMotor(out string detalle);
            if (motor == MotorBaseDepuracion.NoSeSabe)
            {
                XtraMessageBox.Show(this, RespaldoDepuracion.MensajeNoSeSabe(detalle), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string que = Modo == ModoDepuracion.Reiniciar
                ? "Se BORRA TODO lo registrado en"
                : $"Se borra lo anterior al {Corte:dd/MM/yyyy} en";
            string nombres = string.Join(", ", modulos.Select(c => DepuracionCatalogo.Modulo(c)?.Nombre ?? c));
            // The total adds only positive counts, so missing tables and failed counts do not
            // lower it: counts 100, -1 and 50 give 150. No is the default button.
            if (XtraMessageBox.Show(this,
                    $"{que}: {nombres} ({conteos.Where(c => c.Filas > 0).Sum(c => c.Filas):N0} registros).\n\n" +
                    "Antes se respalda la base; sin respaldo no se borra nada. ¿Continuar?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // No delete runs unless the backup succeeds; on failure its message is shown and the
            // method returns.
            if (!_servicio.Respaldar(motor, out string ruta, out string mensaje))
            {
                XtraMessageBox.Show(this, mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // In CierrePorFecha mode Corte is not null, which is why Corte!.Value is used on that
            // branch.
            var res = Modo == ModoDepuracion.Reiniciar
                ? _servicio.EjecutarReinicio(modulos)
                : _servicio.EjecutarCierrePorFecha(Corte!.Value, modulos);
            try
            {
                // The pre-purge counts are stored as JSON with the backup path and result; a
                // logging failure is only written to the log and does not hide the result.
                _servicio.Registrar(Modo, Corte, string.Join(",", modulos), ruta, JsonConvert.SerializeObject(conteos), res.Ok);
            }
            catch (Exception ex) { AppLogger.Warn("[Depuracion] no se pudo anotar el cierre: " + ex.Message); }

            XtraMessageBox.Show(this, res.Mensaje + "\n\nRespaldo: " + ruta, Text, MessageBoxButtons.OK,
                res.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            // Counting again shows what remains after the purge.
            Contar();
        }
    }
}
