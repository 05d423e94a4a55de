// IronPython 1.x hosting API shim handing on to IronPython 3.4.2: only the members Ralvovel calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace IronPython.Hosting
{
    public class EngineOptions
    {
        public bool ShowClrExceptions { get; set; }
        public bool ClrDebuggingEnabled { get; set; }
        public bool ExceptionDetail { get; set; }
    }

    // One engine and one scope for the engine's life.
    public class PythonEngine : IDisposable
    {
        private readonly ScriptEngine engine;
        private readonly ScriptScope scope;

        public PythonEngine(EngineOptions options)
        {
            engine = Python.CreateEngine(new Dictionary<string, object>
            {
                ["ShowClrExceptions"] = options.ShowClrExceptions,
                ["Debug"] = options.ClrDebuggingEnabled,
                ["ExceptionDetail"] = options.ExceptionDetail,
            });
            scope = engine.CreateScope();
        }

        public static string VersionString => typeof(Python).Assembly.GetName().Version.ToString(3);

        public void LoadAssembly(Assembly assembly) => engine.Runtime.LoadAssembly(assembly);

        // `import name` into the scope; the clr module comes back as the 1.x ClrModule.
        public object Import(string name)
        {
            engine.Execute("import " + name, scope);
            object module = scope.GetVariable<object>(name);
            return name == "clr" ? new Modules.ClrModule(engine.Operations, module) : module;
        }

        public void SetStandardOutput(Stream stream) => engine.Runtime.IO.SetOutput(stream, new UTF8Encoding(false));

        public void ExecuteFile(string path) => Captured(() => engine.ExecuteFile(path, scope));

        // Not captured: the output goes where SetStandardOutput last sent it.
        public void Execute(string code) => engine.Execute(code, scope);

        // Interactive input: an expression's value is printed to the output.
        public void ExecuteToConsole(string code) =>
            Captured(() => engine.CreateScriptSourceFromString(code, SourceCodeKind.InteractiveCode).Execute(scope));

        // sys.stdout buffers until a newline: flush it so the caller's stream holds everything.
        private void Captured(Action run)
        {
            try
            {
                run();
            }
            finally
            {
                var stdout = engine.GetSysModule().GetVariable<object>("stdout");
                engine.Operations.Invoke(engine.Operations.GetMember<object>(stdout, "flush"));
            }
        }

        public string FormatException(Exception e) => engine.GetService<ExceptionOperations>().FormatException(e);

        public void Dispose() => engine.Runtime.Shutdown();
    }
}

namespace IronPython.Modules
{
    public class ClrModule
    {
        private readonly ObjectOperations operations;
        private readonly object module;

        internal ClrModule(ObjectOperations operations, object module)
        {
            this.operations = operations;
            this.module = module;
        }

        public void AddReferenceByPartialName(string name) => operations.InvokeMember(module, "AddReferenceByPartialName", name);
    }
}
