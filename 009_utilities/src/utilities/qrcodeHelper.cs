using DorviNor;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace utilities
{
    public class QRCodeHelper
    {
        public enum QRErrorCorrectionLevel { L, M, Q, H }
        /// <summary>
        /// These are static, so the instance properties below change the defaults for every caller
        /// and every instance.
        /// </summary>
        private static string characterSet = "UTF-8";
        private static bool disableECI = true;
        private static QRErrorCorrectionLevel errorCorrectionLevel = QRErrorCorrectionLevel.H;

        public QRCodeHelper(){}

        /// <summary>
        /// Encoding format setting
        /// </summary>
        public string CharacterSet { get { return characterSet; } set { characterSet = value; } }

        public bool DisableECI { get { return disableECI; } set { disableECI = value; } }
        /// <summary>
        /// QRCode error correction level
        /// </summary>
        public QRErrorCorrectionLevel ErrorCorrectionLevel { get { return errorCorrectionLevel; } set { errorCorrectionLevel = value; } }

        /// <summary>
        /// Generate Bitmap by height and width
        /// </summary>
        /// <param name="text">Text for generate bitmap</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        public static Bitmap GenerateQRCodeToImage(string text, int width, int height)
        {
            // The margin defaults to 1 module instead of the library default.
            return GenerateQRCodeToImage(text, width, height, 1, characterSet, disableECI, errorCorrectionLevel);
        }

        /// <summary>
        /// Generate Bitmap by height, width and margin
        /// </summary>
        /// <param name="text">Text for generate bitmap</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="margin">Image margin</param>
        public static Bitmap GenerateQRCodeToImage(string text, int width, int height, int margin)
        {
            return GenerateQRCodeToImage(text, width, height, margin, characterSet, disableECI, errorCorrectionLevel);
        }
        /// <summary>
        /// Generate bitmap by height, width, margin, characterSet and errorLevel
        /// </summary>
        /// <param name="text">Text for generate bitmap</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="margin">Image margin</param>
        /// <param name="characterSet">Encoding format</param>
        /// <param name="errorLevel">QRCode error correction level</param>
        public static Bitmap GenerateQRCodeToImage(string text, int width, int height, int margin, string characterSet, bool disableECI, QRErrorCorrectionLevel errorLevel)
        {
            try
            {
                // Empty text is turned into a logged failure and a null return rather than an
                // exception to the caller.
                if (string.IsNullOrEmpty(text))
                {
                    throw new Exception("input text can't be empty");
                }
                var barcodeWriter = new BarcodeWriter();
                barcodeWriter.Format = BarcodeFormat.QR_CODE;
                var encOptions = new QrCodeEncodingOptions();
                encOptions.DisableECI = disableECI;
                encOptions.CharacterSet = characterSet;
                encOptions.Width = width;
                encOptions.Height = height;
                encOptions.Margin = margin;
                // H is also the fallback for any value outside L, M and Q.
                ZXing.QrCode.Internal.ErrorCorrectionLevel eLevel = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;//default settings
                switch (errorLevel)
                {
                    case QRErrorCorrectionLevel.L:
                        eLevel = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                        break;
                    case QRErrorCorrectionLevel.M:
                        eLevel = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                        break;
                    case QRErrorCorrectionLevel.Q:
                        eLevel = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                        break;
                    default:
                        break;
                }
                encOptions.ErrorCorrection = eLevel;
                barcodeWriter.Options = encOptions;
                // Returns null on any error, so callers must check the result.
                return barcodeWriter.Write(text);
            }
            catch (Exception ex)
            {
                MBLog.Logger.Error("Generate QRCode to Image Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Generate image file by hegith and width
        /// </summary>
        /// <param name="text">Text for generate</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="fileName">Image file name</param>
        public static bool GenerateQRCodeToFile(string text, int width, int height, string fileName)
        {
            return GenerateQRCodeToFile(text, width, height, 1, characterSet, disableECI, errorCorrectionLevel, fileName);
        }

        /// <summary>
        /// Generate image file by height, width and margin
        /// </summary>
        /// <param name="text">Text for generate</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="margin">Image margin</param>
        /// <param name="fileName">Image file name</param>
        public static bool GenerateQRCodeToFile(string text, int width, int height, int margin, string fileName)
        {
            return GenerateQRCodeToFile(text, width, height, margin, characterSet, disableECI, errorCorrectionLevel, fileName);
        }

        /// <summary>
        /// Generate image file height, width, margin, characterSet, errorLevel and file name
        /// </summary>
        /// <param name="text">Text for generate</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="margin">Image margin</param>
        /// <param name="characterSet">Encoding</param>
        /// <param name="errorLevel">QRCode error correction level</param>
        /// <param name="fileName">Image file name</param>
        public static bool GenerateQRCodeToFile(string text, int width, int height, int margin, string characterSet, bool disableECI, QRErrorCorrectionLevel errorLevel, string fileName)
        {
            try
            {
                // The target directory is created first so that Save does not fail on a missing
                // folder.
                if (!string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(fileName)) && !System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(fileName)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileName));
                }
                using (Image img = GenerateQRCodeToImage(text, width, height, margin, characterSet, disableECI, errorLevel))
                {
                    if(img == null)
                    {
                       return false;
                    }
                    img.Save(fileName, ImageFormat.Bmp);
                    return true;
                }
            }
            catch (Exception ex)
            {
                MBLog.Logger.Error("Generate QRCode to Image File Error: " + ex.Message);
                return false;
            }
        }
    }
}
