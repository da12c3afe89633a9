/*
 * Checks that each ExecuteAsync call on a connection runs its action as one transaction and hands
 * back the action's result. The first action creates and fills a table and commits. The second
 * inserts a row and then fails on an update that matches nothing. The final row count shows that
 * the insert was undone.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Pritador.Fusion.Infrastructure.Database;

namespace Pritador.Tests.Infrastructure;

public class DatabaseTests
{
    /// <summary>
    /// count(*) always yields exactly one row, so the single Read is not checked before column 0 is
    /// read.
    /// </summary>
    private static int Count(DbContext ctx) => ctx.Command("select count(*) from items").ExecuteReader(r =>
    {
        r.Read();
        return r.GetInt32(0);
    });

    [Fact]
    public async Task Commands_run_in_the_transaction_and_a_failure_rolls_it_back()
    {
        // An in-memory SQLite database lives only while its connection is open, so every action in
        // this test goes through this one connection object.
        await using var connection = new SqliteConnection("Data Source=:memory:");

        await connection.ExecuteAsync(ctx =>
        {
            ctx.Command("create table items (id integer primary key, name text null)").ExecuteNonQuery();
            ctx.Command("insert into items (id, name) values (@id, @name)")
                .Parameter("@id", 1, DbType.Int32).Parameter("@name", "first").ExecuteNonQuery(n => n == 1);
            // Row 2 gets no name, so the query below reads it back as null through
            // GetStringOrNull.
            return ctx.Command("insert into items (id) values (2)").ExecuteNonQuery(throwOnError: true);
        });

        var names = await connection.ExecuteAsync(ctx => ctx.Command("select name from items order by id")
            .Query(r => r.GetStringOrNull(0)));
        Assert.Equal(["first", null], names);

        // An update that matches no row fails the action: the insert before it is undone.
        await Assert.ThrowsAsync<DataException>(() => connection.ExecuteAsync(ctx =>
        {
            ctx.Command("insert into items (id) values (3)").ExecuteNonQuery();
            return ctx.Command("update items set name = 'x' where id = 99").ExecuteNonQuery(throwIfNoRowsAffected: true);
        }));

        // Rows 1 and 2 remain and the rolled-back row 3 is gone, so the count is 2.
        Assert.Equal(2, await connection.ExecuteAsync(Count));
    }
}
