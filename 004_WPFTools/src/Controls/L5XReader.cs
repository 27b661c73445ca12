using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WPFTools.Controls
{
    /// <summary>
    /// Reads the tags of an L5X controller export into a TVItem tree. No WPF types, so it also
    /// runs off the UI thread and under test.
    /// </summary>
    public static class L5XReader
    {
        /// <summary>
        /// The root is labelled with the controller's name. Its first branch, "Controller Tags",
        /// holds the controller-scoped tags (PLCTag "Tag"); then one branch per program holds that
        /// program's tags (PLCTag "Program:Name.Tag"). Leaves show the tag's data type.
        /// </summary>
        public static TVItem Read(XDocument doc)
        {
            XElement controller = doc.Descendants("Controller").FirstOrDefault()
                ?? throw new InvalidDataException("No Controller element: not an L5X export.");

            TVItem root = new TVItem((string)controller.Attribute("Name") ?? "", "", false);
            TVItem controllerTags = new TVItem("Controller Tags", "", false);
            root.Items.Add(controllerTags);
            AddTags(controllerTags, controller, "");

            foreach (XElement program in controller.Elements("Programs").Elements("Program"))
            {
                string name = (string)program.Attribute("Name");
                TVItem branch = new TVItem(name, "", false);
                root.Items.Add(branch);
                AddTags(branch, program, "Program:" + name + ".");
            }
            return root;
        }

        private static void AddTags(TVItem branch, XElement scope, string prefix)
        {
            foreach (XElement tag in scope.Elements("Tags").Elements("Tag"))
            {
                string name = (string)tag.Attribute("Name");
                // Alias tags carry no DataType.
                string dataType = (string)tag.Attribute("DataType");
                string label = dataType == null ? name : name + " (" + dataType + ")";
                branch.Items.Add(new TVItem(label, prefix + name, true));
            }
        }
    }
}
