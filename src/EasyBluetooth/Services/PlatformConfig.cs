namespace EasyBluetooth.Services;

/// <summary>The purchase server's product types (PurchaseProduct.ServerType).</summary>
public static class PlatformConfig
{
    public static class ServerType
    {
        public const int Pro = 0;
        public const int Main = 1;
        /// <summary>The 2.4G add-on, sold on the backup service page.</summary>
        public const int Backup = 2;
    }
}
