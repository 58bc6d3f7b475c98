// Stand-in for the framework's general helpers: collections, deep copy, logging to the console and
// embedded resources.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Fensanix.Foundation.Collections
{
    public class PmxDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    /// <summary>
    /// A collection that disposes its items when it is disposed.
    /// </summary>
    public class CollectionWithDispose<T> : Collection<T>, IDisposable where T : IDisposable
    {
        public void Dispose()
        {
            foreach (T item in this)
            {
                item?.Dispose();
            }
        }
    }
}

namespace Fensanix.Foundation.Utilities
{
    public static class RuntimeHelper
    {
        /// <summary>
        /// Copies an object with all of its public properties.
        /// </summary>
        public static T DeepCopy<T>(T source)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source));
        }
    }
}

namespace Fensanix.Foundation.Diagnostics
{
    public interface ILog
    {
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Error(object message, Exception exception);
    }

    /// <summary>
    /// Loggers write to the console once SetConsoleAppender has set the lowest level that reaches it.
    /// </summary>
    public static class LogProvider
    {
        private static readonly string[] s_levels = { "DEBUG", "INFO", "WARN", "ERROR", "OFF" };
        private static int s_consoleLevel = Array.IndexOf(s_levels, "OFF");

        public static void SetConsoleAppender(string level)
        {
            s_consoleLevel = Array.IndexOf(s_levels, level.ToUpperInvariant());
        }

        public static ILog GetLogger(Type type)
        {
            return new ConsoleLog(type.Name);
        }

        private sealed class ConsoleLog : ILog
        {
            private readonly string m_name;

            public ConsoleLog(string name)
            {
                m_name = name;
            }

            public void Info(object message) => Write("INFO", message, null);

            public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args), null);

            public void Error(object message, Exception exception) => Write("ERROR", message, exception);

            private void Write(string level, object message, Exception exception)
            {
                if (Array.IndexOf(s_levels, level) >= s_consoleLevel)
                {
                    Console.WriteLine("{0:HH:mm:ss} {1} {2} - {3}{4}", DateTime.Now, level, m_name, message, exception == null ? "" : Environment.NewLine + exception);
                }
            }
        }
    }
}

namespace Fensanix.Foundation.Resources
{
    public static class ResourceHelper
    {
        public static string ReadResourceContentAsString(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName) ?? throw new FileNotFoundException("No embedded resource " + resourceName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
