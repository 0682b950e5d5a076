using System;
using CfgManagerLib;

namespace ProviderDispatcher
{
    /// <summary>
    /// Settings and run state of one message source. A source built from a null configuration item
    /// keeps every field at its default, with null strings and zero numbers.
    /// </summary>
    public class MsgSource
    {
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

        public MsgSource(ConfigurationItem item)
        {
            // A null item leaves the object empty instead of throwing, so IsInSync against such a
            // source compares nulls.
            if (item == null)
                return;
            DataID = qk.cit(item);

            Script = pq.chh(qh.cin(qg.cil(item), StringTable.bai(6983)));
            Text = pq.chh(qh.cin(qg.cil(item), StringTable.bai(6976)));
            Name = pq.chh(item);
            Description = pq.chh(qh.cin(qg.cil(item), StringTable.bai(6945)));
            // Active, OnChange and SendOK are each true only when the configured text matches the
            // same fixed string, so a missing or differently spelled value reads as false.
            Active = global::StringComparer.blr(pq.chh(qh.cin(qg.cil(item), StringTable.bai(6969))), StringTable.bai(6372));
            OnChange = global::StringComparer.blr(pq.chh(qh.cin(qg.cil(item), StringTable.bai(6387))), StringTable.bai(6372));
            SendOK = global::StringComparer.blr(pq.chh(qh.cin(qg.cil(item), StringTable.bai(6346))), StringTable.bai(6372));
            PrepareScript = pq.chh(qh.cin(qg.cil(item), StringTable.bai(6354)));
            IsExecuting = false;
            Prio = pv.chr(qh.cin(qg.cil(item), StringTable.bai(6335)));
            // The interval text has one character replaced by another before it is parsed, so the
            // configured value may use either form.
            Intervall = qs.cjj(qr.cjh(pa.cgb(pq.chh(qh.cin(qg.cil(item), StringTable.bai(6322))),
                (char)ArrayLookup.GetInt(105), (char)ArrayLookup.GetInt(35))));
            ThreadID = ArrayLookup.GetInt(9);
            // MinValue marks a source whose configuration has not been read yet. IsDeleted tests
            // this time against the current time before it measures any age.
            LastConfigRead = DateTime.MinValue;
            Target = pq.chh(qh.cin(qg.cil(item), StringTable.bai(6211)));
            Aborting = false;
        }

        /// <summary>
        /// Reports the source as deleted, and logs the age, once the last configuration read is
        /// older than cfgIntervall times a fixed factor. The factor gives slack over one refresh
        /// cycle, so a single late read does not drop the source.
        /// </summary>
        public bool IsDeleted(double cfgIntervall)
        {
            // When the current time and LastConfigRead fail this test, the source is never
            // reported deleted, whatever cfgIntervall is.
            if (!qt.cjl(InstanceHolder107.bfz(), LastConfigRead))
                return false;

            TimeSpan timeSpan = cl.bht(InstanceHolder107.bfz(), LastConfigRead);
            if (qu.cjn(ref timeSpan) > cfgIntervall * ArrayLookup.GetDouble(7))
            {
                // The age is read again into a local because it is passed by reference to format
                // it for the log line.
                double num = qu.cjn(ref timeSpan);
                Logger2.akb(hm.brp(new string[]
                {
                    StringTable.bai(6555),
                    Name,
                    StringTable.bai(6544),
                    cd.bhd(ref num),
                    StringTable.bai(6509)
                }));
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when every configured field matches msg, so the caller can tell whether a
        /// source must be rebuilt. Run state (IsExecuting, Aborting, ThreadID, LastConfigRead) is
        /// left out on purpose, so a running source still counts as in sync. msg must not be null.
        /// </summary>
        public bool IsInSync(MsgSource msg)
        {
            // All strings use one comparison mode, so a change here changes what counts as a
            // configuration change.
            StringComparison comparison = (StringComparison)ArrayLookup.GetInt(6);
            if (!qv.cjp(DataID, msg.DataID, comparison) || !qv.cjp(Name, msg.Name, comparison)
                || !qv.cjp(Description, msg.Description, comparison) || !qv.cjp(Text, msg.Text, comparison)
                || !qv.cjp(Script, msg.Script, comparison) || !qv.cjp(Target, msg.Target, comparison)
                || !qv.cjp(PrepareScript, msg.PrepareScript, comparison))
            {
                return false;
            }

            // Each value is copied to a local because the compare helpers take their first
            // argument by reference.
            bool flag = Active;
            if (!qw.cjr(ref flag, msg.Active))
                return false;
            flag = OnChange;
            if (!qw.cjr(ref flag, msg.OnChange))
                return false;
            flag = SendOK;
            if (!qw.cjr(ref flag, msg.SendOK))
                return false;

            int prioValue = Prio;
            if (!qx.cjt(ref prioValue, msg.Prio))
                return false;

            double intervallValue = Intervall;
            if (!qy.cjv(ref intervallValue, msg.Intervall))
                return false;

            return true;
        }
    }
}
