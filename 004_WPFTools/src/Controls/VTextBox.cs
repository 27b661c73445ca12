using System.Windows.Controls;

namespace WPFTools.Controls
{
    /// <summary>
    /// The tool library's text box. A bound Text is written back on every key stroke, so a value
    /// typed in reaches its source without leaving the field.
    /// </summary>
    public class VTextBox : TextBox
    {
        public VTextBox()
        {
            TextChanged += (s, e) => GetBindingExpression(TextProperty)?.UpdateSource();
        }
    }
}
