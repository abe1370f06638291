// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Globalization;

namespace DevExpress.Data.Filtering
{
    /// <summary>Criterio de filtro; su texto sigue la sintaxis de criterios ([Campo] = 'valor').</summary>
    public abstract partial class CriteriaOperator
    {
        public static CriteriaOperator? And(params CriteriaOperator?[] operands) => Unir(GroupOperatorType.And, operands);
        public static CriteriaOperator? And(IEnumerable<CriteriaOperator?> operands) => Unir(GroupOperatorType.And, operands.ToArray());
        public static CriteriaOperator? Or(params CriteriaOperator?[] operands) => Unir(GroupOperatorType.Or, operands);
        public static CriteriaOperator? Or(IEnumerable<CriteriaOperator?> operands) => Unir(GroupOperatorType.Or, operands.ToArray());

        /// <summary>
        /// In this stub ! only tests for null and gives a bool, unlike DevExpress, where it builds
        /// a Not criterion and returns a CriteriaOperator.
        /// </summary>
        public static bool operator !(CriteriaOperator? c) => c is null;

        private static CriteriaOperator? Unir(GroupOperatorType tipo, CriteriaOperator?[] operands)
        {
            var validos = operands.Where(o => o is not null).ToArray();
            return validos.Length switch { 0 => null, 1 => validos[0], _ => new GroupOperator(tipo, validos!) };
        }

        /// <summary>Valor del criterio para una fila, dados los valores de sus campos.</summary>
        internal abstract object? Evaluar(Func<string, object?> campo);

        /// <summary>Si la fila cumple el criterio.</summary>
        internal bool Cumple(Func<string, object?> campo) => Evaluar(campo) is true;

        internal static int? Comparar(object? a, object? b)
        {
            if (a is DBNull) a = null;
            if (b is DBNull) b = null;
            if (a == null || b == null) return a == null && b == null ? 0 : (int?)null;
            if (a is string || b is string || a is not IConvertible || b is not IConvertible || a is DateTime || b is DateTime)
                return a is IComparable ca && a.GetType() == b.GetType() ? ca.CompareTo(b)
                    : string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
        }

        internal static string Texto(object? v) => v is null or DBNull ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>Nombre de un campo: [Campo].</summary>
    public partial class OperandProperty : CriteriaOperator
    {
        public OperandProperty() { }
        public OperandProperty(string propertyName) { PropertyName = propertyName; }
        public string PropertyName { get; set; } = string.Empty;
        public override string ToString() => "[" + PropertyName + "]";
        internal override object? Evaluar(Func<string, object?> campo) => campo(PropertyName);
    }

    /// <summary>Valor constante.</summary>
    public partial class OperandValue : CriteriaOperator
    {
        public OperandValue() { }
        public OperandValue(object? value) { Value = value; }
        public object? Value { get; set; }

        public override string ToString() => Value switch
        {
            null => "?",
            string s => "'" + s.Replace("'", "''") + "'",
            bool b => b ? "True" : "False",
            DateTime d => "#" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "#",
            decimal m => m.ToString(CultureInfo.InvariantCulture) + "m",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value.ToString() ?? string.Empty,
        };

        internal override object? Evaluar(Func<string, object?> campo) => Value;
    }

    public partial class ConstantValue : OperandValue
    {
        public ConstantValue() { }
        public ConstantValue(object? value) : base(value) { }
    }

    public enum BinaryOperatorType { Equal, NotEqual, Greater, Less, LessOrEqual, GreaterOrEqual, Like, BitwiseAnd, BitwiseOr, BitwiseXor, Divide, Modulo, Multiply, Plus, Minus }

    /// <summary>Comparación de dos operandos.</summary>
    public partial class BinaryOperator : CriteriaOperator
    {
        public BinaryOperator() { }

        public BinaryOperator(CriteriaOperator leftOperand, CriteriaOperator rightOperand, BinaryOperatorType type)
        {
            LeftOperand = leftOperand;
            RightOperand = rightOperand;
            OperatorType = type;
        }

        public BinaryOperator(string propertyName, object? value, BinaryOperatorType type)
            : this(new OperandProperty(propertyName), value as CriteriaOperator ?? new OperandValue(value), type) { }

        public BinaryOperator(string propertyName, object? value) : this(propertyName, value, BinaryOperatorType.Equal) { }

        public CriteriaOperator? LeftOperand { get; set; }
        public CriteriaOperator? RightOperand { get; set; }
        public BinaryOperatorType OperatorType { get; set; }

        public override string ToString()
        {
            string op = OperatorType switch
            {
                BinaryOperatorType.Equal => "=", BinaryOperatorType.NotEqual => "<>", BinaryOperatorType.Greater => ">",
                BinaryOperatorType.Less => "<", BinaryOperatorType.LessOrEqual => "<=", BinaryOperatorType.GreaterOrEqual => ">=",
                BinaryOperatorType.Like => "Like", BinaryOperatorType.Plus => "+", BinaryOperatorType.Minus => "-",
                BinaryOperatorType.Multiply => "*", BinaryOperatorType.Divide => "/", BinaryOperatorType.Modulo => "%",
                BinaryOperatorType.BitwiseAnd => "&", BinaryOperatorType.BitwiseOr => "|", _ => "^",
            };
            return LeftOperand + " " + op + " " + RightOperand;
        }

        internal override object? Evaluar(Func<string, object?> campo)
        {
            var a = LeftOperand?.Evaluar(campo);
            var b = RightOperand?.Evaluar(campo);
            if (OperatorType == BinaryOperatorType.Like)
            {
                var patron = "^" + System.Text.RegularExpressions.Regex.Escape(Texto(b)).Replace("%", ".*").Replace("_", ".") + "$";
                return System.Text.RegularExpressions.Regex.IsMatch(Texto(a), patron, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            int? c = Comparar(a, b);
            // The arithmetic and bitwise operator types evaluate to null in this stub, so a row
            // never meets a criterion built on them, unlike DevExpress, which computes them.
            return OperatorType switch
            {
                BinaryOperatorType.Equal => c == 0,
                BinaryOperatorType.NotEqual => c != 0,
                BinaryOperatorType.Greater => c > 0,
                BinaryOperatorType.Less => c < 0,
                BinaryOperatorType.LessOrEqual => c <= 0,
                BinaryOperatorType.GreaterOrEqual => c >= 0,
                _ => null,
            };
        }
    }

    public enum GroupOperatorType { And, Or }

    /// <summary>Criterios unidos con And u Or.</summary>
    public partial class GroupOperator : CriteriaOperator
    {
        public GroupOperator() { }
        public GroupOperator(params CriteriaOperator[] operands) : this(GroupOperatorType.And, operands) { }
        public GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands) : this(type, (IEnumerable<CriteriaOperator>)operands) { }

        public GroupOperator(GroupOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            OperatorType = type;
            Operands.AddRange(operands.Where(o => o is not null));
        }

        public GroupOperatorType OperatorType { get; set; }
        public List<CriteriaOperator> Operands { get; } = new List<CriteriaOperator>();

        public override string ToString()
            => string.Join(OperatorType == GroupOperatorType.And ? " And " : " Or ", Operands.Select(o => "(" + o + ")"));

        internal override object? Evaluar(Func<string, object?> campo)
            => OperatorType == GroupOperatorType.And ? Operands.All(o => o.Cumple(campo)) : Operands.Any(o => o.Cumple(campo));
    }

    public enum UnaryOperatorType { BitwiseNot, Plus, Minus, Not, IsNull }

    public partial class UnaryOperator : CriteriaOperator
    {
        public UnaryOperator() { }

        public UnaryOperator(UnaryOperatorType operatorType, CriteriaOperator operand)
        {
            OperatorType = operatorType;
            Operand = operand;
        }

        public UnaryOperator(UnaryOperatorType operatorType, string propertyName) : this(operatorType, new OperandProperty(propertyName)) { }

        public UnaryOperatorType OperatorType { get; set; }
        public CriteriaOperator? Operand { get; set; }

        public override string ToString() => OperatorType switch
        {
            UnaryOperatorType.IsNull => Operand + " Is Null",
            UnaryOperatorType.Not => "Not " + Operand,
            UnaryOperatorType.Minus => "-" + Operand,
            UnaryOperatorType.Plus => "+" + Operand,
            _ => "~" + Operand,
        };

        internal override object? Evaluar(Func<string, object?> campo)
        {
            var v = Operand?.Evaluar(campo);
            // Minus, Plus and BitwiseNot give the operand's value unchanged in this stub, unlike
            // DevExpress, which applies the operation.
            return OperatorType switch
            {
                UnaryOperatorType.IsNull => v is null or DBNull,
                UnaryOperatorType.Not => !(v is true),
                _ => v,
            };
        }
    }

    public enum FunctionOperatorType { None, Custom, IsNullOrEmpty, Trim, Len, Substring, Upper, Lower, Concat, Contains, StartsWith, EndsWith, ToStr, Abs, Iif, IsNull }

    /// <summary>Función sobre operandos (Contains, StartsWith, Upper, ToStr...).</summary>
    public partial class FunctionOperator : CriteriaOperator
    {
        public FunctionOperator() { }
        public FunctionOperator(FunctionOperatorType type, params CriteriaOperator[] operands) : this(type, (IEnumerable<CriteriaOperator>)operands) { }

        public FunctionOperator(FunctionOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            OperatorType = type;
            Operands.AddRange(operands);
        }

        public FunctionOperatorType OperatorType { get; set; }
        public List<CriteriaOperator> Operands { get; } = new List<CriteriaOperator>();

        public override string ToString() => OperatorType + "(" + string.Join(", ", Operands.Select(o => o.ToString())) + ")";

        internal override object? Evaluar(Func<string, object?> campo)
        {
            var v = Operands.Select(o => o.Evaluar(campo)).ToArray();
            string T(int i) => i < v.Length ? Texto(v[i]) : string.Empty;
            // Substring and Iif evaluate to null in this stub, so a criterion built on them never
            // matches a row, unlike DevExpress, which computes both.
            return OperatorType switch
            {
                FunctionOperatorType.Contains => T(0).IndexOf(T(1), StringComparison.CurrentCultureIgnoreCase) >= 0,
                FunctionOperatorType.StartsWith => T(0).StartsWith(T(1), StringComparison.CurrentCultureIgnoreCase),
                FunctionOperatorType.EndsWith => T(0).EndsWith(T(1), StringComparison.CurrentCultureIgnoreCase),
                FunctionOperatorType.Upper => T(0).ToUpper(CultureInfo.CurrentCulture),
                FunctionOperatorType.Lower => T(0).ToLower(CultureInfo.CurrentCulture),
                FunctionOperatorType.Trim => T(0).Trim(),
                FunctionOperatorType.Len => T(0).Length,
                FunctionOperatorType.ToStr => T(0),
                FunctionOperatorType.Concat => string.Concat(v.Select(Texto)),
                FunctionOperatorType.IsNullOrEmpty => T(0).Length == 0,
                FunctionOperatorType.IsNull => v.Length > 0 && v[0] is null or DBNull,
                FunctionOperatorType.Abs => v.Length > 0 && v[0] is IConvertible ? Math.Abs(Convert.ToDecimal(v[0], CultureInfo.InvariantCulture)) : null,
                _ => null,
            };
        }
    }

    /// <summary>Condición de búsqueda del panel de búsqueda.</summary>
    public enum FilterCondition { Default, Contains, StartsWith, Like, Equals }
}
