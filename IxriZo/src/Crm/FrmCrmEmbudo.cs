using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Tile;
using IxriZo.Consultas;
using IxriZo.Core.Crm;
using static IxriZo.Helpers.Diseno;
using static IxriZo.Core.Crm.EtapaCrm;
using static IxriZo.Core.Crm.PresentacionCrm;
using static IxriZo.Core.Crm.TableroCrm;
using Tarjeta = IxriZo.Core.Crm.TableroCrm.Tarjeta;

namespace IxriZo.Crm;

/// <summary>
/// El embudo de ventas: una columna por etapa, una tarjeta por prospecto.
/// Se arrastran de una etapa a otra; el lugar donde se
/// suelta solo decide la etapa.
///
/// <para>Presentación pura: trae lo que pinta y ordena, y reconsulta tras
/// toda acción; el motor decide si procede y los permisos los cobra el
/// servicio.</para>
/// </summary>
public sealed partial class FrmCrmEmbudo : XtraForm
{
    private bool _listo;
    private bool _consultado;
    private Dictionary<int, EtapaDef> _etapas = new();
    private Dictionary<int, Tarjeta> _tarjetas = new();
    private Dictionary<int, string> _detalle = new();

    public FrmCrmEmbudo()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>El camino del escritorio.</summary>
    private void ConfigurarUi()
    {
        tileView1.TileTemplate.Clear();
        tileView1.TileTemplate.Add(new TileViewItemElement
        {
            Column = colNombre,
            TextAlignment = TileItemContentAlignment.TopLeft
        });
        tileView1.Appearance.EmptySpace.BackColor = Paleta.Fondo;
        tileView1.Appearance.EmptySpace.Options.UseBackColor = true;
        tileView1.Appearance.Group.BackColor = Paleta.SuperficieAlterna;
        tileView1.Appearance.Group.Options.UseBackColor = true;
        tileView1.Appearance.GroupText.Font = Tipo.CuerpoFuerte;
        tileView1.Appearance.GroupText.ForeColor = Paleta.Texto;
        tileView1.Appearance.GroupText.Options.UseFont = true;
        tileView1.Appearance.GroupText.Options.UseForeColor = true;

        // El teclado recorre las tarjetas (15.2.C): Enter abre la ficha de
        // la tarjeta enfocada y el embudo deja de pedir el ratón.
        gridEmbudo.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress stops Enter from also reaching the grid's own key handling.
            e.SuppressKeyPress = true;
            AbrirFicha(IdProspectoEnfocado());
        };
    }

    private void FrmCrmEmbudo_Load(object sender, EventArgs e)
    {
        var ctx = CrmContexto.Actual();
        CrmUi.Intentar(this, "Embudo de ventas", () =>
        {
            CrmUi.Llenar(lueGiro, CrmService.Opciones(CrmService.Catalogo.Giros),
                         "(todos)");
            CrmUi.Llenar(lueVendedor, CrmService.Vendedores(),
                         ctx.VerTodos ? "(todos)" : "(los míos)");
        });
        // Ver a todos es un permiso aparte: sin él, el vendedor filtra su
        // propio embudo por giro y no elige dueño.
        lblVendedor.Visible = lueVendedor.Visible = ctx.VerTodos;
        // Until this point, EditValueChanged from filling the lookups does not schedule queries.
        _listo = true;
        Consultar();
    }

    private void Consultar()
    {
        // Stopping the timer keeps a pending debounce from firing a second, duplicate query.
        timerBuscar.Stop();
        CrmUi.Intentar(this, "Embudo de ventas", () =>
        {
            var ctx = CrmContexto.Actual();
            var etapas = CrmService.Etapas();
            var (prospectos, oportunidades, detalle) = CrmService.DatosTablero(
                ctx, CrmUi.Valor(lueVendedor), CrmUi.Valor(lueGiro),
                txtBuscar.Text, DiasCerradas);
            Mostrar(etapas, prospectos, oportunidades, detalle,
                    CrmService.DiasAlerta(), Configuracion.HorarioSistema.Ahora());
        });
    }

    /// <summary>
    /// The spinner is whole days from 0 to 3650. Per its tooltip, 0 shows every won and lost sale.
    /// </summary>
    private int DiasCerradas => Convert.ToInt32(spnCerradas.Value);

    /// <summary>Reparte las tarjetas en las columnas — la parte del
    /// embudo que se prueba sin la base de datos.</summary>
    internal void Mostrar(Dictionary<int, EtapaDef> etapas,
                          IReadOnlyList<Prospecto> prospectos,
                          IReadOnlyList<IxriZo.Core.Crm.TableroCrm.Oportunidad> oportunidades,
                          Dictionary<int, string> detalle,
                          int umbral, DateTime ahora)
    {
        _etapas = etapas;
        _detalle = detalle;
        var tarjetas = Armar(prospectos, oportunidades, etapas, umbral, ahora);
        // Each prospect is a key, so Armar must give one card per prospect. ToDictionary throws on
        // a duplicate IdProspecto.
        _tarjetas = tarjetas.ToDictionary(t => t.IdProspecto);

        var tabla = new DataTable();
        tabla.Columns.Add("IdProspecto", typeof(int));
        tabla.Columns.Add("IdEtapa", typeof(int));
        tabla.Columns.Add("Nombre", typeof(string));
        foreach (var t in tarjetas)
            tabla.Rows.Add(t.IdProspecto, t.IdEtapa ?? 0, t.Nombre);

        ArmarColumnas(tarjetas);
        gridEmbudo.DataSource = tabla;
        _consultado = true;
        // The totals per stage and the amount won are both built from the same opportunities.
        var embudo = EmbudoCrm.Calcular(
            oportunidades.Select(o => new EmbudoCrm.Oportunidad(
                o.IdOportunidad, o.IdEtapa, o.MontoEstimado,
                o.TotalCotizacion, o.Probabilidad)).ToList(),
            etapas);
        banda.MostrarEstado(CrmUi.Banda(PresentacionCrm.TarjetasEmbudo(
            embudo,
            PresentacionCrm.MontoGanado(oportunidades.Select(o =>
                new EmbudoCrm.Oportunidad(o.IdOportunidad, o.IdEtapa,
                    o.MontoEstimado, o.TotalCotizacion, o.Probabilidad)).ToList(),
                etapas),
            DiasCerradas, tarjetas.Count(t => t.Alerta),
            umbral)));
    }

    /// <summary>Una columna por etapa activa o con tarjetas, en su orden;
    /// lo que no tiene etapa queda en «Sin etapa».</summary>
    private void ArmarColumnas(IReadOnlyList<Tarjeta> tarjetas)
    {
        var porEtapa = tarjetas
            .GroupBy(t => t.IdEtapa ?? 0)
            .ToDictionary(g => g.Key, g => g.ToList());

        tileView1.OptionsKanban.Groups.Clear();
        // Active stages come first, ordered by Orden with Id as a tie-break. An inactive stage
        // appears only while it still holds cards, so none of them vanish from the board.
        foreach (var e in _etapas.Values
                     .Where(d => d.Activo || porEtapa.ContainsKey(d.Id))
                     .OrderBy(d => d.Activo ? 0 : 1)
                     .ThenBy(d => d.Orden)
                     .ThenBy(d => d.Id))
        {
            var grupo = new KanbanGroup
            {
                GroupValue = e.Id,
                Caption = TituloColumna(
                    e.Nombre + (e.Activo ? "" : " (desactivada)"),
                    porEtapa.GetValueOrDefault(e.Id))
            };
            // Cabe meter un prospecto sin oportunidad directo aquí.
            if (e.Activo && !EtapaCrm.EsCerrada(e))
            {
                grupo.FooterButton.Visible = DevExpress.Utils.DefaultBoolean.True;
                grupo.FooterButton.Text = "+ Agregar prospecto";
            }
            tileView1.OptionsKanban.Groups.Add(grupo);
        }
        // «Sin etapa» always goes last, only when some card lacks a stage, and never gets the add
        // button.
        if (porEtapa.ContainsKey(0))
            tileView1.OptionsKanban.Groups.Add(new KanbanGroup
            {
                GroupValue = 0,
                Caption = TituloColumna("Sin etapa", porEtapa[0])
            });
    }

    /// <summary>«Prospecto   3  ·  $120,000»; el monto lo ponen sobre todo las
    /// oportunidades que resumió el servicio.</summary>
    internal static string TituloColumna(string nombre, List<Tarjeta>? tarjetas)
    {
        // A null or empty list gives the name alone. Three cards worth 50,000, 40,000 and 30,000
        // give "Prospecto   3  ·  " followed by Pesos(120000).
        var n = tarjetas?.Count ?? 0;
        var monto = tarjetas?.Sum(t => t.Monto) ?? 0m;
        return n == 0 ? nombre : $"{nombre}   {n}  ·  {CrmService.Pesos(monto)}";
    }

    // ------------------------------------------------------------------
    // Dibujo y asociación tarjeta ⇄ fila
    // ------------------------------------------------------------------

    private void tileView1_CustomDrawTile(object sender, TileViewItemCustomDrawEventArgs e)
    {
        // Rows without a known card return without setting Handled, so the grid draws them itself.
        if (IdProspectoDe(e.RowHandle) is not int id
            || !_tarjetas.TryGetValue(id, out var t)) return;
        _etapas.TryGetValue(t.IdEtapa ?? 0, out var etapa);
        _detalle.TryGetValue(id, out var detalle);
        // Focus counts as active only while the grid holds keyboard focus, so a card does not look
        // active after the user leaves the grid.
        var activa = e.IsSelected || (e.IsFocused && gridEmbudo.ContainsFocus);
        TarjetaEmbudoCrm.Dibujar(e.Cache.Graphics, e.Bounds, t, etapa, detalle,
                                 activa, e.IsHovered);
        e.Handled = true;
    }

    /// <summary>Un embudo sin tarjetas no es un lienzo en blanco: dice por
    /// qué y qué hacer — el mismo trato que los demás catálogos (9.21–9.22).</summary>
    private void tileView1_CustomDrawEmptyForeground(object sender,
        DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
    {
        // Before the first query finishes, the empty message is held back so that "empty" is not
        // shown while loading.
        if (!_consultado) return;                 // la primera consulta va en curso
        var filtrando = !string.IsNullOrWhiteSpace(txtBuscar.Text)
                        || CrmUi.Valor(lueGiro) is not null
                        || CrmUi.Valor(lueVendedor) is not null;
        TarjetaEmbudoCrm.DibujarVacio(e.Graphics, e.Bounds,
            filtrando ? "Ningún prospecto coincide con la búsqueda" : "El embudo está vacío",
            filtrando ? "Quite un filtro o cambie el texto de búsqueda."
                      : "Presione «Nuevo prospecto» para registrar el primero; aquí aparecerá en la columna de su etapa.");
        e.Handled = true;
    }

    /// <summary>El prospecto de la fila — la clave que se mueve, nunca la
    /// posición de la tarjeta (13.2: el recálculo y los filtros reacomodan).</summary>
    private int? IdProspectoDe(int rowHandle) =>
        rowHandle >= 0 && tileView1.GetRowCellValue(rowHandle, colIdProspecto)
            is int id ? id : null;

    private int? IdProspectoEnfocado() => IdProspectoDe(tileView1.FocusedRowHandle);

    private void tileView1_ItemDrop(object sender, ItemDropEventArgs e)
    {
        var id = IdProspectoDe(e.RowHandle);
        // Group value 0 is the «Sin etapa» column, so a drop there gives a null destination.
        // AlSoltar then moves nothing, and its reload puts the card back in its old column.
        int? destino = e.GroupColumnValue is int d && d > 0 ? d : null;
        // Aún se está dentro del arrastre: el movimiento habla con la base,
        // así que se difiere un paso.
        BeginInvoke(() => AlSoltar(id, destino));
    }

    private void AlSoltar(int? idProspecto, int? destino)
    {
        // The finally block always reloads, even when nothing moved. Without it, the tile would
        // stay in the column where it was dropped instead of the stage the data holds.
        try
        {
            if (idProspecto is not int id || !_tarjetas.TryGetValue(id, out var t)
                || destino is not int d || t.IdEtapa == d) return;
            Mover(t, d, preguntar: false);
        }
        finally { Consultar(); }
    }

    // ------------------------------------------------------------------
    // Mover de verdad
    // ------------------------------------------------------------------

    /// <summary>Una oportunidad se mueve directo; con varias se pregunta
    /// cuál y se abre su ficha; sin ninguna, la etapa del propio
    /// prospecto. Motivo y nota solo se piden donde importan.</summary>
    private void Mover(Tarjeta t, int destino, bool preguntar)
    {
        // A destination missing from the loaded stages is ignored.
        if (!_etapas.TryGetValue(destino, out var etapa)) return;

        // A prospect with no opportunity moves its own stage. A null motivo means it moved with
        // nothing to report.
        if (t.IdOportunidadRepresentante is not int idOp)
        {
            string motivo = null!;
            if (CrmUi.Intentar(this, "Mover", () =>
                motivo = CrmService.MoverProspectoSinOportunidad(
                    t.IdProspecto, destino, CrmContexto.Actual()))
                && motivo is not null)
                XtraMessageBox.Show(this, motivo, "Mover",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With several opportunities in the stage, the board cannot tell which one to move, so the
        // choice goes to the prospect's form.
        if (t.OportunidadesEnEstado > 1)
        {
            if (XtraMessageBox.Show(this,
                $"«{t.Nombre}» tiene {t.OportunidadesEnEstado} oportunidades en esa etapa y hay que decir cuál se mueve. ¿Abre su ficha?",
                "Mover", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                CrmUi.AbrirProspecto(this, t.IdProspecto);
            return;
        }

        int? idMotivo = null;
        string? nota = null;
        // A move to a lost stage always asks for a reason. The menu path (preguntar) also opens
        // the dialog, and the stage picked there replaces destino.
        if (etapa.EsPerdida || preguntar)
        {
            var motivos = new List<CrmOpcion>();
            if (!CrmUi.Intentar(this, "Mover", () =>
                motivos = CrmService.Opciones(CrmService.Catalogo.MotivosPerdida)))
                return;
            using var dlg = new FrmCrmMoverEtapa();
            dlg.Preparar("Pasar «" + t.Nombre + "» a otra etapa", _etapas.Values,
                         destino, motivos, true, false);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.IdEtapa is not int d) return;
            destino = d;
            idMotivo = dlg.IdMotivo;
            nota = dlg.Nota;
        }

        // mov is only read when Intentar reports success, so it has been assigned by then.
        EtapaCrm.Movimiento mov = null!;
        if (!CrmUi.Intentar(this, "Mover", () =>
            mov = CrmService.MoverOportunidad(idOp, destino, idMotivo, nota,
                                              CrmContexto.Actual())))
            return;
        // A won close still needs the prospect turned into a customer, which is done from its
        // form.
        if (mov.Resultado == Resultado.FaltaCliente)
        {
            if (XtraMessageBox.Show(this, mov.Motivo + "\n\n¿Abre su ficha para convertirlo en cliente?",
                "Ganar la venta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                CrmUi.AbrirProspecto(this, t.IdProspecto);
        }
        else if (!mov.Procede)
            XtraMessageBox.Show(this, mov.Motivo, "Mover", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Mover sin arrastrar, para quien no lo alcanza: la tarjeta
    /// elegida salta a la etapa que se diga.</summary>
    private void barBtnMover_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (IdProspectoEnfocado() is not int id || !_tarjetas.TryGetValue(id, out var t))
        {
            XtraMessageBox.Show(this, "Elija primero la tarjeta que quiere mover.",
                "Mover", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Without an opportunity there is no reason to ask for, so the dialog asks only for
            // the stage.
            if (t.IdOportunidadRepresentante is not int _)
            {
                using var dlg = new FrmCrmMoverEtapa();
                dlg.Preparar("Etapa de «" + t.Nombre + "»", _etapas.Values,
                             t.IdEtapa, [], false, true);
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.IdEtapa is int d)
                    Mover(t, d, preguntar: false);
                return;
            }
            // The current stage is passed only as the starting choice. The dialog in Mover picks
            // the real destination.
            Mover(t, t.IdEtapa ?? 0, preguntar: true);
        }
        finally { Consultar(); }
    }

    private void AbrirFicha(int? idProspecto)
    {
        // The board reloads only when AbrirProspecto returns true.
        if (idProspecto is int id && CrmUi.AbrirProspecto(this, id))
            Consultar();
    }

    private void tileView1_ItemDoubleClick(object sender, TileViewItemClickEventArgs e) =>
        AbrirFicha(IdProspectoDe(e.Item.RowHandle));

    private void barBtnAbrir_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (IdProspectoEnfocado() is int id) AbrirFicha(id);
        else XtraMessageBox.Show(this, "Elija primero la tarjeta del prospecto.",
            "Abrir ficha", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void barBtnNuevo_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (CrmUi.AbrirProspecto(this)) Consultar();
    }

    /// <summary>El botón del pie de la columna crea el prospecto en esa
    /// etapa: tarjetas y columna siguen a los datos.</summary>
    private void tileView1_GroupFooterButtonClick(object sender,
        GroupFooterButtonClickEventArgs e)
    {
        // A non-positive group value becomes a null stage.
        int? etapa = e.GroupValue is int g && g > 0 ? g : null;
        if (CrmUi.AbrirProspecto(this, etapa: etapa))
            Consultar();
    }

    private void barBtnActualizar_ItemClick(object sender, ItemClickEventArgs e) => Consultar();
    private void barBtnCerrar_ItemClick(object sender, ItemClickEventArgs e) => Close();

    // ------------------------------------------------------------------
    // Filtros, recálculo y atajos
    // ------------------------------------------------------------------

    private void ProgramarConsulta()
    {
        // Restarting the timer debounces typing. A query runs 400 ms after the last change.
        if (!_listo) return;
        timerBuscar.Stop(); timerBuscar.Start();
    }

    private void timerBuscar_Tick(object sender, EventArgs e) => Consultar();
    private void txtBuscar_EditValueChanged(object sender, EventArgs e) => ProgramarConsulta();
    private void lueFiltro_EditValueChanged(object sender, EventArgs e) => ProgramarConsulta();

    private void txtBuscar_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // Enter in the search box queries at once instead of waiting for the timer.
        e.SuppressKeyPress = true;
        Consultar();
    }

    private void lueFiltro_ButtonClick(object sender, ButtonPressedEventArgs e)
    {
        if (e.Button.Kind != ButtonPredefines.Delete) return;
        // Clearing the value raises EditValueChanged, which schedules a new query.
        if (sender is LookUpEdit lue) lue.EditValue = null;
    }
}
