// Stands in for the trading platform's API (TradingPlatform.BusinessLayer), which is not available here.
using System;
using TradingPlatform.BusinessLayer.Licence;

namespace TradingPlatform.BusinessLayer
{
    public class Core
    {
        private Core() { }
        public static Core Instance { get; } = new Core();
        public BrandingInformation BrandingInformation { get; } = new BrandingInformation();
        public ConnectionsManager Connections { get; } = new ConnectionsManager();
        public LicencesManager Licences { get; } = new LicencesManager();
        public RulesManager RulesManager { get; } = new RulesManager();
        public VolumeAnalysisManager VolumeAnalysis { get; } = new VolumeAnalysisManager();
        public Order[] Orders { get; set; } = new Order[0];
        public Position[] Positions { get; set; } = new Position[0];
    }

    public class BrandingInformation { public string ApplicationID { get; set; } }

    public class ConnectionsManager { public Connection[] All { get; set; } = new Connection[0]; }

    public class Connection
    {
        public string Id { get; set; }
        public string VendorName { get; set; }
        public ConnectionState State { get; set; }
        public ConnectionInfo Info { get; set; } = new ConnectionInfo();
    }

    public class ConnectionInfo
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public string VendorName { get; set; }
    }

    public class Asset { public string Name { get; set; } }

    public class Order
    {
        public string Id { get; set; }
        public Symbol Symbol { get; set; }
        public Side Side { get; set; }
        public OrderStatus Status { get; set; }
        public OrderType OrderType { get; set; }
        public string OrderTypeId { get; set; }
        public double Price { get; set; }
        public double RemainingQuantity { get; set; }
    }

    public class OrderType { public OrderTypeBehavior Behavior { get; set; } }

    public class Position
    {
        public Symbol Symbol { get; set; }
        public Side Side { get; set; }
        public double Quantity { get; set; }
        public double OpenPrice { get; set; }
        public PnLItem GrossPnL { get; set; }
        public double GrossPnLTicks { get; set; }
        public Order StopLoss { get; set; }
        public Order TakeProfit { get; set; }
    }

    public class PnLItem { public double Value { get; set; } }

    public class RulesManager { }
}

namespace TradingPlatform.BusinessLayer.Licence
{
    public static class CoreLicenceKeys
    {
        public const string PowerTrades = "PowerTrades";
    }

    // No licence rule is held here, so every feature check is refused.
    public class LicencesManager
    {
        public event Action<string, string> LicenceCheckError;
        public object GetLicenceRuleItem(string key) => null;
        internal void Refuse(string key) => LicenceCheckError?.Invoke(key + " is not licensed", key);
    }
}

namespace TradingPlatform.BusinessLayer.Utils.Extensions
{
    public static class RulesManagerExtensions
    {
        /// <summary>
        /// Always false in this stub, for any symbol and key. The platform's check can allow a
        /// feature.
        /// </summary>
        public static bool IsAllowedBySymbol(this RulesManager rules, Symbol symbol, string key) => false;
    }
}
