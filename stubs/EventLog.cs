// Stand-in for the Windows event log (System.Diagnostics.Eventing.Reader). The logs live in the
// folder named by EVENTLOG_DIR, one folder a log, named as Windows names a log's file ('/' written
// '%4'); each event is one XML file in the Windows event schema. See the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class EventLogQuery
    {
        private readonly string path;
        private readonly string query;

        public EventLogQuery(string path, PathType pathType) : this(path, pathType, null)
        {
        }

        public EventLogQuery(string path, PathType pathType, string query)
        {
            this.path = path;
            this.query = query;
        }

        public bool ReverseDirection { get; set; }

        /// <summary>The log's event files; none when EVENTLOG_DIR or the log's folder is missing.</summary>
        internal string[] Files()
        {
            string root = Environment.GetEnvironmentVariable("EVENTLOG_DIR");
            try
            {
                // A missing EVENTLOG_DIR or log folder gives no files, so the reader reads nothing
                // and the watcher never fires; Windows' reader and watcher throw
                // EventLogNotFoundException for a log that doesn't exist.
                return root == null ? new string[0] : Directory.GetFiles(Path.Combine(root, path.Replace("/", "%4")), "*.xml");
            }
            catch (DirectoryNotFoundException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Any XPath expression is evaluated over the whole record here, and a malformed one throws
        /// XPathException while the reader is built; Windows accepts only a subset of XPath and
        /// reports a bad query as EventLogException.
        /// </summary>
        internal bool Matches(EventLogRecord record) => query == null || record.Select(query).Any();
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventLogRecord> events;

        public EventLogReader(EventLogQuery eventQuery)
        {
            // A file that can't be read yet (still being written) is passed over.
            IEnumerable<EventLogRecord> matching = eventQuery.Files().OrderBy(f => f, StringComparer.Ordinal)
                .Select(EventLogRecord.TryLoad).Where(r => r != null && eventQuery.Matches(r))
                .OrderBy(r => r.TimeCreated);
            events = new Queue<EventLogRecord>(eventQuery.ReverseDirection ? matching.Reverse() : matching);
        }

        /// <summary>The next event, or null at the end.</summary>
        public EventRecord ReadEvent() => events.Count == 0 ? null : events.Dequeue();

        public void Dispose()
        {
        }
    }

    public abstract class EventRecord : IDisposable
    {
        public int Id { get; protected set; }

        public DateTime? TimeCreated { get; protected set; }

        public void Dispose()
        {
        }
    }

    public class EventLogRecord : EventRecord
    {
        private readonly XDocument xml;

        private EventLogRecord(XDocument xml)
        {
            // Windows' event namespace is dropped, so that paths without prefixes match.
            foreach (XElement element in xml.Descendants())
            {
                element.Name = element.Name.LocalName;
                element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            }
            this.xml = xml;
            Id = int.Parse(Text(Select("Event/System/EventID").Single()), CultureInfo.InvariantCulture);
            string time = Select("Event/System/TimeCreated/@SystemTime").Select(Text).FirstOrDefault();
            if (time != null)
                TimeCreated = DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
        }

        internal static EventLogRecord TryLoad(string file)
        {
            try
            {
                return new EventLogRecord(XDocument.Load(file));
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal IEnumerable<XObject> Select(string path) => ((IEnumerable)xml.XPathEvaluate(path)).Cast<XObject>();

        /// <summary>One value a path that matches, typed as Windows' reader types it.</summary>
        public IList<object> GetPropertyValues(EventLogPropertySelector propertySelector)
        {
            var values = new List<object>();
            foreach (string path in propertySelector.Paths)
            {
                List<XObject> nodes;
                try
                {
                    nodes = Select(path).ToList();
                }
                catch (XPathException e)
                {
                    throw new EventLogException($"invalid path {path}", e);
                }
                // A path that matches nothing adds no entry, so later values shift to lower
                // indexes; Windows' reader returns one entry per path, null where nothing matches.
                if (nodes.Count > 1)
                    values.Add(nodes.Select(Text).ToArray());
                else if (nodes.Count == 1)
                    values.Add(Typed(nodes[0]));
            }
            return values;
        }

        private static string Text(XObject node) => node is XAttribute attribute ? attribute.Value : ((XElement)node).Value;

        private static object Typed(XObject node)
        {
            string text = Text(node);
            // Attributes other than UserID, SystemTime among them, and elements not typed
            // win:UInt32 come back as strings here, where Windows' reader types values by their
            // schema, SystemTime as DateTime.
            if (node is XAttribute attribute)
                return attribute.Name == "UserID" ? new SecurityIdentifier(text) : (object)text;

            var element = (XElement)node;
            if (element.Name == "Binary")
                return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
            if ((string)element.Attribute("Type") == "win:UInt32")
                return uint.Parse(text, CultureInfo.InvariantCulture);
            return text;
        }
    }

    public class EventLogPropertySelector : IDisposable
    {
        public EventLogPropertySelector(IEnumerable<string> propertyQueries)
        {
            Paths = propertyQueries.ToList();
        }

        internal IList<string> Paths { get; }

        public void Dispose()
        {
        }
    }

    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record)
        {
            EventRecord = record;
        }

        public EventRecord EventRecord { get; }
    }

    /// <summary>
    /// While enabled, looks at its log's folder every poll and raises EventRecordWritten once for
    /// each event file that appeared since it was enabled and matches its query.
    /// </summary>
    public class EventLogWatcher : IDisposable
    {
        private const int PollMilliseconds = 200;
        private readonly EventLogQuery query;
        private readonly HashSet<string> seen = new HashSet<string>();
        private Timer timer;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get
            {
                lock (seen)
                    return timer != null;
            }
            set
            {
                lock (seen)
                {
                    if (value == (timer != null))
                        return;
                    if (value)
                    {
                        seen.Clear();
                        seen.UnionWith(query.Files());
                        timer = new Timer(Poll, null, PollMilliseconds, Timeout.Infinite);
                    }
                    else
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        private void Poll(object state)
        {
            var written = new List<EventLogRecord>();
            lock (seen)
            {
                if (timer == null)
                    return;
                foreach (string file in query.Files().Where(f => !seen.Contains(f)))
                {
                    EventLogRecord record = EventLogRecord.TryLoad(file);
                    if (record == null)
                        continue;       // not complete yet: tried again at the next poll
                    seen.Add(file);
                    if (query.Matches(record))
                        written.Add(record);
                }
            }

            foreach (EventLogRecord record in written.OrderBy(r => r.TimeCreated))
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record));

            lock (seen)
                timer?.Change(PollMilliseconds, Timeout.Infinite);
        }

        public void Dispose() => Enabled = false;
    }
}
