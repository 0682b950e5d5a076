/*
 * Keeps running script threads in step with the sources in the configuration. A one-shot timer
 * calls ReadSources, which opens a configuration session, turns each child of the sources folder
 * into a MsgSource, applies it, then stops sources that have dropped out and restarts the timer.
 * Apply starts, updates or stops the ScriptThread for a source. m_Lock serializes reading with
 * Stop, and m_Stopped keeps the timer from being restarted once Stop has run.
 */
using System;
using System.Collections.Generic;
using Alarm;
using CfgManagerLib;
using Helper;

namespace ProviderDispatcher
{
    /// <summary>
    /// Reads the alert sources from the configuration manager every few seconds and keeps one
    /// ScriptThread running for each active source.
    /// </summary>
    class ScriptProvider
    {
        private const double cfgIntervall = 5;
        private const string sourcesPath = "\\ScriptProvider\\Sources";

        private System.Timers.Timer m_Timer;
        private FileDebug m_Log;
        private object m_Lock = new object();
        private bool m_Stopped;
        private Dictionary<string, MsgSource> m_Sources = new Dictionary<string, MsgSource>();
        private Dictionary<string, ScriptThread> m_Threads = new Dictionary<string, ScriptThread>();

        public ScriptProvider()
        {
            m_Log = new FileDebug("Log", "ScriptProvider");
            // 5 times GetDouble(5), 1000.0, gives 5000 ms between reads.
            m_Timer = new System.Timers.Timer(cfgIntervall * ArrayLookup.GetDouble(5));
            // The timer fires once and ReadSources starts it again at the end, so a slow read
            // never overlaps the next one.
            m_Timer.AutoReset = false;
            m_Timer.Elapsed += (sender, e) => ReadSources();
            m_Timer.Start();
        }

        private void ReadSources()
        {
            lock (m_Lock)
            {
                // An Elapsed call may still arrive after Stop; returning before Start keeps the
                // timer off.
                if (m_Stopped)
                    return;
                try
                {
                    SessionManager session = new SessionManager("ScriptProvider");
                    Guid sessionId = Guid.NewGuid();
                    // Items are read only when the session was added; Logout still runs either
                    // way.
                    if (session.Add(sessionId, "ScriptProvider", "", true) > 0)
                    {
                        ConfigurationItems items = (ConfigurationItems)session.GetItem(sessionId, sourcesPath);
                        for (int index = 0; items != null && index < items.Count; index++)
                        {
                            MsgSource source = new MsgSource(items[index]);
                            // Only sources found in this read get a fresh stamp; a source gone
                            // from the configuration keeps its old one, which IsDeleted is given
                            // the interval to judge.
                            source.LastConfigRead = DateTime.Now;
                            Apply(source);
                        }
                    }
                    session.Logout(sessionId);
                }
                catch (Exception ex)
                {
                    Global.WriteException("ScriptProvider", ex);
                }

                // A copy of the values is walked because entries are removed during the loop.
                foreach (MsgSource source in new List<MsgSource>(m_Sources.Values))
                {
                    if (source.IsDeleted(cfgIntervall))
                    {
                        StopThread(source.DataID);
                        m_Sources.Remove(source.DataID);
                    }
                }
                m_Timer.Start();
            }
        }

        private void Apply(MsgSource source)
        {
            MsgSource known;
            m_Sources.TryGetValue(source.DataID, out known);
            // The stored source is replaced first; known keeps the previous one for the IsInSync
            // comparison.
            m_Sources[source.DataID] = source;
            ScriptThread thread;
            m_Threads.TryGetValue(source.DataID, out thread);
            try
            {
                // Inactive stops any thread; an active source without a thread gets a new one; an
                // existing thread is told only when the configuration differs.
                if (!source.Active)
                    StopThread(source.DataID);
                else if (thread == null)
                    m_Threads[source.DataID] = new ScriptThread(ref m_Log, source, Global.Cfg.PageControlPort);
                else if (!known.IsInSync(source))
                    thread.ApplyCommand(source);
            }
            catch (Exception ex)
            {
                Global.WriteException("ScriptProvider " + source.Name, ex);
            }
        }

        private void StopThread(string dataId)
        {
            ScriptThread thread;
            if (m_Threads.TryGetValue(dataId, out thread))
            {
                thread.Stop();
                m_Threads.Remove(dataId);
            }
        }

        public void Stop()
        {
            lock (m_Lock)
            {
                m_Stopped = true;
                m_Timer.Stop();
                // Keys are copied because StopThread removes entries while the loop runs.
                foreach (string dataId in new List<string>(m_Threads.Keys))
                    StopThread(dataId);
            }
        }
    }
}
