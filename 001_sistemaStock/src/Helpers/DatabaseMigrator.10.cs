namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
    }
}
