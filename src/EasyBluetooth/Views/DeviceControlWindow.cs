/*
 * Nested view-model classes for the device control window. DeviceControlFeatureItem wraps one
 * DeviceControlFeatureState and exposes visibility, enablement and text properties for binding.
 * Whenever a setter changes something other properties depend on, it raises PropertyChanged for
 * those properties through Notify. The busy flag, selected option and confirmed preset together
 * drive CanExecute and ActionText, and TryGetCommandValue turns the current input into the value
 * sent with a command. DeviceModelPickerItem pairs a catalog entry with an optional match for a
 * model picker, filtering itself against a text query and rendering its own display line.
 */
using System.ComponentModel;

using App.Aula;

using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.DeviceControl;

using Localization2;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EasyBluetooth.Views;

public sealed partial class DeviceControlWindow : Microsoft.UI.Xaml.Window
{
    private sealed partial class DeviceControlFeatureItem : INotifyPropertyChanged
    {
        public Visibility AcerVisibility => IsAcerControl ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The refresh control appears only for Acer controls, and never for the lighting mode
        /// feature.
        /// </summary>
        public Visibility AcerRefreshVisibility => IsAcerControl && State.Definition.FeatureId != DeviceControlFeatureId.LightingMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        public string AcerCurrentText => _acerViewState.CurrentText;
        public string? AcerSelectedReadValue => _acerViewState.SelectedReadValue;
        /// <summary>
        /// Only AcerCurrentText is re-notified here; AcerSelectedReadValue is not raised after the
        /// confirmed value changes.
        /// </summary>
        public void SetAcerConfirmed(int? value)
        {
            _acerViewState.SetConfirmed(value);
            Notify(nameof(AcerCurrentText));
        }

        public Visibility EqVisibility => IsAudezeEq ? Visibility.Visible : Visibility.Collapsed;

        public bool IsBusy
        {
            get => _isBusy;
            // Besides IsBusy itself, every property derived from the busy flag is re-notified, so
            // bound buttons and captions refresh together.
            set
            {
                _isBusy = value;
                Notify(nameof(IsBusy));
                Notify(nameof(CanChoose));
                Notify(nameof(CanExecute));
                Notify(nameof(ActionText));
            }
        }

        public bool CanChoose => !IsBusy;

        /// <summary>
        /// Each clause applies only when its kind flag is set. Acer needs any selection, and ATK X1
        /// DPI needs a selection still present in Options. Audeze EQ needs a selection whose Value
        /// differs from the confirmed preset as a string, so with confirmed 3 and "3" selected,
        /// execution is disabled.
        /// </summary>
        public bool CanExecute => !IsBusy
                                  && (!IsAcerControl || SelectedOption != null)
                                  && (!IsAtkX1Dpi || SelectedOption != null && Options.Contains(SelectedOption))
                                  && (!IsAudezeEq || SelectedOption != null && SelectedOption.Value != _confirmed?.ToString());

        public string CurrentPresetText
        {
            get
            {
                // With no confirmed preset, the last non-null confirmation is appended as a hint
                // if one was ever recorded.
                if (_confirmed == null)
                    return _lastConfirmed == null ? "当前预设未知" : $"当前预设未知；上次确认：{PresetNames.Format(_lastConfirmed.Value)}";
                return $"当前预设：{PresetNames.Format(_confirmed.Value)}";
            }
        }

        public void SetConfirmed(int? value)
        {
            _confirmed = value;
            // _lastConfirmed keeps the most recent known preset, so resetting to null does not
            // erase it.
            if (value != null)
                _lastConfirmed = value;
            Notify(nameof(CurrentPresetText));
            Notify(nameof(CanExecute));
        }

        public string? ResultMessage
        {
            get => _resultMessage;
            set
            {
                _resultMessage = value;
                Notify(nameof(ResultMessage));
            }
        }

        public InfoBarSeverity ResultSeverity
        {
            get => _resultSeverity;
            set
            {
                _resultSeverity = value;
                Notify(nameof(ResultSeverity));
            }
        }

        public DeviceControlFeatureState State { get; }
        public string FeatureName => L(State.Definition.Name);
        public string DetailText => LocalizeDetailText(State);
        public string StatusText => L(State.StatusText);
        public DeviceControlSupportStatus Status => State.Status;
        /// <summary>
        /// NotAdapted features keep the button visible; ActionText then gives it the feedback
        /// caption instead of the execute caption.
        /// </summary>
        public Visibility ActionVisibility => Status is DeviceControlSupportStatus.Supported or DeviceControlSupportStatus.NotAdapted
            ? Visibility.Visible
            : Visibility.Collapsed;
        public string ActionText
        {
            get
            {
                if (IsAtkX1Dpi)
                    return IsBusy ? "处理中…" : "切换";

                if (IsAcerControl)
                    return IsBusy ? "处理中…" : "应用";

                if (IsAudezeEq)
                    return IsBusy ? "处理中…" : "切换";

                // Device-specific kinds are checked first, so they override the status-based
                // captions.
                return Status == DeviceControlSupportStatus.Supported ? L("执行") : L("提交抓包/反馈");
            }
        }
        /// <summary>
        /// Unsupported devices are shown dimmed rather than hidden.
        /// </summary>
        public double ContentOpacity => Status == DeviceControlSupportStatus.DeviceUnsupported ? .56 : 1;
        public Visibility InputRowVisibility => State.Input != null && Status == DeviceControlSupportStatus.Supported
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility NumberInputVisibility => State.Input?.Kind == DeviceControlInputKind.Number
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility OptionInputVisibility => State.Input?.Kind == DeviceControlInputKind.Option
            ? Visibility.Visible
            : Visibility.Collapsed;
        public string InputLabel => State.Input == null ? string.Empty : L(State.Input.Label);
        /// <summary>
        /// Without an input, the numeric range falls back to 0..0 with step 1.
        /// </summary>
        public double NumericMinimum => State.Input?.Minimum ?? 0;
        public double NumericMaximum => State.Input?.Maximum ?? 0;
        public double NumericStep => State.Input?.Step ?? 1;
        public double NumericValue { get; set; }
        public IReadOnlyList<DeviceControlOption> Options { get; private set; } = [];

        public DeviceControlOption? SelectedOption
        {
            get => _selectedOption;
            set
            {
                _selectedOption = value;
                Notify(nameof(SelectedOption));
                Notify(nameof(CanExecute));
            }
        }

        /// <summary>
        /// Returns true with a null value when there is no input or the feature is not Supported,
        /// so parameterless commands pass. On false, error holds a formatted message and value
        /// stays null.
        /// </summary>
        public bool TryGetCommandValue(out object? value, out string error)
        {
            value = null;
            error = string.Empty;
            var input = State.Input;
            if (input == null || Status != DeviceControlSupportStatus.Supported)
                return true;

            if (input.Kind == DeviceControlInputKind.Number)
            {
                if (double.IsNaN(NumericValue) || double.IsInfinity(NumericValue))
                {
                    error = string.Format(L("请输入{0}。"), L(input.Label));
                    return false;
                }

                // Values within 0.001 of an integer are accepted: 4.0005 rounds to 4 and passes,
                // while 4.3 fails the check.
                var rounded = Math.Round(NumericValue);
                if (Math.Abs(NumericValue - rounded) > .001)
                {
                    error = string.Format(L("{0}必须是整数。"), L(input.Label));
                    return false;
                }

                value = (int)rounded;
                return true;
            }

            if (input.Kind == DeviceControlInputKind.Option)
            {
                if (SelectedOption == null)
                {
                    error = string.Format(L("请选择{0}。"), L(input.Label));
                    return false;
                }

                // An Option input sends the selected option's Value; any other input kind falls
                // through with a null value and true.
                value = SelectedOption.Value;
            }

            return true;
        }

        /// <summary>
        /// If the UI is Chinese, or L returned a different string, that result is used. Otherwise
        /// it tries to rebuild an English sentence from text shaped as model, then " 的“", then
        /// feature name, ending with the fixed suffix.
        /// </summary>
        private static string LocalizeDetailText(DeviceControlFeatureState state)
        {
            var localized = L(state.DetailText);
            if (IsChineseUi() || !string.Equals(localized, state.DetailText, StringComparison.Ordinal))
                return localized;

            const string suffix = "”命令暂未接入。";
            var prefixIndex = state.DetailText.IndexOf(" 的“", StringComparison.Ordinal);
            // prefixIndex must be above zero, so a model part is required before the marker.
            if (prefixIndex <= 0 || !state.DetailText.EndsWith(suffix, StringComparison.Ordinal))
                return localized;

            // The model is everything before the marker, and only the generic placeholder model is
            // passed through L. The feature name comes from the definition, not from the parsed
            // text.
            var model = state.DetailText[..prefixIndex];
            if (string.Equals(model, "该型号", StringComparison.Ordinal))
                model = L("该型号");
            return $"{model}'s \"{L(state.Definition.Name)}\" command is not connected yet.";
        }
    }

    private sealed class DeviceModelPickerItem(DeviceModelCatalogEntry entry, DeviceModelMatch? match)
    {
        public DeviceModelCatalogEntry Entry { get; } = entry;
        public DeviceModelMatch? Match { get; } = match;

        /// <summary>
        /// This is a case-insensitive substring match over four fields; an empty query matches
        /// every entry.
        /// </summary>
        public bool Matches(string query) =>
            Entry.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Entry.ModelId.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Entry.ControlProfileId.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Entry.VidPidDisplay.Contains(query, StringComparison.OrdinalIgnoreCase);

        public override string ToString()
        {
            // Entries without a match get a generic qualifier, while matched ones show the match
            // reason and confidence.
            var qualifier = Match == null ? L("全部型号") : $"{L(Match.Reason)} · {Match.Confidence}";
            return $"{Entry.DisplayName}   {FormatVidPidDisplay(Entry)}   {qualifier}";
        }
    }
}
