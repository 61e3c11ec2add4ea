/*
 * Stand-in for Windows Installer's session (Microsoft.Deployment.WindowsInstaller): only the
 * members the custom actions call. Properties live in memory, the log goes to standard output.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
        SkipRemainingActions
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// An unset property reads as an empty string; a null or empty name throws.
        /// </summary>
        public string this[string property]
        {
            get
            {
                CheckName(property);
                return properties.TryGetValue(property, out string value) ? value : string.Empty;
            }
            set
            {
                CheckName(property);
                properties[property] = value ?? string.Empty;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> Properties
        {
            get { return properties; }
        }

        public int Language
        {
            get { return int.Parse(this["ProductLanguage"]); }
        }

        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        private static void CheckName(string property)
        {
            if (string.IsNullOrEmpty(property))
            {
                throw new ArgumentNullException(nameof(property));
            }
        }
    }

    /// <summary>
    /// The raw key=value;key=value text of an action's CustomActionData.
    /// </summary>
    public class CustomActionData
    {
        private readonly string data;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public CustomActionData(string data)
        {
            this.data = data ?? string.Empty;
            foreach (string entry in this.data.Split(';'))
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                if (pair[0].Length > 0)
                {
                    values[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a key the data does not hold.
        /// </summary>
        public string this[string key]
        {
            get { return values[key]; }
        }

        public override string ToString()
        {
            return data;
        }
    }
}
