/*
 * Weekly visit and delivery calendar per supplier. The calendar is read from
 * CalendarioProveedorRepo when the form loads and shown in a grid, with suppliers who visit or
 * deliver today listed first. Moving the focused row fills the side panel's checkboxes, one pair
 * per weekday. «Guardar» sends the checked days of the focused supplier to the repository, updates
 * the in-memory list on success and redraws the grid. _proveedores is the state shared by the
 * grid, the checkboxes and the save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;

namespace IxriZo.Compras
{
    /// <summary>
    /// Calendario de proveedores (quién pasa hoy): qué días visita y qué días entrega cada
    /// proveedor (<see cref="CalendarioProveedorRepo"/>). Los que pasan o entregan hoy van primero;
    /// al elegir uno se marcan sus días y «Guardar» reemplaza su calendario.
    /// </summary>
    public sealed class FrmCalendarioProveedores : XtraForm
    {
        private readonly GridControl _grid = new();
        private readonly GridView _view = new();
        private readonly LabelControl _lblProveedor = new();
        /// <summary>
        /// Indexed by day - 1, one visit box and one delivery box per weekday.
        /// </summary>
        private readonly CheckEdit[] _visita = new CheckEdit[CalendarioProveedor.UltimoDia];
        private readonly CheckEdit[] _entrega = new CheckEdit[CalendarioProveedor.UltimoDia];
        /// <summary>
        /// Holds the latest list shown; Elegido looks the focused row's id up here.
        /// </summary>
        private List<ProveedorConCalendario> _proveedores = new();

        public FrmCalendarioProveedores()
        {
            Text = "Calendario de proveedores (quién pasa hoy)";
            ClientSize = new Size(1000, 560);
            WindowState = FormWindowState.Maximized;

            var panel = new PanelControl { Dock = DockStyle.Right, Width = 260 };
            _lblProveedor.Location = new Point(10, 10);
            _lblProveedor.AutoSizeMode = LabelAutoSizeMode.None;
            _lblProveedor.Size = new Size(240, 36);
            panel.Controls.Add(_lblProveedor);
            panel.Controls.Add(new LabelControl { Text = "Visita", Location = new Point(110, 52) });
            panel.Controls.Add(new LabelControl { Text = "Entrega", Location = new Point(180, 52) });
            for (int d = CalendarioProveedor.PrimerDia; d <= CalendarioProveedor.UltimoDia; d++)
            {
                // Places each weekday row 28 pixels under the previous one, below the column
                // headers.
                int y = 50 + d * 28;
                panel.Controls.Add(new LabelControl { Text = CalendarioProveedor.NombreDia(d), Location = new Point(10, y + 3) });
                _visita[d - 1] = new CheckEdit { Location = new Point(115, y), Width = 24 };
                _entrega[d - 1] = new CheckEdit { Location = new Point(188, y), Width = 24 };
                _visita[d - 1].Properties.Caption = _entrega[d - 1].Properties.Caption = string.Empty;
                panel.Controls.Add(_visita[d - 1]);
                panel.Controls.Add(_entrega[d - 1]);
            }
            var btnGuardar = new SimpleButton { Text = "Guardar", Location = new Point(10, 290), Size = new Size(110, 28) };
            btnGuardar.Click += (_, _) => Guardar();
            panel.Controls.Add(btnGuardar);

            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            // Every change of focused row refreshes the checkboxes, so they always show the
            // supplier currently in the grid.
            _view.FocusedRowChanged += (_, _) => MostrarDias();
            Controls.Add(_grid);
            Controls.Add(panel);

            // Loading waits for Load so the warning box can have the form as its owner.
            Load += (_, _) => Cargar();
        }

        private void Cargar()
        {
            var lista = CalendarioProveedorRepo.Todos(out bool fallo);
            // Partial data is still shown after the warning.
            if (fallo)
                XtraMessageBox.Show(this, "No se pudo leer el calendario de los proveedores; la lista puede venir incompleta.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Mostrar(lista);
        }

        /// <summary>Pinta los proveedores con su agenda de hoy; los que pasan o entregan hoy van primero.</summary>
        private void Mostrar(List<ProveedorConCalendario> lista)
        {
            _proveedores = lista;
            // "Today" comes from HorarioSistema, and Resolver decides per supplier whether today
            // is a visit or delivery day.
            var hoy = HorarioSistema.Ahora();
            var dt = new DataTable();
            dt.Columns.Add("IdProveedor", typeof(int));
            dt.Columns.Add("Proveedor");
            dt.Columns.Add("Hoy");
            dt.Columns.Add("Visita");
            dt.Columns.Add("Entrega");
            dt.Columns.Add("Agenda");
            // OrderBy es estable: dentro de cada bloque queda el orden por nombre del repositorio.
            foreach (var (p, a) in lista.Select(p => (p, CalendarioProveedor.Resolver(p.Dias, hoy)))
                         .OrderBy(x => x.Item2.VisitaHoy || x.Item2.EntregaHoy ? 0 : 1))
            {
                string enHoy = a.VisitaHoy && a.EntregaHoy ? "Visita y entrega"
                    : a.VisitaHoy ? "Visita" : a.EntregaHoy ? "Entrega" : string.Empty;
                dt.Rows.Add(p.IdProveedor, p.Nombre, enHoy,
                    CalendarioProveedor.Etiqueta(p.Dias, ActividadProveedor.Visita),
                    CalendarioProveedor.Etiqueta(p.Dias, ActividadProveedor.Entrega), a.Resumen);
            }
            _grid.DataSource = dt;
            // Columns are rebuilt from the new table on each redraw, so the id column has to be
            // hidden again every time.
            _view.PopulateColumns();
            if (_view.Columns["IdProveedor"] != null) _view.Columns["IdProveedor"].Visible = false;
            _view.BestFitColumns();
            // The rebind can change the focused row, so the panel is refreshed right away.
            MostrarDias();
        }

        private ProveedorConCalendario? Elegido()
        {
            var id = _view.GetFocusedRowCellValue("IdProveedor");
            // The id cell holds a boxed int. With no focused row it is null, and then no supplier
            // is chosen.
            return id is int n ? _proveedores.FirstOrDefault(p => p.IdProveedor == n) : null;
        }

        /// <summary>Marca los días del proveedor elegido.</summary>
        private void MostrarDias()
        {
            var p = Elegido();
            _lblProveedor.Text = p?.Nombre ?? "Elija un proveedor de la lista.";
            for (int d = CalendarioProveedor.PrimerDia; d <= CalendarioProveedor.UltimoDia; d++)
            {
                _visita[d - 1].Checked = p != null && p.Dias.Any(x => x.Dia == d && x.Visita);
                _entrega[d - 1].Checked = p != null && p.Dias.Any(x => x.Dia == d && x.Entrega);
            }
        }

        private void Guardar()
        {
            var p = Elegido();
            // Only days with a visit or a delivery ticked are kept; a day with neither box ticked
            // is left out of the saved list.
            var dias = Enumerable.Range(CalendarioProveedor.PrimerDia, CalendarioProveedor.UltimoDia)
                .Select(d => new DiaProveedor { Dia = d, Visita = _visita[d - 1].Checked, Entrega = _entrega[d - 1].Checked })
                .Where(d => d.Visita || d.Entrega)
                .ToList();
            // Guardar replaces the supplier's stored calendar. With no supplier focused, 0 is sent
            // as the id and the repository's error is shown.
            if (!CalendarioProveedorRepo.Guardar(p?.IdProveedor ?? 0, dias, out string error))
            {
                XtraMessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Changes the in-memory copy instead of reading the database again, then redraws so
            // the today-first order uses the new days.
            p!.Dias.Clear();
            p.Dias.AddRange(dias);
            Mostrar(_proveedores);
        }
    }
}
