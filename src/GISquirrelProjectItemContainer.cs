using ArcGIS.Desktop.Core;
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Seldanix.GISquirrel.Pro
{
#pragma warning disable CS1591
    /// <summary>
    /// ProjectItemContainer for the GISquirrel project items.
    /// </summary>
    internal class GISquirrelProjectItemContainer : CustomProjectItemContainer<GISquirrelProjectItem>
    {
        public GISquirrelProjectItemContainer() : base(ContainerName)
        {
        }

        public static readonly string ContainerName = "seldanix_GISquirrel_Container";

        public override System.Windows.Media.ImageSource LargeImage
        {
            get
            {
                return new BitmapImage(new Uri("pack://application:,,,/GISquirrel.Pro;component/Images/FolderWithGISData32.png"));
            }
        }

        public override Task<ImageSource> SmallImage
        {
            get
            {
                // A new bitmap is built from this assembly's resources on every read and handed
                // back as an already completed task.
                BitmapImage thisImage = new BitmapImage(new Uri("pack://application:,,,/GISquirrel.Pro;component/Images/FolderWithGISData16.png"));

                if (thisImage == null)
                    throw new ArgumentException("SmallImage for CustomProjectContainer doesn't exist");

                return Task.FromResult<ImageSource>(thisImage);
            }
        }

        /// <summary>
        /// This will be called for any item in the current project that is of 
        /// type being the generic type in this CustomProjectItemContainer instance.
        /// </summary>    
        public override Item CreateItem(string name, string path, string containerType, string data)
        {
            // The item is built from its path alone; name, containerType and data are not used.
            Item thisItem = ItemFactory.Instance.Create(path, ItemFactory.ItemType.PathItem);

            // Only items the factory creates as GISquirrelProjectItem join this container. Any
            // other item is still returned, but it is not added.
            if (thisItem is GISquirrelProjectItem)
            {
                //Add GISquirrel project items
                this.Add(thisItem as GISquirrelProjectItem);
            }

            return thisItem;
        }
    }
#pragma warning restore CS1591

}
