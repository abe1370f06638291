using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxriZo.Tests.App
{
    /// <summary>
    /// Para las pruebas de ventanas (bajo Xvfb): muestra una ventana sin esperar por ella, lee sus
    /// controles privados y cierra los cuadros de mensaje que abra, guardando su título y su texto.
    /// </summary>
    internal static class Ventanas
    {
        /// <summary>
        /// Corre la acción; cada cuadro de mensaje que abra se cierra y se devuelve como «título: texto»,
        /// y cada otra ventana modal, como el nombre de su clase.
        /// </summary>
        public static List<string> Avisos(Action accion)
        {
            var vistos = new List<string>();
            var reloj = new System.Windows.Forms.Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    vistos.Add(EsCuadroDeMensaje(f) ? f.Text + ": " + TextoDe(f) : f.GetType().Name);
                    f.Close();
                }
            };
            reloj.Start();
            try { accion(); Application.DoEvents(); }
            finally { reloj.Stop(); reloj.Dispose(); }
            return vistos;
        }

        /// <summary>Muestra la ventana (sin modalidad) y procesa sus mensajes pendientes.</summary>
        public static T Mostrar<T>(T ventana) where T : Form
        {
            ventana.Show();
            Application.DoEvents();
            return ventana;
        }

        /// <summary>Un campo (control) privado de la ventana, por su nombre.</summary>
        public static T Campo<T>(object ventana, string nombre) => (T)CampoDe(ventana, nombre).GetValue(ventana);

        /// <summary>Pone un campo privado de la ventana (lo que leería de la base al cargar).</summary>
        public static void Poner(object ventana, string nombre, object valor) => CampoDe(ventana, nombre).SetValue(ventana, valor);

        /// <summary>Un administrador en sesión (los permisos pasan sin pedir supervisor) hasta el Dispose.</summary>
        public static IDisposable ComoAdministrador()
        {
            var antes = Program.UsuarioActual;
            Program.UsuarioActual = new UsuarioActual { IdUsuario = 1, Usuario = "admin", Roles = { "ADMIN" } };
            return new AlTerminar(() => Program.UsuarioActual = antes);
        }

        private sealed class AlTerminar : IDisposable
        {
            private readonly Action _accion;
            public AlTerminar(Action accion) => _accion = accion;
            public void Dispose() => _accion();
        }

        private static FieldInfo CampoDe(object ventana, string nombre)
        {
            for (var t = ventana.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(nombre, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
            }
            throw new MissingFieldException(ventana.GetType().Name, nombre);
        }

        /// <summary>Llama un método privado de la ventana, por su nombre.</summary>
        public static object Llamar(object ventana, string metodo, params object[] argumentos)
        {
            for (var t = ventana.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == metodo && x.GetParameters().Length == argumentos.Length);
                if (m != null) return m.Invoke(m.IsStatic ? null : ventana, argumentos);
            }
            throw new MissingMethodException(ventana.GetType().Name, metodo);
        }

        // El cuadro de MessageBox de Mono (MessageBoxForm) y el que arma XtraMessageBox con sus argumentos.
        internal static bool EsCuadroDeMensaje(Form f) =>
            f.Modal && (f.GetType().Name.Contains("MessageBox") || f.GetType() == typeof(Form));

        internal static string TextoDe(Form f)
        {
            var campo = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (campo != null) return campo.GetValue(f) as string;
            return string.Join(" ", Todos(f).OfType<Label>().Select(l => l.Text));
        }

        /// <summary>Todos los controles de la ventana, a cualquier profundidad.</summary>
        internal static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));
    }
}
