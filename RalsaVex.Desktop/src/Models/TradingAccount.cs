namespace RalsaVex.Desktop.Models;

/// <summary>One trading account of the signed-in user, as the accounts page lists it.</summary>
public class TradingAccount
{
    public int Id { get; set; }
    public string Login { get; set; } = "";
    /// <summary>Server name, or "broker — server" when the broker is known.</summary>
    public string? Server { get; set; }
    public decimal Balance { get; set; }
    public decimal Equity { get; set; }
    public decimal Profit { get; set; }
    public bool IsOnline { get; set; }
    public string? ProductName { get; set; }
}
