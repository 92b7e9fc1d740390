using System;
using System.Drawing;
using System.Windows.Forms;
using SetConnection.TalvaVel;
using SetConnection.TalvaVel.BtAdapter;
using ZXing;
using ZXing.Common;

namespace SetConnection.UI
{
    /// <summary>
    /// Lists the cradles found on USB; the selected one's connection string is shown as text and
    /// as a Code 128 barcode, which can be printed.
    /// </summary>
    public class MainForm : ProgForm
    {
        private ProductScanner mProductScanner = new ProductScanner();
        private ConnectionBarcodePrinter mBarcodePrinter = new ConnectionBarcodePrinter();
        private TreeView mProductTree = new TreeView();
        private TextBox mConnectionStringBox = new TextBox();
        private PictureBox mBarcodeBox = new PictureBox();
        private Button mScanButton = new Button();
        private Button mPrintButton = new Button();

        public MainForm()
        {
            Text = "SetConnection";
            ClientSize = new Size(640, 320);

            mProductTree.Dock = DockStyle.Left;
            mProductTree.Width = 260;
            mProductTree.HideSelection = false;
            mProductTree.AfterSelect += new TreeViewEventHandler(eventProductSelected);

            mConnectionStringBox.Dock = DockStyle.Top;
            mConnectionStringBox.ReadOnly = true;
            mBarcodeBox.Dock = DockStyle.Fill;
            mBarcodeBox.SizeMode = PictureBoxSizeMode.CenterImage;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.AutoSize = true;
            mScanButton.Text = "Scan";
            mScanButton.Click += new EventHandler(eventScanClicked);
            mPrintButton.Text = "Print";
            mPrintButton.Click += new EventHandler(eventPrintClicked);
            buttons.Controls.Add(mScanButton);
            buttons.Controls.Add(mPrintButton);

            Controls.Add(mBarcodeBox);
            Controls.Add(mConnectionStringBox);
            Controls.Add(mProductTree);
            Controls.Add(buttons);

            scanProducts();
        }

        private void scanProducts()
        {
            mProductScanner.scanDevice();
            mProductTree.Nodes.Clear();
            mConnectionStringBox.Text = string.Empty;
            mBarcodeBox.Image = null;
            foreach (Product product in mProductScanner.Products)
            {
                BaseAdapter adapter = product as BaseAdapter;
                mProductTree.Nodes.Add(new ProductTreeNode(product, getNodeType(product), product.GetType().Name + " " + adapter.Mac.toString()));
            }
        }

        private static PRODUCT_NODE_TYPE_E getNodeType(Product product)
        {
            if (product is Cradle3656) { return PRODUCT_NODE_TYPE_E.CRADLE_3656; }
            if (product is Cradle3610) { return PRODUCT_NODE_TYPE_E.CRADLE_3610; }
            if (product is Cradle256X) { return PRODUCT_NODE_TYPE_E.CRADLE_256X; }
            return PRODUCT_NODE_TYPE_E.UNKNOWN;
        }

        private void eventProductSelected(Object sender, TreeViewEventArgs e)
        {
            BaseAdapter adapter = ((ProductTreeNode)e.Node).Product as BaseAdapter;
            string connectionString = adapter.ConnectionString;
            mConnectionStringBox.Text = connectionString;

            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.CODE_128;
            writer.Options = new EncodingOptions { Width = 340, Height = 120, Margin = 10 };
            mBarcodeBox.Image = writer.Write(connectionString);
        }

        private void eventScanClicked(Object sender, EventArgs e)
        {
            scanProducts();
        }

        private void eventPrintClicked(Object sender, EventArgs e)
        {
            if (mBarcodeBox.Image == null)
            {
                return;
            }
            if (mBarcodePrinter.isPrintServiceReady())
            {
                mBarcodePrinter.render((Bitmap)mBarcodeBox.Image);
            }
        }
    }
}
