// Stand-in for WMI (System.Management.Instrumentation): the provider attributes, the registration
// of provider classes, the installer that writes their schema into a repository folder, and the
// side that WMI gives a client (WmiClient): list, bind, read and invoke registered classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace System.Management.Instrumentation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Singleton { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ManagementKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ManagementProbeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ManagementTaskAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ManagementBindAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ManagementEnumeratorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class InstrumentationManager
    {
        private static readonly Dictionary<string, Type> registered = new Dictionary<string, Type>();

        /// <summary>
        /// Unlike the real InstrumentationManager, which registers the provider with the WMI
        /// service, this stub only records the type in a dictionary keyed by class name, where a
        /// second registration under the same name replaces the first.
        /// </summary>
        public static void RegisterType(Type managementType)
        {
            string name = WmiClass.NameOf(managementType);
            lock (registered)
                registered[name] = managementType;
        }

        public static void UnregisterType(Type managementType)
        {
            string name = WmiClass.NameOf(managementType);
            lock (registered)
                registered.Remove(name);
        }

        internal static Type Find(string className)
        {
            lock (registered)
            {
                Type type;
                if (!registered.TryGetValue(className, out type))
                    throw new ArgumentException($"WMI class {className} not found");
                return type;
            }
        }
    }

    /// <summary>Installs the WMI schema of each management class in the installer's assembly.</summary>
    public class DefaultManagementInstaller : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            string repository = Repository();
            Directory.CreateDirectory(repository);
            foreach (Type type in EntityTypes())
                File.WriteAllText(Path.Combine(repository, WmiClass.NameOf(type) + ".mof"), WmiClass.Schema(type));
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            string repository = Repository();
            foreach (Type type in EntityTypes())
                File.Delete(Path.Combine(repository, WmiClass.NameOf(type) + ".mof"));
        }

        private IEnumerable<Type> EntityTypes() =>
            GetType().Assembly.GetTypes().Where(t => t.IsDefined(typeof(ManagementEntityAttribute), false));

        /// <summary>
        /// Unlike the real installer, which registers the schema in the WMI repository, this stub
        /// writes one .mof text file per class into the folder named by WMI_REPOSITORY, and throws
        /// when that variable is not set.
        /// </summary>
        private static string Repository() =>
            Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? throw new InvalidOperationException("WMI_REPOSITORY is not set");
    }

    /// <summary>What the provider attributes say of one class.</summary>
    internal static class WmiClass
    {
        internal const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        internal static ManagementEntityAttribute Entity(Type type) =>
            (ManagementEntityAttribute)Attribute.GetCustomAttribute(type, typeof(ManagementEntityAttribute))
            ?? throw new ArgumentException($"{type.FullName} is not a management entity");

        internal static string NameOf(Type type) => Entity(type).Name ?? type.Name;

        internal static IEnumerable<PropertyInfo> Properties(Type type, Type attribute) =>
            type.GetProperties(All).Where(p => p.IsDefined(attribute, false));

        internal static IEnumerable<MethodInfo> Methods(Type type, Type attribute) =>
            type.GetMethods(All).Where(m => m.IsDefined(attribute, false));

        internal static string Schema(Type type)
        {
            var schema = new StringBuilder();
            schema.AppendLine(Entity(type).Singleton ? "[singleton]" : "[dynamic]");
            schema.AppendLine($"class {NameOf(type)}").AppendLine("{");
            foreach (PropertyInfo key in Properties(type, typeof(ManagementKeyAttribute)))
                schema.AppendLine($"    [key] {key.PropertyType.Name} {key.Name};");
            foreach (PropertyInfo probe in Properties(type, typeof(ManagementProbeAttribute)))
                schema.AppendLine($"    [read] {probe.PropertyType.Name} {probe.Name};");
            foreach (MethodInfo task in Methods(type, typeof(ManagementTaskAttribute)))
            {
                string parameters = string.Join(", ", task.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));
                schema.AppendLine($"    [{(task.IsStatic ? "static, " : "")}implemented] {task.ReturnType.Name} {task.Name}({parameters});");
            }
            return schema.AppendLine("};").ToString();
        }
    }

    /// <summary>The client's side of WMI, over the classes that are registered now.</summary>
    public static class WmiClient
    {
        /// <summary>The keys and probes of each instance of a class.</summary>
        public static IList<IDictionary<string, object>> Query(string className)
        {
            Type type = InstrumentationManager.Find(className);
            IEnumerable instances = WmiClass.Entity(type).Singleton
                ? new[] { Bind(type, null) }
                : (IEnumerable)Call(WmiClass.Methods(type, typeof(ManagementEnumeratorAttribute)).First(), null, new object[0]);
            return instances.Cast<object>().Select(Read).ToList();
        }

        /// <summary>The instance with these keys, the singleton, or null when there is none.</summary>
        public static object Bind(string className, IDictionary<string, string> keys) =>
            Bind(InstrumentationManager.Find(className), keys);

        /// <summary>Reads an instance's keys and probes, in the order the class declares them.</summary>
        public static IDictionary<string, object> Read(object instance)
        {
            var values = new Dictionary<string, object>();
            foreach (Type attribute in new[] { typeof(ManagementKeyAttribute), typeof(ManagementProbeAttribute) })
                foreach (PropertyInfo property in WmiClass.Properties(instance.GetType(), attribute))
                    values[property.Name] = Call(property.GetGetMethod(true), instance, new object[0]);
            return values;
        }

        /// <summary>Invokes a task: a static one on the class, else on the instance bound by its keys.</summary>
        public static object Invoke(string className, IDictionary<string, string> keys, string task, params string[] args)
        {
            Type type = InstrumentationManager.Find(className);
            MethodInfo method = WmiClass.Methods(type, typeof(ManagementTaskAttribute)).FirstOrDefault(m => m.Name == task)
                ?? throw new ArgumentException($"{className} has no task {task}");
            object target = method.IsStatic ? null : Bind(type, keys) ?? throw new ArgumentException($"{className} has no such instance");
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != args.Length)
                throw new ArgumentException($"{task} takes {parameters.Length} arguments");
            return Call(method, target, parameters.Select((p, i) => Convert(args[i], p.ParameterType)).ToArray());
        }

        private static object Bind(Type type, IDictionary<string, string> keys)
        {
            if (WmiClass.Entity(type).Singleton)
                return Activator.CreateInstance(type, true);

            MethodInfo bind = WmiClass.Methods(type, typeof(ManagementBindAttribute)).First();
            object[] args = bind.GetParameters().Select(p =>
            {
                string name = ((ManagementNameAttribute)Attribute.GetCustomAttribute(p, typeof(ManagementNameAttribute)))?.Name ?? p.Name;
                string value;
                if (keys == null || !keys.TryGetValue(name, out value))
                    throw new ArgumentException($"key {name} is missing");
                return Convert(value, p.ParameterType);
            }).ToArray();
            return Call(bind, null, args);
        }

        private static object Convert(string value, Type type) =>
            System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

        private static object Call(MethodBase method, object target, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
