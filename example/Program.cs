/*
 * Translates a filtered product query to SQL without running it, then prints the SQL text and each
 * parameter's name and value; ShopContext supplies only the model and SQL Server provider.
 */
using LANBERO.Data.Repository.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

var db = new ShopContext();
int minId = 10;
string name = "Tea";
// The locals minId and name are captured by the lambda, so they come back as parameters.
var command = db.Products.Where(p => p.Id > minId && p.Name == name).ToSql();
Console.WriteLine(command.Sql);
foreach (var p in command.Parameters)
    Console.WriteLine($"{p.ParameterName} = {p.Value}");

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; }
}

public class ShopContext : DbContext
{
    public DbSet<Product> Products { get; set; }

    // The connection is never opened: ToSql reads no rows.
    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlServer("Server=localhost;Database=Shop;Trusted_Connection=True");
}
