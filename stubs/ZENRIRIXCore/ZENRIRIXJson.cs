// Stands in for the ZENRIRIXCore shared library: its JSON value model (global namespace, as the library exposes it), with a real parser and writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Any JSON value.</summary>
public abstract class ZENRIRIXJsonValue
{
    internal abstract void WriteTo(StringBuilder text, bool indent, int depth);
}

public sealed class ZENRIRIXJsonNull : ZENRIRIXJsonValue
{
    public static readonly ZENRIRIXJsonNull Instance = new ZENRIRIXJsonNull();

    private ZENRIRIXJsonNull()
    {
    }

    internal override void WriteTo(StringBuilder text, bool indent, int depth) => text.Append("null");
}

public sealed class ZENRIRIXJsonBool : ZENRIRIXJsonValue
{
    public ZENRIRIXJsonBool(bool value)
    {
        Value = value;
    }

    public bool Value { get; }

    internal override void WriteTo(StringBuilder text, bool indent, int depth) => text.Append(Value ? "true" : "false");
}

/// <summary>A number kept as its JSON text, so callers parse it at the precision they need.</summary>
public sealed class ZENRIRIXJsonNumber : ZENRIRIXJsonValue
{
    public ZENRIRIXJsonNumber(string raw)
    {
        Raw = raw ?? throw new ArgumentNullException(nameof(raw));
    }

    public string Raw { get; }

    internal override void WriteTo(StringBuilder text, bool indent, int depth) => text.Append(Raw);
}

public sealed class ZENRIRIXJsonString : ZENRIRIXJsonValue
{
    public ZENRIRIXJsonString(string value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Value { get; }

    internal override void WriteTo(StringBuilder text, bool indent, int depth) => ZENRIRIXJson.WriteString(text, Value);
}

public sealed class ZENRIRIXJsonArray : ZENRIRIXJsonValue
{
    private readonly List<ZENRIRIXJsonValue> _items = new List<ZENRIRIXJsonValue>();

    public int Count => _items.Count;

    public IReadOnlyList<ZENRIRIXJsonValue> Items => _items;

    /// <summary>A null item is stored as JSON null.</summary>
    public void Add(ZENRIRIXJsonValue value)
    {
        _items.Add(value ?? ZENRIRIXJsonNull.Instance);
    }

    public ZENRIRIXJsonObject AddObject()
    {
        var child = new ZENRIRIXJsonObject();
        _items.Add(child);
        return child;
    }

    internal override void WriteTo(StringBuilder text, bool indent, int depth)
    {
        if (_items.Count == 0)
        {
            text.Append("[]");
            return;
        }
        text.Append('[');
        for (int i = 0; i < _items.Count; i++)
        {
            if (i > 0) text.Append(',');
            ZENRIRIXJson.NewLine(text, indent, depth + 1);
            _items[i].WriteTo(text, indent, depth + 1);
        }
        ZENRIRIXJson.NewLine(text, indent, depth);
        text.Append(']');
    }
}

/// <summary>An object whose members keep the order they were first set in.</summary>
public sealed class ZENRIRIXJsonObject : ZENRIRIXJsonValue
{
    private readonly List<KeyValuePair<string, ZENRIRIXJsonValue>> _members = new List<KeyValuePair<string, ZENRIRIXJsonValue>>();
    private readonly Dictionary<string, int> _index = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>The member's value (JSON null as <see cref="ZENRIRIXJsonNull"/>), or null when there is no such member.</summary>
    public ZENRIRIXJsonValue GetValue(string name)
    {
        return name != null && _index.TryGetValue(name, out int at) ? _members[at].Value : null;
    }

    /// <summary>Sets or replaces a member; a null value is stored as JSON null.</summary>
    public void Set(string name, ZENRIRIXJsonValue value)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        var member = new KeyValuePair<string, ZENRIRIXJsonValue>(name, value ?? ZENRIRIXJsonNull.Instance);
        if (_index.TryGetValue(name, out int at))
        {
            _members[at] = member;
        }
        else
        {
            _index.Add(name, _members.Count);
            _members.Add(member);
        }
    }

    /// <summary>A null string is stored as JSON null.</summary>
    public void SetString(string name, string value) => Set(name, value != null ? new ZENRIRIXJsonString(value) : null);

    public void SetInt(string name, int value) => Set(name, new ZENRIRIXJsonNumber(value.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Finite values are written so they read back exactly; NaN and infinities have no JSON form and are stored as null.</summary>
    public void SetFloat(string name, float value)
    {
        Set(name, float.IsNaN(value) || float.IsInfinity(value)
            ? null
            : new ZENRIRIXJsonNumber(value.ToString("R", CultureInfo.InvariantCulture)));
    }

    public void SetBool(string name, bool value) => Set(name, new ZENRIRIXJsonBool(value));

    public ZENRIRIXJsonObject SetObject(string name)
    {
        var child = new ZENRIRIXJsonObject();
        Set(name, child);
        return child;
    }

    public ZENRIRIXJsonArray SetArray(string name)
    {
        var child = new ZENRIRIXJsonArray();
        Set(name, child);
        return child;
    }

    internal override void WriteTo(StringBuilder text, bool indent, int depth)
    {
        if (_members.Count == 0)
        {
            text.Append("{}");
            return;
        }
        text.Append('{');
        for (int i = 0; i < _members.Count; i++)
        {
            if (i > 0) text.Append(',');
            ZENRIRIXJson.NewLine(text, indent, depth + 1);
            ZENRIRIXJson.WriteString(text, _members[i].Key);
            text.Append(indent ? ": " : ":");
            _members[i].Value.WriteTo(text, indent, depth + 1);
        }
        ZENRIRIXJson.NewLine(text, indent, depth);
        text.Append('}');
    }
}

/// <summary>Parses and writes JSON text (RFC 8259).</summary>
public static class ZENRIRIXJson
{
    private const int MaxDepth = 128;

    /// <summary>Parses a document whose top level is an object. On failure the error names the problem and its character offset.</summary>
    public static bool TryParse(string text, out ZENRIRIXJsonObject root, out string error)
    {
        root = null;
        error = null;
        if (text == null)
        {
            error = "no JSON text";
            return false;
        }
        var parser = new Parser(text);
        try
        {
            parser.SkipWhitespace();
            ZENRIRIXJsonValue value = parser.ReadValue(0);
            parser.SkipWhitespace();
            if (!parser.AtEnd) throw parser.Fail("unexpected text after the JSON value");
            root = value as ZENRIRIXJsonObject;
            if (root == null)
            {
                error = "the top-level JSON value is not an object";
                return false;
            }
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static string Write(ZENRIRIXJsonValue value, bool indent)
    {
        var text = new StringBuilder();
        (value ?? ZENRIRIXJsonNull.Instance).WriteTo(text, indent, 0);
        return text.ToString();
    }

    internal static void NewLine(StringBuilder text, bool indent, int depth)
    {
        if (!indent) return;
        text.Append('\n');
        text.Append(' ', depth * 2);
    }

    internal static void WriteString(StringBuilder text, string value)
    {
        text.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\b': text.Append("\\b"); break;
                case '\f': text.Append("\\f"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                default:
                    if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else text.Append(c);
                    break;
            }
        }
        text.Append('"');
    }

    private sealed class Parser
    {
        private readonly string _text;
        private int _at;

        internal Parser(string text)
        {
            _text = text;
        }

        internal bool AtEnd => _at >= _text.Length;

        internal FormatException Fail(string problem) => new FormatException(problem + " at offset " + _at.ToString(CultureInfo.InvariantCulture));

        internal void SkipWhitespace()
        {
            while (_at < _text.Length && (_text[_at] == ' ' || _text[_at] == '\t' || _text[_at] == '\n' || _text[_at] == '\r')) _at++;
        }

        internal ZENRIRIXJsonValue ReadValue(int depth)
        {
            if (depth > MaxDepth) throw Fail("JSON nested too deeply");
            if (AtEnd) throw Fail("unexpected end of JSON text");
            char c = _text[_at];
            switch (c)
            {
                case '{': return ReadObject(depth);
                case '[': return ReadArray(depth);
                case '"': return new ZENRIRIXJsonString(ReadString());
                case 't': Expect("true"); return new ZENRIRIXJsonBool(true);
                case 'f': Expect("false"); return new ZENRIRIXJsonBool(false);
                case 'n': Expect("null"); return ZENRIRIXJsonNull.Instance;
                default:
                    if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                    throw Fail("unexpected character '" + c + "'");
            }
        }

        private ZENRIRIXJsonObject ReadObject(int depth)
        {
            var result = new ZENRIRIXJsonObject();
            _at++;
            SkipWhitespace();
            if (!AtEnd && _text[_at] == '}')
            {
                _at++;
                return result;
            }
            while (true)
            {
                SkipWhitespace();
                if (AtEnd || _text[_at] != '"') throw Fail("expected a member name");
                string name = ReadString();
                SkipWhitespace();
                if (AtEnd || _text[_at] != ':') throw Fail("expected ':' after a member name");
                _at++;
                SkipWhitespace();
                result.Set(name, ReadValue(depth + 1));
                SkipWhitespace();
                if (AtEnd) throw Fail("unterminated object");
                if (_text[_at] == ',')
                {
                    _at++;
                    continue;
                }
                if (_text[_at] == '}')
                {
                    _at++;
                    return result;
                }
                throw Fail("expected ',' or '}' in an object");
            }
        }

        private ZENRIRIXJsonArray ReadArray(int depth)
        {
            var result = new ZENRIRIXJsonArray();
            _at++;
            SkipWhitespace();
            if (!AtEnd && _text[_at] == ']')
            {
                _at++;
                return result;
            }
            while (true)
            {
                SkipWhitespace();
                result.Add(ReadValue(depth + 1));
                SkipWhitespace();
                if (AtEnd) throw Fail("unterminated array");
                if (_text[_at] == ',')
                {
                    _at++;
                    continue;
                }
                if (_text[_at] == ']')
                {
                    _at++;
                    return result;
                }
                throw Fail("expected ',' or ']' in an array");
            }
        }

        private string ReadString()
        {
            _at++;
            var value = new StringBuilder();
            while (true)
            {
                if (AtEnd) throw Fail("unterminated string");
                char c = _text[_at++];
                if (c == '"') return value.ToString();
                if (c < ' ') throw Fail("control character in a string");
                if (c != '\\')
                {
                    value.Append(c);
                    continue;
                }
                if (AtEnd) throw Fail("unterminated escape");
                char e = _text[_at++];
                switch (e)
                {
                    case '"': value.Append('"'); break;
                    case '\\': value.Append('\\'); break;
                    case '/': value.Append('/'); break;
                    case 'b': value.Append('\b'); break;
                    case 'f': value.Append('\f'); break;
                    case 'n': value.Append('\n'); break;
                    case 'r': value.Append('\r'); break;
                    case 't': value.Append('\t'); break;
                    case 'u':
                        if (_at + 4 > _text.Length
                            || !int.TryParse(_text.Substring(_at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        {
                            throw Fail("bad \\u escape");
                        }
                        value.Append((char)code);
                        _at += 4;
                        break;
                    default:
                        throw Fail("unknown escape '\\" + e + "'");
                }
            }
        }

        private ZENRIRIXJsonNumber ReadNumber()
        {
            int start = _at;
            if (_text[_at] == '-') _at++;
            if (AtEnd || !IsDigit(_text[_at])) throw Fail("bad number");
            if (_text[_at] == '0') _at++;
            else SkipDigits();
            if (!AtEnd && _text[_at] == '.')
            {
                _at++;
                if (AtEnd || !IsDigit(_text[_at])) throw Fail("bad number fraction");
                SkipDigits();
            }
            if (!AtEnd && (_text[_at] == 'e' || _text[_at] == 'E'))
            {
                _at++;
                if (!AtEnd && (_text[_at] == '+' || _text[_at] == '-')) _at++;
                if (AtEnd || !IsDigit(_text[_at])) throw Fail("bad number exponent");
                SkipDigits();
            }
            return new ZENRIRIXJsonNumber(_text.Substring(start, _at - start));
        }

        private static bool IsDigit(char c) => c >= '0' && c <= '9';

        private void SkipDigits()
        {
            while (_at < _text.Length && _text[_at] >= '0' && _text[_at] <= '9') _at++;
        }

        private void Expect(string word)
        {
            if (string.CompareOrdinal(_text, _at, word, 0, word.Length) != 0) throw Fail("expected '" + word + "'");
            _at += word.Length;
        }
    }
}
