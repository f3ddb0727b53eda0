// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): folders, views, search filters and
// property definitions the project calls, on the mailbox store on disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MailboxStore;

namespace Microsoft.Exchange.WebServices.Data
{
    public class FolderId
    {
        public string UniqueId { get; }
        public WellKnownFolderName? FolderName { get; }
        public Mailbox Mailbox { get; }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox = null) { FolderName = folderName; Mailbox = mailbox; }
        public FolderId(string uniqueId) { UniqueId = uniqueId; }
    }

    public abstract class PropertyDefinitionBase { }

    public sealed class PropertyDefinition : PropertyDefinitionBase { internal PropertyDefinition() { } }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public int Tag { get; }
        public MapiPropertyType MapiType { get; }
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) { Tag = tag; MapiType = mapiType; }
    }

    public static class FolderSchema { public static readonly PropertyDefinition DisplayName = new PropertyDefinition(); }
    public static class EmailMessageSchema { public static readonly PropertyDefinition InternetMessageId = new PropertyDefinition(); }

    public class PropertySet
    {
        internal BasePropertySet BasePropertySet { get; }
        internal PropertyDefinitionBase[] AdditionalProperties { get; }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            AdditionalProperties = additionalProperties ?? new PropertyDefinitionBase[0];
        }
    }

    public class FolderView
    {
        public int PageSize { get; }
        public FolderTraversal Traversal { get; set; }
        public PropertySet PropertySet { get; set; }
        public FolderView(int pageSize) { PageSize = pageSize; }
    }

    public class ItemView
    {
        public int PageSize { get; }
        public ItemView(int pageSize) { PageSize = pageSize; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Func<PropertyDefinitionBase, object> value);

        public class IsEqualTo : SearchFilter
        {
            private readonly PropertyDefinitionBase property;
            private readonly object value;
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) { property = propertyDefinition; this.value = value; }
            internal override bool Matches(Func<PropertyDefinitionBase, object> get) => Equals(get(property), value);
        }

        public class ContainsSubstring : SearchFilter
        {
            private readonly PropertyDefinitionBase property;
            private readonly string value;
            private readonly ComparisonMode comparisonMode;
            public ContainsSubstring(PropertyDefinitionBase propertyDefinition, string value, ContainmentMode containmentMode, ComparisonMode comparisonMode)
            {
                // The containment mode is dropped, so every filter is a plain substring search,
                // whereas EWS matches according to the mode given.
                property = propertyDefinition; this.value = value; this.comparisonMode = comparisonMode;
            }
            internal override bool Matches(Func<PropertyDefinitionBase, object> get) =>
                get(property) is string s && s.IndexOf(value, comparisonMode == ComparisonMode.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        public Collection<Folder> Folders { get; }
        internal FindFoldersResults(IEnumerable<Folder> folders) { Folders = new Collection<Folder>(folders.ToList()); }
        public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FindItemsResults<TItem> where TItem : Item
    {
        public Collection<TItem> Items { get; }
        internal FindItemsResults(IEnumerable<TItem> items) { Items = new Collection<TItem>(items.ToList()); }
    }

    public class Folder
    {
        private const int PR_FULL_FOLDER_PATH = 0x66B5;
        private readonly ExchangeService service;
        private readonly string path;
        private readonly PropertySet propertySet;

        // Comes with the folder, as from the server: reading it makes no request.
        public FolderId Id { get; }
        /// <summary>
        /// The name is read from the path whatever property set was asked for, even IdOnly, whereas
        /// EWS throws when a property that was not loaded is read.
        /// </summary>
        public string DisplayName => Path.GetFileName(path);

        internal Folder(ExchangeService service, string path, PropertySet propertySet)
        {
            this.service = service; this.path = path; this.propertySet = propertySet;
            Id = new FolderId(Store.FolderId(path));
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(name));
        public static Folder Bind(ExchangeService service, FolderId id) => Bind(service, id, new PropertySet(BasePropertySet.FirstClassProperties));
        public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet) => new Folder(service, service.FolderPath(id), propertySet);

        /// <summary>
        /// This only checks that the folder can still be found and throws if it is gone. It loads
        /// no properties, whereas EWS fetches the folder's properties from the server here.
        /// </summary>
        public void Load() => service.FolderPath(Id);

        public FindFoldersResults FindFolders(SearchFilter searchFilter, FolderView view) => service.FindFolders(service.FolderPath(Id), searchFilter, view);

        internal object Value(PropertyDefinitionBase property) => property == FolderSchema.DisplayName ? DisplayName : null;

        // The full folder path below the mailbox root, each part led by the MAPI separator (char)65534.
        public bool TryGetProperty(PropertyDefinitionBase propertyDefinition, out object value)
        {
            bool loaded = propertyDefinition is ExtendedPropertyDefinition ext && ext.Tag == PR_FULL_FOLDER_PATH
                && propertySet != null && propertySet.AdditionalProperties.OfType<ExtendedPropertyDefinition>().Any(p => p.Tag == PR_FULL_FOLDER_PATH);
            value = loaded ? string.Concat(Store.RelativeFolder(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(p => (char)65534 + p)) : null;
            return loaded;
        }
    }
}
