// Stand-in for the host framework that loads a connector: the host's own serializer, staging store and profiling item.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.Services
{
    public class JsonSerializer : ISerializer
    {
        public string Serialize<T>(T value) => JsonConvert.SerializeObject(value);

        public T Deserialize<T>(string value) => JsonConvert.DeserializeObject<T>(value);
    }

    /// <summary>
    /// Keeps staged documents in memory, in the order they were first saved. A document saved again
    /// under the same store, group, set, staging type and id replaces the earlier one.
    /// </summary>
    public class InMemoryStagingRepository : IStagingRepository
    {
        private readonly Dictionary<(string, string, int, StagingType, string), StagingDocument> _documents =
            new Dictionary<(string, string, int, StagingType, string), StagingDocument>();

        public IReadOnlyList<StagingDocument> Documents
        {
            get
            {
                lock (_documents)
                {
                    return _documents.Values.ToList();
                }
            }
        }

        public void Save(StagingDocument document) => Save(new[] { document });

        public void Save(IEnumerable<StagingDocument> documents)
        {
            lock (_documents)
            {
                foreach (var document in documents)
                {
                    _documents[(document.StoreId, document.Group, document.CurrentSet, document.Type, document.Id)] = document;
                }
            }
        }
    }

    /// <summary>
    /// Runs the monitored work, counts the steps done and the time spent, and writes one line per
    /// item and sub-item to the host's writer when the host asks for the report.
    /// </summary>
    public class RuntimeProfilingItem : IRuntimeProfilingItem
    {
        private readonly string _name;
        private readonly int _plannedSteps;
        private readonly TextWriter _writer;
        private readonly List<RuntimeProfilingItem> _subItems = new List<RuntimeProfilingItem>();
        private readonly Stopwatch _elapsed = new Stopwatch();
        private int _stepsDone;

        public RuntimeProfilingItem(string name, int plannedSteps, TextWriter writer)
        {
            _name = name;
            _plannedSteps = plannedSteps;
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public IRuntimeProfilingItem CreateSubItem(string name, int plannedSteps)
        {
            var subItem = new RuntimeProfilingItem(name, plannedSteps, _writer);
            lock (_subItems)
            {
                _subItems.Add(subItem);
            }

            return subItem;
        }

        public void Monitor(Action action) => Monitor(() =>
        {
            action();
            return true;
        });

        public T Monitor<T>(Func<T> function)
        {
            _elapsed.Start();
            try
            {
                return function();
            }
            finally
            {
                _elapsed.Stop();
            }
        }

        public void MonitorStep(Action action, int steps)
        {
            Monitor(action);
            _stepsDone += steps;
        }

        public void WriteReport(int depth = 0)
        {
            _writer.WriteLine($"{new string(' ', depth * 2)}{_name}: {_stepsDone} of {_plannedSteps} steps, {_elapsed.Elapsed.TotalMilliseconds:0} ms");
            foreach (var subItem in _subItems)
            {
                subItem.WriteReport(depth + 1);
            }
        }
    }
}
