/*
 * Defines the shop's three record types and the EF Core context that stores them in a SQLite file,
 * with a SQL Server dialect interceptor added alongside SQLite. Seed rebuilds the schema and
 * inserts one fixed object graph, so each run starts from the same rows.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using SqlServer;

namespace Example;

[Description("A customer account")]
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The three values listed here are the ones Seed writes.
    /// </summary>
    [Description("Account status: Active, Inactive or Suspended")]
    public string Status { get; set; } = string.Empty;

    public double CreditLimit { get; set; }
    public string? City { get; set; }
    public DateTime CreatedDate { get; set; }
    /// <summary>
    /// The example's allow list denies this field.
    /// </summary>
    public string Secret { get; set; } = string.Empty;
    public List<Order> Orders { get; set; } = new();
}

public class Order
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public double Total { get; set; }
    public DateTime OrderDate { get; set; }
    public Customer? Customer { get; set; }
    public List<OrderLine> Lines { get; set; } = new();
}

public class OrderLine
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string Product { get; set; } = string.Empty;
    public int Quantity { get; set; }
}

/// <summary>
/// A small shop on SQLite, with the SQL Server stand-in so the library's T-SQL runs too.
/// </summary>
public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderLine> OrderLines => Set<OrderLine>();

    /// <summary>
    /// Static, so the DI registration and any other caller configure the context the same way: the
    /// same database path and the same dialect interceptor.
    /// </summary>
    public static void Configure(DbContextOptionsBuilder options, string databasePath) =>
        options.UseSqlite($"Data Source={databasePath}").AddInterceptors(new SqlServerDialectInterceptor());

    /// <summary>
    /// Creates the database with five customers, four orders and their lines.
    /// </summary>
    public void Seed()
    {
        // Deleting first drops the rows and schema left by an earlier run, so EnsureCreated builds
        // the current model from scratch.
        Database.EnsureDeleted();
        Database.EnsureCreated();
        var day = new DateTime(2026, 1, 1);
        // Orders and lines are attached through the navigation collections, so one SaveChanges
        // inserts the whole graph and fills in keys and foreign keys. That gives five customers,
        // four orders and three lines. The example question's conditions, Status Active and
        // CreditLimit over 1000, match two customers (5000 and 1500), while the Active customer at
        // 800 drops out.
        Customers.AddRange(
            new Customer { Name = "Ada", Status = "Active", CreditLimit = 5000, City = "Oslo", CreatedDate = day, Secret = "s1",
                Orders = { new Order { Total = 120, OrderDate = day.AddDays(3), Lines = { new OrderLine { Product = "Pen", Quantity = 3 } } },
                           new Order { Total = 900, OrderDate = day.AddDays(40), Lines = { new OrderLine { Product = "Desk", Quantity = 1 } } } } },
            new Customer { Name = "Bo", Status = "Active", CreditLimit = 800, City = "Bergen", CreatedDate = day.AddDays(10), Secret = "s2",
                Orders = { new Order { Total = 45, OrderDate = day.AddDays(12), Lines = { new OrderLine { Product = "Ink", Quantity = 9 } } } } },
            new Customer { Name = "Cy", Status = "Inactive", CreditLimit = 2500, City = "Oslo", CreatedDate = day.AddDays(20), Secret = "s3" },
            new Customer { Name = "Di", Status = "Active", CreditLimit = 1500, City = null, CreatedDate = day.AddDays(30), Secret = "s4",
                Orders = { new Order { Total = 300, OrderDate = day.AddDays(33) } } },
            new Customer { Name = "Ed", Status = "Suspended", CreditLimit = 10000, City = "Tromsø", CreatedDate = day.AddDays(50), Secret = "s5" });
        SaveChanges();
        // Detaching the seeded objects makes later queries on this context read from the database.
        // Otherwise they would return these tracked instances with their Orders already filled.
        ChangeTracker.Clear();
    }
}
