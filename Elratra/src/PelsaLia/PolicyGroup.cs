/*
 * Reads and writes the text records that describe rule groups and rule changes. PolicyGroupName is
 * a slash-separated id/path/name triple. PolicyGroup parses one line of space-separated key:value
 * pairs, in the same layout its ToString writes. It takes its enabled flag from a caller-supplied
 * set of disabled names, and its description from groups.txt, which is loaded once into a shared
 * static dictionary. ChangedPolicyRule handles "sid:action;disabled" entries.
 */
using Newtonsoft.Json;
using DorleNix;
using Elratra;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PelsaLia
{
    /// <summary>
    /// Represents single group name
    /// </summary>
    public struct PolicyGroupName
    {
        /// <summary>
        /// Id
        /// </summary>
        public string Id;

        /// <summary>
        /// Path
        /// </summary>
        public string Path;

        /// <summary>
        /// Name
        /// </summary>
        public string Name;

        public PolicyGroupName(string id, string path, string name)
        {
            Id = id;
            Path = path;
            Name = name;
        }

        public static bool operator ==(PolicyGroupName group1, PolicyGroupName group2)
        {
            return group1.Equals(group2);
        }

        public static bool operator !=(PolicyGroupName group1, PolicyGroupName group2)
        {
            return !group1.Equals(group2);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PolicyGroupName))
                return false;

            PolicyGroupName group = (PolicyGroupName)obj;
            // The comparison is ordinal on all three strings, so two default values, whose fields
            // are all null, are equal.
            return Name == group.Name && Path == group.Path && Id == group.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Gives the id/path/name form that FromString reads back.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}/{1}/{2}", Id, Path, Name);
        }

        /// <summary>
        /// Example: for "12/rules/web" the slashes are at 2 and 8 and there is no third, so Id is
        /// "12", Path is "rules" and Name runs to the end, giving "web". When a third slash exists,
        /// Name stops there and the rest is ignored.
        /// </summary>
        public static PolicyGroupName FromString(string str, int startIndex)
        {
            int firstSlash = str.IndexOf("/", startIndex);
            int secondSlash = str.IndexOf("/", firstSlash + "/".Length);
            int thirdSlash = str.IndexOf("/", secondSlash + "/".Length);

            // With fewer than two slashes at or after startIndex, the result is the default value
            // with all fields null, and no exception is thrown.
            if (firstSlash == -1 || secondSlash == -1)
                return new PolicyGroupName();

            return new PolicyGroupName
            {
                Id = str.Substring(startIndex, firstSlash - startIndex),
                Path = str.Substring(firstSlash + "/".Length, secondSlash - (firstSlash + "/".Length)),
                Name = str.Substring(secondSlash + "/".Length, (thirdSlash != -1 ? thirdSlash : str.Length) - (secondSlash + "/".Length))
            };
        }

        public static PolicyGroupName FromString(string str)
        {
            return PolicyGroupName.FromString(str, 0);
        }
    }

    /// <summary>
    /// Represents single group
    /// </summary>
    public struct PolicyGroup
    {
        /// <summary>
        /// Name of group
        /// </summary>
        public PolicyGroupName Name;

        /// <summary>
        /// Type of group
        /// </summary>
        public RuleSetType Type;

        /// <summary>
        /// Snapshot id
        /// </summary>
        public ulong Timestamp;

        /// <summary>
        /// Description of group
        /// </summary>
        public string Description;

        /// <summary>
        /// Indicates whether group is enabled
        /// </summary>
        public bool IsEnabled;

        /// <summary>
        /// Full ammount of rules
        /// </summary>
        public int RulesCount;

        /// <summary>
        /// Ammount of active rules
        /// </summary>
        public int ActiveRulesCount;

        /// <summary>
        /// Collection of rules
        /// </summary>
        public PolicyRules Rules;

        /// <summary>
        /// Indicates whether group is dynamic.
        /// </summary>
        /// 
        /// <remarks>
        /// Currently every rules list that changes (due to downloaded updates, for example)
        /// is considered as dynamic. The other rules (custom, common, etc) are treated as
        /// static, since they don't change "magically".
        /// </remarks>
        public bool IsDynamic
        {
            // Only snapshot groups whose path is exactly "so_rules" count as dynamic, and the
            // comparison is case-sensitive.
            get { return Type == RuleSetType.SNORT_SNAPSHOT && Name.Path == "so_rules"; }
        }

        /// <summary>
        /// Indicates whether group is custom
        /// </summary>
        public bool IsCustom
        {
            get { return Type == RuleSetType.CUSTOM; }
        }

        public override string ToString()
        {
            return string.Format("id:{0} path:{1} name:{2} type:{3} timestamp:{4} count:{5} active:{6}",
              Name.Id, Name.Path, Name.Name, Type.ToString(), this.Timestamp, RulesCount, ActiveRulesCount);
        }

        /// <summary>
        /// Builds a group from one line in the ToString layout. The first call on any thread also
        /// loads the known-group descriptions.
        /// </summary>
        public static PolicyGroup FromString(string str, ICollection<PolicyGroupName> disabledGroups)
        {
            // The unlocked test skips the lock once loading is done. The second test inside the
            // lock stops a thread that waited on it from reading the file again.
            if (_knownGroups == null)
            {
                lock (_knownGroupsLock)
                {
                    if (_knownGroups == null)
                    {
                        var knownGroups = new Dictionary<string, string>(300);

                        // Splits a line at its first colon that has text before it. The
                        // description keeps any later colons, and a line with no colon is skipped.
                        Regex kgr = new Regex("([^:]+):(.*)", RegexOptions.Compiled | RegexOptions.Singleline);
                        using (var stream = File.OpenText(App.Settings.GetPolicyDirectory("groups.txt", true)))
                        {
                            string s;
                            while ((s = stream.ReadLine()) != null)
                            {
                                var m = kgr.Match(s);
                                if (m.Success)
                                {
                                    // A repeated key keeps the description from the later line.
                                    knownGroups[m.Groups[1].Value] = m.Groups[2].Value;
                                }
                            }
                        }
                        // Published only once filled, so other threads never see a part of it.
                        _knownGroups = knownGroups;
                    }
                }
            }

            // The regex is not anchored, so text around the record is ignored. Each field is a run
            // of non-whitespace, so a value containing spaces cannot be read whole.
            var match = _rx.Match(str);
            if (match.Success)
            {
                // Enum.Parse and the numeric Parse calls throw on an unknown type name or a
                // non-numeric field, so only a line that fails to match reaches the exception
                // below.
                PolicyGroup g = new PolicyGroup
                {
                    Name = new PolicyGroupName
                    {
                        Id = match.Groups[1].Value,
                        Path = match.Groups[2].Value,
                        Name = match.Groups[3].Value
                    },
                    Type = System.Enum.Parse<RuleSetType>(match.Groups[4].Value),
                    Timestamp = ulong.Parse(match.Groups[5].Value),
                    RulesCount = int.Parse(match.Groups[6].Value),
                    ActiveRulesCount = int.Parse(match.Groups[7].Value),
                };

                // A group is enabled unless the set holds a name equal on id, path and name. A
                // null collection throws here.
                g.IsEnabled = !disabledGroups.Contains(g.Name);
                // Descriptions are keyed by the Name part alone. A name missing from groups.txt
                // leaves Description null.
                _knownGroups.TryGetValue(g.Name.Name, out g.Description);
                return g;
            }

            throw new System.Exception("invalid format in groups");
        }

        private static readonly Regex _rx = new Regex(@"id:([^\s]+)\spath:([^\s]+)\sname:([^\s]+)\stype:([^\s]+)\stimestamp:([^\s]+)\scount:([^\s]+)\sactive:([^\s]+)", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Because the field is volatile, a thread that reads it outside the lock sees the
        /// dictionary only after it has been fully built and assigned.
        /// </summary>
        private static volatile Dictionary<string, string> _knownGroups = null;
        /// <summary>
        /// Guards the one-time load of the known-group descriptions.
        /// </summary>
        private static object _knownGroupsLock = new object();
    }

    public struct ChangedPolicyRule {
        public ulong Sid;
        public string Action;
        public bool? IsEnabled;

        public override string ToString() {
            // Example: Sid 5, Action "drop" and IsEnabled false give "5:drop;disabled". A null
            // flag adds no suffix.
            return string.Format("{0}:{1}{2}",
              this.Sid, 
              this.Action, 
              this.IsEnabled.HasValue ? (this.IsEnabled.GetValueOrDefault(true) ? ";enabled" : ";disabled") : "");
        }

        /// <summary>
        /// The regex is not anchored, so the first digits-colon run anywhere in the text is used. A
        /// sid too large for ulong makes the method return false.
        /// </summary>
        public static bool TryParse(string value, out ChangedPolicyRule changed) {
            changed = new ChangedPolicyRule();

            var m = _regex.Match(value);
            if (m.Success) {
                if (!ulong.TryParse(m.Groups[1].Value, out changed.Sid))
                    return false;
                changed.Action = m.Groups[2].Value;
                // Any text without ";disabled", including ";enabled" or no suffix at all, reads
                // back as true. A null flag written by ToString therefore comes back as true.
                changed.IsEnabled = (m.Groups[3].Value != "disabled");
                return true;
            }

            return false;
        }

        private static readonly Regex _regex = new Regex(@"(\d+):([^;]*)(?:;(disabled))?", RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
