using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace EasyBluetooth.Models;

/// <summary>
/// One device row of the main window: identity, live battery state and the last-known
/// (historical) battery shown while no live level is known.
/// </summary>
public partial class DeviceModel : ObservableObject
{
    /// <summary>
    /// Name and CustomName both notify DisplayName, which reads whichever of them is in use.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? _customName;

    [ObservableProperty]
    private string? _deviceId;

    [ObservableProperty]
    private string? _userConfigKey;

    [ObservableProperty]
    private DeviceSource _source;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayIconGlyph))]
    private DeviceIconModel? _iconConfig;

    [ObservableProperty]
    private string? _connectionStatus;

    /// <summary>
    /// Each property derived from the live level is listed here so its bindings refresh. A new
    /// derived property must be added here and under LastKnownBatteryLevel as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayBatteryLevel), nameof(IsHistoricalBattery), nameof(BatteryDisplayText), nameof(ShowPercentSign),
        nameof(CardBatteryValueText), nameof(CardBatteryRingValue), nameof(CardBatteryOpacity), nameof(HistoricalBatteryText),
        nameof(HistoricalBatteryTooltip), nameof(HistoricalBatteryVisibility), nameof(CurrentBatteryTimeVisibility))]
    private int _batteryLevel = -1;

    [ObservableProperty]
    private DateTime _lastUpdated;

    [ObservableProperty]
    private DateTime _batteryLastUpdated;

    [ObservableProperty]
    private DateTime _communicationLastUpdated;

    [ObservableProperty]
    private ChargingState _chargingState = ChargingState.NotCharging;

    /// <summary>
    /// Live and last-known part fields list the same dependents, because the Display part levels
    /// choose between the two.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayAirPodsLeftBattery), nameof(AirPodsLeftBatteryDisplayText), nameof(HasAirPodsLeftBatteryDetail), nameof(HasAirPodsDetail))]
    private int _airPodsLeftBattery = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayAirPodsRightBattery), nameof(AirPodsRightBatteryDisplayText), nameof(HasAirPodsRightBatteryDetail), nameof(HasAirPodsDetail))]
    private int _airPodsRightBattery = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayAirPodsCaseBattery), nameof(AirPodsCaseBatteryDisplayText), nameof(HasAirPodsCaseBatteryDetail), nameof(HasAirPodsDetail))]
    private int _airPodsCaseBattery = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryDisplayText), nameof(ShowPercentSign), nameof(CardBatteryValueText))]
    private bool _isBatteryRead;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryDisplayText), nameof(ShowPercentSign), nameof(CardBatteryValueText))]
    private bool _isBatteryUnsupported;

    /// <summary>
    /// Restricted also clears the ring and hides part details, so it notifies those properties and
    /// not only the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryDisplayText), nameof(ShowPercentSign), nameof(CardBatteryValueText), nameof(CardBatteryRingValue), nameof(HasAirPodsDetail))]
    private bool _isBatteryRestricted;

    [ObservableProperty]
    private bool _isLowBattery;

    [ObservableProperty]
    private bool _isSleeping;

    [ObservableProperty]
    private bool _isPlaceholder;

    [ObservableProperty]
    private bool _isHistoryRestored;

    [ObservableProperty]
    private bool _isAlternateStyle;

    [ObservableProperty]
    private bool _isRazerInterruptMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAirPodsDetail))]
    private bool _hasMultiBatteryCapability;

    /// <summary>Last stored level (0-100), or -1 when none is stored or the feature is off.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayBatteryLevel), nameof(IsHistoricalBattery), nameof(BatteryDisplayText), nameof(ShowPercentSign),
        nameof(CardBatteryValueText), nameof(CardBatteryRingValue), nameof(CardBatteryOpacity), nameof(HistoricalBatteryText),
        nameof(HistoricalBatteryTooltip), nameof(HistoricalBatteryVisibility), nameof(CurrentBatteryTimeVisibility))]
    private int _lastKnownBatteryLevel = -1;

    /// <summary>
    /// The sample time only feeds the tooltip, so it notifies nothing else.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoricalBatteryTooltip))]
    private DateTimeOffset _lastKnownBatterySampleTime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayAirPodsLeftBattery), nameof(AirPodsLeftBatteryDisplayText), nameof(HasAirPodsLeftBatteryDetail), nameof(HasAirPodsDetail))]
    private int _lastKnownAirPodsLeftBattery = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayAirPodsRightBattery), nameof(AirPodsRightBatteryDisplayText), nameof(HasAirPodsRightBatteryDetail), nameof(HasAirPodsDetail))]
    private int _lastKnownAirPodsRightBattery = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayAirPodsCaseBattery), nameof(AirPodsCaseBatteryDisplayText), nameof(HasAirPodsCaseBatteryDetail), nameof(HasAirPodsDetail))]
    private int _lastKnownAirPodsCaseBattery = -1;

    /// <summary>The id the device is known by: the device id, else the config key, else the name.</summary>
    public string Id => !string.IsNullOrEmpty(DeviceId) ? DeviceId : !string.IsNullOrEmpty(UserConfigKey) ? UserConfigKey : Name;

    /// <summary>
    /// A custom name of only whitespace falls back to Name.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(CustomName) ? CustomName : Name;

    /// <summary>True while no live level is known and a stored one is shown in its place.</summary>
    public bool IsHistoricalBattery => BatteryLevel < 0 && LastKnownBatteryLevel >= 0;

    /// <summary>
    /// The live level wins whenever it is 0 or more. For example, live -1 with stored 60 shows 60,
    /// and the card drops to half opacity.
    /// </summary>
    public int DisplayBatteryLevel => IsHistoricalBattery ? LastKnownBatteryLevel : BatteryLevel;

    public int DisplayAirPodsLeftBattery => PartLevel(AirPodsLeftBattery, LastKnownAirPodsLeftBattery);
    public int DisplayAirPodsRightBattery => PartLevel(AirPodsRightBattery, LastKnownAirPodsRightBattery);
    public int DisplayAirPodsCaseBattery => PartLevel(AirPodsCaseBattery, LastKnownAirPodsCaseBattery);

    /// <summary>
    /// Each part is chosen on its own. Live 0 counts as known, so live 0 with stored 80 gives 0.
    /// </summary>
    private static int PartLevel(int live, int lastKnown) => live >= 0 ? live : lastKnown;

    /// <summary>
    /// The prefix test covers every "zh" tag, such as zh-CN and zh-TW, in any case.
    /// </summary>
    private static bool IsZh => Localization2.Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The live level as text ("80"), "--" while no level is known; the unit follows when
    /// <see cref="ShowPercentSign"/> is true.
    /// </summary>
    public string BatteryDisplayText
    {
        get
        {
            // Restriction is tested first, so it outranks a known level.
            if (IsBatteryRestricted) return IsZh ? "待开通" : "Locked";
            // Only the live level shows here. The stored level reaches the card through
            // CardBatteryValueText.
            if (BatteryLevel >= 0) return BatteryLevel.ToString();
            return "--";
        }
    }

    /// <summary>
    /// There is no unit for a stored level, even though the card may show one.
    /// </summary>
    public bool ShowPercentSign => !IsBatteryRestricted && BatteryLevel >= 0;

    /// <summary>
    /// Unlike BatteryDisplayText, this uses the display level, so a stored level shows on the card.
    /// </summary>
    public string CardBatteryValueText
        => IsBatteryRestricted ? BatteryDisplayText : DisplayBatteryLevel >= 0 ? DisplayBatteryLevel.ToString() : "--";

    /// <summary>
    /// Clamping turns -1 into an empty ring (0) and caps any level above 100.
    /// </summary>
    public int CardBatteryRingValue => IsBatteryRestricted ? 0 : Math.Clamp(DisplayBatteryLevel, 0, 100);

    public double CardBatteryOpacity => IsHistoricalBattery ? 0.5 : 1.0;

    public string HistoricalBatteryText
        => IsHistoricalBattery ? (IsZh ? $"上次记录 {LastKnownBatteryLevel}%" : $"Last known {LastKnownBatteryLevel}%") : string.Empty;

    /// <summary>
    /// When no sample time was stored, the tooltip stays empty even while the stored level shows.
    /// </summary>
    public string HistoricalBatteryTooltip
        => IsHistoricalBattery && LastKnownBatterySampleTime != default
            ? (IsZh ? $"记录于 {LastKnownBatterySampleTime.LocalDateTime:MM/dd HH:mm}" : $"Recorded {LastKnownBatterySampleTime.LocalDateTime:MM/dd HH:mm}")
            : string.Empty;

    public Visibility HistoricalBatteryVisibility => IsHistoricalBattery ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CurrentBatteryTimeVisibility => IsHistoricalBattery ? Visibility.Collapsed : Visibility.Visible;

    public bool HasAirPodsLeftBatteryDetail => DisplayAirPodsLeftBattery >= 0;
    public bool HasAirPodsRightBatteryDetail => DisplayAirPodsRightBattery >= 0;
    public bool HasAirPodsCaseBatteryDetail => DisplayAirPodsCaseBattery >= 0;

    /// <summary>
    /// One known part (live or stored) is enough, but the device must have the capability and must
    /// not be restricted.
    /// </summary>
    public bool HasAirPodsDetail => HasMultiBatteryCapability && !IsBatteryRestricted &&
        (HasAirPodsLeftBatteryDetail || HasAirPodsRightBatteryDetail || HasAirPodsCaseBatteryDetail);

    public string AirPodsLeftBatteryDisplayText => PartText(IsZh ? "左" : "L", DisplayAirPodsLeftBattery);
    public string AirPodsRightBatteryDisplayText => PartText(IsZh ? "右" : "R", DisplayAirPodsRightBattery);
    public string AirPodsCaseBatteryDisplayText => PartText(IsZh ? "仓" : "Case", DisplayAirPodsCaseBattery);

    /// <summary>
    /// ("L", 75) gives "L 75%", and ("L", -1) gives "L --".
    /// </summary>
    private static string PartText(string label, int level) => level >= 0 ? $"{label} {level}%" : $"{label} --";

    /// <summary>The preset glyph of the icon configuration, else the generic device glyph.</summary>
    public string DisplayIconGlyph
        => IconConfig is { IsPresetIcon: true, PresetIconId: { Length: > 0 } id } && PresetIconLibrary.GetIconById(id) is { } preset
            ? preset.Glyph
            : "\uE721";
}
