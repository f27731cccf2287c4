using ICSharpCode.AvalonEdit;

using Microsoft.Xaml.Behaviors;

using ICSharpCode.AvalonEdit.Folding;
using System;
using System.Windows;
namespace Seldanix.GISquirrel.Pro.Behaviors
{
    internal class XMLFoldingBehavior : Behavior<TextEditor>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                if (AssociatedObject.Document != null)
                    OnDocumentChanged(AssociatedObject, new EventArgs());
                else
                    AssociatedObject.DocumentChanged += OnDocumentChanged;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                AssociatedObject.DocumentChanged -= OnDocumentChanged;
        }

        private void OnDocumentChanged(object sender, EventArgs e)
        {
            if (AssociatedObject?.Document != null)
            {
                var foldingManager = FoldingManager.Install(AssociatedObject.TextArea);
                var xmlFoldingStrategy = new XmlFoldingStrategy();
                xmlFoldingStrategy.UpdateFoldings(foldingManager, AssociatedObject.Document);
            }
        }
    }
}
