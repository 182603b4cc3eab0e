/*
 * Builds JSON text by appending to a StringBuilder through chained calls; the caller supplies the
 * structure and must pair each Begin with its End. A stack holds, for each open object or array,
 * whether it has had an element yet. Separator uses that stack, together with the after-name flag,
 * to put commas only between elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObdeNix.ALPR.WebServer.Playback.Util
{
    /// <summary>A minimal JSON writer.</summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        private readonly Stack<bool> _firstInContainer = new Stack<bool>();
        /// <summary>
        /// Set by Property so the following value is written straight after the colon, with no
        /// comma.
        /// </summary>
        private bool _afterName;

        public JsonWriter BeginObject()
        {
            Separator();
            _sb.Append('{');
            _firstInContainer.Push(true);
            return this;
        }

        public JsonWriter EndObject()
        {
            // Ending only pops the flag; the container itself already counted as an element of its
            // parent through the Separator call in Begin.
            _firstInContainer.Pop();
            _sb.Append('}');
            return this;
        }

        public JsonWriter BeginArray()
        {
            Separator();
            _sb.Append('[');
            _firstInContainer.Push(true);
            return this;
        }

        public JsonWriter EndArray()
        {
            _firstInContainer.Pop();
            _sb.Append(']');
            return this;
        }

        public JsonWriter Property(string name)
        {
            Separator();
            // Names go through the same escaping as values.
            WriteString(name);
            _sb.Append(':');
            _afterName = true;
            return this;
        }

        /// <summary>
        /// A null string is written as the JSON literal null, not as an empty string.
        /// </summary>
        public JsonWriter String(string value)
        {
            Separator();
            if (value == null)
            {
                _sb.Append("null");
            }
            else
            {
                WriteString(value);
            }
            return this;
        }

        public JsonWriter Number(long value)
        {
            Separator();
            _sb.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public JsonWriter Bool(bool value)
        {
            Separator();
            _sb.Append(value ? "true" : "false");
            return this;
        }

        public JsonWriter Null()
        {
            Separator();
            _sb.Append("null");
            return this;
        }

        public JsonWriter Field(string name, string value)
        {
            return Property(name).String(value);
        }

        public JsonWriter Field(string name, long value)
        {
            return Property(name).Number(value);
        }

        public JsonWriter Field(string name, bool value)
        {
            return Property(name).Bool(value);
        }

        public override string ToString()
        {
            return _sb.ToString();
        }

        private void Separator()
        {
            if (_afterName)
            {
                _afterName = false;
                return;
            }
            // Outside any container no comma is written, so several top-level values run together.
            if (_firstInContainer.Count == 0)
            {
                return;
            }
            // For example BeginObject, Field("a", 1), Field("b", true), EndObject gives
            // {"a":1,"b":true}: the first property flips the flag to false without a comma, and
            // the second sees false and writes one.
            if (_firstInContainer.Peek())
            {
                _firstInContainer.Pop();
                _firstInContainer.Push(false);
            }
            else
            {
                _sb.Append(',');
            }
        }

        private void WriteString(string value)
        {
            _sb.Append('"');
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    case '\b': _sb.Append("\\b"); break;
                    case '\f': _sb.Append("\\f"); break;
                    default:
                        if (ch < 0x20)
                        {
                            _sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            _sb.Append(ch);
                        }
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
