/*
 * Builds SQL text fluently: every method appends to one shared StringBuilder and returns the same
 * instance, so calls chain in the order the statement reads. The dialect supplied at construction
 * escapes identifiers and string literals. Most clause helpers end with a newline, but Where,
 * Values, SelectAll and the subquery From do not. Delimited underlies lists, SET assignments and
 * join or WHERE conditions, calling a per-item callback with the item and its zero-based index.
 */
using System.Globalization;
using System.Text;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

/// <summary>
/// The callback appends to the builder it receives; Delimited ignores the value it returns.
/// </summary>
public delegate SqlBuilder SqlBuilderAction<in T>(SqlBuilder builder, T value, int index);

public class SqlBuilder
{
    /// <summary>
    /// Delimiter separates SET assignments, while And is the default joiner for Join and Where
    /// conditions.
    /// </summary>
    public static readonly string Delimiter = ",";
    public static readonly string And = $" AND ";
    public static readonly string Or = $" OR ";
    private SqlDialect Dialect { get; }
    private StringBuilder Builder { get; }

    public SqlBuilder(SqlDialect dialect)
        : this(new StringBuilder(), dialect) { }

    /// <summary>
    /// Writing into a caller's StringBuilder lets SQL follow text already there; both arguments are
    /// required.
    /// </summary>
    public SqlBuilder(StringBuilder builder, SqlDialect dialect)
    {
        Dialect = dialect ?? throw new ArgumentNullException(nameof(dialect));
        Builder = builder ?? throw new ArgumentNullException(nameof(builder));
    }

    public SqlBuilder Clear()
    {
        Builder.Clear();
        return this;
    }

    /// <summary>
    /// Emits INSERT INTO t (a,b) followed by a newline, with each column name escaped by the
    /// dialect.
    /// </summary>
    public SqlBuilder InsertInto(DbIdentifier table, IEnumerable<string> columns)
    {
        return Text("INSERT INTO ")
            .Id(table)
            .Columns(columns)
            .Line();
    }

    public SqlBuilder Update(DbIdentifier table, string? alias = default)
    {
        return Text("UPDATE ").Id(table, alias).Line();
    }

    /// <summary>
    /// Key conditions are joined with AND unless another delimiter is given, giving for example
    /// JOIN t AS s ON cond1 AND cond2.
    /// </summary>
    public SqlBuilder Join<T>(DbIdentifier table, string? alias, IEnumerable<T> keys, SqlBuilderAction<T> builder, string? delimiter = default)
    {
        return Text("JOIN ")
            .Id(table, alias).Token("ON")
            .Delimited(keys, builder, delimiter ?? And)
            .Line();
    }

    public SqlBuilder Set<T>(IEnumerable<T> conditions, SqlBuilderAction<T> builder)
    {
        return Text("SET ").Delimited(conditions, builder, Delimiter)
            .Line();
    }

    public SqlBuilder From(DbIdentifier table, string? alias = default)
    {
        Text("FROM ");
        Id(table, alias);
        return Line();
    }

    /// <summary>
    /// Wraps the subquery in parentheses and adds the alias, with no trailing newline.
    /// </summary>
    public SqlBuilder From(Action<SqlBuilder> expr, string? alias = default)
    {
        return Text("FROM ").Expr(expr).As(alias);
    }

    public SqlBuilder Expr(Action<SqlBuilder> builder)
    {
        Text("(");
        builder(this);
        Text(")");
        return this;
    }

    /// <summary>
    /// A null alias adds nothing; otherwise " AS alias" is written, and the alias is not escaped.
    /// </summary>
    public SqlBuilder As(string? alias)
    {
        if (alias == null) return this;
        return Token("AS").Text(alias);
    }

    /// <summary>
    /// With no columns this writes a bare SELECT and a newline; given columns are parenthesised, as
    /// with Columns' default.
    /// </summary>
    public SqlBuilder Select(params string[] columns)
    {
        Text("SELECT ");
        if (columns.Any())
        {
            Columns(columns);
        }

        return Line();
    }

    /// <summary>
    /// Adds no newline, so the next clause continues on the same line.
    /// </summary>
    public SqlBuilder SelectAll()
    {
        return Text("SELECT * ");
    }

    /// <summary>
    /// With wrapped set to false the columns form a plain comma list, e.g. SELECT s.a,s.b for alias
    /// s, with the names escaped.
    /// </summary>
    public SqlBuilder Select(IEnumerable<string> columns, string? alias = default, bool wrapped = true)
    {
        return Text("SELECT ")
            .Columns(columns, alias, wrapped)
            .Line();
    }

    /// <summary>
    /// Same shape as Join, but the conditions are always joined with AND.
    /// </summary>
    public SqlBuilder LeftJoin<T>(DbIdentifier table, string? alias, IEnumerable<T> keys, SqlBuilderAction<T> keyBuilder)
    {
        Text("LEFT JOIN ");
        Id(table, alias);
        Token("ON");
        Delimited(keys, keyBuilder, " AND ");
        Line();
        return this;
    }
    public SqlBuilder DropTable(string table)
    {
        return Text("DROP TABLE ").Id(table);
    }

    /// <summary>
    /// Writes VALUES (…) with each item rendered by Value(object), for example 1,NULL,'text'.
    /// </summary>
    public SqlBuilder Values(IEnumerable<object> values)
    {
        return Token("VALUES")
            .List(values, static (builder,value, _) => builder.Value(value));
    }

    public SqlBuilder Values<T>(IEnumerable<T> values, SqlBuilderAction<T> factory)
    {
        return Token("VALUES")
            .List(values, factory);
    }


    /// <summary>
    /// Integers are appended with StringBuilder's default formatting; doubles are written with the
    /// invariant culture, so the decimal separator is always a dot.
    /// </summary>
    public SqlBuilder Value(long value)
    {
        Builder.Append(value);
        return this;
    }

    public SqlBuilder Value(double value)
    {
        Builder.Append(value.ToString(CultureInfo.InvariantCulture));
        return this;
    }

    /// <summary>
    /// The dialect writes the literal with its quoting and escaping.
    /// </summary>
    public SqlBuilder Value(string value)
    {
        Dialect.EscapeString(Builder, value);
        return this;
    }

    /// <summary>
    /// Null writes NULL, and the following Append(null) adds nothing. Other non-string objects are
    /// appended via ToString under the current culture, unlike Value(double).
    /// </summary>
    public SqlBuilder Value(object? value)
    {
        if (value == null)
        {
            Builder.Append("NULL");
        }

        if (value is string s) return Value(s);
        Builder.Append(value);
        return this;
    }

    public SqlBuilder List<T>(IEnumerable<T> values, SqlBuilderAction<T> builder, string delimiter = ",")
    {
        return Text("(")
            .Delimited(values, builder, delimiter)
            .Text(")");
    }

    /// <summary>
    /// Appends the delimiter after every item and then trims the last one by shortening the
    /// StringBuilder, so three items give a,b,c and an empty sequence writes nothing.
    /// </summary>
    public SqlBuilder Delimited<T>(IEnumerable<T> values, SqlBuilderAction<T> builder, string delimiter = ",")
    {
        var count = 0;
        foreach (var value in values)
        {
            builder(this, value, count);
            ++count;
            Builder.Append(delimiter);
        }

        if (count > 0)
        {
            Builder.Length -= delimiter.Length;
        }

        return this;
    }

    public SqlBuilder Text(string text)
    {
        Builder.Append(text);
        return this;
    }


    public SqlBuilder End()
    {
        Builder.Append(';');
        return this;
    }

    /// <summary>
    /// Pads the keyword with a space on each side, so callers add no spaces of their own.
    /// </summary>
    public SqlBuilder Token(string value)
    {
        Builder.Append(' ');
        Builder.Append(value);
        Builder.Append(' ');
        return this;
    }

    public SqlBuilder Line()
    {
        Builder.AppendLine();
        return this;
    }

    /// <summary>
    /// Encloses the callback's output in parentheses after WHERE, with no newline.
    /// </summary>
    public SqlBuilder Where(Action<SqlBuilder> subquery)
    {
        Text("WHERE (");
        subquery(this);
        return Text(")");
    }

    /// <summary>
    /// Conditions are joined with AND by default, for example WHERE a=1 AND b=2.
    /// </summary>
    public SqlBuilder Where<T>(IEnumerable<T> values, SqlBuilderAction<T> builder, string? delimiter = default)
    {
        return Text("WHERE ")
            .Delimited(values, builder, delimiter ?? And);
    }

    /// <summary>
    /// The alias is written raw before the dot, and only the column name is escaped.
    /// </summary>
    public SqlBuilder Column(string name, string? alias = default)
    {
        if (alias != null)
        {
            Builder.Append(alias);
            Builder.Append('.');
        }

        return Id(name);
    }
    /// <summary>
    /// wrapped chooses a parenthesised List over a bare Delimited list.
    /// </summary>
    public SqlBuilder Columns(IEnumerable<string> columns, string? alias = default, bool wrapped = true)
    {
        SqlBuilderAction<string> func = (_, x, _) => Column(x, alias);
        return wrapped
            ? List(columns, func)
            : Delimited(columns, func);
    }

    /// <summary>
    /// Renders through the identifier's own ToString for the dialect, whereas Id(string) escapes
    /// via the dialect directly.
    /// </summary>
    public SqlBuilder Id(DbIdentifier ident, string? alias = default)
    {
        return Text(ident.ToString(Dialect)).As(alias);
    }

    public SqlBuilder Id(string value, string? alias = default)
    {
        Dialect.EscapeIdentifier(Builder, value);
        return As(alias);
    }

    public override string ToString() => Builder.ToString();
}
