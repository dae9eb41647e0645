/*
 * Checks an SQL query against the project's generated grammar and reports the tables, aliases and
 * columns it names, and whether it has a LIMIT clause. Parse runs the lexer and parser with
 * CollectingErrorListener attached to both and stops at the first syntax error. Only an error-free
 * tree is walked by SafeSqlQueryVisitor to fill the result. Every failure path returns a result
 * flagged invalid, with a message and empty collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;

namespace sistemaStock.Services.SqlParsing;

/// <summary>
/// Utilidad de validación para consultas SQL apoyada en la gramática ANTLR generada para el proyecto.
/// </summary>
public class AntlrSqlValidator
{
    /// <summary>
    /// Analiza una consulta y devuelve metadatos relevantes sobre las tablas y columnas referenciadas.
    /// </summary>
    /// <param name="sql">Consulta a validar.</param>
    /// <returns>Resultado del análisis.</returns>
    public AntlrSqlValidationResult Parse(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return new AntlrSqlValidationResult(false, "La consulta está vacía.", Array.Empty<string>(), new Dictionary<string, string>(), Array.Empty<ColumnReference>(), false);
        }

        var errorListener = new CollectingErrorListener();

        try
        {
            var inputStream = new AntlrInputStream(sql);
            var lexer = new SafeSqlLexer(inputStream);
            var tokenStream = new CommonTokenStream(lexer);
            // The bail strategy makes the parser throw on the first syntax error instead of
            // recovering, so that error is reported by the catch blocks below.
            var parser = new SafeSqlParser(tokenStream)
            {
                ErrorHandler = new BailErrorStrategy()
            };

            // Removing the default listeners keeps errors off the console and routes them only to
            // errorListener. The lexer is included because its errors do not stop parsing.
            parser.RemoveErrorListeners();
            parser.AddErrorListener(errorListener);
            lexer.RemoveErrorListeners();
            lexer.AddErrorListener(errorListener);

            var tree = parser.query();

            // Needed even when no exception escaped: lexer errors are only recorded by the
            // listener, so a tree can come back for input with bad characters. Only the first
            // message is reported.
            if (errorListener.HasErrors)
            {
                return new AntlrSqlValidationResult(false, errorListener.FirstErrorMessage, Array.Empty<string>(), new Dictionary<string, string>(), Array.Empty<ColumnReference>(), false);
            }

            var visitor = new SafeSqlQueryVisitor();
            visitor.Visit(tree);

            return new AntlrSqlValidationResult(true, null, visitor.Tables, visitor.Aliases, visitor.Columns, visitor.HasLimit);
        }
        catch (RecognitionException recognitionException)
        {
            return new AntlrSqlValidationResult(false, recognitionException.Message, Array.Empty<string>(), new Dictionary<string, string>(), Array.Empty<ColumnReference>(), false);
        }
        catch (Exception ex)
        {
            // Any exception other than RecognitionException lands here, with its message kept
            // after a fixed prefix.
            return new AntlrSqlValidationResult(false, $"No se pudo interpretar la consulta proporcionada: {ex.Message}", Array.Empty<string>(), new Dictionary<string, string>(), Array.Empty<ColumnReference>(), false);
        }
    }
}

/// <summary>
/// Visitor que recopila información relevante sobre tablas y columnas usadas dentro de la consulta.
/// </summary>
internal class SafeSqlQueryVisitor : SafeSqlBaseVisitor<object?>
{
    public bool HasLimit { get; private set; }

    public HashSet<string> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ColumnReference> Columns { get; } = new();

    /// <summary>
    /// With no alias clause the alias is the table name itself, and the base call keeps the walk
    /// going into child nodes.
    /// </summary>
    public override object? VisitTableSource([NotNull] SafeSqlParser.TableSourceContext context)
    {
        var tableName = context.IDENTIFIER().GetText();
        var alias = context.aliasClause()?.IDENTIFIER()?.GetText() ?? tableName;
        RegisterTable(tableName, alias);
        return base.VisitTableSource(context);
    }

    public override object? VisitJoinClause([NotNull] SafeSqlParser.JoinClauseContext context)
    {
        var tableName = context.IDENTIFIER().GetText();
        var alias = context.aliasClause()?.IDENTIFIER()?.GetText() ?? tableName;
        RegisterTable(tableName, alias);
        return base.VisitJoinClause(context);
    }

    /// <summary>
    /// A qualified name such as p.nombre becomes (p, nombre), and an unqualified one gets a null
    /// qualifier. The qualifier is stored as written and can be resolved through Aliases;
    /// identifiers after the second are ignored.
    /// </summary>
    public override object? VisitColumnName([NotNull] SafeSqlParser.ColumnNameContext context)
    {
        var identifiers = context.IDENTIFIER();
        string? qualifier = identifiers.Length > 1 ? identifiers[0].GetText() : null;
        var column = identifiers.Length > 1 ? identifiers[1].GetText() : identifiers[0].GetText();
        Columns.Add(new ColumnReference(qualifier, column));
        return base.VisitColumnName(context);
    }

    /// <summary>
    /// Set by any LIMIT clause the walk reaches, and never reset to false.
    /// </summary>
    public override object? VisitLimitClause([NotNull] SafeSqlParser.LimitClauseContext context)
    {
        HasLimit = true;
        return base.VisitLimitClause(context);
    }

    /// <summary>
    /// Both the alias and the table's own name map to the table, so either qualifier resolves. For
    /// example, FROM productos p JOIN ventas v gives Tables {productos, ventas}, with p and
    /// productos mapping to productos and v and ventas to ventas. A later registration with the
    /// same alias overwrites the earlier one.
    /// </summary>
    private void RegisterTable(string tableName, string alias)
    {
        Tables.Add(tableName);
        Aliases[alias] = tableName;
        Aliases[tableName] = tableName;
    }
}

/// <summary>
/// Error listener que recopila errores sintácticos para reportarlos al llamador.
/// </summary>
internal class CollectingErrorListener : IAntlrErrorListener<IToken>, IAntlrErrorListener<int>
{
    private readonly List<string> _messages = new();

    public bool HasErrors => _messages.Count > 0;
    public string? FirstErrorMessage => _messages.FirstOrDefault();

    /// <summary>
    /// The IToken overload receives parser errors and the int overload receives lexer errors. Both
    /// record line:column plus the runtime's text, in arrival order.
    /// </summary>
    public void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
    {
        _messages.Add($"Error de sintaxis en la posición {line}:{charPositionInLine}: {msg}");
    }

    public void SyntaxError(TextWriter output, IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
    {
        _messages.Add($"Error de sintaxis en la posición {line}:{charPositionInLine}: {msg}");
    }
}
