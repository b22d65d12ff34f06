// Stands in for RazorEngine's TemplateBase (RazorEngine is not served): the base class of the
// compiled templates; @expressions are HTML-encoded, literal text and Raw(...) are written as
// they are.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RazorEngine.Templating
{
    public abstract class TemplateBase
    {
        private readonly StringWriter output = new StringWriter(CultureInfo.InvariantCulture);

        public dynamic Model { get; set; }

        public abstract void Execute();

        public string Run()
        {
            Execute();
            return output.ToString();
        }

        public void Write(object value)
        {
            var raw = value as RawString;
            output.Write(raw != null ? raw.Value : HtmlEncode(ToText(value)));
        }

        public void WriteLiteral(string literal)
        {
            output.Write(literal);
        }

        /// <summary>
        /// Writes text without encoding it.
        /// </summary>
        public RawString Raw(object value)
        {
            return new RawString(ToText(value));
        }

        /// <summary>
        /// Attributes holding code: a single null or false value drops the attribute, a single
        /// true value writes the attribute's name as its value; null or false parts of a longer
        /// value are left out.
        /// </summary>
        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params object[] values)
        {
            if (values.Length == 1)
            {
                var single = values[0] as Tuple<Tuple<string, int>, Tuple<object, int>, bool>;
                if (single != null)
                {
                    var value = single.Item2.Item1;
                    if (value == null || false.Equals(value)) return;
                    if (true.Equals(value))
                    {
                        output.Write(prefix.Item1);
                        output.Write(name);
                        output.Write(suffix.Item1);
                        return;
                    }
                }
            }

            output.Write(prefix.Item1);
            foreach (var part in values)
            {
                var literal = part as Tuple<Tuple<string, int>, Tuple<string, int>, bool>;
                if (literal != null)
                {
                    output.Write(literal.Item1.Item1);
                    output.Write(literal.Item2.Item1);
                    continue;
                }
                var code = part as Tuple<Tuple<string, int>, Tuple<object, int>, bool>;
                if (code != null && code.Item2.Item1 != null && !false.Equals(code.Item2.Item1))
                {
                    output.Write(code.Item1.Item1);
                    Write(code.Item2.Item1);
                }
            }
            output.Write(suffix.Item1);
        }

        /// <summary>
        /// Encodes the HTML special characters only, so Cyrillic text stays readable (subjects are
        /// rendered through here too).
        /// </summary>
        private static string HtmlEncode(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '<': builder.Append("&lt;"); break;
                    case '>': builder.Append("&gt;"); break;
                    case '&': builder.Append("&amp;"); break;
                    case '"': builder.Append("&quot;"); break;
                    case '\'': builder.Append("&#39;"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string ToText(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Text that Write passes through without HTML encoding.
    /// </summary>
    public class RawString
    {
        public RawString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
