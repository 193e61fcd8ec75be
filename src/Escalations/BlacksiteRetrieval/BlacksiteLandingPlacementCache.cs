/*
 * Persists placements found by a landing search in one JSON file, keyed by a canonical key text,
 * and loads that file lazily on the first lookup or store. The header must match the schema
 * constant and the current plugin version, ship bundle hash and landing policy version. On any
 * mismatch no entries are read, and misses report which header field failed. A store rebuilds the
 * whole file from memory, with the new entry replacing any entry of the same key, and swaps it in
 * through a temporary file. Floats that a plain JSON number cannot carry are written as raw bit
 * strings, so every entry round-trips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TelviVia.Core;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// One cached result: the key it was stored under, the sealed candidate and plan, and the
    /// route, gap and search cost measured when it was found. The fields are mutable and are filled
    /// by object initializers on both the read and store paths.
    /// </summary>
    internal sealed class BlacksiteLandingCacheEntry
    {
        internal BlacksiteLandingCacheKey Key;
        internal BlacksiteLandingCandidate Candidate;
        internal BlacksiteLandingPlan Plan;
        internal float RouteMetres;
        internal float LipNavGap;
        internal int SearchSlices;
        internal float SearchWorkSeconds;
    }

    internal sealed class BlacksiteLandingPlacementCache
    {
        private readonly BlacksiteLandingCacheHeader _header;
        private readonly Action<string> _warn;
        /// <summary>
        /// Entries by key text, compared ordinally. They are filled once by EnsureLoaded and
        /// updated only after a successful write.
        /// </summary>
        private readonly Dictionary<string, BlacksiteLandingCacheEntry> _entries =
            new Dictionary<string, BlacksiteLandingCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Set before the read is tried, so a missing or unreadable file is read at most once per
        /// instance.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Reason reported on a miss. It stays "no-entry" when the file is absent, or when it
        /// loaded fine but lacks the key. It becomes a header reason or "unreadable" when loading
        /// stopped early.
        /// </summary>
        private string _loadReason = "no-entry";

        internal BlacksiteLandingPlacementCache(
            string path,
            BlacksiteLandingCacheHeader header,
            Action<string> warn)
        {
            Path = path;
            _header = header;
            _warn = warn;
        }

        internal string Path { get; }

        /// <summary>
        /// Returns Disabled with the disabling reason, Candidate with the stored entry and reason
        /// "entry", or Miss with the load reason. A key whose Text is null always misses. Candidate
        /// means only that an entry is stored for this key.
        /// </summary>
        internal BlacksiteLandingCacheLookup Lookup(
            bool enabled,
            in BlacksiteLandingCacheKey key,
            out BlacksiteLandingCacheEntry entry,
            out string reason)
        {
            entry = null;
            if (Disabled(enabled, out reason))
            {
                return BlacksiteLandingCacheLookup.Disabled;
            }
            EnsureLoaded();
            if (key.Text != null && _entries.TryGetValue(key.Text, out entry))
            {
                reason = "entry";
                return BlacksiteLandingCacheLookup.Candidate;
            }
            reason = _loadReason;
            return BlacksiteLandingCacheLookup.Miss;
        }

        /// <summary>
        /// Writes only when enabled, a bundle hash is known, and the search found a placement
        /// without stopping at its bound. The file is written before the dictionary changes, so a
        /// failed write leaves the dictionary as it was.
        /// </summary>
        internal bool TryStore(
            bool enabled,
            BlacksiteLandingCacheEntry entry,
            bool found,
            bool boundHit,
            out string reason)
        {
            if (Disabled(enabled, out reason))
            {
                return false;
            }
            if (!found)
            {
                reason = "not-found";
                return false;
            }
            if (boundHit)
            {
                reason = "bound";
                return false;
            }
            // Loading first lets the rewrite keep the entries already on file. After a header
            // mismatch no entries were loaded, so the rewrite drops the old ones and writes the
            // current header.
            EnsureLoaded();
            try
            {
                WriteAtomic(WriteFile(entry));
                _entries[entry.Key.Text] = entry;
                // The file now carries a matching header, so a later miss means only that the key
                // is absent.
                _loadReason = "no-entry";
                reason = "written";
                return true;
            }
            catch (Exception ex)
            {
                // A write failure is swallowed after a warning and reported with the same
                // "unreadable" reason that a bad load uses.
                Warn("[MoonContracts.Blacksite] Landing placement cache write failed path="
                    + Path + ": " + ex.Message);
                reason = "unreadable";
                return false;
            }
        }

        /// <summary>
        /// Config off is checked before the bundle hash, and a null or empty ship bundle hash
        /// disables both lookup and store. The reason is null only when the cache is usable.
        /// </summary>
        private bool Disabled(bool enabled, out string reason)
        {
            reason = !enabled ? "config-off"
                : string.IsNullOrEmpty(_header.ShipBundleHash) ? "bundle-hash-unavailable" : null;
            return reason != null;
        }

        /// <summary>
        /// Header fields are checked in this order: schema, plugin version, bundle hash, policy
        /// version. The first mismatch sets the reason and returns before any entry is read. A
        /// missing file or directory leaves the cache empty with reason "no-entry".
        /// </summary>
        private void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            try
            {
                // Parse errors become a FormatException so that they reach the general handler
                // below, which clears the cache.
                if (!ZENRIRIXJson.TryParse(File.ReadAllText(Path), out var root, out var error))
                {
                    throw new FormatException(error);
                }
                var header = RequireObject(root.GetValue("header"));
                if (ReadInt(header, "schema") != BlacksiteLandingCacheHeader.SchemaVersion)
                {
                    _loadReason = "header-schema";
                    return;
                }
                if (!string.Equals(ReadString(header, "pluginVersion"), _header.PluginVersion,
                     StringComparison.Ordinal))
                {
                    _loadReason = "header-plugin-version";
                    return;
                }
                if (!string.Equals(ReadString(header, "shipBundleSha256"), _header.ShipBundleHash,
                     StringComparison.Ordinal))
                {
                    _loadReason = "header-bundle-hash";
                    return;
                }
                if (ReadInt(header, "landingPolicyVersion") != _header.LandingPolicyVersion)
                {
                    _loadReason = "header-policy-version";
                    return;
                }
                var rows = RequireArray(root.GetValue("entries"));
                for (int i = 0; i < rows.Count; i++)
                {
                    var entry = ReadEntry(RequireObject(rows.Items[i]));
                    // Add rather than the indexer: a duplicate key in the file throws, and the
                    // whole cache is dropped as unreadable.
                    _entries.Add(entry.Key.Text, entry);
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception ex)
            {
                // A partially decoded cache can contain mutually inconsistent
                // private objects. Never put the process into partial use.
                _entries.Clear();
                _loadReason = "unreadable";
                Warn("[MoonContracts.Blacksite] Landing placement cache unreadable path="
                    + Path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from the warning callback are swallowed, because Warn is called from inside
        /// catch blocks and would otherwise let them escape a lookup or store.
        /// </summary>
        private void Warn(string message)
        {
            try
            {
                _warn?.Invoke(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds the full file text from the current header, every loaded entry except one with
        /// the replacement's key, and then the replacement last. Only the dictionary is read, so
        /// other entries keep its enumeration order.
        /// </summary>
        private string WriteFile(BlacksiteLandingCacheEntry replacement)
        {
            var json = new ZENRIRIXJsonObject();
            var header = json.SetObject("header");
            header.SetInt("schema", BlacksiteLandingCacheHeader.SchemaVersion);
            header.SetString("pluginVersion", _header.PluginVersion);
            header.SetString("shipBundleSha256", _header.ShipBundleHash);
            header.SetInt("landingPolicyVersion", _header.LandingPolicyVersion);
            var entries = json.SetArray("entries");
            foreach (var pair in _entries)
            {
                if (!string.Equals(pair.Key, replacement.Key.Text, StringComparison.Ordinal))
                {
                    WriteEntry(entries.AddObject(), pair.Value);
                }
            }
            WriteEntry(entries.AddObject(), replacement);
            return ZENRIRIXJson.Write(json, indent: true);
        }

        /// <summary>
        /// Writes to a uniquely named .tmp file beside the target, creating the directory if
        /// needed. It then swaps the file in with File.Replace, or with File.Move when no target
        /// exists yet, so the target is never rewritten in place. The finally block removes the
        /// temporary file whenever the swap did not consume it, including after an exception.
        /// </summary>
        private void WriteAtomic(string text)
        {
            string path = System.IO.Path.GetFullPath(Path);
            string directory = System.IO.Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            string temporary = System.IO.Path.Combine(directory,
                System.IO.Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // UTF-8 without a byte order mark.
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Field names here must match those read by ReadEntry and ReadKey. Scene, level and
        /// members are stored beside the encoded key so that ReadKey can rebuild the key and
        /// compare it. The mode is stored as its integer value.
        /// </summary>
        private static void WriteEntry(ZENRIRIXJsonObject json, BlacksiteLandingCacheEntry entry)
        {
            json.SetString("key", entry.Key.Text);
            json.SetString("sceneName", entry.Key.SceneName);
            json.SetInt("levelId", entry.Key.LevelId);
            json.SetInt("members", entry.Key.Members);
            json.SetInt("mode", (int)entry.Candidate.Mode);
            WriteStrings(json, "proofs", entry.Candidate.Proofs);
            var candidate = json.SetObject("candidate");
            WriteVector(candidate, "site", entry.Candidate.Site);
            candidate.SetInt("heading", entry.Candidate.Heading);
            candidate.SetInt("poseHeight", entry.Candidate.PoseHeight);
            WriteVector(candidate, "entrance", entry.Candidate.Entrance);
            var plan = json.SetObject("plan");
            WriteVector(plan, "origin", entry.Plan.Origin);
            var rotation = plan.SetObject("rotation");
            WriteFloat(rotation, "x", entry.Plan.Rotation.x);
            WriteFloat(rotation, "y", entry.Plan.Rotation.y);
            WriteFloat(rotation, "z", entry.Plan.Rotation.z);
            WriteFloat(rotation, "w", entry.Plan.Rotation.w);
            var access = plan.SetObject("access");
            WriteVectors(access, "groundRoute", entry.Plan.Access.GroundRoute);
            access.SetBool("hover", entry.Plan.Access.Hover);
            WriteVector(access, "dropLandingLocal", entry.Plan.Access.DropLandingLocal);
            WriteVector(access, "ladderMountLocal", entry.Plan.Access.LadderMountLocal);
            WriteVector(access, "ladderTopLocal", entry.Plan.Access.LadderTopLocal);
            access.SetInt("ladderIndex", entry.Plan.Access.LadderIndex);
            WriteFloat(access, "dropHeight", entry.Plan.Access.DropHeight);
            WriteFloat(access, "footToDeck", entry.Plan.Access.FootToDeck);
            WriteFloat(access, "altitude", entry.Plan.Access.Altitude);
            WriteVector(plan, "exit", entry.Plan.Exit);
            WriteVectors(plan, "egress", entry.Plan.Egress);
            plan.SetBool("corridorClear", entry.Plan.CorridorClear);
            WriteFloat(json, "routeMetres", entry.RouteMetres);
            WriteFloat(json, "lipNavGap", entry.LipNavGap);
            json.SetInt("searchSlices", entry.SearchSlices);
            WriteFloat(json, "searchWorkSeconds", entry.SearchWorkSeconds);
        }

        /// <summary>
        /// Any missing or mistyped field throws a FormatException, which EnsureLoaded turns into
        /// dropping the whole cache.
        /// </summary>
        private static BlacksiteLandingCacheEntry ReadEntry(ZENRIRIXJsonObject json)
        {
            int rawMode = ReadInt(json, "mode");
            // Raw modes outside 0 to 2 are rejected before the cast to the enum.
            if (rawMode < 0 || rawMode > 2)
            {
                throw new FormatException("invalid landing seal mode");
            }
            var candidateJson = RequireObject(json.GetValue("candidate"));
            var planJson = RequireObject(json.GetValue("plan"));
            var rotation = RequireObject(planJson.GetValue("rotation"));
            var accessJson = RequireObject(planJson.GetValue("access"));
            var access = new BlacksiteLandingAccess
            {
                GroundRoute = ReadVectors(accessJson, "groundRoute"),
                Hover = ReadBool(accessJson, "hover"),
                DropLandingLocal = ReadVector(accessJson.GetValue("dropLandingLocal")),
                LadderMountLocal = ReadVector(accessJson.GetValue("ladderMountLocal")),
                LadderTopLocal = ReadVector(accessJson.GetValue("ladderTopLocal")),
                LadderIndex = ReadInt(accessJson, "ladderIndex"),
                DropHeight = ReadFloat(accessJson, "dropHeight"),
                FootToDeck = ReadFloat(accessJson, "footToDeck"),
                Altitude = ReadFloat(accessJson, "altitude"),
            };
            return new BlacksiteLandingCacheEntry
            {
                Key = ReadKey(json),
                Candidate = new BlacksiteLandingCandidate
                {
                    Mode = (BlacksiteLandingSealMode)rawMode,
                    Site = ReadVector(candidateJson.GetValue("site")),
                    Heading = ReadInt(candidateJson, "heading"),
                    PoseHeight = ReadInt(candidateJson, "poseHeight"),
                    Entrance = ReadVector(candidateJson.GetValue("entrance")),
                    Proofs = ReadStrings(json, "proofs"),
                },
                Plan = new BlacksiteLandingPlan(
                    ReadVector(planJson.GetValue("origin")),
                    new Quaternion(
                        ReadFloat(rotation, "x"), ReadFloat(rotation, "y"),
                        ReadFloat(rotation, "z"), ReadFloat(rotation, "w")),
                    in access,
                    ReadVector(planJson.GetValue("exit")),
                    ReadVectors(planJson, "egress"),
                    ReadBool(planJson, "corridorClear")),
                RouteMetres = ReadFloat(json, "routeMetres"),
                LipNavGap = ReadFloat(json, "lipNavGap"),
                SearchSlices = ReadInt(json, "searchSlices"),
                SearchWorkSeconds = ReadFloat(json, "searchWorkSeconds"),
            };
        }

        /// <summary>
        /// Rebuilds the key from its stored parts and requires the stored text to equal the rebuilt
        /// Text. For scene "A", level 3 and members 2, the text must start with "A|3|m2|ship=".
        /// Three comma-separated buckets follow, then "|ftd=" and one more bucket.
        /// </summary>
        private static BlacksiteLandingCacheKey ReadKey(ZENRIRIXJsonObject json)
        {
            string encoded = ReadString(json, "key");
            string scene = ReadString(json, "sceneName");
            int level = ReadInt(json, "levelId");
            int members = ReadInt(json, "members");
            string prefix = scene + "|" + level.ToString(CultureInfo.InvariantCulture)
                + "|m" + members.ToString(CultureInfo.InvariantCulture) + "|ship=";
            if (!encoded.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new FormatException("invalid landing key");
            }
            // The search for "|ftd=" starts after the prefix, and suffix + 5 skips those five
            // characters to reach the datum bucket.
            int suffix = encoded.IndexOf("|ftd=", prefix.Length, StringComparison.Ordinal);
            if (suffix < 0)
            {
                throw new FormatException("missing landing datum bucket");
            }
            string[] ship = encoded.Substring(prefix.Length, suffix - prefix.Length).Split(',');
            if (ship.Length != 3)
            {
                throw new FormatException("invalid crew-ship buckets");
            }
            var key = new BlacksiteLandingCacheKey(scene, level, members, new Vector3(
                ReadBucket(ship[0]), ReadBucket(ship[1]), ReadBucket(ship[2])),
                ReadBucket(encoded.Substring(suffix + 5)));
            // Bucket text such as "04" or "+4" parses to the same number as "4" but re-encodes as
            // "4", so it fails this check.
            if (!string.Equals(encoded, key.Text, StringComparison.Ordinal))
            {
                throw new FormatException("noncanonical landing key");
            }
            return key;
        }

        /// <summary>
        /// Reverses the key's bucketing: "nan" gives NaN and an integer n gives n times 0.25, so
        /// "6" gives 1.5. Text that is not an integer throws from int.Parse, and the loader then
        /// treats the file as unreadable.
        /// </summary>
        private static float ReadBucket(string value)
        {
            return value == "nan"
                ? float.NaN
                : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture)
                    * 0.25f;
        }

        private static ZENRIRIXJsonObject RequireObject(ZENRIRIXJsonValue value)
        {
            return value as ZENRIRIXJsonObject ?? throw new FormatException("expected landing cache object");
        }

        private static ZENRIRIXJsonArray RequireArray(ZENRIRIXJsonValue value)
        {
            return value as ZENRIRIXJsonArray ?? throw new FormatException("expected landing cache array");
        }

        private static string ReadString(ZENRIRIXJsonObject json, string name)
        {
            return json.GetValue(name) is ZENRIRIXJsonString text
                ? text.Value : throw new FormatException("expected landing cache string: " + name);
        }

        private static bool ReadBool(ZENRIRIXJsonObject json, string name)
        {
            return json.GetValue(name) is ZENRIRIXJsonBool value
                ? value.Value : throw new FormatException("expected landing cache boolean: " + name);
        }

        /// <summary>
        /// Parses the number's Raw text as an integer, so a value such as 1.0 or 1e2 is rejected
        /// rather than truncated.
        /// </summary>
        private static int ReadInt(ZENRIRIXJsonObject json, string name)
        {
            if (json.GetValue(name) is ZENRIRIXJsonNumber number
                && int.TryParse(number.Raw, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }
            throw new FormatException("expected landing cache integer: " + name);
        }

        /// <summary>
        /// NaN, infinities and negative zero are written as "bits:" plus eight hex digits. Negative
        /// zero's bit pattern 0x80000000 equals int.MinValue. Plain numbers would lose these
        /// values; every other value is written as a number.
        /// </summary>
        private static void WriteFloat(ZENRIRIXJsonObject json, string name, float value)
        {
            int bits = BitConverter.SingleToInt32Bits(value);
            if (float.IsNaN(value) || float.IsInfinity(value) || bits == int.MinValue)
            {
                json.SetString(name, "bits:" + bits.ToString("x8", CultureInfo.InvariantCulture));
            }
            else
            {
                json.SetFloat(name, value);
            }
        }

        /// <summary>
        /// Accepts a finite number, or a "bits:" string of exactly 13 characters (five prefix plus
        /// eight hex digits) whose bits are reinterpreted as a float; anything else throws. For
        /// example, "bits:80000000" parses to int.MinValue and yields negative zero.
        /// </summary>
        private static float ReadFloat(ZENRIRIXJsonObject json, string name)
        {
            var value = json.GetValue(name);
            if (value is ZENRIRIXJsonNumber number
                && float.TryParse(number.Raw, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float finite)
                && !float.IsNaN(finite) && !float.IsInfinity(finite))
            {
                return finite;
            }
            if (value is ZENRIRIXJsonString text
                && text.Value.Length == 13
                && text.Value.StartsWith("bits:", StringComparison.Ordinal)
                && int.TryParse(text.Value.Substring(5), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out int bits))
            {
                return BitConverter.Int32BitsToSingle(bits);
            }
            throw new FormatException("expected landing cache float: " + name);
        }

        private static void WriteVector(ZENRIRIXJsonObject json, string name, Vector3 value)
        {
            WriteVector(json.SetObject(name), value);
        }

        private static void WriteVector(ZENRIRIXJsonObject json, Vector3 value)
        {
            WriteFloat(json, "x", value.x);
            WriteFloat(json, "y", value.y);
            WriteFloat(json, "z", value.z);
        }

        private static Vector3 ReadVector(ZENRIRIXJsonValue value)
        {
            var json = RequireObject(value);
            return new Vector3(ReadFloat(json, "x"), ReadFloat(json, "y"), ReadFloat(json, "z"));
        }

        /// <summary>
        /// A null array is written as JSON null, and ReadVectors returns null for it, keeping null
        /// distinct from an empty array.
        /// </summary>
        private static void WriteVectors(ZENRIRIXJsonObject json, string name, Vector3[] values)
        {
            if (values == null)
            {
                json.Set(name, ZENRIRIXJsonNull.Instance);
                return;
            }
            var array = json.SetArray(name);
            for (int i = 0; i < values.Length; i++)
            {
                WriteVector(array.AddObject(), values[i]);
            }
        }

        private static Vector3[] ReadVectors(ZENRIRIXJsonObject json, string name)
        {
            if (json.GetValue(name) is ZENRIRIXJsonNull)
            {
                return null;
            }
            var array = RequireArray(json.GetValue(name));
            var values = new Vector3[array.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = ReadVector(array.Items[i]);
            }
            return values;
        }

        /// <summary>
        /// A null array and null elements are both kept as JSON null, and ReadStrings restores
        /// them. Any element that is neither null nor a string makes the read fail.
        /// </summary>
        private static void WriteStrings(ZENRIRIXJsonObject json, string name, string[] values)
        {
            if (values == null)
            {
                json.Set(name, ZENRIRIXJsonNull.Instance);
                return;
            }
            var array = json.SetArray(name);
            for (int i = 0; i < values.Length; i++)
            {
                array.Add(values[i] != null ? new ZENRIRIXJsonString(values[i]) : ZENRIRIXJsonNull.Instance);
            }
        }

        private static string[] ReadStrings(ZENRIRIXJsonObject json, string name)
        {
            if (json.GetValue(name) is ZENRIRIXJsonNull)
            {
                return null;
            }
            var array = RequireArray(json.GetValue(name));
            var values = new string[array.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = array.Items[i] is ZENRIRIXJsonNull
                    ? null
                    : array.Items[i] is ZENRIRIXJsonString text
                        ? text.Value
                        : throw new FormatException("expected landing cache proof name");
            }
            return values;
        }
    }
}
