/*
 * Parses an action's CustomActionData string into a key-value dictionary once, at construction,
 * and serves every lookup from it. Entries are separated by semicolons and split at their first
 * equals sign, and array values are further split on pipes. SetValue lets callers add defaults to
 * this in-memory copy without touching the session.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;

namespace CustomActionManaged
{
    // This will take a value like the following and convert it into a dictionary object:
    // TeardownProperty=EOSINSTALLDIR=leave data around this time;EADELETEINSTALLLOG=leave data around for debug purposes this time;MANUALINSTALL=0
    internal class CustomDataHelper
    {
        private readonly Dictionary<string, string> CustomData;

        public CustomDataHelper(Session session)
        {
            // A null session or missing CustomActionData throws; an empty string yields an empty
            // dictionary.
            CustomData = new Dictionary<string, string>();
            if (session == null || session.CustomActionData == null)
            {
                throw new Exception("Provided session object does not contain CustomActionData.");
            }
            var rawCustomData = session.CustomActionData.ToString();
            if (!string.IsNullOrEmpty(rawCustomData))
            {
                var parts = new List<string>();
                // Semicolons always separate entries, so a value can't contain one; blank or
                // whitespace-only segments are dropped after trimming.
                foreach (var part in rawCustomData.Split(';'))
                {
                    var trimmedPart = part.Trim();
                    if (!string.IsNullOrEmpty(trimmedPart))
                    {
                        parts.Add(trimmedPart);
                    }
                }

                // key=value
                foreach (var part in parts)
                {
                    // Only the first equals sign splits, which lets a value keep its own "="
                    // signs; an entry with no "=" gets a null value.
                    var splits = part.Split("=".ToCharArray(), 2);
                    var key = splits[0];
                    var value = splits.Length > 1 ? splits[1] : null;
                    // A repeated key throws instead of letting a later entry win.
                    if (CustomData.ContainsKey(key))
                    {
                        throw new Exception(string.Format("Multiple key {0} detected in CustomActionData.", key));
                    }
                    CustomData.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers may call SetValue while looping over it.
        /// </summary>
        public string[] Keys { get { return new List<string>(CustomData.Keys).ToArray(); } }

        public bool Contains(string Key)
        {
            // True also for keys whose value is null.
            return TryGetValue(Key, out string val);
        }

        public string GetValue(string Key)
        {
            if (!TryGetValue(Key, out string val))
            {
                // Absent keys throw; a key present without "=" returns null.
                throw new Exception(string.Format("CustomActionData does not contain requested key {0}.", Key));
            }
            return val;
        }

        public string[] GetArrayValue(string Key)
        {

            if (!TryGetArrayValue(Key, out string[] val))
            {
                throw new Exception(string.Format("CustomActionData does not contain requested key {0}.", Key));
            }
            return val;
        }

        public bool TryGetValue(string Key, out string Value)
        {
            return CustomData.TryGetValue(Key, out Value);
        }

        // Splits the value specified by the provided key as a pipe-delimited collection of values.
        public bool TryGetArrayValue(string Key, out string[] Values)
        {
            if (!TryGetValue(Key, out string val))
            {
                Values = null;
                return false;
            }

            // "A|B" gives ["A","B"]; a null or empty value gives an empty array, not one empty
            // entry.
            Values = string.IsNullOrEmpty(val) ? new string[0] : val.Split('|');
            return true;
        }

        public void SetValue(string Key, string Value)
        {
            // Adds or overwrites; only the parsed copy changes.
            if (!CustomData.ContainsKey(Key))
            {
                CustomData.Add(Key, Value);
            }
            else
            {
                CustomData[Key] = Value;
            }
        }


    }
}
