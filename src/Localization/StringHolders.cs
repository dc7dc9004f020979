// String holders that the files use and the tree lacks: each member reads its own StringTable slot.
using System.Globalization;
using Localization;

namespace Localization
{
    /// <summary>A format string read from a StringTable slot, for the holders whose callers format it.</summary>
    internal readonly record struct FormatText(string Text)
    {
        /// <summary>
        /// Formats with the current culture. With Text "{0}%", Format(1.5) gives "1,5%" under a
        /// German culture and "1.5%" under en-US. A malformed Text, or a placeholder index beyond
        /// the arguments given, makes string.Format throw FormatException.
        /// </summary>
        public string Format(params object?[] args) => string.Format(CultureInfo.CurrentCulture, Text, args);

        /// <summary>
        /// Same as Format but with the caller's provider. CultureInfo.InvariantCulture turns the
        /// example above into "1.5%" whatever the current culture. A null provider makes
        /// string.Format fall back to the current culture.
        /// </summary>
        public string ToString(IFormatProvider? provider, params object?[] args) => string.Format(provider, Text, args);

        /// <summary>
        /// Returns the raw text with its placeholders left in, so interpolating a FormatText value
        /// shows "{0}%" and not a formatted result.
        /// </summary>
        public override string ToString() => Text;
    }
}

namespace App.Aula.HidTransport
{
    /// <summary>
    /// Fourteen members over slots 21106 through 21119 in declaration order, from Capacity to
    /// ProviderUnknown. The class keeps no text, and every get calls StringTable again, so a value
    /// follows whatever StringTable returns at the time of the call.
    /// </summary>
    internal static class Lang
    {
        public static string Capacity => StringTable.StringAt21106();
        /// <summary>
        /// A plain string and not a FormatText, so a caller that needs placeholders filled passes
        /// it to string.Format itself.
        /// </summary>
        public static string CapacityFormat => StringTable.StringAt21107();
        public static string CherryBatteryByteSeparator => StringTable.StringAt21108();
        public static string CherryBatteryDeviceMk8 => StringTable.StringAt21109();
        public static string CherryBatteryDeviceMk870 => StringTable.StringAt21110();
        public static string CherryBatteryDeviceName => StringTable.StringAt21111();
        public static string CherryBatteryProtocolSeparator => StringTable.StringAt21112();
        public static string CherryBatteryProviderName => StringTable.StringAt21113();
        /// <summary>
        /// The three raw read/write members take slots 21114, 21115 and 21116, in the order
        /// GetFeature, OutputShort, SetFeature.
        /// </summary>
        public static string CherryRawReadWriteGetFeature => StringTable.StringAt21114();
        public static string CherryRawReadWriteOutputShort => StringTable.StringAt21115();
        public static string CherryRawReadWriteSetFeature => StringTable.StringAt21116();
        public static string DeviceStatusCharging => StringTable.StringAt21117();
        public static string DeviceStatusNormal => StringTable.StringAt21118();
        public static string ProviderUnknown => StringTable.StringAt21119();
    }
}

namespace App.Codecs
{
    /// <summary>
    /// Fifty members over slots 21120 through 21169, one per property in declaration order: A8x
    /// takes 21120 and WetonE8 takes 21169. Nothing here computes a value, so adding a property
    /// means adding a matching StringTable slot.
    /// </summary>
    internal static class DeviceKeys
    {
        public static string A8x => StringTable.StringAt21120();
        public static string EJiaE10 => StringTable.StringAt21121();
        public static string EJiaE9 => StringTable.StringAt21122();
        public static string FLepeiC251C => StringTable.StringAt21123();
        public static string FLepeiC29 => StringTable.StringAt21124();
        public static string FLepeiC29Tws01 => StringTable.StringAt21125();
        public static string FLepeiC29Tws03 => StringTable.StringAt21126();
        public static string FLepeiK10 => StringTable.StringAt21127();
        public static string FLepeiK10Beijixing => StringTable.StringAt21128();
        public static string FLepeiK13 => StringTable.StringAt21129();
        public static string FLepeiK8 => StringTable.StringAt21130();
        public static string FLepeiK9300 => StringTable.StringAt21131();
        public static string FLepeiStarGemK9 => StringTable.StringAt21132();
        public static string In10 => StringTable.StringAt21133();
        public static string In10rMax => StringTable.StringAt21134();
        public static string In19Black => StringTable.StringAt21135();
        public static string In19BlackCase => StringTable.StringAt21136();
        public static string In19Blue => StringTable.StringAt21137();
        public static string In19BlueCase => StringTable.StringAt21138();
        public static string In19MaxHex => StringTable.StringAt21139();
        public static string In19None => StringTable.StringAt21140();
        public static string In19Red => StringTable.StringAt21141();
        public static string In6 => StringTable.StringAt21142();
        public static string In9Ultra3950 => StringTable.StringAt21143();
        public static string IqodKJ11 => StringTable.StringAt21144();
        public static string KS08 => StringTable.StringAt21145();
        public static string KS10 => StringTable.StringAt21146();
        public static string KS10PlusPlus => StringTable.StringAt21147();
        public static string KS200Max => StringTable.StringAt21148();
        public static string KX10Plus500 => StringTable.StringAt21149();
        public static string KX7Max500 => StringTable.StringAt21150();
        public static string KX7Plus300 => StringTable.StringAt21151();
        public static string KX9300Plus => StringTable.StringAt21152();
        public static string LRicPearlMini => StringTable.StringAt21153();
        public static string LRicSandStarK6 => StringTable.StringAt21154();
        public static string LS09 => StringTable.StringAt21155();
        public static string LeichongX6 => StringTable.StringAt21156();
        public static string MelodM3 => StringTable.StringAt21157();
        public static string MelodM6 => StringTable.StringAt21158();
        public static string Pixelworks => StringTable.StringAt21159();
        public static string ScArtisanK9 => StringTable.StringAt21160();
        public static string ScArtisanK9Color => StringTable.StringAt21161();
        public static string ScArtisanK9Sora => StringTable.StringAt21162();
        public static string SuperGame300 => StringTable.StringAt21163();
        public static string SuperGame301 => StringTable.StringAt21164();
        public static string T08 => StringTable.StringAt21165();
        public static string TGC => StringTable.StringAt21166();
        public static string TealineC19 => StringTable.StringAt21167();
        public static string TopowK026 => StringTable.StringAt21168();
        public static string WetonE8 => StringTable.StringAt21169();
    }
}

namespace BatteryPlugins
{
    /// <summary>
    /// A single member on slot 21170. The numbering continues in Loc with 21171.
    /// </summary>
    internal static class L10n
    {
        public static string T(params object?[] args) => StringTable.StringAt21170();
    }
    /// <summary>
    /// Tr reads slot 21171 and TrEn reads 21172, so the two return different table entries even
    /// though they take the same parameter list.
    /// </summary>
    internal static class Loc
    {
        public static string Tr(params object?[] args) => StringTable.StringAt21171();
        public static string TrEn(params object?[] args) => StringTable.StringAt21172();
    }
}

namespace BatteryProtocol
{
    /// <summary>
    /// Reads slot 21173 alone, the last one before the serial-port strings begin.
    /// </summary>
    internal static class LogCategoryNames
    {
        public static string BatterySpy => StringTable.StringAt21173();
    }
    /// <summary>
    /// Thirty-seven members over slots 21174 through 21210, rising in declaration order from
    /// AccessDeniedPrefix to SetupApiError. The Prefix, Label and Separator pieces are separate
    /// slots, and this class joins none of them.
    /// </summary>
    internal static class PingSerialPortStrings
    {
        public static string AccessDeniedPrefix => StringTable.StringAt21174();
        public static string BaudPrefix => StringTable.StringAt21175();
        public static string BytesTotalPrefix => StringTable.StringAt21176();
        public static string ClassGuidLabel => StringTable.StringAt21177();
        public static string ClassLabel => StringTable.StringAt21178();
        public static string CompatibleIdsLabel => StringTable.StringAt21179();
        public static string DescriptionLabel => StringTable.StringAt21180();
        public static string ErrorSeparator => StringTable.StringAt21181();
        public static string FieldSeparator => StringTable.StringAt21182();
        public static string FriendlyNameLabel => StringTable.StringAt21183();
        public static string HResultSeparator => StringTable.StringAt21184();
        public static string HardwareIdsLabel => StringTable.StringAt21185();
        public static string InstanceIdPrefix => StringTable.StringAt21186();
        public static string ItemSuffix => StringTable.StringAt21187();
        public static string LengthPrefix => StringTable.StringAt21188();
        public static string LocationLabel => StringTable.StringAt21189();
        public static string ManufacturerLabel => StringTable.StringAt21190();
        public static string MultiCandidateSeparator => StringTable.StringAt21191();
        /// <summary>
        /// A plain string; any placeholders it carries are filled by the caller.
        /// </summary>
        public static string NoExpectedResponseTemplate => StringTable.StringAt21192();
        public static string NoSetupApiCandidates => StringTable.StringAt21193();
        public static string OpeningPortPrefix => StringTable.StringAt21194();
        public static string PartialReadTimeoutMiddle => StringTable.StringAt21195();
        public static string PartialReadTimeoutPrefix => StringTable.StringAt21196();
        public static string PayloadPrefix => StringTable.StringAt21197();
        public static string PortPrefix => StringTable.StringAt21198();
        public static string ProbeStartPrefix => StringTable.StringAt21199();
        public static string ReadAttemptPrefix => StringTable.StringAt21200();
        public static string RejectionSeparator => StringTable.StringAt21201();
        public static string RequestSentPrefix => StringTable.StringAt21202();
        public static string ResolvedPortPrefix => StringTable.StringAt21203();
        public static string ResponseCandidatePrefix => StringTable.StringAt21204();
        public static string ReturnedPrefix => StringTable.StringAt21205();
        public static string SerializedFieldSeparator => StringTable.StringAt21206();
        public static string ServiceLabel => StringTable.StringAt21207();
        public static string SetupApiCandidateDetailsPrefix => StringTable.StringAt21208();
        public static string SetupApiEnumFailedPrefix => StringTable.StringAt21209();
        public static string SetupApiError => StringTable.StringAt21210();
    }
    /// <summary>
    /// Its two slots, 21534 and 21535, come after the HwdProbeStrings range and not next to the
    /// other BatteryProtocol holders, so slot order does not follow file order here.
    /// </summary>
    internal static class RoccatProtocol
    {
        public static string MouseCollectionMarker => StringTable.StringAt21534();
        public static string UsbHidTransport => StringTable.StringAt21535();
    }
}

namespace Core
{
    /// <summary>
    /// Fifteen members over slots 21211 through 21225. Messages split into Prefix, Middle and
    /// Separator members come back as separate pieces, and this class does no joining.
    /// </summary>
    internal static class LocalizedResourceKeys
    {
        public static string DeviceActionHotkeysActivePairFormat => StringTable.StringAt21211();
        public static string DeviceActionHotkeysDisabled => StringTable.StringAt21212();
        public static string DeviceActionHotkeysExecutionFailedLogMiddle => StringTable.StringAt21213();
        public static string DeviceActionHotkeysExecutionFailedLogPrefix => StringTable.StringAt21214();
        public static string DeviceActionHotkeysExecutionFailedLogSeparator => StringTable.StringAt21215();
        public static string DeviceActionHotkeysExecutionFailedStatusPrefix => StringTable.StringAt21216();
        public static string DeviceActionHotkeysReadyJoin => StringTable.StringAt21217();
        public static string DeviceActionHotkeysReadyStatus => StringTable.StringAt21218();
        public static string DeviceActionHotkeysRegistrationFailedLogMiddle => StringTable.StringAt21219();
        public static string DeviceActionHotkeysRegistrationFailedLogPrefix => StringTable.StringAt21220();
        public static string DeviceActionHotkeysRegistrationFailedStatus => StringTable.StringAt21221();
        public static string DeviceActionHotkeysRepeatSkippedLogMiddle => StringTable.StringAt21222();
        public static string DeviceActionHotkeysRepeatSkippedLogPrefix => StringTable.StringAt21223();
        public static string DeviceActionHotkeysUnavailable => StringTable.StringAt21224();
        public static string DeviceActionHotkeysUnregisterFailedLogPrefix => StringTable.StringAt21225();
    }
    /// <summary>
    /// Six members: the five ConnectionStatus values on 21226 through 21230, then
    /// TrayRestartNotice_ProtectedUnknownStatus on 21231.
    /// </summary>
    internal static class StringResources
    {
        public static string ConnectionStatus_Connected => StringTable.StringAt21226();
        public static string ConnectionStatus_Connecting => StringTable.StringAt21227();
        public static string ConnectionStatus_Disconnected => StringTable.StringAt21228();
        public static string ConnectionStatus_Pairing => StringTable.StringAt21229();
        public static string ConnectionStatus_Sleeping => StringTable.StringAt21230();
        public static string TrayRestartNotice_ProtectedUnknownStatus => StringTable.StringAt21231();
    }
}

namespace EasyBluetooth.Properties
{
    /// <summary>
    /// Twenty-two members over slots 21232 through 21253. The thirteen members from
    /// Log_PulsarDiagProfile to Log_PulsarStatusReportTooShort return FormatText, so callers fill
    /// them with .Format(args). The others are plain strings.
    /// </summary>
    internal static class AppStrings
    {
        public static string BatteryModule_Pulsar => StringTable.StringAt21232();
        public static string DefaultProfileName => StringTable.StringAt21233();
        public static string DeviceHandleClosed => StringTable.StringAt21234();
        public static string Log_Category_Startup => StringTable.StringAt21235();
        public static string Log_Hid_InputEvents => StringTable.StringAt21236();
        /// <summary>
        /// Each get wraps the slot text in a new FormatText value, and nothing is cached between
        /// gets. Two values holding the same text compare equal, as record structs do.
        /// </summary>
        public static FormatText Log_PulsarDiagProfile => new(StringTable.StringAt21237());
        public static FormatText Log_PulsarDiagTimeout => new(StringTable.StringAt21238());
        public static FormatText Log_PulsarHidApiActivated => new(StringTable.StringAt21239());
        public static FormatText Log_PulsarHidApiStateMiss => new(StringTable.StringAt21240());
        public static FormatText Log_PulsarHidApiTimeout => new(StringTable.StringAt21241());
        public static FormatText Log_PulsarMarkFailed => new(StringTable.StringAt21242());
        public static FormatText Log_PulsarStandardHeaderMismatch => new(StringTable.StringAt21243());
        public static FormatText Log_PulsarStandardPercent => new(StringTable.StringAt21244());
        public static FormatText Log_PulsarStandardStatusFlag => new(StringTable.StringAt21245());
        public static FormatText Log_PulsarStatusProbe => new(StringTable.StringAt21246());
        public static FormatText Log_PulsarStatusProbeFlag => new(StringTable.StringAt21247());
        public static FormatText Log_PulsarStatusProbePercent => new(StringTable.StringAt21248());
        public static FormatText Log_PulsarStatusReportTooShort => new(StringTable.StringAt21249());
        public static string Log_Source_Pulsar => StringTable.StringAt21250();
        public static string Log_Source_Pulsar_HidApi => StringTable.StringAt21251();
        public static string ViperDpiNextActionName => StringTable.StringAt21252();
        public static string ViperV4ProNotFound => StringTable.StringAt21253();
    }
    /// <summary>
    /// Ten members on slots 21254 through 21263. Default_OrangeB, Default_RedA and Default_YellowC
    /// here read 21255, 21256 and 21257. Members of the same names in Strings read 21294, 21295 and
    /// 21296, so the two classes are not interchangeable.
    /// </summary>
    internal static class ID
    {
        public static string Default_GreenD => StringTable.StringAt21254();
        public static string Default_OrangeB => StringTable.StringAt21255();
        public static string Default_RedA => StringTable.StringAt21256();
        public static string Default_YellowC => StringTable.StringAt21257();
        public static string Native_GreenA => StringTable.StringAt21258();
        public static string Opt_Default => StringTable.StringAt21259();
        public static string Opt_Harmony => StringTable.StringAt21260();
        public static string SYS_Build => StringTable.StringAt21261();
        public static string Theme_UiFontChanged => StringTable.StringAt21262();
        public static string Theme_UiFontDone => StringTable.StringAt21263();
    }
    /// <summary>
    /// The largest holder, from slot 21264 (BitDoController) to 21493 (Wireless24G), nested classes
    /// included. Numbering runs in declaration order straight through them: the members before
    /// Logger end at 21386, Logger takes 21387 to 21436, the run resumes at 21437 after it,
    /// VoicePack takes 21454 to 21492, and Wireless24G closes the range.
    /// </summary>
    internal static class Strings
    {
        public static string BitDoController => StringTable.StringAt21264();
        public static string Ble => StringTable.StringAt21265();
        public static string BpMdChecksumMismatch => StringTable.StringAt21266();
        public static string BpMdFrameSummary => StringTable.StringAt21267();
        public static string BpMdFrameTypeMismatch => StringTable.StringAt21268();
        public static string BpMdInvalidRequestRetryWarning => StringTable.StringAt21269();
        public static string BpMdMalformedPacket => StringTable.StringAt21270();
        public static string BpMdNone => StringTable.StringAt21271();
        public static string BpMdOperationWarning => StringTable.StringAt21272();
        public static string BpMdReaderAddressMismatch => StringTable.StringAt21273();
        public static string BpMdRequestTimedOut => StringTable.StringAt21274();
        public static string BpMdSendReport => StringTable.StringAt21275();
        public static string BpMdTimeoutSummary => StringTable.StringAt21276();
        public static string CloudIIKeyword => StringTable.StringAt21277();
        public static string CloudIKeyword => StringTable.StringAt21278();
        public static string ConnectionWired => StringTable.StringAt21279();
        public static string ControllerKeyword => StringTable.StringAt21280();
        public static string Core => StringTable.StringAt21281();
        /// <summary>
        /// Four Core formats come as FormatText: DeviceBatteryResult, DeviceReportLengths,
        /// DeviceResolved and TrayFlesports. DeviceDropOff, DeviceMissing and the TrayFlesports
        /// Inner and Outer formats are plain strings. How a caller formats must match the type
        /// returned.
        /// </summary>
        public static FormatText Core_DeviceBatteryResultFormat => new(StringTable.StringAt21282());
        public static string Core_DeviceDropOffFormat => StringTable.StringAt21283();
        public static string Core_DeviceMissingFormat => StringTable.StringAt21284();
        public static FormatText Core_DeviceReportLengthsFormat => new(StringTable.StringAt21285());
        public static FormatText Core_DeviceResolvedFormat => new(StringTable.StringAt21286());
        public static FormatText Core_TrayFlesportsFormat => new(StringTable.StringAt21287());
        public static string Core_TrayFlesportsInnerFormat => StringTable.StringAt21288();
        public static string Core_TrayFlesportsOuterFormat => StringTable.StringAt21289();
        public static string Cyberpunk_AquaC => StringTable.StringAt21290();
        public static string Cyberpunk_AquaD => StringTable.StringAt21291();
        public static string Cyberpunk_BlueB => StringTable.StringAt21292();
        public static string Cyberpunk_FuchsiaA => StringTable.StringAt21293();
        public static string Default_OrangeB => StringTable.StringAt21294();
        public static string Default_RedA => StringTable.StringAt21295();
        public static string Default_YellowC => StringTable.StringAt21296();
        public static string DeviceModelAmbiguous => StringTable.StringAt21297();
        public static string DeviceModelAmbiguousHint => StringTable.StringAt21298();
        public static string DeviceModelAutoRecognitionHint => StringTable.StringAt21299();
        public static string DeviceModelAutoRecognized => StringTable.StringAt21300();
        /// <summary>
        /// The thirty-nine brand members from DeviceModelBrandAula to DeviceModelBrandXinmeng take
        /// one slot each, 21301 through 21339.
        /// </summary>
        public static string DeviceModelBrandAula => StringTable.StringAt21301();
        public static string DeviceModelBrandBetop => StringTable.StringAt21302();
        public static string DeviceModelBrandCherry => StringTable.StringAt21303();
        public static string DeviceModelBrandCoolerMaster => StringTable.StringAt21304();
        public static string DeviceModelBrandDareu => StringTable.StringAt21305();
        public static string DeviceModelBrandDarmoshark => StringTable.StringAt21306();
        public static string DeviceModelBrandDelux => StringTable.StringAt21307();
        public static string DeviceModelBrandEdifier => StringTable.StringAt21308();
        public static string DeviceModelBrandEpos => StringTable.StringAt21309();
        public static string DeviceModelBrandEvoworks => StringTable.StringAt21310();
        public static string DeviceModelBrandEweadn => StringTable.StringAt21311();
        public static string DeviceModelBrandFeker => StringTable.StringAt21312();
        public static string DeviceModelBrandFinalmouse => StringTable.StringAt21313();
        public static string DeviceModelBrandFlydigi => StringTable.StringAt21314();
        public static string DeviceModelBrandGWolves => StringTable.StringAt21315();
        public static string DeviceModelBrandGamesir => StringTable.StringAt21316();
        public static string DeviceModelBrandGlorious => StringTable.StringAt21317();
        public static string DeviceModelBrandGravastar => StringTable.StringAt21318();
        public static string DeviceModelBrandHp => StringTable.StringAt21319();
        public static string DeviceModelBrandHyperx => StringTable.StringAt21320();
        public static string DeviceModelBrandInphic => StringTable.StringAt21321();
        public static string DeviceModelBrandJingzao => StringTable.StringAt21322();
        public static string DeviceModelBrandKeychron => StringTable.StringAt21323();
        public static string DeviceModelBrandLamzu => StringTable.StringAt21324();
        public static string DeviceModelBrandLangtu => StringTable.StringAt21325();
        public static string DeviceModelBrandLenovo => StringTable.StringAt21326();
        public static string DeviceModelBrandMchose => StringTable.StringAt21327();
        public static string DeviceModelBrandPulsar => StringTable.StringAt21328();
        public static string DeviceModelBrandRawm => StringTable.StringAt21329();
        public static string DeviceModelBrandRedragon => StringTable.StringAt21330();
        public static string DeviceModelBrandRoyalaxe => StringTable.StringAt21331();
        public static string DeviceModelBrandScyrox => StringTable.StringAt21332();
        public static string DeviceModelBrandSteelSeries => StringTable.StringAt21333();
        public static string DeviceModelBrandTogar => StringTable.StringAt21334();
        public static string DeviceModelBrandValkyrie => StringTable.StringAt21335();
        public static string DeviceModelBrandVaxee => StringTable.StringAt21336();
        public static string DeviceModelBrandWanlingJingji => StringTable.StringAt21337();
        public static string DeviceModelBrandWob => StringTable.StringAt21338();
        public static string DeviceModelBrandXinmeng => StringTable.StringAt21339();
        public static string DeviceModelDeluxM7 => StringTable.StringAt21340();
        public static string DeviceModelDeluxM898 => StringTable.StringAt21341();
        public static string DeviceModelHyperxCloud2Gaming => StringTable.StringAt21342();
        public static string DeviceModelHyperxCloudOriginalS => StringTable.StringAt21343();
        public static string DeviceModelHyperxCloudS2Wireless => StringTable.StringAt21344();
        public static string DeviceModelIncottBluetoothMouseUncertain => StringTable.StringAt21345();
        public static string DeviceModelIncottF85Bluetooth => StringTable.StringAt21346();
        public static string DeviceModelIncottR882_4G => StringTable.StringAt21347();
        public static string DeviceModelJingzaoV01F2_4G => StringTable.StringAt21348();
        public static string DeviceModelLangtuGm75 => StringTable.StringAt21349();
        public static string DeviceModelLingbaoF972mPair => StringTable.StringAt21350();
        public static string DeviceModelManualSelectionHint => StringTable.StringAt21351();
        public static string DeviceModelMismatchWarning => StringTable.StringAt21352();
        public static string DeviceModelReasonFallback => StringTable.StringAt21353();
        public static string DeviceModelReasonName => StringTable.StringAt21354();
        public static string DeviceModelReasonPath => StringTable.StringAt21355();
        public static string DeviceModelReasonSignature => StringTable.StringAt21356();
        public static string DeviceModelReasonVidPid => StringTable.StringAt21357();
        public static string DeviceModelReasonVidPidName => StringTable.StringAt21358();
        public static string DeviceModelReasonVidPidType => StringTable.StringAt21359();
        public static string DeviceModelUnknown => StringTable.StringAt21360();
        public static string DeviceModelUnknownHint => StringTable.StringAt21361();
        public static string DeviceModelUserConfirmed => StringTable.StringAt21362();
        public static string DeviceTypeKeyboard => StringTable.StringAt21363();
        public static string Digital_GreenC => StringTable.StringAt21364();
        public static string Digital_GreenC_Dim => StringTable.StringAt21365();
        public static string Digital_GreenD => StringTable.StringAt21366();
        public static string Digital_GreenD_Dim => StringTable.StringAt21367();
        public static string Digital_RedA => StringTable.StringAt21368();
        public static string Digital_RedA_Dim => StringTable.StringAt21369();
        public static string Digital_YellowB => StringTable.StringAt21370();
        public static string Digital_YellowB_Dim => StringTable.StringAt21371();
        public static string DiscoverDevicesRemoved => StringTable.StringAt21372();
        public static string Earbuds => StringTable.StringAt21373();
        public static string EasyBluetooth_HIDReportBatteryProvider_ => StringTable.StringAt21374();
        public static string EasySSBLEBatteryProviderName => StringTable.StringAt21375();
        public static string EthereonKeyword => StringTable.StringAt21376();
        public static string GamepadKeyword => StringTable.StringAt21377();
        public static string HeadphonesKeyword => StringTable.StringAt21378();
        public static string HeadsetKeyword => StringTable.StringAt21379();
        public static string HyperxKeywordAlloy => StringTable.StringAt21380();
        public static string HyperxKeywordCloudAlphaBlack => StringTable.StringAt21381();
        public static string HyperxKeywordCloudVentedGaming => StringTable.StringAt21382();
        public static string HyperxKeywordKeyboard => StringTable.StringAt21383();
        public static string InzoneKeyword => StringTable.StringAt21384();
        public static string KeyboardKeyword => StringTable.StringAt21385();
        public static string KeyboardShortKeyword => StringTable.StringAt21386();
        /// <summary>
        /// Nested, so callers write Strings.Logger.On_Exit. Its fifty members take slots 21387
        /// through 21436 in declaration order.
        /// </summary>
        public static class Logger
        {
            public static string App_Process_Exit => StringTable.StringAt21387();
            public static string Error_Closing_Bluetooth_Capture_Window => StringTable.StringAt21388();
            public static string Error_Closing_Device_Control_Window => StringTable.StringAt21389();
            public static string Error_Closing_Device_Widget => StringTable.StringAt21390();
            public static string Error_Closing_Diagnostics_Window => StringTable.StringAt21391();
            public static string Error_Closing_Feedback_Window => StringTable.StringAt21392();
            public static string Error_Closing_Login_Window => StringTable.StringAt21393();
            public static string Error_Closing_Main_Window => StringTable.StringAt21394();
            public static string Error_Closing_Referral_Window => StringTable.StringAt21395();
            public static string Error_Closing_Secondary_Feedback_Window => StringTable.StringAt21396();
            public static string Error_Closing_Settings_Window => StringTable.StringAt21397();
            public static string Error_Closing_Unified_Api_Window => StringTable.StringAt21398();
            public static string Error_Closing_Usb_Capture_Window => StringTable.StringAt21399();
            public static string Error_Closing_Widget_Window => StringTable.StringAt21400();
            public static string Error_Disposing_Battery_Monitor => StringTable.StringAt21401();
            public static string Error_Disposing_Game_Bar_Pipe_Host => StringTable.StringAt21402();
            public static string Error_Disposing_Hotkey_Manager => StringTable.StringAt21403();
            public static string Error_Disposing_Hud_Presenter => StringTable.StringAt21404();
            public static string Error_Disposing_Lighting => StringTable.StringAt21405();
            public static string Error_Disposing_Lighting_Keep_Alive => StringTable.StringAt21406();
            public static string Error_Disposing_Osd_Status_Monitor => StringTable.StringAt21407();
            public static string Error_Disposing_Snapshot_Poller => StringTable.StringAt21408();
            public static string Error_Disposing_Tray_Controller => StringTable.StringAt21409();
            public static string Error_Disposing_Unified_Api_Server => StringTable.StringAt21410();
            public static string Error_On_Exit => StringTable.StringAt21411();
            public static string Error_Unregistering_Notifications => StringTable.StringAt21412();
            public static string On_Exit => StringTable.StringAt21413();
            public static string On_Exit_Battery_Monitor_Disposed => StringTable.StringAt21414();
            public static string On_Exit_Closing_Bluetooth_Capture_Window => StringTable.StringAt21415();
            public static string On_Exit_Closing_Device_Control_Window => StringTable.StringAt21416();
            public static string On_Exit_Closing_Device_Widgets => StringTable.StringAt21417();
            public static string On_Exit_Closing_Diagnostics_Window => StringTable.StringAt21418();
            public static string On_Exit_Closing_Feedback_Window => StringTable.StringAt21419();
            public static string On_Exit_Closing_Login_Window => StringTable.StringAt21420();
            public static string On_Exit_Closing_Main_Window => StringTable.StringAt21421();
            public static string On_Exit_Closing_Referral_Window => StringTable.StringAt21422();
            public static string On_Exit_Closing_Secondary_Feedback_Window => StringTable.StringAt21423();
            public static string On_Exit_Closing_Settings_Window => StringTable.StringAt21424();
            public static string On_Exit_Closing_Unified_Api_Window => StringTable.StringAt21425();
            public static string On_Exit_Closing_Usb_Capture_Window => StringTable.StringAt21426();
            public static string On_Exit_Closing_Widget_Window => StringTable.StringAt21427();
            public static string On_Exit_Completed => StringTable.StringAt21428();
            public static string On_Exit_Game_Bar_Pipe_Host_Disposed => StringTable.StringAt21429();
            public static string On_Exit_Hotkey_Manager_Disposed => StringTable.StringAt21430();
            public static string On_Exit_Hud_Presenter_Disposed => StringTable.StringAt21431();
            public static string On_Exit_Lighting_Keep_Alive_Disposed => StringTable.StringAt21432();
            public static string On_Exit_Osd_Status_Monitor_Disposed => StringTable.StringAt21433();
            public static string On_Exit_Services_Stopped => StringTable.StringAt21434();
            public static string On_Exit_Snapshot_Poller_Disposed => StringTable.StringAt21435();
            public static string On_Exit_Unified_Api_Server_Disposed => StringTable.StringAt21436();
        }
        /// <summary>
        /// Numbering picks up after Logger's last slot, 21436, so this member reads 21437.
        /// </summary>
        public static string Minimal_AmberC => StringTable.StringAt21437();
        public static string Minimal_AmberD => StringTable.StringAt21438();
        public static string Minimal_OrangeB => StringTable.StringAt21439();
        public static string Minimal_RedA => StringTable.StringAt21440();
        public static string Native_GreenC => StringTable.StringAt21441();
        public static string Native_OrangeB => StringTable.StringAt21442();
        public static string Native_RedA => StringTable.StringAt21443();
        public static string PeripheralKeyword => StringTable.StringAt21444();
        public static string PhysicalKeyFound => StringTable.StringAt21445();
        public static string Providers_Flesports => StringTable.StringAt21446();
        public static string Range_FirstPrefix => StringTable.StringAt21447();
        public static string Range_LastSuffix => StringTable.StringAt21448();
        public static string Range_Separator => StringTable.StringAt21449();
        public static string SteelSeriesAccessoryKindMouse => StringTable.StringAt21450();
        public static string UlanziKeywordD200 => StringTable.StringAt21451();
        public static string UlanziKeywordStreamDock => StringTable.StringAt21452();
        public static string UnknownBitDoModel => StringTable.StringAt21453();
        /// <summary>
        /// Thirty-nine members on slots 21454 through 21492, reached as Strings.VoicePack.
        /// </summary>
        public static class VoicePack
        {
            public static string AudioConvertFailed => StringTable.StringAt21454();
            public static string AudioConvertSuccess => StringTable.StringAt21455();
            public static string AudioDuration => StringTable.StringAt21456();
            public static string AudioOriginalParams => StringTable.StringAt21457();
            public static string AudioProcessComplete => StringTable.StringAt21458();
            public static string AudioResampled => StringTable.StringAt21459();
            public static string AudioSaved => StringTable.StringAt21460();
            public static string AudioSourceFormat => StringTable.StringAt21461();
            public static string AudioTargetFormat => StringTable.StringAt21462();
            public static string AudioToMono => StringTable.StringAt21463();
            public static string AudioTrimmed => StringTable.StringAt21464();
            public static string AudioUnknownFormat => StringTable.StringAt21465();
            public static string Bytes => StringTable.StringAt21466();
            public static string CannotReadAudio => StringTable.StringAt21467();
            public static string Current => StringTable.StringAt21468();
            public static string Delete_DeletedFile => StringTable.StringAt21469();
            public static string Delete_Error => StringTable.StringAt21470();
            public static string FileNotExist => StringTable.StringAt21471();
            public static string FileTooLarge => StringTable.StringAt21472();
            public static string Limit1MB => StringTable.StringAt21473();
            public static string Limit200KB => StringTable.StringAt21474();
            public static string LimitText => StringTable.StringAt21475();
            public static string LoadAudioFileFailed => StringTable.StringAt21476();
            public static string SavedDurationLabel => StringTable.StringAt21477();
            public static string SavedSizeLabel => StringTable.StringAt21478();
            public static string Seconds => StringTable.StringAt21479();
            /// <summary>
            /// The number in the name plays no part in the lookup. This member reads slot 21480,
            /// its place in the VoicePack run.
            /// </summary>
            public static string StringAt687 => StringTable.StringAt21480();
            public static string TrimCancelled => StringTable.StringAt21481();
            public static string TrimCancelledByUser => StringTable.StringAt21482();
            public static string TrimConfirmed => StringTable.StringAt21483();
            public static string TrimEstimatedSize => StringTable.StringAt21484();
            public static string TrimMaxDuration => StringTable.StringAt21485();
            public static string TrimMaxSize => StringTable.StringAt21486();
            public static string TrimOriginalDuration => StringTable.StringAt21487();
            public static string TrimReasonBoth => StringTable.StringAt21488();
            public static string TrimReasonDuration => StringTable.StringAt21489();
            public static string TrimReasonSize => StringTable.StringAt21490();
            public static string TrimRequired => StringTable.StringAt21491();
            public static string UnsupportedAudioFormat => StringTable.StringAt21492();
        }
        /// <summary>
        /// Declared after VoicePack and so reads 21493, the last slot used by Strings.
        /// </summary>
        public static string Wireless24G => StringTable.StringAt21493();
    }
}

namespace HidBattery
{
    /// <summary>
    /// Two members, Speech_Charging on 21494 and Speech_Disconnected on 21495.
    /// </summary>
    internal static class Resources
    {
        public static string Speech_Charging => StringTable.StringAt21494();
        public static string Speech_Disconnected => StringTable.StringAt21495();
    }
}

namespace HidBatteryProviders
{
    /// <summary>
    /// Fourteen members on slots 21496 through 21509. DevicePathGuidFormat, HexFourDigitFormat and
    /// the two UnsupportedOffset formats are plain strings, so any formatting with them happens in
    /// the callers.
    /// </summary>
    internal static class Labels
    {
        public static string Charging => StringTable.StringAt21496();
        public static string DevicePathGuidFormat => StringTable.StringAt21497();
        public static string DevicePathPrefix => StringTable.StringAt21498();
        public static string DevicePathProductPrefix => StringTable.StringAt21499();
        public static string DevicePathSuffix => StringTable.StringAt21500();
        public static string HexFourDigitFormat => StringTable.StringAt21501();
        public static string HidDeviceDefaultName => StringTable.StringAt21502();
        public static string Plugged => StringTable.StringAt21503();
        public static string ResponseSeparator => StringTable.StringAt21504();
        public static string TogarEnumerationFailedPrefix => StringTable.StringAt21505();
        public static string Unknown => StringTable.StringAt21506();
        public static string UnrecognizedKnownOffsetResponsePrefix => StringTable.StringAt21507();
        public static string UnsupportedOffsetBatteryFormat => StringTable.StringAt21508();
        public static string UnsupportedOffsetStatusFormat => StringTable.StringAt21509();
    }
}

namespace Localization2
{
    /// <summary>
    /// Six members on slots 21510 through 21515, ApiRequestFailed first and ResultPublishFailed
    /// last.
    /// </summary>
    internal static class EntitlementVerificationStrings
    {
        public static string ApiRequestFailed => StringTable.StringAt21510();
        public static string CalibrationShuttingDown => StringTable.StringAt21511();
        public static string CalibrationVerificationFailed => StringTable.StringAt21512();
        public static string CalibrationVerificationTimedOut => StringTable.StringAt21513();
        public static string NotPublished => StringTable.StringAt21514();
        public static string ResultPublishFailed => StringTable.StringAt21515();
    }
}

namespace Plugins
{
    /// <summary>
    /// ModelKey reads 21536 and RoleKey reads 21537, just after the two RoccatProtocol slots.
    /// </summary>
    internal static class KonePureMilitaryProfile
    {
        public static string ModelKey => StringTable.StringAt21536();
        public static string RoleKey => StringTable.StringAt21537();
    }
    /// <summary>
    /// Three members on slots 21516, 21517 and 21518, in declaration order.
    /// </summary>
    internal static class RoccatPluginStrings
    {
        public static string ChargingState => StringTable.StringAt21516();
        public static string DischargingState => StringTable.StringAt21517();
        public static string ProductName => StringTable.StringAt21518();
    }
}

namespace Protocol
{
    /// <summary>
    /// Six members on slots 21520 through 21525, from RdrManufacturer on 21520 to
    /// RdrProductionManufacturer on 21525.
    /// </summary>
    internal static class HwdProbeStrings
    {
        public static string RdrManufacturer => StringTable.StringAt21520();
        public static string RdrProMockinProductName => StringTable.StringAt21521();
        public static string RdrProSetePuroManufacturer => StringTable.StringAt21522();
        public static string RdrProSetePuroProductName => StringTable.StringAt21523();
        public static string RdrProductName => StringTable.StringAt21524();
        public static string RdrProductionManufacturer => StringTable.StringAt21525();
    }
}
