using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SetConnection.UI;
using Xunit;
using ZXing;

namespace SetConnection.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ListsTheCradlesAndShowsTheSelectedOnesBarcode()
        {
            ProductScannerTests.useDevices(
                "1;0745;0326;00;36XX BT Adapter;00D0175A0001",
                "2;10C4;EA60;00;256X CRADLE;00D0170101FF");
            using (MainForm form = new MainForm())
            {
                Assert.IsAssignableFrom<ProgForm>(form);
                Assert.NotNull(form.Icon);
                TreeView tree = form.Controls.OfType<TreeView>().Single();
                ProductTreeNode[] nodes = tree.Nodes.Cast<ProductTreeNode>().ToArray();
                Assert.Equal(new[] { PRODUCT_NODE_TYPE_E.CRADLE_3656, PRODUCT_NODE_TYPE_E.CRADLE_256X }, nodes.Select(n => n.Type).ToArray());

                form.Show();
                tree.SelectedNode = nodes[1];
                Assert.Equal("CrAdLe00D0170101FF", form.Controls.OfType<TextBox>().Single().Text);
                Bitmap barcode = (Bitmap)form.Controls.OfType<PictureBox>().Single().Image;
                Result decoded = new BarcodeReader().Decode(barcode);
                Assert.Equal(BarcodeFormat.CODE_128, decoded.BarcodeFormat);
                Assert.Equal("CrAdLe00D0170101FF", decoded.Text);
            }
        }
    }
}
