/*
 * Adds XML code folding to an AvalonEdit TextEditor. On attach, and whenever the editor's document
 * is replaced, it installs a FoldingManager on the text area and computes folds with
 * XmlFoldingStrategy. Folds are computed once per document; this code does not recompute them when
 * the text is edited.
 */
using ICSharpCode.AvalonEdit;

using Microsoft.Xaml.Behaviors;

using ICSharpCode.AvalonEdit.Folding;
using System;
using System.Windows;
namespace Seldanix.GISquirrel.Pro.Behaviors
{
    internal class XMLFoldingBehavior : Behavior<TextEditor>
    {
        /// <summary>
        /// Holds the manager for the current document so it can be uninstalled when the document is
        /// replaced.
        /// </summary>
        private FoldingManager _foldingManager;

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                // A document already present at attach time gets its folds at once, because
                // DocumentChanged fires only for later replacements.
                if (AssociatedObject.Document != null)
                    OnDocumentChanged(AssociatedObject, new EventArgs());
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
                // a folding manager serves one document: the previous one goes
                if (_foldingManager != null)
                    FoldingManager.Uninstall(_foldingManager);
                _foldingManager = FoldingManager.Install(AssociatedObject.TextArea);
                var xmlFoldingStrategy = new XmlFoldingStrategy();
                xmlFoldingStrategy.UpdateFoldings(_foldingManager, AssociatedObject.Document);
            }
        }
    }
}
