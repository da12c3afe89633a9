// Part of the ASComm stand-in: the Logix tag browser (ASBrowseStd). DownloadDatabaseAsync copies
// the tag table of the in-memory controller at the route path (see AB.cs) into one program,
// "Controller"; an array tag lists its elements ("Name[i]") as child nodes.
using AutomatedSolutions.ASCommStd;
using AutomatedSolutions.ASCommStd.AB;

namespace AutomatedSolutions.ASBrowseStd
{
    public class TreeNode<T>
    {
        public TreeNode(T tag)
        {
            Tag = tag;
        }

        public T Tag { get; }
        public List<TreeNode<T>> Nodes { get; } = new();
    }
}

namespace AutomatedSolutions.ASBrowseStd.AB.Logix.Net
{
    /// <summary>A tag: Name is its full path, LogixType its type with any dimensions, e.g. "DINT[10]".</summary>
    public class LogixTag
    {
        public string Name { get; init; } = string.Empty;
        public string LogixType { get; init; } = string.Empty;
        public bool IsStringFamily { get; init; }
    }

    public class LogixProgram
    {
        private readonly TreeNode<LogixTag> _tags;

        internal LogixProgram(string name, TreeNode<LogixTag> tags)
        {
            Name = name;
            _tags = tags;
        }

        public string Name { get; }

        public TreeNode<LogixTag> GetTagsTreeNode() => _tags;
    }

    public class LogixDevice
    {
        private readonly string _routePath;
        private readonly int _timeoutConnect;

        public LogixDevice(string routePath, int timeoutConnect, int timeoutTransaction)
        {
            _routePath = routePath;
            _timeoutConnect = timeoutConnect;
        }

        public IReadOnlyList<LogixProgram> Programs { get; private set; } = [];

        /// <summary>Throws ApplicationException when the controller cannot be reached.</summary>
        public Task DownloadDatabaseAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                StandInDevices.EnsureReachable(_routePath, _timeoutConnect);
            }
            catch (ChannelException e)
            {
                throw new ApplicationException(e.Message, e);
            }

            var root = new TreeNode<LogixTag>(new LogixTag { Name = "Controller" });
            foreach (var (name, type, elements) in StandInDevices.Get<LogixMemory>("AB", _routePath).List().OrderBy(x => x.Name))
            {
                var node = new TreeNode<LogixTag>(new LogixTag
                {
                    Name = name,
                    LogixType = elements > 1 ? $"{type}[{elements}]" : type,
                    IsStringFamily = type == "STRING"
                });
                if (elements > 1)
                {
                    for (var i = 0; i < elements; i++)
                        node.Nodes.Add(new TreeNode<LogixTag>(new LogixTag { Name = $"{name}[{i}]", LogixType = type, IsStringFamily = type == "STRING" }));
                }

                root.Nodes.Add(node);
            }

            Programs = [new LogixProgram("Controller", root)];
            return Task.CompletedTask;
        }
    }
}
