using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using UnityEngine;
using MelonLoader.Utils;

namespace K9_Patrol.Source.Utils
{
    // -----------------------------------------------------------------------
    // K9ScentTable
    //
    // Scent is PER KIND, and there are two of them.
    //
    //   A DRUG's kind is its drug type - "Weed", "Meth", "Cocaine", "MDMA",
    //     "Shrooms", "Heroin". Not its STRAIN: every strain of weed is the
    //     same weed and the dog smells weed.
    //
    //   Everything that is NOT a drug is its ITEM CATEGORY - "Ingredient",
    //     "Seed", "Consumable", "Weapon", "Tool", and so on. So every raw
    //     material in the game shares one row.
    //
    // This is how a mod that adds a drug lands on the right row: the game
    // already says what the thing is.
    //
    // The table is seeded EMPTY and grows as the mod learns what exists.
    // Every newly seen item is sorted into its KIND, the TABLE owns the
    // default smell (1.0 for a drug, 0.5 for everything else), and the kinds
    // are written out the first time they are seen. A kind you edit keeps
    // your value.
    //
    // [items] holds optional per-item rows, as an override section: the
    // mod never writes one, but one you add beats the kind for that exact
    // item.
    //
    // Format 3 and below had [smell] per ITEM. Format 1 had packaging as a
    // percentage hidden.
    // -----------------------------------------------------------------------

    internal static class K9ScentTable
    {
        private const string FileName         = "K9Scents.cfg";
        private const string SecSmell         = "[smell]";
        private const string SecPackaging     = "[packaging]";
        private const string SecItems         = "[items]";
        private const string SecContainers    = "[containers]";
        internal const string BackpackKey     = "backpack";

        private const int FileFormat          = 4;
        /// <summary>
        /// Files at this format or below hold [smell] per item, and those rows are discarded on
        /// load.
        /// </summary>
        private const int SMELL_REKEY_FORMAT  = 3;

        internal const string OtherKey        = "Other";
        private const float DefaultSmellProduct = 1f;
        private const float DefaultSmellOther   = 0.5f;

        /// <summary>
        /// Set when the file on disk is older than FileFormat. Cleared when the next discovery
        /// saves.
        /// </summary>
        private static bool _formatUpgraded;
        /// <summary>
        /// Blocks Save for the rest of the session, until Reload clears it.
        /// </summary>
        private static bool _readFailed;

        private static readonly Dictionary<string, float> _smell =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, float> _through =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // What a bag hides, per container type.
        private static readonly Dictionary<string, float> _containers =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // Optional exact-item rows that beat the item's kind.
        private static readonly Dictionary<string, float> _overrides =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // Item ID -> kind, built as items are sorted.
        private static readonly Dictionary<string, string> _kind =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static bool  _loaded;
        private static bool  _discovered;
        private static bool  _everDiscovered;
        /// <summary>
        /// Unscaled time, so pausing or changing the time scale does not stretch the rescan
        /// interval.
        /// </summary>
        private static float _nextRescanAt;
        private static string _path;

        private const float RESCAN_INTERVAL = 60f;


        // ================================================================
        // HOST-AUTHORITATIVE SCENT TABLE
        //
        // The host builds its effective table once (its local K9Scents.cfg)
        // and publishes it; every peer - host included - scores from that
        // same table.
        //
        // Format, '|'-separated:
        //
        //   <ver>|<bagWeight>|<defProduct>|<defOther>|S~<k>=<v>~<k>=<v>|P~<k>=<v>|I~<id>=<v>
        //
        // S = per-KIND smell, P = packaging throughput, I = per-item overrides.
        // Empty S/P/I sections are still delimited so the parser stays
        // positional.
        //
        // An item whose kind is neither listed nor overridden falls back to
        // the table's own defaults (1.0 for a product, 0.5 for anything else).
        // ================================================================
        private const int    PAYLOAD_VERSION   = 1;
        private const int    PAYLOAD_MAX_BYTES = 8 * 1024;

        private static bool  _hasHost;

        private static readonly Dictionary<string, float> _hostSmell =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, float> _hostThrough =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, float> _hostOverrides =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private static float _hostDefaultProduct = DefaultSmellProduct;
        private static float _hostDefaultOther   = DefaultSmellOther;
        private static float _hostBagWeight      = 1.0f;

        internal static bool UsingHostValues { get { return _hasHost; } }
        internal static bool HasDiscovered   { get { return _everDiscovered; } }

        // The weight a backpack hides with, from the host's table when there
        // is one. 1 means a bag hides nothing.
        internal static float BackpackWeight
        {
            get
            {
                // Clamped again, because the two sources are clamped separately.
                return Mathf.Clamp01(_hasHost ? _hostBagWeight : LocalBackpackWeight);
            }
        }


        // ----------------------------------------------------------------
        // The table THIS MACHINE builds from its own K9Scents.cfg - what the
        // host serialises. Unaffected by any host table received on this client.
        // ----------------------------------------------------------------
        internal static float LocalBackpackWeight
        {
            get
            {
                EnsureLoaded();
                float w;
                // With no backpack row, a bag hides nothing.
                return _containers.TryGetValue(BackpackKey, out w)
                    ? Mathf.Clamp01(w)
                    : 1.0f;
            }
        }


        internal static string BuildHostPayload()
        {
            // Before the first discovery the local table has no kinds. An empty string means
            // "publish nothing", and ApplyHostPayload ignores it.
            if (!_everDiscovered)
                return string.Empty;

            EnsureLoaded();

            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.Append(PAYLOAD_VERSION.ToString(inv));
            // The local weight, not BackpackWeight, so a table received from another host is never
            // passed on as this machine's own.
            sb.Append('|').Append(LocalBackpackWeight.ToString("0.###", inv));
            // The built-in defaults are sent, not any host defaults this machine holds.
            sb.Append('|').Append(DefaultSmellProduct.ToString("0.###", inv));
            sb.Append('|').Append(DefaultSmellOther.ToString("0.###", inv));

            int dropped = 0;
            AppendSection(sb, 'S', _smell,      inv, ref dropped);
            AppendSection(sb, 'P', _through,    inv, ref dropped);
            AppendSection(sb, 'I', _overrides,  inv, ref dropped);

            if (dropped > 0)
                Logger.Warning(
                    "K9 scent payload skipped " + dropped + " row(s) whose name contains " +
                    "'|' or '~'. Those rows cannot cross the wire and will read as the " +
                    "host's default on every client.");

            string payload = sb.ToString();
            // The limit is in UTF-8 bytes (8192), not characters, so names with non-ASCII letters
            // count for more.
            if (Encoding.UTF8.GetByteCount(payload) > PAYLOAD_MAX_BYTES)
            {
                // Drop the per-item overrides before dropping everything: the
                // kinds are what score, the overrides are exceptions.
                StringBuilder slim = new StringBuilder();
                slim.Append(PAYLOAD_VERSION.ToString(inv));
                slim.Append('|').Append(LocalBackpackWeight.ToString("0.###", inv));
                slim.Append('|').Append(DefaultSmellProduct.ToString("0.###", inv));
                slim.Append('|').Append(DefaultSmellOther.ToString("0.###", inv));
                // This count is not reported, because the same rows were already counted and
                // warned about above.
                int slimDropped = 0;
                AppendSection(slim, 'S', _smell,   inv, ref slimDropped);
                AppendSection(slim, 'P', _through, inv, ref slimDropped);
                slim.Append("|I");

                Logger.Warning(
                    "K9 scent payload is too large with " + _overrides.Count +
                    " [items] override(s); publishing without them. Every " +
                    "overridden item will score on its KIND row for every player in " +
                    "this lobby, including you.");

                payload = slim.ToString();
                if (Encoding.UTF8.GetByteCount(payload) > PAYLOAD_MAX_BYTES)
                {
                    // A whole table at once, not half of one.
                    Logger.Warning(
                        "K9 scent table still will not fit in lobby data; publishing " +
                        "nothing. Every player, including you, scores from their own " +
                        "K9Scents.cfg this session.");
                    return string.Empty;
                }
            }
            return payload;
        }


        private static void AppendSection(StringBuilder sb, char tag,
                                          Dictionary<string, float> rows,
                                          CultureInfo c, ref int dropped)
        {
            sb.Append('|').Append(tag);
            // Rows go out in sorted order, so the same table always produces the same string.
            foreach (KeyValuePair<string, float> row in Sorted(rows))
            {
                // '|' separates sections, '~' separates rows and '=' separates
                // name from value, so a name holding any of them cannot be
                // sent; it is skipped and counted.
                if (row.Key.IndexOf('|') >= 0 || row.Key.IndexOf('~') >= 0
                    || row.Key.IndexOf('=') >= 0)
                {
                    dropped++;
                    continue;
                }
                sb.Append('~').Append(row.Key)
                  .Append('=')
                  .Append(row.Value.ToString("0.###", c));
            }
        }


        internal static void ApplyHostPayload(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return;

            // A payload that fails any check leaves the current table as it was, whether that is
            // the local table or an earlier host table.
            try
            {
                string[] f = payload.Split('|');
                if (f.Length != 7)
                {
                    Logger.Warning(
                        "K9 scent payload has " + f.Length + " fields, expected 7 - ignoring, " +
                        "staying on local values.");
                    return;
                }

                CultureInfo c = CultureInfo.InvariantCulture;

                int version;
                if (!int.TryParse(f[0], NumberStyles.Integer, c, out version) ||
                    version != PAYLOAD_VERSION)
                {
                    Logger.Warning(
                        "K9 scent payload version '" + f[0] + "' is not " + PAYLOAD_VERSION +
                        " - ignoring, staying on local values.");
                    return;
                }

                float bag, defProduct, defOther;
                if (!float.TryParse(f[1], NumberStyles.Float, c, out bag) ||
                    !float.TryParse(f[2], NumberStyles.Float, c, out defProduct) ||
                    !float.TryParse(f[3], NumberStyles.Float, c, out defOther))
                {
                    Logger.Warning("K9 scent payload header did not parse - ignoring, staying on local values.");
                    return;
                }

                Dictionary<string, float> smell =
                    new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, float> through =
                    new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, float> overrides =
                    new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

                // All three sections are parsed into temporaries first. The _host tables are
                // cleared only after every section has parsed, so a payload that breaks halfway
                // never leaves a half-filled host table.
                if (!ParseSection(f[4], 'S', smell,     c) ||
                    !ParseSection(f[5], 'P', through,   c) ||
                    !ParseSection(f[6], 'I', overrides, c))
                {
                    Logger.Warning("K9 scent payload body did not parse - ignoring, staying on local values.");
                    return;
                }

                _hostSmell.Clear();
                _hostThrough.Clear();
                _hostOverrides.Clear();

                // Clamp every received value so a bad host value cannot make
                // the score calculation misbehave.
                foreach (KeyValuePair<string, float> kv in smell)     _hostSmell[kv.Key]     = Mathf.Clamp(kv.Value, 0f, 100f);
                foreach (KeyValuePair<string, float> kv in through)   _hostThrough[kv.Key]   = Mathf.Clamp01(kv.Value);
                foreach (KeyValuePair<string, float> kv in overrides) _hostOverrides[kv.Key] = Mathf.Clamp(kv.Value, 0f, 100f);

                // Bag weight and packaging are fractions and are clamped to 0..1. Smells and
                // defaults are clamped to 0..100.
                _hostBagWeight      = Mathf.Clamp01(bag);
                _hostDefaultProduct = Mathf.Clamp(defProduct, 0f, 100f);
                _hostDefaultOther   = Mathf.Clamp(defOther,   0f, 100f);
                // Set last, after every host value is in place, so SmellOf never reads host tables
                // that are only partly filled.
                _hasHost            = true;

                Logger.Msg(
                    "K9 scent table applied from host: " + _hostSmell.Count + " kind(s), " +
                    _hostThrough.Count + " packaging, " + _hostOverrides.Count +
                    " override(s), backpack weight " + _hostBagWeight.ToString("0.###", c) +
                    ". Your own K9Scents.cfg is not being used in this lobby.");
            }
            catch (Exception ex)
            {
                Logger.Warning("K9 scent payload threw while parsing (" + ex.Message + ") - staying on local values.");
            }
        }


        // Each section is its tag, then '~'-separated 'name=value'. A section
        // must identify itself, so a missing or reordered section is rejected
        // instead of being read into the wrong table.
        private static bool ParseSection(string field, char tag,
                                         Dictionary<string, float> into, CultureInfo c)
        {
            if (string.IsNullOrEmpty(field) || field[0] != tag)
                return false;

            // A bare tag is an empty section, which is exactly what AppendSection writes for an
            // empty table.
            if (field.Length == 1)
                return true;

            string[] kvs = field.Substring(1).Split('~');   // drop the section tag
            foreach (string kv in kvs)
            {
                // The text after the tag starts with '~', so the split yields an empty first
                // entry. For example "S~Weed=1" gives "", "Weed=1". Empty entries are skipped.
                if (kv.Length == 0) continue;
                int eq = kv.IndexOf('=');
                // Rejects a row with no '=' and a row with an empty name. Everything after the
                // first '=' must parse as one float, or the whole payload is dropped.
                if (eq <= 0) return false;

                string key = kv.Substring(0, eq);
                float v;
                if (!float.TryParse(kv.Substring(eq + 1), NumberStyles.Float, c, out v))
                    return false;
                into[key] = v;
            }
            return true;
        }


        // Host left the lobby - forget the host's numbers and go back to
        // whatever the local cfg holds.
        internal static void ClearHostTable()
        {
            // A no-op when no host table was applied, so repeated calls log nothing.
            if (!_hasHost)
                return;

            _hasHost = false;
            _hostSmell.Clear();
            _hostThrough.Clear();
            _hostOverrides.Clear();
            // Defaults return to the built-in constants, matching a client that never received a
            // table.
            _hostDefaultProduct = DefaultSmellProduct;
            _hostDefaultOther   = DefaultSmellOther;
            _hostBagWeight      = 1.0f;

            Logger.Msg("K9 scent table cleared - back to your own K9Scents.cfg.");
        }


        // ----------------------------------------------------------------
        // Force the next periodic scan to go ahead.
        // ----------------------------------------------------------------
        internal static void Rearm()
        {
            // Only shortens the wait. Before the first successful scan the gate is already open.
            _nextRescanAt = 0f;
        }


        internal static bool Reload()
        {
            // Only the local table is dropped. A host table received this session stays in use.
            _smell.Clear();
            _through.Clear();
            _overrides.Clear();
            _containers.Clear();
            _kind.Clear();
            _loaded       = false;

            // Back to "never discovered this session" as well, so every item
            // the game knows is re-sorted and the file is re-read.
            _discovered   = false;
            _readFailed   = false;

            // And stop waiting for the rescan interval.
            _nextRescanAt = 0f;

            Logger.Msg("K9 scent table dropped; K9Scents.cfg will be re-read on the next contraband scan.");
            return true;
        }


        // ----------------------------------------------------------------
        // The KIND a definition is tuned against: a product with a drug type
        // reports that drug type, everything else its item category.
        // ----------------------------------------------------------------
        private static string KindOf(ItemDefinition def, out bool isDrug)
        {
            isDrug = false;

            ProductDefinition product = K9Cast.AsProductDefinition(def);
            if (product != null)
            {
                // A product without a drug type falls through to its item category with isDrug
                // false.
                EDrugType? drug = SafeDrugType(product);
                if (drug != null)
                {
                    isDrug = true;
                    return DrugKey(drug.Value);
                }
            }

            return SafeCategoryKey(def);
        }


        private static string DrugKey(EDrugType drug)
        {
            switch (drug)
            {
                case EDrugType.Weed:     return "Weed";
                case EDrugType.Methamphetamine: return "Meth";
                case EDrugType.Cocaine:  return "Cocaine";
                case EDrugType.MDMA:     return "MDMA";
                case EDrugType.Shroom:   return "Shrooms";
                case EDrugType.Heroin:   return "Heroin";
            }

            // A drug type added later still gets a stable, distinct row.
            return "DrugType" + (int)drug;
        }


        private static string SafeCategoryKey(ItemDefinition def)
        {
            try
            {
                string s = def.Category.ToString();
                // An empty category name and a throw both land on the "Other" row.
                return string.IsNullOrEmpty(s) ? OtherKey : s;
            }
            catch { return OtherKey; }
        }


        // ----------------------------------------------------------------
        // Throughput defaults: by known packaging id first, then by the
        // packaging's stealth level.
        // ----------------------------------------------------------------
        private static float DefaultThroughputFor(string packagingId,
                                                  EStealthLevel level)
        {
            if (!string.IsNullOrEmpty(packagingId))
            {
                switch (packagingId.ToLowerInvariant())
                {
                    // A known packaging id wins over its stealth level.
                    case "baggie": return 0.6f;
                    case "brick":  return 0.6f;
                    case "jar":    return 0.4f;
                }
            }

            switch (level)
            {
                case EStealthLevel.None:   return 0.6f;
                case EStealthLevel.Low:    return 0.4f;
                case EStealthLevel.Medium: return 0.25f;
            }

            // Any stealth level not listed above gets the same 0.6 as None.
            return 0.6f;
        }


        // ================================================================
        // SmellOf(itemId, isProduct)
        //
        //   1. this exact item's override row;
        //   2. its KIND row;
        //   3. the default for a product or for anything else.
        // ================================================================
        internal static float SmellOf(string itemId, bool isProduct)
        {
            EnsureLoaded();

            // Only the numbers come from the host. Which kind an item belongs to still comes from
            // this machine's own discovery, so an item this machine has not sorted falls to the
            // host's defaults.
            if (_hasHost)
            {
                if (!string.IsNullOrEmpty(itemId))
                {
                    float exact;
                    if (_hostOverrides.TryGetValue(itemId, out exact))
                        return Mathf.Max(0f, exact);

                    string k;
                    float  ks;
                    if (_kind.TryGetValue(itemId, out k) && _hostSmell.TryGetValue(k, out ks))
                        return Mathf.Max(0f, ks);
                }

                // The fallback follows the caller's isProduct flag. Discovery, by contrast, gives
                // 1.0 only to a product that has a drug type.
                return isProduct ? _hostDefaultProduct : _hostDefaultOther;
            }

            if (!string.IsNullOrEmpty(itemId))
            {
                float v;
                if (_overrides.TryGetValue(itemId, out v))
                    return Mathf.Max(0f, v);

                string k;
                float ks;
                if (_kind.TryGetValue(itemId, out k) && _smell.TryGetValue(k, out ks))
                    return Mathf.Max(0f, ks);
            }

            return isProduct ? DefaultSmellProduct : DefaultSmellOther;
        }


        // Which group an item scores against, by NAME rather than value.
        // null means no row matched at all.
        internal static string KindOfId(string itemId)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(itemId)) return null;

            // Reports a label rather than the override's value. Any exact row wins over the kind
            // here, as it does in SmellOf.
            if (_overrides.ContainsKey(itemId)) return "[items] override";

            string k;
            return _kind.TryGetValue(itemId, out k) ? k : null;
        }


        internal static float PackagingMultiplier(string packagingId)
        {
            EnsureLoaded();

            // A null or empty packaging id counts as loose product.
            string key = string.IsNullOrEmpty(packagingId) ? UnpackagedKey : packagingId;

            if (_hasHost)
            {
                float hm;
                if (!_hostThrough.TryGetValue(key, out hm))
                    hm = key == UnpackagedKey ? 1.0f : DefaultThroughputFor(key, EStealthLevel.None);
                return Mathf.Clamp01(hm);
            }

            float m;
            if (!_through.TryGetValue(key, out m))
                m = key == UnpackagedKey ? 1.0f : DefaultThroughputFor(key, EStealthLevel.None);

            return Mathf.Clamp01(m);
        }


        // ----------------------------------------------------------------
        // How far a score can be smelled, as a multiplier on the sniff
        // radius: linear in the score, reaching 1 at ScentFullRadiusScore,
        // capped at ScentMaxRadiusMultiplier. No score, no radius.
        // ----------------------------------------------------------------
        internal static float RadiusMultiplier(float score)
        {
            if (score <= 0f)
                return 0f;

            float fullRadiusScore =
                Mathf.Max(0.01f, K9Config.ScentFullRadiusScore.Value);
            float maxMultiplier =
                Mathf.Max(0.1f, K9Config.ScentMaxRadiusMultiplier.Value);

            return Mathf.Min(score / fullRadiusScore, maxMultiplier);
        }


        // ----------------------------------------------------------------
        // DiscoverOnce
        //
        // Walks every item the game's registry knows and sorts it into the
        // table. Cheap once populated: the rescan runs at most once per
        // RESCAN_INTERVAL, and the file is written back only when something
        // new turned up or the file format needs upgrading.
        // ----------------------------------------------------------------
        internal static void DiscoverOnce()
        {
            // The interval only gates scans after one has succeeded. Until then every call tries
            // again.
            if (_discovered && Time.unscaledTime < _nextRescanAt)
                return;

            try
            {
                Registry reg = Singleton<Registry>.Instance;
                if (reg == null) return;

                Il2CppSystem.Collections.Generic.List<ItemDefinition> defs = reg.GetAllItems();
                // An empty index is what a not-yet-populated registry looks
                // like; _discovered stays false so this retries.
                if (defs == null || defs.Count == 0) return;

                // The timer is armed before the walk. A scan that finds something new therefore
                // still waits the full interval before the next one.
                _discovered   = true;
                _nextRescanAt = Time.unscaledTime + RESCAN_INTERVAL;
                // File rows must be in memory before sorting. Otherwise tuned kinds and packaging
                // would be counted as new and reset to defaults.
                EnsureLoaded();   // seed the in-memory defaults first

                int newKinds     = 0;
                int newContainer = 0;
                Il2CppSystem.Collections.Generic.List<ItemDefinition>.Enumerator e = defs.GetEnumerator();
                while (e.MoveNext())
                {
                    ItemDefinition d = e.Current;
                    if (d == null) continue;
                    PackagingDefinition pkg = K9Cast.AsPackaging(d);
                    if (pkg != null)
                    {
                        // Existing rows, whether from the file or an earlier scan, are never
                        // overwritten, so tuned values survive every rescan.
                        if (!_through.ContainsKey(pkg.ID))
                        {
                            _through[pkg.ID]=DefaultThroughputFor(pkg.ID, pkg.StealthLevel);
                            newContainer++;
                        }
                        // Packaging is never sorted into a kind and never gets a [smell] row.
                        continue;
                    }

                    // Only products and illegal items are contraband.
                    if (K9Cast.AsProductDefinition(d) == null && !SafeIsIllegal(d)) continue;

                    bool isDrug;
                    string kind = KindOf(d, out isDrug);

                    // Overwritten on every scan, so an item's kind always follows its current
                    // definition.
                    _kind[d.ID] = kind;

                    if (!_smell.ContainsKey(kind))
                    {
                        // The default follows the kind's origin. A product with no drug type lands
                        // on its category row at 0.5.
                        _smell[kind] = isDrug ? DefaultSmellProduct : DefaultSmellOther;
                        newKinds++;
                    }
                }

                // Loose product with no packaging lets all of its smell out.
                if (!_through.ContainsKey(UnpackagedKey))
                {
                    _through[UnpackagedKey] = 1.0f;
                    newContainer++;
                }

                // A bag hides nothing until its row is tuned.
                if (!_containers.ContainsKey(BackpackKey))
                {
                    _containers[BackpackKey] = 1.0f;
                    newContainer++;
                }

                if (newKinds > 0 || newContainer > 0)
                    Logger.Msg(
                        "K9 scent table: " + _smell.Count + " kind(s) of contraband and " + _through.Count +
                        " packaging " +
                        "type(s) known across " + _kind.Count + " item(s), " + newKinds + " kind(s) and " +
                        newContainer + " packaging type(s) NEW this scan" +
                        (_everDiscovered ? " (a mod or a game update added them mid-session)" : "") +
                        ". Edit " + FileName + " to tune them.");

                // Set after the log, so the first scan's message never carries the mid-session
                // note. Reload does not reset it, so publishing stays allowed after a reload.
                _everDiscovered = true;

                // New rows, or a format bump: write the whole file back out.
                // _formatUpgraded is one-shot.
                if (newKinds > 0 || newContainer > 0 || _formatUpgraded)
                {
                    _formatUpgraded = false;
                    Save();
                }
            }
            catch (Exception ex)
            {
                // A failed scan must not break scent calculation - defaults
                // stay in use until the next scan.
                Logger.Warning(
                    "K9 scent table discovery failed (" + ex.Message +
                    "); defaults will be used until the next scan.");
                // A scan that throws still waits the full interval, so a failing registry is not
                // retried on every call.
                _discovered   = true;
                _nextRescanAt = Time.unscaledTime + RESCAN_INTERVAL;
            }
        }


        // A product counts as a drug only when it lists at least one drug
        // type; anything else is sorted by its category.
        private static EDrugType? SafeDrugType(ProductDefinition p)
        {
            try
            {
                // DrugType is only read when DrugTypes lists at least one entry. A throw here
                // counts as no drug type.
                if (p.DrugTypes != null && p.DrugTypes.Count > 0)
                    return p.DrugType;
            }
            catch { }
            return null;   // no drug type
        }

        private static bool SafeIsIllegal(ItemDefinition def)
        {
            try
            {
                // Any status other than Legal counts as contraband. A throw counts as legal, so
                // the item is skipped.
                return def.legalStatus != ELegalStatus.Legal;
            }
            catch { return false; }
        }
        // ================================================================
        // File IO. Hand-rolled and tiny.
        // ================================================================

        private static string Path
        {
            get
            {
                if (string.IsNullOrEmpty(_path))
                {
                    string dir  = System.IO.Path.Combine(
                        MelonEnvironment.UserDataDirectory,
                        "NormeTo-K9Patrol");
                    _path = System.IO.Path.Combine(dir, FileName);
                }
                return _path;
            }
        }


        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a file that fails to read is not retried on every call. Only
            // Reload clears it.
            _loaded = true;

            try
            {
                if (!File.Exists(Path))
                {
                    // First run ever. Defaults are in memory already; the
                    // file is written after the first discovery pass.
                    return;
                }

                string[] lines = File.ReadAllLines(Path);

                int format = ReadFormat(lines);
                // Re-written on the next discovery pass, not here.
                if (format < FileFormat) _formatUpgraded = true;

                bool pre2Format = format < 2;       // old percentage-hidden packaging
                bool perItemSmellFormat = format <= SMELL_REKEY_FORMAT;  // per-item [smell]

                string section = string.Empty;

                // A format 1 file is regenerated from defaults: its packaging
                // values point the opposite way and cannot be carried over.
                if (pre2Format)
                {
                    Logger.Warning(
                        "K9 K9Scents.cfg is in the original format and is being regenerated. " +
                        "Packaging used to be a PERCENTAGE HIDDEN and is now the fraction of " +
                        "the smell that GETS THROUGH - the two point opposite ways, so the old " +
                        "numbers cannot be carried over safely. Any tuning you had in this file " +
                        "is gone; the new file is written on the next scan.");
                    // Returning before the line loop leaves every table empty. Discovery then
                    // fills in defaults, and the upgrade flag makes it write the file over the old
                    // one.
                    return;
                }

                if (perItemSmellFormat)
                {
                    Logger.Warning(
                        "K9 K9Scents.cfg lists a smell per ITEM and now lists one per KIND - 'Weed' " +
                        "rather than 'ogkush', 'sourdiesel' and two more; 'Ingredient' rather " +
                        "than twelve raw materials. Your [packaging] numbers are KEPT; the [smell] " +
                        "section is rewritten from defaults on the next scan, because an item's " +
                        "value cannot be promoted to its kind without applying it to everything " +
                        "else of that kind too. To tune one item again, put it under [items].");
                }

                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    if (line[0] == '#') continue;

                    if (line[0] == '[')
                    {
                        // Headers are lower-cased before comparison, so "[Smell]" matches. A
                        // header with trailing text, such as "[smell] # x", matches no section and
                        // its rows are ignored.
                        section = line.ToLowerInvariant();
                        continue;
                    }

                    int k = line.IndexOf('=');
                    // Lines with no '=' or no name are skipped.
                    if (k <= 0) continue;

                    string id  = line.Substring(0, k).Trim();
                    string val = line.Substring(k + 1).Trim();

                    // An inline '#' comment is stripped from the value only. A name cannot carry
                    // one.
                    int hash = val.IndexOf('#');
                    if (hash >= 0) val = val.Substring(0, hash).Trim();

                    // An unparsable value skips just that line. When a name repeats in a section,
                    // the last row wins.
                    float f;
                    if (!float.TryParse(val, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out f))
                        continue;

                    if (section == SecContainers)
                        _containers[id] = f;
                    else if (section == SecPackaging)
                        _through[id] = f;
                    else if (section == SecItems)
                        _overrides[id] = f;
                    else if (section == SecSmell && !perItemSmellFormat)
                        _smell[id]   = f;
                    // else: a per-item [smell] - see the warning above.
                }

                Logger.Debug(
                    "K9 scent table loaded from " + Path + ": " + _smell.Count + " kind row(s), " +
                    _through.Count + " packaging row(s), " + _overrides.Count + " per-item override(s).");
            }
            catch (Exception ex)
            {
                // Flagged so nothing downstream writes over a file we could
                // not read this session.
                _readFailed = true;
                Logger.Warning(
                    "K9 could not read " + FileName + " (" + ex.Message + "). Default smells " +
                    "will be used for this session and THE FILE WILL NOT BE WRITTEN, " +
                    "so whatever you have tuned in it is safe. Close anything that has it open " +
                    "and restart the game to pick your numbers back up.");
            }
        }


        // A missing or garbled header is read as format 1.
        private static int ReadFormat(string[] lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // The format line must sit in the leading block of '#' lines. The first line that
                // is not a comment ends the search.
                if (line[0] != '#') break;       // header gone: format 1

                string body = line.TrimStart('#').Trim();
                if (!body.Equals("format", StringComparison.OrdinalIgnoreCase) &&
                    !body.StartsWith("format",
                                     StringComparison.OrdinalIgnoreCase))
                    continue;

                int eq = body.IndexOf('=');
                if (eq < 0) continue;

                int v;
                // For "# format = 4" the body is "format = 4", and the text after '=' parses as 4.
                if (int.TryParse(body.Substring(eq + 1).Trim(),
                                 NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out v))
                    return v;
            }
            // A file with no readable header is treated as format 1 and is regenerated from
            // defaults.
            return 1;
        }


        private static void Save()
        {
            // After a failed read the tables hold defaults, not the user's numbers, so writing
            // them would replace the user's file.
            if (_readFailed)
            {
                Logger.Debug(
                    "K9 not writing " + FileName + ": it could not be read this session, so the " +
                    "table in memory is defaults rather than yours, and saving it would " +
                    "overwrite your numbers.");
                return;
            }

            try
            {
                string dir = System.IO.Path.GetDirectoryName(Path);
                // The folder may not exist on first run.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("# K9 Patrol - scent table");
                sb.AppendLine("# format = " + FileFormat);
                sb.AppendLine("#");
                sb.AppendLine("# This file is GENERATED and then MAINTAINED by the mod. Every KIND of contraband the");
                sb.AppendLine("# game knows about gets a row the first time it is seen; your edits are kept and only");
                sb.AppendLine("# genuinely new kinds are appended. Delete the file to start over from defaults.");
                sb.AppendLine("#");
                sb.AppendLine("# HOW A DOG DECIDES IT CAN SMELL YOU");
                sb.AppendLine("#");
                sb.AppendLine("#   for each item in your hotbar:");
                sb.AppendLine("#       units  = how many you are holding x how many fit in its packaging");
                sb.AppendLine("#       score += smell x units x packaging");
                sb.AppendLine("#");
                sb.AppendLine("#   sniff radius = SniffRadius x (score / ScentFullRadiusScore), capped at");
                sb.AppendLine("#                  ScentMaxRadiusMultiplier. Those two live in K9Patrol.cfg.");
                sb.AppendLine("#");
                sb.AppendLine("# A wall between you and the dog cuts whatever is left again - that one is not");
                sb.AppendLine("# tunable here.");
                sb.AppendLine("#");
                sb.AppendLine("# BOTH COLUMNS POINT THE SAME WAY: BIGGER = EASIER TO SMELL.");
                sb.AppendLine("#");
                sb.AppendLine("# IN MULTIPLAYER THE HOST'S COPY OF THIS FILE IS USED FOR EVERYBODY. Yours applies");
                sb.AppendLine("# when you are hosting or playing alone. If you edit this while playing on someone");
                sb.AppendLine("# else's game, nothing will change - that is not a bug. The same goes for the");
                sb.AppendLine("# [containers] section below.");
                sb.AppendLine();
                sb.AppendLine(SecSmell);
                sb.AppendLine("# Smell PER UNIT, by KIND of contraband rather than by item, so one number covers");
                sb.AppendLine("# every strain of weed and one covers all the raw materials. 1 is a normal drug.");
                sb.AppendLine("# Bigger = the dog notices it from further away; 0 means it cannot smell that kind");
                sb.AppendLine("# at all. The mod asks the GAME what kind each item is - a finished drug reports its");
                sb.AppendLine("# drug type, everything else reports its item category - so a drug added by a mod");
                sb.AppendLine("# lands on the right row here on its own, and a new kind appears as a new row.");
                foreach (KeyValuePair<string, float> row in Sorted(_smell))
                    sb.AppendLine(row.Key + " = "
                        + row.Value.ToString("0.###", CultureInfo.InvariantCulture));

                sb.AppendLine();
                sb.AppendLine(SecPackaging);
                sb.AppendLine("# HOW MUCH OF THE SMELL GETS THROUGH. 1 lets all of it out, 0.4 lets 40% out, 0");
                sb.AppendLine("# would be a perfect cloak (allowed - but then everybody uses that packaging and the");
                sb.AppendLine("# dog is decoration).");
                sb.AppendLine("#");
                sb.AppendLine("# Packaging holds MORE than one unit, and the units count. A jar hides each unit");
                sb.AppendLine("# better AND holds several, so the two pull against each other - which is why packing");
                sb.AppendLine("# up is a real decision rather than always the safe move.");
                sb.AppendLine("#");
                sb.AppendLine("# '(none)' is loose product with nothing around it.");
                foreach (KeyValuePair<string, float> row in Sorted(_through))
                    sb.AppendLine(row.Key + " = "
                        + row.Value.ToString("0.###", CultureInfo.InvariantCulture));

                sb.AppendLine();
                sb.AppendLine(SecContainers);
                sb.AppendLine("# HOW MUCH SMELL GETS OUT OF A BAG, if you use a mod that gives you one. Same column");
                sb.AppendLine("# as [packaging] above: 1 means the bag hides nothing and a stash inside it smells the");
                sb.AppendLine("# same as one in your hands, 0.5 lets half out, 0 means the dog cannot smell into a bag");
                sb.AppendLine("# at all. Packaging still applies on top, so a jar in a bag is hidden twice over.");
                sb.AppendLine("# THIS DOES NOTHING IN AN UNMODDED GAME - the base game has no bag to sniff.");
                foreach (KeyValuePair<string, float> row in Sorted(_containers))
                    sb.AppendLine(row.Key + " = "
                        + row.Value.ToString("0.###", CultureInfo.InvariantCulture));

                sb.AppendLine();
                sb.AppendLine(SecItems);
                sb.AppendLine("# OPTIONAL, AND YOURS - THE MOD NEVER WRITES A ROW HERE.");
                sb.AppendLine("#");
                sb.AppendLine("# A row is one exact item ID and it beats that item's kind above. Use it when you");
                sb.AppendLine("# want one thing to differ from everything else like it - a signature strain the dog");
                sb.AppendLine("# is trained on, a raw material you think should be quieter, or a modded drug that");
                sb.AppendLine("# lands on a kind you disagree with. Same scale as [smell]: 1 is a normal drug.");
                sb.AppendLine("#");
                sb.AppendLine("# ogkush = 2");
                sb.AppendLine("# sporesyringe = 0");
                foreach (KeyValuePair<string, float> row in Sorted(_overrides))
                    sb.AppendLine(row.Key + " = "
                        + row.Value.ToString("0.###", CultureInfo.InvariantCulture));

                // Written beside the file first, then swapped in.
                string tmp = Path + ".tmp";
                // The whole file goes to a temporary file first. File.Replace needs the target to
                // exist, hence Move when it does not. A crash mid-write therefore never leaves a
                // half-written cfg.
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(Path))
                    File.Replace(tmp, Path, null);
                else
                    File.Move(tmp, Path);

                Logger.Msg("K9 scent table written to " + Path + ".");
            }
            catch (Exception ex)
            {
                // A failed save is not worth interrupting scent scoring -
                // defaults still apply and detection is unaffected.
                try
                {
                    string tmp = Path + ".tmp";
                    // Removes a leftover temporary file so the next save starts clean.
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
                catch { }

                Logger.Warning(
                    "K9 could not write " + FileName + " (" + ex.Message + "). " +
                    "Tuning will not persist, but detection works normally this session.");
            }
        }


        private static List<KeyValuePair<string, float>> Sorted(Dictionary<string, float> d)
        {
            List<KeyValuePair<string, float>> list
                = new List<KeyValuePair<string, float>>(d);
            // Case-insensitive ordinal order matches the dictionaries' comparer. It keeps both the
            // file and the payload in a stable order.
            list.Sort(delegate (
                KeyValuePair<string, float> a,
                KeyValuePair<string, float> b)
            {
                return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        // The [packaging] row for product carried with no packaging.
        internal const string UnpackagedKey = "(none)";
    }
}
