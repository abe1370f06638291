/*
 * Checks, without a database, that the report window turns a table of top-ups into
 * reconciliation-file lines sorted by date and then by ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Recargas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Recargas de tiempo aire (sin base de datos).</summary>
    public class RecargasFormTests
    {
        // Job: POS-14 Sell phone top-ups, settle pending ones, report them (archivo de conciliación)
        [Fact]
        public void ArchivoEmidaOrdenaPorFechaEId()
        {
            var dt = new DataTable();
            foreach (var c in new[] { "Fecha", "ID", "Invoice No", "Terminal", "Producto", "Monto", "Telefono" })
                dt.Columns.Add(c, c == "Fecha" ? typeof(DateTime) : c == "Monto" ? typeof(decimal) : typeof(string));
            // Two rows share 2 March, so only their IDs (3 and 5) decide the order between
            // invoices 13 and 12.
            dt.Rows.Add(new DateTime(2026, 3, 2), "5", "12", "T1", "TEL100", 100m, "5512345678");
            dt.Rows.Add(new DateTime(2026, 3, 1), "9", "11", "T1", "TEL50", 50m, "5587654321");
            dt.Rows.Add(new DateTime(2026, 3, 2), "3", "13", "T1", "TEL20", 20m, "5500000000");

            using var frm = new FrmReportRecargas();
            var renglones = (List<string>)Llamar(frm, "RenglonesArchivoEmida", dt);

            // Field 3 holds the invoice: ID 9 on 1 March gives 11 first, then ID 3 gives 13 and ID
            // 5 gives 12.
            Assert.Equal(new[] { "11", "13", "12" }, renglones.Select(r => r.Split('|')[3]));
            // Fields 1 to 6 are terminal, an empty field, invoice, product, the amount with two
            // decimals (50m becomes "50.00") and the phone.
            Assert.Equal(new[] { "T1", "", "11", "TEL50", "50.00", "5587654321" }, renglones[0].Split('|').Skip(1).Take(6));
        }
    }
}
