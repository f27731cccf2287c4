using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Events;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Seldanix.GISquirrel.Pro.Db;
using System.Collections.Generic;
using System.Windows;

namespace Seldanix.GISquirrel.Pro
{
    /// <summary>
    /// Pastes the feature classes on the clipboard into the selected connection; only a single feature class can be pasted when the dialog is not licensed
    /// </summary>
    internal class ButtonPasteFeatureClass : LicensedButton
    {
        /// <summary>
        /// Clipboard entries that ItemFactory can open as a dataset, or null when no supported
        /// clipboard format gave any. The list may be empty, and then the button is disabled.
        /// </summary>
        internal List<Item> ClipboardItems
        {
            get => _clipboardItems;
            private set
            {
                // Compares references, so a new list holding the same items still raises the
                // notification.
                if (value != _clipboardItems)
                {
                    _clipboardItems = value;
                    NotifyPropertyChanged(nameof(ClipboardItems));
                }
            }
        }
        private List<Item>? _clipboardItems;

        public ButtonPasteFeatureClass()
        {
            // Subscribing covers later clipboard changes. The direct call reads what is already on
            // the clipboard when the button is created.
            ClipboardChangedEvent.Subscribe(OnClipboardChanged, false);
            OnClipboardChanged(new EventArgs());
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            // One item always qualifies; two or more qualify only when licensed. Exactly one
            // target connection must be selected.
            Enabled = ClipboardItems?.Any() == true
                && (ClipboardItems.Count == 1 || Licence.Instance.IsLicensed) //We are deliberately limiting to one feature class paste operation when the dialog is not licensed
                && (Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>().Count() == 1
                || Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>().Count() == 1);
        }

        protected override async void OnClick()
        {
            // Unlike OnUpdate, this takes the first item in the pane even when several are
            // selected. The window is used only when the pane gives none.
            GISquirrelProjectItem? projectItem = Project.GetCatalogPane()?.SelectedItems.OfType<GISquirrelProjectItem>().FirstOrDefault();
            projectItem ??= Project.GetActiveCatalogWindow()?.SelectedItems.OfType<GISquirrelProjectItem>().FirstOrDefault();
            //gives access to the current catalog pane
            if (projectItem is not null)
            {
                switch (ClipboardItems?.Count)
                {
                    case null:
                    case 0:
                        break;
                    case 1:
                        {
                            await QueuedTask.Run(async () =>
                            {
                                // Items that are not feature classes, such as tables, are skipped
                                // without a message.
                                if (ItemFactory.Instance.GetDataset(ClipboardItems[0]) is FeatureClass fc)
                                {
                                    _ = await projectItem.ImportFeatureClasses([fc]);
                                }
                            });
                            break;
                        }
                    default: //We are deliberately limiting to one feature class paste operation when the dialog is not licensed
                        {
                            // Licensing is checked again here, independent of the Enabled state.
                            if (Licence.Instance.IsLicensed)
                            {
                                await QueuedTask.Run(async () =>
                                {
                                    List<FeatureClass> fcs = [];
                                    foreach (Item item in ClipboardItems)
                                    {
                                        if (ItemFactory.Instance.GetDataset(item) is FeatureClass fc)
                                        {
                                            fcs.Add(fc);
                                        }
                                    }
                                    // The import is skipped when no clipboard item is a feature
                                    // class.
                                    if (fcs.Count > 0)
                                    {
                                        _ = await projectItem.ImportFeatureClasses(fcs);
                                    }
                                });
                            }
                            break;
                        }
                }
            }
        }

        private void OnClipboardChanged(EventArgs e)
        {
            // Formats are tried in order: Pro project items, then a text path, then a file drop
            // list. The first one that yields a list wins and returns.
            if (Clipboard.ContainsData("CLIPBOARD_DATA_FORMAT_PROJECT_ITEM"))
            {
                if (Clipboard.GetData("CLIPBOARD_DATA_FORMAT_PROJECT_ITEM") is List<ClipboardItem> clipboardItems)
                {
                    List<Item> items = [];
                    foreach (ClipboardItem ci in clipboardItems)
                    {
                        // Paths that cannot be opened as a dataset are dropped.
                        Item? item = ItemFactory.Instance.Create(ci.CatalogPath);
                        if (item is not null && ItemFactory.Instance.CanGetDataset(item))
                        {
                            items.Add(item);
                        }
                    }
                    ClipboardItems = items;
                    return;
                }
            }

            if (Clipboard.ContainsData("System.String"))
            {
                if (Clipboard.GetData("System.String") is string text)
                {
                    // Cleared before parsing, so text that is not a dataset path leaves null
                    // rather than the previous items. Exceptions from Create are swallowed.
                    ClipboardItems = null;
                    try
                    {
                        Item? item = ItemFactory.Instance.Create(text);
                        if (item is not null && ItemFactory.Instance.CanGetDataset(item))
                        {
                            ClipboardItems = [item];
                        }
                    }
                    catch { }
                    return;
                }
            }

            if (Clipboard.ContainsFileDropList())
            {
                if (Clipboard.GetFileDropList() is System.Collections.Specialized.StringCollection fileList)
                {
                    List<Item> items = [];
                    foreach (string file in fileList)
                    {
                        // Each dropped file becomes an item only if it can be opened as a dataset.
                        Item? item = ItemFactory.Instance.Create(file);
                        if (item is not null && ItemFactory.Instance.CanGetDataset(item))
                        {
                            items.Add(item);
                        }
                    }
                    ClipboardItems = items;
                    return;
                }
            }
            else
            {
                // Reached when no earlier format produced items and no file drop list is present.
                ClipboardItems = null;
            }
        }
    }
}
