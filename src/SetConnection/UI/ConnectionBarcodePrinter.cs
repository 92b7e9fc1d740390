/*
 * Prints a bitmap through a single PrintDocument that is created and wired to its print events in
 * the constructor. isPrintServiceReady can first show a print dialog bound to that document so the
 * user picks a printer. render stores the bitmap in a field, shows a preview and prints if the
 * preview returns OK or Yes. The preview and the print both raise PrintPage, which draws whatever
 * bitmap the field holds. So render must set it before either one runs. Errors are shown in a
 * message box.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;


namespace SetConnection.UI
{
    public class ConnectionBarcodePrinter
    {
        PrintDocument printDoc;
        Bitmap bitmapToPrint;

        public ConnectionBarcodePrinter()
        {
            initPrintDocument();
        }

        public bool isPrintServiceReady()
        {
            PrintDialog printDialog = new PrintDialog();
            printDialog.Document = printDoc;

            // Because printDoc is the dialog's document, printer settings the user confirms stay
            // on printDoc for later previews and prints; cancelling returns false.
            if (printDialog.ShowDialog() == DialogResult.OK)
            {
                return true;
            }

            return false;
        }

        public void render(Bitmap connectionBarcode)
        {
            // Set before the preview, because rendering the preview raises PrintPage, which reads
            // this field; a null bitmap would throw there when Width is read.
            bitmapToPrint = connectionBarcode;

            try
            {
                PrintPreviewDialog printPreviewDialog = new PrintPreviewDialog();
                printPreviewDialog.Document = printDoc;

                DialogResult result = printPreviewDialog.ShowDialog();
                printPreviewDialog.Dispose();
                if (result == DialogResult.OK || result == DialogResult.Yes)
                {
                    // Prints with the same printDoc after the preview is disposed, so PrintPage
                    // runs again and draws the same bitmap.
                    printDoc.Print();                    
                }
            }
            catch (Exception e)
            {              
                MessageBox.Show(e.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);                
            }
        }

        private void initPrintDocument()
        {
            printDoc = new PrintDocument();
            printDoc.BeginPrint += new PrintEventHandler(eventBeginPrint);
            printDoc.PrintPage += new PrintPageEventHandler(eventPrintPage);
            printDoc.EndPrint += new PrintEventHandler(eventEndPrint);
        }

        private void eventBeginPrint(Object sender, PrintEventArgs e)
        {
            Console.WriteLine("Begin");
        }

        private void eventPrintPage(Object sender, PrintPageEventArgs e)
        {
            // Draws at the bitmap's own size, offset 10 from the page origin, without scaling; a
            // 200×200 bitmap fills (10,10) to (210,210).
            e.Graphics.DrawImage(bitmapToPrint, new Rectangle(10, 10, bitmapToPrint.Width, bitmapToPrint.Height));
        }

        private void eventEndPrint(Object sender, PrintEventArgs e)
        {
            Console.WriteLine("End");
        }
    }
}
