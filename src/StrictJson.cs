using System;
using System.Collections.Generic;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal static class StrictJson
    {
        internal static void ValidateNoDuplicateKeys(string text)
        {
            // A null text fails the same way as malformed JSON.
            if (text == null) throw new BootstrapFailure("REGISTRY_JSON", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
            new Parser(text).ParseDocument();
        }

        private sealed class Parser
        {
            private readonly string _text;
            private int _position;
            internal Parser(string text) { _text = text; }
            /// <summary>
            /// The whole text must be a single value with only whitespace around it; an empty
            /// string, or characters after the value, fails.
            /// </summary>
            internal void ParseDocument() { SkipWhitespace(); ParseValue(); SkipWhitespace(); if (_position != _text.Length) Fail(); }
            private void ParseValue()
            {
                SkipWhitespace();
                if (_position >= _text.Length) Fail();
                char c = _text[_position];
                // Dispatches on the first character; anything that does not start an object,
                // array, string or literal is tried as a number and fails if it is not one.
                if (c == '{') ParseObject();
                else if (c == '[') ParseArray();
                else if (c == '"') ParseString();
                else if (c == 't') ParseLiteral("true");
                else if (c == 'f') ParseLiteral("false");
                else if (c == 'n') ParseLiteral("null");
                else ParseNumber();
            }
            private void ParseObject()
            {
                Expect('{');
                // The key set belongs to one object, so the same key may still appear in sibling
                // or nested objects.
                HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                SkipWhitespace();
                // An empty object is allowed. After a comma the next token must be a string key,
                // so a trailing comma such as {"a":1,} fails.
                if (TryConsume('}')) return;
                while (true)
                {
                    SkipWhitespace();
                    string key = ParseString();
                    if (!keys.Add(key)) throw new BootstrapFailure("REGISTRY_DUPLICATE_KEY", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה.");
                    SkipWhitespace(); Expect(':'); ParseValue(); SkipWhitespace();
                    if (TryConsume('}')) break;
                    Expect(',');
                }
            }
            private void ParseArray()
            {
                Expect('['); SkipWhitespace();
                // An empty array is allowed; a trailing comma as in [1,] fails because ParseValue
                // then sees ']' and tries it as a number.
                if (TryConsume(']')) return;
                while (true)
                {
                    ParseValue(); SkipWhitespace();
                    if (TryConsume(']')) break;
                    Expect(',');
                }
            }
            private string ParseString()
            {
                Expect('"');
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                while (true)
                {
                    if (_position >= _text.Length) Fail();
                    char c = _text[_position++];
                    if (c == '"') break;
                    // Raw characters below 0x20 are not allowed inside strings and must be escaped
                    // instead.
                    if (c < 0x20) Fail();
                    if (c == '\\')
                    {
                        if (_position >= _text.Length) Fail();
                        char e = _text[_position++];
                        // Escapes are decoded into the returned text, which the duplicate check
                        // relies on; any escape letter outside the JSON set fails.
                        if (e == '"' || e == '\\' || e == '/') result.Append(e);
                        else if (e == 'b') result.Append('\b');
                        else if (e == 'f') result.Append('\f');
                        else if (e == 'n') result.Append('\n');
                        else if (e == 'r') result.Append('\r');
                        else if (e == 't') result.Append('\t');
                        else if (e == 'u') result.Append(ParseUnicodeEscape());
                        else Fail();
                    }
                    else result.Append(c);
                }
                return result.ToString();
            }
            private char ParseUnicodeEscape()
            {
                // Reads exactly four hex digits and returns one UTF-16 unit; a character outside
                // the basic plane arrives as two escapes, each decoded on its own.
                if (_position + 4 > _text.Length) Fail();
                string hex = _text.Substring(_position, 4);
                int code;
                if (!int.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out code)) Fail();
                _position += 4; return (char)code;
            }
            private void ParseNumber()
            {
                int start = _position;
                TryConsume('-');
                // Follows the JSON number grammar: an optional minus, then either a lone 0 or a
                // digit 1-9 followed by digits, so "01" fails. A dot needs at least one digit
                // after it ("1." fails), and an exponent takes an optional sign but needs digits
                // ("1e+" fails).
                if (TryConsume('0'))
                {
                    if (_position < _text.Length && char.IsDigit(_text[_position])) Fail();
                }
                else
                {
                    if (_position >= _text.Length || _text[_position] < '1' || _text[_position] > '9') Fail();
                    while (_position < _text.Length && char.IsDigit(_text[_position])) _position++;
                }
                if (TryConsume('.'))
                {
                    int fraction = _position;
                    while (_position < _text.Length && char.IsDigit(_text[_position])) _position++;
                    if (fraction == _position) Fail();
                }
                if (_position < _text.Length && (_text[_position] == 'e' || _text[_position] == 'E'))
                {
                    _position++;
                    if (_position < _text.Length && (_text[_position] == '+' || _text[_position] == '-')) _position++;
                    int digits = _position;
                    while (_position < _text.Length && char.IsDigit(_text[_position])) _position++;
                    if (digits == _position) Fail();
                }
                if (start == _position) Fail();
            }
            private void ParseLiteral(string literal)
            {
                // The literal must match exactly; "tru" at the end of the text fails the length
                // check before any comparison.
                if (_position + literal.Length > _text.Length || !string.Equals(_text.Substring(_position, literal.Length), literal, StringComparison.Ordinal)) Fail();
                _position += literal.Length;
            }
            private void SkipWhitespace()
            {
                while (_position < _text.Length)
                {
                    char c = _text[_position];
                    // Only space, tab, carriage return and line feed count as whitespace.
                    if (c != ' ' && c != '\t' && c != '\r' && c != '\n') return;
                    _position++;
                }
            }
            private void Expect(char expected) { if (!TryConsume(expected)) Fail(); }
            private bool TryConsume(char expected)
            {
                if (_position < _text.Length && _text[_position] == expected) { _position++; return true; }
                return false;
            }
            /// <summary>
            /// Every grammar error shares one code and message, so the position of the problem is
            /// not reported.
            /// </summary>
            private static void Fail() { throw new BootstrapFailure("REGISTRY_JSON", "פרטי הגרסה שהתקבלו אינם תקינים.\nנסה שוב מאוחר יותר או פנה לתמיכה."); }
        }
    }
}
