/*
 * A hand-written ANTLR lexer that scans the whole input as one string rather than using generated
 * tables. NextToken skips whitespace and comments, then reads one identifier or keyword, number,
 * quoted string, parameter or operator starting at _pos. Each token is a CommonToken whose start
 * and stop are indexes into the original char stream. Avanzar is the only method that moves _pos,
 * and it keeps _line and _column in step. Bad input is reported to the error listeners and
 * scanning goes on, so the parser receives only well-formed tokens followed by a final EOF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Antlr4.Runtime;

/// <summary>
/// Lexer de la gramática SafeSql: produce los tokens que espera <see cref="SafeSqlParser"/>.
/// Las palabras clave no distinguen mayúsculas; espacios y comentarios no llegan al parser. Un
/// carácter fuera de la gramática se informa a los listeners de error y se descarta.
/// </summary>
public class SafeSqlLexer : Lexer
{
    /// <summary>
    /// Lookup ignores case, so "select" and "Select" both map to SELECT; any word that is not found
    /// becomes IDENTIFIER.
    /// </summary>
    private static readonly Dictionary<string, int> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SELECT"] = SafeSqlParser.SELECT,
        ["FROM"] = SafeSqlParser.FROM,
        ["WHERE"] = SafeSqlParser.WHERE,
        ["LIMIT"] = SafeSqlParser.LIMIT,
        ["ORDER"] = SafeSqlParser.ORDER,
        ["BY"] = SafeSqlParser.BY,
        ["AS"] = SafeSqlParser.AS,
        ["JOIN"] = SafeSqlParser.JOIN,
        ["ON"] = SafeSqlParser.ON,
        ["AND"] = SafeSqlParser.AND,
        ["OR"] = SafeSqlParser.OR,
        ["LIKE"] = SafeSqlParser.LIKE,
        ["ASC"] = SafeSqlParser.ASC,
        ["DESC"] = SafeSqlParser.DESC,
        ["DISTINCT"] = SafeSqlParser.DISTINCT
    };

    /// <summary>
    /// Only exposed through RuleNames for ANTLR diagnostics; the scanning code never reads it.
    /// </summary>
    private static readonly string[] _ruleNames =
    {
        "SELECT", "FROM", "WHERE", "LIMIT", "ORDER", "BY", "AS", "JOIN", "ON", "AND",
        "OR", "LIKE", "ASC", "DESC", "DISTINCT", "EQ", "NEQ", "LT", "LTE", "GT", "GTE",
        "STAR", "COMMA", "DOT", "PARAM", "NUMBER", "STRING", "IDENTIFIER",
        "LINE_COMMENT", "BLOCK_COMMENT", "WS"
    };

    private readonly ICharStream _chars;
    /// <summary>
    /// The whole input is copied once at construction and every scan works on this string, never
    /// consuming the stream, so _pos is both the scan cursor and the char index used for token
    /// start and stop.
    /// </summary>
    private readonly string _text;
    private int _pos;
    private int _line = 1;
    /// <summary>
    /// Lines count from one and columns from zero, as ANTLR expects.
    /// </summary>
    private int _column;

    public SafeSqlLexer(ICharStream input) : this(input, Console.Out, Console.Error) { }

    public SafeSqlLexer(ICharStream input, TextWriter output, TextWriter errorOutput)
        : base(input, output, errorOutput)
    {
        _chars = input;
        // ANTLR intervals include both ends, hence Size - 1; an empty stream gives empty text, so
        // the first NextToken returns EOF.
        _text = input.Size > 0 ? input.GetText(new Antlr4.Runtime.Misc.Interval(0, input.Size - 1)) : string.Empty;
    }

    public override string[] RuleNames => _ruleNames;

    public override IVocabulary Vocabulary => SafeSqlParser.DefaultVocabulary;

    public override string GrammarFileName => "SafeSql.g4";

    /// <summary>
    /// Routes the base Lexer's Line and Column to the counters that Avanzar maintains.
    /// </summary>
    public override int Line { get => _line; set => _line = value; }

    public override int Column { get => _column; set => _column = value; }

    public override IToken NextToken()
    {
        while (true)
        {
            // Skipping runs before the end check so that trailing whitespace or comments lead
            // straight to EOF.
            SkipWhitespaceAndComments();
            if (_pos >= _text.Length)
                return Crear(TokenConstants.EOF, _pos, _pos - 1, _line, _column);

            // Position is captured before any advance so the token reports where it begins, not
            // where scanning stopped.
            int start = _pos;
            int line = _line;
            int column = _column;
            char c = _text[_pos];

            if (char.IsLetter(c) || c == '_')
            {
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
                    Avanzar();
                var word = _text.Substring(start, _pos - start);
                return Crear(Keywords.TryGetValue(word, out var keyword) ? keyword : SafeSqlParser.IDENTIFIER, start, _pos - 1, line, column);
            }

            if (char.IsDigit(c))
            {
                LeerDigitos();
                // A fraction is read only when a digit follows the dot: "12.5" is one NUMBER,
                // "12." is NUMBER then DOT, and "1.2.3" is NUMBER 1.2, DOT, NUMBER 3.
                if (_pos + 1 < _text.Length && _text[_pos] == '.' && char.IsDigit(_text[_pos + 1]))
                {
                    Avanzar();
                    LeerDigitos();
                }
                return Crear(SafeSqlParser.NUMBER, start, _pos - 1, line, column);
            }

            if (c == '\'')
            {
                Avanzar();
                while (_pos < _text.Length)
                {
                    if (_text[_pos] == '\'')
                    {
                        // Una comilla doble ('') es una comilla escapada dentro del texto.
                        if (_pos + 1 < _text.Length && _text[_pos + 1] == '\'')
                        {
                            Avanzar();
                            Avanzar();
                            continue;
                        }
                        Avanzar();
                        // The token keeps both outer quotes and any doubled quotes unchanged, so
                        // 'it''s' is one STRING seven characters long.
                        return Crear(SafeSqlParser.STRING, start, _pos - 1, line, column);
                    }
                    Avanzar();
                }
                // An unclosed string has already consumed the rest of the input; the error points
                // at the opening quote, and the next loop pass returns EOF.
                Reportar(line, column, "cadena sin cerrar");
                continue;
            }

            // @name and :name need a letter or underscore right after the prefix; a lone '@' or
            // ':' falls through to the switch and is reported as unrecognized.
            if ((c == '@' || c == ':') && _pos + 1 < _text.Length && (char.IsLetter(_text[_pos + 1]) || _text[_pos + 1] == '_'))
            {
                Avanzar();
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
                    Avanzar();
                return Crear(SafeSqlParser.PARAM, start, _pos - 1, line, column);
            }

            // '\0' stands in for the lookahead at the last character, so the switch never indexes
            // past the end.
            char next = _pos + 1 < _text.Length ? _text[_pos + 1] : '\0';
            // Arms are tried in order, so "<>" and "<=" are matched before a plain "<"; a '!'
            // without '=' becomes InvalidType.
            int type = c switch
            {
                '?' => SafeSqlParser.PARAM,
                '=' => SafeSqlParser.EQ,
                '!' when next == '=' => SafeSqlParser.NEQ,
                '<' when next == '>' => SafeSqlParser.NEQ,
                '<' when next == '=' => SafeSqlParser.LTE,
                '<' => SafeSqlParser.LT,
                '>' when next == '=' => SafeSqlParser.GTE,
                '>' => SafeSqlParser.GT,
                '*' => SafeSqlParser.STAR,
                ',' => SafeSqlParser.COMMA,
                '.' => SafeSqlParser.DOT,
                _ => TokenConstants.InvalidType
            };

            if (type == TokenConstants.InvalidType)
            {
                // Exactly one bad character is dropped before reporting, so scanning resumes at
                // the next character.
                Avanzar();
                Reportar(line, column, $"token no reconocido: '{c}'");
                continue;
            }

            Avanzar();
            // "!=", "<>", "<=" and ">=" are two characters long, so the second one is consumed
            // here.
            if (type is SafeSqlParser.NEQ or SafeSqlParser.LTE or SafeSqlParser.GTE)
                Avanzar();
            return Crear(type, start, _pos - 1, line, column);
        }
    }

    /// <summary>
    /// Loops so that runs of whitespace and comments in any order are all skipped, and stops at the
    /// first character that can start a token.
    /// </summary>
    private void SkipWhitespaceAndComments()
    {
        while (_pos < _text.Length)
        {
            char c = _text[_pos];
            if (char.IsWhiteSpace(c))
            {
                Avanzar();
            }
            else if (c == '-' && _pos + 1 < _text.Length && _text[_pos + 1] == '-')
            {
                // The line comment stops before the newline, which the next pass then consumes as
                // whitespace.
                while (_pos < _text.Length && _text[_pos] != '\n' && _text[_pos] != '\r')
                    Avanzar();
            }
            else if (c == '/' && _pos + 1 < _text.Length && _text[_pos + 1] == '*')
            {
                int line = _line, column = _column;
                Avanzar();
                Avanzar();
                while (_pos < _text.Length && !(_text[_pos] == '*' && _pos + 1 < _text.Length && _text[_pos + 1] == '/'))
                    Avanzar();
                if (_pos >= _text.Length)
                {
                    Reportar(line, column, "comentario sin cerrar");
                    return;
                }
                Avanzar();
                Avanzar();
            }
            else
            {
                return;
            }
        }
    }

    private void LeerDigitos()
    {
        while (_pos < _text.Length && char.IsDigit(_text[_pos]))
            Avanzar();
    }

    private void Avanzar()
    {
        // Only '\n' starts a new line; in "\r\n" the '\r' just moves the column. Callers must
        // ensure _pos is inside the text.
        if (_text[_pos] == '\n')
        {
            _line++;
            _column = 0;
        }
        else
        {
            _column++;
        }
        _pos++;
    }

    private IToken Crear(int type, int start, int stop, int line, int column)
    {
        // Pairing the token with this lexer and the char stream lets CommonToken fetch its text
        // from the stream over start..stop on demand.
        var token = new CommonToken(Tuple.Create<ITokenSource, ICharStream>(this, _chars), type, TokenConstants.DefaultChannel, start, stop)
        {
            Line = line,
            Column = column
        };
        if (type == TokenConstants.EOF)
            token.Text = "<EOF>";
        return token;
    }

    private void Reportar(int line, int column, string message)
    {
        // Reported with no offending symbol or exception; this does not throw, so NextToken keeps
        // scanning.
        ErrorListenerDispatch.SyntaxError(ErrorOutput, this, TokenConstants.InvalidType, line, column, message, null);
    }
}
