/*
 * Wraps a Tesseract OCR engine that uses English data and reads each image as one line of text.
 * ReadText sets the allowed characters from CharListNumber on every call, processes the bitmap and
 * returns the recognized text. Dispose should come last, since it releases the engine and leaves
 * it null.
 */
namespace CALVATIA.Imaging.OCR
{
    using System.Drawing;
    using Tesseract;

    public class Reader
        : System.IDisposable
    {
        public Reader()
        {
            // The tessdata folder is found next to the entry assembly's file, not the working
            // directory.
            System.Reflection.Assembly entryAssembly
                = System.Reflection.Assembly.GetEntryAssembly();
            this.Engine = new TesseractEngine(
                System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(entryAssembly.Location),
                "tessdata"),
                "eng",
                EngineMode.Default);
            this.Engine.DefaultPageSegMode = PageSegMode.SingleLine;
        }

        /// <param name="charListNumber"></param>
        public Reader(bool charListNumber)
        {
            System.Reflection.Assembly entryAssembly
                = System.Reflection.Assembly.GetEntryAssembly();
            this.Engine = new TesseractEngine(
                System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(entryAssembly.Location),
                "tessdata"),
                "eng",
                EngineMode.Default);
            this.Engine.DefaultPageSegMode = PageSegMode.SingleLine;
            this.CharListNumber = charListNumber;
        }

        private TesseractEngine Engine { get; set; }

        #region IDisposable Members

        public void Dispose()
        {
            if (this.Engine != null)
            {
                this.Engine.Dispose();
                // Clearing the reference makes a second Dispose do nothing.
                this.Engine = null;
            }
        }

        #endregion IDisposable Members

        public bool CharListNumber { get; set; }


        /// <param name="image"></param>
        public string ReadText(Bitmap image)
        {
            // The whitelist is set again on every call because the variable stays set on the
            // shared engine; true allows only digits, dot and minus.
            if (this.CharListNumber)
            {
                this.Engine.SetVariable(
                    "tessedit_char_whitelist",
                    "1234567890.-"
                    );
            }
            else
            {
                this.Engine.SetVariable(
                    "tessedit_char_whitelist",
                    "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890.-"
                    );
            }
            // Disposing the page ends processing so the engine can take the next image.
            using (Page page = this.Engine.Process(image))
                return page.GetText();
        }
    }
}
