using System.Collections.Generic;

namespace xmlhelper
{
    /// <summary>
    /// One registryChange entry of a manifest or of actions.xml: the partition (and wim container)
    /// whose registry it changes, and its targets.
    /// </summary>
    public class RegistryChangeInfo
    {
        public PartitionType Partition { get; private set; }
        public string Container { get; private set; }
        public List<TargetInfo> TargetInfos { get; private set; }
        public RegistryChangeInfo(PartitionType part, string container, List<TargetInfo> targetInfos)
        {
            Partition = part;
            Container = container;
            TargetInfos = targetInfos;
        }
    }

    /// <summary>A registry key (hive and path) and the actions done on it.</summary>
    public class TargetInfo
    {
        public string Hive { get; private set; }
        public string Path { get; private set; }
        public List<ActionInfo> ActionInfos { get; private set; }
        public TargetInfo(string hive, string path, List<ActionInfo> actionInfos)
        {
            Hive = hive;
            Path = path;
            ActionInfos = actionInfos;
        }
    }

    /// <summary>A named action and the registry objects it works on.</summary>
    public class ActionInfo
    {
        public string Name { get; private set; }
        public List<RegObjectInfo> ObjInfos { get; private set; }
        public ActionInfo(string name, List<RegObjectInfo> objInfos)
        {
            Name = name;
            ObjInfos = objInfos;
        }
    }

    /// <summary>A registry object: type, name, value kind, value, and the old name when it is renamed.</summary>
    public class RegObjectInfo
    {
        public string Type { get; private set; }
        public string Name { get; private set; }
        public string Kind { get; private set; }
        public string Value { get; private set; }
        public string OldName { get; private set; }
        public RegObjectInfo(string type, string name, string kind, string value, string oldName)
        {
            Type = type;
            Name = name;
            Kind = kind;
            Value = value;
            OldName = oldName;
        }
    }
}
