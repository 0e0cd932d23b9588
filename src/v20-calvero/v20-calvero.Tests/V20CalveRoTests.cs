using System.Security.Cryptography;
using System.Text;
using Xunit;
using static v20_calvero.V20CalveRo;

namespace v20_calvero.Tests {
    public class V20CalveRoTests {

        private const string Token = "0123456789abcdef0123456789abcdef";
        private const int Mt4Time = 1796119800; // 2026-12-01 10:10:00
        private readonly StringBuilder err = new StringBuilder(1024), time = new StringBuilder(64), instrument = new StringBuilder(64);
        private readonly double[] bucketWidth = new double[1], price = new double[1];

        // the OANDA v20 stand-in, with the DLL's settings pointing at it
        static V20CalveRoTests() {
            // OpenExeConfiguration in RESTClient opens the DLL's path plus ".config", so this copy
            // must land before RESTClient is first used, since its settings are read once.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "stub", "v20-calvero.dll.config"), typeof(V20CalveRo).Assembly.Location + ".config", true);
            oanda_v20.OandaV20Stub.Start("http://localhost:5005/", Token, Path.Combine(AppContext.BaseDirectory, "books.json"));
        }

        public V20CalveRoTests() {
            InitTimeZoneInfo(0, err);
            // Each test starts from offset 0 and the plain token, so tests that change either
            // don't leak into the others.
            InitCreds(Token, 0, 0, 0, err);
        }

        [Fact]
        public void OrderBook_FetchReadFree() {
            var refnum = OrderBook("EUR_USD", Mt4Time, err);
            Assert.Equal(2, OrderBook_Sz(refnum, err));
            double[] shortCounts = new double[2], longCounts = new double[2], prices = new double[2];
            OrderBook_BookData(refnum, shortCounts, longCounts, prices, 2, err);
            // The arrays are concatenated as shorts, longs, then prices: the bucket at 1.161 has
            // 35.5% short and 41.2% long, the one at 1.1615 has 51.3% short and 28.75% long, from
            // the snapshot at 10:00, the latest at or before the asked 10:10.
            Assert.Equal(new[] { 0.355, 0.513, 0.412, 0.2875, 1.161, 1.1615 }, shortCounts.Concat(longCounts).Concat(prices));
            OrderBook_MetaData(refnum, bucketWidth, price, 1, time, instrument, err);
            Assert.Equal(("", "2026-12-01T10:00:00Z", "EUR_USD", 1.1615, 0.0005), (err.ToString(), time.ToString(), instrument.ToString(), price[0], bucketWidth[0]));
            OrderBook_Free(refnum, err);
            // After the free the refnum gives -1 and err names it.
            Assert.Equal(-1, OrderBook_Sz(refnum, err));
            Assert.Equal("Invalid refnum passed in " + refnum, err.ToString());
        }

        [Fact]
        public void PositionBook_GmtOffsetMovesRequestOntoEarlierSnapshot() {
            InitTimeZoneInfo(2, err);
            PositionBook_MetaData(PositionBook("EUR_USD", Mt4Time, err), bucketWidth, price, 1, time, instrument, err);
            Assert.Equal("2026-12-01T08:00:00Z", time.ToString());
        }

        [Fact]
        public void InitCreds_TokenInOpenMagicExpDecryptsOnlyWithItsServer() {
            var aes = Aes.Create();
            // The key is SHA-256 of the server name, the same key RESTClient derives for
            // decryption.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("OANDA-v20 Practice"));
            // The 32 hex chars are 16 bytes, exactly one AES block.
            var barr = aes.EncryptEcb(Convert.FromHexString(Token), PaddingMode.None);
            double open = BitConverter.ToDouble(barr, 0);
            // The block splits into a double from bytes 0-7 and two ints from bytes 8-11 and
            // 12-15, the layout InitCreds has to reassemble for the token to come back.
            int magic = BitConverter.ToInt32(barr, 8), exp = BitConverter.ToInt32(barr, 12);
            InitCreds("OANDA-v20 Practice", open, magic, exp, err);
            Assert.True(OrderBook("EUR_USD", Mt4Time, err) > 0, err.ToString());
            InitCreds("OANDA-v20 Live", open, magic, exp, err);
            Assert.Equal(-1, OrderBook("EUR_USD", Mt4Time, err));
            Assert.StartsWith("401 Unauthorized: {\"errorMessage\":", err.ToString());
        }

        [Fact]
        public void Errors_ReachErrAndAreClearedOnSuccess() {
            // An unknown instrument draws a 404, giving -1 and the status and body in err.
            Assert.Equal(-1, PositionBook("EUR_XXX", Mt4Time, err));
            Assert.StartsWith("404 NotFound: {\"errorMessage\":", err.ToString());
            var refnum = OrderBook("EUR_USD", Mt4Time, err);
            // A successful call leaves err empty.
            Assert.Equal("", err.ToString());
            OrderBook_MetaData(refnum, bucketWidth, price, 2, time, instrument, err);
            Assert.Equal("Invalid refnum or arrSz passed in: " + refnum + ", 2", err.ToString());
            // Three elements are asked from one-element arrays, and the runtime's index message is
            // what reaches err.
            OrderBook_BookData(refnum, price, price, price, 3, err);
            Assert.Equal("Index was outside the bounds of the array.", err.ToString());
        }

        [Fact]
        public void InitCreds_WritesTimedLogLine() {
            // The folder and file name come from the LogSubFolder and LogFileName settings in the
            // copied config.
            var log = Path.Combine(Path.GetDirectoryName(typeof(V20CalveRo).Assembly.Location)!, "Logs", "v20-calvero.log");
            File.Delete(log);
            InitCreds(Token, 0, 0, 0, err);
            // Each line is a local timestamp to the millisecond, a space and the message, as
            // WriteLog writes it.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} InitCreds$", File.ReadAllLines(log)[0]);
            InitCreds(Token, 1, 98765, 0, err);
            // The credential values passed in must not be written to the log.
            Assert.DoesNotContain("98765", File.ReadAllText(log));
        }
    }
}
