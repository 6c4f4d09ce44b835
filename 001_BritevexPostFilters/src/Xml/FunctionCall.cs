/*
 * Parses an sm:Function expression once, into a resolved UserConverter method and its argument
 * list, and then evaluates it per row. Parse drives a small cursor-based reader (ReadArgument,
 * ReadLiteral, ReadName, Skip) that shares _position. It resolves the method by name and argument
 * count at parse time, so an unknown function fails before any row is processed. Invoke reads each
 * argument through GetValue, converts it to its parameter type and calls the method on the given
 * converter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Britevex.Core;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// An sm:Function expression: a call of a public UserConverter method by name, Name(arg, ...),
    /// or a single argument on its own. An argument is null, a 'literal' ('' inside for a quote), a
    /// number, FIELD (the current row as built so far), @FIELD (SourceRow: the field as it came from
    /// the source, before any function replaced it) or TABLE.FIELD (ComplexField: another table of
    /// the same object, its first row; the current row for the current table; every value of the
    /// column for an array parameter). Functions do not nest.
    /// </summary>
    public class FunctionCall
    {
        /// <summary>
        /// The argument type decides which other field is set: Table only for ComplexField, Name
        /// for Field, SourceRow and ComplexField, and Value for a literal string or a decimal
        /// number.
        /// </summary>
        private class Argument
        {
            public ArgumentType Type;
            public string Table;
            public string Name;
            public object Value;
        }

        private readonly string _expression;
        private readonly List<Argument> _arguments = new List<Argument>();
        /// <summary>
        /// Null when the expression is a single argument rather than a call; Invoke then just
        /// returns that argument's value.
        /// </summary>
        private MethodInfo _method;
        /// <summary>
        /// Read cursor shared by all the reading methods; each one advances it past what it
        /// consumed.
        /// </summary>
        private int _position;

        private FunctionCall(string expression)
        {
            _expression = expression;
        }

        public static FunctionCall Parse(string expression)
        {
            FunctionCall call = new FunctionCall(expression);
            Argument first = call.ReadArgument();
            // Only a plain name followed by '(' starts a call: Nvl(PRICE, 0) gives Nvl with a
            // Field and a Number argument, while A.B(x) stays a ComplexField and then fails on the
            // leftover text.
            if (first.Type == ArgumentType.Field && call.Skip('('))
            {
                // An empty list such as Now() is allowed and resolves a method with no parameters.
                if (!call.Skip(')'))
                {
                    do
                        call._arguments.Add(call.ReadArgument());
                    while (call.Skip(','));
                    if (!call.Skip(')'))
                        throw call.SyntaxError();
                }
                call._method = FindMethod(first.Name, call._arguments.Count);
            }
            else
                call._arguments.Add(first);
            // Trailing white space is accepted; any other leftover character is a syntax error.
            call.Skip(' ');
            if (call._position < expression.Length)
                throw call.SyntaxError();
            return call;
        }

        /// <summary>
        /// Evaluates the expression on a row of a table inside the object's DataSet; source holds
        /// the row's values as they came from the source (for @FIELD).
        /// </summary>
        public object Invoke(UserConverter converter, DataRow row, object[] source)
        {
            if (_method == null)
                return ConvertArgument(GetValue(_arguments[0], row, source, false), typeof(object));
            ParameterInfo[] parameters = _method.GetParameters();
            // For a params method the last parameter collects all remaining arguments: with
            // (string, params object[]) and four arguments, one is bound directly and three go
            // into the array; with exactly one argument the array is empty.
            int fixedCount = IsParams(parameters) ? parameters.Length - 1 : parameters.Length;
            object[] values = new object[parameters.Length];
            for (int i = 0; i < fixedCount; i++)
                values[i] = Bind(_arguments[i], parameters[i].ParameterType, row, source);
            if (fixedCount < parameters.Length)
            {
                Type type = parameters[fixedCount].ParameterType.GetElementType();
                Array rest = Array.CreateInstance(type, _arguments.Count - fixedCount);
                for (int i = fixedCount; i < _arguments.Count; i++)
                    rest.SetValue(Bind(_arguments[i], type, row, source), i - fixedCount);
                values[fixedCount] = rest;
            }
            try
            {
                return _method.Invoke(converter, values);
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is unwrapped so that the message names the expression and
                // gives the converter's own error.
                throw new BaseException(ex.InnerException, "Ошибка вычисления функции «{0}»: {1}", _expression, ex.InnerException.Message);
            }
        }

        /// <summary>
        /// A field without a value reaches a string parameter as "" (the functions test for empty
        /// strings); only the literal null stays null.
        /// </summary>
        private static object Bind(Argument argument, Type type, DataRow row, object[] source)
        {
            // An array parameter asks GetValue for all values of a TABLE.FIELD column instead of a
            // single one.
            object value = ConvertArgument(GetValue(argument, row, source, type.IsArray), type);
            return value == null && type == typeof(string) && argument.Type != ArgumentType.Null ? string.Empty : value;
        }

        private static bool IsParams(ParameterInfo[] parameters)
        {
            return parameters.Length > 0 && parameters[parameters.Length - 1].IsDefined(typeof(ParamArrayAttribute), false);
        }

        private static MethodInfo FindMethod(string name, int argumentCount)
        {
            // DeclaredOnly keeps inherited members such as ToString out, and IsSpecialName skips
            // property accessors. The name matches ignoring case, and the first method whose count
            // fits is taken; a params method needs at least its fixed parameters.
            foreach (MethodInfo method in typeof(UserConverter).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (method.IsSpecialName || !string.Equals(method.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (IsParams(parameters) ? argumentCount >= parameters.Length - 1 : argumentCount == parameters.Length)
                    return method;
            }
            throw new BaseException("Функция {0} с числом аргументов {1} не найдена", name, argumentCount);
        }

        private static object GetValue(Argument argument, DataRow row, object[] source, bool allValues)
        {
            switch (argument.Type)
            {
                case ArgumentType.Field:
                    // Field and SourceRow share the current table's column ordinal, so source must
                    // hold its values in that table's column order.
                    return row[Ordinal(row.Table, argument.Name)];
                case ArgumentType.SourceRow:
                    return source[Ordinal(row.Table, argument.Name)];
                case ArgumentType.ComplexField:
                    DataTable table = row.Table.DataSet.Tables[argument.Table];
                    if (table == null)
                        throw new BaseException("Таблица {0} не найдена в объекте", argument.Table);
                    int column = Ordinal(table, argument.Name);
                    // Deleted rows and null values are left out of the column list.
                    if (allValues)
                        return table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && !r.IsNull(column)).Select(r => r[column]).ToList();
                    if (table == row.Table)
                        return row[column];
                    // Another table with no rows gives null.
                    return table.Rows.Count == 0 ? null : table.Rows[0][column];
                default:
                    return argument.Value;
            }
        }

        private static int Ordinal(DataTable table, string name)
        {
            int ordinal = table.Columns.IndexOf(name);
            // IndexOf returns -1 for an unknown column, which becomes an error naming both the
            // field and the table.
            if (ordinal < 0)
                throw new BaseException("Поле {0} не найдено в таблице {1}", name, table.TableName);
            return ordinal;
        }

        /// <summary>
        /// Numbers handed to object parameters are decimals, so Decode and Nvl compare a field with a
        /// number literal by value.
        /// </summary>
        private static object ConvertArgument(object value, Type type)
        {
            if (type.IsArray)
            {
                // A list from GetValue is taken as it is; null or DBNull gives an empty array and
                // any other single value a one-element array. Each element is then converted to
                // the element type.
                IList items = value as IList ?? (value == null || value == DBNull.Value ? new object[0] : new[] { value });
                Type elementType = type.GetElementType();
                Array array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(ConvertArgument(items[i], elementType), i);
                return array;
            }
            // The TypeCode range SByte to Decimal covers the integer and floating types, so an
            // Int32 field holding 5 and the literal 5 both arrive as 5m.
            if (type == typeof(object) && value != null && Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal)
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return XmlFilterDocument.ConvertValue(value, type);
        }

        private Argument ReadArgument()
        {
            Skip(' ');
            if (_position >= _expression.Length)
                throw SyntaxError();
            char c = _expression[_position];
            // The first character picks the kind: a quote starts a literal, a digit, '-' or '.'
            // starts a number, '@' starts a source field, and anything else starts a name.
            if (c == '\'')
                return new Argument { Type = ArgumentType.Literal, Value = ReadLiteral() };
            if (char.IsDigit(c) || c == '-' || c == '.')
            {
                int start = _position++;
                // Only the first character may be '-'; the rest takes digits and dots, and
                // TryParse rejects cases such as '-' alone or 1.2.3.
                while (_position < _expression.Length && (char.IsDigit(_expression[_position]) || _expression[_position] == '.'))
                    _position++;
                decimal number;
                if (!decimal.TryParse(_expression.Substring(start, _position - start), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                    throw SyntaxError();
                return new Argument { Type = ArgumentType.Number, Value = number };
            }
            if (c == '@')
            {
                _position++;
                return new Argument { Type = ArgumentType.SourceRow, Name = ReadName() };
            }
            string name = ReadName();
            // null is matched ignoring case, before the dot check; a name followed by '.' is read
            // as TABLE.FIELD.
            if (string.Equals(name, "null", StringComparison.OrdinalIgnoreCase))
                return new Argument { Type = ArgumentType.Null };
            if (Skip('.'))
                return new Argument { Type = ArgumentType.ComplexField, Table = name, Name = ReadName() };
            return new Argument { Type = ArgumentType.Field, Name = name };
        }

        private string ReadLiteral()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            // The loop starts past the opening quote. For 'it''s' the first quote of the pair is
            // skipped and the second is appended, giving it's.
            for (_position++; _position < _expression.Length; _position++)
            {
                char c = _expression[_position];
                if (c == '\'')
                {
                    if (_position + 1 < _expression.Length && _expression[_position + 1] == '\'')
                        _position++;
                    else
                    {
                        _position++;
                        return result.ToString();
                    }
                }
                result.Append(c);
            }
            // Reaching the end without a closing quote is a syntax error.
            throw SyntaxError();
        }

        private string ReadName()
        {
            Skip(' ');
            int start = _position;
            while (_position < _expression.Length && (char.IsLetterOrDigit(_expression[_position]) || _expression[_position] == '_'))
                _position++;
            // An empty name, as after a trailing '@' or 'TABLE.', is a syntax error.
            if (start == _position)
                throw SyntaxError();
            return _expression.Substring(start, _position - start);
        }

        /// <summary>
        /// Skips white space, then the given character if it comes next.
        /// </summary>
        private bool Skip(char c)
        {
            while (_position < _expression.Length && char.IsWhiteSpace(_expression[_position]))
                _position++;
            // With ' ' only white space is consumed, and the result is always false.
            if (c == ' ' || _position >= _expression.Length || _expression[_position] != c)
                return false;
            _position++;
            return true;
        }

        private Exception SyntaxError()
        {
            // The position is reported counting from 1.
            return new BaseException("Ошибка в выражении функции «{0}» в позиции {1}", _expression, _position + 1);
        }
    }
}
