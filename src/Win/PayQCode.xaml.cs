/*
 * Encodes the given text as a 240 by 240 QR image and names the app to scan with. isOK only
 * records that the confirm button was pressed.
 */
using System.Windows;
using ZXing;

namespace SolvaRen.Win
{
    /// <summary>
    /// PayQCode.xaml 的交互逻辑
    /// </summary>
    public partial class PayQCode : Window
    {
        public bool isOK = false;

        public PayQCode(string codeUrl, string type)
        {
            InitializeComponent();
            payLabel.Content = string.Format("请使用{0}扫码支付", type);

            BarcodeWriterPixelData writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 240, Margin = 1 }
            };
            ZXing.Rendering.PixelData pixelData = writer.Write(codeUrl);
            // ZXing's PixelData uses 4 bytes per pixel, so the stride is width times 4. Bgr32
            // reads those bytes and ignores the fourth one.
            qrImage.Source = System.Windows.Media.Imaging.BitmapSource.Create(pixelData.Width, pixelData.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, pixelData.Pixels, pixelData.Width * 4);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            isOK = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
