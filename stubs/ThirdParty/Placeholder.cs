// Stand-ins for libraries no registry serves here.
[assembly: System.Windows.Markup.XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : System.Windows.Controls.Control
    {
        public bool ShowLineNumbers { get; set; }
    }
}
