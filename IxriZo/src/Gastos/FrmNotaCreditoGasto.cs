/*
 * Lets the user record a supplier credit note against one expense, list that expense's notes and
 * cancel the ones still in force. IdGasto must be set before the form loads, because Load calls
 * Recargar, which reads the expense and its notes by that id into _info and the grid. Recargar
 * also decides whether registering is allowed and caps the amount. Editing the amount recomputes
 * the tax preview; registering or cancelling calls NotaGastoService, sets HuboCambios and reloads,
 * so the caller can tell whether anything changed.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Compras;
using IxriZo.Core.Gastos;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System.Globalization;

namespace IxriZo.Gastos
{
	/// <summary>
	/// Nota de crédito de proveedor sobre un gasto: registra una nota nueva por un importe con
	/// IVA proporcional, muestra las notas del gasto y permite cancelar las vigentes.
	/// </summary>
	public partial class FrmNotaCreditoGasto : XtraForm
	{
		private const string Titulo = "Nota de crédito del gasto";

		/// <summary>
		/// Every currency amount is formatted with this culture and "C2", so amounts look the same
		/// on any machine.
		/// </summary>
		private static readonly System.Globalization.CultureInfo Mx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

		/// <summary>
		/// Null whenever the last read failed; ActualizarIva and btnRegistrar_Click check for that
		/// before using Datos.
		/// </summary>
		private GastoNotaInfo _info;

		public FrmNotaCreditoGasto()
		{
			InitializeComponent();
			TablaAcomodo.AjustarRenglonesAlEditor(this);
			ConfigurarUi();
		}

		/// <summary>Id del gasto al que se le registra (y del que se ven) las notas.</summary>
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibility(
			System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public int IdGasto { get; set; }

		/// <summary>Hubo cambios en las notas.</summary>
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibility(
			System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public bool HuboCambios { get; private set; }

		private void ConfigurarUi()
		{
			GridViewHelper.AplicarTodasMejoras(view);
		}

		private void FrmNotaCreditoGasto_Load(object sender, EventArgs e)
		{
			Recargar();
		}

		/// <summary>
		/// Runs on load and again after each successful register or cancel, so labels, grid and
		/// limits always reflect the stored state.
		/// </summary>
		private void Recargar()
		{
			try
			{
				_info = NotaGastoService.Leer(IdGasto);
				DataTable notas = NotaGastoService.Notas(IdGasto);
				grid.DataSource = notas;
				// Columns come from the returned table's schema, so each tweak is skipped when
				// that column is absent.
				if (view.Columns["IdNotaGasto"] != null) view.Columns["IdNotaGasto"].Visible = false;
				if (view.Columns["Uuid"] != null) view.Columns["Uuid"].Caption = "Folio fiscal (UUID)";
				if (view.Columns["MotivoCancelacion"] != null) view.Columns["MotivoCancelacion"].Caption = "Motivo de la cancelación";
				if (view.Columns["Destino"] != null) view.Columns["Destino"].Caption = "A dónde regresó";
				GridViewHelper.AplicarFormatoPorNaturaleza(view);
			}
			catch (InvalidOperationException exLeer)
			{
				// A business-rule failure shows its own message; other errors are logged and the
				// user gets the returned folio. Both paths disable Registrar and stop before the
				// destination, limit and tax labels are refreshed.
				_info = null;
				lblGasto.Text = exLeer.Message;
				btnRegistrar.Enabled = false;
				return;
			}
			catch (Exception ex)
			{
				_info = null;
				string folioLeer = ErroresUi.Registrar("FrmNotaCreditoGasto.Recargar", ex);
				lblGasto.Text = "No se pudo leer el gasto (folio " + folioLeer
					+ "). Cierre la ventana y vuelva a intentarlo.";
				btnRegistrar.Enabled = false;
				return;
			}

			GastoParaNota g = _info.Datos;
			lblGasto.Text = "Gasto " + _info.Folio + " — " + _info.Categoria
				+ (_info.Proveedor.Length > 0 ? " (" + _info.Proveedor + ")" : "")
				+ ": importe " + g.Total.ToString("C2", Mx)
				+ " con IVA " + g.Iva.ToString("C2", Mx)
				+ "; notas vigentes " + g.NotasPrevias.ToString("C2", Mx)
				+ "; queda por bonificar " + _info.Queda.ToString("C2", Mx) + ".";

			string razon;
			// When no destination exists, Destino returns null and the reason it gives is shown
			// instead. Registering also needs something left to credit: Queda of 0 keeps the
			// button disabled.
			DestinoNotaGasto? destino = NotaGastoPlan.Destino(g, out razon);
			lblDestino.Text = destino.HasValue
				? "Lo bonificado " + NotaGastoPlan.Texto(destino.Value) + "."
				: razon;
			btnRegistrar.Enabled = destino.HasValue && _info.Queda > 0m;

			// Caps the amount at what is left to credit; a negative Queda caps it at 0 rather than
			// a negative maximum.
			spnImporte.Properties.MaxValue = Math.Max(0m, _info.Queda);
			ActualizarIva();
			ActualizarBotonCancelar();
		}

		private void spnImporte_EditValueChanged(object sender, EventArgs e) { ActualizarIva(); }

		private void ActualizarIva()
		{
			// A cleared editor gives a null EditValue, which is read as 0.
			decimal importe = Convert.ToDecimal(spnImporte.EditValue ?? 0m);
			decimal iva = _info == null ? 0m : NotaGastoPlan.IvaDe(_info.Datos, importe);
			lblIva.Text = "IVA de la nota: " + iva.ToString("C2", Mx) + " (la proporción del gasto)";
			// Si la nota disminuye retenciones, se avisa antes de registrar.
			GastoNotaInfo gi = _info;
			// The extra text appears only for expenses with withholdings and a positive amount,
			// and only when the plan for that amount is valid.
			if (gi != null && gi.Datos.Retenciones > 0m && importe > 0m)
			{
				PlanNotaGasto p = NotaGastoPlan.Planear(gi.Datos, importe, true);
				if (p.EsValido)
				{
					lblIva.Text += "; disminuye " + p.Retenciones.ToString("C2", Mx)
						+ " de retenciones y regresa " + p.Neto.ToString("C2", Mx);
				}
			}
		}

		private void view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
		{
			ActualizarBotonCancelar();
		}

		private void ActualizarBotonCancelar()
		{
			// A negative handle means no data row is focused. Cancelling is offered only for rows
			// whose Estado is exactly "Vigente".
			DataRow row = view.FocusedRowHandle >= 0 ? view.GetDataRow(view.FocusedRowHandle) : null;
			btnCancelarNota.Enabled = row != null && string.Equals(row["Estado"]?.ToString(), "Vigente",
				StringComparison.Ordinal);
		}

		private void btnRegistrar_Click(object sender, EventArgs e)
		{
			// Checks run in order (plan, reason, UUID); the first failure warns and focuses the
			// control at fault.
			if (_info == null) return;
			decimal importe = Convert.ToDecimal(spnImporte.EditValue ?? 0m);
			PlanNotaGasto plan = NotaGastoPlan.Planear(_info.Datos, importe, true);
			if (!plan.EsValido)
			{
				XtraMessageBox.Show(this, plan.Rechazo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				spnImporte.Focus();
				return;
			}
			if (string.IsNullOrWhiteSpace(memoMotivo.Text))
			{
				XtraMessageBox.Show(this, "Escriba el motivo de la nota: queda con ella y en la bitácora.",
					Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				memoMotivo.Focus();
				return;
			}
			// The checked Uuid from the review, not the raw text, is what gets stored.
			UuidCfdi.Revision rev = UuidCfdi.RevisarCapturado(txtUuid.Text);
			if (!rev.Procede)
			{
				XtraMessageBox.Show(this, rev.Motivo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				txtUuid.Focus();
				return;
			}

			// Holds one empty string when there are no withholdings, so the confirmation simply
			// omits those lines.
			string[] retencionesTxt = plan.Retenciones > 0m
				? new[] { "Retenciones que disminuye: " + plan.Retenciones.ToString("C2", Mx)
					+ "\nRegresa: " + plan.Neto.ToString("C2", Mx) + "\n" }
				: new[] { "" };
			if (XtraMessageBox.Show(this,
					"Nota de crédito del gasto " + _info.Folio + ":\n\n"
					+ "Importe: " + plan.Total.ToString("C2", Mx) + "\n"
					+ "IVA:     " + plan.Iva.ToString("C2", Mx) + "\n"
					+ retencionesTxt[0]
					+ "Lo bonificado " + NotaGastoPlan.Texto(plan.Destino) + ".\n"
					+ (plan.Aviso.Length > 0 ? "\n" + plan.Aviso + "\n" : "")
					+ "\n¿Registrar la nota?",
					Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
			{
				return;
			}

			NotaGastoResultado resultado;
			try
			{
				// The service receives the typed amount and may still reject it; that rejection
				// arrives as InvalidOperationException and is shown as a warning.
				resultado = NotaGastoService.Registrar(IdGasto, importe, rev.Uuid, memoMotivo.Text);
			}
			catch (InvalidOperationException exV)
			{
				XtraMessageBox.Show(this, exV.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			catch (Exception ex)
			{
				ErroresUi.Mostrar(this, "FrmNotaCreditoGasto.Registrar",
					"No se pudo registrar la nota de crédito. Nada quedó guardado: ni la nota, ni la caja, ni el proveedor.", ex);
				return;
			}

			// Set only after a successful save; the inputs are cleared before reloading so the
			// next note starts at 0.
			HuboCambios = true;
			XtraMessageBox.Show(this,
				"Se registró la nota " + resultado.Folio + " por " + resultado.Total.ToString("C2", Mx)
				+ " (IVA " + resultado.Iva.ToString("C2", Mx) + "): lo bonificado "
				+ NotaGastoPlan.Texto(resultado.Destino) + "."
				+ (resultado.AvisoPoliza.Length > 0 ? "\n\n" + resultado.AvisoPoliza : ""),
				Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
			spnImporte.EditValue = 0m;
			txtUuid.Text = "";
			memoMotivo.Text = "";
			Recargar();
		}

		private void btnCancelarNota_Click(object sender, EventArgs e)
		{
			DataRow row = view.FocusedRowHandle >= 0 ? view.GetDataRow(view.FocusedRowHandle) : null;
			// Returns silently unless the focused row has an int IdNotaGasto.
			if (row == null || !(row["IdNotaGasto"] is int idNota)) return;
			string folio = row["Folio"]?.ToString() ?? "";
			string motivo = DevExpress.XtraEditors.XtraInputBox.Show(this,
				"¿Por qué se cancela la nota " + folio + "? (queda con ella y en la bitácora)", Titulo, "");
			// A blank or whitespace reason cancels nothing.
			if (string.IsNullOrWhiteSpace(motivo)) return;
			try
			{
				NotaGastoService.Cancelar(idNota, motivo);
			}
			catch (InvalidOperationException exCancelar)
			{
				XtraMessageBox.Show(this, exCancelar.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			catch (Exception ex)
			{
				ErroresUi.Mostrar(this, "FrmNotaCreditoGasto.Cancelar", "No se pudo cancelar la nota de crédito. No se canceló nada.", ex);
				return;
			}
			HuboCambios = true;
			XtraMessageBox.Show(this, "Se canceló la nota " + folio + ".", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
			Recargar();
		}
	}
}
