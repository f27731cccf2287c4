// Stand-in for ICSharpCode.AvalonEdit (the WPF text editor): only the members GISquirrel calls. It edits and draws nothing.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

[assembly: System.Windows.Markup.XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    /// <summary>The editor control: holds a document and its text area.</summary>
    public class TextEditor : Control
    {
        public static readonly System.Windows.DependencyProperty DocumentProperty = System.Windows.DependencyProperty.Register(nameof(Document),
            typeof(TextDocument), typeof(TextEditor), new System.Windows.PropertyMetadata((d, e) => ((TextEditor)d).DocumentChanged?.Invoke(d, EventArgs.Empty)));

        public static readonly System.Windows.DependencyProperty SyntaxHighlightingProperty = System.Windows.DependencyProperty.Register(nameof(SyntaxHighlighting),
            typeof(Highlighting.IHighlightingDefinition), typeof(TextEditor));

        public static readonly System.Windows.DependencyProperty IsModifiedProperty = System.Windows.DependencyProperty.Register(nameof(IsModified),
            typeof(bool), typeof(TextEditor));

        public static readonly System.Windows.DependencyProperty IsReadOnlyProperty = System.Windows.DependencyProperty.Register(nameof(IsReadOnly),
            typeof(bool), typeof(TextEditor));

        /// <summary>Whether line numbers are shown.</summary>
        public bool ShowLineNumbers { get; set; }

        /// <summary>The edited document; setting it raises <see cref="DocumentChanged"/>.</summary>
        public TextDocument Document
        {
            get => (TextDocument)GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        /// <summary>The highlighting of the document; nothing is drawn.</summary>
        public Highlighting.IHighlightingDefinition SyntaxHighlighting
        {
            get => (Highlighting.IHighlightingDefinition)GetValue(SyntaxHighlightingProperty);
            set => SetValue(SyntaxHighlightingProperty, value);
        }

        /// <summary>Whether the text was changed; nothing edits it here.</summary>
        public bool IsModified
        {
            get => (bool)GetValue(IsModifiedProperty);
            set => SetValue(IsModifiedProperty, value);
        }

        /// <summary>Whether the text can't be edited.</summary>
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>The editing area.</summary>
        public TextArea TextArea { get; } = new TextArea();

        /// <summary>Raised when <see cref="Document"/> is replaced.</summary>
        public event EventHandler DocumentChanged;
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The editing area of a <see cref="TextEditor"/>.</summary>
    public class TextArea
    {
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>A text document: holds its text.</summary>
    public class TextDocument
    {
        /// <summary>An empty document.</summary>
        public TextDocument()
            : this(string.Empty)
        {
        }

        /// <summary>A document holding <paramref name="text"/>.</summary>
        public TextDocument(string text)
        {
            // A null text gives an empty document in this stub, unlike AvalonEdit, which throws
            // ArgumentNullException.
            Text = text ?? string.Empty;
        }

        /// <summary>The whole text.</summary>
        public string Text { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>Folding support of a text area.</summary>
    public class FoldingManager
    {
        private FoldingManager(TextArea textArea)
        {
            // Install accepts a null text area here, unlike AvalonEdit, which throws; Uninstall
            // here detaches nothing.
            TextArea = textArea;
        }

        /// <summary>The text area folded.</summary>
        public TextArea TextArea { get; }

        /// <summary>Returns a folding manager for <paramref name="textArea"/>.</summary>
        public static FoldingManager Install(TextArea textArea) => new FoldingManager(textArea);

        /// <summary>Removes the folding support that <see cref="Install"/> added.</summary>
        public static void Uninstall(FoldingManager manager)
        {
        }
    }

    /// <summary>Folds XML elements; here it computes nothing, as nothing draws folds.</summary>
    public class XmlFoldingStrategy
    {
        /// <summary>Updates the foldings of <paramref name="document"/> (no-op).</summary>
        public void UpdateFoldings(FoldingManager manager, TextDocument document)
        {
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>A syntax highlighting definition.</summary>
    public interface IHighlightingDefinition
    {
        /// <summary>The definition's name, e.g. "XML".</summary>
        string Name { get; }
    }

    /// <summary>Finds highlighting definitions by name.</summary>
    public interface IHighlightingDefinitionReferenceResolver
    {
        /// <summary>The definition named <paramref name="name"/>, or null.</summary>
        IHighlightingDefinition GetDefinition(string name);
    }
}
