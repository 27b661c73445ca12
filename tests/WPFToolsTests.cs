/*
 * Checks that L5XReader.Read turns an exported controller document into a TVItem tree. The root is
 * named after the Controller, controller tags sit under a Controller Tags node, and each Program
 * gets its own node whose tags carry a Program:Name. prefix in PLCTag.
 */
using System.Linq;
using System.Xml.Linq;
using WPFTools.Controls;
using Xunit;

namespace Tests
{
    public class WPFToolsTests
    {
        [Fact]
        public void L5XReader_ReadsControllerAndProgramTags()
        {
            XDocument doc = XDocument.Parse(
                "<RSLogix5000Content><Controller Name=\"Line1\">" +
                "<Tags><Tag Name=\"Speed\" DataType=\"REAL\"/><Tag Name=\"Run\" AliasFor=\"Local:1:I.Data.0\"/></Tags>" +
                "<Programs><Program Name=\"Main\"><Tags><Tag Name=\"Count\" DataType=\"DINT\"/></Tags></Program></Programs>" +
                "</Controller></RSLogix5000Content>");

            TVItem root = L5XReader.Read(doc);

            Assert.Equal("Line1", root.Label);
            Assert.Equal(new[] { "Controller Tags", "Main" }, root.Items.Select(t => t.Label));
            TVItem speed = root.Items[0].Items[0];
            // The label adds the data type in parentheses while PLCTag keeps the bare name; the
            // alias tag without a DataType is labelled by name only.
            Assert.Equal(("Speed (REAL)", "Speed", true), (speed.Label, speed.PLCTag, speed.isItem));
            Assert.Equal("Run", root.Items[0].Items[1].Label);
            Assert.Equal("Program:Main.Count", root.Items[1].Items.Single().PLCTag);
        }
    }
}
