/*
 * Declares data-contract types matching a serialized command catalogue: a file of commands, each
 * with id, name, category, description and a windows block holding keys, run and otherwise
 * strings. RibbonButton and RibbonGroup are plain field holders for ribbon layout. The DataMember
 * names are the serialized keys, so the C# property names can change without changing the file
 * format.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObdeTor.Addin.Ribbon
{
    /// <summary>The command catalogue file.</summary>
    [DataContract]
    internal sealed class CatalogFile
    {
        /// <summary>
        /// When the "commands" key is absent, the data-contract serializer leaves this null rather
        /// than an empty list.
        /// </summary>
        [DataMember(Name = "commands")] public List<CatalogCommand> Commands { get; set; }
    }

    [DataContract]
    internal sealed class CatalogCommand
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "category")] public string Category { get; set; }
        [DataMember(Name = "description")] public string Description { get; set; }
        [DataMember(Name = "windows")] public CatalogWindows Windows { get; set; }
    }

    [DataContract]
    internal sealed class CatalogWindows
    {
        [DataMember(Name = "keys")] public string Keys { get; set; }
        [DataMember(Name = "run")] public string Run { get; set; }
        [DataMember(Name = "otherwise")] public string Otherwise { get; set; }
    }

    internal sealed class RibbonButton
    {
        public string Id;
        public string Label;
        /// <summary>
        /// The command name that Connect.ClickButton passes to Router.RunFromRibbon.
        /// </summary>
        public string Run;
        public string Keys;
        public string Description;
        public string ImageMso;
        public bool Large;
        public bool ShowLabel;
    }

    internal sealed class RibbonGroup
    {
        public string Id;
        public string Label;
        public string ImageMso;
        /// <summary>
        /// Created with each group and never reassigned, so callers can add buttons without a null
        /// check.
        /// </summary>
        public readonly List<RibbonButton> Buttons = new List<RibbonButton>();
    }
}
