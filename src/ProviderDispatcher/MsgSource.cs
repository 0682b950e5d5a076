/*
 * Holds one message source's settings, read from a configuration item, together with flags for its
 * execution at run time. The constructor copies the item's properties into typed fields and sets
 * the run-time flags to their starting values. IsDeleted reports when LastConfigRead has grown
 * older than a scaled interval. IsInSync compares the configuration-derived values with another
 * instance to detect a change. The run-time fields IsExecuting, Aborting, ThreadID and
 * LastConfigRead are not part of that comparison.
 */
using System;
using Alarm;
using CfgManagerLib;

namespace ProviderDispatcher
{
    public class MsgSource
    {
        /// <summary>
        /// The fields from dataId through intervall come from the configuration item and are the
        /// ones IsInSync compares. The fields after intervall hold run-time state.
        /// </summary>
        private string dataId;

        private string name;

        private string description;

        private string text;

        private string script;

        private string prepareScript;

        private string target;

        private bool active;

        private bool onChange;

        private bool sendOK;

        private int prio;

        private double intervall;

        private bool isExecuting;

        private bool aborting;

        private int threadId;

        /// <summary>
        /// The constructor sets this to DateTime.MinValue and nothing in this class moves it
        /// forward. IsDeleted measures the age of the last configuration read from this value.
        /// </summary>
        private DateTime lastConfigRead;

        public string DataID
        {
            set
            {
                dataId = value;
            }
            get
            {
                return dataId;
            }
        }

        public string Name
        {
            set
            {
                name = value;
            }
            get
            {
                return name;
            }
        }

        public string Description
        {
            set
            {
                description = value;
            }
            get
            {
                return description;
            }
        }

        public string Text
        {
            set
            {
                text = value;
            }
            get
            {
                return text;
            }
        }

        public string Script
        {
            set
            {
                script = value;
            }
            get
            {
                return script;
            }
        }

        public string PrepareScript
        {
            set
            {
                prepareScript = value;
            }
            get
            {
                return prepareScript;
            }
        }

        public string Target
        {
            set
            {
                target = value;
            }
            get
            {
                return target;
            }
        }

        public bool Active
        {
            set
            {
                active = value;
            }
            get
            {
                return active;
            }
        }

        public bool OnChange
        {
            set
            {
                onChange = value;
            }
            get
            {
                return onChange;
            }
        }

        public bool SendOK
        {
            set
            {
                sendOK = value;
            }
            get
            {
                return sendOK;
            }
        }

        public int Prio
        {
            set
            {
                prio = value;
            }
            get
            {
                return prio;
            }
        }

        public double Intervall
        {
            set
            {
                intervall = value;
            }
            get
            {
                return intervall;
            }
        }

        public bool IsExecuting
        {
            set
            {
                isExecuting = value;
            }
            get
            {
                return isExecuting;
            }
        }

        public bool Aborting
        {
            set
            {
                aborting = value;
            }
            get
            {
                return aborting;
            }
        }

        public int ThreadID
        {
            set
            {
                threadId = value;
            }
            get
            {
                return threadId;
            }
        }

        public DateTime LastConfigRead
        {
            set
            {
                lastConfigRead = value;
            }
            get
            {
                return lastConfigRead;
            }
        }

        /// <summary>
        /// Fills every field from the item's value, its ID and its named properties, and resets the
        /// run-time flags to their starting state.
        /// </summary>
        public MsgSource(ConfigurationItem item)
        {
            // A null item leaves every field at its default: null strings, false flags, zero
            // numbers and DateTime.MinValue.
            if (item == null)
                return;
            DataID = item.GetID();

            Script = item.Properties[StringTable.bai(6983)].Value;
            Text = item.Properties[StringTable.bai(6976)].Value;
            Name = item.Value;
            Description = item.Properties[StringTable.bai(6945)].Value;
            // string.Equals on two strings is ordinal, case-sensitive and accepts null. Each of
            // these flags is therefore true only for an exact match with the looked-up string, and
            // any other value, including null, gives false.
            Active = string.Equals(item.Properties[StringTable.bai(6969)].Value, StringTable.bai(6372));
            OnChange = string.Equals(item.Properties[StringTable.bai(6387)].Value, StringTable.bai(6372));
            SendOK = string.Equals(item.Properties[StringTable.bai(6346)].Value, StringTable.bai(6372));
            PrepareScript = item.Properties[StringTable.bai(6354)].Value;
            IsExecuting = false;
            // Convert.ToInt32 returns 0 for a null string and throws FormatException for text that
            // is not an integer.
            Prio = Convert.ToInt32(item.Properties[StringTable.bai(6335)].Value);
            // One character is replaced by another and the text is trimmed, then parsed with the
            // invariant culture, so the result does not depend on the machine's culture settings.
            // A null property value throws at Replace, before parsing.
            Intervall = double.Parse(item.Properties[StringTable.bai(6322)].Value.Replace((char)ArrayLookup.GetInt(105), (char)ArrayLookup.GetInt(35)).Trim(), System.Globalization.CultureInfo.InvariantCulture);
            ThreadID = ArrayLookup.GetInt(9);
            LastConfigRead = DateTime.MinValue;
            Target = item.Properties[StringTable.bai(6211)].Value;
            Aborting = false;
        }

        /// <summary>
        /// Returns true when more seconds have passed since LastConfigRead than cfgIntervall scaled
        /// by a factor from ArrayLookup. In that case it also writes a log line with the name and
        /// the elapsed seconds.
        /// </summary>
        public bool IsDeleted(double cfgIntervall)
        {
            // A LastConfigRead equal to or later than now gives false, so a zero or negative span
            // is never tested.
            if (!(DateTime.Now > LastConfigRead))
                return false;

            TimeSpan timeSpan = DateTime.Now - LastConfigRead;
            // Example: with cfgIntervall 30 and 100 seconds elapsed, the result is true only if
            // 100 is greater than 30 times the factor.
            if (timeSpan.TotalSeconds > cfgIntervall * ArrayLookup.GetDouble(7))
            {
                Global.WriteLog(string.Concat(new string[]
                {
                    StringTable.bai(6555),
                    Name,
                    StringTable.bai(6544),
                    timeSpan.TotalSeconds.ToString(),
                    StringTable.bai(6509)
                }));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false at the first differing configuration value. Because the run-time fields
        /// are not compared, two instances in different execution states can still count as in
        /// sync.
        /// </summary>
        public bool IsInSync(MsgSource msg)
        {
            // The comparison mode is read from ArrayLookup and cast, and the same mode applies to
            // all seven string fields.
            StringComparison comparison = (StringComparison)ArrayLookup.GetInt(6);
            if (!string.Equals(DataID, msg.DataID, comparison) || !string.Equals(Name, msg.Name, comparison)
                || !string.Equals(Description, msg.Description, comparison) || !string.Equals(Text, msg.Text, comparison)
                || !string.Equals(Script, msg.Script, comparison) || !string.Equals(Target, msg.Target, comparison)
                || !string.Equals(PrepareScript, msg.PrepareScript, comparison))
            {
                return false;
            }

            if (!Active.Equals(msg.Active))
                return false;
            if (!OnChange.Equals(msg.OnChange))
                return false;
            if (!SendOK.Equals(msg.SendOK))
                return false;

            if (!Prio.Equals(msg.Prio))
                return false;

            // double.Equals needs an exact match, so values that differ by any amount count as a
            // change. Two NaN values count as equal.
            if (!Intervall.Equals(msg.Intervall))
                return false;

            return true;
        }
    }
}
