/*
 * Checks what ToSql returns for BlogContext queries: SQL that starts at the statement's outer FROM
 * clause, and parameters whose names, order and values follow the captured variables or raw-SQL
 * arguments.
 */
using LANBERO.Data.Repository.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class Blog
{
    public int Id { get; set; }
    public string Name { get; set; }
}

public class BlogContext : DbContext
{
    public DbSet<Blog> Blogs { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlServer("Server=localhost;Database=Blogs");
}

public class ToSqlTests
{
    private readonly BlogContext db = new BlogContext();

    [Fact]
    public void ReturnsSqlFromFromClauseWithCapturedParameters()
    {
        int id = 7;
        string name = "Tea";

        // The captured locals become @__id_0 and @__name_1, numbered in the order the lambda uses
        // them.
        var command = db.Blogs.Where(b => b.Id > id && b.Name == name).ToSql();

        Assert.StartsWith("FROM [Blogs] AS [b]", command.Sql);
        Assert.Contains("WHERE ([b].[Id] > @__id_0) AND ([b].[Name] = @__name_1)", command.Sql);
        Assert.Collection(command.Parameters,
            p => { Assert.Equal("@__id_0", p.ParameterName); Assert.Equal(7, p.Value); },
            p => { Assert.Equal("@__name_1", p.ParameterName); Assert.Equal("Tea", p.Value); });
    }

    [Fact]
    public void CutsAtTheStatementsOwnFrom()
    {
        string name = "Blog FROM me";

        // The first value holds the word FROM, and the second query puts a Count subquery with its
        // own FROM in the select list; both must still start at the outer FROM.
        var declared = db.Blogs.Where(b => b.Name != name).ToSql();
        var subquery = db.Blogs.Select(b => new { b.Id, N = db.Blogs.Count(x => x.Id < b.Id) }).ToSql();

        Assert.StartsWith("FROM [Blogs] AS [b]", declared.Sql);
        Assert.StartsWith("FROM [Blogs] AS [b]", subquery.Sql);
    }

    [Fact]
    public void TakesParameterValuesIntoTheSql()
    {
        var ids = new List<int> { 1, 2 };
        int id = 3;
        var given = new SqlParameter("@i", 9);

        // A captured list used with Contains is expected inline as IN (1, 2), which leaves no
        // parameters.
        var list = db.Blogs.Where(b => ids.Contains(b.Id)).ToSql();
        // The plain int argument becomes @p0, the given SqlParameter comes back as the same
        // object, and the raw SQL becomes a subquery after FROM.
        var fromSql = db.Blogs.FromSqlRaw("SELECT * FROM Blogs WHERE Id > {0} AND Id < {1}", id, given).Where(b => b.Id != 5).ToSql();

        Assert.Contains("WHERE [b].[Id] IN (1, 2)", list.Sql);
        Assert.Empty(list.Parameters);
        Assert.StartsWith("FROM (", fromSql.Sql);
        Assert.Collection(fromSql.Parameters,
            p => { Assert.Equal("@p0", p.ParameterName); Assert.Equal(3, p.Value); },
            p => Assert.Same(given, p));
    }
}
