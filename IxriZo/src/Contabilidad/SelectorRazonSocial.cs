using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Cuando hay más de una razón social activa, las ventanas de facturas y movimientos casi
    /// no se pueden usar si no dejan elegir a cuál libro le toca el comprobante.
    ///
    /// Con una sola razón social el selector no estorba y queda oculto: el flujo de siempre
    /// sigue sin que nadie elija nada. Aparece en cuanto se da de alta otra razón social.
    /// </summary>
    internal static class SelectorRazonSocial
    {
        /// <summary>
        /// Por qué el selector vino vacío: la tabla no pudo leerse. "No se pudo leer" no se
        /// confunde con "no hay ninguna": el motivo de negarse a dejar entrar debe nombrar el
        /// problema real.
        /// </summary>
        internal const string MotivoSinLectura =
            "No se pudieron leer las razones sociales de la base, así que no se sabe en qué libro " +
            "(de qué RFC) consultar o registrar. Cierre y vuelva a abrir esta ventana; si persiste, " +
            "revise la conexión con el servidor.";

        /// <summary>
        /// Razones sociales a ofrecer. Con <paramref name="soloActivas"/> quedan fuera las
        /// dadas de baja.
        /// </summary>
        internal static IReadOnlyList<Opcion> Leer(bool soloActivas)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // The list is materialized before the connection is disposed, so the caller never
            // enumerates against a closed connection.
            return RazonesSocialesService.Leer(cn)
                .Where(r => !soloActivas || r.Activa)
                .Select(r => new Opcion(
                    r.IdRazonSocial,
                    Texto(r),
                    r.EsPrincipal,
                    RazonSocialContable.NormalizarRfc(r.Rfc)))
                .ToList();
        }

        private static string Texto(RazonSocial r)
        {
            var rfc = RazonSocialContable.NormalizarRfc(r.Rfc);
            // Without an RFC only the name is shown, so no trailing separator appears, e.g. "Name
            // · RFC" versus "Name".
            var t = rfc.Length > 0 ? $"{r.Nombre} · {rfc}" : r.Nombre;
            // The inactive suffix only appears when soloActivas is false, because otherwise
            // inactive companies are filtered out before this.
            return r.Activa ? t : t + " (inactiva)";
        }

        /// <summary>
        /// Llena el combo y decide si debe verse. Devuelve <c>true</c> si se mostró: sólo importa
        /// elegir cuando de verdad hay con qué.
        ///
        /// <paramref name="soloActivas"/>: las ventanas de operación dejan fuera las dadas de baja;
        /// el módulo de razones sociales, que las administra, se queda con todas.
        /// </summary>
        internal static bool Cargar(LookUpEdit combo, System.Windows.Forms.Control? pieza, bool soloActivas = false)
        {
            IReadOnlyList<Opcion> opciones;
            try
            {
                opciones = Leer(soloActivas);
            }
            catch (Exception ex)
            {
                // No se pudo leer (un corte de red, el permiso): NO es "no hay ninguna". El combo
                // queda deshabilitado y visible, y la marca del Tag permite que cada puerta de
                // guardado se niegue a actuar sin saberlo.
                AppLogger.Warn($"[SelectorRazonSocial] {ex.Message}");
                combo.Properties.DataSource = null;
                combo.Properties.NullText = "(no se pudieron leer las razones sociales)";
                combo.EditValue = null;
                combo.Enabled = false;
                // On failure the combo is left visible even with a single company, so the disabled
                // combo and its message are on screen instead of the picker vanishing.
                if (pieza != null) pieza.Visible = true; else combo.Visible = true;
                // The Tag carries the state for Leida, Permite and Elegida; a previous MarcaVarias
                // is overwritten, so an earlier successful load does not survive a later failed
                // one.
                combo.Tag = MarcaSinLectura;
                return false;
            }

            // Con una sola el combo no aporta nada y queda oculto.
            var mostrar = opciones.Count > 1;

            // The list is copied so the combo owns its own data source, apart from the list Leer
            // returned.
            combo.Properties.DataSource = opciones.ToList();
            combo.Properties.DisplayMember = nameof(Opcion.Texto);
            combo.Properties.ValueMember = nameof(Opcion.Id);
            combo.Properties.Columns.Clear();
            combo.Properties.Columns.Add(new LookUpColumnInfo(nameof(Opcion.Texto), "Razón social"));

            // Con varias, el combo arranca sobre la principal.
            combo.EditValue = mostrar ? (opciones.FirstOrDefault(o => o.EsPrincipal) ?? opciones[0]).Id : (int?)null;

            // With zero or one company the combo is hidden; with zero, Elegida returns null just
            // as it does with one.
            if (pieza != null) pieza.Visible = mostrar; else combo.Visible = mostrar;
            // Any earlier failed-read mark is cleared on a good reload, which lets saving go ahead
            // again.
            combo.Tag = mostrar ? MarcaVarias : null;

            return mostrar;
        }

        // Marca que hay varias razones sociales y el combo está a la vista.
        private static readonly object MarcaVarias = new();

        /// <summary>
        /// Distingue "no se pudo leer nada" de "la lista está vacía porque no hay datos".
        /// </summary>
        private static readonly object MarcaSinLectura = new();

        /// <summary>
        /// Only the failed-read mark counts as "not read": a null Tag (one company) or the
        /// several-companies mark both count as read, so a single company never blocks saving.
        /// </summary>
        internal static bool Leida(LookUpEdit combo) => !ReferenceEquals(combo.Tag, MarcaSinLectura);

        /// <summary>
        /// Si las razones sociales se leyeron, deja seguir; si no, avisa con
        /// <see cref="MotivoSinLectura"/> y se niega.
        /// </summary>
        internal static bool Permite(LookUpEdit combo, IWin32Window owner, string titulo)
        {
            // Every save path calls this before writing, because Elegida would otherwise throw on
            // a failed read.
            if (Leida(combo)) return true;
            XtraMessageBox.Show(owner, MotivoSinLectura, titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Id de la razón social elegida cuando hay varias; null si el selector quedó oculto.
        /// </summary>
        internal static int? Elegida(LookUpEdit combo, System.Windows.Forms.Control? pieza = null)
        {
            // Que nadie interprete una lista sin leer como "no hay razón social".
            if (!Leida(combo)) throw new System.InvalidOperationException(MotivoSinLectura);
            // The id is returned only while the several-companies mark is set; with one company
            // the combo is hidden and EditValue was cleared, so the answer is null rather than
            // that company's id.
            if (ReferenceEquals(combo.Tag, MarcaVarias) && combo.EditValue is int id) return id;
            return null;
        }

        /// <summary>
        /// Nombre de la razón social elegida. Las ventanas lo muestran junto al número de
        /// factura o folio: con varias razones sociales activas ese número ya no es único por
        /// sí solo, y sin el nombre alrededor se puede teclear en la ventana de la razón
        /// social equivocada.
        /// </summary>
        internal static string Nombre(LookUpEdit combo) => OpcionElegida(combo)?.Texto ?? "";

        /// <summary>
        /// RFC de la razón social elegida, en su forma canónica
        /// (<see cref="RazonSocialContable.NormalizarRfc"/>); <c>""</c> si no hay elección.
        /// </summary>
        internal static string Rfc(LookUpEdit combo) => OpcionElegida(combo)?.Rfc ?? "";

        /// <summary>
        /// La opción elegida en el combo, con su RFC; null si no se leyó nada o nada está elegido.
        /// </summary>
        private static Opcion? OpcionElegida(LookUpEdit combo)
        {
            // Elegida throws when nothing was read, so Leida is checked first; otherwise Nombre
            // and Rfc would throw instead of returning "".
            if (!Leida(combo) || Elegida(combo) is not int id) return null;
            // Cargar stores a List of Opcion, so the cast succeeds; if a caller replaced the
            // DataSource with something else, the result is null and the text is "".
            return (combo.Properties.DataSource as IEnumerable<Opcion>)?.FirstOrDefault(o => o.Id == id);
        }

        // Una razón social ofrecida en el combo. EsPrincipal sirve para que el combo arranque
        // sobre ella.
        internal sealed record Opcion(int Id, string Texto, bool EsPrincipal, string Rfc = "");
    }
}
