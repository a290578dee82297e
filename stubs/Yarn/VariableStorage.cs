// Stand-in for Yarn Spinner's variable storage (Yarn.Unity): VariableStorageBehaviour and InMemoryVariableStorage,
// which holds Yarn's values (numbers as float, strings, bools) by "$name".
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Yarn.Unity
{
    public abstract class VariableStorageBehaviour : MonoBehaviour
    {
        public abstract bool TryGetValue<T>(string variableName, out T result);
        public abstract void SetValue(string variableName, string stringValue);
        public abstract void SetValue(string variableName, float floatValue);
        public abstract void SetValue(string variableName, bool boolValue);
    }

    public class InMemoryVariableStorage : VariableStorageBehaviour
    {
        readonly Dictionary<string, object> _variables = new();

        /// <summary>
        /// Unlike Yarn Spinner, which throws when the stored value is not already of type T, this
        /// stub converts it through YarnValues (a stored float read as string gives its text) and
        /// returns false only when that conversion fails.
        /// </summary>
        public override bool TryGetValue<T>(string variableName, out T result)
        {
            result = default;
            // Yarn Spinner requires variable names to begin with $ and throws otherwise, while
            // this stub stores and reads any non-null name.
            if (variableName == null || !_variables.TryGetValue(variableName, out var value)) return false;
            try
            {
                result = (T)YarnValues.ConvertTo(value, typeof(T));
                return true;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
            {
                return false;
            }
        }

        public override void SetValue(string variableName, string stringValue) => _variables[variableName] = stringValue ?? "";
        public override void SetValue(string variableName, float floatValue) => _variables[variableName] = floatValue;
        public override void SetValue(string variableName, bool boolValue) => _variables[variableName] = boolValue;
    }

    /// <summary>Yarn values (float, string, bool) and their conversions to and from C# parameter types.</summary>
    internal static class YarnValues
    {
        internal static object ConvertTo(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (value is string s) return Parse(s, type);
            if (type == typeof(string)) return Format(value);
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A command's text argument as the parameter's type; GameObjects and components are found by name.</summary>
        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(int)) return (int)Math.Round(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
            if (type == typeof(GameObject)) return GameObject.Find(text);
            if (typeof(Component).IsAssignableFrom(type)) return GameObject.Find(text)?.GetComponent(type);
            return Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
        }

        /// <summary>A C# value as a Yarn value: numbers become floats, enums their names.</summary>
        internal static object FromResult(object value) => value switch
        {
            null or string or bool or float => value,
            Enum e => e.ToString(),
            IConvertible c => c.ToSingle(CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static string Format(object value) => value switch
        {
            null => "",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static bool Truthy(object value) => value switch
        {
            bool b => b,
            float f => f != 0,
            string s => s.Length > 0,
            _ => value != null,
        };
    }
}
