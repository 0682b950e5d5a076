// Stand-in for ScriptEngineLib, the host's script engine (a COM library, not available here).
// It runs JavaScript through Jint and has only the members ScriptThread calls. ScriptThread
// creates it with `new ScriptEngineLib.ScriptEngineClass()` instead of activating it by ProgID.
using System;
using Jint;
using Jint.Runtime;

namespace ScriptEngineLib
{
    /// <summary>The engine: makes scopes, in which scripts are compiled and run.</summary>
    public interface ScriptEngine
    {
        Scope CreateBuiltinGlobalScope();

        Scope CreateScope(string name, Scope parent);
    }

    public class ScriptEngineClass : ScriptEngine
    {
        /// <summary>A scope that holds only JavaScript's standard built-in objects.</summary>
        public Scope CreateBuiltinGlobalScope()
        {
            return new Scope("");
        }

        /// <summary>
        /// A named child scope. Every scope has its own Jint engine, which already holds the
        /// standard built-ins, so the child takes nothing else from its parent.
        /// </summary>
        public Scope CreateScope(string name, Scope parent)
        {
            return new Scope(name);
        }
    }

    /// <summary>
    /// A variable environment: variables set with SetValue and those a script declares at its top
    /// level stay in the scope from one run to the next.
    /// </summary>
    public class Scope : IDisposable
    {
        private readonly string _name;
        private Engine _engine = new Engine();

        internal Scope(string name)
        {
            _name = name;
        }

        internal Engine Engine
        {
            get
            {
                if (_engine == null)
                {
                    throw new ObjectDisposedException("Scope " + _name);
                }
                return _engine;
            }
        }

        public void SetValue(string name, object value)
        {
            Engine.SetValue(name, value);
        }

        /// <summary>
        /// Evaluates a JavaScript expression in the scope and returns its value as text. When the
        /// expression fails (e.g. plain text that is not JavaScript), the text itself is returned,
        /// unless throwOnError is set.
        /// </summary>
        public string EvalueteValue(string expression, bool throwOnError)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return expression;
            }

            try
            {
                return TypeConverter.ToString(Engine.Evaluate(expression));
            }
            catch (Exception) when (!throwOnError)
            {
                return expression;
            }
        }

        /// <summary>Compiles the text; a syntax error leaves the script invalid, with its error set.</summary>
        public Script CreateCompiledScript(string text)
        {
            return new Script(this, text);
        }

        public void Dispose()
        {
            _engine?.Dispose();
            _engine = null;
        }
    }

    /// <summary>
    /// A compiled script. Each run sets Result to the script's completion value as text, or sets
    /// ErrorCode and ErrorText when it fails.
    /// </summary>
    public class Script
    {
        /// <summary>ErrorCode of a script that did not compile.</summary>
        private const int SyntaxError = 1;

        /// <summary>ErrorCode of a run that threw.</summary>
        private const int RuntimeError = 2;

        private readonly Scope _scope;
        private readonly Prepared<Acornima.Ast.Script> _program;

        internal Script(Scope scope, string text)
        {
            _scope = scope;
            try
            {
                _program = Engine.PrepareScript(text ?? "");
                IsValid = true;
            }
            catch (Exception ex)
            {
                ErrorCode = SyntaxError;
                ErrorText = ex.Message;
            }
        }

        public bool IsValid { get; }

        public string Result { get; private set; }

        public int ErrorCode { get; private set; }

        public string ErrorText { get; private set; }

        /// <summary>Runs the script once in its scope.</summary>
        public void Execute()
        {
            if (!IsValid)
            {
                return;
            }

            try
            {
                Result = TypeConverter.ToString(_scope.Engine.Evaluate(_program));
                ErrorCode = 0;
                ErrorText = "";
            }
            catch (Exception ex)
            {
                Result = null;
                ErrorCode = RuntimeError;
                ErrorText = ex.Message;
            }
        }

        /// <summary>Runs the script again; the same as Execute.</summary>
        public void Run()
        {
            Execute();
        }
    }
}
