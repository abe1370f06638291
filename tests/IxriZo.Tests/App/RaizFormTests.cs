using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Las ventanas sueltas en la raíz de IxriZo (catálogos de alta rápida, el menú de Administración).</summary>
    public class RaizFormTests
    {
        // Job: ST-07 Choose a module: al iniciar la sesión arrancan en segundo plano los avisos (hora de la caja, licencia, cajas y usuarios repetidos…)
        [Fact]
        public void InicioDeSesionArrancaLosAvisos()
        {
            ModuleSelect.ReiniciarEntrada();
            ModuleSelect frm = null;
            using (ComoAdministrador())
                Avisos(() => frm = Mostrar(new ModuleSelect()));
            frm.Hide();
            frm.Dispose();
            var verificado = typeof(Program).Assembly.GetType("IxriZo.Configuracion.HoraCajaAviso")
                .GetField("_yaVerificado", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(1, (int)verificado.GetValue(null));
        }

        // Job: ADM-28 Maintain base catalogues (CategoriasMod): una categoría sin descripción no se agrega
        [Fact]
        public void CategoriaSinDescripcionNoSeAgrega()
        {
            CategoriasMod frm = null;
            Avisos(() => frm = Mostrar(new CategoriasMod()));
            using (frm)
            {
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "textEdit1").Text = "ABA";
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "textEdit2").Text = "";
                var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "simpleButton1").PerformClick());
                Assert.Equal(new[] { "Error: Debe Capturar la Descripcion de la Categoria" }, avisos);
            }
        }

        // Job: ADM-01…46 (menú de Administración): cada formulario_consulta sembrado y activo lo abre el acordeón
        [Fact]
        public void CadaRenglonSembradoAbreSuPantalla()
        {
            var sembrados = MenuSembrado.Formularios();
            Assert.True(sembrados.Count > 200, "sólo " + sembrados.Count + " renglones sembrados leídos");
            using var shell = new AccordionShellForm();
            var acciones = Campo<Dictionary<string, Action>>(shell, "_accionesEspeciales");
            var sinPantalla = sembrados.Where(s => s.Key.StartsWith("ACCION:")
                    ? !acciones.ContainsKey(s.Key.Substring("ACCION:".Length))
                    : AccordionShellForm.ResolverTipoFormulario(s.Key)?.GetConstructor(Type.EmptyTypes) == null)
                .Select(s => s.Key + " (" + s.Value + ")").ToList();
            Assert.True(sinPantalla.Count == 0, "Sin pantalla: " + string.Join(", ", sinPantalla));
        }

        // Job: ADM-10 Estado de cuenta de proveedores: ACCION:EstadoCuentaProveedor pide el proveedor y abre su estado de cuenta
        [Fact]
        public void EstadoCuentaProveedorPideElProveedorYAbreSuEstado()
        {
            using (ComoAdministrador())
            using (var shell = Mostrar(new AccordionShellForm()))
            {
                Poner(shell, "_renglones", Renglones(("Proveedores", "Estado de Cuenta", "ACCION:EstadoCuentaProveedor")));
                int? abierto = null;
                using var reloj = new System.Windows.Forms.Timer { Interval = 50 };
                reloj.Tick += (_, _) =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                        if (f is IxriZo.Proveedores.FrmEstadoCuentaProvSelector sel)
                        {
                            Campo<DevExpress.XtraEditors.LookUpEdit>(sel, "lueProv").EditValue = 7;
                            Campo<DevExpress.XtraEditors.SimpleButton>(sel, "btnVer").PerformClick();
                        }
                        else if (f is IxriZo.Proveedores.FrmEstadoCuentaProveedor edo)
                        {
                            abierto = Campo<int>(edo, "_idProveedor");
                            edo.Close();
                        }
                };
                reloj.Start();
                Avisos(() => shell.AbrirModuloPorNombre("Estado de Cuenta"));
                Assert.Equal(7, abierto);
            }
        }

        // Job: ADM (menú de Administración): al abrirse, Administración siembra su menú fuera del hilo de la pantalla y después lo lee
        [Fact]
        public void AlAbrirseSiembraElMenuAntesDeLeerlo()
        {
            var escritos = new List<(string Texto, int Hilo)>();
            var consola = Console.Out;
            Console.SetOut(new Anotador(escritos));
            try
            {
                using var shell = new AccordionShellForm();
                Poner(shell, "_renglones", Renglones(("Ventas", "Notas de Venta", "FrmConsultaNotasVenta")));
                var menu = Campo<TreeView>(shell, "_menu");
                bool sembradoAntes = false;
                Avisos(() =>
                {
                    Mostrar(shell);
                    for (var hasta = DateTime.Now.AddMinutes(3); menu.Nodes.Count == 0 && DateTime.Now < hasta;) Application.DoEvents();
                    lock (escritos) sembradoAntes = escritos.Any(e => e.Texto.Contains("Error al insertar vistas iniciales"));
                });
                Assert.Equal("Ventas", Assert.Single(menu.Nodes.Cast<TreeNode>()).Text);
                Assert.True(sembradoAntes, "el menú se leyó sin sembrarlo antes");
                lock (escritos)
                    Assert.DoesNotContain(escritos, e => e.Texto.Contains("Error al insertar vistas iniciales") && e.Hilo == Environment.CurrentManagedThreadId);
            }
            finally { Console.SetOut(consola); }
        }

        // Job: CNT-01…06 Contabilidad desde Administración: el grupo con menú propio abre su ventana (FrmContabilidadShell)
        [Fact]
        public void GrupoConMenuPropioAbreSuVentana()
        {
            using (ComoAdministrador())
            using (var shell = Mostrar(new AccordionShellForm()))
            {
                Poner(shell, "_renglones", Renglones(("Contabilidad", "Pólizas del periodo", "Contabilidad.FrmPolizasPeriodo")));
                var menu = Campo<TreeView>(shell, "_menu");
                Avisos(shell.RefrescarMenu);
                var grupo = Assert.Single(menu.Nodes.Cast<TreeNode>());
                Assert.Empty(grupo.Nodes);
                var abiertas = new List<Form>();
                shell.MdiChildActivate += (_, _) => abiertas.Add(shell.ActiveMdiChild);
                Avisos(() => Llamar(menu, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(grupo, MouseButtons.Left, 2, 0, 0)));
                // Sin base de datos la ventana de Contabilidad se cierra sola tras su aviso; basta con que se haya abierto aquí.
                Assert.Contains(abiertas, f => f is IxriZo.Contabilidad.FrmContabilidadShell);
            }
        }

        // Job: ADM (menú de Administración) Ventas: un renglón sobre una vista vw_totvtas_* abre el reporte de totales con su variante
        [Fact]
        public void RenglonDeTotalesDeVentaAbreSuReporte()
        {
            using (ComoAdministrador())
            using (var shell = Mostrar(new AccordionShellForm()))
            {
                var renglones = Renglones(("Ventas", "Descuentos otorgados por cliente", ""));
                renglones.Rows[0]["nombre_vista"] = "vw_totvtas_descuentos_cliente";
                Poner(shell, "_renglones", renglones);
                Avisos(() => shell.AbrirModuloPorNombre("Descuentos otorgados por cliente"));
                var reporte = Assert.IsType<IxriZo.Consultas.Ventas.FrmReporteTotalesVentas>(Assert.Single(shell.MdiChildren));
                Assert.Equal(IxriZo.Consultas.Ventas.PresetTotalesVentas.DescuentosCliente.Clave, reporte.ClavePreset);
                reporte.Close();
            }
        }

        // Job: ADM (menú de Administración) CRUD Universal: editar un renglón con hora y con nulos abre la ficha y los nulos siguen nulos
        [Fact]
        public void EditorDelCrudAceptaHoraYConservaNulos()
        {
            var tipo = typeof(CrudUniversalFrm);
            var meta = tipo.GetNestedType("ColumnMeta", System.Reflection.BindingFlags.NonPublic);
            var columnas = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(meta));
            foreach (var (nombre, sqlType) in new[] { ("Entrada", "time"), ("Activo", "bit"), ("Baja", "datetime") })
            {
                var c = Activator.CreateInstance(meta, true);
                meta.GetProperty("Name").SetValue(c, nombre);
                meta.GetProperty("SqlType").SetValue(c, sqlType);
                meta.GetProperty("IsNullable").SetValue(c, true);
                columnas.Add(c);
            }
            var renglon = new Dictionary<string, object> { ["Entrada"] = new TimeSpan(9, 30, 0), ["Activo"] = null, ["Baja"] = null };
            var editorTipo = tipo.GetNestedType("CrudRecordEditorForm", System.Reflection.BindingFlags.NonPublic);
            using var editor = (Form)Activator.CreateInstance(editorTipo, "Turnos", columnas, renglon);
            Llamar(editor, "CapturarValores");
            var valores = (Dictionary<string, object>)editorTipo.GetProperty("Values").GetValue(editor);
            Assert.Equal(new TimeSpan(9, 30, 0), ((DateTime)valores["Entrada"]).TimeOfDay);
            Assert.Null(valores["Activo"]);
            Assert.Null(valores["Baja"]);
        }

        /// <summary>Renglones del menú (modulo, nombre_item, formulario_consulta), como los lee RefrescarMenu.</summary>
        private static DataTable Renglones(params (string Modulo, string Item, string Formulario)[] renglones)
        {
            var dt = new DataTable();
            foreach (var c in new[] { "modulo", "nombre_item", "formulario_consulta", "nombre_vista" }) dt.Columns.Add(c);
            foreach (var r in renglones) dt.Rows.Add(r.Modulo, r.Item, r.Formulario, string.Empty);
            return dt;
        }

        /// <summary>Consola que anota cada línea escrita y el hilo que la escribió.</summary>
        private sealed class Anotador : System.IO.TextWriter
        {
            private readonly List<(string, int)> _escritos;
            public Anotador(List<(string, int)> escritos) => _escritos = escritos;
            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
            public override void Write(char value) => Write(value.ToString());
            public override void Write(string value) { lock (_escritos) _escritos.Add((value, Environment.CurrentManagedThreadId)); }
        }
    }
}
