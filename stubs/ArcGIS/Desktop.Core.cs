// Stand-in for the ArcGIS Pro SDK (the host program), written from GISquirrel's callers: project, items and catalog dialogs.
using System.Collections.ObjectModel;
using System.Windows.Media;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Core
{
    /// <summary>A catalog pane or view.</summary>
    public interface IProjectWindow
    {
        IEnumerable<Item> SelectedItems { get; }
    }

    /// <summary>An item that can be added to a project.</summary>
    public interface IProjectItem
    {
    }

    /// <summary>An item whose metadata can be edited.</summary>
    public interface IMetadataInfo
    {
        bool GetCanEditMetadata();

        string GetMetadata();

        void SetMetadata(string metadataXml);
    }

    /// <summary>The open project.</summary>
    public sealed class Project
    {
        private readonly ObservableCollection<Item> _items = new();

        private Project()
        {
            Items = new ReadOnlyObservableCollection<Item>(_items);
        }

        public static Project Current { get; } = new();

        /// <summary>What <see cref="GetCatalogPane"/> returns; null until set.</summary>
        public static IProjectWindow CatalogPane { get; set; }

        /// <summary>What <see cref="GetActiveCatalogWindow"/> returns; null until set.</summary>
        public static IProjectWindow ActiveCatalogWindow { get; set; }

        public ReadOnlyObservableCollection<Item> Items { get; }

        public bool HasEdits => false;

        public static IProjectWindow GetCatalogPane(bool createIfNecessary = true) => CatalogPane;

        public static IProjectWindow GetActiveCatalogWindow() => ActiveCatalogWindow;

        public bool AddItem(IProjectItem item)
        {
            if (item is not Item i || _items.Contains(i))
            {
                return false;
            }
            _items.Add(i);
            return true;
        }

        public bool RemoveItem(IProjectItem item) => item is Item i && _items.Remove(i);

        public IEnumerable<T> GetItems<T>() where T : Item => _items.OfType<T>();

        public Task<bool> SaveEditsAsync() => Task.FromResult(true);

        public Task<bool> DiscardEditsAsync() => Task.FromResult(true);
    }

    /// <summary>A project or catalog item.</summary>
    public class Item : PropertyChangedBase
    {
        internal Item(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; protected set; }

        public string Path { get; protected set; }

        public void Refresh()
        {
        }
    }

    /// <summary>Base of custom catalog items.</summary>
    public abstract class CustomItemBase : Item
    {
        private readonly List<Item> _children = new();

        protected CustomItemBase(string name, string path, string typeID, string lastModifiedTime) : base(name, path)
        {
        }

        public string DisplayType { get; set; }

        public string ContextMenuID { get; set; }

        public virtual bool IsContainer => false;

        protected virtual bool CanRename => false;

        public virtual ImageSource LargeImage => null;

        public virtual Task<ImageSource> SmallImage => Task.FromResult<ImageSource>(null);

        public IEnumerable<Item> GetChildren() => _children;

        protected void AddRangeToChildren(IEnumerable<Item> items, bool notify = true) => _children.AddRange(items);

        protected virtual bool OnRename(string newName) => false;
        public virtual void Fetch() { }
        protected void ClearChildren() => _children.Clear();

        public virtual bool CanDelete() => false;

        public virtual void Delete()
        {
        }
    }

    /// <summary>Base of custom project items.</summary>
    public abstract class CustomProjectItemBase : CustomItemBase, IProjectItem
    {
        protected CustomProjectItemBase(string name, string path, string typeID, string lastModifiedTime) : base(name, path, typeID, lastModifiedTime)
        {
        }
    }

    /// <summary>Project container of custom project items.</summary>
    public abstract class CustomProjectItemContainer<T> where T : CustomProjectItemBase
    {
        private readonly List<T> _items = new();

        protected CustomProjectItemContainer(string containerType)
        {
        }

        public virtual ImageSource LargeImage => null;

        public virtual Task<ImageSource> SmallImage => Task.FromResult<ImageSource>(null);

        public virtual Item CreateItem(string name, string path, string containerType, string data) => null;

        protected void Add(T item) => _items.Add(item);
    }

    /// <summary>Creates items; the stand-in makes plain path items and opens no datasets.</summary>
    public sealed class ItemFactory
    {
        /// <summary>Item kinds.</summary>
        public enum ItemType
        {
            PathItem
        }

        private ItemFactory()
        {
        }

        public static ItemFactory Instance { get; } = new();

        public Item Create(string path, ItemType type = ItemType.PathItem) => new(System.IO.Path.GetFileName(path), path);

        public bool CanGetDataset(Item item) => false;

        public Dataset GetDataset(Item item) => null;
    }

    /// <summary>Filter of the browse dialogs.</summary>
    public class BrowseProjectFilter
    {
        /// <summary>Browse flags.</summary>
        public enum FilterFlag : long
        {
        }

        public string Name { get; set; }

        public bool BrowsingFilesMode { get; set; }

        public string FileExtension { get; set; }

        public List<string> Includes { get; } = new();

        public List<string> Excludes { get; } = new();

        public void AddCanBeTypeId(string typeId)
        {
        }

        public void AddDontBrowseIntoFlag(FilterFlag flag)
        {
        }
    }

    /// <summary>An item on the clipboard.</summary>
    public class ClipboardItem
    {
        public string CatalogPath { get; set; }
    }

    /// <summary>Editing options.</summary>
    public sealed class EditingOptions
    {
        internal EditingOptions()
        {
        }

        public bool ShowDiscardEditsDialog { get; set; } = true;
    }

    /// <summary>Application options.</summary>
    public static class ApplicationOptions
    {
        public static EditingOptions EditingOptions { get; } = new();
    }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    /// <summary>Placeholder: the add-in imports this namespace and calls nothing in it.</summary>
    public static class Geoprocessing
    {
    }
}

namespace ESRI.ArcGIS.ItemIndex
{
    /// <summary>Placeholder: the add-in imports this namespace and calls nothing in it.</summary>
    public sealed class ItemInfoValue
    {
    }
}

namespace ArcGIS.Desktop.Catalog
{
    using ArcGIS.Desktop.Core;

    /// <summary>Dialog to pick items; the stand-in shows nothing and answers cancel.</summary>
    public sealed class OpenItemDialog
    {
        public string Title { get; set; }

        public BrowseProjectFilter BrowseFilter { get; set; }

        public bool MultiSelect { get; set; }

        public IList<Item> Items { get; } = new List<Item>();

        public bool? ShowDialog() => false;
    }

    /// <summary>Dialog to pick a file to save; the stand-in shows nothing and answers cancel.</summary>
    public sealed class SaveItemDialog
    {
        public string Title { get; set; }

        public BrowseProjectFilter BrowseFilter { get; set; }

        public bool OverwritePrompt { get; set; }

        public string DefaultExt { get; set; }

        public string InitialLocation { get; set; }

        public string FilePath { get; set; }

        public bool? ShowDialog() => false;
    }
}
