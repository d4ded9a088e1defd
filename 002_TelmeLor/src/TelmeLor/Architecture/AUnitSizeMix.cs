using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// A single unit-size band: a closed area interval [MinArea, MaxArea] paired with
    /// the proportion of units that should land in that band.
    /// </summary>
    public class AUnitSizeBucket
    {
        /// <summary>Display label, e.g. "Small", "Medium", "Large", or a name like "1-bed".</summary>
        public string Name { get; set; }

        /// <summary>Inclusive lower bound, in square metres (m²).</summary>
        public double MinArea { get; set; }

        /// <summary>Inclusive upper bound, in square metres (m²).</summary>
        public double MaxArea { get; set; }

        /// <summary>
        /// Desired fraction of units from this bucket. Sum across the mix should be ~1.0.
        /// </summary>
        public double TargetRatio { get; set; }

        /// <summary>Default ctor — used by JSON deserialisation.</summary>
        public AUnitSizeBucket() { }

        public AUnitSizeBucket(string name, double minArea, double maxArea, double targetRatio)
        {
            Name = name;
            MinArea = minArea;
            MaxArea = maxArea;
            TargetRatio = targetRatio;
        }

        /// <summary>True if the given area is in this bucket's [MinArea, MaxArea] interval (inclusive).</summary>
        public bool Contains(double area) => area >= MinArea && area <= MaxArea;

        /// <summary>Midpoint of this bucket's interval — used as the "representative" unit area
        /// when deciding how many cells of a segment to commit to this bucket.</summary>
        public double CenterArea => (MinArea + MaxArea) * 0.5;
    }



    /// <summary>
    /// Unit-size mix: a flat list of <see cref="AUnitSizeBucket"/>s with target ratios,
    /// used to classify unit areas and apportion cell counts. Supports a compact
    /// string round-trip and JSON file I/O.
    /// </summary>
    public class AUnitSizeMix
    {
        private Guid _id;

        private const string ID_PREFIX = "@id=";

        [JsonProperty]
        public Guid Id
        {
            get
            {
                if (_id == Guid.Empty) _id = Guid.NewGuid();
                return _id;
            }
            set => _id = value;
        }

        [JsonIgnore]
        public Dictionary<int, AUnitSizeMix> PerLevel { get; set; }

        /// <summary>The bands themselves. Sorted by MinArea ascending conventionally
        /// (not enforced).</summary>
        public List<AUnitSizeBucket> Buckets { get; set; } = new List<AUnitSizeBucket>();

        /// <summary>Default ctor — used by JSON deserialisation and by the factory.</summary>
        public AUnitSizeMix()
        {
            _id = Guid.NewGuid();
        }

        /// <summary>Convenience ctor from an existing list.</summary>
        public AUnitSizeMix(IEnumerable<AUnitSizeBucket> buckets)
        {
            _id = Guid.NewGuid();
            Buckets = buckets?.ToList() ?? new List<AUnitSizeBucket>();
        }

        // ----- factories / I/O -----------------------------------------------

        /// <summary>Default three-bucket mix: Small 30-55 / Medium 55-85 / Large 85-140 at 0.33/0.34/0.33.</summary>
        public static AUnitSizeMix Default()
        {
            return new AUnitSizeMix(new[]
            {
                new AUnitSizeBucket("Small",   30.0, 55.0, 0.33),
                new AUnitSizeBucket("Medium",  55.0, 85.0, 0.34),
                new AUnitSizeBucket("Large",   85.0, 140.0, 0.33),
            });
        }

        /// <summary>True when no buckets are defined — callers treat this as "adherence disabled".</summary>
        [JsonIgnore]
        public bool IsEmpty => Buckets == null || Buckets.Count == 0;

        /// <summary>
        /// Smallest positive MinArea across all buckets. Returns the default small-bucket
        /// floor (30 m²) when no buckets are defined or all entries have a non-positive
        /// MinArea.
        /// </summary>
        [JsonIgnore]
        public double SmallestBucketMin
        {
            get
            {
                double min = double.MaxValue;
                if (Buckets != null)
                {
                    foreach (AUnitSizeBucket b in Buckets)
                    {
                        if (b != null && b.MinArea > 0 && b.MinArea < min) min = b.MinArea;
                    }
                }
                return min == double.MaxValue ? 30.0 : min;
            }
        }

        // ----- math ----------------------------------------------------------

        /// <summary>Sum of every bucket's TargetRatio (negative ratios count as zero).</summary>
        public double TotalRatio()
        {
            if (Buckets == null) return 0.0;
            double total = 0.0;
            foreach (AUnitSizeBucket b in Buckets) total += Math.Max(0.0, b.TargetRatio);
            return total;
        }

        /// <summary>Per-bucket fraction of total (sums to 1.0 when total is positive).
        /// Returns an all-zero array if every bucket has TargetRatio = 0.</summary>
        public double[] NormalizedRatios()
        {
            int n = Buckets?.Count ?? 0;
            double[] output = new double[n];
            double total = TotalRatio();
            if (total <= 0) return output;
            for (int i = 0; i < n; i++) output[i] = Math.Max(0.0, Buckets[i].TargetRatio) / total;
            return output;
        }

        /// <summary>Bucket index that contains the given area, or -1 if no bucket matches.</summary>
        public int ClassifyArea(double area)
        {
            if (Buckets == null) return -1;
            for (int i = 0; i < Buckets.Count; i++)
            {
                if (Buckets[i].Contains(area)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Largest-remainder apportionment: how many cells of a <paramref name="totalCells"/>-cell segment
        /// should land in each bucket. Result length = Buckets.Count; sums exactly to totalCells.
        /// </summary>
        /// <example>For 10 cells with ratios [0.33, 0.34, 0.33], output = [3, 4, 3] (sums to 10).</example>
        public int[] TargetCounts(int totalCells)
        {
            int n = Buckets?.Count ?? 0;
            int[] output = new int[n];
            if (totalCells <= 0 || n == 0) return output;
            double[] normalized = NormalizedRatios();
            double[] exact = new double[n];
            int sum = 0;
            for (int i = 0; i < n; i++)
            {
                exact[i] = normalized[i] * totalCells;
                output[i] = (int)Math.Floor(exact[i]);
                sum += output[i];
            }
            int remaining = totalCells - sum;
            if (remaining > 0)
            {
                List<int> indices = Enumerable.Range(0, n)
                    .OrderByDescending(i => exact[i] - Math.Floor(exact[i]))
                    .ThenBy(i => i)
                    .ToList();
                for (int k = 0; k < remaining && k < n; k++) output[indices[k]]++;
            }
            return output;
        }

        // ----- string round-trip ---------------------------------------------

        /// <summary>
        /// Compact serialisation: <c>"Name|Min|Max|Ratio;..." </c>with a trailing
        /// <c>"@id=GUID"</c> segment so the mix keeps its identity after a round-trip.
        /// </summary>
        public string ToCompactString()
        {
            if (Buckets == null || Buckets.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < Buckets.Count; i++)
            {
                AUnitSizeBucket b = Buckets[i];
                if (i > 0) sb.Append(';');
                string safeName = (b.Name ?? "").Replace(";", "_").Replace("|", "_").Replace(":", "_");
                sb.Append(safeName)
                    .Append('|').Append(b.MinArea.ToString("R", inv))
                    .Append('|').Append(b.MaxArea.ToString("R", inv))
                    .Append('|').Append(b.TargetRatio.ToString("R", inv));
            }
            sb.Append(';').Append(ID_PREFIX).Append(Id.ToString("D"));
            return sb.ToString();
        }

        /// <summary>Inverse of <see cref="ToCompactString"/>. Returns an EMPTY mix on a
        /// blank/unparseable string — callers should fall back to <see cref="Default"/>
        /// if they want a non-degenerate result.</summary>
        public static AUnitSizeMix FromCompactString(string s)
        {
            AUnitSizeMix mix = new AUnitSizeMix();
            if (string.IsNullOrWhiteSpace(s)) return mix;
            var inv = CultureInfo.InvariantCulture;
            mix.Buckets.Clear();
            string[] entries = s.Split(';');
            foreach (string e in entries)
            {
                if (string.IsNullOrWhiteSpace(e)) continue;

                // ID-prefixed segment — extract Guid from the ID portion.
                if (e.StartsWith(ID_PREFIX, StringComparison.Ordinal))
                {
                    if (Guid.TryParse(e.Substring(ID_PREFIX.Length), out Guid parsed)) mix._id = parsed;
                }
                else
                {
                    // 4-field bucket segment.
                    string[] fields = e.Split('|');
                    if (fields.Length != 4) continue;
                    if (!double.TryParse(fields[1], NumberStyles.Float, inv, out double min)) continue;
                    if (!double.TryParse(fields[2], NumberStyles.Float, inv, out double max)) continue;
                    if (!double.TryParse(fields[3], NumberStyles.Float, inv, out double ratio)) continue;
                    mix.Buckets.Add(new AUnitSizeBucket(fields[0], min, max, ratio));
                }
            }
            return mix;
        }

        // ----- validation + JSON I/O -----------------------------------------

        /// <summary>
        /// Sanity-check the mix. Returns true if valid; <paramref name="reason"/> explains why if false.
        /// </summary>
        public bool Validate(out string reason)
        {
            reason = "";
            if (IsEmpty)
            {
                reason = "no buckets defined";
                return false;
            }
            foreach (AUnitSizeBucket b in Buckets)
            {
                if (b == null) { reason = "null bucket entry"; return false; }
                if (b.MinArea <= 0) { reason = $"bucket '{b.Name}' has non-positive MinArea"; return false; }
                if (b.MaxArea < b.MinArea) { reason = $"bucket '{b.Name}' has MaxArea < MinArea"; return false; }
                if (b.TargetRatio < 0) { reason = $"bucket '{b.Name}' has negative TargetRatio"; return false; }
            }
            double total = TotalRatio();
            if (total <= 0) { reason = "all bucket ratios are zero"; return false; }
            if (Math.Abs(total - 1.0) > 0.05)
            {
                reason = $"target ratios sum to {total:F2}, expected ~1.0";
                return false;
            }
            return true;
        }

        /// <summary>Load from a JSON file. Returns <see cref="Default"/> if the file is missing, unparseable or empty.</summary>
        public static AUnitSizeMix FromJson(string path)
        {
            try
            {
                if (!File.Exists(path)) return Default();
                string json = File.ReadAllText(path);
                AUnitSizeMix loaded = JsonConvert.DeserializeObject<AUnitSizeMix>(json);
                return loaded != null && !loaded.IsEmpty ? loaded : Default();
            }
            catch
            {
                return Default();
            }
        }

        /// <summary>Write this mix to disk as indented JSON. Throws if the directory is missing.</summary>
        public void SaveToJson(string path)
        {
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(path, json);
        }

        /// <summary>Deep clone — independent bucket list and ratio values. Id is preserved so the clone
        /// retains identity with the source.</summary>
        public AUnitSizeMix Clone()
        {
            if (Buckets == null)
            {
                AUnitSizeMix emptyClone = new AUnitSizeMix();
                emptyClone._id = _id;
                return emptyClone;
            }
            List<AUnitSizeBucket> clonedBuckets = new List<AUnitSizeBucket>(Buckets.Count);
            foreach (AUnitSizeBucket b in Buckets)
            {
                clonedBuckets.Add(new AUnitSizeBucket(b.Name, b.MinArea, b.MaxArea, b.TargetRatio));
            }
            AUnitSizeMix clone = new AUnitSizeMix(clonedBuckets);
            clone._id = _id;
            if (PerLevel != null)
            {
                clone.PerLevel = new Dictionary<int, AUnitSizeMix>();
                foreach (var kv in PerLevel)
                    clone.PerLevel[kv.Key] = kv.Value?.Clone();
            }
            return clone;
        }
    }
}
