// Stand-in for ZXing.Net.Mobile's camera scanner: the camera sees what the host was handed (Phone.NextScan).
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Android.Host;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
        public bool? TryHarder { get; set; }
    }

    public class MobileBarcodeScanner
    {
        // The scan screen closes with what the camera saw, or with nothing when it saw no code.
        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            // Options are ignored and every result reports QR_CODE, unlike ZXing.
            var done = new TaskCompletionSource<Result>();
            var phone = Phone.Current;
            string text = phone.NextScan;
            phone.NextScan = null;
            phone.Post(() => done.SetResult(text == null ? null : new Result(text, Encoding.UTF8.GetBytes(text), null, BarcodeFormat.QR_CODE)));
            return done.Task;
        }
    }
}
