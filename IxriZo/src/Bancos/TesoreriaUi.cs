using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Bancos;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Andamiaje COMUN de los catalogos gemelos «Depositos al banco» y «Compras
    /// de saldo»: el grid, la consulta y la cancelacion usan los MISMOS metodos;
    /// lo unico que cambia es el <see cref="DocumentoTesoreria"/>, y de el salen
    /// el permiso y las palabras al usuario («depósito», «compra de saldo»).
    /// </summary>
    internal static class TesoreriaUi
    {
        public const string MotivoEsquema =
            "Esta base todavía no tiene los depósitos al banco ni las compras de saldo: "
            + "falta aplicarle la actualización de la base (V665). Se aplica sola al entrar a "
            + "Administración con esta versión, o con «Verificar/Reparar tablas».";

        /// <summary>
        /// Deposits map to their own permission; every other document kind falls to the
        /// balance-purchase permission.
        /// </summary>
        public static string Permiso(DocumentoTesoreria d) =>
            d == DocumentoTesoreria.DepositoBanco ? "FUNC_BANCOS_DEPOSITO"
                                                  : "FUNC_BANCOS_COMPRA_SALDO";

        /// <summary>
        /// Fixed es-MX culture so amounts read the same on any Windows locale, e.g. 1234.5 shows as
        /// "1,234.50".
        /// </summary>
        public static string Dinero(decimal v) =>
            v.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>
        /// Con el esquema incompleto la ventana se cierra con el aviso de la
        /// reparacion, en vez de leer y que el grid reviente con un mensaje de
        /// «Invalid object name».
        /// </summary>
        public static bool CerrarSinEsquema(Form ventana)
        {
            var sonda = TesoreriaService.SondearEsquema();
            if (sonda.Disponible) return false;
            // The user is told why before the window closes, so it does not look like a crash.
            SondaEsquema.Avisar(ventana, sonda, "TesoreriaUi.Esquema", MotivoEsquema,
                ventana.Text, MessageBoxIcon.Information);
            // Once the handle exists, closing is posted rather than done inline, so it runs after
            // the current event (such as Load) finishes.
            if (ventana.IsHandleCreated) ventana.BeginInvoke(new Action(ventana.Close));
            else ventana.Close();
            return true;
        }

        //  Titulos de la grilla: a sus columnas se les da un nombre de negocio.

        static readonly Dictionary<string, string> Titulos =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Folio"] = "Folio", ["Fecha"] = "Fecha",
                ["CuentaBancaria"] = "Cuenta bancaria", ["Importe"] = "Importe",
                ["Referencia"] = "Referencia", ["Observaciones"] = "Observaciones",
                ["Tienda"] = "Tienda", ["Caja"] = "Caja",
                ["RegistradoPor"] = "Registrado por", ["RegistradoEl"] = "Registrado el",
                ["Estatus"] = "Estatus", ["CanceladoEl"] = "Cancelado el",
                ["CanceladoPor"] = "Cancelado por",
                ["MotivoCancelacion"] = "Motivo de la cancelación",
                ["Poliza"] = "Póliza",
            };

        /// <summary>Lo que ve y con lo que filtra el combo de la cuenta bancaria.</summary>
        public static void ConfigurarLista(GridView vista, LookUpEdit cuenta)
        {
            GridViewHelper.AplicarTodasMejoras(vista);

            cuenta.Properties.DisplayMember = "Etiqueta";
            cuenta.Properties.ValueMember = "IdCuentaBancaria";
            cuenta.Properties.Columns.Add(new LookUpColumnInfo("Etiqueta", "Cuenta"));
            // A null value means "all accounts"; Consultar passes null as the account id when
            // nothing is picked.
            cuenta.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
        }

        /// <summary>
        /// El periodo por defecto y las cuentas bancarias activas. El periodo
        /// termina hoy y va 30 dias hacia atras.
        /// </summary>
        public static void CargarLista(DateEdit desde, DateEdit hasta, LookUpEdit cuenta)
        {
            // Dates come from HorarioSistema rather than the PC clock, and only the day part is
            // kept.
            var hoy = HorarioSistema.Ahora().Date;
            desde.DateTime = hoy.AddDays(-30);
            hasta.DateTime = hoy;

            try
            {
                cuenta.Properties.DataSource = ChequeService.Cuentas(soloActivas: true);
            }
            catch (Exception ex)
            {
                // Que no se alcancen a leer las cuentas bancarias NO tira la
                // pantalla: solo deja el combo vacio.
                AppLogger.Warn("[TesoreriaUi] cuentas: " + ex.Message);
                // With no data source and the null text set, the combo still shows why it is empty
                // and any search runs with no account filter.
                cuenta.Properties.DataSource = null;
                cuenta.Properties.NullText = "(no se pudieron leer las cuentas bancarias)";
            }
        }

        /// <summary>
        /// Consulta el periodo con lo que se capturo en los filtros. No cambia
        /// nada: un error se informa y la grilla queda como estaba.
        /// </summary>
        public static void Consultar(Form owner, DocumentoTesoreria d,
            DateEdit desde, DateEdit hasta, LookUpEdit cuenta,
            GridControl grid, GridView vista, LabelControl estado)
        {
            // Only the dates count, so the "Hasta" day is taken whole by its date.
            var f1 = desde.DateTime.Date;
            var f2 = hasta.DateTime.Date;
            // An inverted range stops before touching the grid, which keeps its earlier rows.
            if (f2 < f1)
            {
                estado.Text = "El rango está al revés: «Hasta» es anterior a «Desde».";
                return;
            }

            try
            {
                owner.Cursor = Cursors.WaitCursor;

                // Anything but an int (null, or no selection) searches every account.
                int? idCuenta = cuenta.EditValue is int i ? i : (int?)null;
                var tabla = TesoreriaService.Consultar(d, f1, f2, idCuenta);

                grid.DataSource = tabla;

                // Columns are rebuilt on every search, so captions, the hidden Id and the Importe
                // format are set again each time.
                vista.PopulateColumns();
                foreach (GridColumn col in vista.Columns)
                {
                    if (string.Equals(col.FieldName, "Id", StringComparison.OrdinalIgnoreCase))
                    {
                        col.Visible = false;     // la llave técnica no le sirve al usuario
                        continue;
                    }

                    // A column with no entry in Titulos keeps its field name as its caption.
                    if (Titulos.TryGetValue(col.FieldName, out var titulo))
                        col.Caption = titulo;

                    if (string.Equals(col.FieldName, "Importe", StringComparison.OrdinalIgnoreCase))
                    {
                        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                        col.DisplayFormat.FormatString = "N2";
                    }
                }
                vista.BestFitColumns();

                // Lo que el encabezado puede decir SOBRE lo que se ve.
                var filas = tabla.AsEnumerable()
                    .Where(r => r.Field<string>("Estatus") == "Vigente").ToList();
                var canceladas = tabla.Rows.Count - filas.Count;
                // Only vigente rows without a póliza are counted, since cancelled rows are left
                // out of it.
                var sinPoliza = filas.Count(r => r.IsNull("Poliza"));
                var nombre = TesoreriaReglas.Nombre(d);

                // Example: 3 vigente rows for 100, 200 and 50 plus 1 cancelled give "3 vigente(s)
                // por $ 350.00; 1 cancelado(s), que no suman."
                estado.Text = tabla.Rows.Count == 0
                    ? "No hay ningún " + nombre + " con fecha en ese periodo."
                    : $"{filas.Count} vigente(s) por $ {Dinero(filas.Sum(r => r.Field<decimal>("Importe")))}"
                        + (canceladas > 0 ? $"; {canceladas} cancelado(s), que no suman" : "")
                        + (sinPoliza > 0
                            ? $". {sinPoliza} vigente(s) sin póliza: la contabilización automática la vuelve a intentar."
                            : ".");
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(owner, "No se pudo consultar:\n" + ex.Message,
                    owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                owner.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// ¿La fila enfocada se puede cancelar? Sirve para habilitar el botón:
        /// una operación ya cancelada no se cancela de nuevo.
        /// </summary>
        public static bool FilaVigente(GridView vista, GridControl grid)
        {
            // Without data there is no focused row, so this blocks the cancel button before any
            // search.
            if (grid.DataSource == null) return false;
            // A negative handle means no row or a group row; the status match is exact and
            // case-sensitive.
            return vista.FocusedRowHandle >= 0 &&
                   string.Equals(Convert.ToString(vista.GetFocusedRowCellValue("Estatus")),
                                 "Vigente", StringComparison.Ordinal);
        }

        /// <summary>
        /// Cancelación: se pide el motivo (obligatorio) y se confirma. El
        /// renglón NO se borra: se conserva con su motivo, y su póliza se anula
        /// con un contra-asiento.
        /// </summary>
        public static bool Cancelar(Form owner, DocumentoTesoreria d, GridView vista, GridControl grid)
        {
            // The check is repeated here because the button state can lag behind the focused row.
            if (!FilaVigente(vista, grid)) return false;

            var id = Convert.ToInt32(vista.GetFocusedRowCellValue("Id"));
            var folio = Convert.ToString(vista.GetFocusedRowCellValue("Folio")) ?? "";
            var importe = Convert.ToDecimal(vista.GetFocusedRowCellValue("Importe"));
            var nombre = TesoreriaReglas.Nombre(d);

            // The permission is asked after the row is read and before the reason prompt, so an
            // unauthorized user is never asked for one.
            if (!RoleGuard.RequirePermission(owner, Permiso(d), "Cancelar un " + nombre)) return false;

            var motivo = XtraInputBox.Show(owner,
                $"Motivo de la cancelación del {nombre} {folio}:", owner.Text, "");
            // Null means the dialog was dismissed; an empty reason continues and is rejected by
            // ValidarCancelacion.
            if (motivo == null) return false;

            var error = TesoreriaReglas.ValidarCancelacion(d, false, motivo);
            if (error != null)
            {
                XtraMessageBox.Show(owner, error, owner.Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            var resp = XtraMessageBox.Show(owner,
                $"¿Cancelar el {nombre} {folio} por $ {Dinero(importe)}?\n\n" +
                 "El renglón se conserva con su motivo, y su póliza se " +
                 "anula con un contra-asiento con fecha de hoy.",
                owner.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (resp != DialogResult.Yes) return false;

            try
            {
                owner.Cursor = Cursors.WaitCursor;
                TesoreriaService.Cancelar(d, id, motivo);
                return true;
            }
            catch (InvalidOperationException ex)       // regla del negocio, en palabras
            {
                XtraMessageBox.Show(owner, ex.Message, owner.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("[TesoreriaUi] cancelar " + folio + ": " + ex.Message, ex);
                XtraMessageBox.Show(owner,
                    "No se pudo cancelar; no cambió nada.\n\n" + ex.Message,
                    owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                owner.Cursor = Cursors.Default;
            }
        }
    }
}
