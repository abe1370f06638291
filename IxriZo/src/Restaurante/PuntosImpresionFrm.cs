/*
 * Shows the catalog of print points in a read-only grid and opens the dialogs that edit points and
 * their routing; whenever one of those dialogs returns OK, Cargar reloads the list. Cargar first
 * checks which optional columns and tables the database has, then builds a query that leaves out
 * whatever is missing, fills the shared _dt, and adds for each point the cajas whose cuenta it
 * prints. Edit, deactivate, assign categories and test all read the focused grid row, so they rely
 * on Cargar keeping the IdPuntoImpresion and Nombre columns. The test print sends ESC/POS text as
 * RAW and can fall back to plain GDI printing.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using Dapper;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Catálogo de puntos de impresión: cada uno dice a qué impresora se
/// manda la comanda, qué categorías le tocan y si se imprime al enviar.
/// </summary>
public sealed partial class PuntosImpresionFrm : XtraForm
{
    public PuntosImpresionFrm()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it styles the buttons and label that
        // InitializeComponent creates; the footer text it sets is provisional until Cargar knows
        // whether the blank-lines column exists.
        ConfigurarUi();
    }

    // Colores por intención, no decorativos: relleno = Nuevo,
    // destructivo = Desactivar; el resto, neutros. El aviso de abajo se
    // pinta como nota.
    private void ConfigurarUi()
    {
        Diseno.Boton(btnNuevo,          EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnEditar,         EstiloBoton.Neutro);
        Diseno.Boton(btnDesactivar,     EstiloBoton.Destructivo);
        Diseno.Boton(btnCategorias,     EstiloBoton.Neutro);
        Diseno.Boton(btnForzados,       EstiloBoton.Neutro);
        Diseno.Boton(btnCuenta,         EstiloBoton.Neutro);
        Diseno.Boton(btnCategoriasCajas, EstiloBoton.Neutro);
        Diseno.Boton(btnCopiarCaja,     EstiloBoton.Neutro);
        Diseno.Boton(btnProbar,         EstiloBoton.Neutro);
        Diseno.Boton(btnCerrar,         EstiloBoton.Neutro);
        Diseno.Rotulo(lblPie, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        lblPie.Text = TextoPie(hayRenglones: true); // Cargar() recalcula
    }

    /// <summary>
    /// The first load happens here and not in the constructor, so the data is read only when the
    /// form is actually shown.
    /// </summary>
    private void PuntosImpresionFrm_Load(object sender, EventArgs e) => Cargar();

    /// <summary>
    /// Línea al pie. En una base de antes de V731 no existe la columna de
    /// renglones en blanco, y la nota avisa que falta la actualización.
    /// </summary>
    internal static string TextoPie(bool hayRenglones) =>
        "Cada punto es una estación con su impresora de Windows. «Asignar categorías» dice qué se " +
        "imprime en el punto elegido y «Categorías por caja» enseña todas las categorías contra " +
        "todas las cajas; «Artículos forzados» manda un artículo a un punto aunque su categoría " +
        "diga otra cosa; «Cuenta del cliente» dice por qué punto sale la cuenta de cada caja, y " +
        "«Copiar de una caja a otra» deja una caja igual que otra." +
        (hayRenglones
            ? string.Empty
            : " Esta base todavía no tiene los renglones en blanco arriba (actualización V731), " +
              "así que el papel de esta estación sale sin espacio arriba. Se agregan solos al entrar " +
              "a IxriZo con esta versión, o con «Verificar/Reparar tablas» " +
              "(Administración POS → cintilla Configuración).");

    /// <summary>
    /// La columna «Renglones en blanco» sólo existe desde la V731; en bases
    /// anteriores se omite de la consulta para que la lista se cargue.
    /// </summary>
    internal static string ColumnaRenglones(bool hayRenglones) =>
        hayRenglones ? "pi.RenglonesEnBlanco AS [Renglones en blanco], " : string.Empty;

    /// <summary>
    /// A null id is what separates creating a point from editing one; the grid reloads only if the
    /// editor returns OK.
    /// </summary>
    private void btnNuevo_Click(object sender, EventArgs e) => Editar(null);

    private void btnEditar_Click(object sender, EventArgs e) => EditarSel();

    private void btnDesactivar_Click(object sender, EventArgs e) => Desactivar();

    private void btnCategorias_Click(object sender, EventArgs e) => AsignarCategorias();

    private void btnProbar_Click(object sender, EventArgs e) => Probar();

    private void btnCerrar_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// Double-click does the same as Editar, so both paths share the focused-row check in
    /// EditarSel.
    /// </summary>
    private void viewPuntos_DoubleClick(object? sender, EventArgs e) => EditarSel();

    private void btnForzados_Click(object sender, EventArgs e)
    {
        using var f = new FrmPuntoForzadoArticulos();
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    private void btnCuenta_Click(object sender, EventArgs e)
    {
        using var f = new FrmPuntoCuentaCajas();
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    private void btnCategoriasCajas_Click(object sender, EventArgs e)
    {
        using var f = new FrmPuntoCategoriasCajas();
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    private void btnCopiarCaja_Click(object sender, EventArgs e)
    {
        using var f = new FrmPuntoCopiarCaja(PartesRuteo.Cuenta);
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    // ---------------------------------------------------------------- data
    private readonly DataTable _dt = new();

    /// <summary>
    /// Rebuilds _dt from scratch on every call, so each dialog and the deactivation just call it
    /// again to refresh. Each of the four schema flags only picks a fragment of the SQL text, and a
    /// missing object becomes a constant 0 column, so the grid keeps the same columns apart from
    /// the blank-lines one.
    /// </summary>
    private void Cargar()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Cargar");

            // Las columnas IdCaja / IdPuntoImpresion / RenglonesEnBlanco y la tabla
            // por caja pueden no existir si el delta aún no se aplicó; se comprueban
            // para que esta pantalla no falle en bases viejas.
            bool ct, fct, tab, hayRenglones;
            // One round trip returns all four flags; each is 1 when COL_LENGTH or OBJECT_ID finds
            // the column or table.
            using (var cmdChk = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.PuntosImpresionCategorias','IdCaja') IS NULL THEN 0 ELSE 1 END," +
                "       CASE WHEN COL_LENGTH('dbo.Articulos','IdPuntoImpresion') IS NULL THEN 0 ELSE 1 END," +
                "       CASE WHEN OBJECT_ID('dbo.ArticulosPuntoImpresionCaja','U') IS NULL THEN 0 ELSE 1 END," +
                "       CASE WHEN COL_LENGTH('dbo.PuntosImpresion','RenglonesEnBlanco') IS NULL THEN 0 ELSE 1 END;", cn))
            using (var r = cmdChk.ExecuteReader())
            {
                // A SELECT with no FROM always returns exactly one row, so the result of Read is
                // not checked.
                r.Read();
                ct   = r.GetInt32(0) == 1;
                fct  = r.GetInt32(1) == 1;
                tab  = r.GetInt32(2) == 1;
                hayRenglones = r.GetInt32(3) == 1;
            }
            string colRenglones = ColumnaRenglones(hayRenglones);
            lblPie.Text = TextoPie(hayRenglones);

            // With the IdCaja column, a point that has 5 general assignments and 2 per-caja ones
            // shows Categorias 5 and Por caja 2; without the column, all of its rows count under
            // Categorias and Por caja is 0.
            string wherePu = ct ? "AND pic.IdCaja IS NULL" : "";
            string cntCajas = ct
                ? "(SELECT COUNT(*) FROM dbo.PuntosImpresionCategorias pic" +
                  " WHERE pic.IdPuntoImpresion = pi.IdPuntoImpresion AND pic.IdCaja IS NOT NULL)"
                : "0";
            string cntForzados = fct
                ? "(SELECT COUNT(*) FROM dbo.Articulos a WHERE a.IdPuntoImpresion = pi.IdPuntoImpresion)"
                : "0";
            // Sólo los forzados por caja; los generales van en la columna anterior.
            string cntForzadosCaja = tab
                ? "(SELECT COUNT(*) FROM dbo.ArticulosPuntoImpresionCaja x WHERE x.IdPuntoImpresion = pi.IdPuntoImpresion)"
                : "0";

            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                $@"
                    SELECT pi.IdPuntoImpresion, pi.Nombre, pi.Impresora,
                           pi.Ancho, pi.Copias, {colRenglones}pi.ImprimirAlEnviar, pi.Activo,
                           (SELECT COUNT(*) FROM dbo.PuntosImpresionCategorias pic
                            WHERE pic.IdPuntoImpresion = pi.IdPuntoImpresion {wherePu}) AS Categorias,
                           {cntCajas} AS [Por caja],
                           {cntForzados} AS [Artículos forzados],
                           {cntForzadosCaja} AS [Forzados por caja],
                           CAST(N'' AS NVARCHAR(400)) AS [Imprime la cuenta de]
                    FROM   dbo.PuntosImpresion pi
                    ORDER BY pi.Nombre", cn);

            // Columns are cleared as well as rows because the blank-lines column can come and go
            // between loads, and Fill would otherwise merge into the old schema.
            _dt.Clear();
            _dt.Columns.Clear();
            new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(_dt);

            // Por cada punto, las cajas cuya cuenta imprime. El nombre sale del
            // catálogo de cajas; si la caja no está, queda «Caja N».
            var ruteo = RuteoImpresionRepo.Cargar(cn);
            // Inactive cajas are included so that a routing rule pointing at a deactivated caja
            // still shows its name; the out value is discarded.
            var cajas = CatalogoCajas.Listar(cn, null, soloActivas: false, out _);
            foreach (DataRow fila in _dt.Rows)
            {
                int id = Convert.ToInt32(fila["IdPuntoImpresion"]);
                // Each routing entry with a caja becomes that caja's name, or «Caja N» if it is
                // not in the catalog, and an entry with no caja becomes «todas las cajas». For
                // example, entries for caja 3 (named Barra), caja 7 (not cataloged) and null give
                // «Barra, Caja 7, todas las cajas».
                var nombres = ruteo.Cuenta
                    .Where(a => a.IdPuntoImpresion == id)
                    .Select(a => a.IdCaja is int idCaja
                        ? cajas.FirstOrDefault(x => x.IdCaja == idCaja)?.Nombre ?? $"Caja {idCaja}"
                        : "todas las cajas")
                    .ToList();
                fila["Imprime la cuenta de"] = string.Join(", ", nombres);
            }
            // Marks the rows as unchanged after the cuenta text is written into them, so the table
            // holds no pending edits.
            _dt.AcceptChanges();
            gridPuntos.DataSource = _dt;
            // PopulateColumns recreates the grid columns from _dt, so hiding the id and renaming
            // the caption below have to be repeated after every load.
            viewPuntos.PopulateColumns();

            var c = viewPuntos.Columns["IdPuntoImpresion"]; if (c != null) c.Visible = false;
            var cia = viewPuntos.Columns["ImprimirAlEnviar"]; if (cia != null) cia.Caption = "Imprime al enviar";
        }
        catch (Exception ex)
        {
            // Any failure in the schema probe, the query or the routing load ends up here and is
            // only shown; nothing is rethrown.
            XtraMessageBox.Show(this, ex.Message, "Error");
        }
    }

    private void EditarSel()
    {
        // A negative handle means no data row is focused, and the method returns without a
        // message.
        int h = viewPuntos.FocusedRowHandle;
        if (h < 0) return;
        Editar(Convert.ToInt32(viewPuntos.GetRowCellValue(h, "IdPuntoImpresion")));
    }

    private void Editar(int? id)
    {
        using var f = new FrmEditarPuntoImpresion(id);
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    // Se desactiva en vez de borrar: las categorías, forzados y cuentas que
    // apuntan al punto se conservan y vuelven al reactivarlo.
    private void Desactivar()
    {
        int h = viewPuntos.FocusedRowHandle;
        if (h < 0) return;
        int id = Convert.ToInt32(viewPuntos.GetRowCellValue(h, "IdPuntoImpresion"));
        string nombre = viewPuntos.GetRowCellValue(h, "Nombre")?.ToString() ?? "";

        // The default button is the second one (No), so pressing Enter does not deactivate. The
        // point is only marked with Activo=0, which is why the message can promise that everything
        // comes back.
        if (XtraMessageBox.Show(this,
                "¿Desactivar el punto «" + nombre + "»?\n\n" +
                "Sus categorías, los artículos forzados a él y la cuenta que imprima dejan de salir por aquí: " +
                "caen a la regla siguiente (la general, su categoría o la impresora de tickets de la caja). " +
                "Nada se borra: al reactivarlo vuelve a recibir todo.",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        try
        {
            using var cn = SqlConnectionFactory.OpenNew("Desactivar");
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "UPDATE dbo.PuntosImpresion SET Activo=0 WHERE IdPuntoImpresion=@id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // Deactivation changes which point receives prints, so the routing repository's cache
            // is cleared before the list is reloaded.
            RuteoImpresionRepo.InvalidarCache();
            Cargar();
        }
        catch (Exception ex) { XtraMessageBox.Show(this, ex.Message, "Error"); }
    }

    private void AsignarCategorias()
    {
        int h = viewPuntos.FocusedRowHandle;
        // Unlike EditarSel, this one tells the user when no row is selected.
        if (h < 0) { XtraMessageBox.Show(this, "Seleccione un punto."); return; }
        int id = Convert.ToInt32(viewPuntos.GetRowCellValue(h, "IdPuntoImpresion"));
        string nombre = viewPuntos.GetRowCellValue(h, "Nombre")?.ToString() ?? "";
        using var f = new FrmAsignarCategoriasAlPunto(id, nombre);
        if (f.ShowDialog(this) == DialogResult.OK) Cargar();
    }

    // ----------------------------------- prueba de impresión
    internal static string TextoPrueba(string nombre, int renglonesEnBlanco)
        => "\x1B" + "@"
           + new string('\n', PapelCocina.RenglonesEnBlanco(renglonesEnBlanco))
           + (nombre ?? string.Empty).ToUpper() + "\n"
           + "\x1D" + "!" + "\x00" + "Prueba de impresion\n"
           + "ZALTANEX Restaurante\n\n\n"
           + "\x1D" + "V" + "\x01";

    private void Probar()
    {
        int h = viewPuntos.FocusedRowHandle;
        if (h < 0) { XtraMessageBox.Show(this, "Seleccione un punto."); return; }

        string impresora = viewPuntos.GetRowCellValue(h, "Impresora")?.ToString() ?? "";
        string nombre = viewPuntos.GetRowCellValue(h, "Nombre")?.ToString() ?? "";
        object rv = viewPuntos.GetRowCellValue(h, "Renglones en blanco");
        // Null or DBNull in the blank-lines cell counts as 0 blank lines.
        int renglones = rv == null || rv == DBNull.Value ? 0 : Convert.ToInt32(rv);

        // This check comes before the lookup so that an empty name gets its own message and not
        // the «does not exist» list.
        if (string.IsNullOrWhiteSpace(impresora))
        {
            XtraMessageBox.Show(
                "Este punto no tiene impresora configurada.\n" +
                "Edítelo y seleccione una impresora.",
                "Prueba", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The name is checked against the printers on this machine; the message asks for an exact
        // match, and the list of available printers is included so the user can pick the right
        // one.
        if (!RawPrinterHelper.ImpresoraExiste(impresora))
        {
            var disp = RawPrinterHelper.ListarImpresoras();
            // The separator adds the bullet only between names, which is why the message itself
            // writes the bullet before the first one.
            string lista = disp.Count > 0 ? string.Join("\n  · ", disp) : "(no se detectaron impresoras)";
            XtraMessageBox.Show(
                $"La impresora '{impresora}' NO existe en este equipo.\n\n" +
                $"Impresoras disponibles:\n  · {lista}\n\n" +
                "Edite el punto y seleccione una de la lista (el nombre debe coincidir EXACTAMENTE).",
                "Impresora no encontrada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // TextoPrueba starts with ESC @ to reset the printer, feeds the requested blank lines as
        // passed through PapelCocina.RenglonesEnBlanco, prints the point name in upper case, and
        // ends with GS V, the ESC/POS cut command.
        string txt = TextoPrueba(nombre, renglones);

        // On failure the out parameter carries the error text, which is shown in the fallback
        // question below.
        if (RawPrinterHelper.SendStringToPrinter(impresora, txt, "Prueba " + nombre, out string raw))
        {
            XtraMessageBox.Show("✓ Enviado a '" + impresora + "' (RAW/ESC-POS).",
                "Prueba", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (XtraMessageBox.Show(
                $"Falló el envío RAW a '{impresora}':\n{raw}\n\n" +
                "¿Intentar con impresión normal (GDI, texto plano)?\n" +
                "Útil si NO es una impresora térmica ESC/POS.",
                "Prueba", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            // The fallback prints the same text, control bytes included, through GDI, and
            // whichever way it ends the result is reported to the user.
            bool okG = RawPrinterHelper.ImprimirTextoGdi(impresora, txt, out string gdi, 0);
            XtraMessageBox.Show(
                okG ? "✓ Enviado a '" + impresora + "' (GDI/texto plano)." : "También falló por GDI:\n" + gdi,
                "Prueba", MessageBoxButtons.OK, okG ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
    }
}
