// Stand-in for the tracing library (Obrotro.Diagnostics): each trace call writes one line to
// standard error with the time, the module's name, the level and the formatted message.
using System;

namespace Obrotro.Diagnostics
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = new Guid(guid);
        }

        public string Name { get; }

        public Guid Guid { get; }
    }

    /// <summary>The base of a module's declaration class, which carries TracingModuleAttribute.</summary>
    public class TraceModule
    {
    }

    public class Trace
    {
        private readonly string moduleName;

        public Trace(Type module)
        {
            var attribute = (TracingModuleAttribute)Attribute.GetCustomAttribute(module, typeof(TracingModuleAttribute));
            moduleName = attribute?.Name ?? module.Name;
        }

        public void TraceMsg(string format, params object[] args) => Write("MSG", format, args);

        public void TraceMsg5(string format, params object[] args) => Write("MSG5", format, args);

        public void TraceMsg9(string format, params object[] args) => Write("MSG9", format, args);

        public void TraceErr(string format, params object[] args) => Write("ERR", format, args);

        public void TraceEntryExit(string format, params object[] args) => Write("ENTRYEXIT", format, args);

        public void TraceEntryExit9(string format, params object[] args) => Write("ENTRYEXIT9", format, args);

        public void AOLogCriticalError(string format, params object[] args) => Write("CRITICAL", format, args);

        private void Write(string level, string format, object[] args)
        {
            // A message with no arguments is written as it is, so braces in it need no escaping.
            string message = args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}", DateTime.Now, moduleName, level, message);
        }
    }
}
