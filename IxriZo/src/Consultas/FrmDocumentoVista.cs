using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;

using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Consulta de un movimiento guardado desde un botón de la bandeja: el encabezado y
    /// sus partidas, en el mismo orden con el que se elaboró y sin cruzar ninguna otra
    /// tabla de movimientos.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// La fuente ES la tabla de encabezado, a la que se le pega su tabla de partidas por
    /// la llave. El encabezado se muestra en dos pares de columnas: los datos a la
    /// izquierda y los importes a la derecha.
    /// </para>
    /// <para>
    /// Si el armado enriquecido del encabezado falla, se muestra el registro crudo de la
    /// tabla, para que un documento viejo o una base sin un campo no le cueste al usuario
    /// ver su movimiento.
    /// </para>
    /// </remarks>
    public sealed class FrmDocumentoVista : XtraForm
    {
        /// <summary>Prefijo de las columnas del encabezado en el armado enriquecido.</summary>
        private const string PrefijoDoc = "D";

        /// <summary>
        /// Ordinal keys, so the destination must match in exact case. Table and column names
        /// concatenated into SQL below come only from these entries. Entries without TablaDetalle
        /// show no line items, except movimientos_inventario. Cotizacion and Pedido have no
        /// OrdenDetalle, so their lines get no ORDER BY.
        /// </summary>
        private static readonly Dictionary<string, Definicion> _catalogo =
            new Dictionary<string, Definicion>(StringComparer.Ordinal)
            {
                ["Venta"] = new Definicion
                {
                    TablaEncabezado = "Ventas", ColLlave = "IdVenta",
                    TablaDetalle = "DetalleVentas", ColDetalleLlave = "IdVenta", OrdenDetalle = "Linea"
                },
                ["Compra"] = new Definicion
                {
                    TablaEncabezado = "Compras", ColLlave = "IdCompra",
                    TablaDetalle = "DetalleCompras", ColDetalleLlave = "IdCompra", OrdenDetalle = "Linea"
                },
                ["Cotizacion"] = new Definicion
                {
                    TablaEncabezado = "Cotizaciones", ColLlave = "IdCotizacion",
                    TablaDetalle = "CotizacionesDetalle", ColDetalleLlave = "IdCotizacion"
                },
                ["Pedido"] = new Definicion
                {
                    TablaEncabezado = "Pedidos", ColLlave = "IdPedido",
                    TablaDetalle = "PedidosDetalle", ColDetalleLlave = "IdPedido"
                },
                ["MovimientoInventario"] = new Definicion
                {
                    TablaEncabezado = "movimientos_inventario", ColLlave = "id"
                },
                ["MovimientoCaja"] = new Definicion
                {
                    TablaEncabezado = "MovimientosCaja", ColLlave = "IdMovimientoCaja"
                },
                ["Gasto"] = new Definicion
                {
                    TablaEncabezado = "Gastos", ColLlave = "IdGasto"
                }
            };

        private readonly string _destino;
        private readonly int _id;

        private IContainer components;
        private SplitContainerControl splitDocumento;
        private DevExpress.XtraGrid.GridControl gcEncabezado;
        private GridView gvEncabezado;
        private DevExpress.XtraGrid.GridControl gcDetalle;
        private GridView gvDetalle;
        private LabelControl lblAviso;
        private PanelControl pnlPie;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnCerrar;

        private sealed class Definicion
        {
            public string TablaEncabezado = string.Empty;
            public string ColLlave = string.Empty;
            public string TablaDetalle = string.Empty;
            public string ColDetalleLlave = string.Empty;
            public string OrdenDetalle = string.Empty;
        }

        /// <summary>
        /// True si el control sabe abrir este destino: tiene consulta y presentación definidas.
        /// </summary>
        public static bool Conoce(string destino)
        {
            // Cargar repeats both checks, so opening an unknown destination shows a message rather
            // than failing.
            return !string.IsNullOrEmpty(destino)
                && _catalogo.ContainsKey(destino)
                && PresentacionDocumento.Perfil(destino) != null;
        }

        public FrmDocumentoVista(string destino, int id)
        {
            InitializeComponent();
            // A null destination becomes empty so that the catalog lookup in Cargar does not throw
            // on a null key and falls through to the "no query defined" message.
            _destino = destino ?? string.Empty;
            _id = id;
            ConfigurarUi();
        }

        // -- UI ---------------------------------------------------------------

        private void ConfigurarUi()
        {
            // At construction no document has been read yet, so folio and counterparty are null.
            // Cargar replaces the title once the header is known.
            Text = PresentacionDocumento.TituloVentana(PresentacionDocumento.Perfil(_destino), null, null, _id);

            lblAviso.Appearance.ForeColor = ColorSemantico.Malo;
            lblAviso.Appearance.Options.UseForeColor = true;

            GridAccionesHelper.DobleClicPropio(gvEncabezado);
            GridAccionesHelper.DobleClicPropio(gvDetalle);
        }

        private void FrmDocumentoVista_Load(object sender, EventArgs e)
        {
            Cargar();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Avisar(string texto)
        {
            lblAviso.Text = texto;
            lblAviso.Visible = texto.Length > 0;
        }

        // -- carga ------------------------------------------------------------

        private void Cargar()
        {
            Definicion def;
            // On a miss, TryGetValue leaves def null, which the check below handles.
            _catalogo.TryGetValue(_destino, out def);

            PerfilDocumento perfil = PresentacionDocumento.Perfil(_destino);
            if (def == null || perfil == null)
            {
                Avisar("No hay una consulta definida para «" + _destino + "».");
                return;
            }

            try
            {
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("Cargar"))
                {
                    // The table is checked first so that a database without it gets an explanatory
                    // message instead of a SQL exception.
                    if (!TablaExiste(cnn, def.TablaEncabezado))
                    {
                        Avisar("Esta base no tiene la tabla «" + def.TablaEncabezado
                            + "»: el documento no se puede consultar aquí.");
                        return;
                    }

                    DataTable encabezado = Consultar(cnn,
                        "SELECT * FROM [dbo].[" + def.TablaEncabezado + "] WHERE [" + def.ColLlave + "] = @Id",
                        _id);
                    // No row means the id no longer exists. Nothing below runs on an empty table.
                    if (encabezado.Rows.Count == 0)
                    {
                        Avisar("Ese documento ya no está en la base (pudo depurarse).");
                        return;
                    }
                    DataRow fila = encabezado.Rows[0];

                    // El costo se ve si es propio del documento o si el usuario tiene permiso.
                    bool verCostos = perfil.CostoEsDelDocumento || CostosVisibles.Permitido();
                    List<KeyValuePair<string, object>> valores = EncabezadoTraducido(cnn, def, fila);
                    // The payment method must be put in place before
                    // PresentacionDocumento.Encabezado runs, so the profile sees the built text
                    // instead of the catalog id or name.
                    if (_destino == "Compra")
                    {
                        FormaDePagoDeLaCompra(cnn, valores);
                    }
                    IReadOnlyList<RenglonEncabezado> filas = PresentacionDocumento.Encabezado(perfil, valores, verCostos);
                    int renglones = PintarEncabezado(filas);

                    // The folio comes from the rendered rows, so it reaches the title only when
                    // the profile shows a field named "Folio".
                    string folio = filas.FirstOrDefault(r => r.Campo == "Folio")?.Valor;
                    // Takes the first non-empty value in ColContraparte order. A missing key
                    // yields a default pair with a null Value, which is skipped like an empty one.
                    string contraparte = perfil.ColContraparte
                        .Select(c => valores.FirstOrDefault(kv => kv.Key.Equals(c, StringComparison.OrdinalIgnoreCase)).Value)
                        .Select(v => v == null || v == DBNull.Value ? null : Convert.ToString(v)?.Trim())
                        .FirstOrDefault(v => !string.IsNullOrEmpty(v));
                    Text = PresentacionDocumento.TituloVentana(perfil, folio, contraparte, _id);

                    // Null means this destination has no detail table, or the table is missing.
                    // The header then takes the whole form, and AjustarDivision is not called.
                    DataTable partidas = Partidas(cnn, def, fila);
                    if (partidas == null)
                    {
                        gcDetalle.DataSource = null;
                        splitDocumento.PanelVisibility = SplitPanelVisibility.Panel1;
                        return;
                    }

                    PintarPartidas(perfil, partidas, verCostos);
                    AjustarDivision(renglones);
                }
            }
            catch (Exception ex)
            {
                // The user sees a generic message. The exception text goes only to the log and the
                // UI error register.
                Avisar("No se pudo consultar el documento. El detalle quedó en la bitácora para soporte.");
                AppLogger.Debug($"[FrmDocumentoVista] {_destino}/{_id}: {ex}");
                Diagnostico.ErroresUi.Registrar("FrmDocumentoVista.Cargar", ex);
            }
        }

        /// <summary>
        /// Los valores del ENCABEZADO, traducidos con el armado enriquecido de la tabla
        /// (<c>DetalleEnriquecidoSql.Armar</c>, tolerante a columnas faltantes). Si el armado
        /// no trae nada o falla, se usa el registro crudo. El nombre de la caja se toma del
        /// catálogo de cajas a partir de su id.
        /// </summary>
        private List<KeyValuePair<string, object>> EncabezadoTraducido(SqlConnection cnn, Definicion def, DataRow crudo)
        {
            var valores = new List<KeyValuePair<string, object>>();
            try
            {
                DetalleEnriquecidoSql.Armado armado = DetalleEnriquecidoSql.Armar(cnn,
                    new[] { new DetalleEnriquecidoSql.Bloque { Tabla = def.TablaEncabezado, Alias = "d", Prefijo = PrefijoDoc } },
                    respaldoPorNombre: true);
                // Zero columns from the rich build, or an empty result, leaves valores empty, and
                // the raw row is used further down.
                if (armado.Columnas.Count > 0)
                {
                    string sql = "SELECT " + string.Join(", ", armado.Columnas)
                               + " FROM [dbo].[" + def.TablaEncabezado + "] d" + armado.JoinsCatalogo
                               + " WHERE d.[" + def.ColLlave + "] = @Id";
                    DataTable dt = Consultar(cnn, sql, _id);
                    if (dt.Rows.Count > 0)
                    {
                        // The prefix is stripped so the keys match the raw column names that the
                        // profile and the payment-method step look up.
                        QuitarPrefijos(dt, PrefijoDoc);
                        foreach (DataColumn dc in dt.Columns)
                        {
                            valores.Add(new KeyValuePair<string, object>(dc.ColumnName, dt.Rows[0][dc]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Sin el armado, el crudo trae lo mismo y el usuario no pierde su documento.
                AppLogger.Debug($"[FrmDocumentoVista] traducir encabezado {_destino}/{_id}: {ex.Message}");
            }
            // This also covers the case where the rich query threw part way through, because
            // valores is still empty then.
            if (valores.Count == 0)
            {
                // Respaldo total: el encabezado tal cual.
                foreach (DataColumn col in crudo.Table.Columns)
                {
                    valores.Add(new KeyValuePair<string, object>(col.ColumnName, crudo[col]));
                }
            }

            // Caja: el catálogo la da resuelta por su id (la tabla no guarda el nombre).
            foreach (string cajaIdCol in new[] { "IdCaja", "id_caja" })
            {
                // Both spellings are tried. A table carrying both would get both a "Caja" and a
                // "caja" entry.
                if (!crudo.Table.Columns.Contains(cajaIdCol) || crudo[cajaIdCol] == DBNull.Value)
                {
                    continue;
                }
                int idCaja;
                if (!int.TryParse(Convert.ToString(crudo[cajaIdCol]), out idCaja) || idCaja <= 0)
                {
                    continue;
                }
                string nombreCaja = IxriZo.Cajas.CatalogoCajas.NombreDe(idCaja);
                if (string.IsNullOrWhiteSpace(nombreCaja))
                {
                    continue;
                }
                // El nombre se muestra tal cual lo da el catálogo.
                string claveCaja = cajaIdCol == "id_caja" ? "caja" : "Caja";
                // Removing first keeps a single entry even when the rich build already produced a
                // caja column.
                valores.RemoveAll(kv => kv.Key.Equals(claveCaja, StringComparison.OrdinalIgnoreCase));
                valores.Add(new KeyValuePair<string, object>(claveCaja, nombreCaja));
            }

            return valores;
        }

        /// <summary>
        /// Le pone a la compra su <c>FormaPago</c> construida: sus forma(s) de pago con su
        /// importe, leídas con FormaPagoCompraService.Leer.
        /// </summary>
        private void FormaDePagoDeLaCompra(SqlConnection cnn, List<KeyValuePair<string, object>> encabezado)
        {
            string texto;
            try
            {
                FormaPagoCompraResultado forma = FormaPagoCompraService.Leer(cnn, _id);
                // Sin resultado, el encabezado se queda como estaba.
                if (forma == null)
                {
                    return;
                }
                // Un renglón suelto usa el resumen; con más de uno, cada forma con su importe,
                // unidas por un punto medio.
                CultureInfo moneda = CultureInfo.GetCultureInfo("es-MX");
                // With two rows the text looks like "Efectivo $1,200.50 · Tarjeta $300.00": es-MX
                // N2 gives a comma thousands separator and two decimals. With zero rows or one,
                // Resumen is used as is.
                texto = forma.Renglones.Count <= 1
                    ? forma.Resumen
                    : string.Join(" · ", forma.Renglones.Select(r =>
                        r.Texto + " $" + r.Importe.ToString("N2", moneda)));
            }
            catch (Exception ex)
            {
                // No tirar la consulta: se ve el documento aunque esta lectura falle.
                AppLogger.Debug($"[FrmDocumentoVista] forma de pago de la compra {_id}: {ex.Message}");
                // On failure the error text still replaces any FormaPago or IdFormaPago values, so
                // a stale id is never shown.
                texto = "No se pudo leer (ver bitácora)";
            }

            // Se reemplaza lo que hubiera venido del catálogo (id_forma_pago o su nombre).
            encabezado.RemoveAll(kv =>
                kv.Key.Equals("FormaPago", StringComparison.OrdinalIgnoreCase) ||
                kv.Key.Equals("IdFormaPago", StringComparison.OrdinalIgnoreCase));
            encabezado.Add(new KeyValuePair<string, object>("FormaPago", texto));
        }

        private int PintarEncabezado(IReadOnlyList<RenglonEncabezado> renglones)
        {
            // Los datos van a la izquierda y los importes a la derecha.
            List<RenglonEncabezado> izquierda = renglones.Where(r => !r.EsImporte).ToList();
            List<RenglonEncabezado> derecha = renglones.Where(r => r.EsImporte).ToList();

            var dt = new DataTable();
            dt.Columns.Add("Campo", typeof(string));
            dt.Columns.Add("Valor", typeof(string));
            dt.Columns.Add("CampoImporte", typeof(string));
            dt.Columns.Add("Importe", typeof(string));
            // Both sides share rows. For example, 7 data fields and 3 amounts give 7 rows, with
            // the right pair blank from the fourth row on.
            int filas = Math.Max(izquierda.Count, derecha.Count);
            for (int i = 0; i < filas; i++)
            {
                dt.Rows.Add(
                    i < izquierda.Count ? izquierda[i].Campo : string.Empty,
                    i < izquierda.Count ? izquierda[i].Valor : string.Empty,
                    i < derecha.Count ? derecha[i].Campo : string.Empty,
                    i < derecha.Count ? derecha[i].Valor : string.Empty);
            }

            gcEncabezado.DataSource = dt;
            gvEncabezado.PopulateColumns();

            // Ancho fijo para las etiquetas y los importes; el valor se queda con el resto.
            foreach (var a in new[] {
                new { Col = "Campo", Ancho = 170 },
                new { Col = "CampoImporte", Ancho = 150 },
                new { Col = "Importe", Ancho = 150 }
            })
            {
                GridColumn c = gvEncabezado.Columns[a.Col];
                if (c != null)
                {
                    c.OptionsColumn.FixedWidth = true;
                    c.Width = a.Ancho;
                }
            }

            // El importe se alinea a la derecha.
            GridColumn colImporte = gvEncabezado.Columns["Importe"];
            if (colImporte != null)
            {
                colImporte.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                colImporte.AppearanceCell.Options.UseTextOptions = true;
            }

            // Sin renglones a la derecha, la cuadrícula queda sin la segunda pareja: se
            // oculta en vez de mostrar dos columnas en blanco.
            foreach (var nombre in new[] { "CampoImporte", "Importe" })
            {
                if (derecha.Count == 0)
                {
                    GridColumn c = gvEncabezado.Columns[nombre];
                    if (c != null)
                    {
                        c.Visible = false;
                    }
                }
            }

            GridAccionesHelper.AplicarCopia(gvEncabezado);
            // The row count feeds AjustarDivision to size the header panel.
            return filas;
        }

        /// <summary>
        /// Las PARTIDAS, en el orden con el que se guardaron: por el número de renglón cuando
        /// la tabla lo trae, o por id en los movimientos de inventario.
        /// </summary>
        private DataTable Partidas(SqlConnection cnn, Definicion def, DataRow encabezado)
        {
            string tabla, donde;
            string orden = string.Empty;
            var parametros = new List<SqlParameter>();

            if (!string.IsNullOrEmpty(def.TablaDetalle))
            {
                // Los pedidos se leen de la tabla de partidas en la que los guarda PedidosService.
                tabla = _destino == "Pedido" ? Pedidos.PedidosService.ResolverTablaDetalle(cnn) : def.TablaDetalle;
                if (!TablaExiste(cnn, tabla))
                {
                    return null;
                }
                donde = "p.[" + def.ColDetalleLlave + "] = @Id";
                parametros.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = _id });
                // The order column is used only if it exists in this database. Otherwise lines
                // come back in whatever order SQL Server returns.
                if (!string.IsNullOrEmpty(def.OrdenDetalle) && ColumnaExiste(cnn, tabla, def.OrdenDetalle))
                {
                    orden = " ORDER BY p.[" + def.OrdenDetalle + "]";
                }
            }
            else if (def.TablaEncabezado == "movimientos_inventario")
            {
                // Los renglones del mismo documento de origen se atan por id_documento y
                // origen_documento.
                tabla = def.TablaEncabezado;
                // Older tables may lack these columns. A missing column is treated the same as a
                // NULL value.
                object idDoc = encabezado.Table.Columns.Contains("id_documento") ? encabezado["id_documento"] : null;
                object origen = encabezado.Table.Columns.Contains("origen_documento") ? encabezado["origen_documento"] : null;
                if (idDoc != null && idDoc != DBNull.Value)
                {
                    // ISNULL on both sides lets a NULL origin match rows whose origin is NULL or
                    // empty. A plain = would match nothing when the origin is NULL.
                    donde = "p.id_documento = @IdDoc AND ISNULL(p.origen_documento, N'') = ISNULL(@Origen, N'')";
                    parametros.Add(new SqlParameter("@IdDoc", idDoc));
                    // The origin is sent as nvarchar(30), so longer values would be cut before the
                    // comparison.
                    parametros.Add(new SqlParameter("@Origen", SqlDbType.NVarChar, 30) { Value = origen ?? (object)DBNull.Value });
                }
                else
                {
                    // Sin documento: el renglón es la propia fila del inventario.
                    donde = "p.[id] = @Id";
                    parametros.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = _id });
                }
                // Inventory rows are always ordered by id, whether they are grouped by document or
                // read as a single row.
                orden = " ORDER BY p.[id]";
            }
            else
            {
                return null;
            }

            // Una sola lectura de las partidas, con PartidasDocumentoSql.
            return PartidasDocumentoSql.Leer(cnn, null, tabla, donde, parametros, orden.Trim());
        }

        /// <summary>
        /// Pinta las partidas y le pone a cada columna el título, la visibilidad, el orden y
        /// la suma que indica su perfil.
        /// </summary>
        private void PintarPartidas(PerfilDocumento perfil, DataTable dt, bool verCostos)
        {
            IReadOnlyList<ColumnaPartida> columnas = PartidasDocumentoSql.Preparar(dt, perfil, verCostos);
            gvDetalle.BeginUpdate();
            try
            {
                gcDetalle.DataSource = dt;
                gvDetalle.PopulateColumns();

                // Se arma desde el perfil. Una columna vacía en todos los renglones se oculta,
                // y con OcultarSiCero también la que vale cero en todos. La comparación es
                // decimal, no de texto.
                foreach (ColumnaPartida c in columnas.Where(c => !c.Quitar))
                {
                    GridColumn col = gvDetalle.Columns[c.Columna];
                    if (col == null)
                    {
                        continue;
                    }

                    col.Caption = c.Titulo;
                    // Solo estas aparecen en el selector de columnas.
                    col.OptionsColumn.ShowInCustomizationForm = c.EnSelector;

                    // This is false when there are no rows, so an empty item list keeps every
                    // profiled column visible. Values are parsed with the invariant culture, so
                    // "0.00" and "0" both count as zero.
                    bool todaCero = dt.Rows.Count > 0 && dt.Rows.Cast<DataRow>()
                        .All(r => Vacio(r[c.Columna]) || (c.OcultarSiCero
                            && decimal.TryParse(Convert.ToString(r[c.Columna], CultureInfo.InvariantCulture),
                                NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n) && n == 0m));

                    col.Visible = c.Visible && !todaCero;
                    if (col.Visible)
                    {
                        // VisibleIndex is set only on visible columns, because assigning an index
                        // would make a hidden column visible again.
                        col.VisibleIndex = c.Orden;
                    }
                }
            }
            finally
            {
                gvDetalle.EndUpdate();
            }

            // Selector entendible, búsqueda y mejoras de la rejilla.
            GridViewHelper.AplicarTodasMejoras(gvDetalle);

            // Solo se suman las columnas que el perfil marca para sumar; en las demás se
            // conserva únicamente el conteo.
            var sumables = new HashSet<string>(columnas.Where(c => c.SeSuma).Select(c => c.Columna),
                StringComparer.OrdinalIgnoreCase);
            foreach (GridColumn col in gvDetalle.Columns)
            {
                if (sumables.Contains(col.FieldName))
                {
                    continue;
                }
                // Iterating backwards keeps the indexes valid while items are removed. Count
                // summaries stay on every column.
                for (int i = col.Summary.Count - 1; i >= 0; i--)
                {
                    if (col.Summary[i].SummaryType != SummaryItemType.Count)
                    {
                        col.Summary.RemoveAt(i);
                    }
                }
            }
            // Y la fila de totales por grupo, que aquí no agrupa nada.
            gvDetalle.GroupSummary.Clear();
            gvDetalle.OptionsView.ShowGroupPanel = false;
            gvDetalle.OptionsFind.AlwaysVisible = false;
        }

        /// <summary>
        /// El encabezado se acomoda a lo que pide (sus renglones), con un mínimo de 120 px y
        /// un tope del 55% de la altura; las partidas se quedan con todo lo demás.
        /// </summary>
        private void AjustarDivision(int renglones)
        {
            // La altura con la que ya se construyó (los hijos aún no tienen su medida del
            // panel, y sin ella la división se queda en su ancho por defecto).
            int alto = splitDocumento.Height > 0 ? splitDocumento.Height : ClientSize.Height;

            // Worked example: with a 13 px font the row height is max(24, 29) = 29. Seven header
            // rows want 7 * 29 + 34 = 237. At a height of 550 the cap is 302, so the splitter
            // lands at 237. Two rows want 92, which is raised to 120. The 120 floor wins even when
            // 55% of the height is below it.
            int alturaRenglon = Math.Max(24, gcEncabezado.Font.Height + 16);
            int deseado = renglones * alturaRenglon + 34;
            int maximo = alto * 55 / 100; // dejar más terreno a las partidas

            splitDocumento.SplitterPosition = Math.Max(120, Math.Min(deseado, maximo));
        }

        // -- sql de apoyo -----------------------------------------------------

        /// <summary>Vacío como lo dan el SELECT y el catálogo de columnas (PartidasDocumentoSql).</summary>
        private static bool Vacio(object v) => PartidasDocumentoSql.Vacio(v);

        /// <summary>
        /// Quita el prefijo del tramo de este documento de los nombres de columna.
        /// </summary>
        private static void QuitarPrefijos(DataTable dt, string prefijo)
        {
            PartidasDocumentoSql.QuitarPrefijos(dt, prefijo);
        }

        private static DataTable Consultar(SqlConnection cnn, string sql, int id)
        {
            using (var cmd = new SqlCommand(sql, cnn))
            {
                // Every query run through here must use the @Id parameter, because it is always
                // added.
                cmd.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    // Only the dbo schema is checked, which matches the [dbo] used by the queries.
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch
            {
                // Any error is reported as "table missing", so a failed check hides the document
                // or its lines instead of throwing.
                return false;
            }
        }

        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch
            {
                // Any error is reported as "column missing", so the lines load without an ORDER
                // BY.
                return false;
            }
        }

        // -- diseño -----------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            splitDocumento = new SplitContainerControl();
            gcEncabezado = new DevExpress.XtraGrid.GridControl();
            gvEncabezado = new GridView();
            gcDetalle = new DevExpress.XtraGrid.GridControl();
            gvDetalle = new GridView();
            lblAviso = new LabelControl();
            pnlPie = new PanelControl();
            flpAcciones = new FlowLayoutPanel();
            btnCerrar = new SimpleButton();
            ((ISupportInitialize)splitDocumento).BeginInit();
            ((ISupportInitialize)splitDocumento.Panel1).BeginInit();
            splitDocumento.Panel1.SuspendLayout();
            ((ISupportInitialize)splitDocumento.Panel2).BeginInit();
            splitDocumento.Panel2.SuspendLayout();
            splitDocumento.SuspendLayout();
            ((ISupportInitialize)gcEncabezado).BeginInit();
            ((ISupportInitialize)gvEncabezado).BeginInit();
            ((ISupportInitialize)gcDetalle).BeginInit();
            ((ISupportInitialize)gvDetalle).BeginInit();
            ((ISupportInitialize)pnlPie).BeginInit();
            pnlPie.SuspendLayout();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            //
            // splitDocumento
            //
            splitDocumento.Dock = DockStyle.Fill;
            splitDocumento.Horizontal = false;
            splitDocumento.Location = new System.Drawing.Point(0, 26);
            splitDocumento.Name = "splitDocumento";
            splitDocumento.Panel1.Controls.Add(gcEncabezado);
            splitDocumento.Panel1.ShowCaption = true;
            splitDocumento.Panel1.Text = "Documento";
            splitDocumento.Panel2.Controls.Add(gcDetalle);
            splitDocumento.Panel2.ShowCaption = true;
            splitDocumento.Panel2.Text = "Partidas";
            splitDocumento.Size = new System.Drawing.Size(1000, 550);
            splitDocumento.SplitterPosition = 260;
            splitDocumento.TabIndex = 0;
            //
            // gcEncabezado
            //
            gcEncabezado.Dock = DockStyle.Fill;
            gcEncabezado.Location = new System.Drawing.Point(0, 0);
            gcEncabezado.MainView = gvEncabezado;
            gcEncabezado.Name = "gcEncabezado";
            gcEncabezado.Size = new System.Drawing.Size(996, 236);
            gcEncabezado.TabIndex = 0;
            gcEncabezado.ViewCollection.AddRange(new BaseView[] { gvEncabezado });
            //
            // gvEncabezado
            //
            gvEncabezado.GridControl = gcEncabezado;
            gvEncabezado.Name = "gvEncabezado";
            gvEncabezado.OptionsBehavior.Editable = false;
            gvEncabezado.OptionsBehavior.ReadOnly = true;
            gvEncabezado.OptionsCustomization.AllowGroup = false;
            gvEncabezado.OptionsFind.AllowFindPanel = false;
            gvEncabezado.OptionsView.ColumnAutoWidth = true;
            gvEncabezado.OptionsView.ShowColumnHeaders = false;
            gvEncabezado.OptionsView.ShowGroupPanel = false;
            gvEncabezado.OptionsView.ShowIndicator = false;
            gvEncabezado.OptionsView.ShowHorizontalLines = DefaultBoolean.True;
            gvEncabezado.OptionsView.ShowVerticalLines = DefaultBoolean.False;
            //
            // gcDetalle
            //
            gcDetalle.Dock = DockStyle.Fill;
            gcDetalle.Location = new System.Drawing.Point(0, 0);
            gcDetalle.MainView = gvDetalle;
            gcDetalle.Name = "gcDetalle";
            gcDetalle.Size = new System.Drawing.Size(996, 260);
            gcDetalle.TabIndex = 0;
            gcDetalle.ViewCollection.AddRange(new BaseView[] { gvDetalle });
            //
            // gvDetalle
            //
            gvDetalle.GridControl = gcDetalle;
            gvDetalle.Name = "gvDetalle";
            gvDetalle.OptionsBehavior.Editable = false;
            gvDetalle.OptionsBehavior.ReadOnly = true;
            gvDetalle.OptionsView.ShowGroupPanel = false;
            gvDetalle.OptionsView.ShowIndicator = false;
            //
            // lblAviso
            //
            lblAviso.AutoSizeMode = LabelAutoSizeMode.None;
            lblAviso.Dock = DockStyle.Top;
            lblAviso.Location = new System.Drawing.Point(0, 0);
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new Padding(8, 5, 8, 0);
            lblAviso.Size = new System.Drawing.Size(1000, 26);
            lblAviso.TabIndex = 1;
            lblAviso.Visible = false;
            //
            // pnlPie
            //
            pnlPie.Controls.Add(flpAcciones);
            pnlPie.Dock = DockStyle.Bottom;
            pnlPie.Location = new System.Drawing.Point(0, 576);
            pnlPie.Name = "pnlPie";
            pnlPie.Size = new System.Drawing.Size(1000, 44);
            pnlPie.TabIndex = 2;
            //
            // flpAcciones
            //
            flpAcciones.Controls.Add(btnCerrar);
            flpAcciones.Dock = DockStyle.Fill;
            flpAcciones.FlowDirection = FlowDirection.RightToLeft;
            flpAcciones.Location = new System.Drawing.Point(2, 2);
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(4, 4, 4, 0);
            flpAcciones.Size = new System.Drawing.Size(996, 40);
            flpAcciones.TabIndex = 0;
            flpAcciones.WrapContents = false;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 30);
            btnCerrar.TabIndex = 0;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += new EventHandler(btnCerrar_Click);
            //
            // FrmDocumentoVista
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCerrar;
            ClientSize = new System.Drawing.Size(1000, 620);
            Controls.Add(splitDocumento);
            Controls.Add(lblAviso);
            Controls.Add(pnlPie);
            MinimumSize = new System.Drawing.Size(640, 400);
            Name = "FrmDocumentoVista";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Consulta del movimiento";
            Load += new EventHandler(FrmDocumentoVista_Load);
            ((ISupportInitialize)splitDocumento.Panel1).EndInit();
            splitDocumento.Panel1.ResumeLayout(false);
            ((ISupportInitialize)splitDocumento.Panel2).EndInit();
            splitDocumento.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitDocumento).EndInit();
            splitDocumento.ResumeLayout(false);
            ((ISupportInitialize)gcEncabezado).EndInit();
            ((ISupportInitialize)gvEncabezado).EndInit();
            ((ISupportInitialize)gcDetalle).EndInit();
            ((ISupportInitialize)gvDetalle).EndInit();
            ((ISupportInitialize)pnlPie).EndInit();
            pnlPie.ResumeLayout(false);
            flpAcciones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
