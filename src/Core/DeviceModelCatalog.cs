/*
 * Builds an in-memory catalog of peripheral models and matches a detected device against it. The
 * constructor fills the list once through BuildCatalog, which adds hand-written entries and then
 * entries generated from tables held by other classes, mostly through AddEntry, where
 * HasDuplicateEntry drops any entry that repeats an earlier one, so the first entry added wins.
 * FindMatches scores every entry with CreateMatch using the device's source, its type, a VID and
 * PID parsed from its id strings and names, and normalized name keywords, then orders the scored
 * entries. RecognizeDevice takes those ordered candidates and lets a manual model id override
 * automatic recognition, otherwise reporting an automatic, ambiguous or unknown result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EasyBluetooth;
using EasyBluetooth.Models;
using Localization;
using EasyBluetooth.Properties;

namespace Core;

public sealed class DeviceModelCatalog
{
    /// <summary>
    /// Filled once by the constructor and not changed afterwards by any code in this class, so
    /// every lookup and match reads the same list in the order BuildCatalog added it.
    /// </summary>
    private readonly List<DeviceModelCatalogEntry> _entries;

    /// <summary>
    /// Each instance builds its own full catalog, so constructing one runs every builder below and
    /// walks every device table they read.
    /// </summary>
    public DeviceModelCatalog()
    {
        _entries = BuildCatalog();
    }

    /// <summary>
    /// Exposes the same list the matcher uses, typed as read-only, in insertion order rather than
    /// sorted.
    /// </summary>
    public IReadOnlyList<DeviceModelCatalogEntry> Entries => _entries;

    /// <summary>
    /// Returns the first entry whose ModelId equals the given id, ignoring case. A null, empty or
    /// whitespace id returns null without scanning, and an id that matches no entry also returns
    /// null.
    /// </summary>
    public DeviceModelCatalogEntry? FindByModelId(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        return _entries.FirstOrDefault(entry => string.Equals(entry.ModelId, modelId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scores every entry against the device, drops entries scored None, and orders the rest. With
    /// includeFallback set, the list is further filtered to entries related to the device by type,
    /// source, VID/PID or name.
    /// </summary>
    public IReadOnlyList<DeviceModelMatch> FindMatches(DeviceModel device, bool includeFallback)
    {
        // The type, VID and PID are read once here for the fallback filter; CreateMatch reads the
        // VID and PID again for each entry.
        DeviceType recognitionType = GetDeviceType(device);
        ushort? vendorId = TryReadHexIdentifier(device, "VID");
        ushort? productId = TryReadHexIdentifier(device, "PID");
        // Order: higher confidence first, then entries that matched VID/PID, then entries that
        // matched a name keyword, then by brand and model name ignoring case, so entries of equal
        // rank come out alphabetically and the result is repeatable.
        IReadOnlyList<DeviceModelMatch> matches = _entries
            .Select(entry => CreateMatch(device, entry, recognitionType))
            .Where(match => match.Confidence != DeviceModelMatchConfidence.None)
            .OrderByDescending(match => match.Confidence)
            .ThenByDescending(match => match.MatchesVidPid)
            .ThenByDescending(match => match.MatchesName)
            .ThenBy(match => match.Entry.BrandName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(match => match.Entry.ModelName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Without fallback the caller gets every non-None match, whatever its type.
        if (!includeFallback)
        {
            return matches;
        }

        // Keeps a candidate if its entry has the device's recognized type, its source list accepts
        // the device, it matched VID/PID while both device ids were found, or it matched a name
        // keyword.
        var sameTypeCandidates = matches
            .Where(match => match.Entry.DeviceType == recognitionType || match.MatchesSource || (vendorId is not null && productId is not null && match.MatchesVidPid) || match.MatchesName)
            .ToList();
        // If nothing passes the filter, the first 20 of the ordered list are returned instead;
        // when the ordered list is empty this is empty too.
        return sameTypeCandidates.Count > 0 ? sameTypeCandidates : matches.Take(20).ToList();
    }

    /// <summary>
    /// Chooses the status in a fixed order: a manual selection that resolves to a catalog entry,
    /// then a single clear automatic winner, then an ambiguous tie, then unknown. The candidate
    /// list is attached to every result.
    /// </summary>
    public DeviceModelRecognitionResult RecognizeDevice(DeviceModel device, string? manualModelId)
    {
        // Candidates are computed even when a manual model is given, so the result can still
        // report what automatic detection found.
        IReadOnlyList<DeviceModelMatch> candidates = FindMatches(device, includeFallback: true);
        DeviceModelCatalogEntry? autoEntry = CreateRecognizedEntry(candidates);
        // A manual id that is null, blank or not in the catalog yields null here, and recognition
        // then proceeds as if nothing had been chosen.
        DeviceModelCatalogEntry? manualEntry = FindByModelId(manualModelId);

        if (manualEntry is not null)
        {
            // The mismatch check only fires when both the entry and the device have a VID and a
            // PID, so a manual choice for an entry without ids never shows the warning.
            bool mismatch = IsVidPidMismatch(device, manualEntry);
            return new DeviceModelRecognitionResult
            {
                Status = DeviceModelRecognitionStatus.UserSelected,
                SelectedEntry = manualEntry,
                AutoDetectedEntry = autoEntry,
                Candidates = candidates,
                HasManualSelection = true,
                ManualSelectionVidPidMismatch = mismatch,
                StatusText = Strings.DeviceModelUserConfirmed,
                DetailText = mismatch
                         ? Strings.DeviceModelMismatchWarning
                         : Strings.DeviceModelManualSelectionHint
            };
        }

        // Reached only without a resolved manual entry; CreateRecognizedEntry has already required
        // High or better and no tie with the runner-up.
        if (autoEntry is not null)
        {
            return new DeviceModelRecognitionResult
            {
                Status = DeviceModelRecognitionStatus.AutoRecognized,
                SelectedEntry = autoEntry,
                AutoDetectedEntry = autoEntry,
                Candidates = candidates,
                StatusText = Strings.DeviceModelAutoRecognized,
                DetailText = Strings.DeviceModelAutoRecognitionHint
            };
        }

        // Ambiguous requires the top two candidates to share both confidence and VID/PID flag; any
        // other set of candidates, including one or none, falls through to Unknown.
        if (candidates.Count > 1 && HasAmbiguousCandidates(candidates))
        {
            return new DeviceModelRecognitionResult
            {
                Status = DeviceModelRecognitionStatus.Ambiguous,
                Candidates = candidates,
                StatusText = Strings.DeviceModelAmbiguous,
                DetailText = Strings.DeviceModelAmbiguousHint
            };
        }

        // Unknown still carries the candidate list, which may be non-empty when the top candidate
        // was below High and not tied.
        return new DeviceModelRecognitionResult
        {
            Status = DeviceModelRecognitionStatus.Unknown,
            Candidates = candidates,
            StatusText = Strings.DeviceModelUnknown,
            DetailText = Strings.DeviceModelUnknownHint
        };
    }

    /// <summary>
    /// Delegates entirely to DeviceTypeResolver; the result feeds the sameType test in CreateMatch
    /// and the fallback filter.
    /// </summary>
    public static DeviceType GetDeviceType(DeviceModel device)
    {
        return DeviceTypeResolver.GetDeviceType(device);
    }

    /// <summary>
    /// Finds a prefix followed by exactly four hex digits inside free text and returns them as a
    /// number, or null when text is blank or no such token exists.
    /// </summary>
    internal static ushort? ParseHexId(string? text, string prefix)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Case-insensitive. The prefix must start the text or follow a non-alphanumeric character,
        // may be followed by one of "-", "_", space or ":", and the four hex digits must end the
        // text or be followed by a non-alphanumeric character. Example with prefix VID:
        // "USB\VID_1234&PID_00AB" gives 0x1234, "vid:abcd" gives 0xABCD, while "VID_12345" and
        // "XVID_1234" give null.
        Match match = Regex.Match(text, @"(?i)(?:^|[^A-Z0-9])" + Regex.Escape(prefix) + @"[-_ :]?([0-9A-F]{4})(?:$|[^A-Z0-9])");
        if (!match.Success)
        {
            return null;
        }

        // Group 1 holds only the four hex digits, parsed with invariant culture, so the value
        // always fits a ushort.
        return ushort.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort value)
            ? value
            : null;
    }
    /// <summary>
    /// Tries DeviceId first, then UserConfigKey, Name and DisplayName; the first field that yields
    /// an id wins, so an id in DeviceId overrides a different one that appears in the name.
    /// </summary>
    private static ushort? TryReadHexIdentifier(DeviceModel device, string prefix)
    {
        return ParseHexId(device.DeviceId, prefix)
            ?? ParseHexId(device.UserConfigKey, prefix)
            ?? ParseHexId(device.Name, prefix)
            ?? ParseHexId(device.DisplayName, prefix);
    }

    /// <summary>
    /// Returns an entry only when the top candidate is at least High and is not tied with the
    /// second one; otherwise null, which leaves RecognizeDevice to report ambiguous or unknown.
    /// </summary>
    private static DeviceModelCatalogEntry? CreateRecognizedEntry(IReadOnlyList<DeviceModelMatch> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        DeviceModelMatch top = candidates[0];
        // Medium and Low tops are never auto-selected, even when they are the only candidate.
        if (top.Confidence < DeviceModelMatchConfidence.High)
        {
            return null;
        }

        // A tie means the same confidence and the same VID/PID flag. Example: two Exact candidates
        // that both matched VID/PID give null, but an Exact with VID/PID above an Exact without it
        // returns the first, because FindMatches already sorted VID/PID matches first.
        if (candidates.Count > 1
            && candidates[1].Confidence == top.Confidence
            && candidates[1].MatchesVidPid == top.MatchesVidPid)
        {
            return null;
        }

        return top.Entry;
    }

    /// <summary>
    /// Same tie test as in CreateRecognizedEntry, but at any confidence level, so two Low fallback
    /// candidates with no VID/PID match also count as ambiguous.
    /// </summary>
    private static bool HasAmbiguousCandidates(IReadOnlyList<DeviceModelMatch> candidates)
    {
        return candidates.Count > 1
            && candidates[0].Confidence == candidates[1].Confidence
            && candidates[0].MatchesVidPid == candidates[1].MatchesVidPid;
    }

    /// <summary>
    /// Compares a manually chosen entry with the ids read from the device; returns false whenever
    /// either side lacks a VID or a PID.
    /// </summary>
    private static bool IsVidPidMismatch(DeviceModel device, DeviceModelCatalogEntry entry)
    {
        ushort? vendorId = TryReadHexIdentifier(device, "VID");
        ushort? productId = TryReadHexIdentifier(device, "PID");
        // && binds tighter than ||, so this is true when the vendor differs, or when the device
        // product id equals neither ProductId nor ChargingProductId. A null ChargingProductId
        // compares unequal to any value, leaving only ProductId. Example: entry 0x1234/0x0001 with
        // charging id 0x0002; device 0x1234/0x0002 is no mismatch, device 0x1234/0x0003 is one.
        return entry.VendorId is not null
            && entry.ProductId is not null
            && vendorId is not null
            && productId is not null
            && (entry.VendorId.Value != vendorId.Value || entry.ProductId.Value != productId.Value && entry.ChargingProductId != productId.Value);
    }

    /// <summary>
    /// Computes one entry's confidence from independent tests on source, type, VID/PID, name
    /// keywords, path keywords and signatures, then picks the first rule in a fixed ladder that
    /// holds, recording which rule fired as Reason.
    /// </summary>
    private static DeviceModelMatch CreateMatch(DeviceModel device, DeviceModelCatalogEntry entry, DeviceType recognitionType)
    {
        // Only a null Name falls back to DisplayName; an empty Name is used as is and normalizes
        // to an empty string, which no keyword matches.
        string normalizedName = NormalizeText(device.Name ?? device.DisplayName);
        // The id string and config key are joined with a space so that a keyword cannot match
        // across the boundary between them.
        string normalizedPath = NormalizeText(device.DeviceId + " " + device.UserConfigKey);
        ushort? vendorId = TryReadHexIdentifier(device, "VID");
        ushort? productId = TryReadHexIdentifier(device, "PID");
        // An entry with no Sources accepts a device from any source.
        bool matchesSource = entry.Sources.Length == 0 || entry.Sources.Contains(device.Source);
        bool sameType = entry.DeviceType == recognitionType;
        // Needs both ids on both sides; the device's product id may equal either the entry's
        // ProductId or its ChargingProductId.
        bool matchesVidPidOnly = entry.VendorId is not null
            && entry.ProductId is not null
            && vendorId is not null
            && productId is not null
            && entry.VendorId.Value == vendorId.Value
            && (entry.ProductId.Value == productId.Value || entry.ChargingProductId == productId.Value);
        bool matchesVidPid = matchesVidPidOnly;
        // Keywords are normalized the same way as the device text, so punctuation and case
        // differences do not block a match. A keyword that normalizes to empty or only spaces is
        // skipped, because Contains would otherwise match almost every name.
        bool matchesStrongName = entry.NameKeywords.Any(keyword => !string.IsNullOrWhiteSpace(NormalizeText(keyword)) && normalizedName.Contains(NormalizeText(keyword), StringComparison.OrdinalIgnoreCase));
        // Path keywords are tested only against DeviceId and UserConfigKey, never against the
        // name.
        bool matchesPathName = entry.PathKeywords.Any(keyword => normalizedPath.Contains(NormalizeText(keyword), StringComparison.OrdinalIgnoreCase));
        // Signatures are tested against both the path text and the name, and a signature match
        // alone with an accepted source is enough for Exact.
        bool matchesSignature = entry.Signatures.Any(signature =>
            normalizedPath.Contains(NormalizeText(signature), StringComparison.OrdinalIgnoreCase)
            || normalizedName.Contains(NormalizeText(signature), StringComparison.OrdinalIgnoreCase));

        // Stays None unless some rule below holds; FindMatches drops None matches.
        DeviceModelMatchConfidence confidence = DeviceModelMatchConfidence.None;
        string reason = string.Empty;
        if (matchesSignature && matchesSource)
        {
            // Ladder order matters: the first true rule wins. Example: a device whose VID/PID
            // matches, whose source is accepted and whose type is the same, but whose name has no
            // keyword, skips the Exact rules and gets High here.
            confidence = DeviceModelMatchConfidence.Exact;
            reason = Strings.DeviceModelReasonSignature;
        }
        else if (matchesVidPid && matchesStrongName && matchesSource)
        {
            confidence = DeviceModelMatchConfidence.Exact;
            reason = Strings.DeviceModelReasonVidPidName;
        }
        else if (matchesVidPid && matchesSource && sameType)
        {
            // The same device with a different recognized type fails this rule and the name rule,
            // and drops to Medium through the VID/PID-only rule below.
            confidence = DeviceModelMatchConfidence.High;
            reason = Strings.DeviceModelReasonVidPidType;
        }
        else if (matchesStrongName && matchesSource)
        {
            confidence = DeviceModelMatchConfidence.High;
            reason = Strings.DeviceModelReasonName;
        }
        else if (matchesVidPid)
        {
            // This rule ignores source and type, so an entry of another brand that shares the
            // device's ids can still score Medium.
            confidence = DeviceModelMatchConfidence.Medium;
            reason = Strings.DeviceModelReasonVidPid;
        }
        else if (matchesPathName && matchesSource)
        {
            confidence = DeviceModelMatchConfidence.Medium;
            reason = Strings.DeviceModelReasonPath;
        }
        else if (matchesSource && sameType)
        {
            // Low only needs an accepted source and the same type, so every entry with empty
            // Sources and the device's type lands here when nothing stronger matched.
            confidence = DeviceModelMatchConfidence.Low;
            reason = Strings.DeviceModelReasonFallback;
        }

        // MatchesName records only the strong name test; path keyword and signature hits appear
        // only through Confidence and Reason.
        return new DeviceModelMatch
        {
            Entry = entry,
            Confidence = confidence,
            MatchesVidPid = matchesVidPid,
            MatchesName = matchesStrongName,
            MatchesSource = matchesSource,
            Reason = reason
        };
    }

    /// <summary>
    /// Lowercases with invariant rules and turns every run of characters other than ASCII letters
    /// and digits into one space. Example: "QC-Ultra (BLE)" becomes "qc ultra ble ". Trimming
    /// happens before the replacement, so a trailing space can remain, and non-ASCII letters are
    /// dropped entirely.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value.Trim().ToLowerInvariant(), @"[^a-z0-9]+", " ");
    }

    /// <summary>
    /// Order of additions is significant: later additions are skipped by HasDuplicateEntry when an
    /// earlier entry has the same id or the same ids, type, overlapping source and normalized name.
    /// The hand-written entries below are added directly and are not checked for duplicates.
    /// </summary>
    private static List<DeviceModelCatalogEntry> BuildCatalog()
    {
        var entries = new List<DeviceModelCatalogEntry>();

        // No VendorId or ProductId, so this entry can only match through its name keywords, its
        // source and its type.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "bose-qc-ultra-ble",
            BrandName = "Bose",
            ModelName = "QuietComfort Ultra",
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.Bose],
            ConnectionKind = Strings.Ble,
            NameKeywords = ["QUIETCOMFORT ULTRA", "QC ULTRA"],
            Signatures = Array.Empty<string>()
        });

        // Empty Sources makes the source test pass for any device. The signature equals the model
        // id, which after normalization turns dashes into spaces, so a device whose id string or
        // name contains that phrase scores Exact.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "klc-atk-z12-mouse-6ky-4k-wired",
            BrandName = "ATK (大麦)",
            ModelName = "Z12 / Z12 MAX / Z12 MAX PLUS 战狼 (6KY/4K 有线版)",
            DeviceType = DeviceType.Mouse,
            Sources = Array.Empty<DeviceSource>(),
            VendorId = 0xFFFF,
            ProductId = 0x0001,
            NameKeywords = ["Z12", "Z12 Max"],
            Signatures = ["klc-atk-z12-mouse-6ky-4k-wired"],
            ControlProfileId = "RazerDeviceProbe.klc-atk-k1-mini"
        });

        // The two keyboard entries share VID, PID and keywords, so without a signature hit they
        // score the same and CreateRecognizedEntry reports no single winner; only the signature
        // separates them.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "klc-atk-x68-gaming-keyboard-wired",
            BrandName = "ATK (大麦)",
            ModelName = "X68 电竞键盘 (有线版)",
            DeviceType = DeviceType.Keyboard,
            Sources = Array.Empty<DeviceSource>(),
            VendorId = 0xFFFF,
            ProductId = 0x0002,
            NameKeywords = ["X68", "X68 TKL"],
            Signatures = ["klc-atk-x68-gaming-keyboard-wired"],
            ControlProfileId = "RazerDeviceProbe.klc-atk-k1-mini"
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "klc-atk-x68-3k-gaming-keyboard-wired",
            BrandName = "ATK (大麦)",
            ModelName = "X68 3K 电竞键盘 (有线版)",
            DeviceType = DeviceType.Keyboard,
            Sources = Array.Empty<DeviceSource>(),
            VendorId = 0xFFFF,
            ProductId = 0x0002,
            NameKeywords = ["X68", "X68 TKL"],
            Signatures = ["klc-atk-x68-3k-gaming-keyboard-wired"],
            ControlProfileId = "RazerDeviceProbe.klc-atk-k1-mini"
        });

        // Keywords mix a literal with StringTable values; each one is normalized before matching,
        // so only its ASCII letters and digits count.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "logitech-pro-x-2002-4",
            BrandName = "罗技",
            ModelName = "PRO X 2002 4",
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.Logitech],
            VendorId = 0x046D,
            ProductId = 0x0AF7,
            NameKeywords = ["PRO X 2002 4", StringTable.SI(), StringTable.Si()],
            ControlProfileId = "RazerDeviceProbe.logitech-pro-x-2002-4"
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "logitech-pro-x2-12",
            BrandName = "罗技",
            ModelName = "PRO X2 1 2",
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.Logitech],
            VendorId = 0x9886,
            ProductId = 0x002C,
            NameKeywords = ["PRO X2 1 2", StringTable.SL()]
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = "logitech-prox2-lightspeed",
            BrandName = "罗技",
            ModelName = "PRO X2 LIGHTSPEED",
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.Logitech],
            VendorId = 0x046D,
            ProductId = 0x0AB5,
            NameKeywords = ["PRO X2 LIGHTSPEED"],
            ControlProfileId = "RazerDeviceProbe.logitech-pro-x-2002-4"
        });

        // ChargingProductId gives this entry a second product id that CreateMatch and
        // IsVidPidMismatch accept as the same device.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.SN(),
            BrandName = StringTable.Sn(),
            ModelName = StringTable.SO(),
            DeviceType = DeviceType.Mouse,
            Sources = [DeviceSource.Razer],
            VendorId = 0x1532,
            ProductId = 0x00E6,
            ChargingProductId = 0x00E5,
            NameKeywords = [StringTable.So(), StringTable.SP()],
            ControlProfileId = StringTable.SN()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.Sp(),
            BrandName = StringTable.Sn(),
            ModelName = StringTable.SQ(),
            DeviceType = DeviceType.Mouse,
            Sources = [DeviceSource.Razer],
            VendorId = 0x1532,
            ProductId = 0x00DB,
            NameKeywords = [StringTable.Sq(), StringTable.SR(), StringTable.Sr()],
            ControlProfileId = StringTable.Sp()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.SS(),
            BrandName = StringTable.Sn(),
            ModelName = StringTable.Ss(),
            DeviceType = DeviceType.Mouse,
            Sources = [DeviceSource.Razer],
            VendorId = 0x1532,
            ProductId = 0x00B0,
            NameKeywords = [StringTable.ST()],
            ControlProfileId = StringTable.St()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.SU(),
            BrandName = StringTable.Sn(),
            ModelName = StringTable.Su(),
            DeviceType = DeviceType.Keyboard,
            Sources = [DeviceSource.Razer],
            VendorId = 0x1532,
            ProductId = 0x02BA,
            NameKeywords = [StringTable.SV(), Strings.HyperxKeywordCloudVentedGaming],
            ControlProfileId = StringTable.SW()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.Sw(),
            BrandName = StringTable.SX(),
            ModelName = StringTable.Sx(),
            DeviceType = DeviceType.Keyboard,
            Sources = [DeviceSource.Atk],
            VendorId = 0x320F,
            ProductId = 0x5088,
            NameKeywords = [StringTable.SY()],
            ControlProfileId = StringTable.Sy()
        });

        // Two sources are listed, so devices reported by either source pass the source test.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.SZ(),
            BrandName = StringTable.SX(),
            ModelName = StringTable.Sz(),
            DeviceType = DeviceType.Keyboard,
            Sources = [DeviceSource.Atk, DeviceSource.Valkyrie],
            VendorId = 0x3151,
            ProductId = 0x5038,
            NameKeywords = [StringTable.sA()],
            ControlProfileId = StringTable.Sy()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sa(),
            BrandName = StringTable.SX(),
            ModelName = StringTable.sB(),
            DeviceType = DeviceType.Keyboard,
            Sources = [DeviceSource.Atk, DeviceSource.Valkyrie],
            VendorId = 0x3151,
            ProductId = 0x5055,
            NameKeywords = [StringTable.sb(), Strings.DeviceTypeKeyboard],
            ControlProfileId = StringTable.Sy()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sc(),
            BrandName = StringTable.sD(),
            ModelName = StringTable.sd(),
            DeviceType = DeviceType.Mouse,
            Sources = [DeviceSource.Rog],
            VendorId = 0x0B05,
            ProductId = 0x1A94,
            NameKeywords = [StringTable.sE()],
            ControlProfileId = StringTable.se()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sF(),
            BrandName = StringTable.sD(),
            ModelName = StringTable.sf(),
            DeviceType = DeviceType.Mouse,
            Sources = [DeviceSource.Rog],
            VendorId = 0x0B05,
            ProductId = 0x1B23,
            NameKeywords = [StringTable.sG()],
            ControlProfileId = StringTable.se()
        });

        // No VendorId or ProductId, so recognition relies on the keywords; a name hit with the
        // accepted source still reaches High.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sg(),
            BrandName = StringTable.sH(),
            ModelName = StringTable.sh(),
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.SteelSeries],
            NameKeywords = [StringTable.sI(), StringTable.si()],
            ControlProfileId = StringTable.sJ()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sj(),
            BrandName = StringTable.sK(),
            ModelName = StringTable.sk(),
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.Sony],
            NameKeywords = [StringTable.sL()],
            ControlProfileId = StringTable.sl()
        });

        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sM(),
            BrandName = StringTable.sm(),
            ModelName = StringTable.sN(),
            DeviceType = DeviceType.Headphones,
            Sources = [DeviceSource.Edifier],
            NameKeywords = [StringTable.sn(), StringTable.sO(), Strings.DeviceModelBrandEdifier],
            ControlProfileId = StringTable.sP()
        });

        // Generated entries come after the hand-written ones, so an entry generated with the same
        // id as a hand-written entry is skipped.
        AddProfessionalCatalogEntries(entries);

        return entries;
    }

    /// <summary>
    /// Calls the brand builders in a fixed order, then adds one entry per known device from the
    /// report protocol; earlier builders take precedence in duplicate checks.
    /// </summary>
    private static void AddProfessionalCatalogEntries(List<DeviceModelCatalogEntry> entries)
    {
        AddAtkCatalogEntries(entries);
        AddRazerCatalogEntries(entries);
        AddRogCatalogEntries(entries);
        AddAjazzAndAngryMiaoCatalogEntries(entries);
        AddVendorCatalogEntries(entries);

        // A mouse is typed Mouse and labelled wired; a wired or USB headset is typed Headphones
        // and labelled wired; any other kind becomes Headphones labelled with the 2.4G wireless
        // text.
        foreach (var device in DeviceProtocol3.ReportProtocol.KnownDevices)
        {
            bool isMouse = device.Kind == DeviceProtocol3.DeviceClass.Mouse;
            bool isWired = isMouse
                || device.Kind == DeviceProtocol3.DeviceClass.WiredHeadset
                || device.Kind == DeviceProtocol3.DeviceClass.UsbHeadset;
            AddEntry(entries, StringTable.sp(), device.Name, isMouse ? DeviceType.Mouse : DeviceType.Headphones, DeviceSource.Logitech, 0x046D, device.Pid, connectionKind: isWired ? Strings.ConnectionWired : Strings.Wireless24G);
        }
    }

    /// <summary>
    /// Adds one hand-written entry, then entries from the endpoint catalog, then one wired entry
    /// plus one per receiver for each registry device.
    /// </summary>
    private static void AddAtkCatalogEntries(List<DeviceModelCatalogEntry> entries)
    {
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = StringTable.sR(),
            BrandName = StringTable.ig(),
            ModelName = StringTable.sr(),
            DeviceType = DeviceType.Mouse,
            Sources = [DeviceSource.Atk],
            VendorId = 0x373B,
            ProductId = 0x11D9,
            ConnectionKind = Strings.Wireless24G,
            NameKeywords = [StringTable.sS()],
            ControlProfileId = StringTable.ss()
        });

        // Receiver endpoints get the wireless label, all others the wired label; the type comes
        // straight from the endpoint.
        foreach (var endpoint in DeviceCatalog.EndpointCatalog.CatalogEndpoints)
        {
            AddEntry(entries, StringTable.sT(), endpoint.Name, endpoint.Type, DeviceSource.Atk, endpoint.Vid, endpoint.Pid, connectionKind: endpoint.Receiver ? Strings.Wireless24G : Strings.ConnectionWired);
        }

        foreach (var device in DeviceCatalog.DeviceRegistry.GetDevices())
        {
            // The type is guessed from the display name and shared by the wired entry and all of
            // that device's receiver entries.
            DeviceType deviceType = GuessKeyboardOrMouse(device.DisplayName);
            AddEntry(entries, StringTable.st(), device.DisplayName, deviceType, DeviceSource.Atk, device.VendorId, device.WiredPid);
            foreach (var receiver in device.Receivers)
            {
                // A receiver with a blank Type gets only the suffix appended; otherwise its Type,
                // uppercased, goes between the display name and the suffix.
                string receiverName = string.IsNullOrWhiteSpace(receiver.Type)
                    ? device.DisplayName + StringTable.sU()
                    : device.DisplayName + " " + receiver.Type.ToUpperInvariant() + StringTable.sU();
                // The receiver Type also goes into modelIdSuffix, so receivers of one device with
                // different Types get distinct model ids.
                AddEntry(entries, StringTable.st(), receiverName, deviceType, DeviceSource.Atk, receiver.VendorId, receiver.ProductId, modelIdSuffix: StringTable.su() + receiver.Type);
            }
        }
    }

    /// <summary>
    /// Gathers product ids from the transaction table keys and from every battery profile's body,
    /// receiver and extra ids, treating null ExtraPids as empty, and removes repeats before adding
    /// entries.
    /// </summary>
    private static void AddRazerCatalogEntries(List<DeviceModelCatalogEntry> entries)
    {
        IEnumerable<ushort> productIds = DeviceProfiles.ProductCatalog.TransactionTable.Keys
            .Concat(App.Battery.Protocol.ProfileTable.Profiles.SelectMany(profile =>
                new[] { profile.BodyPid, profile.ReceiverPid }.Concat(profile.ExtraPids ?? Array.Empty<ushort>())))
            .Distinct();

        foreach (ushort productId in productIds)
        {
            // Only ids that have a transaction become entries, named from the transaction and
            // typed by GuessHeadsetOrInput.
            if (DeviceProfiles.ProductCatalog.TryGetTransaction(productId, out var transaction))
            {
                string name = transaction.Name;
                AddEntry(entries, StringTable.sV(), name, GuessHeadsetOrInput(name), DeviceSource.Razer, 0x1532, productId);
            }
        }
    }

    /// <summary>
    /// Wireless definitions are added as mice, general product ids as keyboards and wired
    /// definitions as headphones, in that order.
    /// </summary>
    private static void AddRogCatalogEntries(List<DeviceModelCatalogEntry> entries)
    {
        foreach (ushort productId in BatteryProtocol.DeviceCatalog2.GetWirelessProductIds())
        {
            if (BatteryProtocol.DeviceCatalog2.FindWirelessDefinition(productId) is { } definition)
            {
                AddEntry(entries, StringTable.sv(), definition.Name, DeviceType.Mouse, DeviceSource.Rog, 0x0B05, productId);
            }
        }

        foreach (ushort productId in BatteryProtocol.DeviceCatalog2.GetProductIds())
        {
            string name = BatteryProtocol.DeviceCatalog2.GetDeviceName(productId);
            // General product ids whose name contains this StringTable text, ignoring case, are
            // skipped and get no keyboard entry.
            if (!name.Contains(StringTable.sW(), StringComparison.OrdinalIgnoreCase))
            {
                AddEntry(entries, StringTable.sv(), name, DeviceType.Keyboard, DeviceSource.Rog, 0x0B05, productId);
            }
        }

        foreach (ushort productId in BatteryProtocol.DeviceCatalog2.GetWiredProductIds())
        {
            if (BatteryProtocol.DeviceCatalog2.FindWiredDefinition(productId) is { } definition)
            {
                AddEntry(entries, StringTable.sv(), definition.Name, DeviceType.Headphones, DeviceSource.Rog, 0x0B05, productId);
            }
        }
    }

    /// <summary>
    /// Adds fixed entries for two brands; entries that share brand, model, VID and PID produce the
    /// same id and are kept only once.
    /// </summary>
    private static void AddAjazzAndAngryMiaoCatalogEntries(List<DeviceModelCatalogEntry> entries)
    {
        AddEntry(entries, StringTable.sw(), StringTable.sX(), DeviceType.Mouse, DeviceSource.Ajazz, 0x248A, 0x5B2F);
        AddEntry(entries, StringTable.sw(), StringTable.sx(), DeviceType.Mouse, DeviceSource.Ajazz, 0x3151, 0x402D);
        AddEntry(entries, StringTable.sw(), StringTable.sY(), DeviceType.Mouse, DeviceSource.Ajazz, 0x7768, 0x6426);
        AddEntry(entries, StringTable.sw(), StringTable.sy(), DeviceType.Keyboard, DeviceSource.Ajazz, 0x0C45, 0xFEFC);

        AddEntry(entries, "AngryMiao (暴喵)", StringTable.sz(), DeviceType.Mouse, DeviceSource.AngryMiao, 0x0E8D, 0x0703);
        AddEntry(entries, "AngryMiao (暴喵)", StringTable.sz(), DeviceType.Mouse, DeviceSource.AngryMiao, 0x0E8D, 0x0880);

        // These two entries are added only when this configuration flag is set.
        if (DeviceCatalog.DeviceIds.IsInfinity100ProductIdConfigured)
        {
            AddEntry(entries, "AngryMiao (暴喵)", StringTable.TA(), DeviceType.Mouse, DeviceSource.AngryMiao, 0x3151, 0x5007);
            AddEntry(entries, "AngryMiao (暴喵)", StringTable.TA(), DeviceType.Mouse, DeviceSource.AngryMiao, 0x3151, 0x402A);
        }

        AddEntry(entries, "AngryMiao (暴喵)", StringTable.Ta(), DeviceType.Mouse, DeviceSource.AngryMiao, 0x0E8D, 0x0704);
        AddEntry(entries, "AngryMiao (暴喵)", StringTable.Ta(), DeviceType.Mouse, DeviceSource.AngryMiao, 0x0E8D, 0x0881);
        AddEntry(entries, "AngryMiao (暴喵)", StringTable.TB(), DeviceType.Headphones, DeviceSource.AngryMiao, 0x0E8D, 0x0101);
    }

    /// <summary>
    /// Adds fixed entries per brand and entries generated from many device tables. Repeated calls
    /// with the same brand, model, VID and PID build the same id and are dropped by
    /// HasDuplicateEntry, so at most one copy of each is kept.
    /// </summary>
    private static void AddVendorCatalogEntries(List<DeviceModelCatalogEntry> entries)
    {
        AddEntry(entries, Strings.DeviceModelBrandCherry, "G80-3750MFADE", DeviceType.Keyboard, DeviceSource.Cherry, 0x046A, 0x00E3);
        AddEntry(entries, Strings.DeviceModelBrandCherry, "G80-3750DCBRU", DeviceType.Keyboard, DeviceSource.Cherry, 0x046A, 0x012F);

        AddEntry(entries, Strings.DeviceModelBrandDareu, "EK87", DeviceType.Keyboard, DeviceSource.Dareu, 0x260D, 0x0042);
        AddEntry(entries, Strings.DeviceModelBrandDareu, "EK39 / EK61 / EK1500", DeviceType.Mouse, DeviceSource.Dareu, 0x260D, 0x1131);
        AddEntry(entries, Strings.DeviceModelBrandDareu, "EK9 / EK40 / EK1500", DeviceType.Mouse, DeviceSource.Dareu, 0x260D, 0x1074);

        AddEntry(entries, Strings.DeviceModelBrandDarmoshark, "D1S/N1S/N1V 2.4G", DeviceType.Mouse, DeviceSource.DarmoShark, 0x1915, 0x0801);
        AddEntry(entries, Strings.DeviceModelBrandDarmoshark, "M3", DeviceType.Mouse, DeviceSource.DarmoShark, 0x1915, 0x0725);
        AddEntry(entries, Strings.DeviceModelBrandDarmoshark, "M3", DeviceType.Mouse, DeviceSource.DarmoShark, 0x1915, 0x073D);
        AddEntry(entries, Strings.DeviceModelBrandDarmoshark, "M3", DeviceType.Mouse, DeviceSource.DarmoShark, 0x1915, 0x0725);
        AddEntry(entries, Strings.DeviceModelBrandDarmoshark, "M3", DeviceType.Mouse, DeviceSource.DarmoShark, 0x1915, 0x073D);

        AddEntry(entries, Strings.DeviceModelBrandDelux, Strings.DeviceModelDeluxM7, DeviceType.Mouse, DeviceSource.Delux, 0x1D57, 0xFA60);
        AddEntry(entries, Strings.DeviceModelBrandDelux, Strings.DeviceModelDeluxM898, DeviceType.Mouse, DeviceSource.Delux, 0x248A, 0x5B2F);

        AddEntry(entries, Strings.DeviceModelBrandEdifier, "M312 PRO 蜂鸟C26", DeviceType.Mouse, DeviceSource.Edifier, 0x320F, 0x706E);
        AddEntry(entries, Strings.DeviceModelBrandEdifier, "HECATE MD3", DeviceType.Headphones, DeviceSource.Edifier, 0x35BB, 0xA00B);

        AddEntry(entries, Strings.DeviceModelBrandEpos, "GSP670JH", DeviceType.Headphones, DeviceSource.Epos, 0x1395, 0x0303);
        AddEntry(entries, Strings.DeviceModelBrandEpos, "P10", DeviceType.Headphones, DeviceSource.Epos, 0x1395, 0x00AB);

        AddEntry(entries, Strings.DeviceModelBrandFinalmouse, "Starlight-12", DeviceType.Mouse, DeviceSource.Finalmouse, 0x361D, 0x0100);

        AddEntry(entries, Strings.DeviceModelBrandFlydigi, "星云/天启 3", DeviceType.Gamepad, DeviceSource.Flydigi, 0x04B4, 0x2412);
        AddEntry(entries, Strings.DeviceModelBrandFlydigi, "星云/天启 3", DeviceType.Gamepad, DeviceSource.Flydigi, 0x045E, 0x028E);
        AddEntry(entries, Strings.DeviceModelBrandFlydigi, "星云/天启 3", DeviceType.Gamepad, DeviceSource.Flydigi, 0x045E, 0x028E);
        AddEntry(entries, Strings.DeviceModelBrandFlydigi, "星云/天启 3", DeviceType.Gamepad, DeviceSource.Flydigi, 0x37D7, 0x2501);
        AddEntry(entries, Strings.DeviceModelBrandFlydigi, "星云/天启 3", DeviceType.Gamepad, DeviceSource.Flydigi, 0x37D7, 0x2502);

        // Skips models flagged LegacyService and models whose DeviceType field is 128.
        foreach (var model in Devices.DeviceModels2.Models.Where(candidate => !candidate.LegacyService && candidate.DeviceType != 128))
        {
            // Built directly without VID, PID or a duplicate check, so these entries match only by
            // name, source and type.
            var entry = new DeviceModelCatalogEntry
            {
                ModelId = $"flydigi-{model.Key}",
                ModelName = model.Name,
                DeviceType = DeviceType.Gamepad,
                Sources = [DeviceSource.Flydigi],
                ConnectionKind = Strings.Wireless24G,
                NameKeywords = [model.Name],
                ControlProfileId = GetCatalogControlProfileId(Strings.DeviceModelBrandFlydigi, DeviceType.Gamepad)
            };
            entries.Add(entry);
        }

        AddEntry(entries, Strings.DeviceModelBrandGamesir, "G7 / G7 HE / G8+ / XPlus", DeviceType.Gamepad, DeviceSource.Gamesir, 0x3537, 0x1004);
        AddEntry(entries, Strings.DeviceModelBrandGamesir, "G7 SE", DeviceType.Gamepad, DeviceSource.Gamesir, 0x3537, 0x103E);
        AddEntry(entries, Strings.DeviceModelBrandGamesir, "G7 SE", DeviceType.Gamepad, DeviceSource.Gamesir, 0x3537, 0x103E);
        AddEntry(entries, Strings.DeviceModelBrandGamesir, "G7 SE", DeviceType.Gamepad, DeviceSource.Gamesir, 0x3537, 0x1050);
        AddEntry(entries, Strings.DeviceModelBrandGamesir, "G7 SE", DeviceType.Gamepad, DeviceSource.Gamesir, 0x3537, 0x1098);

        AddEntry(entries, Strings.DeviceModelBrandEweadn, "E1s", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "E1s PRO 4K", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "E1sPRO", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "EMF750", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "E5", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "E5 PRO", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "EP902H", DeviceType.Mouse, DeviceSource.Eweadn, 0x3554, 0xF517);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "YXM-B100", DeviceType.Mouse, DeviceSource.Eweadn, 0x372E, 0x1026);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "X101H/EM901H/E101H", DeviceType.Keyboard, DeviceSource.Eweadn, 0x0C45, 0xFEFE);
        AddEntry(entries, Strings.DeviceModelBrandEweadn, "X101S", DeviceType.Keyboard, DeviceSource.Eweadn, 0x0C45, 0xFEF9);

        // Every known device list item becomes an entry with its own type, VID and PID under this
        // brand.
        foreach (var model in Protocol.KnownDeviceList.GetKnownDevices())
        {
            AddEntry(entries, Strings.DeviceModelBrandEweadn, model.Name, model.Type, DeviceSource.Eweadn, model.Vid, model.Pid);
        }

        AddEntry(entries, Strings.DeviceModelBrandGlorious, "Model D", DeviceType.Mouse, DeviceSource.Glorious, 0x258A, 0x2035);
        AddEntry(entries, Strings.DeviceModelBrandGlorious, "Model D", DeviceType.Mouse, DeviceSource.Glorious, 0x258A, 0x201B);

        AddEntry(entries, Strings.DeviceModelBrandGWolves, "HT-M2 / M8", DeviceType.Mouse, DeviceSource.GWolves, 0x33E4, 0x3717);
        AddEntry(entries, Strings.DeviceModelBrandGWolves, "HT-M5 / M8", DeviceType.Mouse, DeviceSource.GWolves, 0x33E4, 0x3854);
        AddEntry(entries, Strings.DeviceModelBrandGWolves, "HT-M5 / M8", DeviceType.Mouse, DeviceSource.GWolves, 0x33E4, 0x4718);

        AddEntry(entries, Strings.DeviceModelBrandHp, "KM100", DeviceType.Keyboard, DeviceSource.Hp, 0x3554, 0xFA09);

        AddEntry(entries, Strings.DeviceModelBrandRedragon, "Harpe Pro K721", DeviceType.Keyboard, DeviceSource.Redragon, 0x3554, 0xFA09);

        AddEntry(entries, Strings.DeviceModelBrandHyperx, Strings.DeviceModelHyperxCloud2Gaming, DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x0696);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, Strings.DeviceModelHyperxCloud2Gaming, DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x018B);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, StringTable.tD(), DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x098D);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, StringTable.td(), DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x08BE);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, StringTable.tE(), DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x05B7);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, Strings.DeviceModelHyperxCloudOriginalS, DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x06BE);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, StringTable.tF(), DeviceType.Headphones, DeviceSource.HyperX, 0x03F0, 0x02CC);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, Strings.DeviceModelHyperxCloudS2Wireless, DeviceType.Headphones, DeviceSource.HyperX, 0x0951, 0x16C4);
        AddEntry(entries, Strings.DeviceModelBrandHyperx, Strings.DeviceModelHyperxCloudS2Wireless, DeviceType.Headphones, DeviceSource.HyperX, 0x0951, 0x1723);

        // Dock endpoints are skipped; the rest are typed Keyboard or Mouse from IsKeyboard.
        foreach (var endpoint in DeviceProtocol2.EndpointRegistry.Endpoints.Where(candidate => !candidate.IsDock))
        {
            DeviceType endpointType = endpoint.IsKeyboard ? DeviceType.Keyboard : DeviceType.Mouse;
            AddEntry(entries, "Rapoo (雷柏)", endpoint.Model, endpointType, DeviceSource.Rapoo, 0x24AE, endpoint.Pid);
        }

        // Every named product id is added as a mouse; ids already added from the endpoint registry
        // with the same normalized name are dropped as duplicates.
        foreach ((ushort productId, string name) in App.Battery.Protocol.ProductNames.Names)
        {
            AddEntry(entries, "Rapoo (雷柏)", name, DeviceType.Mouse, DeviceSource.Rapoo, 0x24AE, productId);
        }

        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tH(), DeviceType.Mouse, DeviceSource.Aula, 0x088D, 0x062E);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tH(), DeviceType.Mouse, DeviceSource.Aula, 0x089D, 0x062F);

        foreach (var endpoint in App.Aula.EndpointTable.Endpoints)
        {
            string? modelName = endpoint.Model;
            // Endpoints without a model name are skipped instead of falling through to AddEntry's
            // blank-name check.
            if (modelName != null)
            {
                AddEntry(entries, Strings.DeviceModelBrandAula, modelName, endpoint.Type, DeviceSource.Aula, endpoint.Vid, endpoint.Pid);
            }
        }

        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.th(), DeviceType.Mouse, DeviceSource.Aula, 0x320F, 0x22A0);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tI(), DeviceType.Mouse, DeviceSource.Aula, 0x3554, 0xF5D5);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.ti(), DeviceType.Mouse, DeviceSource.Aula, 0x320F, 0x22BA);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tJ(), DeviceType.Mouse, DeviceSource.Aula, 0x1D57, 0xFA60);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tj(), DeviceType.Keyboard, DeviceSource.Aula, 0x05AC, 0x024F);
        AddEntry(entries, Strings.DeviceModelBrandAula, App.Aula.AulaProtocol.PrimaryKeyboard.DisplayName, DeviceType.Keyboard, DeviceSource.Aula, 0x3554, 0xFA09);
        AddEntry(entries, Strings.DeviceModelBrandAula, App.Aula.AulaProtocol.SecondaryKeyboard.DisplayName, DeviceType.Keyboard, DeviceSource.Aula, 0x3554, 0xFA09);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tj(), DeviceType.Keyboard, DeviceSource.Aula, 0x0C45, 0x800A);
        AddEntry(entries, Strings.DeviceModelBrandAula, StringTable.tK(), DeviceType.Mouse, DeviceSource.Aula, 0xA8A5, 0x2255);

        AddEntry(entries, StringTable.tk(), Strings.DeviceModelLingbaoF972mPair, DeviceType.Mouse, DeviceSource.Lingbao, 0x093A, 0x522C);
        AddEntry(entries, StringTable.tk(), Strings.DeviceModelLingbaoF972mPair, DeviceType.Mouse, DeviceSource.Lingbao, 0x093A, 0x622C);

        AddEntry(entries, StringTable.tl(), Strings.DeviceModelIncottF85Bluetooth, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x522C);
        AddEntry(entries, StringTable.tl(), Strings.DeviceModelIncottR882_4G, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x522C);
        AddEntry(entries, StringTable.tl(), Strings.DeviceModelIncottR882_4G, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x622C);
        AddEntry(entries, StringTable.tl(), Strings.DeviceModelIncottBluetoothMouseUncertain, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x522C);
        AddEntry(entries, StringTable.tl(), Strings.DeviceModelIncottBluetoothMouseUncertain, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x622C);

        foreach (string name in new[] { "BOOST01", "MIRROR01", "F85", "F97", "HERO01" })
        {
            AddEntry(entries, StringTable.tl(), name, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x522C);
            AddEntry(entries, StringTable.tl(), name, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x622C);
        }

        AddEntry(entries, StringTable.tl(), Strings.DeviceModelIncottF85Bluetooth, DeviceType.Mouse, DeviceSource.Incott, 0x093A, 0x622C);

        foreach (var model in App.Codecs.DeviceRegistry.Hub)
        {
            AddEntry(entries, Strings.DeviceModelBrandInphic, model.DisplayName, DeviceType.Mouse, DeviceSource.Inphic, 0x1D57, 0xFA60);

            // Each hub model gets the first product id; the second is added for every model except
            // ModelCode 0x41.
            if (model.ModelCode != 0x41)
            {
                AddEntry(entries, Strings.DeviceModelBrandInphic, model.DisplayName, DeviceType.Mouse, DeviceSource.Inphic, 0x1D57, 0xFA65);
            }

            // The optional wired product id adds a third entry only when the model defines one.
            if (model.WiredProductId is { } wiredProductId)
            {
                AddEntry(entries, Strings.DeviceModelBrandInphic, model.DisplayName, DeviceType.Mouse, DeviceSource.Inphic, 0x1D57, wiredProductId);
            }
        }

        // Each cloud model is added under two product ids with the same VID.
        foreach (var model in App.Codecs.DeviceRegistry.Cloud)
        {
            AddEntry(entries, Strings.DeviceModelBrandInphic, model.DisplayName, DeviceType.Mouse, DeviceSource.Inphic, 0x32C2, 0x0027);
            AddEntry(entries, Strings.DeviceModelBrandInphic, model.DisplayName, DeviceType.Mouse, DeviceSource.Inphic, 0x32C2, 0x0024);
        }

        AddEntry(entries, Strings.DeviceModelBrandJingzao, Strings.DeviceModelJingzaoV01F2_4G, DeviceType.Mouse, DeviceSource.JingZao, 0x362D, 0xD107);

        foreach (var profile in App.Devices.DeviceProfiles2.Profiles)
        {
            // Speaker-family profiles are typed General, all others Headphones.
            DeviceType profileType = profile.Family == App.Devices.DeviceFamily.Speaker ? DeviceType.General : DeviceType.Headphones;
            AddEntry(entries, "JBL", profile.Name, profileType, DeviceSource.Jbl, 0x0ECB, profile.ProductId);
        }

        AddEntry(entries, Strings.DeviceModelBrandLenovo, "Legion L750", DeviceType.Mouse, DeviceSource.Lenovo, 0x17EF, 0x61B7);

        AddEntry(entries, "Leobog", "H6Pro 有线键盘", DeviceType.Keyboard, DeviceSource.Leobog, 0x04F3, 0x026F);
        AddEntry(entries, "Leobog", "H6Pro 2.4G 无线键盘", DeviceType.Keyboard, DeviceSource.Leobog, 0x3554, 0xFA09);
        AddEntry(entries, "Leobog", "H6Pro 2.4G 无线键盘", DeviceType.Keyboard, DeviceSource.Leobog, 0x3554, 0xFA09);

        AddEntry(entries, "Flesports (飞傲)", "K68 键盘", DeviceType.Keyboard, DeviceSource.Flesports, 0x1FC9, 0xE8D8);

        foreach (var profile in App.Devices.DeviceRegistry.Profiles.Where(candidate => !candidate.Candidate))
        {
            foreach (int row in profile.Rows)
            {
                // Row numbers are used as 1-based indexes into Entries, so each row must lie
                // between 1 and the entry count; each row adds one entry with the profile's VID
                // and PID.
                AddEntry(entries, Strings.DeviceModelBrandLamzu, App.Devices.DeviceRegistry.Entries[row - 1].Name, DeviceType.Mouse, DeviceSource.Lamzu, profile.VendorId, profile.ProductId);
            }
        }

        AddEntry(entries, Strings.DeviceModelBrandScyrox, "V9 / PC-RF V5 / V8 2K / X8 2K / X8S / V8", DeviceType.Mouse, DeviceSource.Scyrox, 0x3554, 0xF5F7);

        AddEntry(entries, StringTable.tx(), StringTable.tY(), DeviceType.Mouse, DeviceSource.Antgamer, 0x0BDA, 0xFFE7);
        AddEntry(entries, StringTable.ty(), StringTable.tZ(), DeviceType.Gamepad, DeviceSource.Mojhon, 0x413D, 0x2104);
        AddEntry(entries, StringTable.tz(), StringTable.UA(), DeviceType.Keyboard, DeviceSource.Weikav, 0x0C45, 0xFEF9);
        AddEntry(entries, StringTable.Ua(), StringTable.UB(), DeviceType.Mouse, DeviceSource.Acer, 0xA8A6, 0x3353);
        AddEntry(entries, StringTable.Ub(), StringTable.UC(), DeviceType.Headphones, DeviceSource.Dradetec, 0x3654, 0x6901);

        AddEntry(entries, Strings.DeviceModelBrandWob, StringTable.UD(), DeviceType.Keyboard, DeviceSource.Wob, 0x36B0, 0x3071);
        AddEntry(entries, Strings.DeviceModelBrandWob, StringTable.UD(), DeviceType.Keyboard, DeviceSource.Wob, 0x36B0, 0x3075, connectionKind: Strings.ConnectionWired);

        AddEntry(entries, Strings.DeviceModelBrandEvoworks, Protocol.KnownDevices.PrimaryModel.DeviceName, DeviceType.Keyboard, DeviceSource.Evoworks, 0x36B0, 0x3002);
        AddEntry(entries, Strings.DeviceModelBrandEvoworks, Protocol.KnownDevices.SecondaryModel.DeviceName, DeviceType.Keyboard, DeviceSource.Evoworks, 0x36B0, 0x3002);

        AddEntry(entries, Strings.DeviceModelBrandCoolerMaster, "CK720 / CK721", DeviceType.Keyboard, DeviceSource.CoolerMaster, 0x2516, 0x0183);

        AddEntry(entries, StringTable.UF(), StringTable.Uf(), DeviceType.Headphones, DeviceSource.Audeze, 0x3329, 0x4B28);

        AddEntry(entries, StringTable.UG(), StringTable.Ug(), DeviceType.Headphones, DeviceSource.TurtleBeach, 0x10F5, 0x2229);
        AddEntry(entries, StringTable.UG(), StringTable.UH(), DeviceType.Headphones, DeviceSource.TurtleBeach, 0x10F5, 0x223C);
        AddEntry(entries, StringTable.UG(), StringTable.Uh(), DeviceType.Headphones, DeviceSource.TurtleBeach, 0x10F5, 0x225E);

        AddEntry(entries, Strings.DeviceModelBrandBetop, "Xbox 授权版手柄 (有线)", DeviceType.Gamepad, DeviceSource.Betop, 0x045E, 0x028E);
        AddEntry(entries, Strings.DeviceModelBrandBetop, "Xbox 授权版 手柄 2.4G", DeviceType.Gamepad, DeviceSource.Betop, 0x20BC, 0x5130);
        AddEntry(entries, Strings.DeviceModelBrandBetop, "Xbox 授权版 手柄 2.4G", DeviceType.Gamepad, DeviceSource.Betop, 0x20BC, 0x512F);

        foreach (var model in App.Aula.BatteryProtocol2.SupportedModels)
        {
            AddEntry(entries, Strings.DeviceModelBrandBetop, model.Name, DeviceType.Gamepad, DeviceSource.Betop, 0x20BC, model.DevicePid);
            if (model.ReceiverPid != 0)
            {
                AddEntry(entries, Strings.DeviceModelBrandBetop, model.Name, DeviceType.Gamepad, DeviceSource.Betop, 0x20BC, model.ReceiverPid);
            }
        }

        AddEntry(entries, StringTable.Uj(), StringTable.UK(), DeviceType.Mouse, DeviceSource.Roccat, 0x1E7D, 0x2CA6);
        AddEntry(entries, StringTable.Uj(), StringTable.UK(), DeviceType.Mouse, DeviceSource.Roccat, 0x1E7D, 0x2CAB);

        AddEntry(entries, StringTable.Uk(), StringTable.UL(), DeviceType.Mouse, DeviceSource.Lunafury, 0x373E, 0x0084);
        AddEntry(entries, StringTable.Uk(), StringTable.UL(), DeviceType.Mouse, DeviceSource.Lunafury, 0x373E, 0x0054);

        AddEntry(entries, StringTable.Ul(), StringTable.UM(), DeviceType.General, DeviceSource.Maono, 0x352F, 0x040E);

        AddEntry(entries, StringTable.Um(), StringTable.UN(), DeviceType.Keyboard, DeviceSource.Ganss, 0x05AC, 0x024F);

        // Each known device is added as a keyboard with its own ids under the same brand as the
        // fixed entries around it.
        foreach (var device in Devices.DeviceLookup.KnownDevices)
        {
            AddEntry(entries, StringTable.Um(), device.DisplayName, DeviceType.Keyboard, DeviceSource.Ganss, device.VendorId, device.ProductId);
        }

        AddEntry(entries, Strings.DeviceModelBrandLangtu, Strings.DeviceModelLangtuGm75, DeviceType.Keyboard, DeviceSource.Langtu, 0x05AC, 0x024F);
        AddEntry(entries, Strings.DeviceModelBrandLangtu, App.Devices.LangtuProtocol.SecondaryProfile.DeviceName, DeviceType.Keyboard, DeviceSource.Langtu, 0x05AC, 0x024F);

        AddEntry(entries, StringTable.Um(), StringTable.Uo(), DeviceType.Keyboard, DeviceSource.Ganss, 0x05AC, 0x024F);

        // Each product is added with its own type; the dictionary key is the product id.
        foreach ((int productId, var profile) in Devices2.DeviceCatalog3.Products)
        {
            AddEntry(entries, StringTable.UP(), profile.Name, profile.Type, DeviceSource.BitDo, 0x2DC8, productId);
        }

        AddEntry(entries, StringTable.UP(), StringTable.Up(), DeviceType.Gamepad, DeviceSource.BitDo, 0x2DC8, 0x6013);

        AddEntry(entries, StringTable.UQ(), StringTable.Uq(), DeviceType.Gamepad, DeviceSource.Steam, 0x28DE, 0x1304);

        foreach (var device in Devices2.DeviceCatalog2.Devices)
        {
            string role = device.Role;
            // Role strings are compared exactly with localized strings; any role that equals none
            // of them becomes General.
            DeviceType roleType = role == Strings.UlanziKeywordD200 ? DeviceType.Keyboard
                : role == Strings.SteelSeriesAccessoryKindMouse ? DeviceType.Mouse
                : role == StringTable.US() ? DeviceType.Headphones
                : role == StringTable.Us() ? DeviceType.Gamepad
                : DeviceType.General;
            AddEntry(entries, StringTable.UT(), device.Name, roleType, DeviceSource.Corsair, device.VendorId, device.ProductId);
        }

        AddEntry(entries, StringTable.Ut(), StringTable.UU(), DeviceType.Mouse, DeviceSource.Bloody, 0x09DA, 0x77BD);

        foreach (var model in DeviceProtocol2.KnownDevices.Models)
        {
            // Any kind other than mouse or headset maps to Keyboard.
            DeviceType type = model.Kind switch
            {
                DeviceProtocol2.ConnectionKind.Mouse => DeviceType.Mouse,
                DeviceProtocol2.ConnectionKind.Headset => DeviceType.Headphones,
                _ => DeviceType.Keyboard
            };
            foreach (var identity in model.Identities)
            {
                string modelId = BuildEntryId(Strings.DeviceModelBrandMchose, model.DisplayName, identity.VendorId, identity.ProductId, null);
                // Bypasses AddEntry so the connection label can follow IsUsb, but runs the same
                // duplicate test first.
                if (!HasDuplicateEntry(entries, modelId, identity.VendorId, identity.ProductId, type, new[] { DeviceSource.Mchose }, model.DisplayName))
                {
                    entries.Add(new DeviceModelCatalogEntry
                    {
                        ModelId = modelId,
                        ModelName = model.DisplayName,
                        DeviceType = type,
                        Sources = [DeviceSource.Mchose],
                        VendorId = identity.VendorId,
                        ProductId = identity.ProductId,
                        ConnectionKind = identity.IsUsb ? Strings.ConnectionWired : Strings.Wireless24G,
                        NameKeywords = BuildNameKeywords(model.DisplayName),
                        ControlProfileId = GetCatalogControlProfileId(Strings.DeviceModelBrandMchose, type)
                    });
                }
            }
        }

        AddEntry(entries, Strings.DeviceModelBrandRoyalaxe, "Interstellar X1S 2.4G", DeviceType.Keyboard, DeviceSource.Royalaxe, 0x25A7, 0x2420);

        AddEntry(entries, "Xiaomi", "2.4G 无线鼠标", DeviceType.Mouse, DeviceSource.Xiaomi, 0x2717, 0x5111);
        AddEntry(entries, "Xiaomi", "Xiaomi 无线键盘", DeviceType.Keyboard, DeviceSource.Xiaomi, 0x2717, 0x50A9);

        AddEntry(entries, "Ninjutso", "Sora V2", DeviceType.Mouse, DeviceSource.Ninjutso, 0x093A, 0xEB02);
        AddEntry(entries, "Ninjutso", "Sora V2", DeviceType.Mouse, DeviceSource.Ninjutso, 0x093A, 0xE010);
        AddEntry(entries, "Ninjutso", "Sora V3", DeviceType.Mouse, DeviceSource.Ninjutso, 0x093A, 0xEB01);
        AddEntry(entries, "Ninjutso", "Sora V3", DeviceType.Mouse, DeviceSource.Ninjutso, 0x093A, 0xE020);

        AddEntry(entries, "Pmo", "K98 键盘", DeviceType.Keyboard, DeviceSource.Pmo, 0x36B0, 0x302B);
        AddEntry(entries, "Pmo", "K66 键盘", DeviceType.Keyboard, DeviceSource.Pmo, 0x36B0, 0x3004);
        AddEntry(entries, "Pmo", "K68 键盘", DeviceType.Keyboard, DeviceSource.Pmo, 0x36B0, 0x3009);
        AddEntry(entries, "Pmo", "K96 键盘", DeviceType.Keyboard, DeviceSource.Pmo, 0x36B0, 0x3012);

        AddEntry(entries, "VTER", "VTER-MOKU60D2 / MOKU80PRO8K", DeviceType.Keyboard, DeviceSource.Vter, 0x36B0, 0x30E6);
        AddEntry(entries, "VTER", "VTER-MO84 / PCBA", DeviceType.Keyboard, DeviceSource.Vter, 0x05AC, 0x024F);

        // Every model is added as a wired keyboard under one VID.
        foreach (var model in Protocol.DeviceCatalog2.Models)
        {
            AddEntry(entries, Strings.DeviceModelBrandFeker, model.Name, DeviceType.Keyboard, DeviceSource.Feker, 0x36B0, model.Pid, connectionKind: Strings.ConnectionWired);
        }

        // Built directly without VID, PID or duplicate check; the model id is a StringTable prefix
        // plus the model key.
        foreach (var model in App.Codecs.DeviceCatalog3.Supported)
        {
            entries.Add(new DeviceModelCatalogEntry
            {
                ModelId = StringTable.ud() + model.Key,
                ModelName = model.Name,
                BrandName = Strings.DeviceModelBrandGravastar,
                DeviceType = model.Keyboard ? DeviceType.Keyboard : DeviceType.Mouse,
                Sources = [DeviceSource.Gravastar],
                ConnectionKind = Strings.Wireless24G,
                NameKeywords = BuildNameKeywords(model.Name)
            });
        }

        foreach (var model in App.Devices.KnownDevices.Models)
        {
            // All models are typed Mouse; the connection label is wireless only for PIDs that
            // IsSpecialKeyPid accepts.
            AddEntry(entries, Strings.DeviceModelBrandKeychron, model.Name, DeviceType.Mouse, DeviceSource.Keychron, 0x3434, model.Pid, connectionKind: App.Devices.KnownDevices.IsSpecialKeyPid(model.Pid) ? Strings.Wireless24G : Strings.ConnectionWired);
        }

        AddEntry(entries, Strings.DeviceModelBrandPulsar, "Pulsar ZX (有线、无线)", DeviceType.Mouse, DeviceSource.Pulsar, 0x3710, 0x5402);
        AddEntry(entries, Strings.DeviceModelBrandPulsar, "Pulsar ZX (USB-C)", DeviceType.Mouse, DeviceSource.Pulsar, 0x3710, 0x5406);

        AddEntry(entries, Strings.DeviceModelBrandRawm, "HY 锋骑 X1H 无线开启镜像版", DeviceType.Mouse, DeviceSource.Rawm, 0x1915, 0x2336);
        AddEntry(entries, Strings.DeviceModelBrandRawm, "HY 锋骑 X1H 无线开启镜像版", DeviceType.Mouse, DeviceSource.Rawm, 0x1915, 0x232C);
        AddEntry(entries, Strings.DeviceModelBrandRawm, "HY 锋骑 X1H 无线开启镜像版", DeviceType.Mouse, DeviceSource.Rawm, 0x1915, 0x232A);

        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Arctis Nova 7", DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x2290);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Arctis Nova 7X", DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x12E5);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Arctis Nova 7X", DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x12E0);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Arctis Nova 7 Diablo IV", DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x22A1);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, StringTable.uK(), DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x220E);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, StringTable.uk(), DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x12AD);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, StringTable.uL(), DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x12C2);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Rival 650 Wireless", DeviceType.Mouse, DeviceSource.SteelSeries, 0x1038, 0x1848);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Arctis Nova Elite Wireless", DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x230A);
        AddEntry(entries, Strings.DeviceModelBrandSteelSeries, "Arctis Nova Elite Wireless", DeviceType.Headphones, DeviceSource.SteelSeries, 0x1038, 0x230C);

        foreach (var model in DeviceProtocol.AccessoryCatalog.Accessories)
        {
            // Kind strings are compared with localized strings in order; any other kind becomes
            // Headphones.
            DeviceType deviceType = model.Kind == Strings.SteelSeriesAccessoryKindMouse ? DeviceType.Mouse
                : model.Kind == Strings.UlanziKeywordD200 ? DeviceType.Keyboard
                : model.Kind == StringTable.Us() ? DeviceType.Gamepad
                : DeviceType.Headphones;
            AddEntry(entries, Strings.DeviceModelBrandSteelSeries, model.Name, deviceType, DeviceSource.SteelSeries, 0x1038, model.Pid);
        }

        AddEntry(entries, Strings.DeviceModelBrandTogar, "Star RGB 星星鼠 (兔牙版)", DeviceType.Mouse, DeviceSource.Togar, 0x258A, 0x0150);

        AddEntry(entries, Strings.DeviceModelBrandValkyrie, "VK75 Pro (2.4G)", DeviceType.Keyboard, DeviceSource.Valkyrie, 0x374A, 0xA272);

        // Devices are grouped by name and only the first of each group is kept, so names shared by
        // several ids produce one entry.
        foreach (var device in DeviceProtocol.DeviceMapping.KnownDevices.Values.GroupBy(known => known.Name).Select(group => group.First()))
        {
            // Devices whose name equals this StringTable text are skipped.
            if (device.Name != StringTable.uo())
            {
                // A name that already starts with one StringTable text is used as is; any other
                // name gets a different StringTable text prepended.
                string modelName = device.Name.StartsWith(StringTable.uP(), StringComparison.Ordinal) ? device.Name : StringTable.up() + device.Name;
                entries.Add(new DeviceModelCatalogEntry
                {
                    ModelId = StringTable.uQ() + device.Id.ToString(),
                    ModelName = modelName,
                    DeviceType = device.Keyboard ? DeviceType.Keyboard : DeviceType.Mouse,
                    Sources = [DeviceSource.Valkyrie],
                    ConnectionKind = Strings.Wireless24G,
                    NameKeywords = BuildNameKeywords(modelName)
                });
            }
        }

        // Same grouping by name as above; entries are added directly with no VID, PID or duplicate
        // check.
        foreach (var device in App.Codecs.Protocol2.KnownDevices.Values.GroupBy(known => known.Name).Select(group => group.First()))
        {
            entries.Add(new DeviceModelCatalogEntry
            {
                ModelId = StringTable.uq() + device.Id.ToString(),
                ModelName = device.Name,
                DeviceType = device.Keyboard ? DeviceType.Keyboard : DeviceType.Mouse,
                Sources = [DeviceSource.Ikbc],
                ConnectionKind = Strings.Wireless24G,
                NameKeywords = BuildNameKeywords(device.Name)
            });
        }

        // Each known name becomes a keyboard entry keyed by its product id.
        foreach (KeyValuePair<ushort, string> knownName in App.Codecs.Protocol2.KnownNames)
        {
            AddEntry(entries, StringTable.uR(), knownName.Value, DeviceType.Keyboard, DeviceSource.Ikbc, 0x1A2C, knownName.Key);
        }

        AddEntry(entries, Strings.DeviceModelBrandXinmeng, "无线大金沙鼠标 (XSJ Wireless)", DeviceType.Mouse, DeviceSource.Xinmeng, 0x3151, 0x5045);

        // Every registry model is added as headphones with its own VID and PID.
        foreach (var model in DeviceProtocol2.DeviceRegistry.All)
        {
            AddEntry(entries, "Mision", model.DisplayName, DeviceType.Headphones, DeviceSource.Mision, model.VendorId, model.ProductId);
        }

        AddEntry(entries, Strings.DeviceModelBrandVaxee, "Vaxee O-2", DeviceType.Mouse, DeviceSource.Vaxee, 0x3057, 0x2001);
        AddEntry(entries, Strings.DeviceModelBrandVaxee, "Vaxee O-2", DeviceType.Mouse, DeviceSource.Vaxee, 0x3057, 0x1011);

        AddEntry(entries, Strings.DeviceModelBrandWanlingJingji, "魔幻盘面", DeviceType.Mouse, DeviceSource.WanlingJingji, 0x36A7, 0xA880);
        AddEntry(entries, Strings.DeviceModelBrandWanlingJingji, "魔幻盘面", DeviceType.Mouse, DeviceSource.WanlingJingji, 0x36A7, 0xA881);
        AddEntry(entries, Strings.DeviceModelBrandWanlingJingji, "Magic Wireless 2.0", DeviceType.Mouse, DeviceSource.WanlingJingji, 0x36A7, 0xA885);
        AddEntry(entries, Strings.DeviceModelBrandWanlingJingji, "Magic Wireless 2.0", DeviceType.Mouse, DeviceSource.WanlingJingji, 0x36A7, 0xA886);

        // Every model is paired with every known product code, so the entry count is the model
        // count times the code count before duplicates are removed.
        foreach (var model in Devices2.KnownDevices.Entries)
        {
            foreach (ushort pid in Devices2.Protocol2.KnownProductCodes)
            {
                AddEntry(entries, "Dell", model.Name, model.Type, DeviceSource.Dell, 0x413C, pid);
            }
        }
    }

    /// <summary>
    /// Single-source convenience form that wraps the source in a one-element array; the default
    /// connection label is "2.4G" unless a caller passes another.
    /// </summary>
    private static void AddEntry(
        List<DeviceModelCatalogEntry> entries,
        string brand,
        string model,
        DeviceType deviceType,
        DeviceSource source,
        int vendorId,
        int productId,
        string? controlProfileId = null,
        string? modelIdSuffix = null,
        string connectionKind = "2.4G")
    {
        AddEntry(entries, brand, model, deviceType, new[] { source }, vendorId, productId, controlProfileId, modelIdSuffix, connectionKind);
    }

    /// <summary>
    /// Central path for generated entries: skips blank model names, builds a deterministic id,
    /// skips duplicates, then adds an entry whose keywords and control profile are derived from the
    /// names.
    /// </summary>
    private static void AddEntry(
        List<DeviceModelCatalogEntry> entries,
        string brand,
        string model,
        DeviceType deviceType,
        DeviceSource[] sources,
        int vendorId,
        int productId,
        string? controlProfileId = null,
        string? modelIdSuffix = null,
        string connectionKind = "2.4G")
    {
        // A null, empty or whitespace model name adds nothing.
        if (string.IsNullOrWhiteSpace(model))
        {
            return;
        }

        // Callers pass ints; the entry stores 16-bit ids, the same width ParseHexId produces, so
        // catalog and device ids compare directly.
        ushort vid = (ushort)vendorId;
        ushort pid = (ushort)productId;
        // The id depends only on brand, model text, VID, PID and suffix, so identical calls give
        // identical ids and the second is rejected below.
        string modelId = BuildEntryId(brand, model, vid, pid, modelIdSuffix);
        if (HasDuplicateEntry(entries, modelId, vid, pid, deviceType, sources, model))
        {
            return;
        }

        // ModelName is trimmed but the keywords are built from the untrimmed text;
        // BuildNameKeywords trims its own copy.
        entries.Add(new DeviceModelCatalogEntry
        {
            ModelId = modelId,
            ModelName = model.Trim(),
            DeviceType = deviceType,
            Sources = sources,
            VendorId = vid,
            ProductId = pid,
            ConnectionKind = connectionKind,
            NameKeywords = BuildNameKeywords(model),
            ControlProfileId = controlProfileId ?? GetCatalogControlProfileId(brand, deviceType)
        });
    }

    /// <summary>
    /// True when an existing entry has the same model id, ignoring case, or has the same VID, PID
    /// and type, shares at least one source and has a DisplayName that normalizes to the same text.
    /// </summary>
    private static bool HasDuplicateEntry(
        IReadOnlyList<DeviceModelCatalogEntry> entries,
        string modelId,
        ushort vendorId,
        ushort productId,
        DeviceType deviceType,
        DeviceSource[] sources,
        string modelName)
    {
        // Normalizing the name lets entries that differ only in case or punctuation count as the
        // same. Example: "Z1-Pro" and "z1 pro" both normalize to "z1 pro".
        string normalizedName = NormalizeCatalogName(modelName);
        return entries.Any(existing =>
            string.Equals(existing.ModelId, modelId, StringComparison.OrdinalIgnoreCase)
            || (existing.VendorId == vendorId &&
                existing.ProductId == productId &&
                existing.DeviceType == deviceType &&
                existing.Sources.Any(sources.Contains) &&
                NormalizeCatalogName(existing.DisplayName) == normalizedName));
    }

    /// <summary>
    /// Builds "brand-model-VVVV-PPPP[-suffix]" from lowercased ASCII slugs and uppercase four-digit
    /// hex ids. Example: brand "Acme Co", model "Z1 Pro (Wired)", VID 0x1234, PID 0x00AB, no suffix
    /// gives "acme-co-z1-pro-wired-1234-00AB".
    /// </summary>
    private static string BuildEntryId(string brand, string model, ushort vendorId, ushort productId, string? suffix)
    {
        // Every run of non-ASCII-alphanumeric characters becomes one dash and dashes at either end
        // are removed, so a brand written only in non-ASCII characters gives an empty slug.
        string normalizedBrand = Regex.Replace(brand.Trim().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        string normalizedModel = Regex.Replace(NormalizeText(model), @"[^a-z0-9]+", "-").Trim('-');
        // A model name made only of non-ASCII characters normalizes to nothing, so "device" stands
        // in for it. Example: a name written only in CJK characters, VID 0x1234 and PID 0x0001
        // gives "brand-device-1234-0001" for an ASCII brand "Brand".
        if (string.IsNullOrWhiteSpace(normalizedModel))
        {
            normalizedModel = "device";
        }

        // A suffix is slugged the same way and prefixed with a dash; a blank suffix adds nothing.
        string normalizedSuffix = string.IsNullOrWhiteSpace(suffix)
            ? string.Empty
            : "-" + Regex.Replace(suffix.Trim().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        // X4 pads to four uppercase hex digits, so the same ids always give the same text.
        return $"{normalizedBrand}-{normalizedModel}-{vendorId:X4}-{productId:X4}{normalizedSuffix}";
    }

    /// <summary>
    /// Derives the default control profile id as the brand slug, a dash and the device type's
    /// unified API value; entries of one brand and type therefore share a profile id.
    /// </summary>
    private static string GetCatalogControlProfileId(string brandName, DeviceType deviceType)
    {
        string normalizedBrand = Regex.Replace(brandName.Trim().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        return normalizedBrand + "-" + deviceType.ToUnifiedApiValue();
    }

    /// <summary>
    /// Returns the trimmed full name plus, when different, a shorter form cut at the first "(" or
    /// "/" with punctuation collapsed to spaces.
    /// </summary>
    private static string[] BuildNameKeywords(string modelName)
    {
        var keywords = new List<string> { modelName.Trim() };
        // Removes everything from the first "(" or "/" onward. Example: "Z1 Pro (Wired)" becomes
        // "Z1 Pro " and then "Z1 Pro"; "M2 / M8" becomes "M2".
        string collapsed = Regex.Replace(modelName, @"\s*[\(/].*$", " ", RegexOptions.IgnoreCase);
        collapsed = Regex.Replace(collapsed, @"[^a-z0-9]+", " ", RegexOptions.IgnoreCase).Trim(' ', '-', '/', '(', ')');
        // The short form is added only if it is non-empty and differs, ignoring case, from the
        // full name, so a plain name yields a single keyword.
        if (!string.IsNullOrWhiteSpace(collapsed) && !keywords.Any(value => string.Equals(value, collapsed, StringComparison.OrdinalIgnoreCase)))
        {
            keywords.Add(collapsed);
        }

        return keywords.ToArray();
    }

    /// <summary>
    /// Used only for duplicate detection; compares names as lowercase ASCII words joined by single
    /// spaces.
    /// </summary>
    private static string NormalizeCatalogName(string value)
    {
        string normalized = NormalizeText(value);
        normalized = Regex.Replace(normalized, @"\s*[\(/].*$", " ", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[^a-z0-9]+", " ");
        return normalized.Trim();
    }

    /// <summary>
    /// Returns Keyboard when the normalized text contains any of the listed keyword strings,
    /// ignoring case, and Mouse for everything else, including empty text.
    /// </summary>
    private static DeviceType GuessKeyboardOrMouse(string value)
    {
        string normalized = NormalizeText(value);
        if (normalized.Contains(Strings.PeripheralKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.DeviceTypeKeyboard, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.KeyboardKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.KeyboardShortKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.UlanziKeywordD200, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.UlanziKeywordStreamDock, StringComparison.OrdinalIgnoreCase))
        {
            return DeviceType.Keyboard;
        }

        return DeviceType.Mouse;
    }

    /// <summary>
    /// Checks keyboard keywords first, then headset keywords, then gamepad keywords; the first
    /// group with a hit decides, so a name with both a keyboard and a headset keyword is typed
    /// Keyboard.
    /// </summary>
    private static DeviceType GuessHeadsetOrInput(string value)
    {
        string normalized = NormalizeText(value);
        if (normalized.Contains(Strings.HyperxKeywordCloudVentedGaming, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.HyperxKeywordCloudAlphaBlack, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.HyperxKeywordAlloy, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.HyperxKeywordKeyboard, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(StringTable.VC(), StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.UlanziKeywordD200, StringComparison.OrdinalIgnoreCase))
        {
            return DeviceType.Keyboard;
        }

        // Reached only when no keyboard keyword matched.
        if (normalized.Contains(Strings.HeadsetKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.HeadphonesKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.Earbuds, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.InzoneKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.EthereonKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.CloudIIKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.CloudIKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return DeviceType.Headphones;
        }

        // Reached only when neither keyboard nor headset keywords matched.
        if (normalized.Contains(Strings.GamepadKeyword, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(Strings.ControllerKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return DeviceType.Gamepad;
        }

        // Anything unrecognized, including an empty name, is typed Mouse.
        return DeviceType.Mouse;
    }
}
