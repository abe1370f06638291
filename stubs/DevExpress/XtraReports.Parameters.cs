// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace DevExpress.XtraReports.Parameters
{
    /// <summary>Parámetro de informe: nombre, tipo y valor.</summary>
    public partial class Parameter : Component
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public System.Type Type { get; set; } = typeof(string);
        public object Value { get; set; }
        /// <summary>Valor guardado como texto por el diseñador.</summary>
        public string ValueInfo
        {
            get => System.Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            set => Value = Type == null || value == null ? value : System.Convert.ChangeType(value, Type, System.Globalization.CultureInfo.InvariantCulture);
        }
        public bool Visible { get; set; } = true;
        public bool MultiValue { get; set; }
    }

    /// <summary>Parámetros de un informe, por posición o nombre.</summary>
    public partial class ParameterCollection : CollectionBase
    {
        public Parameter this[int index] => (Parameter)List[index];
        public Parameter this[string name] => List.Cast<Parameter>().FirstOrDefault(p => p.Name == name);
        public int Add(Parameter p) => List.Add(p);
        public void AddRange(Parameter[] items) { foreach (var p in items) Add(p); }
        public void Remove(Parameter p) => List.Remove(p);
        public bool Contains(Parameter p) => List.Contains(p);
    }
}
