/*
 * Polls one message source by running its script on a dedicated thread at a fixed interval, and
 * sends a message when the result calls for it. The constructor compiles the script into its own
 * engine and scope and starts the thread at once. Each pass of Run executes the script under
 * _scriptLockObject, compares the result with the previous pass in evaluateResult, and on a
 * trigger hands an XML request to TcpSend. ApplyCommand swaps the source and script under the same
 * lock. Stop only raises a flag that the loop checks after its sleep.
 */
namespace ProviderDispatcher
{
    using global::Alarm;
    using global::Helper;

    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    public class ScriptThread
    {
        #region Fields

        private Thread _activeProviderThread = null;

        /// <summary>
        /// The constructor overwrites this before starting the thread, so Run never sleeps for this
        /// initial value.
        /// </summary>
        private int _interval = ArrayLookup.GetInt(25);

        private ScriptEngineLib.ScriptEngine _scriptEngine = null;
        private ScriptEngineLib.Scope _parentScope = null;
        private ScriptEngineLib.Script _script = null;

        /// <summary>
        /// Stays DateTime.MinValue until a pass completes, which execute treats as the first pass;
        /// a pass that throws leaves it unchanged, so the next pass is again treated as the first.
        /// </summary>
        private DateTime _lastModifiedTimestamp;
        /// <summary>
        /// Result of the previous valid pass and the baseline for OnChange comparisons; execute
        /// updates it even when evaluateResult returned early on a script error.
        /// </summary>
        private string _lastTemplate;
        private bool _terminate = false;
        private Exception _exception = null;

        private FileDebug _fileDebugObject = null;

        private MsgSource _msgSource = null;

        private const int _defaultTimeout = 2000;
        /// <summary>
        /// Whether the previous evaluated result matched; evaluateResult sends only when this
        /// changes, so sending is edge-triggered rather than repeated every pass.
        /// </summary>
        private bool _matchResult = false;
        private TcpClient _generalClient = null;
        private object _scriptLockObject;
        private int _pageServerPort;

        #endregion Fields

        #region Constructors

        public ScriptThread(ref FileDebug log, MsgSource msg, int pageServerPort)
        {
            Global.WriteLog(StringTable.Get(6021) + msg.Name);

            // Convert.ToInt32 rounds to the nearest integer with ties to even, so a product of 2.5
            // gives 2 and 3.5 gives 4 milliseconds.
            _interval = Convert.ToInt32(msg.Intervall * ArrayLookup.GetDouble(5));
            _scriptLockObject = new Object();
            _fileDebugObject = log;
            _msgSource = msg;
            // Compiles and executes the script once on the caller's thread; if this throws, the
            // constructor fails before any worker thread is created.
            _script = createScript(msg.Script, out _scriptEngine, out _parentScope);
            _activeProviderThread = new Thread(new ThreadStart(Run));
            _msgSource.ThreadID = _activeProviderThread.ManagedThreadId;
            _pageServerPort = pageServerPort;
            _activeProviderThread.Start();
        }

        #endregion Constructors

        #region Methods

        private void Run()
        {
            while (!_terminate)
            {
                lock (_scriptLockObject)
                {
                    execute(_script);
                }

                if (_exception != null)
                {
                    _terminate = true;
                }

                // Sleeping outside the lock lets ApplyCommand swap the script between passes; a
                // changed _interval is first used by the sleep after the swap.
                Thread.Sleep(_interval);
            }
            quit();
        }

        /// <summary>
        /// Returns at once; the worker finishes its current pass and sleep, up to one interval,
        /// before it leaves the loop and calls quit.
        /// </summary>
        public void Stop()
        {
            Global.WriteLog(StringTable.Get(5969) + _msgSource.Name);
            _terminate = true;
        }

        private void quit()
        {
            try
            {
                if (_parentScope != null)
                {
                    _parentScope.Dispose();
                }

                _activeProviderThread.Interrupt();

                if (!_activeProviderThread.Join(_defaultTimeout))
                {
                    _activeProviderThread.Abort();
                }
            }
            catch (Exception)
            {
                Global.WriteLog(StringTable.Get(5561) + _msgSource.Name);
            }
        }

        /// <summary>
        /// True while the worker thread runs, also while it sleeps between runs.
        /// </summary>
        public bool IsAlive()
        {
            return _activeProviderThread != null && _activeProviderThread.IsAlive;
        }

        private void execute(ScriptEngineLib.Script script)
        {
            try
            {
                if (script.IsValid)
                {
                    script.Run();
                    Global.WriteLog(StringTable.Get(4901) + _msgSource.Name + StringTable.Get(3992) + script.Result);
                    // Stores the result in the shared scope so the Target and Text expressions
                    // evaluated later by triggerScript can use it.
                    _parentScope.SetValue(StringTable.Get(4933), script.Result);

                    // On the first pass nothing is sent and _matchResult becomes true, so in
                    // numeric mode a mismatching second pass sends.
                    if (_lastModifiedTimestamp != DateTime.MinValue)
                    {
                        evaluateResult(script);
                    }
                    else
                    {
                        _matchResult = true;
                    }

                    _lastTemplate = script.Result;
                }
                else
                {
                    // An invalid script adds this two-second wait to the normal interval sleep in
                    // Run.
                    Thread.Sleep(_defaultTimeout);
                }
                _lastModifiedTimestamp = System.DateTime.Now;
            }
            catch (Exception ex)
            {
                Global.WriteLog(_activeProviderThread.ManagedThreadId.ToString() + ex.ToString());
                // A failure, including a non-numeric result in evaluateResult, is logged with the
                // thread id and delays the loop by two more seconds; _lastTemplate is not updated.
                Thread.Sleep(_defaultTimeout);
            }
        }

        private void evaluateResult(ScriptEngineLib.Script script)
        {
            // A nonzero error code only logs; _matchResult keeps its value, so the next good pass
            // is compared with the last good state.
            if (script.ErrorCode != 0)
            {
                Global.WriteLog(formatScriptError(script));
                return;
            }

            // In OnChange mode any textual difference from the previous result sends, and
            // _matchResult is forced true whether or not a message was sent.
            if (_msgSource.OnChange)
            {
                if (!string.Equals(_lastTemplate, script.Result, StringComparison.InvariantCulture))
                {
                    Global.WriteLog(StringTable.Get(3916));
                    Global.WriteLog(string.Format(StringTable.Get(3921), _activeProviderThread.ManagedThreadId, _msgSource.Name, script.Result));
                    triggerScript();
                }
                _matchResult = true;
                return;
            }

            bool match = Convert.ToDouble(script.Result) == ArrayLookup.GetDouble(8);
            // With results mismatch, mismatch, match after the first pass, the first mismatch
            // sends, the second does nothing, and the match sends only when SendOK is set.
            if (!match && _matchResult)
            {
                triggerScript();
            }
            else if (match && !_matchResult && _msgSource.SendOK)
            {
                triggerScript();
            }
            _matchResult = match;
        }

        /// <summary>
        /// Positive codes add a prefixed code part before any error text; a negative code with no
        /// text yields an empty string.
        /// </summary>
        private string formatScriptError(ScriptEngineLib.Script script)
        {
            string content = "";
            if (script.ErrorCode > 0)
            {
                content = content + StringTable.Get(3536) + script.ErrorCode.ToString() + StringTable.Get(3438);
            }

            if (!string.IsNullOrEmpty(script.ErrorText))
            {
                content = content + script.ErrorText;
            }
            return content;
        }

        private void triggerScript()
        {
            Global.WriteLog(StringTable.Get(3435) + _msgSource.Name);
            string target = _parentScope.EvalueteValue(_msgSource.Target, false);
            string text = _parentScope.EvalueteValue(_msgSource.Text, false);

            SendMessage(_msgSource, target, text, _pageServerPort);
        }

        /// <summary>
        /// Each instance gets its own engine and a scope named by a new GUID above the built-in
        /// global scope; the script is executed once here, while the loop later calls Run.
        /// </summary>
        private ScriptEngineLib.Script createScript(string target, out ScriptEngineLib.ScriptEngine s, out ScriptEngineLib.Scope globalScope)
        {
            System.Guid guid = System.Guid.NewGuid();
            _fileDebugObject.WriteLine(StringTable.Get(2981) + guid.ToString());
            s = new ScriptEngineLib.ScriptEngineClass();
            globalScope = s.CreateScope(guid.ToString(), s.CreateBuiltinGlobalScope());
            ScriptEngineLib.Script script = globalScope.CreateCompiledScript(target);
            script.Execute();
            return script;
        }

        /// <summary>
        /// Reuses the existing engine and scope, so values set in that scope by earlier passes stay
        /// visible to the new script.
        /// </summary>
        private ScriptEngineLib.Script recreateScript(string target, ScriptEngineLib.ScriptEngine s, ScriptEngineLib.Scope globalScope)
        {
            ScriptEngineLib.Script script = globalScope.CreateCompiledScript(target);
            script.Execute();
            return script;
        }

        internal void ApplyCommand(MsgSource newer)
        {
            // Takes the same lock as Run, so a pass never sees the new source paired with the old
            // script.
            lock (_scriptLockObject)
            {
                _msgSource = newer;
                _script = recreateScript(newer.Script, _scriptEngine, _parentScope);
                _script.Execute();
                _interval = Convert.ToInt32(newer.Intervall * ArrayLookup.GetDouble(5));
            }
        }

        internal bool IsStopRequested()
        {
            return _terminate;
        }

        public bool SendMessage(MsgSource msgSrc, string target, string messageText, int port)
        {
            // TcpSend handles its own network errors, so true means the request was built and
            // handed over, not that it arrived.
            bool _valueReceived = false;
            try
            {
                System.Guid guid = System.Guid.NewGuid();
                string messageId = guid.ToString(StringTable.Get(822)).ToUpper();
                string dataId = msgSrc.DataID.Replace(StringTable.Get(1275), "").Replace(StringTable.Get(1273), "");

                XDocument doc_container_request = new XDocument(
                    new XElement(StringTable.Get(1271),
                        new XAttribute(StringTable.Get(1231), StringTable.Get(1226)),
                        new XElement(StringTable.Get(1221), StringTable.Get(1246) + msgSrc.Name + messageId),
                        new XElement(StringTable.Get(1243), target),
                        new XElement(StringTable.Get(1236), msgSrc.Prio),
                        new XElement(StringTable.Get(1214), messageText),
                        new XElement(StringTable.Get(1179), dataId)));
                string request = doc_container_request.ToString() + StringTable.Get(831);

                Console.WriteLine(StringTable.Get(2890), dataId);
                Console.WriteLine(StringTable.Get(459), dataId);
                Global.WriteLog(_msgSource.Name + StringTable.Get(503) + dataId);
                TcpSend(request, StringTable.Get(481), Global.Cfg.PageControlPort);
                _valueReceived = true;
            }
            catch (Exception ex)
            {
                Global.WriteException(StringTable.Get(358) + _msgSource.Name, ex);
                _valueReceived = false;
            }
            return _valueReceived;
        }

        public void TcpSend(string message, string host, int port)
        {
            try
            {
                try
                {
                    if (_generalClient == null)
                    {
                        _generalClient = new TcpClient(host, port);
                    }

                    byte[] data = Encoding.GetEncoding(ArrayLookup.GetInt(79)).GetBytes(message + StringTable.Get(313));
                    _generalClient.GetStream().Write(data, 0, data.Length);
                    Thread.Sleep(0);
                }
                catch (Exception ex)
                {
                    Global.WriteLog(StringTable.Get(304));
                    Global.WriteException(StringTable.Get(280), ex);
                    // Dropping the client makes the next call reconnect; the message of the failed
                    // call is not resent.
                    if (_generalClient != null)
                    {
                        _generalClient.Close();
                        _generalClient = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Global.WriteLog(StringTable.Get(304));
                Global.WriteException(StringTable.Get(16078), ex);
            }
        }
        #endregion Methods
    }

}
