namespace QuanoNia;

/// <summary>Optional Configuration Manager metadata. The plugin never depends on its runtime types at compile time.</summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Configuration Manager reads this by field name, so the name must stay Order.
    /// </summary>
    public int? Order;
}
