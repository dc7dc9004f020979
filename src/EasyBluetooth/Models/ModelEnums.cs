/*
 * Holds the app model's enums and one constants class: window sections, charging state, device
 * control features and input kinds, icon types, match confidence and recognition status, device
 * sources and types, events, purchase and upgrade choices, tray options and voice play modes.
 * Several enums give one number two names, so an alias and its target compare equal and count as
 * one case in a switch. VoiceLimits keeps the free and VIP caps on voices and thresholds as
 * constants.
 */
namespace EasyBluetooth.Models
{
    public enum AboutWindowSection
    {
        About = 0,
        UpdateHistory = 1,
        /// <summary>
        /// Updates shares 1 with UpdateHistory, so either name selects the same section.
        /// </summary>
        Updates = UpdateHistory,
    }
    public enum ChargingState
    {
        /// <summary>
        /// Charging is 0 and NotCharging 1, so a default ChargingState is Charging; Yes and No only
        /// rename the two.
        /// </summary>
        Charging = 0,
        NotCharging = 1,
        Yes = Charging,
        No = NotCharging,
    }
    public enum DeviceControlFeatureId
    {
        /// <summary>
        /// Twelve ids numbered 0 to 11 in order; inserting one mid-list renumbers all after it.
        /// </summary>
        DpiStage = 0,
        PollingRate = 1,
        ProfileSwitch = 2,
        LightingPower = 3,
        LightingBrightness = 4,
        LightingMode = 5,
        SleepTimeout = 6,
        KeyboardGameMode = 7,
        HeadsetEqPower = 8,
        HeadsetEqPreset = 9,
        Sidetone = 10,
        LowPowerThreshold = 11,
    }
    public enum DeviceControlInputKind
    {
        None = 0,
        Number = 1,
        Option = 2,
    }
    public enum DeviceControlSupportStatus
    {
        Supported = 0,
        DeviceUnsupported = 1,
        NotAdapted = 2,
    }
    public enum DeviceIconType
    {
        Default = 0,
        Preset = 1,
        Custom = 2,
    }
    public enum DeviceModelMatchConfidence
    {
        /// <summary>
        /// Values rise with confidence, so a test such as confidence &gt;= Medium matches Medium,
        /// High and Exact.
        /// </summary>
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Exact = 4,
    }
    public enum DeviceModelRecognitionStatus
    {
        AutoRecognized = 0,
        UserSelected = 1,
        Ambiguous = 2,
        Unknown = 3,
    }
    public enum DeviceSource
    {
        /// <summary>
        /// Sources run 0 to 83 with no gaps or aliases; Unknown is 0, so a default DeviceSource is
        /// Unknown, and a source added at the end takes 84 without moving the others.
        /// </summary>
        Unknown = 0,
        Classic = 1,
        Ble = 2,
        Xbox = 3,
        PlayStation = 4,
        AirPods = 5,
        Logitech = 6,
        Razer = 7,
        WindowsBattery = 8,
        Rog = 9,
        Atk = 10,
        HyperX = 11,
        Rapoo = 12,
        Mchose = 13,
        Fractal = 14,
        SteelSeries = 15,
        Ninjutso = 16,
        Cherry = 17,
        Togar = 18,
        Pmo = 19,
        Hp = 20,
        WanlingJingji = 21,
        Valkyrie = 22,
        Eweadn = 23,
        Ajazz = 24,
        Pulsar = 25,
        Rawm = 26,
        Sony = 27,
        Edifier = 28,
        JingZao = 29,
        Aula = 30,
        GWolves = 31,
        DarmoShark = 32,
        Inphic = 33,
        Dareu = 34,
        Vaxee = 35,
        Glorious = 36,
        Lunafury = 37,
        Lenovo = 38,
        Epos = 39,
        Incott = 40,
        Gamesir = 41,
        Delux = 42,
        Redragon = 43,
        Finalmouse = 44,
        Maono = 45,
        Royalaxe = 46,
        Flydigi = 47,
        Xiaomi = 48,
        AngryMiao = 49,
        Leobog = 50,
        Flesports = 51,
        Lamzu = 52,
        TurtleBeach = 53,
        Betop = 54,
        Jbl = 55,
        Roccat = 56,
        Ganss = 57,
        BitDo = 58,
        Steam = 59,
        Corsair = 60,
        Bloody = 61,
        Xinmeng = 62,
        Mision = 63,
        Audeze = 64,
        Scyrox = 65,
        CoolerMaster = 66,
        Antgamer = 67,
        Acer = 68,
        Bose = 69,
        Langtu = 70,
        Mojhon = 71,
        Lingbao = 72,
        Weikav = 73,
        Evoworks = 74,
        Ikbc = 75,
        Vter = 76,
        Gravastar = 77,
        Ikf = 78,
        Dradetec = 79,
        Wob = 80,
        Feker = 81,
        Dell = 82,
        Keychron = 83,
    }
    public enum DeviceType
    {
        General = 0,
        Headphones = 1,
        Mouse = 2,
        Keyboard = 3,
        Speaker = 4,
        Gamepad = 5,
    }
    public enum EventType
    {
        /// <summary>
        /// BatteryLow is 0, so a default EventType is BatteryLow.
        /// </summary>
        BatteryLow = 0,
        DeviceConnected = 1,
        DeviceDisconnected = 2,
        BatteryFull = 3,
    }
    public enum HeaderUpgradeAction
    {
        Hidden = 0,
        /// <summary>
        /// None is a second name for Hidden at 0, so a default HeaderUpgradeAction is Hidden.
        /// </summary>
        None = Hidden,
        VipComparison = 1,
        Addon24GOffer = 2,
    }
    public enum PurchaseEntryPoint
    {
        Purchase = 0,
        GeneralComparison = 1,
        VipFeature = 2,
        Addon24G = 3,
        // Entry points named by their callers; each opens the page of the member it stands for.
        Vip = Purchase,
        /// <summary>
        /// Because these share numbers, a switch may list only one name per value, and ToString of
        /// such a value may return either name.
        /// </summary>
        MainService = Purchase,
        BackupService = Addon24G,
        Header24GOffer = Addon24G,
        HeaderUpgradeMembership = GeneralComparison,
    }
    public enum PurchaseOfferKind
    {
        ExeVip = 0,
        ExeAddon24G = 1,
        StoreLegacyVip = 2,
        StoreLegacyAddon24G = 3,
        StorePro = 4,
    }
    public enum PurchasePage
    {
        Offers = 0,
        Comparison = 1,
    }
    public enum TrayDisplayMode
    {
        /// <summary>
        /// LowestBattery is 0, so it is the default display mode.
        /// </summary>
        LowestBattery = 0,
        FixedDevice = 1,
        PriorityOrder = 2,
    }
    public enum TrayIconStyle
    {
        Default = 0,
        Cyberpunk = 1,
        Minimal = 2,
        Digital = 3,
        Native = 4,
        Ring = 5,
        /// <summary>
        /// Modern equals Native at 4, so Ring at 5 is the highest distinct style.
        /// </summary>
        Modern = Native,
    }
    public enum TraySelectionReason
    {
        /// <summary>
        /// NoDevices is 0, so a default TraySelectionReason is NoDevices.
        /// </summary>
        NoDevices = 0,
        FixedDevice = 1,
        PriorityDevice = 2,
        LowestBattery = 3,
        UnknownBattery = 4,
    }
    public static class VoiceLimits
    {
        /// <summary>
        /// As const fields, these values are fixed into each piece of code that uses them when it
        /// is built, so code built against older values keeps them until rebuilt.
        /// </summary>
        public const int FreeMaxVoices = 1;
        public const int VipMaxVoicesUI = 10;
        public const int VipMaxVoicesHardCap = 30;
        public const int FreeMaxThresholds = 1;
        public const int VipMaxThresholds = 6;
        public const int VipMaxCustomThresholds = 5;
    }
    public enum VoicePlayMode
    {
        /// <summary>
        /// Single is 0, so a default VoicePlayMode is Single.
        /// </summary>
        Single = 0,
        Rotate = 1,
        Random = 2,
    }
}
